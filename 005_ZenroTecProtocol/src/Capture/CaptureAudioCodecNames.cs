namespace ZenroTec.Protocol.Capture;

/// <summary>Wire codec names for TCP and WebRTC audio subchannel metadata.</summary>
public static class CaptureAudioCodecNames
{
    /// <summary>
    /// Lowercase wire name shared by TCP and WebRTC metadata.
    /// </summary>
    public const string Opus = "opus";
}
