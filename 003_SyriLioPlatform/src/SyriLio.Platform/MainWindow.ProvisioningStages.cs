/*
 * Keeps live telemetry running during a provisioning pass, publishes owner-facing and
 * authorization events to the engineering event bus, and switches which provisioning stage panel
 * the window shows. ShowProvisioningStage is the stage-switching entry point: it stores the active
 * stage, refreshes the HUD story, calls UpdateStageStatus for the status text and display stage,
 * toggles panel visibility, and then sets the continue button's caption and tag. The heartbeat
 * tick stops its own timer once no pass is running; otherwise it calls EnsureTelemetryOnlineAsync
 * when instrumentation is down or its last snapshot is stale. RecordProvisioningAuthorization
 * writes to the current session before publishing, so its event carries the session's timestamp.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Evbedex;
using SyriLio.Platform.Evbedex.Continuity;
namespace SyriLio.Platform
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns without publishing anything when instrumentation is already running. Otherwise
        /// it publishes a Started warning, awaits StartAsync, and publishes a completion event.
        /// Exceptions from StartAsync are caught and published as a Failed event instead of being
        /// rethrown, so callers such as the heartbeat keep going. The reason text is used only
        /// inside the narratives.
        /// </summary>
        private async Task EnsureTelemetryOnlineAsync(string reason)
        {
            if (App.InstrumentationService.IsRunning)
            {
                return;
            }

            EngineeringEventBus.Instance.Publish(new EngineeringEvent
            {
                Engine = EngineeringEngine.Telemetry,
                Category = EngineeringCategory.Telemetry,
                Severity = EngineeringSeverity.Warning,
                Outcome = EngineeringOutcome.InProgress,
                Lifecycle = SystoryLifecycleState.Started,
                Title = "Telemetry Recovery Started",
                OwnerNarrative = "EVBEDEX is bringing live system monitoring online.",
                EngineeringNarrative = $"Instrumentation service was not running at {reason}; restart requested.",
                MatrixNarrative = $"TELEMETRY:RECOVERY:START Reason={reason}",
            });

            try
            {
                // Finishing StartAsync without an exception is not treated as success. IsRunning
                // is read again afterwards, so a service that still is not running is reported as
                // Unavailable rather than Completed.
                await App.InstrumentationService.StartAsync();
                EngineeringEventBus.Instance.Publish(new EngineeringEvent
                {
                    Engine = EngineeringEngine.Telemetry,
                    Category = EngineeringCategory.Telemetry,
                    Severity = EngineeringSeverity.Information,
                    Outcome = App.InstrumentationService.IsRunning ? EngineeringOutcome.Completed : EngineeringOutcome.Unavailable,
                    Lifecycle = App.InstrumentationService.IsRunning ? SystoryLifecycleState.Completed : SystoryLifecycleState.Unavailable,
                    Title = App.InstrumentationService.IsRunning ? "Telemetry Online" : "Telemetry Unavailable",
                    OwnerNarrative = App.InstrumentationService.IsRunning
                        ? "Live system monitoring is online."
                        : "EVBEDEX could not start live system monitoring.",
                    EngineeringNarrative = $"Instrumentation recovery completed. Running={App.InstrumentationService.IsRunning}.",
                    MatrixNarrative = $"TELEMETRY:RECOVERY:COMPLETE Running={App.InstrumentationService.IsRunning}",
                });
            }
            catch (Exception ex)
            {
                // The engineering narrative receives the full exception text, including its stack
                // trace, while the owner sees only the fixed message.
                EngineeringEventBus.Instance.Publish(new EngineeringEvent
                {
                    Engine = EngineeringEngine.Telemetry,
                    Category = EngineeringCategory.Telemetry,
                    Severity = EngineeringSeverity.Error,
                    Outcome = EngineeringOutcome.Failed,
                    Lifecycle = SystoryLifecycleState.Failed,
                    Title = "Telemetry Recovery Failed",
                    OwnerNarrative = "EVBEDEX could not restore live system monitoring.",
                    EngineeringNarrative = ex.ToString(),
                    MatrixNarrative = "TELEMETRY:RECOVERY:FAILED",
                });
            }
        }


        /// <summary>
        /// This is async void because it is an event handler. The awaited recovery handles start
        /// failures itself, so the tick does not see those exceptions.
        /// </summary>
        private async void ProvisioningTelemetryHeartbeat_Tick(object sender, EventArgs e)
        {
            // The timer stops itself here, so a pass that has ended needs no separate call to stop
            // the heartbeat.
            if (!_provisioningPassRunning)
            {
                _provisioningTelemetryHeartbeat.Stop();
                return;
            }

            // A MinValue timestamp means no snapshot has been recorded yet. Mapping it to
            // TimeSpan.MaxValue makes the staleness test below always trigger recovery in that
            // case.
            var snapshotAge = _lastTelemetrySnapshotUtc == DateTimeOffset.MinValue
                ? TimeSpan.MaxValue
                : DateTimeOffset.UtcNow - _lastTelemetrySnapshotUtc;

            // Recovery runs if the service is down or the snapshot is older than eight seconds.
            // For example, a snapshot from 10 s ago triggers recovery even while the service is
            // running, but one from 5 s ago with the service running does not.
            if (!App.InstrumentationService.IsRunning || snapshotAge > TimeSpan.FromSeconds(8))
            {
                await EnsureTelemetryOnlineAsync("Provisioning heartbeat");
            }

            // This is set after any recovery attempt, including one that published a failure, so
            // it records that the heartbeat ran, not that telemetry is healthy.
            _lastProvisioningHeartbeatUtc = DateTimeOffset.UtcNow;
        }
        /// <summary>
        /// Severity becomes Error only for a Failed outcome and Information for every other
        /// outcome. The lifecycle is derived from the outcome through EngineeringLifecyclePolicy,
        /// so callers supply only the outcome. Confidence is fixed at 1.0.
        /// </summary>
        private static void PublishProvisioningOwnerUpdate(string title, string ownerNarrative, string engineeringNarrative, string matrixNarrative, EngineeringOutcome outcome)
        {
            EngineeringEventBus.Instance.Publish(new EngineeringEvent
            {
                Engine = EngineeringEngine.ManagedMediaWorkspace,
                Category = EngineeringCategory.Media,
                Severity = outcome == EngineeringOutcome.Failed ? EngineeringSeverity.Error : EngineeringSeverity.Information,
                Outcome = outcome,
                Lifecycle = EngineeringLifecyclePolicy.FromOutcome(outcome),
                Title = title,
                OwnerNarrative = ownerNarrative,
                EngineeringNarrative = engineeringNarrative,
                MatrixNarrative = matrixNarrative,
                Confidence = 1.0
            });
        }

        /// <summary>
        /// Maps the known action ids AG-0100, AG-0110 and AG-0120 to specific semantic keys, and
        /// any other id to the generic observed key. The state change is always NotAuthorized to
        /// Authorized. The evidence string fills the engineering narrative, matrix narrative and
        /// details alike.
        /// </summary>
        private static void PublishOwnerAuthorizationEvent(string actionId, string title, string ownerNarrative, string evidence)
        {
            EngineeringEventBus.Instance.Publish(new EngineeringEvent
            {
                ActionId = actionId,
                EventSemanticKey = actionId switch
                {
                    "AG-0100" => "owner.authorization.license_verified",
                    "AG-0110" => "owner.authorization.terms_accepted",
                    "AG-0120" => "owner.authorization.automation_granted",
                    _ => "owner.authorization.observed"
                },
                Actor = SystoryActor.Owner,
                Target = "SyriLio Provisioning Authorization",
                PreviousState = "NotAuthorized",
                ResultingState = "Authorized",
                Engine = ResolveEngineeringEnum<EngineeringEngine>("EVBEDEX", "Platform", "TelemetryDiscovery"),
                Category = ResolveEngineeringEnum<EngineeringCategory>("Lifecycle", "Provisioning", "Security"),
                Severity = EngineeringSeverity.Verified,
                Outcome = EngineeringOutcome.Completed,
                Lifecycle = SystoryLifecycleState.Completed,
                Title = title,
                OwnerNarrative = ownerNarrative,
                EngineeringNarrative = evidence,
                MatrixNarrative = evidence,
                Details = evidence,
                Confidence = 1.0
            });
        }

        private static void RecordProvisioningAuthorization()
        {
            // The session is updated first so that its authorization timestamp exists before the
            // event is built.
            EngineeringEventBus.Instance.CurrentSession.RecordProvisioningAuthorization();
            // If the session still has no timestamp, the current UTC time is used instead. The "O"
            // round-trip format below keeps the full precision and the UTC marker in every
            // narrative.
            var utc = EngineeringEventBus.Instance.CurrentSession.ProvisioningAuthorizationUtc ?? DateTime.UtcNow;
            EngineeringEventBus.Instance.Publish(new EngineeringEvent
            {
                ActionId = "AG-0130",
                EventSemanticKey = "owner.authorization.provisioning_recorded",
                Actor = SystoryActor.Owner,
                Target = "Provisioning Mission",
                PreviousState = "AwaitingAuthorization",
                ResultingState = "Authorized",
                Engine = ResolveEngineeringEnum<EngineeringEngine>("EVBEDEX", "Platform", "TelemetryDiscovery"),
                Category = ResolveEngineeringEnum<EngineeringCategory>("Lifecycle", "Provisioning", "Security"),
                Severity = EngineeringSeverity.Verified,
                Outcome = EngineeringOutcome.Completed,
                Lifecycle = SystoryLifecycleState.Completed,
                Title = "Provisioning Authorization Recorded",
                OwnerNarrative = "Authorization received. EVBEDEX may now begin provisioning.",
                EngineeringNarrative = $"OWNER_AUTHORIZATION | PROVISIONING=AUTHORIZED | TIMESTAMP_UTC={utc:O}",
                MatrixNarrative = $"PROVISIONING_AUTHORIZATION AUTHORIZED=TRUE TIMESTAMP_UTC={utc:O}",
                Details = $"AUTHORIZED=TRUE\nTIMESTAMP_UTC={utc:O}",
                Confidence = 1.0
            });
        }

        /// <summary>
        /// Sets the four status strings and the mission display stage for a provisioning stage. A
        /// stage value with no matching case leaves the status unchanged.
        /// </summary>
        private void UpdateStageStatus(ProvisioningStage stage)
        {
            switch (stage)
            {
                case ProvisioningStage.Welcome:
                    // The Welcome text depends on the startup ready gate: once the gate is
                    // verified the mission is shown as ready, and before that a
                    // startup-in-progress message is shown.
                    if (_startupReadyGateVerified)
                    {
                        SetD2Status("Mission Ready", "Welcome to Provisioning Manager", ResolveWelcomeOwnerInstruction(), "Responsive • Standing by");
                    }
                    else
                    {
                        SetD2Status("Starting SyriLio", "Opening cockpit", "EVBEDEX is opening the SyriLio cockpit and beginning the verified startup sequence.", "Initializing • Startup in progress");
                    }
                    // Returning to Welcome resets the process ribbon, withdraws task-clock
                    // authorization and zeroes the stage stopwatch and elapsed text, so timing
                    // starts fresh on the next run.
                    SetProcessRibbon(0, 0);
                    _taskClockAuthorized = false;
                    _d2StageStopwatch.Reset();
                    CurrentElapsedText.Text = "00:00:00";
                    break;
                case ProvisioningStage.Scan:
                    SetD2Status("Assessment Running", "Verifying provisioning readiness", "EVBEDEX is currently scanning this computer to verify that it can be safely provisioned and preparing the resources required for Windows migration.", "Responsive • Assessment running");
                    SetDisplayStage(MissionDisplayStage.Scan, true);
                    break;
                case ProvisioningStage.Activate:
                    SetD2Status("Tier 1 Access", "Awaiting authorization", "Open Settings > Plans & Access to purchase Tier 1, or activate an existing license.", "Responsive • Owner action required");
                    SetDisplayStage(MissionDisplayStage.Activate, true);
                    break;
                // Terms and Checklist both map to the Agreements display stage, so the Agreements
                // duration shown at completion covers both steps.
                case ProvisioningStage.Terms:
                    SetD2Status("Authorization", "Reviewing mission authorization", "Review and accept the provisioning terms.", "Responsive • Owner action required");
                    SetDisplayStage(MissionDisplayStage.Agreements, true);
                    break;
                case ProvisioningStage.Checklist:
                    SetD2Status("Authorization", "Awaiting authorization", "Authorize EVBEDEX to begin provisioning.", "Responsive • Owner action required");
                    SetDisplayStage(MissionDisplayStage.Agreements, true);
                    break;
                case ProvisioningStage.Provision:
                    var operationalState = App.OperationalStateStore.State;
                    var engineSnapshot = App.MissionEngine.Snapshot;

                    // The restart-check wording appears only when the operational state requires a
                    // pre-provision restart and this is a fresh owner launch. A required restart
                    // during a non-fresh launch falls through to the standard ready text.
                    if (operationalState.PreProvisionRestartRequired && IsFreshProvisionOwnerLaunch(engineSnapshot, operationalState))
                    {
                        SetD2Status("Provisioning", "Ready to begin • Windows restart check first", "Preparation and authorization are complete. Scan observed unfinished Windows servicing. Select > to let PR-0190 freshly verify the restart requirement before any provisioning work begins.", "Responsive • Awaiting owner launch • Restart check pending");
                    }
                    else
                    {
                        SetD2Status("Provisioning", "Ready to begin Windows 11 provisioning", "Preparation and authorization are complete. Select > when you are ready for EVBEDEX to begin the automated provisioning mission.", "Responsive • Awaiting owner launch");
                    }
                    SetDisplayStage(MissionDisplayStage.Provision, true);
                    break;
                case ProvisioningStage.Complete:
                    SetD2Status("Mission Complete", "Windows 11 provisioning complete", "Windows 11 • Restart Verified • Network Restored", "Responsive • Mission complete");
                    SetDisplayStage(MissionDisplayStage.Complete, true);
                    break;
            }
        }

        /// <summary>
        /// Update order matters here: the active stage is stored before the HUD refresh and status
        /// update, and owner command authority is recomputed last, after all visibility and button
        /// changes.
        /// </summary>
        private void ShowProvisioningStage(ProvisioningStage stage)
        {
            _activeProvisioningStage = stage;
            RefreshProvisionHudStageStory();
            UpdateStageStatus(stage);
            if (stage == ProvisioningStage.Complete)
            {
                // The first timing slot adds the Scan and Details durations together, the fifth
                // slot is always zero, and the last slot is the whole mission stopwatch.
                CompleteStage.SetTimingSummary(
                    GetStageDuration(MissionDisplayStage.Scan) + GetStageDuration(MissionDisplayStage.Details),
                    GetStageDuration(MissionDisplayStage.Activate),
                    GetStageDuration(MissionDisplayStage.Agreements),
                    GetStageDuration(MissionDisplayStage.Provision),
                    TimeSpan.Zero,
                    _missionStopwatch.Elapsed);
            }
            // Welcome shows the normal workspace and hides the stage host. Every other stage does
            // the reverse, and exactly one stage panel is then made visible.
            NormalWorkspaceView.Visibility = stage == ProvisioningStage.Welcome ? Visibility.Visible : Visibility.Collapsed;
            ProvisioningStageHost.Visibility = stage == ProvisioningStage.Welcome ? Visibility.Collapsed : Visibility.Visible;
            ScanStage.Visibility = stage == ProvisioningStage.Scan ? Visibility.Visible : Visibility.Collapsed;
            ActivateStage.Visibility = stage == ProvisioningStage.Activate ? Visibility.Visible : Visibility.Collapsed;
            TermsStage.Visibility = stage == ProvisioningStage.Terms ? Visibility.Visible : Visibility.Collapsed;
            ChecklistStage.Visibility = stage == ProvisioningStage.Checklist ? Visibility.Visible : Visibility.Collapsed;
            ProvisionStage.Visibility = stage == ProvisioningStage.Provision ? Visibility.Visible : Visibility.Collapsed;

            // The engine is treated as owning the mission surface while it is running, paused, or
            // has a pause requested.
            var engineStatus = App.MissionEngine.Snapshot.Status;
            var engineOwnsMissionSurface =
                engineStatus == EvbedexMissionStatus.Running ||
                engineStatus == EvbedexMissionStatus.Paused ||
                engineStatus == EvbedexMissionStatus.PauseRequested;

            // The ready state appears only when no pass is running and nothing is pending resume,
            // meaning no exact pre-setup step id and no pre-provision restart to resume.
            if (stage == ProvisioningStage.Provision &&
                !_provisioningPassRunning &&
                string.IsNullOrWhiteSpace(_pendingExactPreSetupResumeStepId) &&
                !_resumePreProvisionRestartOnNextRun)
            {
                ProvisionStage.ShowReadyState();
            }
            else if (stage == ProvisioningStage.Provision && (engineOwnsMissionSurface || !string.IsNullOrWhiteSpace(_pendingExactPreSetupResumeStepId) || _resumePreProvisionRestartOnNextRun))
            {
                RenderMissionWorkspace(App.MissionEngine.Snapshot);
            }
            CompleteStage.Visibility = stage == ProvisioningStage.Complete ? Visibility.Visible : Visibility.Collapsed;
            // Going back is blocked on Welcome, where there is no earlier stage, and while a pass
            // is running.
            BackStageButton.IsEnabled = stage != ProvisioningStage.Welcome && !_provisioningPassRunning;
            ContinueStageButton.Content = stage switch
            {
                ProvisioningStage.Terms => "ACCEPT & CONTINUE  ▶",
                ProvisioningStage.Checklist => "AUTHORIZE & BEGIN PROVISIONING  ▶",
                ProvisioningStage.Provision => "BEGIN PROVISIONING  ▶",
                ProvisioningStage.Complete => "MISSION COMPLETE",
                _ => "CONTINUE  ▶"
            };
            // "StartupHold" is produced only on Welcome before the startup gate is verified. Every
            // other stage except Complete is tagged "Ready".
            ContinueStageButton.Tag = stage switch
            {
                ProvisioningStage.Welcome => _startupReadyGateVerified ? "Ready" : "StartupHold",
                ProvisioningStage.Complete => "Complete",
                _ => "Ready"
            };
            RecomputeOwnerCommandAuthority();
        }
    }
}
