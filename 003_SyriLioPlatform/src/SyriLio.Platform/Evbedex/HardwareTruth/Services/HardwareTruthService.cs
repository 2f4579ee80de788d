/*
 * Runs every configured hardware provider in turn, merges their fragments into one snapshot,
 * stores it with a text report and announces each stage on the engineering event bus.
 * EstablishAsync is the single entry point. It admits one caller at a time through a one-slot
 * semaphore and seeds correlation with the last known snapshot. It then awaits each provider's
 * discovery, hands the fragments to the correlation engine, and saves and publishes the result.
 * Current and the TruthEstablished event expose the latest snapshot to other code, and
 * BuildConsoleReport renders whatever Current holds.
 */
using System.Diagnostics;
using SyriLio.Platform;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Evbedex.HardwareTruth.CanonicalModel;
using SyriLio.Platform.Evbedex.HardwareTruth.Contracts;
using SyriLio.Platform.Evbedex.HardwareTruth.Correlation;
using SyriLio.Platform.Evbedex.HardwareTruth.Discovery;
using SyriLio.Platform.Evbedex.HardwareTruth.Inventory;
using SyriLio.Platform.Evbedex.HardwareTruth.Models;
using SyriLio.Platform.Evbedex.HardwareTruth.Providers;
using SyriLio.Platform.Evbedex.HardwareTruth.Reports;

namespace SyriLio.Platform.Evbedex.HardwareTruth.Services;

public sealed class HardwareTruthService : IHardwareTruthService
{
    /// <summary>
    /// One-slot gate so only one EstablishAsync run touches Current, the store and the correlation
    /// engine at a time; SemaphoreSlim is not reentrant, so code running inside a run must not
    /// await EstablishAsync on the same instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HardwareCorrelationEngine _correlation = new();
    private readonly HardwareTruthInventoryStore _store = new();
    /// <summary>
    /// Providers run in list order, which also fixes the order of discovery events and of the
    /// fragments handed to correlation.
    /// </summary>
    private readonly IReadOnlyList<IHardwareTruthProvider> _providers;

    public HardwareTruthSnapshot? Current { get; private set; }

    /// <summary>
    /// Reads false before the first run, and afterwards reflects only the correlation engine's own
    /// Established flag, not the stricter check used for the final event.
    /// </summary>
    public bool IsEstablished => Current?.Established == true;

    public event Action<HardwareTruthSnapshot>? TruthEstablished;

    /// <summary>
    /// Default wiring with six providers; the order written here is the order they are queried.
    /// </summary>
    public HardwareTruthService()
        : this(
        [
            new WmiHardwareTruthProvider(),
            new StorageHardwareTruthProvider(),
            new NetworkHardwareTruthProvider(),
            new FirmwareSecurityProvider(),
            new RegistryDeviceProvider(),
            new LibreHardwareMonitorProvider()
        ])
    {
    }

    public HardwareTruthService(IReadOnlyList<IHardwareTruthProvider> providers)
    {
        // The list reference is stored as given; an empty list produces a run with no fragments.
        _providers = providers;
    }

    public async Task<HardwareTruthSnapshot> EstablishAsync(CancellationToken cancellationToken = default)
    {
        // Taken outside the try, so a cancellation while waiting throws without reaching the
        // Release in finally.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Start time handed to correlation, captured in UTC before any provider work.
            DateTime started = DateTime.UtcNow;

            Stopwatch sw = Stopwatch.StartNew();

            Guid correlationId = Guid.NewGuid();

            Publish(
                "BT-0510",
                "boot.hardware_truth.evaluation.started",
                "Hardware Truth Evaluation",
                "Learning about your computer...",
                "EEA::HardwareTruth.Evaluation",
                EngineeringOutcome.Started,
                SystoryLifecycleState.Started,
                correlationId,
                1d,
                evidence: $"TelemetryReadiness={App.TelemetryHub.Readiness}");

            // The in-memory snapshot wins over the stored one, so only the first run in a process
            // reads a baseline from the store.
            HardwareTruthSnapshot previous = Current ?? _store.LoadPrevious();

            List<HardwareDiscoveryFragment> fragments = [];

            foreach (IHardwareTruthProvider provider in _providers)
            {
                // Cancellation is checked only between providers; a provider already running sees
                // the token through DiscoverAsync.
                cancellationToken.ThrowIfCancellationRequested();

                Stopwatch providerClock = Stopwatch.StartNew();

                // Names outside the known set still get events, under the generic unregistered
                // key.
                string providerSemanticKey = ResolveProviderSemanticKey(provider.Name);

                Publish(
                    "BT-0510",
                    providerSemanticKey,
                    provider.Name + " Discovery",
                    "",
                    $"Provider={provider.Name} State=START",
                    EngineeringOutcome.Started,
                    SystoryLifecycleState.Started,
                    correlationId,
                    1d);

                // A provider that throws ends the whole run: nothing is correlated, Current is
                // unchanged and the finally block releases the gate.
                HardwareDiscoveryFragment result =
                    await provider.DiscoverAsync(cancellationToken);

                fragments.Add(result);

                providerClock.Stop();

                // The text shows the provider's own reported duration, while the event's Duration
                // is the locally measured providerClock, so the two can differ.
                Publish(
                    "BT-0510",
                    providerSemanticKey,
                    provider.Name + " Discovery",
                    "",
                    $"Provider={provider.Name} Duration={result.Observation.Duration.TotalMilliseconds:N0}ms Success={result.Observation.Success}",
                    result.Observation.Success
                        ? EngineeringOutcome.Completed
                        : EngineeringOutcome.Failed,
                    result.Observation.Success
                        ? SystoryLifecycleState.Verified
                        : SystoryLifecycleState.Failed,
                    correlationId,
                    result.Observation.Confidence,
                    providerClock.Elapsed,
                    details:
                        $"Provider={provider.Name}; Success={result.Observation.Success}; Confidence={result.Observation.Confidence:P1}");
            }

            // Stopped before correlation, so the elapsed time passed on and published covers
            // provider discovery only.
            sw.Stop();

            HardwareTruthSnapshot snapshot =
                _correlation.Correlate(
                    fragments,
                    previous,
                    started,
                    sw.Elapsed);

            // Current is set before saving, so a Save that throws still leaves the new snapshot in
            // memory but skips the final event and TruthEstablished.
            Current = snapshot;

            string report = HardwareTruthReportBuilder.Build(snapshot);

            _store.Save(snapshot, report);

            // Stricter than snapshot.Established: it also needs at least one provider observation
            // and every observation successful. For example, five successes and one failure
            // publish the degraded event even if correlation marked the snapshot established.
            bool established =
                snapshot.Established
                && snapshot.ProviderObservations.Count > 0
                && snapshot.ProviderObservations.All(observation => observation.Success);

            Publish(
                "BT-0510",
                established
                    ? "boot.hardware_truth.established"
                    : "boot.hardware_truth.degraded",
                established
                    ? "Hardware Truth Established"
                    : "Hardware Truth Degraded",
                established
                    ? "Your computer is ready."
                    : "Hardware Truth is available with degraded provider coverage.",
                established
                    ? $"EEA::HardwareTruth.Established Confidence={snapshot.DiscoveryConfidence:P1} Correlation=PASS"
                    : $"EEA::HardwareTruth.Degraded Confidence={snapshot.DiscoveryConfidence:P1} Correlation=PARTIAL",
                established
                    ? EngineeringOutcome.Verified
                    : EngineeringOutcome.Completed,
                established
                    ? SystoryLifecycleState.Verified
                    : SystoryLifecycleState.Degraded,
                correlationId,
                snapshot.DiscoveryConfidence,
                sw.Elapsed,
                report);

            // Raised while the gate is still held, after the final event, for both the established
            // and the degraded outcome.
            TruthEstablished?.Invoke(snapshot);

            return snapshot;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Uses the same builder as the report saved with each snapshot, applied to whatever Current
    /// holds now.
    /// </summary>
    public string BuildConsoleReport()
        => HardwareTruthReportBuilder.Build(Current);

    /// <summary>
    /// Matches exact, case-sensitive provider names; a renamed provider falls through to the
    /// unregistered key.
    /// </summary>
    private static string ResolveProviderSemanticKey(string providerName)
    {
        return providerName switch
        {
            "WMI" =>
                "boot.hardware_truth.provider.wmi.observed",

            "Storage" =>
                "boot.hardware_truth.provider.storage.observed",

            "Network" =>
                "boot.hardware_truth.provider.network.observed",

            "Firmware/TPM/SecureBoot" =>
                "boot.hardware_truth.provider.firmware_security.observed",

            "Registry/SetupAPI" =>
                "boot.hardware_truth.provider.registry_setupapi.observed",

            "LibreHardwareMonitor" =>
                "boot.hardware_truth.provider.librehardwaremonitor.observed",

            _ =>
                "boot.hardware_truth.provider.unregistered"
        };
    }

    /// <summary>
    /// Shared event factory for every stage. When evidence is blank, Evidence repeats details, so
    /// per-provider completion events carry their details text as evidence.
    /// </summary>
    private static void Publish(
        string actionId,
        string eventSemanticKey,
        string title,
        string owner,
        string matrix,
        EngineeringOutcome outcome,
        SystoryLifecycleState lifecycle,
        Guid correlationId,
        double confidence,
        TimeSpan? duration = null,
        string details = "",
        string evidence = "")
    {
        // Severity follows lifecycle only: Failed becomes Critical, Verified becomes Verified, and
        // every other state, such as Started or Degraded, becomes Information.
        EngineeringEventBus.Instance.Publish(new EngineeringEvent

        {
            ActionId = actionId,
            EventSemanticKey = eventSemanticKey,
            Engine = EngineeringEngine.HardwareDiscovery,
            Category = EngineeringCategory.Discovery,

            Severity =
                lifecycle == SystoryLifecycleState.Failed
                    ? EngineeringSeverity.Critical
                    : lifecycle == SystoryLifecycleState.Verified
                        ? EngineeringSeverity.Verified
                        : EngineeringSeverity.Information,

            Outcome = outcome,
            Lifecycle = lifecycle,

            Title = title,

            OwnerNarrative = owner,

            EngineeringNarrative =
                $"HARDWARE_TRUTH | {title.ToUpperInvariant()}",

            MatrixNarrative = matrix,

            Details = details,

            Evidence = string.IsNullOrWhiteSpace(evidence)
                ? details
                : evidence,

            Confidence = confidence,
            CorrelationId = correlationId,
            Duration = duration
        });
    }
}
