/*
 * Runs the post-provision driver assurance sequence and handles the main window's shell behaviour.
 * The driver sequence moves through a fixed chain of steps: admission, inventory, decision,
 * install and independent verification. Before the events of each step it records that step in
 * App.OperationalStateStore and publishes started and verified engineering events, so a later run
 * resumes from the stored step and a failure is attributed to the step that was active. Window
 * handlers hook the Win32 message loop to clamp maximized bounds and react to device changes, set
 * the taskbar icon, and detach timers and subscriptions on close. Layout code collapses columns at
 * width breakpoints and splits telemetry rows, while module buttons share Tag-based hover and
 * selection state and swap the workspace view.
 */
using Microsoft.Win32;
using SyriLio.Platform.Diagnostics;
using SyriLio.Platform.Engines;
using SyriLio.Platform.Engines.InstrumentationDiscovery;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.EventArchitecture.Interpretation;
using SyriLio.Platform.Engines.Provisioning;
using SyriLio.Platform.Engines.Updater;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Views;
using SyriLio.Platform.Views.Modules;
using SyriLio.Platform.Evbedex.Continuity;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace SyriLio.Platform
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Drives the whole driver lane from the stored operational state. The admission events run
        /// only while the stored flag says admission has not started. A stored "VERIFIED" step
        /// short-circuits to the verified view without touching the engine. Otherwise one plan from
        /// the engine flows through inventory, install and verification in that order. Each step is
        /// recorded before its events, so the catch block can resolve which step was active. Every
        /// exception ends in the held state with the continue button disabled, including the
        /// deliberate ones for unmatched devices and failed verification.
        /// </summary>
        private async Task RunPostProvisionDriverAssuranceAsync()
        {
            // The engine is built on the same store the method records steps into, and the plan it
            // returns below is passed back to InstallAsync and VerifyAsync.
            PostProvisionDriverAssuranceEngine engine = new PostProvisionDriverAssuranceEngine(App.OperationalStateStore);
            // A snapshot that can go stale once steps are recorded; it is re-read after admission
            // and not used again after the early checks.
            EvbedexOperationalState runtime = App.OperationalStateStore.State;
            try
            {
                if (!runtime.PostProvisionDriverAssuranceStarted)
                {
                    PublishPostProvisionMissionEvent(
                        PostProvisionMissionCatalog.DriverAssurance,
                        "Post-Provision Driver Assurance",
                        SystoryLifecycleState.Started,
                        EngineeringOutcome.Started,
                        "NetworkRestored",
                        "DriverAssuranceAdmitted",
                        "PR-9120 is verified; PR-9200 admitted Driver Assurance as the sole post-provision owner.");

                    // Records inventory as the current step before the admission verified event,
                    // so a failure from here on resolves to inventory rather than to admission.
                    await App.OperationalStateStore.RecordPostProvisionDriverStepAsync(
                        PostProvisionMissionCatalog.DriverInventory.StepId,
                        "Driver Assurance admitted; inventory is next.");

                    PublishPostProvisionMissionEvent(
                        PostProvisionMissionCatalog.DriverAssurance,
                        "Post-Provision Driver Assurance",
                        SystoryLifecycleState.Verified,
                        EngineeringOutcome.Verified,
                        "DriverAssuranceAdmitted",
                        "DriverInventoryEligible",
                        "Family boundary verified. PR-9205 is the only admitted child; PR-9300 remains blocked.");

                    // State is read again so the VERIFIED check below sees what the store now
                    // holds instead of the snapshot taken before the step was recorded.
                    runtime = App.OperationalStateStore.State;
                }

                // "VERIFIED" is the marker written at the end of a successful pass; matching it
                // returns early so a verified machine is never re-inventoried or reinstalled, and
                // the button stays disabled.
                if (runtime.PostProvisionDriverStepId == "VERIFIED")
                {
                    RenderPostProvisionWorkspace(
                        PostProvisionMissionCatalog.WindowsUpdate,
                        PostProvisionMissionCatalog.DriverVerification.StepId,
                        null,
                        "Driver Assurance is independently verified. PR-9300 is now eligible, but no Windows Update work is implemented in this pass.");

                    SetD2Status(
                        "Post-Provision Assurance",
                        "Driver Assurance verified",
                        "PR-9220 independently verified driver health. Windows Update is now eligible for the following governed pass.",
                        "Responsive • Driver Assurance verified • Update family gated for next pass");

                    ContinueStageButton.Content = "DRIVERS VERIFIED";
                    ContinueStageButton.IsEnabled = false;
                    return;
                }

                // ResolveCurrent derives the current step from stored state, so a resumed run
                // shows the step it stopped at, with Windows Update shown as the reserved next
                // boundary.
                RenderPostProvisionWorkspace(
                    PostProvisionMissionCatalog.ResolveCurrent(runtime),
                    PostProvisionMissionCatalog.NetworkRestored.StepId,
                    PostProvisionMissionCatalog.WindowsUpdate,
                    "Driver Assurance is reconciling live Windows 11 device state against ADE/DDI evidence and secured Driver Vault assets.");

                PublishPostProvisionMissionEvent(
                    PostProvisionMissionCatalog.DriverInventory,
                    "Post-Provision Driver Inventory",
                    SystoryLifecycleState.Started,
                    EngineeringOutcome.Started,
                    "DriverInventoryEligible",
                    "DriverInventoryInProgress",
                    "Enumerating live post-Windows-11 PnP and signed-driver state.");

                // Each button caption is set just before the awaited engine call, so the user sees
                // the phase that is in progress while the call runs.
                ContinueStageButton.Content = "DRIVER INVENTORY";
                // The plan carries Evidence, Attention, AdmittedInfPaths, InstallRequired and
                // UnresolvedWithoutPackage, which drive every decision and message below.
                PostProvisionDriverPlan plan = await engine.InventoryAndReconcileAsync();
                // Evidence entries are joined with " | ": for example, ["A", "B"] becomes "A | B",
                // and an empty list gives an empty string.
                string planEvidence = string.Join(" | ", plan.Evidence);

                PublishPostProvisionMissionEvent(
                    PostProvisionMissionCatalog.DriverInventory,
                    "Post-Provision Driver Inventory",
                    SystoryLifecycleState.Verified,
                    EngineeringOutcome.Verified,
                    "DriverInventoryInProgress",
                    "DriverInventoryVerified",
                    planEvidence);

                // The decision step is recorded before the decision events and before the
                // unmatched-package check, so a throw from that check is attributed to the
                // decision step.
                await App.OperationalStateStore.RecordPostProvisionDriverStepAsync(
                    PostProvisionMissionCatalog.DriverDecision.StepId,
                    planEvidence);

                PublishPostProvisionMissionEvent(
                    PostProvisionMissionCatalog.DriverDecision,
                    "Post-Provision Driver Decision",
                    SystoryLifecycleState.Started,
                    EngineeringOutcome.Started,
                    "DriverInventoryVerified",
                    "DriverReconciliationInProgress",
                    "Comparing live problem devices against secured Driver Vault INF hardware identities. Package presence alone does not authorize installation.");

                // Devices needing attention without a matching vault package stop the lane here,
                // before anything is recorded for install or any install is attempted.
                if (plan.UnresolvedWithoutPackage)
                {
                    throw new InvalidOperationException($"PR-9210 found {plan.Attention.Count} device(s) requiring attention but no matching secured Driver Vault package. No install was admitted.");
                }

                // The resulting state text branches on InstallRequired, so the event log tells an
                // admitted install apart from a no-op.
                PublishPostProvisionMissionEvent(
                    PostProvisionMissionCatalog.DriverDecision,
                    "Post-Provision Driver Decision",
                    SystoryLifecycleState.Verified,
                    EngineeringOutcome.Verified,
                    "DriverReconciliationInProgress",
                    plan.InstallRequired ? "ControlledDriverInstallAdmitted" : "NoDriverInstallRequired",
                    $"Attention={plan.Attention.Count}; AdmittedPackages={plan.AdmittedInfPaths.Count}. Minimum required action determined from live evidence.");

                // The install step is recorded even when no install is required; InstallAsync
                // still runs, and an empty result is reported as "no installation".
                await App.OperationalStateStore.RecordPostProvisionDriverStepAsync(PostProvisionMissionCatalog.DriverInstall.StepId, $"AdmittedPackages={plan.AdmittedInfPaths.Count}");

                PublishPostProvisionMissionEvent(
                    PostProvisionMissionCatalog.DriverInstall,
                    "Post-Provision Driver Install",
                    SystoryLifecycleState.Started,
                    EngineeringOutcome.Started,
                    "DriverDecisionVerified",
                    plan.InstallRequired ? "DriverInstallInProgress" : "NoInstallRequired",
                    plan.InstallRequired
                        ? $"Installing {plan.AdmittedInfPaths.Count} evidence-matched secured driver package(s) in serialized order."
                        : "Live driver state requires no package installation; the install step is proving a no-op rather than reinstalling existing drivers.");

                ContinueStageButton.Content = plan.InstallRequired ? "INSTALLING DRIVERS" : "DRIVERS HEALTHY";
                // The returned list feeds both the verified event and the recorded evidence; a
                // count of zero selects the "No installation" wording in both.
                IReadOnlyList<string> installed = await engine.InstallAsync(plan);

                PublishPostProvisionMissionEvent(
                    PostProvisionMissionCatalog.DriverInstall,
                    "Post-Provision Driver Install",
                    SystoryLifecycleState.Verified,
                    EngineeringOutcome.Verified,
                    "DriverInstallInProgress",
                    "DriverInstallVerified",
                    installed.Count == 0 ? "No installation was required." : string.Join(" | ", installed));

                await App.OperationalStateStore.RecordPostProvisionDriverStepAsync(PostProvisionMissionCatalog.DriverVerification.StepId, installed.Count == 0 ? "No installation required." : string.Join(" | ", installed));

                PublishPostProvisionMissionEvent(
                    PostProvisionMissionCatalog.DriverVerification,
                    "Post-Provision Driver Verification",
                    SystoryLifecycleState.Started,
                    EngineeringOutcome.Started,
                    "DriverInstallVerified",
                    "IndependentDriverVerificationInProgress",
                    "Re-enumerating live PnP and signed-driver state independently after the decision/install lane.");

                ContinueStageButton.Content = "VERIFYING DRIVERS";
                (bool verified, IReadOnlyList<PostProvisionDriverDevice> unresolved, string summary) = await engine.VerifyAsync(plan);
                // When verification fails, the stored step is still the verification step, so the
                // catch block attributes the failure to it; the message includes the unresolved
                // count and the summary.
                if (!verified)
                {
                    throw new InvalidOperationException($"PR-9220 verification found {unresolved.Count} unresolved target device(s). {summary}");
                }

                PublishPostProvisionMissionEvent(
                    PostProvisionMissionCatalog.DriverVerification,
                    "Post-Provision Driver Verification",
                    SystoryLifecycleState.Verified,
                    EngineeringOutcome.Verified,
                    "IndependentDriverVerificationInProgress",
                    "DriverAssuranceVerified",
                    summary);

                // Writes the terminal marker that makes the next call take the early verified
                // return.
                await App.OperationalStateStore.RecordPostProvisionDriverStepAsync("VERIFIED", summary);

                SetD2Status(
                    "Post-Provision Assurance",
                    "Driver Assurance verified",
                    $"{PostProvisionMissionCatalog.DriverVerification.StepId} verified live driver health. PR-9300 may now become eligible; this pass will not self-admit Windows Update.",
                    "Responsive • Driver Assurance verified • Serialized handoff complete");

                // Calls ShowProvisioningActivity directly instead of RenderPostProvisionWorkspace,
                // so this final panel is written even when the Provision stage is not the active
                // stage.
                ProvisionStage.ShowProvisioningActivity(
                    "POST-PROVISION • DRIVER ASSURANCE VERIFIED",
                    "EVBEDEX has verified this machine's Windows 11 provisioning and post-provision driver health.",
                    "✓ Last verified: " + PostProvisionMissionCatalog.DriverVerification.StepId,
                    "• No post-provision task is currently admitted",
                    "○ Eligible next family: " + PostProvisionMissionCatalog.WindowsUpdate.StepId,
                    "Windows Update is reserved for the following governed pass and has not executed. Earlier provisioning work is durably locked against replay.");

                ContinueStageButton.Content = "DRIVERS VERIFIED";
                ContinueStageButton.IsEnabled = false;
            }
            catch (Exception ex)
            {
                // Reads the store fresh rather than the local snapshot, so the failed identity
                // reflects the last step recorded before the exception.
                EvbedexMissionStepIdentity failed = PostProvisionMissionCatalog.ResolveCurrent(App.OperationalStateStore.State);
                // The title is chosen by matching the failed step ID against the four driver step
                // IDs; any other ID, such as the admission step, gets the generic assurance title.
                PublishPostProvisionMissionEvent(
                    failed,
                    failed.StepId switch
                    {
                        "PR-9205" => "Post-Provision Driver Inventory",
                        "PR-9210" => "Post-Provision Driver Decision",
                        "PR-9215" => "Post-Provision Driver Install",
                        "PR-9220" => "Post-Provision Driver Verification",
                        _ => "Post-Provision Driver Assurance"
                    },
                    SystoryLifecycleState.Failed,
                    EngineeringOutcome.Failed,
                    "DriverStepActive",
                    "DriverAssuranceHeld",
                    ex.ToString());
                // The status line includes only ex.Message, while the full ex.ToString() goes into
                // the event evidence above.
                SetD2Status(
                    "Post-Provision Assurance",
                    "Driver Assurance requires attention",
                    $"{failed.StepId} is holding the runway. EVBEDEX did not admit Windows Update. {ex.Message}",
                    "Attention • Driver Assurance held • No successor admitted");
                // The workspace is rendered at the failed step with Windows Update as the blocked
                // next boundary; this does nothing unless the Provision stage is active.
                RenderPostProvisionWorkspace(
                    failed,
                    PostProvisionMissionCatalog.NetworkRestored.StepId,
                    PostProvisionMissionCatalog.WindowsUpdate,
                    "Driver Assurance stopped truthfully at the failing PR-92xx address. No later post-provision work was admitted.");
                // The button is disabled, so the held state cannot be retried from this control.
                ContinueStageButton.Content = "DRIVER CHECK";
                ContinueStageButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Writes the six activity lines only while the Provision stage is active, otherwise it
        /// returns without changing anything. The header is "POST-PROVISION • " plus the step name
        /// in upper case: a StepName of "Driver Inventory" gives "POST-PROVISION • DRIVER
        /// INVENTORY". When next is null, a blocked-successor line replaces the next boundary line.
        /// </summary>
        private void RenderPostProvisionWorkspace(EvbedexMissionStepIdentity current, string lastCompletedStepId, EvbedexMissionStepIdentity? next, string stateLine)
        {
            if (_activeProvisioningStage != ProvisioningStage.Provision)
            {
                return;
            }

            ProvisionStage.ShowProvisioningActivity(
                $"POST-PROVISION • {current.StepName}".ToUpperInvariant(),
                $"EVBEDEX is governing {current.SegmentId} as the only admitted post-provision mission family.",
                "✓ Last verified: " + lastCompletedStepId,
                "• Current owner: " + current.StepId,
                next is null ? "○ Successor remains blocked until this family verifies" : "○ Next reserved boundary: " + next.StepId,
                stateLine);
        }

        /// <summary>
        /// Maps one step transition onto an EngineeringEvent on the shared bus. Step IDs that start
        /// with "PR-92" are classed as HostUiEvidence/Operation, and all others as
        /// PrivacyAction/CleanupCommit. Severity is Error for a Failed outcome, Verified for a
        /// Verified lifecycle, and Information otherwise, so Started events are informational. The
        /// evidence string is repeated in Evidence, Details and EngineeringNarrative.
        /// MatrixNarrative upper-cases the lifecycle, giving for example "POST:&lt;id&gt;:VERIFIED
        /// Prev=A Next=B". Confidence is always 1.0.
        /// </summary>
        private static void PublishPostProvisionMissionEvent(
            EvbedexMissionStepIdentity step,
            string title,
            SystoryLifecycleState lifecycle,
            EngineeringOutcome outcome,
            string previousState,
            string resultingState,
            string evidence)
            => EngineeringEventBus.Instance.Publish(new EngineeringEvent
            {
                ActionId = step.StepId,
                Engine = step.StepId.StartsWith("PR-92", StringComparison.Ordinal) ? EngineeringEngine.HostUiEvidence : EngineeringEngine.PrivacyAction,
                Category = step.StepId.StartsWith("PR-92", StringComparison.Ordinal) ? EngineeringCategory.Operation : EngineeringCategory.CleanupCommit,
                Severity = outcome == EngineeringOutcome.Failed ? EngineeringSeverity.Error : lifecycle == SystoryLifecycleState.Verified ? EngineeringSeverity.Verified : EngineeringSeverity.Information,
                Outcome = outcome,
                Lifecycle = lifecycle,
                Action = step.StepName,
                Target = "Provisioning Manager / " + step.SegmentId,
                PreviousState = previousState,
                ResultingState = resultingState,
                Evidence = evidence,
                Title = title,
                OwnerNarrative = outcome == EngineeringOutcome.Failed ? "EVBEDEX stopped the post-provision sequence before admitting the next task." : "EVBEDEX is governing " + step.StepName.ToLowerInvariant() + " in sequence.",
                EngineeringNarrative = $"Step={step.StepId}; Segment={step.SegmentId}; Lifecycle={lifecycle}; {evidence}",
                MatrixNarrative = $"POST:{step.StepId}:{lifecycle.ToString().ToUpperInvariant()} Prev={previousState} Next={resultingState}",
                Details = evidence,
                Confidence = 1.0
            });

        /// <summary>
        /// The HWND first exists at this point. The hook is added before the window is maximized,
        /// so the WM_GETMINMAXINFO sent by maximizing is already clamped by ApplyWindowTrackBounds.
        /// </summary>
        private void MainWindow_SourceInitialized(object? sender, EventArgs e)
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            _windowSource = HwndSource.FromHwnd(handle);
            // If no HwndSource is found, no hook is installed, and max bounds and device-change
            // handling are then skipped.
            _windowSource?.AddHook(WindowProc);
            ApplyNativeTaskbarIcon(handle);
            WindowState = WindowState.Maximized;
            ApplyWindowStateVisuals();
        }

        /// <summary>
        /// Closing is cancelled unless the application itself is exiting, and the cockpit is hidden
        /// through the resident host instead. If ResidentHost is null, the close is still cancelled
        /// and the window stays visible.
        /// </summary>
        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (App.IsApplicationExitRequested)
            {
                return;
            }

            e.Cancel = true;
            App.ResidentHost?.HideCockpit();
        }

        /// <summary>
        /// Stops every timer and detaches every handler from application-wide services and the
        /// event bus, so those long-lived objects stop calling into a closed window. The message
        /// hook is removed before its source is cleared, and the cached icon is disposed.
        /// </summary>
        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            _provisioningTelemetryHeartbeat.Stop();
            _provisioningTelemetryHeartbeat.Tick -= ProvisioningTelemetryHeartbeat_Tick;
            _powerTruthTimer.Stop();
            _powerTruthTimer.Tick -= PowerTruthTimer_Tick;
            _ownerTrustRealityTimer.Stop();
            _ownerTrustRealityTimer.Tick -= OwnerTrustRealityTimer_Tick;
            _evbedexDiagnosticsTimer.Stop();
            _evbedexDiagnosticsTimer.Tick -= EvbedexDiagnosticsTimer_Tick;
            App.TelemetryHub.SnapshotUpdated -= TelemetryHub_SnapshotUpdated;
            App.InstrumentationService.DiscoveryCompleted -= InstrumentationService_DiscoveryCompleted;
            _engineeringEventRouter.InterpretationReady -= EngineeringEventRouter_InterpretationReady;
            EngineeringEventBus.Instance.Unsubscribe(SetupProgressEventReceived);
            App.UpdaterEngine.AvailabilityChanged -= UpdaterEngine_AvailabilityChanged;
            _windowSource?.RemoveHook(WindowProc);
            _windowSource = null;
            _windowTaskbarIcon?.Dispose();
            _windowTaskbarIcon = null;
        }

        /// <summary>
        /// Safe to call from any thread: off the UI thread it re-posts itself at Background
        /// priority. It does nothing until the window has an HWND.
        /// </summary>
        internal void ReassertNativeTaskbarIcon()
        {
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ReassertNativeTaskbarIcon));
                return;
            }

            IntPtr handle = new WindowInteropHelper(this).Handle;
            if (handle != IntPtr.Zero)
            {
                ApplyNativeTaskbarIcon(handle);
            }
        }

        /// <summary>
        /// On first success it caches a clone of the executable's associated icon; the clone is
        /// needed because the extracted icon is disposed when the using block ends. If the path is
        /// missing or no icon is extracted, the cache stays null and a later call tries again.
        /// Exceptions are swallowed, so icon problems never surface.
        /// </summary>
        private void ApplyNativeTaskbarIcon(IntPtr handle)
        {
            try
            {
                if (_windowTaskbarIcon is null)
                {
                    string? executablePath = Environment.ProcessPath;
                    if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
                    {
                        return;
                    }

                    using (System.Drawing.Icon? extractedIcon = System.Drawing.Icon.ExtractAssociatedIcon(executablePath))
                    {
                        if (extractedIcon is null)
                        {
                            return;
                        }

                        _windowTaskbarIcon = (System.Drawing.Icon)extractedIcon.Clone();
                    }
                }

                // Win32 treats a WM_SETICON wParam of 1 as the big icon and 0 as the small icon,
                // so both the taskbar and the caption get the same handle.
                SendMessage(handle, WmSetIcon, new IntPtr(1), _windowTaskbarIcon.Handle);
                SendMessage(handle, WmSetIcon, new IntPtr(0), _windowTaskbarIcon.Handle);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only WM_GETMINMAXINFO is marked handled. Device-change messages pass on to default
        /// handling and trigger a drive refresh only for arrival and complete-removal events. The
        /// return value is always zero.
        /// </summary>
        private IntPtr WindowProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (message == WmGetMinMaxInfo)
            {
                ApplyWindowTrackBounds(hwnd, lParam);
                handled = true;
            }
            else if (message == WmDeviceChange)
            {
                int eventCode = wParam.ToInt32();
                if (eventCode == DbtDeviceArrival || eventCode == DbtDeviceRemoveComplete)
                {
                    ScheduleDriveStateRefresh();
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Rewrites the MINMAXINFO that lParam points to. The maximized position is the work area's
        /// offset from the monitor origin and the maximized size is the work-area size, so a
        /// maximized window leaves the taskbar visible. For example, a 1920x1080 monitor with a 40
        /// px bottom taskbar has a work area of 0,0 to 1920,1040, which gives position 0,0 and size
        /// 1920x1040.
        /// </summary>
        private void ApplyWindowTrackBounds(IntPtr hwnd, IntPtr lParam)
        {
            MinMaxInfo minMaxInfo = Marshal.PtrToStructure<MinMaxInfo>(lParam);
            IntPtr monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
            if (monitor != IntPtr.Zero)
            {
                // Win32 requires the structure's size field to be set before GetMonitorInfo will
                // fill it; if the call fails, only the minimum track size is changed.
                MonitorInfo info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                if (GetMonitorInfo(monitor, ref info))
                {
                    NativeRect workArea = info.WorkArea;
                    NativeRect monitorArea = info.MonitorArea;
                    minMaxInfo.MaxPosition.X = workArea.Left - monitorArea.Left;
                    minMaxInfo.MaxPosition.Y = workArea.Top - monitorArea.Top;
                    minMaxInfo.MaxSize.X = workArea.Right - workArea.Left;
                    minMaxInfo.MaxSize.Y = workArea.Bottom - workArea.Top;
                    minMaxInfo.MaxTrackSize = minMaxInfo.MaxSize;
                }
            }

            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // MinWidth is in device-independent units, so it is scaled to physical pixels and
            // rounded up, with a floor of 1: a MinWidth of 1000 at a DPI scale of 1.5 gives 1500.
            minMaxInfo.MinTrackSize.X = Math.Max(1, (int)Math.Ceiling(MinWidth * dpi.DpiScaleX));
            minMaxInfo.MinTrackSize.Y = Math.Max(1, (int)Math.Ceiling(MinHeight * dpi.DpiScaleY));
            // Copies the edited structure back into the caller's buffer, which is how Windows
            // receives the new limits.
            Marshal.StructureToPtr(minMaxInfo, lParam, true);
        }

        /// <summary>
        /// Responsive columns are applied immediately, while the row split is deferred until layout
        /// has produced new heights.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyResponsiveLayout(e.NewSize.Width);
            QueueTelemetryChassisLock();
        }

        /// <summary>
        /// The flag collapses bursts of size changes into one queued callback, which is skipped
        /// before the window loads. Loaded priority runs after the layout pass, so ActualHeight is
        /// current when the rows are split.
        /// </summary>
        private void QueueTelemetryChassisLock()
        {
            if (_telemetryChassisLockQueued || !IsLoaded)
            {
                return;
            }

            _telemetryChassisLockQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                _telemetryChassisLockQueued = false;
                LockTelemetryChassisRows();
            }));
        }

        /// <summary>
        /// Splits the telemetry region's floored height into two pixel rows, with any odd pixel
        /// going to the bottom: 801.6 floors to 801, giving a top of 400 and a bottom of 401.
        /// MinHeight is cleared first so earlier minimums cannot override the split. It does
        /// nothing when the region is hidden or has no height.
        /// </summary>
        private void LockTelemetryChassisRows()
        {
            if (TelemetryRegion.Visibility != Visibility.Visible)
            {
                return;
            }

            double totalHeight = Math.Floor(TelemetryRegion.ActualHeight);
            if (totalHeight <= 0d)
            {
                return;
            }

            double topHeight = Math.Floor(totalHeight / 2d);
            double bottomHeight = totalHeight - topHeight;

            C3TelemetryRow.MinHeight = 0d;
            D3InterpretationRow.MinHeight = 0d;
            C3TelemetryRow.Height = new GridLength(topHeight, GridUnitType.Pixel);
            D3InterpretationRow.Height = new GridLength(bottomHeight, GridUnitType.Pixel);
        }

        /// <summary>
        /// A maximized window always shows all three columns; collapsing only happens in windowed
        /// mode below the breakpoints. With all columns visible the star ratios are 22/18/60. With
        /// telemetry collapsed they become 0/24/76. In workspace-only mode the mission column is
        /// zero and the workspace takes 1*. Minimum widths of 300, 220 and 480 are released to 0
        /// whenever the matching column is collapsed, so a hidden column cannot hold space.
        /// </summary>
        private void ApplyResponsiveLayout(double windowWidth)
        {
            bool windowed = WindowState != WindowState.Maximized;
            bool workspaceOnly = windowed && windowWidth < WorkspaceOnlyBreakpoint;
            bool telemetryCollapsed = windowed && windowWidth < TelemetryCollapseBreakpoint;

            TelemetryRegion.Visibility = telemetryCollapsed ? Visibility.Collapsed : Visibility.Visible;
            TelemetryColumn.MinWidth = telemetryCollapsed ? 0 : 300;
            TelemetryColumn.Width = telemetryCollapsed
                ? new GridLength(0, GridUnitType.Pixel)
                : new GridLength(22, GridUnitType.Star);

            MissionRegion.Visibility = workspaceOnly ? Visibility.Collapsed : Visibility.Visible;
            MissionColumn.MinWidth = workspaceOnly ? 0 : 220;
            MissionColumn.Width = workspaceOnly
                ? new GridLength(0, GridUnitType.Pixel)
                : new GridLength(telemetryCollapsed ? 24 : 18, GridUnitType.Star);

            WorkspaceColumn.MinWidth = workspaceOnly ? 0 : 480;
            WorkspaceColumn.Width = workspaceOnly
                ? new GridLength(1, GridUnitType.Star)
                : new GridLength(telemetryCollapsed ? 76 : 60, GridUnitType.Star);

            // The subtitle is hidden only in workspace-only mode; its text is set elsewhere by
            // UpdateA2ModuleIdentity.
            HeaderSubtitle.Visibility = workspaceOnly ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Only Buttons whose CommandParameter is a string take part in hover; any other sender is
        /// ignored.
        /// </summary>
        private void ModuleSurface_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Button { CommandParameter: string moduleName })
            {
                SetModulePairHover(moduleName, true);
            }
        }

        private void ModuleSurface_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Button { CommandParameter: string moduleName })
            {
                SetModulePairHover(moduleName, false);
            }
        }

        /// <summary>
        /// _selectedModule is set before ApplyModuleSelection because SetModulePairHover compares
        /// against it to keep the "Selected" tag.
        /// </summary>
        private void ModuleSurface_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { CommandParameter: string moduleName })
            {
                _selectedModule = moduleName;
                ApplyModuleSelection(moduleName);
                LoadSelectedModule(moduleName);
            }
        }

        /// <summary>
        /// Provisioning Manager uses the built-in ready view and clears the host. Each other known
        /// name creates a new view on every call, replacing the host content. An unknown name
        /// leaves both the host and the ready view collapsed, so the workspace shows nothing.
        /// </summary>
        private void LoadSelectedModule(string moduleName)
        {
            if (moduleName == "Provisioning Manager")
            {
                ModuleWorkspaceHost.Content = null;
                ModuleWorkspaceHost.Visibility = Visibility.Collapsed;
                WorkspaceReadyView.Visibility = Visibility.Visible;
                return;
            }

            ModuleWorkspaceHost.Content = moduleName switch
            {
                "Privacy Manager" => new PrivacyManagerView(),
                "Partition Mapper" => new PartitionMapperView(),
                "Personal Manager" => new PersonalManagerView(),
                "Process Manager" => new ProcessManagerView(),
                "Performance Manager" => new PerformanceManagerView(),
                "Phone Manager" => new PhoneManagerView(),
                "Private Messenger" => new PrivateMessengerView(),
                "EVBEDEX" => new SyriLio.Platform.Views.Modules.EvbedexView(),
                _ => null
            };

            WorkspaceReadyView.Visibility = Visibility.Collapsed;
            ModuleWorkspaceHost.Visibility = ModuleWorkspaceHost.Content == null
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// A selected module keeps "Selected" whether or not it is hovered; otherwise the tag is
        /// "PairHover" while hovered and null after. The icon and label buttons always get the same
        /// tag. Names without a button pair are ignored.
        /// </summary>
        private void SetModulePairHover(string moduleName, bool isHovered)
        {
            var pair = GetModulePair(moduleName);
            if (pair.Icon is null || pair.Label is null)
            {
                return;
            }

            string? status = string.Equals(moduleName, _selectedModule, StringComparison.Ordinal)
                ? "Selected"
                : (isHovered ? "PairHover" : null);
            pair.Icon.Tag = status;
            pair.Label.Tag = status;
        }

        /// <summary>
        /// Updates the header, then restyles the eight listed pairs. "EVBEDEX" is not in the list
        /// and has no pair, so selecting it clears every pair's tag. Passing selected as the hover
        /// flag gives the chosen pair "Selected" (when it matches _selectedModule) and sets the
        /// others to null.
        /// </summary>
        private void ApplyModuleSelection(string moduleName)
        {
            UpdateA2ModuleIdentity(moduleName);

            foreach (string candidate in new[]
            {
                "Provisioning Manager",
                "Privacy Manager",
                "Partition Mapper",
                "Personal Manager",
                "Process Manager",
                "Performance Manager",
                "Private Messenger",
                "Phone Manager"
            })
            {
                var pair = GetModulePair(candidate);
                if (pair.Icon is null || pair.Label is null)
                {
                    continue;
                }

                bool selected = string.Equals(candidate, moduleName, StringComparison.Ordinal);
                pair.Icon.Tag = selected ? "Selected" : null;
                pair.Label.Tag = selected ? "Selected" : null;
                SetModulePairHover(candidate, selected);
            }
        }

        /// <summary>
        /// Known names map to a fixed title and subtitle; any other name is upper-cased with a
        /// generic subtitle, so "Foo" shows as "FOO".
        /// </summary>
        private void UpdateA2ModuleIdentity(string moduleName)
        {
            (string title, string subtitle) = moduleName switch
            {
                "Provisioning Manager" => ("PROVISIONING MANAGER", "Upgrade, Migrate, and Provision with Confidence"),
                "Privacy Manager" => ("PRIVACY MANAGER", "Control Windows privacy with clear, reversible choices"),
                "Partition Mapper" => ("PARTITION MAPPER", "Understand disks, partitions, boot state, and storage health"),
                "Personal Manager" => ("PERSONAL MANAGER", "Organize and protect the owner's personal computing environment"),
                "Process Manager" => ("PROCESS MANAGER", "See what is running and why it matters"),
                "Performance Manager" => ("PERFORMANCE MANAGER", "Measure system performance against verified hardware truth"),
                "Private Messenger" => ("PRIVATE MESSENGER", "Private communication built around owner control"),
                "Phone Manager" => ("PHONE MANAGER", "Bring phone and PC workflows into one governed workspace"),
                "EVBEDEX" => ("EVBEDEX", "Zoned Addressable Compute Construct"),
                _ => (moduleName.ToUpperInvariant(), "SyriLio module workspace")
            };

            HeaderTitle.Text = title;
            HeaderSubtitle.Text = subtitle;
        }

        /// <summary>
        /// Returns the icon and label buttons for a module; an unknown name returns (null, null),
        /// which every caller checks and skips.
        /// </summary>
        private (Button? Icon, Button? Label) GetModulePair(string moduleName)
        {
            return moduleName switch
            {
                "Provisioning Manager" => (ProvisioningIconButton, ProvisioningLabelButton),
                "Privacy Manager" => (PrivacyIconButton, PrivacyLabelButton),
                "Partition Mapper" => (PartitionIconButton, PartitionLabelButton),
                "Personal Manager" => (PersonalIconButton, PersonalLabelButton),
                "Process Manager" => (ProcessIconButton, ProcessLabelButton),
                "Performance Manager" => (PerformanceIconButton, PerformanceLabelButton),
                "Private Messenger" => (MessengerIconButton, MessengerLabelButton),
                "Phone Manager" => (PhoneIconButton, PhoneLabelButton),
                _ => (null, null)
            };
        }
    }
}
