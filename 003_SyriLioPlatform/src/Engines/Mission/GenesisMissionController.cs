using System.Text.Json;
using SyriLio.Platform.Engines.Compatibility;
using SyriLio.Platform.Engines.HardwareDiscovery;
using SyriLio.Platform.Evbedex.Models;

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
