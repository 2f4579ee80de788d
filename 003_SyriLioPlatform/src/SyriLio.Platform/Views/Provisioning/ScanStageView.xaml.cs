/*
 * Runs the scan and prepare stage of provisioning as a WPF checklist, one assessment at a time.
 * The steps are: confirm the mission id matches in the operational state store and the mission
 * engine, show each base check row by row, run driver recovery, then run network recovery
 * readiness and compatibility preparation only when everything before them is non-blocking. Rows
 * are built once from the engine's operation descriptors. Results are matched to rows purely by
 * position through the shared _completedChecks counter, which ApplyCheckResult advances. That is
 * why a blocked placeholder is still applied when a stage is skipped. The combined result is
 * evaluated against the acceptance contract, and accepted evidence is committed and its bookmark
 * verified. Progress, state changes and driver vault activity are raised as events and also
 * published to the engineering event bus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SyriLio.Platform.Contracts.Provisioning;
using SyriLio.Platform.Engines.Assessment;
using SyriLio.Platform.Engines.Compatibility;
using SyriLio.Platform.Engines.NetworkDiagnostics;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Models;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;

namespace SyriLio.Platform.Views.Provisioning;

public partial class ScanStageView : UserControl
{
    /// <summary>
    /// Non-null only while BeginAssessmentAsync is running. Its presence is the guard that rejects
    /// a second start, and the finally block of that method disposes and clears it on every exit
    /// path.
    /// </summary>
    private CancellationTokenSource? _assessmentCancellation;
    /// <summary>
    /// Index of the next row to fill. It equals the number of results applied since the last reset,
    /// and serves as the row index, the scroll target and the numerator of the percentage.
    /// </summary>
    private int _completedChecks;
    /// <summary>
    /// Set on the first visibility-driven start so that showing the view again never starts another
    /// assessment automatically.
    /// </summary>
    private bool _hasAutoStarted;
    /// <summary>
    /// Set by the user's wheel or left-button input on the checklist. Once set, automatic scrolling
    /// stops for the rest of the run; only ResetAssessmentSurface clears it.
    /// </summary>
    private bool _ownerIsScrolling;
    /// <summary>
    /// Lets only the first validated Ethernet or Wi-Fi package of an assessment raise an Open
    /// activity. Every later validated package raises Pulse.
    /// </summary>
    private bool _driverVaultOpenedThisAssessment;

    /// <summary>
    /// Supplies the base checks through RunAsync. Its static OperationDescriptors also define every
    /// checklist row, so descriptor order must match the order in which results are applied.
    /// </summary>
    private readonly ProvisioningAssessmentEngine _assessmentEngine = new(new RuntimeDriverVaultReadinessProvider(), 24);
    /// <summary>
    /// Used only in RunCompatibilityPreparationAsync, where its synchronous ApplyAndVerify changes
    /// and checks the compatibility configuration.
    /// </summary>
    private readonly Windows11CompatibilityContingencyEngine _compatibilityContingencyEngine = new(null);
    /// <summary>
    /// Commits accepted specialist evidence and then checks the resulting bookmark against the
    /// operational state.
    /// </summary>
    private readonly ScanPrepareEvidenceStore _scanPrepareEvidenceStore = new();
    /// <summary>
    /// One entry per operation descriptor, in descriptor order. It is rebuilt only from the
    /// constructor, so its count stays fixed and is the denominator for the percentage.
    /// </summary>
    private readonly List<CheckRow> _checkRows = [];

    public ScanStageView()
    {
        InitializeComponent();
        // Rows are built once here. Later assessments only reset their text and colours in
        // ResetAssessmentSurface.
        BuildAssessmentRows();
        // Preview events fire before the ScrollViewer handles the input, so the user's intent to
        // scroll is recorded even when the viewer consumes the wheel or click.
        AssessmentScrollViewer.PreviewMouseWheel += AssessmentScrollViewer_PreviewMouseWheel;
        AssessmentScrollViewer.PreviewMouseDown += AssessmentScrollViewer_PreviewMouseDown;
        AssessmentScrollViewer.ScrollChanged += AssessmentScrollViewer_ScrollChanged;
    }

    /// <summary>
    /// Raised when the surface is reset at the start of a run, and again after every attempt ends,
    /// whether it was accepted, rejected, cancelled or failed. Listeners read WorkflowState and
    /// CanContinue at those points.
    /// </summary>
    public event EventHandler? AssessmentStateChanged;
    /// <summary>
    /// Carries phase, activity, detail, system state and ribbon step for a host progress display.
    /// It is raised on every row highlight and every stage transition.
    /// </summary>
    public event EventHandler<AssessmentProgressEventArgs>? AssessmentProgressChanged;
    /// <summary>
    /// Raised with Open or Pulse as validated recovery packages are persisted, and with a Pulse
    /// when the Driver Vault check passes.
    /// </summary>
    public event EventHandler<DriverVaultActivityEventArgs>? DriverVaultActivity;

    /// <summary>
    /// Null before the first run and during any run, because ResetAssessmentSurface clears it. It
    /// is set only when a run reaches the acceptance step without throwing, even if acceptance then
    /// fails.
    /// </summary>
    public AssessmentWorkflowState? WorkflowState { get; private set; }

    /// <summary>
    /// False whenever WorkflowState is null, so a cancelled or failed run, or one still in
    /// progress, never allows continuing.
    /// </summary>
    public bool CanContinue => WorkflowState?.CanActivate == true;

    public async Task<bool> ReassessAfterPowerRestoredAsync()
    {
        // When the last assessment was blocked by power, run the full assessment again so the
        // result carries a fresh power observation.
        var hadPowerBlocker = WorkflowState?.Assessment.Checks.Any(check => check.Key == "environment.power" && check.IsBlocking) == true;
        // With no blocking power check, including when no assessment result exists yet, the
        // current answer is returned without running anything.
        if (!hadPowerBlocker)
        {
            return CanContinue;
        }

        // Awaiting the whole run means the value returned below reflects the fresh acceptance
        // result rather than the old one.
        await BeginAssessmentAsync();
        return CanContinue;
    }

    private async void ScanStageView_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // Starts automatically only on becoming visible, and only when nothing has ever
        // auto-started, nothing is running and no completed result exists.
        if (IsVisible && !_hasAutoStarted && _assessmentCancellation is null && WorkflowState is null)
        {
            // Set before the await so that a second visibility change during the run cannot start
            // another one.
            _hasAutoStarted = true;
            await BeginAssessmentAsync();
        }
    }

    private async void BeginAssessmentButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button is disabled while a run is active, and BeginAssessmentAsync also ignores a
        // call that arrives while one is running.
        await BeginAssessmentAsync();
    }

    private async Task BeginAssessmentAsync()
    {
        // A second call during a run returns at once without waiting for the active run or its
        // result.
        if (_assessmentCancellation is not null)
        {
            return;
        }

        // Clears WorkflowState and returns every row to Waiting, so results from an earlier run
        // never mix with the new ones.
        ResetAssessmentSurface();
        // Reset so that the first network package of this run opens the Driver Vault display
        // again.
        _driverVaultOpenedThisAssessment = false;
        BeginAssessmentButton.IsEnabled = false;
        BeginAssessmentButton.Content = "ASSESSING...";
        AssessmentStatusText.Text = "Preparing assessment...";
        AssessmentDetailText.Text = "I’ll inspect this computer, prepare its recovery resources, and establish the persistent compatibility configuration required for the verified Windows 11 provisioning route.";
        // Highlights the first row before any awaited work so the checklist shows activity
        // immediately.
        SetCheckingRow(0);
        PublishProgress(
            "Assessment Running",
            "Verifying provisioning readiness",
            "EVBEDEX is currently scanning this computer to verify that it can be safely provisioned and preparing the resources required for Windows migration.",
            "Responsive • Assessment running",
            AssessmentRibbonStep.Scan);

        // Created just before the try so that the finally block disposes and clears it on every
        // exit path, which reopens the guard for the next run.
        _assessmentCancellation = new CancellationTokenSource();
        try
        {
            // Join the Operational State mission identity to the Mission Engine, and only then
            // invalidate the prior acceptance bookmark for the new mission.
            await App.OperationalStateStore.EnsureMissionAsync("Windows11InPlaceProvisioning", "Windows 10", "Windows 11", _assessmentCancellation.Token);

            var operationalMissionId = App.OperationalStateStore.State.ActiveMissionId;
            // A blank mission id from the operational store aborts the run through the general
            // exception handler before anything is invalidated.
            if (string.IsNullOrWhiteSpace(operationalMissionId))
            {
                throw new InvalidOperationException("Scan / Prepare cannot begin without an adjudicated active mission identity.");
            }

            await App.MissionEngine.EnsureMissionAsync(
                "ProvisioningManager",
                "Windows10ToWindows11InPlaceUpgrade",
                "1.0",
                operationalMissionId,
                _assessmentCancellation.Token);

            var missionEngineId = App.MissionEngine.Snapshot.MissionId;
            // The ids are compared case-insensitively. A mismatch, or a null engine id, aborts the
            // run before the earlier acceptance bookmark is touched, so a failed reconciliation
            // leaves that bookmark in place.
            if (!string.Equals(operationalMissionId, missionEngineId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Scan / Prepare mission identity reconciliation failed. Operational State={operationalMissionId}; Mission Engine={missionEngineId ?? "<none>"}.");
            }

            // The execution context gets the mission id only after both stores agree on it.
            SystoryExecutionContext.SetMission(operationalMissionId);

            await App.OperationalStateStore.InvalidateScanPrepareAcceptanceAsync(_assessmentCancellation.Token);
            PublishAssessmentLifecycle(
                string.Empty,
                "Assessment Running",
                "EVBEDEX is currently scanning your computer to verify that it can be safely provisioned and preparing the resources required for Windows migration.",
                EngineeringOutcome.Started);
            // The base engine returns all of its checks at once. PresentBaseAssessmentAsync then
            // applies them row by row so each one is shown in turn.
            var baseResult = await _assessmentEngine.RunAsync(null, _assessmentCancellation.Token);
            await PresentBaseAssessmentAsync(baseResult.Checks, _assessmentCancellation.Token);

            // Records the pre-provision restart obligation as true only when the pending-restart
            // check exists with ActionRequired status. If that check is absent, the flag is false
            // and the detail null.
            var preProvisionRestart = baseResult.Checks.FirstOrDefault(check => check.Key == "system.pendingrestart");
            await App.OperationalStateStore.RecordPreProvisionRestartObligationAsync(
                preProvisionRestart?.Status == AssessmentStatus.ActionRequired,
                preProvisionRestart?.Detail,
                _assessmentCancellation.Token);

            // This checkpoint needs every base check to be non-blocking. Driver recovery below
            // runs either way, so its rows are always filled.
            if (baseResult.Checks.All(check => !check.IsBlocking))
            {
                await App.OperationalStateStore.RecordCheckpointAsync(
                    ProvisioningCheckpoint.BaseMachineTruthAssessed,
                    _assessmentCancellation.Token);
            }

            var recoveryChecks = await RunDriverRecoverySequenceAsync(_assessmentCancellation.Token);
            // Recovery is ready only when both lists are free of blockers. For example, one
            // blocking base check means no RecoveryResourcesSecured checkpoint, and both later
            // stages are replaced by blocked placeholders.
            var recoveryReady = baseResult.Checks.All(check => !check.IsBlocking)
                && recoveryChecks.All(check => !check.IsBlocking);

            if (recoveryReady)
            {
                await App.OperationalStateStore.RecordCheckpointAsync(
                    ProvisioningCheckpoint.RecoveryResourcesSecured,
                    _assessmentCancellation.Token);
            }

            // When the stage is skipped, the placeholder still fills its row, so row positions
            // stay aligned with results.
            var networkRecoveryReadiness = recoveryReady
                ? await RunNetworkRecoveryReadinessAsync(_assessmentCancellation.Token)
                : BuildNetworkRecoveryReadinessDeferred();

            // Compatibility settings are changed only after recovery readiness and network
            // readiness are both clear. Otherwise a blocked placeholder is recorded and nothing is
            // modified.
            var compatibilityCheck = recoveryReady && !networkRecoveryReadiness.IsBlocking
                ? await RunCompatibilityPreparationAsync(_assessmentCancellation.Token)
                : BuildCompatibilityPreparationDeferred();

            // Capacity is the base count plus the recovery count plus the two single-result
            // stages. The list order matches the order in which rows were filled.
            var checks = new List<AssessmentCheckResult>(baseResult.Checks.Count + recoveryChecks.Count + 2);
            checks.AddRange(baseResult.Checks);
            checks.AddRange(recoveryChecks);
            checks.Add(networkRecoveryReadiness);
            checks.Add(compatibilityCheck);

            var result = new ProvisioningAssessmentResult(
                DateTimeOffset.Now,
                checks,
                baseResult.RequiredStorageGb,
                baseResult.AvailableStorageGb);
            // This first evaluation, without a bookmark, decides whether evidence may be committed
            // at all. A second evaluation after the commit requires the bookmark.
            var acceptance = ScanPrepareAcceptanceContract.Evaluate(result, App.OperationalStateStore.State, requireBookmark: false);
            if (acceptance.SuccessorEligible)
            {
                // All three specialist results must be present. If any is null, acceptance is
                // replaced by a non-eligible result carrying a single reason, and nothing is
                // committed.
                if (App.AssuredDriver.Current is null || App.DriverDependencyIntelligence.Current is null || App.AdeAcquisition.Current is null)
                {
                    acceptance = new ScanPrepareAcceptanceResult(
                        false,
                        false,
                        ["Mission-bound specialist evidence was not available for the final Scan / Prepare bookmark."],
                        []);
                }
                else
                {
                    // Commit the accepted specialist evidence, then verify the mission evidence bookmark.
                    await _scanPrepareEvidenceStore.CommitAcceptedAsync(
                        result,
                        App.OperationalStateStore,
                        App.AssuredDriver.Current,
                        App.DriverDependencyIntelligence.Current,
                        App.AdeAcquisition.Current,
                        _assessmentCancellation.Token);

                    var bookmarkVerification = _scanPrepareEvidenceStore.VerifyAcceptedBookmark(App.OperationalStateStore.State);
                    // If the bookmark is not verified, acceptance becomes non-eligible with the
                    // verification detail as its reason. Otherwise the contract is evaluated again
                    // with the bookmark required, and that evaluation can still reject the result.
                    acceptance = bookmarkVerification.Verified
                        ? ScanPrepareAcceptanceContract.Evaluate(
                            result,
                            App.OperationalStateStore.State,
                            requireBookmark: true)
                        : new ScanPrepareAcceptanceResult(false, false, [bookmarkVerification.Detail], []);
                }
            }

            // Set whether or not acceptance succeeded, so that ReassessAfterPowerRestoredAsync and
            // listeners can inspect the blocking checks.
            WorkflowState = new AssessmentWorkflowState(
                result,
                acceptance,
                preliminaryCleanup: null);

            // Forced to 100 percent at the end, even if placeholders or the row count left the bar
            // short.
            AssessmentProgressBar.Value = 100;
            AssessmentPercentText.Text = "100%";
            if (acceptance.SuccessorEligible)
            {
                AssessmentProgressBar.Foreground = BrushFrom(45, 181, 93);
                AssessmentStatusText.Text = "Assessment complete";
                AssessmentDetailText.Text = "I inspected your Windows installation, verified your compatibility route, established the Windows 11 compatibility configuration required before provisioning.";
                AssessmentResultText.Text = $"{result.Checks.Count} readiness checks completed  •  Recovery resources secured  •  Your computer is ready to continue to License Activation.";
                AssessmentResultText.Foreground = BrushFrom(104, 220, 145);
                // On success the button stays disabled, so another manual run is not offered from
                // this view.
                BeginAssessmentButton.Content = "ASSESSMENT COMPLETE";
                PublishProgress(
                    "Assessment Complete",
                    "Ready for License Activation",
                    "Readiness checks are complete and your provisioning path is prepared.",
                    "Ready • No action required",
                    AssessmentRibbonStep.Ready);
                // Published only on the accepted path. Its title maps to the acceptance-verified
                // semantic key in PublishAssessmentLifecycle.
                PublishAssessmentLifecycle("SC-0330", "Scan / Prepare Accepted", "The canonical Scan / Prepare acceptance contract is satisfied and its mission evidence bookmark is verified.", EngineeringOutcome.Verified);
            }
            else
            {
                AssessmentStatusText.Text = "Assessment requires attention";
                AssessmentDetailText.Text = "EVBEDEX found an item that must be resolved before provisioning can begin.";
                // Names only the first blocking check, or gives a generic line when acceptance
                // failed for a reason that is not a check.
                AssessmentResultText.Text = BuildBlockingSummary(result);
                AssessmentResultText.Foreground = BrushFrom(255, 190, 92);
                BeginAssessmentButton.Content = "RUN ASSESSMENT AGAIN";
                // Re-enabled so the user can run the assessment again after resolving the item.
                BeginAssessmentButton.IsEnabled = true;
                PublishProgress(
                    "Assessment Review",
                    "Attention required",
                    "Resolve the highlighted readiness item before activation.",
                    "Attention required",
                    AssessmentRibbonStep.Details);
            }
        }
        catch (OperationCanceledException)
        {
            // WorkflowState is still null from the reset, so CanContinue is false. Rows already
            // filled keep their marks until the next run resets them.
            AssessmentStatusText.Text = "Assessment cancelled";
            AssessmentDetailText.Text = "No provisioning state was changed.";
            BeginAssessmentButton.Content = "BEGIN ASSESSMENT";
            BeginAssessmentButton.IsEnabled = true;
            PublishProgress(
                "Assessment Paused",
                "Assessment cancelled",
                "No provisioning state was changed.",
                "Responsive • No changes made",
                AssessmentRibbonStep.Scan);
        }
        catch (Exception ex)
        {
            // Every other exception ends here, including the mission reconciliation failures
            // thrown above. The owner text and the engineering event both classify it by message.
            var ownerFailure = BuildAssessmentFailureOwnerDetail(ex);
            AssessmentStatusText.Text = "Assessment could not complete";
            AssessmentDetailText.Text = ex.Message;
            AssessmentResultText.Text = ownerFailure;
            AssessmentResultText.Foreground = BrushFrom(255, 120, 120);
            BeginAssessmentButton.Content = "TRY AGAIN";
            BeginAssessmentButton.IsEnabled = true;
            PublishProgress(
                "Assessment Review",
                "Assessment blocked",
                ownerFailure,
                "Blocked • Evidence unavailable",
                AssessmentRibbonStep.Scan);
            PublishAssessmentFailure(ex, ownerFailure);
        }
        finally
        {
            _assessmentCancellation?.Dispose();
            _assessmentCancellation = null;
            // Raised last, after WorkflowState already reflects the outcome and the guard has been
            // cleared.
            AssessmentStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task PresentBaseAssessmentAsync(
        IReadOnlyList<AssessmentCheckResult> checks,
        CancellationToken cancellationToken)
    {
        foreach (var check in checks)
        {
            // Checked once per base check, so cancellation between findings stops the presentation
            // before the next row is marked.
            cancellationToken.ThrowIfCancellationRequested();
            // Highlights the row that this check fills before its prompt is shown.
            SetCheckingRow(_completedChecks);
            AssessmentDetailText.Text = BuildInspectionPrompt(check);
            // Yielding at Background priority lets WPF render the Checking state and the prompt
            // before the result replaces them. Without it, the whole loop would finish within one
            // UI frame.
            await Dispatcher.Yield(DispatcherPriority.Background);
            // Advances _completedChecks and highlights the next row, ready for the next iteration.
            ApplyCheckResult(check);
        }
    }

    private static string BuildInspectionPrompt(AssessmentCheckResult check) =>
        check.Key switch
        {
            "windows.version" => "I’m identifying your Windows edition, release, and build so I can confirm the correct provisioning path.",
            "system.architecture" => "I’m verifying that your Windows installation uses the 64-bit architecture required by Windows 11.",
            "security.admin" => "I’m confirming that EVBEDEX has the administrative authority required to safely prepare this computer.",
            "system.pendingrestart" => "I’m checking Windows servicing state for unfinished work that should be resolved before provisioning.",
            "platform.firmware" or "platform.uefi" => "I’m identifying how your system firmware starts and communicates with Windows.",
            "platform.secureboot" => "I’m recording your current Secure Boot state and matching it to the correct provisioning route.",
            "platform.tpm" => "I’m identifying the Trusted Platform Module version Microsoft evaluates during Windows 11 setup.",
            "compatibility.cpu" => "I’m identifying your processor and recording the compatibility route appropriate for this system.",
            "compatibility.windows11" => "I’m bringing the firmware, TPM, processor, and Windows findings together into one provisioning decision.",
            "storage.available" => "I’m inspecting your primary drive, including its type, capacity, and available space.",
            "storage.health" => "I’m confirming that your system volume is online, responsive, and ready for sustained provisioning activity.",
            "storage.cleanup" => "I’m checking whether safe preliminary cleanup could provide additional working space if needed.",
            "services.windowsupdate" => "I’m verifying that Windows Update is available for post-provision finalization.",
            "services.installer" => "I’m verifying that Windows Installer is available for setup and recovery operations.",
            "recovery.restorepoint" => "I’m confirming that EVBEDEX can establish a recovery boundary before provisioning begins.",
            "environment.power" => "I’m confirming that this computer has a stable power source for the full provisioning mission.",
            "network.connectivity" => "I’m confirming active connectivity before I prepare your network recovery resources.",
            _ => $"I’m verifying {check.OwnerLabel.ToLowerInvariant()} and recording what it means for provisioning."
        };

    private void BuildAssessmentRows()
    {
        // Clears both the visual children and the row list so the two stay the same length.
        ChecksPanel.Children.Clear();
        _checkRows.Clear();

        string? currentSection = null;
        foreach (var descriptor in ProvisioningAssessmentEngine.OperationDescriptors)
        {
            // A heading is added each time the section differs from the previous descriptor's
            // section. Descriptors that are not grouped by section therefore produce repeated
            // headings.
            if (!string.Equals(currentSection, descriptor.Section, StringComparison.Ordinal))
            {
                currentSection = descriptor.Section;
                var heading = new TextBlock
                {
                    Text = descriptor.Section.ToUpperInvariant(),
                    Margin = new System.Windows.Thickness(0, _checkRows.Count == 0 ? 2 : 15, 0, 5),
                    FontSize = 10.5,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = BrushFrom(74, 160, 255)
                };
                ChecksPanel.Children.Add(heading);
            }

            // Each row is a two-column grid: a fixed 28-unit marker column and a star column
            // holding the label and detail.
            var row = new Grid { Margin = new System.Windows.Thickness(0, 5, 0, 7) };
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(28) });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            var marker = new TextBlock
            {
                Text = "○",
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 14,
                Foreground = BrushFrom(113, 131, 148),
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };

            var label = new TextBlock
            {
                Text = descriptor.Label,
                FontSize = 13,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = BrushFrom(215, 224, 232)
            };

            var detail = new TextBlock
            {
                Text = "Waiting",
                Margin = new System.Windows.Thickness(0, 3, 0, 0),
                FontSize = 11.8,
                LineHeight = 18,
                Foreground = BrushFrom(113, 131, 148),
                TextWrapping = System.Windows.TextWrapping.Wrap
            };

            var stack = new StackPanel();
            stack.Children.Add(label);
            stack.Children.Add(detail);

            System.Windows.Controls.Grid.SetColumn(marker, 0);
            System.Windows.Controls.Grid.SetColumn(stack, 1);
            row.Children.Add(marker);
            row.Children.Add(stack);
            ChecksPanel.Children.Add(row);

            // Keeps references to the container and text blocks so later updates change them in
            // place, without searching the visual tree.
            _checkRows.Add(new CheckRow(row, marker, label, detail));
        }
    }

    private void ResetAssessmentSurface()
    {
        WorkflowState = null;
        _completedChecks = 0;
        // Gives automatic scrolling back to the checklist for the new run.
        _ownerIsScrolling = false;
        AssessmentProgressBar.Value = 0;
        AssessmentProgressBar.Foreground = BrushFrom(44, 140, 255);
        AssessmentPercentText.Text = "0%";
        AssessmentResultText.Text = "AssessmentMission in progress...";
        AssessmentResultText.Foreground = BrushFrom(142, 162, 181);

        foreach (var row in _checkRows)
        {
            row.Marker.Text = "○";
            row.Marker.Foreground = BrushFrom(113, 131, 148);
            row.Detail.Text = "Waiting";
            row.Detail.Foreground = BrushFrom(113, 131, 148);
        }

        // Raised here so listeners see CanContinue become false as soon as a run starts.
        AssessmentStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetCheckingRow(int index)
    {
        // An index outside the rows is ignored. This happens after the last row is filled, because
        // ApplyCheckResult passes the full count.
        if (index < 0 || index >= _checkRows.Count)
        {
            return;
        }

        var row = _checkRows[index];
        row.Marker.Text = "›";
        row.Marker.Foreground = BrushFrom(74, 160, 255);
        row.Detail.Text = "Checking...";
        row.Detail.Foreground = BrushFrom(175, 197, 216);
        AssessmentStatusText.Text = $"Checking {row.Label.Text}...";
        PublishProgress(
            "System Assessment",
            $"Checking {row.Label.Text}",
            "EVBEDEX is recording this readiness finding.",
            "Responsive • Assessment running",
            AssessmentRibbonStep.Scan);
        // Scrolls to the row at _completedChecks rather than to index. Every caller passes
        // _completedChecks; the initial call passes 0, which equals it right after a reset.
        ScrollActiveRowIntoView();
    }

    /// <summary>
    /// Keeps sequential assessment readable without ever stealing the checklist from the
    /// person scrolling it.
    /// </summary>
    private void ScrollActiveRowIntoView()
    {
        // Does nothing once the user has scrolled, or when every row is already filled.
        if (_ownerIsScrolling || _completedChecks < 0 || _completedChecks >= _checkRows.Count)
        {
            return;
        }

        var activeRow = _checkRows[_completedChecks].Container;
        // Deferred to Loaded priority so the row's new text has been laid out before its position
        // is measured.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            AssessmentScrollViewer.UpdateLayout();
            activeRow.UpdateLayout();

            // Gives the row's top edge relative to the viewer's visible area; the value is
            // negative when the row is above it.
            var rowPosition = activeRow.TransformToAncestor(AssessmentScrollViewer).Transform(new System.Windows.Point(0, 0));
            var top = rowPosition.Y;
            var bottom = top + activeRow.ActualHeight;
            const double margin = 24.0;

            // With a margin of 24, a row whose top is at 10 scrolls the view up by 14. A row whose
            // bottom is at 500 in a 480-high viewport scrolls it down by 500 minus 480 plus 24,
            // which is 44.
            if (top < margin)
            {
                AssessmentScrollViewer.ScrollToVerticalOffset(Math.Max(0, AssessmentScrollViewer.VerticalOffset + top - margin));
            }
            else if (bottom > AssessmentScrollViewer.ViewportHeight - margin)
            {
                AssessmentScrollViewer.ScrollToVerticalOffset(
                    AssessmentScrollViewer.VerticalOffset + bottom - AssessmentScrollViewer.ViewportHeight + margin);
            }
        }));
    }

    private void AssessmentScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Any wheel movement hands scrolling to the user for the rest of this run.
        _ownerIsScrolling = true;
    }

    private void AssessmentScrollViewer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Any left-button press inside the viewer counts, whether on the scrollbar or on a row.
        if (e.ChangedButton == MouseButton.Left)
        {
            _ownerIsScrolling = true;
        }
    }

    private void AssessmentScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Offset-only movement belongs to the automatic checklist focus.
        // Owner ownership is established by actual wheel or scrollbar interaction.
    }

    private void ApplyCheckResult(AssessmentCheckResult result)
    {
        // Results beyond the row count are dropped entirely: no marker, no progress and no
        // engineering event.
        if (_completedChecks >= _checkRows.Count)
        {
            return;
        }

        var row = _checkRows[_completedChecks];
        var blocking = result.IsBlocking;
        var preserved = result.EvidenceDisposition
            is AssessmentEvidenceDisposition.Observed;
        var notRequired = result.EvidenceDisposition == AssessmentEvidenceDisposition.NotRequired;
        var informational = result.Status == AssessmentStatus.Informational;
        // Marker precedence runs from blocking, to Observed evidence, to NotRequired evidence, to
        // Informational status, and otherwise a check mark. So a blocking result with Observed
        // evidence still shows "!".
        row.Marker.Text = blocking ? "!" : preserved ? "?" : notRequired ? "-" : informational ? "•" : "✓";
        // Blocking and Observed results share one colour. Informational and NotRequired results
        // share a second, and everything else uses a third.
        row.Marker.Foreground = blocking || preserved
            ? BrushFrom(255, 190, 92)
            : informational || notRequired
                ? BrushFrom(74, 160, 255)
                : BrushFrom(104, 220, 145);
        // The visible checklist is owner-readable. Exact implementation evidence remains
        // available through the tooltip/technical fields and normalized engineering stream.
        row.Detail.Text = BuildOwnerNarrative(result);
        row.Detail.ToolTip = result.Detail;
        // The detail text has only two colours: blocking results use the same values as the
        // blocking marker, and all others use the neutral detail colour.
        row.Detail.Foreground = BrushFrom(blocking ? (byte)255 : (byte)175, blocking ? (byte)190 : (byte)197, blocking ? (byte)92 : (byte)216);
        _completedChecks++;

        // For example, 7 filled rows out of 28 give 25. The bar keeps the fraction, while the text
        // is rounded to a whole percent.
        var progress = (_completedChecks * 100.0) / _checkRows.Count;
        AssessmentProgressBar.Value = progress;
        AssessmentPercentText.Text = $"{progress:0}%";
        AssessmentDetailText.Text = BuildOwnerNarrative(result);
        PublishAssessmentFinding(result);
        // Moves the highlight to the next row. After the last row the index is out of range, so
        // nothing is highlighted.
        SetCheckingRow(_completedChecks);
    }

    /// <summary>
    /// Always returns exactly four results, in order: hardware, plan, dependencies and vault, each
    /// filling the next row. Each step's work runs only if the step before it succeeded; otherwise
    /// its row is still filled.
    /// </summary>
    private async Task<IReadOnlyList<AssessmentCheckResult>> RunDriverRecoverySequenceAsync(CancellationToken cancellationToken)
    {
        var results = new List<AssessmentCheckResult>();

        SetCheckingRow(_completedChecks);
        AssessmentStatusText.Text = "Analyzing network hardware...";
        AssessmentDetailText.Text =
            "I’m identifying the Ethernet and Wi-Fi devices that may need recovery support after Windows provisioning.";
        PublishProgress(
            "Recovery Preparation",
            "Identifying network hardware",
            "Locating Ethernet and Wi-Fi recovery targets.",
            "Responsive • Recovery analysis",
            AssessmentRibbonStep.Report);
        await App.AssuredDriver.DiscoverAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        // Passes only when discovery established network-driver identity; otherwise it blocks with
        // Verified evidence.
        var hardwareResult = App.AssuredDriver.IsEstablished
            ? new AssessmentCheckResult(
                "drivers.hardware",
                "Network Hardware",
                AssessmentStatus.Pass,
                "Network hardware identified.",
                "Your installed network devices and their current driver evidence have been identified.",
                false,
                AssessmentEvidenceDisposition.Verified,
                Confidence: 1)
            : new AssessmentCheckResult(
                "drivers.hardware",
                "Network Hardware",
                AssessmentStatus.Blocked,
                "Network hardware requires attention.",
                "EVBEDEX could not establish reliable network-driver identity.",
                true,
                AssessmentEvidenceDisposition.Verified,
                Confidence: 1);
        results.Add(hardwareResult);
        ApplyCheckResult(hardwareResult);
        await NarrativePauseAsync(cancellationToken);

        SetCheckingRow(_completedChecks);
        AssessmentStatusText.Text = "Securing network recovery drivers...";
        AssessmentDetailText.Text =
            "I’m preparing the Ethernet and Wi-Fi recovery packages that can help restore connectivity after provisioning.";
        PublishProgress(
            "Recovery Preparation",
            "Securing network drivers",
            "Preparing verified connectivity recovery packages.",
            "Responsive • Driver Vault active",
            AssessmentRibbonStep.Report);
        // The plan is built only after identity is established. Otherwise IsReady below is read
        // without a plan being built in this run.
        if (App.AssuredDriver.IsEstablished)
        {
            await App.DriverDependencyIntelligence.BuildPlanAsync(cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();

        var planReady = App.DriverDependencyIntelligence.IsReady;
        var planResult = planReady
            ? new AssessmentCheckResult(
                "drivers.network.plan",
                "Network Recovery Drivers",
                AssessmentStatus.Pass,
                "Network recovery plan verified.",
                "I identified the critical network recovery packages required for this computer.",
                false,
                AssessmentEvidenceDisposition.Verified,
                Confidence: 1)
            : new AssessmentCheckResult(
                "drivers.network.plan",
                "Network Recovery Drivers",
                AssessmentStatus.Blocked,
                "Network recovery plan is incomplete.",
                "EVBEDEX needs stronger driver evidence before provisioning can continue.",
                true,
                AssessmentEvidenceDisposition.Verified,
                Confidence: 1);
        results.Add(planResult);
        ApplyCheckResult(planResult);
        await NarrativePauseAsync(cancellationToken);

        SetCheckingRow(_completedChecks);
        AssessmentStatusText.Text = "Verifying platform dependencies...";
        AssessmentDetailText.Text =
            "Some network devices rely on supporting platform components. I’m verifying those dependencies before anything changes.";
        PublishProgress(
            "Recovery Preparation",
            "Verifying driver dependencies",
            "Correlating supporting platform packages.",
            "Responsive • Driver Vault active",
            AssessmentRibbonStep.Details);
        if (planReady)
        {
            // The subscription is limited to the acquisition call by try/finally, so the handler
            // is detached even if acquisition throws or is cancelled.
            App.AdeAcquisition.PackagePersisted += AdeAcquisition_PackagePersisted;
            try
            {
                await App.AdeAcquisition.AcquireAsync(cancellationToken);
            }
            finally
            {
                App.AdeAcquisition.PackagePersisted -= AdeAcquisition_PackagePersisted;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Completion is judged by Current being non-null after acquisition. When it is null, the
        // dependency and vault rows become non-blocking Informational results with NotRequired
        // evidence and confidence 0, because the plan row already carries any blocker.
        var acquisitionCompleted = App.AdeAcquisition.Current is not null;
        var dependencyResult = acquisitionCompleted
            ? new AssessmentCheckResult(
                "drivers.dependencies",
                "Platform Dependencies",
                AssessmentStatus.Pass,
                "Driver dependency analysis complete.",
                "Driver preparation completed and the technical evidence was recorded for this provisioning mission.",
                false,
                AssessmentEvidenceDisposition.Verified,
                Confidence: 1)
            : new AssessmentCheckResult(
                "drivers.dependencies",
                "Platform Dependencies",
                AssessmentStatus.Informational,
                "Driver dependency analysis was not required at this point.",
                "An earlier network-recovery planning result already determines whether provisioning can continue.",
                false,
                AssessmentEvidenceDisposition.NotRequired,
                Confidence: 0);
        results.Add(dependencyResult);
        ApplyCheckResult(dependencyResult);
        await NarrativePauseAsync(cancellationToken);

        SetCheckingRow(_completedChecks);
        AssessmentStatusText.Text = "Confirming Driver Vault readiness...";
        PublishProgress(
            "Recovery Preparation",
            "Confirming Driver Vault",
            "Validating secured recovery resources.",
            "Responsive • Final verification",
            AssessmentRibbonStep.Details);

        var driverVaultResult = acquisitionCompleted
            ? new AssessmentCheckResult(
                "drivers.vault",
                "Driver Vault",
                AssessmentStatus.Pass,
                "Driver preparation complete.",
                "Available recovery driver resources were prepared and the exact engineering evidence was retained for this mission.",
                false,
                AssessmentEvidenceDisposition.Verified,
                Confidence: 1)
            : new AssessmentCheckResult(
                "drivers.vault",
                "Driver Vault",
                AssessmentStatus.Informational,
                "Driver preparation was not required at this point.",
                "An earlier network-recovery planning result already determines whether provisioning can continue.",
                false,
                AssessmentEvidenceDisposition.NotRequired,
                Confidence: 0);
        results.Add(driverVaultResult);
        // The Pulse is raised before the row is filled, and only when acquisition produced a
        // result.
        if (acquisitionCompleted) DriverVaultActivity?.Invoke(this, new(DriverVaultActivityKind.Pulse, "Readiness"));
        ApplyCheckResult(driverVaultResult);
        await NarrativePauseAsync(cancellationToken);

        return results;
    }

    private void AdeAcquisition_PackagePersisted(AdePackageResult package)
    {
        // Unvalidated packages raise no activity at all.
        if (!package.Validated)
        {
            return;
        }

        var isNetworkPackage = package.Kind is DriverDependencyKind.Ethernet or DriverDependencyKind.WiFi;
        // The Open or Pulse choice and the flag update happen before dispatch, so the choice
        // follows the order in which packages are persisted.
        var activity = isNetworkPackage && !_driverVaultOpenedThisAssessment
            ? DriverVaultActivityKind.Open
            : DriverVaultActivityKind.Pulse;
        if (activity == DriverVaultActivityKind.Open)
        {
            _driverVaultOpenedThisAssessment = true;
        }

        // Listeners are invoked through the view's Dispatcher, so they run on its UI thread.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            DriverVaultActivity?.Invoke(this, new DriverVaultActivityEventArgs(activity, package.Kind.ToString()));
        }));
    }

    private async Task<AssessmentCheckResult> RunNetworkRecoveryReadinessAsync(CancellationToken cancellationToken)
    {
        SetCheckingRow(_completedChecks);
        AssessmentStatusText.Text = "Securing network recovery intent...";
        AssessmentDetailText.Text = "I am recording credential-blind WLAN identity and predecessor connectivity before provisioning can disrupt networking.";

        var wlanEvidence = await WindowsWlanIntentEvidenceProvider.CaptureAsync(cancellationToken);
        // The WLAN intent baseline is recorded whatever its disposition, before the result is
        // classified.
        await App.OperationalStateStore.RecordScanWlanIntentBaselineAsync(wlanEvidence.Intent, cancellationToken);

        // Verified evidence passes and NotRequired is informational. Any other disposition blocks
        // and keeps that disposition on the result.
        var check = wlanEvidence.EvidenceDisposition switch
        {
            AssessmentEvidenceDisposition.Verified => new AssessmentCheckResult(
                "network.recovery.readiness",
                "Network Recovery Readiness",
                AssessmentStatus.Pass,
                "Credential-blind network recovery baseline verified.",
                wlanEvidence.Detail,
                false,
                AssessmentEvidenceDisposition.Verified,
                wlanEvidence.Confidence),
            AssessmentEvidenceDisposition.NotRequired => new AssessmentCheckResult(
                "network.recovery.readiness",
                "Network Recovery Readiness",
                AssessmentStatus.Informational,
                "WLAN intent restoration is not required.",
                wlanEvidence.Detail,
                false,
                AssessmentEvidenceDisposition.NotRequired,
                wlanEvidence.Confidence),
            _ => new AssessmentCheckResult(
                "network.recovery.readiness",
                "Network Recovery Readiness",
                AssessmentStatus.Blocked,
                "Network recovery predecessor intent could not be established.",
                wlanEvidence.Detail,
                true,
                wlanEvidence.EvidenceDisposition,
                wlanEvidence.Confidence)
        };

        ApplyCheckResult(check);
        return check;
    }

    private AssessmentCheckResult BuildNetworkRecoveryReadinessDeferred()
    {
        // Blocked with InsufficientEvidence and confidence 0, and because it is blocking, the
        // compatibility stage after it is also replaced by a placeholder.
        var check = new AssessmentCheckResult(
            "network.recovery.readiness",
            "Network Recovery Readiness",
            AssessmentStatus.Blocked,
            "Network recovery readiness is waiting on recovery evidence.",
            "EVBEDEX did not establish a WLAN/network restoration target because an earlier recovery prerequisite is unresolved.",
            true,
            AssessmentEvidenceDisposition.InsufficientEvidence,
            0);

        ApplyCheckResult(check);
        return check;
    }

    private AssessmentCheckResult BuildCompatibilityPreparationDeferred()
    {
        // Blocking, so acceptance cannot succeed. It records that no compatibility configuration
        // was changed in this run.
        var check = new AssessmentCheckResult(
            "compatibility.prepared",
            "Provisioning Compatibility",
            AssessmentStatus.Blocked,
            "Compatibility preparation is waiting on an earlier readiness blocker.",
            "EVBEDEX did not modify compatibility configuration because an earlier assessment or recovery prerequisite must be resolved first.",
            true,
            AssessmentEvidenceDisposition.Verified);
        ApplyCheckResult(check);
        return check;
    }

    private async Task<AssessmentCheckResult> RunCompatibilityPreparationAsync(CancellationToken cancellationToken)
    {
        SetCheckingRow(_completedChecks);
        AssessmentStatusText.Text = "Preparing Windows 11 compatibility...";
        AssessmentDetailText.Text = "I’m establishing and verifying the persistent compatibility settings required by this computer before licensing or Microsoft media begins.";
        PublishProgress(
            "System Preparation",
            "Preparing compatibility configuration",
            "Applying and verifying the Windows 11 provisioning prerequisites identified during assessment.",
            "Responsive • Compatibility preparation",
            AssessmentRibbonStep.Details);

        // ApplyAndVerify is synchronous and takes no token, so cancellation is checked only before
        // and after it. The call runs on the calling thread until it finishes.
        cancellationToken.ThrowIfCancellationRequested();
        var result = _compatibilityContingencyEngine.ApplyAndVerify();
        cancellationToken.ThrowIfCancellationRequested();

        var check = result.Success
            ? new AssessmentCheckResult(
                "compatibility.prepared",
                "Provisioning Compatibility",
                AssessmentStatus.Pass,
                "Windows 11 compatibility configuration verified.",
                "EVBEDEX established and verified the persistent compatibility settings required for this computer before provisioning begins.",
                false,
                AssessmentEvidenceDisposition.Verified)
            : new AssessmentCheckResult(
                "compatibility.prepared",
                "Provisioning Compatibility",
                AssessmentStatus.Blocked,
                "Windows 11 compatibility configuration could not be established.",
                result.ErrorMessage ?? "EVBEDEX could not verify the required compatibility settings on this computer.",
                true);

        // The checkpoint is recorded before the row is filled and only on success. A failure
        // records nothing here and leaves a blocking row.
        if (result.Success)
        {
            // Record the verified compatibility configuration immediately so relaunch can
            // distinguish an incomplete Scan / Prepare from configuration already established.
            await App.OperationalStateStore.RecordCheckpointAsync(
                ProvisioningCheckpoint.CompatibilityConfigurationApplied,
                cancellationToken);
        }

        ApplyCheckResult(check);
        // A cancellation that arrives after the checkpoint still ends the run, through the
        // cancellation branch.
        await NarrativePauseAsync(cancellationToken);
        return check;
    }

    private static string BuildAssessmentFailureOwnerDetail(Exception ex)
    {
        // A null message becomes empty, so the checks below never fail on it.
        var message = ex.Message ?? string.Empty;
        // Messages mentioning DriverTruth or Driver Truth, in any case, get a fixed explanation.
        // All other messages are shown after a prefix.
        if (message.Contains("DriverTruth", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Driver Truth", StringComparison.OrdinalIgnoreCase))
        {
            return "Assessment stopped because accepted Driver Truth evidence could not be read safely. EVBEDEX preserved the current mission state; review Engineering detail before retrying.";
        }

        return "Assessment stopped before acceptance: " + message;
    }

    private static void PublishAssessmentFailure(Exception ex, string ownerFailure)
    {
        var message = ex.Message ?? string.Empty;
        // Uses the same message test as BuildAssessmentFailureOwnerDetail, so the owner text and
        // the event attribute a failure to the same source.
        var driverTruthOwned = message.Contains("DriverTruth", StringComparison.OrdinalIgnoreCase)
                               || message.Contains("Driver Truth", StringComparison.OrdinalIgnoreCase);

        EngineeringEventBus.Instance.Publish(new EngineeringEvent
        {
            ActionId = string.Empty,
            EventSemanticKey = "assessment.execution.failed",
            Target = driverTruthOwned ? "Driver Truth accepted evidence" : "Scan / Prepare assessment",
            Engine = driverTruthOwned ? EngineeringEngine.DriverTruth : EngineeringEngine.Assessment,
            Category = driverTruthOwned ? EngineeringCategory.Driver : EngineeringCategory.Provisioning,
            Severity = EngineeringSeverity.Warning,
            Outcome = EngineeringOutcome.Failed,
            Lifecycle = SystoryLifecycleState.Failed,
            Title = "Assessment Execution Failed",
            OwnerNarrative = ownerFailure,
            EngineeringNarrative = $"ASSESSMENT_EXECUTION_FAILED | EXCEPTION={ex.GetType().Name} | MESSAGE={message}",
            MatrixNarrative = $"ASSESSMENT_EXECUTION=FAILED | SOURCE={(driverTruthOwned ? "DRIVER_TRUTH" : "SCAN_PREPARE")} | EXCEPTION={ex.GetType().Name}",
            Details = ex.ToString(),
            Confidence = 1.0
        });
    }

    private static void PublishAssessmentLifecycle(
        string actionId,
        string title,
        string ownerNarrative,
        EngineeringOutcome outcome)
    {
        // The semantic key is chosen from the title text. Any title other than the two known ones
        // maps to the observed key.
        var semanticKey = title switch
        {
            "Assessment Running" => "assessment.lifecycle.started",
            "Scan / Prepare Accepted" => "assessment.acceptance.verified",
            _ => "assessment.lifecycle.observed"
        };

        EngineeringEventBus.Instance.Publish(new EngineeringEvent
        {
            ActionId = actionId,
            EventSemanticKey = semanticKey,
            Engine = EngineeringEngine.HardwareDiscovery,
            Category = EngineeringCategory.Discovery,
            Severity = outcome == EngineeringOutcome.Verified ? EngineeringSeverity.Verified : EngineeringSeverity.Information,
            Outcome = outcome,
            Lifecycle = outcome switch
            {
                EngineeringOutcome.Verified => SystoryLifecycleState.Verified,
                EngineeringOutcome.Failed => SystoryLifecycleState.Failed,
                EngineeringOutcome.Started or EngineeringOutcome.InProgress => SystoryLifecycleState.Started,
                _ => SystoryLifecycleState.Completed
            },
            Title = title,
            OwnerNarrative = ownerNarrative,
            EngineeringNarrative = $"ASSESSMENT_LIFECYCLE={outcome.ToString().ToUpperInvariant()}",
            MatrixNarrative = $"ASSESSMENT_LIFECYCLE={outcome.ToString().ToUpperInvariant()}",
            Confidence = 1.0
        });
    }

    private static void PublishAssessmentFinding(AssessmentCheckResult result)
    {
        // The action id and semantic key both come from catalogs keyed by the check key.
        var actionId = EngineeringActionCatalog.ForAssessment(result.Key);
        // Blocking overrides status. For example, a blocking check with ActionRequired status is
        // published as Blocked.
        var outcome = result.IsBlocking
            ? EngineeringOutcome.Blocked
            : result.Status switch
            {
                AssessmentStatus.ActionRequired => EngineeringOutcome.ActionRequired,
                AssessmentStatus.Informational => EngineeringOutcome.Skipped,
                _ => EngineeringOutcome.Verified
            };

        // Severity and lifecycle below follow the same precedence as the row marker: blocking,
        // then Observed evidence, then Informational status, then verified.
        var (engine, category) = ResolveAssessmentOwner(result.Key);

        EngineeringEventBus.Instance.Publish(new EngineeringEvent
        {
            ActionId = actionId,
            EventSemanticKey = EngineeringEventSemanticCatalog.ForAssessment(result.Key),
            Engine = engine,
            Category = category,
            Severity = result.IsBlocking || result.EvidenceDisposition is AssessmentEvidenceDisposition.Observed
                ? EngineeringSeverity.Warning
                : result.Status == AssessmentStatus.Informational
                    ? EngineeringSeverity.Information
                    : EngineeringSeverity.Verified,
            Outcome = outcome,
            Lifecycle = result.IsBlocking
                ? SystoryLifecycleState.Failed
                : result.EvidenceDisposition is AssessmentEvidenceDisposition.Observed
                    ? SystoryLifecycleState.Preserved
                    : result.Status == AssessmentStatus.Informational
                        ? SystoryLifecycleState.Skipped
                        : SystoryLifecycleState.Verified,
            Title = result.OwnerLabel,
            OwnerNarrative = string.Empty,
            EngineeringNarrative = result.Summary,
            MatrixNarrative = $"CHECK_KEY={result.Key} | STATUS={result.Status} | EVIDENCE={result.EvidenceDisposition} | BLOCKING={result.IsBlocking}",
            Details = result.Detail,
            Confidence = result.Confidence
        });
    }

    private static (EngineeringEngine Engine, EngineeringCategory Category) ResolveAssessmentOwner(string key)
    {
        // Only the driver, compatibility, network, restore point and admin keys get specific
        // owners. Every other key, including the windows, platform and storage checks, is
        // attributed to hardware discovery.
        return key switch
        {
            "drivers.hardware" => (EngineeringEngine.AssuredDriver, EngineeringCategory.Driver),
            "drivers.network.plan" => (EngineeringEngine.DriverDependencyIntelligence, EngineeringCategory.Driver),
            "drivers.dependencies" or "drivers.vault" => (EngineeringEngine.AssuredDriver, EngineeringCategory.Driver),
            "compatibility.prepared" => (EngineeringEngine.Compatibility, EngineeringCategory.Provisioning),
            "network.connectivity" or "network.recovery.readiness" => (EngineeringEngine.System, EngineeringCategory.Verification),
            "recovery.restorepoint" => (EngineeringEngine.RestorePoint, EngineeringCategory.Recovery),
            "security.admin" => (EngineeringEngine.Security, EngineeringCategory.Security),
            _ => (EngineeringEngine.HardwareDiscovery, EngineeringCategory.Discovery)
        };
    }

    private void PublishProgress(
        string phase,
        string activity,
        string detail,
        string systemState,
        AssessmentRibbonStep ribbonStep)
    {
        // Forwards the values unchanged. With no subscriber, nothing happens.
        AssessmentProgressChanged?.Invoke(
            this,
            new AssessmentProgressEventArgs(phase, activity, detail, systemState, ribbonStep));
    }

    /// <summary>
    /// Cancellation checkpoint between assessment findings.
    /// </summary>
    private static Task NarrativePauseAsync(CancellationToken cancellationToken)
    {
        // Only checks for cancellation and adds no delay, so consecutive recovery rows are filled
        // without yielding.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    private static string BuildOwnerNarrative(AssessmentCheckResult result)
    {
        // Blocking results always join summary and detail, even when the detail is blank.
        if (result.IsBlocking)
        {
            return result.Summary + " " + result.Detail;
        }

        // Non-blocking results append the detail only when it has visible text; for example, a
        // summary with a blank detail is returned alone.
        if (!string.IsNullOrWhiteSpace(result.Detail))
        {
            return result.Summary + " " + result.Detail;
        }

        return result.Summary;
    }

    private static string BuildBlockingSummary(ProvisioningAssessmentResult result)
    {
        var blocking = result.Checks.FirstOrDefault(check => check.IsBlocking);
        // Reached when acceptance failed for a reason that is not a check, such as missing
        // specialist evidence or an unverified bookmark.
        if (blocking is null)
        {
            return "Additional engineering review is required before continuing.";
        }

        if (blocking.Key == "storage.available")
        {
            // The storage shortfall is shown with one decimal; for example, 12.46 is formatted as
            // 12.5 GB.
            return $"SPACE REQUIRED • {result.AdditionalStorageRequiredGb:0.0} GB additional storage needed";
        }

        return "ACTION REQUIRED • " + blocking.Summary;
    }

    private static SolidColorBrush BrushFrom(byte red, byte green, byte blue)
    {
        // Creates a new brush on every call; brushes are not shared between elements.
        return new SolidColorBrush(Color.FromRgb(red, green, blue));
    }

    /// <summary>
    /// Holds references to one checklist row's container and its marker, label and detail text
    /// blocks, so later updates change them in place.
    /// </summary>
    private sealed record CheckRow(
        System.Windows.FrameworkElement Container,
        TextBlock Marker,
        TextBlock Label,
        TextBlock Detail);
}
