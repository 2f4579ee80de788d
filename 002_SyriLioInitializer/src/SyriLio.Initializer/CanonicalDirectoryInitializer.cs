/*
 * Runs two operations against a directory plan and reports the outcome as an evidence record
 * instead of throwing. InitializeEmptySkeleton is a transaction: it validates the plan, preflights
 * the existing trees, saves the DACL of each existing entry, creates missing ancestor folders and
 * then the plan's directories shallowest first, applies each boundary's root ACL before resetting
 * its descendants, and finally qualifies every entry. A mutationStarted flag decides whether a
 * failure is reported as a preflight rejection or triggers rollback. Rollback restores the saved
 * DACLs and deletes only directories this run created that are still empty.
 * QualifyExistingSkeleton only reads. Each step appends a timestamped event, and Complete copies
 * the events into the evidence.
 */
namespace SyriLio.Platform.Runtime;

public sealed class CanonicalDirectoryInitializer
{
    private readonly ICanonicalDirectoryFileSystem _fileSystem;
    private readonly ICanonicalDirectoryAclService _aclService;
    /// <summary>
    /// Supplies the start time, the completion time and every event timestamp. It defaults to the
    /// system clock when none is injected.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public CanonicalDirectoryInitializer(
        ICanonicalDirectoryFileSystem fileSystem,
        ICanonicalDirectoryAclService aclService,
        TimeProvider? timeProvider = null)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _aclService = aclService ?? throw new ArgumentNullException(nameof(aclService));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public CanonicalDirectoryInitializationEvidence InitializeEmptySkeleton(CanonicalDirectorySecurityPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // All run state is local to this call, so one initializer instance can serve repeated
        // runs.
        var operationId = Guid.NewGuid();
        var started = _timeProvider.GetUtcNow();
        var events = new List<CanonicalDirectoryInitializationEvent>();
        var originalDescriptors = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var createdCanonicalDirectories = new List<string>();
        var createdSupportDirectories = new List<string>();
        // The flag is set before each mutating call, so if that very call throws, the catch still
        // performs rollback.
        var mutationStarted = false;

        try
        {
            plan.Validate();
            var entries = plan.EntriesInCreationOrder();
            PreflightEmptySkeleton(plan, entries, events);

            // DACLs are saved only for entries that already exist, because directories this run
            // creates are deleted rather than restored. A failure here happens before any change,
            // so it is reported as a preflight rejection.
            foreach (var entry in entries.Where(entry => _fileSystem.DirectoryExists(entry.Path)))
            {
                originalDescriptors.Add(entry.Path, _aclService.CaptureAccessDescriptor(entry.Path));
                Record(events, "CAPTURE_ACL", entry.Path, "SUCCEEDED", "Original access descriptor captured for rollback.");
            }

            // Missing ancestors of the boundary roots are created one by one, shallowest first.
            // Creating them separately means rollback knows about them and can remove them.
            foreach (var supportPath in MissingSupportDirectories(plan)
                         .OrderBy(PathDepth)
                         .ThenBy(static path => path, StringComparer.OrdinalIgnoreCase))
            {
                mutationStarted = true;
                _fileSystem.CreateDirectory(supportPath);
                createdSupportDirectories.Add(supportPath);
                Record(events, "CREATE_SUPPORT_DIRECTORY", supportPath, "SUCCEEDED", "Parent container only; outside both canonical authority roots.");
            }

            // Existence is checked as each entry is reached. Because entries run shallow first, a
            // parent is in place before its children are created.
            foreach (var entry in entries.Where(entry => !_fileSystem.DirectoryExists(entry.Path)))
            {
                mutationStarted = true;
                _fileSystem.CreateDirectory(entry.Path);
                createdCanonicalDirectories.Add(entry.Path);
                Record(events, "CREATE_CANONICAL_DIRECTORY", entry.Path, "SUCCEEDED", $"Boundary={entry.Boundary}; authorityBearing={entry.AuthorityBearing}.");
            }

            // Runs for every boundary in the plan. The root ACL is written before the descendants,
            // and the descendants go shallow first, so each one inherits from an ancestor that has
            // already been reset.
            foreach (var boundary in plan.Boundaries)
            {
                mutationStarted = true;
                _aclService.ApplyBoundaryAcl(boundary.RootPath, boundary.Grants);
                Record(events, "APPLY_BOUNDARY_ACL", boundary.RootPath, "SUCCEEDED", "Inheritance disabled; exact explicit allow list applied.");

                foreach (var path in boundary.Directories
                             .Where(path => !PathsEqual(path, boundary.RootPath))
                             .OrderBy(PathDepth)
                             .ThenBy(static path => path, StringComparer.OrdinalIgnoreCase))
                {
                    _aclService.ApplyInheritedDescendantAcl(path);
                    Record(events, "APPLY_DESCENDANT_INHERITANCE", path, "SUCCEEDED", "Explicit rules removed; boundary inheritance enabled.");
                }
            }

            // Qualification runs only after all ACL writes. The first entry that fails throws, and
            // because mutation has started, the catch rolls the run back.
            foreach (var entry in entries)
            {
                var qualification = _aclService.Qualify(entry.Path, entry.IsBoundaryRoot, entry.Grants);
                Record(
                    events,
                    "QUALIFY_ACL",
                    entry.Path,
                    qualification.Qualified ? "SUCCEEDED" : "FAILED",
                    qualification.Findings.Count == 0
                        ? "Exact ACL and inheritance contract verified."
                        : string.Join(" | ", qualification.Findings));

                if (!qualification.Qualified)
                {
                    throw new CanonicalDirectoryQualificationException(
                        $"ACL qualification failed for '{entry.Path}'.");
                }
            }

            Record(events, "ARTIFACT_MOVE_GATE", string.Empty, "PROHIBITED", "No file copy, move, rename, delete, or migration API exists in this transaction.");
            Record(events, "CONSUMER_CUTOVER_GATE", string.Empty, "PROHIBITED", "No active reader or writer is referenced or redirected.");

            return Complete(operationId, started, CanonicalDirectoryInitializationStatus.Accepted, true, null, events);
        }
        catch (Exception exception)
        {
            // Nothing on disk has changed yet, so there is nothing to undo.
            if (!mutationStarted)
            {
                Record(events, "PREFLIGHT", string.Empty, "REJECTED", exception.Message);
                return Complete(operationId, started, CanonicalDirectoryInitializationStatus.RejectedPreflight, false, exception, events);
            }

            // The outcome of rollback picks the status: RolledBack if every step succeeded,
            // RollbackFailed otherwise.
            var rollbackSucceeded = RollBack(originalDescriptors, createdCanonicalDirectories, createdSupportDirectories, events);
            return Complete(
                operationId,
                started,
                rollbackSucceeded
                    ? CanonicalDirectoryInitializationStatus.RolledBack
                    : CanonicalDirectoryInitializationStatus.RollbackFailed,
                false,
                exception,
                events);
        }
    }

    /// <summary>
    /// Makes no changes. It stops at the first entry that is missing, is a reparse point or fails
    /// qualification, and reports every such failure as RejectedPreflight.
    /// </summary>
    public CanonicalDirectoryInitializationEvidence QualifyExistingSkeleton(CanonicalDirectorySecurityPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var operationId = Guid.NewGuid();
        var started = _timeProvider.GetUtcNow();
        var events = new List<CanonicalDirectoryInitializationEvent>();

        try
        {
            plan.Validate();
            foreach (var entry in plan.EntriesInCreationOrder())
            {
                if (!_fileSystem.DirectoryExists(entry.Path))
                {
                    throw new CanonicalDirectoryPreflightException(
                        $"Registered canonical directory '{entry.Path}' does not exist.");
                }

                if (_fileSystem.IsReparsePoint(entry.Path))
                {
                    throw new CanonicalDirectoryPreflightException(
                        $"Registered canonical directory '{entry.Path}' is a reparse point.");
                }

                var qualification = _aclService.Qualify(entry.Path, entry.IsBoundaryRoot, entry.Grants);
                Record(
                    events,
                    "QUALIFY_EXISTING_ACL",
                    entry.Path,
                    qualification.Qualified ? "SUCCEEDED" : "FAILED",
                    qualification.Findings.Count == 0
                        ? "Registered directory and exact ACL contract verified without reading artifact contents."
                        : string.Join(" | ", qualification.Findings));

                if (!qualification.Qualified)
                {
                    throw new CanonicalDirectoryQualificationException(
                        $"Existing ACL qualification failed for '{entry.Path}'.");
                }
            }

            Record(events, "ARTIFACT_CONTENT_GATE", string.Empty, "NOT_READ", "PASS21 existing-graph qualification does not enumerate files or interpret artifact content.");
            Record(events, "ARTIFACT_MOVE_GATE", string.Empty, "PROHIBITED", "No copy, move, rename, delete, or migration API is admitted.");
            Record(events, "CONSUMER_CUTOVER_GATE", string.Empty, "PROHIBITED", "No reader or writer is referenced or redirected.");
            return Complete(operationId, started, CanonicalDirectoryInitializationStatus.Accepted, true, null, events);
        }
        catch (Exception exception)
        {
            Record(
                events,
                "EXISTING_GRAPH_QUALIFICATION",
                string.Empty,
                "REJECTED",
                exception.Message);

            return Complete(
                operationId,
                started,
                CanonicalDirectoryInitializationStatus.RejectedPreflight,
                false,
                exception,
                events);
        }
    }

    private void PreflightEmptySkeleton(
        CanonicalDirectorySecurityPlan plan,
        IReadOnlyList<CanonicalDirectoryPlanEntry> entries,
        List<CanonicalDirectoryInitializationEvent> events)
    {
        // Holds the entries of all boundaries, so a directory under one boundary passes if any
        // boundary registers it.
        var registeredPaths = entries.Select(static entry => Normalize(entry.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var boundary in plan.Boundaries)
        {
            // A missing root is acceptable because the run will create it.
            if (!_fileSystem.DirectoryExists(boundary.RootPath))
            {
                Record(events, "PREFLIGHT_BOUNDARY", boundary.RootPath, "SUCCEEDED", "Boundary root does not yet exist; empty-skeleton creation is admissible.");
                continue;
            }

            if (_fileSystem.IsReparsePoint(boundary.RootPath))
            {
                throw new CanonicalDirectoryPreflightException(
                    $"Boundary root '{boundary.RootPath}' is a reparse point.");
            }

            // Enumeration is recursive, so a single file at any depth under the root rejects the
            // whole run.
            var existingFile = _fileSystem.EnumerateFiles(boundary.RootPath).FirstOrDefault();
            if (existingFile is not null)
            {
                throw new CanonicalDirectoryPreflightException(
                    $"Boundary '{boundary.RootPath}' contains file '{existingFile}'. PASS20 may initialize only an empty directory skeleton.");
            }

            // Every existing subdirectory must be a registered entry, compared after normalization
            // and without regard to case, and none may be a reparse point.
            foreach (var directory in _fileSystem.EnumerateDirectories(boundary.RootPath))
            {
                if (_fileSystem.IsReparsePoint(directory))
                {
                    throw new CanonicalDirectoryPreflightException(
                        $"Canonical descendant '{directory}' is a reparse point.");
                }

                if (!registeredPaths.Contains(Normalize(directory)))
                {
                    throw new CanonicalDirectoryPreflightException(
                        $"Boundary '{boundary.RootPath}' contains unregistered directory '{directory}'.");
                }
            }

            Record(events, "PREFLIGHT_BOUNDARY", boundary.RootPath, "SUCCEEDED", "Existing tree contains registered directories only and no files.");
        }
    }

    /// <summary>
    /// Climbs from each root's parent until it reaches an ancestor that exists. For example, with
    /// root D:\x\y\z and only D:\ present, it returns D:\x\y and D:\x. The set collapses ancestors
    /// that several roots share.
    /// </summary>
    private IReadOnlyList<string> MissingSupportDirectories(CanonicalDirectorySecurityPlan plan)
    {
        var missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var boundary in plan.Boundaries)
        {
            var parent = Directory.GetParent(boundary.RootPath);
            while (parent is not null && !_fileSystem.DirectoryExists(parent.FullName))
            {
                missing.Add(parent.FullName);
                parent = parent.Parent;
            }
        }

        return missing.ToArray();
    }

    private bool RollBack(
        IReadOnlyDictionary<string, byte[]> originalDescriptors,
        IReadOnlyList<string> createdCanonicalDirectories,
        IReadOnlyList<string> createdSupportDirectories,
        List<CanonicalDirectoryInitializationEvent> events)
    {
        var allSucceeded = true;

        // Saved DACLs are restored shallowest first. A restore that fails is recorded and the loop
        // continues.
        foreach (var (path, descriptor) in originalDescriptors
                     .OrderBy(static pair => PathDepth(pair.Key))
                     .ThenBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                _aclService.RestoreAccessDescriptor(path, descriptor);
                Record(events, "ROLLBACK_ACL", path, "SUCCEEDED", "Original access descriptor restored.");
            }
            catch (Exception exception)
            {
                allSucceeded = false;
                Record(events, "ROLLBACK_ACL", path, "FAILED", exception.Message);
            }
        }

        // Canonical and support directories are deleted together, deepest first, so children go
        // before their parents. A path that is already gone is skipped. A directory that has
        // gained content is kept and counts as a rollback failure.
        foreach (var path in createdCanonicalDirectories.Concat(createdSupportDirectories)
                     .OrderByDescending(PathDepth)
                     .ThenByDescending(static path => path, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (!_fileSystem.DirectoryExists(path))
                {
                    continue;
                }

                if (!_fileSystem.IsDirectoryEmpty(path))
                {
                    allSucceeded = false;
                    Record(events, "ROLLBACK_DIRECTORY", path, "PRESERVED", "Directory became non-empty; rollback refuses recursive deletion.");
                    continue;
                }

                _fileSystem.DeleteEmptyDirectory(path);
                Record(events, "ROLLBACK_DIRECTORY", path, "SUCCEEDED", "New empty directory removed.");
            }
            catch (Exception exception)
            {
                allSucceeded = false;
                Record(events, "ROLLBACK_DIRECTORY", path, "FAILED", exception.Message);
            }
        }

        return allSucceeded;
    }

    /// <summary>
    /// The binding identifier and version are fixed values, and ArtifactContentsVerified and
    /// ArtifactsMoved are always false. The failure fields come from the exception, or are null on
    /// success.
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
            ArtifactContentsVerified: false,
            ArtifactsMoved: false,
            failure?.GetType().Name,
            failure?.Message,
            events.ToArray());
    }

    private void Record(
        List<CanonicalDirectoryInitializationEvent> events,
        string action,
        string path,
        string outcome,
        string detail)
    {
        events.Add(new CanonicalDirectoryInitializationEvent(
            _timeProvider.GetUtcNow(),
            action,
            path,
            outcome,
            detail));
    }

    /// <summary>
    /// GetFullPath resolves relative paths and "." or ".." segments. Trimming the trailing
    /// separator makes C:\a\ equal C:\a, while a root such as C:\ keeps its separator.
    /// </summary>
    private static string Normalize(string path)
    {
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    private static bool PathsEqual(string left, string right)
    {
        return string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts separators in the normalized path, so C:\a\b has depth 2. The value is used only as a
    /// sort key.
    /// </summary>
    private static int PathDepth(string path)
    {
        return Normalize(path).Count(static character =>
            character == Path.DirectorySeparatorChar || character == Path.AltDirectorySeparatorChar);
    }
}

/// <summary>
/// Signals a plan or tree that fails a precondition; the catch records its message, and its class
/// name becomes FailureTypeName.
/// </summary>
public sealed class CanonicalDirectoryPreflightException : InvalidOperationException
{
    public CanonicalDirectoryPreflightException(string message) : base(message)
    {
    }
}

/// <summary>
/// Thrown when Qualify reports findings for an entry; the findings themselves are already recorded
/// in that entry's event.
/// </summary>
public sealed class CanonicalDirectoryQualificationException : InvalidOperationException
{
    public CanonicalDirectoryQualificationException(string message) : base(message)
    {
    }
}
