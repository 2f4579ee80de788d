/*
 * Creates the planned directory tree and its ACLs as one logged operation that undoes its own
 * changes on failure, and checks an already built tree without changing it.
 * InitializeEmptySkeleton runs in a fixed order: validate the plan, preflight existing roots,
 * capture existing ACLs, create missing parent folders and then canonical directories, set each
 * boundary root's explicit ACL before switching descendants to inheritance, and finally qualify
 * every entry. Each step appends to an event list that Complete packages as evidence. File system
 * and ACL work go through two interfaces, implemented below with System.IO and Windows directory
 * security.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SyriLio.Platform.Runtime;

public sealed class CanonicalDirectoryInitializer
{
    private readonly ICanonicalDirectoryFileSystem _fileSystem;
    private readonly ICanonicalDirectoryAclService _aclService;
    private readonly TimeProvider _timeProvider;

    public CanonicalDirectoryInitializer(
        ICanonicalDirectoryFileSystem fileSystem,
        ICanonicalDirectoryAclService aclService,
        TimeProvider? timeProvider = null)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _aclService = aclService ?? throw new ArgumentNullException(nameof(aclService));
        // Both services are required; without a provider the system clock stamps start, finish and
        // every event.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Single-transaction empty-skeleton materialization. Existing canonical
    /// directories are preserved and their original access descriptor is
    /// captured. Success requires exact ACL qualification. Failure rolls back
    /// only owned directories/ACL changes.
    /// </summary>
    public CanonicalDirectoryInitializationEvidence InitializeEmptySkeleton(
        CanonicalDirectorySecurityPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var operationId = Guid.NewGuid();
        var started = _timeProvider.GetUtcNow();
        var events = new List<CanonicalDirectoryInitializationEvent>();
        // Holds only descriptors of directories that existed before any change, so rollback
        // restores those and nothing it created.
        var originalDescriptors = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var createdCanonicalDirectories = new List<string>();
        var createdSupportDirectories = new List<string>();
        // Set before each mutating call, so a throw from that call still rolls back. While it is
        // false nothing has changed, and a failure is reported as RejectedPreflight.
        var mutationStarted = false;

        try
        {
            plan.Validate();
            var orderedEntries = plan.EntriesInCreationOrder();
            // Validation, ordering, preflight and descriptor capture all run before
            // mutationStarted is set, so their failures skip rollback.
            PreflightEmptySkeleton(plan, orderedEntries, events);

            foreach (var entry in orderedEntries.Where(entry => _fileSystem.DirectoryExists(entry.Path)))
            {
                // Dictionary.Add would throw on a repeated path, but Validate has already rejected
                // case-insensitive duplicates.
                originalDescriptors.Add(entry.Path, _aclService.CaptureAccessDescriptor(entry.Path));
                Record(events, "CAPTURE_ACL", entry.Path, "SUCCEEDED", "Original access descriptor captured for rollback.");
            }

            var missingSupport = MissingSupportDirectories(plan);
            // Shallowest first, so each created parent is recorded before its child and rollback
            // can delete them deepest first.
            foreach (var supportPath in missingSupport.OrderBy(PathDepth).ThenBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                mutationStarted = true;
                _fileSystem.CreateDirectory(supportPath);
                createdSupportDirectories.Add(supportPath);
                Record(events, "CREATE_SUPPORT_DIRECTORY", supportPath, "SUCCEEDED", "Parent container only; outside both canonical authority roots.");
            }

            foreach (var entry in orderedEntries)
            {
                // Existing directories are skipped and never added to the created lists, so
                // rollback cannot delete them.
                if (_fileSystem.DirectoryExists(entry.Path))
                    continue;

                mutationStarted = true;
                _fileSystem.CreateDirectory(entry.Path);
                createdCanonicalDirectories.Add(entry.Path);
                Record(events, "CREATE_CANONICAL_DIRECTORY", entry.Path, "SUCCEEDED", $"Boundary={entry.Boundary}; authorityBearing={entry.AuthorityBearing}.");
            }

            // Each root gets its explicit grants before its descendants are switched to
            // inheritance, so descendants inherit the new root rules.
            foreach (var boundary in plan.Boundaries)
            {
                // Marked here too, since ACL changes on a fully pre-existing tree still need
                // restoring on failure.
                mutationStarted = true;
                _aclService.ApplyBoundaryAcl(boundary.RootPath, boundary.Grants);
                Record(events, "APPLY_BOUNDARY_ACL", boundary.RootPath, "SUCCEEDED", "Inheritance disabled; exact explicit allow list applied.");

                foreach (var descendant in boundary.Directories
                    .Where(path => !PathsEqual(path, boundary.RootPath))
                    .OrderBy(PathDepth)
                    .ThenBy(path => path, StringComparer.OrdinalIgnoreCase))
                {
                    _aclService.ApplyInheritedDescendantAcl(descendant);
                    Record(events, "APPLY_DESCENDANT_INHERITANCE", descendant, "SUCCEEDED", "Explicit rules removed; boundary inheritance enabled.");
                }
            }

            // Runs only after all ACLs are written; the first unqualified entry throws and the
            // catch starts rollback.
            foreach (var entry in orderedEntries)
            {
                var qualification = _aclService.Qualify(entry.Path, entry.IsBoundaryRoot, entry.Grants);
                Record(events, "QUALIFY_ACL", entry.Path, qualification.Qualified ? "SUCCEEDED" : "FAILED",
                    qualification.Findings.Count == 0
                        ? "Exact ACL and inheritance contract verified."
                        : string.Join(" | ", qualification.Findings));
                if (!qualification.Qualified)
                    throw new CanonicalDirectoryQualificationException($"ACL qualification failed for '{entry.Path}'.");
            }

            // These records state in the log that the operation moves no files and redirects no
            // reader or writer.
            Record(events, "ARTIFACT_MOVE_GATE", string.Empty, "PROHIBITED", "No file copy, move, rename, delete, or migration API exists in this transaction.");
            Record(events, "CONSUMER_CUTOVER_GATE", string.Empty, "PROHIBITED", "No active reader or writer is referenced or redirected.");
            // Accepted is returned only after every entry qualified.
            return Complete(operationId, started, CanonicalDirectoryInitializationStatus.Accepted, true, null, events);
        }
        catch (Exception exception)
        {
            if (!mutationStarted)
            {
                // Nothing was created or rewritten, so the failure is only logged.
                Record(events, "PREFLIGHT", string.Empty, "REJECTED", exception.Message);
                return Complete(operationId, started, CanonicalDirectoryInitializationStatus.RejectedPreflight, false, exception, events);
            }

            // A false result, from any failed restore or undeletable directory, turns the status
            // into FailedRollbackIncomplete.
            var restored = RollBack(
                originalDescriptors,
                createdCanonicalDirectories,
                createdSupportDirectories,
                events);

            return Complete(operationId, started,
                restored ? CanonicalDirectoryInitializationStatus.FailedRolledBack : CanonicalDirectoryInitializationStatus.FailedRollbackIncomplete,
                false, exception, events);
        }
    }

    /// <summary>
    /// Read-only verification of a pre-existing canonical graph. This never
    /// relocates, renames, deletes, or enumerates canonical artifact contents.
    /// </summary>
    public CanonicalDirectoryInitializationEvidence QualifyExistingSkeleton(
        CanonicalDirectorySecurityPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var operationId = Guid.NewGuid();
        var started = _timeProvider.GetUtcNow();
        var events = new List<CanonicalDirectoryInitializationEvent>();

        try
        {
            // Read-only: every failure, including plan validation, is reported as
            // RejectedPreflight, and there is nothing to roll back.
            plan.Validate();
            foreach (var entry in plan.EntriesInCreationOrder())
            {
                // Stops at the first missing, reparse-point or unqualified entry, so later entries
                // get no event.
                if (!_fileSystem.DirectoryExists(entry.Path))
                    throw new CanonicalDirectoryPreflightException($"Registered canonical directory '{entry.Path}' does not exist.");
                if (_fileSystem.IsReparsePoint(entry.Path))
                    throw new CanonicalDirectoryPreflightException($"Registered canonical directory '{entry.Path}' is a reparse point.");

                var qualification = _aclService.Qualify(entry.Path, entry.IsBoundaryRoot, entry.Grants);
                Record(events, "QUALIFY_EXISTING_ACL", entry.Path,
                    qualification.Qualified ? "SUCCEEDED" : "FAILED",
                    qualification.Findings.Count == 0
                        ? "Registered directory and exact ACL contract verified without reading artifact contents."
                        : string.Join(" | ", qualification.Findings));
                if (!qualification.Qualified)
                    throw new CanonicalDirectoryQualificationException($"Existing ACL qualification failed for '{entry.Path}'.");
            }

            Record(events, "ARTIFACT_CONTENT_GATE", string.Empty, "NOT_READ",
                "PASS21 existing-graph qualification does not enumerate files or interpret artifact content.");
            Record(events, "ARTIFACT_MOVE_GATE", string.Empty, "PROHIBITED",
                "No copy, move, rename, delete, or migration API is admitted.");
            Record(events, "CONSUMER_CUTOVER_GATE", string.Empty, "PROHIBITED",
                "No reader or writer is referenced or redirected.");

            return Complete(operationId, started,
                CanonicalDirectoryInitializationStatus.Accepted, true, null, events);
        }
        catch (Exception exception)
        {
            Record(events, "EXISTING_GRAPH_QUALIFICATION", string.Empty, "REJECTED", exception.Message);
            return Complete(operationId, started,
                CanonicalDirectoryInitializationStatus.RejectedPreflight, false, exception, events);
        }
    }

    private void PreflightEmptySkeleton(
        CanonicalDirectorySecurityPlan plan,
        IReadOnlyList<CanonicalDirectoryPlanEntry> entries,
        List<CanonicalDirectoryInitializationEvent> events)
    {
        // Normalized so a registered path with a trailing separator still matches what enumeration
        // returns.
        var registeredPaths = entries.Select(entry => Normalize(entry.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var boundary in plan.Boundaries)
        {
            if (!_fileSystem.DirectoryExists(boundary.RootPath))
            {
                // A missing root passes, since it will be created empty.
                Record(events, "PREFLIGHT_BOUNDARY", boundary.RootPath, "SUCCEEDED", "Boundary root does not yet exist; empty-skeleton creation is admissible.");
                continue;
            }

            if (_fileSystem.IsReparsePoint(boundary.RootPath))
                throw new CanonicalDirectoryPreflightException($"Boundary root '{boundary.RootPath}' is a reparse point.");

            // With the System file system the enumeration is recursive, so one file anywhere below
            // the root rejects the run; FirstOrDefault stops at that file.
            var unexpectedFile = _fileSystem.EnumerateFiles(boundary.RootPath).FirstOrDefault();
            if (unexpectedFile is not null)
                throw new CanonicalDirectoryPreflightException($"Boundary '{boundary.RootPath}' contains file '{unexpectedFile}'. PASS20 may initialize only an empty directory skeleton.");

            foreach (var existing in _fileSystem.EnumerateDirectories(boundary.RootPath))
            {
                // Checked before registration, so a linked subdirectory is rejected even when its
                // path is registered.
                if (_fileSystem.IsReparsePoint(existing))
                    throw new CanonicalDirectoryPreflightException($"Canonical descendant '{existing}' is a reparse point.");
                if (!registeredPaths.Contains(Normalize(existing)))
                    throw new CanonicalDirectoryPreflightException($"Boundary '{boundary.RootPath}' contains unregistered directory '{existing}'.");
            }

            Record(events, "PREFLIGHT_BOUNDARY", boundary.RootPath, "SUCCEEDED", "Existing tree contains registered directories only and no files.");
        }
    }

    /// <summary>
    /// Walks up from each root's parent until an existing ancestor, collecting the missing ones;
    /// the set removes parents shared by both roots. For example, root C:\x\y\p with only C:\
    /// present yields C:\x\y and C:\x.
    /// </summary>
    private IReadOnlyList<string> MissingSupportDirectories(CanonicalDirectorySecurityPlan plan)
    {
        var missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var boundary in plan.Boundaries)
        {
            var current = Directory.GetParent(boundary.RootPath);
            // GetParent returns null above a drive root, which ends the walk.
            while (current is not null && !_fileSystem.DirectoryExists(current.FullName))
            {
                missing.Add(current.FullName);
                current = current.Parent;
            }
        }
        return missing.ToArray();
    }

    /// <summary>
    /// Restores captured ACLs shallowest first, then deletes created directories deepest first so
    /// children go before parents. Each step has its own try, so one failure does not stop the
    /// rest. The result is true only if every step succeeded or had nothing to do.
    /// </summary>
    private bool RollBack(
        IReadOnlyDictionary<string, byte[]> originalDescriptors,
        IReadOnlyList<string> createdCanonicalDirectories,
        IReadOnlyList<string> createdSupportDirectories,
        List<CanonicalDirectoryInitializationEvent> events)
    {
        var restored = true;

        foreach (var pair in originalDescriptors.OrderBy(pair => PathDepth(pair.Key)).ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                _aclService.RestoreAccessDescriptor(pair.Key, pair.Value);
                Record(events, "ROLLBACK_ACL", pair.Key, "SUCCEEDED", "Original access descriptor restored.");
            }
            catch (Exception exception)
            {
                restored = false;
                Record(events, "ROLLBACK_ACL", pair.Key, "FAILED", exception.Message);
            }
        }

        // Canonical and support directories are merged so one depth ordering covers both.
        var createdDirectories = createdCanonicalDirectories.Concat(createdSupportDirectories);
        foreach (var directory in createdDirectories.OrderByDescending(PathDepth).ThenByDescending(path => path, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // A directory already gone counts as undone.
                if (!_fileSystem.DirectoryExists(directory))
                    continue;
                // Never deletes recursively: anything put inside a created directory is kept and
                // the rollback is marked incomplete.
                if (!_fileSystem.IsDirectoryEmpty(directory))
                {
                    restored = false;
                    Record(events, "ROLLBACK_DIRECTORY", directory, "PRESERVED", "Directory became non-empty; rollback refuses recursive deletion.");
                    continue;
                }
                _fileSystem.DeleteEmptyDirectory(directory);
                Record(events, "ROLLBACK_DIRECTORY", directory, "SUCCEEDED", "New empty directory removed.");
            }
            catch (Exception exception)
            {
                restored = false;
                Record(events, "ROLLBACK_DIRECTORY", directory, "FAILED", exception.Message);
            }
        }

        return restored;
    }

    /// <summary>
    /// Finish time is read now. The failure type name and message are copied when there is an
    /// exception, and events are copied into a new array.
    /// </summary>
    private CanonicalDirectoryInitializationEvidence Complete(
        Guid operationId,
        DateTimeOffset started,
        CanonicalDirectoryInitializationStatus status,
        bool securityQualified,
        Exception? failure,
        IReadOnlyList<CanonicalDirectoryInitializationEvent> events)
    {
        return new CanonicalDirectoryInitializationEvidence(
            operationId,
            "PASS20-CANONICAL-DIRECTORY-ACL",
            "1.0.0",
            started,
            _timeProvider.GetUtcNow(),
            status,
            securityQualified,
            false,
            false,
            failure?.GetType().Name,
            failure?.Message,
            events.ToArray());
    }

    /// <summary>
    /// Every event is stamped with the injected clock at the moment it is logged.
    /// </summary>
    private void Record(
        List<CanonicalDirectoryInitializationEvent> events,
        string action,
        string path,
        string outcome,
        string detail)
    {
        events.Add(new CanonicalDirectoryInitializationEvent(
            _timeProvider.GetUtcNow(), action, path, outcome, detail));
    }

    /// <summary>
    /// Full path without trailing separator, the same normalization as the plan's helpers, so paths
    /// compare and sort alike.
    /// </summary>
    private static string Normalize(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    private static bool PathsEqual(string left, string right)
        => string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Separator count, e.g. C:\a\b gives 2; used to order parents before children.
    /// </summary>
    private static int PathDepth(string path)
        => Normalize(path).Count(character => character == Path.DirectorySeparatorChar ||
            character == Path.AltDirectorySeparatorChar);
}

/// <summary>
/// Direct System.IO implementation. Both enumerations walk the whole tree, IsReparsePoint returns
/// false for a missing directory, and deletion is non-recursive, so Directory.Delete throws on a
/// non-empty directory.
/// </summary>
public sealed class SystemCanonicalDirectoryFileSystem : ICanonicalDirectoryFileSystem
{
    public bool DirectoryExists(string path) => Directory.Exists(path);

    public bool IsReparsePoint(string path)
        => Directory.Exists(path) &&
           File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);

    public IEnumerable<string> EnumerateDirectories(string root)
        => Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories);

    public IEnumerable<string> EnumerateFiles(string root)
        => Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public bool IsDirectoryEmpty(string path)
        => !Directory.EnumerateFileSystemEntries(path).Any();

    public void DeleteEmptyDirectory(string path) => Directory.Delete(path, recursive: false);
}

/// <summary>
/// Windows directory ACL operations on the access section only; every public method checks the OS
/// first and throws PlatformNotSupportedException elsewhere.
/// </summary>
public sealed class WindowsCanonicalDirectoryAclService : ICanonicalDirectoryAclService
{
    /// <summary>
    /// Rules written with these flags apply to subfolders and files, which is how descendants
    /// receive the root grants.
    /// </summary>
    private const InheritanceFlags DescendantInheritance =
        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

    public byte[] CaptureAccessDescriptor(string path)
    {
        EnsureWindows();
        var security = GetSecurity(path);
        // The descriptor was read with the access section only, and RestoreAccessDescriptor writes
        // back only that section.
        return security.GetSecurityDescriptorBinaryForm();
    }

    public void RestoreAccessDescriptor(string path, byte[] descriptor)
    {
        EnsureWindows();
        ArgumentNullException.ThrowIfNull(descriptor);
        var security = GetSecurity(path);
        security.SetSecurityDescriptorBinaryForm(descriptor, AccessControlSections.Access);
        SetSecurity(path, security);
    }

    /// <summary>
    /// Disables inheritance without copying inherited rules, clears explicit rules, then adds one
    /// allow rule per grant, so the written DACL holds exactly the grants.
    /// </summary>
    public void ApplyBoundaryAcl(string path, IReadOnlyList<CanonicalAclGrant> grants)
    {
        EnsureWindows();
        var security = GetSecurity(path);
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

    /// <summary>
    /// Turning protection on first drops the inherited copies and explicit rules are then cleared.
    /// Turning protection off again leaves the directory with only rules inherited from its parent
    /// once written.
    /// </summary>
    public void ApplyInheritedDescendantAcl(string path)
    {
        EnsureWindows();
        var security = GetSecurity(path);
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        RemoveExplicitRules(security);
        security.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
        SetSecurity(path, security);
    }

    /// <summary>
    /// Collects every mismatch as a finding instead of throwing, and is qualified only with no
    /// findings. A root must be protected with explicit rules only, and a descendant unprotected
    /// with inherited rules only. In both cases the ORed rights per SID must equal the grant
    /// exactly.
    /// </summary>
    public CanonicalAclQualification Qualify(
        string path,
        bool isBoundaryRoot,
        IReadOnlyList<CanonicalAclGrant> grants)
    {
        EnsureWindows();
        var security = GetSecurity(path);
        var findings = new List<string>();

        if (!security.AreAccessRulesCanonical)
            findings.Add("DACL is not canonical.");

        if (security.AreAccessRulesProtected != isBoundaryRoot)
        {
            findings.Add(isBoundaryRoot
                ? "Boundary root inheritance is not protected."
                : "Descendant inheritance is protected instead of inherited from its boundary root.");
        }

        var allRules = security.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier))
            .Cast<AuthorizationRule>()
            .OfType<FileSystemAccessRule>()
            .ToList();

        if (allRules.Any(rule => rule.AccessControlType != AccessControlType.Allow))
            findings.Add("DACL contains a deny or unsupported access rule.");

        if (isBoundaryRoot && allRules.Any(rule => rule.IsInherited))
            findings.Add("Boundary root contains inherited access rules.");
        if (!isBoundaryRoot && allRules.Any(rule => !rule.IsInherited))
            findings.Add("Descendant contains explicit access rules.");

        var expectedInheritedState = !isBoundaryRoot;
        var expected = grants.ToDictionary(grant => grant.Sid.Value, grant => grant.Rights, StringComparer.Ordinal);
        var actual = new Dictionary<string, FileSystemRights>(StringComparer.Ordinal);

        foreach (var rule in allRules.Where(rule =>
            rule.AccessControlType == AccessControlType.Allow &&
            rule.IsInherited == expectedInheritedState))
        {
            if (rule.IdentityReference is not SecurityIdentifier sid)
            {
                findings.Add($"Rule identity '{rule.IdentityReference.Value}' was not returned as a SID.");
                continue;
            }
            // Every counted rule must carry the same inherit flags ApplyBoundaryAcl writes, and no
            // propagation flags.
            if (rule.InheritanceFlags != DescendantInheritance ||
                rule.PropagationFlags != PropagationFlags.None)
            {
                findings.Add($"SID '{sid.Value}' has non-canonical inheritance or propagation flags.");
            }
            // Rights for a SID split over several rules are ORed; for example, two rules with
            // ReadAttributes and Delete compare as ReadAttributes|Delete.
            actual[sid.Value] = actual.TryGetValue(sid.Value, out var existing)
                ? existing | rule.FileSystemRights
                : rule.FileSystemRights;
        }

        foreach (var (sidValue, rights) in expected)
        {
            // Exact match: rights wider or narrower than the grant are both findings.
            if (!actual.TryGetValue(sidValue, out var actualRights))
                findings.Add($"Required SID '{sidValue}' is absent.");
            else if (actualRights != rights)
                findings.Add($"SID '{sidValue}' rights are '{actualRights}' instead of exact '{rights}'.");
        }

        // Any counted SID absent from the grants is a finding.
        foreach (var sidValue in actual.Keys.Except(expected.Keys, StringComparer.Ordinal))
            findings.Add($"Unexpected SID '{sidValue}' is present.");

        return new CanonicalAclQualification(path, findings.Count == 0, findings);
    }

    private static DirectorySecurity GetSecurity(string path)
        => new DirectoryInfo(path).GetAccessControl(AccessControlSections.Access);

    private static void SetSecurity(string path, DirectorySecurity security)
        => new DirectoryInfo(path).SetAccessControl(security);

    /// <summary>
    /// Only explicit rules are taken, and each is removed by exact match.
    /// </summary>
    private static void RemoveExplicitRules(DirectorySecurity security)
    {
        foreach (AuthorizationRule rule in security.GetAccessRules(
            includeExplicit: true, includeInherited: false, typeof(SecurityIdentifier)))
        {
            if (rule is FileSystemAccessRule fileSystemRule)
                security.RemoveAccessRuleSpecific(fileSystemRule);
        }
    }

    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Canonical Windows ACL qualification requires Windows.");
    }
}

/// <summary>
/// Raised for a directory state that blocks a run; the initializer catches any exception type, so
/// both kinds go through the same status logic.
/// </summary>
public sealed class CanonicalDirectoryPreflightException : InvalidOperationException
{
    public CanonicalDirectoryPreflightException(string message) : base(message) { }
}

/// <summary>
/// Raised when a directory's ACL fails Qualify.
/// </summary>
public sealed class CanonicalDirectoryQualificationException : InvalidOperationException
{
    public CanonicalDirectoryQualificationException(string message) : base(message) { }
}
