/*
 * One flattened plan directory, carrying its boundary's grants and root flag.
 */
namespace SyriLio.Platform.Runtime;

public sealed record CanonicalDirectoryPlanEntry(
    CanonicalDirectoryBoundary Boundary,
    string Path,
    bool IsBoundaryRoot,
    IReadOnlyList<CanonicalAclGrant> Grants,
    bool AuthorityBearing);
