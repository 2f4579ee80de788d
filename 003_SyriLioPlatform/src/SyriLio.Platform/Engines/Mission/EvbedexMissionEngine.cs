using SyriLio.Platform.Engines.Mission.Memory;
using SyriLio.Platform.EventArchitecture.Events;
namespace SyriLio.Platform.Engines.Mission;

public sealed class EvbedexMissionEngine
{
    /// <summary>
    /// Durable home of the snapshot and its ledger; PersistAsync is handed the whole snapshot
    /// together with the entry that explains each change.
    /// </summary>
    private readonly EvbedexMissionLedgerStore _store;
    private readonly EngineeringEventBus _eventBus;
    private readonly EvbedexIdempotencyEngine _idempotency;
    /// <summary>
    /// Single-entry lock around snapshot mutation after start-up. It is released before
    /// StateChanged fires and before any pause wait, so a parked step never holds it while waiting
    /// for a resume.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Shared by every step path: its owner pause latch is set by RequestPauseAsync and cleared by
    /// the resume, reset, cancel, failure and completion paths, and it decides whether a requested
    /// step may be activated.
    /// </summary>
    private readonly ProvisioningSuccessorAdmissionGate _provisioningSuccessorGate = new();
    /// <summary>
    /// Pause parking signal: a step refused activation, or paused after completing, awaits its Task
    /// outside the lock; resume methods complete it with true and null it, and owner reset cancels
    /// it.
    /// </summary>
    private TaskCompletionSource<bool>? _resumeSignal;

    /// <summary>
    /// Live mutable state. InitializeAsync replaces it with the stored copy and EnsureMissionAsync
    /// with a fresh mission; every other method changes this instance in place.
    /// </summary>
    public EvbedexMissionSnapshot Snapshot { get; private set; } = new();
    /// <summary>
    /// Handlers receive the same Snapshot instance the engine keeps mutating, not a copy, and are
    /// invoked after the lock is released.
    /// </summary>
    public event EventHandler<EvbedexMissionSnapshot>? StateChanged;

    /// <summary>
    /// Each dependency is optional; omitted ones fall back to a new ledger store, the shared event
    /// bus instance and a new idempotency engine.
    /// </summary>
    public EvbedexMissionEngine(EvbedexMissionLedgerStore? store = null, EngineeringEventBus? eventBus = null, EvbedexIdempotencyEngine? idempotency = null)
    {
        _store = store ?? new EvbedexMissionLedgerStore();
        _eventBus = eventBus ?? EngineeringEventBus.Instance;
        _idempotency = idempotency ?? new EvbedexIdempotencyEngine();
    }

    /// <summary>
    /// Loads the stored snapshot, stamps the caller's boot number on it, and binds the idempotency
    /// memory to the loaded mission id, which can be null when no mission has been stored.
    /// </summary>
    public async Task InitializeAsync(long bootNumber = 0, CancellationToken cancellationToken = default)
    {
        Snapshot = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
        Snapshot.BootNumber = bootNumber;
        await _idempotency.InitializeAsync(Snapshot.MissionId, cancellationToken).ConfigureAwait(false);
        // A mission loaded as Running or PauseRequested is never continued automatically: it is
        // forced to Paused with the pause flag set, while CurrentStepId and NextStepId stay as
        // stored.
        if (!string.IsNullOrWhiteSpace(Snapshot.MissionId) && Snapshot.Status is EvbedexMissionStatus.Running or EvbedexMissionStatus.PauseRequested)
        {
            // True when either the current or the next step id starts with PR-9, compared
            // case-insensitively; it only selects the wording of the recovery entry and does not
            // change any state.
            var resumedAt = Snapshot.CurrentStepId?.StartsWith("PR-9", StringComparison.OrdinalIgnoreCase) == true
                || Snapshot.NextStepId?.StartsWith("PR-9", StringComparison.OrdinalIgnoreCase) == true;
            Snapshot.Status = EvbedexMissionStatus.Paused;
            Snapshot.PauseRequested = true;
            Snapshot.LastUpdatedUtc = DateTimeOffset.UtcNow;
            // Written without taking _gate and without creating _resumeSignal; the snapshot only
            // records the paused condition for a later resume or re-entry call.
            await PersistTransitionAsync(EvbedexStepStatus.PausedAfter,
                resumedAt
                    ? "Recovered post-provision mission held for exact system successor reconciliation; no Owner resume intent was inferred."
                    : "Recovered mission held for explicit owner resume.",
                cancellationToken).ConfigureAwait(false);
        }
        // Fires even when nothing was recovered, so listeners receive the loaded snapshot once.
        RaiseStateChanged();
    }

    /// <summary>
    /// Idempotent opener: an existing mission in any status other than Completed or Cancelled is
    /// kept, so a Failed or Paused mission is reused rather than replaced.
    /// </summary>
    public async Task EnsureMissionAsync(string moduleId, string missionType, string missionVersion, string? missionId = null, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!string.IsNullOrWhiteSpace(Snapshot.MissionId) && Snapshot.Status is not (EvbedexMissionStatus.Completed or EvbedexMissionStatus.Cancelled))
            {
                // A caller naming a different mission id is refused; ids compare
                // case-insensitively and a null missionId accepts the existing mission. Example:
                // stored abc, requested ABC returns quietly, requested xyz throws.
                if (!string.IsNullOrWhiteSpace(missionId) && !string.Equals(Snapshot.MissionId, missionId, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"Mission identity conflict: Mission Engine owns {Snapshot.MissionId}, but caller requested {missionId}. Explicit reconciliation or Mission Reset is required.");
                }
                return;
            }

            // A fresh mission starts without any owner pause latched for the mission it replaces.
            _provisioningSuccessorGate.ClearOwnerPauseIntent();

            // Only BootNumber carries over from the previous snapshot; step pointers, terminal
            // disposition and every other field take their defaults.
            Snapshot = new EvbedexMissionSnapshot
            {
                MissionId = missionId ?? Guid.NewGuid().ToString("N"),
                ModuleId = moduleId,
                MissionType = missionType,
                MissionVersion = missionVersion,
                Status = EvbedexMissionStatus.Ready,
                MissionStartedUtc = DateTimeOffset.UtcNow,
                LastUpdatedUtc = DateTimeOffset.UtcNow,
                BootNumber = Snapshot.BootNumber
            };
            // The Ready entry is written before the idempotency memory is reset for the new id, so
            // if the reset throws, the ledger already holds the new mission.
            await PersistTransitionAsync(EvbedexStepStatus.Ready, "Mission ledger created.", cancellationToken).ConfigureAwait(false);
            await _idempotency.ResetForMissionAsync(Snapshot.MissionId!, cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }

        RaiseStateChanged();
    }

    /// <summary>
    /// Returns the id it acted on: null when no mission exists, the unchanged id when it is already
    /// Completed or Cancelled, otherwise the id it has just cancelled. A Failed mission counts as
    /// active and is cancelled. The early returns skip StateChanged.
    /// </summary>
    public async Task<string?> CancelActiveMissionForOwnerResetAsync(string detail, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(detail);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? cancelledMissionId;
        try
        {
            cancelledMissionId = Snapshot.MissionId;
            if (string.IsNullOrWhiteSpace(cancelledMissionId))
                return null;

            if (Snapshot.Status is EvbedexMissionStatus.Completed or EvbedexMissionStatus.Cancelled)
                return cancelledMissionId;

            var now = DateTimeOffset.UtcNow;
            // Eligibility and decision come from EvbedexMissionStepResult.Cancelled, so the reset
            // entry carries the same successor verdict as a step that returned Cancelled.
            var result = EvbedexMissionStepResult.Cancelled(detail);
            // Built before the step pointers are cleared, so the entry is attributed to the
            // current step, else the next step, else MISSION.
            var entry = CreateEntry(EvbedexStepStatus.Cancelled, detail) with
            {
                CompletedUtc = now,
                Duration = Snapshot.StepStartedUtc is { } started ? now - started : null,
                NextStepId = null,
                SuccessorEligibility = result.SuccessorEligibility,
                SuccessorDecision = result.SuccessorDecision
            };
            // Cancellation becomes the last terminal disposition that the resume and completion
            // checks read.
            RecordTerminalDispositionUnsafe(entry);

            Snapshot.Status = EvbedexMissionStatus.Cancelled;
            _provisioningSuccessorGate.ClearOwnerPauseIntent();
            Snapshot.PauseRequested = false;
            Snapshot.CurrentStepId = null;
            Snapshot.CurrentStepName = null;
            Snapshot.StepStartedUtc = null;
            Snapshot.NextStepId = null;
            Snapshot.LastUpdatedUtc = now;
            // Any step parked on a pause wait is released with a cancellation, so its awaiting
            // call throws instead of going on to readmission.
            _resumeSignal?.TrySetCanceled();
            _resumeSignal = null;
            AddRecentUnsafe(entry);
            // Only the cancel entry is written; no separate transition entry follows.
            await _store.PersistAsync(Snapshot, entry, cancellationToken).ConfigureAwait(false);
            Publish(entry);
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();
        return cancelledMissionId;
    }

    /// <summary>
    /// Boundary-style transition: closes the current step with nextStep as its legal successor,
    /// then asks the admission gate to start nextStep. With returnWhenPaused set, a refused
    /// admission is recorded and the method returns at once; otherwise it waits for a resume and
    /// retries admission once.
    /// </summary>
    public async Task ReachBoundaryAsync(EvbedexMissionStepIdentity nextStep, CancellationToken cancellationToken = default, bool returnWhenPaused = false)
    {
        ArgumentNullException.ThrowIfNull(nextStep);
        Task? pauseWait = null;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Runs before anything changes, so a request that contradicts the durable next step
            // throws with the snapshot untouched.
            ValidateDurableSuccessorAdmissionUnsafe(nextStep);
            // A no-op when there is no current step, the mission is Failed, or nextStep is already
            // the current step.
            await CompleteCurrentStepUnsafeAsync(nextStep, cancellationToken).ConfigureAwait(false);
            Snapshot.NextStepId = nextStep.StepId;
            Snapshot.CurrentSegmentId = nextStep.SegmentId;
            Snapshot.CurrentRouteId = nextStep.RouteId;
            Snapshot.LastUpdatedUtc = DateTimeOffset.UtcNow;

            // StartStepUnsafe is handed to the gate as its activation callback; in this method
            // nextStep becomes current only through that callback, which also clears NextStepId.
            var admission = _provisioningSuccessorGate.AdjudicateAndActivate(
                Snapshot,
                nextStep,
                () => StartStepUnsafe(nextStep));

            // Refused: nextStep stays parked as Next with no current owner.
            if (!admission.MayActivate)
            {
                Snapshot.Status = EvbedexMissionStatus.Paused;
                Snapshot.PauseRequested = true;
                Snapshot.CurrentStepId = null;
                Snapshot.CurrentStepName = null;
                // A new signal replaces any earlier one here, unlike EnterOwnedStepAsync, which
                // reuses an existing signal.
                _resumeSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                await PersistTransitionAsync(
                    EvbedexStepStatus.PausedAfter,
                    $"Paused before {nextStep.StepId} — {nextStep.StepName}. {admission.Reason}",
                    cancellationToken,
                    nextStep).ConfigureAwait(false);
                // Only the Task is captured inside the lock; the await happens after _gate is
                // released, because ResumeAsync needs the lock to complete the signal.
                if (!returnWhenPaused)
                    pauseWait = _resumeSignal.Task;
            }
            else
            {
                // Admitted: the Running entry is written once the callback has made nextStep
                // current.
                await PersistTransitionAsync(
                    EvbedexStepStatus.Running,
                    $"Executing {nextStep.StepId} — {nextStep.StepName}. {admission.Reason}",
                    cancellationToken,
                    nextStep).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();

        if (pauseWait is not null)
        {
            // Cancelling the token cancels whichever signal is stored at that moment; the
            // registration is disposed when this block ends.
            using var registration = cancellationToken.Register(() => _resumeSignal?.TrySetCanceled(cancellationToken));
            await pauseWait.ConfigureAwait(false);
            // ResumeAsync only releases the wait; this call re-enters the lock and asks the gate
            // again for the same step.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var admission = _provisioningSuccessorGate.AdjudicateAndActivate(
                    Snapshot,
                    nextStep,
                    () => StartStepUnsafe(nextStep));
                // A second refusal after a resume is not parked again; it throws.
                if (!admission.MayActivate)
                    throw new InvalidOperationException($"Owner resume could not admit {nextStep.StepId}. {admission.Reason}");
                await PersistTransitionAsync(
                    EvbedexStepStatus.Running,
                    $"Owner resumed at {nextStep.StepId} — {nextStep.StepName}. {admission.Reason}",
                    cancellationToken,
                    nextStep).ConfigureAwait(false);
            }
            finally { _gate.Release(); }
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// Explicit completion of the step the engine currently owns, naming the successor that the
    /// result earns. A result that is not successor-eligible is refused before the lock is taken,
    /// so such outcomes cannot be recorded through this method.
    /// </summary>
    public async Task CompleteOwnedStepAsync(
        EvbedexMissionStepIdentity ownedStep,
        EvbedexMissionStepIdentity legalSuccessor,
        EvbedexMissionStepResult result,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(ownedStep);
        ArgumentNullException.ThrowIfNull(legalSuccessor);
        ArgumentNullException.ThrowIfNull(result);

        if (!result.SuccessorEligible)
        {
            throw new InvalidOperationException(
                $"{ownedStep.StepId} cannot grant successor authority from terminal disposition {result.Status}; " +
                $"successor verdict is {result.SuccessorEligibility}. {result.SuccessorDecision}");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var ownerPausePending = false;
        try
        {
            // The named owned-to-successor pair is validated against the gate's transition rules
            // before any ownership test.
            _provisioningSuccessorGate.ValidateNamedTransition(ownedStep.StepId, legalSuccessor.StepId);
            // A repeat of an already applied completion (LastCompleted equals ownedStep and Next
            // equals legalSuccessor) returns without writing anything or raising StateChanged; any
            // other call with no current step throws.
            if (string.IsNullOrWhiteSpace(Snapshot.CurrentStepId))
            {
                if (string.Equals(Snapshot.LastCompletedStepId, ownedStep.StepId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Snapshot.NextStepId, legalSuccessor.StepId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                throw new InvalidOperationException($"Cannot complete {ownedStep.StepId}: Mission Engine owns no current step.");
            }

            if (!string.Equals(Snapshot.CurrentStepId, ownedStep.StepId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Cannot complete {ownedStep.StepId}: Mission Engine currently owns {Snapshot.CurrentStepId}.");

            // Reached only when CurrentStepId matches; this still refuses a step left current by
            // FailCurrentStepAsync, which marks the mission Failed but keeps the pointer.
            if (Snapshot.Status is EvbedexMissionStatus.Completed or EvbedexMissionStatus.Cancelled or EvbedexMissionStatus.Failed)
                throw new InvalidOperationException($"Cannot complete {ownedStep.StepId} while mission status is {Snapshot.Status}.");

            var now = DateTimeOffset.UtcNow;
            // The result's own status, for example AlreadySatisfied, becomes the entry status,
            // while NextStepId is overridden with the named successor.
            var entry = CreateEntry(result.Status, result.Detail, ownedStep) with
            {
                CompletedUtc = now,
                Duration = Snapshot.StepStartedUtc is { } started ? now - started : null,
                NextStepId = legalSuccessor.StepId,
                SuccessorEligibility = result.SuccessorEligibility,
                SuccessorDecision = result.SuccessorDecision
            };
            RecordTerminalDispositionUnsafe(entry);
            // Advancing LastCompletedStepId here is what lets a repeated call hit the duplicate
            // check above.
            Snapshot.LastCompletedStepId = ownedStep.StepId;
            Snapshot.CurrentStepId = null;
            Snapshot.CurrentStepName = null;
            Snapshot.StepStartedUtc = null;
            Snapshot.NextStepId = legalSuccessor.StepId;
            Snapshot.CurrentSegmentId = legalSuccessor.SegmentId;
            Snapshot.CurrentRouteId = legalSuccessor.RouteId;
            // Read after the pointers move, so the gate sees no current step and the successor as
            // Next.
            ownerPausePending = _provisioningSuccessorGate.IsOwnerPausePending(Snapshot);
            // With a latched owner pause the mission becomes PauseRequested rather than Paused,
            // and this method does not wait; stopping the successor is left to its own admission
            // request.
            Snapshot.Status = ownerPausePending ? EvbedexMissionStatus.PauseRequested : EvbedexMissionStatus.Running;
            Snapshot.PauseRequested = ownerPausePending;
            Snapshot.LastUpdatedUtc = now;
            AddRecentUnsafe(entry);
            // The completion entry is persisted and published before the optional PausedAfter
            // entry below, so the ledger shows completion first.
            await _store.PersistAsync(Snapshot, entry, cancellationToken).ConfigureAwait(false);
            Publish(entry);

            if (ownerPausePending)
            {
                // Created only if none exists; EnterOwnedStepAsync also uses ??=, so a successor
                // refused later parks on this same signal.
                _resumeSignal ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                await PersistTransitionAsync(
                    EvbedexStepStatus.PausedAfter,
                    $"Paused after {ownedStep.StepId}; exact legal successor {legalSuccessor.StepId} is parked before admission.",
                    cancellationToken,
                    legalSuccessor).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// Idempotent execution keyed on observed reality: observe runs outside the lock, the
    /// observation is signed together with the mission id, boot number and step, and a remembered
    /// Completed or AlreadySatisfied outcome for that signature suppresses executeAndVerify.
    /// </summary>
    public async Task<EvbedexMissionStepResult> ExecuteObservedStepAsync(
        EvbedexMissionStepIdentity step,
        Func<CancellationToken, Task<EvbedexRealityObservation>> observe,
        Func<EvbedexRealityObservation, CancellationToken, Task<EvbedexMissionStepResult>> executeAndVerify,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(observe);
        ArgumentNullException.ThrowIfNull(executeAndVerify);

        // A null observation throws before any ledger change.
        var observation = await observe(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"{step.StepId} observation returned no verified reality.");

        // Read without the lock; with no mission id nothing can be signed, so the call throws.
        var missionId = Snapshot.MissionId
            ?? throw new InvalidOperationException("EVBEDEX cannot sign reality without an active mission.");

        var signature = EvbedexRealitySignature.Create(missionId, Snapshot.BootNumber, step, observation);
        var recalled = _idempotency.Recall(signature);
        // Only remembered outcomes of Completed or AlreadySatisfied suppress execution; any other
        // remembered outcome lets the step run again.
        if (recalled is not null &&
            recalled.Outcome is EvbedexStepStatus.Completed or EvbedexStepStatus.AlreadySatisfied)
        {
            var alreadySatisfied = EvbedexMissionStepResult.AlreadySatisfied(
                $"Verified reality already remembered for {step.StepId}; execution suppressed. " +
                $"Original outcome: {recalled.Outcome}. Signature: {signature}.");

            // The suppressed step still passes through ExecuteStepAsync, so it is admitted, owned
            // and closed in the ledger like an executed step, with AlreadySatisfied as its result.
            // No new memory record is written on this path.
            await ExecuteStepAsync(
                    step,
                    _ => Task.FromResult(alreadySatisfied),
                    cancellationToken)
                .ConfigureAwait(false);
            return alreadySatisfied;
        }

        EvbedexMissionStepResult? result = null;
        // The result is captured through the closure because ExecuteStepAsync returns no value; a
        // null result throws inside the operation, which ExecuteStepAsync turns into a failed
        // step.
        await ExecuteStepAsync(step, async token =>
        {
            result = await executeAndVerify(observation, token).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"{step.StepId} executed without returning a definitive verified outcome.");
            return result;
        }, cancellationToken).ConfigureAwait(false);

        // Reached only after ExecuteStepAsync returns, including any wait on an owner pause, so a
        // cancelled pause wait throws and nothing is remembered. The result is set because the
        // operation always runs once entry succeeds.
        await RecordObservedOutcomeAsync(step, observation, signature, result!, "EXECUTED_AND_VERIFIED", cancellationToken)
            .ConfigureAwait(false);
        return result!;
    }

    /// <summary>
    /// Writes one idempotency memory record for a successor-eligible outcome; other outcomes are
    /// not remembered, so the same reality is executed again on a later call.
    /// </summary>
    private async Task RecordObservedOutcomeAsync(
        EvbedexMissionStepIdentity step,
        EvbedexRealityObservation observation,
        string signature,
        EvbedexMissionStepResult result,
        string actionTaken,
        CancellationToken cancellationToken)
    {
        if (!result.SuccessorEligible)
            return;

        var record = new EvbedexMissionMemoryRecord
        {
            MissionId = Snapshot.MissionId ?? string.Empty,
            ModuleId = Snapshot.ModuleId ?? string.Empty,
            BootNumber = Snapshot.BootNumber,
            SegmentId = step.SegmentId,
            RouteId = step.RouteId,
            StepId = step.StepId,
            StepVersion = step.StepVersion,
            RealitySignature = signature,
            ObservedState = observation.ObservedState,
            WindowOrPageSignature = observation.WindowOrPageSignature,
            ProcessIdentity = observation.ProcessIdentity,
            Outcome = result.Status,
            ActionTaken = actionTaken
        };

        await _idempotency.RememberAsync(record, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Main step driver: EnterOwnedStepAsync admits and activates the step, possibly after a pause,
    /// the operation runs outside the lock, and the result is then applied under the lock, where an
    /// owner pause can park the mission after the step.
    /// </summary>
    public async Task ExecuteStepAsync(EvbedexMissionStepIdentity step, Func<CancellationToken, Task<EvbedexMissionStepResult>> operation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(operation);

        // Returns after activation, possibly after an owner resume; throws if the gate still
        // refuses the step then, or if the wait is cancelled.
        await EnterOwnedStepAsync(step, cancellationToken).ConfigureAwait(false);

        EvbedexMissionStepResult result;
        try
        {
            result = await operation(cancellationToken).ConfigureAwait(false);
            if (result is null)
                throw new InvalidOperationException($"{step.StepId} completed without returning a definitive MissionStepResult.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            await FailCurrentStepAsync("MISSION_STEP_OPERATION_FAILED", exception.Message, cancellationToken).ConfigureAwait(false);
            throw;
        }

        // Reacquired with the same token; if it is cancelled here the step stays current and the
        // result is not recorded.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        Task? pauseWait = null;
        try
        {
            var now = DateTimeOffset.UtcNow;
            // The pause latch matters only for successor-eligible results; failed, cancelled and
            // uncertain results ignore it.
            var ownerPausePending = result.SuccessorEligible && _provisioningSuccessorGate.IsOwnerPausePending(Snapshot);
            string? registeredSuccessor = null;
            string? localSuccessor = null;
            var ambiguousLocalSuccessor = false;
            // Successors are resolved only for PR- steps. Example: one registered successor S
            // gives Next=S, parked when a pause is pending; two or more with a pause pending leave
            // Next empty as ambiguous; two or more without a pause, or none at all, resolve no
            // successor.
            if (result.SuccessorEligible && step.StepId.StartsWith("PR-", StringComparison.OrdinalIgnoreCase))
            {
                var registered = ProvisioningSuccessorAdmissionGate.GetRegisteredSuccessors(step.StepId);
                if (registered.Count == 1)
                {
                    registeredSuccessor = registered.Single();
                    if (ownerPausePending)
                        localSuccessor = registeredSuccessor;
                }
                else if (ownerPausePending && registered.Count > 1)
                {
                    ambiguousLocalSuccessor = true;
                }
            }
            // Built while the step is still current, so the entry keeps its start time and
            // duration; NextStepId is null when no successor was resolved.
            var entry = CreateEntry(result.Status, result.Detail, step) with
            {
                CompletedUtc = now,
                Duration = Snapshot.StepStartedUtc is { } started ? now - started : null,
                NextStepId = localSuccessor ?? registeredSuccessor,
                SuccessorEligibility = result.SuccessorEligibility,
                SuccessorDecision = localSuccessor is not null
                    ? $"{result.SuccessorDecision} Owner Pause parked exact registered successor {localSuccessor} before activation."
                    : registeredSuccessor is not null
                        ? $"{result.SuccessorDecision} Exact registered successor {registeredSuccessor} was durably resolved as NEXT eligibility before any successor activation."
                        : result.SuccessorDecision,
            };
            // Every outcome, including Failed, Cancelled and Uncertain, becomes the last terminal
            // disposition that later resume and completion checks read.
            RecordTerminalDispositionUnsafe(entry);
            Snapshot.CurrentStepId = null;
            Snapshot.CurrentStepName = null;
            Snapshot.StepStartedUtc = null;
            Snapshot.LastUpdatedUtc = now;
            // Only eligible results advance LastCompletedStepId; other outcomes leave the earlier
            // predecessor in place.
            if (result.SuccessorEligible)
            {
                Snapshot.LastCompletedStepId = step.StepId;
                // Pause with an exact successor: it is parked as Next and this call waits.
                if (ownerPausePending && !string.IsNullOrWhiteSpace(localSuccessor))
                {
                    Snapshot.NextStepId = localSuccessor;
                    Snapshot.Status = EvbedexMissionStatus.Paused;
                    Snapshot.PauseRequested = true;
                    // A fresh signal replaces any earlier one.
                    _resumeSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    pauseWait = _resumeSignal.Task;
                }
                else if (ownerPausePending && ambiguousLocalSuccessor)
                {
                    Snapshot.NextStepId = null;
                    Snapshot.Status = EvbedexMissionStatus.PauseRequested;
                    Snapshot.PauseRequested = true;
                }
                else if (ownerPausePending)
                {
                    Snapshot.Status = EvbedexMissionStatus.Paused;
                    Snapshot.PauseRequested = true;
                    _resumeSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    pauseWait = _resumeSignal.Task;
                }
                else
                {
                    Snapshot.NextStepId = registeredSuccessor;
                    Snapshot.Status = EvbedexMissionStatus.Running;
                }
            }
            else
            {
                // Not eligible: no successor is named and the latch is cleared.
                Snapshot.NextStepId = null;
                _provisioningSuccessorGate.ClearOwnerPauseIntent();
                // Uncertain parks the mission as Paused without a wait signal, so the call returns
                // instead of waiting; Cancelled maps to a Cancelled mission and every other status
                // to Failed.
                if (result.Status == EvbedexStepStatus.Uncertain)
                {
                    Snapshot.PauseRequested = true;
                    Snapshot.Status = EvbedexMissionStatus.Paused;
                    _resumeSignal = null;
                }
                else
                {
                    Snapshot.PauseRequested = false;
                    Snapshot.Status = result.Status == EvbedexStepStatus.Cancelled ? EvbedexMissionStatus.Cancelled : EvbedexMissionStatus.Failed;
                }
            }
            AddRecentUnsafe(entry);
            await _store.PersistAsync(Snapshot, entry, cancellationToken).ConfigureAwait(false);
            Publish(entry);

            // The PausedAfter entry is written under the same lock right after the terminal entry,
            // so the ledger shows the step's outcome before the pause.
            if (result.SuccessorEligible && pauseWait is not null)
            {
                var detail = string.IsNullOrWhiteSpace(localSuccessor)
                    ? $"Paused safely after {step.StepId} — {step.StepName}."
                    : $"Paused safely after {step.StepId} — {step.StepName}; exact legal successor {localSuccessor} is parked before admission.";
                await PersistTransitionAsync(
                    EvbedexStepStatus.PausedAfter,
                    detail,
                    cancellationToken,
                    step).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();

        // The wait happens after the lock is released; on resume this method simply returns, and
        // the successor is admitted later by its own entry call.
        if (pauseWait is not null)
        {
            using var registration = cancellationToken.Register(() => _resumeSignal?.TrySetCanceled(cancellationToken));
            await pauseWait.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Admits and activates a step under the lock; on refusal it parks the step as Next, waits for
    /// a resume outside the lock, then retries admission once.
    /// </summary>
    private async Task EnterOwnedStepAsync(EvbedexMissionStepIdentity step, CancellationToken cancellationToken)
    {
        Task? pauseWait = null;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ValidateDurableSuccessorAdmissionUnsafe(step);
            // Entering the step that is already current, while Running or Paused, returns without
            // a new entry or status change, so a step left current by start-up recovery can run
            // again.
            if (string.Equals(Snapshot.CurrentStepId, step.StepId, StringComparison.OrdinalIgnoreCase)
                && Snapshot.Status is EvbedexMissionStatus.Running or EvbedexMissionStatus.Paused)
            {
                return;
            }

            // A different current step is closed first, with this step as its legal successor.
            if (!string.IsNullOrWhiteSpace(Snapshot.CurrentStepId))
                await CompleteCurrentStepUnsafeAsync(step, cancellationToken).ConfigureAwait(false);

            Snapshot.NextStepId = step.StepId;
            Snapshot.CurrentSegmentId = step.SegmentId;
            Snapshot.CurrentRouteId = step.RouteId;
            Snapshot.LastUpdatedUtc = DateTimeOffset.UtcNow;

            var admission = _provisioningSuccessorGate.AdjudicateAndActivate(
                Snapshot,
                step,
                () => StartStepUnsafe(step));

            // Refused: parked like in ReachBoundaryAsync, except that an existing signal is reused
            // so all parked waiters share one resume.
            if (!admission.MayActivate)
            {
                Snapshot.Status = EvbedexMissionStatus.Paused;
                Snapshot.PauseRequested = true;
                Snapshot.CurrentStepId = null;
                Snapshot.CurrentStepName = null;
                _resumeSignal ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                pauseWait = _resumeSignal.Task;
                await PersistTransitionAsync(
                    EvbedexStepStatus.PausedAfter,
                    $"Paused before {step.StepId} — {step.StepName}. {admission.Reason}",
                    cancellationToken,
                    step).ConfigureAwait(false);
            }
            else
            {
                await PersistTransitionAsync(
                    EvbedexStepStatus.Running,
                    $"Executing {step.StepId} — {step.StepName}. {admission.Reason}",
                    cancellationToken,
                    step).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();

        if (pauseWait is not null)
        {
            // Same resume-then-readmit sequence as ReachBoundaryAsync; a second refusal throws.
            using var registration = cancellationToken.Register(() => _resumeSignal?.TrySetCanceled(cancellationToken));
            await pauseWait.ConfigureAwait(false);
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var admission = _provisioningSuccessorGate.AdjudicateAndActivate(
                    Snapshot,
                    step,
                    () => StartStepUnsafe(step));
                if (!admission.MayActivate)
                    throw new InvalidOperationException($"Owner resume could not admit {step.StepId}. {admission.Reason}");
                await PersistTransitionAsync(
                    EvbedexStepStatus.Running,
                    $"Owner resumed at {step.StepId} — {step.StepName}. {admission.Reason}",
                    cancellationToken,
                    step).ConfigureAwait(false);
            }
            finally { _gate.Release(); }
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// Records that a new process has taken up the step that is already current, without completing
    /// or replaying anything. Three checks must pass: the same current step, status Running or
    /// Paused, and no durable Next.
    /// </summary>
    public async Task RecordCurrentOwnerProcessReentryAsync(
        EvbedexMissionStepIdentity step,
        string reason,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(step);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!string.Equals(Snapshot.CurrentStepId, step.StepId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Process re-entry requested {step.StepId}, but current Mission owner is {Snapshot.CurrentStepId ?? "<none>"}.");
            }

            if (Snapshot.Status is not (EvbedexMissionStatus.Running or EvbedexMissionStatus.Paused))
            {
                throw new InvalidOperationException(
                    $"Process re-entry for {step.StepId} requires the same durable current owner in Running or startup-canonicalized Paused custody; " +
                    $"current Mission status is {Snapshot.Status}.");
            }

            if (!string.IsNullOrWhiteSpace(Snapshot.NextStepId))
            {
                throw new InvalidOperationException(
                    $"Process re-entry for current owner {step.StepId} found durable Next={Snapshot.NextStepId}; " +
                    "no current-owner/successor ambiguity is permitted.");
            }

            // Re-entry clears the latched owner pause and sets Running, but does not complete
            // _resumeSignal.
            _provisioningSuccessorGate.ClearOwnerPauseIntent();

            Snapshot.Status = EvbedexMissionStatus.Running;
            Snapshot.PauseRequested = false;
            Snapshot.LastUpdatedUtc = DateTimeOffset.UtcNow;

            // Not a terminal disposition, so the last terminal step and its verdict are left
            // unchanged.
            var entry = CreateEntry(EvbedexStepStatus.Running, $"Process custody reacquired for existing current owner {step.StepId}. {reason}", step) with
            {
                SuccessorEligibility = EvbedexSuccessorEligibility.NotEligible,
                SuccessorDecision = "Same-owner process re-entry grants no successor authority and does not replay predecessor completion.",
            };
            AddRecentUnsafe(entry);
            await _store.PersistAsync(Snapshot, entry, cancellationToken).ConfigureAwait(false);
            Publish(entry);
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// Graceful pause: the intent is latched on the gate first and recorded in the snapshot once
    /// the lock is free; the running step is not interrupted.
    /// </summary>
    public async Task RequestPauseAsync(CancellationToken cancellationToken = default)
    {
        // Latched before waiting for _gate, so a call that currently holds the lock and consults
        // the gate already sees it; if the wait fails, the latch is undone before rethrowing.
        _provisioningSuccessorGate.LatchOwnerPauseIntent();
        try
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            _provisioningSuccessorGate.ClearOwnerPauseIntent();
            throw;
        }
        try
        {
            // Completed or Cancelled missions drop the latch and ignore the request.
            if (Snapshot.Status is EvbedexMissionStatus.Completed or EvbedexMissionStatus.Cancelled)
            {
                _provisioningSuccessorGate.ClearOwnerPauseIntent();
                return;
            }

            if (Snapshot.Status == EvbedexMissionStatus.Paused
                && string.IsNullOrWhiteSpace(Snapshot.CurrentStepId)
                && !string.IsNullOrWhiteSpace(Snapshot.NextStepId))
            {
                // No owner is mutating. Keep the existing safe boundary custody and
                // only record that the Owner has latched pause intent for that boundary.
                Snapshot.PauseRequested = true;
                Snapshot.LastUpdatedUtc = DateTimeOffset.UtcNow;
                // This return skips both persistence and StateChanged, so the flag reaches the
                // store only with the next write.
                return;
            }

            // Any other status becomes PauseRequested; the actual stop happens when a step
            // completes or is refused admission.
            Snapshot.PauseRequested = true;
            Snapshot.Status = EvbedexMissionStatus.PauseRequested;
            Snapshot.LastUpdatedUtc = DateTimeOffset.UtcNow;
            await PersistTransitionAsync(EvbedexStepStatus.PauseRequested, "Graceful pause requested; current atomic step may finish.", cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// Unconditional resume: it does not check the status, releases any parked waiter, and leaves
    /// activation to that waiter's own readmission.
    /// </summary>
    public async Task ResumeAsync(CancellationToken cancellationToken = default)
    {
        // Cleared before the lock is awaited, so a call holding the lock stops seeing a pending
        // pause.
        _provisioningSuccessorGate.ClearOwnerPauseIntent();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Snapshot.PauseRequested = false;
            Snapshot.Status = EvbedexMissionStatus.Running;
            Snapshot.LastUpdatedUtc = DateTimeOffset.UtcNow;
            // Completing the signal under the lock works because continuations run asynchronously;
            // the released waiter then queues on _gate behind this call.
            _resumeSignal?.TrySetResult(true);
            _resumeSignal = null;
            // The entry names the durable Next, or unresolved when none is set.
            await PersistTransitionAsync(EvbedexStepStatus.Running, "Owner resume accepted; next step is " + (Snapshot.NextStepId ?? "unresolved") + ".", cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// Owner resume that activates a specific successor itself; it requires Paused, no current
    /// step, a durable Next, and an eligible last terminal verdict.
    /// </summary>
    public async Task ResumeExactSuccessorAsync(EvbedexMissionStepIdentity exactSuccessor, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(exactSuccessor);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Snapshot.Status != EvbedexMissionStatus.Paused
                || !string.IsNullOrWhiteSpace(Snapshot.CurrentStepId)
                || string.IsNullOrWhiteSpace(Snapshot.NextStepId))
            {
                throw new InvalidOperationException(
                    $"Exact successor resume requires Paused + Current=<none> + durable Next. " +
                    $"Status={Snapshot.Status}; Current={Snapshot.CurrentStepId ?? "<none>"}; Next={Snapshot.NextStepId ?? "<none>"}.");
            }

            // Any last terminal verdict other than Eligible blocks this path, whatever the
            // terminal status was.
            if (Snapshot.LastTerminalSuccessorEligibility != EvbedexSuccessorEligibility.Eligible)
            {
                throw new InvalidOperationException(
                    $"Exact successor resume is not admitted because the last terminal predecessor is {Snapshot.LastTerminalSuccessorEligibility}.");
            }

            // Throws unless exactSuccessor equals the durable Next and, when the last completed
            // step is a PR- step, validates it as a named transition from that step.
            ValidateDurableSuccessorAdmissionUnsafe(exactSuccessor);
            _provisioningSuccessorGate.ClearOwnerPauseIntent();

            Snapshot.PauseRequested = false;
            Snapshot.Status = EvbedexMissionStatus.Running;
            // Parked waiters are released before the activation below.
            _resumeSignal?.TrySetResult(true);
            _resumeSignal = null;

            var admission = _provisioningSuccessorGate.AdjudicateAndActivate(
                Snapshot,
                exactSuccessor,
                () => StartStepUnsafe(exactSuccessor));
            if (!admission.MayActivate)
                throw new InvalidOperationException($"Exact successor resume could not admit {exactSuccessor.StepId}. {admission.Reason}");

            await PersistTransitionAsync(
                EvbedexStepStatus.Running,
                $"Owner resumed exactly at durable successor {exactSuccessor.StepId} — {exactSuccessor.StepName}. {admission.Reason}",
                cancellationToken,
                exactSuccessor).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// System-initiated variant of ResumeExactSuccessorAsync limited to step ids starting with
    /// PR-9; the checks and their order are the same, and the caller's reason is added to the
    /// entry.
    /// </summary>
    public async Task ResumeSystemExactSuccessorAsync(
        EvbedexMissionStepIdentity exactSuccessor,
        string reason,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(exactSuccessor);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        // The prefix check runs before the lock, so a request outside that lane fails without
        // touching state.
        if (!exactSuccessor.StepId.StartsWith("PR-9", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("System exact-successor re-entry is reserved for the post-provision PR-9xxx lane; requested " + exactSuccessor.StepId + ".");

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Snapshot.Status != EvbedexMissionStatus.Paused
                || !string.IsNullOrWhiteSpace(Snapshot.CurrentStepId)
                || string.IsNullOrWhiteSpace(Snapshot.NextStepId))
            {
                throw new InvalidOperationException(
                    $"System exact-successor re-entry requires Paused + Current=<none> + durable Next. " +
                    $"Status={Snapshot.Status}; Current={Snapshot.CurrentStepId ?? "<none>"}; Next={Snapshot.NextStepId ?? "<none>"}.");
            }

            if (Snapshot.LastTerminalSuccessorEligibility != EvbedexSuccessorEligibility.Eligible)
            {
                throw new InvalidOperationException(
                    $"System exact-successor re-entry is not admitted because the last terminal predecessor is {Snapshot.LastTerminalSuccessorEligibility}.");
            }

            ValidateDurableSuccessorAdmissionUnsafe(exactSuccessor);
            _provisioningSuccessorGate.ClearOwnerPauseIntent();

            Snapshot.PauseRequested = false;
            Snapshot.Status = EvbedexMissionStatus.Running;
            _resumeSignal?.TrySetResult(true);
            _resumeSignal = null;

            var admission = _provisioningSuccessorGate.AdjudicateAndActivate(
                Snapshot,
                exactSuccessor,
                () => StartStepUnsafe(exactSuccessor));
            if (!admission.MayActivate)
                throw new InvalidOperationException($"System exact-successor re-entry could not admit {exactSuccessor.StepId}. {admission.Reason}");

            await PersistTransitionAsync(
                EvbedexStepStatus.Running,
                $"System resumed exactly at durable successor {exactSuccessor.StepId} — {exactSuccessor.StepName}. {reason} {admission.Reason}",
                cancellationToken,
                exactSuccessor).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// Closes the mission after its final step; calling again on a Completed mission returns
    /// without writing or raising StateChanged.
    /// </summary>
    public async Task CompleteMissionAsync(string expectedFinalStepId, string detail, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedFinalStepId);
        ArgumentException.ThrowIfNullOrWhiteSpace(detail);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Snapshot.Status == EvbedexMissionStatus.Completed)
                return;

            // Next must be empty, as ExecuteStepAsync leaves it after an eligible non-PR step or a
            // PR- step with no registered successor.
            if (!string.IsNullOrWhiteSpace(Snapshot.CurrentStepId) || !string.IsNullOrWhiteSpace(Snapshot.NextStepId))
            {
                throw new InvalidOperationException(
                    $"Mission completion requires Current=<none> and Next=<none>; Current={Snapshot.CurrentStepId ?? "<none>"}; Next={Snapshot.NextStepId ?? "<none>"}.");
            }

            // The named finalizer must be both the last completed and the last terminal step, with
            // status Completed or AlreadySatisfied; a later failure or cancellation replaces the
            // terminal step and blocks completion.
            if (!string.Equals(Snapshot.LastCompletedStepId, expectedFinalStepId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Snapshot.LastTerminalStepId, expectedFinalStepId, StringComparison.OrdinalIgnoreCase)
                || Snapshot.LastTerminalStepStatus is not (EvbedexStepStatus.Completed or EvbedexStepStatus.AlreadySatisfied))
            {
                throw new InvalidOperationException(
                    $"Mission completion requires accepted terminal finalizer {expectedFinalStepId}; " +
                    $"LastCompleted={Snapshot.LastCompletedStepId ?? "<none>"}; LastTerminal={Snapshot.LastTerminalStepId ?? "<none>"}; " +
                    $"TerminalStatus={Snapshot.LastTerminalStepStatus?.ToString() ?? "<none>"}.");
            }

            _provisioningSuccessorGate.ClearOwnerPauseIntent();
            Snapshot.Status = EvbedexMissionStatus.Completed;
            Snapshot.PauseRequested = false;
            Snapshot.StepStartedUtc = null;
            Snapshot.LastUpdatedUtc = DateTimeOffset.UtcNow;
            _resumeSignal = null;

            // Attributed to the pseudo step MISSION; RecordTerminalDispositionUnsafe is not
            // called, so the finalizer remains the last terminal step.
            var entry = CreateEntry(EvbedexStepStatus.Completed, detail) with
            {
                StepId = "MISSION",
                StepName = "Mission complete",
                CompletedUtc = DateTimeOffset.UtcNow,
                NextStepId = null,
                SuccessorEligibility = EvbedexSuccessorEligibility.NotEligible,
                SuccessorDecision = expectedFinalStepId + " is the accepted terminal mission finalizer; no numbered successor exists."
            };
            AddRecentUnsafe(entry);
            await _store.PersistAsync(Snapshot, entry, cancellationToken).ConfigureAwait(false);
            Publish(entry);
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// Owner reconciliation for a predecessor that finished with no durable Next: requires Paused,
    /// no current step, no Next, the predecessor as accepted last completed and last terminal step,
    /// and exactly one registered successor equal to exactSuccessor.
    /// </summary>
    public async Task ResumeDeterministicSuccessorAfterGraphMigrationAsync(
        string expectedPredecessorActionId,
        EvbedexMissionStepIdentity exactSuccessor,
        string migrationContract,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedPredecessorActionId);
        ArgumentNullException.ThrowIfNull(exactSuccessor);
        ArgumentException.ThrowIfNullOrWhiteSpace(migrationContract);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Snapshot.Status != EvbedexMissionStatus.Paused
                || !string.IsNullOrWhiteSpace(Snapshot.CurrentStepId)
                || !string.IsNullOrWhiteSpace(Snapshot.NextStepId))
            {
                throw new InvalidOperationException(
                    $"Graph-migration successor reconciliation requires Paused + Current=<none> + Next=<none>. " +
                    $"Status={Snapshot.Status}; Current={Snapshot.CurrentStepId ?? "<none>"}; Next={Snapshot.NextStepId ?? "<none>"}.");
            }

            if (!string.Equals(Snapshot.LastCompletedStepId, expectedPredecessorActionId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Snapshot.LastTerminalStepId, expectedPredecessorActionId, StringComparison.OrdinalIgnoreCase)
                || Snapshot.LastTerminalStepStatus is not (EvbedexStepStatus.Completed or EvbedexStepStatus.AlreadySatisfied)
                || Snapshot.LastTerminalSuccessorEligibility != EvbedexSuccessorEligibility.Eligible)
            {
                throw new InvalidOperationException(
                    $"Graph-migration reconciliation requires accepted predecessor {expectedPredecessorActionId}. " +
                    $"LastCompleted={Snapshot.LastCompletedStepId ?? "<none>"}; LastTerminal={Snapshot.LastTerminalStepId ?? "<none>"}; " +
                    $"TerminalStatus={Snapshot.LastTerminalStepStatus?.ToString() ?? "<none>"}; Eligibility={Snapshot.LastTerminalSuccessorEligibility}.");
            }

            // Example: registered successors [A] with exactSuccessor A pass; [A,B] or an empty
            // list are refused even if A is listed.
            var registered = ProvisioningSuccessorAdmissionGate.GetRegisteredSuccessors(expectedPredecessorActionId);
            if (registered.Count != 1 || !registered.Contains(exactSuccessor.StepId, StringComparer.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Graph-migration reconciliation refused {expectedPredecessorActionId} -> {exactSuccessor.StepId}; " +
                    $"registered successors are [{string.Join(",", registered)}]. Exactly one is required.");
            }

            _provisioningSuccessorGate.ClearOwnerPauseIntent();
            Snapshot.PauseRequested = false;
            // Next is written before adjudication so the gate sees the successor as the durable
            // next step.
            Snapshot.NextStepId = exactSuccessor.StepId;
            Snapshot.LastUpdatedUtc = DateTimeOffset.UtcNow;

            var admission = _provisioningSuccessorGate.AdjudicateAndActivate(
                Snapshot,
                exactSuccessor,
                () => StartStepUnsafe(exactSuccessor));
            if (!admission.MayActivate)
                throw new InvalidOperationException($"Graph-migration successor reconciliation could not admit {exactSuccessor.StepId}. {admission.Reason}");
            // Unlike the other resume paths, parked waiters are released only after admission
            // succeeds.
            _resumeSignal?.TrySetResult(true);
            _resumeSignal = null;

            await PersistTransitionAsync(
                EvbedexStepStatus.Running,
                $"Owner reconciled the deterministic successor after {migrationContract}: " +
                $"accepted {expectedPredecessorActionId} -> exact {exactSuccessor.StepId}. {admission.Reason}",
                cancellationToken,
                exactSuccessor).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// Marks the whole mission Failed without checking status or clearing the current step pointer;
    /// CompleteCurrentStepUnsafeAsync then skips the Failed mission and CompleteOwnedStepAsync
    /// refuses it.
    /// </summary>
    public async Task FailCurrentStepAsync(string failureCode, string failureDetail, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The latch is cleared so a pending pause does not outlive the failure.
            _provisioningSuccessorGate.ClearOwnerPauseIntent();
            Snapshot.Status = EvbedexMissionStatus.Failed;
            Snapshot.LastUpdatedUtc = DateTimeOffset.UtcNow;
            // Built from the current step, else Next, else MISSION; when no step name is known,
            // the failure detail also serves as the step name.
            var entry = CreateEntry(EvbedexStepStatus.Failed, failureDetail) with
            {
                FailureCode = failureCode,
                FailureDetail = failureDetail,
                CompletedUtc = DateTimeOffset.UtcNow,
                Duration = Snapshot.StepStartedUtc is { } started ? DateTimeOffset.UtcNow - started : null,
                SuccessorEligibility = EvbedexSuccessorEligibility.NotEligible,
                SuccessorDecision = "Failed does not grant automatic successor authority."
            };
            // Failure becomes the last terminal disposition with verdict NotEligible, which blocks
            // the exact-successor resumes and mission completion.
            RecordTerminalDispositionUnsafe(entry);
            AddRecentUnsafe(entry);
            await _store.PersistAsync(Snapshot, entry, cancellationToken).ConfigureAwait(false);
            Publish(entry);
        }
        finally
        {
            _gate.Release();
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// Check order matters: re-requesting the current step passes; otherwise a durable Next must
    /// match; then a current step must have a named transition to the request; with no current step
    /// only a PR- last completed step is checked, so a fresh mission or a non-PR predecessor admits
    /// any request here.
    /// </summary>
    private void ValidateDurableSuccessorAdmissionUnsafe(EvbedexMissionStepIdentity requestedStep)
    {
        if (!string.IsNullOrWhiteSpace(Snapshot.CurrentStepId)
            && string.Equals(Snapshot.CurrentStepId, requestedStep.StepId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(Snapshot.NextStepId)
            && !string.Equals(Snapshot.NextStepId, requestedStep.StepId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Durable successor authority admits {Snapshot.NextStepId}, but orchestration requested {requestedStep.StepId}. " +
                "Exact resume forbids numbered-action skip/replay.");
        }

        if (!string.IsNullOrWhiteSpace(Snapshot.CurrentStepId))
        {
            _provisioningSuccessorGate.ValidateNamedTransition(Snapshot.CurrentStepId, requestedStep.StepId);
            return;
        }

        if (!string.IsNullOrWhiteSpace(Snapshot.LastCompletedStepId)
            && Snapshot.LastCompletedStepId.StartsWith("PR-", StringComparison.OrdinalIgnoreCase))
        {
            _provisioningSuccessorGate.ValidateNamedTransition(Snapshot.LastCompletedStepId, requestedStep.StepId);
        }
    }

    /// <summary>
    /// Closes the current step as Completed and Eligible with legalSuccessor as Next; skipped when
    /// there is no current step, the mission is Failed, or the successor is the current step
    /// itself.
    /// </summary>
    private async Task CompleteCurrentStepUnsafeAsync(EvbedexMissionStepIdentity legalSuccessor, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(legalSuccessor);

        if (string.IsNullOrWhiteSpace(Snapshot.CurrentStepId)
            || Snapshot.Status == EvbedexMissionStatus.Failed
            || string.Equals(Snapshot.CurrentStepId, legalSuccessor.StepId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The outgoing-to-successor pair is validated by the gate before anything is written.
        _provisioningSuccessorGate.ValidateNamedTransition(Snapshot.CurrentStepId, legalSuccessor.StepId);

        var now = DateTimeOffset.UtcNow;

        // Created before the pointers are cleared so the entry describes the outgoing step,
        // including its name and start time.
        var entry = CreateEntry(
                EvbedexStepStatus.Completed,
                $"Completed {Snapshot.CurrentStepId} — {Snapshot.CurrentStepName}.")
            with
            {
                CompletedUtc = now,
                Duration = Snapshot.StepStartedUtc is { } started ? now - started : null,
                NextStepId = legalSuccessor.StepId,
                SuccessorEligibility = EvbedexSuccessorEligibility.Eligible,
                SuccessorDecision = "Boundary completion earned only the registered legal successor; activation remains separately gate-adjudicated."
            };
        // This boundary completion becomes the last terminal disposition with an Eligible verdict.
        RecordTerminalDispositionUnsafe(entry);

        Snapshot.LastCompletedStepId = Snapshot.CurrentStepId;
        Snapshot.CurrentStepId = null;
        Snapshot.CurrentStepName = null;
        Snapshot.StepStartedUtc = null;
        Snapshot.NextStepId = legalSuccessor.StepId;
        Snapshot.CurrentSegmentId = legalSuccessor.SegmentId;
        Snapshot.CurrentRouteId = legalSuccessor.RouteId;
        Snapshot.LastUpdatedUtc = now;

        AddRecentUnsafe(entry);
        await _store.PersistAsync(Snapshot, entry, cancellationToken).ConfigureAwait(false);
        Publish(entry);
    }

    /// <summary>
    /// Activation callback for the admission gate: makes the step current, clears Next and the
    /// pause flag, and sets Running; the gate's own latch is left alone.
    /// </summary>
    private void StartStepUnsafe(EvbedexMissionStepIdentity step)
    {
        Snapshot.CurrentStepId = step.StepId;
        Snapshot.CurrentStepName = step.StepName;
        Snapshot.CurrentSegmentId = step.SegmentId;
        Snapshot.CurrentRouteId = step.RouteId;
        // Clearing Next leaves the current-step pointer as the only record of where the mission
        // stands.
        Snapshot.NextStepId = null;
        Snapshot.StepStartedUtc = DateTimeOffset.UtcNow;
        Snapshot.Status = EvbedexMissionStatus.Running;
        Snapshot.PauseRequested = false;
        Snapshot.LastUpdatedUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Writes a non-terminal ledger entry for the current snapshot; callers hold _gate, except
    /// InitializeAsync.
    /// </summary>
    private async Task PersistTransitionAsync(EvbedexStepStatus status, string detail, CancellationToken cancellationToken, EvbedexMissionStepIdentity? identity = null)
    {
        var entry = CreateEntry(status, detail, identity);
        AddRecentUnsafe(entry);
        await _store.PersistAsync(Snapshot, entry, cancellationToken).ConfigureAwait(false);
        Publish(entry);
    }

    /// <summary>
    /// Reads the snapshot at call time, so callers create entries before moving step pointers.
    /// StepId falls back from identity to current, next, then MISSION; StepVersion defaults to 1;
    /// StepName falls back to detail. NextStepId is taken from the snapshot unless a caller
    /// overrides it with a with expression.
    /// </summary>
    private EvbedexMissionLedgerEntry CreateEntry(EvbedexStepStatus status, string detail, EvbedexMissionStepIdentity? identity = null)
    {
        return new EvbedexMissionLedgerEntry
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
    }

    /// <summary>
    /// Copies the entry's step, status and successor verdict into the snapshot fields that the
    /// resume and completion checks read.
    /// </summary>
    private void RecordTerminalDispositionUnsafe(EvbedexMissionLedgerEntry entry)
    {
        Snapshot.LastTerminalStepId = entry.StepId;
        Snapshot.LastTerminalStepStatus = entry.Status;
        Snapshot.LastTerminalSuccessorEligibility = entry.SuccessorEligibility;
        Snapshot.LastTerminalSuccessorDecision = entry.SuccessorDecision;
    }

    /// <summary>
    /// Keeps at most 100 entries in the snapshot; when a 101st is added the oldest is dropped and
    /// the list is replaced by a new instance.
    /// </summary>
    private void AddRecentUnsafe(EvbedexMissionLedgerEntry entry)
    {
        Snapshot.RecentEntries.Add(entry);
        if (Snapshot.RecentEntries.Count > 100)
            Snapshot.RecentEntries = Snapshot.RecentEntries.TakeLast(100).ToList();
    }

    /// <summary>
    /// Each step status maps to a lifecycle explicitly; a status added to the enum without a case
    /// here makes Publish throw for it.
    /// </summary>
    private static SystoryLifecycleState ResolveLifecycle(EvbedexStepStatus status) => status switch
    {
        EvbedexStepStatus.Pending or EvbedexStepStatus.Ready or EvbedexStepStatus.PauseRequested => SystoryLifecycleState.Requested,
        EvbedexStepStatus.Running or EvbedexStepStatus.PausedAfter => SystoryLifecycleState.Started,
        EvbedexStepStatus.Completed => SystoryLifecycleState.Completed,
        EvbedexStepStatus.AlreadySatisfied => SystoryLifecycleState.Verified,
        EvbedexStepStatus.Failed => SystoryLifecycleState.Failed,
        EvbedexStepStatus.RetryScheduled or EvbedexStepStatus.Skipped or EvbedexStepStatus.Cancelled or EvbedexStepStatus.RolledBack or EvbedexStepStatus.Uncertain
            => SystoryLifecycleState.Degraded,
        _ => throw new ArgumentOutOfRangeException(nameof(status), status,
            "Every Mission step status requires an explicit lifecycle adjudication.")
    };

    /// <summary>
    /// Unlike ResolveLifecycle, an unmapped status falls back to an unknown key instead of
    /// throwing.
    /// </summary>
    private static string ResolveEventSemanticKey(EvbedexStepStatus status) => status switch
    {
        EvbedexStepStatus.Pending => "mission.lifecycle.pending",
        EvbedexStepStatus.Ready => "mission.lifecycle.ready",
        EvbedexStepStatus.PauseRequested => "mission.lifecycle.pause_requested",
        EvbedexStepStatus.Running => "mission.lifecycle.started",
        EvbedexStepStatus.PausedAfter => "mission.lifecycle.paused_after",
        EvbedexStepStatus.Completed => "mission.lifecycle.completed",
        EvbedexStepStatus.AlreadySatisfied => "mission.lifecycle.already_satisfied",
        EvbedexStepStatus.Failed => "mission.lifecycle.failed",
        EvbedexStepStatus.RetryScheduled => "mission.lifecycle.retry_scheduled",
        EvbedexStepStatus.Skipped => "mission.lifecycle.skipped",
        EvbedexStepStatus.Cancelled => "mission.lifecycle.cancelled",
        EvbedexStepStatus.RolledBack => "mission.lifecycle.rolled_back",
        EvbedexStepStatus.Uncertain => "mission.lifecycle.uncertain",
        _ => "mission.lifecycle.unknown"
    };

    /// <summary>
    /// Maps one ledger entry onto one engineering event; it runs right after the store write,
    /// inside the lock in every caller except InitializeAsync.
    /// </summary>
    private void Publish(EvbedexMissionLedgerEntry entry)
    {
        // Statuses without an outcome of their own, such as Running, Ready, PauseRequested or
        // PausedAfter, report InProgress.
        var outcome = entry.Status switch
        {
            EvbedexStepStatus.Completed or EvbedexStepStatus.AlreadySatisfied => EngineeringOutcome.Completed,
            EvbedexStepStatus.Failed => EngineeringOutcome.Failed,
            EvbedexStepStatus.Uncertain => EngineeringOutcome.Unknown,
            EvbedexStepStatus.Skipped => EngineeringOutcome.Skipped,
            EvbedexStepStatus.Cancelled => EngineeringOutcome.Cancelled,
            _ => EngineeringOutcome.InProgress
        };

        var lifecycle = ResolveLifecycle(entry.Status);
        // Severity follows lifecycle: Failed gives Error, Degraded (cancelled, skipped, uncertain
        // and similar) gives Warning, Completed or Verified gives Verified, and the rest
        // Information.
        var severity = lifecycle switch
        {
            SystoryLifecycleState.Failed => EngineeringSeverity.Error,
            SystoryLifecycleState.Degraded => EngineeringSeverity.Warning,
            SystoryLifecycleState.Completed or SystoryLifecycleState.Verified => EngineeringSeverity.Verified,
            _ => EngineeringSeverity.Information
        };

        // SuccessorEligible becomes a nullable flag: Eligible is true, NotEligible is false, and
        // any other verdict is null.
        _eventBus.Publish(new EngineeringEvent
        {
            ActionId = entry.StepId,
            EventSemanticKey = ResolveEventSemanticKey(entry.Status),
            Engine = EngineeringEngine.EvbedexMission,
            Category = EngineeringCategory.Workflow,
            Severity = severity,
            Lifecycle = lifecycle,
            Outcome = outcome,
            Title = $"{entry.StepId} • {entry.Status}",
            OwnerNarrative = entry.ObservedState ?? entry.StepName,
            EngineeringNarrative = $"MISSION={entry.MissionId} | MODULE={entry.ModuleId} | SEGMENT={entry.SegmentId} | ROUTE={entry.RouteId ?? "NONE"} | STEP={entry.StepId} | STATUS={entry.Status} | ATTEMPT={entry.AttemptNumber} | BOOT={entry.BootNumber}",
            MatrixNarrative = $"MISSION:{entry.ModuleId}:{entry.StepId}:{entry.Status}",
            Details = entry.FailureDetail ?? entry.ObservedState ?? string.Empty,
            CorrelationId = entry.CorrelationId,
            MissionId = entry.MissionId,
            BootNumber = entry.BootNumber,
            AttemptNumber = entry.AttemptNumber,
            SuccessorEligible = entry.SuccessorEligibility switch
            {
                EvbedexSuccessorEligibility.Eligible => true,
                EvbedexSuccessorEligibility.NotEligible => false,
                _ => null
            },
            SuccessorDecision = entry.SuccessorDecision ?? string.Empty,
            StartedAtUtc = entry.StartedUtc,
            CompletedAtUtc = entry.CompletedUtc,
            Duration = entry.Duration
        });
    }

    /// <summary>
    /// Callers invoke this after _gate is released, so a handler can call back into the engine
    /// without waiting on a lock its caller still holds.
    /// </summary>
    private void RaiseStateChanged() => StateChanged?.Invoke(this, Snapshot);
}
