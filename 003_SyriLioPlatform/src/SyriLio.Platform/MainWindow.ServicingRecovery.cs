/*
 * Resumes a provisioning mission that a Windows servicing restart interrupted just before Windows
 * Setup. The method first checks that the resume decision names PR-1700 and carries a Setup route.
 * It then checks owner admission again, re-proves the accepted ISO and runs a fresh Setup
 * preflight. Only after that does it advance the mission engine to the exact successor and let the
 * semantic automation engine reopen Setup. Every await shares the `_provisioningCancellation`
 * token, and `_provisioningPassRunning` blocks a second concurrent pass. Each outcome except the
 * in-flight running state leaves `ContinueStageButton` disabled with Tag "Hold", and the `finally`
 * block rebuilds the pause flags from the mission engine snapshot.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SyriLio.Platform.Engines;
using SyriLio.Platform.Engines.MediaAcquisition;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Engines.Provisioning;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Services;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.OwnerTrust;

namespace SyriLio.Platform
{
    public partial class MainWindow
    {
        /// <summary>
        /// Preconditions: if a provisioning pass is already running, the call returns with no
        /// effect. The decision must allow resume and name PR-1700 (case-insensitive) as its next
        /// successor, or `InvalidOperationException` is thrown. `isoPath` must be non-blank, or
        /// `ArgumentException` is thrown; beyond that check, `isoPath` is not used, and the media
        /// actually handed on comes from the re-proof below.
        /// </summary>
        private async Task RunPreSetupServicingRecoveryAsync(
            ProvisioningServicingInterruptionResumeDecision resumeDecision,
            string? isoPath)
        {
            if (_provisioningPassRunning)
                return;

            // The PR-1700 name check runs before the ISO path check, so a decision naming any
            // other successor throws even when the path is blank.
            if (!resumeDecision.CanResume || !string.Equals(
                resumeDecision.NextLegalSuccessorActionId,
                "PR-1700",
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "WP-09 A3 servicing recovery requires exact accepted PR-1600 -> PR-1700 authority.");
            }

            if (string.IsNullOrWhiteSpace(isoPath))
                throw new ArgumentException("Servicing recovery requires a re-proved Windows 11 ISO path.", nameof(isoPath));

            // A missing route is a hold, not an exception, so no Path A or Path B is chosen by
            // default.
            if (!resumeDecision.RecoveryRoute.HasValue)
            {
                // This return happens before `_provisioningPassRunning` is set, so the `finally`
                // cleanup below is neither needed nor reached.
                ContinueStageButton.Tag = "Hold";
                ContinueStageButton.IsEnabled = false;
                SetD2Status(
                    "Windows Setup Recovery Hold",
                    "Provisioning route is not durably established",
                    "Accepted PR-1600 and exact PR-1700 are present, but the servicing-recovery decision does not carry authoritative Setup-route evidence. EVBEDEX will not guess Path A or Path B.",
                    "Protected • Route evidence required");
                return;
            }

            var route = resumeDecision.RecoveryRoute.Value;
            // The catalog resolves the successor from a fixed boundary name plus the route,
            // independently of the resume decision, so the two sources can be checked against each
            // other.
            var exactSuccessor = ProvisioningMissionCatalog.Resolve(
                "Windows Setup launch boundary",
                route);

            // Both checks must pass. The catalog step must be PR-1700, and it must equal the
            // decision's successor id. For example, if route resolves PR-1700 but the decision
            // names pr-1700, the ids match because comparison ignores case; if the catalog
            // resolved any other step id, the message would show both ids.
            if (!string.Equals(
                    exactSuccessor.StepId,
                    "PR-1700",
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                exactSuccessor.StepId,
                resumeDecision.NextLegalSuccessorActionId,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Servicing-recovery route {route} resolved {exactSuccessor.StepId}, but durable authority admits {resumeDecision.NextLegalSuccessorActionId}.");
            }

            // From here on, the `finally` block is responsible for clearing the running flag and
            // the active-loop report, on every exit from the `try` that follows.
            _provisioningPassRunning = true;
            OwnerExitTrustEvaluator.ReportActiveAutomationLoop(true);
            _provisioningCancellation = new CancellationTokenSource();
            _evbedexPauseRequested = false;
            // The mission counts as paused while verification runs, with no pending pause request.
            // The button shows a verifying state and stays disabled.
            _evbedexPaused = true;
            ContinueStageButton.Tag = "Hold";
            ContinueStageButton.IsEnabled = false;
            ContinueStageButton.Content = "VERIFYING…";

            try
            {
                // Owner admission is resolved again here rather than trusting the caller's
                // decision. A failure returns without setting any new status, leaving the display
                // as it was, and the `finally` block still runs.
                if (!TryResolvePreSetupServicingRecoveryForOwnerAdmission(
                        out var freshDecision,
                        out var reproducedIsoPath) ||
                    !freshDecision.CanResume ||
                    string.IsNullOrWhiteSpace(reproducedIsoPath))
                {
                    return;
                }

                if (freshDecision.RecoveryRoute != route)
                {
                    SetD2Status(
                        "Windows Setup Recovery Hold",
                        "Provisioning route changed during Owner admission",
                        $"The servicing-recovery route changed from {route} to {freshDecision.RecoveryRoute?.ToString() ?? "<none>"}. EVBEDEX stopped before exact PR-1700 admission.",
                        "Protected • Route evidence changed • No successor admission");
                    ContinueStageButton.Content = "ROUTE RECOVERY HOLD";
                    ContinueStageButton.Tag = "Hold";
                    ContinueStageButton.IsEnabled = false;
                    return;
                }

                SetD2Status(
                    "Windows Setup Recovery",
                    "Re-proving accepted media and Windows servicing truth",
                    "EVBEDEX is proving the same ISO and the current Windows restart state again before exact PR-1700 may become Current. No media acquisition or PR-1600 replay is authorized by this recovery path.",
                    "Responsive • Same mission • Exact successor gate active");

                ProvisionStage.ShowProvisioningActivity(
                    "SYSTEM-SERVICING RECOVERY ACTIVE",
                    "EVBEDEX is reconstructing present-tense evidence before Windows Setup is allowed to resume.",
                    "✓ Accepted predecessor: PR-1600",
                    "✓ Exact parked successor: PR-1700",
                    "• Re-proving physical Windows 11 ISO",
                    "No earlier Provisioning action is replayed. Microsoft media acquisition remains outside this recovery contract.");

                // The re-proved `ManagedIsoPath`, not `isoPath` or the path from owner admission,
                // is the media passed to preflight and to Setup resume.
                var reproved = await _mctSemanticAutomationEngine.ReproveAcceptedMediaAsync(
                    _provisioningCancellation.Token);

                // Both conditions are required: the media must be admitted as reusable and must
                // have a non-blank managed path. Otherwise the pass holds before any successor is
                // touched.
                if (!reproved.ReusableMediaAdmitted || string.IsNullOrWhiteSpace(reproved.ManagedIsoPath))
                {
                    SetD2Status(
                        "Windows Setup Recovery Hold",
                        "Accepted media could not be re-proved",
                        reproved.Detail,
                        "Protected • No PR-1600 replay • No ~7 GB reacquisition");
                    ProvisionStage.ShowProvisioningActivity(
                        "SERVICING RECOVERY • MEDIA HOLD",
                        reproved.Detail,
                        $"✓ Same MissionId preserved",
                        "✓ PR-1600 remains accepted history",
                        "! Existing ISO was not physically re-proved",
                        "EVBEDEX stopped before PR-1700 and before any Microsoft media acquisition.");
                    ContinueStageButton.Content = "MEDIA RECOVERY HOLD";
                    ContinueStageButton.Tag = "Hold";
                    ContinueStageButton.IsEnabled = false;
                    return;
                }

                // The preflight runs against the freshly re-proved ISO and the captured route.
                var preflight = new WindowsSetupPreflightEngine(null).Run(reproved.ManagedIsoPath, route);

                if (!preflight.Success)
                {
                    // If Windows still needs a servicing restart, the interruption is recorded
                    // durably again and the pending recovery fields are cleared. The pass then
                    // parks, so the next restart starts a new recovery through the same path.
                    if (preflight.ServicingRestartRequired)
                    {
                        await App.OperationalStateStore.RecordPreSetupServicingInterruptionAsync(
                            route,
                            preflight.EngineeringDetail,
                            _provisioningCancellation.Token);

                        // The pause flags set here are overwritten by the mission snapshot in the
                        // `finally` block.
                        _evbedexPauseRequested = true;
                        _evbedexPaused = true;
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
                            "✓ Exact PR-1700 remains parked",
                            "• Save work and restart Windows",
                            "After restart SyriLio will re-prove this same ISO before PR-1700 can be admitted.");
                        ContinueStageButton.Content = "WINDOWS RESTART REQUIRED";
                        ContinueStageButton.Tag = "Hold";
                        ContinueStageButton.IsEnabled = false;
                        return;
                    }

                    // Any other preflight failure holds with the preflight message and records
                    // nothing.
                    SetD2Status(
                        "Windows Setup Recovery Hold",
                        "Fresh preflight did not clear",
                        preflight.Message,
                        "Protected • PR-1700 not admitted");
                    ContinueStageButton.Content = "SETUP PREFLIGHT HOLD";
                    ContinueStageButton.Tag = "Hold";
                    ContinueStageButton.IsEnabled = false;
                    return;
                }

                // The mission engine is moved onto the exact successor before the store records
                // recovery as satisfied and clears the resume requirement. If either store write
                // throws, the general catch handles it after the successor has already been
                // resumed.
                await App.MissionEngine.ResumeExactSuccessorAsync(
                    exactSuccessor,
                    _provisioningCancellation.Token);

                var mediaEvidence =
                    $"{preflight.EngineeringDetail}; ISO={reproved.ManagedIsoPath}; " +
                    $"SHA256={App.OperationalStateStore.State.MediaSha256 ?? "<none>"}; " +
                    $"LegacyLedgerBootProof={freshDecision.UsedLegacyLedgerBootProof}";

                await App.OperationalStateStore.RecordPreSetupServicingRecoverySatisfiedAsync(
                    mediaEvidence,
                    _provisioningCancellation.Token);
                await App.OperationalStateStore.ClearResumeRequirementAsync(
                    _provisioningCancellation.Token);

                // The pending recovery fields are cleared only after the durable records succeed.
                // Pause is released so mission steps can run.
                _pendingPreSetupServicingRecoveryStepId = null;
                _pendingPreSetupServicingRecoveryIsoPath = null;
                _evbedexPaused = false;
                _evbedexPauseRequested = false;
                _lastProvisioningHeartbeatUtc = DateTimeOffset.MinValue;
                // The heartbeat timer starts only after admission and is stopped in `finally`, so
                // it runs only while the resumed Setup work is in flight.
                _provisioningTelemetryHeartbeat.Start();
                // The button is enabled as a running control only while Setup resumes. Every
                // branch after the result, and the catch handlers, disable it again.
                ContinueStageButton.Tag = "Running";
                ContinueStageButton.IsEnabled = true;
                ContinueStageButton.Content = ">";

                SetD2Status(
                    "Windows Setup Recovery",
                    "Exact PR-1700 admitted",
                    "Windows servicing is clear and the accepted ISO is freshly re-proved. EVBEDEX is opening Windows Setup from that media without replaying PR-1600 or Microsoft media creation.",
                    "Responsive • Exact successor owned • WIE active");
                PublishProvisioningOwnerUpdate(
                    "System-Servicing Recovery Resumed",
                    "Windows servicing is clear. EVBEDEX admitted exact PR-1700 and is reopening Windows Setup from the accepted media.",
                    mediaEvidence,
                    "PROVISION:SERVICING_RECOVERY:PR1700_ADMITTED",
                    EngineeringOutcome.InProgress);

                // The lambda adapts the engine's three-argument step callback to
                // `ExecuteEvbedexMissionStepAsync`, adding the captured route, so each checkpoint
                // runs through the mission-step executor on the same route.
                var result = await _mctSemanticAutomationEngine.ResumePreSetupAfterServicingRestartAsync(
                    route,
                    reproved.ManagedIsoPath,
                    (checkpointName, operation, token) =>
                        ExecuteEvbedexMissionStepAsync(checkpointName, operation, token, route),
                    _provisioningCancellation.Token);

                // The result flags are checked in a fixed order (Success, commit uncertain, final
                // hold, route failure, generic hold), and the first one set decides the outcome.
                if (result.Success)
                {
                    // This is set only on success, and it marks that the Setup installation
                    // presentation is active.
                    _setupInstallationPresentationActive = true;

                    SetD2Status(
                        "Provisioning",
                        "Windows 11 installation verified",
                        "Exact PR-1700 recovery reused the accepted ISO, Windows Setup advanced through the proven final-install corridor, and WIE verified the Windows installation successor.",
                        "Protected • PR-9100 is the durable post-provision successor");
                    ProvisionStage.ShowProvisioningActivity(
                        "WINDOWS 11 INSTALLATION VERIFIED",
                        result.Message,
                        "✓ Servicing reboot and existing ISO re-proved",
                        "✓ PR-1700 resumed without PR-1600/MCT replay",
                        "✓ Windows installation successor verified",
                        "Windows now owns the installation/reboot transition. Post-provision network recovery remains governed by the proven PR-9xxx lane.");
                    ContinueStageButton.Content = "INSTALLATION STARTED";
                    ContinueStageButton.Tag = "Hold";
                    ContinueStageButton.IsEnabled = false;
                    return;
                }

                // In the uncertain commit case, the install was delivered but its successor was
                // not proven, so the pass holds without cleanup or failover.
                if (result.FinalInstallCommitUncertain)
                {
                    SetD2Status(
                        "Final Install Verification Hold",
                        "Install was delivered • successor not proven",
                        result.Message,
                        "Protected • UNCERTAIN • No cleanup/failover/successor admission");
                    ContinueStageButton.Content = "INSTALL VERIFY HOLD";
                    ContinueStageButton.Tag = "Hold";
                    ContinueStageButton.IsEnabled = false;
                    return;
                }

                if (result.FinalInstallHold)
                {
                    SetD2Status(
                        "Final Install Hold",
                        "Ready-to-Install authority preserved",
                        result.Message,
                        "Protected • No route failover or destructive cleanup");
                    ContinueStageButton.Content = "FINAL INSTALL HOLD";
                    ContinueStageButton.Tag = "Hold";
                    ContinueStageButton.IsEnabled = false;
                    return;
                }

                // A route failure is reported and held, and no alternate recovery route is
                // attempted here.
                if (result.RouteFailure)
                {
                    SetD2Status(
                        "Provisioning Recovery Hold",
                        "Recovered Setup route reported a pre-final failure",
                        result.Message,
                        "Protected • Route evidence preserved • No graph invention");
                    ProvisionStage.ShowProvisioningActivity(
                        "SERVICING RECOVERY • ROUTE HOLD",
                        result.Message,
                        $"✓ Accepted history preserved",
                        $"! {route} reported a route failure after exact PR-1700 recovery",
                        "○ No new recovery branch manufactured",
                        "The established route-failure evidence remains durable. This narrow servicing slice does not create a second failover graph.");
                    ContinueStageButton.Content = "ROUTE RECOVERY HOLD";
                    ContinueStageButton.Tag = "Hold";
                    ContinueStageButton.IsEnabled = false;
                    return;
                }

                // The fallback covers a failed result with none of the specific flags set.
                SetD2Status(
                    "Windows Setup Recovery Hold",
                    "Recovered Windows Setup needs attention",
                    result.Message,
                    "Protected • Mission state preserved");
                ContinueStageButton.Content = "SETUP RECOVERY HOLD";
                ContinueStageButton.Tag = "Hold";
                ContinueStageButton.IsEnabled = false;
            }
            catch (OperationCanceledException)
            {
                SetD2Status(
                    "Windows Setup Recovery",
                    "Servicing recovery cancelled",
                    "EVBEDEX cancelled the active reconstruction before claiming an unverified successor boundary.",
                    "Responsive • Mission evidence preserved");
                ContinueStageButton.Content = "SERVICING RECOVERY HOLD";
                ContinueStageButton.Tag = "Hold";
                ContinueStageButton.IsEnabled = false;
            }
            catch (Exception ex)
            {
                // The full exception text goes to the engineering narrative, while only
                // `ex.Message` reaches the owner-facing status below.
                EngineeringEventBus.Instance.Publish(new EngineeringEvent
                {
                    Engine = EngineeringEngine.ManagedMediaWorkspace,
                    Category = EngineeringCategory.Media,
                    Severity = EngineeringSeverity.Error,
                    Outcome = EngineeringOutcome.Failed,
                    Lifecycle = SystoryLifecycleState.Failed,
                    Title = "WP-09 A3 Servicing Recovery Stopped",
                    OwnerNarrative = "EVBEDEX stopped the servicing-reboot continuation before claiming an unverified successor.",
                    EngineeringNarrative = ex.ToString(),
                    MatrixNarrative = "PROVISION:SERVICING_RECOVERY:FAILED"
                });

                SetD2Status(
                    "Windows Setup Recovery Hold",
                    "Servicing recovery stopped",
                    ex.Message,
                    "Protected • Safe stop");
                ContinueStageButton.Content = "SERVICING RECOVERY HOLD";
                ContinueStageButton.Tag = "Hold";
                ContinueStageButton.IsEnabled = false;
            }
            finally
            {
                // This block runs after every path inside the `try`, including the early return
                // when owner admission fails.
                _provisioningTelemetryHeartbeat.Stop();
                _provisioningPassRunning = false;
                OwnerExitTrustEvaluator.ReportActiveAutomationLoop(false);

                // The local pause flags are rebuilt from the mission engine snapshot, replacing
                // whatever the `try` body set, so the UI follows the engine's state.
                var recoverySnapshot = App.MissionEngine.Snapshot;
                _evbedexPauseRequested = recoverySnapshot.PauseRequested;
                _evbedexPaused = recoverySnapshot.Status == EvbedexMissionStatus.Paused;
                // If the engine's next step is the post-provision network reset but Windows 11
                // provisioning is not yet verified in the store, the button stays on hold. In
                // every other case, command authority is recomputed from the general rules.
                if (string.Equals(
                        recoverySnapshot.NextStepId,
                        PostProvisionMissionCatalog.NetworkReset.StepId,
                        StringComparison.OrdinalIgnoreCase) &&
                    !App.OperationalStateStore.State.Windows11ProvisioningVerified)
                {
                    ContinueStageButton.Tag = "Hold";
                    ContinueStageButton.IsEnabled = false;
                }
                else
                {
                    RecomputeOwnerCommandAuthority();
                }
            }
        }
    }
}
