// Stand-in for the maker's relay (TCP 17890): built on 005's framing (FrameIo, WireFrame, MessageType) and
// payloads. An agent keeps one control connection and registers with its enrollment proof; each viewer
// session is its own connection. The relay checks the viewer's request against the registered agent, asks the
// agent to open the session, and then forwards every frame unchanged by session id. When one side drops, the
// other side gets CloseSession. TLS as 005 RelayTls does it when a certificate is configured.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.StandIn.Server;

public sealed class RelayServer(StandInState state, X509Certificate2? certificate, ILogger<RelayServer> logger) : BackgroundService
{
    private static readonly TimeSpan FirstFrameTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan AgentAnswerTimeout = TimeSpan.FromSeconds(55);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var listener = new TcpListener(IPAddress.Parse(state.Options.Bind), state.Options.RelayPort);
        listener.Start();
        logger.LogInformation("Relay listening on {Bind}:{Port} ({Mode})", state.Options.Bind, state.Options.RelayPort, certificate is null ? "plain TCP" : "TLS");
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var tcp = await listener.AcceptTcpClientAsync(stoppingToken).ConfigureAwait(false);
                _ = Task.Run(() => HandleConnectionAsync(tcp, stoppingToken), CancellationToken.None);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            listener.Stop();
        }
    }

    private async Task HandleConnectionAsync(TcpClient tcp, CancellationToken ct)
    {
        Stream? stream = null;
        try
        {
            FrameIo.ConfigureSocketLowLatency(tcp.Client);
            FrameIo.TryConfigureSocketKeepAlive(tcp.Client, 30, 10);
            using var firstCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            firstCts.CancelAfter(FirstFrameTimeout);
            stream = await RelayTls.AuthenticateServerAsync(tcp, certificate, firstCts.Token).ConfigureAwait(false);
            var first = await FrameIo.ReadFrameOwnedAsync(stream, firstCts.Token).ConfigureAwait(false);
            if (first is null)
                return;
            using (first.Value.Owner)
            {
                var frame = first.Value.Frame;
                switch (frame.MessageType)
                {
                    case MessageType.AgentRegister:
                        var register = HandshakeSerialization.FromUtf8Json<AgentRegisterPayload>(frame.Payload);
                        await RunAgentAsync(stream, register, ct).ConfigureAwait(false);
                        break;
                    case MessageType.ViewerRequest:
                        var request = HandshakeSerialization.FromUtf8Json<ViewerRequestPayload>(frame.Payload);
                        await RunViewerAsync(stream, request, ct).ConfigureAwait(false);
                        break;
                    default:
                        logger.LogWarning("Relay: first frame {Type} is neither AgentRegister nor ViewerRequest; closing", frame.MessageType);
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or OperationCanceledException or System.Security.Authentication.AuthenticationException or System.Text.Json.JsonException or ObjectDisposedException or SocketException)
        {
            logger.LogDebug(ex, "Relay connection ended");
        }
        finally
        {
            stream?.Dispose();
            tcp.Dispose();
        }
    }

    private async Task RunAgentAsync(Stream stream, AgentRegisterPayload? register, CancellationToken ct)
    {
        var agentId = register?.AgentId?.Trim() ?? "";
        if (register is null || !state.IsEnrolledAgent(agentId, register.Proof))
        {
            logger.LogWarning("Relay: agent registration refused for {AgentId}: bad enrollment proof", agentId);
            await WriteErrorAsync(stream, null, Guid.Empty, ViewerErrorCodes.Unauthorized, "Agent enrollment proof rejected.", ct).ConfigureAwait(false);
            return;
        }

        var link = new RelayAgentLink(agentId, stream, register);
        var record = state.Agent(agentId);
        RelayAgentLink? replaced;
        lock (record.Sync)
        {
            replaced = record.Link;
            record.Link = link;
            record.OfflineSinceUtc = null;
            record.MachineName = register.Client?.MachineName ?? record.MachineName;
        }
        if (replaced is not null)
        {
            logger.LogInformation("Relay: agent {AgentId} reconnected; ending the sessions of its previous connection", agentId);
            await EndAgentSessionsAsync(replaced).ConfigureAwait(false);
            replaced.Stream.Dispose();
        }

        await WriteAsync(stream, link.WriteLock, MessageType.AgentRegistered, Guid.Empty,
            HandshakeSerialization.ToUtf8Json(new AgentRegisteredPayload { Token = state.ViewerTokenFor(agentId) }), ct).ConfigureAwait(false);
        logger.LogInformation("Relay: agent {AgentId} registered ({Machine}, {Endpoints} direct endpoints)",
            agentId, register.Client?.MachineName ?? "?", link.DirectEndpoints().Length);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var read = await FrameIo.ReadFrameOwnedAsync(stream, ct).ConfigureAwait(false);
                if (read is null)
                    break;
                using (read.Value.Owner)
                    await OnAgentFrameAsync(link, read.Value.Frame, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            var current = false;
            lock (record.Sync)
            {
                if (ReferenceEquals(record.Link, link))
                {
                    record.Link = null;
                    record.OfflineSinceUtc = DateTimeOffset.UtcNow;
                    current = true;
                }
            }
            if (current)
                logger.LogInformation("Relay: agent {AgentId} went offline", agentId);
            await EndAgentSessionsAsync(link).ConfigureAwait(false);
        }
    }

    private async Task OnAgentFrameAsync(RelayAgentLink link, WireFrame frame, CancellationToken ct)
    {
        link.LastSeenUtc = DateTimeOffset.UtcNow;
        if (frame.SessionId == Guid.Empty && frame.MessageType == MessageType.Heartbeat)
        {
            // The agent's keep-alive on its control connection is answered, so the agent sees the relay alive.
            await WriteAsync(link.Stream, link.WriteLock, MessageType.Heartbeat, Guid.Empty, ReadOnlyMemory<byte>.Empty, ct).ConfigureAwait(false);
            return;
        }
        if (frame.SessionId == Guid.Empty || !state.Sessions.TryGetValue(frame.SessionId, out var session) || !ReferenceEquals(session.Agent, link))
            return; // frames of a session that is gone

        if (!session.Opened.Task.IsCompleted)
        {
            // The agent's answer to OpenSession.
            switch (frame.MessageType)
            {
                case MessageType.SessionOpened:
                    session.Opened.TrySetResult((HandshakeSerialization.FromUtf8Json<SessionOpenedPayload>(frame.Payload) ?? new SessionOpenedPayload(), null));
                    return;
                case MessageType.Error:
                    session.Opened.TrySetResult((null, HandshakeSerialization.FromUtf8Json<ErrorPayload>(frame.Payload) ?? new ErrorPayload { Code = ViewerErrorCodes.AgentError }));
                    return;
                case MessageType.CloseSession:
                    session.Opened.TrySetResult((null, new ErrorPayload { Code = ViewerErrorCodes.AgentCancelled, Message = "" }));
                    return;
            }
        }

        // A session the agent ends no longer counts, here or at the agent (told as when a leg drops), before the viewer hears of it.
        if (frame.MessageType == MessageType.CloseSession && state.Sessions.TryRemove(session.Id, out _))
            await FrameIo.TryWriteCloseSessionAsync(link.Stream, link.WriteLock, session.Id).ConfigureAwait(false);
        await session.ViewerOpened.Task.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await WriteAsync(session.ViewerStream, session.ViewerWriteLock, frame.MessageType, frame.SessionId, frame.Payload, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            session.Ended.Cancel();
        }

        if (frame.MessageType == MessageType.CloseSession)
            EndSession(session, "agent closed it");
    }

    private async Task RunViewerAsync(Stream stream, ViewerRequestPayload? request, CancellationToken ct)
    {
        var writeLock = new SemaphoreSlim(1, 1);
        var agentId = request?.TargetAgentId?.Trim() ?? "";
        var record = agentId.Length == 0 ? null : state.FindAgent(agentId);
        var link = record?.Link;

        if (request is null || !state.IsViewerToken(agentId, request.Token))
        {
            await WriteErrorAsync(stream, writeLock, Guid.Empty, ViewerErrorCodes.Unauthorized, "", ct).ConfigureAwait(false);
            return;
        }

        var connectionId = request.ConnectionId?.Trim() ?? "";
        if (connectionId.Length == 0 || (record is not null && IsRevoked(record, connectionId)))
        {
            await WriteErrorAsync(stream, writeLock, Guid.Empty, ViewerErrorCodes.Unauthorized, connectionId.Length == 0 ? "" : "Подключение отозвано на удалённом ПК.", ct).ConfigureAwait(false);
            return;
        }

        if (link is null)
        {
            await WriteErrorAsync(stream, writeLock, Guid.Empty, ViewerErrorCodes.AgentOffline, "", ct).ConfigureAwait(false);
            return;
        }

        if (request.ResolveOnly)
        {
            await WriteAsync(stream, writeLock, MessageType.SessionOpened, Guid.Empty,
                HandshakeSerialization.ToUtf8Json(new SessionOpenedPayload { DirectEndpoints = link.DirectEndpoints(state.Options.DirectEndpointHost) }), ct).ConfigureAwait(false);
            return;
        }

        var launchMode = string.IsNullOrWhiteSpace(request.LaunchMode) ? ViewerLaunchModes.Rdp : request.LaunchMode.Trim();
        var sessionId = Guid.NewGuid();
        var session = new RelaySession(sessionId, link, stream, launchMode);
        if (!TryAdmit(agentId, session))
        {
            await WriteErrorAsync(stream, writeLock, Guid.Empty, ViewerErrorCodes.PlanLimitReached, "", ct).ConfigureAwait(false);
            return;
        }

        try
        {
            var open = new OpenSessionPayload
            {
                Token = request.Token,
                SessionId = sessionId.ToString("N"),
                ParentSessionId = request.ParentSessionId,
                ConnectionId = connectionId,
                ViewerMachineName = request.ViewerMachineName ?? "",
                ViewerUserName = request.ViewerUserName ?? "",
                Mode = launchMode,
                CaptureMaxLongEdge = request.CaptureMaxLongEdge,
                CaptureCapabilities = request.CaptureCapabilities ?? [],
                WebrtcSignalingTicket = string.Equals(launchMode, ViewerLaunchModes.Capture, StringComparison.OrdinalIgnoreCase) ? WebrtcSignalingTicket.Create() : "",
                RdpWebrtcCapabilities = request.RdpWebrtcCapabilities ?? [],
                RdpWebrtcSignalingTicket = request.RdpWebrtcSignalingTicket ?? "",
            };
            try
            {
                await WriteAsync(link.Stream, link.WriteLock, MessageType.OpenSession, sessionId, HandshakeSerialization.ToUtf8Json(open), ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                await WriteErrorAsync(stream, writeLock, Guid.Empty, ViewerErrorCodes.AgentOffline, "", ct).ConfigureAwait(false);
                return;
            }

            (SessionOpenedPayload? Opened, ErrorPayload? Error) answer;
            using (var answerCts = CancellationTokenSource.CreateLinkedTokenSource(ct, session.Ended.Token))
            {
                answerCts.CancelAfter(AgentAnswerTimeout);
                try
                {
                    answer = await session.Opened.Task.WaitAsync(answerCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    answer = (null, new ErrorPayload { Code = session.Ended.IsCancellationRequested ? ViewerErrorCodes.AgentOffline : ViewerErrorCodes.AgentError, Message = "" });
                    await FrameIo.TryWriteCloseSessionAsync(link.Stream, link.WriteLock, sessionId).ConfigureAwait(false);
                }
            }

            if (answer.Opened is null)
            {
                logger.LogInformation("Relay: session {SessionId} to {AgentId} refused: {Code}", sessionId, agentId, answer.Error?.Code);
                await WriteErrorAsync(stream, writeLock, sessionId, answer.Error?.Code ?? ViewerErrorCodes.AgentError, answer.Error?.Message ?? "", ct).ConfigureAwait(false);
                return;
            }

            var opened = answer.Opened;
            opened.SessionId = sessionId.ToString("N");
            if (opened.DirectEndpoints is not { Length: > 0 })
                opened.DirectEndpoints = link.DirectEndpoints(state.Options.DirectEndpointHost);
            else if (!string.IsNullOrWhiteSpace(state.Options.DirectEndpointHost))
                opened.DirectEndpoints = opened.DirectEndpoints
                    .Select(endpoint => new DirectEndpointCandidate { Host = state.Options.DirectEndpointHost, Port = endpoint.Port })
                    .DistinctBy(endpoint => endpoint.Port)
                    .ToArray();
            await WriteAsync(stream, session.ViewerWriteLock, MessageType.SessionOpened, sessionId, HandshakeSerialization.ToUtf8Json(opened), ct).ConfigureAwait(false);
            session.ViewerOpened.TrySetResult();
            logger.LogInformation("Relay: session {SessionId} open ({Mode}) {Viewer} -> {AgentId}", sessionId, launchMode, request.ViewerMachineName, agentId);

            await PumpViewerAsync(session, ct).ConfigureAwait(false);
        }
        finally
        {
            if (state.Sessions.TryRemove(sessionId, out _))
            {
                // The viewer's side dropped first (or the open failed): the agent is told.
                await FrameIo.TryWriteCloseSessionAsync(link.Stream, link.WriteLock, sessionId).ConfigureAwait(false);
                logger.LogInformation("Relay: session {SessionId} ended by the viewer side", sessionId);
            }
            session.ViewerOpened.TrySetResult();
            session.Ended.Cancel();
        }
    }

    /// <summary>Viewer → agent: every frame of this session forwarded unchanged (Guid.Empty frames go under the session id).</summary>
    private async Task PumpViewerAsync(RelaySession session, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, session.Ended.Token);
        try
        {
            while (!linked.IsCancellationRequested)
            {
                var read = await FrameIo.ReadFrameOwnedAsync(session.ViewerStream, linked.Token).ConfigureAwait(false);
                if (read is null)
                    return;
                using (read.Value.Owner)
                {
                    var frame = read.Value.Frame;
                    if (frame.SessionId != session.Id && frame.SessionId != Guid.Empty)
                        continue;
                    await WriteAsync(session.Agent.Stream, session.Agent.WriteLock, frame.MessageType, session.Id, frame.Payload, linked.Token).ConfigureAwait(false);
                    if (frame.MessageType == MessageType.CloseSession)
                    {
                        state.Sessions.TryRemove(session.Id, out _);
                        return;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or ObjectDisposedException or OperationCanceledException)
        {
        }
    }

    private bool TryAdmit(string agentId, RelaySession session)
    {
        var entitlement = state.EntitlementFor(agentId);
        lock (state.Sessions)
        {
            if (!entitlement.IsUnlimitedConcurrency && ViewerLaunchModes.CountsTowardConcurrentSessionLimit(session.LaunchMode))
            {
                var active = state.Sessions.Values.Count(s => string.Equals(s.Agent.AgentId, agentId, StringComparison.OrdinalIgnoreCase)
                                                             && ViewerLaunchModes.CountsTowardConcurrentSessionLimit(s.LaunchMode));
                if (active >= entitlement.MaxConcurrentSessions)
                    return false;
            }
            return state.Sessions.TryAdd(session.Id, session);
        }
    }

    private static bool IsRevoked(AgentRecord record, string connectionId)
    {
        lock (record.Sync)
            return record.RevokedConnections.Contains(connectionId) && !record.Connections.ContainsKey(connectionId);
    }

    /// <summary>The agent's side is gone: every viewer of its sessions gets CloseSession and is disconnected.</summary>
    private async Task EndAgentSessionsAsync(RelayAgentLink link)
    {
        foreach (var session in state.Sessions.Values.Where(s => ReferenceEquals(s.Agent, link)).ToList())
        {
            if (!state.Sessions.TryRemove(session.Id, out _))
                continue;
            if (!session.Opened.Task.IsCompleted)
            {
                session.Opened.TrySetResult((null, new ErrorPayload { Code = ViewerErrorCodes.AgentOffline, Message = "" }));
                continue;
            }
            await FrameIo.TryWriteCloseSessionAsync(session.ViewerStream, session.ViewerWriteLock, session.Id).ConfigureAwait(false);
            EndSession(session, "agent connection dropped");
        }
    }

    private void EndSession(RelaySession session, string reason)
    {
        state.Sessions.TryRemove(session.Id, out _);
        session.Ended.Cancel();
        try
        {
            session.ViewerStream.Dispose();
        }
        catch (IOException)
        {
        }
        logger.LogInformation("Relay: session {SessionId} ended ({Reason})", session.Id, reason);
    }

    private static async Task WriteErrorAsync(Stream stream, SemaphoreSlim? writeLock, Guid sessionId, string code, string message, CancellationToken ct) =>
        await WriteAsync(stream, writeLock ?? new SemaphoreSlim(1, 1), MessageType.Error, sessionId,
            HandshakeSerialization.ToUtf8Json(new ErrorPayload { Code = code, Message = message }), ct).ConfigureAwait(false);

    private static async Task WriteAsync(Stream stream, SemaphoreSlim writeLock, MessageType type, Guid sessionId, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        await writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await FrameIo.WriteFrameAsync(stream, type, sessionId, payload, ct).ConfigureAwait(false);
        }
        finally
        {
            writeLock.Release();
        }
    }
}
