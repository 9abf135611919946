/*
 * Normalizes requested timeouts: zero or negative selects the default, and the result is then
 * clamped into fixed bounds.
 */
namespace ZenroTec.Protocol.Capture;

public static class WebrtcTimeouts
{
    public const int DefaultConnectTimeoutMs = 8000;
    public const int DefaultFirstFrameTimeoutMs = 12000;

    public const int MinConnectTimeoutMs = 1000;
    public const int MaxConnectTimeoutMs = 60_000;
    public const int MinFirstFrameTimeoutMs = 1000;
    public const int MaxFirstFrameTimeoutMs = 120_000;

    /// <summary>
    /// Examples: 0 gives 8000, 500 gives 1000, and 90000 gives 60000.
    /// </summary>
    public static int ClampConnectTimeoutMs(int value)
        => Math.Clamp(
            value <= 0 ? DefaultConnectTimeoutMs : value,
            MinConnectTimeoutMs,
            MaxConnectTimeoutMs);

    /// <summary>
    /// Examples: -1 gives 12000, 500 gives 1000, and 200000 gives 120000.
    /// </summary>
    public static int ClampFirstFrameTimeoutMs(int value)
        => Math.Clamp(
            value <= 0 ? DefaultFirstFrameTimeoutMs : value,
            MinFirstFrameTimeoutMs,
            MaxFirstFrameTimeoutMs);
}
