namespace SyriLio.Platform.Evbedex.Boot;

/// <summary>
/// Evidence Boot's authoritative acceptance statement after continuity and predecessor
/// reconciliation. "Settled" and "Sealed" describe mission state; these values describe
/// whether the current process may proceed under that state.
/// </summary>
public sealed record BootAcceptanceResult(
    BootAcceptanceDisposition Disposition,
    bool SuccessorEligible,
    BootResumeTaskRequirement ResumeTaskRequirement,
    bool ResumeTaskVerified,
    IReadOnlyList<string> DegradedCoverage,
    string Detail)
{
    /// <summary>
    /// A degraded-ready result is not fully verified, even though the evaluator marks it
    /// successor-eligible.
    /// </summary>
    public bool FullyVerified =>
        Disposition == BootAcceptanceDisposition.VerifiedReady;

    public bool ReadyWithDegradedCoverage =>
        Disposition == BootAcceptanceDisposition.ReadyWithDegradedNonBlockingCoverage;

    /// <summary>
    /// Reports the count, not the names; two degraded areas show "DegradedCoverage=2".
    /// </summary>
    public string Summary =>
        $"Disposition={Disposition}; SuccessorEligible={SuccessorEligible}; " +
        $"ResumeTask={ResumeTaskRequirement}/{ResumeTaskVerified}; " +
        $"DegradedCoverage={DegradedCoverage.Count}";
}
