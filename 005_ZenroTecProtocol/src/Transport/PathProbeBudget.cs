/*
 * Caps diagnostic path probes. PathProbeLimits fixes the chunk size, the chunk count range and the
 * timing bounds. PathProbeBudget admits or refuses each probe request by a per-instance cooldown
 * and a rolling per-minute byte total, all under one lock.
 */
namespace ZenroTec.Protocol.Transport;

/// <summary>
/// Limits for diagnostic path probe chunks.
/// </summary>
public static class PathProbeLimits
{
    public const int ChunkSizeBytes = 16 * 1024;
    public const int MinChunks = 16;
    public const int MaxChunks = 64;
    public const long MaxMeasurementWindowMs = 1500;
    public const long FrameWriteTimeoutMs = 10_000;
    public const long MinAgentIntervalMs = 15_000;
    public const long MaxBytesPerMinute = 8 * 1024 * 1024;

    public static int ClampChunks(int requested) =>
        Math.Clamp(requested, MinChunks, MaxChunks);
}

public sealed class PathProbeBudget
{
    private readonly object _sync = new();
    /// <summary>
    /// Ring holding the last eight accepted probes, as planned bytes and acceptance time; a slot
    /// whose time is 0 or below counts as empty and is skipped.
    /// </summary>
    private readonly long[] _recentBytes = new long[8];
    private readonly long[] _recentTicks = new long[8];
    private int _ringIndex;
    private long _lastAcceptedAtMs = long.MinValue;

    public bool TryAccept(int requestedChunks, int chunkBytes, long nowMs, out int acceptedChunks, out string reason)
    {
        acceptedChunks = 0;
        if (chunkBytes <= 0 || chunkBytes > PathProbeLimits.ChunkSizeBytes)
        {
            reason = "chunk_size";
            return false;
        }

        lock (_sync)
        {
            // Checks run in order: chunk size, cooldown, byte budget. A refusal changes no state,
            // so the cooldown restarts only from an accepted probe.
            if (_lastAcceptedAtMs != long.MinValue &&
                nowMs - _lastAcceptedAtMs < PathProbeLimits.MinAgentIntervalMs)
            {
                reason = "cooldown";
                return false;
            }

            long recent = 0;
            for (var idx = 0; idx < _recentBytes.Length; idx++)
            {
                if (_recentTicks[idx] <= 0)
                    continue;

                // Only entries accepted less than 60,000 ms before nowMs add to the per-minute
                // total.
                if (nowMs - _recentTicks[idx] >= 60_000)
                    continue;

                recent += _recentBytes[idx];
            }

            // Clamped before the budget check, so a request refused as "budget" still reports the
            // clamped count. Example: 100 requested becomes 64, and 64 × 16 KiB = 1 MiB planned
            // against the 8 MiB per-minute cap.
            acceptedChunks = PathProbeLimits.ClampChunks(requestedChunks);
            var plannedBytes = (long)acceptedChunks * chunkBytes;
            if (recent + plannedBytes > PathProbeLimits.MaxBytesPerMinute)
            {
                reason = "budget";
                return false;
            }

            _lastAcceptedAtMs = nowMs;
            _recentBytes[_ringIndex] = plannedBytes;
            _recentTicks[_ringIndex] = nowMs;
            _ringIndex = (_ringIndex + 1) % _recentBytes.Length;
            reason = "ok";
            return true;
        }
    }
}
