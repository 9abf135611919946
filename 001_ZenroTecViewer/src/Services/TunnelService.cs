using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using Microsoft.Extensions.Logging;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Rdp;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// The RDP tunnel: a listener on 127.0.0.1 that mstsc connects to, and for every local connection
/// one relay session to the agent's RDP port through <see cref="ConnectionRouter"/> (relay, or a
/// direct LAN endpoint when the relay resolves one). A session whose agent negotiated
/// "rdp-v2-" WebRTC runs through <see cref="SwitchableRdpBridge"/> (relay plus LAN lanes plus the
/// peer); any other session is a plain byte pump over Data frames. Progress, errors and the lost
/// session go out through <see cref="StatusChanged"/> using <see cref="TunnelProgressMessages"/>.
/// </summary>
public sealed class TunnelService : IAsyncDisposable
{
    private const string RdpLaunchMode = "rdp";
    private const string SwitchableTicketPrefix = "rdp-v2-";
    private const int PeerReadyTimeoutMs = 10000;
    private const int HeartbeatIntervalMs = 15000;

    private readonly ConnectionRouter _router;
    private readonly ViewerWebrtcIceClient _iceClient;
    private readonly ILogger<TunnelService> _logger;
    private readonly object _sync = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;
    private ConnectResult? _prepared;
    private ViewerConnectionParams? _connection;
    private int _activeSessions;
    private long _bytesReceived;
    private long _bytesSent;
    private bool? _isDirect;
    private string? _transport;
    private DateTimeOffset _startedUtc;

    public TunnelService(ConnectionRouter router, ViewerWebrtcIceClient iceClient, ILogger<TunnelService> logger)
    {
        _router = router;
        _iceClient = iceClient;
        _logger = logger;
    }

    /// <summary>Progress text, or a <see cref="TunnelProgressMessages"/> marker.</summary>
    public event Action<string>? StatusChanged;

    public bool IsRunning => _listener is not null;

    /// <summary>Port on 127.0.0.1 that mstsc is pointed at; 0 while stopped.</summary>
    public int LocalPort { get; private set; }

    public int ActiveSessions => Volatile.Read(ref _activeSessions);

    /// <summary>
    /// Opens the first relay session (so a refused code, an offline agent or a bad token show before
    /// mstsc starts), then listens on 127.0.0.1. The first local connection takes that session;
    /// later ones open new sessions. Returns the local port.
    /// </summary>
    public async Task<int> StartAsync(ViewerConnectionParams connection, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(connection);
        await StopAsync().ConfigureAwait(false);
        var progress = new Progress<string>(message => StatusChanged?.Invoke(message));
        var first = await ConnectRelayAsync(connection, progress, ct).ConfigureAwait(false);

        var listener = new TcpListener(IPAddress.Loopback, 0);
        try
        {
            listener.Start();
        }
        catch
        {
            await DisposeResultAsync(first).ConfigureAwait(false);
            throw;
        }

        var cts = new CancellationTokenSource();
        lock (_sync)
        {
            _connection = connection;
            _prepared = first;
            _listener = listener;
            _cts = cts;
            _bytesReceived = 0;
            _bytesSent = 0;
            _isDirect = first.IsDirect;
            _transport = null;
            _startedUtc = DateTimeOffset.UtcNow;
            LocalPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        _acceptLoop = AcceptLoopAsync(listener, connection, cts.Token);
        _logger.LogInformation("RDP tunnel listening on 127.0.0.1:{Port}, first route {Route}", LocalPort, first.EndpointDescription);
        return LocalPort;
    }

    /// <summary>Closes the listener, every open session and the unused prepared session.</summary>
    public async Task StopAsync()
    {
        TcpListener? listener;
        CancellationTokenSource? cts;
        Task? acceptLoop;
        ConnectResult? prepared;
        lock (_sync)
        {
            listener = _listener;
            cts = _cts;
            acceptLoop = _acceptLoop;
            prepared = _prepared;
            _listener = null;
            _cts = null;
            _acceptLoop = null;
            _prepared = null;
            LocalPort = 0;
        }

        if (listener is null)
        {
            return;
        }

        cts?.Cancel();
        listener.Stop();
        if (acceptLoop is not null)
        {
            try
            {
                await acceptLoop.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        if (prepared is not null)
        {
            await DisposeResultAsync(prepared).ConfigureAwait(false);
        }

        cts?.Dispose();
    }

    internal RdpTunnelHudSnapshot GetHudSnapshot(TimeSpan sampleWindow, long previousReceived, long previousSent, out long received, out long sent)
    {
        received = Interlocked.Read(ref _bytesReceived);
        sent = Interlocked.Read(ref _bytesSent);
        var seconds = Math.Max(0.001, sampleWindow.TotalSeconds);
        var rxKbps = (int)((received - previousReceived) * 8 / 1000 / seconds);
        var txKbps = (int)((sent - previousSent) * 8 / 1000 / seconds);
        lock (_sync)
        {
            return new RdpTunnelHudSnapshot(
                IsRunning ? _isDirect : null,
                rxKbps,
                txKbps,
                IsRunning ? DateTimeOffset.UtcNow - _startedUtc : TimeSpan.Zero,
                _transport);
        }
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    /// <summary>
    /// The text shown for a failed connect or tunnel: a relay error's own message, else a short
    /// description of the network failure.
    /// </summary>
    public static string GetUserFacingMessage(Exception ex)
    {
        return ex switch
        {
            TunnelConnectionException tunnel => tunnel.Message,
            AuthenticationException => "Не удалось установить защищённое соединение с relay.",
            SocketException => "Не удалось подключиться к relay. Проверьте сеть.",
            OperationCanceledException or TimeoutException => "Истекло время ожидания подключения.",
            IOException => "Соединение с relay прервано.",
            AggregateException { InnerException: { } inner } => GetUserFacingMessage(inner),
            _ => string.IsNullOrWhiteSpace(ex.Message) ? "Не удалось установить соединение." : ex.Message,
        };
    }

    private Task<ConnectResult> ConnectRelayAsync(ViewerConnectionParams connection, IProgress<string>? progress, CancellationToken ct) =>
        _router.ConnectAsync(
            connection.RelayHost,
            connection.RelayPort,
            connection.TargetAgentId,
            connection.Token,
            connection.ConnectionId,
            RdpLaunchMode,
            deferSessionOpen: false,
            progress,
            ct);

    private async Task AcceptLoopAsync(TcpListener listener, ViewerConnectionParams connection, CancellationToken ct)
    {
        var sessions = new List<Task>();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var local = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                sessions.RemoveAll(task => task.IsCompleted);
                sessions.Add(RunLocalConnectionAsync(local, connection, ct));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException) when (ct.IsCancellationRequested)
        {
        }
        catch (SocketException) when (ct.IsCancellationRequested)
        {
        }

        foreach (var session in sessions)
        {
            try
            {
                await session.ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    private async Task RunLocalConnectionAsync(TcpClient local, ViewerConnectionParams connection, CancellationToken ct)
    {
        Interlocked.Increment(ref _activeSessions);
        ConnectResult? relay = null;
        var endedByRemote = false;
        try
        {
            FrameIo.ConfigureSocketLowLatency(local.Client);
            lock (_sync)
            {
                relay = _prepared;
                _prepared = null;
            }

            relay ??= await ConnectRelayAsync(connection, null, ct).ConfigureAwait(false);
            lock (_sync)
            {
                _isDirect = relay.IsDirect;
            }

            endedByRemote = relay.RdpWebrtcNegotiated && relay.RdpWebrtcTicket.StartsWith(SwitchableTicketPrefix, StringComparison.Ordinal)
                ? await RunSwitchableAsync(local.GetStream(), relay, connection, ct).ConfigureAwait(false)
                : await RunPlainAsync(local.GetStream(), relay, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (TunnelConnectionException ex)
        {
            _logger.LogWarning(ex, "RDP tunnel session refused");
            StatusChanged?.Invoke(TunnelProgressMessages.FormatRelayError(new ErrorPayload { Code = ex.ErrorCode ?? "", Message = ex.Message }));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RDP tunnel session failed");
            endedByRemote = true;
        }
        finally
        {
            local.Dispose();
            if (relay is not null)
            {
                await DisposeResultAsync(relay).ConfigureAwait(false);
            }

            Interlocked.Decrement(ref _activeSessions);
        }

        if (endedByRemote && !ct.IsCancellationRequested)
        {
            StatusChanged?.Invoke(TunnelProgressMessages.SessionLost);
        }
    }

    /// <summary>
    /// Relay session without WebRTC: local bytes go out as Data frames, Data frames come back to
    /// the local socket. Returns true when the remote side ended the session, false when the local
    /// side (mstsc) closed it.
    /// </summary>
    private async Task<bool> RunPlainAsync(Stream local, ConnectResult relay, CancellationToken ct)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = lifetime.Token;
        var write = new SemaphoreSlim(1, 1);
        var sessionId = relay.SessionId;

        async Task<bool> UpstreamAsync()
        {
            var buffer = new byte[65536];
            while (true)
            {
                var n = await local.ReadAsync(buffer.AsMemory(), token).ConfigureAwait(false);
                if (n == 0)
                {
                    return false;
                }

                await WriteFrameAsync(MessageType.Data, buffer.AsMemory(0, n)).ConfigureAwait(false);
                Interlocked.Add(ref _bytesSent, n);
            }
        }

        async Task<bool> DownstreamAsync()
        {
            while (true)
            {
                var received = await FrameIo.ReadFrameOwnedAsync(relay.Stream, token).ConfigureAwait(false);
                if (received is null)
                {
                    return true;
                }

                var (frame, owner) = received.Value;
                using (owner)
                {
                    if (frame.SessionId != sessionId && frame.SessionId != Guid.Empty)
                    {
                        continue;
                    }

                    switch (frame.MessageType)
                    {
                        case MessageType.Data:
                            await local.WriteAsync(frame.Payload, token).ConfigureAwait(false);
                            Interlocked.Add(ref _bytesReceived, frame.Payload.Length);
                            break;
                        case MessageType.CloseSession:
                            return true;
                        case MessageType.Error:
                            StatusChanged?.Invoke(TunnelProgressMessages.FormatRelayError(HandshakeSerialization.FromUtf8Json<ErrorPayload>(frame.Payload)));
                            return true;
                        case MessageType.SessionNotice:
                            var notice = HandshakeSerialization.FromUtf8Json<SessionNoticePayload>(frame.Payload);
                            if (!string.IsNullOrWhiteSpace(notice?.Message))
                            {
                                StatusChanged?.Invoke(notice.Message);
                            }

                            break;
                    }
                }
            }
        }

        async Task<bool> HeartbeatAsync()
        {
            while (true)
            {
                await Task.Delay(HeartbeatIntervalMs, token).ConfigureAwait(false);
                await WriteFrameAsync(MessageType.Heartbeat, ReadOnlyMemory<byte>.Empty).ConfigureAwait(false);
            }
        }

        async Task WriteFrameAsync(MessageType type, ReadOnlyMemory<byte> payload)
        {
            await write.WaitAsync(token).ConfigureAwait(false);
            try
            {
                await FrameIo.WriteFrameAsync(relay.Stream, type, sessionId, payload, token).ConfigureAwait(false);
            }
            finally
            {
                write.Release();
            }
        }

        var tasks = new[] { UpstreamAsync(), DownstreamAsync(), HeartbeatAsync() };
        var finished = await Task.WhenAny(tasks).ConfigureAwait(false);
        lifetime.Cancel();
        foreach (var task in tasks)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        var remoteEnded = finished.IsCompletedSuccessfully ? finished.Result : !ct.IsCancellationRequested;
        if (!remoteEnded)
        {
            await FrameIo.TryWriteCloseSessionAsync(relay.Stream, write, sessionId).ConfigureAwait(false);
        }

        return remoteEnded;
    }

    /// <summary>
    /// Relay session with "rdp-v2-" WebRTC: the bridge keeps the relay, LAN lanes (for a relayed
    /// session) and the peer, and moves the byte stream between them. Returns true when it ended
    /// for any other reason than the local socket closing.
    /// </summary>
    private async Task<bool> RunSwitchableAsync(Stream local, ConnectResult relay, ViewerConnectionParams connection, CancellationToken ct)
    {
        var servers = await _iceClient.GetIceServersAsync(connection, RdpLaunchMode, ct).ConfigureAwait(false);
        var localClosed = false;
        using var localStream = new LocalEndObservingStream(local, () => localClosed = true);
        Func<CancellationToken, Task<DirectEndpointCandidate[]>>? resolveLan = relay.IsDirect
            ? null
            : async token => (await _router.ResolveDirectEndpointsAsync(connection.RelayHost, connection.RelayPort, connection.TargetAgentId, connection.Token, connection.ConnectionId, token).ConfigureAwait(false))
                .Select(endpoint => new DirectEndpointCandidate { Host = endpoint.Host, Port = endpoint.Port })
                .ToArray();
        try
        {
            await SwitchableRdpBridge.RunAsync(
                localStream,
                relay.Stream,
                new SemaphoreSlim(1, 1),
                relay.SessionId,
                relay.RdpWebrtcTicket,
                servers,
                PeerReadyTimeoutMs,
                ct,
                transportChanged: transport =>
                {
                    lock (_sync)
                    {
                        _transport = transport;
                    }
                },
                received: n => Interlocked.Add(ref _bytesReceived, n),
                sent: n => Interlocked.Add(ref _bytesSent, n),
                resolveLan: resolveLan,
                diagnostic: message => _logger.LogDebug("RDP bridge {SessionId}: {Message}", relay.SessionId, message)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return false;
        }
        catch (IOException ex)
        {
            _logger.LogInformation(ex, "RDP bridge {SessionId} ended", relay.SessionId);
        }

        return !localClosed;
    }

    private static async Task DisposeResultAsync(ConnectResult result)
    {
        try
        {
            await result.Stream.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
        }

        result.TcpClient.Dispose();
    }

    /// <summary>Passes everything through and notes when a read sees the local end of stream.</summary>
    private sealed class LocalEndObservingStream(Stream inner, Action onEnd) : Stream
    {
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);

        public override int Read(byte[] buffer, int offset, int count) => Note(inner.Read(buffer, offset, count));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            Note(await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false));

        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) =>
            inner.WriteAsync(buffer, cancellationToken);

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        private int Note(int read)
        {
            if (read == 0)
            {
                onEnd();
            }

            return read;
        }
    }
}
