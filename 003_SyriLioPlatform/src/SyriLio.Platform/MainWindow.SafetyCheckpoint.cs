/*
 * Drives provisioning across two gates: a pre-provision Windows restart boundary and a CEDE safety
 * checkpoint followed by a compatibility recheck. The restart method reads the persisted
 * operational state and chooses one branch: adjudicate whether a restart is needed, schedule it,
 * wait for a later boot, or verify after the boot. Each step that completes hands mission
 * ownership to an explicit successor step. Each engine call first awaits
 * WaitForEvbedexRunPermissionAsync with that step's name. Both entry methods return true only when
 * provisioning may move on; otherwise they leave a status message, a ContinueStageButton state and
 * the _resumePreProvisionRestartOnNextRun flag for the next run.
 */
using System;
using System.IO.Pipes;
using System.Text.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows.Interop;
using SyriLio.Platform.Engines.Compatibility;
using SyriLio.Platform.Engines.Licensing;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Engines.Provisioning;
using SyriLio.Platform.Engines.Recovery;
using SyriLio.Platform.Services;
using SyriLio.Platform.Views;
using SyriLio.Platform.Views.Provisioning;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.OwnerTrust;
namespace SyriLio.Platform
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true in exactly two cases: no restart is needed, or a completed restart has been
        /// verified. Both hand the mission to the "full Tune-Up" step. Every other outcome returns
        /// false after setting a hold status. When resumePreProvisionRestart is false, the method
        /// adjudicates the requirement; when it is true, it continues a restart already recorded in
        /// OperationalStateStore.
        /// </summary>
        private async Task<bool> ReconcilePreProvisionRestartBoundaryAsync(bool resumePreProvisionRestart, CancellationToken cancellationToken)
        {
            var engine = new PreProvisionRestartReconciliationEngine(App.OperationalStateStore);
            var startupState = App.OperationalStateStore.State;
            var restartRequestObserved = startupState.PreProvisionRestartRequestedBootNumber.HasValue;
            // A reboot counts as observed only when a requested boot number exists and the current
            // BootCount is greater than it. For example, a request at boot 7 is satisfied at
            // BootCount 8 but not at 7.
            var rebootObserved = startupState.PreProvisionRestartRequestedBootNumber is int requestedBootNumber
                && startupState.BootCount > requestedBootNumber;

            // This is the first-pass path, which asks the engine whether a restart is needed
            // before any restart state is armed.
            if (!resumePreProvisionRestart)
            {
                await WaitForEvbedexRunPermissionAsync("pre-provision restart requirement", cancellationToken);
                var requirement = await engine.AdjudicateRequirementAsync(cancellationToken);
                var preRestartStep = ProvisioningMissionCatalog.Resolve("pre-provision restart requirement");

                // A restart is not needed here, so the pre-restart step is closed as
                // AlreadySatisfied rather than Completed, and ownership passes straight to the
                // servicing step.
                if (requirement.Disposition == PreProvisionRestartDisposition.NotRequired
                    && requirement.SuccessorEligible)
                {
                    var windowsServicing = ProvisioningMissionCatalog.Resolve("full Tune-Up");
                    await App.MissionEngine.CompleteOwnedStepAsync(
                        preRestartStep,
                        windowsServicing,
                        EvbedexMissionStepResult.AlreadySatisfied(requirement.Detail),
                        cancellationToken);

                    // Both flags are cleared so the next run does not take the resume path or
                    // carry a stale restart witness into later steps.
                    _resumePreProvisionRestartOnNextRun = false;
                    _ca126PhysicalRestartWitnessVerified = false;

                    SetD2Status(
                        "Pre-Provision Readiness",
                        "No restart required",
                        requirement.Detail,
                        "Responsive • PR-0190 complete • PR-0300 is the legal successor");

                    return true;
                }

                if (requirement.Disposition == PreProvisionRestartDisposition.RestartRequired
                    && requirement.SuccessorEligible)
                {
                    // PR-0190 is engineering-complete at the moment the durable restart-required fact is recorded.
                    // Close its mission ownership first, then arm PR-0200 without opening an illegal PR-0210 span.
                    var controlledRestartStep = ProvisioningMissionCatalog.Resolve("pre-provision reboot boundary");
                    await App.MissionEngine.CompleteOwnedStepAsync(
                        preRestartStep,
                        controlledRestartStep,
                        EvbedexMissionStepResult.Completed(requirement.Detail),
                        cancellationToken);

                    // The restart is armed only after the PR-0190 step has been closed. The arm
                    // call persists the requirement together with the engine's evidence, and the
                    // flag set next sends the following run into the resume branches below.
                    await App.OperationalStateStore.ArmPreProvisionRestartAsync(
                        "PR-0200",
                        "PR-0190 is accepted; PR-0200 is the exact Owner-authorized restart handoff. " + requirement.Evidence,
                        cancellationToken);
                    _resumePreProvisionRestartOnNextRun = true;

                    SetD2Status(
                        "Restart Required",
                        "Windows restart required before SyriLio can continue",
                        "Save all current work, then select >. PR-0200 will perform the controlled restart and SyriLio will resume automatically afterward.",
                        "Gentle pause • PR-0190 complete • PR-0200 awaits Owner authorization");
                    // This is the one hold in this method that leaves the button enabled, because
                    // the Owner must press it to authorise the restart.
                    ContinueStageButton.Content = "SAVE WORK & RESTART  ▶";
                    ContinueStageButton.Tag = "Paused";
                    ContinueStageButton.IsEnabled = true;

                    return false;
                }

                // This branch catches any other disposition, or a result that is not
                // SuccessorEligible. The flag is still set, so the next run goes through the
                // resume branches instead of re-adjudicating. The button is disabled despite its
                // label.
                _resumePreProvisionRestartOnNextRun = true;

                SetD2Status(
                    "Pre-Provision Readiness",
                    "Restart requirement could not be adjudicated",
                    requirement.Detail,
                    "Hold • PR-0190 retains ownership • No provisioning successor admitted");
                ContinueStageButton.Content = "RECHECK RESTART STATE  ▶";
                ContinueStageButton.IsEnabled = false;

                return false;
            }

            // The resume path works from the state read here, so every branch below uses one
            // consistent snapshot of the restart fields.
            startupState = App.OperationalStateStore.State;
            restartRequestObserved = startupState.PreProvisionRestartRequestedBootNumber.HasValue;
            rebootObserved = startupState.PreProvisionRestartRequestedBootNumber is int observedRequestedBootNumber
                && startupState.BootCount > observedRequestedBootNumber;

            // A restart is required but no requested boot number is recorded yet, so the
            // controlled restart has not been dispatched and this branch schedules it.
            if (startupState.PreProvisionRestartRequired && !restartRequestObserved)
            {
                await WaitForEvbedexRunPermissionAsync("pre-provision reboot boundary", cancellationToken);

                var restartResult = await engine.ScheduleControlledRestartAsync(cancellationToken);

                // On a successful schedule, the restart step hands ownership to post-restart
                // verification. The flag stays true so that the run after the reboot reaches the
                // verification branch.
                if (restartResult.Disposition == PreProvisionRestartDisposition.RestartScheduled
                    && restartResult.SuccessorEligible)
                {
                    var controlledRestartStep = ProvisioningMissionCatalog.Resolve("pre-provision reboot boundary");
                    var postRestartVerificationStep = ProvisioningMissionCatalog.Resolve("post-restart pre-provision verification");
                    await App.MissionEngine.CompleteOwnedStepAsync(
                        controlledRestartStep,
                        postRestartVerificationStep,
                        EvbedexMissionStepResult.Completed(restartResult.Detail),
                        cancellationToken);

                    _resumePreProvisionRestartOnNextRun = true;

                    SetD2Status(
                        "Controlled Restart",
                        "Windows restart accepted",
                        "PR-0200 completed the Owner-authorized restart handoff. PR-0210 is the exact legal successor after the later physical boot.",
                        "Restarting • PR-0200 complete • PR-0210 pending physical boot");
                    ContinueStageButton.Content = "RESTARTING…";
                    ContinueStageButton.Tag = "Hold";
                    ContinueStageButton.IsEnabled = false;

                    return false;
                }

                // The dispatch failed or is not SuccessorEligible. The button is labelled for
                // retry but left disabled, and the resume flag is kept.
                _resumePreProvisionRestartOnNextRun = true;

                SetD2Status(
                    "Restart Required",
                    "Controlled restart could not be dispatched",
                    restartResult.Detail,
                    "Hold • PR-0200 retains restart handoff ownership");
                ContinueStageButton.Content = "RETRY RESTART  ▶";
                ContinueStageButton.IsEnabled = false;

                return false;
            }

            // The restart was requested but BootCount has not passed the requested boot, so the
            // machine has not physically restarted yet. The detail message reports both numbers.
            if (startupState.PreProvisionRestartRequired && restartRequestObserved && !rebootObserved)
            {
                _resumePreProvisionRestartOnNextRun = true;
                var detail = $"PR-0200 requested physical boot {startupState.PreProvisionRestartRequestedBootNumber}; current boot is {startupState.BootCount}. PR-0210 cannot run yet.";

                SetD2Status(
                    "Controlled Restart",
                    "Waiting for physical Windows restart",
                    detail,
                    "Protected • Later Boot required • No successor authority yet");
                ContinueStageButton.Content = "RESTART PENDING";
                ContinueStageButton.Tag = "Hold";
                ContinueStageButton.IsEnabled = false;

                return false;
            }

            if (startupState.PreProvisionRestartRequired && restartRequestObserved && rebootObserved)
            {
                // PR-0200 has been accepted by durable state and the physical
                // boundary has been crossed. CA-126 now owns independent
                // Windows servicing witnesses for this same setup
                // continuation before later PR-0210 mission state may open.
                var continuationTruth = PreSetupRestartGovernor.EvaluateContinuationTruth(
                    App.MissionEngine.Snapshot,
                    startupState,
                    OwnerExitTrustEvaluator.IsWindowsSetupCustodyActive(),
                    rebootObserved);

                // Two separate gates both block here. The message shows the preflight Summary when
                // boot-authority preflight is not eligible, and otherwise shows the continuation
                // governor's Reason.
                if (!App.StartupBootAuthorityPreflight.ReconciliationEligible || !continuationTruth.CanResume)
                {
                    _resumePreProvisionRestartOnNextRun = true;
                    SetD2Status(
                        "Post-Restart Verification",
                        "Restart continuation proof is incomplete",
                        App.StartupBootAuthorityPreflight.ReconciliationEligible
                            ? continuationTruth.Reason
                            : App.StartupBootAuthorityPreflight.Summary,
                        "Hold • Exact parked successor preserved • No guessed route");
                    ContinueStageButton.Content = "RESTART CONTINUATION HOLD";
                    ContinueStageButton.Tag = "Hold";
                    ContinueStageButton.IsEnabled = false;
                    return false;
                }

                await WaitForEvbedexRunPermissionAsync("post-restart pre-provision verification", cancellationToken);
                var verification = await engine.VerifyPostRestartBoundaryAsync(cancellationToken);
                // The witness flag follows the disposition alone. It can therefore be true even
                // when SuccessorEligible is false and the hold branch below is taken.
                _ca126PhysicalRestartWitnessVerified = verification.Disposition == PreProvisionRestartDisposition.Verified;

                if (verification.Disposition == PreProvisionRestartDisposition.Verified
                    && verification.SuccessorEligible)
                {
                    var postRestartVerificationStep = ProvisioningMissionCatalog.Resolve("post-restart pre-provision verification");
                    var windowsServicing = ProvisioningMissionCatalog.Resolve("full Tune-Up");
                    // Verification hands ownership to the "full Tune-Up" step, the same successor
                    // used by the no-restart branch, so both true returns leave the mission at the
                    // same point.
                    await App.MissionEngine.CompleteOwnedStepAsync(
                        postRestartVerificationStep,
                        windowsServicing,
                        EvbedexMissionStepResult.Completed(verification.Detail),
                        cancellationToken);

                    // The flag is cleared because the restart cycle is finished.
                    // _ca126PhysicalRestartWitnessVerified keeps the value set above.
                    _resumePreProvisionRestartOnNextRun = false;

                    SetD2Status(
                        "Post-Restart Verification",
                        "Restart verified • Windows servicing clear",
                        verification.Detail,
                        "Responsive • PR-0210 complete • PR-0300 is the legal successor");

                    return true;
                }

                // Verification did not pass, so PR-0210 keeps ownership and the next run repeats
                // this branch after the same reboot checks.
                _resumePreProvisionRestartOnNextRun = true;

                SetD2Status(
                    "Post-Restart Verification",
                    "Windows servicing is not yet clear",
                    verification.Detail,
                    "Hold • PR-0210 retains verification ownership");
                ContinueStageButton.Content = "SERVICING HOLD";
                ContinueStageButton.Tag = "Hold";
                ContinueStageButton.IsEnabled = false;

                return false;
            }

            // The method reaches this point when resume was requested but
            // PreProvisionRestartRequired is false in state. No successor is chosen.
            _resumePreProvisionRestartOnNextRun = true;

            SetD2Status(
                "Pre-Provision Restart Hold",
                "Restart handoff state is incomplete",
                "EVBEDEX preserved the restart evidence but could not prove whether PR-0200 or PR-0210 is the current legal destination.",
                "Protected • No guessed successor");
            ContinueStageButton.Content = "RESTART HANDOFF HOLD";
            ContinueStageButton.Tag = "Hold";
            ContinueStageButton.IsEnabled = false;

            return false;
        }

        /// <summary>
        /// Waits for run permission, creates and verifies the safety checkpoint while reporting
        /// progress, then returns the result of the compatibility recheck. It returns true only
        /// when both succeed.
        /// </summary>
        private async Task<bool> RunCedeSafetyCheckpointAndCompatibilityAsync(CancellationToken cancellationToken)
        {
            await WaitForEvbedexRunPermissionAsync("safety checkpoint creation", cancellationToken);

            SetD2Status(
                "Provisioning",
                "Creating EVBEDEX Safety Checkpoint",
                "EVBEDEX is establishing a verified recovery boundary before Microsoft tools begin.",
                "Responsive • CEDE safety systems active");

            ContinueStageButton.Content = "CREATING SAFETY CHECKPOINT…";

            // Fresh stage visualization for a fresh CEDE safety-checkpoint run.
            ProvisionStage.ResetCedeStatus();

            // Progress<T> posts callbacks to the synchronization context captured when it is
            // constructed. When this runs on the UI thread, the stage and status updates below
            // therefore run there, not on the engine's thread.
            var progress = new Progress<CedeProgressUpdate>(update =>
            {
                ProvisionStage.ApplyCedeProgress(update);
                SetD2Status(
                    "Provisioning",
                    update.Phase,
                    update.Detail,
                    update.IsFailure
                        ? "Responsive • CEDE attention required"
                        : "Responsive • CEDE active");
            });

            var checkpoint = await _cedeSafetyCheckpointEngine.CreateAndVerifyAsync(cancellationToken, progress);

            // The checkpoint failed. Unlike the restart holds, the retry button stays enabled, so
            // the Owner can rerun this method directly.
            if (!checkpoint.Success)
            {
                SetD2Status(
                    "Provisioning",
                    "Safety checkpoint requires attention",
                    checkpoint.Message,
                    "Responsive • Safe stop before Microsoft workflow");

                ContinueStageButton.Content = "RETRY SAFETY CHECKPOINT  ▶";
                ContinueStageButton.IsEnabled = true;
                return false;
            }

            SetD2Status(
                "Provisioning",
                "Safety checkpoint verified",
                checkpoint.Message,
                "Responsive • Recovery boundary verified");

            // A verified checkpoint is not enough on its own; the settings prepared during Scan
            // must still be present before the method returns true.
            return VerifyPreparedCompatibilityForProvisioning();
        }

        /// <summary>
        /// Only reads the current compatibility state through VerifyOnly and reports the result; it
        /// changes no settings. It returns false if the prepared settings are gone.
        /// </summary>
        private bool VerifyPreparedCompatibilityForProvisioning()
        {
            var result = _compatibilityContingencyEngine.VerifyOnly();

            if (!result.Success)
            {
                // If the engine supplies no ErrorMessage, a fixed explanation is shown instead.
                SetD2Status(
                    "Provisioning",
                    "Prepared compatibility state changed",
                    result.ErrorMessage ?? "The compatibility settings prepared during Scan are no longer present.",
                    "Responsive • Safe stop before Microsoft workflow");
                // The button is disabled because this state cannot be retried from here; the
                // prepared settings must be re-established through Scan.
                ContinueStageButton.Content = "BACK TO SCAN REQUIRED";
                ContinueStageButton.IsEnabled = false;
                return false;
            }

            // The Verified owner update is published only on the success path, so a failed recheck
            // leaves no reconciliation record from this method.
            PublishProvisioningOwnerUpdate(
                "Prepared Compatibility State Reconciled",
                "Prepared compatibility settings are still in place.",
                "Provision reconciled current registry evidence against the compatibility configuration established during Scan/Prepare; no compatibility mutation was performed here.",
                "PROVISION:COMPATIBILITY:RECONCILED",
                EngineeringOutcome.Verified);
            return true;
        }
    }
}
