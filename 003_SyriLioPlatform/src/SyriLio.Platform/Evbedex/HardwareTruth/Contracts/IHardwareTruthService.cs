/*
 * Contracts for hardware truth. Each provider has a name and returns a discovery fragment, while
 * the service establishes a snapshot, exposes Current and IsEstablished, raises TruthEstablished
 * and renders a console report.
 */
using SyriLio.Platform.Evbedex.HardwareTruth.CanonicalModel;
using SyriLio.Platform.Evbedex.HardwareTruth.Discovery;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SyriLio.Platform.Evbedex.HardwareTruth.Contracts;

public interface IHardwareTruthProvider
{
    string Name { get; }
    Task<HardwareDiscoveryFragment> DiscoverAsync(CancellationToken cancellationToken = default);
}

public interface IHardwareTruthService
{
    HardwareTruthSnapshot Current { get; }
    bool IsEstablished { get; }
    event Action<HardwareTruthSnapshot> TruthEstablished;
    Task<HardwareTruthSnapshot> EstablishAsync(CancellationToken cancellationToken = default);
    string BuildConsoleReport();
}
