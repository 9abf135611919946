namespace ZenroTec.Agent.Capture.Webrtc;

internal sealed class CaptureWebrtcOptions
{
    public bool Enabled { get; init; }

    /// <summary>
    /// Empty by default, so a session built from these options adds no fallback STUN servers.
    /// </summary>
    public string[] StunUrls { get; init; } = Array.Empty<string>();
}
