using Microsoft.Extensions.Logging;
using ZenroTec.Agent.Session;
using ZenroTec.Protocol;

namespace ZenroTec.Agent;

/// <summary>
/// The session's terminal channel: one shell from the terminal launcher, its output sent as
/// TerminalOutput, ended by TerminalClose either way. A TerminalStart is answered with a
/// TerminalStart carrying the shell that runs, or a TerminalClose with the reason it did not.
/// Running commands needs the session's command_execution permission.
/// </summary>
internal sealed partial class AgentCaptureSession
{
    private ITerminalSessionProcess? _terminal;
    private Task? _terminalPump;

    private Task OnTerminalCapabilitiesAsync(CancellationToken ct)
    {
        var shells = _terminalLauncher is null
            ? []
            : OperatingSystem.IsLinux()
                ? LinuxTerminalSessionLauncher.AvailableShells().Select(s => new TerminalShellDescriptor { Id = s.Id, DisplayName = s.Id }).ToArray()
                : new[]
                {
                    new TerminalShellDescriptor { Id = TerminalShellIds.Cmd, DisplayName = "Командная строка" },
                    new TerminalShellDescriptor { Id = TerminalShellIds.PowerShell, DisplayName = "PowerShell" }
                };
        return SendAsync(MessageType.TerminalCapabilities, HandshakeSerialization.ToUtf8Json(new TerminalCapabilitiesPayload
        {
            SupportsElevation = false,
            Shells = shells,
            Elevated = Environment.IsPrivilegedProcess
        }), ct);
    }

    private async Task OnTerminalStartAsync(byte[] payload, CancellationToken ct)
    {
        var start = TryRead<TerminalStartPayload>(payload) ?? new TerminalStartPayload();
        if (_terminal is not null)
        {
            await SendTerminalCloseAsync("terminal_already_open", null, ct).ConfigureAwait(false);
            return;
        }

        if (!SessionTaskManagerPermission.IsEnabled(_sessionId))
        {
            await SendTerminalCloseAsync(SessionTaskManagerPermission.DeniedMessage, null, ct).ConfigureAwait(false);
            return;
        }

        if (_terminalLauncher is null)
        {
            await SendTerminalCloseAsync("terminal_unavailable", null, ct).ConfigureAwait(false);
            return;
        }

        try
        {
            _terminal = _mode == ViewerLaunchModes.TerminalStandalone
                ? await _terminalLauncher.StartStandaloneAsync(start.Shell, ct).ConfigureAwait(false)
                : await _terminalLauncher.StartAsync(start.Shell, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Capture session {SessionId}: terminal not started.", _sessionId);
            await SendTerminalCloseAsync(ex.Message, null, ct).ConfigureAwait(false);
            return;
        }

        _logger.LogInformation("Capture session {SessionId}: terminal started ({Shell}).", _sessionId, start.Shell);
        await SendAsync(MessageType.TerminalStart, HandshakeSerialization.ToUtf8Json(new TerminalStartPayload
        {
            Shell = start.Shell,
            Elevated = Environment.IsPrivilegedProcess
        }), ct).ConfigureAwait(false);
        var terminal = _terminal;
        _terminalPump = Task.Run(() => PumpTerminalAsync(terminal, ct), CancellationToken.None);
    }

    private async Task PumpTerminalAsync(ITerminalSessionProcess terminal, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var read = await terminal.Stream.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                if (read == 0)
                    break;
                await SendAsync(MessageType.TerminalOutput, buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            }

            if (ReferenceEquals(Interlocked.CompareExchange(ref _terminal, null, terminal), terminal))
            {
                var exitCode = await terminal.Exited.WaitAsync(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                await terminal.DisposeAsync().ConfigureAwait(false);
                await SendTerminalCloseAsync("exited", exitCode, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException or TimeoutException)
        {
            _logger.LogDebug(ex, "Terminal output of {SessionId} ended.", _sessionId);
        }
    }

    private async Task OnTerminalInputAsync(byte[] payload, CancellationToken ct)
    {
        var terminal = _terminal;
        if (terminal is null || payload.Length == 0)
            return;
        try
        {
            await terminal.Stream.WriteAsync(payload, ct).ConfigureAwait(false);
        }
        catch (IOException ex)
        {
            _logger.LogDebug(ex, "Terminal input of {SessionId} not written.", _sessionId);
        }
    }

    private void OnTerminalResize(byte[] payload)
    {
        var size = TryRead<TerminalResizePayload>(payload);
        if (size is not null)
            _terminal?.Resize(size.Columns, size.Rows);
    }

    /// <summary>Ends the shell; <paramref name="reason"/> null means no TerminalClose is sent (session end).</summary>
    private async Task CloseTerminalAsync(string? reason, CancellationToken ct)
    {
        var terminal = Interlocked.Exchange(ref _terminal, null);
        if (terminal is null)
            return;
        await terminal.DisposeAsync().ConfigureAwait(false);
        if (_terminalPump is not null)
        {
            try { await _terminalPump.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch (TimeoutException) { }
        }

        if (reason is not null)
            await SendTerminalCloseAsync(reason, null, ct).ConfigureAwait(false);
    }

    private Task SendTerminalCloseAsync(string reason, int? exitCode, CancellationToken ct)
        => SendAsync(MessageType.TerminalClose, HandshakeSerialization.ToUtf8Json(new TerminalClosePayload { Reason = reason, ExitCode = exitCode }), ct);
}
