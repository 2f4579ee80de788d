/*
 * Describes one directory boundary: its root, member directories, ACL grants and authority flag.
 */
namespace SyriLio.Platform.Runtime;

public sealed record CanonicalDirectoryBoundaryPlan(
    CanonicalDirectoryBoundary Boundary,
    string RootPath,
    IReadOnlyList<string> Directories,
    IReadOnlyList<CanonicalAclGrant> Grants,
    bool AuthorityBearing);
