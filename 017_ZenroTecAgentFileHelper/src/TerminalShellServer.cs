using System.Diagnostics;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.FileHelper;

/// <summary>
/// The helper's terminal mode (<c>--terminal</c>): the agent's first TerminalStart names the shell
/// (TerminalShellIds), which runs as this helper's user with redirected stdin/stdout/stderr. Its
/// output goes out as TerminalOutput, TerminalInput is written to its stdin, and its exit is sent
/// as TerminalClose with the exit code. Either side ending ends the other. There is no ConPTY, so
/// TerminalResize is not served.
/// </summary>
internal sealed class TerminalShellServer(Stream stream)
{
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private Guid _sessionId;

    public async Task<int> RunAsync(CancellationToken ct)
    {
        var read = await FrameIo.ReadFrameOwnedAsync(stream, ct).ConfigureAwait(false);
        if (read is null)
            return 1;
        TerminalStartPayload start;
        using (read.Value.Owner)
        {
            if (read.Value.Frame.MessageType != MessageType.TerminalStart)
                return 1;
            _sessionId = read.Value.Frame.SessionId;
            start = HandshakeSerialization.FromUtf8Json<TerminalStartPayload>(read.Value.Frame.Payload) ?? new TerminalStartPayload();
        }

        using var process = Process.Start(CreateStartInfo(start.Shell)) ?? throw new InvalidOperationException("terminal_start_failed");
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var input = PumpInputAsync(process.StandardInput.BaseStream, stop.Token);
        var exited = WaitExitAsync(process, stop.Token);
        await Task.WhenAny(input, exited).ConfigureAwait(false);
        stop.Cancel();
        if (!process.HasExited)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        }

        try { await Task.WhenAll(input, exited).ConfigureAwait(false); } catch (Exception ex) when (ex is OperationCanceledException or IOException) { }
        return process.HasExited ? process.ExitCode : 1;
    }

    /// <summary>The shell for a TerminalShellIds id: cmd (UTF-8 code page) unless PowerShell is named; bash/sh/zsh off Windows.</summary>
    internal static ProcessStartInfo CreateStartInfo(string? shellId)
    {
        var id = shellId?.Trim().ToLowerInvariant() ?? "";
        var info = OperatingSystem.IsWindows()
            ? id == TerminalShellIds.PowerShell
                ? new ProcessStartInfo("powershell.exe", "-NoLogo -NoExit -Command -")
                : new ProcessStartInfo("cmd.exe", "/K chcp 65001 >nul")
            : new ProcessStartInfo(id is TerminalShellIds.Bash or TerminalShellIds.Zsh && File.Exists("/bin/" + id) ? "/bin/" + id : "/bin/sh");
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (Directory.Exists(home))
            info.WorkingDirectory = home;
        return info;
    }

    /// <summary>The agent's input until it closes the link or sends TerminalClose.</summary>
    private async Task PumpInputAsync(Stream stdin, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var read = await FrameIo.ReadFrameOwnedAsync(stream, ct).ConfigureAwait(false);
                if (read is null)
                    return;
                using (read.Value.Owner)
                {
                    if (read.Value.Frame.MessageType == MessageType.TerminalClose)
                        return;
                    if (read.Value.Frame.MessageType != MessageType.TerminalInput)
                        continue;
                    await stdin.WriteAsync(read.Value.Frame.Payload, ct).ConfigureAwait(false);
                    await stdin.FlushAsync(ct).ConfigureAwait(false);
                }
            }
        }
        catch (IOException)
        {
            // The agent's link or the shell's stdin is gone; either ends the terminal.
        }
    }

    /// <summary>Sends stdout and stderr until the shell exits, then its exit code.</summary>
    private async Task WaitExitAsync(Process process, CancellationToken ct)
    {
        var output = Task.WhenAll(PumpOutputAsync(process.StandardOutput.BaseStream, ct), PumpOutputAsync(process.StandardError.BaseStream, ct));
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        // A child left running may hold the shell's output open; its exit is not waited for long.
        try { await output.WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); } catch (TimeoutException) { }
        await SendAsync(MessageType.TerminalClose, HandshakeSerialization.ToUtf8Json(new TerminalClosePayload { Reason = "exited", ExitCode = process.ExitCode }), ct).ConfigureAwait(false);
    }

    private async Task PumpOutputAsync(Stream output, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        int count;
        while ((count = await output.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            await SendAsync(MessageType.TerminalOutput, buffer.AsMemory(0, count), ct).ConfigureAwait(false);
    }

    private async Task SendAsync(MessageType type, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await FrameIo.WriteFrameAsync(stream, type, _sessionId, payload, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
