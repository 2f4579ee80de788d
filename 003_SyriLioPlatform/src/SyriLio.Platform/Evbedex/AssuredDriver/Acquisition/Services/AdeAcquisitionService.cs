/*
 * Secures the driver packages needed to bring networking back after recovery. Each run takes the
 * current dependency plan and has the correlation service turn it into a graph. It then picks
 * critical Ethernet and WiFi dependencies plus export-eligible parent and ancestor nodes, and
 * either reuses or exports each one into a per-device vault folder, where the files are hashed and
 * the results written out. The results are rolled into a snapshot that is persisted, handed to the
 * operational state store and announced on the engineering event bus. A single-slot semaphore runs
 * acquisitions one at a time, so Current and the files on disk are written by one run at a time.
 */
namespace SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Runtime;
using SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Contracts;
using SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Models;
using SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Reports;
using SyriLio.Platform.Evbedex.AssuredDriver.Correlation.Contracts;
using SyriLio.Platform.Evbedex.AssuredDriver.Correlation.Models;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Contracts;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;

public sealed class AdeAcquisitionService : IAdeAcquisitionService
{
    /// <summary>
    /// Shared by every JSON file this class writes: the package metadata, validation, graph and
    /// snapshot files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly IDriverDependencyIntelligenceService _ddi;
    private readonly IAdeDependencyCorrelationService _correlation;
    /// <summary>
    /// Held for the whole of AcquireAsync, so a second caller waits until the first run has
    /// finished or thrown.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AdeAcquisitionService(
        IDriverDependencyIntelligenceService ddi,
        IAdeDependencyCorrelationService correlation)
    {
        _ddi = ddi ?? throw new ArgumentNullException(nameof(ddi));
        _correlation = correlation ?? throw new ArgumentNullException(nameof(correlation));
    }

    /// <summary>
    /// Stays null until a run gets past all package work; a run that throws earlier leaves the
    /// previous snapshot in place.
    /// </summary>
    public AdeAcquisitionSnapshot? Current { get; private set; }
    /// <summary>
    /// Reads false when no snapshot exists yet.
    /// </summary>
    public bool AcquireReady => Current?.AcquireReady ?? false;

    /// <summary>
    /// Raised at the very end of AcquireAsync, after files are persisted and events published,
    /// while the gate is still held.
    /// </summary>
    public event Action<AdeAcquisitionSnapshot>? AcquisitionCompleted;
    /// <summary>
    /// Raised once per validated package during the export loop, before the snapshot exists, so
    /// handlers cannot rely on Current reflecting this run yet.
    /// </summary>
    public event Action<AdePackageResult>? PackagePersisted;

    public async Task<AdeAcquisitionSnapshot> AcquireAsync(CancellationToken cancellationToken = default)
    {
        // Waiting happens outside the try, so a cancelled wait never reaches the finally and never
        // releases a slot it did not take.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Both preconditions throw before any event is published or any directory is created.
            DriverDependencyPlan plan = _ddi.Current
                ?? throw new InvalidOperationException("ADE acquisition requires a completed DDI plan.");
            if (!plan.NetworkRecoveryPlanningReady)
            {
                throw new InvalidOperationException("DDI has not established an accepted network recovery plan.");
            }
            // Shared by every event published in this run, including those from
            // ExportInstalledPackageAsync, so listeners can group them.
            Guid correlationId = Guid.NewGuid();
            Stopwatch clock = Stopwatch.StartNew();
            Publish(
                "ADE Acquisition Started",
                "Securing your network recovery drivers.",
                $"ADE::ACQUIRE State=START Plan={plan.PlanId}",
                EngineeringOutcome.Started,
                correlationId,
                1.0);
            AdeDependencyGraph graph = await _correlation.CorrelateAsync(plan, cancellationToken);
            // Confidence is the proven share of graph nodes, e.g. 3 proven of 4 nodes gives 0.75;
            // an empty graph reports 0 instead of dividing by zero.
            Publish(
                "ADE Dependency Correlation Complete",
                "Protecting required platform dependency drivers.",
                $"ADE::CORRELATE Graph={graph.GraphId} Nodes={graph.Nodes.Count} Proven={graph.ProvenNodeCount} Exportable={graph.ExportEligibleCount}",
                EngineeringOutcome.Verified,
                correlationId,
                graph.Nodes.Count == 0 ? 0 : (double)graph.ProvenNodeCount / graph.Nodes.Count,
                details: string.Join(Environment.NewLine, graph.Warnings));

            // Plan entries come first in the concatenation, so when a plan dependency and a graph
            // node share the same INF and device identity (compared case-insensitively), the plan
            // entry survives the GroupBy and the node is dropped.
            DriverDependency[] jobs = plan.Dependencies
                .Where(d => d.Priority == DriverDependencyPriority.Critical)
                .Where(d => d.Kind is DriverDependencyKind.Ethernet or DriverDependencyKind.WiFi)
                .Where(d => d.SearchEligible)
                .Concat(graph.Nodes
                    .Where(node => node.Relationship is AdeDependencyRelationship.Parent or AdeDependencyRelationship.Ancestor)
                    .Where(node => node.ExportEligible)
                    .Select(ToDriverDependency))
                .GroupBy(d => d.InstalledInf + "|" + d.DeviceIdentity, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();
            List<AdePackageResult> results = [];
            List<string> warnings = [.. graph.Warnings];
            foreach (DriverDependency dependency in jobs)
            {
                // Checked between packages: packages already exported stay in the vault and their
                // PackagePersisted events have fired, but Current is not updated.
                cancellationToken.ThrowIfCancellationRequested();
                AdePackageResult result = await ExportInstalledPackageAsync(
                    dependency,
                    graph,
                    correlationId,
                    cancellationToken);
                results.Add(result);
                if (result.Validated)
                {
                    PackagePersisted?.Invoke(result);
                }
                // Only failures add a warning, prefixed with the device name so the report shows
                // which device failed.
                if (!result.Validated)
                {
                    warnings.Add($"{dependency.DeviceName}: {result.Message}");
                }
            }

            clock.Stop();
            // No jobs at all counts as Failed, not Ready. Otherwise, for example, 3 jobs with 2
            // validated gives Partial, and 3 with none validated gives Failed.
            AdeAcquisitionState state = jobs.Length == 0
                ? AdeAcquisitionState.Failed
                : results.All(r => r.Validated)
                    ? AdeAcquisitionState.Ready
                    : results.Any(r => r.Validated)
                        ? AdeAcquisitionState.Partial
                        : AdeAcquisitionState.Failed;
            // The snapshot gets its own new id, separate from the correlation id used for events.
            AdeAcquisitionSnapshot snapshot = new(
                Guid.NewGuid(),
                plan.PlanId,
                DateTime.UtcNow,
                clock.Elapsed,
                state,
                graph,
                results,
                warnings);
            // Current is set before Persist, so if Persist throws, Current already holds this
            // snapshot but no completion events fire.
            Current = snapshot;
            string report = AdeAcquisitionReportBuilder.Build(snapshot);
            Persist(snapshot, report);
            // Two packages can resolve to the same vault folder when their category, vendor,
            // device and version segments match, so the paths are de-duplicated
            // case-insensitively.
            string[] securedPayloadPaths = snapshot.Packages
                .Where(package => package.Validated)
                .Select(package => package.VaultPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            await App.OperationalStateStore.SetSecuredRecoveryDriverPayloadsAsync(
                securedPayloadPaths,
                cancellationToken);
            // The confidence is the validated share of requested packages, e.g. 2 of 4 gives 0.5,
            // or 0 when nothing was requested.
            Publish(
                snapshot.AcquireReady ? "ADE Acquire Ready" : "ADE Acquisition Requires Attention",
                snapshot.AcquireReady
                    ? "Your network recovery drivers are protected and ready."
                    : string.Empty,
                $"ADE::ACQUIRE State={(snapshot.AcquireReady ? "READY" : state.ToString().ToUpperInvariant())} Validated={snapshot.ValidatedCount}/{snapshot.RequestedCount}",
                snapshot.AcquireReady
                    ? EngineeringOutcome.Verified
                    : EngineeringOutcome.Failed,
                correlationId,
                snapshot.RequestedCount == 0 ? 0 : (double)snapshot.ValidatedCount / snapshot.RequestedCount,
                clock.Elapsed,
                report);
            // The extra readiness event splits package counts into network kinds (Ethernet, WiFi)
            // and every other kind.
            if (snapshot.AcquireReady)
            {
                Publish(
                    "Recovery Resources Secured",
                    "Recovery drivers are secured. EVBEDEX is continuing the system assessment and preparing your provisioning path.",
                    $"EVBEDEX::READY Source=ADE NetworkPackages={snapshot.Packages.Count(p => p.Kind is DriverDependencyKind.Ethernet or DriverDependencyKind.WiFi)} PlatformPackages={snapshot.Packages.Count(p => p.Kind is not DriverDependencyKind.Ethernet and not DriverDependencyKind.WiFi)}",
                    EngineeringOutcome.Verified,
                    correlationId,
                    1.0,
                    details: report);
            }
            AcquisitionCompleted?.Invoke(snapshot);
            return snapshot;
        }
        finally
        {
            _gate.Release();
        }
    }

    public string BuildConsoleReport() => AdeAcquisitionReportBuilder.Build(Current);

    /// <summary>
    /// Returns a result for every dependency rather than throwing on validation failure. Only a
    /// failed pnputil start, cancellation or an I/O error escapes to the caller.
    /// </summary>
    private static async Task<AdePackageResult> ExportInstalledPackageAsync(
        DriverDependency dependency,
        AdeDependencyGraph graph,
        Guid correlationId,
        CancellationToken cancellationToken)
    {
        // A null INF becomes empty here and is then rejected by the availability check further
        // down.
        string inf = dependency.InstalledInf?.Trim() ?? string.Empty;
        // Uses the first hardware id and falls back to the device identity when the list is empty.
        string hardwareId = dependency.HardwareIds.FirstOrDefault() ?? dependency.DeviceIdentity;
        string vendor = SafeSegment(dependency.Manufacturer);
        string device = SafeSegment(NormalizeHardwareId(hardwareId));
        string version = SafeSegment(dependency.InstalledVersion);
        // Any kind not listed falls into Platform\Dependencies.
        string category = dependency.Kind switch
        {
            DriverDependencyKind.Ethernet => System.IO.Path.Combine("Network", "Ethernet"),
            DriverDependencyKind.WiFi => System.IO.Path.Combine("Network", "WiFi"),
            DriverDependencyKind.Chipset => System.IO.Path.Combine("Platform", "Chipset"),
            DriverDependencyKind.Usb => System.IO.Path.Combine("Platform", "USB"),
            DriverDependencyKind.ManagementEngine => System.IO.Path.Combine("Platform", "ManagementEngine"),
            DriverDependencyKind.PlatformSecurityProcessor => System.IO.Path.Combine("Platform", "PlatformSecurityProcessor"),
            _ => System.IO.Path.Combine("Platform", "Dependencies")
        };
        // For example, an Ethernet device from VendorA with hardware id
        // PCI\VEN_1234&DEV_5678&SUBSYS_0001 and version 1.2.3 lands in
        // DriverVault\Network\Ethernet\VendorA\PCI_VEN_1234&DEV_5678\1.2.3.
        string vaultPath = System.IO.Path.Combine(
            RuntimePaths.DriverVault,
            category,
            vendor,
            device,
            version);
        // Created before the reuse check and before the INF check, so even a dependency that later
        // fails leaves its folder behind.
        Directory.CreateDirectory(vaultPath);
        // A non-null result means the existing vault contents were accepted, and the export,
        // hashing and file writes below are skipped entirely.
        AdePackageResult? reused = await AdeVaultReconciler.TryReuseAsync(
            dependency,
            vaultPath,
            cancellationToken);
        if (reused is not null)
        {
            Publish(
                $"{dependency.Kind} Package Reused",
                string.Empty,
                $"ADE::REUSE Kind={dependency.Kind} INF={inf} HWID={hardwareId} Result=PASS",
                EngineeringOutcome.Verified,
                correlationId,
                1.0,
                details: reused.Message);
            return reused;
        }
        Publish(
            $"Exporting {dependency.Kind} Package",
            string.Empty,
            $"ADE::EXPORT Kind={dependency.Kind} INF={inf} HWID={hardwareId}",
            EngineeringOutcome.InProgress,
            correlationId,
            dependency.Confidence);

        // The literal Unknown is treated the same as a missing INF, so pnputil is never run with
        // it.
        if (string.IsNullOrWhiteSpace(inf) || inf.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
        {
            return Failed(
                dependency,
                hardwareId,
                inf,
                vaultPath,
                "Installed INF identity is unavailable.");
        }

        // ArgumentList passes each argument separately, so vault paths containing spaces need no
        // manual quoting.
        ProcessStartInfo startInfo = new()
        {
            FileName = "pnputil.exe",
            ArgumentList = { "/export-driver", inf, vaultPath },
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        using Process process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Could not start pnputil.exe.");
        string stdout = await process.StandardOutput.ReadToEndAsync(cancellationToken);
        string stderr = await process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        // A zero exit code alone does not validate the package; the file checks below must also
        // pass.
        bool exported = process.ExitCode == 0;
        // Enumerates everything under the vault folder recursively, not only files written by this
        // export.
        string[] files = Directory.Exists(vaultPath)
            ? Directory.GetFiles(vaultPath, "*", SearchOption.AllDirectories)
            : [];
        bool infPresent = files.Any(f => Path.GetExtension(f).Equals(".inf", StringComparison.OrdinalIgnoreCase));
        bool catPresent = files.Any(f => Path.GetExtension(f).Equals(".cat", StringComparison.OrdinalIgnoreCase));
        List<AdeFileHash> hashes = [];
        // Sorted case-insensitively so the hash manifest lists files in the same order on every
        // run.
        foreach (string file in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            await using FileStream stream = File.OpenRead(file);
            string hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
            hashes.Add(new AdeFileHash(Path.GetRelativePath(vaultPath, file), stream.Length, hash));
        }
        // Signature evidence needs both the installed driver's signed flag and a catalog file in
        // the export.
        bool signatureEvidencePresent = dependency.InstalledDriverSigned && catPresent;
        // Every check must hold; for example, a clean export whose driver is flagged unsigned
        // still fails on SignedEvidence.
        bool validated = exported && infPresent && catPresent && signatureEvidencePresent && hashes.Count > 0;
        // The failure text carries the exit code, each flag and pnputil's own output, trimmed, so
        // the warning list shows why the package failed.
        string message = validated
            ? "Driver Store package exported, hashed, and validated."
            : $"Validation failed. Exit={process.ExitCode}; INF={infPresent}; CAT={catPresent}; SignedEvidence={signatureEvidencePresent}. {stderr} {stdout}".Trim();
        AdePackageResult result = new(
            Guid.NewGuid(),
            dependency.DependencyId,
            dependency.Kind,
            dependency.DeviceName,
            dependency.Manufacturer,
            hardwareId,
            inf,
            dependency.InstalledVersion,
            AdePackageSource.WindowsDriverStore,
            vaultPath,
            exported,
            infPresent,
            catPresent,
            signatureEvidencePresent,
            hashes.Count > 0,
            validated,
            message,
            hashes);
        // These three files are written whether or not the package validated, and after hashing,
        // so they are not part of this run's manifest.
        File.WriteAllText(Path.Combine(vaultPath, "metadata.json"), JsonSerializer.Serialize(result, JsonOptions));
        File.WriteAllText(
            Path.Combine(vaultPath, "validation.json"),
            JsonSerializer.Serialize(new
            {
                result.Validated,
                result.Exported,
                result.InfPresent,
                result.CatalogPresent,
                result.SignatureEvidencePresent,
                result.HashManifestCreated,
                hashes
            }, JsonOptions));
        // Keeps only the nodes tied to this dependency, matched by source id or by INF name, but
        // writes the graph's full edge list.
        File.WriteAllText(
            Path.Combine(vaultPath, "dependencygraph.json"),
            JsonSerializer.Serialize(new
            {
                graph.GraphId,
                graph.DdiPlanId,
                DependencyId = dependency.DependencyId,
                Nodes = graph.Nodes.Where(node =>
                    node.SourceDependencyId == dependency.DependencyId
                    || string.Equals(node.InfName, dependency.InstalledInf, StringComparison.OrdinalIgnoreCase)),
                graph.Edges
            }, JsonOptions));
        Publish(
            validated ? $"{dependency.Kind} Package Validated" : $"{dependency.Kind} Package Rejected",
            string.Empty,
            $"ADE::VALIDATE Kind={dependency.Kind} Result={(validated ? "PASS" : "FAIL")} Files={hashes.Count} INF={infPresent} CAT={catPresent} Signed={signatureEvidencePresent}",
            validated ? EngineeringOutcome.Verified : EngineeringOutcome.Failed,
            correlationId,
            validated ? 1.0 : 0.0,
            details: message);
        return result;
    }

    /// <summary>
    /// Adapts a graph node to the plan's dependency shape so it can go through the same export
    /// path. The proven and export-eligible flags become 1 or 0 values and a verified or
    /// insufficient evidence state. The instance id stands in when no matching hardware id exists.
    /// </summary>
    private static DriverDependency ToDriverDependency(AdeDependencyNode node)
    {
        return new DriverDependency(
            node.NodeId,
            node.Kind,
            node.Priority,
            node.DeviceName,
            node.Manufacturer,
            node.InstanceId,
            string.IsNullOrWhiteSpace(node.MatchingHardwareId)
                ? [node.InstanceId]
                : [node.MatchingHardwareId],
            node.DriverProvider,
            node.DriverVersion,
            node.InfName,
            true,
            node.Reason,
            node.Proven ? DependencyEvidenceState.Verified : DependencyEvidenceState.Insufficient,
            node.Proven ? 1 : 0,
            node.Proven ? 1 : 0,
            0,
            node.ExportEligible ? 1 : 0,
            node.ExportEligible,
            node.ExportEligible,
            null,
            node.Evidence);
    }

    /// <summary>
    /// Every check flag is false and the hash list is empty; this builds the result for
    /// dependencies rejected before pnputil runs.
    /// </summary>
    private static AdePackageResult Failed(DriverDependency d, string hardwareId, string inf, string path, string message) =>
        new(Guid.NewGuid(), d.DependencyId, d.Kind, d.DeviceName, d.Manufacturer, hardwareId, inf,
            d.InstalledVersion, AdePackageSource.WindowsDriverStore, path, false, false, false, false,
            false, false, message, Array.Empty<AdeFileHash>());

    /// <summary>
    /// Writes three tiers: Latest files overwritten every run, timestamped history copies, and
    /// write-once copies keyed by acquisition and graph id.
    /// </summary>
    private static void Persist(AdeAcquisitionSnapshot snapshot, string report)
    {
        string reportDirectory = Path.Combine(RuntimePaths.Reports, "ADE Acquisition");
        string snapshotDirectory = Path.Combine(RuntimePaths.Snapshots, "ADE Acquisition");
        string history = Path.Combine(snapshotDirectory, "History");
        Directory.CreateDirectory(reportDirectory);
        Directory.CreateDirectory(history);
        // The stamp has one-second resolution, so two runs in the same second overwrite each
        // other's timestamped history files.
        string stamp = snapshot.TimestampUtc.ToString("yyyyMMdd_HHmmss");
        string snapshotJson = JsonSerializer.Serialize(snapshot, JsonOptions);
        File.WriteAllText(Path.Combine(reportDirectory, "ADE_Acquisition_Latest.txt"), report);
        File.WriteAllText(Path.Combine(snapshotDirectory, "ADE_Acquisition_Latest.json"), snapshotJson);
        File.WriteAllText(
            Path.Combine(snapshotDirectory, "ADE_DependencyGraph_Latest.json"),
            JsonSerializer.Serialize(snapshot.DependencyGraph, JsonOptions));
        // Serialized once more so the same text feeds both the timestamped copy and the write-once
        // graph copy.
        string graphJson = JsonSerializer.Serialize(snapshot.DependencyGraph, JsonOptions);
        File.WriteAllText(Path.Combine(history, $"ADE_Acquisition_{stamp}.json"), snapshotJson);
        File.WriteAllText(Path.Combine(history, $"ADE_DependencyGraph_{stamp}.json"), graphJson);
        // Identity filenames are immutable. A deliberate new package/decision must create
        // new evidence identities rather than overwriting older forensic proof.
        WriteImmutableEvidence(
            Path.Combine(history, $"ADE_Acquisition_{snapshot.AcquisitionId:N}.json"),
            snapshotJson);
        WriteImmutableEvidence(
            Path.Combine(history, $"ADE_DependencyGraph_{snapshot.DependencyGraph.GraphId:N}.json"),
            graphJson);
    }

    /// <summary>
    /// Write-once: a new path is written, an existing file with identical text is left alone, and
    /// differing text throws IOException. Each run has a fresh acquisition id, but a graph id seen
    /// before with different content aborts Persist.
    /// </summary>
    private static void WriteImmutableEvidence(string path, string content)
    {
        if (!File.Exists(path))
        {
            File.WriteAllText(path, content);
            return;
        }
        if (!string.Equals(File.ReadAllText(path), content, StringComparison.Ordinal))
        {
            throw new IOException($"Immutable ADE evidence changed for existing identity: {path}");
        }
    }

    /// <summary>
    /// Keeps the first two &amp;-separated parts and replaces slashes, e.g.
    /// PCI\VEN_1234&amp;DEV_5678&amp;SUBSYS_0001&amp;REV_01 becomes PCI_VEN_1234&amp;DEV_5678.
    /// </summary>
    private static string NormalizeHardwareId(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Unknown-Hardware";
        }
        string[] parts = value.Split('&');
        string simplified = string.Join("&", parts.Take(2));
        return simplified.Replace('\\', '_').Replace('/', '_');
    }

    /// <summary>
    /// Makes one folder name: blank becomes Unknown, characters invalid in file names become
    /// underscores, and the result is cut to 80 characters to keep vault paths short.
    /// </summary>
    private static string SafeSegment(string? value)
    {
        string protectedValue = string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Trim();
        foreach (char character in Path.GetInvalidFileNameChars())
        {
            protectedValue = protectedValue.Replace(character, '_');
        }
        return protectedValue.Length <= 80 ? protectedValue : protectedValue[..80];
    }

    private static void Publish(
        string title,
        string owner,
        string matrix,
        EngineeringOutcome outcome,
        Guid correlationId,
        double confidence,
        TimeSpan? duration = null,
        string details = "")
    {
        // Only the two final acquisition titles and the reuse and export titles built in
        // ExportInstalledPackageAsync get an action id; every other title publishes an empty one.
        string actionId = title switch
        {
            "ADE Acquire Ready" => "SC-0480",
            "ADE Acquisition Requires Attention" => "SC-0485",
            _ when title.EndsWith(" Package Reused", StringComparison.OrdinalIgnoreCase) =>
                "SC-0470",
            _ when title.StartsWith("Exporting ", StringComparison.OrdinalIgnoreCase) =>
                "SC-0475",
            _ => string.Empty
        };
        // Severity and lifecycle both follow the outcome: Failed maps to Error and Failed,
        // Verified to Verified twice, Started or InProgress to Information and Started, and
        // anything else to Information and Completed.
        EngineeringEventBus.Instance.Publish(new EngineeringEvent
        {
            ActionId = actionId,
            Engine = EngineeringEngine.AssuredDriver,
            Category = EngineeringCategory.Driver,
            Severity = outcome == EngineeringOutcome.Failed ? EngineeringSeverity.Error : outcome == EngineeringOutcome.Verified ? EngineeringSeverity.Verified : EngineeringSeverity.Information,
            Outcome = outcome,
            Lifecycle = outcome switch
            {
                EngineeringOutcome.Verified => SystoryLifecycleState.Verified,
                EngineeringOutcome.Failed => SystoryLifecycleState.Failed,
                EngineeringOutcome.Started or EngineeringOutcome.InProgress => SystoryLifecycleState.Started,
                _ => SystoryLifecycleState.Completed
            },
            Title = title,
            OwnerNarrative = owner,
            EngineeringNarrative = $"ADE | {title.ToUpperInvariant()}",
            MatrixNarrative = matrix,
            Details = details,
            Confidence = confidence,
            CorrelationId = correlationId,
            Duration = duration
        });
    }
}
