/*
 * Decodes H.264 access units into packed 4-byte-per-pixel RGBA frames through the H264Sharp
 * wrapper over OpenH264. Configure must run first: it stores the size, turns the avcC record into
 * Annex B parameter NALs, creates the decoder and primes it with those NALs. Reset rebuilds the
 * same state from the stored values. DecodeAccessUnit converts each unit to Annex B, decodes it,
 * converts YUV to RGBA and copies packed rows into a caller-supplied or new buffer. Every public
 * method holds one lock, so the decoder and the shared image are never used by two threads at
 * once.
 */
using System;
using ZenroTec.Protocol.Capture;
using H264Sharp;

namespace ZenroTec.Agent.Capture.Video;

internal sealed class OpenH264VideoDecoder : IDisposable
{
    private readonly object _sync = new();
    private H264Decoder? _decoder;
    /// <summary>
    /// Reused conversion target, reallocated whenever the decoded size differs from its size.
    /// </summary>
    private RgbImage? _rgb;
    private int _width;
    private int _height;
    /// <summary>
    /// Kept so that Reset can prime a fresh decoder without the avcC record; when it is null or
    /// empty, priming is skipped.
    /// </summary>
    private byte[]? _configAnnexB;

    public void Configure(int width, int height, ReadOnlySpan<byte> avcC)
    {
        if (!CaptureProtocol.IsValidVideoSize(width, height))
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Invalid video dimensions.");
        }

        lock (_sync)
        {
            // The old decoder is released before the native checks run. If those checks throw, no
            // decoder remains and DecodeAccessUnit returns null until Configure or Reset succeeds.
            DisposeDecoder();
            _width = width;
            _height = height;
            _configAnnexB = H264BitstreamUtils.TryBuildAnnexBConfigNals(avcC);

            OpenH264NativeLibrary.EnsureNativeLibrariesPresent();
            _decoder = new H264Decoder(OpenH264NativeLibrary.ResolveOpenH264DllPath());
            _decoder.Initialize();
            EnsureDecodeBuffer(width, height);
            PrimeDecoderWithConfigNals();
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            DisposeDecoder();
            // Calling Reset before any successful Configure only disposes and returns.
            if (_width <= 0 || _height <= 0)
            {
                return;
            }

            OpenH264NativeLibrary.EnsureNativeLibrariesPresent();
            _decoder = new H264Decoder(OpenH264NativeLibrary.ResolveOpenH264DllPath());
            _decoder.Initialize();
            EnsureDecodeBuffer(_width, _height);
            PrimeDecoderWithConfigNals();
        }
    }

    public H264DecodedFrame? DecodeAccessUnit(
        ReadOnlySpan<byte> accessUnit,
        Func<int, int, byte[]>? rentPixels = null)
    {
        lock (_sync)
        {
            // Returns null rather than throwing when the decoder is not configured or the unit is
            // empty.
            if (_decoder is null || _rgb is null || accessUnit.IsEmpty)
            {
                return null;
            }

            var annexB = H264BitstreamUtils.IsAnnexB(accessUnit)
                ? accessUnit.ToArray()
                : H264BitstreamUtils.AvccToAnnexB(accessUnit);
            if (annexB.Length == 0)
            {
                return null;
            }

            // When Decode reports no picture, null is returned and no conversion happens.
            if (!_decoder.Decode(annexB, 0, annexB.Length, true, out _, out var yuv))
            {
                return null;
            }

            var width = yuv.Width;
            var height = yuv.Height;
            if (!CaptureProtocol.IsValidVideoSize(width, height))
            {
                return null;
            }

            // A frame whose size differs from the buffer gets a new buffer; _width and _height
            // keep the configured size.
            if (_rgb.Width != width || _rgb.Height != height)
            {
                EnsureDecodeBuffer(width, height);
            }

            Converter.Yuv2Rgb(yuv, _rgb);
            var srcStride = _rgb.Stride;
            var pixels = CopyDecodedPixels(width, height, srcStride, rentPixels);
            return pixels is null
                ? null
                : new H264DecodedFrame(pixels, width, height, width * 4);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            DisposeDecoder();
        }
    }

    private void PrimeDecoderWithConfigNals()
    {
        if (_decoder is null || _rgb is null || _configAnnexB is not { Length: > 0 } config)
        {
            return;
        }

        // The result is ignored; this call only feeds SPS/PPS state to the decoder.
        _decoder.Decode(config, 0, config.Length, true, out _, out _);
    }

    private byte[]? CopyDecodedPixels(
        int width,
        int height,
        int srcStride,
        Func<int, int, byte[]>? rentPixels)
    {
        if (_rgb is null)
        {
            return null;
        }

        // For example, 1920x1080 gives packedStride 7680 and byteCount 8,294,400, and a rented
        // buffer shorter than that throws.
        var packedStride = width * 4;
        var byteCount = packedStride * height;
        var destination = rentPixels?.Invoke(width, height);
        destination ??= new byte[byteCount];
        if (destination.Length < byteCount)
        {
            throw new ArgumentException("Decoded pixel destination is too small.", nameof(rentPixels));
        }

        if (_rgb.IsManaged)
        {
            var managed = _rgb.ManagedBytes;
            if (managed is null || managed.Length <= 0)
            {
                return null;
            }

            var dataOffset = _rgb.dataOffset;
            // Rows without padding need one block copy, clamped to the bytes that follow
            // dataOffset.
            if (srcStride == packedStride)
            {
                Buffer.BlockCopy(managed, dataOffset, destination, 0, Math.Min(byteCount, managed.Length - dataOffset));
            }
            else
            {
                // Padded rows are copied one at a time, keeping width * 4 bytes and skipping the
                // rest of each source stride.
                for (var row = 0; row < height; row++)
                {
                    Buffer.BlockCopy(managed, dataOffset + (row * srcStride), destination, row * packedStride, packedStride);
                }
            }
        }
        else
        {
            var pixels = _rgb.NativeBytes;
            if (pixels == IntPtr.Zero)
            {
                return null;
            }

            // The native image is copied row by row with the same stride handling.
            for (var row = 0; row < height; row++)
            {
                System.Runtime.InteropServices.Marshal.Copy(
                    pixels + (row * srcStride),
                    destination,
                    row * packedStride,
                    packedStride);
            }
        }

        return destination;
    }

    private void EnsureDecodeBuffer(int width, int height)
    {
        _rgb?.Dispose();
        _rgb = new RgbImage(ImageFormat.RGBA, width, height);
    }

    /// <summary>
    /// Both fields are nulled after disposal, so a repeated call does nothing.
    /// </summary>
    private void DisposeDecoder()
    {
        _rgb?.Dispose();
        _rgb = null;
        _decoder?.Dispose();
        _decoder = null;
    }
}
