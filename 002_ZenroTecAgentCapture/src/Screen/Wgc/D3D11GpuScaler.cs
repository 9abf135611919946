using System;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ZenroTec.Agent.Capture.Screen.Wgc;

/// <summary>
/// Scales BGRA textures on the GPU with the D3D11 video processor. It shares the device's
/// immediate-context lock with the other users of that device.
/// </summary>
internal sealed class D3D11GpuScaler : IDisposable
{
    private static readonly VideoProcessorColorSpace FullRangeRgb = new()
    {
        Usage = 0,
        RGB_Range = 0,
        YCbCr_Matrix = 1,
        Nominal_Range = 0,
    };
    private readonly ID3D11Device _device;
    private readonly ID3D11VideoDevice _videoDevice;
    private readonly ID3D11VideoContext _videoContext;
    private readonly object _contextLock;
    private ID3D11VideoProcessorEnumerator? _enumerator;
    private ID3D11VideoProcessor? _processor;
    private int _sourceWidth, _sourceHeight, _targetWidth, _targetHeight;
    private bool _disposed;

    internal string? ForcedFailure { get; set; }

    private D3D11GpuScaler(ID3D11Device device, ID3D11VideoDevice videoDevice, ID3D11VideoContext videoContext)
    {
        _device = device;
        _videoDevice = videoDevice;
        _videoContext = videoContext;
        _contextLock = D3D11DeviceHost.GetImmediateContextLock(device);
    }

    public ID3D11Device Device => _device;

    public static D3D11GpuScaler? TryCreate(ID3D11Device device, out string? reason)
    {
        reason = null;
        ID3D11VideoDevice? videoDevice = null;
        ID3D11VideoContext? videoContext = null;
        try
        {
            videoDevice = device.QueryInterface<ID3D11VideoDevice>();
            videoContext = device.ImmediateContext.QueryInterface<ID3D11VideoContext>();
            // Probes with a tiny 16x16 description to check BGRA support before any real sizes are
            // known.
            using var probe = videoDevice.CreateVideoProcessorEnumerator(Description(16, 16, 16, 16));
            var support = probe.CheckVideoProcessorFormat(Format.B8G8R8A8_UNorm);
            // BGRA must be supported as both input and output; lacking either one rejects the
            // scaler.
            if ((support & VideoProcessorFormatSupport.Input) == 0 || (support & VideoProcessorFormatSupport.Output) == 0)
            {
                videoContext.Dispose();
                videoDevice.Dispose();
                reason = "the video processor does not scale BGRA input to BGRA output";
                return null;
            }
            return new D3D11GpuScaler(device, videoDevice, videoContext);
        }
        catch (Exception ex)
        {
            videoContext?.Dispose();
            videoDevice?.Dispose();
            reason = "the video processor could not be created (" + Describe(ex) + ")";
            return null;
        }
    }

    /// <summary>
    /// Rebuilds the enumerator and processor only when the source or target size changes. The new
    /// sizes are stored before creation, so a failed build is retried on the next call because the
    /// enumerator is left null.
    /// </summary>
    private bool EnsureProcessor(int sourceWidth, int sourceHeight, int targetWidth, int targetHeight, out string? failure)
    {
        failure = null;
        if (_enumerator is not null && _sourceWidth == sourceWidth && _sourceHeight == sourceHeight
            && _targetWidth == targetWidth && _targetHeight == targetHeight)
            return true;
        _processor?.Dispose();
        _processor = null;
        _enumerator?.Dispose();
        _enumerator = null;
        _sourceWidth = sourceWidth; _sourceHeight = sourceHeight;
        _targetWidth = targetWidth; _targetHeight = targetHeight;
        var enumerator = _videoDevice.CreateVideoProcessorEnumerator(Description(
            sourceWidth, sourceHeight, targetWidth, targetHeight));
        try
        {
            var support = enumerator.CheckVideoProcessorFormat(Format.B8G8R8A8_UNorm);
            if ((support & VideoProcessorFormatSupport.Input) == 0 || (support & VideoProcessorFormatSupport.Output) == 0)
            {
                failure = $"the video processor does not scale BGRA input to BGRA output at " +
                    $"{sourceWidth}x{sourceHeight} -> {targetWidth}x{targetHeight}";
                enumerator.Dispose();
                return false;
            }
            // The enumerator is kept only after the processor is created, so a non-null enumerator
            // means a usable processor.
            _processor = _videoDevice.CreateVideoProcessor(enumerator, 0);
            _enumerator = enumerator;
            return true;
        }
        catch
        {
            enumerator.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Scales <paramref name="source"/> into <paramref name="target"/> with one VideoProcessorBlt.
    /// False, with the reason, when the processor refuses; a removed device is named in the reason.
    /// </summary>
    public bool TryScale(
        ID3D11Texture2D source,
        int sourceWidth,
        int sourceHeight,
        ID3D11Texture2D target,
        int targetWidth,
        int targetHeight,
        out string? failure)
    {
        failure = ForcedFailure;
        if (failure is not null)
        {
            return false;
        }

        if (_disposed)
        {
            failure = "the scaler was disposed";
            return false;
        }

        try
        {
            lock (_contextLock)
            {
                if (!EnsureProcessor(sourceWidth, sourceHeight, targetWidth, targetHeight, out failure))
                {
                    return false;
                }

                using var inputView = _videoDevice.CreateVideoProcessorInputView(source, _enumerator!, new VideoProcessorInputViewDescription
                {
                    FourCC = 0,
                    ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                    Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = 0 },
                });
                using var outputView = _videoDevice.CreateVideoProcessorOutputView(target, _enumerator!, new VideoProcessorOutputViewDescription
                {
                    ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
                    Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 },
                });

                var processor = _processor!;
                _videoContext.VideoProcessorSetStreamColorSpace(processor, 0, FullRangeRgb);
                _videoContext.VideoProcessorSetOutputColorSpace(processor, FullRangeRgb);
                _videoContext.VideoProcessorSetStreamFrameFormat(processor, 0, VideoFrameFormat.Progressive);
                _videoContext.VideoProcessorSetStreamSourceRect(processor, 0, true, new Vortice.RawRect(0, 0, sourceWidth, sourceHeight));
                _videoContext.VideoProcessorSetStreamDestRect(processor, 0, true, new Vortice.RawRect(0, 0, targetWidth, targetHeight));
                _videoContext.VideoProcessorSetOutputTargetRect(processor, true, new Vortice.RawRect(0, 0, targetWidth, targetHeight));

                var streams = new[]
                {
                    new VideoProcessorStream { Enable = true, InputSurface = inputView },
                };
                var result = _videoContext.VideoProcessorBlt(processor, outputView, 0, 1, streams);
                if (result.Failure)
                {
                    failure = $"VideoProcessorBlt failed hr=0x{result.Code:X8}" + RemovedReason();
                    return false;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            failure = Describe(ex) + RemovedReason();
            return false;
        }
    }

    private static VideoProcessorContentDescription Description(
        int sourceWidth, int sourceHeight, int targetWidth, int targetHeight)
    {
        return new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputFrameRate = new Rational(30, 1),
            InputWidth = (uint)Math.Max(1, sourceWidth),
            InputHeight = (uint)Math.Max(1, sourceHeight),
            OutputWidth = (uint)Math.Max(1, targetWidth),
            OutputHeight = (uint)Math.Max(1, targetHeight),
            OutputFrameRate = new Rational(30, 1),
            Usage = VideoUsage.PlaybackNormal,
        };
    }

    private string RemovedReason()
    {
        try
        {
            var reason = _device.DeviceRemovedReason;
            return reason.Failure ? $" (device removed hr=0x{reason.Code:X8})" : string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private static string Describe(Exception ex) => ex.GetType().Name + ": " + ex.Message;

    /// <summary>
    /// Safe to call repeatedly. The device itself is not disposed because it is not owned by the
    /// scaler.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _processor?.Dispose();
        _processor = null;
        _enumerator?.Dispose();
        _enumerator = null;
        _videoContext.Dispose();
        _videoDevice.Dispose();
    }
}
