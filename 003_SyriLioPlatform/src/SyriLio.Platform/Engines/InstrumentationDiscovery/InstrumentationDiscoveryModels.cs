/*
 * Declares the three readiness states that telemetry can report.
 */
using SyriLio.Platform.Evbedex.HardwareTruth.Models;

namespace SyriLio.Platform.Engines.InstrumentationDiscovery
{
    public enum TelemetryReadinessState
    {
        Pending,
        Ready,
        Degraded
    }
}
