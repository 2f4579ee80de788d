/*
 * Four assessment statuses with implicit values. Pass is zero and is therefore the default.
 */
namespace SyriLio.Platform.Engines.Assessment;

public enum AssessmentStatus
{
    Pass,
    ActionRequired,
    Blocked,
    Informational
}
