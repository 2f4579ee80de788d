/*
 * Builds and checks the fixed two-boundary ACL layout, and defines the audit record the
 * initializer writes. Create turns an identity set into grant lists for a Protected root and an
 * Owner root taken from RuntimePaths. It folds any repeated SID into one grant and refuses to
 * return a plan that fails Validate. EntriesInCreationOrder then flattens both boundaries into one
 * list ordered shallowest path first, which the initializer uses both for creating directories and
 * for qualifying them. The private path helpers compare full, separator-trimmed paths
 * case-insensitively.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SyriLio.Platform.Runtime;

/// <summary>
/// Audit entry; Path is empty for gate records and for preflight rejections that have no single
/// directory.
/// </summary>
public sealed record CanonicalDirectoryInitializationEvent(
    DateTimeOffset TimestampUtc,
    string Action,
    string Path,
    string Outcome,
    string Detail);

/// <summary>
/// Only Create builds instances, since the constructor is private, so every instance has passed
/// Validate at least once.
/// </summary>
public sealed class CanonicalDirectorySecurityPlan
{
    public const string PolicyId = "PASS20-CANONICAL-DIRECTORY-ACL";
    public const string PolicyVersion = "1.0.0";

    /// <summary>
    /// Lacks ChangePermissions and TakeOwnership, so a runtime actor holding only these rights
    /// cannot rewrite the directory ACL.
    /// </summary>
    private static readonly FileSystemRights RuntimeModifyRights =
        FileSystemRights.ListDirectory
        | FileSystemRights.CreateFiles
        | FileSystemRights.AppendData
        | FileSystemRights.ReadExtendedAttributes
        | FileSystemRights.WriteExtendedAttributes
        | FileSystemRights.ExecuteFile
        | FileSystemRights.ReadAttributes
        | FileSystemRights.WriteAttributes
        | FileSystemRights.Delete
        | FileSystemRights.ReadPermissions
        | FileSystemRights.Synchronize;

    private static readonly FileSystemRights AdministrativeRights =
        FileSystemRights.FullControl;

    private CanonicalDirectorySecurityPlan(
        CanonicalAclIdentitySet identities,
        IReadOnlyList<CanonicalDirectoryBoundaryPlan> boundaries)
    {
        Identities = identities;
        Boundaries = boundaries;
    }

    public CanonicalAclIdentitySet Identities { get; }

    public IReadOnlyList<CanonicalDirectoryBoundaryPlan> Boundaries { get; }

    public static CanonicalDirectorySecurityPlan Create(CanonicalAclIdentitySet identities)
    {
        ArgumentNullException.ThrowIfNull(identities);

        // Identities are checked before any SID from them is read into a grant.
        identities.Validate();

        var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

        // If RuntimeActorSid equals a well-known SID the two grants fold together. For example,
        // LocalSystem as runtime actor yields one grant with role "LocalSystem+RuntimeActor" and
        // FullControl, because FullControl ORed with the narrower rights stays FullControl.
        var protectedGrants = MergeDuplicateSids([
            new CanonicalAclGrant("LocalSystem", localSystem, AdministrativeRights),
            new CanonicalAclGrant("BuiltinAdministrators", administrators, AdministrativeRights),
            new CanonicalAclGrant("RuntimeActor", identities.RuntimeActorSid, RuntimeModifyRights)
        ]);

        // Same as the protected list plus the owner with full control; an owner SID equal to the
        // runtime actor also merges to FullControl.
        var ownerGrants = MergeDuplicateSids([
            new CanonicalAclGrant("LocalSystem", localSystem, AdministrativeRights),
            new CanonicalAclGrant("BuiltinAdministrators", administrators, AdministrativeRights),
            new CanonicalAclGrant("RuntimeActor", identities.RuntimeActorSid, RuntimeModifyRights),
            new CanonicalAclGrant("Owner", identities.OwnerSid, AdministrativeRights)
        ]);

        // Directory lists are copied to arrays; each must start with its root, as ValidateBoundary
        // requires.
        IReadOnlyList<CanonicalDirectoryBoundaryPlan> boundaries =
        [
            new CanonicalDirectoryBoundaryPlan(
                CanonicalDirectoryBoundary.Protected,
                RuntimePaths.ProtectedRoot,
                RuntimePaths.CanonicalProtectedDirectories.ToArray(),
                protectedGrants,
                AuthorityBearing: true),

            new CanonicalDirectoryBoundaryPlan(
                CanonicalDirectoryBoundary.Owner,
                RuntimePaths.OwnerVault,
                RuntimePaths.CanonicalOwnerDirectories.ToArray(),
                ownerGrants,
                AuthorityBearing: false)
        ];

        var plan = new CanonicalDirectorySecurityPlan(identities, boundaries);
        // A RuntimePaths layout that breaks any plan rule throws here instead of yielding a plan.
        plan.Validate();
        return plan;
    }

    /// <summary>
    /// Every directory becomes an entry carrying its boundary's grants. All entries are then sorted
    /// by separator count and then path, so a parent always precedes its children across both
    /// boundaries; for example C:\p (depth 1) comes before C:\p\a (depth 2).
    /// </summary>
    public IReadOnlyList<CanonicalDirectoryPlanEntry> EntriesInCreationOrder()
    {
        return Boundaries
            .SelectMany(boundary => boundary.Directories.Select(path => new CanonicalDirectoryPlanEntry(
                Boundary: boundary.Boundary,
                Path: path,
                IsBoundaryRoot: PathsEqual(path, boundary.RootPath),
                Grants: boundary.Grants,
                AuthorityBearing: boundary.AuthorityBearing)))
            .OrderBy(entry => PathDepth(entry.Path))
            .ThenBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Called by Create and again by the initializer before each operation; every failure surfaces
    /// as InvalidOperationException.
    /// </summary>
    public void Validate()
    {
        Identities.Validate();

        if (Boundaries.Count != 2)
            throw new InvalidOperationException("The canonical security plan must contain exactly two boundaries.");

        // Single also throws when both boundaries carry the same kind, since the count is already
        // fixed at two.
        var protectedBoundary = Boundaries.Single(boundary => boundary.Boundary == CanonicalDirectoryBoundary.Protected);
        var ownerBoundary = Boundaries.Single(boundary => boundary.Boundary == CanonicalDirectoryBoundary.Owner);

        ValidateBoundary(protectedBoundary);
        ValidateBoundary(ownerBoundary);

        if (!PathsEqual(protectedBoundary.RootPath, RuntimePaths.ProtectedRoot)
            || !PathsEqual(ownerBoundary.RootPath, RuntimePaths.OwnerVault))
        {
            throw new InvalidOperationException("Canonical boundary roots must be supplied by RuntimePaths.");
        }

        // Checked in both directions, and IsWithinBoundary treats equal paths as inside, so
        // identical roots are rejected too.
        if (IsWithinBoundary(protectedBoundary.RootPath, ownerBoundary.RootPath)
            || IsWithinBoundary(ownerBoundary.RootPath, protectedBoundary.RootPath))
        {
            throw new InvalidOperationException("Protected and Owner roots must not overlap.");
        }

        var allDirectories = Boundaries
            .SelectMany(boundary => boundary.Directories)
            .ToArray();

        // Catches a directory listed under both boundaries; comparison is on the raw strings,
        // ignoring case.
        if (allDirectories.Distinct(StringComparer.OrdinalIgnoreCase).Count() != allDirectories.Length)
            throw new InvalidOperationException("A canonical directory is registered more than once.");
    }

    private static void ValidateBoundary(CanonicalDirectoryBoundaryPlan boundary)
    {
        if (boundary.Directories.Count == 0
            || !PathsEqual(boundary.Directories[0], boundary.RootPath))
        {
            throw new InvalidOperationException($"{boundary.Boundary} must declare its root as the first directory.");
        }

        if (boundary.Directories.Distinct(StringComparer.OrdinalIgnoreCase).Count() != boundary.Directories.Count)
            throw new InvalidOperationException($"{boundary.Boundary} contains duplicate directories.");

        // Each listed directory must be the root itself or lie below it.
        foreach (var directory in boundary.Directories)
        {
            if (!IsWithinBoundary(directory, boundary.RootPath))
            {
                throw new InvalidOperationException(
                    $"Directory '{directory}' escapes the {boundary.Boundary} boundary '{boundary.RootPath}'.");
            }
        }

        if (boundary.Grants.Count == 0)
            throw new InvalidOperationException($"{boundary.Boundary} does not declare any ACL grants.");

        // Compares SID string forms ordinally; plans built by Create already satisfy this through
        // MergeDuplicateSids.
        if (boundary.Grants.Select(grant => grant.Sid.Value).Distinct(StringComparer.Ordinal).Count()
            != boundary.Grants.Count)
        {
            throw new InvalidOperationException($"{boundary.Boundary} contains duplicate SID grants.");
        }
    }

    /// <summary>
    /// Keyed by SID string. The first role seen comes first in a merged name, and the output is
    /// sorted by SID string, so grant order does not depend on input order.
    /// </summary>
    private static IReadOnlyList<CanonicalAclGrant> MergeDuplicateSids(
        IEnumerable<CanonicalAclGrant> grants)
    {
        var merged = new Dictionary<string, CanonicalAclGrant>(StringComparer.Ordinal);

        foreach (var grant in grants)
        {
            var key = grant.Sid.Value;
            if (merged.TryGetValue(key, out var existing))
            {
                merged[key] = existing with
                {
                    Role = existing.Role + "+" + grant.Role,
                    Rights = existing.Rights | grant.Rights
                };
            }
            else
            {
                merged.Add(key, grant);
            }
        }

        return merged.Values
            .OrderBy(grant => grant.Sid.Value, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Takes the relative path from root to candidate: "." means the same directory, a rooted
    /// result means another drive, and ".." or a leading ".." plus separator means outside. For
    /// example, root C:\p gives "a" for C:\p\a (inside) and "..\q" for C:\q (outside), while a
    /// child named "..x" stays inside.
    /// </summary>
    private static bool IsWithinBoundary(string candidate, string boundaryRoot)
    {
        var fullCandidate = Path.GetFullPath(candidate);
        var fullBoundary = Path.GetFullPath(boundaryRoot);
        var relative = Path.GetRelativePath(fullBoundary, fullCandidate);

        return relative == "."
            || (!Path.IsPathRooted(relative)
                && relative != ".."
                && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal));
    }

    /// <summary>
    /// Full paths with any trailing separator trimmed, compared ignoring case, so "C:\P\" equals
    /// "c:\p".
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        var fullLeft = Path.TrimEndingDirectorySeparator(Path.GetFullPath(left));
        var fullRight = Path.TrimEndingDirectorySeparator(Path.GetFullPath(right));
        return string.Equals(fullLeft, fullRight, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Separator count of the normalized path, e.g. C:\a\b gives 2; used only as a sort key.
    /// </summary>
    private static int PathDepth(string path)
    {
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return normalized.Count(character =>
            character == Path.DirectorySeparatorChar
            || character == Path.AltDirectorySeparatorChar);
    }
}
