/*
 * Code-behind for a WPF user control that switches among a ready panel, a tune-up panel, a
 * safety-checkpoint panel and a workflow panel, and fills each one from updates the host pushes
 * in. Clicking the begin button disables it and raises BeginProvisioningRequested. After that, the
 * host drives the display by calling the Show, Apply and Reset methods, and ShowReadyState enables
 * the button again. The only state is the named controls themselves. Each method writes to WPF
 * elements, so it has to run on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyriLio.Platform.Engines.Recovery;
using SyriLio.Platform.Engines.TuneUp;

namespace SyriLio.Platform.Views.Provisioning;

public partial class ProvisionStageView : UserControl
{
    /// <summary>
    /// Raised at most once per enabled click, because the click handler disables the button before
    /// invoking it.
    /// </summary>
    public event EventHandler? BeginProvisioningRequested;

    public ProvisionStageView()
    {
        InitializeComponent();
    }

    private void BeginProvisioningButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabling first blocks a second click from raising the event again until ShowReadyState
        // turns the button back on.
        BeginProvisioningButton.IsEnabled = false;
        BeginProvisioningRequested?.Invoke(this, EventArgs.Empty);
    }

    public void ShowReadyState()
    {
        ReadyPanel.Visibility = Visibility.Visible;
        // The chained assignment collapses all three panels at once.
        TuneUpPanel.Visibility = CedePanel.Visibility = WorkflowPanel.Visibility = Visibility.Collapsed;
        BeginProvisioningButton.IsEnabled = true;
        MissionAuthorityBanner.Visibility = Visibility.Collapsed;
    }

    public void ShowTuneUp()
    {
        ReadyPanel.Visibility = CedePanel.Visibility = WorkflowPanel.Visibility = Visibility.Collapsed;
        TuneUpPanel.Visibility = Visibility.Visible;
        MissionAuthorityBanner.Visibility = Visibility.Visible;
    }

    public void ApplyTuneUpProgress(FullTuneUpProgressUpdate update)
    {
        // Each update reapplies the tune-up layout, so progress can arrive without a separate
        // ShowTuneUp call.
        ShowTuneUp();
        OverallProgressBar.Value = update.OverallPercent;
        OverallPercentText.Text = $"{update.OverallPercent}%";
        CurrentOperationText.Text = $"•  {update.CurrentOperation}";
        CurrentPurposeText.Text = update.CurrentPurpose;
        // A zero or negative estimate is shown as the under-a-minute text rather than as a count.
        EstimatedTimeText.Text = update.EstimatedMinutesRemaining <= 0
            ? "Less than 1 minute"
            : $"About {update.EstimatedMinutesRemaining} minute(s)";

        // The layout has exactly three step rows. Operations past the third are not shown. If
        // fewer than three operations arrive, the unused rows keep whatever they showed before.
        var labels = new[] { Step1Text, Step2Text, Step3Text };
        var bars = new[] { Step1Bar, Step2Bar, Step3Bar };
        var percentTexts = new[] { Step1Percent, Step2Percent, Step3Percent };

        for (var i = 0; i < Math.Min(labels.Length, update.Operations.Count); i++)
        {
            var op = update.Operations[i];
            // Pending shows 0. Running is floored at 5, so 2% draws as 5% and 40% stays 40%. Every
            // other status, Failed included, draws a full 100, and the brush color tells completed
            // and failed apart.
            var progress = op.Status == FullTuneUpOperationStatus.Pending ? 0
                : op.Status == FullTuneUpOperationStatus.Running ? Math.Max(5, op.ProgressPercent)
                : 100;

            bars[i].Value = progress;
            bars[i].Foreground = BrushFor(op.Status);
            percentTexts[i].Text = $"{progress}%";
            labels[i].Foreground = BrushFor(op.Status);
            labels[i].Text = FormatOperation(op);
        }

        // On completion the result line mirrors the final operation text, until ApplyTuneUpResult
        // replaces it.
        if (update.IsComplete)
        {
            TuneUpResultText.Text = update.CurrentOperation;
        }
    }

    public void ApplyTuneUpResult(FullTuneUpResult result)
    {
        // The success color is the same RGB that BrushFor uses for completed steps.
        TuneUpResultText.Foreground = result.Success
            ? new SolidColorBrush(Color.FromRgb(50, 213, 131))
            : new SolidColorBrush(Color.FromRgb(255, 176, 32));

        TuneUpResultText.Text = result.Success
            ? $"✓ Tune-Up Complete — {FullTuneUpEngine.FormatSpace(result.TotalRecoveredMb)} recovered. Beginning safety checkpoint…"
            : "Tune-Up completed with warnings. EVBEDEX is preserving the results for engineering review.";
    }

    /// <summary>
    /// Switches to the checkpoint panel and resets its text, bar value and phase color before any
    /// checkpoint progress arrives.
    /// </summary>
    public void ResetCedeStatus()
    {
        ReadyPanel.Visibility = TuneUpPanel.Visibility = WorkflowPanel.Visibility = Visibility.Collapsed;
        CedePanel.Visibility = Visibility.Visible;
        MissionAuthorityBanner.Visibility = Visibility.Visible;
        CedePhaseText.Text = "EVBEDEX SAFETY CHECKPOINT • READY";
        CedeDetailText.Text = "CEDE will verify and establish rollback protection before Microsoft tooling opens.";
        CedeProgressBar.Value = 0;
        CedePhaseText.Foreground = new SolidColorBrush(Color.FromRgb(126, 139, 153));
    }

    /// <summary>
    /// Makes only the checkpoint panel visible and collapses nothing, so callers rely on
    /// ResetCedeStatus, or an earlier layout, to hide the other panels.
    /// </summary>
    public void ApplyCedeProgress(CedeProgressUpdate update)
    {
        CedePanel.Visibility = Visibility.Visible;
        CedePhaseText.Text = update.Phase.ToUpperInvariant();
        CedeDetailText.Text = update.Detail;
        // The bar scale follows the update's step count, so step 3 of 6 fills half the bar.
        CedeProgressBar.Maximum = update.TotalSteps;
        CedeProgressBar.Value = update.Step;

        // Failure is checked first, so an update flagged both failed and complete gets the failure
        // color. That failure color matches the failed-step color in BrushFor.
        CedePhaseText.Foreground = new SolidColorBrush(update.IsFailure
            ? Color.FromRgb(255, 107, 107)
            : update.IsComplete
                ? Color.FromRgb(50, 213, 131)
                : Color.FromRgb(74, 160, 255));
    }

    /// <summary>
    /// Shows a text-only status card: the progress rail and hero image are hidden, and the footer
    /// falls back to the default text when none is given.
    /// </summary>
    public void ShowProvisioningActivity(
        string headline,
        string detail,
        string step1,
        string step2,
        string step3,
        string footer = "EVBEDEX is managing the active Windows installation workflow.")
    {
        ReadyPanel.Visibility =
        TuneUpPanel.Visibility =
        CedePanel.Visibility = Visibility.Collapsed;

        WorkflowPanel.Visibility = Visibility.Visible;
        MissionAuthorityBanner.Visibility = Visibility.Visible;
        SetupProgressRail.Visibility = Visibility.Collapsed;
        SetupHeroImage.Visibility = Visibility.Collapsed;
        WorkflowStatusCard.Visibility = Visibility.Visible;
        WorkflowFooterText.Visibility = Visibility.Visible;

        WorkflowHeadlineText.Text = headline;
        WorkflowDetailText.Text = detail;
        WorkflowStep1Text.Text = step1;
        WorkflowStep2Text.Text = step2;
        WorkflowStep3Text.Text = step3;
        WorkflowFooterText.Text = footer;
    }

    /// <summary>
    /// Uses the same card as ShowProvisioningActivity, but hides the banner and shows a determinate
    /// rail.
    /// </summary>
    public void ShowPostProvisionProgress(
        int percent,
        string headline,
        string detail,
        string step1,
        string step2,
        string step3,
        string footer)
    {
        ReadyPanel.Visibility =
        TuneUpPanel.Visibility =
        CedePanel.Visibility = Visibility.Collapsed;

        WorkflowPanel.Visibility = Visibility.Visible;
        MissionAuthorityBanner.Visibility = Visibility.Collapsed;
        SetupHeroImage.Visibility = Visibility.Collapsed;
        WorkflowStatusCard.Visibility = Visibility.Visible;
        WorkflowFooterText.Visibility = Visibility.Visible;

        WorkflowHeadlineText.Text = headline;
        WorkflowDetailText.Text = detail;
        WorkflowStep1Text.Text = step1;
        WorkflowStep2Text.Text = step2;
        WorkflowStep3Text.Text = step3;
        WorkflowFooterText.Text = footer;

        SetupProgressRail.Visibility = Visibility.Visible;
        SetupProgressBar.IsIndeterminate = false;
        // Clamping keeps the bar within 0 to 100, so 130 draws as 100 and -5 draws as 0.
        SetupProgressBar.Value = Math.Clamp(percent, 0, 100);
    }
    /// <summary>
    /// Replaces the status card and footer with the hero image. A null percent switches the bar to
    /// indeterminate, and phase is used only in that case.
    /// </summary>
    public void ShowWindowsInstallationProgress(
        int? percent,
        string phase)
    {
        ReadyPanel.Visibility =
        TuneUpPanel.Visibility =
        CedePanel.Visibility = Visibility.Collapsed;

        WorkflowPanel.Visibility = Visibility.Visible;
        MissionAuthorityBanner.Visibility =
            Visibility.Visible;

        WorkflowHeadlineText.Text =
            "WINDOWS 11 INSTALLATION IN PROGRESS";

        SetupHeroImage.Visibility = Visibility.Visible;
        WorkflowStatusCard.Visibility = Visibility.Collapsed;
        WorkflowFooterText.Visibility = Visibility.Collapsed;

        WorkflowDetailText.Text = percent.HasValue
            ? $"Installing Windows 11 — {percent.Value}%"
            : "Windows 11 installation is in progress.";

        SetupProgressRail.Visibility =
            Visibility.Visible;

        SetupProgressBar.IsIndeterminate =
            !percent.HasValue;

        // When percent is null, the bar's previous Value is left as it was, since the
        // indeterminate animation is what shows.
        if (percent.HasValue)
        {
            SetupProgressBar.Value =
                percent.Value;
        }

        WorkflowStep1Text.Text =
            "✓ Preparation complete";

        WorkflowStep2Text.Text = percent.HasValue
            ? $"• Windows Setup progress verified: {percent.Value}%"
            : $"• {phase}";

        WorkflowStep3Text.Text =
            "○ Windows will restart automatically several times";

        WorkflowFooterText.Text = percent.HasValue
            ? "EVBEDEX is reading this progress directly from Windows Setup. No action is required."
            : "Windows Setup has not exposed a trustworthy percentage. EVBEDEX will never estimate one. No action is required.";
    }
    /// <summary>
    /// Builds a new brush on every call. The default arm covers Pending and any other status not
    /// listed.
    /// </summary>
    private static Brush BrushFor(FullTuneUpOperationStatus status) => new SolidColorBrush(status switch
    {
        FullTuneUpOperationStatus.Completed => Color.FromRgb(50, 213, 131),
        FullTuneUpOperationStatus.Running => Color.FromRgb(25, 167, 255),
        FullTuneUpOperationStatus.Failed => Color.FromRgb(255, 107, 107),
        _ => Color.FromRgb(215, 227, 240)
    });

    private static string FormatOperation(FullTuneUpOperation op)
    {
        // Switch arms are tried in order, so the guarded Completed arm must come before the plain
        // one. A completed step with 0 MB recovered shows only the plain completion text.
        return op.Status switch
        {
            FullTuneUpOperationStatus.Completed when op.RecoveredMb > 0 =>
                $"✓ {op.Name} Complete — {FullTuneUpEngine.FormatSpace(op.RecoveredMb)} recovered",
            FullTuneUpOperationStatus.Completed => $"✓ {op.Name} Complete",
            FullTuneUpOperationStatus.Running => $"• {op.Name} Running… ({op.ProgressPercent}%)",
            FullTuneUpOperationStatus.Failed => $"✕ {op.Name} Needs Review",
            _ => $"○ {op.Name}"
        };
    }
}
