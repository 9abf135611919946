using System.Runtime.InteropServices;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Capture.Screen;

/// <summary>
/// The service's view of the monitors, for the technician's display picker. Ids are the GDI
/// device names (\\.\DISPLAY1), which the capture helper matches with --display-id.
/// </summary>
internal static class CaptureDisplayLayout
{
    private const uint MonitorInfoPrimary = 1;

    public static CaptureDisplayDescriptor[] ListDisplays()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        var monitors = new List<(string DeviceName, bool Primary, Rect Bounds)>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, _, _, _) =>
        {
            var info = new MonitorInfoEx { cbSize = Marshal.SizeOf<MonitorInfoEx>() };
            if (GetMonitorInfo(monitor, ref info))
            {
                monitors.Add((info.szDevice, (info.dwFlags & MonitorInfoPrimary) != 0, info.rcMonitor));
            }

            return true;
        }, IntPtr.Zero);

        // Primary first, then left to right, top to bottom; numbering follows that order.
        return monitors
            .OrderByDescending(x => x.Primary)
            .ThenBy(x => x.Bounds.Left)
            .ThenBy(x => x.Bounds.Top)
            .Select((x, index) => new CaptureDisplayDescriptor
            {
                Id = x.DeviceName,
                DisplayName = $"Экран {index + 1}{(x.Primary ? " (основной)" : "")} — {x.Bounds.Right - x.Bounds.Left}×{x.Bounds.Bottom - x.Bounds.Top}",
                Left = x.Bounds.Left,
                Top = x.Bounds.Top,
                Width = x.Bounds.Right - x.Bounds.Left,
                Height = x.Bounds.Bottom - x.Bounds.Top
            })
            .ToArray();
    }

    private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, IntPtr rect, IntPtr data);

    private struct Rect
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
        public Rect rcMonitor;
        public Rect rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc callback, IntPtr data);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfoEx info);
}
