/*
 * Runs the license activation step: a key typed into the text box is sent to the licensing engine,
 * and the status, detail and owner summary texts show the outcome. A successful license is passed
 * to the session manager before the authorized state is drawn. On load, a license the engine
 * already holds is shown with no new activation. AuthorizationChanged is raised after every
 * activation attempt, so a host view can read IsAuthorized again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SyriLio.Platform.Contracts.Licensing;
using SyriLio.Platform.Evbedex.Settings;

namespace SyriLio.Platform.Views.Provisioning;

public partial class ActivateStageView : UserControl
{
    /// <summary>
    /// Shared brushes for the pass, in-progress and failure states of the status text.
    /// </summary>
    private static readonly Brush PassBrush = new SolidColorBrush(Color.FromRgb(71, 214, 136));
    private static readonly Brush AttentionBrush = new SolidColorBrush(Color.FromRgb(255, 176, 32));
    private static readonly Brush FailBrush = new SolidColorBrush(Color.FromRgb(255, 107, 107));

    private readonly ILicensingEngine _licensingEngine;

    /// <summary>
    /// The parameterless constructor uses the app-wide licensing engine; the internal one takes an
    /// engine passed in.
    /// </summary>
    public ActivateStageView()
        : this(App.LicensingEngine)
    {
    }

    internal ActivateStageView(ILicensingEngine licensingEngine)
    {
        _licensingEngine = licensingEngine;
        InitializeComponent();
        Loaded += ActivateStageView_Loaded;
    }

    public bool IsAuthorized => _licensingEngine.IsAuthorized;

    public LicenseInfo? CurrentLicense => _licensingEngine.CurrentLicense;

    public event EventHandler? AuthorizationChanged;

    public event EventHandler? OpenPlansAccessRequested;

    /// <summary>
    /// A restored session changes only the detail text; with no current license the refresh does
    /// nothing.
    /// </summary>
    private void ActivateStageView_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshAuthorizationState(
            App.SessionManager.IsRestored
                ? "Tier 1 access restored from the previous EVBEDEX session."
                : null);
    }

    /// <summary>
    /// With no license the UI is left as it is; a blank detail falls back to the default authorized
    /// message.
    /// </summary>
    public void RefreshAuthorizationState(string? detail = null)
    {
        var license = _licensingEngine.CurrentLicense;
        if(license is null)
            return;

        ApplyAuthorizedState(
            license,
            string.IsNullOrWhiteSpace(detail)
                ? "Tier 1 access authorized."
                : detail);
    }

    private void OpenPlansAccessButton_Click(object sender, RoutedEventArgs e)
    {
        OpenPlansAccessRequested?.Invoke(this, EventArgs.Empty);
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        await ActivateAsync();
    }

    /// <summary>
    /// Enter activates like the button click, and Handled stops the key from being processed
    /// further.
    /// </summary>
    private async void LicenseKeyTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if(e.Key != Key.Enter)
            return;

        e.Handled = true;
        await ActivateAsync();
    }

    private async Task ActivateAsync()
    {
        // The button stays disabled while an activation is running, so this check stops a second
        // call from the button or the Enter key during that time.
        if(!ActivateButton.IsEnabled)
            return;

        ActivateButton.IsEnabled = false;
        LicenseKeyTextBox.IsEnabled = false;
        ActivationStatusText.Text = "VALIDATING...";
        ActivationStatusText.Foreground = AttentionBrush;
        ActivationDetailText.Text =
            "EVBEDEX is establishing machine identity and validating the engineering license.";

        try
        {
            var result = await _licensingEngine.ActivateAsync(
                LicenseKeyTextBox.Text);

            ActivationStatusText.Text = result.IsAuthorized
                ? "AUTHORIZED ✓"
                : "NOT AUTHORIZED";
            ActivationStatusText.Foreground = result.IsAuthorized
                ? PassBrush
                : FailBrush;
            ActivationDetailText.Text = result.Message;

            // Whenever a license is returned, the session is updated first, and
            // ApplyAuthorizedState then overwrites the status and detail set above.
            if(result.License is not null)
            {
                await App.SessionManager.ApplyLicenseAsync(result.License);
                ApplyAuthorizedState(result.License, result.Message);
            }
            else
            {
                OwnerSummaryText.Visibility = Visibility.Collapsed;
            }
        }
        catch(Exception)
        {
            ActivationStatusText.Text = "ACTIVATION ERROR";
            ActivationStatusText.Foreground = FailBrush;
            ActivationDetailText.Text = "EVBEDEX could not complete license validation.";
        }
        finally
        {
            // Runs on success, rejection and exception alike, so the inputs are enabled again and
            // listeners are always notified.
            ActivateButton.IsEnabled = true;
            LicenseKeyTextBox.IsEnabled = true;
            AuthorizationChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ApplyAuthorizedState(
        LicenseInfo license,
        string detail)
    {
        LicenseKeyTextBox.Text = license.LicenseKey;
        ActivationStatusText.Text = "AUTHORIZED ✓";
        ActivationStatusText.Foreground = PassBrush;
        ActivationDetailText.Text = detail;

        // The display name falls back from the session owner's name to the license email, then to
        // a fixed label.
        var displayName = App.SessionManager.Owner?.DisplayName;
        if(string.IsNullOrWhiteSpace(displayName))
            displayName = string.IsNullOrWhiteSpace(license.Email)
                ? "SyriLio Owner"
                : license.Email;

        OwnerSummaryText.Text =
            $"Licensed to {displayName}  •  {license.Tier}  •  {license.Status}";
        OwnerSummaryText.Visibility = Visibility.Visible;
    }

    private void PrivacyPolicyLink_Click(object sender, RoutedEventArgs e)
    {
        // The settings window is owned by this view's window and opened modally on the privacy
        // policy.
        var settings = new SettingsWindow(App.SessionManager)
        {
            Owner = Window.GetWindow(this)
        };

        settings.ShowPrivacyPolicy();
        settings.ShowDialog();
    }
}
