/*
 * Async-disposable contract for a discovery service that is started and stopped and can refresh
 * discovery on demand. It exposes the latest nullable report and raises DiscoveryCompleted with a
 * string argument.
 */
namespace SyriLio.Platform.Contracts.Instrumentation;

public interface ISystemInstrumentationService : IAsyncDisposable
{
    event Action<string>? DiscoveryCompleted;

    string? LatestDiscoveryReport { get; }

    bool IsRunning { get; }

    Task StartAsync(CancellationToken cancellationToken = default);

    Task<string> RefreshDiscoveryAsync(CancellationToken cancellationToken = default);

    Task StopAsync();
}
