/*
 * Holds the result records of scan-prepare evidence handling: a committed verdict with its
 * bookmark and three file paths, and a bookmark verification flag with its detail.
 */
using SyriLio.Platform.CanonicalArchitecture.Contracts;

namespace SyriLio.Platform.Engines.Assessment;

public sealed record ScanPrepareEvidenceCommit(
    AcceptanceVerdict Verdict,
    MissionEvidenceBookmark Bookmark,
    string SnapshotPath,
    string VerdictPath,
    string BookmarkPath);

public sealed record ScanPrepareBookmarkVerification(
    bool Verified,
    string Detail);
