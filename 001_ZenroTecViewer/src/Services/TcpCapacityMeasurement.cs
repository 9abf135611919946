using ZenroTec.Protocol.Transport;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// One capacity probe on one TCP path: the far end answers a request with a burst of 16 KiB chunks
/// (up to 16, index 0..15, within 1.5 s). The rate is the bytes of the chunks received over the
/// time from the request to the last chunk; the probe is complete with the last chunk of a full
/// burst (index 15).
/// </summary>
internal sealed class TcpCapacityMeasurement
{
    private const int ChunkBytes = 16 * 1024;
    private const int BurstChunks = 16;

    private readonly uint _id;
    private readonly TransportPathKind _path;
    private readonly HashSet<int> _seen = [];
    private long _lastChunkAtMs;

    public TcpCapacityMeasurement(uint id, TransportPathKind path, long startedAtMs)
    {
        _id = id;
        _path = path;
        StartedAtMs = startedAtMs;
    }

    public long StartedAtMs { get; }

    /// <summary>0 until the burst is complete.</summary>
    public long CompletedAtMs { get; private set; }

    public double Kbps { get; private set; } = double.NaN;

    /// <summary>
    /// False for a chunk of another probe or path, a repeated index, or any chunk after completion.
    /// </summary>
    public bool Note(uint id, TransportPathKind path, int index, long nowMs)
    {
        if (id != _id || path != _path || CompletedAtMs != 0 || index is < 0 or >= BurstChunks || !_seen.Add(index))
        {
            return false;
        }

        _lastChunkAtMs = nowMs;
        if (index == BurstChunks - 1)
        {
            var elapsedMs = Math.Max(1, _lastChunkAtMs - StartedAtMs);
            Kbps = _seen.Count * ChunkBytes * 8.0 / elapsedMs;
            CompletedAtMs = nowMs;
        }

        return true;
    }
}
