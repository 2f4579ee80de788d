/*
 * Runs the main window's own chrome and the owner command surface. It covers the title-bar
 * buttons, edge-drag resizing, the six-step process ribbon, a per-stage task clock, polled
 * vault-folder indicators and admission of the Continue/Begin commands. The task clock keeps a
 * live stopwatch for the active display stage and banks finished time into a dictionary keyed by
 * stage, which SetDisplayStage does before each switch. Owner commands first pass
 * RecomputeOwnerCommandAuthority. On the Provision stage they then try, in a fixed order: the
 * restart governor, servicing recovery, final-install resume, and exact pre-setup resume or a
 * fresh media-only pass. Each Try… admission method re-reads durable mission and operational
 * state; on refusal it sets ContinueStageButton to Tag "Hold", disables it and writes the reason
 * through SetD2Status.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Engines.Provisioning;
using SyriLio.Platform.Runtime;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.OwnerTrust;
using SyriLio.Platform.Evbedex.Settings;
using SyriLio.Platform.Views.Provisioning;

namespace SyriLio.Platform;

public partial class MainWindow
{
    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleMaximize();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Runs on every state change, minimize included, so the margin, grip visibility, layout width,
    /// telemetry lock and taskbar icon are all reapplied together.
    /// </summary>
    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        ApplyWindowStateVisuals();
        ApplyResponsiveLayout(ActualWidth);
        QueueTelemetryChassisLock();
        ReassertNativeTaskbarIcon();
    }

    private void ApplyWindowStateVisuals()
    {
        bool maximized = WindowState == WindowState.Maximized;
        // Maximized drops the 8-pixel outer margin so the content fills the screen; the resize
        // grips are hidden because edge dragging is refused outside Normal state anyway.
        EvbedexAssemblyGrid.Margin = maximized ? new Thickness(0) : new Thickness(8);
        EvbedexOuterFrame.BorderThickness = new Thickness(1);
        ResizeGripLayer.Visibility = maximized ? Visibility.Collapsed : Visibility.Visible;
        MaximizeButton.Content = maximized ? "❐" : "□";
        MaximizeButton.ToolTip = maximized ? "Restore Down" : "Maximize";
    }

    private void ToggleMaximize()
    {
        // Any state other than Maximized, Minimized included, goes to Maximized; only Maximized
        // returns to Normal.
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void ResizeThumb_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
    }

    private void ResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // Edge dragging is honoured only in Normal state, and only from a Thumb, whose Tag names
        // the edge being dragged.
        if (WindowState != WindowState.Normal || sender is not System.Windows.Controls.Primitives.Thumb thumb)
        {
            return;
        }

        // A missing or non-string Tag gives an empty edge, so no branch below matches and the drag
        // does nothing; a tag containing two words, such as "BottomRight", runs both matching
        // branches.
        string edge = thumb.Tag as string ?? string.Empty;
        double deltaX = e.HorizontalChange;
        double deltaY = e.VerticalChange;

        if (edge.Contains("Right", StringComparison.Ordinal))
        {
            // Right and bottom edges clamp to the minimum: ActualWidth 900, MinWidth 800 and
            // deltaX -150 give 750, which becomes 800.
            Width = Math.Max(MinWidth, ActualWidth + deltaX);
        }

        if (edge.Contains("Bottom", StringComparison.Ordinal))
        {
            Height = Math.Max(MinHeight, ActualHeight + deltaY);
        }

        if (edge.Contains("Left", StringComparison.Ordinal))
        {
            // Left and top edges move the origin and the size together. A step that would go below
            // the minimum is dropped whole rather than clamped, so the opposite edge stays put.
            // For example, ActualWidth 820, MinWidth 800 and deltaX +30 give 790, so nothing
            // changes.
            double nextWidth = ActualWidth - deltaX;
            if (nextWidth >= MinWidth)
            {
                Left += deltaX;
                Width = nextWidth;
            }
        }

        if (edge.Contains("Top", StringComparison.Ordinal))
        {
            double nextHeight = ActualHeight - deltaY;
            if (nextHeight >= MinHeight)
            {
                Top += deltaY;
                Height = nextHeight;
            }
        }
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Modal: the dialog blocks until closed, and Owner keeps it centred over and above this
        // window.
        new SettingsWindow(App.SessionManager) { Owner = this }.ShowDialog();
    }

    private void BackStageButton_Click(object sender, RoutedEventArgs e)
    {
        // Steps back by enum ordinal, which relies on ProvisioningStage values being contiguous;
        // Scan is treated as the first stage that can be backed out of.
        if (_activeProvisioningStage == ProvisioningStage.Scan) return;
        ShowProvisioningStage((ProvisioningStage)((int)_activeProvisioningStage - 1));
    }

    private void D2ElapsedTimer_Tick(object? sender, EventArgs e)
    {
        // Two clocks are shown: the per-display-stage stopwatch and the whole-mission stopwatch.
        CurrentElapsedText.Text = FormatMissionDuration(_d2StageStopwatch.Elapsed);
        HudElapsedText.Text = FormatMissionDuration(_missionStopwatch.Elapsed);
    }

    private static string FormatMissionDuration(TimeSpan elapsed)
    {
        // Hours come from TotalHours, so they do not wrap at a day: 26 h 5 min 3 s prints
        // "26:05:03".
        return $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    private void ScanStage_AssessmentProgressChanged(object? sender, AssessmentProgressEventArgs e)
    {
        // Progress from the scan view is ignored once another provisioning stage is active, so
        // late events cannot repaint its status.
        if (_activeProvisioningStage != ProvisioningStage.Scan) return;
        SetD2Status(e.Phase, e.Activity, e.Detail, e.SystemState);
        // Report, Details and Ready all map to the Details display stage; other ribbon steps leave
        // the display stage unchanged.
        switch (e.RibbonStep)
        {
            case AssessmentRibbonStep.Scan:
                SetDisplayStage(MissionDisplayStage.Scan, false);
                break;
            case AssessmentRibbonStep.Report:
            case AssessmentRibbonStep.Details:
            case AssessmentRibbonStep.Ready:
                SetDisplayStage(MissionDisplayStage.Details, false);
                break;
        }
        // The ribbon is pinned here (Welcome complete, Scan active), which is why SetDisplayStage
        // is told above not to project onto it.
        SetProcessRibbon(1, 1);
    }

    private void SetD2Status(string phase, string activity, string detail, string systemState)
    {
        CurrentPhaseText.Text = phase;
        CurrentActivityText.Text = activity;
        CurrentActivityDetailText.Text = detail;
        CurrentSystemStateText.Text = systemState;
        // Any state text containing "Attention", in any case, turns amber; everything else uses
        // the green accent resource.
        CurrentSystemStateText.Foreground = systemState.Contains("Attention", StringComparison.OrdinalIgnoreCase)
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 190, 92))
            : (System.Windows.Media.Brush)FindResource("AccentGreenBrush");
    }

    private void SetProcessRibbon(int activeIndex, int completedCount)
    {
        var labels = new[] { WelcomeRibbonText, ScanRibbonText, ActivateRibbonText, AgreementsRibbonText, ProvisionRibbonText, CompleteRibbonText };
        var lines = new[] { WelcomeRibbonLine, ScanRibbonLine, ActivateRibbonLine, AgreementsRibbonLine, ProvisionRibbonLine };
        var names = new[] { "Welcome", "Scan", "Activate", "Agreements", "Provision", "Complete" };
        var green = (System.Windows.Media.Brush)FindResource("AccentGreenBrush");
        var blue = (System.Windows.Media.Brush)FindResource("AccentBlueBrush");
        var muted = (System.Windows.Media.Brush)FindResource("TextMutedBrush");
        var inactiveLine = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(48, 58, 69));
        for (int i = 0; i < labels.Length; i++)
        {
            bool complete = i < completedCount;
            bool active = i == activeIndex;
            labels[i].Text = complete ? "✓  " + names[i] : $"{i + 1}  {names[i]}";
            labels[i].Foreground = complete ? green : active ? blue : muted;
            labels[i].FontWeight = active ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
        }
        for (int i = 0; i < lines.Length; i++)
        {
            lines[i].Background = i < completedCount ? green : i == activeIndex ? blue : inactiveLine;
        }
    }

    private void SetDisplayStage(MissionDisplayStage displayStage, bool projectToProcessRibbon = true)
    {
        // On a real stage change, time already run is banked to the old stage before the switch,
        // and the stopwatch restarts from zero. It restarts only if the clock is authorized and no
        // pause is active or requested.
        if (_activeDisplayStage != displayStage)
        {
            CaptureActiveTaskTime();
            _activeDisplayStage = displayStage;
            _d2StageStopwatch.Reset();
            if (_taskClockAuthorized && !_evbedexPaused && !_evbedexPauseRequested) _d2StageStopwatch.Start();
            CurrentElapsedText.Text = "00:00:00";
        }
        else if (_taskClockAuthorized && !_evbedexPaused && !_evbedexPauseRequested && !_d2StageStopwatch.IsRunning)
        {
            _d2StageStopwatch.Start();
        }

        if (projectToProcessRibbon)
        {
            // Scan and Details share ribbon slot 1; an unmatched stage falls to 0, which makes
            // Welcome active with nothing completed.
            int active = displayStage switch
            {
                MissionDisplayStage.Scan or MissionDisplayStage.Details => 1,
                MissionDisplayStage.Activate => 2,
                MissionDisplayStage.Agreements => 3,
                MissionDisplayStage.Provision => 4,
                MissionDisplayStage.Complete => 5,
                _ => 0
            };
            // Every step before the active one is shown complete; Complete uses 6 so all six
            // labels, Complete itself included, get ticks.
            int completed = displayStage == MissionDisplayStage.Complete ? 6 : active;
            SetProcessRibbon(active, completed);
        }
    }

    private void AuthorizeTaskClock()
    {
        // Authorization is set here and nothing in this file clears it; owner commands call this
        // before starting any pass.
        _taskClockAuthorized = true;
        ResumeTaskClock();
    }

    private void ResumeTaskClock()
    {
        // Resumes only when authorized, not paused, no pause pending and not already running.
        if (!_taskClockAuthorized || _evbedexPaused || _evbedexPauseRequested || _d2StageStopwatch.IsRunning) return;
        _d2StageStopwatch.Start();
    }

    private void PauseTaskClock()
    {
        // Stopping without banking keeps the elapsed value in the stopwatch, so a later Start
        // continues the same stage's count.
        if (_d2StageStopwatch.IsRunning) _d2StageStopwatch.Stop();
    }

    private void CaptureActiveTaskTime()
    {
        // An idle stopwatch at zero has nothing to bank. A missing dictionary entry reads as zero
        // via TryGetValue. This method does not reset the stopwatch, so callers must Reset after
        // banking, as SetDisplayStage does, or the same interval is counted twice.
        if (!_d2StageStopwatch.IsRunning && _d2StageStopwatch.Elapsed == TimeSpan.Zero) return;
        _d2StageStopwatch.Stop();
        _stageDurations.TryGetValue(_activeDisplayStage, out TimeSpan prior);
        _stageDurations[_activeDisplayStage] = prior + _d2StageStopwatch.Elapsed;
    }

    private TimeSpan GetStageDuration(MissionDisplayStage stage)
    {
        _stageDurations.TryGetValue(stage, out TimeSpan duration);
        // Live time is added only for the active stage while running; time held in a stopped but
        // unbanked stopwatch is not included.
        if (stage == _activeDisplayStage && _d2StageStopwatch.IsRunning) duration += _d2StageStopwatch.Elapsed;
        return duration;
    }

    private void ScanStage_DriverVaultActivity(object? sender, DriverVaultActivityEventArgs e)
    {
        // An Open activity opens a closed vault; any activity then pulses the button, but only
        // while the vault is open.
        if (e.Kind == DriverVaultActivityKind.Open && !_vaultOpen) ToggleVault();
        if (_vaultOpen) PulseDriverVault();
    }

    private void PulseDriverVault() => PulseVaultResource(DriverVaultButton);

    /// <summary>
    /// Fades opacity from 1.0 to 0.58 and back in 1040 ms per cycle; three repeats last about 3.1
    /// s. Starting it again replaces any running opacity animation on the button.
    /// </summary>
    private static void PulseVaultResource(System.Windows.Controls.Button button, int repeats = 3)
    {
        var animation = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = 1.0,
            To = 0.58,
            Duration = TimeSpan.FromMilliseconds(520),
            AutoReverse = true,
            RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(repeats)
        };
        button.BeginAnimation(System.Windows.UIElement.OpacityProperty, animation);
    }

    /// <summary>
    /// A blue, zero-depth shadow marks a folder with content; null removes the effect.
    /// </summary>
    private static void SetVaultPayloadGlow(System.Windows.Controls.Button button, bool ready)
        => button.Effect = ready
            ? new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Color.FromRgb(46, 140, 255), BlurRadius = 14, ShadowDepth = 0, Opacity = .82 }
            : null;

    /// <summary>
    /// Counts files recursively. The optional extension includes its dot (".iso") and is compared
    /// case-insensitively. A missing folder or any enumeration exception gives 0, so an unreadable
    /// folder looks empty.
    /// </summary>
    private static int CountPayloadFiles(string path, string? extension = null)
    {
        try
        {
            if (!Directory.Exists(path)) return 0;
            return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .Count(file => extension is null || string.Equals(Path.GetExtension(file), extension, StringComparison.OrdinalIgnoreCase));
        }
        catch { return 0; }
    }

    /// <summary>
    /// Polled on a timer: counts six runtime folders and lights each matching vault button when its
    /// folder holds files; the ISO library counts only .iso files.
    /// </summary>
    private void VaultPayloadTimer_Tick(object? sender, EventArgs e)
    {
        int drivers = CountPayloadFiles(RuntimePaths.DriverVault);
        int reports = CountPayloadFiles(RuntimePaths.Reports);
        int isos = CountPayloadFiles(RuntimePaths.IsoLibrary, ".iso");
        int recovery = CountPayloadFiles(RuntimePaths.Recovery);
        int downloads = CountPayloadFiles(RuntimePaths.Downloads);
        int archives = CountPayloadFiles(RuntimePaths.Archives);
        // Pulses mark only an increase since the last tick. While a stored count is negative, the
        // comparison is skipped, so that sample only sets the baseline; decreases never pulse.
        if (_lastDriverPayloadCount >= 0 && drivers > _lastDriverPayloadCount) PulseVaultResource(DriverVaultButton);
        if (_lastReportPayloadCount >= 0 && reports > _lastReportPayloadCount) PulseVaultResource(ReportsButton);
        _lastDriverPayloadCount = drivers;
        _lastReportPayloadCount = reports;
        SetVaultPayloadGlow(DriverVaultButton, drivers > 0);
        SetVaultPayloadGlow(IsoLibraryButton, isos > 0);
        SetVaultPayloadGlow(OwnerSecretsButton, recovery > 0);
        SetVaultPayloadGlow(ReportsButton, reports > 0);
        SetVaultPayloadGlow(DownloadsButton, downloads > 0);
        SetVaultPayloadGlow(ArchivesButton, archives > 0);
    }

    /// <summary>
    /// Pulses the ISO button with no end until EndIsoAcquisitionPulse clears it.
    /// </summary>
    private void BeginIsoAcquisitionPulse()
    {
        var animation = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = 1.0,
            To = 0.52,
            Duration = TimeSpan.FromMilliseconds(700),
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
        };
        IsoLibraryButton.BeginAnimation(System.Windows.UIElement.OpacityProperty, animation);
    }

    private void EndIsoAcquisitionPulse()
    {
        // A null animation detaches the running one; Opacity is then set so the button ends fully
        // opaque.
        IsoLibraryButton.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
        IsoLibraryButton.Opacity = 1.0;
    }

    // ===== Owner decisions are admitted by typed workflow authority =====
    private void ScanStage_AssessmentStateChanged(object? sender, EventArgs e)
    {
        // Losing the workflow state re-arms the plans-access prompt for the next assessment.
        if (ScanStage.WorkflowState is null) _plansAccessPromptedForCurrentAssessment = false;
        // Authority is recomputed only while Scan is the active stage; the same rule applies to
        // each stage handler below.
        if (_activeProvisioningStage == ProvisioningStage.Scan)
        {
            RecomputeOwnerCommandAuthority();
            MaybeOpenPlansAccessAfterAssessment();
        }
    }

    private void ActivateStage_AuthorizationChanged(object? sender, EventArgs e)
    {
        if (_activeProvisioningStage == ProvisioningStage.Activate) RecomputeOwnerCommandAuthority();
    }

    private void TermsStage_AcceptanceAvailabilityChanged(object? sender, EventArgs e)
    {
        if (_activeProvisioningStage == ProvisioningStage.Terms) RecomputeOwnerCommandAuthority();
    }

    private void ChecklistStage_AuthorizationChanged(object? sender, EventArgs e)
    {
        if (_activeProvisioningStage == ProvisioningStage.Checklist) RecomputeOwnerCommandAuthority();
    }

    private ProvisioningServicingInterruptionResumeDecision EvaluatePreSetupServicingInterruptionResume()
    {
        // Gathers live servicing and identity evidence and combines it with the mission snapshot
        // and durable operational state; a durable resume marker is mandatory.
        var servicingState = WindowsServicingStateProbe.Observe();
        CurrentWindowsIdentityEvidence currentIdentity = CurrentWindowsIdentityProbe.Observe();
        return ProvisioningServicingInterruptionResumePolicy.Evaluate(
            App.MissionEngine.Snapshot,
            App.OperationalStateStore.State,
            servicingState,
            OwnerExitTrustEvaluator.IsWindowsSetupCustodyActive(),
            currentIdentity.BuildNumber >= 22000,
            requireDurableResumeMarker: true);
    }

    private bool IsPreSetupServicingRecoveryRequested()
        => !string.IsNullOrWhiteSpace(_pendingPreSetupServicingRecoveryStepId);

    /// <summary>
    /// The decision is evaluated before any gate, so both out values are set even when admission
    /// fails. The gates run in order: boot preflight, step cursor, then ISO identity.
    /// </summary>
    private bool TryResolvePreSetupServicingRecoveryForOwnerAdmission(
        out ProvisioningServicingInterruptionResumeDecision decision,
        out string? isoPath)
    {
        decision = EvaluatePreSetupServicingInterruptionResume();
        isoPath = _pendingPreSetupServicingRecoveryIsoPath;
        if (!App.StartupBootAuthorityPreflight.ReconciliationEligible)
        {
            ContinueStageButton.Tag = "Hold";
            ContinueStageButton.IsEnabled = false;
            SetD2Status(
                "Windows Setup Recovery Hold",
                "Boot authority does not admit servicing recovery",
                App.StartupBootAuthorityPreflight.Summary,
                "Protected • Exact bookmark/mission authority required");
            return false;
        }

        // The pending cursor must be present and equal the policy's successor ignoring case; an
        // empty cursor or a null successor fails.
        bool successorMatches = !string.IsNullOrWhiteSpace(_pendingPreSetupServicingRecoveryStepId) &&
            string.Equals(
                _pendingPreSetupServicingRecoveryStepId,
                decision.NextLegalSuccessorActionId,
                StringComparison.OrdinalIgnoreCase);
        EvbedexOperationalState durableOperational = App.OperationalStateStore.State;
        bool isoMatchesDurableIdentity = false;
        // The ISO is accepted only when the pending and durable paths are both set and the durable
        // length, hash and validation time are all recorded. The hash and time need only be
        // present; the comparison checks that the file exists, that the full paths match ignoring
        // case, and that the byte lengths are equal.
        if (!string.IsNullOrWhiteSpace(isoPath) && !string.IsNullOrWhiteSpace(durableOperational.ManagedIsoPath))
        {
            if (durableOperational.MediaLengthBytes.HasValue &&
                !string.IsNullOrWhiteSpace(durableOperational.MediaSha256) &&
                durableOperational.MediaValidatedUtc.HasValue)
            {
                try
                {
                    var candidate = new FileInfo(isoPath);
                    isoMatchesDurableIdentity = candidate.Exists &&
                        Path.GetFullPath(isoPath).Equals(Path.GetFullPath(durableOperational.ManagedIsoPath), StringComparison.OrdinalIgnoreCase) &&
                        candidate.Length == durableOperational.MediaLengthBytes.Value;
                }
                catch
                {
                    // An unusable path that makes FileInfo or GetFullPath throw counts as a
                    // mismatch rather than an error.
                    isoMatchesDurableIdentity = false;
                }
            }
        }
        if (!decision.CanResume || !successorMatches || !isoMatchesDurableIdentity)
        {
            ContinueStageButton.Tag = "Hold";
            ContinueStageButton.IsEnabled = false;
            // The reason shown follows the first failing check: policy denial, then cursor
            // mismatch, then ISO mismatch.
            string reason = decision.CanResume
                ? successorMatches
                    ? "The re-proved ISO no longer matches its durable path/length/hash-bearing identity."
                    : $"Pending servicing-recovery cursor '{_pendingPreSetupServicingRecoveryStepId ?? "<none>"}' does not match durable successor '{decision.NextLegalSuccessorActionId ?? "<none>"}'."
                : decision.Reason;
            SetD2Status(
                "Windows Setup Recovery Hold",
                "Exact servicing-recovery admission denied",
                reason,
                "Protected • No PR-1600 replay • No media reacquisition");
            return false;
        }

        return true;
    }

    private bool TryResolveExactPreSetupResumeForOwnerAdmission(
        bool resumePreProvisionRestart,
        out string? exactResumeStepId)
    {
        exactResumeStepId = null;
        // The restart-continuation route returns true with a null step id, so the media-only pass
        // gets no exact successor.
        if (resumePreProvisionRestart)
        {
            var restartContinuation = PreSetupRestartGovernor.EvaluateContinuationTruth(
                App.MissionEngine.Snapshot,
                App.OperationalStateStore.State,
                OwnerExitTrustEvaluator.IsWindowsSetupCustodyActive(),
                true);
            if (!App.StartupBootAuthorityPreflight.ReconciliationEligible || !restartContinuation.CanResume)
            {
                ContinueStageButton.Tag = "Hold";
                ContinueStageButton.IsEnabled = false;
                SetD2Status(
                    "Post-Restart Verification Hold",
                    "Durable restart continuation is not yet admissible",
                    App.StartupBootAuthorityPreflight.ReconciliationEligible
                        ? restartContinuation.Reason
                        : App.StartupBootAuthorityPreflight.Summary,
                    "Protected • Exact parked successor only • No checkpoint guessing");
                return false;
            }

            return true;
        }

        var missionSnapshot = App.MissionEngine.Snapshot;
        // Exact resume applies only to a paused mission or a pending cursor; otherwise admission
        // passes at once with a null step id, which means a fresh pass.
        bool resumableExactMission = missionSnapshot.Status == EvbedexMissionStatus.Paused ||
            !string.IsNullOrWhiteSpace(_pendingExactPreSetupResumeStepId);
        if (!resumableExactMission) return true;

        if (!App.StartupBootAuthorityPreflight.ReconciliationEligible)
        {
            ContinueStageButton.Tag = "Hold";
            ContinueStageButton.IsEnabled = false;
            SetD2Status(
                "Provisioning Resume Hold",
                "Boot authority does not admit exact resume",
                App.StartupBootAuthorityPreflight.Summary,
                "Protected • Exact bookmark/mission authority required");
            return false;
        }

        var decision = ProvisioningExactResumePolicy.Evaluate(
            missionSnapshot,
            App.OperationalStateStore.State,
            OwnerExitTrustEvaluator.IsWindowsSetupCustodyActive(),
            requireDurableResumeMarker: true);
        // Unlike servicing recovery, an empty pending cursor counts as a match, so a paused
        // mission takes whatever successor the policy names.
        bool successorMatches = string.IsNullOrWhiteSpace(_pendingExactPreSetupResumeStepId) ||
            string.Equals(_pendingExactPreSetupResumeStepId, decision.NextLegalSuccessorActionId, StringComparison.OrdinalIgnoreCase);
        if (!decision.CanResume || !successorMatches)
        {
            ContinueStageButton.Tag = "Hold";
            ContinueStageButton.IsEnabled = false;
            SetD2Status(
                "Provisioning Resume Hold",
                "Exact successor admission denied",
                successorMatches
                    ? decision.Reason
                    : $"Pending Owner cursor '{_pendingExactPreSetupResumeStepId}' does not match durable successor '{decision.NextLegalSuccessorActionId}'.",
                "Protected • No numbered skip/replay permitted");
            return false;
        }

        // The successor reported is the policy's value, which equals the pending cursor ignoring
        // case whenever a cursor was set.
        exactResumeStepId = decision.NextLegalSuccessorActionId;
        return true;
    }

    private bool IsFinalInstallResumeRequested()
    {
        var mission = App.MissionEngine.Snapshot;
        // Requested either by an explicit cursor or because the mission snapshot sits at a
        // possible final-install boundary.
        return !string.IsNullOrWhiteSpace(_pendingFinalInstallResumeStepId) ||
            ProvisioningFinalInstallResumePolicy.IsPotentialFinalInstallBoundary(mission);
    }

    private bool TryResolveFinalInstallResumeForOwnerAdmission(
        out ProvisioningFinalInstallResumeDecision decision)
    {
        // Evaluated before the preflight gate, passing the interrupted-recovery flag and reason as
        // stored.
        decision = ProvisioningFinalInstallResumePolicy.Evaluate(
            App.MissionEngine.Snapshot,
            App.OperationalStateStore.State,
            requireDurableResumeMarker: true,
            interruptedIsolationOwnerSafeToRetry: _pendingInterruptedPr2500RecoverySafe,
            interruptedIsolationOwnerRecoveryReason: _pendingInterruptedPr2500RecoveryReason);
        if (!App.StartupBootAuthorityPreflight.ReconciliationEligible)
        {
            ContinueStageButton.Tag = "Hold";
            ContinueStageButton.IsEnabled = false;
            SetD2Status(
                "Final Install Resume Hold",
                "Boot authority does not admit final-install resume",
                App.StartupBootAuthorityPreflight.Summary,
                "Protected • Exact bookmark/mission authority required");
            return false;
        }

        bool successorMatches = string.IsNullOrWhiteSpace(_pendingFinalInstallResumeStepId) ||
            string.Equals(_pendingFinalInstallResumeStepId, decision.NextLegalSuccessorActionId, StringComparison.OrdinalIgnoreCase);
        if (!decision.CanResume || !successorMatches)
        {
            ContinueStageButton.Tag = "Hold";
            ContinueStageButton.IsEnabled = false;
            SetD2Status(
                "Final Install Resume Hold",
                "Exact final-install successor admission denied",
                successorMatches
                    ? decision.Reason
                    : $"Pending Owner cursor '{_pendingFinalInstallResumeStepId}' does not match durable successor '{decision.NextLegalSuccessorActionId}'.",
                "Protected • No numbered skip/replay permitted");
            return false;
        }

        return true;
    }

    private async void ProvisionStage_BeginProvisioningRequested(object? sender, EventArgs e)
    {
        // Ignored outside Provision or while a pass runs, so repeated clicks cannot start parallel
        // passes.
        if (_activeProvisioningStage != ProvisioningStage.Provision || _provisioningPassRunning) return;
        if (!RecomputeOwnerCommandAuthority().CanAdvance) return;
        // The task clock is authorized before any route is chosen, so stage timing starts even if
        // admission is then refused.
        AuthorizeTaskClock();
        // Routes are tried in fixed priority and the first that applies ends the handler; cursors
        // are cleared only after admission succeeds, so a refused attempt keeps them for the next
        // try.
        if (await TryHandlePreSetupRestartGovernorOwnerActionAsync()) return;
        if (IsPreSetupServicingRecoveryRequested())
        {
            if (!TryResolvePreSetupServicingRecoveryForOwnerAdmission(
                    out ProvisioningServicingInterruptionResumeDecision servicingDecision,
                    out string? chosenIsoPath))
                return;
            // The non-null assertion holds because admission returns true only when the ISO
            // identity matched, which requires a non-empty path.
            await RunPreSetupServicingRecoveryAsync(servicingDecision, chosenIsoPath!);
            return;
        }
        if (IsFinalInstallResumeRequested())
        {
            if (!TryResolveFinalInstallResumeForOwnerAdmission(out ProvisioningFinalInstallResumeDecision finalDecision))
                return;
            _pendingFinalInstallResumeStepId = null;
            await RunFinalInstallResumeAsync(finalDecision);
            return;
        }
        // The restart flag is read before admission and cleared only after it succeeds, so a
        // denied restart continuation is offered again next time.
        bool resumePreProvisionRestart = _resumePreProvisionRestartOnNextRun;
        if (!TryResolveExactPreSetupResumeForOwnerAdmission(resumePreProvisionRestart, out string? chosenExactResumeStepId))
            return;
        _resumePreProvisionRestartOnNextRun = false;
        _pendingExactPreSetupResumeStepId = null;
        await RunPm006MediaOnlyPassAsync(chosenExactResumeStepId, resumePreProvisionRestart);
    }

    private async void ContinueStageButton_Click(object sender, RoutedEventArgs e)
    {
        // While a pass runs, the same button requests or cancels a pause instead of advancing.
        if (_provisioningPassRunning) { ToggleEvbedexPauseRequest(); return; }
        if (_activeProvisioningStage == ProvisioningStage.Complete) return;
        if (!RecomputeOwnerCommandAuthority().CanAdvance) return;
        AuthorizeTaskClock();
        // The Provision route repeats the Begin handler's priority chain so both commands admit
        // work identically; it always returns without advancing the stage.
        if (_activeProvisioningStage == ProvisioningStage.Provision)
        {
            if (await TryHandlePreSetupRestartGovernorOwnerActionAsync()) return;
            if (IsPreSetupServicingRecoveryRequested())
            {
                if (!TryResolvePreSetupServicingRecoveryForOwnerAdmission(
                        out ProvisioningServicingInterruptionResumeDecision servicingDecision,
                        out string? chosenIsoPath))
                    return;
                await RunPreSetupServicingRecoveryAsync(servicingDecision, chosenIsoPath!);
                return;
            }
            if (IsFinalInstallResumeRequested())
            {
                if (!TryResolveFinalInstallResumeForOwnerAdmission(out ProvisioningFinalInstallResumeDecision finalDecision))
                    return;
                _pendingFinalInstallResumeStepId = null;
                await RunFinalInstallResumeAsync(finalDecision);
                return;
            }
            bool resumePreProvisionRestart = _resumePreProvisionRestartOnNextRun;
            if (!TryResolveExactPreSetupResumeForOwnerAdmission(resumePreProvisionRestart, out string? chosenExactResumeStepId))
                return;
            _resumePreProvisionRestartOnNextRun = false;
            _pendingExactPreSetupResumeStepId = null;
            await RunPm006MediaOnlyPassAsync(chosenExactResumeStepId, resumePreProvisionRestart);
            return;
        }
        if (_activeProvisioningStage == ProvisioningStage.Activate)
        {
            // Activate, Terms and Checklist each publish owner-authorization evidence before the
            // advance at the end; Terms records acceptance before publishing.
            PublishOwnerAuthorizationEvent("AG-0100", "License Verified", "Your Provisioning Manager license is verified.", "LICENSE=VERIFIED | OWNER_ACTION=CONTINUE");
        }
        if (_activeProvisioningStage == ProvisioningStage.Terms)
        {
            TermsStage.RecordAcceptance();
            PublishOwnerAuthorizationEvent("AG-0110", "Terms Accepted", "Terms accepted. EVBEDEX recorded the owner’s authorization evidence.", "OWNER_ACTION=ACCEPT_TERMS | TERMS_VERSION=1.0");
        }
        if (_activeProvisioningStage == ProvisioningStage.Checklist)
        {
            // Checklist authorization is checked again here; if it has lapsed, the handler returns
            // without publishing or advancing.
            if (!ChecklistStage.IsAuthorized) return;
            PublishOwnerAuthorizationEvent("AG-0120", "Automation Authorization Granted", "Authorization confirmed. EVBEDEX may perform the Windows operations required for this mission.", "OWNER_ACTION=AUTHORIZE_AUTOMATION | AUTHORIZED=TRUE");
            RecordProvisioningAuthorization();
        }
        // Advances by enum ordinal; Complete and Provision have already returned above, so neither
        // reaches this step.
        ShowProvisioningStage((ProvisioningStage)((int)_activeProvisioningStage + 1));
    }
}
