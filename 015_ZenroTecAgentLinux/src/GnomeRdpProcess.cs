using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZenroTec.Agent.Linux;

/// <summary>
/// Code "ok" when the program ran and exited 0; otherwise "not_found", "start_failed",
/// "exit_&lt;n&gt;", "probe_timeout" (the program's own 10 s limit) or "cancelled" (the caller's token).
/// Output is the program's standard output.
/// </summary>
internal sealed record GnomeRdpProcessResult(string Code, string Output);

internal sealed class GnomeRdpProcessRunner : IGnomeRdpProcessRunner
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(10);

    public async Task<GnomeRdpProcessResult> RunAsync(string executable, string[] arguments, CancellationToken cancellationToken)
    {
        if (!File.Exists(executable))
            return new GnomeRdpProcessResult("not_found", "");

        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true
        };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        // Plain C-locale output, whatever the daemon's environment says.
        startInfo.Environment["LC_ALL"] = "C";

        Process? process;
        try
        {
            process = Process.Start(startInfo);
        }
        catch
        {
            return new GnomeRdpProcessResult("start_failed", "");
        }

        if (process is null)
            return new GnomeRdpProcessResult("start_failed", "");

        using (process)
        {
            process.StandardInput.Close();
            using var timeout = new CancellationTokenSource(ProbeTimeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            try
            {
                var output = process.StandardOutput.ReadToEndAsync(linked.Token);
                var error = process.StandardError.ReadToEndAsync(linked.Token);
                await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
                var stdout = await output.ConfigureAwait(false);
                await error.ConfigureAwait(false);
                return new GnomeRdpProcessResult(process.ExitCode == 0 ? "ok" : "exit_" + process.ExitCode, stdout);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return new GnomeRdpProcessResult(cancellationToken.IsCancellationRequested ? "cancelled" : "probe_timeout", "");
            }
        }
    }
}

internal static class GnomeRdpNativePty
{
    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint geteuid();

    public static uint GetEffectiveUserId() => geteuid();
}

/// <summary>
/// One writer of the shared GNOME Remote Login credentials at a time, across processes: an
/// exclusive lock on /run/zenrotec-agent/gnome-rdp-credentials.lock (flock, released on dispose).
/// </summary>
internal static class GnomeRdpCredentialLock
{
    private const string LockPath = "/run/zenrotec-agent/gnome-rdp-credentials.lock";

    /// <summary>Returns null while another process holds the lock.</summary>
    public static IDisposable? TryAcquire()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LockPath)!);
        try
        {
            // On Unix, FileShare.None takes a non-blocking exclusive flock; a held lock throws.
            return new FileStream(LockPath, new FileStreamOptions
            {
                Mode = FileMode.OpenOrCreate,
                Access = FileAccess.ReadWrite,
                Share = FileShare.None,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
        }
        catch (IOException)
        {
            return null;
        }
    }
}
