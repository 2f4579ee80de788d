/*
 * Contract for the assured-driver discovery service. DiscoverAsync returns a discovery snapshot,
 * Current and IsEstablished expose its state, and DiscoveryCompleted notifies subscribers.
 */
using SyriLio.Platform.Evbedex.AssuredDriver.Models;
using System.Threading;
using System.Threading.Tasks;

namespace SyriLio.Platform.Evbedex.AssuredDriver.Contracts;

public interface IAssuredDriverService
{
    AssuredDriverDiscoverySnapshot Current { get; }
    bool IsEstablished { get; }
    event System.Action<AssuredDriverDiscoverySnapshot> DiscoveryCompleted;
    Task<AssuredDriverDiscoverySnapshot> DiscoverAsync(CancellationToken cancellationToken = default);
    string BuildConsoleReport();
}
