/*
 * Drives the diagnostics overlay and the live telemetry HUD of the main window. The overlay
 * switches among network, Systory, instrumentation discovery and hardware truth consoles by
 * rewriting one shared set of title, status and button controls. Each switch records its console
 * in _activeDiagnosticsConsole, and the refresh, secondary and tertiary button handlers branch on
 * that string, so a Show method must run before its buttons mean anything. Telemetry snapshots
 * arrive through TelemetryHub_SnapshotUpdated, are moved onto the UI thread, and are formatted
 * into CPU, memory, disk, network and GPU text, history polylines and health indicators. The
 * header handler also turns mouse presses into window drags or maximize toggles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SyriLio.Platform.Engines.InstrumentationDiscovery;
using SyriLio.Platform.Engines.NetworkDiagnostics;
using SyriLio.Platform.Engines.WindowIdentity;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform;

public partial class MainWindow : Window
{
    /// <summary>
    /// Enters the network console state; setting "EvbedexNetwork" makes the secondary button open
    /// Systory and the tertiary button print issues instead of copying or exporting.
    /// </summary>
    private void ShowEvbedexNetworkConsole()
    {
        _activeDiagnosticsConsole = "EvbedexNetwork";
        EvbedexEngineTabs.Visibility = Visibility.Visible;
        RefreshDiscoveryButton.Visibility = Visibility.Collapsed;
        HardwareTruthConsoleTitle.Text = "EVBEDEX DIAGNOSTICS // NETWORK";
        HardwareTruthConsoleSubtitle.Text = "Credential-blind WLAN discovery, preservation checkpoints, and connectivity evidence.";
        HardwareTruthConfidenceText.Text = "LIVE";
        // The "NETWORK" provider label is also read back by ShowEvbedexSystoryConsole and
        // PrintEvbedexIssues to pick the network engine over WindowIdentityEngine.
        HardwareTruthProviderText.Text = "NETWORK";
        HardwareTruthTimestampText.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        HardwareTruthLiveText.Text = "ACTIVE";
        HardwareTruthLiveText.Foreground = new SolidColorBrush(Color.FromRgb(76, 221, 100));
        HardwareTruthLiveIndicator.Fill = HardwareTruthLiveText.Foreground;
        InstrumentationDiscoveryText.Text = SyriLio.Platform.Engines.NetworkDiagnostics.NetworkDiagnosticsEngine.BuildLiveDiagnosticReport();
        InstrumentationDiscoveryStatus.Text = SyriLio.Platform.Engines.NetworkDiagnostics.NetworkDiagnosticsEngine.HasDiagnosticIssues ? "PROFILE LOSS DETECTED • CHECKPOINT EVIDENCE AVAILABLE" : "NETWORK BLACK BOX ACTIVE • NO CREDENTIAL MATERIAL CAPTURED";
        // Amber when the network engine reports issues, green otherwise; SetDiscoveryConsoleStatus
        // has no amber case, so the colour is set here directly.
        InstrumentationDiscoveryStatus.Foreground = new SolidColorBrush(SyriLio.Platform.Engines.NetworkDiagnostics.NetworkDiagnosticsEngine.HasDiagnosticIssues ? Color.FromRgb(235, 180, 87) : Color.FromRgb(76, 221, 100));
        DiagnosticsSecondaryButton.Content = "SYSTORY";
        DiagnosticsTertiaryButton.Content = "PRINT PROBLEM(S)";
        // Printing stays enabled here whatever the issue state, unlike the Systory console, where
        // it follows HasDiagnosticIssues.
        DiagnosticsTertiaryButton.IsEnabled = true; WorkspaceReadyView.Visibility = Visibility.Collapsed;
        InstrumentationDiscoveryView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Tab clicks only delegate, so each tab's full console state lives in its Show method.
    /// </summary>
    private void EvbedexWieTabButton_Click(object sender, RoutedEventArgs e) => ShowEvbedexVisionConsole();
    private void EvbedexNetworkTabButton_Click(object sender, RoutedEventArgs e) => ShowEvbedexNetworkConsole();

    /// <summary>
    /// Chooses network or WIE history from two signals. Coming from the network console, the active
    /// console string matches. Re-entering from Systory, that string is already "EvbedexSystory",
    /// so only the "NETWORK" provider label keeps the network context.
    /// </summary>
    private void ShowEvbedexSystoryConsole()
    {
        var networkConsole = string.Equals(_activeDiagnosticsConsole, "EvbedexNetwork", StringComparison.Ordinal)
            || string.Equals(HardwareTruthProviderText.Text, "NETWORK", StringComparison.Ordinal);
        // Must come after networkConsole is computed; assigning first would make the first
        // comparison always fail.
        _activeDiagnosticsConsole = "EvbedexSystory";
        HardwareTruthConsoleTitle.Text = networkConsole ? "EVBEDEX DIAGNOSTICS // NETWORK SYSTORY" : "EVBEDEX DIAGNOSTICS // WIE SYSTORY";
        HardwareTruthConsoleSubtitle.Text = networkConsole
            ? "Current Network evidence for the active mission."
            : "Durable mission-scoped WIE observation, adjudication, presentation, and disappearance history.";
        HardwareTruthConfidenceText.Text = "LIVE";
        // Rewriting the label preserves the network/WIE choice for the next Systory call and for
        // printing.
        HardwareTruthProviderText.Text = networkConsole ? "NETWORK" : "WIE";
        HardwareTruthTimestampText.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        InstrumentationDiscoveryText.Text = networkConsole ? SyriLio.Platform.Engines.NetworkDiagnostics.NetworkDiagnosticsEngine.BuildSystoryDiagnosticReport() : WindowIdentityEngine.BuildSystoryDiagnosticReport();
        InstrumentationDiscoveryStatus.Text = (networkConsole ? SyriLio.Platform.Engines.NetworkDiagnostics.NetworkDiagnosticsEngine.HasDiagnosticIssues : WindowIdentityEngine.HasDiagnosticIssues) ? "ISSUE(S) DETECTED • PRINT IS LIMITED TO RELEVANT CONTEXT" : "MISSION FLIGHT RECORDER • NO DIAGNOSTIC ISSUES DETECTED";
        // The refresh button is hidden but relabelled and enabled, and its click handler treats
        // the "EvbedexSystory" state as a return to the vision console.
        EvbedexEngineTabs.Visibility = Visibility.Visible;
        RefreshDiscoveryButton.Visibility = Visibility.Collapsed;
        RefreshDiscoveryButton.Content = "EVBEDEX VISION";
        RefreshDiscoveryButton.IsEnabled = true;
        DiagnosticsSecondaryButton.Content = "SYSTORY";
        DiagnosticsTertiaryButton.Content = "PRINT ISSUE(S)";
        // Printing is offered only when the engine in view reports issues, matching the status
        // text above.
        DiagnosticsTertiaryButton.IsEnabled = networkConsole ? SyriLio.Platform.Engines.NetworkDiagnostics.NetworkDiagnosticsEngine.HasDiagnosticIssues : WindowIdentityEngine.HasDiagnosticIssues;
    }

    /// <summary>
    /// Picks the report by provider label: exactly "NETWORK" uses the network engine, and any other
    /// label uses WindowIdentityEngine. A blank report sets a red status and opens no dialog.
    /// </summary>
    private void PrintEvbedexIssues()
    {
        var report = string.Equals(HardwareTruthProviderText.Text, "NETWORK", StringComparison.Ordinal)
            ? SyriLio.Platform.Engines.NetworkDiagnostics.NetworkDiagnosticsEngine.BuildIssueReport()
            : WindowIdentityEngine.BuildIssueReport();
        if (string.IsNullOrWhiteSpace(report))
        {
            SetDiscoveryConsoleStatus("NO DIAGNOSTIC ISSUES TO PRINT", false);
            return;
        }

        try
        {
            var dialog = new PrintDialog();
            // ShowDialog returns a nullable bool, so both cancel (false) and null leave quietly
            // with the status text unchanged.
            if (dialog.ShowDialog() != true) return;

            // A monospaced font keeps the report's fixed-width text aligned. An infinite
            // ColumnWidth stops FlowDocument from splitting the page into columns. PagePadding 36
            // is in device-independent units at 96 per inch, so the margin is 0.375 inch on each
            // side.
            var document = new FlowDocument(new Paragraph(new Run(report)))
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10,
                PagePadding = new Thickness(36),
                ColumnWidth = double.PositiveInfinity
            };
            // The cast exposes the paginator PrintDocument needs; the second argument names the
            // job in the print queue.
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "SyriLio EVBEDEX Diagnostic Issue(s)");
            SetDiscoveryConsoleStatus("ISSUE(S) SENT TO PRINTER • FULL SYSTORY REMAINS DIGITAL", true);
        }
        catch (Exception exception)
        {
            // Printer and driver errors surface as a red status rather than escaping the event
            // handler.
            SetDiscoveryConsoleStatus("PRINT FAILED • " + exception.Message, false);
        }
    }


    /// <summary>
    /// Marks the console as "Instrumentation", so export writes to the instrumentation discovery
    /// folder with that prefix.
    /// </summary>
    private void ShowInstrumentationDiscovery()
    {
        EvbedexEngineTabs.Visibility = Visibility.Collapsed;
        RefreshDiscoveryButton.Visibility = Visibility.Visible;
        _activeDiagnosticsConsole = "Instrumentation";
        RefreshDiscoveryButton.Content = "REFRESH DISCOVERY";
        RefreshDiscoveryButton.IsEnabled = true;
        DiagnosticsSecondaryButton.Content = "COPY REPORT";
        DiagnosticsTertiaryButton.Content = "EXPORT REPORT";
        DiagnosticsTertiaryButton.IsEnabled = true;
        HardwareTruthConsoleTitle.Text = "SYSTEM INSTRUMENTATION DISCOVERY";
        HardwareTruthConsoleSubtitle.Text = "Live sensor discovery, instrumentation coverage, and engineering capture.";
        HardwareTruthConfidenceText.Text = "LIVE";
        HardwareTruthProviderText.Text = "SENSORS";
        HardwareTruthTimestampText.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        HardwareTruthLiveText.Text = "ACTIVE";
        HardwareTruthLiveText.Foreground = new SolidColorBrush(Color.FromRgb(76, 221, 100));
        HardwareTruthLiveIndicator.Fill = HardwareTruthLiveText.Foreground;

        // A cached non-blank report is shown as complete in green; otherwise a placeholder and a
        // blue in-progress status are shown.
        if (!string.IsNullOrWhiteSpace(_latestInstrumentationDiscoveryReport))
        {
            InstrumentationDiscoveryText.Text = _latestInstrumentationDiscoveryReport;
            InstrumentationDiscoveryStatus.Text = "DISCOVERY COMPLETE • REVIEW AND CAPTURE SENSOR MAP";
            InstrumentationDiscoveryStatus.Foreground = new SolidColorBrush(Color.FromRgb(76, 221, 100));
        }
        else
        {
            InstrumentationDiscoveryText.Text = "SYSTEM INSTRUMENTATION DISCOVERY\n\nDiscovery is still running. Live engineering activity remains visible in D3.";
            InstrumentationDiscoveryStatus.Text = "DISCOVERY IN PROGRESS • BACKGROUND SERVICES ACTIVE";
            InstrumentationDiscoveryStatus.Foreground = new SolidColorBrush(Color.FromRgb(47, 131, 255));
        }

        WorkspaceReadyView.Visibility = Visibility.Collapsed;
        InstrumentationDiscoveryView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Marks the console as "HardwareTruth", so export writes to the hardware truth reports folder;
    /// the body text comes from PopulateHardwareTruthConsole.
    /// </summary>
    private void ShowHardwareTruthConsole()
    {
        EvbedexEngineTabs.Visibility = Visibility.Collapsed;
        RefreshDiscoveryButton.Visibility = Visibility.Visible;
        _activeDiagnosticsConsole = "HardwareTruth";
        RefreshDiscoveryButton.Content = "REFRESH DISCOVERY";
        RefreshDiscoveryButton.IsEnabled = true;
        DiagnosticsSecondaryButton.Content = "COPY REPORT";
        DiagnosticsTertiaryButton.Content = "EXPORT REPORT";
        DiagnosticsTertiaryButton.IsEnabled = true;
        HardwareTruthConsoleTitle.Text = "EVBEDEX HARDWARE TRUTH";
        HardwareTruthConsoleSubtitle.Text = "Authoritative canonical inventory and provider correlation.";
        PopulateHardwareTruthConsole();
        WorkspaceReadyView.Visibility = Visibility.Collapsed;
        InstrumentationDiscoveryView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// In the Systory state this button returns to the vision console. Otherwise it refreshes
    /// instrumentation and then hardware truth, in that order. The button stays disabled while
    /// awaiting so refreshes cannot overlap.
    /// </summary>
    private async void RefreshDiscoveryButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.Equals(_activeDiagnosticsConsole, "EvbedexSystory", StringComparison.Ordinal))
        {
            ShowEvbedexVisionConsole();
            return;
        }
        // Even from the instrumentation console, the state becomes "HardwareTruth", so a later
        // export goes to the hardware truth folder.
        _activeDiagnosticsConsole = "HardwareTruth";
        RefreshDiscoveryButton.IsEnabled = false;
        InstrumentationDiscoveryView.Visibility = Visibility.Visible;
        WorkspaceReadyView.Visibility = Visibility.Collapsed;
        InstrumentationDiscoveryText.Text = "TELEMETRY DISCOVERY AGENT\n\nRefreshing the existing LibreHardwareMonitor sensor tree...";
        InstrumentationDiscoveryStatus.Text = "DISCOVERY IN PROGRESS • SINGLE-OWNER REFRESH";
        InstrumentationDiscoveryStatus.Foreground = new SolidColorBrush(Color.FromRgb(47, 131, 255));

        try
        {
            await App.InstrumentationService.RefreshDiscoveryAsync();
            await App.HardwareTruth.EstablishAsync();
            // The startup flag mirrors IsEstablished only after EstablishAsync completes; a thrown
            // exception skips this and leaves the flag unchanged.
            _startupHardwareTruthReady = App.HardwareTruth.IsEstablished;
            PopulateHardwareTruthConsole();
        }
        catch (Exception exception)
        {
            // The whole exception, including its stack trace, goes into the console text so it can
            // be copied or exported.
            InstrumentationDiscoveryText.Text = $"TELEMETRY DISCOVERY FAILED\n\n{exception}";
            SetDiscoveryConsoleStatus("DISCOVERY FAILED • REVIEW EXCEPTION", false);
        }
        finally
        {
            // Re-enabled on success and failure alike so the button cannot stay stuck disabled.
            RefreshDiscoveryButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// For the three Evbedex states the secondary button reads "SYSTORY", so this opens Systory
    /// instead of copying. Otherwise it copies exactly the text on screen.
    /// </summary>
    private void CopyDiscoveryReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.Equals(_activeDiagnosticsConsole, "EvbedexVision", StringComparison.Ordinal)
            || string.Equals(_activeDiagnosticsConsole, "EvbedexNetwork", StringComparison.Ordinal)
            || string.Equals(_activeDiagnosticsConsole, "EvbedexSystory", StringComparison.Ordinal))
        {
            ShowEvbedexSystoryConsole();
            return;
        }

        string report = InstrumentationDiscoveryText.Text;
        if (string.IsNullOrWhiteSpace(report))
        {
            SetDiscoveryConsoleStatus("NO REPORT AVAILABLE TO COPY", false);
            return;
        }

        try
        {
            // Clipboard access can throw when another process holds the clipboard, hence the
            // catch.
            Clipboard.SetText(report);
            SetDiscoveryConsoleStatus("COMPLETE REPORT COPIED TO CLIPBOARD", true);
        }
        catch (Exception exception)
        {
            SetDiscoveryConsoleStatus("COPY FAILED • " + exception.Message, false);
        }
    }

    /// <summary>
    /// For Evbedex states the tertiary button prints issues. Otherwise the text on screen is
    /// written to a folder chosen by console: "HardwareTruth" gets its own folder, and any other
    /// state uses the instrumentation folder.
    /// </summary>
    private void ExportDiscoveryReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.Equals(_activeDiagnosticsConsole, "EvbedexVision", StringComparison.Ordinal)
            || string.Equals(_activeDiagnosticsConsole, "EvbedexNetwork", StringComparison.Ordinal)
            || string.Equals(_activeDiagnosticsConsole, "EvbedexSystory", StringComparison.Ordinal))
        {
            PrintEvbedexIssues();
            return;
        }

        string report = InstrumentationDiscoveryText.Text;
        if (string.IsNullOrWhiteSpace(report))
        {
            SetDiscoveryConsoleStatus("NO REPORT AVAILABLE TO EXPORT", false);
            return;
        }

        try
        {
            string folder = string.Equals(_activeDiagnosticsConsole, "HardwareTruth", StringComparison.Ordinal)
                ? RuntimePaths.HardwareTruthReports
                : RuntimePaths.InstrumentationDiscoveryReports;
            // CreateDirectory does nothing when the folder already exists, so it is safe to call
            // before every export.
            Directory.CreateDirectory(folder);

            string prefix = string.Equals(_activeDiagnosticsConsole, "HardwareTruth", StringComparison.Ordinal)
                ? "HardwareTruth"
                : "InstrumentationDiscovery";

            // The timestamp has one-second resolution, so two exports in the same second share a
            // name and WriteAllText overwrites the first.
            string fileName = $"EVBEDEX_{prefix}_Report_{DateTime.Now:yyyy-MM-dd_HHmmss}.txt";
            File.WriteAllText(Path.Combine(folder, fileName), report);
            SetDiscoveryConsoleStatus("REPORT SAVED TO REPORTS • " + fileName, true);
        }
        catch (Exception exception)
        {
            SetDiscoveryConsoleStatus("EXPORT FAILED • " + exception.Message, false);
        }
    }

    /// <summary>
    /// Shared success/failure status writer: green for success, red for failure.
    /// </summary>
    private void SetDiscoveryConsoleStatus(string message, bool isSuccess)
    {
        InstrumentationDiscoveryStatus.Text = message;
        InstrumentationDiscoveryStatus.Foreground = new SolidColorBrush(isSuccess
            ? Color.FromRgb(76, 221, 100)
            : Color.FromRgb(235, 87, 87));
    }

    /// <summary>
    /// Zeroes all four tap counters and hides both overlays, so the workspace view returns with no
    /// counter left partly advanced.
    /// </summary>
    private void DismissDiscoveryButton_Click(object sender, RoutedEventArgs e)
    {
        _evbedexDiagnosticsTapCount = 0;
        _instrumentationDiscoveryTapCount = 0;
        _hardwareTruthTapCount = 0;
        _provisioningResetTapCount = 0;
        ProvisioningMissionResetView.Visibility = Visibility.Collapsed;
        InstrumentationDiscoveryView.Visibility = Visibility.Collapsed;
        WorkspaceReadyView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Snapshots may be raised off the UI thread. On the UI thread they are applied at once;
    /// otherwise they are queued at Background priority, below input and render work. The closure
    /// carries the snapshot to the UI thread.
    /// </summary>
    private void TelemetryHub_SnapshotUpdated(TelemetrySnapshot snapshot)
    {
        if (Dispatcher.CheckAccess())
        {
            ApplyTelemetrySnapshot(snapshot);
        }
        else
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () => ApplyTelemetrySnapshot(snapshot));
        }
    }

    /// <summary>
    /// Stamps arrival time first. The startup-ready flag is set once CPU load, memory percent or
    /// connectivity appears, and it is never cleared here.
    /// </summary>
    private void ApplyTelemetrySnapshot(TelemetrySnapshot snapshot)
    {
        _lastTelemetrySnapshotUtc = DateTimeOffset.UtcNow;
        if (snapshot.Cpu.TotalLoadPercent.HasValue || snapshot.Memory.UsedPercent.HasValue || snapshot.Network.IsConnected)
        {
            _startupTelemetryReady = true;
        }

        // CPU A2
        CpuUsageText.Text = FormatPercent(snapshot.Cpu.TotalLoadPercent);
        CpuTemperatureText.Text = FormatTemperature(snapshot.Cpu.PackageTemperatureCelsius);
        UpdateHistoryGraph(_cpuHistory, snapshot.Cpu.TotalLoadPercent, CpuHistoryGraph);
        CpuPageLoadText.Text = FormatPercent(snapshot.Cpu.TotalLoadPercent);
        CpuPageTemperatureText.Text = FormatTemperature(snapshot.Cpu.PackageTemperatureCelsius);
        // Converts MHz to GHz with two decimals, so 3600 becomes "3.60 GHz".
        CpuPageClockText.Text = snapshot.Cpu.PackageClockMegahertz is { } clockMhz ? $"{clockMhz / 1000.0:F2} GHz" : "N/A";
        CpuNameText.Text = snapshot.Cpu.Name ?? "Processor identity unavailable";
        CpuLogicalText.Text = snapshot.Cpu.LogicalProcessorCount.ToString();
        CpuCoreText.Text = snapshot.Cpu.PhysicalCoreCount.ToString();
        CpuLoadSourceText.Text = snapshot.Cpu.LoadSensorName ?? "N/A";
        CpuTempSourceText.Text = snapshot.Cpu.TemperatureSensorName ?? "Awaiting enhanced provider";
        CpuTelemetryStateText.Text = snapshot.Cpu.TotalLoadPercent.HasValue ? "LIVE" : "PARTIAL";

        // Memory A7
        UpdateHistoryGraph(_memoryHistory, snapshot.Memory.UsedPercent, MemoryHistoryGraph);
        // The graph always uses the percentage, while the text prefers absolute gigabytes and
        // falls back to the percentage.
        MemoryUsageText.Text = snapshot.Memory.UsedGigabytes is { } usedGb
            ? $"{usedGb:F1} GB"
            : FormatPercent(snapshot.Memory.UsedPercent);

        // Disk A7
        double? combinedDiskRate = snapshot.Disk.ReadBytesPerSecond is not null || snapshot.Disk.WriteBytesPerSecond is not null
            ? (snapshot.Disk.ReadBytesPerSecond ?? 0) + (snapshot.Disk.WriteBytesPerSecond ?? 0)
            : null;
        // If either direction is known, the missing side counts as 0, so read 2 MB/s with write
        // null shows "2.0 MB/s". Only when both are null does it fall back to activity percent.
        DiskUsageText.Text = combinedDiskRate is not null
            ? FormatRate(combinedDiskRate)
            : FormatPercent(snapshot.Disk.ActivityPercent);
        DiskFreeText.Text = snapshot.Disk.FreeGigabytes is { } freeGb
            ? $"{snapshot.Disk.DriveLetter} {freeGb:F0} GB free"
            : "N/A";

        // Three-C lower storage telemetry
        string discoveredStorageName = snapshot.Disk.Name ?? snapshot.Disk.DriveLetter ?? "N/A";
        // The name falls back from Name to DriveLetter to "N/A". The tooltip keeps that raw
        // string, and the visible text is the formatted form.
        StorageNameText.Text = SyriLio.Platform.Engines.HardwareTruth.HardwareTruthEngine.FormatDriveDisplayName(discoveredStorageName, null);
        StorageNameText.ToolTip = discoveredStorageName;
        StorageCapacityText.Text = FormatGigabytes(snapshot.Disk.CapacityGigabytes);
        StorageFreeText.Text = FormatGigabytes(snapshot.Disk.FreeGigabytes);
        // Used space is derived only when both values exist; capacity 931 and free 400 give "531
        // GB".
        StorageUsedText.Text = snapshot.Disk.CapacityGigabytes is null || snapshot.Disk.FreeGigabytes is null
            ? "N/A"
            : FormatGigabytes(snapshot.Disk.CapacityGigabytes.Value - snapshot.Disk.FreeGigabytes.Value);
        StorageReadText.Text = FormatRate(snapshot.Disk.ReadBytesPerSecond);
        StorageWriteText.Text = FormatRate(snapshot.Disk.WriteBytesPerSecond);
        StorageTemperatureText.Text = FormatTemperature(snapshot.Disk.TemperatureCelsius);
        // The label depends only on whether capacity is known, not on any measured health value.
        StorageHealthText.Text = snapshot.Disk.CapacityGigabytes.HasValue ? "NOMINAL" : "OBSERVING";

        // Network A4
        NetworkRateText.Text = FormatRate(snapshot.Network.DownloadBytesPerSecond);
        NetworkDirectionText.Text = $"↓ {FormatRate(snapshot.Network.DownloadBytesPerSecond)}   ↑ {FormatRate(snapshot.Network.UploadBytesPerSecond)}";
        // The adapter comes from the cached _liveNetworkTruth, not the snapshot;
        // ApplyNetworkHudState writes the same control with different fallback text, so the last
        // writer wins.
        NetworkAdapterText.Text = _liveNetworkTruth.PhysicalUnderlayAdapter ?? "Observing physical underlay";
        NetworkDownloadText.Text = FormatRate(snapshot.Network.DownloadBytesPerSecond);
        NetworkUploadText.Text = FormatRate(snapshot.Network.UploadBytesPerSecond);
        NetworkLocalIpText.Text = snapshot.Network.LocalIpAddress ?? "N/A";
        NetworkLinkSpeedText.Text = FormatLinkSpeed(snapshot.Network.LinkSpeedBitsPerSecond);
        NetworkSessionDownText.Text = FormatBytes(snapshot.Network.SessionBytesReceived);
        NetworkSessionUpText.Text = FormatBytes(snapshot.Network.SessionBytesSent);

        // GPU A6
        GpuUsageText.Text = FormatPercent(snapshot.Gpu.LoadPercent);
        UpdateHistoryGraph(_gpuHistory, snapshot.Gpu.LoadPercent, GpuHistoryGraph);
        // The thermal panel repeats the CPU package temperature shown on the CPU card.
        ThermalCpuText.Text = FormatTemperature(snapshot.Cpu.PackageTemperatureCelsius);
        ThermalGpuText.Text = FormatTemperature(snapshot.Gpu.TemperatureCelsius);
        ThermalStorageText.Text = FormatTemperature(snapshot.Disk.TemperatureCelsius);
        ThermalSourceText.Text = "LIVE SENSOR VALUES";
        // Only CPU and GPU temperatures count toward "VERIFIED SENSORS"; a storage temperature
        // alone does not.
        ThermalStateText.Text = snapshot.Cpu.PackageTemperatureCelsius.HasValue || snapshot.Gpu.TemperatureCelsius.HasValue
            ? "VERIFIED SENSORS"
            : "AWAITING ENHANCED PROVIDER";

        // The mission clock text advances whenever a snapshot is applied.
        HudElapsedText.Text = FormatMissionDuration(_missionStopwatch.Elapsed);
        RefreshPowerTruth();
        ApplySystemHealthState(snapshot);
    }

    /// <summary>
    /// Picks one state in priority order: verified external, then physical underlay, then VPN only,
    /// then offline. The verified branch returns early, which keeps the closing amber colour from
    /// overwriting its green.
    /// </summary>
    private void ApplyNetworkHudState(LiveNetworkTruth truth)
    {
        NetworkAdapterText.Text = truth.PhysicalUnderlayAdapter ?? "No verified physical underlay";

        if (truth.ExternalConnectivityVerified)
        {
            NetworkStateText.Text = "ONLINE";
            NetworkConnectionText.Text = "PELRALOR VERIFIED";
            // With WLAN associated, SSID "Lab" and VPN active, the detail reads "Physical WLAN
            // associated • Lab • VPN overlay active"; a blank SSID drops the middle part.
            NetworkStateDetailText.Text = (truth.WlanAssociated
                ? "Physical WLAN associated" + (string.IsNullOrWhiteSpace(truth.WlanSsid) ? string.Empty : " • " + truth.WlanSsid)
                : "Physical underlay verified") + (truth.VpnOverlayActive ? " • VPN overlay active" : string.Empty);
            NetworkStateText.Foreground = new SolidColorBrush(Color.FromRgb(76, 221, 100));
            return;
        }
        else if (truth.PhysicalUnderlayAvailable)
        {
            NetworkStateText.Text = "LOCAL ONLY";
            // A gateway raises the state to "EXTERNAL UNVERIFIED"; without one it is "UNDERLAY
            // ONLY".
            NetworkConnectionText.Text = truth.GatewayPresent ? "EXTERNAL UNVERIFIED" : "UNDERLAY ONLY";
            NetworkStateDetailText.Text = truth.VpnOverlayActive
                ? "Physical underlay present • VPN overlay does not prove external reachability"
                : "Physical underlay present • external reachability not verified";
        }
        else if (truth.VpnOverlayActive)
        {
            NetworkStateText.Text = "UNDERLAY LOST";
            NetworkConnectionText.Text = "VPN OVERLAY ONLY";
            NetworkStateDetailText.Text = "Virtual/VPN provider present • no physical underlay authority";
        }
        else
        {
            NetworkStateText.Text = "OFFLINE";
            NetworkConnectionText.Text = "NO PHYSICAL UNDERLAY";
            NetworkStateDetailText.Text = "No verified physical network path";
        }

        NetworkStateText.Foreground = new SolidColorBrush(Color.FromRgb(240, 184, 74));
    }

    private void ApplySystemHealthState(TelemetrySnapshot snapshot)
    {
        // Green needs both CPU load and memory percent; missing either shows grey and "TELEMETRY
        // INITIALIZING". The text colour is fixed either way.
        bool healthy = snapshot.Cpu.TotalLoadPercent.HasValue && snapshot.Memory.UsedPercent.HasValue;
        var brush = healthy
            ? new SolidColorBrush(Color.FromRgb(76, 221, 100))
            : new SolidColorBrush(Color.FromRgb(126, 139, 153));
        HudLiveIndicator.Fill = brush;
        OverallHealthIndicator.Foreground = brush;
        OverallHealthText.Foreground = new SolidColorBrush(Color.FromRgb(243, 245, 247));
        OverallHealthText.Text = healthy ? "ALL SYSTEMS NOMINAL" : "TELEMETRY INITIALIZING";
    }

    /// <summary>
    /// Null becomes "N/A"; F0 rounds to whole units, so 47.6 shows "48%".
    /// </summary>
    private static string FormatPercent(double? value) => value is null ? "N/A" : $"{value:F0}%";

    private static string FormatGigabytes(double? value) => value is null ? "N/A" : $"{value:F0} GB";

    private static string FormatTemperature(double? value) => value is null ? "N/A" : $"{value:F0}°C";

    /// <summary>
    /// Binary units: 1536 shows "1.5 KB/s" and 3,145,728 shows "3.0 MB/s". With no higher tier, 2
    /// GiB/s shows "2048.0 MB/s".
    /// </summary>
    private static string FormatRate(double? bytesPerSecond)
    {
        if (bytesPerSecond is null) return "N/A";
        var bps = bytesPerSecond.Value;
        if (bps >= 1024 * 1024) return $"{bps / 1024 / 1024:F1} MB/s";
        if (bps >= 1024) return $"{bps / 1024:F1} KB/s";
        return $"{bps:F0} B/s";
    }

    /// <summary>
    /// Decimal units, unlike FormatRate: 866,700,000 shows "867 Mb/s", 1,000,000,000 shows "1.0
    /// Gb/s" and 56,000 shows "56 Kb/s".
    /// </summary>
    private static string FormatLinkSpeed(long? bitsPerSecond)
    {
        if (bitsPerSecond is null) return "N/A";
        var bps = (double)bitsPerSecond.Value;
        if (bps >= 1_000_000_000) return $"{bps / 1_000_000_000:F1} Gb/s";
        if (bps >= 1_000_000) return $"{bps / 1_000_000:F0} Mb/s";
        return $"{bps / 1000:F0} Kb/s";
    }

    /// <summary>
    /// Binary units up to GB with two decimals there, so 5,368,709,120 bytes shows "5.00 GB".
    /// </summary>
    private static string FormatBytes(long? bytes)
    {
        if (bytes is null) return "N/A";
        var b = (double)bytes.Value;
        if (b >= 1024 * 1024 * 1024) return $"{b / 1024 / 1024 / 1024:F2} GB";
        if (b >= 1024 * 1024) return $"{b / 1024 / 1024:F1} MB";
        if (b >= 1024) return $"{b / 1024:F1} KB";
        return $"{b:F0} B";
    }

    /// <summary>
    /// Null samples are skipped, leaving queue and graph unchanged. Values are clamped to 0–100 and
    /// the queue is trimmed to HudHistoryLength. Points fill a 78-wide, 17-high box with y = 17 −
    /// v·0.16, so 0% sits at 17, 50% at 9 and 100% at 1.
    /// </summary>
    private static void UpdateHistoryGraph(Queue<double> history, double? sample, System.Windows.Shapes.Polyline graph)
    {
        if (sample is null) return;
        history.Enqueue(Math.Clamp(sample.Value, 0, 100));
        while (history.Count > HudHistoryLength) history.Dequeue();

        var points = new PointCollection();
        var values = history.ToArray();
        // A lone sample is drawn at x 0 because the spacing formula divides by Length − 1, which
        // would be zero.
        if (values.Length == 1)
        {
            points.Add(new Point(0, 17 - values[0] * 0.16));
        }
        else
        {
            for (int index = 0; index < values.Length; index++)
            {
                // Samples spread evenly across the width: three values land at x 0, 39 and 78.
                double x = 78.0 * index / (values.Length - 1);
                double y = 17 - (values[index] * 0.16);
                points.Add(new Point(x, y));
            }
        }

        graph.Points = points;
    }

    /// <summary>
    /// Walks visual parents starting from the source itself, so the ancestor counts as its own
    /// descendant; a null source returns false.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject? source, DependencyObject ancestor)
    {
        for (DependencyObject? current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, ancestor)) return true;
        }
        return false;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;

        // Presses inside the identity or controls panels are left to those panels' own elements
        // and do not start a drag.
        if (IsDescendantOf(e.OriginalSource as DependencyObject, A1IdentityPanel)
            || IsDescendantOf(e.OriginalSource as DependencyObject, A3ControlsPanel))
        {
            return;
        }

        if (e.ClickCount == 2)
        {
            ToggleMaximize();
            return;
        }

        // DragMove throws InvalidOperationException when the left button is no longer down, so
        // that case is ignored.
        try { DragMove(); } catch (InvalidOperationException) { }
    }
}
