/*
 * Immutable result saying whether an interrupted Pr2500 recovery may be retried, with the prior
 * adapter capture time, physical adapter count, admin-down adapter names and a detail message. The
 * two factories fix SafeToRetry and fill the other fields.
 */
using System;
using System.Collections.Generic;

namespace SyriLio.Platform.Engines.MediaAcquisition;

public sealed record InterruptedPr2500RecoveryAssessment(
    bool SafeToRetry,
    DateTimeOffset? PriorAdapterCaptureUtc,
    int PhysicalAdapterCount,
    IReadOnlyList<string> AdminDownAdapters,
    string Detail)
{
    /// <summary>
    /// Always reports an empty admin-down list.
    /// </summary>
    public static InterruptedPr2500RecoveryAssessment Allowed(
        DateTimeOffset? priorAdapterCaptureUtc,
        int physicalAdapterCount,
        string detail) =>
        new(
            SafeToRetry: true,
            PriorAdapterCaptureUtc: priorAdapterCaptureUtc,
            PhysicalAdapterCount: physicalAdapterCount,
            AdminDownAdapters: Array.Empty<string>(),
            Detail: detail);

    /// <summary>
    /// Defaults to no capture time and zero adapters, and a null list becomes an empty one, so this
    /// factory never leaves AdminDownAdapters null.
    /// </summary>
    public static InterruptedPr2500RecoveryAssessment Refused(
        string detail,
        DateTimeOffset? priorAdapterCaptureUtc = null,
        int physicalAdapterCount = 0,
        IReadOnlyList<string>? adminDownAdapters = null) =>
        new(
            SafeToRetry: false,
            PriorAdapterCaptureUtc: priorAdapterCaptureUtc,
            PhysicalAdapterCount: physicalAdapterCount,
            AdminDownAdapters: adminDownAdapters ?? Array.Empty<string>(),
            Detail: detail);
}
