/*
 * Runs delegates one at a time on a dedicated background STA thread fed by a blocking queue. Each
 * caller waits for its delegate to finish, and the delegate's exception is rethrown on the
 * caller's thread. RecreateThread and Dispose both go through StopThread, which completes the
 * queue and joins the thread. RecreateThread then replaces them with a fresh thread and queue,
 * named by a generation counter.
 */
using System.Collections.Concurrent;

namespace ZenroTec.Agent.Capture.Screen;

internal sealed class GdiCaptureStaExecutor : IDisposable
{
    private readonly object _sync = new();
    private BlockingCollection<Action>? _queue;
    private Thread? _thread;
    private int _generation;
    private bool _disposed;

    public GdiCaptureStaExecutor()
    {
        StartThread();
    }

    public void Invoke(Action action)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var queue = _queue ?? throw new InvalidOperationException("Capture STA thread is not running.");
        using var done = new ManualResetEventSlim(false);
        Exception? captured = null;
        // The wrapper catches so the loop never sees the delegate's exception, and Set sits in
        // finally so the waiting caller is released even on failure.
        queue.Add(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                captured = ex;
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait();
        if (captured is not null)
        {
            throw captured;
        }
    }

    public T Invoke<T>(Func<T> func)
    {
        T result = default!;
        // The lambda writes result on the STA thread, and it is read only after Invoke has waited
        // for completion.
        Invoke(() => result = func());
        return result;
    }

    public void RecreateThread()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_sync)
        {
            StopThread();
            StartThread();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        lock (_sync)
        {
            StopThread();
            _disposed = true;
        }
    }

    private void StartThread()
    {
        // The generation only tags the thread name: the first thread is GdiCaptureSta-1, and after
        // one RecreateThread the next is GdiCaptureSta-2.
        _generation++;
        _queue = new BlockingCollection<Action>();
        _thread = new Thread(RunLoop)
        {
            IsBackground = true,
            Name = $"GdiCaptureSta-{_generation}"
        };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    private void RunLoop()
    {
        // The local copy keeps this loop consuming its own queue after StopThread clears the field
        // or a new queue replaces it.
        var queue = _queue;
        if (queue is null)
        {
            return;
        }
        try
        {
            // The enumeration ends once CompleteAdding has been called and the remaining actions
            // are drained.
            foreach (var action in queue.GetConsumingEnumerable())
            {
                action();
            }
        }
        catch
        {
        }
    }

    private void StopThread()
    {
        var queue = _queue;
        var joined = true;
        if (_queue is not null)
        {
            try
            {
                _queue.CompleteAdding();
            }
            catch
            {
            }
            _queue = null;
        }
        if (_thread is not null)
        {
            try
            {
                // Waits at most five seconds. If the thread is still busy, joined is false and the
                // queue is left undisposed while that loop may still use it.
                joined = _thread.Join(TimeSpan.FromSeconds(5));
            }
            catch
            {
            }
            _thread = null;
        }
        if (joined)
        {
            queue?.Dispose();
        }
    }
}
