namespace SyriLio.Platform.Engines.Assessment;

/// <summary>
/// Classifies whether evidence is verified, observed, degraded, unknown, or insufficient.
/// </summary>
public enum AssessmentEvidenceDisposition
{
    /// <summary>
    /// Verified is zero, so an unassigned disposition reads as Verified.
    /// </summary>
    Verified,
    Observed,
    Degraded,
    Unknown,
    InsufficientEvidence,
    NotRequired,
}
