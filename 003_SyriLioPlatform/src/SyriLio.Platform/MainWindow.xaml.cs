/*
 * Hosts the provisioning main window: the constructor wires the periodic timers and the app-wide
 * event sources, then waits for the window's Loaded event. After first paint, the Loaded handler
 * waits for startup infrastructure, restores the HUD, runs the boot sequence, and only if that
 * succeeds routes the startup resume. The resume router tries a fixed chain of policies in order:
 * mission complete, servicing interruption, the pre-Setup restart governor, exact pre-Setup
 * resume, final-install resume, and then the coarse startup decision. The first policy that
 * applies returns. Branches talk to later owner actions only through the _pending* cursor fields,
 * the two EVBEDEX pause flags, and the Continue button's Tag, Content and IsEnabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using SyriLio.Platform.Engines.MediaAcquisition;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Engines.Provisioning;
using SyriLio.Platform.Views.Provisioning;
using SyriLio.Platform.Evbedex;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.OwnerTrust;
using WinForms = System.Windows.Forms;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using SyriLio.Platform.Engines.Compatibility;
using SyriLio.Platform.Engines.HardwareTruth;
using SyriLio.Platform.Engines.InstrumentationDiscovery;
using SyriLio.Platform.Engines.NetworkDiagnostics;
using SyriLio.Platform.Engines.Recovery;
using SyriLio.Platform.Engines.TuneUp;
using SyriLio.Platform.Engines.Updater;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.EventArchitecture.Interpretation;
using SyriLio.Platform.Evbedex.Boot;

namespace SyriLio.Platform;

public partial class MainWindow : Window
{
    private const int HudHistoryLength = 24;
    private const double WorkspaceOnlyBreakpoint = 1180;
    private const double TelemetryCollapseBreakpoint = 1440;
    /// <summary>
    /// These values match the user32 codes for WM_SETICON, WM_GETMINMAXINFO, WM_DEVICECHANGE and
    /// the DBT device arrival and remove-complete notifications. MonitorDefaultToNearest is the
    /// MONITOR_DEFAULTTONEAREST flag that MonitorFromWindow accepts.
    /// </summary>
    private const int WmSetIcon = 0x0080;
    private const int WmGetMinMaxInfo = 0x0024;
    private const int WmDeviceChange = 0x0219;
    private const int DbtDeviceArrival = 0x8000;
    private const int DbtDeviceRemoveComplete = 0x8004;
    private const int MonitorDefaultToNearest = 2;

    private readonly HardwareTruthEngine _hardwareTruth = new();
    private readonly EvbedexBootCoordinator _bootCoordinator = new();
    /// <summary>
    /// Built over the app-wide operational state store. Its ReconcileStartupAsync is consulted
    /// during resume routing, but only after the servicing-interruption policy has declined.
    /// </summary>
    private readonly PreSetupRestartGovernor _preSetupRestartGovernor = new(App.OperationalStateStore);
    private readonly EngineeringEventRouter _engineeringEventRouter = EngineeringEventRouter.Instance;
    private readonly MediaAcquisitionEngine _mediaAcquisitionEngine = new();
    private readonly Windows11CompatibilityContingencyEngine _compatibilityContingencyEngine = new();
    private readonly FullTuneUpEngine _fullTuneUpEngine = new();
    /// <summary>
    /// Shares the app's state store and mission engine. In the resume path it is used only to
    /// re-prove already accepted installation media after a servicing reboot.
    /// </summary>
    private readonly MctSemanticAutomationEngine _mctSemanticAutomationEngine = new(App.OperationalStateStore, App.MissionEngine);
    private readonly CedeSafetyCheckpointEngine _cedeSafetyCheckpointEngine = new();
    private readonly Stopwatch _missionStopwatch = new();
    private readonly Stopwatch _d2StageStopwatch = new();
    /// <summary>
    /// RunContinuationsAsynchronously makes code awaiting this source resume on its own scheduling
    /// rather than inline on whichever thread completes it.
    /// </summary>
    private readonly TaskCompletionSource<DateTimeOffset> _firstPaintReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// This heartbeat gets a Tick handler in the constructor but, unlike the five timers below it,
    /// is not started there.
    /// </summary>
    private readonly DispatcherTimer _provisioningTelemetryHeartbeat = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// DispatcherTimer ticks are raised on the window's dispatcher thread, so these handlers can
    /// touch controls directly. The intervals range from 1 s to 15 s.
    /// </summary>
    private readonly DispatcherTimer _powerTruthTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly DispatcherTimer _ownerTrustRealityTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    private readonly DispatcherTimer _evbedexDiagnosticsTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer _d2ElapsedTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _vaultPayloadTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly Queue<double> _cpuHistory = new();
    private readonly Queue<double> _memoryHistory = new();
    private readonly Queue<double> _gpuHistory = new();
    /// <summary>
    /// Tracks panels by reference, so adding the same StackPanel twice leaves a single entry.
    /// </summary>
    private readonly HashSet<System.Windows.Controls.StackPanel> _initializedInterpretationPanels = [];
    /// <summary>
    /// Keys compare ordinal-ignore-case, so drive names differing only in letter case share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, DriveState> _knownDriveStates = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<MissionDisplayStage, TimeSpan> _stageDurations = [];
    private readonly object _powerSystoryGate = new();

    private string _activeDiagnosticsConsole = "Instrumentation";
    private MissionDisplayStage _activeDisplayStage = MissionDisplayStage.Scan;
    private string _activeInterpretationView = "Owner";
    private ProvisioningStage _activeProvisioningStage = ProvisioningStage.Welcome;
    private string _selectedModule = "Provisioning Manager";
    private bool _ca126PhysicalRestartWitnessVerified;
    private int _driveRefreshGeneration;
    private bool _ownerAutoScroll = true;
    private bool _engineeringAutoScroll = true;
    private bool _matrixAutoScroll = true;
    private int _ownerInterpretationEventCount;
    private int _engineeringInterpretationEventCount;
    private int _matrixInterpretationEventCount;
    private int _evbedexDiagnosticsTapCount;
    private int _instrumentationDiscoveryTapCount;
    private int _hardwareTruthTapCount;
    private int _provisioningResetTapCount;
    private DateTime _lastEvbedexDiagnosticsTapUtc;
    private DateTime _lastInstrumentationDiscoveryTapUtc;
    private DateTime _lastHardwareTruthTapUtc;
    private DateTime _lastProvisioningResetTapUtc;
    private bool _evbedexPauseRequested;
    private bool _evbedexPaused;
    private DateTimeOffset? _firstPaintUtc;
    /// <summary>
    /// The counts start at -1, a value no payload count can take, so the first observed count,
    /// including zero, never equals the starting value.
    /// </summary>
    private int _lastDriverPayloadCount = -1;
    private int _lastReportPayloadCount = -1;
    private bool? _lastObservedAcConnected;
    private DateTimeOffset _lastProvisioningHeartbeatUtc;
    /// <summary>
    /// MinValue makes any real snapshot time compare as later than the initial value.
    /// </summary>
    private DateTimeOffset _lastTelemetrySnapshotUtc = DateTimeOffset.MinValue;
    private string? _latestInstrumentationDiscoveryReport;
    /// <summary>
    /// Starts as an explicit Unknown state carrying a reason, instead of null.
    /// </summary>
    private LiveNetworkTruth _liveNetworkTruth = LiveNetworkTruth.Unknown("Live network truth has not been observed yet.");
    private int _ownerTrustRealityBusy;
    /// <summary>
    /// Each of these cursors is set by one branch of the startup resume router to the step the
    /// owner may admit next. A branch that sets one clears the sibling cursors it competes with.
    /// </summary>
    private string? _pendingExactPreSetupResumeStepId;
    private string? _pendingFinalInstallResumeStepId;
    /// <summary>
    /// Filled from the interrupted PR-2500 assessment whenever routing reaches the final-install
    /// stage, even if that branch then declines to resume. With no assessment they become null and
    /// false.
    /// </summary>
    private string? _pendingInterruptedPr2500RecoveryReason;
    private bool _pendingInterruptedPr2500RecoverySafe;
    private string? _pendingPreSetupRestartGovernorStepId;
    private string? _pendingPreSetupServicingRecoveryIsoPath;
    private string? _pendingPreSetupServicingRecoveryStepId;
    private bool _plansAccessPromptedForCurrentAssessment;
    private bool _powerPrerequisiteHold;
    private int _powerTransitionBusy;
    private CancellationTokenSource? _provisioningCancellation;
    /// <summary>
    /// While true, update-availability notices are dropped (see UpdaterEngine_AvailabilityChanged).
    /// </summary>
    private bool _provisioningPassRunning;
    private bool _resumeAfterPowerRestored;
    private bool _resumePreProvisionRestartOnNextRun;
    private bool _setupInstallationPresentationActive;
    private bool _startupDiscoveryReady;
    private bool _startupHardwareTruthReady;
    private bool _startupReadyGateVerified;
    private bool _startupSequenceCompleted;
    private bool _startupTelemetryReady;
    private bool _taskClockAuthorized;
    private bool _telemetryChassisLockQueued;
    private bool _vaultOpen;
    private HwndSource? _windowSource;
    private System.Drawing.Icon? _windowTaskbarIcon;

    public MainWindow()
    {
        // Named XAML elements exist only after InitializeComponent, so this must precede the stage
        // and scroll calls below.
        InitializeComponent();

        _provisioningTelemetryHeartbeat.Tick += ProvisioningTelemetryHeartbeat_Tick;
        _powerTruthTimer.Tick += PowerTruthTimer_Tick;
        _ownerTrustRealityTimer.Tick += OwnerTrustRealityTimer_Tick;
        _evbedexDiagnosticsTimer.Tick += EvbedexDiagnosticsTimer_Tick;
        _d2ElapsedTimer.Tick += D2ElapsedTimer_Tick;
        _vaultPayloadTimer.Tick += VaultPayloadTimer_Tick;
        // Five timers start immediately; the provisioning heartbeat is only wired here.
        _powerTruthTimer.Start();
        _ownerTrustRealityTimer.Start();
        _evbedexDiagnosticsTimer.Start();
        _d2ElapsedTimer.Start();
        _vaultPayloadTimer.Start();

        // These handlers attach to app-wide services and singletons.
        // UpdaterEngine_AvailabilityChanged marshals through Dispatcher.BeginInvoke, so its
        // raising thread need not be the UI thread.
        App.TelemetryHub.SnapshotUpdated += TelemetryHub_SnapshotUpdated;
        App.InstrumentationService.DiscoveryCompleted += InstrumentationService_DiscoveryCompleted;
        _engineeringEventRouter.InterpretationReady += EngineeringEventRouter_InterpretationReady;
        EngineeringEventBus.Instance.Subscribe(SetupProgressEventReceived);
        App.UpdaterEngine.AvailabilityChanged += UpdaterEngine_AvailabilityChanged;
        App.MissionEngine.StateChanged += EvbedexMissionEngine_StateChanged;
        // Automatic checks start after the AvailabilityChanged subscription above, so an early
        // result already has a handler.
        App.UpdaterEngine.StartAutomaticChecks();

        // The window opens on Welcome. Startup resume routing may later switch it to Provision.
        ShowProvisioningStage(ProvisioningStage.Welcome);
        ApplyActiveAutoScrollState();
        UpdateInterpretationEventCounter();
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Win32 interop declarations. GetMonitorInfo fills the struct passed by reference, and Win32
    /// expects its size field to be set before the call.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfo info);

    /// <summary>The startup chain after first paint: infrastructure, durable HUD, boot sequence, resume routing.</summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // WPF can raise Loaded more than once, for example when an element re-enters the visual
        // tree. Detaching first keeps the startup chain to a single run.
        Loaded -= MainWindow_Loaded;
        // Heavy startup work is deferred until the first frame has been shown.
        await WaitForFirstPaintAsync();
        try
        {
            // If infrastructure startup throws, nothing further runs here: no HUD restore, boot
            // sequence or resume routing.
            await App.WaitForStartupInfrastructureAsync();
        }
        catch (Exception)
        {
            // App reports the infrastructure failure and shuts down.
            return;
        }

        // The HUD is rebuilt from durable history before the boot sequence, so the boot sequence
        // runs with the restored HUD already shown.
        RestoreProvisionHudFromDurableSystory();
        // Resume routing runs only when the boot sequence reports success; a false result leaves
        // the window where the boot sequence left it.
        if (await RunEvbedexStartupSequenceAsync())
        {
            await ApplyProvisioningStartupResumeAsync();
        }
    }

    private void UpdaterEngine_AvailabilityChanged(object? sender, UpdateAvailabilitySnapshot snapshot)
    {
        // Only an Available disposition is shown, and only while no provisioning pass is running.
        // Any other disposition, or an active pass, is ignored silently.
        if (snapshot.Disposition != UpdateAvailabilityDisposition.Available || _provisioningPassRunning)
        {
            return;
        }

        // The current phase, activity and system-state texts are passed back unchanged, so only
        // the detail line is replaced with the update notice.
        Dispatcher.BeginInvoke(() => SetD2Status(
            CurrentPhaseText.Text,
            CurrentActivityText.Text,
            $"SyriLio {snapshot.TargetVersion} is available. Open Settings > Updates when the mission allows.",
            CurrentSystemStateText.Text));
    }

    /// <summary>
    /// Passes string.Empty for the third step line, so a wait state shows just two steps plus the
    /// footer.
    /// </summary>
    private void SetProvisioningWaitState(int percent, string headline, string detail, string step1, string step2, string footer)
        => ProvisionStage.ShowPostProvisionProgress(percent, headline, detail, step1, step2, string.Empty, footer);

    /// <summary>
    /// Branch order matters: each branch that applies configures the Continue button and pause
    /// flags, then returns. A later policy is evaluated only when every earlier one declined.
    /// </summary>
    private async Task ApplyProvisioningStartupResumeAsync()
    {
        // A finished machine is not reopened into an engineering loop by stale
        // process memory or older build flags.
        var state = App.OperationalStateStore.State;
        if (state.ProvisioningCheckpoint == ProvisioningCheckpoint.MissionComplete)
        {
            ShowProvisioningMissionComplete();
            return;
        }

        // All five conditions must hold: the finalization-complete checkpoint; a Completed mission
        // status; last completed and last terminal step both equal to the MVP finalization step id
        // (ignoring case); and a terminal status of Completed or Skipped.
        bool finalizationComplete =
            state.ProvisioningCheckpoint == ProvisioningCheckpoint.PostProvisionFinalizationComplete
            && App.MissionEngine.Snapshot.Status == EvbedexMissionStatus.Completed
            && string.Equals(
                App.MissionEngine.Snapshot.LastCompletedStepId,
                PostProvisionMissionCatalog.MvpFinalization.StepId,
                StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                App.MissionEngine.Snapshot.LastTerminalStepId,
                PostProvisionMissionCatalog.MvpFinalization.StepId,
                StringComparison.OrdinalIgnoreCase)
            && App.MissionEngine.Snapshot.LastTerminalStepStatus is EvbedexStepStatus.Completed
                or EvbedexStepStatus.Skipped;
        // The durable active mission id must also match the mission engine's snapshot, so a
        // finalization belonging to a different mission is not accepted.
        if (finalizationComplete
            && string.Equals(
                state.ActiveMissionId,
                App.MissionEngine.Snapshot.MissionId,
                StringComparison.OrdinalIgnoreCase))
        {
            // Persisting MissionComplete means the next launch exits at the first check above.
            // ConfigureAwait(true) keeps the following UI call on the dispatcher thread.
            await App.OperationalStateStore.MarkMissionCompleteAsync().ConfigureAwait(true);
            ShowProvisioningMissionComplete();
            return;
        }

        ProvisioningServicingInterruptionResumeDecision servicingResume =
            EvaluatePreSetupServicingInterruptionResume();
        // Any disposition other than NotApplicable claims startup, even when recovery cannot
        // proceed, so the later policies are never evaluated.
        if (servicingResume.Disposition != ProvisioningServicingInterruptionResumeDisposition.NotApplicable)
        {
            ShowProvisioningStage(ProvisioningStage.Provision);
            // The vault is opened only if closed. Yielding at ApplicationIdle lets higher-priority
            // dispatcher work, including layout for the toggle, run before the status writes.
            if (!_vaultOpen)
            {
                ToggleVault();
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            }

            // The governor cursor is not cleared here. Setting both pause flags holds the engine
            // at the owner gate.
            _pendingExactPreSetupResumeStepId = null;
            _pendingFinalInstallResumeStepId = null;
            _pendingPreSetupServicingRecoveryStepId = null;
            _pendingPreSetupServicingRecoveryIsoPath = null;
            _resumePreProvisionRestartOnNextRun = false;
            _evbedexPauseRequested = true;
            _evbedexPaused = true;

            // A hold results from either failure. The hold detail shows the servicing reason when
            // the boot-authority preflight passed, and otherwise the preflight summary, which
            // names the actual blocker.
            if (!servicingResume.CanResume || !App.StartupBootAuthorityPreflight.ReconciliationEligible)
            {
                ContinueStageButton.Tag = "Hold";
                ContinueStageButton.IsEnabled = false;
                ContinueStageButton.Content = "SERVICING RECOVERY HOLD";
                string holdDetail = App.StartupBootAuthorityPreflight.ReconciliationEligible
                    ? servicingResume.Reason
                    : App.StartupBootAuthorityPreflight.Summary;
                SetD2Status(
                    "Windows Setup Recovery Hold",
                    "Exact PR-1700 recovery is not yet admissible",
                    holdDetail,
                    "Protected • No media replay • No successor guess");
                return;
            }

            SetD2Status(
                "Windows Restart Verified",
                "Re-proving accepted Windows 11 media",
                "The same mission and exact PR-1700 successor survived the servicing reboot. EVBEDEX is re-verifying the existing ISO before Owner admission; Microsoft media acquisition is not authorized here.",
                "Responsive • Physical ISO re-proof active");
            // The button is disabled while the ISO is re-proved, so the owner cannot admit a step
            // mid-check.
            ContinueStageButton.Tag = "Hold";
            ContinueStageButton.IsEnabled = false;
            ContinueStageButton.Content = "VERIFYING ISO…";

            var media = await _mctSemanticAutomationEngine.ReproveAcceptedMediaAsync().ConfigureAwait(true);
            // Both conditions are required: the media must be admitted as reusable and must come
            // back with a non-blank managed ISO path. Failing either leaves the mission preserved
            // on a disabled hold.
            if (!media.ReusableMediaAdmitted || string.IsNullOrWhiteSpace(media.ManagedIsoPath))
            {
                SetD2Status(
                    "Windows Setup Recovery Hold",
                    "Accepted media could not be re-proved",
                    media.Detail,
                    "Protected • No ~7 GB reacquisition • Mission preserved");
                ContinueStageButton.Content = "MEDIA RECOVERY HOLD";
                ContinueStageButton.Tag = "Hold";
                ContinueStageButton.IsEnabled = false;
                return;
            }

            // The successor step id and the verified ISO path are stored together. Tag "Paused"
            // with an enabled ">" button is the owner-admission state that other branches also
            // use.
            _pendingPreSetupServicingRecoveryStepId = servicingResume.NextLegalSuccessorActionId;
            _pendingPreSetupServicingRecoveryIsoPath = media.ManagedIsoPath;
            ContinueStageButton.Tag = "Paused";
            ContinueStageButton.IsEnabled = true;
            ContinueStageButton.Content = ">";
            SetD2Status(
                "Windows Restart Complete",
                $"Accepted media re-proved • exact {servicingResume.NextLegalSuccessorActionId} secured",
                $"Windows servicing is clear and the existing ISO is verified. Select > to admit exactly {servicingResume.NextLegalSuccessorActionId}; PR-1600 and Microsoft media creation will not replay.",
                "Responsive • Same mission • Existing ISO • Exact successor");
            PublishProvisioningOwnerUpdate(
                "System-Servicing Recovery Ready",
                "EVBEDEX proved the Windows-required reboot, re-proved the accepted installation media, and is waiting for the owner.",
                $"{servicingResume.Reason} ISO={media.ManagedIsoPath}; LegacyLedgerBootProof={servicingResume.UsedLegacyLedgerBootProof}.",
                "PROVISION:SERVICING_RECOVERY:OWNER_GATE",
                EngineeringOutcome.Verified);
            return;
        }

        // Reached only when servicing recovery does not apply. Reconciling the governor is async
        // and may touch durable state.
        PreSetupRestartGovernorDecision governorResume =
            await _preSetupRestartGovernor.ReconcileStartupAsync().ConfigureAwait(true);

        if (governorResume.Disposition != PreSetupRestartGovernorDisposition.NotApplicable)
        {
            ShowProvisioningStage(ProvisioningStage.Provision);
            if (!_vaultOpen)
            {
                ToggleVault();
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            }

            // Unlike the other branches, this one keeps its own governor cursor and clears the
            // exact, servicing and final-install cursors.
            _pendingExactPreSetupResumeStepId = null;
            _pendingPreSetupRestartGovernorStepId = governorResume.ContinuationStepId;
            _pendingPreSetupServicingRecoveryStepId = null;
            _pendingPreSetupServicingRecoveryIsoPath = null;
            _pendingFinalInstallResumeStepId = null;
            _resumePreProvisionRestartOnNextRun = false;
            _evbedexPauseRequested = true;
            _evbedexPaused = true;

            // If the governor's continuation step fails validation, the hold is recorded durably
            // first. It is then presented as a Hold decision that reuses the governor's step id
            // and evidence but carries the validation failure as its reason.
            if (!TryValidatePreSetupRestartGovernorCursor(
                    governorResume.ContinuationStepId,
                    out string governorCursorFailure))
            {
                string cursorHold =
                    "Pre-Setup Restart Governor cursor validation failed. " + governorCursorFailure;
                await App.OperationalStateStore.RecordPreSetupRestartGovernorHoldAsync(
                    cursorHold).ConfigureAwait(true);
                ApplyPreSetupRestartGovernorPresentation(
                    PreSetupRestartGovernorDecision.Hold(
                        governorResume.ContinuationStepId,
                        cursorHold,
                        governorResume.Evidence));
                return;
            }

            ApplyPreSetupRestartGovernorPresentation(governorResume);
            return;
        }

        // The mission snapshot owns pre-Setup progress. Compute the exact accepted
        // predecessor from that durable cursor instead of trusting the coarse checkpoint.
        ProvisioningExactResumeDecision exactResume =
            ProvisioningExactResumePolicy.Evaluate(
                App.MissionEngine.Snapshot,
                state,
                OwnerExitTrustEvaluator.IsWindowsSetupCustodyActive(),
                true);

        // A resumable exact decision still needs an eligible boot-authority preflight. Otherwise
        // routing falls through to the final-install and coarse policies.
        if (exactResume.CanResume && App.StartupBootAuthorityPreflight.ReconciliationEligible)
        {
            ShowProvisioningStage(ProvisioningStage.Provision);
            if (!_vaultOpen)
            {
                ToggleVault();
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            }

            // Only the exact pre-Setup cursor is set, and the owner admits it through the enabled
            // ">" button. The governor cursor is not touched.
            _pendingExactPreSetupResumeStepId = exactResume.NextLegalSuccessorActionId;
            _pendingPreSetupServicingRecoveryStepId = null;
            _pendingPreSetupServicingRecoveryIsoPath = null;
            _pendingFinalInstallResumeStepId = null;
            _resumePreProvisionRestartOnNextRun = false;
            _evbedexPauseRequested = true;
            _evbedexPaused = true;
            ContinueStageButton.Tag = "Paused";
            ContinueStageButton.IsEnabled = true;
            ContinueStageButton.Content = ">";
            SetD2Status(
                "Provisioning Paused",
                $"Exact successor secured • {exactResume.NextLegalSuccessorActionId}",
                $"{exactResume.LastAcceptedPredecessorActionId} is the accepted predecessor. Click the EVBEDEX Engine > control to admit exactly {exactResume.NextLegalSuccessorActionId}; no earlier numbered action will replay.",
                "Responsive • Exact mission cursor + accepted bookmark rehydrated");
            PublishProvisioningOwnerUpdate(
                "Exact Provisioning Resume Ready",
                "EVBEDEX recovered the exact paused Provisioning boundary and is waiting for the owner.",
                exactResume.Reason,
                "PROVISION:EXACT_RESUME:OWNER_GATE",
                EngineeringOutcome.InProgress);
            return;
        }

        // The same snapshot instance feeds both the PR-2500 interruption check and the
        // final-install policy, so both see identical step and status values.
        EvbedexMissionSnapshot finalInstallSnapshot = App.MissionEngine.Snapshot;
        InterruptedPr2500RecoveryAssessment? finalInstallInterruptedRecovery = null;
        // An interruption assessment is needed only if resume is required, the current step is
        // PR-2500 (ignoring case), and the mission is Running or Paused.
        bool finalInstallInterruptedRecoveryRequired =
            state.ResumeRequired
            && string.Equals(
                finalInstallSnapshot.CurrentStepId,
                "PR-2500",
                StringComparison.OrdinalIgnoreCase)
            && finalInstallSnapshot.Status is EvbedexMissionStatus.Running
                or EvbedexMissionStatus.Paused;
        if (finalInstallInterruptedRecoveryRequired)
        {
            // The network isolation engine is created just for this assessment. It is measured
            // from the step's start time and, with CancellationToken.None, cannot be cancelled.
            var assessments = new NetworkIsolationEngine(App.OperationalStateStore);
            finalInstallInterruptedRecovery = await assessments
                .AssessInterruptedPr2500RecoveryAsync(
                    finalInstallSnapshot.StepStartedUtc,
                    System.Threading.CancellationToken.None)
                .ConfigureAwait(true);
        }

        _pendingInterruptedPr2500RecoverySafe =
            finalInstallInterruptedRecovery?.SafeToRetry == true;
        _pendingInterruptedPr2500RecoveryReason =
            finalInstallInterruptedRecovery?.Detail;

        // The assessment's safe-to-retry flag and detail feed the policy. A null assessment passes
        // false and null.
        ProvisioningFinalInstallResumeDecision finalInstallResume =
            ProvisioningFinalInstallResumePolicy.Evaluate(
                finalInstallSnapshot,
                state,
                true,
                finalInstallInterruptedRecovery?.SafeToRetry == true,
                finalInstallInterruptedRecovery?.Detail);

        // As with exact resume, a resumable decision is acted on only when the boot-authority
        // preflight is eligible.
        if (finalInstallResume.CanResume && App.StartupBootAuthorityPreflight.ReconciliationEligible)
        {
            ShowProvisioningStage(ProvisioningStage.Provision);
            if (!_vaultOpen)
            {
                ToggleVault();
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            }

            _pendingFinalInstallResumeStepId = finalInstallResume.NextLegalSuccessorActionId;
            _pendingExactPreSetupResumeStepId = null;
            _pendingPreSetupServicingRecoveryStepId = null;
            _pendingPreSetupServicingRecoveryIsoPath = null;
            _resumePreProvisionRestartOnNextRun = false;
            _evbedexPauseRequested = true;
            _evbedexPaused = true;
            ContinueStageButton.Tag = "Paused";
            ContinueStageButton.IsEnabled = true;
            ContinueStageButton.Content = ">";
            // Three wordings by priority: recovery of the interrupted current owner comes first,
            // then an explicit successor reconciliation, then a plain exact resume.
            SetD2Status(
                "Final Install Resume Ready",
                finalInstallResume.RecoverExistingCurrentOwner
                    ? $"Interrupted owner recoverable • {finalInstallResume.NextLegalSuccessorActionId}"
                    : $"Exact successor secured • {finalInstallResume.NextLegalSuccessorActionId}",
                finalInstallResume.RecoverExistingCurrentOwner
                ? $"{finalInstallResume.NextLegalSuccessorActionId} remains the durable Current owner. Present-tense evidence proves the interrupted attempt never crossed into physical adapter mutation. Select > to reacquire process custody for that same owner; no action is terminalized, skipped, or replayed."
                : finalInstallResume.NeedsSuccessorReconciliation
                ? $"{finalInstallResume.LastAcceptedPredecessorActionId} is accepted history from the documented pre-D1 road-end. Select > to explicitly reconcile and admit exactly {finalInstallResume.NextLegalSuccessorActionId}; no earlier numbered action will replay."
                : $"{finalInstallResume.LastAcceptedPredecessorActionId} is the accepted predecessor. Select > to resume exactly {finalInstallResume.NextLegalSuccessorActionId}; no earlier numbered action will replay.",
                "Responsive • Final-install authority preserved");
            PublishProvisioningOwnerUpdate(
                finalInstallResume.RecoverExistingCurrentOwner
                    ? "Final Install Current Owner Recovery Ready"
                    : "Final Install Resume Ready",
                finalInstallResume.RecoverExistingCurrentOwner
                    ? "EVBEDEX proved the interrupted PR-2500 attempt remained pre-disruption and is waiting for Owner re-entry of the same current action."
                    : "EVBEDEX recovered the accepted final-install boundary and is waiting for the owner.",
                finalInstallResume.Reason,
                "PROVISION:FINAL_INSTALL:OWNER_GATE",
                EngineeringOutcome.InProgress);
            return;
        }

        // This coarse decision was computed during app startup and is used only after every exact
        // policy above has declined.
        ProvisioningResumeDecision decision = App.StartupProvisioningResumeDecision;
        // With no coarse resume the method returns without changing the stage, vault or Continue
        // button.
        if (!decision.ResumeProvisioning)
        {
            return;
        }

        EvbedexMissionSnapshot missionSnapshot = App.MissionEngine.Snapshot;
        // All of these must hold: restart reconciliation is required, a pre-provision restart is
        // pending, the launch is fresh, no boot number is recorded for the restart request, and
        // the restart owner is not PR-0200. Only then does the PR-0190 handoff count as not yet
        // happened.
        if (decision.PreProvisionRestartReconciliationRequired
            && state.PreProvisionRestartRequired
            && IsFreshProvisionOwnerLaunch(missionSnapshot, state)
            && !state.PreProvisionRestartRequestedBootNumber.HasValue
            && !string.Equals(
                state.PreProvisionRestartOwnerActionId,
                "PR-0200",
                StringComparison.OrdinalIgnoreCase))
        {
            // The PR-0190 restart handoff has not occurred yet. Keep the governor idle.
            _pendingExactPreSetupResumeStepId = null;
            _pendingPreSetupRestartGovernorStepId = null;
            _pendingPreSetupServicingRecoveryStepId = null;
            _pendingPreSetupServicingRecoveryIsoPath = null;
            _pendingFinalInstallResumeStepId = null;
            _resumePreProvisionRestartOnNextRun = false;
            _evbedexPauseRequested = false;
            _evbedexPaused = false;
            // The stage switches to Provision without opening the vault, and both pause flags stay
            // false.
            ShowProvisioningStage(ProvisioningStage.Provision);
            return;
        }

        ShowProvisioningStage(ProvisioningStage.Provision);
        if (!_vaultOpen)
        {
            ToggleVault();
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        }

        if (decision.PreProvisionRestartReconciliationRequired)
        {
            // The restart reconciliation is deferred to the next run. The button state follows
            // from two flags, reboot observed and request armed (see the mapping below).
            _resumePreProvisionRestartOnNextRun = true;
            _pendingExactPreSetupResumeStepId = null;
            _pendingPreSetupServicingRecoveryStepId = null;
            _pendingPreSetupServicingRecoveryIsoPath = null;
            _pendingFinalInstallResumeStepId = null;
            _evbedexPauseRequested = false;
            _evbedexPaused = false;

            // Trace of the flags: reboot observed gives Tag Paused, enabled, ">". Neither observed
            // nor armed gives Paused, enabled, "SAVE WORK & RESTART". Armed but not yet observed
            // gives Hold, disabled, "RESTART PENDING".
            bool restartPending = !decision.PreProvisionPhysicalRebootObserved &&
                                  !decision.PreProvisionRestartRequestArmed;
            ContinueStageButton.Tag = decision.PreProvisionPhysicalRebootObserved || restartPending
                ? "Paused"
                : "Hold";
            ContinueStageButton.IsEnabled = decision.PreProvisionPhysicalRebootObserved || restartPending;
            ContinueStageButton.Content = decision.PreProvisionPhysicalRebootObserved
                ? ">"
                : restartPending ? "SAVE WORK & RESTART  ▶" : "RESTART PENDING";
            SetD2Status(
                decision.PreProvisionPhysicalRebootObserved ? "Post-Restart Verification" : "Restart Required",
                decision.PreProvisionPhysicalRebootObserved
                    ? "Restart verified • ready to continue"
                    : restartPending ? "Windows restart required before SyriLio can continue" : "Controlled Windows restart in progress",
                decision.PreProvisionPhysicalRebootObserved
                    ? "PR-0210 is ready. Select > to verify that Windows servicing is clear and continue to Tune-Up."
                    : restartPending
                        ? "PR-0190 verified that a restart is required. Save all current work, then select > to authorize PR-0200; SyriLio will resume automatically after Windows restarts."
                        : "PR-0200 has dispatched the controlled restart. PR-0210 will verify the later physical boot before Tune-Up is admitted.",
                decision.PreProvisionPhysicalRebootObserved
                    ? "Responsive • Later physical boot verified • Awaiting PR-0210"
                    : restartPending ? "Gentle pause • Owner save-work handoff" : "Protected • Waiting for later physical boot");
            return;
        }

        if (decision.PostProvisionAssuranceRequired)
        {
            // This may intentionally hand off across the required network-reset restart.
            bool networkResetIssued = App.OperationalStateStore.State.PostProvisionNetworkResetIssuedBootNumber.HasValue;
            SetD2Status(
                "Finishing Windows 11 Setup",
                networkResetIssued ? "Verifying network restart" : "Restoring your network",
                networkResetIssued
                    ? "Windows 11 is installed. EVBEDEX is verifying the required network-reset restart before restoring your previous connection."
                    : "Windows 11 is installed. EVBEDEX is giving Windows a brief chance to restore your previous connection automatically before changing anything.",
                "Responsive • Post-provision network recovery active");
            ProvisionStage.ShowPostProvisionProgress(
                networkResetIssued ? 55 : 10,
                networkResetIssued ? "VERIFYING NETWORK RESTART" : "RESTORING YOUR NETWORK",
                networkResetIssued
                    ? "Windows 11 is ready. EVBEDEX is verifying the restart that completed the network reset."
                    : "Windows 11 is ready. EVBEDEX is checking whether your previous network connection returns automatically.",
                "✓ Windows 11 installation verified",
                networkResetIssued ? "• Verifying the network-reset restart" : "• Letting Windows networking settle briefly",
                networkResetIssued ? "○ Restore and verify your previous connection" : "○ Restart only if Windows still needs it",
                "No action is required. SyriLio will continue automatically and will tell you before Windows restarts.");
            // The button is disabled and the dispatcher yields, so the finishing UI renders before
            // the recovery work starts.
            ContinueStageButton.Content = "FINISHING…";
            ContinueStageButton.IsEnabled = false;
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            await RunPostProvisionNetworkRecoveryAsync().ConfigureAwait(true);
            return;
        }

        // Old coarse post-restart labels must not launch the first action of a mission.
        // Exact resume is explicit, bookmark-aware, and refuses to guess an entry point.
        _pendingExactPreSetupResumeStepId = null;
        // This fallback clears every resume cursor except the governor's, leaves the engine
        // unpaused, and disables the Continue button. The owner therefore cannot start any action
        // from this hold.
        _pendingPreSetupServicingRecoveryStepId = null;
        _pendingPreSetupServicingRecoveryIsoPath = null;
        _pendingFinalInstallResumeStepId = null;
        _resumePreProvisionRestartOnNextRun = false;
        _evbedexPauseRequested = false;
        _evbedexPaused = false;
        ContinueStageButton.Tag = "Hold";
        ContinueStageButton.IsEnabled = false;
        ContinueStageButton.Content = "EXACT RESUME HOLD";
        SetD2Status(
            "Provisioning Resume Hold",
            "No qualified exact pre-Setup successor",
            exactResume.Reason + " The previous coarse resume path is disabled; reconciliation must establish an exact safe successor before Owner admission.",
            "Protected • No numbered skip/replay permitted");
        PublishProvisioningOwnerUpdate(
            "Provisioning Resume Held",
            "EVBEDEX preserved the unfinished mission but did not guess where to resume.",
            exactResume.Reason + " Coarse checkpoint resume is superseded by the exact Mission Engine cursor contract.",
            "PROVISION:EXACT_RESUME:HOLD",
            EngineeringOutcome.InProgress);
    }
}
