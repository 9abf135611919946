/*
 * Opens a framed session to a target agent, preferring direct LAN routes over the relay.
 * ConnectAsync first asks the relay which direct endpoints the agent advertises. It does this over
 * a short-lived TLS connection with ResolveOnly set. It then builds an ordered plan of those
 * endpoints followed by the relay itself. Each route is tried in turn through
 * ConnectToEndpointAsync, which sends a ViewerRequest frame and expects a SessionOpened reply. The
 * first success hands the open TcpClient and stream to the caller, a route failure moves on to the
 * next route, and caller cancellation stops the whole attempt.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using ZenroTec.Protocol;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Viewer.Services;

public sealed class ConnectionRouter
{
    private readonly ILogger<ConnectionRouter> _logger;
    private readonly ViewerNetworkOptions _networkOptions;
    private readonly string _viewerMachineName;
    private readonly string _viewerUserName;
    private readonly string _clientVersion;
    private readonly string _clientOs;

    public ConnectionRouter(ILogger<ConnectionRouter> logger, ViewerNetworkOptions networkOptions)
    {
        _logger = logger;
        _networkOptions = networkOptions;
        // Machine name, user name, assembly version and OS description are read once here and sent
        // unchanged in both the resolve request and the session request; null values become empty
        // strings.
        _viewerMachineName = Environment.MachineName ?? "";
        _viewerUserName = Environment.UserName ?? "";
        _clientVersion = typeof(ConnectionRouter).Assembly.GetName().Version?.ToString() ?? "";
        _clientOs = RuntimeInformation.OSDescription ?? "";
    }

    /// <summary>
    /// Returns the ConnectResult of the first route whose handshake succeeds. The resolve step
    /// reports relay problems as an empty list rather than an exception, so a failed resolve just
    /// leaves a relay-only plan. If every route fails, the exception from the last route tried is
    /// rethrown.
    /// </summary>
    public async Task<ConnectResult> ConnectAsync(
        string relayHost,
        int relayPort,
        string targetAgentId,
        string token,
        string? connectionId,
        string launchMode,
        bool deferSessionOpen,
        IProgress<string>? status,
        CancellationToken ct)
    {
        var plan = await BuildEndpointPlanAsync(relayHost, relayPort, targetAgentId, token, connectionId, ct).ConfigureAwait(false);
        _logger.LogInformation(
            "Endpoint plan: count={Count}, routes=[{Routes}]",
            plan.Count,
            string.Join(", ", plan.Select(x => $"{(x.IsDirect ? "direct" : "relay")}:{x.Host}:{x.Port}")));

        Exception? lastError = null;
        // The plan always holds at least one entry because BuildEndpointPlanAsync adds the relay.
        // So when every route fails, lastError has been set by the time the loop ends.
        foreach (var endpoint in plan)
        {
            try
            {
                _logger.LogInformation(
                    "Trying route {Route} via {Host}:{Port}",
                    endpoint.IsDirect ? "direct" : "relay",
                    endpoint.Host,
                    endpoint.Port);
                status?.Report("Подключаемся…");
                return await ConnectToEndpointAsync(
                        endpoint,
                        relayHost,
                        relayPort,
                        targetAgentId,
                        token,
                        connectionId,
                        launchMode,
                        deferSessionOpen,
                        status,
                        ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The filter separates caller cancellation from a route's own timeout.
                // ConnectToEndpointAsync cancels a linked source on timeout, which raises
                // OperationCanceledException while ct is still unset. That case lands in the
                // general catch below, and the next route is tried.
                throw;
            }
            catch (Exception ex)
            {
                // Only the latest failure is kept; errors from earlier routes survive only in the
                // warning log.
                lastError = ex;
                _logger.LogWarning(
                    ex,
                    "Route {Route} ({Host}:{Port}) failed, trying next.",
                    endpoint.IsDirect ? "direct" : "relay",
                    endpoint.Host,
                    endpoint.Port);
            }
        }

        _logger.LogWarning(
            "All routes failed. directTried={DirectTried}, relayTried={RelayTried}, lastError={LastError}",
            plan.Count(x => x.IsDirect),
            plan.Count(x => !x.IsDirect),
            lastError?.GetType().Name ?? "<none>");
        if (lastError != null)
        {
            // Rethrowing the stored exception object with throw restarts its stack trace at this
            // line.
            throw lastError;
        }

        throw new InvalidOperationException("Не удалось установить соединение ни по прямому LAN-маршруту, ни через relay.");
    }

    /// <summary>
    /// Connects, wraps the socket in relay TLS on relay routes, sends one ViewerRequest frame and
    /// reads one reply frame. On success the socket and stream move into the ConnectResult and
    /// become the caller's to dispose. On any exception the finally block disposes them.
    /// </summary>
    internal async Task<ConnectResult> ConnectToEndpointAsync(
        ConnectionEndpoint endpoint,
        string relayHost,
        int relayPort,
        string targetAgentId,
        string token,
        string? connectionId,
        string launchMode,
        bool deferSessionOpen,
        IProgress<string>? status,
        CancellationToken ct)
    {
        var tcp = new TcpClient();
        Stream? ownedStream = null;
        var transferred = false;
        var started = Stopwatch.StartNew();
        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers TCP connect, TLS, the request write and the reply read, since
        // handshakeToken is passed to each of them. Direct routes use DirectConnectTimeoutMs with
        // a 500 ms floor, so a setting of 200 gives 500 ms and 3000 gives 3000 ms. Relay routes
        // always get 60 seconds.
        connectCts.CancelAfter(
            endpoint.IsDirect
                ? TimeSpan.FromMilliseconds(Math.Max(500, _networkOptions.DirectConnectTimeoutMs))
                : TimeSpan.FromSeconds(60));
        try
        {
            var handshakeToken = connectCts.Token;
            try
            {
                await tcp.ConnectAsync(endpoint.Host, endpoint.Port, handshakeToken).ConfigureAwait(false);
            }
            catch
            {
                tcp.Dispose();
                throw;
            }

            try
            {
                FrameIo.ConfigureSocketLowLatency(tcp.Client);
            }
            catch
            {
                tcp.Dispose();
                throw;
            }

            Stream stream;
            try
            {
                // Direct routes use the plain NetworkStream without TLS; only relay routes go
                // through RelayTls.
                stream = endpoint.IsDirect
                    ? tcp.GetStream()
                    : await RelayTls.AuthenticateClientAsync(
                        tcp,
                        _networkOptions.RelayTlsServerName,
                        _networkOptions.RelayTlsEnabled,
                        handshakeToken).ConfigureAwait(false);
            }
            catch
            {
                tcp.Dispose();
                throw;
            }

            // From here on, the finally block disposes the stream as well as the client if the
            // handshake does not complete.
            ownedStream = stream;

            var req = new ViewerRequestPayload
            {
                TargetAgentId = targetAgentId,
                Token = token,
                ConnectionId = connectionId ?? "",
                ViewerMachineName = _viewerMachineName,
                ViewerUserName = _viewerUserName,
                ClientVersion = _clientVersion,
                ClientKind = "viewer",
                ClientOs = _clientOs,
                ResolveOnly = false,
                DeferSessionOpen = deferSessionOpen,
                LaunchMode = launchMode
            };
            // Capture capabilities and the 2560 long-edge cap are sent only when all three hold:
            // the route is direct, session open is deferred, and the launch mode equals capture in
            // any letter case. Relay routes and other modes send none of these fields.
            if (endpoint.IsDirect
                && deferSessionOpen
                && string.Equals(launchMode, "capture", StringComparison.OrdinalIgnoreCase))
            {
                req.CaptureCapabilities =
                [
                    "h264",
                    "backpressure",
                    "low-latency",
                    "h264-hw",
                    "opus-audio"
                ];
                req.CaptureMaxLongEdge = 2560;
            }

            // WebRTC RDP fields go only over the relay. They also require launchMode to be exactly
            // lower-case rdp, since this check uses ordinal == rather than the case-insensitive
            // compare above. The generated ticket is also returned unchanged in ConnectResult.
            if (!endpoint.IsDirect
                && launchMode == "rdp"
                && _networkOptions.RdpWebRtcEnabled)
            {
                req.RdpWebrtcCapabilities = ["rdp-switchable-stream-v2"];
                req.RdpWebrtcSignalingTicket = "rdp-v2-" + ZenroTec.Protocol.Capture.WebrtcSignalingTicket
                    .Create();
            }

            var reqBytes = HandshakeSerialization.ToUtf8Json(req);

            await FrameIo.WriteFrameAsync(stream, MessageType.ViewerRequest, Guid.Empty, reqBytes, handshakeToken).ConfigureAwait(false);

            var respOpt = await FrameIo.ReadFrameOwnedAsync(stream, handshakeToken).ConfigureAwait(false);
            // A null result means the stream ended before a full frame arrived, and it counts as a
            // failure of this route.
            if (respOpt is null)
            {
                throw new IOException("Endpoint closed connection before response.");
            }

            // The lease owns the frame's buffer, so the payload is parsed only inside this block;
            // the buffer is released on return or throw.
            using (var lease = respOpt.Value.Owner)
            {
                var frame = respOpt.Value.Frame;
                if (frame.MessageType == MessageType.Error)
                {
                    // An Error reply becomes a TunnelConnectionException carrying the server code
                    // and a message from ViewerErrorMessages. ConnectAsync still catches it and
                    // moves on to the next route.
                    var err = HandshakeSerialization.FromUtf8Json<ErrorPayload>(frame.Payload);
                    throw new TunnelConnectionException(
                        errorCode: err?.Code,
                        message: ViewerErrorMessages.Map(err));
                }

                if (frame.MessageType != MessageType.SessionOpened)
                {
                    throw new InvalidOperationException($"Expected SessionOpened, got {frame.MessageType}.");
                }

                var opened = HandshakeSerialization.FromUtf8Json<SessionOpenedPayload>(frame.Payload);
                var rdpWebrtcNegotiated = opened?.RdpWebrtcNegotiated == true;
                if (opened?.SessionId is null)
                {
                    throw new InvalidOperationException("Empty sessionId in SessionOpened.");
                }

                // Tries the 32-digit hex form first, then any format Guid.TryParse accepts, such
                // as the hyphenated form.
                if (!Guid.TryParseExact(opened.SessionId, "N", out var sid) &&
                    !Guid.TryParse(opened.SessionId, out sid))
                {
                    throw new InvalidOperationException("Invalid sessionId in SessionOpened.");
                }

                var routeLabel = endpoint.IsDirect
                    ? $"direct:{endpoint.Host}:{endpoint.Port}"
                    : $"relay:{endpoint.Host}:{endpoint.Port}";
                _logger.LogInformation("Session established: {SessionId}, route={Route}", sid, routeLabel);
                status?.Report(endpoint.IsDirect ? "Подключено по локальной сети." : "Подключено через relay.");
                _logger.LogInformation(
                    "Connection handshake completed: session={SessionId}, route={Route}, durationMs={DurationMs}",
                    sid,
                    routeLabel,
                    started.ElapsedMilliseconds);
                // Set only after every check has passed, so the finally block leaves the returned
                // socket and stream open.
                transferred = true;
                return new ConnectResult(
                    tcp,
                    stream,
                    sid,
                    endpoint.IsDirect,
                    routeLabel,
                    rdpWebrtcNegotiated,
                    req.RdpWebrtcSignalingTicket);
            }
        }
        finally
        {
            if (!transferred)
            {
                ownedStream?.Dispose();
                tcp.Dispose();
            }
        }
    }

    /// <summary>
    /// Direct endpoints come first in resolve order, then the relay. Duplicates are removed by
    /// host:port text with a case-sensitive key, keeping the first. So a direct entry matching the
    /// relay's host and port stays marked direct, and the relay entry is dropped.
    /// </summary>
    private async Task<IReadOnlyList<ConnectionEndpoint>> BuildEndpointPlanAsync(
        string relayHost,
        int relayPort,
        string targetAgentId,
        string token,
        string? connectionId,
        CancellationToken ct)
    {
        var plan = new List<ConnectionEndpoint>();
        var direct = await ResolveDirectEndpointsAsync(relayHost, relayPort, targetAgentId, token, connectionId, ct)
            .ConfigureAwait(false);

        plan.AddRange(direct);
        plan.Add(new ConnectionEndpoint(relayHost, relayPort, IsDirect: false));

        var deduped = plan.DistinctBy(x => $"{x.Host}:{x.Port}").ToArray();
        if (direct.Count == 0)
        {
            _logger.LogWarning("No direct endpoints available from relay resolve. Viewer will use relay route only.");
        }

        return deduped;
    }

    /// <summary>
    /// Makes its own short TLS connection to the relay with ResolveOnly set and reads the direct
    /// endpoints from the SessionOpened reply. It returns an empty list on a closed stream, an
    /// Error or unexpected reply, a timeout, or any other failure. Only caller cancellation escapes
    /// as an exception, and the connection is disposed on return.
    /// </summary>
    internal async Task<IReadOnlyList<ConnectionEndpoint>> ResolveDirectEndpointsAsync(
        string relayHost,
        int relayPort,
        string targetAgentId,
        string token,
        string? connectionId,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "Requesting direct endpoints: relay={Host}:{Port}, targetAgentId={TargetAgentId}",
            relayHost,
            relayPort,
            targetAgentId);
        using var tcp = new TcpClient();
        using var resolveCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // DirectResolveTimeoutMs is used as given, with no floor like the one on direct connects.
        resolveCts.CancelAfter(TimeSpan.FromMilliseconds(_networkOptions.DirectResolveTimeoutMs));
        try
        {
            await tcp.ConnectAsync(relayHost, relayPort, resolveCts.Token).ConfigureAwait(false);
            FrameIo.ConfigureSocketLowLatency(tcp.Client);
            var stream = await RelayTls.AuthenticateClientAsync(
                tcp,
                _networkOptions.RelayTlsServerName,
                _networkOptions.RelayTlsEnabled,
                resolveCts.Token).ConfigureAwait(false);
            var req = new ViewerRequestPayload
            {
                TargetAgentId = targetAgentId,
                Token = token,
                ConnectionId = connectionId ?? "",
                ResolveOnly = true,
                ViewerMachineName = _viewerMachineName,
                ViewerUserName = _viewerUserName,
                ClientVersion = _clientVersion,
                ClientKind = "viewer",
                ClientOs = _clientOs
            };
            var reqBytes = HandshakeSerialization.ToUtf8Json(req);

            await FrameIo.WriteFrameAsync(stream, MessageType.ViewerRequest, Guid.Empty, reqBytes, resolveCts.Token)
                .ConfigureAwait(false);
            var respOpt = await FrameIo.ReadFrameOwnedAsync(stream, resolveCts.Token).ConfigureAwait(false);
            if (respOpt is null)
            {
                _logger.LogWarning("Direct resolve failed: relay closed without response.");
                return [];
            }

            using var lease = respOpt.Value.Owner;
            var frame = respOpt.Value.Frame;
            if (frame.MessageType == MessageType.Error)
            {
                var err = HandshakeSerialization.FromUtf8Json<ErrorPayload>(frame.Payload);
                _logger.LogWarning(
                    "Direct resolve denied: code={Code}, message={Message}",
                    err?.Code ?? "<none>",
                    err?.Message ?? "<none>");
                return [];
            }

            if (frame.MessageType != MessageType.SessionOpened)
            {
                _logger.LogWarning("Direct resolve failed: unexpected frame type {Type}.", frame.MessageType);
                return [];
            }

            var opened = HandshakeSerialization.FromUtf8Json<SessionOpenedPayload>(frame.Payload);
            // Entries with a blank host or a port outside 1 to 65535 are dropped, so port 0 or
            // 70000 is skipped. Hosts are trimmed, and a missing list yields no endpoints.
            var endpoints = (opened?.DirectEndpoints ?? [])
                .Where(x => !string.IsNullOrWhiteSpace(x.Host) && x.Port is > 0 and < 65536)
                .Select(x => new ConnectionEndpoint(x.Host.Trim(), x.Port, IsDirect: true))
                .ToArray();
            _logger.LogInformation(
                "Direct endpoints resolved: count={Count}, endpoints=[{Endpoints}]",
                endpoints.Length,
                string.Join(", ", endpoints.Select(x => $"{x.Host}:{x.Port}")));
            return endpoints;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached when the linked timeout fired while ct was still unset. An
            // OperationCanceledException caused by caller cancellation matches neither catch and
            // propagates.
            _logger.LogWarning("Direct resolve timed out after {TimeoutMs} ms.", _networkOptions.DirectResolveTimeoutMs);
            return [];
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Failed to resolve direct endpoints.");
            return [];
        }
    }
    /// <summary>
    /// Value record used as a plan entry; the plan's dedup key uses Host and Port only and ignores
    /// IsDirect.
    /// </summary>
    internal sealed record ConnectionEndpoint(string Host, int Port, bool IsDirect);
}
