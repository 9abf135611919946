/*
 * Counts WebRTC video frames between calls to Sample and reports them as per-second rates for the
 * HUD. Each counted frame raises both the render and decoded counters, so the two rates come out
 * equal.
 */
namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Browser HUD FPS for WebRTC H.264. Decoded frames are counted from
/// <c>requestVideoFrameCallback</c>; optional <c>currentTime</c> advance is a hint only.
/// </summary>
public sealed class WebrtcHudFpsCounter
{
    public const double CurrentTimeEpsilonSeconds = 0.0005;

    private int _renderFrames;
    private int _decodedFrames;
    private double _lastCurrentTime = -1;
    private double _windowStartMs;

    public void NoteAnimationFrame()
    {
    }

    public void NoteDecodedVideoFrame()
    {
        _decodedFrames++;
        _renderFrames++;
    }

    /// <summary>Optional hint: advance decoded+render only when HTML5 <c>currentTime</c> moves.</summary>
    public bool TryNoteVideoTime(double currentTimeSeconds)
    {
        if (currentTimeSeconds < 0)
        {
            return false;
        }

        // A change of less than half a millisecond of video time is treated as no new frame; the
        // first non-negative time counts.
        if (_lastCurrentTime >= 0 && Math.Abs(currentTimeSeconds - _lastCurrentTime) < CurrentTimeEpsilonSeconds)
        {
            return false;
        }

        _lastCurrentTime = currentTimeSeconds;
        NoteDecodedVideoFrame();
        return true;
    }

    public WebrtcHudFpsSample Sample(double nowMs)
    {
        // Example: 30 frames over 500 ms give 60 fps. Before the first Sample the window starts at
        // 0, and at least 1 ms is assumed.
        var elapsedMs = Math.Max(1, nowMs - _windowStartMs);
        var decoded = _decodedFrames;
        var rendered = _renderFrames;
        _decodedFrames = 0;
        _renderFrames = 0;
        _windowStartMs = nowMs;
        return new WebrtcHudFpsSample(
            RenderFps: rendered * 1000d / elapsedMs,
            DecodedFps: decoded * 1000d / elapsedMs);
    }
}

public readonly record struct WebrtcHudFpsSample(double RenderFps, double DecodedFps);
