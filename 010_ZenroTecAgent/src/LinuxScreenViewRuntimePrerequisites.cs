/*
 * Probes a Linux host for what screen viewing needs at run time: an xdg-desktop-portal executable,
 * a GNOME portal backend, and a set of GStreamer elements. The path checks accept an optional
 * file-exists predicate, which defaults to File.Exists, so they can be exercised without touching
 * the disk.
 */
namespace ZenroTec.Agent;

public static class LinuxScreenViewRuntimePrerequisites
{
    private static readonly string[] PortalPaths =
    [
        "/usr/libexec/xdg-desktop-portal",
        "/usr/lib/xdg-desktop-portal",
        "/usr/lib/xdg-desktop-portal/xdg-desktop-portal",
        "/usr/lib/x86_64-linux-gnu/xdg-desktop-portal",
        "/usr/bin/xdg-desktop-portal"
    ];

    private static readonly string[] PortalBackendPaths =
    [
        "/usr/libexec/xdg-desktop-portal-gnome",
        "/usr/lib/xdg-desktop-portal-gnome",
        "/usr/lib/x86_64-linux-gnu/xdg-desktop-portal-gnome"
    ];

    public static string? FindPortalExecutable(Func<string, bool>? fileExists = null)
    {
        // Returns the first candidate that exists, in list order, or null when none does.
        return PortalPaths.FirstOrDefault(fileExists ?? File.Exists);
    }

    public static bool HasPortalBackend(Func<string, bool>? fileExists = null)
    {
        fileExists ??= File.Exists;
        // A backend counts only when the portal executable itself is also found.
        return FindPortalExecutable(fileExists) is not null &&
            PortalBackendPaths.Any(fileExists);
    }

    public static bool HasMediaStack()
    {
        if (!File.Exists("/usr/bin/gst-inspect-1.0")) return false;
        try
        {
            foreach (var element in new[] { "pipewiresrc", "x264enc", "h264parse", "appsink" })
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "/usr/bin/gst-inspect-1.0",
                    Arguments = element,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using var process = System.Diagnostics.Process.Start(psi);
                if (process is null) return false;
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                // Each element is probed with gst-inspect-1.0, and the whole check fails as soon
                // as one probe runs longer than 3 seconds or exits non-zero. Both output streams
                // are read concurrently so a full pipe cannot stall the child process.
                if (!process.WaitForExit(3000) || process.ExitCode != 0) return false;
                Task.WaitAll([stdout, stderr], 1000);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }
}
