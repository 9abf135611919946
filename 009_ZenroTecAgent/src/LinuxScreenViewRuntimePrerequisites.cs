/*
 * Probes whether a Linux host has what screen viewing needs: an xdg-desktop-portal executable, a
 * GNOME portal backend, and a GStreamer install with the PipeWire capture, H.264 encode, parse and
 * sink elements. The file checks take an optional existence predicate in place of File.Exists.
 * Each check stops at the first hit or failure.
 */
using System.Diagnostics;
using ZenroTec.Protocol;

namespace ZenroTec.Agent;

public static class LinuxScreenViewRuntimePrerequisites
{
    private static readonly string[] PortalPaths =
    {
        "/usr/libexec/xdg-desktop-portal",
        "/usr/lib/xdg-desktop-portal",
        "/usr/lib/xdg-desktop-portal/xdg-desktop-portal",
        "/usr/lib/x86_64-linux-gnu/xdg-desktop-portal",
        "/usr/bin/xdg-desktop-portal"
    };

    private static readonly string[] PortalBackendPaths =
    {
        "/usr/libexec/xdg-desktop-portal-gnome",
        "/usr/lib/xdg-desktop-portal-gnome",
        "/usr/lib/x86_64-linux-gnu/xdg-desktop-portal-gnome"
    };

    public static string? FindPortalExecutable(Func<string, bool>? fileExists = null)
    {
        var exists = fileExists ?? File.Exists;
        return PortalPaths.FirstOrDefault(exists);
    }

    public static bool HasPortalBackend(Func<string, bool>? fileExists = null)
    {
        var exists = fileExists ?? File.Exists;
        // A backend alone isn't enough; without the portal executable the answer is false.
        if (FindPortalExecutable(exists) is null)
        {
            return false;
        }

        return PortalBackendPaths.Any(exists);
    }

    public static bool HasMediaStack()
    {
        if (!File.Exists("/usr/bin/gst-inspect-1.0"))
        {
            return false;
        }

        // gst-inspect-1.0 must find each element, and the first one missing, failing or timing out
        // makes the result false.
        var elements = new[] { "pipewiresrc", "x264enc", "h264parse", "appsink" };
        try
        {
            foreach (var element in elements)
            {
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = "/usr/bin/gst-inspect-1.0",
                    Arguments = element,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                if (process is null)
                {
                    return false;
                }

                // Both streams are drained concurrently, so a full pipe can't stall the child
                // before it exits. The waits are bounded at 3 seconds for exit and 1 second for
                // the reads.
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(3000) || process.ExitCode != 0)
                {
                    return false;
                }

                Task.WaitAll(new Task[] { outputTask, errorTask }, 1000);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
