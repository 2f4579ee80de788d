/*
 * Runs network driver discovery on top of an established hardware snapshot, one run at a time, and
 * keeps the result in Current. DiscoverAsync publishes a start event and runs
 * NetworkDriverDiscovery off the calling thread. It then builds the snapshot and text report,
 * persists both, and publishes one event per adapter plus a closing event, all sharing one
 * correlation id. DiscoveryCompleted subscribers are told last. Persist writes latest files, a
 * timestamped history copy and a write-once copy keyed by snapshot id.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using SyriLio.Platform.Evbedex.AssuredDriver.Contracts;
using SyriLio.Platform.Evbedex.AssuredDriver.Discovery;
using SyriLio.Platform.Evbedex.AssuredDriver.Models;
using SyriLio.Platform.Evbedex.AssuredDriver.Reports;
using SyriLio.Platform.Evbedex.HardwareTruth.Contracts;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Runtime;
using SyriLio.Platform.Engines;
namespace SyriLio.Platform.Evbedex.AssuredDriver.Services;

public sealed class AssuredDriverService : IAssuredDriverService
{
    /// <summary>
    /// Shared by every Persist call, so every JSON file is written indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly IHardwareTruthService _hardwareTruth;
    /// <summary>
    /// Single-slot semaphore that lets only one DiscoverAsync run at a time; later callers wait
    /// asynchronously.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AssuredDriverService(IHardwareTruthService hardwareTruth) => _hardwareTruth = hardwareTruth ?? throw new ArgumentNullException(nameof(hardwareTruth));

    public AssuredDriverDiscoverySnapshot? Current { get; private set; }
    public bool IsEstablished => Current?.Established == true;
    public event Action<AssuredDriverDiscoverySnapshot>? DiscoveryCompleted;

    public async Task<AssuredDriverDiscoverySnapshot> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        // Acquired before the try, so a cancellation while waiting throws without releasing a slot
        // that was never taken.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Discovery reads the hardware snapshot, so it refuses to start without one; this
            // throw comes before any event is published.
            if (!_hardwareTruth.IsEstablished || _hardwareTruth.Current is null)
                throw new InvalidOperationException("ADE requires established Hardware Truth before driver discovery can begin.");

            var correlationId = Guid.NewGuid();
            var clock = Stopwatch.StartNew();
            Publish("ADE Discovery Started", "Preparing your network drivers.", "ADE::DISCOVERY State=START Source=HardwareTruth", EngineeringOutcome.Started, correlationId, 1.0);
            // The token only stops the task from starting; once Discover is running it completes.
            var (adapters, matrix) = await Task.Run(() => NetworkDriverDiscovery.Discover(_hardwareTruth.Current), cancellationToken);
            clock.Stop();
            // Mean of per-adapter confidence, e.g. 0.8 and 0.6 give 0.7; no adapters gives 0
            // rather than letting Average throw on an empty sequence.
            var confidence = adapters.Count == 0 ? 0 : adapters.Average(adapter => adapter.Confidence);
            var snapshot = new AssuredDriverDiscoverySnapshot(Guid.NewGuid(), _hardwareTruth.Current.SnapshotId, DateTime.UtcNow, clock.Elapsed, adapters, confidence, matrix);
            // Current is set before any file is written, so if Persist throws, the new snapshot is
            // still exposed but no adapter or closing events are published.
            Current = snapshot;
            var report = AssuredDriverReportBuilder.Build(snapshot);
            Persist(snapshot, report);
            // Adapter events carry an empty owner narrative and the adapter's own confidence.
            foreach (var adapter in adapters)
                Publish($"{adapter.AdapterKind} Adapter Discovered", string.Empty,
                    $"ADE::ADAPTER Kind={adapter.AdapterKind} Active={adapter.IsActive} Provider={adapter.DriverProvider} Version={adapter.DriverVersion} HWID={adapter.HardwareIds.FirstOrDefault() ?? "N/A"}",
                    EngineeringOutcome.InProgress, correlationId, adapter.Confidence, details: adapter.DiscoveryNote);
            var outcome = snapshot.Established ? EngineeringOutcome.Verified : EngineeringOutcome.Failed;
            Publish(
                snapshot.Established ? "ADE Discovery Complete" : "ADE Discovery Incomplete",
                snapshot.Established ? "Driver preparation complete." : "We could not confidently identify your network drivers yet.",
                $"ADE::DISCOVERY State={(snapshot.Established ? "VERIFIED" : "INCOMPLETE")} Ethernet={snapshot.EthernetCount} WiFi={snapshot.WiFiCount} Active={snapshot.ActiveCount} Confidence={snapshot.DiscoveryConfidence:P1}",
                outcome,
                correlationId,
                snapshot.DiscoveryConfidence,
                clock.Elapsed,
                report);
            // Handlers run synchronously while the gate is still held.
            DiscoveryCompleted?.Invoke(snapshot);
            return snapshot;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Reports on whatever Current holds, which is null until a discovery has built a snapshot.
    /// </summary>
    public string BuildConsoleReport() => AssuredDriverReportBuilder.Build(Current);

    private static void Persist(AssuredDriverDiscoverySnapshot snapshot, string report)
    {
        var reportRoot = RuntimePaths.DriverTruthReports;
        var jsonRoot = RuntimePaths.DriverTruthSnapshots;
        var historyRoot = Path.Combine(jsonRoot, "History");
        // History sits under the snapshot root, so creating it also creates that root.
        Directory.CreateDirectory(reportRoot);
        Directory.CreateDirectory(historyRoot);
        // Clears DriverTruth*.json files and any History folder from the report root before the
        // new files go in.
        RemoveLegacyOperationalReportFiles(reportRoot, "DriverTruth");
        // Second precision: two snapshots in the same second share one timestamped file, and the
        // later one overwrites it.
        var formatted = snapshot.TimestampUtc.ToString("yyyyMMdd_HHmmss");
        var json = JsonSerializer.Serialize(snapshot, JsonOptions);
        File.WriteAllText(Path.Combine(reportRoot, "DriverTruth_Latest.txt"), report);
        File.WriteAllText(Path.Combine(jsonRoot, "DriverTruth_Latest.json"), json);
        File.WriteAllText(Path.Combine(historyRoot, $"DriverTruth_{formatted}.json"), json);
        // Keyed by the snapshot's fresh Guid, so this file is normally new.
        WriteImmutableEvidence(Path.Combine(historyRoot, $"DriverTruth_{snapshot.SnapshotId:N}.json"), json);
    }

    private static void WriteImmutableEvidence(string path, string content)
    {
        // Write-once: an existing file with identical text is left alone, and any difference
        // throws out through DiscoverAsync.
        if (!File.Exists(path)) { File.WriteAllText(path, content); return; }
        if (!string.Equals(File.ReadAllText(path), content, StringComparison.Ordinal))
            throw new IOException("Immutable Driver Truth evidence changed for existing identity: " + path);
    }

    private static void RemoveLegacyOperationalReportFiles(string reportRoot, string prefix)
    {
        // Only prefixed .json files are removed; delete failures are swallowed so a locked file
        // does not stop persisting.
        foreach (var file in Directory.EnumerateFiles(reportRoot, prefix + "*.json"))
        {
            try { File.Delete(file); } catch { }
        }

        var fullHistory = Path.Combine(reportRoot, "History");
        if (Directory.Exists(fullHistory))
        {
            try { Directory.Delete(fullHistory, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// The three discovery titles get fixed action ids, adapter titles get an empty id with
    /// ade.adapter.discovered, and any other title becomes ade.event.unregistered. Failed maps to
    /// Error severity and the Failed lifecycle, and Verified maps to Verified for both. Started and
    /// InProgress give Information severity and the Started lifecycle; other outcomes give
    /// Information and Completed. PreviousState is NotEstablished only for Started.
    /// </summary>
    private static void Publish(string title, string ownerNarrative, string matrixNarrative, EngineeringOutcome outcome, Guid correlationId, double confidence, TimeSpan? duration = null, string details = "") =>
        EngineeringEventBus.Instance.Publish(new EngineeringEvent
        {
            ActionId = title switch
            {
                "ADE Discovery Started" => "SC-0400",
                "ADE Discovery Complete" => "SC-0410",
                "ADE Discovery Incomplete" => "SC-0415",
                _ when title.Contains("Adapter Discovered", StringComparison.OrdinalIgnoreCase) => string.Empty,
                _ => string.Empty
            },
            EventSemanticKey = title switch
            {
                "ADE Discovery Started" => "ade.discovery.started",
                "ADE Discovery Complete" => "ade.discovery.completed",
                "ADE Discovery Incomplete" => "ade.discovery.incomplete",
                _ when title.Contains("Adapter Discovered", StringComparison.OrdinalIgnoreCase) => "ade.adapter.discovered",
                _ => "ade.event.unregistered"
            },
            Target = "Network Driver Inventory",
            PreviousState = outcome == EngineeringOutcome.Started ? "NotEstablished" : string.Empty,
            ResultingState = outcome.ToString(),
            Engine = EngineeringEngine.AssuredDriver,
            Category = EngineeringCategory.Driver,
            Severity = outcome == EngineeringOutcome.Failed ? EngineeringSeverity.Error : outcome == EngineeringOutcome.Verified ? EngineeringSeverity.Verified : EngineeringSeverity.Information,
            Outcome = outcome,
            Lifecycle = outcome == EngineeringOutcome.Verified ? SystoryLifecycleState.Verified : outcome == EngineeringOutcome.Failed ? SystoryLifecycleState.Failed : outcome == EngineeringOutcome.Started || outcome == EngineeringOutcome.InProgress ? SystoryLifecycleState.Started : SystoryLifecycleState.Completed,
            Title = title,
            OwnerNarrative = ownerNarrative,
            EngineeringNarrative = $"ADE | {title.ToUpperInvariant()}",
            MatrixNarrative = matrixNarrative,
            Details = details,
            Confidence = confidence,
            CorrelationId = correlationId,
            Duration = duration
        });
}
