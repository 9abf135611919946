using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ZenroTec.Agent.Control;

namespace ZenroTec.Agent.Linux.SessionHost.Ui;

/// <summary>
/// The panel's requests to the daemon. The session host runs as the desktop user, so every
/// command, stop_capture included, goes to the public status socket with the desktop session id
/// and chat token that authorize it there (one JSON line each way, as AgentControlClient).
/// </summary>
internal sealed class SessionHostChatClient
{
    internal const string StatusSocketPath = "/run/zenrotec-agent/status.sock";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _desktopSessionId;
    private readonly string _token;
    private readonly string _socketPath;

    internal SessionHostChatClient(string desktopSessionId, string token, string socketPath = StatusSocketPath)
    {
        _desktopSessionId = desktopSessionId;
        _token = token;
        _socketPath = socketPath;
    }

    internal async Task<AgentControlResponse?> SendAsync(string command, CancellationToken cancellationToken,
        string? text = null, string? sessionId = null)
    {
        var request = new AgentControlRequest
        {
            Command = command,
            DesktopSessionId = _desktopSessionId,
            ChatSessionToken = _token,
            ChatText = text,
            SessionId = sessionId,
        };
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(_socketPath), cancellationToken).ConfigureAwait(false);
        await using var stream = new NetworkStream(socket, ownsSocket: false);
        await using var writer = new StreamWriter(stream, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(stream, Encoding.UTF8, false, -1, leaveOpen: true);
        await writer.WriteLineAsync(JsonSerializer.Serialize(request, JsonOptions)).ConfigureAwait(false);
        var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        // A blank reply or a closed socket gives null, as for the agent's own client.
        return string.IsNullOrWhiteSpace(line) ? null : JsonSerializer.Deserialize<AgentControlResponse>(line, JsonOptions);
    }
}
