using System;
using System.Threading;
using System.Threading.Tasks;
using TaskCreationOptions = System.Threading.Tasks.TaskCreationOptions;
using SyriLio.Platform.EventArchitecture.Events;

namespace SyriLio.Platform.Engines.InstrumentationDiscovery;

/// <summary>
/// Publishes telemetry snapshots to in-process SyriLio modules.
/// </summary>
/// <remarks>
/// Startup semantics:
/// The first coherent snapshot is latched as READY and releases
/// all telemetry readiness waiters.
///
/// If no coherent telemetry arrives before the configured timeout,
/// the hub publishes DEGRADED readiness.
///
/// This hub is intentionally in-process only to preserve deterministic latency
/// and monolith execution semantics.
/// </remarks>
public sealed class TelemetryHub
{
    private readonly object _gate = new();

    /// <summary>
    /// Continuations run asynchronously so that TrySetResult inside Publish never runs awaiting
    /// waiters inline on the publisher's thread.
    /// </summary>
    private readonly TaskCompletionSource<TelemetryReadinessResult> _readinessTcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// One id per hub instance, shared by every lifecycle event it raises, ties the startup events
    /// together.
    /// </summary>
    private readonly Guid _startupCorrelationId = Guid.NewGuid();

    private TelemetrySnapshot? _latestSnapshot;

    private TelemetryReadinessState _readiness =
        TelemetryReadinessState.Pending;

    /// <summary>
    /// This flag is never reset, so the first-coherent event fires at most once per hub.
    /// </summary>
    private bool _firstCoherentReportPublished;

    /// <summary>
    /// Raised whenever a telemetry snapshot is published.
    /// Callbacks execute synchronously and must remain lightweight.
    /// </summary>
    public event Action<TelemetrySnapshot>? SnapshotUpdated;

    /// <summary>
    /// Most recent telemetry snapshot observed by the system.
    /// </summary>
    public TelemetrySnapshot? LatestSnapshot
    {
        get
        {
            lock (_gate)
            {
                return _latestSnapshot;
            }
        }
    }

    /// <summary>
    /// Current startup/runtime telemetry readiness state.
    /// Thread-safe snapshot.
    /// </summary>
    public TelemetryReadinessState Readiness
    {
        get
        {
            lock (_gate)
            {
                return _readiness;
            }
        }
    }

    /// <summary>
    /// True once the first coherent telemetry report has been observed.
    /// Latched permanently after successful startup readiness.
    /// </summary>
    public bool FirstCoherentReportPublished
    {
        get
        {
            lock (_gate)
            {
                return _firstCoherentReportPublished;
            }
        }
    }

    /// <summary>
    /// Publish a telemetry snapshot to the monolith.
    /// </summary>
    /// <param name="snapshot">
    /// Snapshot to publish.
    /// </param>
    /// <remarks>
    /// The first coherent telemetry report latches READY and releases
    /// startup readiness waiters.
    ///
    /// Listener exceptions are swallowed intentionally to prevent
    /// telemetry callbacks from destabilizing the publisher thread.
    /// </remarks>
    public void Publish(
        TelemetrySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var firstCoherentReport = false;
        // This is set only in the same call that sets firstCoherentReport, so startupEvidence is
        // always filled when the Ready event is raised.
        var publishReadyReport = false;

        string startupEvidence = string.Empty;

        lock (_gate)
        {
            _latestSnapshot = snapshot;

            if (!_firstCoherentReportPublished
                && IsCoherent(snapshot))
            {
                _firstCoherentReportPublished = true;
                firstCoherentReport = true;
                startupEvidence = BuildEvidence(snapshot);
            }

            // Only Pending can move to Ready. After Degraded, a later coherent snapshot still
            // raises the first-coherent event but never changes readiness or completes the task,
            // so Degraded stays terminal.
            if (_readiness == TelemetryReadinessState.Pending
                && _firstCoherentReportPublished)
            {
                _readiness =
                    TelemetryReadinessState.Ready;

                publishReadyReport = true;
            }
        }

        // Lifecycle events and the task completion happen outside the lock, so event-bus handlers
        // never run while holding _gate.
        if (firstCoherentReport)
        {
            PublishLifecycleEvent(
                actionId: "BT-0410",
                eventSemanticKey: "boot.telemetry.first_coherent_report",
                title: "Telemetry First Coherent Report Published",
                outcome: EngineeringOutcome.Completed,
                lifecycle: SystoryLifecycleState.Completed,
                narrative: "Telemetry produced the first coherent startup report.",
                evidence: startupEvidence);
        }

        if (publishReadyReport)
        {
            var result = new TelemetryReadinessResult(
                TelemetryReadinessState.Ready,
                snapshot,
                startupEvidence);

            _readinessTcs.TrySetResult(result);

            PublishLifecycleEvent(
                actionId: "BT-0410",
                eventSemanticKey: "boot.telemetry.readiness.ready",
                title: "Telemetry Readiness Gate Resolved",
                outcome: EngineeringOutcome.Verified,
                lifecycle: SystoryLifecycleState.Verified,
                narrative: "Telemetry readiness resolved READY.",
                evidence: startupEvidence);
        }

        // The delegate is copied to a local first, so an unsubscribe on another thread cannot null
        // it between the check and the loop.
        var handler = SnapshotUpdated;

        if (handler is null)
        {
            return;
        }

        // Each subscriber is invoked separately, so a throwing subscriber does not stop later ones
        // from receiving the snapshot.
        foreach (var callback in handler.GetInvocationList())
        {
            try
            {
                ((Action<TelemetrySnapshot>)callback)(snapshot);
            }
            catch (Exception)
            {
                // Intentionally swallowed to avoid destabilizing publisher.
            }
        }
    }

    /// <summary>
    /// Waits for the startup telemetry contract to reach terminal readiness.
    ///
    /// Resolution rules:
    /// 1. Returns READY when the first coherent telemetry report is published.
    /// 2. Returns DEGRADED when the configured timeout expires before any
    ///    coherent telemetry is produced.
    ///
    /// This call is single-fire and idempotent once readiness is resolved.
    /// </summary>
    /// <param name="timeout">
    /// Maximum time to wait before resolving DEGRADED.
    /// </param>
    /// <param name="cancellationToken">
    /// External cancellation token.
    /// </param>
    /// <returns>
    /// A terminal startup readiness result.
    /// </returns>
    public async Task<TelemetryReadinessResult>
        WaitForReadinessAsync(
            TimeSpan timeout,
            CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // Evidence here is built from the latest snapshot, which may be newer than the one
            // that latched Ready.
            if (_readiness == TelemetryReadinessState.Ready)
            {
                return new TelemetryReadinessResult(
                    TelemetryReadinessState.Ready,
                    _latestSnapshot,
                    BuildEvidence(_latestSnapshot));
            }

            if (_readiness == TelemetryReadinessState.Degraded)
            {
                return new TelemetryReadinessResult(
                    TelemetryReadinessState.Degraded,
                    _latestSnapshot,
                    BuildEvidence(_latestSnapshot));
            }
        }

        try
        {
            // The timeout is measured from this call, not from hub creation. Cancellation throws
            // out of this method and leaves readiness Pending.
            return await _readinessTcs.Task
                .WaitAsync(timeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            TelemetryReadinessResult degradedResult;

            bool degraded = false;

            lock (_gate)
            {
                // Only the first waiter to time out while still Pending moves the hub to Degraded
                // and raises the degraded event. Later timeouts reuse the stored state.
                if (_readiness == TelemetryReadinessState.Pending)
                {
                    _readiness =
                        TelemetryReadinessState.Degraded;

                    degraded = true;
                }

                degradedResult =
                    new TelemetryReadinessResult(
                        _readiness,
                        _latestSnapshot,
                        BuildEvidence(_latestSnapshot));
            }

            // If Publish latched Ready between the timeout and the lock above, this call does
            // nothing and the returned result reports Ready. Otherwise the task completes with
            // Degraded, so other pending waiters also receive Degraded.
            _readinessTcs.TrySetResult(degradedResult);

            if (degraded)
            {
                PublishLifecycleEvent(
                    actionId: "BT-0410",
                    eventSemanticKey: "boot.telemetry.readiness.degraded",
                    title: "Telemetry Readiness Gate Resolved Degraded",
                    outcome: EngineeringOutcome.Completed,
                    lifecycle: SystoryLifecycleState.Degraded,
                    narrative: "Telemetry readiness reached its bounded deadline and resolved DEGRADED/PARTIAL.",
                    evidence: degradedResult.Evidence);
            }

            return degradedResult;
        }
    }

    /// <summary>
    /// A snapshot is coherent when both CPU load and memory usage are present. CPU temperature and
    /// IsPartial do not affect this.
    /// </summary>
    private static bool IsCoherent(
        TelemetrySnapshot snapshot)
    {
        return snapshot.Cpu.TotalLoadPercent.HasValue
            && snapshot.Memory.UsedPercent.HasValue;
    }

    /// <summary>
    /// Only the presence of each value is reported, not the values themselves. A missing
    /// temperature shows as N/A rather than NO.
    /// </summary>
    private static string BuildEvidence(
        TelemetrySnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return "Snapshot=NONE";
        }

        return
            $"CpuLoad={(snapshot.Cpu.TotalLoadPercent.HasValue ? "YES" : "NO")}; "
            + $"MemoryLoad={(snapshot.Memory.UsedPercent.HasValue ? "YES" : "NO")}; "
            + $"CpuTemperature={(snapshot.Cpu.PackageTemperatureCelsius.HasValue ? "YES" : "N/A")}; "
            + $"Partial={snapshot.IsPartial}; "
            + $"SampledAt={snapshot.Timestamp:O}";
    }

    private void PublishLifecycleEvent(
        string actionId,
        string eventSemanticKey,
        string title,
        EngineeringOutcome outcome,
        SystoryLifecycleState lifecycle,
        string narrative,
        string evidence)
    {
        // Degraded maps to Warning severity with confidence 0.75. Verified maps to Verified
        // severity and every other lifecycle maps to Information, both with confidence 1.0.
        EngineeringEventBus.Instance.Publish(new EngineeringEvent
        {
            ActionId = actionId,
            EventSemanticKey = eventSemanticKey,
            Engine = EngineeringEngine.Telemetry,
            Category = EngineeringCategory.Discovery,

            Severity = lifecycle == SystoryLifecycleState.Degraded
                ? EngineeringSeverity.Warning
                : lifecycle == SystoryLifecycleState.Verified
                    ? EngineeringSeverity.Verified
                    : EngineeringSeverity.Information,

            Outcome = outcome,
            Lifecycle = lifecycle,
            Title = title,
            OwnerNarrative = narrative,

            EngineeringNarrative =
                $"TELEMETRY_STARTUP | {title.ToUpperInvariant()}",

            MatrixNarrative =
                $"TELEMETRY_STARTUP ACTION={actionId} "
                + $"SEMANTIC={eventSemanticKey} "
                + $"LIFECYCLE={lifecycle.ToString().ToUpperInvariant()}",

            Evidence = evidence,

            Confidence =
                lifecycle == SystoryLifecycleState.Degraded
                    ? 0.75d
                    : 1.0d,

            CorrelationId = _startupCorrelationId
        });
    }
}
