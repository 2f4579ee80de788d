namespace SyriLio.Platform.Engines.Assessment;

/// <summary>
/// Exact result of one readiness requirement.
/// </summary>
public sealed record AssessmentCheckResult(
    string Key,
    string OwnerLabel,
    AssessmentStatus Status,
    string Summary,
    string Detail,
    bool IsBlocking,
    AssessmentEvidenceDisposition EvidenceDisposition =
        AssessmentEvidenceDisposition.Verified,
    double Confidence = 1.0);
