/*
 * Starts the capture helper and returns a Process for it, choosing between a secure-desktop
 * launcher, an interactive-user launch when running elevated, and plain Process.Start. Failures on
 * the first two paths fall back to the next one and are reported through the optional log. The two
 * normal-launch paths write a pid marker keyed by the relay session id. A directory for the H.264
 * native libraries is resolved and passed to the helper through the ZENROTEC_H264_NATIVE_DIR
 * environment variable.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using ZenroTec.Agent.Capture;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// Launches the capture helper.
/// Normal desktop: as the interactive user when elevated, otherwise Process.Start.
/// Secure desktop: CaptureHelperPortableSecureLauncher, falling back to the normal launch.
/// </summary>
internal static class ViewerHostCaptureProcessLauncher
{
    public static Process Start(
        string executablePath,
        string arguments,
        string workingDirectory,
        bool secureDesktop,
        string relaySessionId,
        Action<string>? log = null)
    {
        // Non-secure launches skip the secure launcher entirely.
        if (!secureDesktop)
        {
            return StartNormal(executablePath, arguments, workingDirectory, relaySessionId, log);
        }

        // Both steps must succeed: the launch is accepted and a helper process is then found by
        // relay session id. If either fails, the normal launch reuses the same argument string,
        // including any secure-desktop flags already built into it.
        if (CaptureHelperPortableSecureLauncher.TryStart(executablePath, arguments, workingDirectory, relaySessionId, log)
            && CaptureHelperPortableSecureLauncher.TryWaitForHelperProcess(relaySessionId, out var secureProcess))
        {
            log?.Invoke($"Secure capture helper running (pid={secureProcess!.Id}).");
            return secureProcess!;
        }

        log?.Invoke("Secure capture helper launch unavailable; falling back to Process.Start + winlogon impersonation.");
        return StartNormal(executablePath, arguments, workingDirectory, relaySessionId, log);
    }

    private static Process StartNormal(
        string executablePath,
        string arguments,
        string workingDirectory,
        string relaySessionId,
        Action<string>? log)
    {
        // When elevated, the first attempt starts the helper in the current process's session as
        // the interactive user; it only counts as success when a positive pid comes back.
        if (IsCurrentProcessElevated())
        {
            var interactiveSession = Process.GetCurrentProcess().SessionId;
            var launchEnvironment = BuildLaunchEnvironment(workingDirectory);
            if (CaptureHelperInteractiveUserLauncher.TryStart(
                    interactiveSession,
                    executablePath,
                    arguments,
                    workingDirectory,
                    launchEnvironment,
                    log,
                    out var interactivePid,
                    out var interactiveError)
                && interactivePid > 0)
            {
                // The pid marker is written before the process lookup, so it exists even if
                // GetProcessById then fails.
                CaptureHelperProcessMarkers.TryWritePidFileForProcess(relaySessionId, interactivePid);
                log?.Invoke($"Normal capture helper started as interactive user (pid={interactivePid}, session={interactiveSession}) for WGC/HW path.");
                try
                {
                    return Process.GetProcessById(interactivePid);
                }
                catch (Exception ex)
                {
                    // After a failed lookup, execution falls through to the plain Process.Start
                    // below.
                    log?.Invoke($"Interactive user helper started but Process.GetProcessById failed: {ex.Message}");
                }
            }
            else
            {
                log?.Invoke($"Interactive user normal launch failed ({interactiveError ?? "unknown"}); falling back to Process.Start.");
            }
        }

        // No shell and no window; the helper's environment is set on this start info before
        // Process.Start.
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory
        };
        ApplyCaptureHelperEnvironment(startInfo, workingDirectory);

        // A null result from Process.Start becomes an InvalidOperationException.
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start capture helper process.");
        CaptureHelperProcessMarkers.TryWritePidFileForProcess(relaySessionId, process.Id);
        return process;
    }

    private static bool IsCurrentProcessElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // Elevation is judged by membership in the Administrators role; any exception counts
            // as not elevated.
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    private static Dictionary<string, string>? BuildLaunchEnvironment(string workingDirectory)
    {
        var nativeDir = ResolveH264NativeDirectory(workingDirectory);
        if (string.IsNullOrWhiteSpace(nativeDir))
        {
            // Null means the interactive-user launch gets no extra environment entries.
            return null;
        }

        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ZENROTEC_H264_NATIVE_DIR"] = nativeDir
        };
    }

    private static void ApplyCaptureHelperEnvironment(ProcessStartInfo startInfo, string workingDirectory)
    {
        var nativeDir = ResolveH264NativeDirectory(workingDirectory);
        // The variable is only set when a directory was found; otherwise the inherited environment
        // is left as it is.
        if (!string.IsNullOrWhiteSpace(nativeDir))
        {
            startInfo.Environment["ZENROTEC_H264_NATIVE_DIR"] = nativeDir;
        }
    }

    /// <summary>Resolves the directory holding the H.264 native libraries for the capture helper.</summary>
    private static string? ResolveH264NativeDirectory(string workingDirectory)
    {
        // Lookup order: an existing directory named by the environment variable, then the embedded
        // runtime cache, then three folders under the working directory; null if none qualifies.
        var explicitDir = Environment.GetEnvironmentVariable("ZENROTEC_H264_NATIVE_DIR");
        if (!string.IsNullOrWhiteSpace(explicitDir) && Directory.Exists(explicitDir))
        {
            return Path.GetFullPath(explicitDir);
        }

        // EnsureH264Native runs before the cache directory's existence is checked.
        ViewerEmbeddedRuntimeCache.EnsureH264Native();
        var cacheDir = ViewerEmbeddedRuntimeCache.H264NativeDirectory;
        if (Directory.Exists(cacheDir))
        {
            return Path.GetFullPath(cacheDir);
        }

        foreach (var candidate in new[]
                 {
                     workingDirectory,
                     Path.Combine(workingDirectory, "native", "h264"),
                     Path.Combine(workingDirectory, "runtimes", "win-x64", "native")
                 })
        {
            if (!Directory.Exists(candidate))
            {
                continue;
            }

            // Unlike the environment and cache directories, which only need to exist, a
            // working-directory candidate counts only when both named native DLLs are present in
            // it.
            if (File.Exists(Path.Combine(candidate, "openh264-2.4.1-win64.dll"))
                && File.Exists(Path.Combine(candidate, "H264SharpNative-win64.dll")))
            {
                return Path.GetFullPath(candidate);
            }
        }

        return null;
    }
}
