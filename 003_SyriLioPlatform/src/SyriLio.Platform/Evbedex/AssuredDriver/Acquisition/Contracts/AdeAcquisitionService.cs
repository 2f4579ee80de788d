/*
 * Contract for the driver-package acquisition service. Callers run AcquireAsync, read Current and
 * AcquireReady, and can subscribe to completion and per-package persisted events or render a
 * console report.
 */
using System;
using SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Models;
using System.Threading;
using System.Threading.Tasks;

namespace SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Contracts;

public interface IAdeAcquisitionService
{
    AdeAcquisitionSnapshot Current { get; }
    bool AcquireReady { get; }
    event Action<AdeAcquisitionSnapshot>? AcquisitionCompleted;
    event Action<AdePackageResult>? PackagePersisted;
    Task<AdeAcquisitionSnapshot> AcquireAsync(CancellationToken cancellationToken = default);
    string BuildConsoleReport();
}
