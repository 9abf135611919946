/*
 * Measures probe throughput. Chunks are counted from a given start time until the expected count
 * arrives or 1500 ms pass, and the closing time fixes the interval TryGetKbps divides by. Time
 * comes from an injected millisecond clock, Environment.TickCount64 by default, and every member
 * holds one lock.
 */
namespace ZenroTec.Protocol.Transport;

public sealed class PathProbeMeasurement
{
    private readonly object _sync = new();
    private readonly HashSet<int> _seenIndexes = new();
    private readonly long _startedAtMs;
    private readonly int _expectedChunks;
    private readonly Func<long> _nowMs;

    private long _bytes;
    private int _chunks;
    /// <summary>
    /// Zero means still open; any other value is the clock reading at close.
    /// </summary>
    private long _closedAtMs;

    public PathProbeMeasurement(int expectedChunks, long startedAtMs, Func<long>? nowMs = null)
    {
        _expectedChunks = Math.Max(1, expectedChunks);
        _startedAtMs = startedAtMs;
        _nowMs = nowMs ?? (static () => Environment.TickCount64);
    }

    public bool IsComplete
    {
        get
        {
            lock (_sync)
            {
                return _closedAtMs != 0;
            }
        }
    }

    public void NoteChunk(int payloadBytes)
    {
        NoteChunkCore(payloadBytes, null);
    }

    public void NoteChunk(int payloadBytes, int chunkIndex)
    {
        NoteChunkCore(payloadBytes, chunkIndex);
    }

    private void NoteChunkCore(int payloadBytes, int? chunkIndex)
    {
        lock (_sync)
        {
            if (_closedAtMs != 0)
                return;

            var now = _nowMs();
            // Once past the window the measurement closes and this late chunk is not counted.
            if (now - _startedAtMs > PathProbeLimits.MaxMeasurementWindowMs)
            {
                _closedAtMs = _nowMs();
                return;
            }

            if (payloadBytes <= 0 || payloadBytes > PathProbeLimits.ChunkSizeBytes)
                return;

            // An indexed chunk must lie in 0 to expected−1 and be new; unindexed chunks are never
            // checked for repeats.
            if (chunkIndex is { } actualIndex)
            {
                if (actualIndex < 0 || actualIndex >= _expectedChunks || !_seenIndexes.Add(actualIndex))
                    return;
            }

            _chunks += 1;
            _bytes += payloadBytes;
            if (_chunks >= _expectedChunks)
                _closedAtMs = _nowMs();
        }
    }

    public void CloseIfOverdue()
    {
        lock (_sync)
        {
            if (_closedAtMs != 0)
                return;

            var now = _nowMs();
            if (now - _startedAtMs > PathProbeLimits.MaxMeasurementWindowMs)
                _closedAtMs = _nowMs();
        }
    }

    public double TryGetKbps()
    {
        lock (_sync)
        {
            if (_closedAtMs == 0 || _bytes <= 0)
                return double.NaN;

            var elapsedMs = Math.Max(1, _closedAtMs - _startedAtMs);
            // Bytes × 8 per millisecond equals kilobits per second. For example, 1,048,576 bytes
            // closed after 1000 ms give about 8388.6. NaN is returned while open or with no bytes.
            return _bytes * 8.0d / elapsedMs;
        }
    }
}
