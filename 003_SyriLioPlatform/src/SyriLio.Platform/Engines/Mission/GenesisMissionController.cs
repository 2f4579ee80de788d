/*
 * Declares the Genesis mission status values, which match EvbedexMissionStatus member for member
 * and in order.
 */
using System.Text.Json;
using SyriLio.Platform.Engines.Compatibility;
namespace SyriLio.Platform.Engines.Mission
{
    public enum GenesisMissionStatus
    {
        None,
        Ready,
        Running,
        PauseRequested,
        Paused,
        Failed,
        Completed,
        Cancelled
    }
}
