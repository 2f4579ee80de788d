/*
 * Runs one provisioning pass from the main window. It checks an optional exact-resume target,
 * takes a single-run latch, and can re-admit a paused mission at its durable successor. It then
 * runs telemetry entry, restart-boundary reconciliation, the full Tune-Up, the safety checkpoint,
 * the PR-0500 media-source step and up to two route-and-launch passes. Each numbered step goes
 * through ExecuteEvbedexMissionStepAsync with a lambda that writes its decision into a local
 * declared before the call, so the code after each call re-checks that local. Exits are plain
 * returns, two yield exceptions that park the mission at an exact step, cancellation, or a
 * published failure event; once the try is entered, the outer finally clears the latch and
 * re-reads the pause flags from the mission snapshot.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Services;
using SyriLio.Platform.Engines.MediaAcquisition;
using SyriLio.Platform.Engines.TuneUp;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.OwnerTrust;
using SyriLio.Platform.Engines.Provisioning;

using Microsoft.Win32;
using System.Text.Json;
using System.Windows.Threading;
using EvbedexUiAutomation = System.Windows.Automation.AutomationElement;
using EvbedexUiControlType = System.Windows.Automation.ControlType;
using EvbedexUiInvokePattern = System.Windows.Automation.InvokePattern;

namespace SyriLio.Platform;

public partial class MainWindow : Window
{

        /// <summary>
        /// Drives the whole pass on the window. exactResumeStepId accepts only PR-0400 or PR-0500,
        /// compared case-insensitively. resumePreProvisionRestart selects the post-reboot
        /// continuation instead. Both kinds of resume need the Mission Engine to be durably Paused,
        /// otherwise the pass throws before any work. A null target with the flag false is a fresh
        /// run through every stage.
        /// </summary>
        private async Task RunPm006MediaOnlyPassAsync(string? exactResumeStepId = null, bool resumePreProvisionRestart = false)
        {
            // Example: "pr-0500" sets exactResume and resumeFromMediaAcquisition and leaves
            // exactPreProvisionSafetyResume false. A null or blank target leaves all three false.
            bool exactResume = !string.IsNullOrWhiteSpace(exactResumeStepId);
            bool exactPreProvisionSafetyResume =
                string.Equals(exactResumeStepId, "PR-0400", StringComparison.OrdinalIgnoreCase);
            bool resumeFromMediaAcquisition =
                string.Equals(exactResumeStepId, "PR-0500", StringComparison.OrdinalIgnoreCase);
            // This throw comes before the running latch and the try block, so it reaches the
            // caller directly. No status is shown, and no finally runs for an unqualified target.
            if (exactResume && !exactPreProvisionSafetyResume && !resumeFromMediaAcquisition)
            {
                throw new InvalidOperationException($"Exact pre-Setup resume target '{exactResumeStepId}' is not qualified for process-custody release.");
            }

            // Re-entry guard. A second call while a pass is active returns at once and changes no
            // state or UI.
            if (_provisioningPassRunning)
            {
                return;
            }

            // Set before the try. The outer finally resets the latch and calls
            // ReportActiveAutomationLoop(false), so these two calls must stay paired with that
            // finally.
            _provisioningPassRunning = true;
            OwnerExitTrustEvaluator.ReportActiveAutomationLoop(true);
            // Each pass gets a fresh cancellation source. Every awaited step below uses its token,
            // so cancelling it ends in the OperationCanceledException handler.
            _provisioningCancellation = new CancellationTokenSource();
            _evbedexPauseRequested = false;
            _evbedexPaused = false;
            // The Tag and Content set here stand only until an exit path or
            // RecomputeOwnerCommandAuthority in the outer finally replaces them.
            ContinueStageButton.Tag = "Running";
            ContinueStageButton.IsEnabled = true;
            ContinueStageButton.Content = "BEGINNING…";

            try
            {
                // Only a Paused mission enters the resume admission below. A non-paused mission
                // with any resume argument is rejected by the else-if further down.
                var missionStatus = App.MissionEngine.Snapshot.Status;
                if (missionStatus is EvbedexMissionStatus.Paused)
                {
                    // Both paused sub-paths, the restart continuation and the exact resume,
                    // require the Boot preflight to report reconciliation eligibility. The
                    // preflight Summary is appended to explain a refusal.
                    if (!App.StartupBootAuthorityPreflight.ReconciliationEligible)
                    {
                        throw new InvalidOperationException(
                            "Resume requires Boot authority and exact bookmark rehydration. " +
                            App.StartupBootAuthorityPreflight.Summary);
                    }

                    if (resumePreProvisionRestart)
                    {
                        // The bookmark and Mission Engine snapshot are already restored.
                        // Do not replay the mission, reload Boot proof, or repair Windows
                        // Update here. This only releases the temporary post-reboot yield.
                        var restartTruth = PreSetupRestartGovernor.EvaluateContinuationTruth(
                            App.MissionEngine.Snapshot,
                            App.OperationalStateStore.State,
                            OwnerExitTrustEvaluator.IsWindowsSetupCustodyActive(),
                            true);
                        // A refused continuation throws into the general catch. That publishes the
                        // failure event and offers RETRY MCT. Unlike the exact-resume path, this
                        // branch never calls ResumeExactSuccessorAsync or clears the resume
                        // requirement.
                        if (!restartTruth.CanResume)
                        {
                            throw new InvalidOperationException(
                                "Paused Provisioning restart continuation is not proven. " +
                                restartTruth.Reason);
                        }
                    }
                    else
                    {
                        // The exact-resume policy judges the snapshot and the operational state
                        // together, passing the current Windows Setup custody reading.
                        var resumeDecision = ProvisioningExactResumePolicy.Evaluate(
                            App.MissionEngine.Snapshot,
                            App.OperationalStateStore.State,
                            OwnerExitTrustEvaluator.IsWindowsSetupCustodyActive(),
                            true);
                        // All three must hold. A target must be supplied, so a paused mission with
                        // no target fails here. The policy must allow resume. Its next legal
                        // successor must equal the target. Example: durable successor PR-0500 with
                        // a caller target of PR-0400 throws.
                        if (!exactResume ||
                            !resumeDecision.CanResume ||
                            !string.Equals(
                                resumeDecision.NextLegalSuccessorActionId,
                                exactResumeStepId,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException(
                                "Paused Provisioning mission cannot resume without the exact durable successor. " +
                                resumeDecision.Reason);
                        }

                        // The target maps to a catalog step name within the active route: PR-0400
                        // to "safety checkpoint creation", anything else here (only PR-0500 can
                        // reach it) to "Microsoft media acquisition". The resolved StepId is then
                        // compared with the target, so a route whose catalog numbers that action
                        // differently stops the resume.
                        var exactResumeAction = ProvisioningMissionCatalog.Resolve(
                            exactPreProvisionSafetyResume ? "safety checkpoint creation" : "Microsoft media acquisition",
                            App.OperationalStateStore.State.ActiveRoute);
                        if (!string.Equals(
                                exactResumeAction.StepId,
                                exactResumeStepId,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException(
                                $"Exact resume checkpoint resolved {exactResumeAction.StepId}, but durable authority admits {exactResumeStepId}.");
                        }

                        var currentState = App.OperationalStateStore.State;
                        // governorExactResume is true only when the governor is active, its phase
                        // is ReadyToResume and its saved continuation step equals the target. An
                        // inactive governor gives false without blocking.
                        bool governorExactResume =
                            currentState.PreSetupRestartGovernorActive &&
                            currentState.PreSetupRestartGovernorPhase == PreSetupRestartGovernorPhase.ReadyToResume &&
                            string.Equals(
                                currentState.PreSetupRestartGovernorContinuationStepId,
                                exactResumeStepId,
                                StringComparison.OrdinalIgnoreCase);
                        if (currentState.PreSetupRestartGovernorActive && !governorExactResume)
                        {
                            throw new InvalidOperationException(
                                $"Exact resume {exactResumeStepId} conflicts with active Pre-Setup Restart Governor continuation {currentState.PreSetupRestartGovernorContinuationStepId ?? "<none>"} phase {currentState.PreSetupRestartGovernorPhase}.");
                        }

                        // The mission resumes before either persisted cleanup below. If this call
                        // throws, the governor is not completed and the resume requirement is not
                        // cleared.
                        await App.MissionEngine.ResumeExactSuccessorAsync(
                            exactResumeAction,
                            _provisioningCancellation.Token);
                        if (governorExactResume)
                        {
                            // Governor completion is recorded only for a governor-backed resume.
                            // The pending governor step id is dropped after the store call
                            // succeeds.
                            await App.OperationalStateStore.CompletePreSetupRestartGovernorAsync(
                                exactResumeStepId,
                                $"Exact successor {exactResumeStepId} was admitted only after Restart Governor present-tense servicing verification.",
                                _provisioningCancellation.Token);
                            _pendingPreSetupRestartGovernorStepId = null;
                        }
                        // The resume requirement is cleared for every admitted exact resume,
                        // governor-backed or not. The local pause flags are then reset to match.
                        await App.OperationalStateStore.ClearResumeRequirementAsync(_provisioningCancellation.Token);
                        _evbedexPaused = false;
                        _evbedexPauseRequested = false;
                    }
                }
                else if (exactResume || resumePreProvisionRestart)
                {
                    throw new InvalidOperationException(
                        exactResume
                            ? $"Exact resume target {exactResumeStepId} was supplied, but the Mission Engine is not durably Paused."
                            : "A pre-provision restart continuation was supplied, but the Mission Engine is not durably Paused at its exact verifier successor.");
                }

                // Only fresh runs wait for run permission before telemetry. Both resume kinds skip
                // this wait.
                if (!resumePreProvisionRestart && !exactResume)
                {
                    await WaitForEvbedexRunPermissionAsync(
                        "telemetry validation",
                        _provisioningCancellation.Token);
                }
                // Only the label differs between entry kinds. The restart flag takes precedence,
                // so a call with both a target and the restart flag is labelled as restart
                // reconciliation.
                await EnsureTelemetryOnlineAsync(
                    resumePreProvisionRestart
                        ? "Pre-provision restart reconciliation"
                        : exactResume
                            ? $"Exact resume {exactResumeStepId}"
                            : "Provisioning entry");
                // Resetting to MinValue means no heartbeat time is recorded for this pass before
                // the heartbeat starts. The outer finally stops it on every exit from the try.
                _lastProvisioningHeartbeatUtc = DateTimeOffset.MinValue;
                _provisioningTelemetryHeartbeat.Start();
                PublishProvisioningOwnerUpdate(
                    "Provisioning Sequence Started",
                    "Preparing your computer for provisioning...",
                    "PM-006 orchestration entered from the Provision-stage command.",
                    "PROVISION:PM006:START",
                    EngineeringOutcome.Started);

                SetD2Status("Provisioning", "Preparing Microsoft workflow", "EVBEDEX is beginning the Windows 11 media sequence.", "Responsive • Provisioning sequence active");

                // Exact resumes skip the restart-boundary reconciliation. A false result ends the
                // pass with no further status from this method, though the outer finally still
                // runs.
                if (!exactResume &&
                    !await ReconcilePreProvisionRestartBoundaryAsync(resumePreProvisionRestart, _provisioningCancellation.Token))
                {
                    return;
                }

                // Tune-Up runs for fresh runs and for the restart continuation, but never for an
                // exact resume. Those were checked at admission and go straight to the checkpoint
                // or media step.
                if (!exactResume)
                {
                    await WaitForEvbedexRunPermissionAsync("full Tune-Up", _provisioningCancellation.Token);
                    SetD2Status("Provisioning", "Running full SyriLio Tune-Up", "EVBEDEX is cleaning and optimizing Windows before provisioning.", "Responsive • Tune-Up engine active");
                    PublishProvisioningOwnerUpdate(
                        "Running Pre-Provisioning Tune-Up",
                        "EVBEDEX is preparing your computer for Windows 11 provisioning.",
                        "The Tune-Up engine is clearing temporary data and optimizing storage.",
                        "PROVISION:TUNEUP:RUNNING",
                        EngineeringOutcome.InProgress);
                    ContinueStageButton.Content = "TUNE-UP RUNNING…";

                    // Progress<T> posts each report to the synchronization context captured when
                    // it is constructed. That is how the callback can update ProvisionStage and
                    // the status text while the engine runs asynchronously.
                    var tuneUpProgress = new Progress<FullTuneUpProgressUpdate>(update =>
                    {
                        ProvisionStage.ApplyTuneUpProgress(update);
                        SetD2Status("Provisioning", update.CurrentOperation, update.CurrentPurpose, "Responsive • Tune-Up active");
                    });
                    var tuneUpResult = await _fullTuneUpEngine.RunAsync(tuneUpProgress, _provisioningCancellation.Token);
                    ProvisionStage.ApplyTuneUpResult(tuneUpResult);
                    // Title, owner text and outcome all branch on Success. A degraded run reports
                    // items needing review instead of the recovered space.
                    PublishProvisioningOwnerUpdate(
                        tuneUpResult.Success ? "Tune-Up Complete" : "Tune-Up Completed With Warnings",
                        tuneUpResult.Success
                            ? $"{FullTuneUpEngine.FormatSpace(tuneUpResult.TotalRecoveredMb)} recovered before provisioning."
                            : "EVBEDEX completed system preparation with items requiring review.",
                        tuneUpResult.Message,
                        "PROVISION:TUNEUP:COMPLETE",
                        tuneUpResult.Success ? EngineeringOutcome.Completed : EngineeringOutcome.Degraded);

                    // A Tune-Up with warnings stops the pass before the safety checkpoint. The
                    // owner is offered a retry, and nothing after this point runs.
                    if (!tuneUpResult.Success)
                    {
                        SetD2Status("Provisioning", "Tune-Up requires attention", tuneUpResult.Message, "Responsive • Safe stop before recovery checkpoint");
                        ContinueStageButton.Content = "RETRY TUNE-UP  ▶";
                        ContinueStageButton.IsEnabled = true;
                        return;
                    }

                    // A short cancellable pause before the checkpoint. Cancelling here lands in
                    // the cancellation handler like any other step.
                    await Task.Delay(900, _provisioningCancellation.Token);
                }

                // Fresh runs, the restart continuation and a PR-0400 resume run the checkpoint and
                // compatibility stage. A PR-0500 resume skips it but must still pass
                // VerifyPreparedCompatibilityForProvisioning. Either failure ends the pass
                // quietly.
                if (!resumeFromMediaAcquisition)
                {
                    if (!await RunCedeSafetyCheckpointAndCompatibilityAsync(_provisioningCancellation.Token))
                    {
                        return;
                    }
                }
                else if (!VerifyPreparedCompatibilityForProvisioning())
                {
                    return;
                }

                if (exactResume)
                {
                    // The operational state is read after the checkpoint stage, so the checkpoint
                    // and bookmark shown reflect any update that stage made.
                    var exactResumeState = App.OperationalStateStore.State;
                    SetD2Status(
                        "Exact Provisioning Resume",
                        $"Admitting {exactResumeStepId}",
                        $"Mission cursor proved the exact legal successor. Earlier numbered actions remain accepted history and will not be replayed. Checkpoint={exactResumeState.ProvisioningCheckpoint}.",
                        "Responsive • Exact successor admission active");
                    PublishProvisioningOwnerUpdate(
                        "Exact Provisioning Mission Resumed",
                        $"EVBEDEX is resuming at {exactResumeStepId} without replaying the accepted predecessor.",
                        $"ExactNext={exactResumeStepId}; LastAccepted={App.MissionEngine.Snapshot.LastCompletedStepId}; Bookmark={exactResumeState.MissionEvidenceBookmarkId ?? "<none>"}.",
                        "PROVISION:EXACT_RESUME:ACTIVE",
                        EngineeringOutcome.InProgress);
                }

                // Both locals are assigned only inside the step lambda and read after it returns.
                // Null means the lambda never reached that assignment.
                MediaSourceDecision? mediaSourceDecision = null;
                MediaAcquisitionResult? acquisition = null;
                ProvisionStage.ShowProvisioningActivity(
                    "MEDIA SOURCE ADJUDICATION ACTIVE",
                    "EVBEDEX is checking for qualified reusable Windows 11 media before Microsoft tool acquisition is allowed.",
                    "✓ Safety checkpoint verified",
                    "• PR-0500 media-source applicability check",
                    "○ Microsoft tool acquisition only if required",
                    "Existing qualified media may satisfy this action as Not Required; no shadow mission action is created.");
                // The callback rounds with the "0" format, so 42.6 shows as 43%. At 100 or more
                // the last line switches to signature verification. It shares the UI-context
                // behaviour noted for the Tune-Up progress.
                var progress = new Progress<double>(percent =>
                {
                    ContinueStageButton.Content = $"MCT {percent:0}%";
                    SetD2Status(
                        "Provisioning",
                        "Downloading Microsoft Media Creation Tool",
                        $"Official Microsoft tool acquisition is {percent:0}% complete.",
                        "Responsive • Download active");
                    ProvisionStage.ShowProvisioningActivity(
                        "MICROSOFT MEDIA ACQUISITION ACTIVE",
                        $"Official Microsoft tool acquisition is {percent:0}% complete.",
                        "✓ Reusable-media branch adjudicated as acquisition required",
                        $"• PR-0500 download progress: {percent:0}%",
                        percent >= 100 ? "• Verifying Microsoft signature" : "○ Signature verification pending",
                        "EVBEDEX is actively managing this numbered mission step. No owner action is required.");
                });
                // The lambda has three outcomes. Skipped when reusable media is admitted, so MCT
                // is never downloaded. Failed when the download is unsuccessful or yields a blank
                // path. Completed with the verified tool path.
                await ExecuteEvbedexMissionStepAsync(
                    "Microsoft media acquisition",
                    async token =>
                    {
                        mediaSourceDecision = await _mctSemanticAutomationEngine.AdjudicateMediaSourceAsync(token);
                        if (mediaSourceDecision.ReusableMediaAdmitted)
                        {
                            return EvbedexMissionStepResult.Skipped(
                                mediaSourceDecision.Detail,
                                "Qualified existing Windows 11 media is admitted; Microsoft Media Creation Tool acquisition is Not Required. Continue to the registered route/media-verification lineage.");
                        }

                        acquisition = await _mediaAcquisitionEngine.AcquireMediaCreationToolAsync(progress, token);
                        if (!acquisition.Success || string.IsNullOrWhiteSpace(acquisition.ToolPath))
                        {
                            return EvbedexMissionStepResult.Failed(
                                acquisition.ErrorMessage ?? "The Media Creation Tool could not be prepared.");
                        }

                        return EvbedexMissionStepResult.Completed(
                            $"Microsoft Media Creation Tool acquired and verified at {acquisition.ToolPath}. Media creation branch may proceed.");
                    },
                    _provisioningCancellation.Token);

                // A missing decision after the step returns means the lambda did not produce one.
                // The pass fails through the general catch rather than choosing a media branch
                // blindly.
                if (mediaSourceDecision is null)
                {
                    throw new InvalidOperationException("PR-0500 completed without a canonical media-source decision.");
                }
                // The pass re-derives failure from the captured acquisition instead of the step
                // result. Without reuse, a null, failed or path-less acquisition stops safely with
                // a retry offer.
                if (!mediaSourceDecision.ReusableMediaAdmitted && (acquisition is null || !acquisition.Success || string.IsNullOrWhiteSpace(acquisition.ToolPath)))
                {
                    SetD2Status("Provisioning", "Media acquisition stopped", acquisition?.ErrorMessage ?? "The Media Creation Tool could not be prepared.", "Responsive • Safe stop");
                    ContinueStageButton.Content = "RETRY MCT  ▶";
                    ContinueStageButton.IsEnabled = true;
                    return;
                }

                // Both branches only update presentation and the button. They then continue into
                // the route loop with the same decision.
                if (mediaSourceDecision.ReusableMediaAdmitted)
                {
                    PublishProvisioningOwnerUpdate(
                        "Existing Windows 11 Media Admitted",
                        "Qualified Windows 11 installation media is already available.",
                        $"PR-0500=MCT_NOT_REQUIRED; ManagedIso={mediaSourceDecision.ManagedIsoPath}; canonical PR-1600 verification still required before Setup.",
                        "PROVISION:MEDIA:EXISTING_ADMITTED",
                        EngineeringOutcome.Verified);
                    SetD2Status(
                        "Provisioning",
                        "Existing media admitted",
                        "EVBEDEX will reuse the qualified ISO and skip Microsoft media creation.",
                        "Responsive • MCT acquisition not required");
                    ProvisionStage.ShowProvisioningActivity(
                        "WINDOWS 11 MEDIA READY FOR CANONICAL VERIFICATION",
                        "EVBEDEX admitted existing Windows 11 media without launching MCT.",
                        "✓ PR-0500 Microsoft tool acquisition adjudicated Not Required",
                        "• Route selection and released-media reconciliation next",
                        "○ PR-1600 deep ISO verification still required",
                        "EVBEDEX is managing the active Windows installation workflow.");
                    ContinueStageButton.Content = "MEDIA REUSE READY…";
                }
                else
                {
                    // The null-forgiving use of acquisition holds because the check above returns
                    // whenever reuse is not admitted and the acquisition is null, failed or
                    // path-less.
                    PublishProvisioningOwnerUpdate(
                        "Microsoft Workflow Opening",
                        "Opening Microsoft's installation tools...",
                        $"Verified Media Creation Tool ready at {acquisition!.ToolPath}.",
                        "PROVISION:MCT:OPENING",
                        EngineeringOutcome.InProgress);
                    SetD2Status(
                        "Provisioning",
                        "Microsoft workflow opening",
                        "EVBEDEX is synchronizing with the Media Creation Tool.",
                        "Responsive • Semantic automation active");

                    ProvisionStage.ShowProvisioningActivity(
                        "WINDOWS 11 PROVISIONING ACTIVE",
                        "EVBEDEX is preparing the verified Microsoft installation workflow and will keep this workspace updated as the route advances.",
                        "✓ Provisioning prerequisites complete",
                        "• Preparing Microsoft installation workflow",
                        "○ Awaiting Windows Setup route result",
                        "EVBEDEX is managing the active Windows installation workflow.");
                    ContinueStageButton.Content = "AUTOMATING MCT…";
                }

                // The pulse is paired with EndIsoAcquisitionPulse in the inner finally. That
                // finally runs before any outer catch, so the pulse stops on returns, yields and
                // failures alike.
                BeginIsoAcquisitionPulse();
                try
                {
                    // At most two route passes. Only the Path A failover with released resources
                    // falls through to a second iteration, and every other launch outcome returns.
                    // Example: pass 0 selects Path A, Setup rejects it and releases media, and
                    // pass 1 reconciles the route again with the re-proved media.
                    for (int routePass = 0; routePass < 2; routePass++)
                    {
                        ProvisioningRouteDecision? routeDecision = null;
                        await ExecuteEvbedexMissionStepAsync(
                            "route boundary",
                            async token =>
                            {
                                // A null decision becomes a Failed step result. The check after
                                // the call still throws, because a step result alone does not stop
                                // the loop.
                                routeDecision = await App.ProvisioningRouteReconciler.ReconcileAndSelectAsync(token);
                                return routeDecision is null
                                    ? EvbedexMissionStepResult.Failed("Provisioning route reconciliation returned no durable route decision.")
                                    : EvbedexMissionStepResult.Completed(
                                        $"Provisioning route explicitly adjudicated as {routeDecision.Route}. {routeDecision.Reason}");
                            },
                            _provisioningCancellation.Token);
                        if (routeDecision is null)
                        {
                            throw new InvalidOperationException("EVBEDEX did not produce a provisioning route decision.");
                        }

                        var route = routeDecision.Route;
                        // Any route other than PathAStandard is shown as Path B, both here and in
                        // the activity heading and event code below.
                        var routeText = route == ProvisioningRoute.PathAStandard
                                ? "Path A • Standard Windows 11 Setup"
                                : "Path B • Legacy Compatibility Setup";
                        SetD2Status("Provisioning", routeText, routeDecision.Reason, "Responsive • State-aware route selected");
                        ProvisionStage.ShowProvisioningActivity(
                            route == ProvisioningRoute.PathAStandard ? "PATH A • MEDIA ROUTE ADMITTED" : "PATH B • MEDIA ROUTE ADMITTED",
                            routeDecision.Reason,
                            "✓ Media source adjudicated",
                            mediaSourceDecision.ReusableMediaAdmitted ? "• Existing Windows 11 ISO admitted for canonical verification" : "• Microsoft media-creation branch admitted",
                            "○ PR-1600 canonical ISO verification required before Windows Setup",
                            "Route selection does not itself claim that Windows 11 media is verified or that Setup is running.");
                        PublishProvisioningOwnerUpdate(
                            "Provisioning Route Selected",
                            routeText,
                            routeDecision.Reason,
                            route == ProvisioningRoute.PathAStandard ? "PROVISION:PATH_A:SELECTED" : "PROVISION:PATH_B:SELECTED",
                            EngineeringOutcome.Verified);

                        // ToolPath is null when existing media was admitted. Nested checkpoints
                        // raised by the automation engine go back through
                        // ExecuteEvbedexMissionStepAsync with this pass's route as the extra
                        // argument.
                        var launch = await _mctSemanticAutomationEngine.LaunchAndAutomateAsync(
                            acquisition?.ToolPath,
                            route,
                            mediaSourceDecision,
                            null,
                            _provisioningCancellation.Token,
                            (checkpointName, operation, token) => ExecuteEvbedexMissionStepAsync(checkpointName, operation, token, route));
                        // The launch flags are tested in a fixed order: Success,
                        // ServicingRestartHold, FinalInstallCommitUncertain, FinalInstallHold. The
                        // first true one wins, so a result with both a servicing hold and a
                        // final-install hold shows the restart screen.
                        if (launch.Success)
                        {
                            // Success is terminal for this pass. The button is disabled and tagged
                            // Hold, and the presentation flag stays set after the method returns.
                            _setupInstallationPresentationActive = true;
                            SetD2Status(
                                "Provisioning",
                                "Windows 11 installation verified",
                                "EVBEDEX completed preparation, verified network isolation, delivered Install, and WIE proved the Windows installation successor.",
                                "Protected • PR-9100 is the durable post-provision successor");
                            ContinueStageButton.Content = "INSTALLATION STARTED";
                            ContinueStageButton.Tag = "Hold";
                            ContinueStageButton.IsEnabled = false;
                            return;
                        }

                        if (launch.ServicingRestartHold)
                        {
                            // A servicing hold marks a pause as requested, not completed, and
                            // drops any pending servicing-recovery step and ISO path. The outer
                            // finally later overwrites both pause flags from the mission snapshot.
                            _evbedexPauseRequested = true;
                            _evbedexPaused = false;
                            _pendingPreSetupServicingRecoveryStepId = null;
                            _pendingPreSetupServicingRecoveryIsoPath = null;
                            SetD2Status(
                                "Windows Restart Required",
                                "Windows has updates waiting to finish",
                                "SyriLio paused safely so Windows servicing and Windows 11 Setup do not compete.",
                                "Protected • PR-1600 accepted • Exact PR-1700 parked");
                            ProvisionStage.ShowProvisioningActivity(
                                "WINDOWS RESTART REQUIRED",
                                "Windows has updates waiting to finish. SyriLio paused safely so Windows servicing and Windows 11 Setup do not compete.",
                                "✓ PR-1600 accepted and media identity saved",
                                "✓ Exact PR-1700 parked",
                                "• Save work and restart Windows",
                                "After restart SyriLio will re-prove this same ISO and admit only exact PR-1700. No media replay is authorized.");
                            ContinueStageButton.Content = "WINDOWS RESTART REQUIRED";
                            ContinueStageButton.Tag = "Hold";
                            ContinueStageButton.IsEnabled = false;
                            PublishProvisioningOwnerUpdate(
                                "Windows Restart Required",
                                "Windows has updates waiting to finish. SyriLio paused safely before Windows Setup.",
                                launch.Message,
                                "PROVISION:SERVICING_RESTART:REQUIRED",
                                EngineeringOutcome.InProgress);
                            return;
                        }

                        // Install was delivered but the successor was not proven. The pass stops
                        // with the button disabled and does no cleanup or failover.
                        if (launch.FinalInstallCommitUncertain)
                        {
                            SetD2Status(
                                "Final Install Verification Hold",
                                "Install was delivered • successor not proven",
                                launch.Message,
                                "Protected • UNCERTAIN • No cleanup/failover/successor admission");
                            ProvisionStage.ShowProvisioningActivity(
                                "PR-2600 • INSTALLATION STATE UNCERTAIN",
                                launch.Message,
                                "✓ Exact Install interaction was delivered",
                                "! WIE did not prove the expected Windows installation successor",
                                "○ No successor admitted",
                                "EVBEDEX preserves current reality and evidence rather than turning a click into fictional installation authority.");
                            ContinueStageButton.Content = "INSTALL VERIFY HOLD";
                            ContinueStageButton.Tag = "Hold";
                            ContinueStageButton.IsEnabled = false;
                            return;
                        }

                        // The final-install hold also stops without failover, so a defect here is
                        // never treated as a Path A route failure.
                        if (launch.FinalInstallHold)
                        {
                            SetD2Status(
                                "Final Install Hold",
                                "Ready-to-Install authority preserved",
                                launch.Message,
                                "Protected • No route failover or destructive cleanup");
                            ProvisionStage.ShowProvisioningActivity(
                                "FINAL-INSTALL RUNWAY HOLD",
                                launch.Message,
                                "✓ PR-2400 Ready-to-Install accepted",
                                "! PR-2500/PR-2600 acceptance contract not satisfied",
                                "○ Current Setup/media/network reality preserved for reconciliation",
                                "A final-install defect is not Path A compatibility-failure evidence. EVBEDEX will not fail over or manufacture success.");
                            ContinueStageButton.Content = "FINAL INSTALL HOLD";
                            ContinueStageButton.Tag = "Hold";
                            ContinueStageButton.IsEnabled = false;
                            return;
                        }

                        // State is read after the launch so that the Path A failure recorded
                        // during the launch is what the failover test sees. All four conditions
                        // must hold to fail over in this session.
                        var state = App.OperationalStateStore.State;
                        if (route == ProvisioningRoute.PathAStandard &&
                            state.PathAStatus == ProvisioningRouteStatus.Failed &&
                            launch.RouteFailure &&
                            launch.ResourcesReleased)
                        {
                            SetD2Status(
                                "Provisioning Recovery",
                                "Path A rejected • preparing Path B",
                                $"{state.PathAFailureReason} Windows Setup is closed and installation media is released. EVBEDEX is reusing the verified ISO for the alternate route.",
                                "Responsive • Path B failover active");
                            ProvisionStage.ShowProvisioningActivity(
                                "PATH A REJECTED • RECOVERY ACTIVE",
                                state.PathAFailureReason ?? "Windows Setup rejected the standard compatibility route.",
                                "✓ Path A failure captured and saved",
                                "✓ Windows Setup closed and ISO released",
                                "• Preparing Path B using the verified Windows 11 ISO",
                                "EVBEDEX is continuing automatically. The completed Scan, Details, Activate, and Agreements stages will not be repeated.");
                            ContinueStageButton.Content = "PATH B PREPARING…";
                            PublishProvisioningOwnerUpdate(
                                "Path A Failed • Path B Recovery",
                                "The standard Windows 11 route was rejected. EVBEDEX is switching to the alternate compatibility route.",
                                $"Failure={state.PathAFailureReason}; Media={state.ManagedIsoPath ?? "<none>"}; resources released; same-session failover authorized.",
                                "PROVISION:PATH_A:FAILOVER:PATH_B",
                                EngineeringOutcome.InProgress);
                            // After the delay, the permission wait lets a pending pause stop the
                            // pass before the ISO is re-proved.
                            await Task.Delay(750, _provisioningCancellation.Token);
                            await WaitForEvbedexRunPermissionAsync("Path A recovery", _provisioningCancellation.Token);

                            // The re-proof result replaces mediaSourceDecision for the next
                            // iteration. On a miss the loop still continues with a non-reuse
                            // decision and whatever acquisition this pass already holds.
                            var failoverMedia = await _mctSemanticAutomationEngine.ReproveAcceptedMediaAsync(
                                _provisioningCancellation.Token);
                            mediaSourceDecision = failoverMedia;
                            if (failoverMedia.ReusableMediaAdmitted)
                            {
                                PublishProvisioningOwnerUpdate(
                                    "Path B Media Re-Proved",
                                    "The accepted Windows 11 ISO is still valid. EVBEDEX will reuse it for Path B.",
                                    $"PR-1600 accepted media physically re-proved at {failoverMedia.ManagedIsoPath}; second MCT media creation is Not Required.",
                                    "PROVISION:PATH_A_FAILOVER:MEDIA_REPROVED",
                                    EngineeringOutcome.Verified);
                            }
                            else
                            {
                                PublishProvisioningOwnerUpdate(
                                    "Path B Media Re-Proof Miss",
                                    "EVBEDEX could not re-prove the previously accepted ISO before Path B.",
                                    $"{failoverMedia.Detail} The existing PR-0500 acquisition authority is retained; no hidden media replay was inferred.",
                                    "PROVISION:PATH_A_FAILOVER:MEDIA_REPROOF_MISS",
                                    EngineeringOutcome.InProgress);
                            }
                        }
                        else
                        {
                            // Path A failed but Windows still holds the installation resources, so
                            // failover waits for a reboot. The button is disabled without changing
                            // its Tag, and the pass returns.
                            if (route == ProvisioningRoute.PathAStandard &&
                                state.PathAStatus == ProvisioningRouteStatus.Failed &&
                                launch.RouteFailure &&
                                !launch.ResourcesReleased)
                            {
                                SetD2Status(
                                    "Provisioning Recovery",
                                    "Path B staged • reboot required",
                                    "Path A failed and EVBEDEX saved the failure, but Windows still owns installation resources. Path B will resume from Stage 5 after reboot/relaunch; the verified ISO will be reused.",
                                    "Attention • Reboot boundary required");
                                ProvisionStage.ShowProvisioningActivity(
                                    "PATH A REJECTED • REBOOT BOUNDARY",
                                    state.PathAFailureReason ?? "Windows Setup rejected the standard compatibility route.",
                                    "✓ Path A failure captured and saved",
                                    "! Windows still owns installation resources",
                                    "○ Path B saved as the next route after reboot",
                                    "After reboot/relaunch, EVBEDEX will return directly to Stage 5 and continue the saved mission.");
                                ContinueStageButton.Content = "REBOOT • PATH B PENDING";
                                ContinueStageButton.IsEnabled = false;
                                return;
                            }

                            // Every other non-success launch falls into manual fallback. The
                            // button is relabelled but not disabled here, and the pass returns.
                            SetD2Status(
                                "Media Acquisition",
                                "Microsoft workflow needs assistance",
                                launch.Message,
                                "Responsive • Manual fallback active");
                            ProvisionStage.ShowProvisioningActivity(
                                "PROVISIONING WORKFLOW NEEDS ATTENTION",
                                launch.Message,
                                "✓ Mission state preserved",
                                "! Microsoft workflow did not reach the expected state",
                                "○ Awaiting owner or engineering action",
                                "EVBEDEX has preserved the current mission checkpoint; completed stages will not be discarded.");
                            ContinueStageButton.Content = "MCT OPEN • MANUAL";
                            return;
                        }
                    }

                    // Reached only if the second pass also ended in the failover branch without
                    // returning.
                    return;
                }
                finally
                {
                    EndIsoAcquisitionPulse();
                    // Calling the tick handler directly gives one immediate refresh after the
                    // pulse ends, without waiting for the timer.
                    VaultPayloadTimer_Tick(this, EventArgs.Empty);
                }
            }
            catch (ProvisioningRestartGovernorYieldException governorYield)
            {
                // The governor yield parks the mission at its continuation step and clears any
                // pending exact-resume id, so only the governor path can continue it. A stored
                // phase of Hold gives a Hold decision with the inconclusive-servicing message; any
                // other phase asks for the owner.
                _pendingPreSetupRestartGovernorStepId = governorYield.ContinuationStepId;
                _pendingExactPreSetupResumeStepId = null;
                var state = App.OperationalStateStore.State;
                var decision = state.PreSetupRestartGovernorPhase == PreSetupRestartGovernorPhase.Hold
                    ? PreSetupRestartGovernorDecision.Hold(
                        governorYield.ContinuationStepId,
                        $"Windows servicing truth is inconclusive at the secured safe boundary. Exact {governorYield.ContinuationStepId} remains parked; no restart or successor authority is granted.",
                        governorYield.Evidence)
                    : PreSetupRestartGovernorDecision.AwaitingOwner(
                        governorYield.ContinuationStepId,
                        governorYield.Evidence);
                ApplyPreSetupRestartGovernorPresentation(decision);
                return;
            }
            catch (ProvisioningSafePauseYieldException pauseYield)
            {
                // The successor saved here is the value a later call can pass back as
                // exactResumeStepId, which the admission checks above must then match.
                _pendingExactPreSetupResumeStepId = pauseYield.ResumeDecision.NextLegalSuccessorActionId;
                SetD2Status(
                    "Provisioning Paused",
                    $"Safe exit boundary • {pauseYield.ResumeDecision.NextLegalSuccessorActionId}",
                    $"{pauseYield.ResumeDecision.LastAcceptedPredecessorActionId} is durably accepted. SyriLio process custody is released; you may exit/shut down and later resume exactly {pauseYield.ResumeDecision.NextLegalSuccessorActionId}.",
                    "Responsive • Grandma Protocol safe checkpoint secured");
                ContinueStageButton.Content = ">";
                ContinueStageButton.Tag = "Paused";
                ContinueStageButton.IsEnabled = true;
                PublishProvisioningOwnerUpdate(
                    "Grandma Protocol Safe Checkpoint",
                    "EVBEDEX finished the current atomic action and released process custody at an exact resumable boundary.",
                    pauseYield.ResumeDecision.Reason,
                    "PROVISION:EXACT_RESUME:SAFE_CHECKPOINT",
                    EngineeringOutcome.Verified);
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation publishes no engineering event, unlike the general catch. It only
                // shows the cancelled status and re-enables a retry.
                SetD2Status("Provisioning", "Provisioning sequence cancelled", "EVBEDEX stopped the active Microsoft workflow.", "Responsive • Cancelled");
                ContinueStageButton.Content = "RETRY MCT  ▶";
                ContinueStageButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // Every guard throw inside the try ends here, including all admission refusals.
                // The full exception text goes into the engineering narrative and the short
                // message into the status line.
                EngineeringEventBus.Instance.Publish(new EngineeringEvent
                {
                    Engine = EngineeringEngine.ManagedMediaWorkspace,
                    Category = EngineeringCategory.Media,
                    Severity = EngineeringSeverity.Error,
                    Outcome = EngineeringOutcome.Failed,
                    Lifecycle = SystoryLifecycleState.Failed,
                    Title = "PM-006 Provisioning Sequence Stopped",
                    OwnerNarrative = "EVBEDEX encountered a problem while automating the Windows 11 installation sequence.",
                    EngineeringNarrative = ex.ToString(),
                    MatrixNarrative = "MEDIA:PM006:FAILED"
                });
                SetD2Status("Provisioning", "Media pass stopped", ex.Message, "Responsive • Safe stop");
                ContinueStageButton.Content = "RETRY MCT  ▶";
                ContinueStageButton.IsEnabled = true;
            }
            finally
            {
                // The outer finally runs for every exit from the try, including early returns, and
                // releases the single-run latch.
                _provisioningTelemetryHeartbeat.Stop();
                _provisioningPassRunning = false;
                OwnerExitTrustEvaluator.ReportActiveAutomationLoop(false);
                var missionSnapshot = App.MissionEngine.Snapshot;
                // The pause flags are re-derived from the mission snapshot, not kept from the
                // body. For example, the true value set on a servicing hold is replaced by the
                // snapshot's PauseRequested.
                _evbedexPauseRequested = missionSnapshot.PauseRequested;
                _evbedexPaused = missionSnapshot.Status == EvbedexMissionStatus.Paused;
                // A completed stage only has its Tag set to Complete. Every other outcome
                // recomputes the owner's command authority, which may override button state set by
                // the exit paths above.
                if (_activeProvisioningStage == ProvisioningStage.Complete)
                {
                    ContinueStageButton.Tag = "Complete";
                }
                else
                {
                    RecomputeOwnerCommandAuthority();
                }
            }
        }
}
