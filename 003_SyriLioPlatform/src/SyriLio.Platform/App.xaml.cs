/*
 * A WPF application object wires a set of static platform services that other code reaches through
 * App, then routes startup by command-line argument. Broker arguments run one configure, verify or
 * cutover action and end the process with a numeric exit code. Normal launches claim
 * single-instance ownership, show the main window, wait for its first paint, then load runtime
 * directories, session, operational state and mission engine in order before deciding whether
 * provisioning may resume. StartupInfrastructureReady completes or faults at the end of that
 * sequence, and the exit path waits on it so that a clean-shutdown marker is written only after
 * operational state has loaded.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using SyriLio.Platform.Evbedex.Session;
using SyriLio.Platform.Services.Startup;
using SyriLio.Platform.Evbedex.OwnerSecurity;
using SyriLio.Platform.Evbedex.HardwareTruth.Contracts;
using SyriLio.Platform.Evbedex.HardwareTruth.Services;
using SyriLio.Platform.Contracts.Instrumentation;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Engines.InstrumentationDiscovery;
using SyriLio.Platform.Engines.Updater;
using SyriLio.Platform.EventArchitecture.Systory;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Contracts.Licensing;
using SyriLio.Platform.Engines.Licensing;
using SyriLio.Platform.Runtime;
using SyriLio.Platform.Services.Resident;
using SyriLio.Platform.Services.Launch;
using SyriLio.Platform.Services.Licensing;
using SyriLio.Platform.Evbedex.Boot;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.HardwareTruth;
using SyriLio.Platform.Evbedex.OwnerTrust;

namespace SyriLio.Platform
{
    public partial class App : Application
    {
        /// <summary>
        /// Shared by the broker and normal paths; each path calls Initialize once and stores the
        /// result in RuntimeInitialization.
        /// </summary>
        private static readonly RuntimeDirectoryInitializer RuntimeInitializer = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiters such as RequestApplicationExitAsync from
        /// running inline inside OnStartup when TrySetResult or TrySetException is called. Because
        /// the field is static and only the Try methods are used, it settles at most once per
        /// process.
        /// </summary>
        private static readonly TaskCompletionSource<bool> StartupInfrastructureReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Stays null on broker launches, which skip acquisition; it is disposed and cleared in
        /// OnExit.
        /// </summary>
        private SingleInstanceCoordinator? _singleInstanceCoordinator;
        private const string SyriLioAppUserModelId = "PELRALOR.SyriLio";
        /// <summary>
        /// Set only after OperationalStateStore.InitializeAsync returns. It gates both
        /// clean-shutdown writes, so no marker is written over state that never loaded.
        /// </summary>
        private bool _operationalStateInitialized;
        /// <summary>
        /// Stops OnExit from writing the marker a second time after the explicit exit path has
        /// already persisted it.
        /// </summary>
        private bool _cleanShutdownPersisted;
        /// <summary>
        /// Makes instrumentation disposal run once even if OnExit is entered again; it is set in a
        /// finally block whether or not disposal threw.
        /// </summary>
        private bool _instrumentationDisposed;

        /// <summary>
        /// The task completes with true on success and faults with the startup exception on
        /// failure. It never settles for broker or secondary-instance launches, because those
        /// return before the end of OnStartup.
        /// </summary>
        public static Task WaitForStartupInfrastructureAsync()
        {
            return StartupInfrastructureReady.Task;
        }

        /// <summary>
        /// Static auto-properties initialize in textual order, so TelemetryHub must stay above
        /// InstrumentationService, and HardwareTruth above the driver services that take it.
        /// Reordering them would pass null into those constructors.
        /// </summary>
        public static TelemetryHub TelemetryHub { get; } = new();

        public static ISystemInstrumentationService InstrumentationService { get; } = new SystemInstrumentationService(TelemetryHub);
        public static IHardwareTruthService HardwareTruth { get; } = new HardwareTruthService();
        public static SyriLio.Platform.Evbedex.AssuredDriver.Contracts.IAssuredDriverService AssuredDriver { get; } = new SyriLio.Platform.Evbedex.AssuredDriver.Services.AssuredDriverService(HardwareTruth);
        public static SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Contracts.IDriverDependencyIntelligenceService DriverDependencyIntelligence { get; } = new SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Services.DriverDependencyIntelligenceService(HardwareTruth, AssuredDriver);
        public static SyriLio.Platform.Evbedex.AssuredDriver.Correlation.Contracts.IAdeDependencyCorrelationService AdeDependencyCorrelation { get; } = new SyriLio.Platform.Evbedex.AssuredDriver.Correlation.Services.AdeDependencyCorrelationService();
        public static SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Contracts.IAdeAcquisitionService AdeAcquisition { get; } = new SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Services.AdeAcquisitionService(DriverDependencyIntelligence, AdeDependencyCorrelation);
        /// <summary>
        /// Session and licensing each build their own HardwareFingerprintProvider instance.
        /// </summary>
        public static SessionManager SessionManager { get; } = new(new HardwareFingerprintProvider());
        public static EvbedexOperationalStateStore OperationalStateStore { get; } = new();
        public static EvbedexMissionLedgerStore MissionLedgerStore { get; } = new();
        /// <summary>
        /// The mission engine and the reconcilers take the store instances declared above them, so
        /// those stores must stay earlier in the file.
        /// </summary>
        public static EvbedexMissionEngine MissionEngine { get; } = new(MissionLedgerStore);
        public static UpdaterEngine UpdaterEngine { get; } = new UpdaterEngine();
        public static OwnerSecurityService OwnerSecurity { get; } = new();
        public static ProvisioningRouteReconciler ProvisioningRouteReconciler { get; } = new(OperationalStateStore);
        public static ProvisioningMissionResumeCoordinator ProvisioningMissionResumeCoordinator { get; } = new(OperationalStateStore, ProvisioningRouteReconciler);
        /// <summary>
        /// Holds a placeholder None decision until OnStartup replaces it, so readers before startup
        /// finishes see this text instead of null.
        /// </summary>
        public static ProvisioningResumeDecision StartupProvisioningResumeDecision { get; private set; } = ProvisioningResumeDecision.None("Startup reconciliation has not run yet.");
        public static EngineeringEventSystoryStore EngineeringSystory { get; } = new();
        public static ILicensingEngine LicensingEngine { get; } = new LicensingEngine(new HardwareFingerprintProvider(), new LicenseApiClient());
        public static StartupResumeTaskService StartupResumeTaskService { get; } = new();
        /// <summary>
        /// These three assessments start as NotEvaluated and are replaced during a normal
        /// OnStartup; broker launches never assign them.
        /// </summary>
        public static BootAuthorityPreflightResult StartupBootAuthorityPreflight { get; private set; } = BootAuthorityPreflightResult.NotEvaluated();
        public static BootCurrentMachineAssessment StartupCurrentMachineAssessment { get; private set; } = BootCurrentMachineAssessment.NotEvaluated();
        public static BootStartupInfrastructureAssessment StartupInfrastructureAssessment { get; private set; } = BootStartupInfrastructureAssessment.NotEvaluated();
        /// <summary>
        /// Assigned only after startup infrastructure succeeds. Callers use ?. because it is null
        /// before then, on broker launches and after OnExit.
        /// </summary>
        public static ResidentApplicationHost? ResidentHost { get; private set; }
        /// <summary>
        /// A latch set by a permitted exit request, by session ending or by OnExit. It is cleared
        /// only when clean-shutdown persistence fails.
        /// </summary>
        public static bool IsApplicationExitRequested { get; private set; }

        /// <summary>
        /// True while a mission id is recorded and its checkpoint is anything other than
        /// MissionComplete. An empty or whitespace id counts as no mission, whatever the checkpoint
        /// is.
        /// </summary>
        public static bool HasActiveProvisioningMission =>
            !string.IsNullOrWhiteSpace(OperationalStateStore.State.ActiveMissionId) &&
            OperationalStateStore.State.ProvisioningCheckpoint != ProvisioningCheckpoint.MissionComplete;

        public static void RequestApplicationExit()
        {
            // Once an exit has been permitted, repeated calls return here without evaluating trust
            // again.
            if (IsApplicationExitRequested)
                return;

            // When leaving is refused, the cockpit is restored and the reason is shown. The latch
            // stays unset, so the user can ask again later.
            var trust = OwnerExitTrustEvaluator.Evaluate(MissionEngine.Snapshot, OperationalStateStore.State);
            if (!trust.CanLeave)
            {
                ResidentHost?.RestoreCockpit();
                MessageBox.Show(
                    trust.Reason,
                    "SyriLio Process Custody Active",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Set before the async path starts, so re-entrant calls are ignored while persistence
            // is in flight.
            IsApplicationExitRequested = true;
            // If Current is not an App there is no instance state to persist, so the code falls
            // back to a plain Shutdown. A null Current makes the fallback do nothing.
            if (Current is App application)
            {
                // The task is discarded; RequestApplicationExitAsync catches and reports its own
                // failures.
                _ = application.RequestApplicationExitAsync();
                return;
            }

            Current?.Shutdown();
        }

        private async Task RequestApplicationExitAsync()
        {
            try
            {
                // An exit requested while OnStartup is still loading waits for startup to settle.
                // A faulted startup is swallowed here, and _operationalStateInitialized then
                // decides whether anything is persisted.
                if (!_operationalStateInitialized && !StartupInfrastructureReady.Task.IsCompleted)
                {
                    try { await StartupInfrastructureReady.Task; }
                    catch { }
                }

                // The marker is written once, only after state has loaded, and only when the store
                // reports it may persist authority. Otherwise shutdown goes ahead without a
                // marker.
                if (_operationalStateInitialized && !_cleanShutdownPersisted && OperationalStateStore.CanPersistAuthority)
                {
                    await OperationalStateStore.MarkCleanShutdownAsync();
                    _cleanShutdownPersisted = true;
                }

                // Reached only after persistence has succeeded or been skipped.
                Shutdown();
            }
            catch (Exception)
            {
                // Any failure reopens the exit latch and keeps the app running, so a later request
                // can try the persistence again.
                IsApplicationExitRequested = false;
                ResidentHost?.RestoreCockpit();
                MessageBox.Show(
                    "SyriLio could not persist its clean shutdown state. The application will remain open so no false clean boundary is recorded.",
                    "SyriLio Shutdown Blocked",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Set by whichever startup path ran; it stays null if Initialize threw.
        /// </summary>
        public static RuntimeInitializationResult? RuntimeInitialization { get; private set; }
        public static bool StartedFromStartupResume { get; private set; }

        /// <summary>
        /// The call site ignores the HRESULT return value.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string appID);

        /// <summary>
        /// WPF does not await this async void override. The dispatcher keeps running after the
        /// first await, which is why other code waits on StartupInfrastructureReady instead of
        /// assuming startup has finished.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Arguments are matched case-insensitively at any position in the list.
            var args = e.Args ?? Array.Empty<string>();
            if (args.Any(a => string.Equals(a, "--request-resident-exit", StringComparison.OrdinalIgnoreCase)))
            {
                // This launch only asks the running instance to exit. It waits up to ten seconds
                // and returns 0 when signalled or 31 otherwise, without ever claiming
                // single-instance ownership.
                var signaled = SingleInstanceCoordinator.RequestExistingExitAndWait(TimeSpan.FromSeconds(10));
                Shutdown(signaled ? 0 : 31);
                return;
            }
            // Broker arguments skip single-instance acquisition, so they can run beside a resident
            // instance. If several broker flags are given, the checks below run in order and only
            // the first match executes.
            var isElevationBroker = args.Any(a =>
                string.Equals(a, "--configure-resume-task", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, "--verify-resume-task", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, "--configure-elevated-launch", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, "--verify-elevated-launch", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, "--wp03-topology-cutover", StringComparison.OrdinalIgnoreCase));

            if (!isElevationBroker)
            {
                // The callback restores the cockpit and does nothing while ResidentHost is still
                // null. When this process is not the primary instance, it exits with code 0.
                _singleInstanceCoordinator = SingleInstanceCoordinator.Acquire(() => ResidentHost?.RestoreCockpit());
                if (!_singleInstanceCoordinator.IsPrimaryInstance)
                {
                    Shutdown();
                    return;
                }
            }

            if (isElevationBroker)
            {
                try
                {
                    // If runtime initialization fails on the broker path, the process exits with
                    // -1 before any broker action runs.
                    RuntimeInitialization = RuntimeInitializer.Initialize();
                }
                catch (Exception)
                {
                    Shutdown(-1);
                    return;
                }

                if (args.Any(a => string.Equals(a, "--wp03-topology-cutover", StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        // Acceptance comes before Systory initialization, and publishing comes
                        // after it. Success exits with 0. Any failure tries to write a diagnostic,
                        // which is itself allowed to fail, and exits with 32.
                        var receipt = CanonicalTopologyCutoverCoordinator.EnsureAccepted();
                        EngineeringSystory.Initialize();
                        CanonicalTopologyCutoverCoordinator.PublishAcceptance(receipt);
                        Shutdown(0);
                    }
                    catch (Exception exception)
                    {
                        try { CanonicalTopologyCutoverCoordinator.WriteFailureDiagnostic(exception); }
                        catch (Exception) { }
                        Shutdown(32);
                    }
                    return;
                }

                if (args.Any(a => string.Equals(a, "--configure-resume-task", StringComparison.OrdinalIgnoreCase)))
                {
                    // Exits with 0 when registered and 25 when not; the detail text is discarded.
                    var resumeTaskRegistered = StartupResumeTaskService.EnsureRegistered(out _);
                    Shutdown(resumeTaskRegistered ? 0 : 25);
                    return;
                }

                if (args.Any(a => string.Equals(a, "--verify-resume-task", StringComparison.OrdinalIgnoreCase)))
                {
                    // Checks against this executable's own path; exits with 0 when verified and 26
                    // when not.
                    var resumeTaskRegistered = StartupResumeTaskService.VerifyRegistered(Environment.ProcessPath, out _);
                    Shutdown(resumeTaskRegistered ? 0 : 26);
                    return;
                }

                if (args.Any(a => string.Equals(a, "--configure-elevated-launch", StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        // Exits with 0 for a valid receipt and 21 for an invalid one. Any
                        // exception, including an unresolved process path, exits with 22.
                        var receipt = await ElevatedLaunchTaskBroker.InstallAndVerifyAsync(
                            Environment.ProcessPath ?? throw new InvalidOperationException("The SyriLio executable path could not be resolved."));
                        Shutdown(receipt.IsValid ? 0 : 21);
                    }
                    catch (Exception)
                    {
                        Shutdown(22);
                    }
                    return;
                }

                if (args.Any(a => string.Equals(a, "--verify-elevated-launch", StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        // Same pattern as configure: 0 for a valid receipt, 23 for an invalid one,
                        // 24 for any exception.
                        var receipt = await ElevatedLaunchTaskBroker.VerifyAsync(
                            Environment.ProcessPath ?? throw new InvalidOperationException("The SyriLio executable path could not be resolved."));
                        Shutdown(receipt.IsValid ? 0 : 23);
                    }
                    catch (Exception)
                    {
                        Shutdown(24);
                    }
                    return;
                }
            }

            // Give the Explorer shell the active SyriLio identity before the startup
            // splash appears. This keeps the minimized taskbar button on the SyriLio logo
            // and select title during the startup window instead of inheriting the EXE icon.
            try
            {
                SetCurrentProcessExplicitAppUserModelID(SyriLioAppUserModelId);
            }
            catch (Exception)
            {
                // Best-effort Windows shell integration only. Startup must continue if the
                // shell API is unavailable on a constrained or non-interactive session.
            }

            // The window is shown before any infrastructure work, so it is visible while the
            // awaited steps below run.
            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            mainWindow.Show();

            // A successful startup proof must mean the startup image can paint at the
            // normal application boundary, not merely that the splash window object
            // exists.
            await mainWindow.WaitForFirstPaintAsync();
            try
            {
                // Runtime directories come first, then resume-task registration, then topology
                // acceptance before Systory initialization and publication, following the same
                // order as the broker cutover. Only after that is the first-paint milestone
                // recorded.
                RuntimeInitialization = RuntimeInitializer.Initialize();
                StartedFromStartupResume = StartupResumeTaskService.IsStartupResumeLaunch(args);
                // The registration result and its detail feed both the boot preflight and the
                // final infrastructure assessment; a false result does not stop startup here.
                var startupResumeTaskVerified = StartupResumeTaskService.EnsureRegistered(out var startupRegistrationDetail);

                var canonicalTopologyReceipt = CanonicalTopologyCutoverCoordinator.EnsureAccepted();
                EngineeringSystory.Initialize();
                CanonicalTopologyCutoverCoordinator.PublishAcceptance(canonicalTopologyReceipt);
                mainWindow.RecordFirstPaintMilestone();

                // The mission engine receives the boot count from the loaded state, so the store
                // must finish initializing before the engine starts.
                await SessionManager.InitializeAsync();
                await OperationalStateStore.InitializeAsync();
                // Marked straight after the store loads. From here on, an exit request or OnExit
                // may write a clean-shutdown marker even if later steps fail.
                _operationalStateInitialized = true;
                await MissionEngine.InitializeAsync(OperationalStateStore.State.BootCount);

                // Adjudicate the startup boundary first, then let a valid current boundary
                // restore the mission-scoped provisioning arm. Uncertain evidence remains a HOLD.
                StartupBootAuthorityPreflight = new BootAuthorityPreflight()
                    .Evaluate(OperationalStateStore, MissionEngine.Snapshot, startupResumeTaskVerified, startupRegistrationDetail);
                // The Windows identity is observed once and reused for the classifications before
                // and after reconciliation.
                var startupWindowsIdentity = CurrentWindowsIdentityProbe.Observe();
                StartupCurrentMachineAssessment = BootCurrentMachineClassifier.Evaluate(
                    StartupBootAuthorityPreflight,
                    OperationalStateStore.State,
                    startupWindowsIdentity);
                SystoryExecutionContext.Configure(
                    OperationalStateStore.State.BootCount,
                    StartupBootAuthorityPreflight.AdjudicatedMissionId);

                // Reconciliation runs only when both the preflight and the machine classification
                // are eligible. Otherwise the decision is None, carrying the HOLD summary of
                // whichever gate failed first.
                if (StartupBootAuthorityPreflight.ReconciliationEligible)
                {
                    if (StartupCurrentMachineAssessment.ReconciliationEligible)
                    {
                        // Fresh continuity is accepted only when the state was created because it
                        // was missing and the classifier allows it, and this happens before
                        // reconciling.
                        if (OperationalStateStore.LoadDisposition == EvbedexOperationalStateLoadDisposition.CreatedFromMissing &&
                            StartupCurrentMachineAssessment.FreshContinuityEligible)
                        {
                            await OperationalStateStore.AcceptFreshContinuityAsync();
                        }

                        StartupProvisioningResumeDecision = await ProvisioningMissionResumeCoordinator.ReconcileStartupAsync();
                        // The machine is classified again after reconciliation, because
                        // reconciliation may change the operational state the classifier reads.
                        StartupCurrentMachineAssessment = BootCurrentMachineClassifier.Evaluate(
                            StartupBootAuthorityPreflight,
                            OperationalStateStore.State,
                            startupWindowsIdentity);
                    }
                    else
                    {
                        StartupProvisioningResumeDecision = ProvisioningResumeDecision.None(
                            "Current-machine classification HOLD. " + StartupCurrentMachineAssessment.Summary);
                    }
                }
                else
                {
                    StartupProvisioningResumeDecision = ProvisioningResumeDecision.None(
                        "Boot authority preflight HOLD. " + StartupBootAuthorityPreflight.Summary);
                }

                // Licensing is restored from session data after the boot decisions, and the
                // resident host is attached to the window that is already shown.
                LicensingEngine.Restore(SessionManager.ToLicenseInfo());
                ResidentHost = new ResidentApplicationHost();
                ResidentHost.Attach(mainWindow);
                // Records the mission snapshot as it stands after reconciliation; a missing
                // runtime root becomes an empty string.
                StartupInfrastructureAssessment = BootStartupInfrastructureAssessment.Verified(
                    OperationalStateStore.State.BootCount,
                    MissionEngine.Snapshot.MissionId,
                    MissionEngine.Snapshot.Status.ToString(),
                    MissionEngine.Snapshot.CurrentStepId,
                    MissionEngine.Snapshot.NextStepId,
                    RuntimeInitialization?.RuntimeRoot ?? string.Empty,
                    startupResumeTaskVerified,
                    startupRegistrationDetail);
                // Success is signalled last, so waiters find every startup property above already
                // assigned.
                StartupInfrastructureReady.TrySetResult(true);
            }
            catch (Exception ex)
            {
                // Waiters are faulted with the original exception, its message is shown, and the
                // process exits with -1. Properties assigned before the failure keep their values.
                StartupInfrastructureReady.TrySetException(ex);
                MessageBox.Show(
                    "EVBEDEX could not complete startup infrastructure initialization.\n\n" + ex.Message,
                    "SyriLio Startup Initialization",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown(-1);
            }
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            // Sets the latch when the Windows session ends, without the owner-trust check that
            // RequestApplicationExit applies.
            IsApplicationExitRequested = true;
            base.OnSessionEnding(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            IsApplicationExitRequested = true;
            ResidentHost?.Dispose();
            ResidentHost = null;
            // A fallback under the same three conditions as the explicit path. Task.Run moves the
            // async write to the thread pool, so blocking on it here does not wait on the UI
            // dispatcher that OnExit runs on.
            if (_operationalStateInitialized && !_cleanShutdownPersisted && OperationalStateStore.CanPersistAuthority)
            {
                try
                {
                    Task.Run(async () => await OperationalStateStore.MarkCleanShutdownAsync().ConfigureAwait(false))
                        .GetAwaiter()
                        .GetResult();
                    _cleanShutdownPersisted = true;
                }
                catch (Exception)
                {
                    // The explicit exit path persisted before Shutdown. This is only a fallback
                    // for abnormal WPF shutdown sequencing; do not replace state with stale data.
                }
            }

            if (!_instrumentationDisposed)
            {
                try
                {
                    // Disposal is blocked on through the thread pool in the same way; errors are
                    // ignored.
                    Task.Run(async () => await InstrumentationService.DisposeAsync().ConfigureAwait(false))
                        .GetAwaiter()
                        .GetResult();
                }
                catch (Exception)
                {
                }
                finally
                {
                    _instrumentationDisposed = true;
                }
            }

            // The coordinator is released, and owner security locked, only after the state and
            // instrumentation work above has finished.
            _singleInstanceCoordinator?.Dispose();
            _singleInstanceCoordinator = null;
            OwnerSecurity.Lock();
            base.OnExit(e);
        }
    }
}
