/*
 * Pairs a readiness state, a snapshot and evidence text; Ready or Degraded states count as
 * resolved.
 */
namespace SyriLio.Platform.Engines.InstrumentationDiscovery;

public sealed record TelemetryReadinessResult(
    TelemetryReadinessState State,
    TelemetrySnapshot Snapshot,
    string Evidence)
{
    public bool Resolved =>
        State is TelemetryReadinessState.Ready or
                 TelemetryReadinessState.Degraded;
}
