/*
 * Connects the mission engine to the provisioning screen of the main window. Windows Setup
 * progress events are parsed into a percent and a phase name and shown directly. Mission snapshots
 * update the shared pause flags, the Continue button's tag and the status text, and
 * RenderMissionWorkspace shows the current owner and the next successor. Before each numbered
 * checkpoint, WaitForEvbedexRunPermissionAsync makes sure the mission exists and resolves the
 * catalog step for the checkpoint and route. ExecuteEvbedexMissionStepAsync does the same and then
 * runs the step. At qualified boundaries, a persisted resume-required state and a thrown yield
 * exception unwind the provisioning pass.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SyriLio.Platform.EventArchitecture.Events;

namespace SyriLio.Platform;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows Windows Setup progress from an engineering event whose semantic key is the
    /// setup-progress key, compared without regard to case. Every other event is ignored.
    /// </summary>
    private void SetupProgressEventReceived(EngineeringEvent engineeringEvent)
    {
        if (!string.Equals(engineeringEvent.EventSemanticKey, "windows_setup.progress.observed", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // BeginInvoke queues the call on the UI thread without blocking the publishing thread. The
        // re-entered call repeats the key check, which is cheap.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => SetupProgressEventReceived(engineeringEvent));
            return;
        }

        // Progress that arrives outside the Provision stage is dropped, not held for later.
        if (_activeProvisioningStage != ProvisioningStage.Provision)
        {
            return;
        }

        // The percent stays null unless the marker is the prefix followed by an integer from 0 to
        // 100. For example, "SETUP_PROGRESS:PERCENT:42" gives 42, while "…:150" or "…:abc" leave
        // it null.
        var percent = (int?)null;
        var marker = engineeringEvent.MatrixNarrative;
        const string prefix = "SETUP_PROGRESS:PERCENT:";
        if (marker.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && int.TryParse(marker[prefix.Length..], out var parsed)
            && parsed is >= 0 and <= 100)
        {
            percent = parsed;
        }

        // If the narrative has a PHASE= field, the text after it, up to the next ";" or the end,
        // replaces the default. For example, "PHASE=Copying files; X=1" yields "Copying files".
        var phase = "Windows 11 installation active";
        var narrative = engineeringEvent.EngineeringNarrative;
        if (!string.IsNullOrWhiteSpace(narrative))
        {
            var phaseIndex = narrative.IndexOf("PHASE=", StringComparison.OrdinalIgnoreCase);
            if (phaseIndex >= 0)
            {
                phaseIndex += "PHASE=".Length;
                var nextField = narrative.IndexOf(";", phaseIndex, StringComparison.Ordinal);
                phase = (nextField > phaseIndex ? narrative[phaseIndex..nextField] : narrative[phaseIndex..]).Trim();
            }
        }

        // This flag makes RenderMissionWorkspace return early, so later step telemetry cannot
        // overwrite the installation view. This method never clears it.
        _setupInstallationPresentationActive = true;
        ProvisionStage.ShowWindowsInstallationProgress(percent, phase);
        // The last status line says whether a numeric percent was verified or only the
        // installation state.
        SetD2Status(
            "Provisioning",
            percent is int value ? $"Windows 11 installation • {value}%" : "Windows 11 installation active",
            "Windows Setup is continuing in the background and will restart the computer automatically.",
            percent is not null ? "Responsive • Verified Setup progress" : "Responsive • Verified installation state");
    }

    /// <summary>
    /// Applies a mission snapshot to the window. Dispatcher.Invoke is synchronous, so the thread
    /// that raised the event waits until the UI has handled the snapshot.
    /// </summary>
    private void EvbedexMissionEngine_StateChanged(object? sender, SyriLio.Platform.Engines.Mission.EvbedexMissionSnapshot snapshot)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => EvbedexMissionEngine_StateChanged(sender, snapshot));
            return;
        }

        // Both flags are copied from every snapshot, whatever its status, before any
        // status-specific handling.
        _evbedexPauseRequested = snapshot.PauseRequested;
        _evbedexPaused = snapshot.Status == SyriLio.Platform.Engines.Mission.EvbedexMissionStatus.Paused;

        // The clock stops as soon as a pause is requested, even though the current atomic step is
        // still finishing.
        if (snapshot.Status == Engines.Mission.EvbedexMissionStatus.PauseRequested)
        {
            PauseTaskClock();
            ContinueStageButton.Tag = "PauseRequested";
            SetD2Status(
                "Provisioning",
                "Graceful pause requested",
                $"EVBEDEX will finish {snapshot.CurrentStepId ?? "the current atomic step"} and latch before {snapshot.NextStepId ?? "the next numbered step"}.",
                "Responsive • Numbered boundary pending");
        }
        else if (snapshot.Status == Engines.Mission.EvbedexMissionStatus.Paused)
        {
            // The button is enabled only on a committed Paused status, so the operator can resume
            // from the checkpoint.
            PauseTaskClock();
            ContinueStageButton.Tag = "Paused";
            ContinueStageButton.IsEnabled = true;
            SetD2Status(
                "Provisioning Paused",
                "Numbered checkpoint secured",
                $"Last complete: {snapshot.LastCompletedStepId ?? "none"}. Next: {snapshot.NextStepId ?? "unresolved"}. Click EVBEDEX to resume.",
                "Responsive • SYSTORY ledger archived");
        }
        else if (snapshot.Status == Engines.Mission.EvbedexMissionStatus.Running && _provisioningPassRunning)
        {
            // A Running snapshot renders the workspace only while a provisioning pass is running.
            // Otherwise the UI, clock and tag are left as they are.
            ResumeTaskClock();
            ContinueStageButton.Tag = "Running";
            RenderMissionWorkspace(snapshot);
        }

        // Runs after every snapshot, including statuses that none of the branches above handle.
        RecomputeOwnerCommandAuthority();
    }

    /// <summary>
    /// Picks exactly one view for the Provision stage: the ready state, no change while Setup
    /// presentation is active, the running owner, a waiting successor, or an unresolved state.
    /// </summary>
    private void RenderMissionWorkspace(Engines.Mission.EvbedexMissionSnapshot snapshot)
    {
        if (_activeProvisioningStage != ProvisioningStage.Provision)
        {
            return;
        }

        // Any running pass, any pending resume step id, or the restart flag counts as
        // authorization for a new pass. Without one of them, the ready view is kept.
        if (!_provisioningPassRunning
            && string.IsNullOrWhiteSpace(_pendingExactPreSetupResumeStepId)
            && string.IsNullOrWhiteSpace(_pendingPreSetupServicingRecoveryStepId)
            && string.IsNullOrWhiteSpace(_pendingFinalInstallResumeStepId)
            && !_resumePreProvisionRestartOnNextRun)
        {
            // Do not overwrite accepted post-Setup I-2/D-2 truth unless the operator
            // has explicitly authorized a new provisioning pass.
            ProvisionStage.ShowReadyState();
            return;
        }

        // I-2/D-2 owns the coarse phase while Windows Setup is active. Detailed
        // step telemetry may continue internally, but its SetupState residue (for example
        // "SafeOS" or "WindowsPE") must not regress a live installation conversation.
        if (_setupInstallationPresentationActive)
        {
            return;
        }

        // The projection keeps the current owner separate from the next legal successor, so a
        // successor is never shown as running.
        var projection = SyriLio.Platform.Evbedex.OwnerTrust.OwnerMissionProjection.From(snapshot);
        // A blank route id is shown as "Pre-Provision".
        var routeName = string.IsNullOrWhiteSpace(snapshot.CurrentRouteId) ? "Pre-Provision" : snapshot.CurrentRouteId!;
        var lastCompleted = snapshot.LastCompletedStepId is null
            ? "○ Mission ledger initialized"
            : $"✓ Last complete: {snapshot.LastCompletedStepId}";

        // An owner action takes priority: its id and step name are shown as running, with the
        // successor as a separate line.
        if (projection.CurrentOwnerActionId is { } currentId)
        {
            var currentName = snapshot.CurrentStepName ?? "Preparing mission operation";
            var successor = string.IsNullOrWhiteSpace(projection.NextLegalSuccessorActionId)
                ? "○ Successor will be admitted from the mission ledger"
                : $"○ Next legal successor: {projection.NextLegalSuccessorActionId}";
            ProvisionStage.ShowProvisioningActivity(
                $"{currentId} • {currentName}".ToUpperInvariant(),
                $"EVBEDEX Mission Engine is executing the active {routeName} sequence.",
                lastCompleted,
                $"• Running: {currentId}",
                successor,
                "Current ownership and future successor eligibility are projected separately from the durable mission ledger.");
            return;
        }

        // With no owner but a resolved successor, the successor is shown only as awaiting
        // admission.
        if (projection.NextLegalSuccessorActionId is { } successorId)
        {
            ProvisionStage.ShowProvisioningActivity(
                $"NEXT • {successorId} • AWAITING ADMISSION",
                $"No numbered action currently owns execution in the {routeName} sequence.",
                lastCompleted,
                "○ Current owner: NONE",
                $"○ Next legal successor: {successorId}",
                "NEXT is eligibility, not execution. The successor receives authority only after its current admission contract is satisfied.");
            return;
        }

        // With neither an owner nor a successor, both are shown explicitly as NONE and UNRESOLVED.
        ProvisionStage.ShowProvisioningActivity(
            "MISSION • NO CURRENT OWNER",
            "No numbered action currently owns execution and no legal successor is presently resolved.",
            lastCompleted,
            "○ Current owner: NONE",
            "○ Next legal successor: UNRESOLVED",
            "EVBEDEX will preserve uncertainty rather than projecting a future action as Running.");
    }

    /// <summary>
    /// Toggles between pause and resume. The order of the checks matters: the PR-1700 recovery hold
    /// and the power hold both block any resume before the mission status is considered.
    /// </summary>
    private async void ToggleEvbedexPauseRequest()
    {
        var mission = App.MissionEngine.Snapshot;
        // All six conditions must hold, meaning a pass is running, PR-1700 is the pending recovery
        // step, and the engine is parked with no current step and PR-1700 next. In that case the
        // button is disabled instead of doing a generic resume.
        if (_provisioningPassRunning
            && !string.IsNullOrWhiteSpace(_pendingPreSetupServicingRecoveryStepId)
            && string.Equals(_pendingPreSetupServicingRecoveryStepId, "PR-1700", StringComparison.OrdinalIgnoreCase)
            && mission.Status == Engines.Mission.EvbedexMissionStatus.Paused
            && string.IsNullOrWhiteSpace(mission.CurrentStepId)
            && string.Equals(mission.NextStepId, "PR-1700", StringComparison.OrdinalIgnoreCase))
        {
            ContinueStageButton.Tag = "Hold";
            ContinueStageButton.IsEnabled = false;
            SetD2Status(
                "Windows Setup Recovery",
                "Exact PR-1700 admission is still being verified",
                "SyriLio is re-proving the accepted ISO and present Windows servicing truth. The Owner control will return only after exact PR-1700 owns execution.",
                "Responsive • Paused cursor preserved • No generic resume");
            return;
        }

        // While the power prerequisite is unmet, the button is disabled and neither pause nor
        // resume reaches the engine.
        if (_powerPrerequisiteHold)
        {
            ContinueStageButton.Tag = "Hold";
            ContinueStageButton.IsEnabled = false;
            SetD2Status(
                "Provisioning Safety Hold",
                "External power required",
                "Reconnect AC power before EVBEDEX can continue the provisioning mission.",
                "Hard stop • Power prerequisite unsatisfied");
            return;
        }

        // The status is read again from the engine, not from the snapshot taken at the top of the
        // method.
        var currentMissionStatus = App.MissionEngine.Snapshot.Status;
        // From Paused, the mission resumes. The local flags are cleared only after ResumeAsync
        // completes. Without a cancellation source, CancellationToken.None is used.
        if (currentMissionStatus == Engines.Mission.EvbedexMissionStatus.Paused)
        {
            ContinueStageButton.Tag = "Running";
            SetD2Status(
                "Provisioning",
                "EVBEDEX Engine resuming",
                $"Mission ledger secured. EVBEDEX will continue at {App.MissionEngine.Snapshot.NextStepId ?? "the next numbered step"}.",
                "Responsive • Numbered resume validated");
            await App.MissionEngine.ResumeAsync(_provisioningCancellation?.Token ?? CancellationToken.None);
            AuthorizeTaskClock();
            _evbedexPaused = false;
            _evbedexPauseRequested = false;
            return;
        }

        // From PauseRequested, the same ResumeAsync call withdraws the pending pause before it
        // latches.
        if (currentMissionStatus == Engines.Mission.EvbedexMissionStatus.PauseRequested)
        {
            ContinueStageButton.Tag = "Running";
            SetD2Status(
                "Provisioning",
                "Pending pause cancelled",
                $"EVBEDEX will continue the active numbered operation {App.MissionEngine.Snapshot.CurrentStepId ?? "without stopping"}.",
                "Responsive • Graceful pause withdrawn");
            await App.MissionEngine.ResumeAsync(_provisioningCancellation?.Token ?? CancellationToken.None);
            AuthorizeTaskClock();
            _evbedexPaused = false;
            _evbedexPauseRequested = false;
            return;
        }

        // Any other status asks for a graceful pause. The flag, clock and tag change before the
        // engine call, so the UI shows the request at once.
        _evbedexPauseRequested = true;
        PauseTaskClock();
        ContinueStageButton.Tag = "PauseRequested";
        SetD2Status(
            "Provisioning",
            "Graceful pause requested",
            $"EVBEDEX will finish {App.MissionEngine.Snapshot.CurrentStepId ?? "the current atomic step"} and latch before the next numbered step.",
            "Responsive • Securing numbered boundary");
        await App.MissionEngine.RequestPauseAsync(_provisioningCancellation?.Token ?? CancellationToken.None);
    }


    /// <summary>
    /// Gates a numbered checkpoint. A step the engine already owns passes straight through. Any
    /// other step is first offered to the restart governor and then parked at its boundary. A
    /// Paused result at a process-loss-safe boundary ends the pass with a yield exception.
    /// </summary>
    private async Task WaitForEvbedexRunPermissionAsync(
        string checkpoint,
        CancellationToken cancellationToken,
        SyriLio.Platform.Evbedex.Continuity.ProvisioningRoute? routeOverride = null)
    {
        var missionId = App.OperationalStateStore.State.ActiveMissionId;
        // The mission identity strings are fixed, and the same call is made by
        // ExecuteEvbedexMissionStepAsync.
        await App.MissionEngine.EnsureMissionAsync("ProvisioningManager", "Windows10ToWindows11InPlaceUpgrade", "1.0", missionId, cancellationToken);
        var route = routeOverride ?? App.OperationalStateStore.State.ActiveRoute;
        var step = Engines.Mission.ProvisioningMissionCatalog.Resolve(checkpoint, route);
        var current = App.MissionEngine.Snapshot;
        // The step is already owned only when the engine is Running with this exact step id,
        // compared without regard to case.
        var alreadyOwned = current.Status == Engines.Mission.EvbedexMissionStatus.Running
            && string.Equals(current.CurrentStepId, step.StepId, StringComparison.OrdinalIgnoreCase);
        // Computed before parking, because it decides both the flag passed to ReachBoundaryAsync
        // and the yield handling after a pause.
        var processLossSafeBoundary = SyriLio.Platform.Evbedex.Continuity.ProvisioningExactResumePolicy
            .IsQualifiedSafeSuccessor(step.StepId);

        // An active owner is itself the Executing checkpoint. Any parked successor
        // must be armed only after that atomic owner finishes; never leave the
        // restart authority represented as owner plus successor.
        if (!alreadyOwned)
        {
            // For PR-0400 or PR-0500 this can arm the governor and throw, so the ordinary boundary
            // below is never reached.
            await TryYieldToPreSetupRestartGovernorAsync(checkpoint, step, route, cancellationToken);

            // A new successor is parked before it can execute. The atomic boundary
            // commits Paused/Next state, then yield control back to MainWindow without
            // entering or waiting across an Owner panel.
            await App.MissionEngine.ReachBoundaryAsync(
                step,
                cancellationToken,
                processLossSafeBoundary);
        }
        // Copies the state after the boundary into the pause flags and the button, and re-enables
        // the button whatever the status.
        var after = App.MissionEngine.Snapshot;
        _evbedexPaused = after.Status == Engines.Mission.EvbedexMissionStatus.Paused;
        _evbedexPauseRequested = after.PauseRequested;
        ContinueStageButton.Tag = after.Status == Engines.Mission.EvbedexMissionStatus.Paused ? "Paused" : "Running";
        ContinueStageButton.IsEnabled = true;

        // Only a Paused result needs exact-resume adjudication. A Running result just returns to
        // the caller.
        if (after.Status == Engines.Mission.EvbedexMissionStatus.Paused)
        {
            var exactResume = SyriLio.Platform.Evbedex.Continuity.ProvisioningExactResumePolicy.Evaluate(
                after,
                App.OperationalStateStore.State,
                SyriLio.Platform.Evbedex.OwnerTrust.OwnerExitTrustEvaluator.IsWindowsSetupCustodyActive());
            SetD2Status(
                "Provisioning Paused",
                "Numbered checkpoint secured",
                $"EVBEDEX paused after {after.LastCompletedStepId ?? "the previous step"}. Next: {after.NextStepId} — {step.StepName}.",
                exactResume.CanResume
                    ? "Responsive • Process-loss-safe exact successor secured"
                    : "Responsive • In-process pause only; process custody retained");

            // At a safe boundary, a rejected adjudication throws. Otherwise the resume-required
            // reason is persisted and the pending successor is recorded before the yield exception
            // is thrown, so the durable state exists before the pass unwinds.
            if (processLossSafeBoundary)
            {
                if (!exactResume.CanResume)
                {
                    throw new InvalidOperationException(
                        $"Mission Engine exposed process-loss-safe pause candidate {step.StepId}, but exact-resume adjudication rejected it. {exactResume.Reason}");
                }

                await App.OperationalStateStore.SetResumeRequiredAsync(
                    $"Owner paused after accepted {exactResume.LastAcceptedPredecessorActionId}; exact successor {exactResume.NextLegalSuccessorActionId} is required on resume.",
                    cancellationToken);
                _pendingExactPreSetupResumeStepId = exactResume.NextLegalSuccessorActionId;
                throw new ProvisioningSafePauseYieldException(exactResume);
            }
        }
    }

    /// <summary>
    /// Hands PR-0400 and PR-0500 to the Pre-Setup Restart Governor when Windows servicing may still
    /// need a restart. It parks the step, checks that the parked state matches, arms the governor
    /// and throws so the ordinary path stops.
    /// </summary>
    private async Task TryYieldToPreSetupRestartGovernorAsync(
        string checkpoint,
        Engines.Mission.EvbedexMissionStepIdentity step,
        SyriLio.Platform.Evbedex.Continuity.ProvisioningRoute? route,
        CancellationToken cancellationToken)
    {
        // Only these two step ids qualify. Every other step returns at once.
        var exactUnsimulatedRestart = string.Equals(step.StepId, "PR-0400", StringComparison.OrdinalIgnoreCase)
            || string.Equals(step.StepId, "PR-0500", StringComparison.OrdinalIgnoreCase);
        if (!exactUnsimulatedRestart)
        {
            return;
        }

        var state = App.OperationalStateStore.State;
        if (state.PreSetupRestartGovernorActive)
        {
            // Never generic-resume past a still-armed authority handoff.
            throw new InvalidOperationException(
                $"Pre-Setup Restart Governor already owns exact continuation {state.PreSetupRestartGovernorContinuationStepId ?? "<none>"}; ordinary Provisioning execution cannot pass it.");
        }

        // No handoff happens once provisioning is verified, the checkpoint value is 8 or more, or
        // Windows Setup custody is active.
        if (state.Windows11ProvisioningVerified
            || (int)state.ProvisioningCheckpoint >= 8
            || SyriLio.Platform.Evbedex.OwnerTrust.OwnerExitTrustEvaluator.IsWindowsSetupCustodyActive())
        {
            return;
        }

        var servicing = SyriLio.Platform.Engines.Provisioning.WindowsServicingStateProbe.Observe();
        // A conclusive probe that shows nothing pending means no restart is needed.
        if (servicing.IsConclusive && !servicing.IsPending)
        {
            return;
        }

        // The pause is requested before reaching the boundary, with the process-loss-safe flag
        // forced to true, so the engine latches with this step parked as the next step.
        await App.MissionEngine.RequestPauseAsync(cancellationToken);
        await App.MissionEngine.ReachBoundaryAsync(step, cancellationToken, true);
        var parked = App.MissionEngine.Snapshot;
        // Parking is accepted only as Paused with no current step and exactly this step next. Any
        // other shape throws and the governor is not armed.
        if (parked.Status != Engines.Mission.EvbedexMissionStatus.Paused
            || !string.IsNullOrWhiteSpace(parked.CurrentStepId)
            || !string.Equals(parked.NextStepId, step.StepId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Pre-Setup Restart Governor refused to arm because Mission Engine did not park exact successor {step.StepId}. Status={parked.Status}; Current={parked.CurrentStepId ?? "<none>"}; Next={parked.NextStepId ?? "<none>"}.");
        }

        // A second, independent check that the parked successor can be resumed, taking Setup
        // custody into account.
        var parkedTruth = Engines.Provisioning.PreSetupRestartGovernor.EvaluateParkedSuccessorTruth(
            parked,
            state,
            step.StepId,
            SyriLio.Platform.Evbedex.OwnerTrust.OwnerExitTrustEvaluator.IsWindowsSetupCustodyActive());
        if (!parkedTruth.CanResume)
        {
            throw new InvalidOperationException(
                $"Pre-Setup Restart Governor refused to arm because parked-successor truth rejected {step.StepId}. {parkedTruth.Reason}");
        }

        // Conclusive probes that show nothing pending have already returned here. So a conclusive
        // probe means a pending restart (AwaitingOwnerRestart), and an inconclusive probe means
        // Hold.
        var phase = servicing.IsConclusive
            ? SyriLio.Platform.Evbedex.Continuity.PreSetupRestartGovernorPhase.AwaitingOwnerRestart
            : SyriLio.Platform.Evbedex.Continuity.PreSetupRestartGovernorPhase.Hold;
        // The evidence records the checkpoint, step, route and probe results. The same string is
        // persisted and carried by the exception.
        var evidence = $"SafeBoundary={checkpoint}; ExactSuccessor={step.StepId}; Route={route?.ToString() ?? "<none>"}; ServicingConclusive={servicing.IsConclusive}; ServicingPending={servicing.IsPending}; {servicing.Evidence}";
        await App.OperationalStateStore.ArmPreSetupRestartGovernorAsync(
            step.StepId,
            checkpoint,
            route,
            phase,
            evidence,
            cancellationToken);
        // The governor now owns the continuation, so any pending exact-resume id is cleared before
        // control unwinds through the exception.
        _pendingPreSetupRestartGovernorStepId = step.StepId;
        _pendingExactPreSetupResumeStepId = null;
        throw new ProvisioningRestartGovernorYieldException(step.StepId, evidence);
    }

    /// <summary>
    /// Runs one numbered step through the engine after the same mission and step resolution as
    /// WaitForEvbedexRunPermissionAsync. Unlike that method, it does no governor check or boundary
    /// parking. It then copies the resulting status into the pause flags and the button.
    /// </summary>
    private async Task ExecuteEvbedexMissionStepAsync(
        string checkpoint,
        Func<CancellationToken, Task<Engines.Mission.EvbedexMissionStepResult>> operation,
        CancellationToken cancellationToken,
        SyriLio.Platform.Evbedex.Continuity.ProvisioningRoute? routeOverride = null)
    {
        var missionId = App.OperationalStateStore.State.ActiveMissionId;
        await App.MissionEngine.EnsureMissionAsync("ProvisioningManager", "Windows10ToWindows11InPlaceUpgrade", "1.0", missionId, cancellationToken);
        var route = routeOverride ?? App.OperationalStateStore.State.ActiveRoute;
        var step = Engines.Mission.ProvisioningMissionCatalog.Resolve(checkpoint, route);
        await App.MissionEngine.ExecuteStepAsync(step, operation, cancellationToken);
        var after = App.MissionEngine.Snapshot;
        _evbedexPaused = after.Status == Engines.Mission.EvbedexMissionStatus.Paused;
        _evbedexPauseRequested = after.PauseRequested;
        ContinueStageButton.Tag = after.Status == Engines.Mission.EvbedexMissionStatus.Paused ? "Paused" : "Running";
        ContinueStageButton.IsEnabled = true;
    }

}
