/*
 * Records for an assessment operation and the result of a provisioning assessment, whose readiness
 * and storage values are derived from its checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyriLio.Platform.Engines.Assessment;

public sealed record AssessmentOperationDescriptor(string Section, string Label);

public sealed record ProvisioningAssessmentResult(
    DateTimeOffset CompletedAt,
    IReadOnlyList<AssessmentCheckResult> Checks,
    double RequiredStorageGb,
    double AvailableStorageGb)
{
    public bool IsReady => Checks.All(check => !check.IsBlocking);
    public bool StorageRemediationAvailable => Checks.Any(check => check.Key == "storage.available" && check.Status == AssessmentStatus.ActionRequired);
    /// <summary>
    /// The shortfall never goes below zero: 40 required and 25 available gives 15, while 30
    /// available gives 0.
    /// </summary>
    public double AdditionalStorageRequiredGb => Math.Max(0, RequiredStorageGb - AvailableStorageGb);
}
