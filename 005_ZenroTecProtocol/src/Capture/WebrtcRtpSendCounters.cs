/*
 * Accumulates sent access units, bytes and keyframes, and turns them into per-second rates over
 * the time since the previous sample. Sample reads and then resets the window. TryFormatLine calls
 * Sample at most once per log period and builds one diagnostic line from it.
 */
namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Windowed RTP pacing counters for WebRTC capture (diagnostic, no SDP).
/// </summary>
public sealed class WebrtcRtpSendCounters
{
    public const int DefaultLogPeriodMs = 5000;

    private long _bytes;
    private int _accessUnits;
    private int _keyframes;
    private long _windowStartMs;
    private long _lastLogMs;

    public void NoteAccessUnit(int byteCount, bool keyframe)
    {
        // Zero or negative sizes are ignored, so they add neither bytes nor an access unit.
        if (byteCount <= 0)
            return;
        _bytes += byteCount;
        _accessUnits++;
        if (keyframe)
            _keyframes++;
    }

    public WebrtcRtpSendSample Sample(long nowMs)
    {
        // The window is at least 1 ms so the division cannot be by zero. For example, 150 units
        // and 600000 bytes over 5000 ms give 30 au/s and 120000 B/s.
        long window = Math.Max(1, nowMs - _windowStartMs);
        var sample = new WebrtcRtpSendSample(
            AccessUnitsPerSecond: _accessUnits * 1000.0 / window,
            BytesPerSecond: _bytes * 1000.0 / window,
            Keyframes: _keyframes,
            AccessUnits: _accessUnits,
            Bytes: _bytes);
        _bytes = 0;
        _accessUnits = 0;
        _keyframes = 0;
        _windowStartMs = nowMs;
        return sample;
    }

    public bool TryFormatLine(
        long nowMs,
        Guid sessionId,
        int width,
        int height,
        bool waitingForIdr,
        out string line,
        int periodMs = DefaultLogPeriodMs)
    {
        line = "";
        // Example: with periodMs 5000 and the last line logged at 10000, calls before 15000 return
        // false and leave the counters accumulating.
        if (nowMs - _lastLogMs < periodMs)
            return false;
        WebrtcRtpSendSample sample = Sample(nowMs);
        _lastLogMs = nowMs;
        line = $"WebRTC rtp session={sessionId:N} res={width}x{height} " +
               $"au/s={sample.AccessUnitsPerSecond:0.#} rtpBps={sample.BytesPerSecond:0} " +
               $"keyframes={sample.Keyframes} waitingIdr={waitingForIdr}";
        return true;
    }
}

public readonly record struct WebrtcRtpSendSample(
    double AccessUnitsPerSecond,
    double BytesPerSecond,
    int Keyframes,
    int AccessUnits,
    long Bytes);
