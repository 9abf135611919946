using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using ZenroTec.Agent.Capture.Screen.Wgc;
using SkiaSharp;
using Vortice.Direct3D11;

namespace ZenroTec.Agent.Capture.Screen;

/// <summary>
/// Screen capture backed by per-monitor WGC sessions, or a compositor when every monitor is
/// captured. Exactly one of the session and compositor is set, matching the all-monitors flag.
/// </summary>
internal sealed class WgcScreenCapture : IScreenCapture
{
    private readonly int _maxLongEdge;
    private readonly bool _isAllMonitors;
    private readonly Rectangle _captureBounds;
    private readonly WgcMonitorSession? _singleSession;
    private readonly WgcCompositor? _compositor;
    private bool _desktopResetPending;
    private bool _desktopRestartRequested;
    private SKBitmap? _previousFrameForDiff;
    private long _lastConsumedFrameTick;

    private WgcScreenCapture(
        Rectangle captureBounds,
        bool isAllMonitors,
        int maxLongEdge,
        WgcMonitorSession? singleSession,
        WgcCompositor? compositor)
    {
        _captureBounds = captureBounds;
        _isAllMonitors = isAllMonitors;
        // A negative limit is clamped to 0, which every scaling path treats as "no scaling".
        _maxLongEdge = Math.Max(0, maxLongEdge);
        _singleSession = singleSession;
        _compositor = compositor;
    }

    /// <summary>
    /// Returns false so the caller can fall back to another backend, unless the backend was forced
    /// to "wgc", in which case failures throw through FailOrThrow.
    /// </summary>
    public static bool TryCreate(
        string? captureDisplayMode,
        string? captureDisplayId,
        Rectangle? fixedBounds,
        int maxLongEdge,
        string? captureBackend,
        out IScreenCapture? capture)
    {
        capture = null;
        var normalized = CaptureScreenBackend.Normalize(captureBackend);
        if (!CaptureScreenBackend.ShouldTryWgc(normalized))
            return false;

        if (!CaptureDisplayLayout.TryResolveCaptureTarget(
                captureDisplayMode,
                captureDisplayId,
                fixedBounds,
                out var target,
                out var isAllMonitors))
        {
            return false;
        }

        try
        {
            WgcMonitorSession? singleSession = null;
            WgcCompositor? compositor = null;
            Rectangle bounds;

            if (isAllMonitors)
            {
                bounds = CaptureDisplayLayout.GetVirtualScreenBounds();
                compositor = new WgcCompositor(CaptureDisplayLayout.ListMonitorsWithHandles());
                // Probes for a first frame so a capture that starts but never delivers is rejected
                // here rather than handing out a capture that yields nothing.
                if (!WaitForInitialFrame(compositor, TimeSpan.FromMilliseconds(750)))
                {
                    compositor.Dispose();
                    return FailOrThrow(normalized, "wgc_probe_timeout");
                }
            }
            else
            {
                bounds = target!.Bounds;
                if (!WgcMonitorSession.TryCreate(target!, out singleSession, out var failure))
                    return FailOrThrow(normalized, failure ?? "wgc_init_failed");

                if (!WaitForInitialFrame(singleSession!, TimeSpan.FromMilliseconds(750)))
                {
                    // Prefer the session's own frame failure over the generic timeout, since it
                    // says why no frame arrived.
                    var reason = singleSession!.FrameFailure ?? "wgc_probe_timeout";
                    singleSession.Dispose();
                    return FailOrThrow(normalized, reason);
                }
            }

            // Ownership of the session or compositor passes to the new instance, which disposes
            // it.
            capture = new WgcScreenCapture(bounds, isAllMonitors, maxLongEdge, singleSession, compositor);
            LogBackendSelected("wgc", isAllMonitors ? "all" : "single");
            return true;
        }
        catch (Exception ex)
        {
            return FailOrThrow(normalized, ex.Message);
        }
    }

    public (int Width, int Height) GetScreenSize()
    {
        var width = _captureBounds.Width;
        var height = _captureBounds.Height;
        // The live session size wins over the resolved bounds once it is known, so a resolution
        // change is reported; zero means no frame yet.
        if (!_isAllMonitors && _singleSession is not null)
        {
            var (sessionWidth, sessionHeight) = _singleSession.CaptureSize;
            if (sessionWidth > 0 && sessionHeight > 0)
            {
                width = sessionWidth;
                height = sessionHeight;
            }
        }

        return ScreenCaptureScaler.GetScaledDimensions(width, height, _maxLongEdge);
    }

    public void EnableBitmapDelivery(int fps)
    {
        _singleSession?.EnableBitmapDelivery(fps);
        _compositor?.EnableBitmapDelivery(fps);
    }

    public SKBitmap CaptureFrame()
    {
        PollLifecycle();
        return CaptureFullScreen();
    }

    public CaptureFrameResult TryCaptureFrameWithDirtyRects()
    {
        PollLifecycle();
        // The dirty-rect slots are left empty here; a non-null bitmap always reports a full frame.
        if (!TryReadLatestBitmap(out var snapshot) || snapshot is null)
            return new CaptureFrameResult(null, Array.Empty<Rectangle>(), null, false);

        var r = snapshot;
        if (_maxLongEdge > 0)
        {
            var scaled = ScreenCaptureScaler.ScaleToMaxLongEdge(r, _maxLongEdge);
            // The scaler may return the same instance when no scaling is needed, so only a
            // distinct result lets the original be disposed.
            if (scaled != r)
            {
                r.Dispose();
                r = scaled;
            }
        }

        return new CaptureFrameResult(r, null, null, true);
    }

    public ID3D11Texture2D? TryGetLastD3DTexture()
    {
        PollLifecycle();
        if (!_isAllMonitors)
            return _singleSession?.TryGetLastD3DTexture();

        return _compositor?.TryGetLastD3DTexture();
    }

    public Rectangle[]? TryCaptureDirtyRectsOnly()
    {
        PollLifecycle();
        if (!TryReadLatestBitmap(out var snapshot) || snapshot is null)
            return null;

        try
        {
            // The full-frame flag is not returned; an empty array means "unchanged" and null means
            // "no usable diff, send everything".
            var (rects, isFullFrame) = ComputeDirtyState(snapshot);
            _previousFrameForDiff?.Dispose();
            // A copy is kept because the snapshot is disposed in the finally block below.
            _previousFrameForDiff = snapshot.Copy();
            return rects;
        }
        finally
        {
            snapshot.Dispose();
        }
    }

    /// <summary>
    /// Move rects are never produced by this backend, so callers get dirty rects only.
    /// </summary>
    public Rectangle[]? TryCaptureDirtyAndMoveRects(out MoveRect[]? moveRects)
    {
        moveRects = null;
        return TryCaptureDirtyRectsOnly();
    }

    public MoveRect[]? TryCaptureMoveRectsOnly()
    {
        return null;
    }

    /// <summary>
    /// The hardware H.264 path uses the shared host D3D11 device.
    /// </summary>
    public ID3D11Device? GetD3DDevice()
    {
        return D3D11DeviceHost.Shared.Device;
    }

    public bool UsesGpuFrameTickForHwPath => true;

    public bool TryConsumeGpuFrameUpdate()
    {
        PollLifecycle();
        var frameTick = GetLatestFrameTick();
        // A tick of 0 means no frame has arrived yet. A frame counts as new only when its tick is
        // strictly newer than the last one consumed, so each GPU frame is reported once.
        if (frameTick <= _lastConsumedFrameTick || frameTick == 0)
            return false;
        _lastConsumedFrameTick = frameTick;
        return true;
    }

    private long GetLatestFrameTick()
    {
        if (_isAllMonitors)
            return _compositor?.GetLatestFrameTick() ?? 0;
        return _singleSession?.LastFrameTick ?? 0;
    }

    private (Rectangle[]? DirtyRects, bool IsFullFrame) ComputeDirtyState(SKBitmap bmp)
    {
        Rectangle[]? dirtyRects = null;
        var isFullFrame = true;

        // With no previous frame or a size change, null is returned and the caller treats the
        // frame as full.
        if (_previousFrameForDiff is not null
            && _previousFrameForDiff.Width == bmp.Width
            && _previousFrameForDiff.Height == bmp.Height)
        {
            var diff = ComputeChangedBoundingBox(_previousFrameForDiff, bmp);
            if (diff is not null)
            {
                dirtyRects = diff;
                isFullFrame = false;
            }
        }

        return (dirtyRects, isFullFrame);
    }

    private bool TryReadLatestBitmap(out SKBitmap? bmp)
    {
        bmp = null;
        if (_isAllMonitors)
        {
            try
            {
                bmp = _compositor!.CaptureCompositeFrame();
                return bmp is not null;
            }
            catch
            {
                return false;
            }
        }

        // Scaling is applied inside the session read here, unlike the compositor path, which is
        // scaled afterwards by the caller.
        if (!_singleSession!.TryCaptureFrame(out bmp, _maxLongEdge))
            return false;

        return bmp is not null;
    }

    /// <summary>
    /// Returns one bounding box around every differing pixel, widened by a margin, rather than
    /// separate regions. Both bitmaps are read as 32-bit pixels, so they must be 4 bytes per pixel.
    /// </summary>
    private static unsafe Rectangle[]? ComputeChangedBoundingBox(SKBitmap prev, SKBitmap curr)
    {
        if (prev.Width != curr.Width || prev.Height != curr.Height)
            return new[] { new Rectangle(0, 0, curr.Width, curr.Height) };

        var minX = int.MaxValue;
        var minY = int.MaxValue;
        var maxX = -1;
        var maxY = -1;
        var any = false;

        var prevPtr = (uint*)prev.GetPixels();
        var currPtr = (uint*)curr.GetPixels();
        // Strides are in pixels, not bytes, because each row may have padding beyond Width.
        var prevStride = prev.RowBytes / 4;
        var currStride = curr.RowBytes / 4;

        for (var y = 0; y < curr.Height; y++)
        {
            for (var x = 0; x < curr.Width; x++)
            {
                var p = prevPtr[y * prevStride + x];
                var c = currPtr[y * currStride + x];
                if (p != c)
                {
                    any = true;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
        }

        if (!any)
            return System.Array.Empty<Rectangle>();

        const int margin = 4;
        // Example: a change at x=2..10 on a 100-pixel row becomes x=0..14, width 15, after the
        // 4-pixel margin and clamping.
        minX = Math.Max(0, minX - margin);
        minY = Math.Max(0, minY - margin);
        maxX = Math.Min(curr.Width - 1, maxX + margin);
        maxY = Math.Min(curr.Height - 1, maxY + margin);

        return new[] { new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1) };
    }

    public bool TryGetCursorState(out CaptureCursorState state)
    {
        return CursorStateReader.TryRead(out state);
    }

    /// <summary>
    /// Reset and restart flags are latched by PollLifecycle and cleared on read, so each event is
    /// reported once.
    /// </summary>
    public bool TryConsumeDesktopReset()
    {
        if (!_desktopResetPending)
            return false;

        _desktopResetPending = false;
        return true;
    }

    public bool TryConsumeDesktopRestartRequest()
    {
        if (!_desktopRestartRequested)
            return false;

        _desktopRestartRequested = false;
        return true;
    }

    public void Dispose()
    {
        _singleSession?.Dispose();
        _compositor?.Dispose();
        _previousFrameForDiff?.Dispose();
        _previousFrameForDiff = null;
    }

    private SKBitmap? CaptureFullScreen()
    {
        SKBitmap? bitmap;
        if (_isAllMonitors)
        {
            bitmap = _compositor!.CaptureCompositeFrame();
            if (bitmap is null)
                return null;
        }
        else
        {
            if (!_singleSession!.TryCaptureFrame(out var frame, 0) || frame is null)
                return null;
            bitmap = frame;
        }

        if (_maxLongEdge <= 0)
            return bitmap;

        var scaled = ScreenCaptureScaler.ScaleToMaxLongEdge(bitmap, _maxLongEdge);
        if (scaled != bitmap)
            bitmap.Dispose();
        return scaled;
    }

    private void PollLifecycle()
    {
        if (_isAllMonitors)
        {
            if (_compositor!.TryConsumeDesktopReset())
                _desktopResetPending = true;
            if (_compositor.TryConsumeDesktopRestartRequest())
                _desktopRestartRequested = true;
            return;
        }

        // The session's reset flag is cleared as it is transferred, while its restart flag is only
        // read and stays set.
        if (_singleSession!.ResetPending)
        {
            _singleSession.ClearResetPending();
            _desktopResetPending = true;
        }

        if (_singleSession.RestartRequested)
            _desktopRestartRequested = true;
    }

    /// <summary>
    /// Polls every 15 ms. It gives up early once a restart is requested, since no frame will
    /// follow.
    /// </summary>
    private static bool WaitForInitialFrame(WgcMonitorSession session, TimeSpan timeout)
    {
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (Environment.TickCount64 < deadline)
        {
            if (session.LastFrameTick != 0)
                return true;
            if (session.RestartRequested)
                return false;
            Thread.Sleep(15);
        }

        return false;
    }

    private static bool WaitForInitialFrame(WgcCompositor compositor, TimeSpan timeout)
    {
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (Environment.TickCount64 < deadline)
        {
            if (compositor.GetLatestFrameTick() != 0)
                return true;
            if (compositor.RestartRequested)
                return false;
            Thread.Sleep(15);
        }

        return false;
    }

    private static bool FailOrThrow(string backend, string reason)
    {
        // When WGC was explicitly requested, failure is an error; otherwise the fallback to GDI is
        // logged.
        if (string.Equals(backend, "wgc", StringComparison.Ordinal))
            throw new InvalidOperationException("WGC capture failed: " + reason);

        LogBackendSelected("gdi", reason);
        return false;
    }

    private static void LogBackendSelected(string backend, string reason)
    {
        if (!ZenroTec.AuditLog.GlobalLogger.IsLevelEnabled(ZenroTec.AuditLog.ZenroTecAuditLogLevel.Debug))
            return;

        ZenroTec.AuditLog.GlobalLogger.Instance.LogAsync(
            $"capture backend selected: {backend}, reason={reason}",
            ZenroTec.AuditLog.ZenroTecAuditLogLevel.Debug);
    }
}
