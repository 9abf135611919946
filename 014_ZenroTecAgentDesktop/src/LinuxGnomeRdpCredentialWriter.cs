using System.Diagnostics;
using System.Text;

namespace ZenroTec.Agent.Desktop;

/// <summary>
/// Writes the shared GNOME Remote Login credentials as root (<c>grdctl --system rdp
/// set-credentials USER</c>, password on stdin, never on the command line) and asks the agent's
/// own root verb to restart gnome-remote-desktop so they take effect.
/// </summary>
internal sealed class LinuxGnomeRdpCredentialWriter : ILinuxGnomeRdpCredentialWriter
{
    private const string GrdctlPath = "/usr/bin/grdctl";
    private const string AgentExecutablePath = "/opt/zenrotec-agent/ZenroTec.Agent.Linux";
    private const string RefreshVerb = "gnome-rdp-refresh-credentials";
    private const string RefreshCompletedCode = "refresh_completed_identity_unverified";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    internal static bool IsRoot() => LinuxPrivilegeHelper.IsRunningAsRoot();

    public async Task<LinuxGnomeRdpCredentialWriteResult> WriteAsync(LinuxGnomeRdpCredentialSecret secret, CancellationToken cancellationToken)
    {
        if (!IsRoot() || string.IsNullOrWhiteSpace(secret.UserName))
        {
            return LinuxGnomeRdpCredentialWriteResult.Failed;
        }

        var password = secret.GetPasswordBytesCopy();
        try
        {
            var (exitCode, _) = await RunAsync(GrdctlPath, ["--system", "rdp", "set-credentials", secret.UserName], password, cancellationToken).ConfigureAwait(false);
            return exitCode == 0 ? LinuxGnomeRdpCredentialWriteResult.SavedRefreshRequired : LinuxGnomeRdpCredentialWriteResult.Failed;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return LinuxGnomeRdpCredentialWriteResult.Failed;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(password);
        }
    }

    public async Task<bool> RefreshAsync(CancellationToken cancellationToken)
    {
        try
        {
            var (exitCode, output) = await RunAsync(AgentExecutablePath, [RefreshVerb], null, cancellationToken).ConfigureAwait(false);
            return exitCode == 0 && output.Contains(RefreshCompletedCode, StringComparison.Ordinal);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<(int ExitCode, string Output)> RunAsync(string executable, string[] arguments, byte[]? stdinLine, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException(executable);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(Timeout);
        var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
        _ = process.StandardError.ReadToEndAsync(timeout.Token);
        if (stdinLine is not null)
        {
            var stdin = process.StandardInput.BaseStream;
            await stdin.WriteAsync(stdinLine, timeout.Token).ConfigureAwait(false);
            await stdin.WriteAsync("\n"u8.ToArray(), timeout.Token).ConfigureAwait(false);
            await stdin.FlushAsync(timeout.Token).ConfigureAwait(false);
        }

        process.StandardInput.Close();
        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            if (cancellationToken.IsCancellationRequested) throw;
            return (-1, "");
        }

        return (process.ExitCode, await output.ConfigureAwait(false));
    }
}
