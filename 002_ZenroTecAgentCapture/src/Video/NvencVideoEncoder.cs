/*
 * Picks one of two H.264 encoders and forwards every call to it: a Media Foundation encoder when a
 * hardware NV12-to-H.264 transform is found, otherwise the always-present OpenH264 encoder.
 * Detection runs only when SetDevice receives a non-null D3D11 device. Configure, EncodeFrame,
 * ForceKeyframe and SetBitrateKbps all choose their target with the same test, so SetDevice should
 * run before Configure for the hardware encoder to receive the settings. TryEncodeD3DTexture needs
 * a device and forces a keyframe on the first texture frame after each resolution change.
 */
using ZenroTec.AuditLog;
using ZenroTec.Protocol.Capture;
using SkiaSharp;
using Vortice.Direct3D11;
using Vortice.DXGI;
using static Vortice.Direct3D11.D3D11;

namespace ZenroTec.Agent.Capture.Video;

/// <summary>
/// H.264 encoder that uses a hardware Media Foundation encoder MFT when one is detected,
/// otherwise the OpenH264 fallback.
/// Texture input is converted to NV12 directly from the D3D11 texture.
/// </summary>
internal sealed class NvencVideoEncoder : IVideoEncoder
{
    /// <summary>
    /// Created only in SetDevice, and only when detection succeeds; otherwise it is set to null.
    /// </summary>
    private MfH264VideoEncoder? _mfEncoder;
    /// <summary>
    /// Makes the hardware-requested log entry appear only on the first Configure call.
    /// </summary>
    private bool _hwAttempted;
    private readonly OpenH264VideoEncoder _fallback = new();
    private ID3D11Device? _device;
    /// <summary>
    /// Starts true and is set true again by Configure whenever the size changes, so the next
    /// texture frame begins with a keyframe.
    /// </summary>
    private bool _firstTextureFrame = true;
    /// <summary>
    /// Both sizes start at 0, so the first Configure with a real size counts as a change.
    /// </summary>
    private int _lastConfiguredWidth;
    private int _lastConfiguredHeight;
    /// <summary>
    /// Set only by SetDevice with a non-null device, and left unchanged when the device is later
    /// cleared.
    /// </summary>
    private bool _realHardwareAvailable;

    /// <summary>
    /// Uses the hardware encoder's value when that encoder exists and returns non-null, and the
    /// fallback's value otherwise.
    /// </summary>
    public byte[] AvcC => _mfEncoder?.AvcC ?? _fallback.AvcC;

    public void Configure(int width, int height, CaptureNegotiatedPayload negotiated)
    {
        if (!_hwAttempted)
        {
            _hwAttempted = true;
            GlobalLogger.Instance.LogAsync(
                "capture video encoder: NVENC/hardware requested (MF MFT path when available).",
                ZenroTecAuditLogLevel.Information);
        }

        // For example, 1920x1080 followed by 1280x720 gives false, which resets the keyframe flag
        // below; repeating 1920x1080 leaves it alone.
        var sameRes = width == _lastConfiguredWidth && height == _lastConfiguredHeight;

        // The settings go only to the active encoder, so the other one stays unconfigured.
        if (_realHardwareAvailable && _mfEncoder != null)
        {
            _mfEncoder!.Configure(width, height, negotiated);
        }
        else
        {
            _fallback.Configure(width, height, negotiated);
        }

        if (!sameRes)
        {
            _lastConfiguredWidth = width;
            _lastConfiguredHeight = height;
            _firstTextureFrame = true;
        }
    }

    public H264EncodedAccessUnit? EncodeFrame(byte[] nv12, ulong timestampUs)
    {
        if (_realHardwareAvailable && _mfEncoder != null)
        {
            return _mfEncoder.EncodeFrame(nv12, timestampUs);
        }
        return _fallback.EncodeFrame(nv12, timestampUs);
    }

    public void ForceKeyframe()
    {
        if (_realHardwareAvailable && _mfEncoder != null)
        {
            _mfEncoder.ForceKeyframe();
        }
        else
        {
            _fallback.ForceKeyframe();
        }
    }

    public void SetBitrateKbps(int bitrateKbps)
    {
        if (_realHardwareAvailable && _mfEncoder != null)
        {
            _mfEncoder.SetBitrateKbps(bitrateKbps);
            return;
        }
        _fallback.SetBitrateKbps(bitrateKbps);
    }

    /// <summary>
    /// A null device clears only the stored device; the hardware flag and any existing MF encoder
    /// are kept as they were.
    /// </summary>
    public void SetDevice(ID3D11Device? device)
    {
        _device = device;
        if (device != null)
        {
            GlobalLogger.Instance.LogAsync(
                "capture nvenc: D3D11 device received for texture path (zero-copy candidate).",
                ZenroTecAuditLogLevel.Information);
            // Each non-null call runs detection again and replaces the MF encoder without
            // disposing the earlier one.
            _realHardwareAvailable = TryDetectHardwareEncoder();
            if (_realHardwareAvailable)
            {
                _mfEncoder = new MfH264VideoEncoder();
                _mfEncoder.SetDevice(device);
                GlobalLogger.Instance.LogAsync(
                    "capture nvenc: Real hardware MFT encoder detected via MF (MfH264VideoEncoder active for NV12->HW H.264).",
                    ZenroTecAuditLogLevel.Information);
            }
            else
            {
                _mfEncoder = null;
                GlobalLogger.Instance.LogAsync(
                    "capture nvenc: No hardware MFT detected, staying on texture->CPU fallback for now.",
                    ZenroTecAuditLogLevel.Information);
            }
        }
    }

    /// <summary>
    /// Starts Media Foundation, enumerates matching hardware transforms, frees the returned array
    /// and shuts Media Foundation down again; the HRESULTs are discarded, so the answer rests on
    /// count alone.
    /// </summary>
    private static bool TryDetectHardwareEncoder()
    {
        try
        {
            // Enumerate hardware NV12 -> H.264 encoder MFTs
            _ = MFStartup(0x00020070, 0); // MF_VERSION
            var inputType = new MFT_REGISTER_TYPE_INFO
            {
                guidMajorType = MfInterop.MFMediaType_Video,
                guidSubtype = MfInterop.MFVideoFormat_NV12
            };
            var outputType = new MFT_REGISTER_TYPE_INFO
            {
                guidMajorType = MfInterop.MFMediaType_Video,
                guidSubtype = MfInterop.MFVideoFormat_H264
            };
            var category = MfInterop.MFT_CATEGORY_VIDEO_ENCODER;
            // Hardware MFTs that take NV12 input and produce H.264 output; a
            // count above zero is the only result used.
            _ = MFTEnumEx(
                ref category,
                MfInterop.MFT_ENUM_FLAG_HARDWARE,
                inputType,
                outputType,
                out var activates,
                out var count);
            var available = count > 0;
            if (count > 0)
            {
                _ = MFHeapFree(activates);
            }
            _ = MFShutdown();
            return available;
        }
        catch
        {
            // Any exception, such as a missing mfplat.dll, is treated as having no hardware.
            return false;
        }
    }

    /// <summary>
    /// Returns null when the texture or the device is missing, when the readback is empty, when the
    /// encoder yields no unit, or after a logged exception.
    /// </summary>
    public H264EncodedAccessUnit? TryEncodeD3DTexture(ID3D11Texture2D texture, ulong timestampUs, int targetWidth = 0, int targetHeight = 0)
    {
        if (texture != null && _device != null)
        {
            try
            {
                // This goes through ForceKeyframe, so it reaches whichever encoder is active, and
                // it happens before the encode so that this frame is the keyframe.
                if (_firstTextureFrame)
                {
                    ForceKeyframe();
                    _firstTextureFrame = false;
                }

                // Primary: hardware MFT encodes straight from the texture
                if (_realHardwareAvailable && _mfEncoder != null)
                {
                    var result = _mfEncoder.TryEncodeD3DTexture(texture, timestampUs, targetWidth, targetHeight);
                    if (result != null)
                    {
                        GlobalLogger.Instance.LogAsync("Nvenc: texture->direct-NV12->MF-HW-encode (MfH264VideoEncoder real hardware MFT path)", ZenroTecAuditLogLevel.Information);
                    }
                    // With hardware active, a null result is returned as is and the CPU readback
                    // is not tried.
                    return result;
                }

                // Fallback: read the texture to NV12 (with optional scaling) and encode in software.
                var nv12 = ZenroTec.Agent.Capture.Screen.Wgc.D3D11TextureReader.ReadToNv12(_device, texture, targetWidth, targetHeight);
                // An empty array means no NV12 data, and the method then returns null.
                if (nv12.Length > 0)
                {
                    var result = _fallback.EncodeFrame(nv12, timestampUs);
                    if (result != null)
                    {
                        GlobalLogger.Instance.LogAsync("Nvenc: texture->direct-NV12->sw-fallback encode (reduced copies, scaling supported)", ZenroTecAuditLogLevel.Information);
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                GlobalLogger.Instance.LogAsync("Nvenc texture->NV12 error: " + ex.Message, ZenroTecAuditLogLevel.Error);
            }
        }
        else if (texture != null)
        {
            GlobalLogger.Instance.LogAsync("Nvenc: texture provided but no device set yet", ZenroTecAuditLogLevel.Information);
        }

        return null;
    }

    /// <summary>
    /// The fallback always exists and is always disposed; the MF encoder is disposed only if one
    /// was created.
    /// </summary>
    public void Dispose()
    {
        _mfEncoder?.Dispose();
        _fallback.Dispose();
    }

    /// <summary>
    /// True once any device is set; it stays true after the device is cleared if an MF encoder
    /// reports support.
    /// </summary>
    public bool SupportsD3DTextureInput => _device != null || (_mfEncoder?.SupportsD3DTextureInput ?? false);

    public bool IsRealHardwareEncoder => _realHardwareAvailable;

    // MF startup, shutdown and enum for capability detection
    [System.Runtime.InteropServices.DllImport("mfplat.dll", EntryPoint = "MFStartup")]
    private static extern int MFStartup(int version, int dwFlags = 0);

    [System.Runtime.InteropServices.DllImport("mfplat.dll", EntryPoint = "MFShutdown")]
    private static extern int MFShutdown();

    [System.Runtime.InteropServices.DllImport("mfplat.dll", EntryPoint = "MFTEnumEx")]
    private static extern int MFTEnumEx(
        ref Guid category,
        int flags,
        MFT_REGISTER_TYPE_INFO input,
        MFT_REGISTER_TYPE_INFO output,
        out nint activates,
        out int count);

    [System.Runtime.InteropServices.DllImport("mfplat.dll", EntryPoint = "MFHeapFree")]
    private static extern int MFHeapFree(nint ptr);

    /// <summary>
    /// Fields stay in declaration order because C# structs use sequential layout by default, and
    /// MFTEnumEx reads them as major type followed by subtype.
    /// </summary>
    private struct MFT_REGISTER_TYPE_INFO
    {
        public Guid guidMajorType;
        public Guid guidSubtype;
    }
}
