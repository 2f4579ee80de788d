/*
 * Builds the clickable rows for connected drives and opens a drive in Explorer when its row is
 * clicked. It also switches the HUD pages and the interpretation views, and keeps a separate
 * auto-scroll flag for each view. Interpretation results from the event router are moved onto the
 * UI thread, added as cards and counted. The Provision HUD is updated from live events, or at
 * startup by reading the ledger file from its newest line back to its oldest.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SyriLio.Platform.Engines.HardwareTruth;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.EventArchitecture.Events;

namespace SyriLio.Platform;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a button whose content is a three-row grid holding a title, a detail line and a usage
    /// bar. The Tag holds the drive's root name so that ConnectedDrive_Click can open it, and a
    /// drive that is not ready gives a disabled button.
    /// </summary>
    private Button CreateDriveRow(DriveInfo drive)
    {
        // IsReady is read once, and every size or label property is read only behind it, because
        // DriveInfo throws IOException for those properties on a drive that is not ready.
        bool isReady = drive.IsReady;
        string driveLetter = drive.Name;

        string driveType = GetDriveTypeName(drive.DriveType);
        // Falls back to the type name when the drive is not ready or its label is blank. For
        // example, an unlabeled fixed disk gets "Local Disk".
        string volumeLabel = isReady && !string.IsNullOrWhiteSpace(drive.VolumeLabel)
            ? drive.VolumeLabel
            : driveType;

        // The identity may be null. When it is, the title uses volumeLabel and the detail line
        // uses the type name in place of the interface.
        DiskHardwareIdentity? identity =
            _hardwareTruth.GetDriveHardwareIdentity(driveLetter);

        string driveSerial = identity?.DisplayName ?? volumeLabel;
        string detail;
        // usedRatio stays 0 for a drive that is not ready or has zero size, which leaves the usage
        // bar empty.
        double usedRatio = 0.0;

        if (isReady)
        {
            // Converts bytes to GiB by dividing by 1024 three times, and F0 rounds the result. For
            // example, 500107862016 bytes is about 465.76, which shows as "466 GB total".
            double totalGb = drive.TotalSize / 1024.0 / 1024.0 / 1024.0;
            double freeGb = drive.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0;

            string transportType = identity?.InterfaceType ?? driveType;
            // When the label is only the type-name fallback, the detail line shows just the
            // transport, so the type is not printed twice. Otherwise it shows label and transport,
            // for example "Data  •  USB".
            string volumeLabelType = string.Equals(
                volumeLabel,
                driveType,
                StringComparison.OrdinalIgnoreCase)
                ? transportType
                : volumeLabel + "  •  " + transportType;

            detail = $"{volumeLabelType}  •  {totalGb:F0} GB total  •  {freeGb:F0} GB free";

            // The size check keeps the division away from zero, and the clamp holds the ratio
            // within 0 to 1.
            if (drive.TotalSize > 0)
            {
                usedRatio = Math.Clamp(
                    (double)(drive.TotalSize - drive.AvailableFreeSpace) / drive.TotalSize,
                    0.0,
                    1.0);
            }
        }
        else
        {
            // Adds the interface type only when it is neither null nor an empty string.
            detail = identity?.InterfaceType is not null and not ""
                ? identity.InterfaceType + "  •  Drive not ready"
                : "Drive not ready";
        }

        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The title joins the glyph, the display name and the drive name with its trailing
        // backslash trimmed, so "C:\" shows as "C:".
        var titleText = new TextBlock
        {
            Text = $"{GetDriveGlyph(drive.DriveType)}  {driveSerial} ({drive.Name.TrimEnd('\\')})",
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(230, 238, 247)),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        Grid.SetRow(titleText, 0);
        content.Children.Add(titleText);

        var detailText = new TextBlock
        {
            Text = detail,
            Margin = new Thickness(0, 2, 0, 5),
            FontSize = 9.5,
            Foreground = new SolidColorBrush(Color.FromRgb(147, 168, 186))
        };

        Grid.SetRow(detailText, 1);
        content.Children.Add(detailText);

        // The bar is a grid with two star columns weighted by the used and free shares, and only
        // the first column holds a filled Border. With a ratio of 0.75, the weights are 0.75 and
        // 0.25, so three quarters of the bar is blue.
        var usageBar = new Grid
        {
            Height = 4,
            Background = new SolidColorBrush(Color.FromRgb(24, 34, 44)),
            ClipToBounds = true
        };

        usageBar.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(usedRatio, GridUnitType.Star)
        });

        // When the drive is full, the floor of 0.001 keeps the free column's weight positive, so
        // the used column takes almost all of the width.
        usageBar.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(Math.Max(0.001, 1.0 - usedRatio), GridUnitType.Star)
        });

        var usedPart = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(47, 131, 255))
        };

        Grid.SetColumn(usedPart, 0);
        usageBar.Children.Add(usedPart);

        Grid.SetRow(usageBar, 2);
        content.Children.Add(usageBar);

        // FindResource throws if the style key cannot be found. Tag is drive.Name, such as "C:\",
        // and this is the path that the click handler passes to Explorer.
        var button = new Button
        {
            Style = (Style)FindResource("ConnectedDriveButtonStyle"),
            Content = content,
            Tag = driveLetter,
            IsEnabled = isReady,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(9, 7, 9, 7),
            Margin = new Thickness(0, 0, 0, 4),
            Cursor = Cursors.Hand,
            ToolTip = isReady
                ? $"Open {driveSerial} ({driveLetter.TrimEnd('\\')}) in Explorer"
                : driveSerial + " is not ready"
        };

        button.Click += ConnectedDrive_Click;
        return button;
    }

    /// <summary>
    /// Acts only when the sender is a Button whose Tag is a string. Any other sender is ignored.
    /// </summary>
    private void ConnectedDrive_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string path)
        {
            OpenExplorerPath(path);
        }
    }

    /// <summary>
    /// Quotes the path so that a path containing spaces stays one argument. UseShellExecute starts
    /// explorer.exe through the shell.
    /// </summary>
    private static void OpenExplorerPath(string path)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = "\"" + path + "\"",
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Unknown and NoRootDirectory, and any other value not listed, map to "Storage".
    /// </summary>
    private static string GetDriveTypeName(DriveType driveType)
    {
        return driveType switch
        {
            DriveType.Fixed => "Local Disk",
            DriveType.Removable => "Removable Drive",
            DriveType.Network => "Network Drive",
            DriveType.CDRom => "Optical Drive",
            DriveType.Ram => "RAM Disk",
            _ => "Storage"
        };
    }

    /// <summary>
    /// Fixed, Ram and every other type not listed share the default glyph.
    /// </summary>
    private static string GetDriveGlyph(DriveType driveType)
    {
        return driveType switch
        {
            DriveType.Removable => "▯",
            DriveType.Network => "◇",
            DriveType.CDRom => "◉",
            _ => "▣"
        };
    }

    /// <summary>
    /// The clicked header's CommandParameter names the page to show. That header's Tag is set to
    /// "Selected" and every other header's Tag is cleared. An unknown name still marks the header
    /// but collapses all six pages.
    /// </summary>
    private void HudTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button selectedButton ||
            selectedButton.CommandParameter is not string tab)
        {
            return;
        }

        var headers = new[]
        {
            SystemHudTab, ProvisionHudTab, NetworkHudTab, StorageHudTab, ThermalsHudTab, CpuHudTab
        };

        foreach (var header in headers)
        {
            header.Tag = ReferenceEquals(header, selectedButton) ? "Selected" : null;
        }

        SystemHudPage.Visibility = tab == "System" ? Visibility.Visible : Visibility.Collapsed;
        ProvisionHudPage.Visibility = tab == "Provision" ? Visibility.Visible : Visibility.Collapsed;
        NetworkHudPage.Visibility = tab == "Network" ? Visibility.Visible : Visibility.Collapsed;
        StorageHudPage.Visibility = tab == "Storage" ? Visibility.Visible : Visibility.Collapsed;
        ThermalsHudPage.Visibility = tab == "Thermals" ? Visibility.Visible : Visibility.Collapsed;
        CpuHudPage.Visibility = tab == "Cpu" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Views that are not selected are set to Hidden rather than Collapsed, so they keep their
    /// layout space. Choosing "EVBEDEX" hides the auto-scroll panel, the event count and the
    /// session state, and shows the deploy button in their place.
    /// </summary>
    private void InterpretationTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button selectedTab ||
            selectedTab.CommandParameter is not string viewName)
            return;

        var tabs = new[]
        {
            OwnerInterpretationTab,
            EngineeringInterpretationTab,
            MatrixInterpretationTab,
            EvbedexInterpretationTab
        };

        foreach (var tab in tabs)
        {
            tab.Tag = ReferenceEquals(tab, selectedTab) ? "Selected" : null;
        }

        OwnerInterpretationView.Visibility =
            viewName == "Owner" ? Visibility.Visible : Visibility.Hidden;

        EngineeringInterpretationView.Visibility =
            viewName == "Engineering" ? Visibility.Visible : Visibility.Hidden;

        MatrixInterpretationView.Visibility =
            viewName == "Matrix" ? Visibility.Visible : Visibility.Hidden;

        EvbedexInterpretationView.Visibility =
            viewName == "EVBEDEX" ? Visibility.Visible : Visibility.Hidden;

        // This must be set before ApplyActiveAutoScrollState and UpdateInterpretationEventCounter
        // run, because both of them read it.
        _activeInterpretationView = viewName;

        bool evbedexSelected = viewName == "EVBEDEX";

        InterpretationAutoScrollPanel.Visibility =
            evbedexSelected ? Visibility.Hidden : Visibility.Visible;

        InterpretationEventCountText.Visibility =
            evbedexSelected ? Visibility.Hidden : Visibility.Visible;

        InterpretationSessionStateText.Visibility =
            evbedexSelected ? Visibility.Hidden : Visibility.Visible;

        InterpretationDeployConstructButton.Visibility =
            evbedexSelected ? Visibility.Visible : Visibility.Hidden;

        ApplyActiveAutoScrollState();
        UpdateInterpretationEventCounter();

        // "EVBEDEX" is excluded here because GetInterpretationView would send it to its default
        // branch and scroll the Matrix view instead.
        if (viewName != "EVBEDEX" && GetAutoScrollState(viewName))
            GetInterpretationView(viewName).ScrollToEnd();
    }
    /// <summary>
    /// Sets the module field first, because ApplyModuleSelection and LoadSelectedModule are then
    /// called with that same value, in that order.
    /// </summary>
    private void DeployConstruct_Click(object sender, RoutedEventArgs e)
    {
        _selectedModule = "EVBEDEX";
        ApplyModuleSelection(_selectedModule);
        LoadSelectedModule(_selectedModule);
    }

    /// <summary>
    /// Does nothing on "EVBEDEX", where ApplyActiveAutoScrollState has already disabled the toggle.
    /// Otherwise it stores the checkbox state for the active view, refreshes the ON/OFF label, and
    /// jumps to the end only when the toggle was turned on.
    /// </summary>
    private void AutoScrollToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_activeInterpretationView == "EVBEDEX")
            return;

        bool enabled = AutoScrollToggle.IsChecked == true;

        SetAutoScrollState(_activeInterpretationView, enabled);
        ApplyActiveAutoScrollState();

        if (enabled)
        {
            GetInterpretationView(_activeInterpretationView).ScrollToEnd();
        }
    }

    /// <summary>
    /// Any name other than "Owner" or "Engineering", including "EVBEDEX" or a misspelled name,
    /// reads the Matrix flag.
    /// </summary>
    private bool GetAutoScrollState(string viewName)
    {
        return viewName switch
        {
            "Owner" => _ownerAutoScroll,
            "Engineering" => _engineeringAutoScroll,
            _ => _matrixAutoScroll
        };
    }

    /// <summary>
    /// Uses the same mapping as GetAutoScrollState, so any unknown name writes the Matrix flag.
    /// </summary>
    private void SetAutoScrollState(string viewName, bool enabled)
    {
        switch (viewName)
        {
            case "Owner":
                _ownerAutoScroll = enabled;
                break;
            case "Engineering":
                _engineeringAutoScroll = enabled;
                break;
            default:
                _matrixAutoScroll = enabled;
                break;
        }
    }

    /// <summary>
    /// On "EVBEDEX" the toggle is unchecked, disabled and labeled N/A in grey. Otherwise it
    /// reflects the stored flag for the active view, with ON shown in green and OFF in grey.
    /// </summary>
    private void ApplyActiveAutoScrollState()
    {
        if (_activeInterpretationView == "EVBEDEX")
        {
            AutoScrollToggle.IsChecked = false;
            AutoScrollToggle.IsEnabled = false;
            AutoScrollStateText.Text = "N/A";
            AutoScrollStateText.Foreground =
                new SolidColorBrush(Color.FromRgb(126, 139, 153));
            return;
        }

        bool enabled = GetAutoScrollState(_activeInterpretationView);

        AutoScrollToggle.IsEnabled = true;
        AutoScrollToggle.IsChecked = enabled;

        AutoScrollStateText.Text = enabled
            ? "ON"
            : "OFF";

        AutoScrollStateText.Foreground = new SolidColorBrush(
            enabled
                ? Color.FromRgb(76, 221, 100)
                : Color.FromRgb(126, 139, 153));
    }

    /// <summary>
    /// The default branch returns the Matrix view for any name that is not matched.
    /// </summary>
    private ScrollViewer GetInterpretationView(string viewName)
    {
        return viewName switch
        {
            "Owner" => OwnerInterpretationView,
            "Engineering" => EngineeringInterpretationView,
            _ => MatrixInterpretationView
        };
    }

    /// <summary>
    /// The router may raise this callback off the UI thread, and WPF throws
    /// InvalidOperationException when another thread touches its elements. Off the UI thread, the
    /// append is queued with BeginInvoke at Background priority and runs later. On the UI thread,
    /// it runs at once.
    /// </summary>
    private void EngineeringEventRouter_InterpretationReady(
        EngineeringEvent engineeringEvent,
        SyriLio.Platform.EventArchitecture.Interpretation.InterpretationResult interpretation)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                () => AppendEngineeringInterpretation(engineeringEvent, interpretation));

            return;
        }

        AppendEngineeringInterpretation(engineeringEvent, interpretation);
    }

    private void AppendEngineeringInterpretation(
        EngineeringEvent engineeringEvent,
        SyriLio.Platform.EventArchitecture.Interpretation.InterpretationResult interpretation)
    {
        // The owner count uses the same blank test as the early return in
        // AppendOwnerInterpretation, so events without a narrative are not counted. The
        // Engineering and Matrix counts rise for every event.
        bool ownerNarrativeAppended = !string.IsNullOrWhiteSpace(interpretation.Owner);
        AppendOwnerInterpretation(engineeringEvent, interpretation.Owner);

        AppendTechnicalInterpretation(engineeringEvent, interpretation.Engineering);
        AppendMatrixInterpretation(engineeringEvent, interpretation.Matrix);

        if (ownerNarrativeAppended)
            _ownerInterpretationEventCount++;

        _engineeringInterpretationEventCount++;
        _matrixInterpretationEventCount++;
        UpdateInterpretationEventCounter();
        // UpdateProvisionHudFromSystory filters events itself, so it is called here for every
        // event.
        UpdateProvisionHudFromSystory(engineeringEvent);

        if (GetAutoScrollState(_activeInterpretationView))
            GetInterpretationView(_activeInterpretationView).ScrollToEnd();
    }

    /// <summary>
    /// "EVBEDEX" and any unknown view show 0, and the text is hidden for "EVBEDEX" anyway. N0 adds
    /// group separators, so 1234 shows as "1,234" under an en-US culture.
    /// </summary>
    private void UpdateInterpretationEventCounter()
    {
        int count = _activeInterpretationView switch
        {
            "Owner" => _ownerInterpretationEventCount,
            "Engineering" => _engineeringInterpretationEventCount,
            "Matrix" => _matrixInterpretationEventCount,
            _ => 0
        };

        InterpretationEventCountText.Text =
            $"EVENTS  {count:N0}";
    }

    /// <summary>
    /// An event counts as provisioning when its ActionId starts with SC-, AG- or PR- in any case,
    /// or when its Module contains "Provision". Null fields are treated as empty strings.
    /// UpdateProvisionHudFromSystory repeats this same test inline, so the two must change
    /// together.
    /// </summary>
    private static bool IsProvisioningSystoryEvent(EngineeringEvent engineeringEvent)
    {
        string actionId = engineeringEvent.ActionId ?? string.Empty;
        return actionId.StartsWith("SC-", StringComparison.OrdinalIgnoreCase) ||
               actionId.StartsWith("AG-", StringComparison.OrdinalIgnoreCase) ||
               actionId.StartsWith("PR-", StringComparison.OrdinalIgnoreCase) ||
               (engineeringEvent.Module ?? string.Empty)
                   .Contains("Provision", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shows the most recent provisioning event found in the ledger. Each line is parsed as one
    /// JSON event, and the first valid provisioning line, counting back from the end, updates the
    /// HUD and stops the scan. The status text reports a missing file, a ledger with no matching
    /// event, or any other failure.
    /// </summary>
    private void RestoreProvisionHudFromDurableSystory()
    {
        ProvisionActionIdText.Text = "AWAITING EVENT";

        try
        {
            string ledgerPath = App.EngineeringSystory.LedgerPath;
            if (!File.Exists(ledgerPath))
            {
                ProvisionActionIdText.Text = "NO EVENT YET";
                return;
            }

            // Web defaults match property names without regard to case, and the enum converter
            // lets enums written as names be read back.
            var options = new System.Text.Json.JsonSerializerOptions(
                System.Text.Json.JsonSerializerDefaults.Web);

            options.Converters.Add(
                new System.Text.Json.Serialization.JsonStringEnumConverter());

            // Reverse has to buffer every line before it yields the first one, so the whole ledger
            // is held in memory during the scan.
            foreach (string line in File.ReadLines(ledgerPath).Reverse())
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                try
                {
                    var persistedEvent = System.Text.Json.JsonSerializer
                        .Deserialize<EngineeringEvent>(line, options);

                    // Deserialize returns null for a line that holds the JSON literal null. Such
                    // lines are skipped along with events that are not provisioning events.
                    if (persistedEvent is null ||
                        !IsProvisioningSystoryEvent(persistedEvent))
                    {
                        continue;
                    }

                    UpdateProvisionHudFromSystory(persistedEvent);
                    return;
                }
                catch (System.Text.Json.JsonException)
                {
                    // Skip malformed ledger lines and continue scanning.
                }
            }

            ProvisionActionIdText.Text = "NO PROVISION EVENT";
        }
        catch (Exception)
        {
            ProvisionActionIdText.Text = "SYSTORY UNAVAILABLE";
        }
    }

    /// <summary>
    /// Returns early for events that are not provisioning events. Otherwise it writes the action
    /// id, step title, outcome and time, and then fills the assessment, mission, media and safety
    /// fields chosen by prefix and keyword.
    /// </summary>
    private void UpdateProvisionHudFromSystory(EngineeringEvent engineeringEvent)
    {
        string actionId = engineeringEvent.ActionId ?? string.Empty;
        if (!actionId.StartsWith("SC-", StringComparison.OrdinalIgnoreCase) &&
            !actionId.StartsWith("AG-", StringComparison.OrdinalIgnoreCase) &&
            !actionId.StartsWith("PR-", StringComparison.OrdinalIgnoreCase) &&
            !(engineeringEvent.Module ?? string.Empty)
                .Contains("Provision", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        ProvisionActionIdText.Text = string.IsNullOrWhiteSpace(actionId)
            ? "NO ACTION ID"
            : actionId;

        // AG-0130 always gets a fixed title. Other events use Action when it is not blank, and
        // fall back to ResolveOwnerTitle when it is.
        string ownerTitle = string.Equals(actionId, "AG-0130", StringComparison.OrdinalIgnoreCase)
            ? "Provisioning Authorization Recorded → AUTHORIZED"
            : (string.IsNullOrWhiteSpace(engineeringEvent.Action)
                ? ResolveOwnerTitle(engineeringEvent)
                : engineeringEvent.Action);
        ProvisionActiveStepText.Text = ownerTitle;
        ProvisionOutcomeText.Text = engineeringEvent.Outcome.ToString().ToUpperInvariant();
        // Times include milliseconds, for example 14:03:07.250.
        ProvisionEvidenceTimeText.Text = engineeringEvent.OccurredAtLocal.ToString("HH:mm:ss.fff");

        // Only one prefix branch can apply. An event that passed only through its Module name
        // updates none of these three fields.
        if (actionId.StartsWith("SC-", StringComparison.OrdinalIgnoreCase))
        {
            ProvisionAssessmentText.Text = engineeringEvent.Outcome.ToString().ToUpperInvariant();
        }
        else if (actionId.StartsWith("AG-", StringComparison.OrdinalIgnoreCase))
        {
            ProvisionMissionStateText.Text = "AUTHORIZED";
        }
        else if (actionId.StartsWith("PR-", StringComparison.OrdinalIgnoreCase))
        {
            ProvisionMissionStateText.Text = _provisioningPassRunning ? "MISSION ACTIVE" : "CHECKPOINT RECORDED";
        }

        // The keywords are searched in the joined text of four fields, ignoring case. "ISO"
        // therefore also matches any word that contains "iso". The two checks are independent, so
        // one event can update both the media field and the safety field.
        string evidenceText = $"{engineeringEvent.EngineName} {engineeringEvent.Action} {engineeringEvent.Title} {engineeringEvent.Target}";
        if (evidenceText.Contains("media", StringComparison.OrdinalIgnoreCase) ||
            evidenceText.Contains("ISO", StringComparison.OrdinalIgnoreCase) ||
            evidenceText.Contains("setup", StringComparison.OrdinalIgnoreCase))
        {
            ProvisionMediaText.Text = engineeringEvent.Outcome.ToString().ToUpperInvariant();
        }

        if (evidenceText.Contains("CEDE", StringComparison.OrdinalIgnoreCase) ||
            evidenceText.Contains("restore", StringComparison.OrdinalIgnoreCase) ||
            evidenceText.Contains("checkpoint", StringComparison.OrdinalIgnoreCase))
        {
            ProvisionSafetyText.Text = engineeringEvent.Outcome.ToString().ToUpperInvariant();
        }
    }

    /// <summary>
    /// Sets the mission state from the current stage, and for the Provision stage the text depends
    /// on whether a pass is running. The active step is replaced only while it still reads
    /// "Standing by" or is blank, so a title already set from an event is kept. Any stage not
    /// listed falls back to the stage's enum name, such as "Scan".
    /// </summary>
    private void RefreshProvisionHudStageStory()
    {
        ProvisionMissionStateText.Text = _activeProvisioningStage switch
        {
            ProvisioningStage.Welcome => "MISSION READY",
            ProvisioningStage.Scan => "ASSESSING SYSTEM",
            ProvisioningStage.Activate => "ACTIVATION",
            ProvisioningStage.Terms => "OWNER AGREEMENTS",
            ProvisioningStage.Checklist => "FINAL AUTHORIZATION",
            ProvisioningStage.Provision => _provisioningPassRunning ? "MISSION ACTIVE" : "READY TO PROVISION",
            ProvisioningStage.Complete => "MISSION COMPLETE",
            _ => "OBSERVING"
        };

        if (ProvisionActiveStepText.Text == "Standing by" || string.IsNullOrWhiteSpace(ProvisionActiveStepText.Text))
        {
            ProvisionActiveStepText.Text = _activeProvisioningStage == ProvisioningStage.Welcome
                ? "Awaiting owner authorization"
                : _activeProvisioningStage.ToString();
        }
    }

    /// <summary>
    /// Adds a green-accent card holding the time, the title from ResolveOwnerTitle and the
    /// narrative from ResolveOwnerNarrative. A blank narrative adds nothing, and
    /// AppendEngineeringInterpretation relies on that when it counts.
    /// </summary>
    private void AppendOwnerInterpretation(
        EngineeringEvent engineeringEvent,
        string narrative)
    {
        if (string.IsNullOrWhiteSpace(narrative))
            return;

        StackPanel panel = PrepareInterpretationPanel(OwnerInterpretationView);
        Border card = CreateInterpretationCard(Color.FromRgb(76, 221, 100));
        var content = new StackPanel();

        content.Children.Add(new TextBlock
        {
            Text = engineeringEvent.OccurredAtLocal.ToString("HH:mm:ss"),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 9.5,
            Foreground = new SolidColorBrush(
                Color.FromRgb(126, 139, 153))
        });

        content.Children.Add(new TextBlock
        {
            Text = ResolveOwnerTitle(engineeringEvent),
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(
                Color.FromRgb(232, 237, 242)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 4)
        });

        content.Children.Add(new TextBlock
        {
            Text = ResolveOwnerNarrative(engineeringEvent, narrative),
            FontSize = 10.5,
            Foreground = new SolidColorBrush(
                Color.FromRgb(174, 186, 198)),
            TextWrapping = TextWrapping.Wrap
        });

        card.Child = content;
        panel.Children.Add(card);
    }

    /// <summary>
    /// Returns the resume wording when the startup decision says to resume, or when the mission
    /// snapshot has a last completed step or a Failed or Cancelled status. Every other case gets
    /// the begin wording.
    /// </summary>
    private string ResolveWelcomeOwnerInstruction()
    {
        if (App.StartupProvisioningResumeDecision.ResumeProvisioning)
        {
            return "Select Continue when you are ready to resume provisioning.";
        }

        EvbedexMissionSnapshot mission = App.MissionEngine.Snapshot;
        bool hasCompletedSteps =
            !string.IsNullOrWhiteSpace(mission.LastCompletedStepId) ||
            mission.Status is EvbedexMissionStatus.Failed or
                EvbedexMissionStatus.Cancelled;

        return hasCompletedSteps
            ? "Select Continue when you are ready to resume provisioning."
            : "Select Continue when you are ready to begin system assessment.";
    }

    /// <summary>
    /// Turns an event into an owner-facing title, where the first rule that matches wins. First, a
    /// LibreHardwareMonitor semantic key gives Ready when the lifecycle is Verified, and
    /// Initializing otherwise. Next, PR-91 ids whose title starts with the id get specific wording.
    /// After that, any id that starts its own title gets generic wording. Otherwise the raw title
    /// is returned unchanged.
    /// </summary>
    private static string ResolveOwnerTitle(EngineeringEvent engineeringEvent)
    {
        string title = engineeringEvent.Title ?? string.Empty;
        string actionId = engineeringEvent.ActionId ?? string.Empty;
        string semanticKey = engineeringEvent.EventSemanticKey ?? string.Empty;

        if (semanticKey.StartsWith(
                "boot.instrumentation.provider.librehardwaremonitor.",
                StringComparison.OrdinalIgnoreCase))
        {
            return engineeringEvent.Lifecycle == SystoryLifecycleState.Verified
                ? "Instrumentation Discovery Ready"
                : "Instrumentation Discovery Initializing";
        }

        // This block tests Running first, then AlreadySatisfied, Completed and Failed. For
        // example, "PR-9110 Running" gives "Verifying Network Restart", and "PR-9150 Completed"
        // falls to the default, "Post-Provision Step Complete".
        if (actionId.StartsWith("PR-91", StringComparison.OrdinalIgnoreCase) &&
            title.StartsWith(actionId, StringComparison.OrdinalIgnoreCase))
        {
            if (title.Contains("Running", StringComparison.OrdinalIgnoreCase))
            {
                return actionId switch
                {
                    "PR-9100" => "Restoring Your Network",
                    "PR-9110" => "Verifying Network Restart",
                    "PR-9120" => "Restoring Your Previous Connection",
                    "PR-9130" => "Finalizing Provisioning",
                    _ => "Finishing Windows 11 Setup"
                };
            }

            if (title.Contains("AlreadySatisfied", StringComparison.OrdinalIgnoreCase))
            {
                return actionId switch
                {
                    "PR-9100" => "Network Reset Not Needed",
                    "PR-9110" => "Additional Restart Not Needed",
                    "PR-9120" => "Network Already Restored",
                    "PR-9130" => "Provisioning Already Finalized",
                    _ => "Post-Provision Step Already Complete"
                };
            }

            if (title.Contains("Completed", StringComparison.OrdinalIgnoreCase))
            {
                return actionId switch
                {
                    "PR-9100" => "Network Recovery Step Complete",
                    "PR-9110" => "Network Restart Verified",
                    "PR-9120" => "Network Restored",
                    "PR-9130" => "Provisioning Finalized",
                    _ => "Post-Provision Step Complete"
                };
            }

            if (title.Contains("Failed", StringComparison.OrdinalIgnoreCase))
            {
                return actionId == "PR-9130"
                    ? "Finalization Needs Attention"
                    : "Network Recovery Needs Attention";
            }
        }

        // The blank check matters because every title starts with an empty string. A PR-91 title
        // that matched none of the keywords above reaches this block too, so one containing
        // "PauseRequested" becomes "Pausing Safely".
        if (!string.IsNullOrWhiteSpace(actionId) &&
            title.StartsWith(actionId, StringComparison.OrdinalIgnoreCase))
        {
            // Here Completed is tested before Running, the reverse of the PR-91 order. A title
            // containing both words therefore gives "Provisioning Step Complete".
            if (title.Contains("Completed", StringComparison.OrdinalIgnoreCase))
                return "Provisioning Step Complete";

            if (title.Contains("AlreadySatisfied", StringComparison.OrdinalIgnoreCase))
                return "Preparation Already Complete";

            if (title.Contains("PauseRequested", StringComparison.OrdinalIgnoreCase))
                return "Pausing Safely";

            if (title.Contains("PausedAfter", StringComparison.OrdinalIgnoreCase))
                return "Provisioning Paused Safely";

            if (title.Contains("Failed", StringComparison.OrdinalIgnoreCase))
                return "Provisioning Needs Attention";

            if (title.Contains("Running", StringComparison.OrdinalIgnoreCase))
                return "Provisioning in Progress";
        }

        return title;
    }
}
