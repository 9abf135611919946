using System.Drawing;
using System.Runtime.InteropServices;
using ZenroTec.AuditLog;
using SharpGen.Runtime;
using SkiaSharp;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace ZenroTec.Agent.Capture.Screen;

internal sealed class DdaScreenCapture : IScreenCapture
{
    private readonly GdiScreenCapture _fallback;
    private ID3D11Device? _device;
    private IDXGIOutputDuplication? _duplication;
    private ID3D11Texture2D? _stagingTexture;
    private ID3D11Texture2D? _lastCaptureTexture;
    private Rectangle _bounds;
    private bool _initialized;
    private readonly bool _secureDesktop;
    private bool _isMultiMonitor;
    /// <summary>
    /// 16 ms is roughly one refresh at 60 Hz. A timeout here falls through to GDI for that frame.
    /// </summary>
    private const int AcquireTimeoutMs = 16;
    private const int DuplicationErrorThreshold = 8;
    private const int DdaStatsLogPeriodMs = 3000;
    private bool _duplicationFaulty;
    private int _duplicationErrorCount;
    private int _lastLoggedAcquireCode;
    private long _ddaFrames;
    private long _ddaTimeouts;
    private long _lastDdaStatsLogTick;
    private const int MaxRetainedInFlight = 3;
    private readonly System.Collections.Generic.List<Vortice.Direct3D11.ID3D11Texture2D> _retainedTextures = new();

    public DdaScreenCapture(
        string captureDisplayMode,
        string captureDisplayId,
        Rectangle? fixedBounds = null,
        int maxLongEdge = 0,
        bool secureDesktop = false,
        int captureTargetSessionId = 0)
    {
        _secureDesktop = secureDesktop;
        _fallback = new GdiScreenCapture(captureDisplayMode, captureDisplayId, fixedBounds, maxLongEdge, secureDesktop, captureTargetSessionId);
        // The GDI fallback is always constructed, even when DDA succeeds, because cursor state,
        // desktop reset and per-frame fallback all go through it.
        if (secureDesktop || !TryInitializeDda(captureDisplayMode, captureDisplayId, fixedBounds))
        {
            _ = GlobalLogger.Instance.LogAsync(secureDesktop ? "capture backend: DDA skipped for secure desktop (Winlogon/UAC), using GDI fallback." : "capture backend: DDA init failed or skipped for multi-monitor, using GDI fallback.", ZenroTecAuditLogLevel.Warning);
            return;
        }
        _initialized = true;
        _ = GlobalLogger.Instance.LogAsync("capture backend: DDA initialized for dirty rects.", ZenroTecAuditLogLevel.Debug);
    }

    private bool TryInitializeDda(string displayMode, string displayId, Rectangle? fixedBounds)
    {
        if (_secureDesktop)
        {
            _ = GlobalLogger.Instance.LogAsync("capture backend: DDA init skipped due to secureDesktop (not supported on Winlogon/UAC secure desktops).", ZenroTecAuditLogLevel.Debug);
            return false;
        }
        try
        {
            CaptureDisplayLayout.TryResolveCaptureTarget(displayMode, displayId, fixedBounds, out var target, out var isMulti);
            _isMultiMonitor = isMulti;
            if (isMulti)
            {
                _ = GlobalLogger.Instance.LogAsync("capture backend: DDA skipping virtual/multi-monitor mode (multiple outputs); GDI fallback provides full virtual screen support.", ZenroTecAuditLogLevel.Debug);
                return false;
            }

            using IDXGIFactory1? factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            var adapterIndex = 0u;
            // Adapters are tried in order until one yields a device, a matching output and a
            // duplication. On failure, each step disposes what it created and moves to the next
            // adapter.
            while (factory.EnumAdapters1(adapterIndex, out IDXGIAdapter1? adapter).Success && adapter != null)
            {
                try
                {
                    var deviceFlags = DeviceCreationFlags.BgraSupport;
                    FeatureLevel[] levels = { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
                    Result hr = D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, deviceFlags, levels, out ID3D11Device? device);
                    if (hr.Failure || device == null)
                    {
                        adapter.Dispose();
                        continue;
                    }

                    // Per-captured-frame DDA encoder work can run on worker threads. D3D11 immediate context
                    // is not thread-safe unless multithread protection is enabled on the device.
                    try
                    {
                        using ID3D11Multithread multithread = device.QueryInterface<ID3D11Multithread>();
                        if (multithread != null)
                            multithread.SetMultithreadProtected(true);
                    }
                    catch
                    {
                        // Ignore when the feature interface is unavailable on this runtime.
                    }

                    IDXGIOutput? selected = null;
                    var outputIndex = 0u;
                    while (adapter.EnumOutputs(outputIndex, out IDXGIOutput? output).Success && output != null)
                    {
                        OutputDescription desc = output.Description;
                        var outputBounds = new Rectangle(desc.DesktopCoordinates.Left, desc.DesktopCoordinates.Top,
                            desc.DesktopCoordinates.Right - desc.DesktopCoordinates.Left,
                            desc.DesktopCoordinates.Bottom - desc.DesktopCoordinates.Top);
                        var match = false;
                        // Matching priority is fixed bounds, then resolved target bounds, then
                        // display id, then the output at desktop origin (0,0).
                        if (fixedBounds is { } fb)
                        {
                            match = outputBounds == fb;
                        }
                        else if (target.Bounds.Width > 0 && target.Bounds.Height > 0)
                        {
                            match = outputBounds == target.Bounds;
                        }
                        else if (!string.IsNullOrEmpty(displayId))
                        {
                            // displayId matches either as a 1-based output index ("1" is the first
                            // output) or as a case-insensitive substring of the device name.
                            match = displayId == (outputIndex + 1).ToString() || desc.DeviceName.Contains(displayId, StringComparison.OrdinalIgnoreCase);
                        }
                        else
                        {
                            match = desc.DesktopCoordinates.Left == 0 && desc.DesktopCoordinates.Top == 0;
                        }

                        if (match)
                        {
                            selected = output;
                            _bounds = outputBounds;
                            break;
                        }
                        output.Dispose();
                        outputIndex++;
                    }

                    if (selected == null)
                    {
                        device.Dispose();
                        adapter.Dispose();
                        continue;
                    }

                    // The output is queried for IDXGIOutput1 because DuplicateOutput lives there.
                    // Both output references are released once duplication exists, since the
                    // duplication does not need them.
                    IDXGIOutput1 output1 = selected.QueryInterface<IDXGIOutput1>();
                    selected.Dispose();
                    _duplication = output1.DuplicateOutput(device);
                    output1.Dispose();
                    if (_duplication == null)
                    {
                        device.Dispose();
                        adapter.Dispose();
                        continue;
                    }

                    _device = device;
                    // Staging uses the output's desktop size in BGRA. CaptureFrame maps it with
                    // that same width and height.
                    var staging = new Texture2DDescription
                    {
                        Width = (uint)_bounds.Width,
                        Height = (uint)_bounds.Height,
                        MipLevels = 1,
                        ArraySize = 1,
                        Format = Format.B8G8R8A8_UNorm,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = ResourceUsage.Staging,
                        BindFlags = BindFlags.None,
                        CPUAccessFlags = CpuAccessFlags.Read,
                        MiscFlags = ResourceOptionFlags.None
                    };
                    _stagingTexture = device.CreateTexture2D(staging);
                    _ = GlobalLogger.Instance.LogAsync($"capture backend: DDA using adapter#{adapterIndex}, output for single display, bounds={_bounds.Width}x{_bounds.Height}", ZenroTecAuditLogLevel.Debug);
                    adapter.Dispose();
                    return true;
                }
                catch
                {
                }
                finally
                {
                    // This runs on every path, including continue and a swallowed exception, so
                    // the loop always advances to the next adapter.
                    adapterIndex++;
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            _ = GlobalLogger.Instance.LogAsync($"DDA init error: {ex.Message}", ZenroTecAuditLogLevel.Warning);
            // Only fields already assigned are released here. Locals from a failed adapter attempt
            // were disposed in the loop.
            DisposeDdaResources();
            return false;
        }
    }

    private void DisposeDdaResources()
    {
        _duplication?.Dispose();
        _duplication = null;
        _stagingTexture?.Dispose();
        _stagingTexture = null;
        _device?.Dispose();
        _device = null;
    }

    /// <summary>
    /// A timeout only means the screen has not changed, so it is counted for stats and never toward
    /// the fault threshold. Any other code increments a counter that a success resets. After
    /// DuplicationErrorThreshold (8) failures with no success in between, DDA is disabled for the
    /// lifetime of this instance.
    /// </summary>
    private void NoteAcquireFailure(int code)
    {
        if (_duplicationFaulty) return;
        if (code == Vortice.DXGI.ResultCode.WaitTimeout.Code)
        {
            _ddaTimeouts++;
            LogDdaStatsIfDue();
            return;
        }
        _duplicationErrorCount++;
        if (_duplicationErrorCount >= DuplicationErrorThreshold)
        {
            _duplicationFaulty = true;
            _ = GlobalLogger.Instance.LogAsync($"capture backend: DDA disabled after {_duplicationErrorCount} acquire failures (code=0x{code:X8}); continuing on GDI fallback.", ZenroTecAuditLogLevel.Warning);
            return;
        }
        // Each distinct failure code is logged only once in a row, so a repeating error cannot
        // flood the log on every frame.
        if (code != _lastLoggedAcquireCode)
        {
            _lastLoggedAcquireCode = code;
            _ = GlobalLogger.Instance.LogAsync($"capture backend: DDA acquire failed (code=0x{code:X8}); using GDI fallback for this frame.", ZenroTecAuditLogLevel.Warning);
        }
    }

    private void NoteAcquireSuccess()
    {
        _duplicationErrorCount = 0;
        _ddaFrames++;
        LogDdaStatsIfDue();
    }

    private void LogDdaStatsIfDue()
    {
        var now = Environment.TickCount64;
        // Stats are written at most once every DdaStatsLogPeriodMs (3000 ms). The counters keep
        // growing between writes.
        if (now - _lastDdaStatsLogTick < DdaStatsLogPeriodMs) return;
        _lastDdaStatsLogTick = now;
        _ = GlobalLogger.Instance.LogAsync(
            $"capture backend: DDA serving frames={_ddaFrames} timeouts={_ddaTimeouts} faulty={_duplicationFaulty}",
            ZenroTecAuditLogLevel.Debug);
    }

    /// <summary>
    /// Exceptions share the failure counter and threshold with acquire codes, but they are not
    /// logged individually here.
    /// </summary>
    private void NoteAcquireFailure(Exception ex)
    {
        if (_duplicationFaulty) return;
        _duplicationErrorCount++;
        if (_duplicationErrorCount >= DuplicationErrorThreshold)
        {
            _duplicationFaulty = true;
            _ = GlobalLogger.Instance.LogAsync($"capture backend: DDA disabled after {_duplicationErrorCount} capture errors ({ex.GetType().Name}); continuing on GDI fallback.", ZenroTecAuditLogLevel.Warning);
        }
    }

    /// <summary>
    /// This keeps up to MaxRetainedInFlight superseded textures alive before disposing them, oldest
    /// first. For example, on the fourth resize the list holds 4 textures, so the first one is
    /// removed and disposed, leaving 3. Passing the same instance, or null while nothing is held,
    /// retains nothing.
    /// </summary>
    private void RetainPreviousAndAssignLast(Vortice.Direct3D11.ID3D11Texture2D? newOrUpdated)
    {
        if (_lastCaptureTexture != null && !ReferenceEquals(_lastCaptureTexture, newOrUpdated))
        {
            _retainedTextures.Add(_lastCaptureTexture);
            while (_retainedTextures.Count > MaxRetainedInFlight)
            {
                var old = _retainedTextures[0]!;
                _retainedTextures.RemoveAt(0);
                old?.Dispose();
            }
        }
        _lastCaptureTexture = newOrUpdated;
    }

    public (int Width, int Height) GetScreenSize()
    {
        if (!_initialized) return _fallback.GetScreenSize();
        return (_bounds.Width, _bounds.Height);
    }

    public SKBitmap? CaptureFrame()
    {
        if (!_initialized || _duplicationFaulty || _duplication == null || _device == null || _stagingTexture == null)
            return _fallback.CaptureFrame();

        try
        {
            Result result = _duplication.AcquireNextFrame(AcquireTimeoutMs, out _, out IDXGIResource? resource);
            if (result.Failure || resource == null)
            {
                NoteAcquireFailure(result.Code);
                return _fallback.CaptureFrame();
            }
            NoteAcquireSuccess();

            using ID3D11Texture2D gpuTexture = resource.QueryInterface<ID3D11Texture2D>();
            resource.Dispose();

            // The copy target is recreated only when the duplicated surface changes size. The
            // previous texture is handed to the retain list rather than disposed, because an
            // encoder may still hold it from TryGetLastD3DTexture.
            if (_lastCaptureTexture == null
                || _lastCaptureTexture.Description.Width != gpuTexture.Description.Width
                || _lastCaptureTexture.Description.Height != gpuTexture.Description.Height)
            {
                RetainPreviousAndAssignLast(_device.CreateTexture2D(gpuTexture.Description));
            }
            // The GPU copy for the hardware encoder is taken first. The staging copy below exists
            // only for the CPU readback.
            _device.ImmediateContext.CopyResource(_lastCaptureTexture, gpuTexture);

            _device.ImmediateContext.CopyResource(_stagingTexture, gpuTexture);
            MappedSubresource mapped = _device.ImmediateContext.Map(_stagingTexture, 0, MapMode.Read);
            try
            {
                var bitmap = new SKBitmap(_bounds.Width, _bounds.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                IntPtr dst = bitmap.GetPixels();
                var dstRowBytes = bitmap.RowBytes;
                var srcRowPitchU = mapped.RowPitch;
                unsafe
                {
                    byte* src = (byte*)mapped.DataPointer;
                    byte* dstPtr = (byte*)dst;
                    for (var y = 0; y < _bounds.Height; y++)
                        Buffer.MemoryCopy(src + y * srcRowPitchU, dstPtr + y * dstRowBytes, dstRowBytes, dstRowBytes);
                }

                return bitmap;
            }
            finally
            {
                _device.ImmediateContext.Unmap(_stagingTexture, 0);
            }
        }
        catch (Exception ex)
        {
            _ = GlobalLogger.Instance.LogAsync($"DDA capture error: {ex.Message}", ZenroTecAuditLogLevel.Warning);
            return _fallback.CaptureFrame();
        }
        finally
        {
            // ReleaseFrame must run on every path, or the next AcquireNextFrame fails. Its
            // exception is swallowed because no frame may have been acquired, for example after a
            // timeout or a throw.
            try { _duplication?.ReleaseFrame(); } catch { }
        }
    }

    public CaptureFrameResult? TryCaptureFrameWithDirtyRects()
    {
        if (!_initialized)
        {
            // Without DDA, CaptureFrame already routes to GDI. The bitmap is returned as a full
            // frame with no rect lists.
            SKBitmap? fallbackBitmap = CaptureFrame();
            if (fallbackBitmap == null) return null;
            return new CaptureFrameResult(fallbackBitmap, null, null, true);
        }
        // If DDA has been disabled at run time, the fallback's own dirty-rect capture is used
        // instead of a full frame.
        if (_duplicationFaulty || _duplication == null || _device == null || _stagingTexture == null)
            return _fallback.TryCaptureFrameWithDirtyRects();

        try
        {
            Result result = _duplication.AcquireNextFrame(AcquireTimeoutMs, out OutduplFrameInfo frameInfo, out IDXGIResource? resource);
            if (result.Failure || resource == null)
            {
                NoteAcquireFailure(result.Code);
                return _fallback.TryCaptureFrameWithDirtyRects();
            }
            NoteAcquireSuccess();

            using ID3D11Texture2D gpuTexture = resource.QueryInterface<ID3D11Texture2D>();
            resource.Dispose();

            if (_lastCaptureTexture == null
                || _lastCaptureTexture.Description.Width != gpuTexture.Description.Width
                || _lastCaptureTexture.Description.Height != gpuTexture.Description.Height)
            {
                RetainPreviousAndAssignLast(_device.CreateTexture2D(gpuTexture.Description));
            }
            _device.ImmediateContext.CopyResource(_lastCaptureTexture, gpuTexture);

            _device.ImmediateContext.CopyResource(_stagingTexture, gpuTexture);
            MappedSubresource mapped = _device.ImmediateContext.Map(_stagingTexture, 0, MapMode.Read);
            try
            {
                var bitmap = new SKBitmap(_bounds.Width, _bounds.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                IntPtr dst = bitmap.GetPixels();
                var dstRowBytes = bitmap.RowBytes;
                var srcRowPitchU = mapped.RowPitch;
                unsafe
                {
                    byte* src = (byte*)mapped.DataPointer;
                    byte* dstPtr = (byte*)dst;
                    for (var y = 0; y < _bounds.Height; y++)
                        Buffer.MemoryCopy(src + y * srcRowPitchU, dstPtr + y * dstRowBytes, dstRowBytes, dstRowBytes);
                }

                Rectangle[]? dirtyRects = null;
                MoveRect[]? moveRects = null;
                var full = true;
                try
                {
                    // 256 rects are read at most. The count comes from the byte size reported
                    // back, divided by the struct size.
                    var rawRects = new RawRect[256];
                    var bufSize = (uint)(256 * Marshal.SizeOf<RawRect>());
                    _duplication.GetFrameDirtyRects(bufSize, rawRects, out var required);
                    var count = (int)(required / Marshal.SizeOf<RawRect>());
                    if (count > 0)
                    {
                        dirtyRects = rawRects.Take(count).Select(r => new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top)).ToArray();
                        full = false;
                    }
                    else
                    {
                        // An empty dirty list still means "not full": the frame acquired but
                        // reported no changed area. Only when GetFrameDirtyRects throws do
                        // dirtyRects stay null and full stay true.
                        dirtyRects = Array.Empty<Rectangle>();
                        full = false;
                    }
                }
                catch { }

                try
                {
                    var moveRectsBuf = new OutduplMoveRect[256];
                    var moveBufSize = (uint)(256 * Marshal.SizeOf<OutduplMoveRect>());
                    _duplication.GetFrameMoveRects(moveBufSize, moveRectsBuf, out uint moveRequired);
                    var moveCount = (int)(moveRequired / Marshal.SizeOf<OutduplMoveRect>());
                    if (moveCount > 0)
                    {
                        // The source rectangle takes its width and height from the destination,
                        // since a move keeps the same size.
                        moveRects = moveRectsBuf.Take(moveCount).Select(m => new MoveRect
                        (
                            new Rectangle(m.SourcePoint.X, m.SourcePoint.Y,
                                          m.DestinationRect.Right - m.DestinationRect.Left,
                                          m.DestinationRect.Bottom - m.DestinationRect.Top),
                            new Rectangle(m.DestinationRect.Left, m.DestinationRect.Top,
                                          m.DestinationRect.Right - m.DestinationRect.Left,
                                          m.DestinationRect.Bottom - m.DestinationRect.Top)
                        )).ToArray();
                        full = false;
                    }
                }
                catch { }

                return new CaptureFrameResult(bitmap, dirtyRects, moveRects, full);
            }
            finally
            {
                _device.ImmediateContext.Unmap(_stagingTexture, 0);
            }
        }
        catch (Exception ex)
        {
            NoteAcquireFailure(ex);
            return _fallback.TryCaptureFrameWithDirtyRects();
        }
        finally
        {
            try { _duplication?.ReleaseFrame(); } catch { }
        }
    }

    /// <summary>
    /// Cursor and desktop-change signals always come from the GDI capture, never from duplication.
    /// </summary>
    public bool TryGetCursorState(out CaptureCursorState state)
    {
        return _fallback.TryGetCursorState(out state);
    }

    public bool TryConsumeDesktopReset()
    {
        return _fallback.TryConsumeDesktopReset();
    }
    public bool TryConsumeDesktopRestartRequest()
    {
        return _fallback.TryConsumeDesktopRestartRequest();
    }

    /// <summary>
    /// Returns the ID3D11Texture2D for hardware encoding. Caller does not own texture (must not dispose).
    /// </summary>
    public Vortice.Direct3D11.ID3D11Texture2D? TryGetLastD3DTexture()
    {
        // Before the first acquired frame, the staging texture is exposed instead. It is null when
        // DDA never initialized.
        return _lastCaptureTexture ?? _stagingTexture;
    }

    /// <summary>Gets only the dirty rects for the current frame without reading pixels back to the CPU (fast path for idle frames).</summary>
    public Rectangle[]? TryCaptureDirtyRectsOnly()
    {
        if (!_initialized || _duplication == null || _device == null)
            return null;

        try
        {
            // These rect-only paths wait up to 100 ms and return null on failure. They neither
            // count failures nor fall back to GDI.
            Result result = _duplication.AcquireNextFrame(100, out OutduplFrameInfo _, out IDXGIResource? resource);
            if (result.Failure || resource == null)
                return null;

            using ID3D11Texture2D gpuTexture = resource.QueryInterface<ID3D11Texture2D>();
            resource.Dispose();
            if (_lastCaptureTexture == null
                || _lastCaptureTexture.Description.Width != gpuTexture.Description.Width
                || _lastCaptureTexture.Description.Height != gpuTexture.Description.Height)
            {
                RetainPreviousAndAssignLast(_device.CreateTexture2D(gpuTexture.Description));
            }
            _device.ImmediateContext.CopyResource(_lastCaptureTexture, gpuTexture);

            Rectangle[]? dirtyRects = null;
            try
            {
                var rawRects = new RawRect[256];
                var bufSize = (uint)(256 * Marshal.SizeOf<RawRect>());
                _duplication.GetFrameDirtyRects(bufSize, rawRects, out uint required);
                var count = (int)(required / Marshal.SizeOf<RawRect>());
                if (count > 0)
                    dirtyRects = rawRects.Take(count).Select(r => new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top)).ToArray();
                else
                    dirtyRects = Array.Empty<Rectangle>();
            }
            catch { }

            MoveRect[]? moveRects = null;
            try
            {
                var moveRectsBuf = new OutduplMoveRect[256];
                var moveBufSize = (uint)(256 * Marshal.SizeOf<OutduplMoveRect>());
                _duplication.GetFrameMoveRects(moveBufSize, moveRectsBuf, out uint moveRequired);
                var moveCount = (int)(moveRequired / Marshal.SizeOf<OutduplMoveRect>());
                if (moveCount > 0)
                {
                    moveRects = moveRectsBuf.Take(moveCount).Select(m => new MoveRect
                    (
                        new Rectangle(m.SourcePoint.X, m.SourcePoint.Y, m.DestinationRect.Right - m.DestinationRect.Left, m.DestinationRect.Bottom - m.DestinationRect.Top),
                        new Rectangle(m.DestinationRect.Left, m.DestinationRect.Top, m.DestinationRect.Right - m.DestinationRect.Left, m.DestinationRect.Bottom - m.DestinationRect.Top)
                    )).ToArray();
                }
                else
                    moveRects = Array.Empty<MoveRect>();
            }
            catch { }
            // Each call that gets this far overwrites the cache, storing null if GetFrameMoveRects
            // threw. TryCaptureDirtyAndMoveRects reads it right after, and TryCaptureMoveRectsOnly
            // returns it.
            _lastMoveRects = moveRects;

            return dirtyRects;
        }
        catch { return null; }
        finally
        {
            try { _duplication?.ReleaseFrame(); } catch (Exception) { }
        }
    }

    private MoveRect[]? _lastMoveRects;

    /// <summary>Gets dirty and move rects in one AcquireNextFrame (for timeout fallback: send scroll/drag without full frame).</summary>
    public Rectangle[]? TryCaptureDirtyAndMoveRects(out MoveRect[]? moveRects)
    {
        _lastMoveRects = null;
        Rectangle[]? dirty = TryCaptureDirtyRectsOnly();
        moveRects = _lastMoveRects;
        return dirty;
    }

    /// <summary>Gets the move rects of the last acquired frame; acquires a new frame only when none are cached. Use when TryCaptureDirtyRectsOnly was just called.</summary>
    public MoveRect[]? TryCaptureMoveRectsOnly()
    {
        if (!_initialized || _duplication == null || _device == null)
            return null;
        // Once any move-rect result has been cached, including an empty one, it is returned
        // without acquiring a new frame.
        if (_lastMoveRects != null)
            return _lastMoveRects;

        try
        {
            Result result = _duplication.AcquireNextFrame(100, out OutduplFrameInfo _, out IDXGIResource? resource);
            if (result.Failure || resource == null)
                return null;

            using ID3D11Texture2D gpuTexture = resource.QueryInterface<ID3D11Texture2D>();
            resource.Dispose();
            if (_lastCaptureTexture == null
                || _lastCaptureTexture.Description.Width != gpuTexture.Description.Width
                || _lastCaptureTexture.Description.Height != gpuTexture.Description.Height)
            {
                RetainPreviousAndAssignLast(_device.CreateTexture2D(gpuTexture.Description));
            }
            _device.ImmediateContext.CopyResource(_lastCaptureTexture, gpuTexture);

            MoveRect[]? moveRects = null;
            try
            {
                var moveRectsBuf = new OutduplMoveRect[256];
                var moveBufSize = (uint)(256 * Marshal.SizeOf<OutduplMoveRect>());
                _duplication.GetFrameMoveRects(moveBufSize, moveRectsBuf, out uint moveRequired);
                var moveCount = (int)(moveRequired / Marshal.SizeOf<OutduplMoveRect>());
                if (moveCount > 0)
                {
                    moveRects = moveRectsBuf.Take(moveCount).Select(m => new MoveRect
                    (
                        new Rectangle(m.SourcePoint.X, m.SourcePoint.Y, m.DestinationRect.Right - m.DestinationRect.Left, m.DestinationRect.Bottom - m.DestinationRect.Top),
                        new Rectangle(m.DestinationRect.Left, m.DestinationRect.Top, m.DestinationRect.Right - m.DestinationRect.Left, m.DestinationRect.Bottom - m.DestinationRect.Top)
                    )).ToArray();
                }
                else
                    moveRects = Array.Empty<MoveRect>();
            }
            catch { }
            _lastMoveRects = moveRects;

            return moveRects;
        }
        catch { return null; }
        finally
        {
            try { _duplication?.ReleaseFrame(); } catch (Exception) { }
        }
    }

    public Vortice.Direct3D11.ID3D11Device? GetD3DDevice()
    {
        return _device;
    }

    /// <summary>
    /// The hardware path is never driven by a GPU frame tick from this class.
    /// </summary>
    public bool UsesGpuFrameTickForHwPath => false;

    public bool TryConsumeGpuFrameUpdate() => false;

    /// <summary>
    /// Duplication and device are released first, then every texture this class created, then the
    /// fallback. Textures already handed out through TryGetLastD3DTexture become invalid after
    /// this.
    /// </summary>
    public void Dispose()
    {
        DisposeDdaResources();
        foreach (var tex in _retainedTextures)
            tex?.Dispose();
        _retainedTextures.Clear();
        _lastCaptureTexture?.Dispose();
        _lastCaptureTexture = null;
        _fallback.Dispose();
    }
}
