using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Capture;

/// <summary>
/// The session chat of a screen view: a WebSocket to the portal's <c>/capture</c> chat endpoint
/// (005 SecureChannel: "session chat over viewer ↔ capture /capture WebSocket"). The viewer opens it
/// with the ticket that came with the launch (<see cref="CaptureChatBootstrap"/>), the agent with its
/// id and portal credentials (<see cref="ConnectAgentAsync"/>). Outgoing posts are
/// <see cref="CaptureChatPostRequest"/>, incoming envelopes <see cref="CaptureChatEnvelope"/>
/// (history, message, open_panel, error). Without a ticket or reachable endpoint, ConnectAsync
/// throws and the screen view runs without chat. Written without WPF types.
/// </summary>
public sealed class CaptureChatClientService : IAsyncDisposable
{
    private const string ChatPath = "/capture";

    private readonly ILogger<CaptureChatClientService> _logger;
    private readonly SemaphoreSlim _send = new(1, 1);
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _readerCts;
    private Task? _reader;

    public CaptureChatClientService(ILogger<CaptureChatClientService> logger)
    {
        _logger = logger;
    }

    public event Action<IReadOnlyList<CaptureChatMessage>>? HistoryReceived;
    public event Action<CaptureChatMessage>? MessageReceived;
    public event Action<string>? PanelOpenRequested;
    public event Action<string>? ErrorReceived;

    public async Task ConnectAsync(CaptureChatBootstrap bootstrap, string portalBaseUrl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(bootstrap);
        if (!bootstrap.Enabled || string.IsNullOrWhiteSpace(bootstrap.Ticket) || string.IsNullOrWhiteSpace(portalBaseUrl))
        {
            throw new InvalidOperationException("Чат для этого подключения не выдан.");
        }

        await ConnectCoreAsync(portalBaseUrl, "ticket=" + Uri.EscapeDataString(bootstrap.Ticket), null, ct).ConfigureAwait(false);
    }

    /// <summary>The agent's side of its chats, with the credentials of its other portal calls.</summary>
    public Task ConnectAgentAsync(AgentOptions options, string agentId, CancellationToken ct)
    {
        using var credentials = new HttpRequestMessage();
        AgentPortalHttpClientFactory.AddAuthorization(credentials, options);
        var headers = credentials.Headers.Select(header => (header.Key, Value: string.Join(",", header.Value))).ToList();
        var certificate = AgentPortalHttpClientFactory.LoadDeviceCertificate(options);
        return ConnectCoreAsync(
            AgentBillingSettings.ResolveEntitlementApiBaseUrl(options),
            "agentId=" + Uri.EscapeDataString(agentId),
            socket =>
            {
                headers.ForEach(header => socket.Options.SetRequestHeader(header.Key, header.Value));
                if (certificate is not null)
                    socket.Options.ClientCertificates.Add(certificate);
            },
            ct);
    }

    private async Task ConnectCoreAsync(string portalBaseUrl, string query, Action<ClientWebSocket>? configure, CancellationToken ct)
    {
        await DisconnectAsync().ConfigureAwait(false);
        var baseUri = new Uri(portalBaseUrl.TrimEnd('/'));
        var builder = new UriBuilder(baseUri)
        {
            Scheme = baseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Path = baseUri.AbsolutePath.TrimEnd('/') + ChatPath,
            Query = query,
        };
        var socket = new ClientWebSocket();
        configure?.Invoke(socket);
        try
        {
            await socket.ConnectAsync(builder.Uri, ct).ConfigureAwait(false);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        _socket = socket;
        _readerCts = new CancellationTokenSource();
        _reader = ReadLoopAsync(socket, _readerCts.Token);
    }

    public Task SendMessageAsync(string text, string senderName) =>
        PostAsync(new CaptureChatPostRequest { Text = text, SenderName = senderName, TargetRole = "all" }, CancellationToken.None);

    /// <summary>An operator activity (005 CaptureChatActivityKinds); the portal posts it as a system line.</summary>
    public Task SendActivityAsync(string activity, string senderName) =>
        PostAsync(new CaptureChatPostRequest { Type = "activity", Activity = activity, SenderName = senderName }, CancellationToken.None);

    /// <summary>Asks the other side to open its chat panel for the given role.</summary>
    public Task RequestPanelOpenAsync(string targetRole, CancellationToken ct = default) =>
        PostAsync(new CaptureChatPostRequest { Type = "open_panel", TargetRole = targetRole }, ct);

    public async Task DisconnectAsync()
    {
        var socket = Interlocked.Exchange(ref _socket, null);
        if (socket is null)
        {
            return;
        }

        _readerCts?.Cancel();
        try
        {
            if (socket.State == WebSocketState.Open)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token).ConfigureAwait(false);
            }
        }
        catch
        {
        }

        socket.Dispose();
        if (_reader is not null)
        {
            try
            {
                await _reader.ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
        _readerCts?.Dispose();
    }

    private async Task PostAsync(CaptureChatPostRequest request, CancellationToken ct)
    {
        var socket = _socket ?? throw new InvalidOperationException("Чат не подключён.");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(request, ProtocolJson.Options);
        await _send.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        finally
        {
            _send.Release();
        }
    }

    private async Task ReadLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }

                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    continue;
                }

                var envelope = JsonSerializer.Deserialize<CaptureChatEnvelope>(message.ToArray(), ProtocolJson.Options);
                message.SetLength(0);
                if (envelope is not null)
                {
                    Dispatch(envelope);
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or JsonException)
        {
            if (!ct.IsCancellationRequested)
            {
                _logger.LogInformation(ex, "Capture chat connection ended");
                ErrorReceived?.Invoke("Чат отключён.");
            }
        }
    }

    private void Dispatch(CaptureChatEnvelope envelope)
    {
        switch (envelope.Type)
        {
            case "history":
                HistoryReceived?.Invoke(envelope.History);
                break;
            case "message" when envelope.Message is not null:
                MessageReceived?.Invoke(envelope.Message);
                break;
            case "open_panel":
                PanelOpenRequested?.Invoke(envelope.TargetRole);
                break;
            case "error":
                ErrorReceived?.Invoke(string.IsNullOrWhiteSpace(envelope.MessageText) ? "Ошибка чата." : envelope.MessageText);
                break;
        }
    }
}
