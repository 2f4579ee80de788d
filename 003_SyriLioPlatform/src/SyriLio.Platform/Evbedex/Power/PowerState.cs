/*
 * AC power line state; Unknown is 255, outside the Offline/Online range.
 */
namespace SyriLio.Platform.Evbedex.Power;

public enum AcLineState
{
    Offline = 0,
    Online = 1,
    Unknown = 255
}
