using System.Drawing;
using System.Runtime.InteropServices;
using ZenroTec.AuditLog;
using SkiaSharp;

namespace ZenroTec.Agent.Capture.Screen;

/// <summary>
/// BitBlt capture of the input desktop, with the cursor drawn in. All GDI work runs on one
/// <see cref="GdiCaptureStaExecutor"/> thread, which follows the input desktop (SetThreadDesktop) and
/// is replaced when it can no longer switch. A helper that cannot reach the input desktop (UAC or
/// Winlogon for a user helper, the user desktop for a secure one) asks for a restart, so its launcher
/// starts the helper that belongs there.
/// </summary>
internal sealed class GdiScreenCapture : IScreenCapture
{
    private const int SrcCopy = 0x00CC0020;
    private const int CaptureBlt = 0x40000000;
    private const int DiNormal = 0x0003;
    private const uint DesktopAllAccess = 0x01FF;
    private const int UoiName = 2;

    private readonly GdiCaptureStaExecutor _executor = new();
    private readonly string _displayMode;
    private readonly string _displayId;
    private readonly Rectangle? _fixedBounds;
    private readonly int _maxLongEdge;
    private readonly bool _secureDesktop;
    private Rectangle _bounds;
    private nint _threadDesktop;
    private string? _threadDesktopName;
    private volatile bool _desktopResetPending;
    private volatile bool _desktopRestartRequested;
    private bool _restartAnnounced;
    private bool _recreateThread;
    private bool _disposed;

    public GdiScreenCapture(
        string captureDisplayMode,
        string captureDisplayId,
        Rectangle? fixedBounds = null,
        int maxLongEdge = 0,
        bool secureDesktop = false,
        int captureTargetSessionId = 0)
    {
        _displayMode = captureDisplayMode;
        _displayId = captureDisplayId;
        _fixedBounds = fixedBounds;
        _maxLongEdge = Math.Max(0, maxLongEdge);
        _secureDesktop = secureDesktop;
        _executor.Invoke(() =>
        {
            FollowInputDesktop();
            _bounds = ResolveBounds();
        });
    }

    public (int Width, int Height) GetScreenSize() =>
        ScreenCaptureScaler.GetScaledDimensions(_bounds.Width, _bounds.Height, _maxLongEdge);

    public SKBitmap? CaptureFrame()
    {
        if (_disposed)
        {
            return null;
        }

        try
        {
            var bitmap = _executor.Invoke(CaptureOnThread);
            if (_recreateThread)
            {
                _recreateThread = false;
                _executor.RecreateThread();
            }

            if (bitmap is null || _maxLongEdge <= 0)
            {
                return bitmap;
            }

            var scaled = ScreenCaptureScaler.ScaleToMaxLongEdge(bitmap, _maxLongEdge);
            if (!ReferenceEquals(scaled, bitmap))
            {
                bitmap.Dispose();
            }

            return scaled;
        }
        catch (Exception ex)
        {
            _ = GlobalLogger.Instance.LogAsync("GDI capture failed: " + ex.Message, ZenroTecAuditLogLevel.Warning);
            return null;
        }
    }

    /// <summary>GDI gives no change areas: every bitmap is a full frame.</summary>
    public CaptureFrameResult? TryCaptureFrameWithDirtyRects()
    {
        var bitmap = CaptureFrame();
        return bitmap is null ? null : new CaptureFrameResult(bitmap, null, null, true);
    }

    public bool TryGetCursorState(out CaptureCursorState state)
    {
        CaptureCursorState read = default;
        var ok = !_disposed && _executor.Invoke(() => CursorStateReader.TryRead(out read));
        state = read;
        return ok;
    }

    public bool TryConsumeDesktopReset()
    {
        if (!_desktopResetPending)
        {
            return false;
        }

        _desktopResetPending = false;
        return true;
    }

    public bool TryConsumeDesktopRestartRequest()
    {
        if (!_desktopRestartRequested)
        {
            return false;
        }

        _desktopRestartRequested = false;
        return true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            _executor.Invoke(CloseThreadDesktop);
        }
        catch
        {
        }

        _executor.Dispose();
    }

    private Rectangle ResolveBounds()
    {
        if (CaptureDisplayLayout.TryResolveCaptureTarget(_displayMode, _displayId, _fixedBounds, out var target, out _)
            && target is { Bounds.Width: > 0, Bounds.Height: > 0 })
        {
            return target.Bounds;
        }

        return CaptureDisplayLayout.GetVirtualScreenBounds();
    }

    private SKBitmap? CaptureOnThread()
    {
        if (!FollowInputDesktop())
        {
            return null;
        }

        var bounds = _bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return null;
        }

        var screenDc = GetDC(nint.Zero);
        if (screenDc == nint.Zero)
        {
            return null;
        }

        nint memoryDc = nint.Zero, dib = nint.Zero, previous = nint.Zero;
        try
        {
            memoryDc = CreateCompatibleDC(screenDc);
            var header = new BitmapInfoHeader
            {
                biSize = Marshal.SizeOf<BitmapInfoHeader>(),
                biWidth = bounds.Width,
                biHeight = -bounds.Height, // top-down rows
                biPlanes = 1,
                biBitCount = 32,
            };
            dib = CreateDIBSection(memoryDc, ref header, 0, out var bits, nint.Zero, 0);
            if (memoryDc == nint.Zero || dib == nint.Zero || bits == nint.Zero)
            {
                return null;
            }

            previous = SelectObject(memoryDc, dib);
            if (!BitBlt(memoryDc, 0, 0, bounds.Width, bounds.Height, screenDc, bounds.Left, bounds.Top, SrcCopy | CaptureBlt))
            {
                return null;
            }

            if (CursorStateReader.TryRead(out var cursor) && cursor.Visible && cursor.CursorHandle != nint.Zero)
            {
                DrawCursor(memoryDc, cursor, bounds);
            }

            GdiFlush();
            var bitmap = new SKBitmap(bounds.Width, bounds.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            var rowBytes = bounds.Width * 4;
            unsafe
            {
                var src = (byte*)bits;
                var dst = (byte*)bitmap.GetPixels();
                for (var y = 0; y < bounds.Height; y++)
                {
                    var row = dst + ((long)y * bitmap.RowBytes);
                    Buffer.MemoryCopy(src + ((long)y * rowBytes), row, rowBytes, rowBytes);
                    // GDI leaves the alpha byte at zero; the frame is opaque.
                    for (var x = 3; x < rowBytes; x += 4)
                    {
                        row[x] = 0xFF;
                    }
                }
            }

            return bitmap;
        }
        finally
        {
            if (previous != nint.Zero)
            {
                SelectObject(memoryDc, previous);
            }

            if (dib != nint.Zero)
            {
                DeleteObject(dib);
            }

            if (memoryDc != nint.Zero)
            {
                DeleteDC(memoryDc);
            }

            ReleaseDC(nint.Zero, screenDc);
        }
    }

    private static void DrawCursor(nint dc, CaptureCursorState cursor, Rectangle bounds)
    {
        var x = cursor.X - bounds.Left;
        var y = cursor.Y - bounds.Top;
        if (GetIconInfo(cursor.CursorHandle, out var icon))
        {
            x -= icon.xHotspot;
            y -= icon.yHotspot;
            if (icon.hbmMask != nint.Zero)
            {
                DeleteObject(icon.hbmMask);
            }

            if (icon.hbmColor != nint.Zero)
            {
                DeleteObject(icon.hbmColor);
            }
        }

        DrawIconEx(dc, x, y, cursor.CursorHandle, 0, 0, 0, nint.Zero, DiNormal);
    }

    /// <summary>
    /// Attaches the capture thread to the current input desktop. Returns false when this helper
    /// cannot capture it, after latching one restart request for the transition.
    /// </summary>
    private bool FollowInputDesktop()
    {
        var input = OpenInputDesktop(0, false, DesktopAllAccess);
        if (input == nint.Zero)
        {
            var error = Marshal.GetLastWin32Error();
            // Access denied: the input desktop is a secure one this account cannot open.
            RequestRestartOnce($"input desktop not accessible (win32={error})");
            return _threadDesktop != nint.Zero && error != CaptureDesktopNames.InputDesktopAccessDeniedWin32;
        }

        var name = GetDesktopName(input) ?? "";
        if (CaptureDesktopNames.IsSecureDesktop(name) != _secureDesktop)
        {
            CloseDesktop(input);
            RequestRestartOnce($"input desktop is now '{name}' (helper secureDesktop={_secureDesktop})");
            return false;
        }

        _restartAnnounced = false;
        if (string.Equals(name, _threadDesktopName, StringComparison.OrdinalIgnoreCase))
        {
            CloseDesktop(input);
            return true;
        }

        if (!SetThreadDesktop(input))
        {
            // A thread that owns windows or hooks cannot switch; a fresh thread can.
            CloseDesktop(input);
            _recreateThread = true;
            _threadDesktop = nint.Zero;
            _threadDesktopName = null;
            return false;
        }

        var hadDesktop = _threadDesktopName is not null;
        CloseThreadDesktop();
        _threadDesktop = input;
        _threadDesktopName = name;
        if (hadDesktop)
        {
            _bounds = ResolveBounds();
            _desktopResetPending = true;
            _ = GlobalLogger.Instance.LogAsync($"GDI capture: switched to input desktop '{name}'.", ZenroTecAuditLogLevel.Info);
        }

        return true;
    }

    private void RequestRestartOnce(string reason)
    {
        if (_restartAnnounced)
        {
            return;
        }

        _restartAnnounced = true;
        _desktopRestartRequested = true;
        _ = GlobalLogger.Instance.LogAsync("GDI capture: desktop restart requested: " + reason, ZenroTecAuditLogLevel.Info);
    }

    private void CloseThreadDesktop()
    {
        if (_threadDesktop != nint.Zero)
        {
            CloseDesktop(_threadDesktop);
            _threadDesktop = nint.Zero;
        }
    }

    private static string? GetDesktopName(nint desktop)
    {
        uint needed = 0;
        GetUserObjectInformation(desktop, UoiName, nint.Zero, 0, ref needed);
        if (needed == 0)
        {
            return null;
        }

        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            return GetUserObjectInformation(desktop, UoiName, buffer, needed, ref needed) ? Marshal.PtrToStringUni(buffer) : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }

    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint hdc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern nint CreateDIBSection(nint hdc, ref BitmapInfoHeader header, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint hdc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern bool BitBlt(nint dst, int x, int y, int w, int h, nint src, int sx, int sy, int rop);
    [DllImport("gdi32.dll")] private static extern bool GdiFlush();
    [DllImport("user32.dll")] private static extern bool GetIconInfo(nint icon, out IconInfo info);
    [DllImport("user32.dll")] private static extern bool DrawIconEx(nint hdc, int x, int y, nint icon, int w, int h, int step, nint brush, int flags);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetThreadDesktop(nint desktop);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseDesktop(nint desktop);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformation(nint obj, int index, nint info, uint length, ref uint needed);
}
