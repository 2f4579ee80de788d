/*
 * Carries the boot coordinator's outcome: one flag per readiness area, the acceptance disposition,
 * mission readiness and the combined detail text, plus two derived properties.
 */
namespace SyriLio.Platform.Evbedex.Boot;
public sealed record EvbedexBootResult(
    bool TelemetryReady,
    bool InstrumentationDiscoveryReady,
    bool HardwareTruthReady,
    bool DriverTruthReady,
    bool DriverDependencyIntelligenceReady,
    bool DriveAwarenessReady,
    BootAcceptanceDisposition AcceptanceDisposition,
    bool MissionReady,
    string ReadinessDetail)
{
    /// <summary>
    /// True only when all four listed areas are ready; telemetry and instrumentation do not count
    /// here.
    /// </summary>
    public bool CoreReady => DriveAwarenessReady && HardwareTruthReady && DriverTruthReady && DriverDependencyIntelligenceReady;
    /// <summary>
    /// Derived solely from the disposition, independent of the individual readiness flags.
    /// </summary>
    public bool ReadyWithDegradedCoverage => AcceptanceDisposition == BootAcceptanceDisposition.ReadyWithDegradedNonBlockingCoverage;
}
