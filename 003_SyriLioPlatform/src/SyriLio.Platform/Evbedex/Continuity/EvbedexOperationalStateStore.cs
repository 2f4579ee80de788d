/*
 * Keeps one JSON continuity record for the EVBEDEX provisioning mission and serializes every
 * read-modify-write of it behind a single semaphore. InitializeAsync loads the file, or notes that
 * it is missing, or quarantines it when it cannot be parsed. It then counts a new physical boot,
 * rotates the session identity, and decides whether the result may be written yet. Most public
 * Record, Set and Mark methods go through MutateAsync. MutateAsync refuses to run unless the load
 * disposition is Loaded, applies a lambda to the live State, and rewrites the file through a
 * temp-file swap. A store that did not load becomes writable only through
 * AcceptFreshContinuityAsync, when the file was missing, or through ArchiveAndResetAsync, from any
 * disposition.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Evbedex.Continuity;

/// <summary>
/// Durable EVBEDEX-only continuity boundary. No authority artifact inherits from this type.
/// </summary>
public sealed class EvbedexOperationalStateStore
{
    /// <summary>
    /// StatePath joins this name to RuntimePaths.StateContinuity, and every persist writes to that
    /// path plus ".tmp" before swapping the file in.
    /// </summary>
    private const string FileName = "evbedex-operational-state.json";
    /// <summary>
    /// This is a binary semaphore that serializes loading, every mutation and every write of State.
    /// It is not reentrant. A mutation lambda that awaited another public method of this store
    /// would wait on itself forever, so lambdas only touch the state object they are handed.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Indented output keeps the file readable when it is archived for forensics. Case-insensitive
    /// property matching lets a file whose property casing differs still deserialize. The same
    /// options object is used for both reading and writing.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Carries the three values that LoadOrCreateAsync decides together, so InitializeAsync can
    /// assign State, LoadDisposition and LoadDetail side by side while holding the gate.
    /// </summary>
    private sealed record OperationalStateLoadResult(
        EvbedexOperationalState State,
        EvbedexOperationalStateLoadDisposition Disposition,
        string Detail);

    /// <summary>
    /// This is the live in-memory record. Mutations change this object in place before it is
    /// written, and the getter takes no lock, so a reader outside the gate can see a change whose
    /// write has not finished.
    /// </summary>
    public EvbedexOperationalState State { get; private set; } = new();
    /// <summary>
    /// Set by InitializeAsync and promoted to Loaded by AcceptFreshContinuityAsync or
    /// ArchiveAndResetAsync. CanPersistAuthority reads it, and through DemandWritableAuthority so
    /// does every MutateAsync and EnsureMissionAsync call.
    /// </summary>
    public EvbedexOperationalStateLoadDisposition LoadDisposition { get; private set; }
    /// <summary>
    /// A human-readable reason for the current disposition. It is embedded in the exception
    /// messages of DemandWritableAuthority and AcceptFreshContinuityAsync, and on corruption it is
    /// copied into ResumeReason.
    /// </summary>
    public string LoadDetail { get; private set; } = "Operational State has not been initialized.";

    /// <summary>
    /// Only a deterministic, cryptographically valid state may grant mutation authority.
    /// A missing or quarantined file receives an in-memory continuity object for the
    /// first fresh-continuity admission, but its provisional session identity is not
    /// written until Boot has reconciled it against independent mission surfaces.
    /// </summary>
    public bool CanPersistAuthority =>
        LoadDisposition == EvbedexOperationalStateLoadDisposition.Loaded;

    /// <summary>
    /// Recomputed on each access, so it follows RuntimePaths.StateContinuity. The load, quarantine,
    /// archive and persist steps all key off this value.
    /// </summary>
    public string StatePath => Path.Combine(RuntimePaths.StateContinuity, FileName);

    /// <summary>
    /// Intended to run once per process start. The order matters: load first; return early for a
    /// corrupt file; otherwise observe the boot, rotate the session (current becomes previous) and
    /// stamp the launch. Only a file that actually loaded is persisted. A missing file keeps
    /// everything in memory until AcceptFreshContinuityAsync promotes it.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Runs before the directory is created or read. Any exception it throws leaves the
            // method after the finally releases the gate, and State, LoadDisposition and
            // LoadDetail keep their previous values.
            CanonicalTopologyCutoverCoordinator.EnsureAccepted();
            Directory.CreateDirectory(RuntimePaths.StateContinuity);
            // Only JsonException and a null result are turned into a quarantine. Other I/O
            // failures while reading, such as access denied, propagate out of InitializeAsync.
            var loaded = await LoadOrCreateAsync(cancellationToken);
            State = loaded.State;
            LoadDisposition = loaded.Disposition;
            LoadDetail = loaded.Detail;

            // A corrupt state quarantine is distinct from confirmed first use. It
            // remains a non-persisting fallback until Owner Mission Reset creates an
            // authoritative successor from its forensic evidence.
            if (LoadDisposition == EvbedexOperationalStateLoadDisposition.CorruptQuarantined)
            {
                // These flags live only in memory. This branch returns before PersistUnsafeAsync,
                // and DemandWritableAuthority blocks all later mutations. For a corrupt file no
                // boot is counted and no session is rotated.
                State.ResumeRequired = true;
                State.ResumeReason = LoadDetail;
                return;
            }

            // Raises older records to at least schema 5 and never lowers a newer value. For
            // example, 3 becomes 5 and 7 stays 7.
            State.SchemaVersion = Math.Max(State.SchemaVersion, 5);
            var now = DateTimeOffset.UtcNow;
            // Captured before the rotation below overwrites it. At this point
            // CurrentSessionCompletedCleanly still describes the session that ran before this
            // launch. Only MarkCleanShutdownAsync or a reset sets it to true.
            var priorCleanStop = State.CurrentSessionCompletedCleanly;
            // Counts a new physical boot only when the uptime-derived boot time has moved.
            // Relaunching the process within the same Windows boot adds no boot record and leaves
            // BootCount unchanged.
            ObservePhysicalBootUnsafe(now);
            State.PreviousSessionId = State.CurrentSessionId;
            State.PreviousSessionCompletedCleanly = priorCleanStop;
            // A fresh 32-hex-digit identifier (Guid "N" format, no hyphens) for this launch. The
            // next line marks it unclean until MarkCleanShutdownAsync runs.
            State.CurrentSessionId = Guid.NewGuid().ToString("N");
            State.CurrentSessionCompletedCleanly = false;
            // The ??= keeps the first launch time across all later launches. Only a reset or a
            // missing file produces a new one.
            State.FirstLaunchUtc ??= now;
            State.LastLaunchUtc = now;
            State.LaunchCount++;

            // Example: ActiveMissionId is set, the checkpoint is WindowsSetupCommitted, and the
            // last session never reached MarkCleanShutdownAsync, so a resume is required. With no
            // mission, or a mission at MissionComplete, this never triggers.
            if (!priorCleanStop &&
                !string.IsNullOrWhiteSpace(State.ActiveMissionId) &&
                State.ProvisioningCheckpoint != ProvisioningCheckpoint.MissionComplete)
            {
                State.ResumeRequired = true;
                // The ??= preserves a more specific reason already recorded by a mutator before
                // the unclean stop, such as a restart-governor or driver-assurance reason.
                State.ResumeReason ??=
                    "Previous EVBEDEX session did not terminate cleanly during an active mission.";
            }

            if (LoadDisposition ==
                EvbedexOperationalStateLoadDisposition.CreatedFromMissing)
            {
                // For a missing file, the new boot record, session ID and launch stamps exist only
                // in memory. If AcceptFreshContinuityAsync never runs, they vanish with the
                // process.
                LoadDetail +=
                    " Provisional boot/session observations are held in memory pending Boot fresh-continuity admission.";
            }
            else
            {
                // A loaded file is rewritten at once, so the incremented LaunchCount, the new
                // session and any new boot record survive even if the process dies before its
                // first mutation.
                await PersistUnsafeAsync(cancellationToken);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Converts a provisional, Boot-admitted missing continuity record into
    /// an authoritative store. No fact claiming host custody may precede this step.
    /// </summary>
    public async Task AcceptFreshContinuityAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Idempotent: a store that is already writable returns without writing again.
            if (LoadDisposition == EvbedexOperationalStateLoadDisposition.Loaded)
                return;
            // A quarantined corrupt file cannot be promoted here. Its only path back to a writable
            // state is ArchiveAndResetAsync.
            if (LoadDisposition !=
                EvbedexOperationalStateLoadDisposition.CreatedFromMissing)
            {
                throw new InvalidOperationException(
                    $"Fresh continuity cannot be admitted from load disposition {LoadDisposition}. {LoadDetail}");
            }

            // The write happens before the disposition flips. If the write throws, the store stays
            // CreatedFromMissing and keeps refusing mutations.
            await PersistUnsafeAsync(cancellationToken);
            LoadDisposition = EvbedexOperationalStateLoadDisposition.Loaded;
            LoadDetail =
                "Boot adjudicated missing Operational State as a fresh continuity boundary after independent mission-identity reconciliation.";
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Owner Mission Reset is the sole non-ZACL successor-birth path after corruption.
    /// The old bytes are preserved as forensics, then a deterministic fresh state accepts writes.
    /// </summary>
    public async Task<string?> ArchiveAndResetAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Unlike MutateAsync, this method skips DemandWritableAuthority, so it works from any
            // disposition, including CorruptQuarantined and CreatedFromMissing.
            CanonicalTopologyCutoverCoordinator.EnsureAccepted();
            Directory.CreateDirectory(RuntimePaths.StateContinuity);
            Directory.CreateDirectory(RuntimePaths.ForensicsReset);

            string? archivePath = null;
            // A missing live file gives no archive and a null return. This is the case after
            // QuarantineCorruptState has moved a corrupt file away.
            if (File.Exists(StatePath))
            {
                var dir = Path.Combine(RuntimePaths.ForensicsReset, "Provisioning Mission Resets");
                Directory.CreateDirectory(dir);
                // The name carries the UTC time to the second. File.Copy with overwrite false
                // throws if that name already exists, and such a throw leaves State and the
                // disposition as they were.
                archivePath = Path.Combine(
                    dir,
                    $"evbedex-operational-state.reset-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json");
                // The file is copied, not moved. The live file stays in place until
                // PersistUnsafeAsync replaces it, so a failure before that write leaves the old
                // record on disk.
                File.Copy(StatePath, archivePath, overwrite: false);
            }

            var tempPath = StatePath + ".tmp";
            // Removes a leftover temp file from an interrupted earlier write before the successor
            // state is persisted.
            if (File.Exists(tempPath)) File.Delete(tempPath);
            // Both clean-session flags start true, so the next InitializeAsync sees a clean prior
            // stop and does not demand a resume from an unclean session. Every other field takes
            // the type's defaults.
            State = new EvbedexOperationalState
            {
                CurrentSessionCompletedCleanly = true,
                PreviousSessionCompletedCleanly = true
            };
            // The accepted reset itself establishes authority; no synthetic boot observation is recorded here.
            await PersistUnsafeAsync(cancellationToken);
            LoadDisposition = EvbedexOperationalStateLoadDisposition.Loaded;
            LoadDetail = "Operational State authority was explicitly re-established by Owner Mission Reset.";
            // Null when no live file existed to archive.
            return archivePath;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Performs the same mission reset as BeginMissionAsync, but leaves an existing, unfinished
    /// mission untouched, so repeated calls are harmless. It takes the gate and checks authority
    /// itself instead of using MutateAsync, so the early return writes nothing.
    /// </summary>
    public async Task EnsureMissionAsync(string missionType, string? expectedPreRebootOs = null, string? expectedPostRebootOs = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(missionType);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            DemandWritableAuthority();
            // Example: ActiveMissionId is set and the checkpoint is MediaAcquired, so the method
            // returns. At MissionComplete, or with no ID, a new mission ID is minted and all
            // mission-scoped evidence is cleared.
            if (!string.IsNullOrWhiteSpace(State.ActiveMissionId) &&
                State.ProvisioningCheckpoint != ProvisioningCheckpoint.MissionComplete)
            {
                return;
            }
            // From here the reset clears route, media, network, servicing, restart-governor,
            // scan-prepare and driver-assurance fields. Evidence from the previous mission
            // therefore cannot stand as proof in the new one. Session identity, boot history and
            // launch counters are left as they are.
            State.ActiveMissionId = Guid.NewGuid().ToString("N");
            State.ActiveMissionType = missionType;
            State.MissionStartedUtc = DateTimeOffset.UtcNow;
            State.ProvisioningCheckpoint = ProvisioningCheckpoint.None;
            State.CheckpointRecordedUtc = null;
            State.ResumeRequired = false;
            State.ResumeReason = null;
            ClearPreSetupServicingRestartStateUnsafe(State);
            ClearPreSetupRestartGovernorStateUnsafe(State);
            State.ExpectedPreRebootOs = expectedPreRebootOs;
            State.ExpectedPostRebootOs = expectedPostRebootOs;
            State.Windows11ProvisioningVerified = false;
            State.Windows11ProvisioningVerifiedUtc = null;
            State.VerifiedWindowsProductName = null;
            State.VerifiedWindowsBuildNumber = null;
            ResetRouteStateUnsafe(State);
            State.ManagedIsoPath = null;
            State.MediaValidatedUtc = null;
            State.MediaSha256 = null;
            State.MediaLengthBytes = null;
            State.PreInstallNetworkIsolationVerified = false;
            State.PreInstallNetworkIsolationVerifiedUtc = null;
            State.IntentionallyIsolatedNetworkAdapters.Clear();
            State.SecuredRecoveryDriverPayloads.Clear();
            State.PostProvisionNetworkResetIssuedBootNumber = null;
            State.PostProvisionNetworkResetIssuedUtc = null;
            State.PostProvisionNetworkResetVerified = false;
            ClearScanPrepareStateUnsafe(State);
            State.PreProvisionWlanIntent = null;
            State.PostProvisionNetworkAttention = null;
            State.PostProvisionDriverAssuranceStarted = false;
            State.PostProvisionDriverStepId = null;
            State.PostProvisionDriverStepUtc = null;
            State.PostProvisionDriverEvidence = null;
            // Persisted only on the new-mission path, while still holding the gate, so the fresh
            // mission ID is durable before any caller records a checkpoint against it.
            await PersistUnsafeAsync(cancellationToken);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Replaces the mission-owned set of driver payloads that Windows must never be
    /// allowed to replace from Update catalog. EVBEDEX records source-agnostic immutable
    /// payload file identities and lets ZDRVM resolve the OS-specific receipt surface.
    /// </summary>
    public Task SetSecuredRecoveryDriverPayloadsAsync(
        IEnumerable<string> payloadPaths,
        CancellationToken cancellationToken = default)
    {
        // A null sequence is rejected before the gate is taken. An empty sequence is allowed and
        // clears the stored set.
        ArgumentNullException.ThrowIfNull(payloadPaths);
        return MutateAsync(state =>
        {
            // Drops blank entries, makes each path absolute, removes duplicates ignoring case, and
            // sorts the result. The list is replaced, not merged. Example: ["C:\D\a.inf",
            // "c:\d\A.INF", " "] becomes one entry. The sequence is enumerated inside the gate,
            // and a path that GetFullPath rejects throws before the old list is replaced.
            state.SecuredRecoveryDriverPayloads = payloadPaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }, cancellationToken);
    }

    /// <summary>
    /// Always starts a new mission, even when one is in progress, and discards that mission's
    /// checkpoint and evidence. Unlike EnsureMissionAsync it always writes, because it goes through
    /// MutateAsync.
    /// </summary>
    public async Task BeginMissionAsync(string missionType, string? expectedPreRebootOs = null, string? expectedPostRebootOs = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(missionType);
        await MutateAsync(state =>
        {
            state.ActiveMissionId = Guid.NewGuid().ToString("N");
            state.ActiveMissionType = missionType;
            state.MissionStartedUtc = DateTimeOffset.UtcNow;
            state.ProvisioningCheckpoint = ProvisioningCheckpoint.None;
            state.CheckpointRecordedUtc = null;
            state.ResumeRequired = false;
            state.ResumeReason = null;
            ClearPreSetupServicingRestartStateUnsafe(state);
            ClearPreSetupRestartGovernorStateUnsafe(state);
            state.ExpectedPreRebootOs = expectedPreRebootOs;
            state.ExpectedPostRebootOs = expectedPostRebootOs;
            state.Windows11ProvisioningVerified = false;
            state.Windows11ProvisioningVerifiedUtc = null;
            state.VerifiedWindowsProductName = null;
            state.VerifiedWindowsBuildNumber = null;
            ResetRouteStateUnsafe(state);
            state.ManagedIsoPath = null;
            state.MediaValidatedUtc = null;
            state.MediaSha256 = null;
            state.MediaLengthBytes = null;
            state.PreInstallNetworkIsolationVerified = false;
            state.PreInstallNetworkIsolationVerifiedUtc = null;
            state.IntentionallyIsolatedNetworkAdapters.Clear();
            state.SecuredRecoveryDriverPayloads.Clear();
            state.PostProvisionNetworkResetIssuedBootNumber = null;
            state.PostProvisionNetworkResetIssuedUtc = null;
            state.PostProvisionNetworkResetVerified = false;
            ClearScanPrepareStateUnsafe(state);
            state.PreProvisionWlanIntent = null;
            state.PostProvisionNetworkAttention = null;
            state.PostProvisionDriverAssuranceStarted = false;
            state.PostProvisionDriverStepId = null;
            state.PostProvisionDriverStepUtc = null;
            state.PostProvisionDriverEvidence = null;
        }, cancellationToken);
    }

    public Task RecordCheckpointAsync(ProvisioningCheckpoint checkpoint, CancellationToken cancellationToken = default)
    {
        // None is rejected before the gate is taken, because None is the starting value a new
        // mission resets to and cannot be an achieved checkpoint.
        if (checkpoint == ProvisioningCheckpoint.None)
            throw new ArgumentOutOfRangeException(nameof(checkpoint), checkpoint, "A durable checkpoint cannot be None.");
        return MutateAsync(state =>
        {
            // The mission check runs inside the gate, so it sees the latest State, including a
            // mission begun by a concurrent caller.
            if (string.IsNullOrWhiteSpace(state.ActiveMissionId))
                throw new InvalidOperationException("EVBEDEX cannot record a provisioning checkpoint without an active mission.");
            // Checkpoints only move forward here, by enum order. Recording a lower or equal value
            // changes nothing, but MutateAsync still rewrites the file.
            if (checkpoint > state.ProvisioningCheckpoint)
            {
                state.ProvisioningCheckpoint = checkpoint;
                state.CheckpointRecordedUtc = DateTimeOffset.UtcNow;
                // Finds the boot record for the current BootCount. If history has no such record,
                // only the top-level checkpoint changes.
                var boot = state.BootHistory.LastOrDefault(x => x.BootNumber == state.BootCount);
                if (boot is not null) boot.EndCheckpoint = checkpoint;
            }
        }, cancellationToken);
    }

    public Task RecordRouteLaunchedAsync(ProvisioningRoute route, string setupPath, CancellationToken cancellationToken = default)
        => MutateAsync(state =>
        {
            // Any route other than PathAStandard updates the Path B fields below. Launching clears
            // the last setup failure evidence and that route's failure reason, counts the attempt,
            // and ties it to the current boot number.
            state.ActiveRoute = route;
            state.LastSetupPath = setupPath;
            state.LastSetupFailureEvidence = null;
            var now = DateTimeOffset.UtcNow;
            if (route == ProvisioningRoute.PathAStandard)
            {
                state.PathAStatus = ProvisioningRouteStatus.Launched;
                state.PathAAttemptCount++;
                state.PathALaunchBootNumber = state.BootCount;
                state.PathALastAttemptUtc = now;
                state.PathAFailureReason = null;
            }
            else
            {
                state.PathBStatus = ProvisioningRouteStatus.Launched;
                state.PathBAttemptCount++;
                state.PathBLaunchBootNumber = state.BootCount;
                state.PathBLastAttemptUtc = now;
                state.PathBFailureReason = null;
            }
            var boot = state.BootHistory.LastOrDefault(x => x.BootNumber == state.BootCount);
            // The boot record's outcome and detail are overwritten, so each boot record keeps only
            // its latest event.
            if (boot is not null)
            {
                boot.SelectedRoute = route;
                boot.Outcome = "Windows Setup launched";
                boot.Detail = setupPath;
            }
        }, cancellationToken);

    /// <summary>
    /// Records PR-2100's explicit physical-boot reacquisition request without
    /// changing its legacy route-launch counter or durable multiple-launch proof.
    /// </summary>
    public Task RecordWindowsSetupReacquiredAsync(
        ProvisioningRoute route,
        string setupPath,
        CancellationToken cancellationToken = default)
    {
        // Unlike RecordRouteLaunchedAsync, this leaves attempt counts, launch boot numbers, route
        // status and failure evidence alone. Only the active route, the setup path and the current
        // boot record change.
        ArgumentException.ThrowIfNullOrWhiteSpace(setupPath);
        return MutateAsync(state =>
        {
            state.ActiveRoute = route;
            state.LastSetupPath = setupPath;
            var boot = state.BootHistory.LastOrDefault(x => x.BootNumber == state.BootCount);
            if (boot is not null)
            {
                boot.SelectedRoute = route;
                boot.Outcome = "Windows Setup reacquired";
                boot.Detail =
                    $"Final-install reconciliation relaunched {setupPath} without replaying PR-1700/PR-1800/PR-2400.";
            }
        }, cancellationToken);
    }

    public Task RecordRouteCommittedAsync(ProvisioningRoute route, CancellationToken cancellationToken = default)
        => MutateAsync(state =>
        {
            // Any non-PathAStandard route is recorded as Path B committed.
            if (route == ProvisioningRoute.PathAStandard)
                state.PathAStatus = ProvisioningRouteStatus.Committed;
            else
                state.PathBStatus = ProvisioningRouteStatus.Committed;

            // Commitment is distinct from verified Windows 11. Only the post-reboot
            // operating-system reconciliation sets PostSetupResumeRequired.
            if (state.ProvisioningCheckpoint < ProvisioningCheckpoint.WindowsSetupCommitted)
            {
                // The checkpoint is raised to at least WindowsSetupCommitted. A checkpoint already
                // beyond it, such as PostSetupResumeRequired, is kept, and the boot record below
                // copies whichever value results.
                state.ProvisioningCheckpoint = ProvisioningCheckpoint.WindowsSetupCommitted;
                state.CheckpointRecordedUtc = DateTimeOffset.UtcNow;
            }

            var boot = state.BootHistory.LastOrDefault(x => x.BootNumber == state.BootCount);
            if (boot is not null)
            {
                boot.EndCheckpoint = state.ProvisioningCheckpoint;
                boot.Outcome = "Installation successor verified";
            }
        }, cancellationToken);

    public Task RecordRouteFailureAsync(ProvisioningRoute route, string reason, string? evidence = null, CancellationToken cancellationToken = default)
    {
        // A blank reason is rejected before the gate is taken. Evidence may be null or blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return MutateAsync(state =>
        {
            if (route == ProvisioningRoute.PathAStandard)
            {
                state.PathAStatus = ProvisioningRouteStatus.Failed;
                state.PathAFailureReason = reason;
            }
            else
            {
                state.PathBStatus = ProvisioningRouteStatus.Failed;
                state.PathBFailureReason = reason;
            }

            state.LastSetupFailureEvidence = evidence;
            // Only a Path A failure sets ResumeRequired. A Path B failure sets ResumeRequired to
            // false while still storing the reason text, so the two fields can disagree.
            state.ResumeRequired = route == ProvisioningRoute.PathAStandard;
            state.ResumeReason = route == ProvisioningRoute.PathAStandard
                ? "Path A failed. EVBEDEX will escalate to Path B."
                : "Path B failed and requires engineering review.";

            var boot = state.BootHistory.LastOrDefault(x => x.BootNumber == state.BootCount);
            if (boot is not null)
            {
                boot.Outcome = route == ProvisioningRoute.PathAStandard ? "Path A failed" : "Path B failed";
                // Example: reason "exit 5" with evidence "log.txt" gives Detail "exit 5 |
                // log.txt". Blank evidence gives just "exit 5".
                boot.Detail = string.IsNullOrWhiteSpace(evidence) ? reason : $"{reason} | {evidence}";
            }
        }, cancellationToken);
    }

    public Task RecordRouteSucceededAsync(ProvisioningRoute route, CancellationToken cancellationToken = default)
        => MutateAsync(state =>
        {
            // Any non-PathAStandard route is marked as Path B succeeded. Failure reasons and
            // attempt counts are kept.
            if (route == ProvisioningRoute.PathAStandard)
                state.PathAStatus = ProvisioningRouteStatus.Succeeded;
            else
                state.PathBStatus = ProvisioningRouteStatus.Succeeded;

            state.ActiveRoute = route;
            state.ResumeRequired = true;
            state.ResumeReason = "Windows 11 transition verified; post-provision finalization is required.";

            // The checkpoint is raised to PostSetupResumeRequired unless it is already at or past
            // it, for example at NetworkRestored after a repeated call.
            if (state.ProvisioningCheckpoint < ProvisioningCheckpoint.PostSetupResumeRequired)
            {
                state.ProvisioningCheckpoint = ProvisioningCheckpoint.PostSetupResumeRequired;
                state.CheckpointRecordedUtc = DateTimeOffset.UtcNow;
            }

            var boot = state.BootHistory.LastOrDefault(x => x.BootNumber == state.BootCount);
            if (boot is not null)
            {
                boot.EndCheckpoint = state.ProvisioningCheckpoint;
                boot.Outcome = $"{route} succeeded";
                boot.Detail = "Windows 11 operating-system evidence verified after reboot.";
            }
        }, cancellationToken);

    public Task RecordPreInstallNetworkIsolationVerifiedAsync(IEnumerable<string> adapterNames, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(adapterNames);
        // The name list is built before the gate is entered, so the caller's sequence is
        // enumerated once. Names are trimmed, de-duplicated ignoring case and sorted. Example: ["
        // Wi-Fi", "wi-fi", "Ethernet"] becomes ["Ethernet", "Wi-Fi"].
        var names = adapterNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return MutateAsync(state =>
        {
            state.PreInstallNetworkIsolationVerified = true;
            state.PreInstallNetworkIsolationVerifiedUtc = DateTimeOffset.UtcNow;
            // Clear followed by AddRange replaces the list contents in place, so earlier isolated
            // adapters from this mission are forgotten.
            state.IntentionallyIsolatedNetworkAdapters.Clear();
            state.IntentionallyIsolatedNetworkAdapters.AddRange(names);
        }, cancellationToken);
    }

    public Task RecordPreProvisionWlanIntentAsync(WlanConnectionIntent intent, CancellationToken cancellationToken = default)
        => MutateAsync(state =>
        {
            state.PreProvisionWlanIntent = intent;
            // A newly recorded WLAN intent discards any earlier post-provision network attention
            // note.
            state.PostProvisionNetworkAttention = null;
        }, cancellationToken);

    public Task InvalidateScanPrepareAcceptanceAsync(CancellationToken cancellationToken = default)
        => MutateAsync(state =>
        {
            // Clears only the acceptance fields. Unlike ClearScanPrepareStateUnsafe, this keeps
            // the WLAN baseline and the pre-provision restart obligation.
            state.ScanPrepareAccepted = false;
            state.ScanPrepareAcceptedUtc = null;
            state.ScanPrepareAcceptanceVerdictId = null;
            state.MissionEvidenceBookmarkId = null;
        }, cancellationToken);

    public Task RecordPreProvisionRestartObligationAsync(bool required, string evidence, CancellationToken cancellationToken = default)
        => MutateAsync(state =>
        {
            // Re-recording the obligation clears the owner, request, satisfaction and resolution
            // fields, so any earlier arming has to be redone. ResumeRequired and ResumeReason are
            // not changed here.
            state.PreProvisionRestartRequired = required;
            state.PreProvisionRestartObservedUtc = DateTimeOffset.UtcNow;
            state.PreProvisionRestartObservedBootNumber = state.BootCount;
            state.PreProvisionRestartEvidence = evidence;
            state.PreProvisionRestartOwnerActionId = null;
            state.PreProvisionRestartRequestedBootNumber = null;
            state.PreProvisionRestartRequestedUtc = null;
            state.PreProvisionRestartSatisfiedUtc = null;
            state.PreProvisionRestartResolutionEvidence = null;
        }, cancellationToken);

    public Task ArmPreProvisionRestartAsync(
        string ownerActionId,
        string evidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerActionId);
        return MutateAsync(state =>
        {
            // Arming requires both an active mission and a durable obligation from
            // RecordPreProvisionRestartObligationAsync with required set to true.
            if (string.IsNullOrWhiteSpace(state.ActiveMissionId))
                throw new InvalidOperationException("A pre-provision restart cannot be armed without an active mission.");
            if (!state.PreProvisionRestartRequired)
                throw new InvalidOperationException("A pre-provision restart cannot be armed without a durable restart obligation.");

            // Owner IDs are trimmed and upper-cased. Example: " ab-1 " is stored as "AB-1", and a
            // later call with "Ab-1" counts as the same owner and may re-arm. A different ID
            // throws.
            var normalized = ownerActionId.Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(state.PreProvisionRestartOwnerActionId) &&
                !string.Equals(state.PreProvisionRestartOwnerActionId, normalized, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Pre-provision restart obligation is already owned by {state.PreProvisionRestartOwnerActionId}, not {normalized}.");
            }

            state.PreProvisionRestartOwnerActionId = normalized;
            state.PreProvisionRestartSatisfiedUtc = null;
            // Re-arming clears any satisfaction stamp but keeps an earlier requested boot number,
            // which only the scheduling and cancel methods set or clear.
            state.PreProvisionRestartResolutionEvidence = evidence;
            state.ResumeRequired = true;
            state.ResumeReason =
                $"{normalized} owns the pre-provision restart handoff and requires explicit Owner admission before provisioning may continue.";
        }, cancellationToken);
    }

    public Task RecordPreProvisionRestartScheduledAsync(
        string ownerActionId,
        string evidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerActionId);
        return MutateAsync(state =>
        {
            var normalized = ownerActionId.Trim().ToUpperInvariant();
            // Requires the exact current owner. When no owner is recorded, string.Equals(null, id)
            // is false, so scheduling without a prior arm throws.
            if (!string.Equals(state.PreProvisionRestartOwnerActionId, normalized, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Pre-provision restart scheduling cannot be confirmed for {normalized} because the obligation is owned by {state.PreProvisionRestartOwnerActionId ?? "<none>"}.");
            }
            // Stamps the boot on which the restart was requested.
            // AdoptPreProvisionRestartVerifierAsync later demands a strictly greater BootCount
            // than this number.
            state.PreProvisionRestartRequestedBootNumber = state.BootCount;
            state.PreProvisionRestartRequestedUtc = DateTimeOffset.UtcNow;
            state.PreProvisionRestartResolutionEvidence = evidence;
            state.ResumeRequired = true;
            state.ResumeReason =
                $"{normalized} scheduled a controlled Windows restart on physical boot {state.BootCount}; a later physical boot and fresh servicing reconciliation are required before provisioning may continue.";
        }, cancellationToken);
    }

    public Task CancelPreProvisionRestartArmAsync(
        string ownerActionId,
        string failureEvidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerActionId);
        return MutateAsync(state =>
        {
            // Unlike the other owner checks, the incoming ID is not trimmed. Case is ignored by
            // the comparison. A non-matching ID leaves every field unchanged, although MutateAsync
            // still rewrites the file.
            if (!string.Equals(state.PreProvisionRestartOwnerActionId, ownerActionId, StringComparison.OrdinalIgnoreCase))
                return;

            // Clearing the requested boot returns the obligation to its armed, unscheduled form,
            // so RecordPreProvisionRestartScheduledAsync must succeed again before a verifier can
            // adopt it.
            state.PreProvisionRestartRequestedBootNumber = null;
            state.PreProvisionRestartRequestedUtc = null;
            state.PreProvisionRestartResolutionEvidence = failureEvidence;
            state.ResumeRequired = true;
            state.ResumeReason =
                $"{state.PreProvisionRestartOwnerActionId} still owns the pre-provision restart obligation because Windows restart scheduling was not confirmed. Retry is required before provisioning may continue.";
        }, cancellationToken);
    }

    /// <summary>
    /// Records durable ownership evidence when an action determines that the armed
    /// restart hold must remain active. Ownership is recorded even if that action
    /// was not the same process instance that first observed the restart need.
    /// </summary>
    public Task RecordPreProvisionRestartHoldAsync(
        string ownerActionId,
        string evidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerActionId);
        return MutateAsync(state =>
        {
            // No ownership check is made here. The caller becomes the owner outright, replacing
            // any previous owner.
            state.PreProvisionRestartOwnerActionId = ownerActionId.Trim().ToUpperInvariant();
            state.PreProvisionRestartResolutionEvidence = evidence;
            state.ResumeRequired = true;
            state.ResumeReason =
                $"{state.PreProvisionRestartOwnerActionId} retains ownership because the pre-provision restart obligation is not yet satisfied.";
        }, cancellationToken);
    }

    /// <summary>
    /// Transfers the already-armed PR-0200 restart obligation to a verifier action
    /// only when a later physical boot is durable. This is deliberately scoped to a
    /// present-tense servicing verifier; ordinary actions must never steal the
    /// restart hold merely because they can re-record the obligation.
    /// </summary>
    public Task AdoptPreProvisionRestartVerifierAsync(
        string restartActionId,
        string verifierActionId,
        string evidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(restartActionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(verifierActionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(evidence);
        return MutateAsync(state =>
        {
            // Three preconditions must all hold: the obligation is still required, a requested
            // boot number was recorded, and BootCount has moved past it.
            if (!state.PreProvisionRestartRequired)
                throw new InvalidOperationException(
                    "A post-restart verifier cannot adopt an already-satisfied restart obligation.");
            if (state.PreProvisionRestartRequestedBootNumber is not { } requestedBoot)
                throw new InvalidOperationException(
                    "A post-restart verifier requires the exact PR-0200 requested Boot identity.");
            // Example: requested boot 7 with BootCount 7 throws. BootCount 8, after
            // InitializeAsync counted a new boot, passes.
            if (state.BootCount <= requestedBoot)
                throw new InvalidOperationException(
                    $"A post-restart verifier requires a later physical boot than {requestedBoot}; current boot is {state.BootCount}.");

            var restart = restartActionId.Trim().ToUpperInvariant();
            var verifier = verifierActionId.Trim().ToUpperInvariant();
            // The current owner may be empty, the restart action itself, or the verifier (so
            // re-adoption works). Any other owner blocks the transfer.
            if (!string.IsNullOrWhiteSpace(state.PreProvisionRestartOwnerActionId) &&
                !string.Equals(state.PreProvisionRestartOwnerActionId, restart, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(state.PreProvisionRestartOwnerActionId, verifier, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Pre-provision restart verification cannot transfer from {state.PreProvisionRestartOwnerActionId}; expected {restart} or {verifier}.");
            }

            state.PreProvisionRestartOwnerActionId = verifier;
            state.PreProvisionRestartResolutionEvidence = evidence;
            state.ResumeRequired = true;
            state.ResumeReason =
                $"{verifier} owns post-restart verification after {restart} requested the controlled restart on physical boot {requestedBoot}.";
        }, cancellationToken);
    }

    public Task RecordPreProvisionRestartSatisfiedAsync(string ownerActionId, string evidence, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerActionId);
        return MutateAsync(state =>
        {
            var normalized = ownerActionId.Trim().ToUpperInvariant();
            // An unowned obligation can be satisfied by any action, which is then recorded as its
            // owner.
            if (!string.IsNullOrWhiteSpace(state.PreProvisionRestartOwnerActionId) &&
                !string.Equals(state.PreProvisionRestartOwnerActionId, normalized, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Pre-provision restart obligation is owned by {state.PreProvisionRestartOwnerActionId}, not {normalized}.");
            }

            state.PreProvisionRestartOwnerActionId = normalized;
            state.PreProvisionRestartRequired = false;
            state.PreProvisionRestartSatisfiedUtc = DateTimeOffset.UtcNow;
            state.PreProvisionRestartResolutionEvidence = evidence;
            // The resume flag is cleared only when the current reason names this owner. Example:
            // with reason "AB-1 owns the pre-provision restart handoff…" and owner AB-1, both
            // resume fields clear. A reason naming a different step stays, along with
            // ResumeRequired.
            if (state.ResumeReason?.Contains(normalized, StringComparison.OrdinalIgnoreCase) == true)
            {
                state.ResumeRequired = false;
                state.ResumeReason = null;
            }
        }, cancellationToken);
    }

    public Task RecordScanWlanIntentBaselineAsync(WlanConnectionIntent intent, CancellationToken cancellationToken = default)
        => MutateAsync(state =>
        {
            // Overwrites any earlier baseline. ClearScanPrepareStateUnsafe, at mission start, is
            // what removes it.
            state.ScanWlanIntentBaseline = intent;
            state.ScanWlanIntentBaselineRecordedUtc = DateTimeOffset.UtcNow;
        }, cancellationToken);

    public Task RecordScanPrepareAcceptanceAsync(string verdictId, string bookmarkId, CancellationToken cancellationToken = default)
    {
        // Both identifiers must be non-blank. They are stored verbatim, without trimming or case
        // normalization.
        ArgumentException.ThrowIfNullOrWhiteSpace(verdictId);
        ArgumentException.ThrowIfNullOrWhiteSpace(bookmarkId);
        return MutateAsync(state =>
        {
            state.ScanPrepareAccepted = true;
            state.ScanPrepareAcceptedUtc = DateTimeOffset.UtcNow;
            state.ScanPrepareAcceptanceVerdictId = verdictId;
            state.MissionEvidenceBookmarkId = bookmarkId;
        }, cancellationToken);
    }

    public Task RecordPostProvisionNetworkAttentionAsync(string detail, CancellationToken cancellationToken = default)
        => MutateAsync(state => state.PostProvisionNetworkAttention = detail, cancellationToken);

    public Task RecordPostProvisionNetworkResetIssuedAsync(CancellationToken cancellationToken = default)
        => MutateAsync(state =>
        {
            // Records the boot on which the reset was issued. This is the reference point for the
            // later-physical-boot requirement stated in ResumeReason.
            state.PostProvisionNetworkResetIssuedBootNumber = state.BootCount;
            state.PostProvisionNetworkResetIssuedUtc = DateTimeOffset.UtcNow;
            state.PostProvisionNetworkResetVerified = false;
            // The Driver Assurance runway belongs to a boot. After reset, EVBEDEX must
            // wait for a later physical boot before advancing to Enable-MM, retest, or verify.
            state.PostProvisionDriverAssuranceStarted = false;
            state.PostProvisionDriverStepId = null;
            state.PostProvisionDriverStepUtc = null;
            state.PostProvisionDriverEvidence = null;
            // The resume flag stays set through the reset. RecordPostProvisionNetworkRestoredAsync
            // replaces the reason but also keeps ResumeRequired true.
            state.ResumeRequired = true;
            state.ResumeReason =
                "Post-provision network reset was committed. EVBEDEX must verify a later physical boot before continuing.";
        }, cancellationToken);

    public Task RecordPostProvisionNetworkRestoredAsync(string reason, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return MutateAsync(state =>
        {
            // Marks the reset verified and drops the pre-install isolation evidence, since the
            // adapters are no longer meant to be isolated. The caller's reason becomes
            // ResumeReason.
            state.PostProvisionNetworkResetVerified = true;
            state.PreInstallNetworkIsolationVerified = false;
            state.PreInstallNetworkIsolationVerifiedUtc = null;
            state.IntentionallyIsolatedNetworkAdapters.Clear();
            state.ResumeRequired = true;
            state.ResumeReason = reason;
            // The checkpoint is raised to at least NetworkRestored. A later checkpoint, such as
            // MissionComplete, is never lowered.
            if (state.ProvisioningCheckpoint < ProvisioningCheckpoint.NetworkRestored)
            {
                state.ProvisioningCheckpoint = ProvisioningCheckpoint.NetworkRestored;
                state.CheckpointRecordedUtc = DateTimeOffset.UtcNow;
            }
        }, cancellationToken);
    }

    public Task RecordPostProvisionNetworkResetVerifiedAsync(CancellationToken cancellationToken = default)
        => RecordPostProvisionNetworkRestoredAsync(
            "Post-provision network reset reboot and restored network state were verified. Provisioning Manager 1.0 finalization is next.",
            cancellationToken);

    /// <summary>
    /// Persists the last proven PR-2400 driver-assurance step without attempting
    /// authority before PR-2300. The caller is responsible for monotonic checks.
    /// </summary>
    public Task RecordPostProvisionDriverStepAsync(
        string stepId,
        string evidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stepId);
        return MutateAsync(state =>
        {
            state.PostProvisionDriverAssuranceStarted = true;
            // The step ID is normalized before comparison. Example: "verified" becomes "VERIFIED"
            // and selects the admitted reason. Any other ID produces the holding message naming
            // that step.
            state.PostProvisionDriverStepId = stepId.Trim().ToUpperInvariant();
            state.PostProvisionDriverStepUtc = DateTimeOffset.UtcNow;
            state.PostProvisionDriverEvidence = evidence;
            state.ResumeRequired = true;
            state.ResumeReason =
                state.PostProvisionDriverStepId == "VERIFIED"
                    ? "Driver Assurance verified. Windows Update may now be admitted."
                    : $"Driver Assurance is holding the runway at {state.PostProvisionDriverStepId}.";
        }, cancellationToken);
    }

    public Task RecordWindows11ProvisioningVerifiedAsync(string productName, int buildNumber, ProvisioningRoute? route = null, CancellationToken cancellationToken = default)
        => MutateAsync(state =>
        {
            // The product name and build number are stored without validation.
            state.Windows11ProvisioningVerified = true;
            state.Windows11ProvisioningVerifiedUtc = DateTimeOffset.UtcNow;
            state.VerifiedWindowsProductName = productName;
            state.VerifiedWindowsBuildNumber = buildNumber;
            // When a route is given, it becomes active and is marked Succeeded, with
            // non-PathAStandard routes counted as Path B. With no route, route fields are left
            // alone.
            if (route is not null)
            {
                state.ActiveRoute = route;
                if (route == ProvisioningRoute.PathAStandard) state.PathAStatus = ProvisioningRouteStatus.Succeeded;
                else state.PathBStatus = ProvisioningRouteStatus.Succeeded;
            }
            // The checkpoint is raised to PostSetupResumeRequired only when lower, so calling this
            // after later checkpoints keeps them.
            if (state.ProvisioningCheckpoint < ProvisioningCheckpoint.PostSetupResumeRequired)
            {
                state.ProvisioningCheckpoint = ProvisioningCheckpoint.PostSetupResumeRequired;
                state.CheckpointRecordedUtc = DateTimeOffset.UtcNow;
            }
            state.ResumeRequired = true;
            state.ResumeReason = "Windows 11 provisioning is durably verified on this machine; only unfinished post-provision work may run.";
        }, cancellationToken);

    public Task RecordRouteReconciledAsync(string detail, CancellationToken cancellationToken = default)
        => MutateAsync(state =>
        {
            state.LastRouteReconciledUtc = DateTimeOffset.UtcNow;
            var boot = state.BootHistory.LastOrDefault(x => x.BootNumber == state.BootCount);
            // The caller's detail fills only a blank Detail and never overwrites an outcome detail
            // already recorded for this boot.
            if (boot is not null && string.IsNullOrWhiteSpace(boot.Detail)) boot.Detail = detail;
        }, cancellationToken);

    /// <summary>
    /// Durable PR-1700 custody obligation. Call only from positive Setup-service/CBS
    /// pending-state evidence after the accepted immutable ISO was staged and before
    /// exact Setup is replayed. It never authorizes cleanup or a second restart.
    /// </summary>
    public Task RecordPreSetupServicingInterruptionAsync(
        ProvisioningRoute route,
        string evidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(evidence);
        return MutateAsync(state =>
        {
            var now = DateTimeOffset.UtcNow;
            // Records the route and the boot on which servicing was seen pending, and clears any
            // earlier satisfaction stamp, so a second interruption starts a fresh obligation.
            state.PreSetupServicingRestartRequired = true;
            state.PreSetupServicingRestartRoute = route;
            state.PreSetupServicingRestartObservedBootNumber = state.BootCount;
            state.PreSetupServicingRestartObservedUtc = now;
            state.PreSetupServicingRestartEvidence = evidence;
            state.PreSetupServicingRestartSatisfiedUtc = null;
            state.ResumeRequired = true;
            state.ResumeReason =
                "Windows servicing requires a physical restart after accepted PR-1600. Exact PR-1700 must remain parked until a later boot proves servicing clear and the accepted ISO is re-proved.";
        }, cancellationToken);
    }

    public Task RecordPreSetupServicingRecoverySatisfiedAsync(
        string evidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(evidence);
        return MutateAsync(state =>
        {
            // Clears the obligation but keeps the route and observed boot as history.
            // ResumeRequired and ResumeReason are not touched here.
            state.PreSetupServicingRestartRequired = false;
            state.PreSetupServicingRestartSatisfiedUtc = DateTimeOffset.UtcNow;
            state.PreSetupServicingRestartEvidence = evidence;
        }, cancellationToken);
    }

    /// <summary>
    /// Arms the only sanctioned PR-1600 → PR-1700 restart exception.
    /// Servicing confirmation authorizes nothing; activation and measured
    /// ISO/custody proof remain mandatory.
    /// </summary>
    public Task ArmPreSetupRestartGovernorAsync(
        string continuationStepId,
        string continuationCheckpoint,
        ProvisioningRoute? continuationRoute,
        PreSetupRestartGovernorPhase initialPhase,
        string evidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(continuationStepId);
        ArgumentException.ThrowIfNullOrWhiteSpace(continuationCheckpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(evidence);
        // Only AwaitingOwnerRestart and Hold are valid starting phases. The phase is validated
        // before the gate, so a bad value fails without waiting for the lock.
        if (initialPhase is not (PreSetupRestartGovernorPhase.AwaitingOwnerRestart
            or PreSetupRestartGovernorPhase.Hold))
        {
            throw new ArgumentOutOfRangeException(nameof(initialPhase),
                initialPhase,
                "Governor may arm only for a proven restart requirement or an inconclusive servicing hold.");
        }

        return MutateAsync(state =>
        {
            if (string.IsNullOrWhiteSpace(state.ActiveMissionId))
                throw new InvalidOperationException(
                    "Pre-Setup Restart Governor cannot arm without an active mission.");
            // Arming is refused once Windows 11 is verified or the checkpoint has reached
            // WindowsSetupLaunched or beyond, by enum order.
            if (state.Windows11ProvisioningVerified ||
                state.ProvisioningCheckpoint >= ProvisioningCheckpoint.WindowsSetupLaunched)
            {
                throw new InvalidOperationException(
                    "Pre-Setup Restart Governor cannot arm after Windows Setup custody has begun.");
            }

            // Arming clears the request, ready and satisfied stamps, so re-arming an already
            // active governor starts a fresh cycle on the current boot.
            var now = DateTimeOffset.UtcNow;
            state.PreSetupRestartGovernorActive = true;
            state.PreSetupRestartGovernorPhase = initialPhase;
            state.PreSetupRestartGovernorContinuationStepId = continuationStepId;
            state.PreSetupRestartGovernorContinuationCheckpoint = continuationCheckpoint;
            state.PreSetupRestartGovernorContinuationRoute = continuationRoute;
            state.PreSetupRestartGovernorObservedBootNumber = state.BootCount;
            state.PreSetupRestartGovernorObservedUtc = now;
            state.PreSetupRestartGovernorRequestedBootNumber = null;
            state.PreSetupRestartGovernorRequestedUtc = null;
            state.PreSetupRestartGovernorReadyUtc = null;
            state.PreSetupRestartGovernorSatisfiedUtc = null;
            state.PreSetupRestartGovernorEvidence = evidence;
            state.ResumeRequired = true;
            state.ResumeReason =
                initialPhase == PreSetupRestartGovernorPhase.AwaitingOwnerRestart
                    ? $"Pre-Setup Restart Governor parked exact successor {continuationStepId} because present-tense Windows servicing requires a physical restart."
                    : $"Pre-Setup Restart Governor parked exact successor {continuationStepId} because present-tense Windows servicing truth is inconclusive.";
        }, cancellationToken);
    }

    public Task RecordPreSetupRestartGovernorRestartScheduledAsync(
        string evidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(evidence);
        return MutateAsync(state =>
        {
            DemandActivePreSetupRestartGovernor(state);
            // Scheduling is allowed only from AwaitingOwnerRestart. Hold and ReadyToResume must
            // first go back through RearmPreSetupRestartGovernorAsync. ResumeReason is left
            // unchanged.
            if (state.PreSetupRestartGovernorPhase !=
                PreSetupRestartGovernorPhase.AwaitingOwnerRestart)
            {
                throw new InvalidOperationException(
                    $"Pre-Setup Restart Governor restart cannot be scheduled from phase {state.PreSetupRestartGovernorPhase}.");
            }

            state.PreSetupRestartGovernorPhase = PreSetupRestartGovernorPhase.RestartScheduled;
            state.PreSetupRestartGovernorRequestedBootNumber = state.BootCount;
            state.PreSetupRestartGovernorRequestedUtc = DateTimeOffset.UtcNow;
            state.PreSetupRestartGovernorEvidence = evidence;
            state.ResumeRequired = true;
        }, cancellationToken);
    }

    public Task RearmPreSetupRestartGovernorAsync(
        string evidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(evidence);
        return MutateAsync(state =>
        {
            DemandActivePreSetupRestartGovernor(state);
            // Moves any active phase back to AwaitingOwnerRestart, restamps the observed boot, and
            // clears the request and ready stamps. The parked continuation step, checkpoint and
            // route are kept.
            state.PreSetupRestartGovernorPhase =
                PreSetupRestartGovernorPhase.AwaitingOwnerRestart;
            state.PreSetupRestartGovernorObservedBootNumber = state.BootCount;
            state.PreSetupRestartGovernorObservedUtc = DateTimeOffset.UtcNow;
            state.PreSetupRestartGovernorRequestedBootNumber = null;
            state.PreSetupRestartGovernorRequestedUtc = null;
            state.PreSetupRestartGovernorReadyUtc = null;
            state.PreSetupRestartGovernorEvidence = evidence;
            state.ResumeRequired = true;
            state.ResumeReason =
                $"Windows servicing remains pending after a later physical boot. Exact successor {state.PreSetupRestartGovernorContinuationStepId} remains parked.";
        }, cancellationToken);
    }

    public Task MarkPreSetupRestartGovernorReadyAsync(
        string evidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(evidence);
        return MutateAsync(state =>
        {
            DemandActivePreSetupRestartGovernor(state);
            // No phase check is made beyond DemandActivePreSetupRestartGovernor, so any active
            // phase, including Hold, can move to ReadyToResume.
            state.PreSetupRestartGovernorPhase = PreSetupRestartGovernorPhase.ReadyToResume;
            state.PreSetupRestartGovernorReadyUtc = DateTimeOffset.UtcNow;
            state.PreSetupRestartGovernorEvidence = evidence;
            state.ResumeRequired = true;
            state.ResumeReason =
                $"Present-tense Windows servicing is clear. Exact successor {state.PreSetupRestartGovernorContinuationStepId} awaits Owner admission under the durable Governor receipt.";
        }, cancellationToken);
    }

    public Task RecordPreSetupRestartGovernorHoldAsync(
        string evidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(evidence);
        return MutateAsync(state =>
        {
            // This checks only the active flag. It does not check the phase or the continuation
            // step the way DemandActivePreSetupRestartGovernor does.
            if (!state.PreSetupRestartGovernorActive)
                throw new InvalidOperationException("No active Pre-Setup Restart Governor receipt exists.");
            state.PreSetupRestartGovernorPhase = PreSetupRestartGovernorPhase.Hold;
            state.PreSetupRestartGovernorEvidence = evidence;
            state.ResumeRequired = true;
            state.ResumeReason =
                $"Pre-Setup Restart Governor cannot conclusively verify servicing truth. Exact successor {state.PreSetupRestartGovernorContinuationStepId} remains parked.";
        }, cancellationToken);
    }

    /// <summary>
    /// Reverts from an attempted restart to awaiting state, keeping the
    /// parked continuation step.
    /// </summary>
    public Task RecordPreSetupRestartGovernorScheduleFailureAsync(
        string evidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(evidence);
        return MutateAsync(state =>
        {
            DemandActivePreSetupRestartGovernor(state);
            // Unlike RearmPreSetupRestartGovernorAsync, this keeps PreSetupRestartGovernorReadyUtc
            // and clears only the request stamps.
            state.PreSetupRestartGovernorPhase =
                PreSetupRestartGovernorPhase.AwaitingOwnerRestart;
            state.PreSetupRestartGovernorObservedBootNumber = state.BootCount;
            state.PreSetupRestartGovernorObservedUtc = DateTimeOffset.UtcNow;
            state.PreSetupRestartGovernorRequestedBootNumber = null;
            state.PreSetupRestartGovernorRequestedUtc = null;
            state.PreSetupRestartGovernorEvidence = evidence;
            state.ResumeRequired = true;
            state.ResumeReason =
                $"The controlled restart was not accepted. Exact successor {state.PreSetupRestartGovernorContinuationStepId} remains parked.";
        }, cancellationToken);
    }

    /// <summary>
    /// Completes successfully only after a later Boot, servicing-clear proof, and
    /// exact ISO/custody reproof have made the ready phase durable.
    /// </summary>
    public Task CompletePreSetupRestartGovernorAsync(
        string continuationStepId,
        string evidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(continuationStepId);
        ArgumentException.ThrowIfNullOrWhiteSpace(evidence);
        return MutateAsync(state =>
        {
            DemandActivePreSetupRestartGovernor(state);
            // Completion needs the ReadyToResume phase and a matching continuation step, compared
            // ignoring case. Example: durable "STEP-7" with request "step-7" completes; "STEP-8"
            // throws.
            if (state.PreSetupRestartGovernorPhase !=
                PreSetupRestartGovernorPhase.ReadyToResume)
            {
                throw new InvalidOperationException(
                    $"Pre-Setup Restart Governor cannot complete from phase {state.PreSetupRestartGovernorPhase}.");
            }
            if (!string.Equals(
                    state.PreSetupRestartGovernorContinuationStepId,
                    continuationStepId,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Pre-Setup Restart Governor continuation mismatch. Durable={state.PreSetupRestartGovernorContinuationStepId}; Requested={continuationStepId}.");
            }

            // Keeps SatisfiedUtc and the evidence as a durable receipt, while
            // ClearPreSetupRestartGovernorStateUnsafe wipes those as well. ResumeRequired and
            // ResumeReason are left for the caller to settle.
            state.PreSetupRestartGovernorActive = false;
            state.PreSetupRestartGovernorPhase = PreSetupRestartGovernorPhase.None;
            state.PreSetupRestartGovernorSatisfiedUtc = DateTimeOffset.UtcNow;
            state.PreSetupRestartGovernorEvidence = evidence;
            state.PreSetupRestartGovernorContinuationStepId = null;
            state.PreSetupRestartGovernorContinuationCheckpoint = null;
            state.PreSetupRestartGovernorContinuationRoute = null;
            state.PreSetupRestartGovernorObservedBootNumber = null;
            state.PreSetupRestartGovernorObservedUtc = null;
            state.PreSetupRestartGovernorRequestedBootNumber = null;
            state.PreSetupRestartGovernorRequestedUtc = null;
            state.PreSetupRestartGovernorReadyUtc = null;
        }, cancellationToken);
    }

    public Task SetManagedIsoEvidenceAsync(string isoPath, long fileLengthBytes, string? sha256 = null, DateTimeOffset? validatedUtc = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(isoPath);
        // Zero or negative lengths are rejected before the gate is taken.
        if (fileLengthBytes <= 0) throw new ArgumentOutOfRangeException(nameof(fileLengthBytes));
        return MutateAsync(state =>
        {
            // The path is made absolute, a blank hash is stored as null, and the validation time
            // defaults to the current UTC time.
            state.ManagedIsoPath = Path.GetFullPath(isoPath);
            state.MediaLengthBytes = fileLengthBytes;
            state.MediaSha256 = string.IsNullOrWhiteSpace(sha256) ? null : sha256;
            state.MediaValidatedUtc = validatedUtc ?? DateTimeOffset.UtcNow;
        }, cancellationToken);
    }

    public Task ClearManagedIsoEvidenceAsync(CancellationToken cancellationToken = default)
        => MutateAsync(state =>
        {
            state.ManagedIsoPath = null;
            state.MediaLengthBytes = null;
            state.MediaSha256 = null;
            state.MediaValidatedUtc = null;
            // A checkpoint inside MediaAcquired through NetworkIsolated, inclusive by enum order,
            // rolls back to CompatibilityConfigurationApplied. Lower or later checkpoints are
            // kept, so clearing media after WindowsSetupLaunched never rewinds.
            if (state.ProvisioningCheckpoint >= ProvisioningCheckpoint.MediaAcquired &&
                state.ProvisioningCheckpoint <= ProvisioningCheckpoint.NetworkIsolated)
            {
                state.ProvisioningCheckpoint = ProvisioningCheckpoint.CompatibilityConfigurationApplied;
                state.CheckpointRecordedUtc = DateTimeOffset.UtcNow;
            }
        }, cancellationToken);

    public Task SetResumeRequiredAsync(string reason, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        // Overwrites whatever reason was set before, including those built by the restart and
        // governor methods.
        return MutateAsync(state =>
        {
            state.ResumeRequired = true;
            state.ResumeReason = reason;
        }, cancellationToken);
    }

    public Task ClearResumeRequirementAsync(CancellationToken cancellationToken = default)
        => MutateAsync(state =>
        {
            state.ResumeRequired = false;
            state.ResumeReason = null;
        }, cancellationToken);

    public Task MarkMissionCompleteAsync(CancellationToken cancellationToken = default)
        => MutateAsync(state =>
        {
            // With no mission this returns without changes, but MutateAsync still rewrites the
            // file. ActiveMissionId is kept, so EnsureMissionAsync will then mint a new one and
            // InitializeAsync stops demanding a resume.
            if (string.IsNullOrWhiteSpace(state.ActiveMissionId)) return;
            state.ProvisioningCheckpoint = ProvisioningCheckpoint.MissionComplete;
            state.CheckpointRecordedUtc = DateTimeOffset.UtcNow;
            state.ResumeRequired = false;
            state.ResumeReason = null;
            ClearPreSetupRestartGovernorStateUnsafe(state);
        }, cancellationToken);

    public Task MarkCleanShutdownAsync(CancellationToken cancellationToken = default)
        => MutateAsync(state =>
        {
            // The next InitializeAsync reads this as priorCleanStop. A process that ends without
            // calling this makes the next launch treat the session as unclean.
            state.CurrentSessionCompletedCleanly = true;
            state.LastCleanShutdownUtc = DateTimeOffset.UtcNow;
        }, cancellationToken);

    private static void DemandActivePreSetupRestartGovernor(EvbedexOperationalState state)
    {
        // All three parts must hold: the active flag, a phase other than None, and a non-blank
        // continuation step. Completion and mission reset clear all three together.
        if (!state.PreSetupRestartGovernorActive ||
            state.PreSetupRestartGovernorPhase == PreSetupRestartGovernorPhase.None ||
            string.IsNullOrWhiteSpace(state.PreSetupRestartGovernorContinuationStepId))
        {
            throw new InvalidOperationException(
                "No active Pre-Setup Restart Governor receipt exists.");
        }
    }

    private static void ClearPreSetupRestartGovernorStateUnsafe(
        EvbedexOperationalState state)
    {
        // A full wipe, used at mission start and on mission completion. The receipt fields that
        // CompletePreSetupRestartGovernorAsync keeps are erased here too.
        state.PreSetupRestartGovernorActive = false;
        state.PreSetupRestartGovernorPhase = PreSetupRestartGovernorPhase.None;
        state.PreSetupRestartGovernorContinuationStepId = null;
        state.PreSetupRestartGovernorContinuationCheckpoint = null;
        state.PreSetupRestartGovernorContinuationRoute = null;
        state.PreSetupRestartGovernorObservedBootNumber = null;
        state.PreSetupRestartGovernorObservedUtc = null;
        state.PreSetupRestartGovernorRequestedBootNumber = null;
        state.PreSetupRestartGovernorRequestedUtc = null;
        state.PreSetupRestartGovernorReadyUtc = null;
        state.PreSetupRestartGovernorSatisfiedUtc = null;
        state.PreSetupRestartGovernorEvidence = null;
    }

    private static void ClearPreSetupServicingRestartStateUnsafe(
        EvbedexOperationalState state)
    {
        // Resets the servicing-interruption obligation at mission start so a pending restart from
        // a previous mission is not carried forward.
        state.PreSetupServicingRestartRequired = false;
        state.PreSetupServicingRestartRoute = null;
        state.PreSetupServicingRestartObservedBootNumber = null;
        state.PreSetupServicingRestartObservedUtc = null;
        state.PreSetupServicingRestartEvidence = null;
        state.PreSetupServicingRestartSatisfiedUtc = null;
    }

    private async Task MutateAsync(Action<EvbedexOperationalState> mutation, CancellationToken cancellationToken)
    {
        // The order is fixed: take the gate, check authority, run the mutation, then persist. A
        // mutation that throws skips the write. Each validating lambda in this class throws before
        // assigning any field, so State is untouched in that case.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            DemandWritableAuthority();
            mutation(State);
            await PersistUnsafeAsync(cancellationToken);
        }
        finally { _gate.Release(); }
    }

    private void ObservePhysicalBootUnsafe(DateTimeOffset now)
    {
        // Uptime subtracted from now gives an estimate of when Windows booted. Math.Max keeps a
        // negative tick value from pushing the estimate into the future.
        var tickBoot = now - TimeSpan.FromMilliseconds(Math.Max(0, Environment.TickCount64));
        // A relaunch in the same boot gives nearly the same estimate, and the two-minute tolerance
        // absorbs drift between the wall clock and uptime. Example: at 12:00 with 10 minutes of
        // uptime, the estimate is 11:50. A stored 11:50:30 differs by 0.5 minutes, so no boot is
        // counted.
        var hasBootTick = State.LastObservedBootUtc is null ||
            Math.Abs((tickBoot - State.LastObservedBootUtc.Value).TotalMinutes) > 2.0;
        if (!hasBootTick) return;

        // End the defensive bucket attached to the previous boot before a boot is
        // observed, so a Boot-11 navigation interruption remains visible in Boot 12.
        var priorBoot = State.BootHistory.LastOrDefault();
        // The previous boot record is closed with the checkpoint as it stood when this process
        // started.
        if (priorBoot is not null) priorBoot.EndCheckpoint = State.ProvisioningCheckpoint;

        State.BootCount++;
        State.LastObservedBootUtc = tickBoot;
        State.BootHistory.Add(new ProvisioningBootRecord
        {
            BootNumber = State.BootCount,
            BootObservedUtc = tickBoot,
            StartCheckpoint = State.ProvisioningCheckpoint,
            EndCheckpoint = State.ProvisioningCheckpoint,
            Outcome = "Boot observed"
        });
        // Keeps only the newest 20 records. Example: 21 records lose the oldest one. Lookups by
        // BootNumber can then no longer find a trimmed boot.
        if (State.BootHistory.Count > 20)
            State.BootHistory.RemoveRange(0, State.BootHistory.Count - 20);
    }

    private static void ClearScanPrepareStateUnsafe(EvbedexOperationalState state)
    {
        // The pre-provision restart obligation is cleared together with scan-prepare acceptance
        // and the WLAN baseline, so a new mission never inherits an old restart hold.
        state.PreProvisionRestartRequired = false;
        state.PreProvisionRestartObservedUtc = null;
        state.PreProvisionRestartObservedBootNumber = null;
        state.PreProvisionRestartEvidence = null;
        state.PreProvisionRestartOwnerActionId = null;
        state.PreProvisionRestartRequestedBootNumber = null;
        state.PreProvisionRestartRequestedUtc = null;
        state.PreProvisionRestartSatisfiedUtc = null;
        state.PreProvisionRestartResolutionEvidence = null;
        state.ScanWlanIntentBaseline = null;
        state.ScanWlanIntentBaselineRecordedUtc = null;
        state.ScanPrepareAccepted = false;
        state.ScanPrepareAcceptedUtc = null;
        state.ScanPrepareAcceptanceVerdictId = null;
        state.MissionEvidenceBookmarkId = null;
    }

    private static void ResetRouteStateUnsafe(EvbedexOperationalState state)
    {
        // Returns both routes to NotAttempted with zero attempts and clears the launch, failure
        // and reconciliation fields.
        state.ActiveRoute = null;
        state.PathAStatus = ProvisioningRouteStatus.NotAttempted;
        state.PathAAttemptCount = 0;
        state.PathALaunchBootNumber = null;
        state.PathALastAttemptUtc = null;
        state.PathAFailureReason = null;
        state.PathBStatus = ProvisioningRouteStatus.NotAttempted;
        state.PathBAttemptCount = 0;
        state.PathBLaunchBootNumber = null;
        state.PathBLastAttemptUtc = null;
        state.PathBFailureReason = null;
        state.LastSetupPath = null;
        state.LastSetupFailureEvidence = null;
        state.LastRouteReconciledUtc = null;
    }

    private async Task<OperationalStateLoadResult> LoadOrCreateAsync(CancellationToken cancellationToken)
    {
        // A missing file returns an unpersisted default state and touches nothing on disk.
        if (!File.Exists(StatePath))
        {
            // Do not treat file loss as confirmed first use. The caller must prove,
            // through independent mission-identity evidence, that this boot is the
            // genuine genesis before granting it write authority.
            return new OperationalStateLoadResult(
                new EvbedexOperationalState(),
                EvbedexOperationalStateLoadDisposition.CreatedFromMissing,
                "No Operational State file existed at startup; a new continuity record is provisional until Boot reconciles it against other durable mission surfaces.");
        }

        try
        {
            await using var stream = File.OpenRead(StatePath);
            var loaded = await JsonSerializer.DeserializeAsync<EvbedexOperationalState>(stream, _json, cancellationToken);
            // Deserialization returns null when the file holds the JSON literal null, and that
            // case is quarantined like a parse failure.
            return loaded is null
                ? QuarantineCorruptState("Operational State deserialized to null.")
                : new OperationalStateLoadResult(
                    loaded,
                    EvbedexOperationalStateLoadDisposition.Loaded,
                    $"Operational State loaded from {StatePath}.");
        }
        catch (JsonException ex)
        {
            // Parse failures, including an empty file, are quarantined. Other exceptions from
            // opening or reading the file propagate.
            return QuarantineCorruptState("Operational State JSON is corrupt: " + ex.Message);
        }
    }

    private OperationalStateLoadResult QuarantineCorruptState(string reason)
    {
        var dir = Path.Combine(RuntimePaths.ForensicsReset, "Operational State Corruption");
        Directory.CreateDirectory(dir);
        // The parse failure proves these bytes are invalid; it does not make this a fresh continuity boundary.
        // Preserve the bytes (when readable) but return a non-writable state until a successor is admitted.
        var archive = Path.Combine(dir, $"evbedex-operational-state.corrupt-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.json");
        var detail = reason;
        try
        {
            if (File.Exists(StatePath))
            {
                // The file is moved, not copied. Once the move succeeds the state path is empty,
                // so a later start sees a missing file and becomes CreatedFromMissing unless a
                // reset has written a successor first.
                File.Move(StatePath, archive, overwrite: false);
                detail += $" Source bytes were quarantined at {archive}.";
            }
        }
        catch (Exception moveEx)
        {
            // A failed move is reported in the detail instead of thrown, so the store still comes
            // up, non-writable, with the reason visible in LoadDetail.
            detail += " Quarantine move also failed: " + moveEx.Message;
        }
        return new OperationalStateLoadResult(
            new EvbedexOperationalState(),
            EvbedexOperationalStateLoadDisposition.CorruptQuarantined,
            detail);
    }

    private void DemandWritableAuthority()
    {
        // Only a Loaded disposition passes. CreatedFromMissing and CorruptQuarantined throw, with
        // LoadDetail in the message.
        if (CanPersistAuthority) return;
        throw new InvalidOperationException(
            $"Operational State is not writable authority while load disposition is {LoadDisposition}. {LoadDetail}");
    }

    private async Task PersistUnsafeAsync(CancellationToken cancellationToken)
    {
        CanonicalTopologyCutoverCoordinator.EnsureAccepted();
        Directory.CreateDirectory(RuntimePaths.StateContinuity);
        var tempPath = StatePath + ".tmp";
        // File.Create truncates any stale temp file. The stream is flushed and disposed before the
        // rename, so the temp file is complete when it is moved.
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, State, _json, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
        // Renaming with overwrite swaps in the new file in one step. If the process dies during
        // serialization, the previous file stays intact and only a partial .tmp file is left
        // behind.
        File.Move(tempPath, StatePath, overwrite: true);
    }
}
