/*
 * Covers the provisioning corridor up to Windows Setup and its guards. A managed ISO is admitted
 * and reproved by recorded size and SHA-256 hash, named checkpoints replay through the mission
 * engine in catalog order, and Setup launch is parked while servicing is pending and resumed on a
 * later boot. It also covers Setup preflight against a mounted folder, network isolation retry
 * checks, and refusals from engines that cannot act off Windows or without rights. ReplayAsync is
 * the shared driver: it resolves each checkpoint name on the standard route and completes it at
 * once. Several tests return early on Windows, where the engine would act on the real machine.
 */
using System.Net;
using System.Security.Cryptography;
using SyriLio.Platform.Engines.MediaAcquisition;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Engines.Provisioning;
using SyriLio.Platform.Engines.Recovery;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Tests;

[Collection("Runtime tree")]
public sealed class ProvisioningTests
{
    [Fact]
    public async Task AcceptedMediaIsAdmittedAndAChangedIsoIsNot()
    {
        var store = await TestContinuity.FreshStoreAsync();
        var engine = new MctSemanticAutomationEngine(store, new EvbedexMissionEngine());

        var none = await engine.AdjudicateMediaSourceAsync(CancellationToken.None);

        var iso = MctSemanticAutomationEngine.ManagedIsoPath;
        File.WriteAllBytes(iso, [1, 2, 3, 4]);
        // The recorded hash covers exactly the bytes just written, in uppercase hex from
        // Convert.ToHexString.
        await store.SetManagedIsoEvidenceAsync(iso, 4, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(iso))));
        var admitted = await engine.AdjudicateMediaSourceAsync(CancellationToken.None);
        // The length stays 4 and only one byte changes, so only the hash can reveal the change.
        File.WriteAllBytes(iso, [1, 2, 3, 5]);
        var changed = await engine.ReproveAcceptedMediaAsync();

        Assert.False(none.ReusableMediaAdmitted);
        Assert.True(admitted.ReusableMediaAdmitted);
        Assert.Equal(iso, admitted.ManagedIsoPath);
        Assert.False(changed.ReusableMediaAdmitted);
        Assert.Contains("content changed", changed.Detail);
    }

    /// <summary>
    /// Checkpoint names replayed ahead of the corridor, in this order; ReplayAsync resolves each
    /// one by name.
    /// </summary>
    private static readonly string[] StepsBeforeTheCorridor =
        ["telemetry validation", "pre-provision restart requirement", "full Tune-Up", "safety checkpoint creation", "Microsoft media acquisition", "route boundary"];

    /// <summary>
    /// Steps run one after another in the given order, each resolved on PathAStandard and completed
    /// with a passed result.
    /// </summary>
    private static async Task ReplayAsync(EvbedexMissionEngine mission, IEnumerable<string> checkpoints)
    {
        foreach (var checkpoint in checkpoints)
            await mission.ExecuteStepAsync(ProvisioningMissionCatalog.Resolve(checkpoint, ProvisioningRoute.PathAStandard),
                _ => Task.FromResult(EvbedexMissionStepResult.Completed(checkpoint + " passed.")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CorridorRunsInTheMissionGraphsOrderForNewAndReusedMedia(bool reuseAcceptedMedia)
    {
        var (_, mission) = await TestContinuity.RunningMissionAsync();

        await ReplayAsync(mission, StepsBeforeTheCorridor.Concat(MctSemanticAutomationEngine.CorridorOrder(reuseAcceptedMedia)));

        Assert.Equal("PR-2600", mission.Snapshot.LastCompletedStepId);
        Assert.Equal("PR-9100", mission.Snapshot.NextStepId);
    }

    [Fact]
    public async Task PendingServicingAfterAcceptedMediaParksSetupLaunchUntilALaterBoot()
    {
        var (store, mission) = await TestContinuity.RunningMissionAsync();
        await store.RecordScanPrepareAcceptanceAsync("verdict-1", "bookmark-1");
        await ReplayAsync(mission, StepsBeforeTheCorridor.Concat(MctSemanticAutomationEngine.CorridorOrder(true).TakeWhile(step => step != "Windows Setup launch")));
        var engine = new MctSemanticAutomationEngine(store, mission);
        var clear = new WindowsServicingStateObservation(false, true, "clear");

        Assert.False(await engine.ParkSetupLaunchForServicingAsync(ProvisioningRoute.PathAStandard, clear, CancellationToken.None));
        // Moves the recorded boot time back one hour before parking; Value throws if the store has
        // not recorded a boot time.
        store.State.LastObservedBootUtc = store.State.LastObservedBootUtc!.Value.AddHours(-1);
        Assert.True(await engine.ParkSetupLaunchForServicingAsync(ProvisioningRoute.PathAStandard, new(true, true, "CBS:RebootPending"), CancellationToken.None));
        // Evaluated before any restart, with a clear reading and both trailing flags false; the
        // result is asserted as Hold.
        var sameBoot = ProvisioningServicingInterruptionResumePolicy.Evaluate(mission.Snapshot, store.State, clear, false, false);

        // Windows restarts; the next start reads the same files.
        var restartedStore = new EvbedexOperationalStateStore();
        await restartedStore.InitializeAsync();
        var restarted = new EvbedexMissionEngine();
        await restarted.InitializeAsync(restartedStore.State.BootCount);
        var afterRestart = ProvisioningServicingInterruptionResumePolicy.Evaluate(restarted.Snapshot, restartedStore.State, clear, false, false);

        Assert.Equal(ProvisioningServicingInterruptionResumeDisposition.Hold, sameBoot.Disposition);
        Assert.True(afterRestart.CanResume, afterRestart.Reason);
        Assert.Equal("PR-1700", afterRestart.NextLegalSuccessorActionId);
        Assert.Equal(ProvisioningRoute.PathAStandard, afterRestart.RecoveryRoute);
    }

    [Fact]
    public void SetupPreflightNeedsMountedSetupAndNoPendingServicing()
    {
        var mount = Directory.CreateTempSubdirectory("syrilio-mount-").FullName;
        var clear = new WindowsServicingStateObservation(false, true, "clear");

        var unmounted = WindowsSetupPreflightEngine.Decide("w.iso", null, clear, ProvisioningRoute.PathAStandard);
        var noSetup = WindowsSetupPreflightEngine.Decide("w.iso", mount, clear, ProvisioningRoute.PathAStandard);
        File.WriteAllText(Path.Combine(mount, "setup.exe"), "MZ");
        var pending = WindowsSetupPreflightEngine.Decide("w.iso", mount, new WindowsServicingStateObservation(true, true, "CBS:RebootPending"), ProvisioningRoute.PathAStandard);
        var ready = WindowsSetupPreflightEngine.Decide("w.iso", mount, clear, ProvisioningRoute.PathAStandard);

        Assert.False(unmounted.Success);
        Assert.False(noSetup.Success);
        Assert.Contains("does not contain Windows Setup", noSetup.Message);
        Assert.False(pending.Success);
        Assert.True(pending.ServicingRestartRequired);
        Assert.True(ready.Success);
        Assert.Equal(Path.Combine(mount, "setup.exe"), ready.SetupPath);
    }

    [Fact]
    public void InterruptedIsolationIsRetriedOnlyWithKnownAdaptersNoneLeftDown()
    {
        var started = DateTimeOffset.UtcNow;
        var capture = new ProvisioningNetworkAdapterState(started, [new("Ethernet", "Intel I219", true), new("Wi-Fi", "AX201", true)]);

        var unknown = NetworkIsolationEngine.Assess(null, started, []);
        var leftDown = NetworkIsolationEngine.Assess(capture, started, [new("Ethernet", "Intel I219", true), new("Wi-Fi", "AX201", false)]);
        var safe = NetworkIsolationEngine.Assess(capture, started, [new("Ethernet", "Intel I219", true), new("Wi-Fi", "AX201", true)]);

        Assert.False(unknown.SafeToRetry);
        Assert.False(leftDown.SafeToRetry);
        Assert.Equal(["Wi-Fi"], leftDown.AdminDownAdapters);
        Assert.True(safe.SafeToRetry);
        Assert.Equal(2, safe.PhysicalAdapterCount);
    }

    [Fact]
    public async Task SafetyCheckpointFailsWhenNoRestorePointCanBeMade()
    {
        if (OperatingSystem.IsWindows())
            return; // A real restore point would be created on Windows.
        // SyncProgress reports inline, so the list is complete when the call returns. Progress<T>
        // would post reports asynchronously instead.
        var updates = new List<CedeProgressUpdate>();

        var result = await new CedeSafetyCheckpointEngine().CreateAndVerifyAsync(CancellationToken.None, new SyncProgress<CedeProgressUpdate>(updates.Add));

        Assert.False(result.Success);
        Assert.Contains("could not be made", result.Message);
        Assert.True(updates[^1].IsFailure);
    }

    [Fact]
    public async Task FailedToolDownloadLeavesNoToolAndSaysWhy()
    {
        TestRuntimeRoot.ResetWithSkeleton();
        var engine = new MediaAcquisitionEngine(new HttpClient(new StatusHandler(HttpStatusCode.ServiceUnavailable)));

        var result = await engine.AcquireMediaCreationToolAsync();

        Assert.False(result.Success);
        Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
        Assert.Empty(Directory.EnumerateFiles(RuntimePaths.Downloads));
    }

    [Fact]
    public async Task PreProvisionRestartIsHeldWithoutEvidenceAndWaitsForALaterBoot()
    {
        var (store, _) = await TestContinuity.RunningMissionAsync();
        var engine = new PreProvisionRestartReconciliationEngine(store);

        if (!OperatingSystem.IsWindows()) // On Windows the registry is conclusive.
            Assert.Equal(PreProvisionRestartDisposition.Hold, (await engine.AdjudicateRequirementAsync()).Disposition);
        await store.RecordPreProvisionRestartObligationAsync(false, "clear");
        var unobliged = await engine.ScheduleControlledRestartAsync();
        await store.RecordPreProvisionRestartObligationAsync(true, "RebootPending");
        await store.ArmPreProvisionRestartAsync(PreProvisionRestartReconciliationEngine.RestartActionId, "owner");
        await store.RecordPreProvisionRestartScheduledAsync(PreProvisionRestartReconciliationEngine.RestartActionId, "accepted");
        var rescheduled = await engine.ScheduleControlledRestartAsync();
        var sameBoot = await engine.VerifyPostRestartBoundaryAsync();

        Assert.Equal(PreProvisionRestartDisposition.Hold, unobliged.Disposition);
        Assert.Equal(PreProvisionRestartDisposition.AwaitingPhysicalReboot, rescheduled.Disposition);
        Assert.Equal(PreProvisionRestartDisposition.AwaitingPhysicalReboot, sameBoot.Disposition);
        Assert.False(sameBoot.SuccessorEligible);
    }

    [Fact]
    public async Task TuneUpAndCompatibilityRefuseWhatTheyCannotDoHere()
    {
        if (OperatingSystem.IsWindows())
            return; // On Windows these run for real.
        var published = new List<EventArchitecture.Events.EngineeringEvent>();
        void Capture(EventArchitecture.Events.EngineeringEvent e) => published.Add(e);
        // The bus is a process-wide instance, so the finally block unsubscribes to keep later
        // tests from adding events to this list.
        EventArchitecture.Events.EngineeringEventBus.Instance.Subscribe(Capture);
        try
        {
            var tuneUp = await new Engines.TuneUp.FullTuneUpEngine().RunAsync(null, CancellationToken.None);
            var compatibility = new Engines.Compatibility.Windows11CompatibilityContingencyEngine();
            var applied = compatibility.ApplyAndVerify();
            var verified = compatibility.VerifyOnly();

            Assert.False(tuneUp.Success);
            Assert.Contains("Administrator rights are required", tuneUp.Message);
            Assert.All(tuneUp.Operations, operation => Assert.Equal(Engines.TuneUp.FullTuneUpOperationStatus.Pending, operation.Status));
            Assert.False(applied.Success);
            Assert.False(verified.Success);
            Assert.Contains(published, e => e.Title == "Windows 11 Compatibility Preparation Failed");
        }
        finally
        {
            EventArchitecture.Events.EngineeringEventBus.Instance.Unsubscribe(Capture);
        }
    }

    /// <summary>
    /// IProgress that calls the given delegate at once on the reporting thread.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// Handler that returns an empty response with a fixed status for every request, without
    /// sending anything over the network.
    /// </summary>
    private sealed class StatusHandler(HttpStatusCode status) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status));
    }
}
