/*
 * Covers the post-provision stage. It scores live network evidence against the owner's Wi-Fi
 * intent recorded before provisioning, and gates the network reset and restoration steps on boot
 * numbers, writing their results into the operational state. It also walks the registered
 * successor graph to the seal at PR-9130, parks a step on an owner pause until the system resumes
 * its exact successor, and matches driver devices against secured packages. The recovery engine
 * reads the network through a delegate over a local variable, so a test can change the live truth
 * between calls.
 */
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Engines.NetworkDiagnostics;
using SyriLio.Platform.Engines.PostProvision;
using SyriLio.Platform.Engines.Provisioning;
using SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Models;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;

namespace SyriLio.Platform.Tests;

[Collection("Runtime tree")]
public sealed class PostProvisionTests
{
    /// <summary>
    /// Owner intent: connected to the Home SSID through the Wi-Fi interface.
    /// </summary>
    private static readonly WlanConnectionIntent HomeWifi = new() { WasConnected = true, Ssid = "Home", ProfileName = "Home", InterfaceAlias = "Wi-Fi" };
    private static readonly LiveNetworkTruth OnHomeWifi = new(true, "Wi-Fi", true, true, "Home", false, false, "live");
    private static readonly LiveNetworkTruth Offline = LiveNetworkTruth.Unknown("offline");

    [Fact]
    public void OwnerNetworkIsSatisfiedByTheIntendedWlanOrAWorkingPhysicalPath()
    {
        Assert.Equal(PostProvisionOwnerNetworkSatisfaction.ExactOwnerIntent, PostProvisionNetworkRecoveryEngine.Satisfaction(HomeWifi, OnHomeWifi));
        Assert.Equal(PostProvisionOwnerNetworkSatisfaction.FunctionalExpectedWlanIdentityUnobservable,
            PostProvisionNetworkRecoveryEngine.Satisfaction(HomeWifi, OnHomeWifi with { WlanSsid = null }));
        Assert.Equal(PostProvisionOwnerNetworkSatisfaction.FunctionalPhysicalPath,
            PostProvisionNetworkRecoveryEngine.Satisfaction(HomeWifi, OnHomeWifi with { WlanAssociated = false, WlanSsid = null, PhysicalUnderlayAdapter = "Ethernet" }));
        Assert.Equal(PostProvisionOwnerNetworkSatisfaction.NotSatisfied, PostProvisionNetworkRecoveryEngine.Satisfaction(HomeWifi, Offline));
    }

    [Fact]
    public async Task RecoveryNeedsNoResetWhenRestoredAndVerifiesOnlyOnALaterBootWhenSatisfied()
    {
        var store = await TestContinuity.FreshStoreAsync();
        store.State.PreProvisionWlanIntent = HomeWifi;
        var live = OnHomeWifi;
        // The lambda captures the local live, so reassigning it later changes what the engine sees
        // on its next read.
        var engine = new PostProvisionNetworkRecoveryEngine(store, _ => Task.FromResult(live), TimeSpan.Zero);

        var checkpoint = await engine.ExecuteNetworkResetCheckpointAsync();
        Assert.Equal(EvbedexStepStatus.AlreadySatisfied, checkpoint.Status);
        Assert.Null(store.State.PostProvisionNetworkResetIssuedBootNumber);

        // A reset issued in this very boot cannot be verified until a later one.
        store.State.PostProvisionNetworkResetIssuedBootNumber = store.State.BootCount;
        var sameBoot = await engine.ExecuteNetworkRestorationAsync();
        Assert.Equal(EvbedexStepStatus.Failed, sameBoot.Status);

        // One boot earlier meets the boot rule, and the same setup completes once online, so this
        // failure comes from the offline network.
        store.State.PostProvisionNetworkResetIssuedBootNumber = store.State.BootCount - 1;
        live = Offline;
        var unsatisfied = await engine.ExecuteNetworkRestorationAsync();
        Assert.Equal(EvbedexStepStatus.Failed, unsatisfied.Status);
        Assert.False(store.State.PostProvisionNetworkResetVerified);
        Assert.NotNull(store.State.PostProvisionNetworkAttention);

        live = OnHomeWifi;
        var restored = await engine.ExecuteNetworkRestorationAsync();
        Assert.Equal(EvbedexStepStatus.Completed, restored.Status);
        Assert.True(store.State.PostProvisionNetworkResetVerified);
        Assert.Equal(ProvisioningCheckpoint.NetworkRestored, store.State.ProvisioningCheckpoint);
        Assert.Equal(PostProvisionMissionCatalog.MvpFinalization, PostProvisionMissionCatalog.ResolveCurrent(store.State));
    }

    [Fact]
    public async Task MissionSealsAtPr9130AndTheStateBecomesMissionComplete()
    {
        var (store, engine) = await TestContinuity.RunningMissionAsync();

        // Walk the registered provisioning graph from its entry to the post-provision seal.
        var stepId = "PR-0100";
        var walked = new List<string>();
        while (true)
        {
            // Ids starting with PR-91 are resolved from the post-provision catalog. Others are
            // built directly from the id with the PROVISIONING group and the PathAStandard route.
            var step = stepId.StartsWith("PR-91", StringComparison.Ordinal)
                ? PostProvisionMissionCatalog.ResolveStep(stepId)
                : new EvbedexMissionStepIdentity(stepId, stepId, "PROVISIONING", ProvisioningRoute.PathAStandard.ToString());
            await engine.ExecuteStepAsync(step, _ => Task.FromResult(EvbedexMissionStepResult.Completed(stepId + " verified.")));
            walked.Add(stepId);
            if (stepId == PostProvisionMissionCatalog.MvpFinalization.StepId)
                break;
            // Only the first registered successor is taken, so the walk follows one path.
            stepId = ProvisioningSuccessorAdmissionGate.GetRegisteredSuccessors(stepId).First();
        }
        await engine.CompleteMissionAsync(PostProvisionMissionCatalog.MvpFinalization.StepId, "Provisioning Manager 1.0 sealed.");
        await store.MarkMissionCompleteAsync();

        Assert.Equal(["PR-9100", "PR-9110", "PR-9120", "PR-9130"], walked.TakeLast(4));
        Assert.Equal(EvbedexMissionStatus.Completed, engine.Snapshot.Status);
        Assert.Equal("PR-9130", engine.Snapshot.LastCompletedStepId);
        Assert.Equal(ProvisioningCheckpoint.MissionComplete, store.State.ProvisioningCheckpoint);
    }

    [Fact]
    public async Task AStepParkedByAnOwnerPauseWakesWhenTheSystemResumesItsExactSuccessor()
    {
        var (_, engine) = await TestContinuity.RunningMissionAsync();
        var stepId = "PR-0100";
        while (stepId != "PR-9110")
        {
            var step = new EvbedexMissionStepIdentity(stepId, stepId, "PROVISIONING", ProvisioningRoute.PathAStandard.ToString());
            await engine.ExecuteStepAsync(step, _ => Task.FromResult(EvbedexMissionStepResult.Completed(stepId + " verified.")));
            stepId = ProvisioningSuccessorAdmissionGate.GetRegisteredSuccessors(stepId).First();
        }

        // The owner pauses while PR-9110 runs: it finishes and its caller waits before PR-9120.
        var parked = engine.ExecuteStepAsync(PostProvisionMissionCatalog.ResolveStep("PR-9110"), async _ =>
        {
            await engine.RequestPauseAsync();
            return EvbedexMissionStepResult.Completed("PR-9110 verified.");
        });
        // Polls every 10 ms until the engine reports Paused.
        while (engine.Snapshot.Status != EvbedexMissionStatus.Paused)
            await Task.Delay(10);
        Assert.False(parked.IsCompleted);

        await engine.ResumeSystemExactSuccessorAsync(PostProvisionMissionCatalog.ResolveStep("PR-9120"), "Live truth verified.");

        // WaitAsync bounds the wait at five seconds; a caller that never wakes fails with a
        // timeout.
        await parked.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("PR-9120", engine.Snapshot.CurrentStepId);
    }

    [Fact]
    public void DevicesWithoutASecuredPackageNeedAttentionAndAreNotInstalled()
    {
        var wifi = new PostProvisionDriverDevice(@"PCI\VEN_8086&DEV_A0F0\3&1", "Wi-Fi 6 AX201", [@"PCI\VEN_8086&DEV_A0F0&SUBSYS_00748086"], 28);
        var camera = new PostProvisionDriverDevice(@"USB\VID_04F2\1", "Camera", [@"USB\VID_04F2&PID_B6D9"], 28);
        // The hash list has an .inf and a .cat entry, and only the .inf becomes an admitted path.
        var package = new AdePackageResult(Guid.NewGuid(), Guid.NewGuid(), DriverDependencyKind.WiFi, "Wi-Fi 6 AX201", "Intel",
            @"PCI\VEN_8086&DEV_A0F0", "oem42.inf", "22.190.0.4", AdePackageSource.WindowsDriverStore, @"C:\Vault\WiFi",
            true, true, true, true, true, true, "validated", [new AdeFileHash("netwtw08.inf", 10, "AA"), new AdeFileHash("netwtw08.cat", 10, "BB")]);

        var covered = PostProvisionDriverAssuranceEngine.Reconcile([wifi], [package]);
        var uncovered = PostProvisionDriverAssuranceEngine.Reconcile([wifi, camera], [package]);

        Assert.True(covered.InstallRequired);
        Assert.False(covered.UnresolvedWithoutPackage);
        Assert.Equal([Path.Combine(@"C:\Vault\WiFi", "netwtw08.inf")], covered.AdmittedInfPaths);
        Assert.True(uncovered.UnresolvedWithoutPackage);
        Assert.Equal(2, uncovered.Attention.Count);
        Assert.Single(uncovered.AdmittedInfPaths);
        Assert.Contains(uncovered.Evidence, line => line.StartsWith("Camera") && line.Contains("no secured package"));
    }
}
