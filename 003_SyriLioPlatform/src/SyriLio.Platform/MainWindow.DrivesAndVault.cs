/*
 * This partial MainWindow covers several window jobs: first-paint startup signalling, the Plans &
 * Access settings flow, the sliding vault door and its folder shortcuts, and tracking of connected
 * drives. On first render it stamps a time, completes the task that WaitForFirstPaintAsync hands
 * out, and queues module loading at ContextIdle. Drive changes go through
 * ScheduleDriveStateRefresh, which debounces, takes a snapshot with ReadCurrentDriveStates, diffs
 * it against _knownDriveStates, rebuilds the drives panel and publishes one engineering event per
 * arrival or removal. If _knownDriveStates is not seeded by CaptureInitialDriveState before the
 * first refresh, every drive already present is reported as newly connected.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SyriLio.Platform.Engines.HardwareTruth;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Runtime;
using SyriLio.Platform.Evbedex;
using SyriLio.Platform.Evbedex.Settings;
namespace SyriLio.Platform;

public partial class MainWindow : Window
{
    private void MainWindow_ContentRendered(object? sender, EventArgs e)
    {
        // One-shot handler: ContentRendered can fire on context switches
        // (minimize/restore, monitor move). Restart-only module materialization
        // must run exactly once so a running vault is never reset under the
        // operator.
        ContentRendered -= MainWindow_ContentRendered;

        // The timestamp is stored before the task completes, so RecordFirstPaintMilestone and any
        // awaiter of WaitForFirstPaintAsync see the same render time.
        _firstPaintUtc = DateTimeOffset.UtcNow;
        EvbedexStartupProgress.Value = 10;
        EvbedexStartupProgressText.Text = "COCKPIT READY • STARTUP SERVICES NEXT";
        EvbedexStartupDescription.Text = "Cockpit ready. EVBEDEX is establishing startup services.";
        _firstPaintReady.TrySetResult(_firstPaintUtc.Value);

        // Ensure restart handlers run after first paint. Restart never opens
        // the vault; it only refreshes the selected inactive surface.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            // Forcing a full layout pass first means the row locking and module loading below work
            // against measured, current sizes rather than pre-layout values.
            InvalidateMeasure();
            InvalidateArrange();
            UpdateLayout();
            LockTelemetryChassisRows();
            ApplyModuleSelection(_selectedModule);
            LoadSelectedModule(_selectedModule);
        });
    }

    /// <summary>
    /// Every caller gets the same task, which this file completes once, on the first render, with
    /// the first-paint timestamp.
    /// </summary>
    public Task WaitForFirstPaintAsync()
    {
        return _firstPaintReady.Task;
    }

    public void RecordFirstPaintMilestone()
    {
        // If this runs before the first render, the current time is used instead, so the event
        // records call time rather than render time.
        var firstPaintUtc = _firstPaintUtc ?? DateTimeOffset.UtcNow;
        PublishStartupEvent(
            actionId: "BT-0050",
            eventSemanticKey: "boot.cockpit.first_paint.verified",
            lifecycle: SystoryLifecycleState.Verified,
            title: "Cockpit First Paint Verified",
            narrative: $"The SyriLio cockpit completed first content render at {firstPaintUtc:O} before startup-stack admission.",
            severity: EngineeringSeverity.Verified,
            outcome: EngineeringOutcome.Completed,
            ownerNarrative: "SyriLio is open. EVBEDEX is getting everything ready for you.");
    }

    private void PlansAccessButton_Click(object sender, RoutedEventArgs e)
    {
        OpenPlansAccessSettings();
    }

    /// <summary>
    /// The activation stage's request and the Plans button both end in the same modal flow.
    /// </summary>
    private void ActivateStage_OpenPlansAccessRequested(object? sender, EventArgs e)
    {
        OpenPlansAccessSettings();
    }

    private void OpenPlansAccessSettings()
    {
        // The dialog is owned by this window and shown modally, so the authorization checks below
        // run only after the operator closes it.
        var settings = new SettingsWindow(App.SessionManager)
        {
            Owner = this
        };

        settings.ShowPlansAccess();
        settings.ShowDialog();

        // Nothing is refreshed when the operator leaves without authorizing; the activation stage
        // keeps its previous state.
        if (App.LicensingEngine.IsAuthorized)
        {
            ActivateStage.RefreshAuthorizationState("Tier 1 access confirmed through Settings > Plans & Access.");
        }

        // Re-enter the Owner command gate after the operator returns from the
        // Plans & Access flow so an already-ready assessment can proceed
        // without requiring a second Refresh Assessment.
        if (_activeProvisioningStage == ProvisioningStage.Activate)
        {
            RecomputeOwnerCommandAuthority();
        }
    }

    private void MaybeOpenPlansAccessAfterAssessment()
    {
        // The prompt is offered only during the Scan stage, only once an assessment workflow
        // exists, only once per assessment, and never when licensing is already authorized.
        if (_activeProvisioningStage != ProvisioningStage.Scan
            || ScanStage.WorkflowState == null
            || _plansAccessPromptedForCurrentAssessment
            || App.LicensingEngine.IsAuthorized)
        {
            return;
        }

        var evidence = Evbedex.Continuity.CurrentWindowsIdentityProbe.Observe();
        // The identity probe gives a second way in: the prompt is skipped only when the scan
        // cannot continue and Windows is not a strongly verified Windows 11 build family.
        var windowsReady = evidence.StronglyVerified && evidence.IsWindows11BuildFamily;
        if (!ScanStage.CanContinue && !windowsReady)
        {
            return;
        }

        // The flag is set before the deferred open, so further calls that arrive before the dialog
        // appears do not queue a second dialog.
        _plansAccessPromptedForCurrentAssessment = true;
        // Deferring to ContextIdle opens the modal after the current work on the dispatcher
        // finishes, instead of blocking inside the caller.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(OpenPlansAccessSettings));
    }

    private void OpenVaultButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleVault();
    }

    private void ToggleVault()
    {
        // The state flips before the animation, so the Completed handler reads the final open or
        // closed state rather than the starting one.
        _vaultOpen = !_vaultOpen;

        if (_vaultOpen)
        {
            PopulateConnectedDrives();

            // Show the contents underneath before the plate retracts, so the
            // vault appears to open rather than the labels merely reappearing.
            VaultContents.Visibility = Visibility.Visible;
        }

        // Retract the mission plate horizontally to reveal the vault contents.
        // It slides LEFT by its real ActualWidth less 8px, rather than by a
        // hardcoded number.
        var plateWidth = Math.Max(0, SlidingMissionPlate.ActualWidth);
        // Example: a 300px plate slides to -292, leaving an 8px lip visible; a plate narrower than
        // 8px gives a target of 0. Closing always returns to 0.
        var target = _vaultOpen ? -Math.Max(0, plateWidth - 8) : 0d;

        // The button stays disabled until the slide completes, so a second toggle cannot start a
        // competing animation mid-slide.
        OpenVaultButton.IsEnabled = false;

        // No From is set, so the slide starts wherever the plate currently is; HoldEnd keeps it
        // parked at the target afterwards.
        var slide = new DoubleAnimation
        {
            To = target,
            Duration = TimeSpan.FromMilliseconds(520),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            FillBehavior = FillBehavior.HoldEnd
        };

        slide.Completed += (_, _) =>
        {
            // Contents collapse only once the closing slide has finished, so they stay visible
            // while the plate moves back over them.
            if (!_vaultOpen)
                VaultContents.Visibility = Visibility.Collapsed;

            OpenVaultButton.Content = _vaultOpen ? "CLOSE VAULT  ▶" : "◀  OPEN VAULT";
            OpenVaultButton.IsEnabled = true;
        };

        // Starting a new animation on X replaces the one held from the previous toggle.
        VaultDoorTransform.BeginAnimation(TranslateTransform.XProperty, slide);
    }

    private void VaultResource_Click(object sender, RoutedEventArgs e)
    {
        // The resource name comes from the button's string Tag; any other sender or tag type is
        // ignored.
        if (sender is not Button { Tag: string resourceName })
            return;

        var path = GetVaultResourcePath(resourceName);

        try
        {
            // Any failure opening the folder is shown as a warning with the exception message
            // instead of propagating out of the click handler.
            OpenExplorerPath(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                $"EVBEDEX could not open {resourceName}.\n\n{ex.Message}",
                "SyriLio EVBEDEX Vault",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private static string GetVaultResourcePath(string resourceName)
    {
        // Matching is exact and case-sensitive against the Tag text. Two pairs of names share a
        // folder ("Owner Secrets" and "Recovery", and the two report names), and any unknown name
        // falls back to the vault root.
        return resourceName switch
        {
            "Downloads" => RuntimePaths.Downloads,
            "Driver Vault" => RuntimePaths.DriverVault,
            "ISO Library" => RuntimePaths.IsoLibrary,
            "Owner Secrets" => RuntimePaths.Recovery,
            "Recovery" => RuntimePaths.Recovery,
            "Reports" => RuntimePaths.Reports,
            "Engineering Reports" => RuntimePaths.Reports,
            "Archives" => RuntimePaths.Archives,
            _ => RuntimePaths.Vault
        };
    }

    private void CaptureInitialDriveState()
    {
        // Clearing first makes a repeated call replace the known table rather than merge stale
        // roots into it.
        _knownDriveStates.Clear();

        foreach (var (root, state) in ReadCurrentDriveStates())
        {
            _knownDriveStates[root] = state;
        }
    }

    private async void ScheduleDriveStateRefresh()
    {
        // Each call claims a new generation. Example: three drive notifications within 650 ms take
        // generations 5, 6 and 7, and after the delay only generation 7 still matches and
        // proceeds.
        var generation = ++_driveRefreshGeneration;

        // Windows can report drive arrival before the filesystem is fully
        // mounted and enumerable. Debounce the callback so the cockpit refreshes
        // once against a settled drive table instead of twice during hot-plug.
        await Task.Delay(650);

        // The refresh is also dropped if the window has been unloaded during the delay.
        if (generation != _driveRefreshGeneration || !IsLoaded)
            return;

        // Hardware identity data is refreshed before the snapshot, so GetDriveHardwareIdentity can
        // describe a drive that just arrived.
        _hardwareTruth.Refresh();

        var current = ReadCurrentDriveStates();

        // The diff is by root key only: a drive present before and after produces no event even if
        // its label, readiness or free space changed.
        var connected = current
            .Where(pair => !_knownDriveStates.ContainsKey(pair.Key))
            .Select(pair => pair.Value)
            .OrderBy(state => state.Root, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Removed drives are described from their last known state, since they can no longer be
        // queried.
        var removed = _knownDriveStates
            .Where(pair => !current.ContainsKey(pair.Key))
            .Select(pair => pair.Value)
            .OrderBy(state => state.Root, StringComparer.OrdinalIgnoreCase)
            .ToList();

        _knownDriveStates.Clear();

        foreach (var (root, state) in current)
        {
            _knownDriveStates[root] = state;
        }

        // The panel is rebuilt before publishing, matching the events' wording that the Connected
        // Drives list has already been updated.
        PopulateConnectedDrives();

        foreach (var state in connected)
        {
            PublishDriveConnected(state);
        }

        foreach (var state in removed)
        {
            PublishDriveRemoved(state);
        }
    }

    private Dictionary<string, DriveState> ReadCurrentDriveStates()
    {
        // Keys are drive roots such as "E:\", compared case-insensitively.
        var states = new Dictionary<string, DriveState>(StringComparer.OrdinalIgnoreCase);

        DriveInfo[] drives;

        try
        {
            drives = DriveInfo.GetDrives();
        }
        catch
        {
            // If enumeration fails, the snapshot is empty; during a refresh, every known drive
            // would then be diffed as removed.
            return states;
        }

        foreach (var drive in drives)
        {
            try
            {
                // Readiness is read once, and every ready-only property below is gated on that
                // single value.
                var ready = drive.IsReady;
                // When a drive is not ready or has a blank label, the type name becomes the label;
                // DescribeDriveIdentity detects this case by comparing the two.
                var label = ready && !string.IsNullOrWhiteSpace(drive.VolumeLabel)
                    ? drive.VolumeLabel
                    : GetDriveTypeName(drive.DriveType);

                var hardware = _hardwareTruth.GetDriveHardwareIdentity(drive.Name);

                // Format and sizes are null for a drive that is not ready, and hardware fields are
                // null when no identity was found; later text renders these as N/A or "an unknown
                // amount".
                states[drive.Name] = new DriveState(
                    Root: drive.Name,
                    Label: label,
                    Type: drive.DriveType,
                    IsReady: ready,
                    Format: ready ? drive.DriveFormat : null,
                    TotalBytes: ready ? drive.TotalSize : null,
                    FreeBytes: ready ? drive.AvailableFreeSpace : null,
                    HardwareName: hardware?.DisplayName,
                    Manufacturer: hardware?.Manufacturer,
                    InterfaceType: hardware?.InterfaceType,
                    MediaType: hardware?.MediaType);
            }
            catch
            {
                // A drive can disappear while Windows is still enumerating it,
                // or be unreadable due to permissions/device state. Skip that
                // one drive and preserve cockpit stability.
            }
        }

        return states;
    }

    private static void PublishDriveConnected(DriveState state)
    {
        // Capacity wording and the format fallback are only used in the ready branch of the owner
        // narrative; the not-ready text omits them.
        var identity = DescribeDriveIdentity(state);
        var capacity = DescribeCapacity(state.TotalBytes);
        var available = DescribeCapacity(state.FreeBytes);
        var format = state.Format ?? "format unavailable";

        var engineeringEvent = new EngineeringEvent
        {
            Engine = ResolveEngineeringEnum<EngineeringEngine>(
                "DriveAwareness",
                "HardwareTruth",
                "TelemetryDiscovery"),
            Category = ResolveEngineeringEnum<EngineeringCategory>(
                "Storage",
                "Hardware",
                "Discovery"),
            Severity = EngineeringSeverity.Verified,
            Outcome = EngineeringOutcome.Completed,
            Lifecycle = SystoryLifecycleState.Completed,
            Title = "Storage Device Connected",
            OwnerNarrative =
                state.IsReady
                    ? $"EVBEDEX detected {identity}. It is formatted as {format} " +
                      $"with {capacity} of storage and {available} currently available. " +
                      $"The Connected Drives list has been updated automatically."
                    : $"EVBEDEX detected {identity}, but Windows has not made the drive ready yet. " +
                      $"The Connected Drives list has been updated.",
            EngineeringNarrative =
                $"Drive arrival verified. ROOT={state.Root.TrimEnd('\\')} | " +
                $"LABEL={state.Label} | DISPLAY_MODEL={state.HardwareName ?? "N/A"} | " +
                $"MANUFACTURER={state.Manufacturer ?? "N/A"} | INTERFACE={state.InterfaceType ?? "N/A"} | " +
                $"TYPE={state.Type} | READY={state.IsReady} | " +
                $"FORMAT={state.Format ?? "N/A"} | TOTAL={FormatBytesExact(state.TotalBytes)} | " +
                $"FREE={FormatBytesExact(state.FreeBytes)} | VAULT_REFRESH=COMPLETED",
            MatrixNarrative =
                $"STORAGE_DEVICE_CONNECTED ROOT={state.Root.TrimEnd('\\')} " +
                $"LABEL=\"{state.Label}\" DISPLAY_MODEL=\"{state.HardwareName ?? "N/A"}\" " +
                $"MANUFACTURER=\"{state.Manufacturer ?? "N/A"}\" INTERFACE={state.InterfaceType ?? "N/A"} " +
                $"TYPE={state.Type} READY={state.IsReady.ToString().ToUpperInvariant()} " +
                $"FORMAT={state.Format ?? "N/A"} TOTAL_BYTES={state.TotalBytes?.ToString() ?? "N/A"} " +
                $"FREE_BYTES={state.FreeBytes?.ToString() ?? "N/A"} VAULT_REFRESH=COMPLETED",
            Details = BuildDriveDetails(state, "CONNECTED"),
            Confidence = 1.0
        };

        // Arrivals are published with Verified severity, while removals below use Information.
        EngineeringEventBus.Instance.Publish(engineeringEvent);
    }

    private static void PublishDriveRemoved(DriveState state)
    {
        var identity = DescribeDriveIdentity(state);

        var engineeringEvent = new EngineeringEvent
        {
            Engine = ResolveEngineeringEnum<EngineeringEngine>(
                "DriveAwareness",
                "HardwareTruth",
                "TelemetryDiscovery"),
            Category = ResolveEngineeringEnum<EngineeringCategory>(
                "Storage",
                "Hardware",
                "Discovery"),
            Severity = EngineeringSeverity.Information,
            Outcome = EngineeringOutcome.Completed,
            Lifecycle = SystoryLifecycleState.Completed,
            Title = "Storage Device Removed",
            OwnerNarrative =
                $"EVBEDEX noticed that {identity} was disconnected. " +
                $"The Connected Drives list has been updated automatically.",
            EngineeringNarrative =
                $"Drive removal verified. ROOT={state.Root.TrimEnd('\\')} | " +
                $"LAST_LABEL={state.Label} | LAST_MODEL={state.HardwareName ?? "N/A"} | " +
                $"LAST_MANUFACTURER={state.Manufacturer ?? "N/A"} | " +
                $"LAST_INTERFACE={state.InterfaceType ?? "N/A"} | TYPE={state.Type} | " +
                $"LAST_FORMAT={state.Format ?? "N/A"} | " +
                $"LAST_TOTAL={FormatBytesExact(state.TotalBytes)} | " +
                $"LAST_FREE={FormatBytesExact(state.FreeBytes)} | VAULT_REFRESH=COMPLETED",
            MatrixNarrative =
                $"STORAGE_DEVICE_REMOVED ROOT={state.Root.TrimEnd('\\')} " +
                $"LAST_LABEL=\"{state.Label}\" LAST_MODEL=\"{state.HardwareName ?? "N/A"}\" " +
                $"LAST_MANUFACTURER=\"{state.Manufacturer ?? "N/A"}\" " +
                $"LAST_INTERFACE={state.InterfaceType ?? "N/A"} TYPE={state.Type} " +
                $"LAST_FORMAT={state.Format ?? "N/A"} " +
                $"LAST_TOTAL_BYTES={state.TotalBytes?.ToString() ?? "N/A"} " +
                $"LAST_FREE_BYTES={state.FreeBytes?.ToString() ?? "N/A"} VAULT_REFRESH=COMPLETED",
            Details = BuildDriveDetails(state, "REMOVED"),
            Confidence = 1.0
        };

        EngineeringEventBus.Instance.Publish(engineeringEvent);
    }

    /// <summary>
    /// Each candidate name is tried in order, ignoring case, and the first that parses wins. If
    /// none match, the enum's default (zero) value is returned rather than throwing.
    /// </summary>
    private static TEnum ResolveEngineeringEnum<TEnum>(params string[] preferredNames)
        where TEnum : struct, Enum
    {
        foreach (var name in preferredNames)
        {
            if (Enum.TryParse<TEnum>(name, ignoreCase: true, out var value))
            {
                return value;
            }
        }

        return default;
    }

    private static string DescribeDriveIdentity(DriveState state)
    {
        // Trimming the trailing backslash turns "E:\" into "E:" for readable sentences.
        var root = state.Root.TrimEnd('\\');
        var typeName = GetDriveTypeName(state.Type);

        // A known hardware model name takes priority over both the label and the type.
        if (!string.IsNullOrWhiteSpace(state.HardwareName))
        {
            return $"the {state.HardwareName} on {root}";
        }

        // This branch handles the label fallback, so a drive whose label is its own type name is
        // not described with that name twice.
        if (string.Equals(state.Label, typeName, StringComparison.OrdinalIgnoreCase))
        {
            return $"the {typeName} on {root}";
        }

        // Example: label "Backup" on E:\ with no model gives "the Backup " plus the lower-cased
        // type name plus " on E:".
        return $"the {state.Label} {typeName.ToLowerInvariant()} on {root}";
    }

    private static string BuildDriveDetails(DriveState state, string eventState)
    {
        // These are newline-separated KEY=VALUE lines; unlike the narratives, ROOT keeps its
        // trailing backslash here.
        return
            $"EVENT_STATE={eventState}\n" +
            $"ROOT={state.Root}\n" +
            $"LABEL={state.Label}\n" +
            $"MODEL={state.HardwareName ?? "N/A"}\n" +
            $"MANUFACTURER={state.Manufacturer ?? "N/A"}\n" +
            $"INTERFACE={state.InterfaceType ?? "N/A"}\n" +
            $"MEDIA_TYPE={state.MediaType ?? "N/A"}\n" +
            $"TYPE={state.Type}\n" +
            $"READY={state.IsReady}\n" +
            $"FORMAT={state.Format ?? "N/A"}\n" +
            $"TOTAL_BYTES={state.TotalBytes?.ToString() ?? "N/A"}\n" +
            $"FREE_BYTES={state.FreeBytes?.ToString() ?? "N/A"}";
    }

    private static string DescribeCapacity(long? bytes)
    {
        if (!bytes.HasValue)
            return "an unknown amount";

        // Units are binary (1024^3 bytes per GB). Example: 500,107,862,016 bytes is about 465.76,
        // shown as "466 GB".
        var gb = bytes.Value / 1024d / 1024d / 1024d;

        // From 1000 GB upward the value switches to TB with one decimal. Example:
        // 2,000,398,934,016 bytes is about 1863.0 GB, which becomes "1.8 TB"; exactly 1000 GB
        // shows as "1.0 TB".
        if (gb >= 1000d)
        {
            return $"{gb / 1024d:F1} TB";
        }

        return $"{gb:F0} GB";
    }

    private static string FormatBytesExact(long? bytes)
    {
        if (!bytes.HasValue)
            return "N/A";

        // Example output: "500107862016 B (466 GB)".
        return $"{bytes.Value} B ({DescribeCapacity(bytes)})";
    }

    private void PopulateConnectedDrives()
    {
        // The null check covers calls that arrive before the named panel element exists.
        if (ConnectedDrivesPanel == null)
            return;

        ConnectedDrivesPanel.Children.Clear();

        DriveInfo[] drives;

        try
        {
            // The panel is built from a fresh enumeration sorted by root, independent of
            // _knownDriveStates, so it can show drives that no event has announced yet.
            drives = DriveInfo.GetDrives()
                .OrderBy(drive => drive.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch
        {
            drives = Array.Empty<DriveInfo>();
        }

        foreach (var drive in drives)
        {
            ConnectedDrivesPanel.Children.Add(CreateDriveRow(drive));
        }

        // The placeholder appears both when no drives exist and when enumeration failed, because
        // both leave the panel empty.
        if (ConnectedDrivesPanel.Children.Count == 0)
        {
            ConnectedDrivesPanel.Children.Add(new TextBlock
            {
                Text = "No connected drives detected.",
                Margin = new Thickness(4, 5, 4, 4),
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(147, 168, 186)),
                TextWrapping = TextWrapping.Wrap
            });
        }
    }
}
