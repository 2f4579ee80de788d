/*
 * Records for the result of rehydrating accepted evidence from a bookmark: each item's identity,
 * locator, resolved path, observed SHA-256 and bytes, plus the overall disposition.
 */
using SyriLio.Platform.CanonicalArchitecture.Contracts;

namespace SyriLio.Platform.CanonicalArchitecture.Evidence;

public sealed record RehydratedAcceptedEvidence(
    EvidenceIdentity Identity,
    CanonicalLocator Locator,
    string ResolvedPath,
    string ObservedSha256,
    byte[] Content);

public sealed record MissionEvidenceRehydrationResult(
    MissionEvidenceRehydrationDisposition Disposition,
    string Detail,
    MissionEvidenceBookmark? Bookmark,
    AcceptanceVerdict? AcceptedVerdict,
    IReadOnlyList<RehydratedAcceptedEvidence> Evidence,
    bool LegacyV1Compatibility)
{
    /// <summary>
    /// True only for the Verified disposition; every other disposition reads as false.
    /// </summary>
    public bool Verified => Disposition == MissionEvidenceRehydrationDisposition.Verified;
}
