using System.Runtime.InteropServices;
using ZenroTec.AuditLog;
using ZenroTec.Protocol.Capture;
using Vortice.Direct3D11;

namespace ZenroTec.Agent.Capture.Video;

/// <summary>
/// Software H.264 (Cisco OpenH264, loaded from the native folder <see cref="OpenH264NativeLibrary"/>
/// finds) for the screen-content real-time profile: constant bitrate, an IDR every GOP, no B-frames.
/// Takes NV12 (converted to the I420 the library wants) and returns AVCC access units with their avcC.
/// </summary>
internal sealed unsafe class OpenH264VideoEncoder : IVideoEncoder
{
    private const int VideoFormatI420 = 23;
    private const int ScreenContentRealTime = 1;
    private const int RcBitrateMode = 1;
    private const int EncoderOptionIdrInterval = 1;
    private const int EncoderOptionFrameRate = 4;
    private const int EncoderOptionBitrate = 5;
    private const int SpatialLayerAll = 4;
    private const int VideoFrameTypeIdr = 1;
    private const int VideoFrameTypeSkip = 4;
    private const int MaxLayers = 128;

    private static nint _library;
    private static delegate* unmanaged<nint*, int> _create;
    private static delegate* unmanaged<nint, void> _destroy;
    private static readonly object LoadLock = new();

    private readonly object _sync = new();
    private nint _encoder;
    private int _width;
    private int _height;
    private int _fps = 30;
    private int _bitrateKbps = 6000;
    private int _gopFrames = 30;
    private bool _forceKeyframe = true;
    private byte[]? _avcC;
    private byte[] _i420 = [];
    private SFrameBSInfo* _bitstream;

    public byte[] AvcC => _avcC ?? [];

    public void Configure(int width, int height, CaptureNegotiatedPayload negotiated)
    {
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        lock (_sync)
        {
            var fps = negotiated.TargetFps > 0 ? negotiated.TargetFps : 30;
            var bitrate = negotiated.MaxBitrateKbps > 0 ? negotiated.MaxBitrateKbps : 6000;
            var gop = negotiated.GopFrames > 0 ? negotiated.GopFrames : 30;
            if (_encoder != nint.Zero && width == _width && height == _height && fps == _fps)
            {
                _gopFrames = gop;
                SetOption(EncoderOptionIdrInterval, gop);
                SetBitrateLocked(bitrate);
                return;
            }

            Destroy();
            _width = width;
            _height = height;
            _fps = fps;
            _bitrateKbps = bitrate;
            _gopFrames = gop;
            _avcC = null;
            _forceKeyframe = true;
            _i420 = new byte[width * height * 3 / 2];
            Create();
        }
    }

    public H264EncodedAccessUnit? EncodeFrame(byte[] nv12, ulong timestampUs)
    {
        lock (_sync)
        {
            if (_encoder == nint.Zero || nv12.Length < _width * _height * 3 / 2)
            {
                return null;
            }

            Nv12ToI420(nv12, _i420, _width, _height);
            if (_forceKeyframe)
            {
                _forceKeyframe = false;
                Call<byte, int>(6, 1, -1); // ForceIntraFrame(bIDR = true)
            }

            var ySize = _width * _height;
            fixed (byte* planes = _i420)
            {
                var picture = new SSourcePicture
                {
                    iColorFormat = VideoFormatI420,
                    iPicWidth = _width,
                    iPicHeight = _height,
                    uiTimeStamp = (long)(timestampUs / 1000),
                };
                picture.iStride[0] = _width;
                picture.iStride[1] = _width / 2;
                picture.iStride[2] = _width / 2;
                picture.pData[0] = (nint)planes;
                picture.pData[1] = (nint)(planes + ySize);
                picture.pData[2] = (nint)(planes + ySize + (ySize / 4));

                NativeMemory.Clear(_bitstream, (nuint)sizeof(SFrameBSInfo));
                var rv = Call<nint, nint>(4, (nint)(&picture), (nint)_bitstream); // EncodeFrame
                if (rv != 0)
                {
                    _ = GlobalLogger.Instance.LogAsync($"OpenH264: EncodeFrame failed rv={rv}.", ZenroTecAuditLogLevel.Warning);
                    return null;
                }
            }

            if (_bitstream->eFrameType == VideoFrameTypeSkip || _bitstream->iFrameSizeInBytes <= 0)
            {
                return null;
            }

            var annexB = new byte[_bitstream->iFrameSizeInBytes];
            var offset = 0;
            var layers = (SLayerBSInfo*)&_bitstream->sLayerInfo;
            for (var layer = 0; layer < _bitstream->iLayerNum && layer < MaxLayers; layer++)
            {
                var info = layers[layer];
                var size = 0;
                for (var nal = 0; nal < info.iNalCount; nal++)
                {
                    size += info.pNalLengthInByte[nal];
                }

                new ReadOnlySpan<byte>(info.pBsBuf, size).CopyTo(annexB.AsSpan(offset));
                offset += size;
            }

            var isKeyframe = _bitstream->eFrameType == VideoFrameTypeIdr || H264NalUtils.ContainsKeyframe(annexB);
            if (isKeyframe && H264BitstreamUtils.TryBuildAvcC(annexB) is { Length: > 0 } avcC
                && (_avcC is null || !H264AvcC.IsSameDecoderConfiguration(_avcC, avcC)))
            {
                _avcC = avcC;
            }

            var avcc = H264BitstreamUtils.AnnexBToAvcc(annexB);
            return new H264EncodedAccessUnit(avcc.Length > 0 ? avcc : annexB, isKeyframe, timestampUs, AvcC);
        }
    }

    public void ForceKeyframe()
    {
        lock (_sync)
        {
            _forceKeyframe = true;
        }
    }

    public void SetBitrateKbps(int bitrateKbps)
    {
        lock (_sync)
        {
            SetBitrateLocked(bitrateKbps);
        }
    }

    /// <summary>Software only: textures are never taken directly.</summary>
    public H264EncodedAccessUnit? TryEncodeD3DTexture(ID3D11Texture2D texture, ulong timestampUs, int targetWidth = 0, int targetHeight = 0) => null;

    public void Dispose()
    {
        lock (_sync)
        {
            Destroy();
        }
    }

    private void SetBitrateLocked(int bitrateKbps)
    {
        if (bitrateKbps <= 0)
        {
            return;
        }

        _bitrateKbps = bitrateKbps;
        if (_encoder == nint.Zero)
        {
            return;
        }

        var info = new SBitrateInfo { iLayer = SpatialLayerAll, iBitrate = bitrateKbps * 1000 };
        Call<int, nint>(7, EncoderOptionBitrate, (nint)(&info)); // SetOption
    }

    private void SetOption(int option, int value)
    {
        if (_encoder != nint.Zero)
        {
            Call<int, nint>(7, option, (nint)(&value));
        }
    }

    private void Create()
    {
        EnsureLibrary();
        nint encoder;
        if (_create(&encoder) != 0 || encoder == nint.Zero)
        {
            throw new InvalidOperationException("OpenH264: WelsCreateSVCEncoder не создал кодировщик.");
        }

        _encoder = encoder;
        var param = new SEncParamBase
        {
            iUsageType = ScreenContentRealTime,
            iPicWidth = _width,
            iPicHeight = _height,
            iTargetBitrate = _bitrateKbps * 1000,
            iRCMode = RcBitrateMode,
            fMaxFrameRate = _fps,
        };
        var rv = Call<nint>(0, (nint)(&param)); // Initialize
        if (rv != 0)
        {
            Destroy();
            throw new InvalidOperationException($"OpenH264: Initialize вернул {rv} для {_width}x{_height}.");
        }

        var fps = (float)_fps;
        Call<int, nint>(7, EncoderOptionFrameRate, (nint)(&fps));
        SetOption(EncoderOptionIdrInterval, _gopFrames);
        _bitstream = (SFrameBSInfo*)NativeMemory.AllocZeroed((nuint)sizeof(SFrameBSInfo));
        _ = GlobalLogger.Instance.LogAsync(
            $"capture video encoder selected: OpenH264 (software, {_width}x{_height}, fps={_fps}, bitrate={_bitrateKbps}kbps, gop={_gopFrames})",
            ZenroTecAuditLogLevel.Information);
    }

    private void Destroy()
    {
        if (_encoder != nint.Zero)
        {
            Call(3); // Uninitialize
            _destroy(_encoder);
            _encoder = nint.Zero;
        }

        if (_bitstream != null)
        {
            NativeMemory.Free(_bitstream);
            _bitstream = null;
        }
    }

    private static void EnsureLibrary()
    {
        lock (LoadLock)
        {
            if (_library != nint.Zero)
            {
                return;
            }

            var library = NativeLibrary.Load(OpenH264NativeLibrary.ResolveOpenH264DllPath());
            _create = (delegate* unmanaged<nint*, int>)NativeLibrary.GetExport(library, "WelsCreateSVCEncoder");
            _destroy = (delegate* unmanaged<nint, void>)NativeLibrary.GetExport(library, "WelsDestroySVCEncoder");
            _library = library;
        }
    }

    // ISVCEncoder is a C++ interface: the object starts with its vtable pointer. Slots: 0 Initialize,
    // 1 InitializeExt, 2 GetDefaultParams, 3 Uninitialize, 4 EncodeFrame, 5 EncodeParameterSets,
    // 6 ForceIntraFrame, 7 SetOption, 8 GetOption.
    private nint Slot(int index) => (*(nint**)_encoder)[index];

    private int Call(int slot) => ((delegate* unmanaged<nint, int>)Slot(slot))(_encoder);

    private int Call<T1>(int slot, T1 a) where T1 : unmanaged =>
        ((delegate* unmanaged<nint, T1, int>)Slot(slot))(_encoder, a);

    private int Call<T1, T2>(int slot, T1 a, T2 b) where T1 : unmanaged where T2 : unmanaged =>
        ((delegate* unmanaged<nint, T1, T2, int>)Slot(slot))(_encoder, a, b);

    private static void Nv12ToI420(byte[] nv12, byte[] i420, int width, int height)
    {
        var ySize = width * height;
        var quarter = ySize / 4;
        nv12.AsSpan(0, ySize).CopyTo(i420);
        var uv = nv12.AsSpan(ySize, quarter * 2);
        var u = i420.AsSpan(ySize, quarter);
        var v = i420.AsSpan(ySize + quarter, quarter);
        for (var i = 0; i < quarter; i++)
        {
            u[i] = uv[2 * i];
            v[i] = uv[(2 * i) + 1];
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SEncParamBase
    {
        public int iUsageType;
        public int iPicWidth;
        public int iPicHeight;
        public int iTargetBitrate;
        public int iRCMode;
        public float fMaxFrameRate;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SSourcePicture
    {
        public int iColorFormat;
        public fixed int iStride[4];
        public PlaneArray pData;
        public int iPicWidth;
        public int iPicHeight;
        public long uiTimeStamp;
    }

    [System.Runtime.CompilerServices.InlineArray(4)]
    private struct PlaneArray
    {
        private nint _first;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SLayerBSInfo
    {
        public byte uiTemporalId;
        public byte uiSpatialId;
        public byte uiQualityId;
        public int eFrameType;
        public byte uiLayerType;
        public int iSubSeqId;
        public int iNalCount;
        public int* pNalLengthInByte;
        public byte* pBsBuf;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SFrameBSInfo
    {
        public int iLayerNum;
        public LayerArray sLayerInfo;
        public int eFrameType;
        public int iFrameSizeInBytes;
        public long uiTimeStamp;
    }

    [System.Runtime.CompilerServices.InlineArray(MaxLayers)]
    private struct LayerArray
    {
        private SLayerBSInfo _first;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SBitrateInfo
    {
        public int iLayer;
        public int iBitrate;
    }
}
