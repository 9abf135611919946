/*
 * Makes sure a .NET 10 Windows Desktop runtime is present before the viewer continues. It looks
 * for the runtime through the dotnet CLI and then the registry. If neither finds it, it downloads
 * the installer to a temp file, runs it silently and checks again. Every probe and install step
 * swallows its own exceptions and reports false, so failure shows up only as a false result, plus
 * a warning box when the install itself fails.
 */
namespace ZenroTec.Viewer;

internal static class ViewerDesktopRuntimeBootstrap
{
    private const string DesktopRuntimeDownloadUrl = "https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/10.0.0/windowsdesktop-runtime-10.0.0-win-x64.exe";

    /// <summary>
    /// Returns true with no prompt when the runtime is already found. An installer exit code of 0
    /// is not enough on its own: detection runs again, and if that fails the method returns false
    /// without the warning.
    /// </summary>
    public static bool EnsureDesktopRuntimeInstalled()
    {
        if (IsDesktopRuntimeInstalled())
            return true;
        if (TryInstallDesktopRuntime())
            return IsDesktopRuntimeInstalled();

        System.Windows.MessageBox.Show(
            "Для работы ZenroTec Viewer требуется .NET 10 Desktop Runtime.\n\n"
            + "Автоматическая установка не удалась. Установите runtime вручную:\n"
            + "winget install Microsoft.DotNet.DesktopRuntime.10",
            "ZenroTec Viewer",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Warning);
        return false;
    }

    internal static bool IsDesktopRuntimeInstalled()
    {
        // Either source is enough. The registry is read only when the CLI probe fails, for example
        // when dotnet is not on PATH and Process.Start throws.
        if (TryDetectDesktopRuntimeFromDotnetCli())
            return true;
        return TryDetectDesktopRuntimeFromRegistry();
    }

    private static bool TryDetectDesktopRuntimeFromDotnetCli()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "dotnet",
                Arguments = "--list-runtimes",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            using var process = System.Diagnostics.Process.Start(psi);
            if (process is null) return false;
            // All output is read before WaitForExit so that a full redirected pipe cannot block
            // the child while this thread waits for it.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) return false;
            // Any 10.x desktop runtime matches, such as a listed "Microsoft.WindowsDesktop.App
            // 10.0.3".
            return output.Contains("Microsoft.WindowsDesktop.App 10.", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    private static bool TryDetectDesktopRuntimeFromRegistry()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App");
            if (key is null) return false;
            foreach (var name in key.GetValueNames())
            {
                // Each value name under this key is taken as an installed version, and any name
                // beginning with "10." counts.
                if (name.StartsWith("10.", StringComparison.Ordinal))
                    return true;
            }
        }
        catch
        {
        }

        return false;
    }

    private static bool TryInstallDesktopRuntime()
    {
        // A GUID in the name keeps repeated runs from colliding on one temp installer.
        var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"zenrotec-desktop-runtime-{Guid.NewGuid():N}.exe");
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            using var response = http.GetAsync(DesktopRuntimeDownloadUrl).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();

            using (var input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
            using (var output = new System.IO.FileStream(tempPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                input.CopyTo(output);
            }

            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = tempPath,
                Arguments = "/install /quiet /norestart",
                UseShellExecute = true,
            });
            // If Process.Start returns null, comparing the null ExitCode with 0 yields false.
            process?.WaitForExit();
            return process?.ExitCode == 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Cleanup runs after both success and failure, and a failed delete is ignored.
            try
            {
                if (System.IO.File.Exists(tempPath))
                    System.IO.File.Delete(tempPath);
            }
            catch
            {
            }
        }
    }
}
