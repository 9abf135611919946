using System.Runtime.InteropServices;
using ZenroTec.Agent.Capture.Video;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// The screen view's H.264 decoder: Windows' own Media Foundation H.264 decoder MFT (software,
/// low-latency mode) fed Annex B access units, its NV12 pictures converted to the BGRA
/// <see cref="PooledPixelBuffer"/> the capture window draws. The SPS/PPS of the stream's avcC record
/// go in front of every keyframe, so a decoder reset or a stream that starts late recovers at the
/// next keyframe. Not thread-safe: the capture client calls it from its reader only.
/// </summary>
internal sealed class MfH264FrameDecoder : IDisposable
{
    private static readonly Guid ClsidMsH264Decoder = new("62CE7E72-4C71-4D20-B15D-452831A87D9D");
    private static readonly Guid MfMtDefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private const uint MftOutputStreamProvidesSamples = 0x100;
    private const uint InterlaceProgressive = 2;
    private const int MftMessageCommandFlush = 0;

    private static readonly object StartupLock = new();
    private static bool _started;

    private IMFTransform? _transform;
    private byte[]? _configAnnexB;
    private int _width;
    private int _height;
    private int _frameWidth;
    private int _frameHeight;
    private int _stride;
    private uint _outputBytes;
    private bool _providesSamples;
    private bool _waitForKeyframe = true;

    /// <summary>Decoding is possible on this machine (Windows with Media Foundation).</summary>
    public static bool IsSupported => OperatingSystem.IsWindows();

    public int Width => _width;
    public int Height => _height;

    /// <summary>(Re)starts the decoder for a stream of the given size and avcC record.</summary>
    public void Configure(int width, int height, ReadOnlySpan<byte> avcC)
    {
        DisposeTransform();
        _width = width;
        _height = height;
        _configAnnexB = H264AnnexB.TryBuildAnnexBConfigNals(avcC);
        _waitForKeyframe = true;
        EnsureStarted();
        var type = Type.GetTypeFromCLSID(ClsidMsH264Decoder, throwOnError: true)!;
        _transform = (IMFTransform)Activator.CreateInstance(type)!;
        if (_transform.GetAttributes(out var attributes) >= 0 && attributes is not null)
        {
            var lowLatency = MfInterop.CODECAPI_AVLowLatencyMode;
            attributes.SetUINT32(ref lowLatency, 1);
            MfInterop.Release(attributes);
        }

        Check(MfInterop.MFCreateMediaType(out var input), "MFCreateMediaType");
        try
        {
            SetGuid(input!, MfInterop.MF_MT_MAJOR_TYPE, MfInterop.MFMediaType_Video);
            SetGuid(input!, MfInterop.MF_MT_SUBTYPE, MfInterop.MFVideoFormat_H264);
            var frameSize = MfInterop.MF_MT_FRAME_SIZE;
            input!.SetUINT64(ref frameSize, ((ulong)(uint)width << 32) | (uint)height);
            var interlace = MfInterop.MF_MT_INTERLACE_MODE;
            input.SetUINT32(ref interlace, InterlaceProgressive);
            Check(_transform.SetInputType(0, input, 0), "SetInputType");
        }
        finally
        {
            MfInterop.Release(input);
        }

        SelectOutputType();
        _transform.ProcessMessage(MfInterop.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, 0);
        _transform.ProcessMessage(MfInterop.MFT_MESSAGE_NOTIFY_START_OF_STREAM, 0);
    }

    /// <summary>Drops what the decoder holds; pictures resume at the next keyframe.</summary>
    public void Reset()
    {
        if (_transform is null)
        {
            return;
        }

        _transform.ProcessMessage(MftMessageCommandFlush, 0);
        _waitForKeyframe = true;
    }

    /// <summary>
    /// Decodes one Annex B access unit; returns the pictures it completed (none while the
    /// decoder buffers or waits for a keyframe). The caller owns the returned buffers.
    /// </summary>
    public List<PooledPixelBuffer> Decode(byte[] annexB, bool keyframe, ulong timestampUs)
    {
        var pictures = new List<PooledPixelBuffer>(1);
        if (_transform is null)
        {
            return pictures;
        }

        if (_waitForKeyframe && !keyframe)
        {
            return pictures;
        }

        if (keyframe)
        {
            _waitForKeyframe = false;
            if (_configAnnexB is not null && !H264AnnexB.ContainsSps(annexB))
            {
                annexB = H264AnnexB.Concat(_configAnnexB, annexB);
            }
        }

        var sample = CreateSample(annexB, timestampUs);
        try
        {
            var hr = _transform.ProcessInput(0, sample, 0);
            if (hr == MfInterop.MF_E_NOTACCEPTING)
            {
                DrainOutput(pictures);
                hr = _transform.ProcessInput(0, sample, 0);
            }

            Check(hr, "ProcessInput");
        }
        finally
        {
            MfInterop.Release(sample);
        }

        DrainOutput(pictures);
        return pictures;
    }

    public void Dispose() => DisposeTransform();

    private void DrainOutput(List<PooledPixelBuffer> pictures)
    {
        var transform = _transform!;
        for (var attempt = 0; attempt < 16; attempt++)
        {
            var buffers = new MfInterop.MFT_OUTPUT_DATA_BUFFER[1];
            IMFSample? sample = null;
            if (!_providesSamples)
            {
                sample = CreateOutputSample(_outputBytes);
                buffers[0].pSample = sample;
            }

            var hr = transform.ProcessOutput(0, 1, buffers, out _);
            var produced = buffers[0].pSample;
            if (buffers[0].pEvents != 0)
            {
                Marshal.Release(buffers[0].pEvents);
                buffers[0].pEvents = 0;
            }

            try
            {
                if (hr == MfInterop.MF_E_TRANSFORM_NEED_MORE_INPUT)
                {
                    return;
                }

                if (hr == MfInterop.MF_E_TRANSFORM_STREAM_CHANGE)
                {
                    SelectOutputType();
                    continue;
                }

                Check(hr, "ProcessOutput");
                if (produced is not null)
                {
                    pictures.Add(ToPicture(produced));
                }
            }
            finally
            {
                MfInterop.Release(produced);
                if (!ReferenceEquals(produced, sample))
                {
                    MfInterop.Release(sample);
                }
            }
        }
    }

    /// <summary>Picks the decoder's NV12 output and reads the picture layout it brings.</summary>
    private void SelectOutputType()
    {
        var transform = _transform!;
        for (uint index = 0; ; index++)
        {
            var hr = transform.GetOutputAvailableType(0, index, out var type);
            if (hr < 0 || type is null)
            {
                throw new InvalidOperationException("Декодер H.264 не предлагает вывод NV12 (" + MfInterop.Hex(hr) + ").");
            }

            try
            {
                var subtypeKey = MfInterop.MF_MT_SUBTYPE;
                if (type.GetGUID(ref subtypeKey, out var subtype) < 0 || subtype != MfInterop.MFVideoFormat_NV12)
                {
                    continue;
                }

                Check(transform.SetOutputType(0, type, 0), "SetOutputType");
                var frameSizeKey = MfInterop.MF_MT_FRAME_SIZE;
                if (type.GetUINT64(ref frameSizeKey, out var frameSize) >= 0 && frameSize != 0)
                {
                    _frameWidth = (int)(frameSize >> 32);
                    _frameHeight = (int)(frameSize & 0xFFFFFFFF);
                }
                else
                {
                    _frameWidth = _width;
                    _frameHeight = _height;
                }

                var strideKey = MfMtDefaultStride;
                _stride = type.GetUINT32(ref strideKey, out var stride) >= 0 && (int)stride >= _frameWidth ? (int)stride : _frameWidth;
                Check(transform.GetOutputStreamInfo(0, out var info), "GetOutputStreamInfo");
                _providesSamples = (info.dwFlags & MftOutputStreamProvidesSamples) != 0;
                _outputBytes = Math.Max(info.cbSize, (uint)(_stride * _frameHeight * 3 / 2));
                return;
            }
            finally
            {
                MfInterop.Release(type);
            }
        }
    }

    private PooledPixelBuffer ToPicture(IMFSample sample)
    {
        Check(sample.ConvertToContiguousBuffer(out var buffer), "ConvertToContiguousBuffer");
        try
        {
            Check(buffer!.Lock(out var data, out _, out var length), "Lock");
            try
            {
                // The stream's own size; the decoder's frame may be padded (1080 → 1088 rows).
                var width = Math.Min(_width, _frameWidth);
                var height = Math.Min(_height, _frameHeight);
                var needed = (long)_stride * _frameHeight * 3 / 2;
                if (length < needed)
                {
                    throw new InvalidOperationException("Декодер H.264 вернул неполный кадр.");
                }

                var picture = new PooledPixelBuffer(width, height);
                unsafe
                {
                    var nv12 = new ReadOnlySpan<byte>((void*)data, (int)length);
                    Nv12ToBgra(nv12, _stride, _frameHeight, picture.Array, picture.Stride, width, height);
                }

                return picture;
            }
            finally
            {
                buffer.Unlock();
            }
        }
        finally
        {
            MfInterop.Release(buffer);
        }
    }

    /// <summary>BT.601 limited-range NV12 (Y plane, then interleaved U/V at half size) to BGRA.</summary>
    internal static void Nv12ToBgra(ReadOnlySpan<byte> nv12, int stride, int planeRows, byte[] bgra, int bgraStride, int width, int height)
    {
        var uvPlane = stride * planeRows;
        for (var y = 0; y < height; y++)
        {
            var yRow = nv12.Slice(y * stride, width);
            var uvRow = nv12.Slice(uvPlane + (y / 2) * stride);
            var output = bgra.AsSpan(y * bgraStride, width * 4);
            for (var x = 0; x < width; x++)
            {
                var c = (yRow[x] - 16) * 298;
                var d = uvRow[x & ~1] - 128;
                var e = uvRow[(x & ~1) + 1] - 128;
                output[x * 4] = Clamp((c + 516 * d + 128) >> 8);
                output[x * 4 + 1] = Clamp((c - 100 * d - 208 * e + 128) >> 8);
                output[x * 4 + 2] = Clamp((c + 409 * e + 128) >> 8);
                output[x * 4 + 3] = 255;
            }
        }
    }

    private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);

    private static IMFSample CreateSample(byte[] data, ulong timestampUs)
    {
        Check(MfInterop.MFCreateMemoryBuffer((uint)data.Length, out var buffer), "MFCreateMemoryBuffer");
        try
        {
            Check(buffer!.Lock(out var pointer, out _, out _), "Lock");
            Marshal.Copy(data, 0, pointer, data.Length);
            buffer.Unlock();
            buffer.SetCurrentLength((uint)data.Length);
            Check(MfInterop.MFCreateSample(out var sample), "MFCreateSample");
            sample!.AddBuffer(buffer);
            sample.SetSampleTime(checked((long)timestampUs * 10));
            return sample;
        }
        finally
        {
            MfInterop.Release(buffer);
        }
    }

    private static IMFSample CreateOutputSample(uint bytes)
    {
        Check(MfInterop.MFCreateMemoryBuffer(bytes, out var buffer), "MFCreateMemoryBuffer");
        try
        {
            Check(MfInterop.MFCreateSample(out var sample), "MFCreateSample");
            sample!.AddBuffer(buffer!);
            return sample;
        }
        finally
        {
            MfInterop.Release(buffer);
        }
    }

    private static void SetGuid(IMFMediaType type, Guid key, Guid value) => type.SetGUID(ref key, ref value);

    private static void EnsureStarted()
    {
        lock (StartupLock)
        {
            if (_started)
            {
                return;
            }

            Check(MfInterop.MFStartup(0x00020070, 0), "MFStartup"); // MF_VERSION, MFSTARTUP_FULL
            _started = true;
        }
    }

    private static void Check(int hr, string what)
    {
        if (hr < 0)
        {
            throw new InvalidOperationException($"Декодер H.264: {what} вернул {MfInterop.Hex(hr)}.");
        }
    }

    private void DisposeTransform()
    {
        var transform = _transform;
        _transform = null;
        if (transform is null)
        {
            return;
        }

        transform.ProcessMessage(MfInterop.MFT_MESSAGE_NOTIFY_END_STREAMING, 0);
        MfInterop.Release(transform);
    }
}
