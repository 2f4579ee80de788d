using System.Security.Cryptography;
using System.Text.Json;
using SyriLio.Platform.Engines.Assessment;
using SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Models;
using SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Reports;
using SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Services;
using SyriLio.Platform.Evbedex.AssuredDriver.Correlation.Models;
using SyriLio.Platform.Evbedex.AssuredDriver.Models;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;

namespace SyriLio.Platform.Tests;

public sealed class ScanStageTests
{
    /// <summary>
    /// Order matters. The first 18 keys are the base assessment checks in the order they are
    /// emitted, and all 24 must match the operation descriptors.
    /// </summary>
    private static readonly string[] Keys =
    [
        "windows.version", "system.architecture", "security.admin", "system.pendingrestart",
        "platform.firmware", "platform.uefi", "platform.secureboot", "platform.tpm",
        "compatibility.cpu", "compatibility.windows11", "storage.available", "storage.health",
        "storage.cleanup", "services.windowsupdate", "services.installer", "recovery.restorepoint",
        "environment.power", "network.connectivity", "drivers.hardware", "drivers.network.plan",
        "drivers.dependencies", "drivers.vault", "network.recovery.readiness", "compatibility.prepared"
    ];

    [Fact]
    public async Task BaseAssessmentReadsThisMachineAgainstTheStorageRequirement()
    {
        var vault = new FixedVault();
        // A requirement of 0 GB passes on any machine, and one of 1,000,000 GB cannot be met,
        // which forces ActionRequired.
        var roomy = await new ProvisioningAssessmentEngine(vault, requiredStorageGb: 0).RunAsync(null, CancellationToken.None);
        var cramped = await new ProvisioningAssessmentEngine(vault, requiredStorageGb: 1_000_000).RunAsync(null, CancellationToken.None);

        Assert.Equal(Keys.Take(18), roomy.Checks.Select(check => check.Key));
        Assert.Equal(ProvisioningAssessmentEngine.OperationDescriptors.Count, Keys.Length);
        Assert.Equal(AssessmentStatus.Pass, roomy.Checks.Single(c => c.Key == "storage.available").Status);
        var storage = cramped.Checks.Single(c => c.Key == "storage.available");
        Assert.Equal(AssessmentStatus.ActionRequired, storage.Status);
        Assert.True(storage.IsBlocking);
        Assert.True(cramped.StorageRemediationAvailable);
        // The shortfall is the requirement minus free space, compared to one decimal place; for
        // example, 250.4 GB free gives 999749.6.
        Assert.Equal(1_000_000 - cramped.AvailableStorageGb, cramped.AdditionalStorageRequiredGb, 1);
        Assert.Contains("Driver Vault preserved: vault ready", roomy.Checks.Single(c => c.Key == "storage.cleanup").Detail);
        if (!OperatingSystem.IsWindows())
        {
            // Off Windows the servicing registry cannot be read: the restart check stays unknown, not pending.
            var restart = roomy.Checks.Single(c => c.Key == "system.pendingrestart");
            Assert.Equal(AssessmentEvidenceDisposition.Unknown, restart.EvidenceDisposition);
            Assert.False(restart.IsBlocking);
            Assert.True(roomy.Checks.Single(c => c.Key == "windows.version").IsBlocking);
        }
    }

    [Fact]
    public void AcceptanceAdmitsTheSuccessorOnlyWithoutBlockersAndWithTheCommittedBookmark()
    {
        // Every check passes and none blocks; network.recovery.readiness carries NotRequired
        // evidence, and all others carry Verified.
        AssessmentCheckResult Pass(string key) => new(key, key, AssessmentStatus.Pass, "ok", "ok", false,
            key == "network.recovery.readiness" ? AssessmentEvidenceDisposition.NotRequired : AssessmentEvidenceDisposition.Verified);
        var passed = new ProvisioningAssessmentResult(DateTimeOffset.UtcNow, Keys.Select(Pass).ToArray(), 24, 120);
        var lowStorage = passed with
        {
            Checks = passed.Checks.Select(c => c.Key == "storage.available"
                ? c with { Status = AssessmentStatus.Blocked, IsBlocking = true, Summary = "20 GB free of 24 GB" }
                : c).ToArray()
        };
        // Unknown evidence on a passing check does not block, but it marks the result as ready
        // with degraded coverage.
        var unknownTpm = passed with
        {
            Checks = passed.Checks.Select(c => c.Key == "platform.tpm" ? c with { EvidenceDisposition = AssessmentEvidenceDisposition.Unknown } : c).ToArray()
        };
        // With requireBookmark set, only a state carrying the acceptance flag, verdict id and
        // bookmark id admits the successor.
        var committed = new EvbedexOperationalState { ScanPrepareAccepted = true, ScanPrepareAcceptanceVerdictId = "v1", MissionEvidenceBookmarkId = "b1" };

        var blocked = ScanPrepareAcceptanceContract.Evaluate(lowStorage, new EvbedexOperationalState(), requireBookmark: false);
        var degraded = ScanPrepareAcceptanceContract.Evaluate(unknownTpm, new EvbedexOperationalState(), requireBookmark: false);
        var withoutBookmark = ScanPrepareAcceptanceContract.Evaluate(passed, new EvbedexOperationalState(), requireBookmark: true);
        var accepted = ScanPrepareAcceptanceContract.Evaluate(passed, committed, requireBookmark: true);

        Assert.False(blocked.SuccessorEligible);
        // Each blocking reason is written as key, colon, then the check summary.
        Assert.Contains("storage.available: 20 GB free of 24 GB", blocked.BlockingReasons);
        Assert.True(degraded.SuccessorEligible);
        Assert.True(degraded.ReadyWithDegradedCoverage);
        Assert.False(withoutBookmark.SuccessorEligible);
        Assert.True(accepted.SuccessorEligible);
        Assert.Equal("Scan / Prepare accepted.", accepted.Summary);
    }

    [Fact]
    public void NetworkRecoveryPlanningIsReadyOnlyForAdaptersWithHardwareIdentity()
    {
        // An empty correlation supplies only the snapshot id that links the discovery and the
        // plan.
        var hardware = new SyriLio.Platform.Evbedex.HardwareTruth.Correlation.HardwareCorrelationEngine().Correlate([], null, DateTime.UtcNow, TimeSpan.Zero);
        // Only the hardware ids differ between the two plans, so any difference in evidence comes
        // from them.
        NetworkDriverIdentity Adapter(params string[] hardwareIds) => new(
            "Intel Ethernet I219-V", "Intel", NetworkAdapterKind.Ethernet, "{no-such-interface}", "00:11:22:33:44:55", @"PCI\VEN_8086&DEV_15BC\1",
            hardwareIds, "Intel", "12.19.2.45", DateTime.UtcNow, "oem12.inf", true, true, true, true, 0.95, "test");
        DriverDependencyPlan Plan(NetworkDriverIdentity adapter)
        {
            var discovery = new AssuredDriverDiscoverySnapshot(Guid.NewGuid(), hardware.SnapshotId, DateTime.UtcNow, TimeSpan.Zero, [adapter], 0.95, []);
            var (dependencies, warnings) = SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Planning.DriverDependencyPlanner.Build(hardware, discovery);
            return new DriverDependencyPlan(Guid.NewGuid(), hardware.SnapshotId, discovery.SnapshotId, DateTime.UtcNow, TimeSpan.Zero, dependencies, warnings, 0.9);
        }

        var identified = Plan(Adapter(@"PCI\VEN_8086&DEV_15BC&SUBSYS_00008086"));
        // With no hardware ids the Ethernet dependency is only inferred, and network recovery
        // planning is not ready.
        var anonymous = Plan(Adapter());

        var ethernet = Assert.Single(identified.Dependencies, d => d.Kind == DriverDependencyKind.Ethernet);
        Assert.Equal(DependencyEvidenceState.Verified, ethernet.EvidenceState);
        Assert.True(identified.NetworkRecoveryPlanningReady);
        Assert.Equal(DependencyEvidenceState.Inferred, Assert.Single(anonymous.Dependencies, d => d.Kind == DriverDependencyKind.Ethernet).EvidenceState);
        Assert.False(anonymous.NetworkRecoveryPlanningReady);
    }

    private sealed class FixedVault : SyriLio.Platform.Contracts.Provisioning.IDriverVaultReadinessProvider
    {
        public SyriLio.Platform.Contracts.Provisioning.DriverVaultReadiness GetReadiness() => new(true, "vault ready");
    }

    [Fact]
    public async Task VaultReusesAValidatedPackageRefusesATamperedOneAndReportsIt()
    {
        var vault = Directory.CreateTempSubdirectory("syrilio-vault-").FullName;
        File.WriteAllText(Path.Combine(vault, "netwtw.inf"), "[Version]");
        File.WriteAllText(Path.Combine(vault, "netwtw.cat"), "catalog");
        // Records the length and the uppercase hex SHA-256 that reuse re-checks against the file
        // on disk.
        AdeFileHash Hash(string name) => new(name, new FileInfo(Path.Combine(vault, name)).Length,
            Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(vault, name)))));
        var dependency = new DriverDependency(Guid.NewGuid(), DriverDependencyKind.WiFi, DriverDependencyPriority.Critical,
            "Wi-Fi 6 AX201", "Intel", @"PCI\VEN_8086&DEV_A0F0", [@"PCI\VEN_8086&DEV_A0F0"], "Intel", "22.190.0.4", "oem42.inf", true,
            "network recovery", DependencyEvidenceState.Verified, 1, 1, 1, 1, true, true, null!, []);
        var exported = new AdePackageResult(Guid.NewGuid(), Guid.NewGuid(), DriverDependencyKind.WiFi, "Wi-Fi 6 AX201", "Intel",
            @"PCI\VEN_8086&DEV_A0F0", "oem42.inf", "22.190.0.4", AdePackageSource.WindowsDriverStore, vault,
            true, true, true, true, true, true, "validated", [Hash("netwtw.inf"), Hash("netwtw.cat")]);
        // The exported package result with its file hashes, together with a validation record,
        // sits beside the package files.
        File.WriteAllText(Path.Combine(vault, "metadata.json"), JsonSerializer.Serialize(exported));
        File.WriteAllText(Path.Combine(vault, "validation.json"), "{\"Validated\":true}");

        var reused = await AdeVaultReconciler.TryReuseAsync(dependency, vault, CancellationToken.None);
        // Appending changes both the length and the hash of the catalog, so the second reuse must
        // return null.
        File.AppendAllText(Path.Combine(vault, "netwtw.cat"), "tampered");
        var tampered = await AdeVaultReconciler.TryReuseAsync(dependency, vault, CancellationToken.None);

        Assert.NotNull(reused);
        Assert.Equal(dependency.DependencyId, reused.DependencyId);
        // The count of 2 matches the two recorded hashes.
        Assert.Contains("2 file hashes re-verified", reused.Message);
        Assert.Null(tampered);

        var graph = new AdeDependencyGraph(Guid.NewGuid(), Guid.NewGuid(), DateTime.UtcNow, [], [], ["No chipset package was proven."]);
        var report = AdeAcquisitionReportBuilder.Build(new AdeAcquisitionSnapshot(
            Guid.NewGuid(), Guid.NewGuid(), DateTime.UtcNow, TimeSpan.FromSeconds(2), AdeAcquisitionState.Ready, graph, [reused], graph.Warnings));
        Assert.Contains("State:       READY", report);
        Assert.Contains("[WiFi] Wi-Fi 6 AX201 — VALIDATED", report);
        Assert.Contains("  - No chipset package was proven.", report);
    }
}
