/*
 * Immutable record of one detected driver dependency: device and installed-driver details,
 * separate confidence scores, eligibility flags and network evidence, plus one overall confidence
 * derived from three of the scores.
 */
using System;
using System.Collections.Generic;

namespace SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;

public sealed record DriverDependency(
    Guid DependencyId,
    DriverDependencyKind Kind,
    DriverDependencyPriority Priority,
    string DeviceName,
    string Manufacturer,
    string DeviceIdentity,
    IReadOnlyList<string> HardwareIds,
    string InstalledProvider,
    string InstalledVersion,
    string InstalledInf,
    bool InstalledDriverSigned,
    string Reason,
    DependencyEvidenceState EvidenceState,
    double DependencyConfidence,
    double IdentityConfidence,
    double OperationalConfidence,
    double PackageMatchConfidence,
    bool SearchEligible,
    bool AcquisitionEligible,
    NetworkOperationalEvidence OperationalEvidence,
    IReadOnlyList<string> Evidence)
{
    /// <summary>
    /// DependencyConfidence caps the result, and the stronger of identity or operational confidence
    /// fills it, so PackageMatchConfidence plays no part; for example 0.9, 0.4 and 0.7 give
    /// min(0.9, 0.7) = 0.7.
    /// </summary>
    public double Confidence => Math.Min(DependencyConfidence, Math.Max(IdentityConfidence, OperationalConfidence));
}
