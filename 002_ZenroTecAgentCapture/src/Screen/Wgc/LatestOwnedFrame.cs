using System;

namespace ZenroTec.Agent.Capture.Screen.Wgc;

/// <summary>
/// Holds only the newest frame and owns it. A frame that is replaced, or published after disposal,
/// is disposed at once, so nothing leaks.
/// </summary>
internal sealed class LatestOwnedFrame<T> : IDisposable where T : class, IDisposable
{
    private readonly object _sync = new();
    private T? _frame;
    private bool _disposed;

    public void Publish(T frame)
    {
        T? stale;
        lock (_sync)
        {
            stale = _disposed ? frame : _frame;
            if (!_disposed)
                _frame = frame;
        }

        // Disposal happens outside the lock so a slow Dispose does not block other publishers or
        // Take.
        stale?.Dispose();
    }

    /// <summary>
    /// Ownership passes to the caller, who must dispose the frame; the slot is left empty.
    /// </summary>
    public T? Take()
    {
        lock (_sync)
        {
            var frame = _frame;
            _frame = null;
            return frame;
        }
    }

    public void Dispose()
    {
        T? frame;
        lock (_sync)
        {
            _disposed = true;
            frame = _frame;
            _frame = null;
        }

        frame?.Dispose();
    }
}
