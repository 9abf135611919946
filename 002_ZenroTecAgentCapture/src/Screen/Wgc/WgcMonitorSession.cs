using SkiaSharp;
using Vortice.Direct3D11;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using ZenroTec.AuditLog;

namespace ZenroTec.Agent.Capture.Screen.Wgc;

/// <summary>
/// One Windows.Graphics.Capture session on one monitor, on the shared D3D11 device. Each arrived
/// frame is copied into a texture this session owns (the newest one wins); bitmaps are read back
/// from it on demand, or on the frame thread once <see cref="EnableBitmapDelivery"/> was called.
/// </summary>
internal sealed class WgcMonitorSession : IDisposable
{
    private readonly object _sync = new();
    private readonly D3D11DeviceHost _host;
    private readonly GraphicsCaptureItem _item;
    private readonly Direct3D11CaptureFramePool _pool;
    private readonly GraphicsCaptureSession _session;
    private readonly LatestOwnedFrame<SKBitmap> _bitmaps = new();
    private ID3D11Texture2D? _latest;
    private Windows.Graphics.SizeInt32 _poolSize;
    private long _lastFrameTick;
    private long _lastReadTick;
    private long _lastDeliveredTick;
    private int _deliveryIntervalMs;
    private volatile bool _resetPending;
    private volatile bool _restartRequested;
    private bool _disposed;

    private WgcMonitorSession(D3D11DeviceHost host, CaptureDisplayTarget target, GraphicsCaptureItem item)
    {
        _host = host;
        _item = item;
        Target = target;
        _poolSize = item.Size;
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            host.WinRtDevice,
            DirectXPixelFormat.B8G8R8A8UIntNormalized,
            2,
            _poolSize);
        _session = _pool.CreateCaptureSession(item);
        _pool.FrameArrived += OnFrameArrived;
        // The monitor went away or the desktop switched: only a new helper can capture again.
        _item.Closed += (_, _) => _restartRequested = true;
        _session.StartCapture();
    }

    public CaptureDisplayTarget Target { get; }

    /// <summary>Environment.TickCount64 of the newest frame; 0 before the first one.</summary>
    public long LastFrameTick => Interlocked.Read(ref _lastFrameTick);

    public string? FrameFailure { get; private set; }

    public bool ResetPending => _resetPending;

    public bool RestartRequested => _restartRequested;

    public (int Width, int Height) CaptureSize
    {
        get
        {
            lock (_sync)
            {
                return _latest is null ? (0, 0) : ((int)_latest.Description.Width, (int)_latest.Description.Height);
            }
        }
    }

    public static bool TryCreate(CaptureDisplayTarget target, out WgcMonitorSession? session, out string? failure)
    {
        session = null;
        failure = null;
        if (target.MonitorHandle == nint.Zero)
        {
            failure = "wgc_no_monitor_for_bounds";
            return false;
        }

        try
        {
            if (!GraphicsCaptureSession.IsSupported())
            {
                failure = "wgc_not_supported";
                return false;
            }

            var item = WgcCaptureInterop.CreateItemForMonitor(target.MonitorHandle);
            session = new WgcMonitorSession(D3D11DeviceHost.Shared, target, item);
            return true;
        }
        catch (Exception ex)
        {
            failure = "wgc_init_failed: " + ex.Message;
            return false;
        }
    }

    public void ClearResetPending() => _resetPending = false;

    public void EnableBitmapDelivery(int fps)
    {
        Volatile.Write(ref _deliveryIntervalMs, 1000 / Math.Clamp(fps, 1, 60));
    }

    /// <summary>A new bitmap since the last call, scaled to the long edge; false when nothing new arrived.</summary>
    public bool TryCaptureFrame(out SKBitmap? bitmap, int maxLongEdge)
    {
        bitmap = _bitmaps.Take();
        if (bitmap is null)
        {
            var tick = LastFrameTick;
            if (tick == 0 || tick == Interlocked.Read(ref _lastReadTick))
            {
                return false;
            }

            bitmap = ReadLatest();
            Interlocked.Exchange(ref _lastReadTick, tick);
            if (bitmap is null)
            {
                return false;
            }
        }

        if (maxLongEdge > 0)
        {
            var scaled = ScreenCaptureScaler.ScaleToMaxLongEdge(bitmap, maxLongEdge);
            if (!ReferenceEquals(scaled, bitmap))
            {
                bitmap.Dispose();
                bitmap = scaled;
            }
        }

        return true;
    }

    /// <summary>The session's own copy of the newest frame; not owned by the caller.</summary>
    public ID3D11Texture2D? TryGetLastD3DTexture()
    {
        lock (_sync)
        {
            return _latest;
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        _pool.FrameArrived -= OnFrameArrived;
        try
        {
            _session.Dispose();
            _pool.Dispose();
        }
        catch
        {
        }

        _bitmaps.Dispose();
        lock (_sync)
        {
            _latest?.Dispose();
            _latest = null;
        }
    }

    private SKBitmap? ReadLatest()
    {
        lock (_sync)
        {
            return _latest is null ? null : D3D11TextureReader.ReadToSkBitmap(_host.Device, _latest);
        }
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        try
        {
            using var frame = sender.TryGetNextFrame();
            if (frame is null)
            {
                return;
            }

            var size = frame.ContentSize;
            if (size.Width != _poolSize.Width || size.Height != _poolSize.Height)
            {
                // The monitor changed resolution: the pool follows and the viewer restarts its decoder.
                _poolSize = size;
                sender.Recreate(_host.WinRtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
                _resetPending = true;
                return;
            }

            using var source = WgcCaptureInterop.GetTextureFromSurface(frame.Surface);
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                var desc = source.Description;
                if (_latest is null || _latest.Description.Width != desc.Width || _latest.Description.Height != desc.Height)
                {
                    _latest?.Dispose();
                    _latest = D3D11TextureReader.CreateDefaultTexture(_host.Device, (int)desc.Width, (int)desc.Height, desc.Format);
                }

                if (_latest is null)
                {
                    return;
                }

                lock (D3D11DeviceHost.GetImmediateContextLock(_host.Device))
                {
                    _host.Device.ImmediateContext.CopyResource(_latest, source);
                }
            }

            var now = Environment.TickCount64;
            Interlocked.Exchange(ref _lastFrameTick, now);
            var interval = Volatile.Read(ref _deliveryIntervalMs);
            if (interval > 0 && now - _lastDeliveredTick >= interval)
            {
                _lastDeliveredTick = now;
                var bitmap = ReadLatest();
                if (bitmap is not null)
                {
                    _bitmaps.Publish(bitmap);
                    Interlocked.Exchange(ref _lastReadTick, now);
                }
            }
        }
        catch (Exception ex)
        {
            if (FrameFailure is null)
            {
                FrameFailure = "wgc_frame_failed: " + ex.Message;
                _ = GlobalLogger.Instance.LogAsync("WGC frame handling failed: " + ex.Message, ZenroTecAuditLogLevel.Warning);
            }
        }
    }
}
