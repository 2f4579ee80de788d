/*
 * Keeps one mission snapshot and turns each transition into a ledger entry that is stored with the
 * snapshot, appended to a rolling list of at most 100 recent entries, and published as an
 * engineering event. The public methods other than InitializeAsync take a one-slot semaphore,
 * change the snapshot, persist, release the semaphore, and then raise StateChanged. A runner calls
 * EnsureMissionAsync and then ReachBoundaryAsync between steps. A pause request takes effect at
 * the next boundary, where that caller waits for ResumeAsync or cancellation. On load, a mission
 * found running is held paused.
 */
using SyriLio.Platform.EventArchitecture.Events;

namespace SyriLio.Platform.Engines.Mission;

/// <summary>
/// Governs Genesis Mission state transitions, step boundaries, pause/resume,
/// failure capture, and ledger persistence. The runtime orchestrator may
/// publish progress elsewhere, but durable state mutation belongs here.
/// </summary>
public sealed class GenesisMissionEngine
{
    /// <summary>
    /// Lets only one caller at a time change the snapshot and persist it; InitializeAsync does not
    /// take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly GenesisMissionLedgerStore _store;
    private readonly EngineeringEventBus _eventBus;
    /// <summary>
    /// Set only while a ReachBoundaryAsync caller is parked at a pause. ResumeAsync completes it
    /// and clears it; cancelling that caller's token cancels it.
    /// </summary>
    private TaskCompletionSource<bool>? _resumeSignal;

    /// <summary>
    /// This one instance is changed in place by every transition, and StateChanged handlers receive
    /// that same object.
    /// </summary>
    public GenesisMissionSnapshot Snapshot { get; private set; } = new();

    /// <summary>
    /// Raised after the gate is released, so handlers run outside the lock and can see later
    /// changes.
    /// </summary>
    public event EventHandler<GenesisMissionSnapshot>? StateChanged;

    public GenesisMissionEngine(
        GenesisMissionLedgerStore? store = null,
        EngineeringEventBus? eventBus = null)
    {
        // With no arguments the engine uses a fresh store and the shared event bus instance.
        _store = store ?? new GenesisMissionLedgerStore();
        _eventBus = eventBus ?? EngineeringEventBus.Instance;
    }

    public async Task InitializeAsync(
        long bootNumber = 0,
        CancellationToken cancellationToken = default)
    {
        Snapshot = await _store.LoadAsync(cancellationToken);
        // The boot number is taken from the caller rather than the stored ledger, so each entry
        // written after this records the current boot.
        Snapshot.BootNumber = bootNumber;

        // A mission stored as Running or PauseRequested was interrupted mid-run, so it is held
        // Paused with PauseRequested set. The next ReachBoundaryAsync then parks until ResumeAsync
        // instead of carrying on.
        if (!string.IsNullOrWhiteSpace(Snapshot.MissionId)
            && Snapshot.Status is GenesisMissionStatus.Running
               or GenesisMissionStatus.PauseRequested)
        {
            Snapshot.Status = GenesisMissionStatus.Paused;
            Snapshot.PauseRequested = true;
            Snapshot.LastUpdatedUtc = DateTimeOffset.UtcNow;
            await PersistTransitionAsync(GenesisStepStatus.PausedAfter,
                "Recovered mission held for explicit owner resume.",
                cancellationToken);
        }

        RaiseStateChanged();
    }

    public async Task EnsureMissionAsync(
        string moduleId,
        string missionType,
        string missionVersion,
        string? missionId = null,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // An existing mission that is not Completed or Cancelled is kept, even when Failed or
            // Paused. This return skips the ledger write and the StateChanged event.
            if (!string.IsNullOrWhiteSpace(Snapshot.MissionId) &&
                Snapshot.Status is not GenesisMissionStatus.Completed and not GenesisMissionStatus.Cancelled)
                return;

            // The replacement snapshot starts with empty recent entries and no step, and keeps
            // only the boot number.
            Snapshot = new GenesisMissionSnapshot
            {
                MissionId = missionId ?? Guid.NewGuid().ToString("N"),
                ModuleId = moduleId,
                MissionType = missionType,
                MissionVersion = missionVersion,
                Status = GenesisMissionStatus.Ready,
                MissionStartedUtc = DateTimeOffset.UtcNow,
                LastUpdatedUtc = DateTimeOffset.UtcNow,
                BootNumber = Snapshot.BootNumber
            };

            // No step exists yet, so CreateEntry falls back to the step id "MISSION" and uses the
            // detail text as the step name.
            await PersistTransitionAsync(GenesisStepStatus.Ready,
                "Mission ledger created.", cancellationToken);
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();
    }

    public async Task ReachBoundaryAsync(
        GenesisMissionStepIdentity nextStep,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(nextStep);
        Task? pauseWait = null;

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Runs before the next-step fields are overwritten, so the Completed entry still
            // describes the step that just ended.
            CompleteCurrentStepUnsafe(nextStep.StepId);
            Snapshot.NextStepId = nextStep.StepId;
            Snapshot.CurrentSegmentId = nextStep.SegmentId;
            Snapshot.CurrentRouteId = nextStep.RouteId;
            Snapshot.LastUpdatedUtc = DateTimeOffset.UtcNow;

            // A pause requested during the last step, or one carried over from InitializeAsync,
            // parks here before the next step starts.
            if (Snapshot.PauseRequested || Snapshot.Status == GenesisMissionStatus.Paused)
            {
                Snapshot.Status = GenesisMissionStatus.Paused;
                Snapshot.CurrentStepId = null;
                Snapshot.CurrentStepName = null;
                // RunContinuationsAsynchronously keeps the parked caller from continuing inline
                // inside ResumeAsync while ResumeAsync holds the gate.
                _resumeSignal = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);

                await PersistTransitionAsync(GenesisStepStatus.PausedAfter,
                    $"Paused before {nextStep.StepId} — {nextStep.StepName}.",
                    cancellationToken, nextStep);
                pauseWait = _resumeSignal.Task;
            }
            else
            {
                StartStepUnsafe(nextStep);
                await PersistTransitionAsync(GenesisStepStatus.Running,
                    $"Executing {nextStep.StepId} — {nextStep.StepName}.",
                    cancellationToken, nextStep);
            }
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();

        // The wait happens after the gate is released, so ResumeAsync can take the gate and
        // complete the signal.
        if (pauseWait is not null)
        {
            // If the token is cancelled while parked, the signal is cancelled and the await below
            // throws. The step is then never started.
            using var registration = cancellationToken.Register(() =>
                _resumeSignal?.TrySetCanceled(cancellationToken));

            await pauseWait;

            await _gate.WaitAsync(cancellationToken);
            try
            {
                // After a resume, the step starts under the gate again. This writes a second
                // Running entry, this time for the step, after ResumeAsync's own entry.
                StartStepUnsafe(nextStep);
                await PersistTransitionAsync(GenesisStepStatus.Running,
                    $"Owner resumed at {nextStep.StepId} — {nextStep.StepName}.",
                    cancellationToken, nextStep);
            }
            finally
            {
                _gate.Release();
            }

            RaiseStateChanged();
        }
    }

    public async Task RequestPauseAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Pausing an already paused or completed mission does nothing. Otherwise the running
            // step is left to finish and ReachBoundaryAsync parks at the next boundary.
            if (Snapshot.Status is GenesisMissionStatus.Paused or GenesisMissionStatus.Completed)
                return;

            Snapshot.PauseRequested = true;
            Snapshot.Status = GenesisMissionStatus.PauseRequested;
            Snapshot.LastUpdatedUtc = DateTimeOffset.UtcNow;
            await PersistTransitionAsync(GenesisStepStatus.PauseRequested,
                "Graceful pause requested; current atomic step may finish.",
                cancellationToken);
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();
    }

    public async Task ResumeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Clears the pause state even if nothing is parked. In that case the next
            // ReachBoundaryAsync starts its step directly.
            Snapshot.PauseRequested = false;
            Snapshot.Status = GenesisMissionStatus.Running;
            Snapshot.LastUpdatedUtc = DateTimeOffset.UtcNow;
            _resumeSignal?.TrySetResult(true);
            _resumeSignal = null;

            await PersistTransitionAsync(GenesisStepStatus.Running,
                "Owner resume accepted; next step is " +
                (Snapshot.NextStepId ?? "unresolved") + ".",
                cancellationToken);
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();
    }

    public async Task FailCurrentStepAsync(
        string failureCode,
        string failureDetail,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Failed status makes CompleteCurrentStepUnsafe skip this step, so a later boundary
            // writes no Completed entry for it.
            Snapshot.Status = GenesisMissionStatus.Failed;
            Snapshot.LastUpdatedUtc = DateTimeOffset.UtcNow;

            // Built directly rather than through PersistTransitionAsync so the failure code and
            // detail go on the entry. Duration is null when no step start time is recorded.
            var entry = CreateEntry(GenesisStepStatus.Failed, failureDetail) with
            {
                FailureCode = failureCode,
                FailureDetail = failureDetail,
                CompletedUtc = DateTimeOffset.UtcNow,
                Duration = Snapshot.StepStartedUtc is null
                    ? null
                    : DateTimeOffset.UtcNow - Snapshot.StepStartedUtc
            };

            AddRecentUnsafe(entry);
            await _store.PersistAsync(Snapshot, entry, cancellationToken);
            Publish(entry);
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// Waits synchronously for the store while the caller holds the gate. It does nothing when no
    /// step is current or the mission has failed.
    /// </summary>
    private void CompleteCurrentStepUnsafe(string nextStepId)
    {
        if (string.IsNullOrWhiteSpace(Snapshot.CurrentStepId) ||
            Snapshot.Status == GenesisMissionStatus.Failed)
            return;

        var completedAt = DateTimeOffset.UtcNow;
        var entry = CreateEntry(GenesisStepStatus.Completed,
            $"Completed {Snapshot.CurrentStepId} — {Snapshot.CurrentStepName}.")
            with
            {
                CompletedUtc = completedAt,
                Duration = Snapshot.StepStartedUtc is null
                    ? null
                    : completedAt - Snapshot.StepStartedUtc,
                NextStepId = nextStepId
            };

        // Set after the entry is built, so the entry's PreviousStepId is still the step completed
        // before this one.
        Snapshot.LastCompletedStepId = Snapshot.CurrentStepId;
        AddRecentUnsafe(entry);
        _store.PersistAsync(Snapshot, entry).GetAwaiter().GetResult();
        Publish(entry);
    }

    private void StartStepUnsafe(GenesisMissionStepIdentity step)
    {
        Snapshot.CurrentStepId = step.StepId;
        Snapshot.CurrentStepName = step.StepName;
        Snapshot.CurrentSegmentId = step.SegmentId;
        Snapshot.CurrentRouteId = step.RouteId;
        // Clearing NextStepId makes later entries fall back to the current step's id.
        Snapshot.NextStepId = null;
        Snapshot.StepStartedUtc = DateTimeOffset.UtcNow;
        Snapshot.Status = GenesisMissionStatus.Running;
        Snapshot.PauseRequested = false;
        Snapshot.LastUpdatedUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Keeps the order used by every transition: build the entry from the current snapshot, add it
    /// to the recent list, persist, then publish.
    /// </summary>
    private async Task PersistTransitionAsync(
        GenesisStepStatus status,
        string detail,
        CancellationToken cancellationToken,
        GenesisMissionStepIdentity? identity = null)
    {
        var entry = CreateEntry(status, detail, identity);
        AddRecentUnsafe(entry);
        await _store.PersistAsync(Snapshot, entry, cancellationToken);
        Publish(entry);
    }

    /// <summary>
    /// Fallback order for step id: the given identity, then the current step, then the next step,
    /// then "MISSION". Step version defaults to 1 and step name falls back to the detail text.
    /// </summary>
    private GenesisMissionLedgerEntry CreateEntry(
        GenesisStepStatus status,
        string detail,
        GenesisMissionStepIdentity? identity = null)
        => new()
        {
            MissionId = Snapshot.MissionId ?? string.Empty,
            ModuleId = Snapshot.ModuleId ?? string.Empty,
            MissionType = Snapshot.MissionType ?? string.Empty,
            MissionVersion = Snapshot.MissionVersion,
            SegmentId = identity?.SegmentId ?? Snapshot.CurrentSegmentId ?? string.Empty,
            RouteId = identity?.RouteId ?? Snapshot.CurrentRouteId,
            StepId = identity?.StepId ?? Snapshot.CurrentStepId ?? Snapshot.NextStepId ?? "MISSION",
            StepVersion = identity?.StepVersion ?? 1,
            StepName = identity?.StepName ?? Snapshot.CurrentStepName ?? detail,
            Status = status,
            AttemptNumber = Snapshot.CurrentAttemptNumber,
            BootNumber = Snapshot.BootNumber,
            StartedUtc = Snapshot.StepStartedUtc,
            PreviousStepId = Snapshot.LastCompletedStepId,
            NextStepId = Snapshot.NextStepId,
            ObservedState = detail
        };

    /// <summary>
    /// Caps the list at 100. For example, adding a 101st entry keeps entries 2 to 101 and drops the
    /// oldest.
    /// </summary>
    private void AddRecentUnsafe(GenesisMissionLedgerEntry entry)
    {
        Snapshot.RecentEntries.Add(entry);
        if (Snapshot.RecentEntries.Count > 100)
            Snapshot.RecentEntries = Snapshot.RecentEntries.TakeLast(100).ToList();
    }


    /// <summary>
    /// Translates persisted Mission step status into a governed Systory
    /// lifecycle. Retry, skip, cancellation and rollback statuses are
    /// recorded as degraded history.
    /// </summary>
    private static SystoryLifecycleState ResolveLifecycle(GenesisStepStatus status)
        => status switch
        {
            GenesisStepStatus.Pending or GenesisStepStatus.Ready or GenesisStepStatus.PauseRequested => SystoryLifecycleState.Requested,
            GenesisStepStatus.Running or GenesisStepStatus.PausedAfter => SystoryLifecycleState.Started,
            GenesisStepStatus.Completed => SystoryLifecycleState.Completed,
            GenesisStepStatus.AlreadySatisfied => SystoryLifecycleState.Verified,
            GenesisStepStatus.Failed => SystoryLifecycleState.Failed,
            GenesisStepStatus.RetryScheduled or GenesisStepStatus.Skipped or GenesisStepStatus.Cancelled or GenesisStepStatus.RolledBack => SystoryLifecycleState.Degraded,
            _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Every Genesis Mission step status requires an explicit lifecycle adjudication."),
        };

    /// <summary>
    /// PausedAfter, Running and the other unlisted statuses map to InProgress. Only Completed gets
    /// Verified severity; AlreadySatisfied has a Completed outcome but Information severity. A
    /// status that ResolveLifecycle does not list throws here, after the entry has been persisted.
    /// </summary>
    private void Publish(GenesisMissionLedgerEntry entry)
    {
        var outcome = entry.Status switch
        {
            GenesisStepStatus.Completed or GenesisStepStatus.AlreadySatisfied
                => EngineeringOutcome.Completed,
            GenesisStepStatus.Failed => EngineeringOutcome.Failed,
            GenesisStepStatus.Skipped => EngineeringOutcome.Skipped,
            GenesisStepStatus.Cancelled => EngineeringOutcome.Cancelled,
            _ => EngineeringOutcome.InProgress
        };
        var lifecycle = ResolveLifecycle(entry.Status);

        _eventBus.Publish(new EngineeringEvent
        {
            Engine = EngineeringEngine.EvbedexMission,
            Category = EngineeringCategory.Workflow,
            Severity = entry.Status == GenesisStepStatus.Failed
                ? EngineeringSeverity.Error
                : entry.Status == GenesisStepStatus.Completed
                    ? EngineeringSeverity.Verified
                    : EngineeringSeverity.Information,
            Outcome = outcome,
            Lifecycle = lifecycle,
            Title = $"{entry.StepId} • {entry.Status}",
            OwnerNarrative = entry.ObservedState ?? entry.StepName,
            EngineeringNarrative =
                $"MISSION={entry.MissionId} | MODULE={entry.ModuleId} | " +
                $"SEGMENT={entry.SegmentId} | ROUTE={entry.RouteId ?? "NONE"} | " +
                $"STEP={entry.StepId} | STATUS={entry.Status} | " +
                $"ATTEMPT={entry.AttemptNumber} | BOOT={entry.BootNumber}",
            MatrixNarrative =
                $"MISSION:{entry.ModuleId}:{entry.StepId}:{entry.Status}",
            Details = entry.FailureDetail ?? entry.ObservedState ?? string.Empty,
            CorrelationId = entry.CorrelationId,
            Duration = entry.Duration
        });
    }

    /// <summary>
    /// Handlers run on the calling thread.
    /// </summary>
    private void RaiseStateChanged() => StateChanged?.Invoke(this, Snapshot);
}
