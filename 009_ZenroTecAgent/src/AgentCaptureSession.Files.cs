using Microsoft.Extensions.Logging;
using ZenroTec.Agent.Control;
using ZenroTec.Agent.FileHelper;
using ZenroTec.Agent.Session;
using ZenroTec.Protocol;

namespace ZenroTec.Agent;

/// <summary>
/// The session's file manager: commands, chunks and acks go to the FileHelper running as the
/// session's user (started on the first command) and its answers come back unchanged. The agent
/// itself only gates them (file_transfer / command_execution) and answers <c>release</c>.
/// </summary>
internal sealed partial class AgentCaptureSession
{
    private FileHelperLink? _fileHelper;

    private async Task OnFileCommandAsync(byte[] payload, CancellationToken ct)
    {
        var command = TryRead<RemoteFileCommandPayload>(payload) ?? new RemoteFileCommandPayload();
        var name = command.Command?.Trim().ToLowerInvariant() ?? "";
        if (!SessionFileManagerPermission.IsEnabled(_sessionId))
        {
            await SendFileResultAsync(command, false, SessionFileManagerPermission.DeniedMessage, ct).ConfigureAwait(false);
            return;
        }

        if (name == RemoteFileCommandNames.Release)
        {
            await StopFileHelperAsync().ConfigureAwait(false);
            await SendFileResultAsync(command, true, "", ct).ConfigureAwait(false);
            return;
        }

        var helper = await EnsureFileHelperAsync(command, ct).ConfigureAwait(false);
        if (helper is not null)
            await helper.SendAsync(MessageType.FileManagerCommand, payload, ct).ConfigureAwait(false);
    }

    private async Task OnFileTransferFrameAsync(MessageType type, byte[] payload, CancellationToken ct)
    {
        if (!SessionFileTransferPermission.IsEnabled(_sessionId))
        {
            var denied = type switch
            {
                MessageType.FileTransferAck => SessionFileTransferPermission.BuildAckDeniedResponse(payload),
                // Chunks of either type come in codec form from the viewer; the codec denial falls
                // back to JSON for a JSON chunk.
                _ => SessionFileTransferPermission.BuildChunkV2DeniedResponse(payload)
            };
            await SendAsync(type, denied, ct).ConfigureAwait(false);
            return;
        }

        var helper = _fileHelper;
        if (helper is null || helper.Completion.IsCompleted)
        {
            _logger.LogDebug("Capture session {SessionId}: {Type} without a file helper dropped.", _sessionId, type);
            return;
        }

        await helper.SendAsync(type, payload, ct).ConfigureAwait(false);
    }

    /// <summary>The running helper, or null after answering the command with the reason there is none.</summary>
    private async Task<FileHelperLink?> EnsureFileHelperAsync(RemoteFileCommandPayload command, CancellationToken ct)
    {
        if (_fileHelper is { Completion.IsCompleted: false })
            return _fileHelper;
        if (_fileHelper is not null)
        {
            await _fileHelper.DisposeAsync().ConfigureAwait(false);
            _fileHelper = null;
        }

        try
        {
            if (OperatingSystem.IsWindows() && _windowsSessionId <= 0)
                _windowsSessionId = await FindActiveWindowsSessionAsync(ct).ConfigureAwait(false);
            _fileHelper = await FileHelperLink.StartAsync(
                _sessionId,
                _windowsSessionId,
                _desktopSessionId,
                ControlAsync,
                (type, frame) => SendAsync(type, frame, CancellationToken.None),
                _logger,
                ct).ConfigureAwait(false);
            return _fileHelper;
        }
        catch (Exception ex) when (ex is FileHelperStartException or IOException or System.Net.Sockets.SocketException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Capture session {SessionId}: file helper unavailable: {Reason}", _sessionId, ex.Message);
            await SendFileResultAsync(command, false, ex.Message, ct).ConfigureAwait(false);
            return null;
        }
    }

    /// <summary>Windows: the user session the helper runs in when the viewer named none (the active one).</summary>
    private async Task<int> FindActiveWindowsSessionAsync(CancellationToken ct)
    {
        var sessions = await ControlAsync(new AgentControlRequest { Command = "list_windows_sessions" }, ct).ConfigureAwait(false);
        var candidates = (sessions.WindowsSessions ?? []).Where(s => s.SessionId > 0).ToArray();
        return (candidates.FirstOrDefault(s => string.Equals(s.State, "WtsActive", StringComparison.OrdinalIgnoreCase)) ?? candidates.FirstOrDefault())?.SessionId ?? 0;
    }

    private async Task StopFileHelperAsync()
    {
        var helper = _fileHelper;
        if (helper is null)
            return;
        _fileHelper = null;
        await helper.DisposeAsync().ConfigureAwait(false);
        await ControlAsync(new AgentControlRequest { Command = "stop_file_helper", SessionId = _sessionKey }, CancellationToken.None).ConfigureAwait(false);
    }

    private Task SendFileResultAsync(RemoteFileCommandPayload command, bool ok, string message, CancellationToken ct)
        => SendAsync(MessageType.FileManagerCommandResult, HandshakeSerialization.ToUtf8Json(new RemoteFileCommandResultPayload
        {
            RequestId = command.RequestId,
            Ok = ok,
            Message = message
        }), ct);
}
