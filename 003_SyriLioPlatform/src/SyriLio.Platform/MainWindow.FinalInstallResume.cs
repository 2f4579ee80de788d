/*
 * Resumes a provisioning mission at its final-install stage from a resume decision, then drives
 * Windows Setup to a verified installation or to a hold. The decision and the durable route are
 * checked first. The successor id is mapped to a checkpoint name and resolved through the mission
 * catalog, which must give back the same id. One of three mission-engine re-entry paths runs:
 * same-owner recovery, migration from the PR-2400 boundary, or a plain exact-successor resume. The
 * semantic automation engine's result then picks the success, uncertain or hold presentation. The
 * running and pause fields are claimed on entry and re-derived in finally from the mission
 * snapshot.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using SyriLio.Platform.Views.Provisioning;
using WinForms = System.Windows.Forms;
using Media = System.Windows.Media;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using SyriLio.Platform.Services;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Engines.MediaAcquisition;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.OwnerTrust;

namespace SyriLio.Platform
{
    public partial class MainWindow : Window
    {
        private async Task RunFinalInstallResumeAsync(ProvisioningFinalInstallResumeDecision resumeDecision)
        {
            // Re-entrancy guard: a second call while a pass is running returns quietly, without
            // changing the button or the status.
            if (_provisioningPassRunning) return;
            // These checks sit outside the try, so their exceptions reach the caller before any
            // running or pause flag has been set.
            if (!resumeDecision.CanResume || string.IsNullOrWhiteSpace(resumeDecision.NextLegalSuccessorActionId))
                throw new InvalidOperationException("WP-07 D1 final-install resume requires an accepted exact successor decision.");

            ProvisioningRoute? activeRoute = App.OperationalStateStore.State.ActiveRoute;
            // With no durable route the method holds the button and returns, rather than picking a
            // Setup route itself.
            if (!activeRoute.HasValue)
            {
                ContinueStageButton.Tag = "Hold";
                ContinueStageButton.IsEnabled = false;
                SetD2Status("Final Install Resume Hold", "Provisioning route is not durably established", "The accepted PR-2400/PR-2500 boundary exists, but Operational State does not identify the authoritative Setup route. EVBEDEX will not guess Path A or Path B.", "Protected • Route evidence required");
                return;
            }
            ProvisioningRoute route = activeRoute.Value;

            // Only PR-2500 and PR-2600 are admitted. For example, "PR-2600" becomes "final Windows
            // installation"; any other id throws before the pass is claimed.
            string checkpointAction = resumeDecision.NextLegalSuccessorActionId switch
            {
                "PR-2500" => "pre-install network isolation",
                "PR-2600" => "final Windows installation",
                _ => throw new InvalidOperationException("WP-07 D1 does not admit final-install successor " + resumeDecision.NextLegalSuccessorActionId + ".")
            };

            // The resolved step must match the decision's successor id, compared
            // case-insensitively. If the catalog gives a different id for this route, the method
            // throws instead of running a step the durable record did not admit.
            EvbedexMissionStepIdentity exactSuccessor = ProvisioningMissionCatalog.Resolve(checkpointAction, route);
            if (!string.Equals(exactSuccessor.StepId, resumeDecision.NextLegalSuccessorActionId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Final-install checkpoint '{checkpointAction}' resolved {exactSuccessor.StepId}, but durable authority admits {resumeDecision.NextLegalSuccessorActionId}.");

            // From here the pass is claimed. Every exit path below passes through the finally
            // block, which releases the running flag and the automation-loop report.
            _provisioningPassRunning = true;
            OwnerExitTrustEvaluator.ReportActiveAutomationLoop(true);
            // A new token source is created for each pass. All awaited work below shares its
            // token, so a cancellation surfaces as the OperationCanceledException handled further
            // down.
            _provisioningCancellation = new CancellationTokenSource();
            _evbedexPauseRequested = false;
            _evbedexPaused = false;
            ContinueStageButton.Tag = "Running";
            ContinueStageButton.IsEnabled = true;
            ContinueStageButton.Content = "REACQUIRING SETUP…";

            try
            {
                // The three branches exclude each other. If RecoverExistingCurrentOwner and
                // NeedsSuccessorReconciliation are both set, same-owner recovery wins.
                if (resumeDecision.RecoverExistingCurrentOwner)
                {
                    // Same-owner process-custody recovery: the interrupted canonical
                    // successor remains Current. Prove its most recent legal tree was still pre-
                    // disruption, then re-enter that owner once. Never replay accepted predecessors
                    // and never create a second successor authority record.
                    NetworkIsolationEngine iso = new NetworkIsolationEngine(App.OperationalStateStore);
                    // The mission snapshot's StepStartedUtc marks when the interrupted attempt
                    // began, and it is passed to the assessment as that attempt's starting point.
                    InterruptedPr2500RecoveryAssessment assessment = await iso.AssessInterruptedPr2500RecoveryAsync(
                        App.MissionEngine.Snapshot.StepStartedUtc,
                        _provisioningCancellation.Token);
                    // A refused retry returns from inside the try before the resume requirement is
                    // cleared, so the pending resume stays durable for a later pass.
                    if (!assessment.SafeToRetry)
                    {
                        SetD2Status(
                            "Final Install Resume Hold",
                            "Interrupted PR-2500 is no longer safely recoverable",
                            assessment.Detail,
                            "Protected • Same-owner replay refused");
                        ContinueStageButton.Content = "FINAL INSTALL HOLD";
                        ContinueStageButton.Tag = "Hold";
                        ContinueStageButton.IsEnabled = false;
                        return;
                    }

                    // The assessment detail is recorded with the re-entry, as the evidence for
                    // re-entering the same Current owner.
                    await App.MissionEngine.RecordCurrentOwnerProcessReentryAsync(
                        exactSuccessor,
                        assessment.Detail,
                        _provisioningCancellation.Token);
                }
                else if (resumeDecision.NeedsSuccessorReconciliation)
                {
                    // This is the only pre-D1 graph-version crossing currently admitted.
                    // Bind the exact timestamped PR-2400 boundary to the one registered
                    // current-graph successor. Do NOT replay the accepted predecessor.
                    // Do NOT let auto-advance invent a second path. This is a durable
                    // migration from documented accepted boundary to current canonical authority.
                    const string migrationPredecessor = "PR-2400";
                    await App.MissionEngine.ResumeDeterministicSuccessorAfterGraphMigrationAsync(
                        migrationPredecessor,
                        exactSuccessor,
                        "WP-07 D1 canonical final-install graph migration",
                        _provisioningCancellation.Token);
                }
                else
                {
                    // This is the plain path: the decision needs neither owner recovery nor graph
                    // reconciliation.
                    await App.MissionEngine.ResumeExactSuccessorAsync(exactSuccessor, _provisioningCancellation.Token);
                }
                // The requirement is cleared only after a re-entry branch completes without
                // throwing. If a branch throws, the durable requirement stays in place.
                await App.OperationalStateStore.ClearResumeRequirementAsync(_provisioningCancellation.Token);
                // The pending resume fields are reset only after the durable requirement has been
                // cleared.
                _pendingFinalInstallResumeStepId = null;
                _pendingInterruptedPr2500RecoverySafe = false;
                _pendingInterruptedPr2500RecoveryReason = null;
                // New process custody starts unpaused.
                _evbedexPaused = false;
                _evbedexPauseRequested = false;
                // Resetting the last heartbeat time before the timer starts keeps a timestamp from
                // an earlier pass out of this one.
                _lastProvisioningHeartbeatUtc = DateTimeOffset.MinValue;
                _provisioningTelemetryHeartbeat.Start();
                // The detail text follows the same precedence as the branch above: owner recovery
                // first, then reconciliation, then plain resume.
                SetD2Status(
                    "Final Install Corridor",
                    resumeDecision.RecoverExistingCurrentOwner
                        ? exactSuccessor.StepId + " process custody reacquired"
                        : exactSuccessor.StepId + " admitted",
                    resumeDecision.RecoverExistingCurrentOwner
                        ? "The same durable Current owner " + exactSuccessor.StepId + " was re-entered after present-tense evidence proved the interrupted attempt remained pre-disruption. No predecessor was replayed and no successor authority was manufactured."
                        : resumeDecision.NeedsSuccessorReconciliation
                            ? "The documented pre-D1 PR-2400 road-end was explicitly reconciled to the one registered successor. EVBEDEX is rebuilding only live Windows Setup presentation; accepted numbered history will not replay."
                            : "The exact parked successor " + exactSuccessor.StepId + " is admitted. EVBEDEX is rebuilding only the live Windows Setup presentation required to continue.",
                    "Responsive • WIE + Mission authority active");

                // The third progress line depends on the successor. PR-2500 still has network
                // isolation ahead of it, while PR-2600 starts after isolation.
                ProvisionStage.ShowProvisioningActivity(
                    exactSuccessor.StepId + " • FINAL-INSTALL CORRIDOR",
                    "EVBEDEX is reacquiring Windows Setup from current reality before any disruptive action is allowed.",
                    "✓ Accepted predecessor: " + resumeDecision.LastAcceptedPredecessorActionId,
                    "• Current owner: " + exactSuccessor.StepId,
                    exactSuccessor.StepId == "PR-2500"
                        ? "○ Fresh Ready target → verified network isolation → PR-2600"
                        : "○ Fresh post-isolation Install target → verified Windows successor",
                    "No earlier Provisioning action will replay. WIE must write every relevant window observation and verification receipt.");
                // The detail string is a semicolon-separated key=value record, for example
                // "Route=…; Predecessor=PR-2400; ExactSuccessor=PR-2500; GraphReconciliation=True;
                // CurrentOwnerReentry=False."
                PublishProvisioningOwnerUpdate(
                    "Final Install Corridor Resumed",
                    "EVBEDEX admitted " + exactSuccessor.StepId + " and is reconstructing only the live Windows Setup presentation required to continue.",
                    $"Route={route}; Predecessor={resumeDecision.LastAcceptedPredecessorActionId}; ExactSuccessor={exactSuccessor.StepId}; GraphReconciliation={resumeDecision.NeedsSuccessorReconciliation}; CurrentOwnerReentry={resumeDecision.RecoverExistingCurrentOwner}.",
                    "PROVISION:FINAL_INSTALL:RESUMED",
                    EngineeringOutcome.InProgress);

                // The lambda hands each checkpoint the automation engine reaches back to
                // ExecuteEvbedexMissionStepAsync, with the route captured. Mission steps inside
                // the corridor therefore run through the same executor as the rest of
                // provisioning.
                MctAutomationResult finalInstall = await _mctSemanticAutomationEngine.ResumeFinalInstallCorridorAsync(
                    route,
                    exactSuccessor.StepId,
                    (checkpointName, operation, token) => ExecuteEvbedexMissionStepAsync(
                        checkpointName,
                        operation,
                        token,
                        route),
                    _provisioningCancellation.Token);

                // Success is tested before FinalInstallCommitUncertain, so a result carrying both
                // flags is treated as success.
                if (finalInstall.Success)
                {
                    // This flag is set only here, once the installation successor has been
                    // verified.
                    _setupInstallationPresentationActive = true;
                    SetD2Status(
                        "Provisioning",
                        "Windows 11 installation verified",
                        "PR-2600 delivered the exact Install interaction and WIE verified the Windows installation successor. Windows now owns the installation/reboot transition.",
                        "Protected • PR-9100 is the durable post-provision successor");
                    ProvisionStage.ShowProvisioningActivity(
                        "WINDOWS 11 INSTALLATION VERIFIED",
                        finalInstall.Message,
                        "✓ PR-2500 network isolation verified",
                        "✓ PR-2600 Windows installation successor verified",
                        "○ PR-9100 parked for post-provision network recovery after Windows transition",
                        "CLICK != INSTALLATION. VERIFIED WINDOWS SUCCESSOR = INSTALLATION.");
                    ContinueStageButton.Content = "INSTALLATION STARTED";
                    ContinueStageButton.Tag = "Hold";
                    ContinueStageButton.IsEnabled = false;
                    return;
                }

                // Uncertain means the Install interaction was delivered but its successor was not
                // proven. The button is held, and no cleanup or successor admission follows.
                if (finalInstall.FinalInstallCommitUncertain)
                {
                    SetD2Status(
                        "Final Install Verification Hold",
                        "Install was delivered • successor not proven",
                        finalInstall.Message,
                        "Protected • UNCERTAIN • No cleanup/failover/successor admission");
                    ProvisionStage.ShowProvisioningActivity(
                        "PR-2600 • INSTALLATION STATE UNCERTAIN",
                        finalInstall.Message,
                        "✓ Exact Install interaction was delivered",
                        "! WIE did not prove the expected Windows installation successor",
                        "○ No successor admitted",
                        "EVBEDEX preserved the evidence boundary and will not close Setup, unmount media, fail over routes, or claim installation success without proof.");
                    ContinueStageButton.Content = "INSTALL VERIFY HOLD";
                    ContinueStageButton.Tag = "Hold";
                    ContinueStageButton.IsEnabled = false;
                    return;
                }

                // This is the fallback for a result that is neither successful nor uncertain. The
                // method shows a generic hold with the result's message, and mission state is left
                // as it is.
                SetD2Status("Final Install Resume Hold", "Final-install acceptance contract not satisfied", finalInstall.Message, "Protected • Mission state preserved");
                ProvisionStage.ShowProvisioningActivity("FINAL-INSTALL CORRIDOR NEEDS ATTENTION", finalInstall.Message, "✓ Accepted mission history preserved", "! " + exactSuccessor.StepId + " could not satisfy its current evidence contract", "○ No unverified successor admitted", "EVBEDEX stopped before claiming a boundary that current reality did not prove.");
                ContinueStageButton.Content = "FINAL INSTALL HOLD";
                ContinueStageButton.Tag = "Hold";
                ContinueStageButton.IsEnabled = false;
                return;
            }
            catch (ProvisioningSafePauseYieldException pauseYield)
            {
                // The step id comes from the exception's own resume decision, which may differ
                // from the decision passed in. That lets a later resume target the boundary
                // actually reached.
                _pendingFinalInstallResumeStepId = pauseYield.ResumeDecision.NextLegalSuccessorActionId;
                SetD2Status(
                    "Provisioning Paused",
                    "Safe final-install boundary • " + pauseYield.ResumeDecision.NextLegalSuccessorActionId,
                    pauseYield.ResumeDecision.LastAcceptedPredecessorActionId + " is durably accepted. SyriLio process custody may be released and the mission can later resume exactly " + pauseYield.ResumeDecision.NextLegalSuccessorActionId + ".",
                    "Responsive • Exact final-install successor secured");
                // Unlike the hold paths, a pause leaves the button enabled under the Paused tag,
                // though the finally block below can still change this.
                ContinueStageButton.Content = ">";
                ContinueStageButton.Tag = "Paused";
                ContinueStageButton.IsEnabled = true;
                return;
            }
            catch (OperationCanceledException)
            {
                // A cancellation shows a responsive hold and records no new accepted boundary.
                SetD2Status("Final Install Resume", "Final-install corridor cancelled", "EVBEDEX cancelled the active reconstruction before claiming a new accepted boundary.", "Responsive • Mission evidence preserved");
                ContinueStageButton.Content = "FINAL INSTALL HOLD";
                ContinueStageButton.Tag = "Hold";
                ContinueStageButton.IsEnabled = false;
                return;
            }
            catch (Exception ex)
            {
                // The full exception text goes into the engineering event, while the status shows
                // only ex.Message.
                EngineeringEventBus.Instance.Publish(new EngineeringEvent { Engine = EngineeringEngine.ManagedMediaWorkspace, Category = EngineeringCategory.Media, Severity = EngineeringSeverity.Error, Outcome = EngineeringOutcome.Failed, Lifecycle = SystoryLifecycleState.Failed, Title = "WP-07 D1 Final-Install Resume Stopped", OwnerNarrative = "EVBEDEX stopped the final-install continuation before claiming an unverified successor.", EngineeringNarrative = ex.ToString(), MatrixNarrative = "PROVISION:FINAL_INSTALL:RESUME_FAILED" });
                SetD2Status("Final Install Resume Hold", "Final-install continuation stopped", ex.Message, "Protected • Safe stop");
                ContinueStageButton.Content = "FINAL INSTALL HOLD";
                ContinueStageButton.Tag = "Hold";
                ContinueStageButton.IsEnabled = false;
                return;
            }
            finally
            {
                // This block runs after the catch blocks and after every early return, so the
                // button state it sets overrides theirs.
                _provisioningTelemetryHeartbeat.Stop();
                _provisioningPassRunning = false;
                OwnerExitTrustEvaluator.ReportActiveAutomationLoop(false);
                EvbedexMissionSnapshot finalState = App.MissionEngine.Snapshot;
                // The pause flags are re-derived from the mission snapshot, replacing the values
                // set when the pass started and after re-entry.
                _evbedexPauseRequested = finalState.PauseRequested;
                _evbedexPaused = finalState.Status == EvbedexMissionStatus.Paused;
                // The button stays disabled while the next step is the post-provision network
                // reset and Windows 11 provisioning is not yet verified. Otherwise command
                // authority is recomputed.
                if (string.Equals(finalState.NextStepId, PostProvisionMissionCatalog.NetworkReset.StepId, StringComparison.OrdinalIgnoreCase)
                    && !App.OperationalStateStore.State.Windows11ProvisioningVerified)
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
