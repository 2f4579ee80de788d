/*
 * Drives startup continuity end to end: an operational state store loads from disk, a mission
 * engine starts from the store's boot count, and the boot preflight and machine classifier judge
 * the two before any provisioning resumes. Other tests check owner command authority against power
 * and network evidence, exit trust while a step holds the mission, and restart governor decisions
 * taken from fields on the durable state. Tests that simulate a restart build a second store and
 * engine over the same files, always in the order store, then engine, then preflight.
 */
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Engines.NetworkDiagnostics;
using SyriLio.Platform.Engines.Provisioning;
using SyriLio.Platform.Evbedex.Boot;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.OwnerTrust;
using SyriLio.Platform.Evbedex.Power;

namespace SyriLio.Platform.Tests;

/// <summary>
/// Tests in the same xUnit collection run one after another, so they cannot clash over the shared
/// runtime tree that several of them reset.
/// </summary>
[Collection("Runtime tree")]
public sealed class MissionContinuityTests
{
    /// <summary>
    /// Identity evidence is handed straight to the classifier, so classification here uses build
    /// 19045 with a registry source and does not read the host.
    /// </summary>
    private static readonly CurrentWindowsIdentityEvidence Windows10 =
        new("Windows 10 Pro", 19045, "19045", CurrentWindowsIdentityEvidenceSource.RegistryCurrentVersion, "test identity");

    [Fact]
    public async Task FreshMachineStartAdmitsFreshContinuityAndNeedsNoResume()
    {
        TestRuntimeRoot.ResetWithSkeleton();
        var store = new EvbedexOperationalStateStore();
        await store.InitializeAsync();
        var engine = new EvbedexMissionEngine();
        // The engine takes the store's boot count, so the store must be initialized first.
        await engine.InitializeAsync(store.State.BootCount);

        var preflight = new BootAuthorityPreflight().Evaluate(store, engine.Snapshot, true, "resume task verified");
        var machine = BootCurrentMachineClassifier.Evaluate(preflight, store.State, Windows10);

        Assert.Equal(EvbedexOperationalStateLoadDisposition.CreatedFromMissing, store.LoadDisposition);
        Assert.True(preflight.ContinuityAuthorityUsable);
        Assert.Equal(BootMissionIdentityDisposition.None, preflight.MissionIdentityDisposition);
        Assert.Equal(BootBookmarkDisposition.NotRequired, preflight.BookmarkDisposition);
        Assert.Equal(BootMachineClassification.OrdinaryPreProvisionMachine, machine.Classification);
        Assert.True(machine.FreshContinuityEligible);

        // The test checks the state file's existence only after this acceptance.
        await store.AcceptFreshContinuityAsync();
        var resume = await new ProvisioningMissionResumeCoordinator(store, new ProvisioningRouteReconciler(store)).ReconcileStartupAsync();

        Assert.True(File.Exists(store.StatePath));
        Assert.False(resume.ResumeProvisioning);
    }

    [Fact]
    public async Task CorruptStateIsQuarantinedAndHoldsTheBoot()
    {
        TestRuntimeRoot.ResetWithSkeleton();
        var store = new EvbedexOperationalStateStore();
        // The bad file must be written before InitializeAsync so that the load reads it.
        File.WriteAllText(store.StatePath, "{ not json");

        await store.InitializeAsync();
        // An empty mission snapshot is passed; the asserted outcome rests on the quarantined
        // store.
        var preflight = new BootAuthorityPreflight().Evaluate(store, new EvbedexMissionSnapshot(), true, "verified");

        Assert.Equal(EvbedexOperationalStateLoadDisposition.CorruptQuarantined, store.LoadDisposition);
        Assert.False(store.CanPersistAuthority);
        Assert.True(store.State.ResumeRequired);
        Assert.False(File.Exists(store.StatePath));
        Assert.False(preflight.ContinuityAuthorityUsable);
        Assert.False(preflight.ReconciliationEligible);
    }

    [Fact]
    public async Task InterruptedMissionIsRecoveredPausedAndResumesOnRequest()
    {
        var (store, engine) = await TestContinuity.RunningMissionAsync();
        Assert.Equal(EvbedexMissionStatus.Running, engine.Snapshot.Status);

        // The process is lost without a clean stop; the next start reads the same files.
        var restartedStore = new EvbedexOperationalStateStore();
        await restartedStore.InitializeAsync();
        var restarted = new EvbedexMissionEngine();
        await restarted.InitializeAsync(restartedStore.State.BootCount);
        var preflight = new BootAuthorityPreflight().Evaluate(restartedStore, restarted.Snapshot, true, "verified");

        Assert.True(restartedStore.State.ResumeRequired);
        Assert.Equal(EvbedexMissionStatus.Paused, restarted.Snapshot.Status);
        Assert.Equal(BootMissionIdentityDisposition.Consistent, preflight.MissionIdentityDisposition);
        // This compares against the first store instance, which still holds the active mission id
        // written before the simulated loss.
        Assert.Equal(store.State.ActiveMissionId, preflight.AdjudicatedMissionId);

        await restarted.ResumeAsync();
        Assert.Equal(EvbedexMissionStatus.Running, restarted.Snapshot.Status);
        await restarted.RequestPauseAsync();
        Assert.Equal(EvbedexMissionStatus.PauseRequested, restarted.Snapshot.Status);
        Assert.True(restarted.Snapshot.PauseRequested);
    }

    [Fact]
    public void OwnerCommandNeedsMainsPowerAndAVerifiedNetworkWhereThePhaseRequiresThem()
    {
        var mains = new WindowsPowerSnapshot(true, AcLineState.Online, true, true, true, 80);
        // The with expression copies the record and changes only the AC line state and the
        // connected flag.
        var battery = mains with { AcLine = AcLineState.Offline, AcConnected = false };
        var verified = new LiveNetworkTruth(true, "Ethernet", true, false, null, false, true, "test");
        // Unknown network truth with only the overlay flag raised, so nothing verifies an Internet
        // path.
        var overlayOnly = LiveNetworkTruth.Unknown("test") with { VpnOverlayActive = true };
        // Fixes the five boolean arguments and an empty snapshot, so each call varies only the
        // phase, power and network.
        OwnerCommandAuthorityContext Context(OwnerCommandPhase phase, WindowsPowerSnapshot power, LiveNetworkTruth network) =>
            new(phase, true, true, false, false, false, power, network, new EvbedexMissionSnapshot());

        var onBattery = OwnerCommandAuthorityEvaluator.Evaluate(Context(OwnerCommandPhase.Provision, battery, verified));
        // The asserted reason is the overlay one, so this case shows the network refusal for Scan,
        // not a power refusal.
        var overlay = OwnerCommandAuthorityEvaluator.Evaluate(Context(OwnerCommandPhase.Scan, battery, overlayOnly));
        var admitted = OwnerCommandAuthorityEvaluator.Evaluate(Context(OwnerCommandPhase.Provision, mains, verified));

        Assert.False(onBattery.CanAdvance);
        Assert.Contains("external AC power", onBattery.Reason);
        Assert.False(overlay.CanAdvance);
        Assert.Contains("Overlay presence cannot grant Internet authority", overlay.Reason);
        Assert.True(admitted.CanAdvance);
    }

    [Fact]
    public void ExitIsRefusedWhileAStepOwnsTheMissionAndAllowedWhenComplete()
    {
        var running = new EvbedexMissionSnapshot { MissionId = "m1", Status = EvbedexMissionStatus.Running, CurrentStepId = "PR-1200" };
        var complete = new EvbedexMissionSnapshot { MissionId = "m1", Status = EvbedexMissionStatus.Completed };

        var held = OwnerExitTrustEvaluator.Evaluate(running, new EvbedexOperationalState { ActiveMissionId = "m1" });
        // The same snapshot object is mutated, so the mission id and current step stay PR-1200 and
        // only the status differs from the first evaluation.
        running.Status = EvbedexMissionStatus.PauseRequested; // the current step still runs until its boundary
        var pausing = OwnerExitTrustEvaluator.Evaluate(running, new EvbedexOperationalState { ActiveMissionId = "m1" });
        var released = OwnerExitTrustEvaluator.Evaluate(complete, new EvbedexOperationalState { ProvisioningCheckpoint = ProvisioningCheckpoint.MissionComplete });

        Assert.False(held.CanLeave);
        Assert.Contains("PR-1200", held.Reason);
        Assert.False(pausing.CanLeave);
        Assert.True(released.CanLeave);
    }

    [Fact]
    public async Task RestartGovernorDecidesFromTheDurableReceipt()
    {
        var store = await TestContinuity.FreshStoreAsync();
        var governor = new PreSetupRestartGovernor(store);

        // A fresh store carries no governor receipt, so there is nothing to reconcile.
        Assert.Equal(PreSetupRestartGovernorDisposition.NotApplicable, (await governor.ReconcileStartupAsync()).Disposition);

        var boot = store.State.BootCount;
        store.State.PreSetupRestartGovernorActive = true;
        store.State.PreSetupRestartGovernorContinuationStepId = "PR-1700";
        // The requested boot equals the current boot, which is why RestartScheduled is reported as
        // waiting for a later boot.
        store.State.PreSetupRestartGovernorRequestedBootNumber = boot;
        (PreSetupRestartGovernorPhase Phase, PreSetupRestartGovernorDisposition Expected)[] cases =
        [
            (PreSetupRestartGovernorPhase.ReadyToResume, PreSetupRestartGovernorDisposition.ReadyToResume),
            (PreSetupRestartGovernorPhase.RestartScheduled, PreSetupRestartGovernorDisposition.WaitingForLaterBoot),
            (PreSetupRestartGovernorPhase.AwaitingOwnerRestart, PreSetupRestartGovernorDisposition.AwaitingOwnerRestart)
        ];
        // One governor instance is reused and only the phase field changes, so each decision
        // reflects the state as it is at the time of the call.
        foreach (var (phase, expected) in cases)
        {
            store.State.PreSetupRestartGovernorPhase = phase;
            var decision = await governor.ReconcileStartupAsync();
            Assert.Equal(expected, decision.Disposition);
            Assert.Equal("PR-1700", decision.ContinuationStepId);
        }

        if (!OperatingSystem.IsWindows())
        {
            // Off Windows the servicing registry cannot be read: an inconclusive reading keeps the hold.
            store.State.PreSetupRestartGovernorPhase = PreSetupRestartGovernorPhase.Hold;
            var inconclusive = await governor.ReconcileStartupAsync();
            Assert.Equal(PreSetupRestartGovernorDisposition.Hold, inconclusive.Disposition);
            Assert.Contains("inconclusive", inconclusive.Reason);
        }

        // The phase from the last assignment is still set; the asserted Hold reason points at the
        // Setup checkpoint instead.
        store.State.ProvisioningCheckpoint = ProvisioningCheckpoint.WindowsSetupCommitted;
        var afterSetup = await governor.ReconcileStartupAsync();
        Assert.Equal(PreSetupRestartGovernorDisposition.Hold, afterSetup.Disposition);
        Assert.Contains("after Windows Setup custody", afterSetup.Reason);
    }
}
