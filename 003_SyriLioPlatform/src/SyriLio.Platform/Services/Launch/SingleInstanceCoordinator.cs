namespace SyriLio.Platform.Services.Launch;

/// <summary>
/// One resident SyriLio per user session. A second start asks the first to restore its cockpit and
/// exits; <c>--request-resident-exit</c> asks it to exit through <see cref="App.RequestApplicationExit"/>
/// (which keeps the owner exit trust) and waits for it to end.
/// </summary>
public sealed class SingleInstanceCoordinator : IDisposable
{
    private const string InstanceMutexName = @"Local\PELRALOR.SyriLio.Platform.Instance";
    private const string ActivateEventName = @"Local\PELRALOR.SyriLio.Platform.Activate";
    private const string ExitEventName = @"Local\PELRALOR.SyriLio.Platform.Exit";

    private readonly Mutex _instance;
    private readonly EventWaitHandle? _activate;
    private readonly EventWaitHandle? _exit;
    private readonly RegisteredWaitHandle? _activateWait;
    private readonly RegisteredWaitHandle? _exitWait;

    private SingleInstanceCoordinator(Mutex instance, bool isPrimary, Action onActivationRequested)
    {
        _instance = instance;
        IsPrimaryInstance = isPrimary;
        if (!isPrimary)
            return;

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        _activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
        _exit = new EventWaitHandle(false, EventResetMode.AutoReset, ExitEventName);
        _activateWait = ThreadPool.RegisterWaitForSingleObject(_activate, (_, _) => dispatcher?.BeginInvoke(onActivationRequested), null, Timeout.Infinite, executeOnlyOnce: false);
        _exitWait = ThreadPool.RegisterWaitForSingleObject(_exit, (_, _) => dispatcher?.BeginInvoke(App.RequestApplicationExit), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    public bool IsPrimaryInstance { get; }

    public static SingleInstanceCoordinator Acquire(Action onActivationRequested)
    {
        var instance = new Mutex(true, InstanceMutexName, out var createdNew);
        if (!createdNew && EventWaitHandle.TryOpenExisting(ActivateEventName, out var activate))
        {
            using (activate)
                activate.Set();
        }

        return new SingleInstanceCoordinator(instance, createdNew, onActivationRequested);
    }

    /// <summary>True when no resident SyriLio runs any more within <paramref name="timeout"/>.</summary>
    public static bool RequestExistingExitAndWait(TimeSpan timeout)
    {
        if (!Mutex.TryOpenExisting(InstanceMutexName, out var instance))
            return true;

        using (instance)
        {
            if (EventWaitHandle.TryOpenExisting(ExitEventName, out var exit))
            {
                using (exit)
                    exit.Set();
            }

            try
            {
                if (!instance.WaitOne(timeout))
                    return false;
            }
            catch (AbandonedMutexException)
            {
            }

            instance.ReleaseMutex();
            return true;
        }
    }

    public void Dispose()
    {
        _activateWait?.Unregister(null);
        _exitWait?.Unregister(null);
        _activate?.Dispose();
        _exit?.Dispose();
        if (IsPrimaryInstance)
            _instance.ReleaseMutex();
        _instance.Dispose();
    }
}
