/*
 * Drives a WPF settings window that shows license status, a read-only system summary, a local
 * community profile for the Wall of Legends, owner master-password controls, plans access,
 * updates, and fixed terms and privacy text. The constructor fills the fixed text and the license
 * summary and subscribes to session, updater and plans-access events, and the Closed handler
 * detaches all of them. The Loaded handler then loads the saved community profile and fills the
 * profile, security, wall and update areas. Joining the Wall runs a chain of local checks, saves
 * the profile, requires an unlocked master password, asks for consent, and only then calls the
 * handoff API and opens the returned link. The in-memory _communityProfile and the
 * _wallHandoffBusy flag are shared by these handlers, and RefreshWallJoinSurface is re-run after
 * most state changes so the join button follows the current gates.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyriLio.Platform.Engines.Updater;
using SyriLio.Platform.Runtime;
using SyriLio.Platform.Services.WallOfLegends;
using SyriLio.Platform.Views.Platform;
using SyriLio.Platform.Evbedex.Session;

namespace SyriLio.Platform.Evbedex.Settings;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Loads and saves the local community profile; the load, save, preview and join paths all use
    /// this one instance.
    /// </summary>
    private readonly CommunityProfileStore _communityProfileStore = new();
    /// <summary>
    /// Used only by the join flow, to request a verified handoff once every local check and the
    /// user's consent have passed.
    /// </summary>
    private readonly WallOfLegendsApiClient _wallApiClient = new();
    /// <summary>
    /// Supplied by the caller; its License feeds the license text and the license proof for
    /// joining, and its SessionChanged event is subscribed in the constructor.
    /// </summary>
    private readonly SessionManager _sessions;
    /// <summary>
    /// Built in code rather than XAML and placed into PlansAccessHost; its two events are attached
    /// in the constructor and detached on Closed.
    /// </summary>
    private readonly PlansAccessView _plansAccessView;
    /// <summary>
    /// Starts as an empty default so PopulateSystemSnapshot, which runs from the constructor before
    /// the saved profile is loaded, can read the year and machine type without a null check. Loaded
    /// replaces it with the stored profile, and TryCaptureCommunityProfile then edits it in place
    /// from the form.
    /// </summary>
    private CommunityProfileSettings _communityProfile = new();
    /// <summary>
    /// True while a join attempt is running; it blocks a second click and makes
    /// RefreshWallJoinSurface keep the join button disabled until the finally block clears it.
    /// </summary>
    private bool _wallHandoffBusy;

    public SettingsWindow(SessionManager sessions)
    {
        _sessions = sessions;
        // Named XAML elements such as PlansAccessHost and the text blocks are only assigned by
        // InitializeComponent, so it must run before anything below touches them.
        InitializeComponent();

        _plansAccessView = new PlansAccessView();
        // Handlers are attached before the view is added to the visual tree, so any event the view
        // raises once hosted is already observed.
        _plansAccessView.AuthorizationChanged += PlansAccessView_AuthorizationChanged;
        _plansAccessView.PrivacyPolicyRequested += PlansAccessView_PrivacyPolicyRequested;
        PlansAccessHost.Children.Add(_plansAccessView);

        // Fixed text for the Terms tab; ShowTermsAndConditions only switches to that tab and never
        // rebuilds this text.
        TermsPolicyText.Text =
@"SYRILIO TERMS & CONDITIONS

WELCOME
Thank you for choosing SyriLio. Our mission is simple: Help Windows owners safely, confidently, and transparently provision their computers.

LICENSE
Each purchased license is intended for activation on a single computer unless otherwise specified.

AUTHORIZED USE
You represent that you own the computer being provisioned or have permission from its owner or organization to perform maintenance and operating system upgrades.

BACKUP RESPONSIBILITY
Before provisioning begins, you are responsible for creating and verifying a backup of your important personal files. A backup that has not been verified should not be considered a backup.

PROVISIONING
During provisioning, SyriLio may restart your computer multiple times, install Windows updates, install driver updates, and modify Windows configuration as required to complete provisioning. These actions are expected and are part of the normal provisioning process.

POWER
Portable computers should remain connected to reliable AC power throughout provisioning. Interrupting power during installation may result in an incomplete Windows installation.

INTERNET CONNECTION
Some features, including license validation, Windows Updates, and driver downloads, require an Internet connection.

SOFTWARE INTEGRITY
Attempting to modify, tamper with, reverse engineer, or bypass SyriLio licensing or integrity protections may prevent the software from operating correctly.

DISCLAIMER
SyriLio is provided “as is” except where warranties are required by applicable law. While every effort has been made to provide a reliable provisioning experience, no software can guarantee successful installation on every possible hardware and software configuration.

LIMITATION OF LIABILITY
To the maximum extent permitted by law, SyriLio shall not be liable for indirect, incidental, or consequential damages arising from the use or inability to use the software. Nothing in these Terms limits rights that cannot legally be excluded under applicable law.

ACCEPTANCE
By continuing with provisioning, you acknowledge that you have read these Terms, understand the provisioning process, have created and verified a backup of important personal information, and authorize SyriLio to perform the provisioning operations necessary to complete the installation.

OUR COMMITMENT
Every feature in SyriLio exists for one purpose: To leave every computer in a better state than when the provisioning process began. We take that responsibility seriously. Thank you for placing your trust in SyriLio.

— The SyriLio Engineering Team";

        // Fixed text for the Privacy tab, which the plans view can also bring forward through its
        // PrivacyPolicyRequested event.
        PrivacyPolicyText.Text =
@"SYRILIO PRIVACY POLICY

YOUR PRIVACY MATTERS
At SyriLio, we believe privacy is part of system health. Our goal is to collect the minimum information necessary to provide licensing, activation, product updates, and customer support. We do not believe in collecting data simply because we can.

PERSONAL INFORMATION WE COLLECT
For owner identity, licensing, activation, and support, SyriLio may collect your first name, last name, and email address.

LICENSING AND SYSTEM INFORMATION
Depending on the features you use, SyriLio may also process limited technical information such as your license key, product version, hardware identifier used for license activation, Windows version, computer manufacturer and model, and activation status. This information is used only to operate and support the SyriLio platform.

PAYMENT INFORMATION
Stripe is SyriLio's merchant service provider. Stripe collects and processes the payment information it requires separately under its own services and policies. SyriLio does not retain your complete payment-card or banking information.

INFORMATION WE DO NOT COLLECT
SyriLio does not intentionally collect personal documents, photos, videos, email content, passwords, browser history, banking information, or personal files stored on your computer. Your personal data belongs to you.

FUTURE COMMUNITY FEATURES
Future versions of SyriLio may allow owners to voluntarily contribute anonymous system information to help build our public compatibility database and Real PCs. Real Results. community. Participation will always be optional. Owners may choose whether to participate, remain anonymous, display only a nickname, or share approximate location such as City, State, or Country. No participation is required to use SyriLio.

SECURITY
License information and communication with SyriLio services are designed to use secure connections whenever possible. We continually improve our security practices as the platform evolves.

CHANGES
As SyriLio grows, this Privacy Policy may be updated to reflect new features and services.

OUR PROMISE
Privacy should never be confusing. We will always strive to explain what information we collect, why we collect it, and how it benefits the owner. Trust is earned one step at a time.

— The SyriLio Engineering Team";

        // Runs with the default empty profile, because the saved profile is only loaded in the
        // Loaded handler; that handler fills the profile-dependent rows again afterwards.
        Populate();

        Loaded += SettingsWindow_Loaded;
        // App.UpdaterEngine and the session manager hold a reference to each subscribed handler,
        // so these subscriptions are paired with removals in the Closed handler to stop them from
        // calling into a closed window.
        _sessions.SessionChanged += SessionChanged;
        App.UpdaterEngine.AvailabilityChanged += UpdaterEngine_AvailabilityChanged;
        // Detaches the four handlers that point at objects outliving this window; Loaded is not
        // detached because it is an event of this window itself.
        Closed += (_, _) =>
        {
            _sessions.SessionChanged -= SessionChanged;
            App.UpdaterEngine.AvailabilityChanged -= UpdaterEngine_AvailabilityChanged;
            _plansAccessView.AuthorizationChanged -= PlansAccessView_AuthorizationChanged;
            _plansAccessView.PrivacyPolicyRequested -= PlansAccessView_PrivacyPolicyRequested;
        };
    }

    /// <summary>
    /// The order matters: the profile must be loaded before the form fields and machine type are
    /// set, those must be set before the snapshot reads the combo box and year, and the
    /// owner-security state must be known before the wall surface decides what to show.
    /// </summary>
    private async void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        _communityProfile = await _communityProfileStore.LoadAsync();
        MachineNameBox.Text = _communityProfile.MachineName;
        ScreenNameBox.Text = _communityProfile.ScreenName;
        // A missing year leaves the box empty, which TryCaptureCommunityProfile later reads back
        // as null rather than as a validation error.
        ApproximateSystemYearBox.Text = _communityProfile.ApproximateSystemYear?.ToString() ?? string.Empty;
        CustomBuiltCheckBox.IsChecked = _communityProfile.IsCustomBuilt;
        // Must run after the profile is loaded because it starts from the saved MachineType and
        // falls back to detection only when that is missing.
        InitializeMachineTypeSelection();
        ProfileStatusText.Text = string.IsNullOrWhiteSpace(_communityProfile.MachineName)
            ? "Machine name not yet assigned."
            : $"Local profile: {_communityProfile.MachineName}";
        // Repeats the snapshot now that the real profile and the combo selection exist; the
        // constructor's run only saw the defaults.
        PopulateSystemSnapshot();
        // Awaited so the security state is settled before the next line evaluates the join button
        // and its status wording.
        await PopulateOwnerSecuritySurfaceAsync();
        // PopulateOwnerSecuritySurfaceAsync already refreshes the wall surface on success; this
        // call also covers the path where loading security metadata failed.
        RefreshWallJoinSurface();
        // Uses the updater's cached snapshot, so opening the window triggers no new release check.
        PopulateUpdateSurface(App.UpdaterEngine.Snapshot);
    }

    /// <summary>
    /// Dispatcher.Invoke runs Populate on the window's UI thread and blocks the raising thread
    /// until it finishes, so the event can be raised from any thread while Populate still writes
    /// controls.
    /// </summary>
    private void SessionChanged(object? sender, EventArgs e)
        => Dispatcher.Invoke(Populate);

    /// <summary>
    /// Rebuilds the license rows from the current session and then refreshes the parts that depend
    /// on license state.
    /// </summary>
    private void Populate()
    {
        // A null License means no session; each row then shows a dash placeholder instead of a
        // value.
        var session = _sessions.License;

        LicenseStatusText.Text = session?.Status ?? "Unactivated";
        LicenseKeyText.Text = session is null
            ? "License key: —"
            : $"License key: {MaskLicenseKey(session.LicenseKey)}";
        LicenseTierText.Text = session is null
            ? "Tier: —"
            : $"Tier: {session.Tier}";
        // An empty module list yields "Modules: " with nothing after it.
        LicenseModulesText.Text = session is null
            ? "Modules: —"
            : "Modules: " + string.Join(", ", session.LicensedModules);
        // The validation time is converted to local time and shown in the general short "g"
        // format.
        LicenseValidatedText.Text = session?.LastValidatedAt is null
            ? "Last validated: —"
            : $"Last validated: {session.LastValidatedAt.Value.LocalDateTime:g}";

        // License changes can enable or disable the join button, so the wall surface is refreshed
        // together with the snapshot.
        PopulateSystemSnapshot();
        RefreshWallJoinSurface();
    }

    /// <summary>
    /// Each row prefers established hardware truth, falls back to the latest telemetry, and
    /// otherwise shows a placeholder; rows tied to the community profile read the form where it is
    /// available so unsaved edits show.
    /// </summary>
    private void PopulateSystemSnapshot()
    {
        var hardware = App.HardwareTruth.Current;
        var telemetry = App.TelemetryHub.LatestSnapshot;

        SystemModelText.Text = hardware is null
            ? "Available after hardware discovery"
            : FormatManufacturerModel(hardware.Computer.Manufacturer, hardware.Computer.Model);
        // Takes only the first processor's name; if hardware truth has no processors it falls
        // through to the telemetry CPU name.
        SystemCpuText.Text = hardware?.Processors.FirstOrDefault()?.Name
            ?? telemetry?.Cpu.Name
            ?? "Available after hardware discovery";

        // Module capacities are cast to double before summing and the total is divided by 1024
        // three times; two 8 GiB modules give 17179869184 bytes, which is 16 and shows as "16 GB"
        // after N0 rounding.
        if (hardware?.Memory is { Count: > 0 })
        {
            var memoryBytes = hardware.Memory.Sum(module => (double)module.CapacityBytes);
            var memoryGb = memoryBytes / 1024d / 1024d / 1024d;
            SystemMemoryText.Text = $"{memoryGb:N0} GB";
        }
        else if (telemetry?.Memory.UsedGigabytes is { } usedMemoryGb
                 && telemetry.Memory.AvailableGigabytes is { } availableMemoryGb)
        {
            SystemMemoryText.Text = $"{usedMemoryGb + availableMemoryGb:N0} GB";
        }
        else
        {
            SystemMemoryText.Text = "Available after hardware discovery";
        }

        // Same preference order as the CPU row: first hardware graphics adapter, then telemetry
        // GPU name, then placeholder.
        SystemGpuText.Text = hardware?.Graphics.FirstOrDefault()?.Name
            ?? telemetry?.Gpu.Name
            ?? "Available after hardware discovery";

        // Only the first storage device is shown; 512110190592 bytes is about 476.94 GB, displayed
        // as "477 GB", prefixed with the model and a bullet when a model is present.
        if (hardware?.Storage is { Count: > 0 })
        {
            var storageDevice = hardware.Storage.First();
            var storageGb = storageDevice.SizeBytes / 1024d / 1024d / 1024d;
            var model = NormalizeWhitespace(storageDevice.Model);
            SystemStorageText.Text = string.IsNullOrWhiteSpace(model)
                ? $"{storageGb:N0} GB"
                : $"{model} • {storageGb:N0} GB";
        }
        else if (telemetry?.Disk.CapacityGigabytes is { } diskCapacityGb)
        {
            // The telemetry disk name may be null, in which case the generic "System Drive" label
            // is used.
            SystemStorageText.Text = $"{telemetry.Disk.Name ?? "System Drive"} • {diskCapacityGb:N0} GB";
        }
        else
        {
            SystemStorageText.Text = "Available after hardware discovery";
        }

        // Before hardware discovery the runtime's OS version string is shown; afterwards caption
        // and version are joined, or a placeholder when both are blank.
        SystemWindowsText.Text = hardware is null
            ? Environment.OSVersion.VersionString
            : JoinNonEmpty(hardware.OperatingSystem.Caption, hardware.OperatingSystem.Version);

        // These three elements are null-checked so the method still completes if any of them is
        // unassigned; the row is simply skipped.
        if (SystemAgeText is not null)
        {
            SystemAgeText.Text = FormatSystemAge(_communityProfile.ApproximateSystemYear);
        }

        if (SystemMachineTypeText is not null)
        {
            // Prefers the current combo selection over the saved type so the summary follows an
            // unsaved change.
            SystemMachineTypeText.Text = WallMachineTypeDetector.DisplayName(
                GetSelectedMachineType() ?? _communityProfile.MachineType);
        }

        if (SystemCustomBuiltText is not null)
        {
            // Reads the checkbox, not the profile, so an unsaved tick is reflected; an unset
            // checkbox counts as "No".
            SystemCustomBuiltText.Text = CustomBuiltCheckBox?.IsChecked == true ? "Yes" : "No";
        }

    }

    private async void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        // Capture writes the trimmed names into _communityProfile before validating, so a failed
        // capture leaves them in memory but nothing is saved.
        if (!TryCaptureCommunityProfile(out var validationError))
        {
            MessageBox.Show(validationError, "Wall of Legends Profile", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Saved before refreshing the snapshot so the age and type rows show the values just
        // stored.
        await _communityProfileStore.SaveAsync(_communityProfile);
        PopulateSystemSnapshot();
        ProfileStatusText.Text = string.IsNullOrWhiteSpace(_communityProfile.MachineName)
            ? "Profile saved. Add a machine name when you're ready."
            : $"Profile saved • {_communityProfile.MachineName}";

        // A newly added machine name can lift the "ADD MACHINE NAME" gate, so the join surface is
        // re-evaluated.
        RefreshWallJoinSurface();
    }

    /// <summary>
    /// Saves the form and builds the same public profile the join flow would send, but only
    /// displays it; the wall API client is not called here.
    /// </summary>
    private async void PreviewShareData_Click(object sender, RoutedEventArgs e)
    {
        if (!TryCaptureCommunityProfile(out var validationError))
        {
            MessageBox.Show(validationError, "Wall of Legends Profile", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Local edits are persisted even though the user only asked for a preview.
        await _communityProfileStore.SaveAsync(_communityProfile);
        PopulateSystemSnapshot();

        // Fails when hardware truth is not established, the manufacturer is unknown, or no machine
        // type is saved.
        if (!TryBuildWallPublicProfile(out var profile, out var buildError))
        {
            MessageBox.Show(buildError, "Wall of Legends Preview", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // profile is non-null whenever TryBuildWallPublicProfile returns true, which the
        // null-forgiving operator relies on.
        var preview = BuildWallPreview(profile!);
        preview.AppendLine();
        preview.AppendLine("Nothing has been transmitted. Select JOIN WALL OF LEGENDS only when you are ready to create a short-lived verified handoff.");

        MessageBox.Show(
            preview.ToString(),
            "Wall of Legends Preview",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        ProfileStatusText.Text = "Public share preview generated locally. No data was transmitted.";
        RefreshWallJoinSurface();
    }

    /// <summary>
    /// Runs the join flow as a series of gates, each ending the attempt with a message; data leaves
    /// the PC only after all gates and the consent prompt pass.
    /// </summary>
    private async void JoinWallOfLegends_Click(object sender, RoutedEventArgs e)
    {
        // The handler returns to the dispatcher at each await, so without this guard a second
        // click could start a parallel handoff.
        if (_wallHandoffBusy)
        {
            return;
        }

        _wallHandoffBusy = true;
        JoinWallButton.IsEnabled = false;
        // Captures the current caption so the finally block can restore it, using the default
        // label if Content is null.
        var originalButtonText = JoinWallButton.Content?.ToString() ?? "JOIN WALL OF LEGENDS";
        JoinWallButton.Content = "PREPARING...";
        // Every early return below still passes through finally, which clears the busy flag,
        // restores the caption and lets RefreshWallJoinSurface decide whether to re-enable the
        // button.
        try
        {
            if (!TryCaptureCommunityProfile(out var validationError))
            {
                MessageBox.Show(validationError, "Wall of Legends", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A machine name is optional for saving but required for joining.
            if (string.IsNullOrWhiteSpace(_communityProfile.MachineName))
            {
                MessageBox.Show(
                    "Add a Machine Name before joining the Wall of Legends.",
                    "Wall of Legends",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Re-evaluated at click time because mission state may have changed since the button
            // was last refreshed.
            var mission = WallOfLegendsMissionAdmission.Evaluate();
            if (!mission.Eligible)
            {
                MessageBox.Show(
                    "Wall of Legends requires an authoritative completed Provisioning mission.\n\n" + mission.Detail,
                    "Provision Complete Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var license = _sessions.License;
            // Same proof test RefreshWallJoinSurface uses: a session with both a non-blank key and
            // a non-blank hardware hash.
            if (license is null
                || string.IsNullOrWhiteSpace(license.LicenseKey)
                || string.IsNullOrWhiteSpace(license.HardwareHash))
            {
                MessageBox.Show(
                    "A currently licensed SyriLio installation is required to join the Wall of Legends.",
                    "License Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Converts the license's fingerprint label to the integer the request carries;
            // unrecognised labels stop the flow before anything is saved or sent.
            if (!TryResolveFingerprintVersion(license.FingerprintVersion, out var fingerprintVersion))
            {
                MessageBox.Show(
                    "This installation uses an unsupported licensing fingerprint version. Wall handoff was not created.",
                    "Wall of Legends",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (!TryBuildWallPublicProfile(out var profile, out var profileError))
            {
                MessageBox.Show(profileError, "Wall of Legends", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Saved only after all local checks pass, and before the password prompt, so the
            // stored profile matches what the consent text shows.
            await _communityProfileStore.SaveAsync(_communityProfile);
            PopulateSystemSnapshot();

            // Cancelling the create or unlock dialog, or entering a rejected password, ends the
            // flow with nothing transmitted.
            if (!await EnsureOwnerSecurityUnlockedForWallAsync())
            {
                return;
            }

            // Consent text is built from the same profile object placed in the request, so what
            // the user approves is what is sent.
            var consent = BuildWallPreview(profile!);
            consent.AppendLine();
            consent.AppendLine("VERIFIED HANDOFF");
            consent.AppendLine(
                "SyriLio will privately send your existing license proof and hardware hash to api.wall-registry.example only to verify entitlement and bind this submission. They are never included in the public Wall record or sent to www.product-site.example.");
            consent.AppendLine();
            consent.AppendLine("I understand the public information above will be sent to PELRALOR and may be published on the public Wall of Legends after I review the website form.");
            consent.AppendLine();
            consent.AppendLine("Continue?");

            // No is the default result, so pressing Enter does not consent; any answer other than
            // Yes cancels.
            if (MessageBox.Show(
                    consent.ToString(),
                    "Join Wall of Legends",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                ProfileStatusText.Text = "Wall handoff cancelled. No public profile data was transmitted.";
                return;
            }

            JoinWallButton.Content = "VERIFYING...";
            ProfileStatusText.Text = "Verifying SyriLio Owner entitlement and reserving a short-lived Wall handoff...";

            // Carries the license key, hardware hash, resolved fingerprint version, current
            // product version, a completion declaration created at this moment, and the public
            // profile.
            var request = new WallOfLegendsHandoffRequest(
                license.LicenseKey,
                license.HardwareHash,
                fingerprintVersion,
                ProductVersion.Current,
                WallOfLegendsMissionAdmission.CreateCompletionDeclaration(),
                profile!);

            var result = await _wallApiClient.CreateHandoffAsync(request);
            // A successful outcome without a join link is treated as a failure, because there is
            // nothing to open.
            if (!result.Success || result.JoinUri is null)
            {
                var failure = DescribeWallFailure(result);
                ProfileStatusText.Text = failure;
                MessageBox.Show(failure, "Wall of Legends", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The handoff already exists on the server at this point, so the message explains that
            // it expires on its own and a fresh one can replace it.
            if (!TryOpenWallJoinUri(result.JoinUri, out var openError))
            {
                ProfileStatusText.Text = "Verified handoff created, but the browser could not be opened. Generate a fresh handoff after browser launch is available.";
                MessageBox.Show(
                    "SyriLio created a verified Wall handoff, but could not open the browser.\n\n" + openError +
                    "\n\nThe handoff expires automatically and can be safely replaced.",
                    "Wall of Legends",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // A returned expiry is shown as local short time ("t"); without one a fixed
            // approximate duration is shown.
            var expiresText = result.ExpiresAt is { } expiresAt
                ? expiresAt.LocalDateTime.ToString("t")
                : "about 15 minutes";

            ProfileStatusText.Text = "Verified Wall handoff opened in your browser. Handoff expires " + expiresText + ".";
        }
        catch (Exception ex)
        {
            ProfileStatusText.Text = "Wall handoff was not created.";
            MessageBox.Show(ex.Message, "Wall of Legends", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _wallHandoffBusy = false;
            JoinWallButton.Content = originalButtonText;
            RefreshWallJoinSurface();
        }
    }

    /// <summary>
    /// Returns true only once a master password exists and the store is unlocked, creating the
    /// password first when none is configured.
    /// </summary>
    private async Task<bool> EnsureOwnerSecurityUnlockedForWallAsync()
    {
        await App.OwnerSecurity.EnsureInitializedAsync();
        if (!App.OwnerSecurity.IsConfigured)
        {
            MessageBox.Show(
                "Wall of Legends outbound sharing is a protected Owner action. Set your local Master Password to continue. The password never leaves this PC.",
                "Owner Security Required",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Owner set to this window centres the dialog over Settings; only a dialog result of
            // true continues.
            var createDialog = new OwnerMasterPasswordDialog(OwnerMasterPasswordDialogMode.Create) { Owner = this };
            if (createDialog.ShowDialog() != true)
            {
                return false;
            }

            // NewPassword is taken as non-null whenever the create dialog returned true.
            await App.OwnerSecurity.SetInitialPasswordAsync(createDialog.NewPassword!);
        }

        // Checked after creation as well, so if setting the password does not leave the store
        // unlocked the user is asked to unlock it.
        if (!App.OwnerSecurity.IsUnlocked)
        {
            var unlockDialog = new OwnerMasterPasswordDialog(OwnerMasterPasswordDialogMode.Unlock) { Owner = this };
            if (unlockDialog.ShowDialog() != true)
            {
                return false;
            }

            if (!await App.OwnerSecurity.UnlockAsync(unlockDialog.CurrentPassword))
            {
                MessageBox.Show(
                    "That Master Password was not accepted.",
                    "Owner Security",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }
        }

        // Refreshes the security area so it shows the unlocked state before consent is requested.
        await PopulateOwnerSecuritySurfaceAsync();
        return true;
    }

    /// <summary>
    /// Checks the gates in a fixed order—busy, mission, license proof, machine name—and the first
    /// failing one sets the status and disables the button. Owner security is not a gate here: the
    /// button stays enabled with an unlock notice because the join flow prompts for the password
    /// itself.
    /// </summary>
    private void RefreshWallJoinSurface()
    {
        // Guards against being called while these named elements are unassigned.
        if (WallJoinStatusText is null || JoinWallButton is null)
        {
            return;
        }

        if (_wallHandoffBusy)
        {
            WallJoinStatusText.Text = "PREPARING VERIFIED HANDOFF";
            WallJoinStatusText.Foreground = (Brush)FindResource("AccentBrush");
            JoinWallButton.IsEnabled = false;
            return;
        }

        var mission = WallOfLegendsMissionAdmission.Evaluate();
        var license = _sessions.License;
        var hasLicenseProof = license is not null
            && !string.IsNullOrWhiteSpace(license.LicenseKey)
            && !string.IsNullOrWhiteSpace(license.HardwareHash);
        // Uses the text box as it is now, not the saved profile, so an unsaved name counts.
        var hasMachineName = !string.IsNullOrWhiteSpace(MachineNameBox?.Text);

        if (!mission.Eligible)
        {
            WallJoinStatusText.Text = "PROVISION COMPLETE REQUIRED";
            WallJoinStatusText.Foreground = (Brush)FindResource("MutedTextBrush");
            JoinWallButton.IsEnabled = false;
            return;
        }

        if (!hasLicenseProof)
        {
            WallJoinStatusText.Text = "LICENSE REQUIRED";
            WallJoinStatusText.Foreground = (Brush)FindResource("AccentBrush");
            JoinWallButton.IsEnabled = false;
            return;
        }

        if (!hasMachineName)
        {
            WallJoinStatusText.Text = "ADD MACHINE NAME";
            WallJoinStatusText.Foreground = (Brush)FindResource("AccentBrush");
            JoinWallButton.IsEnabled = false;
            return;
        }

        // Both conditions must hold for "READY TO JOIN"; a configured but locked store and an
        // unconfigured store both show the unlock notice.
        WallJoinStatusText.Text = App.OwnerSecurity.IsConfigured && App.OwnerSecurity.IsUnlocked
            ? "READY TO JOIN"
            : "OWNER UNLOCK REQUIRED";
        WallJoinStatusText.Foreground = (Brush)FindResource(
            App.OwnerSecurity.IsConfigured && App.OwnerSecurity.IsUnlocked
                ? "SuccessBrush"
                : "AccentBrush");
        JoinWallButton.IsEnabled = true;
    }

    /// <summary>
    /// Returns the builder rather than a string so callers can append their own closing lines;
    /// blank fields show "Optional / not supplied".
    /// </summary>
    private StringBuilder BuildWallPreview(WallOfLegendsPublicProfile profile)
    {
        var preview = new StringBuilder();
        preview.AppendLine("WALL OF LEGENDS — PUBLIC PREVIEW");
        preview.AppendLine();
        preview.AppendLine($"Machine Name: {ValueOrOptional(profile.MachineName)}");
        preview.AppendLine($"Screen Name: {ValueOrOptional(profile.ScreenName)}");
        preview.AppendLine($"Machine Type: {WallMachineTypeDetector.DisplayName(profile.MachineType)}");
        preview.AppendLine($"Custom Built: {(profile.IsCustomBuilt ? "Yes" : "No")}");
        preview.AppendLine($"Manufacturer / Model: {FormatManufacturerModel(profile.Manufacturer, profile.Model)}");
        preview.AppendLine($"CPU: {ValueOrOptional(profile.Processor)}");
        preview.AppendLine($"Memory: {ValueOrOptional(profile.Memory)}");
        preview.AppendLine($"Graphics: {ValueOrOptional(profile.Graphics)}");
        preview.AppendLine($"Storage: {ValueOrOptional(profile.Storage)}");
        preview.AppendLine($"Windows: {ValueOrOptional(profile.Windows)}");
        preview.AppendLine($"System Age: {FormatSystemAge(profile.ApproximateSystemYear)}");
        // The two badge lines are fixed text, shown whatever the current admission state is.
        preview.AppendLine($"Verified badge after API admission: Verified SyriLio Owner");
        preview.AppendLine($"Provisioning badge after local admission: Provision Complete");
        preview.AppendLine();
        // Fixed list shown so the user sees what the public preview excludes; the join request
        // itself separately carries the key and hardware hash, which the consent text describes.
        preview.AppendLine("NEVER INCLUDED IN THE PUBLIC WALL");
        preview.AppendLine("Hardware fingerprint/hash, system UUID, serial numbers, MAC addresses, license keys, TPM identifiers, Owner Master Password, or raw fingerprint components.");
        return preview;
    }

    /// <summary>
    /// Builds the public profile from established hardware truth only, without the telemetry
    /// fallback the on-screen summary uses, so it never publishes an estimated value.
    /// </summary>
    private bool TryBuildWallPublicProfile(
        out WallOfLegendsPublicProfile? profile,
        out string? validationError)
    {
        profile = null;
        validationError = null;

        var hardware = App.HardwareTruth.Current;
        // Hardware truth that exists but is not marked Established is rejected the same way as
        // none at all.
        if (hardware is null || !hardware.Established)
        {
            validationError = "Current hardware truth is not available. Reopen SyriLio after hardware discovery completes, then try again.";
            return false;
        }

        var manufacturer = NormalizeWhitespace(hardware.Computer.Manufacturer);
        // Manufacturer is the only required hardware field; a blank or "Unknown" value (any case)
        // stops the build.
        if (string.IsNullOrWhiteSpace(manufacturer) || string.Equals(manufacturer, "Unknown", StringComparison.OrdinalIgnoreCase))
        {
            validationError = "Manufacturer truth is unavailable. SyriLio will not publish an invented machine identity.";
            return false;
        }

        // Optional fields go through NullIfUnknown, so sentinel or blank values become null
        // instead of being published as text.
        var model = NullIfUnknown(NormalizeWhitespace(hardware.Computer.Model));
        var processor = NullIfUnknown(hardware.Processors.FirstOrDefault()?.Name);

        string? memory = null;
        // Same summing and rounding as the snapshot row, but the field stays null when no modules
        // are listed.
        if (hardware.Memory.Count > 0)
        {
            var memoryBytes = hardware.Memory.Sum(module => (double)module.CapacityBytes);
            var memoryGb = memoryBytes / 1024d / 1024d / 1024d;
            memory = $"{memoryGb:N0} GB";
        }

        var graphics = NullIfUnknown(hardware.Graphics.FirstOrDefault()?.Name);

        string? storage = null;
        // First storage device only, formatted exactly as in the snapshot; null when no devices
        // are listed.
        if (hardware.Storage.Count > 0)
        {
            var primaryStorage = hardware.Storage.First();
            var storageGb = primaryStorage.SizeBytes / 1024d / 1024d / 1024d;
            var storageModel = NormalizeWhitespace(primaryStorage.Model);
            storage = string.IsNullOrWhiteSpace(storageModel)
                ? $"{storageGb:N0} GB"
                : $"{storageModel} • {storageGb:N0} GB";
        }

        // Unlike JoinNonEmpty this yields null for two blank parts, so the public record gets no
        // placeholder text.
        var windows = JoinNonEmptyOrNull(hardware.OperatingSystem.Caption, hardware.OperatingSystem.Version);
        // Reads the saved type set by TryCaptureCommunityProfile, not the combo box; callers
        // capture the form before building.
        var machineType = WallMachineTypeDetector.Normalize(_communityProfile.MachineType);

        if (machineType is null)
        {
            validationError = "Machine Type is required for Wall of Legends so SyriLio can select the correct age/type Legend artwork. Confirm Laptop, Desktop, or Tablet in Settings > Owner.";
            return false;
        }

        profile = new WallOfLegendsPublicProfile(
            MachineName: _communityProfile.MachineName,
            ScreenName: string.IsNullOrWhiteSpace(_communityProfile.ScreenName) ? null : _communityProfile.ScreenName,
            ApproximateSystemYear: _communityProfile.ApproximateSystemYear,
            MachineType: machineType,
            IsCustomBuilt: _communityProfile.IsCustomBuilt == true,
            Manufacturer: manufacturer,
            Model: model,
            Processor: processor,
            Memory: memory,
            Graphics: graphics,
            Storage: storage,
            Windows: windows);
        return true;
    }

    /// <summary>
    /// Accepts two spellings, trimmed and compared case-insensitively, both mapping to version 1;
    /// null or any other value returns false with version 0.
    /// </summary>
    private static bool TryResolveFingerprintVersion(string? value, out int version)
    {
        version = 0;
        if (string.Equals(value?.Trim(), "SYRILIO-FP-V1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value?.Trim(), "1", StringComparison.OrdinalIgnoreCase))
        {
            version = 1;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Maps known server outcome codes to fixed messages; "invalid-request", "unavailable" and any
    /// unrecognised code show the server's own message.
    /// </summary>
    private static string DescribeWallFailure(WallOfLegendsHandoffResult result)
        => result.Outcome switch
        {
            "machine-name-unavailable" =>
                "That Machine Name is already represented on the Wall of Legends. Choose another Machine Name and try again.",
            "screen-name-unavailable" =>
                "That Screen Name is already represented on the Wall of Legends. Choose another Screen Name or leave it blank.",
            "already-published" =>
                "This licensed machine already owns a Wall of Legends entry. SyriLio did not create a duplicate.",
            "hardware-mismatch" =>
                "The SyriLio license is bound to different hardware. Wall handoff was denied.",
            "suspended" =>
                "This SyriLio license is suspended and cannot create a Wall handoff.",
            "revoked" =>
                "This SyriLio license is revoked and cannot create a Wall handoff.",
            "not-entitled" =>
                "SyriLio could not verify current Owner entitlement for this installation.",
            "invalid-request" =>
                result.Message,
            "unavailable" =>
                result.Message,
            _ => result.Message
        };

    /// <summary>
    /// UseShellExecute must be true for a URL to open in the default handler, since .NET Core
    /// defaults it to false; AbsoluteUri supplies the escaped form of the link.
    /// </summary>
    private static bool TryOpenWallJoinUri(Uri joinUri, out string? error)
    {
        error = null;
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = joinUri.AbsoluteUri,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Shows one of three states—not configured, locked, unlocked—and sets the button captions to
    /// match; if initialising the store throws, both buttons are disabled and the error text is
    /// shown.
    /// </summary>
    private async Task PopulateOwnerSecuritySurfaceAsync()
    {
        try
        {
            await App.OwnerSecurity.EnsureInitializedAsync();
            var configured = App.OwnerSecurity.IsConfigured;
            var unlocked = App.OwnerSecurity.IsUnlocked;

            OwnerSecurityStatusText.Text = !configured
                ? "NOT CONFIGURED"
                : unlocked ? "UNLOCKED" : "LOCKED";
            // Unlocked uses the success brush, configured but locked the accent brush, and
            // unconfigured the muted brush.
            OwnerSecurityStatusText.Foreground = (Brush)FindResource(unlocked ? "SuccessBrush" : configured ? "AccentBrush" : "MutedTextBrush");
            OwnerSecurityPrimaryButton.Content = !configured
                ? "SET MASTER PASSWORD"
                : unlocked ? "LOCK SECURE FEATURES" : "UNLOCK SECURE FEATURES";
            // Changing the password only makes sense once one exists, so the change button is
            // hidden until then.
            OwnerSecurityChangeButton.Visibility = configured ? Visibility.Visible : Visibility.Collapsed;
            OwnerSecurityDetailText.Text = !configured
                ? "Set a 12+ character Master Password. It stays local and is never transmitted."
                : unlocked
                    ? "Protected Owner features are unlocked for this SyriLio process. Closing SyriLio locks them again."
                    : "Master Password configured. Protected Owner features are locked.";
            OwnerSecurityPrimaryButton.IsEnabled = true;
            OwnerSecurityChangeButton.IsEnabled = configured;
            // Only the success path refreshes the join surface, since its status wording depends
            // on the security state read just above.
            RefreshWallJoinSurface();
        }
        catch (Exception ex)
        {
            OwnerSecurityStatusText.Text = "UNAVAILABLE";
            // Fixed red brush built in code for the error state.
            OwnerSecurityStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(235, 87, 87));
            OwnerSecurityDetailText.Text = "Owner security metadata could not be loaded: " + ex.Message;
            OwnerSecurityPrimaryButton.IsEnabled = false;
            OwnerSecurityChangeButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// One button cycles through the three states: create a password when none exists, lock when
    /// unlocked, unlock when locked. Cancelled dialogs and rejected passwords return from inside
    /// the try, skipping the refresh at the end; the state is unchanged in those paths.
    /// </summary>
    private async void OwnerSecurityPrimary_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await App.OwnerSecurity.EnsureInitializedAsync();
            if (!App.OwnerSecurity.IsConfigured)
            {
                var createDialog = new OwnerMasterPasswordDialog(OwnerMasterPasswordDialogMode.Create) { Owner = this };
                if (createDialog.ShowDialog() != true)
                {
                    return;
                }

                await App.OwnerSecurity.SetInitialPasswordAsync(createDialog.NewPassword!);
                ProfileStatusText.Text = "Owner Master Password configured locally.";
            }
            else if (App.OwnerSecurity.IsUnlocked)
            {
                // Locking is synchronous and needs no password.
                App.OwnerSecurity.Lock();
                ProfileStatusText.Text = "Protected Owner features locked.";
            }
            else
            {
                var unlockDialog = new OwnerMasterPasswordDialog(OwnerMasterPasswordDialogMode.Unlock) { Owner = this };
                if (unlockDialog.ShowDialog() != true)
                {
                    return;
                }

                // A rejected password leaves the store locked and only shows a warning.
                if (!await App.OwnerSecurity.UnlockAsync(unlockDialog.CurrentPassword))
                {
                    MessageBox.Show("That Master Password was not accepted.", "Owner Security", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                ProfileStatusText.Text = "Protected Owner features unlocked for this SyriLio process.";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Owner Security", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        await PopulateOwnerSecuritySurfaceAsync();
    }

    /// <summary>
    /// Does nothing when no password is configured; otherwise the dialog collects the current and
    /// new password and the store decides whether the current one is accepted.
    /// </summary>
    private async void OwnerSecurityChange_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await App.OwnerSecurity.EnsureInitializedAsync();
            if (!App.OwnerSecurity.IsConfigured)
            {
                return;
            }

            var changeDialog = new OwnerMasterPasswordDialog(OwnerMasterPasswordDialogMode.Change) { Owner = this };
            if (changeDialog.ShowDialog() != true)
            {
                return;
            }

            // A false result means the current password was rejected, and the stored password
            // stays as it was.
            if (!await App.OwnerSecurity.ChangePasswordAsync(changeDialog.CurrentPassword, changeDialog.NewPassword!))
            {
                MessageBox.Show("The current Master Password was not accepted.", "Owner Security", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ProfileStatusText.Text = "Owner Master Password changed locally.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Owner Security", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        await PopulateOwnerSecuritySurfaceAsync();
    }

    /// <summary>
    /// Public entry points let other windows open Settings straight to a given tab.
    /// </summary>
    public void ShowPlansAccess()
    {
        SettingsTabs.SelectedItem = PlansAccessTab;
    }

    /// <summary>
    /// Authorization changes refresh the license rows; the confirmation text appears only when the
    /// licensing engine now reports authorization.
    /// </summary>
    private void PlansAccessView_AuthorizationChanged(object? sender, EventArgs e)
    {
        Populate();
        if (App.LicensingEngine.IsAuthorized)
        {
            ProfileStatusText.Text =
                "Tier 1 access authorized. Close Settings to return to SyriLio.";
        }
    }

    private void PlansAccessView_PrivacyPolicyRequested(object? sender, EventArgs e)
    {
        ShowPrivacyPolicy();
    }

    /// <summary>
    /// Also repaints from the cached snapshot so the tab is current when shown; no new check is
    /// started.
    /// </summary>
    public void ShowUpdates()
    {
        SettingsTabs.SelectedItem = UpdatesTab;
        PopulateUpdateSurface(App.UpdaterEngine.Snapshot);
    }

    public void ShowPrivacyPolicy()
    {
        SettingsTabs.SelectedItem = PrivacyTab;
    }

    public void ShowTermsAndConditions()
    {
        SettingsTabs.SelectedItem = TermsTab;
    }

    /// <summary>
    /// Disables the button for the duration of the await so checks cannot overlap; finally restores
    /// it whether the check succeeded or threw.
    /// </summary>
    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        CheckForUpdatesButton.IsEnabled = false;
        CheckForUpdatesButton.Content = "CHECKING...";
        UpdateStatusText.Text = "Checking";
        UpdateStatusText.Foreground = (Brush)FindResource("AccentBrush");
        UpdateCheckDetailText.Text = "Requesting the latest signed stable-release manifest...";

        try
        {
            // Requests the "stable" channel and repaints from the snapshot the engine returns.
            var snapshot = await App.UpdaterEngine.CheckAsync("stable");
            PopulateUpdateSurface(snapshot);
        }
        catch (Exception ex)
        {
            UpdateStatusText.Text = "Check unavailable";
            // Fixed amber brush marks a failed check, with the exception message as the detail.
            UpdateStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(240, 184, 74));
            UpdateCheckDetailText.Text = ex.Message;
        }
        finally
        {
            CheckForUpdatesButton.Content = "CHECK FOR UPDATES";
            CheckForUpdatesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Works from the cached snapshot; it must say Available and carry a target version and release
    /// id, otherwise the surface is just repainted.
    /// </summary>
    private void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        var snapshot = App.UpdaterEngine.Snapshot;
        if (snapshot.Disposition != UpdateAvailabilityDisposition.Available
            || string.IsNullOrWhiteSpace(snapshot.TargetVersion)
            || string.IsNullOrWhiteSpace(snapshot.ReleaseId))
        {
            PopulateUpdateSurface(snapshot);
            return;
        }

        // Installation is refused while a provisioning mission is active, even though the update
        // was found.
        if (App.HasActiveProvisioningMission)
        {
            MessageBox.Show(
                "SyriLio found the update, but update installation is deferred while a Provisioning mission is active. Finish the mission, then return to Settings > Updates.",
                "SyriLio Update Deferred",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            PopulateUpdateSurface(snapshot);
            return;
        }

        // No is the default, so only an explicit Yes starts the update.
        var answer = MessageBox.Show(
            "Install SyriLio " + snapshot.TargetVersion + " now?\n\n" +
            "SyriLio will stay open while the package is acquired and verified. After verification, UpdateHost will close SyriLio at a safe process boundary, install the update, verify it, and reopen SyriLio automatically.",
            "Update SyriLio",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information,
            MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        UpdateNowButton.IsEnabled = false;
        CheckForUpdatesButton.IsEnabled = false;
        UpdateStatusText.Text = "Preparing Update";
        UpdateStatusText.Foreground = (Brush)FindResource("AccentBrush");

        // TryLaunch returns a detail message either way; on failure the buttons are re-enabled so
        // the user can retry.
        if (!UpdaterHostLauncher.TryLaunch(snapshot, out var launchDetail))
        {
            UpdateCheckDetailText.Text = launchDetail;
            UpdateStatusText.Text = "Update Not Started";
            UpdateNowButton.IsEnabled = true;
            CheckForUpdatesButton.IsEnabled = true;
            MessageBox.Show(launchDetail, "SyriLio Update", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // On success the buttons stay disabled and only the detail text changes.
        UpdateCheckDetailText.Text = launchDetail + " SyriLio will close automatically only after the signed package passes release-authority, size, SHA-256, Authenticode, and signer verification.";
    }

    /// <summary>
    /// The event may be raised off the UI thread; it repaints directly when already on it,
    /// otherwise queues the repaint with BeginInvoke so the raising thread is not blocked.
    /// </summary>
    private void UpdaterEngine_AvailabilityChanged(object? sender, UpdateAvailabilitySnapshot snapshot)
    {
        if (Dispatcher.CheckAccess())
        {
            PopulateUpdateSurface(snapshot);
            return;
        }

        Dispatcher.BeginInvoke(new Action(() => PopulateUpdateSurface(snapshot)));
    }

    /// <summary>
    /// Resets the available-update card, the install button and the release notes before the
    /// switch, so nothing from an earlier snapshot remains visible.
    /// </summary>
    private void PopulateUpdateSurface(UpdateAvailabilitySnapshot snapshot)
    {
        // Used as a sign that the named elements are assigned; without it the method returns
        // before touching any control.
        if (InstalledVersionText is null)
        {
            return;
        }

        InstalledVersionText.Text = ProductVersion.Display;
        UpdateLastCheckedText.Text = snapshot.CheckedUtc is { } checkedUtc
            ? $"Last successful check {checkedUtc.LocalDateTime:g}"
            : "No successful release check yet";
        UpdateCheckDetailText.Text = snapshot.Detail;
        UpdateAvailableCard.Visibility = Visibility.Collapsed;
        UpdateNowButton.Visibility = Visibility.Collapsed;
        UpdateNowButton.IsEnabled = true;
        UpdateReleaseNotesPanel.Children.Clear();

        switch (snapshot.Disposition)
        {
            case UpdateAvailabilityDisposition.Current:
                UpdateStatusText.Text = "Version Current";
                UpdateStatusText.Foreground = (Brush)FindResource("SuccessBrush");
                break;

            case UpdateAvailabilityDisposition.Available:
                UpdateStatusText.Text = "Update Available";
                UpdateStatusText.Foreground = (Brush)FindResource("AccentBrush");
                UpdateAvailableCard.Visibility = Visibility.Visible;
                AvailableVersionText.Text = "SyriLio " + snapshot.TargetVersion;
                // A 52428800-byte package shows as "50.0 MB"; a missing size shows "Size
                // unavailable".
                var sizeText = snapshot.PackageSize is { } packageSize
                    ? FormatBytes(packageSize)
                    : "Size unavailable";
                var restartText = snapshot.RestartRequired
                    ? "SyriLio restart required"
                    : "No restart declared";
                AvailableReleaseMetaText.Text = sizeText + " • " + restartText;
                // Blank notes are skipped and the rest trimmed and shown as bullet lines.
                foreach (var note in snapshot.ReleaseNotes.Where(note => !string.IsNullOrWhiteSpace(note)))
                {
                    UpdateReleaseNotesPanel.Children.Add(new TextBlock
                    {
                        Text = "• " + note.Trim(),
                        Foreground = (Brush)FindResource("PrimaryTextBrush"),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 7)
                    });
                }
                // When every note was blank or the list was empty, a single placeholder line is
                // added instead.
                if (UpdateReleaseNotesPanel.Children.Count == 0)
                {
                    UpdateReleaseNotesPanel.Children.Add(new TextBlock
                    {
                        Text = "Release notes were not supplied.",
                        Foreground = (Brush)FindResource("MutedTextBrush")
                    });
                }

                // While a mission is active the install button stays hidden and the reason is
                // appended to the detail text.
                if (App.HasActiveProvisioningMission)
                {
                    UpdateNowButton.Visibility = Visibility.Collapsed;
                    UpdateCheckDetailText.Text = snapshot.Detail + " Installation is deferred while the active Provisioning mission owns machine mutation custody.";
                }
                else
                {
                    UpdateNowButton.Visibility = Visibility.Visible;
                }
                break;

            case UpdateAvailabilityDisposition.ManifestRejected:
                UpdateStatusText.Text = "Manifest Rejected";
                // Fixed red brush for a rejected manifest, matching the owner-security error
                // colour.
                UpdateStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(235, 87, 87));
                break;

            case UpdateAvailabilityDisposition.Ineligible:
                UpdateStatusText.Text = "Not Applicable";
                // Fixed amber brush, the same colour used for a failed check.
                UpdateStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(240, 184, 74));
                break;

            // Any other disposition, including a snapshot with no check yet, is shown as not
            // checked.
            default:
                UpdateStatusText.Text = "Not Checked";
                UpdateStatusText.Foreground = (Brush)FindResource("MutedTextBrush");
                break;
        }
    }

    /// <summary>
    /// Prefers the saved type and only runs chassis detection when none is saved; the hint text
    /// distinguishes three cases: nothing known, detected now, or previously saved.
    /// </summary>
    private void InitializeMachineTypeSelection()
    {
        var savedMachineType = WallMachineTypeDetector.Normalize(_communityProfile.MachineType);
        var detectedAutomatically = false;

        if (savedMachineType is null)
        {
            savedMachineType = WallMachineTypeDetector.Detect();
            // Marks a detected value so the hint asks the user to confirm it rather than calling
            // it saved.
            detectedAutomatically = savedMachineType is not null;
        }

        SelectMachineType(savedMachineType);

        if (savedMachineType is null)
        {
            MachineTypeHintText.Text =
                "SyriLio could not determine chassis type automatically. " +
                "Select Laptop, Desktop, or Tablet so the Wall can choose the correct age/type artwork.";
            return;
        }

        if (detectedAutomatically)
        {
            MachineTypeHintText.Text =
                $"SyriLio detected {WallMachineTypeDetector.DisplayName(savedMachineType)} " +
                "from Windows chassis data. Confirm or correct it; this value selects the matching Legend artwork.";
            return;
        }

        MachineTypeHintText.Text =
            $"Saved as {WallMachineTypeDetector.DisplayName(savedMachineType)}. " +
            "Confirm or correct it if needed; this value selects the matching Legend artwork.";
    }

    /// <summary>
    /// Clears the selection first, so an unknown value leaves nothing selected instead of a stale
    /// choice.
    /// </summary>
    private void SelectMachineType(string? value)
    {
        var normalized = WallMachineTypeDetector.Normalize(value);
        MachineTypeComboBox.SelectedIndex = -1;

        if (normalized is null)
        {
            return;
        }

        foreach (var item in MachineTypeComboBox.Items)
        {
            // Matches items by their Tag compared case-insensitively with the normalized value;
            // items without a Tag are skipped.
            if (item is ComboBoxItem { Tag: not null } selectedItem
                && string.Equals(
                    Convert.ToString(selectedItem.Tag),
                    normalized,
                    StringComparison.OrdinalIgnoreCase))
            {
                MachineTypeComboBox.SelectedItem = selectedItem;
                return;
            }
        }
    }

    /// <summary>
    /// Converts the selected value to text and normalizes it; null when nothing is selected or
    /// Normalize rejects the value.
    /// </summary>
    private string? GetSelectedMachineType()
        => WallMachineTypeDetector.Normalize(
            Convert.ToString(MachineTypeComboBox?.SelectedValue));

    /// <summary>
    /// Copies the form into _communityProfile in order: names, then machine type, custom-built flag
    /// and year. A missing type or a bad year returns false after the earlier fields have already
    /// been written.
    /// </summary>
    private bool TryCaptureCommunityProfile(out string? validationError)
    {
        validationError = null;

        _communityProfile.MachineName = MachineNameBox.Text.Trim();
        _communityProfile.ScreenName = ScreenNameBox.Text.Trim();

        var machineType = GetSelectedMachineType();
        if (machineType is null)
        {
            validationError =
                "Select Machine Type: Laptop, Desktop, or Tablet. " +
                "SyriLio uses this with System Age to select the correct Wall of Legends artwork.";
            return false;
        }

        _communityProfile.MachineType = machineType;
        _communityProfile.IsCustomBuilt = CustomBuiltCheckBox.IsChecked == true;

        var rawYear = ApproximateSystemYearBox.Text.Trim();
        // A blank year is valid and clears any earlier year.
        if (string.IsNullOrWhiteSpace(rawYear))
        {
            _communityProfile.ApproximateSystemYear = null;
            return true;
        }

        var currentYear = DateTime.Now.Year;
        // Accepts whole numbers from 1980 to the current local year; "15" fails as below 1980 and
        // next year's number fails as above the limit.
        if (!int.TryParse(rawYear, out var parsedYear) || parsedYear < 1980 || parsedYear > currentYear)
        {
            validationError = $"Approx. System Year must be a four-digit year from 1980 through {currentYear}, or left blank.";
            return false;
        }

        _communityProfile.ApproximateSystemYear = parsedYear;
        return true;
    }

    /// <summary>
    /// Age is the current year minus the given year, clamped at zero; the same year shows "&lt;1
    /// year", one year back "~1 year", three back "~3 years", each followed by the year in
    /// parentheses.
    /// </summary>
    private static string FormatSystemAge(int? approximateSystemYear)
    {
        if (approximateSystemYear is null)
        {
            return "Optional / not supplied";
        }

        var age = Math.Max(0, DateTime.Now.Year - approximateSystemYear.Value);
        return age == 0
            ? $"<1 year ({approximateSystemYear.Value})"
            : $"~{age} year{(age == 1 ? string.Empty : "s")} ({approximateSystemYear.Value})";
    }

    /// <summary>
    /// Combines manufacturer and model without repeating the manufacturer when the model already
    /// starts with it or its canonical short form. For "Maker" with "Maker-15" it returns
    /// "Maker-15", while "Makerbook" does not count as a match and gives "Maker Makerbook".
    /// </summary>
    private static string FormatManufacturerModel(string? manufacturer, string? model)
    {
        var normalizedManufacturer = NormalizeWhitespace(manufacturer);
        var normalizedModel = NormalizeWhitespace(model);

        // With no manufacturer, the model alone is returned, or the placeholder when both are
        // blank.
        if (string.IsNullOrWhiteSpace(normalizedManufacturer))
        {
            return string.IsNullOrWhiteSpace(normalizedModel)
                ? "Available after hardware discovery"
                : normalizedModel;
        }

        if (string.IsNullOrWhiteSpace(normalizedModel))
        {
            return normalizedManufacturer;
        }

        var canonicalManufacturer = CanonicalManufacturerPrefix(normalizedManufacturer);
        if (StartsWithPublicManufacturer(normalizedModel, normalizedManufacturer)
            || StartsWithPublicManufacturer(normalizedModel, canonicalManufacturer))
        {
            return normalizedModel;
        }

        return normalizedManufacturer + " " + normalizedModel;
    }

    /// <summary>
    /// Maps a manufacturer string containing one of a few known substrings to a short prefix; the
    /// first matching test wins, and any other value is returned unchanged.
    /// </summary>
    private static string CanonicalManufacturerPrefix(string manufacturer)
    {
        var value = manufacturer.ToUpperInvariant();
        if (value == "HP" || value.Contains("HEWLETT")) return "HP";
        if (value.Contains("DELL")) return "Dell";
        if (value.Contains("ASUSTEK") || value.Contains("ASUS")) return "ASUS";
        if (value.Contains("LENOVO")) return "Lenovo";
        if (value.Contains("ACER")) return "Acer";
        if (value.Contains("MICROSOFT")) return "Microsoft";
        return manufacturer;
    }

    /// <summary>
    /// The prefix only counts when it is followed by the end of the model, whitespace, or one of
    /// '-', '/' or '_', so a longer word that merely begins with the same letters does not match.
    /// </summary>
    private static bool StartsWithPublicManufacturer(string model, string manufacturer)
        => !string.IsNullOrWhiteSpace(manufacturer)
            && model.StartsWith(manufacturer, StringComparison.OrdinalIgnoreCase)
            && (model.Length == manufacturer.Length
                || char.IsWhiteSpace(model[manufacturer.Length])
                || model[manufacturer.Length] is '-' or '/' or '_');

    /// <summary>
    /// Splitting with a null separator array splits on any whitespace; empty pieces are dropped and
    /// the rest joined by single spaces, so "  A \t B " becomes "A B".
    /// </summary>
    private static string NormalizeWhitespace(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : string.Join(" ", value.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Collapses whitespace, then treats blank text and the listed sentinel strings (any case) as
    /// missing.
    /// </summary>
    private static string? NullIfUnknown(string? value)
    {
        var cleaned = NormalizeWhitespace(value);
        if (string.IsNullOrWhiteSpace(cleaned)) return null;
        if (string.Equals(cleaned, "Unknown", StringComparison.OrdinalIgnoreCase)) return null;
        if (string.Equals(cleaned, "NOTFOUND", StringComparison.OrdinalIgnoreCase)) return null;
        if (string.Equals(cleaned, "WMIERROR", StringComparison.OrdinalIgnoreCase)) return null;
        return cleaned;
    }

    /// <summary>
    /// Joins the trimmed non-blank values with spaces, returning null when nothing remains.
    /// </summary>
    private static string? JoinNonEmptyOrNull(params string?[] values)
    {
        var joined = string.Join(" ", values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim()));

        return string.IsNullOrWhiteSpace(joined) ? null : joined;
    }

    /// <summary>
    /// Picks the largest 1024-based unit the value reaches: 1536 bytes gives "1.5 KB" and
    /// 3221225472 bytes gives "3.00 GB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        var value = (double)bytes;
        if (value >= 1024d * 1024d * 1024d)
        {
            return $"{value / 1024d / 1024d / 1024d:F2} GB";
        }

        if (value >= 1024d * 1024d)
        {
            return $"{value / 1024d / 1024d:F1} MB";
        }

        if (value >= 1024d)
        {
            return $"{value / 1024d:F1} KB";
        }

        return $"{value:F0} B";
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Same join as JoinNonEmptyOrNull but returns the discovery placeholder instead of null, for
    /// display rows.
    /// </summary>
    private static string JoinNonEmpty(params string?[] values)
        => string.Join(" ", values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim()))
        is { Length: > 0 } joined
            ? joined
            : "Available after hardware discovery";

    private static string ValueOrOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? "Optional / not supplied" : value;

    /// <summary>
    /// Splits on '-' dropping empty pieces; two or fewer groups are fully masked, otherwise only
    /// the first and last groups remain, with two masked groups between them whatever the middle
    /// count, so "AAAA-BBBB-CCCC-DDDD" becomes "AAAA-••••-••••-DDDD".
    /// </summary>
    private static string MaskLicenseKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return "—";

        var parts = key.Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length <= 2) return "••••••••";

        return parts[0] + "-••••-••••-" + parts[^1];
    }
}
