/*
 * Allows one running instance per scope through a named mutex, and wakes the running instance
 * through a named auto-reset event. A launch that fails TryAcquire calls SignalPrimary. The
 * owner's StartListening background task waits on that event and on the cancellation handle, and
 * it posts restoreWindow to the given dispatcher each time the event fires. Dispose stops the
 * listener and releases the mutex only if this instance acquired it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace QuadeRix;

/// <summary>
/// Serializes desktop usage and routes a second launch to the current instance.
/// </summary>
public sealed class SingleInstanceCoordinator : IDisposable
{
    private const string MutexName = @"Local\BelsaNo.WindowsClient.Instance";
    private const string ShowEventName = @"Local\BelsaNo.WindowsClient.Show";
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _showEvent;
    private readonly CancellationTokenSource _cancellation = new();
    private Task? _listenerTask;
    private bool _ownsMutex;
    private bool _disposed;

    public SingleInstanceCoordinator(string? isolatedScope = null)
    {
        // A non-empty scope appends the first 16 hex characters of its SHA-256, so instances with
        // different scopes get separate mutex and event names.
        var suffix = string.IsNullOrWhiteSpace(isolatedScope)
            ? string.Empty
            : ".Smoke."
                + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(isolatedScope)))[..16];
        _mutex = new Mutex(false, MutexName + suffix);
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName + suffix);
    }

    public bool TryAcquire(bool elevatedHandoff)
    {
        try
        {
            // An elevated handoff waits up to 15 seconds for the previous holder to let go;
            // otherwise the check is immediate.
            _ownsMutex = _mutex.WaitOne(elevatedHandoff ? TimeSpan.FromSeconds(15) : TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // A mutex left behind by a process that ended without releasing it is taken anyway, so
            // a crash does not block later launches.
            _ownsMutex = true;
        }
        return _ownsMutex;
    }

    public void SignalPrimary() => _showEvent.Set();

    public void StartListening(System.Windows.Threading.Dispatcher dispatcher, Action restoreWindow)
    {
        if (_listenerTask is not null)
        {
            return;
        }

        _listenerTask = Task.Run(() =>
        {
            var handles = new[] { _showEvent, _cancellation.Token.WaitHandle };
            while (!_cancellation.IsCancellationRequested)
            {
                // Index 0 is the show event; index 1, the cancellation handle, ends the task.
                var index = WaitHandle.WaitAny(handles);
                if (index != 0)
                {
                    return;
                }

                _ = dispatcher.BeginInvoke(restoreWindow);
            }
        });
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _cancellation.Cancel();
        _showEvent.Set();
        try
        {
            // Waits at most two seconds for the listener, and a faulted listener's exception is
            // swallowed.
            _listenerTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
        }

        if (_ownsMutex)
        {
            try { _mutex.ReleaseMutex(); }
            catch (ApplicationException) { }
            _ownsMutex = false;
        }
        _cancellation.Dispose();
        _showEvent.Dispose();
        _mutex.Dispose();
    }
}
