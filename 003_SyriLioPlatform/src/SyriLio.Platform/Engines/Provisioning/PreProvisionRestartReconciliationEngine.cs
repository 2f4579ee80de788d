/*
 * Runs a three-step pre-provision restart lifecycle against a persisted operational state store.
 * The steps are: decide whether Windows needs a restart, dispatch a controlled restart through
 * shutdown.exe, and after a later boot confirm that servicing is clear. Each public method reads
 * _store.State, publishes one EngineeringEvent through Publish and returns a
 * PreProvisionRestartResult; the result's SuccessorEligible flag tells the caller whether the next
 * step may run. Where a step changes state, the store call is awaited before the event is
 * published. The order is enforced by persisted state: scheduling needs a recorded obligation
 * owned by PR-0200, and verification needs a recorded requested boot number that the current boot
 * count exceeds.
 */
using System.Diagnostics;
using System.IO;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Evbedex.Continuity;

namespace SyriLio.Platform.Engines.Provisioning;

/// <summary>
/// Owns the PR-0190/PR-0200/PR-0210 pre-provision restart lifecycle:
/// requirement adjudication, the Owner-authorized restart handoff and
/// post-restart verification.
/// </summary>
public sealed class PreProvisionRestartReconciliationEngine
{
    public const string RequirementActionId = "PR-0190";
    public const string RestartActionId = "PR-0200";
    public const string VerificationActionId = "PR-0210";
    /// <summary>
    /// OwnerActionId is only an alias of RestartActionId; ScheduleControlledRestartAsync compares
    /// the persisted owner against RestartActionId directly.
    /// </summary>
    public const string OwnerActionId = RestartActionId;

    /// <summary>
    /// The store is shared by every step and is the only carrier of lifecycle state between calls.
    /// Its State is re-read after each awaited write, because a snapshot taken before the write
    /// does not reflect it.
    /// </summary>
    private readonly EvbedexOperationalStateStore _store;
    private readonly EngineeringEventBus _eventBus;

    public PreProvisionRestartReconciliationEngine(
        EvbedexOperationalStateStore store,
        EngineeringEventBus? eventBus = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // A null bus falls back to the shared EngineeringEventBus.Instance, so tests can inject
        // their own bus while production code passes nothing.
        _eventBus = eventBus ?? EngineeringEventBus.Instance;
    }

    /// <summary>
    /// Executes PR-0190. A fresh physical observation determines whether a
    /// restart is required; stale persisted evidence is never promoted into a
    /// permission to skip PR-0200 or PR-0210.
    /// </summary>
    public async Task<PreProvisionRestartResult> AdjudicateRequirementAsync(
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked here at entry and is otherwise only passed into the store write;
        // the probe and the publish do not observe it.
        cancellationToken.ThrowIfCancellationRequested();

        // The probe is taken fresh on every call; persisted evidence is only echoed into the scan
        // evidence text, never used in place of this observation.
        var observation = WindowsServicingStateProbe.Observe();
        var current = _store.State;
        var priorEvidence = current.PreProvisionRestartEvidence ?? "<none>";

        // On an inconclusive probe nothing is written to the store, the event carries confidence 0
        // and the caller gets Hold with SuccessorEligible false.
        if (!observation.IsConclusive)
        {
            const string detail =
                "PR-0190 could not conclusively observe Windows pending-restart state. Provisioning remains held; EVBEDEX will not guess that a reboot is unnecessary.";

            Publish(
                RequirementActionId,
                "provision.pre_restart_requirement.adjudicated",
                SystoryLifecycleState.Degraded,
                EngineeringOutcome.InProgress,
                "Pre-Provision Restart Requirement Uncertain",
                "ServicingStateUnknown",
                detail,
                observation.Evidence,
                confidence: 0d);
            return new PreProvisionRestartResult(
                PreProvisionRestartDisposition.Hold,
                SuccessorEligible: false,
                detail,
                observation.Evidence);
        }

        // The obligation is the OR of the persisted flag and the fresh observation, so a clear
        // probe cannot erase an earlier obligation. For example, persisted true with a probe that
        // is not pending still yields rebootRequired true and takes the RestartRequired path.
        var rebootRequired = current.PreProvisionRestartRequired || observation.IsPending;
        var scanEvidence = "ScanEvidence=" + priorEvidence + "; FreshEvidence=" + observation.Evidence;

        // The obligation is persisted before any event is published.
        await _store.RecordPreProvisionRestartObligationAsync(
            rebootRequired,
            scanEvidence,
            cancellationToken);

        if (!rebootRequired)
        {
            // BootCount is read from the store after the write above, so the message names the
            // boot on which the negative result was recorded.
            var detail =
                $"PR-0190 verified that Windows exposes no pending restart indicators on physical boot {_store.State.BootCount}.";

            Publish(
                RequirementActionId,
                "provision.pre_restart_requirement.adjudicated",
                SystoryLifecycleState.Verified,
                EngineeringOutcome.Verified,
                "Pre-Provision Restart Not Required",
                "RestartNotRequired",
                detail,
                observation.Evidence,
                confidence: 1d);
            return new PreProvisionRestartResult(
                PreProvisionRestartDisposition.NotRequired,
                SuccessorEligible: true,
                detail,
                observation.Evidence);
        }

        // The snapshot is refreshed because the obligation write may have set
        // PreProvisionRestartObservedBootNumber. When that value is still null, the current
        // BootCount is shown instead.
        current = _store.State;
        var boundary = $"Windows requires a restart before SyriLio can continue. " +
                       $"PR-0190 verified the obligation on physical boot {current.PreProvisionRestartObservedBootNumber ?? current.BootCount}; ";
        boundary += "after PR-0190 is accepted, PR-0200 may be offered as the explicit Owner-authorized restart handoff.";

        // The adjudication itself is published as Verified with confidence 1. The need to restart
        // travels in the RestartRequired disposition, and SuccessorEligible true lets the caller
        // offer PR-0200.
        Publish(
            RequirementActionId,
            "provision.pre_restart_requirement.adjudicated",
            SystoryLifecycleState.Verified,
            EngineeringOutcome.Verified,
            "Pre-Provision Restart Required",
            "RestartRequired",
            boundary,
            observation.Evidence,
            confidence: 1d);
        return new PreProvisionRestartResult(
            PreProvisionRestartDisposition.RestartRequired,
            SuccessorEligible: true,
            boundary,
            observation.Evidence);
    }

    /// <summary>
    /// Executes PR-0200. The Windows restart command is the real side effect;
    /// the persisted requested Boot identity is the reboot barrier consumed by
    /// PR-0210 after Windows returns.
    /// </summary>
    public async Task<PreProvisionRestartResult> ScheduleControlledRestartAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // This snapshot feeds the three guards below and the failure path. It is re-read only
        // after the scheduled write succeeds.
        var state = _store.State;
        // Without a persisted obligation from PR-0190 no shutdown command is issued; the call
        // returns Hold and the event has confidence 0.
        if (!state.PreProvisionRestartRequired)
        {
            const string rejected =
                "PR-0200 was requested without a durable PR-0190 restart obligation. The controlled restart is not authorized.";

            Publish(
                RestartActionId,
                "provision.controlled_restart.dispatched",
                SystoryLifecycleState.Degraded,
                EngineeringOutcome.Failed,
                "Controlled Pre-Provision Restart Rejected",
                "RestartNotAuthorized",
                rejected,
                state.PreProvisionRestartEvidence ?? "<none>",
                confidence: 0d);
            return new PreProvisionRestartResult(
                PreProvisionRestartDisposition.Hold,
                SuccessorEligible: false,
                rejected,
                state.PreProvisionRestartEvidence ?? "<none>");
        }

        if (!string.Equals(state.PreProvisionRestartOwnerActionId, RestartActionId, StringComparison.OrdinalIgnoreCase))
        {
            var wrongOwner =
                $"PR-0200 cannot execute because the durable restart handoff is owned by {state.PreProvisionRestartOwnerActionId ?? "<none>"}.";

            Publish(
                RestartActionId,
                "provision.controlled_restart.dispatched",
                SystoryLifecycleState.Degraded,
                EngineeringOutcome.Failed,
                "Controlled Pre-Provision Restart Ownership Hold",
                "RestartOwnershipMismatch",
                wrongOwner,
                state.PreProvisionRestartEvidence ?? "<none>",
                confidence: 0d);
            return new PreProvisionRestartResult(
                PreProvisionRestartDisposition.Hold,
                SuccessorEligible: false,
                wrongOwner,
                state.PreProvisionRestartEvidence ?? "<none>");
        }

        // If a requested boot is already recorded, a second shutdown is not issued. The call
        // reports AwaitingPhysicalReboot with SuccessorEligible false, so repeated calls before
        // the reboot do not change state.
        if (state.PreProvisionRestartRequestedBootNumber is { } requestedBoot)
        {
            var scheduled =
                $"PR-0200 already scheduled the controlled Windows restart on physical boot {requestedBoot}. " +
                $"Current boot is {state.BootCount}; PR-0210 cannot verify the post-restart boundary until a later physical boot exists.";

            Publish(
                RestartActionId,
                "provision.controlled_restart.dispatched",
                SystoryLifecycleState.Started,
                EngineeringOutcome.InProgress,
                "Controlled Pre-Provision Restart Already Scheduled",
                "AwaitingPhysicalReboot",
                scheduled,
                state.PreProvisionRestartResolutionEvidence ?? state.PreProvisionRestartEvidence ?? "<none>",
                confidence: 1d);
            return new PreProvisionRestartResult(
                PreProvisionRestartDisposition.AwaitingPhysicalReboot,
                SuccessorEligible: false,
                scheduled,
                state.PreProvisionRestartResolutionEvidence ?? state.PreProvisionRestartEvidence ?? "<none>");
        }

        // shutdown.exe is definitive here: the request must be accepted by the
        // operating system before SyriLio records that the next physical boot
        // belongs to the controlled pre-provision restart lifecycle.
        try
        {
            // The executable is resolved under Environment.SystemDirectory rather than through
            // PATH. A missing file throws here and is handled by the catch below like any other
            // launch failure.
            var shutdown = Path.Combine(Environment.SystemDirectory, "shutdown.exe");
            if (!File.Exists(shutdown))
                throw new FileNotFoundException("Windows shutdown.exe could not be resolved.", shutdown);

            // Arguments are /r to restart, /t 15 for a 15-second delay, /d to record a planned
            // reason and /c for the displayed comment. Process.Start returning null is turned into
            // an exception so the catch path handles it.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = shutdown,
                Arguments = "/r /t 15 /d p:4:1 /c \"SyriLio EVBEDEX pre-provision restart handoff\"",
                UseShellExecute = false,
                CreateNoWindow = true
            }) ?? throw new InvalidOperationException("Windows restart command could not be started.");

            // This waits only for shutdown.exe to exit, not for the reboot, and a non-zero exit
            // code counts as rejection. A cancellation during the wait is excluded by the catch
            // filter, so it propagates without cancelling the arm or publishing an event.
            await process.WaitForExitAsync(cancellationToken);
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"Windows restart command returned exit code {process.ExitCode}.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed command launch is not a restart. The obligation stays
            // intact and the restart arm is cancelled.
            await _store.CancelPreProvisionRestartArmAsync(
                RestartActionId,
                ex.GetBaseException().Message,
                cancellationToken);

            // The base exception message is used both in the stored cancellation reason and in the
            // returned text. The result is Hold, so the caller may retry PR-0200 once the
            // obligation and owner still match.
            var failed =
                "PR-0200 preserved the restart obligation because Windows did not accept the controlled restart request. " +
                ex.GetBaseException().Message;

            Publish(
                RestartActionId,
                "provision.controlled_restart.dispatched",
                SystoryLifecycleState.Degraded,
                EngineeringOutcome.Failed,
                "Controlled Pre-Provision Restart Failed",
                "RestartScheduleFailed",
                failed,
                state.PreProvisionRestartEvidence ?? "<none>",
                confidence: 1d);
            return new PreProvisionRestartResult(
                PreProvisionRestartDisposition.Hold,
                SuccessorEligible: false,
                failed,
                state.PreProvisionRestartEvidence ?? "<none>");
        }

        // The scheduled state is written only after Windows accepted the command. This write
        // supplies the PreProvisionRestartRequestedBootNumber that the guard above and PR-0210
        // both rely on.
        await _store.RecordPreProvisionRestartScheduledAsync(
            RestartActionId,
            "Windows accepted the Owner-authorized controlled restart request.",
            cancellationToken);
        // The refreshed state provides the requested boot number and resolution evidence just
        // written for the detail text and the event.
        state = _store.State;

        var detail =
            $"PR-0200 dispatched the Owner-authorized controlled Windows restart on physical boot {state.PreProvisionRestartRequestedBootNumber}. " +
            $"PR-0210 is the only legal post-restart verifier.";

        Publish(
            RestartActionId,
            "provision.controlled_restart.dispatched",
            SystoryLifecycleState.Verified,
            EngineeringOutcome.Verified,
            "Controlled Pre-Provision Restart Authorized",
            "RestartScheduled",
            detail,
            state.PreProvisionRestartResolutionEvidence ?? state.PreProvisionRestartEvidence ?? "<none>",
            confidence: 1d);
        // SuccessorEligible true here means the controlled restart was accepted; PR-0210 still
        // refuses to proceed until the boot count moves past the recorded requested boot.
        return new PreProvisionRestartResult(
            PreProvisionRestartDisposition.RestartScheduled,
            SuccessorEligible: true,
            detail,
            state.PreProvisionRestartResolutionEvidence ?? state.PreProvisionRestartEvidence ?? "<none>");
    }

    /// <summary>
    /// Executes the real PR-0210 successor. It advances only when SyriLio's
    /// Boot identity exceeds the recorded PR-0200 requested Boot identity,
    /// proving a distinct physical kernel instance. A subsequent Windows
    /// servicing observation must return conclusively clear before the normal
    /// Validate/apply lifecycle may become executable.
    /// </summary>
    public async Task<PreProvisionRestartResult> VerifyPostRestartBoundaryAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // This snapshot drives the three guards. It is replaced by a fresh read only after the
        // verifier adoption write.
        var persisted = _store.State;
        // Without a persisted obligation there is nothing to verify, so the call returns Hold and
        // the event has confidence 0.
        if (!persisted.PreProvisionRestartRequired)
        {
            const string message =
                "PR-0210 found no durable pre-provision restart obligation to verify.";
            Publish(
                VerificationActionId,
                "provision.post_restart_boundary.adjudicated",
                SystoryLifecycleState.Degraded,
                EngineeringOutcome.Failed,
                "Post-Restart Pre-Provision Verification Rejected",
                "RestartObligationMissing",
                message,
                persisted.PreProvisionRestartResolutionEvidence ?? "<none>",
                confidence: 0d);
            return new PreProvisionRestartResult(
                PreProvisionRestartDisposition.Hold,
                SuccessorEligible: false,
                message,
                persisted.PreProvisionRestartResolutionEvidence ?? "<none>");
        }

        // The requested boot number is the reboot barrier. Without it no boot comparison is
        // possible, so the call holds instead of assuming a restart happened.
        if (persisted.PreProvisionRestartRequestedBootNumber is not { } requestedBoot)
        {
            const string missingBootHold =
                "PR-0210 cannot verify a post-restart boundary because no PR-0200 requested Boot identity is durably recorded.";
            Publish(
                VerificationActionId,
                "provision.post_restart_boundary.adjudicated",
                SystoryLifecycleState.Degraded,
                EngineeringOutcome.Failed,
                "Post-Restart Pre-Provision Verification Hold",
                "RequestedBootMissing",
                missingBootHold,
                persisted.PreProvisionRestartEvidence ?? "<none>",
                confidence: 0d);
            return new PreProvisionRestartResult(
                PreProvisionRestartDisposition.Hold,
                SuccessorEligible: false,
                missingBootHold,
                persisted.PreProvisionRestartEvidence ?? "<none>");
        }

        // The boot count must strictly exceed the requested boot. For example, with requested boot
        // 7, current boot 7 waits and current boot 8 proceeds to adoption and a fresh probe.
        if (persisted.BootCount <= requestedBoot)
        {
            var waiting =
                $"PR-0210 is waiting for a later physical Windows boot. PR-0200 requested boot {requestedBoot}; current boot is {persisted.BootCount}.";
            Publish(
                VerificationActionId,
                "provision.post_restart_boundary.adjudicated",
                SystoryLifecycleState.Started,
                EngineeringOutcome.InProgress,
                "Post-Restart Pre-Provision Verification Waiting",
                "AwaitingPhysicalReboot",
                waiting,
                persisted.PreProvisionRestartResolutionEvidence ?? persisted.PreProvisionRestartEvidence ?? "<none>",
                confidence: 1d);
            return new PreProvisionRestartResult(
                PreProvisionRestartDisposition.AwaitingPhysicalReboot,
                SuccessorEligible: false,
                waiting,
                persisted.PreProvisionRestartResolutionEvidence ?? persisted.PreProvisionRestartEvidence ?? "<none>");
        }

        // Recording the new owner is a separate persisted boundary. It marks
        // this as a real physical-boot observation rather than a second
        // assertion about the same PR-0200 scan that authorized the restart.
        await _store.AdoptPreProvisionRestartVerifierAsync(
            RestartActionId,
            VerificationActionId,
            $"Physical boot advanced from PR-0200 requested boot {requestedBoot} to current boot {persisted.BootCount}; PR-0210 now owns fresh servicing verification.",
            cancellationToken);

        // The probe runs after ownership passes to PR-0210, so a pending or inconclusive result is
        // recorded as a hold under the verifier rather than under PR-0200.
        var observation = WindowsServicingStateProbe.Observe();
        var state = _store.State;
        // Only a conclusive and non-pending observation satisfies the obligation; an inconclusive
        // probe is treated like a pending one and holds.
        if (observation.IsConclusive && !observation.IsPending)
        {
            var evidence =
                $"PR-0210 verified the post-restart pre-provision boundary. " +
                $"RequestedBoot={requestedBoot}; CurrentBoot={state.BootCount}; {observation.Evidence}";

            // The satisfied state is persisted before the event, so subscribers never see Verified
            // for an obligation that was not written.
            await _store.RecordPreProvisionRestartSatisfiedAsync(
                VerificationActionId,
                evidence,
                cancellationToken);

            Publish(
                VerificationActionId,
                "provision.post_restart_boundary.adjudicated",
                SystoryLifecycleState.Verified,
                EngineeringOutcome.Verified,
                "Post-Restart Pre-Provision Boundary Verified",
                "RestartObligationSatisfied",
                evidence,
                observation.Evidence,
                confidence: 1d);
            return new PreProvisionRestartResult(
                PreProvisionRestartDisposition.Verified,
                SuccessorEligible: true,
                evidence,
                observation.Evidence);
        }

        // The two texts differ only in whether the probe was conclusive. Both append the probe
        // evidence, so the stored hold explains which case applied.
        var hold = observation.IsConclusive
            ? "PR-0210 verified a later physical boot, but Windows still exposes pending restart servicing evidence. Destructive provisioning remains blocked. " + observation.Evidence
            : "PR-0210 verified a later physical boot, but Windows servicing state is inconclusive. Destructive provisioning remains blocked. " + observation.Evidence;

        // The hold is persisted under VerificationActionId. A later call repeats the guards, and
        // because the boot count still exceeds the requested boot, it goes straight to a fresh
        // probe.
        await _store.RecordPreProvisionRestartHoldAsync(
            VerificationActionId,
            hold,
            cancellationToken);

        Publish(
            VerificationActionId,
            "provision.post_restart_boundary.adjudicated",
            SystoryLifecycleState.Degraded,
            EngineeringOutcome.InProgress,
            "Post-Restart Pre-Provision Boundary Holding",
            "RestartObligationUnresolved",
            hold,
            observation.Evidence,
            confidence: observation.IsConclusive ? 1d : 0d);
        return new PreProvisionRestartResult(
            PreProvisionRestartDisposition.Hold,
            SuccessorEligible: false,
            hold,
            observation.Evidence);
    }

    /// <summary>
    /// Publish is the single event builder for all three steps. Because it reads _store.State at
    /// publish time, PreviousState reflects any store write the calling path made before
    /// publishing.
    /// </summary>
    private void Publish(
        string actionId,
        string eventSemanticKey,
        SystoryLifecycleState lifecycle,
        EngineeringOutcome outcome,
        string title,
        string resultingState,
        string detail,
        string evidence,
        double confidence)
    {
        // Severity follows the lifecycle: Degraded maps to Warning, Verified to Verified, and
        // anything else, such as Started, to Information. MatrixNarrative concatenates its parts;
        // for example, PR-0200 with RestartScheduled gives "PROVISION:PR-0200:RestartScheduled".
        _eventBus.Publish(new EngineeringEvent
        {
            ActionId = actionId,
            EventSemanticKey = eventSemanticKey,
            Engine = EngineeringEngine.EvbedexMission,
            Category = EngineeringCategory.Workflow,
            Severity = lifecycle == SystoryLifecycleState.Degraded
                ? EngineeringSeverity.Warning
                : lifecycle == SystoryLifecycleState.Verified
                    ? EngineeringSeverity.Verified
                    : EngineeringSeverity.Information,
            Outcome = outcome,
            Lifecycle = lifecycle,
            Title = title,
            Target = "Windows pre-provision servicing/restart state",
            PreviousState = _store.State.PreProvisionRestartRequired
                ? "RestartObligationPending"
                : "RestartNotRequired",
            ResultingState = resultingState,
            Evidence = evidence,
            OwnerNarrative = detail,
            EngineeringNarrative = detail,
            MatrixNarrative = "PROVISION:" + actionId + ":" + resultingState,
            Confidence = confidence
        });
    }
}

/// <summary>
/// Hold covers rejected guards, failed launches, inconclusive probes and unresolved servicing
/// alike. RestartRequired and NotRequired come from adjudication, RestartScheduled from scheduling,
/// Verified from verification, and AwaitingPhysicalReboot from both scheduling and verification.
/// </summary>
public enum PreProvisionRestartDisposition
{
    Hold,
    RestartRequired,
    NotRequired,
    RestartScheduled,
    AwaitingPhysicalReboot,
    Verified
}

/// <summary>
/// SuccessorEligible is true only with the NotRequired, RestartRequired, RestartScheduled and
/// Verified dispositions, and false with Hold and AwaitingPhysicalReboot. Detail holds the
/// narrative text and Evidence the probe or persisted evidence string, never null.
/// </summary>
public sealed record PreProvisionRestartResult(
    PreProvisionRestartDisposition Disposition,
    bool SuccessorEligible,
    string Detail,
    string Evidence);
