/*
 * Holds a driver dependency plan tied to hardware and driver truth snapshot ids. Each readiness
 * flag and count is recomputed from Dependencies on every access.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;

public sealed record DriverDependencyPlan(
    Guid PlanId,
    Guid HardwareTruthSnapshotId,
    Guid DriverTruthSnapshotId,
    DateTime TimestampUtc,
    TimeSpan Duration,
    IReadOnlyList<DriverDependency> Dependencies,
    IReadOnlyList<string> Warnings,
    double Confidence
)
{
    /// <summary>
    /// Priority is ignored here, so any Ethernet or WiFi entry plus any Chipset entry makes the
    /// plan ready.
    /// </summary>
    public bool PlanReady => Dependencies.Any(d => d.Kind == DriverDependencyKind.Ethernet || d.Kind == DriverDependencyKind.WiFi) && Dependencies.Any(d => d.Kind == DriverDependencyKind.Chipset);
    /// <summary>
    /// Critical chipset entries pass even when not search-eligible. With no critical entries at
    /// all, this flag and the next two are false.
    /// </summary>
    public bool CriticalSearchReady => Dependencies.Where(d => d.Priority == DriverDependencyPriority.Critical).ToArray() is { Length: > 0 } critical && critical.All(d => d.SearchEligible || d.Kind == DriverDependencyKind.Chipset);
    public bool CriticalAcquisitionReady => Dependencies.Where(d => d.Priority == DriverDependencyPriority.Critical).ToArray() is { Length: > 0 } critical && critical.All(d => d.AcquisitionEligible);
    /// <summary>
    /// Every critical Ethernet or WiFi entry must be search-eligible and have Verified evidence.
    /// </summary>
    public bool NetworkRecoveryPlanningReady => Dependencies.Where(d => d.Kind == DriverDependencyKind.Ethernet || d.Kind == DriverDependencyKind.WiFi).Where(d => d.Priority == DriverDependencyPriority.Critical).ToArray() is { Length: > 0 } critical && critical.All(d => d.SearchEligible && d.EvidenceState == DependencyEvidenceState.Verified);
    public bool ProvisionRecoveryReady => NetworkRecoveryPlanningReady;
    public bool Ready => PlanReady;

    public int CriticalCount => Dependencies.Count(d => d.Priority == DriverDependencyPriority.Critical);
    public int RecommendedCount => Dependencies.Count(d => d.Priority == DriverDependencyPriority.Recommended);
    public int OptionalCount => Dependencies.Count(d => d.Priority == DriverDependencyPriority.Optional);
    public int SearchCount => Dependencies.Count(d => d.SearchEligible);
    public int AcquisitionCount => Dependencies.Count(d => d.AcquisitionEligible);
}
