/*
 * Repairs drivers after provisioning using only packages that were secured earlier. Problem
 * devices are read from WMI, and secured packages are read from metadata.json in the vault folders
 * listed in the store. Reconcile pairs each device with the first validated package whose hardware
 * ID prefixes, or is prefixed by, one of the device's IDs. InstallAsync passes the admitted INF
 * paths to pnputil in order and stops at the first refusal. VerifyAsync re-reads the problem
 * devices and reports which planned ones remain.
 */
using System.Diagnostics;
using System.Text.Json;
using SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Models;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.HardwareTruth.Providers;

namespace SyriLio.Platform.Engines.Provisioning;

public sealed record PostProvisionDriverDevice(string InstanceId, string Name, IReadOnlyList<string> HardwareIds, int ProblemCode);

public sealed record PostProvisionDriverPlan(
    IReadOnlyList<PostProvisionDriverDevice> Attention,
    IReadOnlyList<string> AdmittedInfPaths,
    IReadOnlyList<string> Evidence)
{
    /// <summary>A device needs attention and no secured package matches it: nothing may be installed for it.</summary>
    public bool UnresolvedWithoutPackage { get; init; }

    /// <summary>
    /// A plan can need no install and still have unresolved devices, when no package matched any of
    /// them.
    /// </summary>
    public bool InstallRequired => AdmittedInfPaths.Count > 0;
}

/// <summary>
/// Post-provision driver assurance: live devices with driver problems are reconciled against the
/// packages secured and validated in the Driver Vault at Scan; only the INFs whose hardware identity
/// matches a problem device are installed (pnputil), and the devices are verified afterwards.
/// </summary>
public sealed class PostProvisionDriverAssuranceEngine
{
    private readonly EvbedexOperationalStateStore _store;

    public PostProvisionDriverAssuranceEngine(EvbedexOperationalStateStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// The WMI query and file reads are synchronous, so they run on a pool thread.
    /// </summary>
    public Task<PostProvisionDriverPlan> InventoryAndReconcileAsync() =>
        Task.Run(() => Reconcile(ReadProblemDevices(), ReadSecuredPackages(_store.State.SecuredRecoveryDriverPayloads)));

    public async Task<IReadOnlyList<string>> InstallAsync(PostProvisionDriverPlan plan)
    {
        var installed = new List<string>();
        foreach (var inf in plan.AdmittedInfPaths)
        {
            // Each INF is added and installed. The path is quoted so spaces survive, and standard
            // output is drained before the wait so the child cannot stall on a full pipe.
            using var process = Process.Start(new ProcessStartInfo("pnputil.exe", $"/add-driver \"{inf}\" /install")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            }) ?? throw new InvalidOperationException("pnputil.exe could not be started.");
            await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            // 3010 is the Windows success-with-restart-required code and is accepted like 0. Any
            // other exit throws, later INFs are not attempted, and the list of INFs installed so
            // far is not returned.
            if (process.ExitCode is not (0 or 3010))
                throw new InvalidOperationException($"pnputil refused {inf} (exit {process.ExitCode}).");
            installed.Add($"{Path.GetFileName(inf)} installed (exit {process.ExitCode})");
        }

        return installed;
    }

    public Task<(bool Verified, IReadOnlyList<PostProvisionDriverDevice> Unresolved, string Summary)> VerifyAsync(PostProvisionDriverPlan plan) =>
        Task.Run(() =>
        {
            var live = ReadProblemDevices();
            // A planned device stays unresolved while a live problem device has the same instance
            // ID, compared ignoring case. Devices outside the plan affect only the overall count
            // in the summary.
            IReadOnlyList<PostProvisionDriverDevice> unresolved = plan.Attention
                .Where(device => live.Any(problem => string.Equals(problem.InstanceId, device.InstanceId, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            var summary = unresolved.Count == 0
                ? $"All {plan.Attention.Count} device(s) that needed attention are healthy; {live.Count} device(s) still report problems overall."
                : $"{unresolved.Count} device(s) still report driver problems: {string.Join(", ", unresolved.Select(device => device.Name))}.";
            return (unresolved.Count == 0, unresolved, summary);
        });

    internal static PostProvisionDriverPlan Reconcile(IReadOnlyList<PostProvisionDriverDevice> problems, IReadOnlyList<AdePackageResult> packages)
    {
        var admitted = new List<string>();
        var evidence = new List<string> { $"ProblemDevices={problems.Count}; SecuredPackages={packages.Count}" };
        var unresolved = false;
        foreach (var device in problems)
        {
            // The match works both ways. A package ID PCI\VEN_1&DEV_2 matches device ID
            // PCI\VEN_1&DEV_2&SUBSYS_3, and a longer package ID also matches a shorter device ID.
            // Only the first matching package is considered.
            var package = packages.FirstOrDefault(candidate => candidate.Validated && device.HardwareIds.Any(id =>
                id.StartsWith(candidate.HardwareId, StringComparison.OrdinalIgnoreCase) ||
                candidate.HardwareId.StartsWith(id, StringComparison.OrdinalIgnoreCase)));
            // A matched package without an .inf file leaves the device unresolved, the same as no
            // match.
            var inf = package?.Files.FirstOrDefault(file => file.RelativePath.EndsWith(".inf", StringComparison.OrdinalIgnoreCase));
            if (package is null || inf is null)
            {
                unresolved = true;
                evidence.Add($"{device.Name} (code {device.ProblemCode}): no secured package matches.");
                continue;
            }

            // Devices sharing a package admit its INF only once; duplicates are detected ignoring
            // case.
            var path = Path.Combine(package.VaultPath, inf.RelativePath);
            if (!admitted.Contains(path, StringComparer.OrdinalIgnoreCase))
                admitted.Add(path);
            evidence.Add($"{device.Name} (code {device.ProblemCode}): admitted {package.InfName} {package.DriverVersion}.");
        }

        // Attention holds every problem device, matched or not, so verification checks all of
        // them.
        return new PostProvisionDriverPlan(problems, admitted, evidence) { UnresolvedWithoutPackage = unresolved };
    }

    /// <summary>
    /// The filter on a nonzero ConfigManagerErrorCode selects devices that Windows reports with a
    /// problem. A device without a HardwareID array gets an empty list and can never match.
    /// </summary>
    private static IReadOnlyList<PostProvisionDriverDevice> ReadProblemDevices() =>
        WmiQuery.Execute("SELECT DeviceID, Name, HardwareID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0")
            .Select(row => new PostProvisionDriverDevice(
                WmiQuery.Text(row, "DeviceID"),
                WmiQuery.Text(row, "Name"),
                WmiQuery.Read(row, "HardwareID") is string[] ids ? ids : [],
                WmiQuery.Int(row, "ConfigManagerErrorCode")))
            .ToArray();

    /// <summary>The packages ADE secured at Scan (their vault folders are recorded in the operational state).</summary>
    private static IReadOnlyList<AdePackageResult> ReadSecuredPackages(IEnumerable<string> payloadPaths)
    {
        var packages = new List<AdePackageResult>();
        // Folders without metadata.json are skipped and malformed JSON is ignored. Only packages
        // marked Validated are kept, and Reconcile checks Validated again.
        foreach (var metadata in payloadPaths.Select(path => Path.Combine(path, "metadata.json")).Where(File.Exists))
        {
            try
            {
                if (JsonSerializer.Deserialize<AdePackageResult>(File.ReadAllText(metadata)) is { Validated: true } package)
                    packages.Add(package);
            }
            catch (JsonException)
            {
            }
        }

        return packages;
    }
}
