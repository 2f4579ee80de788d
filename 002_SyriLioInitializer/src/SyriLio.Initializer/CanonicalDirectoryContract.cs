/*
 * Describes a directory skeleton and the access lists it must carry, the records that report what
 * an initialization run did, and the two interfaces through which that run touches the disk and
 * the access lists, with their System.IO and Windows implementations. A plan holds boundaries, and
 * EntriesInCreationOrder flattens the boundaries marked Create into one entry per distinct
 * directory, shallowest first. The Windows ACL service can save and restore a directory's DACL,
 * rewrite a boundary root to a protected, exact allow list, and reset a descendant so it only
 * inherits. Its Qualify method then compares the resulting DACL with the expected grants and
 * returns findings rather than throwing.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace SyriLio.Platform.Runtime;

public sealed partial record CanonicalDirectorySecurityPlan(
    string PlanIdentifier,
    string BindingVersion,
    DateTimeOffset GeneratedAtUtc,
    IReadOnlyList<CanonicalDirectoryBoundaryPlan> Boundaries)
{
    /// <summary>
    /// Each listed directory becomes an entry that carries its boundary's class and grants.
    /// AuthorityBearing is true only when the class matches "authority-bearing" exactly (ordinal,
    /// so case counts). IsBoundaryRoot is true when the path is the boundary's RootPath. If two
    /// boundaries list the same directory, the copy with the most grants wins; on a tie, First
    /// keeps the earlier boundary's copy because OrderByDescending is stable. Sorting by separator
    /// depth, then by path, puts parents before children, so C:\a comes before C:\a\b.
    /// </summary>
    public IReadOnlyList<CanonicalDirectoryPlanEntry> EntriesInCreationOrder()
    {
        return Boundaries
            .Where(static boundary => boundary.Create)
            .SelectMany(static boundary => boundary.Directories.Select(path => new CanonicalDirectoryPlanEntry(
                path,
                boundary.BoundaryClass,
                string.Equals(boundary.BoundaryClass, "authority-bearing", StringComparison.Ordinal),
                PathsEqual(path, boundary.RootPath),
                boundary.Grants)))
            .GroupBy(static entry => Normalize(entry.Path), StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.OrderByDescending(static entry => entry.Grants.Count).First())
            .OrderBy(static entry => PathDepth(entry.Path))
            .ThenBy(static entry => entry.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}

/// <summary>
/// Directories may include RootPath itself, which then yields the root entry. Grants are written
/// explicitly on the root only, and descendants receive them through inheritance.
/// </summary>
public sealed record CanonicalDirectoryBoundaryPlan(
    string BoundaryClass,
    string RootPath,
    bool Create,
    IReadOnlyList<string> Directories,
    IReadOnlyList<CanonicalAclGrant> Grants);

/// <summary>
/// IsBoundaryRoot decides what Qualify expects here: protected explicit rules for a root, inherited
/// rules only for a descendant.
/// </summary>
public sealed record CanonicalDirectoryPlanEntry(
    string Path,
    string Boundary,
    bool AuthorityBearing,
    bool IsBoundaryRoot,
    IReadOnlyList<CanonicalAclGrant> Grants);

/// <summary>
/// Accepted means every entry qualified. RejectedPreflight means the run failed before anything on
/// disk changed. RolledBack and RollbackFailed follow a failure after changes began, and tell
/// whether every undo step succeeded.
/// </summary>
public enum CanonicalDirectoryInitializationStatus
{
    Accepted,
    RejectedPreflight,
    RolledBack,
    RollbackFailed
}

/// <summary>
/// FailureTypeName and FailureMessage are null on success. Events lists the steps in the order they
/// were recorded.
/// </summary>
public sealed record CanonicalDirectoryInitializationEvidence(
    Guid OperationId,
    string BindingIdentifier,
    string BindingVersion,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    CanonicalDirectoryInitializationStatus Status,
    bool SecurityQualified,
    bool ArtifactContentsVerified,
    bool ArtifactsMoved,
    string? FailureTypeName,
    string? FailureMessage,
    IReadOnlyList<CanonicalDirectoryInitializationEvent> Events);

public sealed record CanonicalDirectoryInitializationEvent(
    DateTimeOffset OccurredAtUtc,
    string Action,
    string Path,
    string Outcome,
    string Detail);

/// <summary>
/// Lets the initializer run against a fake file system; all of its disk access outside path math
/// goes through this interface.
/// </summary>
public interface ICanonicalDirectoryFileSystem
{
    bool DirectoryExists(string path);

    bool IsReparsePoint(string path);

    IEnumerable<string> EnumerateDirectories(string root);

    IEnumerable<string> EnumerateFiles(string root);

    void CreateDirectory(string path);

    bool IsDirectoryEmpty(string path);

    void DeleteEmptyDirectory(string path);
}

/// <summary>
/// CaptureAccessDescriptor returns bytes that RestoreAccessDescriptor writes back to the same path
/// during rollback.
/// </summary>
public interface ICanonicalDirectoryAclService
{
    byte[] CaptureAccessDescriptor(string path);

    void RestoreAccessDescriptor(string path, byte[] descriptor);

    void ApplyBoundaryAcl(string path, IReadOnlyList<CanonicalAclGrant> grants);

    void ApplyInheritedDescendantAcl(string path);

    CanonicalAclQualification Qualify(string path, bool isBoundaryRoot, IReadOnlyList<CanonicalAclGrant> grants);
}

public sealed record CanonicalAclQualification(
    string Path,
    bool Qualified,
    IReadOnlyList<string> Findings);

public sealed class SystemCanonicalDirectoryFileSystem : ICanonicalDirectoryFileSystem
{
    public bool DirectoryExists(string path)
    {
        return Directory.Exists(path);
    }

    /// <summary>
    /// Returns false for a missing path or for a file, so only an existing directory can be
    /// reported as a reparse point.
    /// </summary>
    public bool IsReparsePoint(string path)
    {
        return Directory.Exists(path) &&
               File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
    }

    public IEnumerable<string> EnumerateDirectories(string root)
    {
        return Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories);
    }

    public IEnumerable<string> EnumerateFiles(string root)
    {
        return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories);
    }

    public void CreateDirectory(string path)
    {
        Directory.CreateDirectory(path);
    }

    public bool IsDirectoryEmpty(string path)
    {
        // A directory counts as non-empty if it holds any file or subdirectory.
        return !Directory.EnumerateFileSystemEntries(path).Any();
    }

    public void DeleteEmptyDirectory(string path)
    {
        // The non-recursive delete fails if the directory has any content, so this call can never
        // remove a populated tree.
        Directory.Delete(path, recursive: false);
    }
}

public sealed class WindowsCanonicalDirectoryAclService : ICanonicalDirectoryAclService
{
    /// <summary>
    /// Container and object inherit with no propagation flags make each grant reach subfolders and
    /// files at every depth. Qualify requires exactly these flags on every counted rule.
    /// </summary>
    private const InheritanceFlags DescendantInheritance =
        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

    public byte[] CaptureAccessDescriptor(string path)
    {
        EnsureWindows();
        var security = GetSecurity(path);
        // Only the Access section is requested, so the saved bytes describe the DACL and not the
        // owner or group.
        return security.GetSecurityDescriptorBinaryForm();
    }

    public void RestoreAccessDescriptor(string path, byte[] descriptor)
    {
        EnsureWindows();
        ArgumentNullException.ThrowIfNull(descriptor);

        var security = GetSecurity(path);
        // Writes back the Access section, including its protection state, so the directory's
        // original inheritance setting returns along with its rules.
        security.SetSecurityDescriptorBinaryForm(descriptor, AccessControlSections.Access);
        SetSecurity(path, security);
    }

    public void ApplyBoundaryAcl(string path, IReadOnlyList<CanonicalAclGrant> grants)
    {
        EnsureWindows();
        var security = GetSecurity(path);
        // Protecting with preserveInheritance false drops the inherited rules from this in-memory
        // copy. Removing the explicit rules then leaves an empty DACL, so after the loop the root
        // holds exactly the grants and nothing else.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        RemoveExplicitRules(security);

        foreach (var grant in grants)
        {
            security.AddAccessRule(new FileSystemAccessRule(
                grant.Sid,
                grant.Rights,
                DescendantInheritance,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        SetSecurity(path, security);
    }

    public void ApplyInheritedDescendantAcl(string path)
    {
        EnsureWindows();
        var security = GetSecurity(path);
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        RemoveExplicitRules(security);
        // The order matters. Protecting first drops the inherited copies, the explicit rules are
        // then removed, and unprotecting lets the parent's inheritable rules flow back in when the
        // security is written. Any explicit rule that remained would later fail Qualify with the
        // message "Descendant contains explicit access rules".
        security.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
        SetSecurity(path, security);
    }

    public CanonicalAclQualification Qualify(
        string path,
        bool isBoundaryRoot,
        IReadOnlyList<CanonicalAclGrant> grants)
    {
        EnsureWindows();
        var security = GetSecurity(path);
        var findings = new List<string>();

        if (!security.AreAccessRulesCanonical)
        {
            findings.Add("DACL is not canonical.");
        }

        // A boundary root must block inheritance, and a descendant must not.
        if (security.AreAccessRulesProtected != isBoundaryRoot)
        {
            findings.Add(isBoundaryRoot
                ? "Boundary root inheritance is not protected."
                : "Descendant inheritance is protected instead of inherited from its boundary root.");
        }

        // Asking for SecurityIdentifier identities lets rules be compared with the grants by SID
        // string. Both explicit and inherited rules are read so the origin checks below can see
        // either kind.
        var rules = security
            .GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier))
            .Cast<AuthorizationRule>()
            .OfType<FileSystemAccessRule>()
            .ToList();

        if (rules.Any(static rule => rule.AccessControlType != AccessControlType.Allow))
        {
            findings.Add("DACL contains a deny or unsupported access rule.");
        }

        if (isBoundaryRoot && rules.Any(static rule => rule.IsInherited))
        {
            findings.Add("Boundary root contains inherited access rules.");
        }

        if (!isBoundaryRoot && rules.Any(static rule => !rule.IsInherited))
        {
            findings.Add("Descendant contains explicit access rules.");
        }

        // Only rules of the expected origin are counted: explicit rules for a root, inherited
        // rules for a descendant. Rules of the wrong origin have already been reported above.
        var expectedInheritedState = !isBoundaryRoot;
        // ToDictionary throws if two grants share a SID. The caller's catch then turns that into a
        // failed run.
        var expected = grants.ToDictionary(
            static grant => grant.Sid.Value,
            static grant => grant.Rights,
            StringComparer.Ordinal);

        var observed = new Dictionary<string, FileSystemRights>(StringComparer.Ordinal);
        foreach (var rule in rules.Where(rule =>
                     rule.AccessControlType == AccessControlType.Allow &&
                     rule.IsInherited == expectedInheritedState))
        {
            if (rule.IdentityReference is not SecurityIdentifier sid)
            {
                findings.Add($"Rule identity '{rule.IdentityReference.Value}' was not returned as a SID.");
                continue;
            }

            if (rule.InheritanceFlags != DescendantInheritance || rule.PropagationFlags != PropagationFlags.None)
            {
                findings.Add($"SID '{sid.Value}' has non-canonical inheritance or propagation flags.");
            }

            // Rights from several rules for the same SID are ORed together: one ACE granting Read
            // and another granting Write are compared as Read|Write. Equality is exact, so extra
            // rights fail just as missing ones do.
            observed[sid.Value] = observed.TryGetValue(sid.Value, out var current)
                ? current | rule.FileSystemRights
                : rule.FileSystemRights;
        }

        foreach (var (sid, rights) in expected)
        {
            if (!observed.TryGetValue(sid, out var observedRights))
            {
                findings.Add($"Required SID '{sid}' is absent.");
            }
            else if (observedRights != rights)
            {
                findings.Add($"SID '{sid}' rights are '{observedRights}' instead of exact '{rights}'.");
            }
        }

        // A SID that has a counted rule but no grant is reported even when every required SID
        // matched.
        foreach (var sid in observed.Keys.Except(expected.Keys, StringComparer.Ordinal))
        {
            findings.Add($"Unexpected SID '{sid}' is present.");
        }

        // Qualified is true exactly when no finding was recorded.
        return new CanonicalAclQualification(path, findings.Count == 0, findings);
    }

    private static DirectorySecurity GetSecurity(string path)
    {
        return new DirectoryInfo(path).GetAccessControl(AccessControlSections.Access);
    }

    private static void SetSecurity(string path, DirectorySecurity security)
    {
        new DirectoryInfo(path).SetAccessControl(security);
    }

    private static void RemoveExplicitRules(DirectorySecurity security)
    {
        foreach (var rule in security
                     .GetAccessRules(includeExplicit: true, includeInherited: false, typeof(SecurityIdentifier))
                     .Cast<AuthorizationRule>()
                     .OfType<FileSystemAccessRule>())
        {
            security.RemoveAccessRuleSpecific(rule);
        }
    }

    /// <summary>
    /// Every public method of this service calls this first, so none of them touches the Windows
    /// ACL APIs on another OS.
    /// </summary>
    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Canonical Windows ACL qualification requires Windows.");
        }
    }
}
