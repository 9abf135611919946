using System.Drawing;
using System.Runtime.InteropServices;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Capture.Screen;

/// <summary>One monitor of the desktop, or the fixed rectangle a launcher asked for.</summary>
internal sealed record CaptureDisplayTarget(string Id, Rectangle Bounds, nint MonitorHandle, bool IsPrimary);

/// <summary>
/// Monitor enumeration through user32 (no WinForms, so the agent service can list displays too).
/// Display ids are the GDI device names (<c>\\.\DISPLAY1</c>); a 1-based index is accepted as well.
/// </summary>
internal static class CaptureDisplayLayout
{
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;
    private const uint MonitorInfoFPrimary = 1;

    public static CaptureDisplayDescriptor[] ListDisplays()
    {
        return ListMonitorsWithHandles()
            .Select((monitor, index) => new CaptureDisplayDescriptor
            {
                Id = monitor.Id,
                DisplayName = $"Монитор {index + 1}" + (monitor.IsPrimary ? " (основной)" : "") + $" {monitor.Bounds.Width}x{monitor.Bounds.Height}",
                Left = monitor.Bounds.Left,
                Top = monitor.Bounds.Top,
                Width = monitor.Bounds.Width,
                Height = monitor.Bounds.Height,
            })
            .ToArray();
    }

    /// <summary>Every attached monitor, primary first, then by position.</summary>
    public static IReadOnlyList<CaptureDisplayTarget> ListMonitorsWithHandles()
    {
        var monitors = new List<CaptureDisplayTarget>();
        MonitorEnumProc callback = (monitor, _, _, _) =>
        {
            var info = new MonitorInfoEx { cbSize = Marshal.SizeOf<MonitorInfoEx>() };
            if (GetMonitorInfo(monitor, ref info))
            {
                var r = info.rcMonitor;
                monitors.Add(new CaptureDisplayTarget(
                    info.szDevice,
                    Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom),
                    monitor,
                    (info.dwFlags & MonitorInfoFPrimary) != 0));
            }

            return true;
        };
        EnumDisplayMonitors(nint.Zero, nint.Zero, callback, nint.Zero);
        GC.KeepAlive(callback);
        return monitors
            .OrderByDescending(m => m.IsPrimary)
            .ThenBy(m => m.Bounds.Left)
            .ThenBy(m => m.Bounds.Top)
            .ToArray();
    }

    public static Rectangle GetVirtualScreenBounds()
    {
        var bounds = new Rectangle(
            GetSystemMetrics(SmXVirtualScreen),
            GetSystemMetrics(SmYVirtualScreen),
            GetSystemMetrics(SmCxVirtualScreen),
            GetSystemMetrics(SmCyVirtualScreen));
        if (bounds.Width > 0 && bounds.Height > 0)
        {
            return bounds;
        }

        var monitors = ListMonitorsWithHandles();
        return monitors.Count == 0
            ? Rectangle.Empty
            : monitors.Select(m => m.Bounds).Aggregate(Rectangle.Union);
    }

    /// <summary>
    /// Mode "all" with more than one monitor gives <paramref name="isAllMonitors"/> and the virtual
    /// screen; otherwise the monitor matching the fixed bounds, then the id, then the primary one. Fixed
    /// bounds that match no monitor are kept as they are (GDI captures any rectangle).
    /// </summary>
    public static bool TryResolveCaptureTarget(
        string? displayMode,
        string? displayId,
        Rectangle? fixedBounds,
        out CaptureDisplayTarget? target,
        out bool isAllMonitors)
    {
        target = null;
        isAllMonitors = false;
        var monitors = ListMonitorsWithHandles();
        var all = !string.Equals(displayMode?.Trim(), "single", StringComparison.OrdinalIgnoreCase);

        if (all && fixedBounds is null)
        {
            if (monitors.Count > 1)
            {
                isAllMonitors = true;
                target = new CaptureDisplayTarget("all", GetVirtualScreenBounds(), nint.Zero, false);
                return true;
            }

            target = monitors.Count == 1 ? monitors[0] : null;
            return target is not null;
        }

        if (fixedBounds is { Width: > 0, Height: > 0 } fixedRect)
        {
            var exact = monitors.FirstOrDefault(m => m.Bounds == fixedRect);
            if (exact is not null)
            {
                target = exact;
                return true;
            }

            var center = new Point(fixedRect.Left + (fixedRect.Width / 2), fixedRect.Top + (fixedRect.Height / 2));
            var containing = monitors.FirstOrDefault(m => m.Bounds.Contains(center));
            target = new CaptureDisplayTarget(containing?.Id ?? displayId ?? "", fixedRect, nint.Zero, containing?.IsPrimary ?? false);
            return true;
        }

        if (!string.IsNullOrWhiteSpace(displayId))
        {
            var id = displayId.Trim();
            var byName = monitors.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));
            if (byName is null && int.TryParse(id, out var index) && index >= 1 && index <= monitors.Count)
            {
                byName = monitors[index - 1];
            }

            if (byName is not null)
            {
                target = byName;
                return true;
            }
        }

        target = monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.FirstOrDefault();
        return target is not null;
    }

    private delegate bool MonitorEnumProc(nint monitor, nint hdc, nint rect, nint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int cbSize;
        public NativeRect rcMonitor;
        public NativeRect rcWork;
        public uint dwFlags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
