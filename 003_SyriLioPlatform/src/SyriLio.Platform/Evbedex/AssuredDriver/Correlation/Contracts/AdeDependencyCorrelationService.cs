/*
 * Contract that turns a driver dependency plan into an AdeDependencyGraph asynchronously, with an
 * optional cancellation token.
 */
using SyriLio.Platform.Evbedex.AssuredDriver.Correlation.Models;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;
using System.Threading;
using System.Threading.Tasks;

namespace SyriLio.Platform.Evbedex.AssuredDriver.Correlation.Contracts;

public interface IAdeDependencyCorrelationService
{
    Task<AdeDependencyGraph> CorrelateAsync(
        DriverDependencyPlan plan,
        CancellationToken cancellationToken = default);
}
