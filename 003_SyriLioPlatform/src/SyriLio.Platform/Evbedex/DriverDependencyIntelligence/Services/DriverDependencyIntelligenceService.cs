/*
 * Builds a driver dependency plan from established hardware and driver snapshots, keeps it as the
 * current plan, writes it to disk and announces progress on the engineering event bus.
 * BuildPlanAsync is the single entry point: it checks both inputs, runs the planner off the
 * calling thread, averages the dependencies' confidence into the plan, persists text and JSON
 * copies, publishes one event per dependency plus start and completion events, and finally raises
 * PlanReady. A one-slot semaphore lets only one build run at a time. Persist and Publish are
 * static helpers that touch only files and the shared event bus.
 */
using System.Diagnostics;
using System.Text.Json;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Runtime;
using SyriLio.Platform.Evbedex.AssuredDriver.Contracts;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Contracts;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Planning;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Reports;
using SyriLio.Platform.Evbedex.HardwareTruth.Contracts;

namespace SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Services;

public sealed class DriverDependencyIntelligenceService :
    IDriverDependencyIntelligenceService
{
    private readonly IHardwareTruthService _hardwareTruth;
    private readonly IAssuredDriverService _driverTruth;
    /// <summary>
    /// Allows one build at a time, so two concurrent callers cannot interleave their writes to
    /// Current, the report files or the event stream.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Shared indented settings, so every snapshot and history file is written in the same layout.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public DriverDependencyPlan? Current { get; private set; }

    /// <summary>
    /// Stays false until a plan has been built, and afterwards follows the latest plan's network
    /// recovery flag.
    /// </summary>
    public bool IsReady => Current?.NetworkRecoveryPlanningReady ?? false;

    public event Action<DriverDependencyPlan>? PlanReady;

    public DriverDependencyIntelligenceService(
        IHardwareTruthService hardwareTruth,
        IAssuredDriverService driverTruth)
    {
        _hardwareTruth = hardwareTruth
            ?? throw new ArgumentNullException(nameof(hardwareTruth));
        _driverTruth = driverTruth
            ?? throw new ArgumentNullException(nameof(driverTruth));
    }

    public async Task<DriverDependencyPlan> BuildPlanAsync(
        CancellationToken cancellationToken = default)
    {
        // If the token is cancelled while waiting, this throws before the try block, so the gate
        // is never released for a slot it never took.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Both the established flag and a non-null snapshot are required, because the
            // snapshots' SnapshotIds are read when the plan is created.
            if (!_hardwareTruth.IsEstablished || _hardwareTruth.Current is null)
            {
                throw new InvalidOperationException(
                    "DDI requires established Hardware Truth.");
            }

            if (!_driverTruth.IsEstablished || _driverTruth.Current is null)
            {
                throw new InvalidOperationException(
                    "DDI requires established Driver Truth.");
            }

            var correlationId = Guid.NewGuid();
            var clock = Stopwatch.StartNew();
            // The start event carries confidence 1 and no duration, and shares correlationId with
            // every later event of this build.
            Publish(
                "DDI Analysis Started",
                "EVBEDEX is determining which drivers this computer needs.",
                "DDI::PLAN State=START Inputs=HardwareTruth,DriverTruth",
                EngineeringOutcome.Started, correlationId, 1);
            // The token only stops the work from starting; the planner itself is not passed the
            // token and runs to completion once begun.
            var analysis = await Task.Run(() => DriverDependencyPlanner.Build(
                _hardwareTruth.Current,
                _driverTruth.Current),
                cancellationToken);

            // Elapsed time covers the start event and the planner run, but not persistence or the
            // later events.
            clock.Stop();

            var dependencies = analysis.Dependencies;
            var warnings = analysis.Warnings;
            // Unweighted mean of dependency confidences, for example 0.9 and 0.7 give 0.8. An
            // empty list gives 0, because Average throws on an empty sequence.
            var confidence = dependencies.Count == 0
                ? 0 : dependencies.Average(item => item.Confidence);
            var plan = new DriverDependencyPlan(
                Guid.NewGuid(),
                _hardwareTruth.Current.SnapshotId,
                _driverTruth.Current.SnapshotId,
                DateTime.UtcNow,
                clock.Elapsed,
                dependencies,
                warnings,
                confidence);

            // Current is set before persistence, so if Persist throws, Current already holds the
            // new plan while no completion event or PlanReady is raised. The gate is still
            // released by finally.
            Current = plan;

            var report = DriverDependencyReportBuilder.Build(plan);
            Persist(plan, report);
            foreach (var dependency in dependencies)
            {
                // Every title built here contains "Dependency", so Publish maps it to the
                // dependency-observed key with an empty ActionId.
                var title = $"{dependency.Kind} Dependency {dependency.EvidenceState}";
                var details = string.Empty;
                // The P1 format prints a 0.875 confidence with one decimal, as 87.5, with the
                // percent sign placed according to the current culture.
                var matrix = $"DDI::DEPENDENCY Priority={dependency.Priority} " +
                    $"Kind={dependency.Kind} Evidence={dependency.EvidenceState} " +
                    $"Search={dependency.SearchEligible} " +
                    $"Acquire={dependency.AcquisitionEligible} " +
                    $"Need={dependency.DependencyConfidence:P1} " +
                    $"Identity={dependency.IdentityConfidence:P1} " +
                    $"Operational={dependency.OperationalConfidence:P1} " +
                    $"Package={dependency.PackageMatchConfidence:P1}";
                // The empty details string fills the owner narrative, and the dependency's reason
                // goes into Details. Insufficient evidence is reported as Degraded and every other
                // evidence state as Verified.
                Publish(
                    title,
                    details,
                    matrix,
                    dependency.EvidenceState == DependencyEvidenceState.Insufficient
                        ? EngineeringOutcome.Degraded
                        : EngineeringOutcome.Verified,
                    correlationId,
                    dependency.Confidence,
                    details: dependency.Reason);
            }
            // The completion event's state, title and narrative, and its Verified or Degraded
            // outcome, all depend on the single NetworkRecoveryPlanningReady flag.
            var completionState = plan.NetworkRecoveryPlanningReady
                ? "SEARCH_READY" : "CORRELATION_REQUIRED";
            var completionTitle = plan.NetworkRecoveryPlanningReady
                ? "DDI Search Ready" : "DDI Plan Requires Correlation";
            var completionOwner = plan.NetworkRecoveryPlanningReady
                ? "EVBEDEX verified the critical devices and authorized ADE to locate exact driver packages."
                : "EVBEDEX identified the required devices but needs stronger identity evidence before ADE may search.";
            Publish(
                completionTitle,
                completionOwner,
                $"DDI::PLAN State={completionState} PlanReady={plan.PlanReady} " +
                $"RecoveryReady={plan.ProvisionRecoveryReady} " +
                $"Critical={plan.CriticalCount} Search={plan.SearchCount} " +
                $"Acquisition={plan.AcquisitionCount} " +
                $"Confidence={plan.Confidence:P1}",
                plan.NetworkRecoveryPlanningReady
                    ? EngineeringOutcome.Verified : EngineeringOutcome.Degraded,
                correlationId, plan.Confidence, clock.Elapsed, report);
            // Handlers run on this thread while the gate is still held, so a handler that waits
            // for another BuildPlanAsync call would never obtain the gate.
            PlanReady?.Invoke(plan);
            return plan;
        }
        finally
        {
            _gate.Release();
        }
    }

    public string BuildConsoleReport()
    {
        return DriverDependencyReportBuilder.Build(Current);
    }

    private static void Persist(DriverDependencyPlan plan, string report)
    {
        Directory.CreateDirectory(RuntimePaths.DdiReports);
        Directory.CreateDirectory(RuntimePaths.DdiSnapshots);
        var historyDirectory = Path.Combine(
            RuntimePaths.DdiSnapshots,
            "History");
        Directory.CreateDirectory(historyDirectory);
        // The name has one-second resolution, so two plans finished in the same second share a
        // timestamped file and the later one overwrites it. The PlanId-named file below keeps each
        // plan separate.
        var timestamp = plan.TimestampUtc.ToString("yyyyMMdd_HHmmss");
        var json = JsonSerializer.Serialize(plan, JsonOptions);

        // The two "Latest" files are overwritten on every build, while the history files
        // accumulate.
        File.WriteAllText(
            Path.Combine(RuntimePaths.DdiReports, "DDI_Latest.txt"),
            report);
        File.WriteAllText(
            Path.Combine(RuntimePaths.DdiSnapshots, "DDI_Latest.json"),
            json);
        File.WriteAllText(
            Path.Combine(historyDirectory, $"DDI_{timestamp}.json"),
            json);
        WriteImmutableEvidence(
            Path.Combine(historyDirectory, $"DDI_{plan.PlanId:N}.json"),
            json);
    }

    /// <summary>
    /// Writes the content once per path. Rewriting identical text is a no-op, but different text
    /// for an existing path throws, so persisted evidence for a plan identity is never replaced.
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
            throw new IOException(
                "Immutable DDI evidence changed for existing identity: " + path);
        }
    }

    private static void Publish(
        string title,
        string ownerNarrative,
        string matrixNarrative,
        EngineeringOutcome outcome,
        Guid correlationId,
        double confidence,
        TimeSpan? duration = null,
        string details = "")
    {
        // The three fixed titles are matched exactly before the substring test. Any other title
        // that contains "Dependency", in any letter case, is observed, and everything else is
        // unregistered, with an empty ActionId.
        var (actionId, semanticKey) = title switch
        {
            "DDI Analysis Started" => ("SC-0430", "ddi.analysis.started"),
            "DDI Search Ready" => ("SC-0440", "ddi.search.ready"),
            "DDI Plan Requires Correlation" => ("SC-0445", "ddi.plan.correlation_required"),
            _ when title.Contains("Dependency", StringComparison.OrdinalIgnoreCase)
                => (string.Empty, "ddi.dependency.observed"),
            _ => (string.Empty, "ddi.event.unregistered")
        };

        // Degraded outcomes get Information severity and the Completed lifecycle. Only Started
        // events record NotEvaluated as the previous state.
        EngineeringEventBus.Instance.Publish(new EngineeringEvent
        {
            ActionId = actionId,
            EventSemanticKey = semanticKey,
            Target = "Driver Dependency Plan",
            PreviousState = outcome == EngineeringOutcome.Started
                ? "NotEvaluated" : string.Empty,
            ResultingState = outcome.ToString(),
            Engine = EngineeringEngine.DriverDependencyIntelligence,
            Category = EngineeringCategory.Driver,
            Severity = outcome == EngineeringOutcome.Failed
                ? EngineeringSeverity.Error
                : outcome == EngineeringOutcome.Verified
                    ? EngineeringSeverity.Verified
                    : EngineeringSeverity.Information,
            Outcome = outcome,
            Lifecycle = outcome switch
            {
                EngineeringOutcome.Verified =>
                    SystoryLifecycleState.Verified,
                EngineeringOutcome.Failed =>
                    SystoryLifecycleState.Failed,
                EngineeringOutcome.Started or EngineeringOutcome.InProgress =>
                    SystoryLifecycleState.Started,
                _ => SystoryLifecycleState.Completed
            },
            Title = title,
            OwnerNarrative = ownerNarrative,
            EngineeringNarrative = $"DDI | {title.ToUpperInvariant()}",
            MatrixNarrative = matrixNarrative,
            Details = details,
            Confidence = confidence,
            CorrelationId = correlationId,
            Duration = duration
        });
    }
}
