/*
 * Buffers incoming remote ICE candidates per negotiation generation and applies them in arrival
 * order once the remote description is marked ready. Reset starts a new generation and returns its
 * number. Callers pass that number to Enqueue, TryMarkRemoteDescriptionReady, TryDequeue and
 * DrainAsync, and these calls ignore any older number. One lock guards all state, while a separate
 * semaphore serializes drains. Enqueue only buffers, so candidates that arrive after a drain has
 * finished need another DrainAsync call.
 */
namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Viewer-side ICE handling. Buffer candidates until setRemoteDescription(answer)
/// succeeds, then drain in order, since addIceCandidate must not run before a
/// remote description is set.
/// </summary>
public sealed class WebrtcIncomingIceQueue
{
    public const string NegotiationFailed = "webrtc_negotiation_failed";

    private readonly object _sync = new();
    private readonly SemaphoreSlim _drainLock = new(1, 1);
    private readonly List<WebrtcIncomingIceCandidate> _pending = [];
    /// <summary>
    /// Bumped by Reset. A caller holding a different value is treated as belonging to an earlier
    /// negotiation.
    /// </summary>
    private int _generation;
    private bool _remoteDescriptionReady;

    public int Generation
    {
        get
        {
            lock (_sync)
                return _generation;
        }
    }

    public bool RemoteDescriptionReady
    {
        get
        {
            lock (_sync)
                return _remoteDescriptionReady;
        }
    }

    public int PendingCount
    {
        get
        {
            lock (_sync)
                return _pending.Count;
        }
    }

    /// <summary>
    /// Clearing the ready flag makes TryDequeue refuse until the new generation is marked ready
    /// again.
    /// </summary>
    public int Reset()
    {
        lock (_sync)
        {
            _generation++;
            _remoteDescriptionReady = false;
            _pending.Clear();
            return _generation;
        }
    }

    public bool IsCurrent(int generation)
    {
        lock (_sync)
            return generation == _generation;
    }

    public bool Enqueue(WebrtcIncomingIceCandidate candidate, int generation)
    {
        // Null or blank candidates are refused before the lock is taken and never enter the queue.
        if (candidate is null || string.IsNullOrWhiteSpace(candidate.Candidate))
            return false;
        lock (_sync)
        {
            if (generation != _generation)
                return false;
            _pending.Add(candidate);
            return true;
        }
    }

    public bool TryMarkRemoteDescriptionReady(int generation)
    {
        lock (_sync)
        {
            if (generation != _generation)
                return false;
            _remoteDescriptionReady = true;
            return true;
        }
    }

    public bool TryDequeue(int generation, out WebrtcIncomingIceCandidate? candidate)
    {
        lock (_sync)
        {
            candidate = null;
            if (generation != _generation
                || !_remoteDescriptionReady
                || _pending.Count == 0)
                return false;
            // Takes from the front so the order matches Enqueue. The method returns false for a
            // stale generation, before readiness, or when the queue is empty.
            candidate = _pending[0];
            _pending.RemoveAt(0);
            return true;
        }
    }

    /// <summary>
    /// Applies queued candidates in arrival order. Stops when generation changes or
    /// remote description is no longer ready.
    /// </summary>
    public async Task DrainAsync(
        int generation,
        Func<WebrtcIncomingIceCandidate, Task> addIceCandidate,
        Action<WebrtcIncomingIceCandidate>? onSkipped = null)
    {
        ArgumentNullException.ThrowIfNull(addIceCandidate);

        // Two drain tasks must not run addIceCandidate in parallel on the same
        // peer connection.
        await _drainLock.WaitAsync().ConfigureAwait(false);
        try
        {
            while (true)
            {
                // Checked on every pass so that a Reset during an awaited add ends the loop
                // instead of draining further.
                if (!IsCurrent(generation))
                    return;
                if (!TryDequeue(generation, out WebrtcIncomingIceCandidate? candidate)
                    || candidate is null)
                    return;
                if (!IsCurrent(generation))
                    return;
                try
                {
                    await addIceCandidate(candidate).ConfigureAwait(false);
                }
                catch
                {
                    // A failing candidate does not stop the drain. It is passed to onSkipped only
                    // if its generation is still current, and then the loop continues with the
                    // next one.
                    if (IsCurrent(generation))
                        onSkipped?.Invoke(candidate);
                }
            }
        }
        finally
        {
            // Released in finally, so an early return or an exception thrown by onSkipped does not
            // block later drains.
            _drainLock.Release();
        }
    }
}
