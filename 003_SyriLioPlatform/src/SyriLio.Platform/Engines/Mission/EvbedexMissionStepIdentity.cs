namespace SyriLio.Platform.Engines.Mission;

/// <summary>
/// Stable hierarchical identifier used by authored mission programs.
/// Runtime records carry this identity plus the observed reality signature,
/// so two records can never be conflated merely because they refer to the same step.
/// </summary>
public sealed record EvbedexMissionStepIdentity(
    string StepId,
    string StepName,
    string SegmentId,
    string? RouteId = null,
    int StepVersion = 1)
{
    /// <summary>
    /// Only StepId and StepName are printed, so identities that differ in segment, route or version
    /// print the same.
    /// </summary>
    public override string ToString() => $"{StepId} — {StepName}";
}
