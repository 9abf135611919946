namespace ZenroTec.Viewer.Services;

/// <summary>
/// Keeps at most one pending decoded frame and schedules a UI-thread drain only when one is not already
/// scheduled. A pending frame that is replaced by a newer one is disposed without being rendered.
/// </summary>
internal sealed class LatestFrameMailbox<T> : IDisposable where T : class, IDisposable
{
    private readonly object _gate = new();
    private readonly Action<Action> schedule;
    private readonly Action<T> render;
    private T? _pending;
    private bool _scheduled;
    private bool _disposed;

    public LatestFrameMailbox(Action<Action> schedule, Action<T> render)
    {
        this.schedule = schedule;
        this.render = render;
    }

    /// <summary>Takes ownership of <paramref name="frame"/> in every code path.</summary>
    internal void Publish(T frame)
    {
        bool schedulePump;
        T? replaced;
        lock (_gate)
        {
            if (_disposed)
            {
                frame.Dispose();
                return;
            }

            replaced = _pending;
            _pending = frame;
            // Only the first publish since the last drain schedules one; later publishes just swap
            // the pending frame.
            schedulePump = !_scheduled;
            _scheduled = true;
        }

        // Disposed outside the lock so Dispose never runs under the gate.
        replaced?.Dispose();
        if (schedulePump)
        {
            try
            {
                schedule(Drain);
            }
            catch
            {
                // A failed schedule means no drain will run, so the mailbox shuts down. This
                // releases the pending frame, and later publishes dispose their frames
                // immediately.
                Dispose();
                throw;
            }
        }
    }

    private void Drain()
    {
        T? frame;
        lock (_gate)
        {
            frame = _pending;
            _pending = null;
            // Cleared under the lock so any later publish schedules a fresh drain.
            _scheduled = false;
        }
        // Null when Dispose already took the frame.
        if (frame is null)
        {
            return;
        }

        try
        {
            render(frame);
        }
        finally
        {
            frame.Dispose();
        }
    }

    public void Dispose()
    {
        T? pending;
        lock (_gate)
        {
            _disposed = true;
            pending = _pending;
            _pending = null;
        }
        pending?.Dispose();
    }
}
