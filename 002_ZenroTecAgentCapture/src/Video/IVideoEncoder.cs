using ZenroTec.Protocol.Capture;
using Vortice.Direct3D11;

namespace ZenroTec.Agent.Capture.Video;

internal interface IVideoEncoder : IDisposable
{
    byte[] AvcC { get; }

    /// <summary>
    /// The NV12 frames passed to EncodeFrame are sized from width and height.
    /// </summary>
    void Configure(int width, int height, CaptureNegotiatedPayload negotiated);

    /// <summary>
    /// Consumes one NV12 frame (Width*Height*3/2 bytes). Returns the encoded access unit,
    /// or null when the encoder emitted no output.
    /// </summary>
    H264EncodedAccessUnit? EncodeFrame(byte[] nv12, ulong timestampUs);

    /// <summary>
    /// Frame rate hint for the encoder; the default does nothing.
    /// </summary>
    void SetContentFps(int fps) { }

    /// <summary>
    /// Requests a keyframe; the shown contract does not say on which frame it takes effect.
    /// </summary>
    void ForceKeyframe();

    void SetBitrateKbps(int bitrateKbps);

    /// <summary>
    /// True when <see cref="TryEncodeD3DTexture"/> has a real texture-input path.
    /// </summary>
    bool SupportsD3DTextureInput => false;

    /// <summary>
    /// True when the encoder actually runs on dedicated hardware.
    /// </summary>
    bool IsRealHardwareEncoder => false;

    /// <summary>
    /// Whether the caller allows the encoder to read textures back; the default ignores it.
    /// </summary>
    bool AllowTextureReadback { set { } }

    /// <summary>Switches the encoder to bitmap input; the default does nothing.</summary>
    void UseBitmapInput() { }

    /// <summary>
    /// Optional GPU-input path: encodes <paramref name="texture"/>, optionally scaled to the
    /// target size. Implementations must not retain the texture beyond this call. Returns null
    /// when no output was produced.
    /// </summary>
    H264EncodedAccessUnit? TryEncodeD3DTexture(
        ID3D11Texture2D texture,
        ulong timestampUs,
        int targetWidth = 0,
        int targetHeight = 0);
}
