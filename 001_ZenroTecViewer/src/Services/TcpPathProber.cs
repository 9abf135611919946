/*
 * Measures TCP capacity per transport path by asking SessionFrameStream for a capacity probe and
 * feeding its chunk events into a TcpCapacityMeasurement. MaybeBeginAsync starts probes, switching
 * between LAN and relay. NoteChunk stores a path's result once the measurement completes. GetKbps
 * reports that result only while it is fresh. All of this state is shared between the event
 * callback and callers under _sync, and Dispose unsubscribes from the event.
 */
using ZenroTec.Protocol;
using ZenroTec.Protocol.Transport;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// Runs one capacity probe at a time and alternates between the LAN lane (LanTcp) and RelayTcp. It keeps the
/// last result per path.
/// </summary>
internal sealed class TcpPathProber : IDisposable
{
    /// <summary>
    /// Results older than 45 s count as absent.
    /// </summary>
    private const long CapacityStaleMs = 45000;
    /// <summary>
    /// Bounds the request, and sets how long an unfinished probe blocks a new one.
    /// </summary>
    private const int CapacityProbeTimeoutMs = 1500;
    /// <summary>
    /// Minimum gap between probe starts.
    /// </summary>
    private const long PathProbeThrottleMs = 15000;

    private readonly SessionFrameStream _paths;
    private readonly ILogger _logger;
    private readonly object _sync = new();
    private readonly Dictionary<TransportPathKind, (double Kbps, long At)> _evidence = new();
    private TcpCapacityMeasurement? _running;
    private uint _nextId;
    private TransportPathKind _nextPath;
    /// <summary>
    /// MinValue means no probe has started yet, so the first call skips the throttle.
    /// </summary>
    private long _lastStart = long.MinValue;

    public TcpPathProber(SessionFrameStream paths, ILogger logger)
    {
        _paths = paths;
        _logger = logger;
        paths.CapacityChunk += NoteChunk;
        // The first probe goes to the LAN lane when one exists.
        _nextPath = paths.HasLane ? TransportPathKind.LanTcp : TransportPathKind.RelayTcp;
    }

    public void Dispose() => _paths.CapacityChunk -= NoteChunk;

    public double GetKbps(TransportPathKind path, long now)
    {
        // Returns NaN if the path has no result, the result is stale, or its time lies after now.
        // For example, At=10000 and now=56000 gives an age of 46000 > 45000, so NaN.
        lock (_sync) return _evidence.TryGetValue(path, out var e) && now >= e.At && now - e.At <= CapacityStaleMs ? e.Kbps : double.NaN;
    }
    /// <summary>
    /// Returns 0 when the path has never been measured.
    /// </summary>
    public long GetMeasuredAtMs(TransportPathKind path) { lock (_sync) return _evidence.TryGetValue(path, out var e) ? e.At : 0; }

    private void NoteChunk(TransportPathKind path, uint id, int index)
    {
        lock (_sync)
        {
            var running = _running;
            // Note rejects chunks with another id or path. A result is stored only after
            // completion, stamped from Environment.TickCount64, which GetKbps compares with its
            // now argument.
            if (running is null || !running.Note(id, path, index, Environment.TickCount64))
                return;
            if (running.CompletedAtMs != 0) _evidence[path] = (running.Kbps, running.CompletedAtMs);
        }
    }

    public async Task MaybeBeginAsync(long now)
    {
        TransportPathKind path; uint id;
        lock (_sync)
        {
            // An unfinished probe blocks a new one for 1.5 s; after that it is simply replaced.
            if (_running is { CompletedAtMs: 0 } && now - _running.StartedAtMs <= CapacityProbeTimeoutMs)
                return;
            if (_lastStart != long.MinValue && now - _lastStart < PathProbeThrottleMs)
                return;
            // Falls back to relay if the lane is gone, then flips the next path, so LAN is
            // followed by relay.
            path = _nextPath == TransportPathKind.LanTcp && !_paths.HasLane ? TransportPathKind.RelayTcp : _nextPath;
            _nextPath = path == TransportPathKind.RelayTcp ? TransportPathKind.LanTcp : TransportPathKind.RelayTcp;
            // Skips id 0 when the counter wraps.
            id = ++_nextId; if (id == 0) id = ++_nextId;
            _lastStart = now; _running = new TcpCapacityMeasurement(id, path, now);
        }
        // Failures are only logged, so the pending measurement stays until the timeout lets a new
        // one replace it.
        try { using var deadline = new CancellationTokenSource(CapacityProbeTimeoutMs); await _paths.RequestCapacityAsync(path, id, deadline.Token).ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogDebug(ex, "Capacity probe request failed for {Path}", path); }
    }
}
