/*
 * Runs the paid tier purchase for this computer. It collects the owner's name and email, asks the
 * purchase service for a checkout, opens that checkout in the browser and polls its status. Once
 * the purchase is fulfilled, it activates the returned license key and records the license in the
 * session. On load it prefills the owner fields and, if a license already exists, shows the
 * authorized state. _purchaseCts bounds the whole create-and-poll wait, and AuthorizationChanged
 * is raised after every attempt that gets past input validation, whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyriLio.Platform.Contracts.Licensing;
using SyriLio.Platform.Services.Licensing;
using SyriLio.Platform.Evbedex.Session;

namespace SyriLio.Platform.Views.Platform;

public partial class PlansAccessView : UserControl
{
    private static readonly Brush PassBrush = new SolidColorBrush(Color.FromRgb(0x47, 0xD6, 0x88));
    private static readonly Brush AttentionBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xB0, 0x20));
    private static readonly Brush FailBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B));

    private readonly ILicensingEngine _licensingEngine;
    private readonly DesktopPurchaseClient _purchaseClient = new();
    /// <summary>
    /// Replaced on each purchase attempt; its 30-minute timeout is the only limit on the polling
    /// loop.
    /// </summary>
    private CancellationTokenSource? _purchaseCts;

    public event EventHandler? AuthorizationChanged;
    public event EventHandler? PrivacyPolicyRequested;

    /// <summary>
    /// The parameterless form uses the application-wide licensing engine, and the internal overload
    /// lets another engine be supplied.
    /// </summary>
    public PlansAccessView()
        : this(App.LicensingEngine)
    {
    }

    internal PlansAccessView(ILicensingEngine licensingEngine)
    {
        _licensingEngine = licensingEngine;
        InitializeComponent();
        Loaded += PlansAccessView_Loaded;
    }

    /// <summary>
    /// Only empty fields are filled, so text the user typed survives when Loaded runs again.
    /// </summary>
    private void PlansAccessView_Loaded(object sender, RoutedEventArgs e)
    {
        OwnerSession? owner = App.SessionManager.Owner;
        if (owner is not null)
        {
            if (string.IsNullOrWhiteSpace(FirstNameTextBox.Text))
                FirstNameTextBox.Text = owner.FirstName;
            if (string.IsNullOrWhiteSpace(LastNameTextBox.Text))
                LastNameTextBox.Text = owner.LastName;
            if (string.IsNullOrWhiteSpace(EmailTextBox.Text))
                EmailTextBox.Text = owner.Email;
        }

        if (_licensingEngine.CurrentLicense is not null)
        {
            // The detail message depends on whether the session was restored or newly created.
            ApplyAuthorizedState(
                _licensingEngine.CurrentLicense,
                App.SessionManager.IsRestored
                    ? "Tier 1 access restored from the previous EVBEDEX session."
                    : "Tier 1 access is already authorized on this computer.");
        }
    }

    private async void PurchaseTier1Button_Click(object sender, RoutedEventArgs e)
        => await PurchaseTier1Async();

    private async Task PurchaseTier1Async()
    {
        // Returns without raising AuthorizationChanged while a purchase is running (button
        // disabled) or when a license is already authorized.
        if (!PurchaseTier1Button.IsEnabled || _licensingEngine.IsAuthorized)
            return;

        string firstName = FirstNameTextBox.Text.Trim();
        string lastName = LastNameTextBox.Text.Trim();
        string email = EmailTextBox.Text.Trim();

        // The only email check is that an '@' appears somewhere in the trimmed text.
        if (string.IsNullOrWhiteSpace(firstName) ||
            string.IsNullOrWhiteSpace(lastName) ||
            string.IsNullOrWhiteSpace(email) ||
            !email.Contains('@'))
        {
            AccessStatusText.Text = "OWNER INFORMATION REQUIRED";
            AccessStatusText.Foreground = AttentionBrush;
            AccessDetailText.Text = "Enter first name, last name, and a valid email address before purchasing Tier 1.";
            return;
        }

        // Controls are locked before the first await, so the form cannot be changed or resubmitted
        // while checkout is pending.
        SetPurchaseControls(false);
        AccessStatusText.Text = "CREATING SECURE CHECKOUT...";
        AccessStatusText.Foreground = AttentionBrush;
        AccessDetailText.Text = "EVBEDEX is requesting the existing Stripe-hosted Tier 1 checkout session.";

        // Cancels any earlier wait before starting a new 30-minute one.
        _purchaseCts?.Cancel();
        _purchaseCts = new CancellationTokenSource(TimeSpan.FromMinutes(30));

        try
        {
            DesktopCheckoutResult checkout = await _purchaseClient.CreateCheckoutAsync(
                "single",
                email,
                firstName,
                lastName,
                _purchaseCts.Token);

            // UseShellExecute makes the checkout URL open in the default browser instead of being
            // started as a program.
            Process.Start(new ProcessStartInfo(checkout.CheckoutUrl) { UseShellExecute = true });
            AccessStatusText.Text = "AWAITING PAYMENT...";
            AccessDetailText.Text = "Complete payment in the secure Stripe window. PELRALOR fulfillment will authorize this computer automatically.";

            DesktopPurchaseStatus status;
            while (true)
            {
                // Waits 2 seconds before each status request, so the first check comes 2 seconds
                // after the browser opens.
                await Task.Delay(TimeSpan.FromSeconds(2), _purchaseCts.Token);
                status = await _purchaseClient.GetStatusAsync(checkout.PurchaseToken, _purchaseCts.Token);
                // Any outcome other than pending or processing ends polling; processing only
                // changes the message.
                if (status.Outcome is not ("pending" or "processing")) break;

                if (status.Outcome == "processing")
                {
                    AccessStatusText.Text = "FULFILLING TIER 1...";
                    AccessDetailText.Text = "Payment received. EVBEDEX is waiting for server-authoritative license fulfillment.";
                }
            }

            // Activation needs both the fulfilled outcome and a non-blank key; a fulfilled outcome
            // without a key falls to the not-completed branch.
            if (status.Outcome == "fulfilled" && !string.IsNullOrWhiteSpace(status.ActivationLicenseKey))
            {
                await ActivateFulfilledLicenseAsync(status.ActivationLicenseKey!);
            }
            else
            {
                AccessStatusText.Text = "PURCHASE NOT COMPLETED";
                AccessStatusText.Foreground = FailBrush;
                AccessDetailText.Text = status.Outcome == "fulfillment-failed"
                    ? "Payment was received, but license fulfillment requires attention."
                    : "EVBEDEX could not confirm this purchase.";
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when the 30-minute token expires during checkout creation, a delay or a
            // status request.
            AccessStatusText.Text = "PURCHASE WAIT ENDED";
            AccessStatusText.Foreground = AttentionBrush;
            AccessDetailText.Text = "EVBEDEX stopped waiting for checkout completion. No license was activated.";
        }
        catch (HttpRequestException)
        {
            AccessStatusText.Text = "CHECKOUT UNAVAILABLE";
            AccessStatusText.Foreground = FailBrush;
            AccessDetailText.Text = "EVBEDEX could not reach the SyriLio purchase service.";
        }
        catch (JsonException)
        {
            AccessStatusText.Text = "CHECKOUT RESPONSE ERROR";
            AccessStatusText.Foreground = FailBrush;
            AccessDetailText.Text = "The SyriLio purchase service returned an unreadable response.";
        }
        catch (Exception)
        {
            // Catches everything else, including failures from Process.Start and from activation.
            AccessStatusText.Text = "CHECKOUT ERROR";
            AccessStatusText.Foreground = FailBrush;
            AccessDetailText.Text = "EVBEDEX could not complete the Tier 1 purchase workflow.";
        }
        finally
        {
            // Controls stay locked after a successful activation, since ApplyAuthorizedState has
            // already disabled them.
            if (!_licensingEngine.IsAuthorized)
                SetPurchaseControls(true);

            // Raised for every outcome, including cancellation and errors, so listeners cannot
            // assume a license was granted.
            AuthorizationChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Shows the engine's message in every case. The authorized layout is applied only when a
    /// License comes back, keyed on that rather than on IsAuthorized, and it then overwrites the
    /// status text.
    /// </summary>
    private async Task ActivateFulfilledLicenseAsync(string licenseKey)
    {
        AccessStatusText.Text = "VALIDATING TIER 1...";
        AccessStatusText.Foreground = AttentionBrush;
        AccessDetailText.Text = "Fulfillment completed. EVBEDEX is validating the server-issued license against this computer.";

        LicenseActivationResult result = await _licensingEngine.ActivateAsync(licenseKey);
        AccessStatusText.Text = result.IsAuthorized ? "AUTHORIZED ✓" : "NOT AUTHORIZED";
        AccessStatusText.Foreground = result.IsAuthorized ? PassBrush : FailBrush;
        AccessDetailText.Text = result.Message;

        if (result.License is not null)
        {
            // The session records the license before the view switches to its authorized layout.
            await App.SessionManager.ApplyLicenseAsync(result.License);
            ApplyAuthorizedState(result.License, result.Message);
        }
    }

    /// <summary>
    /// Locks the purchase controls and shows the owner summary. The displayed name falls back from
    /// the session owner's display name to the license email, then to a fixed placeholder.
    /// </summary>
    private void ApplyAuthorizedState(LicenseInfo license, string detail)
    {
        AccessStatusText.Text = "TIER 1 AUTHORIZED ✓";
        AccessStatusText.Foreground = PassBrush;
        AccessDetailText.Text = detail + " Close Settings when you are ready to return to SyriLio.";
        PurchaseTier1Button.Content = "TIER 1 AUTHORIZED ✓";
        PurchaseTier1Button.IsEnabled = false;
        FirstNameTextBox.IsEnabled = false;
        LastNameTextBox.IsEnabled = false;
        EmailTextBox.IsEnabled = false;

        string owner = App.SessionManager.Owner?.DisplayName ?? string.Empty;
        if (string.IsNullOrWhiteSpace(owner))
            owner = string.IsNullOrWhiteSpace(license.Email) ? "SyriLio Owner" : license.Email;

        OwnerSummaryText.Text = $"Licensed to {owner}  •  {license.Tier}  •  {license.Status}";
        OwnerSummaryText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The button and all three text fields are toggled together, so the fields are editable
    /// exactly when purchasing is possible.
    /// </summary>
    private void SetPurchaseControls(bool enabled)
    {
        PurchaseTier1Button.IsEnabled = enabled;
        FirstNameTextBox.IsEnabled = enabled;
        LastNameTextBox.IsEnabled = enabled;
        EmailTextBox.IsEnabled = enabled;
    }

    private void PrivacyPolicyLink_Click(object sender, RoutedEventArgs e)
        => PrivacyPolicyRequested?.Invoke(this, EventArgs.Empty);
}
