/*
 * Decides whether the owner's Continue command may be offered during provisioning. It also runs
 * the Pre-Setup Restart Governor's owner action and its button and status display, watches live AC
 * power to hold and resume the mission, and runs the startup sequence that fades into the
 * workspace. Admission reads App.OperationalStateStore.State, App.MissionEngine.Snapshot, the
 * startup preflight results and pending step-id fields shared with the rest of MainWindow. The
 * power timer takes a snapshot, repaints the power labels, turns AC edges into a hold or a resume,
 * and then recomputes owner command authority. Power events are appended as JSON lines under
 * RuntimePaths.Systory.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Engines.Provisioning;
using SyriLio.Platform.Runtime;
using SyriLio.Platform.Services;
using SyriLio.Platform.Evbedex.Boot;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.HardwareTruth;
using SyriLio.Platform.Evbedex.OwnerTrust;
using SyriLio.Platform.Evbedex.Power;
using WinForms = System.Windows.Forms;
using WpfApplication = System.Windows.Application;

namespace SyriLio.Platform;

public partial class MainWindow : Window
{
    /// <summary>
    /// The checks run in a fixed order and the first branch that applies decides, because every
    /// branch returns. The order is: post-provision assurance, the network-reset step before
    /// verified Windows 11, a pending Servicing restart, an active Restart Governor, interrupted
    /// media recovery, final-install resume, Pre-Provision restart, exact Pre-Setup resume, and
    /// finally the next-run Pre-Provision restart flag. A false inside a branch never falls through
    /// to the later, more permissive checks.
    /// </summary>
    private bool ResolveProvisionOwnerAdmissionAvailability()
    {
        ProvisioningResumeDecision startupResume = App.StartupProvisioningResumeDecision;
        // While the startup resume decision demands post-provision assurance, no owner action is
        // admitted, whatever the later state says.
        if (startupResume.PostProvisionAssuranceRequired)
        {
            return false;
        }


        var mission = App.MissionEngine.Snapshot;
        // The network-reset step id, matched case-insensitively, stays blocked until Windows 11
        // provisioning is recorded as verified.
        if (string.Equals(mission.NextStepId, PostProvisionMissionCatalog.NetworkReset.StepId, StringComparison.OrdinalIgnoreCase)
            && !App.OperationalStateStore.State.Windows11ProvisioningVerified)
        {
            return false;
        }

        EvbedexOperationalState state = App.OperationalStateStore.State;

        // A physically scheduled Servicing restart belongs to a later boot. Do not let the
        // machine appear ready before that later boot is proven.
        if (state.PreSetupServicingRestartRequired
            && state.PreSetupServicingRestartObservedBootNumber is int servicingBootRestartedFor
            && state.BootCount <= servicingBootRestartedFor)
        {
            // Worked example: a restart recorded for boot 7 keeps admission off while BootCount is
            // 7 or lower, and releases it from boot 8 on. When no boot number was recorded, this
            // check is skipped entirely.
            return false;
        }

        // While EVBEDEX owns the Pre-Setup restart lifecycle, the only available owner action
        // is the single Restart Governor command.
        if (state.PreSetupRestartGovernorActive)
        {
            // A governor whose stored continuation no longer validates refuses admission before
            // its phase is consulted. The failure reason is discarded here; it is only recorded
            // when the owner actually acts.
            if (!TryValidatePreSetupRestartGovernorCursor(
                    state.PreSetupRestartGovernorContinuationStepId,
                    out _))
            {
                return false;
            }

            // Only AwaitingOwnerRestart enables the command outright. ReadyToResume also needs
            // reconciled boot authority, and RestartScheduled, Hold or an unknown phase keeps it
            // disabled.
            return state.PreSetupRestartGovernorPhase switch
            {
                PreSetupRestartGovernorPhase.AwaitingOwnerRestart => true,
                PreSetupRestartGovernorPhase.RestartScheduled => false,
                PreSetupRestartGovernorPhase.ReadyToResume => App.StartupBootAuthorityPreflight.ReconciliationEligible,
                PreSetupRestartGovernorPhase.Hold => false,
                _ => false
            };
        }

        // Interrupted Pre-Setup media recovery is mandatory too: the original powered-down
        // action must not receive a competing normal mission launch.
        if (!string.IsNullOrWhiteSpace(_pendingPreSetupServicingRecoveryStepId))
        {
            // Media recovery never proceeds on an unreconciled boot, even if the media itself
            // would check out.
            if (!App.StartupBootAuthorityPreflight.ReconciliationEligible)
            {
                return false;
            }

            // The recovery step pinned at startup must equal the successor that the
            // interruption-resume evaluation names right now. A mismatch means the recorded action
            // and the present truth disagree.
            ProvisioningServicingInterruptionResumeDecision media = EvaluatePreSetupServicingInterruptionResume();
            bool authorityMatches = media.CanResume && string.Equals(
                _pendingPreSetupServicingRecoveryStepId,
                media.NextLegalSuccessorActionId,
                StringComparison.OrdinalIgnoreCase);
            // The preserved ISO must still exist at its recorded length and be the managed ISO.
            bool preservedMediaReady = false;
            if (authorityMatches
                && !string.IsNullOrWhiteSpace(_pendingPreSetupServicingRecoveryIsoPath)
                && !string.IsNullOrWhiteSpace(state.ManagedIsoPath))
            {
                // Media is only examined when both a recorded length and a non-blank SHA-256 value
                // exist. The test itself uses existence, exact byte length and case-insensitive
                // full-path equality with the managed ISO path.
                if (state.MediaLengthBytes is long preservedLength
                    && !string.IsNullOrWhiteSpace(state.MediaSha256))
                {
                    // FileInfo and Path.GetFullPath can throw on malformed or inaccessible paths;
                    // any exception counts as media not ready.
                    try
                    {
                        var preservedIso = new FileInfo(_pendingPreSetupServicingRecoveryIsoPath!);
                        preservedMediaReady = preservedIso.Exists
                            && preservedIso.Length == preservedLength
                            && string.Equals(
                                Path.GetFullPath(_pendingPreSetupServicingRecoveryIsoPath!),
                                Path.GetFullPath(state.ManagedIsoPath),
                                StringComparison.OrdinalIgnoreCase);
                    }
                    catch
                    {
                        preservedMediaReady = false;
                    }
                }
            }

            // Both conditions must hold. This branch returns even when false, so the ordinary
            // checks below never run while a recovery is pending.
            return authorityMatches && preservedMediaReady;
        }

        // Final-install resume authority is distinct from an ordinary Pre-Setup continuation.
        // Keep owner admission ineligible until the final-install resume policy names the
        // same successor.
        if (!string.IsNullOrWhiteSpace(_pendingFinalInstallResumeStepId)
            || ProvisioningFinalInstallResumePolicy.IsPotentialFinalInstallBoundary(mission))
        {
            if (!App.StartupBootAuthorityPreflight.ReconciliationEligible)
            {
                return false;
            }

            // The interrupted-isolation retry flag and its reason, captured earlier in MainWindow,
            // are passed in so the policy can judge whether that step may be retried.
            ProvisioningFinalInstallResumeDecision finalResume =
                ProvisioningFinalInstallResumePolicy.Evaluate(
                    mission,
                    App.OperationalStateStore.State,
                    requireDurableResumeMarker: false,
                    interruptedIsolationOwnerSafeToRetry: _pendingInterruptedPr2500RecoverySafe,
                    interruptedIsolationOwnerRecoveryReason: _pendingInterruptedPr2500RecoveryReason);

            // If no final-install step was pinned, only CanResume matters. If one was pinned, it
            // must equal the successor named now, compared case-insensitively.
            bool authoritySetMatchesDecision = string.IsNullOrWhiteSpace(_pendingFinalInstallResumeStepId)
                || string.Equals(
                    _pendingFinalInstallResumeStepId,
                    finalResume.NextLegalSuccessorActionId,
                    StringComparison.OrdinalIgnoreCase);
            return finalResume.CanResume && authoritySetMatchesDecision;
        }

        // A durably armed Pre-Provision restart baseline is not launch authority until Boot
        // authority is reconciled and the continuation truth allows resume.
        if (state.PreProvisionRestartRequired)
        {
            // A non-null requested boot number means the restart was durably armed. Admission then
            // waits for reconciled boot authority and continuation truth instead of offering the
            // restart again.
            bool durablePreProvisionRestartArmed = state.PreProvisionRestartRequestedBootNumber is not null;
            if (durablePreProvisionRestartArmed)
            {
                PreSetupRestartContinuationTruthDecision baseline = PreSetupRestartGovernor.EvaluateContinuationTruth(
                    mission,
                    state,
                    OwnerExitTrustEvaluator.IsWindowsSetupCustodyActive(),
                    requireDurableResumeMarker: false);
                return App.StartupBootAuthorityPreflight.ReconciliationEligible && baseline.CanResume;
            }

            // Before arming, the owner may still take the local restart action when the stored
            // owner action id is the literal PR-0200. Any other id falls to the fresh-launch test.
            bool localPreRestartOwnerActionAvailable = string.Equals(
                state.PreProvisionRestartOwnerActionId,
                "PR-0200",
                StringComparison.OrdinalIgnoreCase);
            if (localPreRestartOwnerActionAvailable)
            {
                return true;
            }

            return IsFreshProvisionOwnerLaunch(mission, state);
        }

        // Any already-started Pre-Setup machine step verifies its durable receipt/custody
        // and reconciles its locally specified restart baseline before exposing the owner
        // command.
        if (mission.Status == EvbedexMissionStatus.Paused || !string.IsNullOrWhiteSpace(_pendingExactPreSetupResumeStepId))
        {
            // A paused mission or a pinned exact step requires reconciled boot authority before
            // the exact-resume policy is evaluated.
            if (!App.StartupBootAuthorityPreflight.ReconciliationEligible)
            {
                return false;
            }

            ProvisioningExactResumeDecision preSetupResume =
                ProvisioningExactResumePolicy.Evaluate(
                    mission,
                    App.OperationalStateStore.State,
                    OwnerExitTrustEvaluator.IsWindowsSetupCustodyActive(),
                    requireDurableResumeMarker: false);

            // As in the final-install branch, a pinned step id must match the policy's successor;
            // an unpinned paused mission relies on CanResume alone.
            bool authoritySetMatchesDecision = string.IsNullOrWhiteSpace(_pendingExactPreSetupResumeStepId)
                || string.Equals(
                    _pendingExactPreSetupResumeStepId,
                    preSetupResume.NextLegalSuccessorActionId,
                    StringComparison.OrdinalIgnoreCase);

            return preSetupResume.CanResume && authoritySetMatchesDecision;
        }

        // With no Pre-Provision restart carried into this run, nothing else blocks the owner
        // command.
        if (!_resumePreProvisionRestartOnNextRun)
        {
            return true;
        }

        // A scheduled Pre-Provision restart remains pending until a fresh physical boot is observed.
        if (!startupResume.PreProvisionRestartReconciliationRequired)
        {
            return true;
        }

        // Admitted once a physical reboot has been observed, or when the request was never armed.
        // For example, an armed request with no reboot seen yet yields false.
        return startupResume.PreProvisionPhysicalRebootObserved || !startupResume.PreProvisionRestartRequestArmed;
    }

    /// <summary>
    /// Reads the durable flag on every call, so it reflects whatever the state store currently
    /// holds.
    /// </summary>
    private bool IsPreSetupRestartGovernorRequested()
    {
        return App.OperationalStateStore.State.PreSetupRestartGovernorActive;
    }

    /// <summary>
    /// Cross-checks the durable governor receipt against the live mission cursor in a fixed order:
    /// an active receipt, a matching continuation id, no Windows Setup custody or verified Windows
    /// 11, a paused mission with no step in flight whose next step is the continuation, and finally
    /// the governor's parked-successor truth. It returns false with a reason naming the first
    /// failed check; the owner action handler records that reason as hold evidence.
    /// </summary>
    private bool TryValidatePreSetupRestartGovernorCursor(
        string? continuationStepId,
        out string reason)
    {
        EvbedexOperationalState state = App.OperationalStateStore.State;
        EvbedexMissionSnapshot mission = App.MissionEngine.Snapshot;

        if (!state.PreSetupRestartGovernorActive)
        {
            reason = "No active Pre-Setup Restart Governor receipt exists.";
            return false;
        }

        // A blank requested id fails even when the durable id is also blank, so an empty cursor
        // never validates.
        if (string.IsNullOrWhiteSpace(continuationStepId)
            || !string.Equals(
                state.PreSetupRestartGovernorContinuationStepId,
                continuationStepId,
                StringComparison.OrdinalIgnoreCase))
        {
            reason = "Governor continuation mismatch. Durable="
                + $"{state.PreSetupRestartGovernorContinuationStepId ?? "<none>"}; "
                + $"Requested={continuationStepId ?? "<none>"}.";
            return false;
        }

        // Once Setup is committed or custody is active, the Pre-Setup continuation is past its
        // boundary. The checkpoint test relies on the declared order of the ProvisioningCheckpoint
        // values.
        if (state.Windows11ProvisioningVerified
            || state.ProvisioningCheckpoint >= Evbedex.Continuity.ProvisioningCheckpoint.WindowsSetupCommitted
            || OwnerExitTrustEvaluator.IsWindowsSetupCustodyActive())
        {
            reason = "Pre-Setup Restart Governor cannot resume after Windows Setup custody or verified Windows 11 transition.";
            return false;
        }

        // The mission must be parked exactly on the continuation: Paused, no current step, and its
        // next step equal to the continuation.
        if (mission.Status != EvbedexMissionStatus.Paused
            || !string.IsNullOrWhiteSpace(mission.CurrentStepId)
            || !string.Equals(mission.NextStepId, continuationStepId, StringComparison.OrdinalIgnoreCase))
        {
            reason = "Mission cursor is not the parked Governor continuation. "
                + $"Status={mission.Status}; Current={mission.CurrentStepId ?? "<none>"}; "
                + $"Next={mission.NextStepId ?? "<none>"}; Expected={continuationStepId}.";
            return false;
        }

        // This is evaluated last, so the cheaper cursor checks above reject most mismatches before
        // the governor's successor evaluation runs.
        PreSetupRestartContinuationTruthDecision parkedSuccessorTruth =
            PreSetupRestartGovernor.EvaluateParkedSuccessorTruth(
                mission,
                state,
                continuationStepId,
                OwnerExitTrustEvaluator.IsWindowsSetupCustodyActive(),
                requireDurableResumeMarker: false);
        if (!parkedSuccessorTruth.CanResume)
        {
            reason = "Governor parked-successor truth rejected the continuation. " + parkedSuccessorTruth.Reason;
            return false;
        }

        reason = $"Exact parked successor {continuationStepId} is consistent across Operational State, " +
                 "Mission Engine, bookmark, and canonical successor graph.";
        return true;
    }

    private void ApplyPreSetupRestartGovernorPresentation(PreSetupRestartGovernorDecision decision)
    {
        // Storing the governor step and clearing the exact Pre-Setup resume id means that, after
        // any governor decision, only the governor's continuation is left pending.
        _pendingPreSetupRestartGovernorStepId = decision.ContinuationStepId;
        _pendingExactPreSetupResumeStepId = null;

        // Each disposition sets the button's Tag, enabled state and caption together with the
        // status panel, so the button and the text never disagree.
        switch (decision.Disposition)
        {
            case PreSetupRestartGovernorDisposition.AwaitingOwnerRestart:
                ContinueStageButton.Tag = "Paused";
                ContinueStageButton.IsEnabled = true;
                ContinueStageButton.Content = "SAVE WORK & RESTART  ▶";
                SetD2Status(
                    "Restart Governor",
                    "Windows restart required • exact " + decision.ContinuationStepId + " preserved",
                    "EVBEDEX reached a qualified safe boundary and parked the one legal continuation. " +
                    "Save your work, then select > to authorize the controlled Windows restart. " +
                    "No numbered Provisioning action will be skipped or replayed.",
                    "Gentle pause • Exact mission continuation preserved");
                return;

            // The button stays disabled for the rest of this boot, so a scheduled restart cannot
            // be requested a second time.
            case PreSetupRestartGovernorDisposition.WaitingForLaterBoot:
                ContinueStageButton.Tag = "Hold";
                ContinueStageButton.IsEnabled = false;
                ContinueStageButton.Content = "RESTART PENDING";
                SetD2Status(
                    "Restart Governor",
                    "Controlled restart scheduled • exact " + decision.ContinuationStepId + " preserved",
                    "The restart command is accepted. EVBEDEX will not admit the parked continuation on this " +
                    "physical boot; a later boot must be proven first.",
                    "Protected • Waiting for later physical boot");
                return;

            case PreSetupRestartGovernorDisposition.ReadyToResume:
                ContinueStageButton.Tag = "Paused";
                ContinueStageButton.IsEnabled = true;
                ContinueStageButton.Content = ">";
                // The third status line depends on LaterPhysicalBootObserved: it reports either a
                // proven later boot or a restart that was skipped because servicing was already
                // clear.
                SetD2Status(
                    "Restart Governor",
                    "Windows servicing clear • exact " + decision.ContinuationStepId + " secured",
                    decision.LaterPhysicalBootObserved
                        ? "A later physical boot is proven and present-tense servicing is clear. "
                            + "Select > to resume exactly the parked successor; no earlier numbered action will replay."
                        : "Present-tense servicing is clear, so an unnecessary restart was avoided. "
                            + "Select > to resume exactly the parked successor.",
                    "Responsive • Exact successor + current servicing truth verified");
                return;

            case PreSetupRestartGovernorDisposition.Hold:
                ContinueStageButton.Tag = "Hold";
                ContinueStageButton.IsEnabled = false;
                ContinueStageButton.Content = "RESTART GOVERNOR HOLD";
                SetD2Status(
                    "Restart Governor Hold",
                    "Exact continuation preserved • present truth unresolved",
                    decision.Reason,
                    "Protected • No guessed restart or successor admission");
                return;

            // An unrecognized disposition leaves the button and status untouched, although the
            // pending step ids above have already been updated.
            default:
                return;
        }
    }

    /// <summary>
    /// Returns false only when no governor is active, so the caller can run its normal command.
    /// Otherwise it always consumes the click and returns true, whether it restarted, waited, held
    /// or resumed.
    /// </summary>
    private async Task<bool> TryHandlePreSetupRestartGovernorOwnerActionAsync()
    {
        if (!IsPreSetupRestartGovernorRequested())
        {
            return false;
        }

        EvbedexOperationalState state = App.OperationalStateStore.State;
        string? continuationStepId = state.PreSetupRestartGovernorContinuationStepId;
        if (!TryValidatePreSetupRestartGovernorCursor(continuationStepId, out string cursorFailure))
        {
            // A failed cursor check is recorded as a hold in the operational state store, with the
            // reason text, before it is shown as a Hold decision.
            string hold = "Owner admission refused: " + cursorFailure;
            await App.OperationalStateStore.RecordPreSetupRestartGovernorHoldAsync(
                hold,
                CancellationToken.None);
            ApplyPreSetupRestartGovernorPresentation(
                PreSetupRestartGovernorDecision.Hold(continuationStepId, hold, hold));
            return true;
        }

        switch (state.PreSetupRestartGovernorPhase)
        {
            case PreSetupRestartGovernorPhase.AwaitingOwnerRestart:
                ApplyPreSetupRestartGovernorPresentation(
                    await _preSetupRestartGovernor.AuthorizeRestartAsync(CancellationToken.None));
                return true;

            case PreSetupRestartGovernorPhase.RestartScheduled:
                // continuationStepId is non-blank here because the cursor validation above rejects
                // blank ids. The stored evidence text is preferred over the default message.
                ApplyPreSetupRestartGovernorPresentation(
                    PreSetupRestartGovernorDecision.Waiting(
                        continuationStepId!,
                        state.PreSetupRestartGovernorEvidence
                            ?? "Controlled restart is already scheduled; waiting for a later physical boot."));
                return true;

            case PreSetupRestartGovernorPhase.ReadyToResume:
                // Admission repeats the boot-authority check at click time. On refusal, the
                // preflight summary is appended to the hold text before it is recorded.
                if (!App.StartupBootAuthorityPreflight.ReconciliationEligible)
                {
                    string bootHold = "Exact Governor resume requires Boot authority and bookmark reconciliation. " +
                                      App.StartupBootAuthorityPreflight.Summary;
                    await App.OperationalStateStore.RecordPreSetupRestartGovernorHoldAsync(
                        bootHold,
                        CancellationToken.None);
                    ApplyPreSetupRestartGovernorPresentation(
                        PreSetupRestartGovernorDecision.Hold(continuationStepId, bootHold, bootHold));
                    return true;
                }

                // Readiness is revalidated at the moment of the click rather than trusting the
                // displayed state. Anything other than ReadyToResume with a step id is simply
                // presented.
                PreSetupRestartGovernorDecision current = await _preSetupRestartGovernor.RevalidateReadyToResumeAsync(
                    CancellationToken.None);
                if (current.Disposition != PreSetupRestartGovernorDisposition.ReadyToResume
                    || string.IsNullOrWhiteSpace(current.ContinuationStepId))
                {
                    ApplyPreSetupRestartGovernorPresentation(current);
                    return true;
                }

                // Only after revalidation is the exact successor pinned, and the media-only pass
                // runs for that single step.
                _pendingPreSetupRestartGovernorStepId = current.ContinuationStepId;
                _pendingExactPreSetupResumeStepId = null;
                await RunPm006MediaOnlyPassAsync(current.ContinuationStepId);
                return true;

            // Hold and any unknown phase land here. The stored evidence serves as both the reason
            // and the evidence, with separate fallback texts.
            default:
                ApplyPreSetupRestartGovernorPresentation(
                    PreSetupRestartGovernorDecision.Hold(
                        continuationStepId,
                        state.PreSetupRestartGovernorEvidence
                            ?? "Pre-Setup Restart Governor is holding exact mission authority.",
                        state.PreSetupRestartGovernorEvidence ?? "<none>"));
                return true;
        }
    }

    /// <summary>
    /// An async void event handler. The order matters: labels are painted from the same snapshot
    /// that is reconciled, and authority is recomputed last so it sees any hold set during
    /// reconciliation.
    /// </summary>
    private async void PowerTruthTimer_Tick(object? sender, EventArgs e)
    {
        WindowsPowerSnapshot power = WindowsPowerState.Read();
        RefreshPowerTruth(power);
        await ReconcileLivePowerPrerequisiteAsync(power);
        RecomputeOwnerCommandAuthority();
    }

    private void RefreshPowerTruth()
    {
        RefreshPowerTruth(WindowsPowerState.Read());
    }

    /// <summary>
    /// The battery label is cleared on every refresh, so a percentage from an earlier reading never
    /// lingers.
    /// </summary>
    private void RefreshPowerTruth(WindowsPowerSnapshot power)
    {
        BatteryStateText.Text = string.Empty;
        BatteryStateText.Visibility = Visibility.Collapsed;

        // An unreadable or unknown AC line shows one of two warning labels, chosen by battery
        // presence. It still shows a percentage when one is known.
        if (!power.ReadSucceeded || power.AcLine == AcLineState.Unknown)
        {
            PowerStateText.Text = power.BatteryPresent ? "Power Unknown" : "Power State Unknown";
            PowerStateText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 184, 74));
            if (power.BatteryPresent && power.BatteryPercent.HasValue)
            {
                BatteryStateText.Text = $"{power.BatteryPercent.Value}%";
                BatteryStateText.Visibility = Visibility.Visible;
            }

            return;
        }

        // With no battery, only the AC state can be shown, and no percentage is ever displayed.
        if (!power.BatteryPresent)
        {
            PowerStateText.Text = power.AcConnected ? "AC Connected" : "External Power Unknown";
            PowerStateText.Foreground = power.AcConnected
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 221, 100))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 184, 74));
            return;
        }

        PowerStateText.Text = power.AcConnected ? "AC Connected" : "On Battery";
        PowerStateText.Foreground = power.AcConnected
            ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 221, 100))
            : new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 184, 74));
        // The percentage appears only while running on battery.
        if (!power.AcConnected && power.BatteryPercent.HasValue)
        {
            BatteryStateText.Text = $"{power.BatteryPercent.Value}%";
            BatteryStateText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Tracks AC edges across timer ticks through _lastObservedAcConnected. For example: the first
    /// known reading logs a baseline only; true followed by true does nothing; true followed by
    /// false logs AC_POWER_LOST and then applies the hold.
    /// </summary>
    private async Task ReconcileLivePowerPrerequisiteAsync(WindowsPowerSnapshot power)
    {
        // Unknown readings are ignored, not treated as a loss, and they do not change the last
        // observation.
        if (!power.ReadSucceeded || power.AcLine == AcLineState.Unknown)
        {
            return;
        }

        bool acConnected = power.AcConnected;
        bool? previousAcConnected = _lastObservedAcConnected;
        // The new value is stored before the edge is handled, so the next tick compares against
        // it.
        _lastObservedAcConnected = acConnected;

        if (previousAcConnected is null)
        {
            await AppendPowerSystoryAsync(
                "AC_POWER_BASELINE_ESTABLISHED",
                null,
                acConnected,
                App.MissionEngine.Snapshot.CurrentStepId,
                App.MissionEngine.Snapshot.Status.ToString());
            return;
        }

        if (previousAcConnected.Value == acConnected)
        {
            return;
        }

        // If a transition is already being handled, the previous value is restored. The next tick
        // then sees the same edge again and retries it, rather than losing it.
        if (Interlocked.Exchange(ref _powerTransitionBusy, 1) != 0)
        {
            _lastObservedAcConnected = previousAcConnected;
            return;
        }

        try
        {
            await AppendPowerSystoryAsync(
                acConnected ? "AC_POWER_RESTORED" : "AC_POWER_LOST",
                previousAcConnected,
                acConnected,
                App.MissionEngine.Snapshot.CurrentStepId,
                App.MissionEngine.Snapshot.Status.ToString());

            if (!acConnected)
            {
                await HandleAcPowerLostAsync();
                return;
            }

            await HandleAcPowerRestoredAsync();
        }
        finally
        {
            // The busy flag is cleared in finally, so a throwing handler cannot block all later
            // transitions.
            Interlocked.Exchange(ref _powerTransitionBusy, 0);
        }
    }

    /// <summary>
    /// In the Scan stage the continue button is disabled even when no pass is running. The mission
    /// hold itself only applies while a provisioning pass runs.
    /// </summary>
    private async Task HandleAcPowerLostAsync()
    {
        if (_activeProvisioningStage == ProvisioningStage.Scan)
        {
            ContinueStageButton.IsEnabled = false;
            ContinueStageButton.Tag = "Hold";
        }

        if (!_provisioningPassRunning)
        {
            return;
        }

        EvbedexMissionStatus status = App.MissionEngine.Snapshot.Status;
        // Only a mission that was Running or already PauseRequested is marked for automatic
        // resume. One the owner had already paused stays paused when power returns.
        _resumeAfterPowerRestored = status is EvbedexMissionStatus.Running or EvbedexMissionStatus.PauseRequested;
        _powerPrerequisiteHold = true;
        _evbedexPauseRequested = true;
        PauseTaskClock();
        ContinueStageButton.Tag = "Hold";
        ContinueStageButton.IsEnabled = false;
        SetD2Status(
            "Provisioning Safety Hold",
            "External power disconnected",
            "EVBEDEX will finish " + (App.MissionEngine.Snapshot.CurrentStepId ?? "the current atomic step") +
            " and stop at the next verified checkpoint.",
            "Hard stop • Reconnect AC power");

        // A pause is requested only from Ready or Running. PauseRequested already has one pending,
        // and Paused needs none. The provisioning cancellation token is used when one exists.
        if (status is EvbedexMissionStatus.Ready or EvbedexMissionStatus.Running)
        {
            await App.MissionEngine.RequestPauseAsync(_provisioningCancellation?.Token ?? CancellationToken.None);
        }

        await AppendPowerSystoryAsync(
            "POWER_HOLD_REQUESTED",
            true,
            false,
            App.MissionEngine.Snapshot.CurrentStepId,
            App.MissionEngine.Snapshot.Status.ToString());
    }

    /// <summary>
    /// The Scan stage reassesses first. Without an active power hold, the only other work is
    /// recomputing owner authority.
    /// </summary>
    private async Task HandleAcPowerRestoredAsync()
    {
        if (_activeProvisioningStage == ProvisioningStage.Scan)
        {
            await ScanStage.ReassessAfterPowerRestoredAsync();
        }

        if (!_powerPrerequisiteHold)
        {
            RecomputeOwnerCommandAuthority();
            return;
        }

        _powerPrerequisiteHold = false;
        // Resumes only if this handler had marked the mission for it and the mission is still
        // PauseRequested or Paused.
        if (_resumeAfterPowerRestored
            && App.MissionEngine.Snapshot.Status is EvbedexMissionStatus.PauseRequested or EvbedexMissionStatus.Paused)
        {
            SetD2Status(
                "Provisioning",
                "External power restored",
                "AC power was verified. EVBEDEX is resuming at " +
                (App.MissionEngine.Snapshot.NextStepId ?? "the secured checkpoint") + ".",
                "Responsive • Power prerequisite satisfied");
            await App.MissionEngine.ResumeAsync(_provisioningCancellation?.Token ?? CancellationToken.None);
            AuthorizeTaskClock();
            _evbedexPaused = false;
            _evbedexPauseRequested = false;
            ContinueStageButton.Tag = "Running";
        }
        else
        {
            // Without a resume, the Tag just mirrors the current mission status.
            ContinueStageButton.Tag = App.MissionEngine.Snapshot.Status == EvbedexMissionStatus.Paused ? "Paused" : "Running";
        }

        // The resume marker is cleared on every path that cleared a hold, so a later power loss
        // starts from a clean state.
        _resumeAfterPowerRestored = false;
        await AppendPowerSystoryAsync(
            "POWER_HOLD_CLEARED",
            false,
            true,
            App.MissionEngine.Snapshot.CurrentStepId ?? App.MissionEngine.Snapshot.NextStepId,
            App.MissionEngine.Snapshot.Status.ToString());
        RecomputeOwnerCommandAuthority();
    }

    /// <summary>
    /// Writes synchronously and returns a completed task, one JSON object per line, with mission,
    /// boot, route and step context. Any I/O or serialization error is swallowed, so logging cannot
    /// interrupt power reconciliation.
    /// </summary>
    private Task AppendPowerSystoryAsync(
        string eventName,
        bool? previousAcConnected,
        bool currentAcConnected,
        string? stepId,
        string missionStatus)
    {
        try
        {
            Directory.CreateDirectory(RuntimePaths.Systory);
            string path = Path.Combine(RuntimePaths.Systory, "evbedex-live-power-prerequisite.jsonl");
            // EvbedexAction is derived from the event name. AC_POWER_BASELINE_ESTABLISHED has no
            // entry and falls to "Observe".
            string line = JsonSerializer.Serialize(new
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                Event = eventName,
                MissionId = App.MissionEngine.Snapshot.MissionId,
                BootNumber = App.MissionEngine.Snapshot.BootNumber,
                RouteId = App.MissionEngine.Snapshot.CurrentRouteId,
                StepId = stepId,
                MissionStatus = missionStatus,
                PreviousAcConnected = previousAcConnected,
                CurrentAcConnected = currentAcConnected,
                EvbedexAction = eventName switch
                {
                    "AC_POWER_LOST" => "Observe and request a checkpoint hold.",
                    "POWER_HOLD_REQUESTED" => "Finish the current atomic step and stop before the next step.",
                    "AC_POWER_RESTORED" => "Re-observe the live prerequisite.",
                    "POWER_HOLD_CLEARED" => "Clear the power hold and restore mission authority.",
                    _ => "Observe"
                }
            });

            // The lock serializes appends from overlapping callers, so lines in the file are not
            // interleaved.
            lock (_powerSystoryGate)
            {
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch
        {
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs the boot coordinator once and reports whether Mission Ready was granted. On success it
    /// waits for the startup view to fade out before returning true.
    /// </summary>
    private async Task<bool> RunEvbedexStartupSequenceAsync()
    {
        // Repeat calls skip the boot and return the stored _startupReadyGateVerified value.
        if (_startupSequenceCompleted)
        {
            return _startupReadyGateVerified;
        }

        EvbedexStartupView.Visibility = Visibility.Visible;
        NormalWorkspaceView.Visibility = Visibility.Collapsed;
        EvbedexStartupHeadline.Text = "WELCOME TO SYRILIO";
        EvbedexStartupDescription.Text = "SyriLio EVBEDEX is booting up. We're getting everything ready for you.";

        // The coordinator receives the four startup assessments taken by App and the boot-stage
        // callbacks defined in MainWindow, each of which reports success as a bool.
        EvbedexBootResult result = await _bootCoordinator.RunAsync(
            App.StartupInfrastructureAssessment,
            App.StartupBootAuthorityPreflight,
            App.StartupCurrentMachineAssessment,
            App.StartupProvisioningResumeDecision,
            EstablishDriveAwarenessForBootAsync,
            InitializeInstrumentationForBootAsync,
            ResolveTelemetryReadinessForBootAsync,
            EstablishHardwareTruthForBootAsync,
            ApplyBootStageAsync,
            CancellationToken.None);

        // When Mission Ready is refused, the headline is chosen by acceptance disposition, the
        // continue button is put on StartupHold, and the sequence is marked complete, so later
        // calls do not rerun the boot.
        if (!result.MissionReady)
        {
            EvbedexStartupHeadline.Text = result.AcceptanceDisposition switch
            {
                BootAcceptanceDisposition.ConflictingEvidence => "STARTUP EVIDENCE CONFLICT",
                BootAcceptanceDisposition.Failed => "STARTUP AUTHORITY FAILED",
                _ => "STARTUP AUTHORITY HOLD"
            };
            EvbedexStartupDescription.Text = "EVBEDEX preserved current evidence but did not grant Mission Ready. " + result.ReadinessDetail;
            ContinueStageButton.IsEnabled = false;
            ContinueStageButton.Tag = "StartupHold";
            _startupSequenceCompleted = true;
            return false;
        }

        EvbedexStartupHeadline.Text = result.ReadyWithDegradedCoverage ? "SYRILIO READY - DEGRADED COVERAGE" : "WELCOME TO SYRILIO";
        EvbedexStartupDescription.Text = result.ReadyWithDegradedCoverage
            ? "EVBEDEX is standing by with explicitly non-blocking degraded startup coverage. " + result.ReadinessDetail
            : "EVBEDEX is standing by. Select Continue when you are ready to begin system assessment.";

        // The ready text stays on screen for 900 ms before the 360 ms fade-out starts.
        await Task.Delay(900);

        var fadeOut = new DoubleAnimation(1d, 0d, TimeSpan.FromMilliseconds(360));
        var faded = new TaskCompletionSource();
        // On fade completion the views swap, the workspace fades in over 420 ms, and the mission
        // stopwatch is started only if it is not already running. The task source is then
        // completed.
        fadeOut.Completed += (_, _) =>
        {
            EvbedexStartupView.Visibility = Visibility.Collapsed;
            NormalWorkspaceView.Visibility = Visibility.Visible;
            var fadeIn = new DoubleAnimation(0d, 1d, TimeSpan.FromMilliseconds(420));
            NormalWorkspaceView.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            if (!_missionStopwatch.IsRunning)
            {
                _missionStopwatch.Start();
            }
            faded.SetResult();
        };
        EvbedexStartupView.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        // The flag is set before awaiting the fade, so a call that arrives during the fade returns
        // early instead of starting a second boot.
        _startupSequenceCompleted = true;
        // The startup resume routes the workspace only once the startup view has faded out.
        await faded.Task;
        return true;
    }

    /// <summary>
    /// The hardware refresh runs off the UI thread, while drive capture and population continue on
    /// the caller's context afterwards. Any exception, including cancellation, reports false.
    /// </summary>
    private async Task<bool> EstablishDriveAwarenessForBootAsync(CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Run(() => { _hardwareTruth.Refresh(); }, cancellationToken);
            CaptureInitialDriveState();
            PopulateConnectedDrives();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task<bool> InitializeInstrumentationForBootAsync(CancellationToken cancellationToken)
    {
        try
        {
            // StartAsync is wrapped in Task.Run, so its synchronous part runs off the UI thread.
            // Startup counts as successful if the service is running or a discovery report already
            // exists.
            await Task.Run(() => App.InstrumentationService.StartAsync(cancellationToken), cancellationToken);
            _startupDiscoveryReady = !string.IsNullOrWhiteSpace(App.InstrumentationService.LatestDiscoveryReport);
            return App.InstrumentationService.IsRunning || _startupDiscoveryReady;
        }
        catch (Exception)
        {
            _startupDiscoveryReady = false;
            return false;
        }
    }
}
