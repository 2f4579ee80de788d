/*
 * Identifies a mission step by id, name, segment, optional route and version.
 */
namespace SyriLio.Platform.Engines.Mission;

public sealed record GenesisMissionStepIdentity(
    string StepId,
    string StepName,
    string SegmentId,
    string? RouteId = null,
    int StepVersion = 1)
{
    public override string ToString()
    {
        return $"{StepId} — {StepName}";
    }
}
