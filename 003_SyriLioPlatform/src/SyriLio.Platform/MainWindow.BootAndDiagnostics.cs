/*
 * Drives the startup screen and the hidden diagnostics and mission-reset consoles of the main
 * window. During boot, readiness checks for telemetry and hardware truth set flags, and each boot
 * state passed to ApplyBootStageAsync moves the progress bar, updates stage markers and status
 * text, and can publish a startup event on the engineering event bus. After boot, repeated quick
 * taps on certain elements open diagnostics consoles or the mission reset view. The reset view
 * archives the mission only after Windows Setup is idle and any running pass has stopped. A timer
 * refreshes whichever console `_activeDiagnosticsConsole` names.
 */
using SyriLio.Platform.Engines.InstrumentationDiscovery;
using SyriLio.Platform.Evbedex.Boot;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SyriLio.Platform;

public partial class MainWindow
{
    /// <summary>
    /// Waits at most 8 seconds for telemetry readiness, then records the result in
    /// `_startupTelemetryReady` and returns it. Any state other than Ready, timeout included,
    /// counts as not ready.
    /// </summary>
    private async Task<bool> ResolveTelemetryReadinessForBootAsync(CancellationToken cancellationToken)
    {
        TelemetryReadinessResult result =
            await App.TelemetryHub.WaitForReadinessAsync(TimeSpan.FromSeconds(8), cancellationToken);

        // The result is kept in a field for other startup code and also returned, so the caller
        // gets the same answer.
        _startupTelemetryReady = result.State == TelemetryReadinessState.Ready;

        return result.State == TelemetryReadinessState.Ready;
    }

    /// <summary>
    /// Runs hardware discovery, then judges the snapshot it left in `App.HardwareTruth.Current`.
    /// </summary>
    private async Task<bool> EstablishHardwareTruthForBootAsync(CancellationToken cancellationToken)
    {
        await EstablishHardwareTruthAsync(cancellationToken);

        var snapshot = App.HardwareTruth.Current;

        // The Count > 0 check is needed because All on an empty list returns true. Without it, a
        // snapshot with no provider observations would pass. Any one failed provider fails the
        // whole check.
        return snapshot is not null &&
               snapshot.Established &&
               snapshot.ProviderObservations.Count > 0 &&
               snapshot.ProviderObservations.All(observation => observation.Success);
    }

    /// <summary>
    /// Applies one boot state to the UI: progress bar, step caption, status panel, Continue button,
    /// stage marker, and an optional startup event. It does no asynchronous work, so the caller can
    /// await it in sequence.
    /// </summary>
    private async Task ApplyBootStageAsync(EvbedexBootState state)
    {
        // Known cursor keys map to fixed percentages, and some rise once the step is verified. For
        // example, "BT-0300" gives 50 while unverified and 60 when verified. An unknown key
        // returns the current value, so the bar stays where it is.
        var progress = state.CursorKey switch
        {
            "BT-0050" => 10,
            "BOOT.STARTUP_SESSION" => 15,
            "BOOT.EVENT_BUS_PRESENTATION" => 25,
            "BOOT.INTERPRETATION_PRESENTATION" => 35,
            "BT-0200" => state.Verified ? 45 : 40,
            "BT-0300" => state.Verified ? 60 : 50,
            "BT-0410" => state.Verified ? 72 : 64,
            "BT-0510" => state.Verified ? 90 : 78,
            "BOOT.WORKSPACE_PRESENTATION" => 97,
            "BT-0610" => 100,
            _ => EvbedexStartupProgress.Value
        };

        // Math.Max keeps the bar from moving backwards. If the bar is at 72 and a late "BT-0200"
        // state maps to 45, it stays at 72.
        EvbedexStartupProgress.Value = Math.Max(EvbedexStartupProgress.Value, progress);

        // States without a canonical action id are captioned "BOOT".
        var boundedStepId = string.IsNullOrWhiteSpace(state.CanonicalActionId)
            ? "BOOT"
            : state.CanonicalActionId;

        EvbedexStartupProgressText.Text = $"{boundedStepId} • {state.Title.ToUpperInvariant()}";

        EvbedexStartupDescription.Text = state.Narrative;

        // Startup counts as finished only at action "BT-0610" (any letter case) with
        // SuccessorEligible set. The progress mapping above uses CursorKey instead, so the bar can
        // reach 100 before this boundary holds.
        var completionBoundaryReached = string.Equals(
            state.CanonicalActionId,
            "BT-0610",
            StringComparison.OrdinalIgnoreCase) && state.SuccessorEligible;

        // The ready gate is only ever set here, never cleared, so a later state cannot close it
        // again.
        if (completionBoundaryReached)
        {
            _startupReadyGateVerified = true;
        }

        // Before the boundary, Continue stays disabled and tagged "StartupHold". The
        // hardware-truth stage gets its own "Evaluating" activity line.
        if (!completionBoundaryReached)
        {
            SetD2Status(
                "Starting SyriLio",
                state.Title,
                state.Narrative,
                state.Stage == EvbedexBootStage.HardwareTruth
                    ? "Evaluating • Startup in progress"
                    : "Initializing • Startup in progress");

            ContinueStageButton.IsEnabled = false;
            ContinueStageButton.Tag = "StartupHold";
        }
        else
        {
            // A degraded lifecycle at the boundary still enables Continue. It shows the state's
            // own narrative in place of the owner welcome instruction and tags the button
            // "ReadyDegraded".
            var degraded = state.Lifecycle == EventArchitecture.Events.SystoryLifecycleState.Degraded;

            SetD2Status(
                degraded ? "Mission Ready - Degraded Coverage" : "Mission Ready",
                degraded ? "Startup accepted with non-blocking degraded coverage" : "Welcome to Provisioning Manager",
                degraded ? state.Narrative : ResolveWelcomeOwnerInstruction(),
                degraded ? "Responsive • Degraded coverage recorded" : "Responsive • Standing by");

            ContinueStageButton.IsEnabled = true;
            ContinueStageButton.Tag = degraded ? "ReadyDegraded" : "Ready";
        }

        // Several discovery-related stages share one marker, so the discovery marker shows
        // whichever of them came last. Stages not listed, such as Starting and Ready, update no
        // marker.
        var marker = state.Stage switch
        {
            EvbedexBootStage.EventArchitecture => StartupEventBusMarker,
            EvbedexBootStage.Interpretation => StartupInterpretationMarker,
            EvbedexBootStage.DriveAwareness => StartupDriveMarker,
            EvbedexBootStage.Telemetry => StartupTelemetryMarker,
            EvbedexBootStage.InstrumentationDiscovery => StartupDiscoveryMarker,
            EvbedexBootStage.HardwareTruth => StartupDiscoveryMarker,
            EvbedexBootStage.DriverTruth => StartupDiscoveryMarker,
            EvbedexBootStage.DriverDependencyIntelligence => StartupDiscoveryMarker,
            EvbedexBootStage.Workspace => StartupWorkspaceMarker,
            _ => null
        };

        if (marker is not null)
        {
            // Verified shows a check mark in the same colour used for completed discovery.
            // Otherwise an open circle shows in the in-progress colour.
            marker.Text = state.Verified ? "✓" : "◌";
            marker.Foreground = new SolidColorBrush(state.Verified
                ? Color.FromRgb(76, 221, 100)
                : Color.FromRgb(47, 131, 255));
        }

        // Any lifecycle not listed, such as Completed, is published at Information severity.
        var severity = state.Lifecycle switch
        {
            EventArchitecture.Events.SystoryLifecycleState.Verified => EngineeringSeverity.Verified,
            EventArchitecture.Events.SystoryLifecycleState.Degraded => EngineeringSeverity.Warning,
            EventArchitecture.Events.SystoryLifecycleState.Failed => EngineeringSeverity.Error,
            _ => EngineeringSeverity.Information
        };

        // A degraded step that may still hand off to its successor is reported as Completed. One
        // that may not is Unknown. Unlisted lifecycles take whichever outcome the helper resolves
        // from the candidate names "InProgress" and "Started".
        var outcome = state.Lifecycle switch
        {
            EventArchitecture.Events.SystoryLifecycleState.Verified => EngineeringOutcome.Verified,
            EventArchitecture.Events.SystoryLifecycleState.Completed => EngineeringOutcome.Completed,
            EventArchitecture.Events.SystoryLifecycleState.Degraded when state.SuccessorEligible => EngineeringOutcome.Completed,
            EventArchitecture.Events.SystoryLifecycleState.Degraded => EngineeringOutcome.Unknown,
            EventArchitecture.Events.SystoryLifecycleState.Failed => EngineeringOutcome.Failed,
            _ => ResolveEngineeringEnum<EngineeringOutcome>(
                "InProgress",
                "Started")
        };

        // Only the Starting and Ready stages carry owner-facing text. Every other stage publishes
        // an empty owner narrative.
        var ownerNarrative = state.Stage switch
        {
            EvbedexBootStage.Starting => state.Narrative,
            EvbedexBootStage.Ready => "Select Continue when you are ready to begin system assessment.",
            _ => string.Empty
        };

        // A state can change the UI without writing an event, so the Systory record holds only the
        // states that request it.
        if (state.PublishSystory)
        {
            PublishStartupEvent(
                state.CanonicalActionId,
                state.EventSemanticKey,
                state.Lifecycle,
                state.Title,
                state.Narrative,
                severity,
                outcome,
                ownerNarrative);
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Builds one startup event and publishes it on the shared engineering event bus. The
    /// engineering, matrix and details narratives are all derived from the title, narrative and
    /// outcome.
    /// </summary>
    private static void PublishStartupEvent(
        string actionId,
        string eventSemanticKey,
        EventArchitecture.Events.SystoryLifecycleState lifecycle,
        string title,
        string narrative,
        EngineeringSeverity severity,
        EngineeringOutcome outcome,
        string ownerNarrative = "")
    {
        // Null ids become empty strings. The details text stamps the current UTC time in
        // round-trip "O" format, and confidence is fixed at 1.0.
        EventArchitecture.Events.EngineeringEventBus.Instance.Publish(new EventArchitecture.Events.EngineeringEvent
        {
            ActionId = actionId ?? string.Empty,
            EventSemanticKey = eventSemanticKey ?? string.Empty,
            Engine = ResolveEngineeringEnum<EventArchitecture.Events.EngineeringEngine>(
                "EVBEDEX",
                "Platform",
                "TelemetryDiscovery"),
            Category = ResolveEngineeringEnum<EngineeringCategory>(
                "Lifecycle",
                "Startup",
                "Discovery"),
            Severity = severity,
            Outcome = outcome,
            Lifecycle = lifecycle,
            Title = title,
            OwnerNarrative = ownerNarrative,
            EngineeringNarrative = $"EVBEDEX_STARTUP | {title.ToUpperInvariant()} | {narrative}",
            MatrixNarrative = $"EVBEDEX_STARTUP EVENT=\"{title.ToUpperInvariant()}\" OUTCOME={outcome.ToString().ToUpperInvariant()}",
            Details = $"STARTUP_EVENT={title}\nOUTCOME={outcome}\nTIMESTAMP_UTC={DateTime.UtcNow:O}",
            Confidence = 1.0
        });
    }

    /// <summary>
    /// Handles the discovery service's completion callback, which may arrive on any thread.
    /// </summary>
    private void InstrumentationService_DiscoveryCompleted(string report)
    {
        // The readiness flag is set on the calling thread before any marshalling, and a blank or
        // whitespace report counts as not ready.
        _startupDiscoveryReady = !string.IsNullOrWhiteSpace(report);

        // WPF controls may only be touched on the dispatcher thread. When already on it, the
        // report applies at once.
        if (Dispatcher.CheckAccess())
        {
            ApplyDiscoveryReport(report);
            return;
        }

        // From other threads the update is queued asynchronously at Background priority, so the
        // caller does not wait for the UI.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() => ApplyDiscoveryReport(report)));
    }

    /// <summary>
    /// Caches the newest report and marks discovery complete in the console status line.
    /// </summary>
    private void ApplyDiscoveryReport(string report)
    {
        _latestInstrumentationDiscoveryReport = report;

        // While the hardware-truth console is showing, its text is left alone, but the report is
        // still cached in `_latestInstrumentationDiscoveryReport`.
        if (!string.Equals(_activeDiagnosticsConsole, "HardwareTruth", StringComparison.Ordinal))
        {
            InstrumentationDiscoveryText.Text = report;
        }

        InstrumentationDiscoveryStatus.Text = "DISCOVERY COMPLETE • REVIEW AND CAPTURE SENSOR MAP";
        InstrumentationDiscoveryStatus.Foreground = new SolidColorBrush(Color.FromRgb(76, 221, 100));
    }

    /// <summary>
    /// Opens the Vision console after seven quick left-clicks. It tracks its own count rather than
    /// using RegisterDiagnosticsTap, whose threshold is five.
    /// </summary>
    private void A1DiagnosticsTap_MouseLeftButtonDown(
        object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        // The event is marked handled on every click, even those that open nothing, so none of
        // these clicks bubble further.
        e.Handled = true;

        if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
        {
            return;
        }

        var now = DateTime.UtcNow;

        // A gap longer than the tap window restarts counting. The click that arrives after the gap
        // then becomes tap one.
        if ((now - _lastEvbedexDiagnosticsTapUtc) > EngineeringDiagnosticsTapWindow)
        {
            _evbedexDiagnosticsTapCount = 0;
        }

        _lastEvbedexDiagnosticsTapUtc = now;
        _evbedexDiagnosticsTapCount++;

        if (_evbedexDiagnosticsTapCount < 7)
        {
            return;
        }

        // The count is cleared on success, so opening the console again takes a fresh seven taps.
        _evbedexDiagnosticsTapCount = 0;
        ShowEvbedexVisionConsole();
    }

    private void InstrumentationDiscoveryTap_MouseLeftButtonDown(
        object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!RegisterDiagnosticsTap(
                e,
                ref _instrumentationDiscoveryTapCount,
                ref _lastInstrumentationDiscoveryTapUtc))
        {
            return;
        }

        ShowInstrumentationDiscovery();
        // Unlike the Vision tap, these handlers mark the event handled only on the click that
        // opens the console.
        e.Handled = true;
    }

    private void HardwareTruthTap_MouseLeftButtonDown(
        object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!RegisterDiagnosticsTap(
                e,
                ref _hardwareTruthTapCount,
                ref _lastHardwareTruthTapUtc))
        {
            return;
        }

        ShowHardwareTruthConsole();
        e.Handled = true;
    }

    private void ProvisioningResetTap_MouseLeftButtonDown(
        object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!RegisterDiagnosticsTap(
                e,
                ref _provisioningResetTapCount,
                ref _lastProvisioningResetTapUtc))
        {
            return;
        }

        ShowProvisioningMissionReset();
        e.Handled = true;
    }

    /// <summary>
    /// Shared five-tap counter used by the instrumentation, hardware-truth and reset taps. The
    /// caller's own count and timestamp fields are updated through ref, so each target counts on
    /// its own. Non-left buttons are ignored and leave the counters untouched.
    /// </summary>
    private static bool RegisterDiagnosticsTap(
        System.Windows.Input.MouseButtonEventArgs e,
        ref int tapCount,
        ref DateTime lastTapUtc)
    {
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
        {
            return false;
        }

        var now = DateTime.UtcNow;

        // For example, five left-clicks each within the window return false four times, then true.
        // The count is then reset to 0 for the next sequence.
        if ((now - lastTapUtc) > EngineeringDiagnosticsTapWindow)
        {
            tapCount = 0;
        }

        lastTapUtc = now;
        tapCount++;

        if (tapCount < 5)
        {
            return false;
        }

        tapCount = 0;
        return true;
    }

    /// <summary>
    /// Opens the reset view in a fresh, unconfirmed state: checkbox cleared and reset button
    /// disabled until the owner ticks it again.
    /// </summary>
    private void ShowProvisioningMissionReset()
    {
        _provisioningResetTapCount = 0;
        ResetMissionConfirmationCheckBox.IsChecked = false;
        ResetProvisioningMissionButton.IsEnabled = false;

        // "Paused" means a pass is running, the mission engine reports Paused, and Windows Setup
        // is not active. Only then does the button offer to stop the pass first.
        var paused = _provisioningPassRunning &&
                     App.MissionEngine.Snapshot.Status == Engines.Mission.EvbedexMissionStatus.Paused &&
                     !IsWindowsSetupActive();

        ResetProvisioningMissionButton.Content = paused
            ? "STOP & RESET MISSION"
            : "RESET MISSION";

        ProvisioningResetStatusText.Text = paused
            ? "PAUSED CHECKPOINT SECURED • Reset will safely close the held in-memory pass, archive the mission, and return Provisioning Manager to virgin state."
            : "READY • No files have been changed. This operation preserves licensing, owner settings, ISO media, drivers, reports, and recovery resources.";

        ProvisioningResetStatusText.Foreground = (Brush)FindResource("AccentBlueBrush");

        // The other views are collapsed so only the reset view is visible.
        WorkspaceReadyView.Visibility = Visibility.Collapsed;
        InstrumentationDiscoveryView.Visibility = Visibility.Collapsed;
        ModuleWorkspaceHost.Visibility = Visibility.Collapsed;
        ProvisioningMissionResetView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Keeps the reset button enabled only while the confirmation box is ticked.
    /// </summary>
    private void ResetMissionConfirmationCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Guards against the button not yet being assigned when the checkbox event fires.
        if (ResetProvisioningMissionButton is not null)
        {
            ResetProvisioningMissionButton.IsEnabled = ResetMissionConfirmationCheckBox.IsChecked == true;
        }
    }

    /// <summary>
    /// Runs the owner-confirmed reset. The steps are ordered so nothing is archived while Windows
    /// Setup or an unpaused pass could still be working.
    /// </summary>
    private async void ResetProvisioningMissionButton_Click(object sender, RoutedEventArgs e)
    {
        // Windows Setup activity blocks the reset before any dialog is shown.
        if (IsWindowsSetupActive())
        {
            ProvisioningResetStatusText.Text =
                "RESET HELD • Windows Setup is currently active. Finish or safely stop Windows Setup before resetting the mission.";
            ProvisioningResetStatusText.Foreground = new SolidColorBrush(Color.FromRgb(255, 190, 92));
            return;
        }

        // The dialog defaults to No, so pressing Enter does not confirm the reset.
        var confirmation = MessageBox.Show(
            "This will archive the current EVBEDEX provisioning mission and return Provisioning Manager to a virgin Windows 10 → Windows 11 test state.\n\nLicensing, owner settings, ISO media, Driver Vault, reports, archives, recovery resources, and restore points will remain intact.\n\nContinue?",
            "EVBEDEX Mission Reset",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        if (_provisioningPassRunning)
        {
            // A running pass must have reached Paused. A pass still inside a step holds the reset,
            // and nothing is cancelled.
            if (App.MissionEngine.Snapshot.Status != Engines.Mission.EvbedexMissionStatus.Paused)
            {
                ProvisioningResetStatusText.Text =
                    "RESET HELD • EVBEDEX is still completing an atomic provisioning step. Pause and wait for the numbered checkpoint to be secured before resetting.";
                ProvisioningResetStatusText.Foreground = new SolidColorBrush(Color.FromRgb(255, 190, 92));
                return;
            }

            ResetProvisioningMissionButton.IsEnabled = false;
            ReturnFromProvisioningResetButton.IsEnabled = false;
            ProvisioningResetStatusText.Text =
                "STOPPING SAFELY • Closing the paused in-memory provisioning pass at the secured numbered checkpoint...";
            ProvisioningResetStatusText.Foreground = (Brush)FindResource("AccentBlueBrush");

            // Cancellation is requested, then the flag is polled every 100 ms for up to 5 seconds,
            // about 50 checks. The pass clears `_provisioningPassRunning` itself when it exits.
            _provisioningCancellation?.Cancel();
            var stopDeadlineUtc = DateTime.UtcNow.AddSeconds(5);
            while (_provisioningPassRunning && DateTime.UtcNow < stopDeadlineUtc)
            {
                await Task.Delay(100);
            }

            // On timeout nothing is archived. Both buttons return to their prior enablement so the
            // owner can retry or leave.
            if (_provisioningPassRunning)
            {
                ProvisioningResetStatusText.Text =
                    "RESET HELD • The paused pass did not close within the safety window. Exit SyriLio, relaunch, and open Mission Reset before resuming provisioning.";
                ProvisioningResetStatusText.Foreground = new SolidColorBrush(Color.FromRgb(255, 190, 92));
                ResetProvisioningMissionButton.IsEnabled = ResetMissionConfirmationCheckBox.IsChecked == true;
                ReturnFromProvisioningResetButton.IsEnabled = true;
                return;
            }
        }

        ResetProvisioningMissionButton.IsEnabled = false;
        ReturnFromProvisioningResetButton.IsEnabled = false;
        ProvisioningResetStatusText.Text =
            "RESETTING • Archiving mission evidence and clearing EVBEDEX operational state...";
        ProvisioningResetStatusText.Foreground = (Brush)FindResource("AccentBlueBrush");

        try
        {
            // The mission id is read before the archive resets the operational state, so the
            // cancellation reason can name it.
            var previousMissionId = App.OperationalStateStore.State.ActiveMissionId;
            // The mission engine is closed first, then the operational store is archived and
            // reset. After that, the current Systory execution context is cleared of its mission.
            var missionEngineMissionId = await App.MissionEngine.CancelActiveMissionForOwnerResetAsync(
                $"Owner-confirmed Mission Reset. Operational mission at reset boundary: {previousMissionId ?? "<none>"}.");
            var archivePath = await App.OperationalStateStore.ArchiveAndResetAsync();
            EventArchitecture.Events.SystoryExecutionContext.SetMission(null);

            // The success message adds the closed mission id and the archive path only when each
            // is non-blank.
            ProvisioningResetStatusText.Text =
                "RESET COMPLETE • EVBEDEX is at virgin mission state. The prior Mission Engine identity was terminalized with no successor authority. Close and relaunch SyriLio; the next provisioning mission will begin as Boot 1." +
                (string.IsNullOrWhiteSpace(missionEngineMissionId)
                    ? string.Empty
                    : $"\nClosed Mission Engine mission: {missionEngineMissionId}") +
                (string.IsNullOrWhiteSpace(archivePath) ? string.Empty : $"\nArchived operational evidence: {archivePath}");
            ProvisioningResetStatusText.Foreground = (Brush)FindResource("AccentGreenBrush");
            SetD2Status(
                "Mission Reset",
                "Virgin provisioning state established",
                "Close and relaunch SyriLio before the next test.",
                "Responsive • Restart required");

            // On success both buttons stay disabled, and the only new control offered is Exit,
            // because the status text asks for a relaunch.
            ExitAfterProvisioningResetButton.Visibility = Visibility.Visible;
        }
        catch (Exception exception)
        {
            // Any exception from the cancel or archive calls is shown as its message. The buttons
            // then re-enable so the owner can retry.
            ProvisioningResetStatusText.Text = $"RESET FAILED • {exception.Message}";
            ProvisioningResetStatusText.Foreground = new SolidColorBrush(Color.FromRgb(255, 190, 92));
            ResetProvisioningMissionButton.IsEnabled = ResetMissionConfirmationCheckBox.IsChecked == true;
            ReturnFromProvisioningResetButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shared by the reset view and the reset button to ask whether Windows Setup custody is
    /// active.
    /// </summary>
    private static bool IsWindowsSetupActive()
    {
        return Evbedex.OwnerTrust.OwnerExitTrustEvaluator.IsWindowsSetupCustodyActive();
    }

    /// <summary>
    /// Leaving the reset view also clears its tap count, so reopening it takes a new five-tap
    /// sequence.
    /// </summary>
    private void ReturnFromProvisioningResetButton_Click(object sender, RoutedEventArgs e)
    {
        _provisioningResetTapCount = 0;
        ProvisioningMissionResetView.Visibility = Visibility.Collapsed;
        WorkspaceReadyView.Visibility = Visibility.Visible;
    }

    private void ExitAfterProvisioningResetButton_Click(object sender, RoutedEventArgs e)
    {
        App.RequestApplicationExit();
    }

    /// <summary>
    /// Fills the hardware-truth console from the current snapshot. With no snapshot yet, it shows
    /// placeholders and an "ESTABLISHING" state.
    /// </summary>
    private void PopulateHardwareTruthConsole()
    {
        var snapshot = App.HardwareTruth.Current;

        InstrumentationDiscoveryText.Text = App.HardwareTruth.BuildConsoleReport();

        if (snapshot is null)
        {
            HardwareTruthConfidenceText.Text = "--";
            HardwareTruthProviderText.Text = "-- / --";
            HardwareTruthTimestampText.Text = "WAITING";
            HardwareTruthLiveText.Text = "ESTABLISHING";
            HardwareTruthLiveText.Foreground = new SolidColorBrush(Color.FromRgb(47, 131, 255));
            HardwareTruthLiveIndicator.Fill = HardwareTruthLiveText.Foreground;
            return;
        }

        // Provider text reads successes over total, for example "3 / 4" when one of four providers
        // failed.
        var successfulProviders = snapshot.ProviderObservations.Count(provider => provider.Success);
        var totalProviders = snapshot.ProviderObservations.Count;

        // The "P1" format shows the confidence as a percentage with one decimal, so 0.875 becomes
        // 87.5 percent.
        HardwareTruthConfidenceText.Text = snapshot.DiscoveryConfidence.ToString("P1");
        HardwareTruthProviderText.Text = $"{successfulProviders} / {totalProviders}";
        HardwareTruthTimestampText.Text = snapshot.TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        HardwareTruthLiveText.Text = "ESTABLISHED";
        HardwareTruthLiveText.Foreground = new SolidColorBrush(Color.FromRgb(76, 221, 100));
        HardwareTruthLiveIndicator.Fill = HardwareTruthLiveText.Foreground;
        // The status line reports whether the snapshot's delta shows a hardware change since the
        // stored inventory.
        InstrumentationDiscoveryStatus.Text = snapshot.Delta.HasChanges
            ? "HARDWARE TRUTH ESTABLISHED • HARDWARE DELTA DETECTED"
            : "HARDWARE TRUTH ESTABLISHED • CANONICAL INVENTORY CURRENT";
        InstrumentationDiscoveryStatus.Foreground = new SolidColorBrush(Color.FromRgb(76, 221, 100));
    }

    /// <summary>
    /// Refreshes the live diagnostics text while the diagnostics view is visible. Consoles other
    /// than the three named here, such as HardwareTruth, are not refreshed by the timer.
    /// </summary>
    private void EvbedexDiagnosticsTimer_Tick(object? sender, EventArgs? e)
    {
        if (InstrumentationDiscoveryView.Visibility != Visibility.Visible)
        {
            return;
        }

        if (string.Equals(_activeDiagnosticsConsole, "EvbedexVision", StringComparison.Ordinal))
        {
            InstrumentationDiscoveryText.Text = Engines.WindowIdentity.WindowIdentityEngine.BuildLiveDiagnosticReport();
            DiagnosticsTertiaryButton.IsEnabled = Engines.WindowIdentity.WindowIdentityEngine.HasDiagnosticIssues;
            return;
        }

        if (string.Equals(_activeDiagnosticsConsole, "EvbedexSystory", StringComparison.Ordinal))
        {
            // The provider field's text doubles as the mode switch in the Systory console.
            // "NETWORK" selects the network engine's Systory report; anything else selects the
            // window identity engine's.
            var networkActive = string.Equals(
                HardwareTruthProviderText.Text,
                "NETWORK",
                StringComparison.Ordinal);
            InstrumentationDiscoveryText.Text = networkActive
                ? Engines.NetworkDiagnostics.NetworkDiagnosticsEngine.BuildSystoryDiagnosticReport()
                : Engines.WindowIdentity.WindowIdentityEngine.BuildSystoryDiagnosticReport();
            // In network mode the print button is always enabled. Otherwise it is enabled only
            // while window identity reports issues.
            DiagnosticsTertiaryButton.IsEnabled = networkActive ||
                                                  Engines.WindowIdentity.WindowIdentityEngine.HasDiagnosticIssues;
            return;
        }

        if (string.Equals(_activeDiagnosticsConsole, "EvbedexNetwork", StringComparison.Ordinal))
        {
            InstrumentationDiscoveryText.Text = Engines.NetworkDiagnostics.NetworkDiagnosticsEngine.BuildLiveDiagnosticReport();
            DiagnosticsTertiaryButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Switches the shared diagnostics view into Vision mode. Setting `_activeDiagnosticsConsole`
    /// first lets the timer keep refreshing this console.
    /// </summary>
    private void ShowEvbedexVisionConsole()
    {
        _activeDiagnosticsConsole = "EvbedexVision";

        HardwareTruthConsoleTitle.Text = "EVBEDEX DIAGNOSTICS // EVBEDEX VISION";
        HardwareTruthConsoleSubtitle.Text =
            "Live Window Identity state plus durable mission-scoped observation and adjudication evidence.";
        HardwareTruthConfidenceText.Text = "LIVE";
        // The provider field is set to "WIE", not "NETWORK", so a later Systory tick starts with
        // the window identity report.
        HardwareTruthProviderText.Text = "WIE";
        HardwareTruthTimestampText.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        HardwareTruthLiveText.Text = "ACTIVE";
        HardwareTruthLiveText.Foreground = new SolidColorBrush(Color.FromRgb(76, 221, 100));
        HardwareTruthLiveIndicator.Fill = HardwareTruthLiveText.Foreground;

        InstrumentationDiscoveryText.Text =
            Engines.WindowIdentity.WindowIdentityEngine.BuildLiveDiagnosticReport();
        InstrumentationDiscoveryStatus.Text =
            Engines.WindowIdentity.WindowIdentityEngine.HasDiagnosticIssues
                ? "ISSUE(S) DETECTED • SURGICAL PRINT CONTEXT AVAILABLE"
                : "WIE LIVE • MISSION FLIGHT RECORDER ACTIVE • NO DIAGNOSTIC ISSUES";
        InstrumentationDiscoveryStatus.Foreground = new SolidColorBrush(
            Engines.WindowIdentity.WindowIdentityEngine.HasDiagnosticIssues
                ? Color.FromRgb(235, 180, 87)
                : Color.FromRgb(76, 221, 100));

        // The engine tabs are shown and the refresh button is hidden. The Secondary and Tertiary
        // buttons are relabelled for Systory and issue printing.
        EvbedexEngineTabs.Visibility = Visibility.Visible;
        RefreshDiscoveryButton.Visibility = Visibility.Collapsed;
        RefreshDiscoveryButton.Content = "EVBEDEX VISION";
        RefreshDiscoveryButton.IsEnabled = false;

        DiagnosticsSecondaryButton.Content = "SYSTORY";
        DiagnosticsTertiaryButton.Content = "PRINT ISSUE(S)";
        // Print is enabled only while issues exist, and the timer re-evaluates this on each tick.
        DiagnosticsTertiaryButton.IsEnabled =
            Engines.WindowIdentity.WindowIdentityEngine.HasDiagnosticIssues;

        WorkspaceReadyView.Visibility = Visibility.Collapsed;
        InstrumentationDiscoveryView.Visibility = Visibility.Visible;
    }
}
