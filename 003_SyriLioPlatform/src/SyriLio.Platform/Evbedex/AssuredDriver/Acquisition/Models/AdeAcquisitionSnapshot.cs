/*
 * Immutable result of one acquisition run, pairing per-package results with counts and readiness
 * checks computed from them on every access. Network packages (Ethernet or WiFi) and supporting
 * packages (every other kind) are tallied separately. Recovery readiness also needs the dependency
 * plan, so it is a method that takes the plan.
 */
using SyriLio.Platform.Evbedex.AssuredDriver.Correlation.Models;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;

namespace SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Models;

/// <summary>
/// Final truthful state of an acquisition run.
/// </summary>
public sealed record AdeAcquisitionSnapshot(
    Guid AcquisitionId,
    Guid DdiPlanId,
    DateTime TimestampUtc,
    TimeSpan Duration,
    AdeAcquisitionState State,
    AdeDependencyGraph DependencyGraph,
    IReadOnlyList<AdePackageResult> Packages,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Every package in the list counts as requested, so RequestedCount always equals
    /// ValidatedCount plus FailedCount.
    /// </summary>
    public int RequestedCount => Packages.Count;

    public int ValidatedCount =>
        Packages.Count(p => p.Validated);

    public int FailedCount =>
        Packages.Count(p => !p.Validated);

    public int NetworkRequestedCount =>
        Packages.Count(p =>
            p.Kind is DriverDependencyKind.Ethernet or
                      DriverDependencyKind.WiFi);

    public int NetworkValidatedCount =>
        Packages.Count(p =>
            p.Validated &&
            p.Kind is DriverDependencyKind.Ethernet or
                      DriverDependencyKind.WiFi);

    public int SupportingRequestedCount =>
        Packages.Count(p =>
            p.Kind is not
            DriverDependencyKind.Ethernet and not
            DriverDependencyKind.WiFi);

    public int SupportingValidatedCount =>
        Packages.Count(p =>
            p.Validated &&
            p.Kind is not
            DriverDependencyKind.Ethernet and not
            DriverDependencyKind.WiFi);

    /// <summary>
    /// Needs at least one validated network package and every supporting package validated, which
    /// holds when there are none. Example: 2 network (1 validated) and 3 supporting (all validated)
    /// gives true; one supporting failure gives false.
    /// </summary>
    public bool PackageCoverageReady =>
        NetworkValidatedCount > 0 &&
        SupportingValidatedCount == SupportingRequestedCount;

    public bool RecoveryCoverageReadyFor(
        DriverDependencyPlan? plan)
    {
        if(!PackageCoverageReady || plan is null)
            return false;

        // Route candidates are the plan's Ethernet or WiFi dependencies with operational
        // confidence of at least 0.85.
        var currentRouteCandidates = plan.Dependencies
            .Where(d => d.Kind is
                DriverDependencyKind.Ethernet or
                DriverDependencyKind.WiFi)
            .Where(d => d.OperationalConfidence >= 0.85d)
            .Select(d => d.DependencyId)
            .ToArray();

        if(currentRouteCandidates.Length == 0)
            return false;

        // True only if a validated network package matches a candidate by DependencyId.
        return Packages.Any(p =>
            p.Validated &&
            p.Kind is
                DriverDependencyKind.Ethernet or
                DriverDependencyKind.WiFi &&
            currentRouteCandidates.Contains(
                p.DependencyId));
    }

    /// <summary>
    /// Readiness already requires every supporting package to be validated, so a true result here
    /// means at least one network package failed.
    /// </summary>
    public bool RecoveryCoverageDegradedFor(
        DriverDependencyPlan? plan)
        => RecoveryCoverageReadyFor(plan) && FailedCount > 0;

    public bool AcquireReady =>
        State == AdeAcquisitionState.Ready;
}
