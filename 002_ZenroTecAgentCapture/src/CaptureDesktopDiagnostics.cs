/*
 * Records one startup log line describing which Windows desktops this process can reach. It
 * reports the name of the current input desktop and whether the Default and Winlogon desktops can
 * be opened for reading. It also includes whether the process runs as system, a bootstrap
 * environment variable, the session id and the secure-desktop option. Every desktop handle opened
 * for a probe is closed before the probe returns.
 */
using ZenroTec.AuditLog;
using System.Runtime.InteropServices;

namespace ZenroTec.Agent.Capture;

/// <summary>
/// Logs which Windows desktops are visible to this process.
/// </summary>
internal static class CaptureDesktopDiagnostics
{
    /// <summary>
    /// Read-objects desktop access right and the UOI_NAME index for GetUserObjectInformation.
    /// </summary>
    private const uint DesktopReadObjects = 0x0001;
    private const int UoiName = 2;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint dwFlags, bool fInherit, uint dwDesiredAccess);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenDesktop(string? lpszDesktop, uint dwFlags, bool fInherit, uint dwDesiredAccess);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(nint hDesktop);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformation(
        nint hObj,
        int nIndex,
        nint pvInfo,
        uint nLength,
        ref uint lpnLengthNeeded);

    internal static void LogStartup(CaptureLaunchOptions options)
    {
        // The log write is started but not awaited, and any exception from probing or logging is
        // swallowed.
        try
        {
            string inputDesktop = TryGetInputDesktopName();
            string defaultOpen = TryOpenDesktopName("Default");
            string winlogonOpen = TryOpenDesktopName("winsta0\\Winlogon");
            string bootstrapEnv = Environment.GetEnvironmentVariable("ZENROTEC_CAPTURE_WINLOGON_BOOTSTRAP") ?? string.Empty;
            string line = $"Desktop diagnostics: inputDesktopName={inputDesktop} OpenDesktop(Default)={defaultOpen} " +
                          $"OpenDesktop(Winlogon)={winlogonOpen} IsSystem={WinlogonDesktopAccess.IsRunningAsSystem()} " +
                          $"BootstrapEnv={bootstrapEnv} session={System.Diagnostics.Process.GetCurrentProcess().SessionId} " +
                          $"secureDesktop={options.SecureDesktop}";
            _ = GlobalLogger.Instance.LogAsync(line, ZenroTecAuditLogLevel.Info);
        }
        catch
        {
            // Diagnostics must not affect capture behavior.
        }
    }

    internal static string TryGetInputDesktopName()
    {
        nint desktop = OpenInputDesktop(0, false, DesktopReadObjects);
        if (desktop == nint.Zero)
        {
            return "<none>";
        }

        try
        {
            return TryGetDesktopObjectName(desktop) ?? "<unknown>";
        }
        finally
        {
            CloseDesktop(desktop);
        }
    }

    private static string TryOpenDesktopName(string desktopName)
    {
        // Only tests whether the desktop opens; on failure the Win32 error code is reported
        // instead of a name.
        nint desktop = OpenDesktop(desktopName, 0, false, DesktopReadObjects);
        if (desktop == nint.Zero)
        {
            int err = Marshal.GetLastWin32Error();
            return $"fail win32={err}";
        }

        CloseDesktop(desktop);
        return "success";
    }

    private static string? TryGetDesktopObjectName(nint desktopHandle)
    {
        uint needed = 0;
        // A first call with no buffer only asks for the required size in bytes, so its return
        // value is ignored. A size of 0 means the name cannot be read.
        GetUserObjectInformation(desktopHandle, UoiName, nint.Zero, 0, ref needed);
        if (needed == 0)
        {
            return null;
        }

        // The buffer is sized from the first call and freed in finally even if the second call
        // fails.
        nint buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            return GetUserObjectInformation(desktopHandle, UoiName, buffer, needed, ref needed)
                ? Marshal.PtrToStringUni(buffer)
                : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
