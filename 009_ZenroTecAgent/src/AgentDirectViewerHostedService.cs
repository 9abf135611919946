/*
 * Accepts viewer TCP connections on a fixed port and turns each one into a remote session: either
 * a capture-mode session or a raw byte bridge to the local RDP endpoint. ExecuteAsync runs the
 * accept loop and hands each socket to HandleClientAsync on its own task. HandleClientAsync reads
 * the first frame and checks it in order: request shape, target agent, connection access state,
 * relay validation, free-session cooldown and concurrent-session limit. It then picks a path by
 * launch mode. Both paths register a kick cancellation with the notifier so a session can be ended
 * from outside, and both report the session closed when they finish.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ZenroTec.Protocol;
using ZenroTec.Update;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ZenroTec.Agent;

/// <summary>
/// Each accepted client runs independently. The instance fields are shared by all of them,
/// including the entitlement client and the cooldown tracker, which records time-limit expiries per
/// agent id.
/// </summary>
public sealed class AgentDirectViewerHostedService : BackgroundService
{
    private const int DirectListenerPort = 17892;

    private readonly AgentOptions _options;
    private readonly IAgentConnectionNotifier _notifier;
    private readonly IAgentPlatformServices _platform;
    private readonly ILogger<AgentDirectViewerHostedService> _logger;
    private readonly IAgentRdpIdentityEnforcer _rdpIdentityEnforcer;

    /// <summary>
    /// A single static client is shared by every instance and every connection for relay validation
    /// calls. Its 5-second timeout makes a slow relay end the handshake with an exception rather
    /// than a hang.
    /// </summary>
    private static readonly HttpClient RelayApiClient = new() { Timeout = TimeSpan.FromSeconds(5) };

    private readonly AgentEntitlementClient _entitlementClient;
    private readonly FreeSessionCooldownTracker _freeSessionCooldown;
    /// <summary>
    /// Optional dependency that is only passed through to the capture-mode handler. It is null when
    /// the container does not supply it.
    /// </summary>
    private readonly ITerminalSessionLauncher? _terminalSessionLauncher;

    public AgentDirectViewerHostedService(
        IOptions<AgentOptions> options,
        IAgentConnectionNotifier notifier,
        IAgentPlatformServices platform,
        IAgentRdpIdentityEnforcer rdpIdentityEnforcer,
        ILogger<AgentDirectViewerHostedService> logger,
        ILoggerFactory loggerFactory,
        ITerminalSessionLauncher? terminalSessionLauncher = null)
    {
        _options = options.Value;
        _notifier = notifier;
        _platform = platform;
        _rdpIdentityEnforcer = rdpIdentityEnforcer;
        _logger = logger;
        _terminalSessionLauncher = terminalSessionLauncher;
        // The entitlement client and cooldown tracker are built here rather than injected, so each
        // service instance gets its own copies. The cooldown window comes from the options.
        _entitlementClient = new AgentEntitlementClient(_options, loggerFactory.CreateLogger<AgentEntitlementClient>());
        _freeSessionCooldown = new FreeSessionCooldownTracker(_options.BillingFreeSessionCooldownMinutes);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The listener binds to every interface. If Start fails, for example because the port is
        // in use, the service logs a warning and returns, leaving the host running without a
        // direct listener.
        using var listener = new TcpListener(IPAddress.Any, DirectListenerPort);
        try
        {
            listener.Start();
            _logger.LogInformation("Direct Viewer listener started on 0.0.0.0:{Port}", DirectListenerPort);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cannot start direct listener on port {Port}", DirectListenerPort);
            return;
        }

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Accepting honours the stopping token. Shutdown therefore surfaces as an
                // OperationCanceledException, which the filtered catch below swallows.
                var client = await listener.AcceptTcpClientAsync(stoppingToken).ConfigureAwait(false);
                FrameIo.ConfigureSocketLowLatency(client.Client);
                // Each client is handled fire-and-forget. CancellationToken.None makes Task.Run
                // always schedule the handler, and the handler owns and disposes the TcpClient.
                // Handler faults stay inside HandleClientAsync and never reach this loop.
                _ = Task.Run(() => HandleClientAsync(client, stoppingToken), CancellationToken.None);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Direct listener loop failed.");
        }
        finally
        {
            listener.Stop();
            _logger.LogInformation("Direct Viewer listener stopped.");
        }
    }

    /// <summary>
    /// The first frame decides what the connection is. Every rejection sends a single Error frame
    /// and returns, and the using on the client then closes the socket.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, CancellationToken stoppingToken)
    {
        using var remoteClient = client;
        var viewerStream = remoteClient.GetStream();
        var agentId = _platform.GetAgentId();
        var sessionId = Guid.NewGuid();
        // These start empty rather than null, so the notifier calls further down always receive
        // strings, even when the viewer omits its machine or user name.
        var connectionId = "";
        var viewerMachineName = "";
        var viewerUserName = "";
        // Set to true only once a session path has started. The outer finally uses it to decide
        // whether to call EndWatch and SessionClosed, so rejected handshakes never reach the
        // notifier's close path.
        var registeredSession = false;

        try
        {
            var nextFrame = await FrameIo.ReadFrameOwnedAsync(viewerStream, stoppingToken).ConfigureAwait(false);
            // A null result means the viewer closed the connection before sending a complete
            // frame.
            if (nextFrame is null)
                return;

            var (frame, owner) = nextFrame.Value;
            AgentEntitlement? entitlement = null;
            ViewerRequestPayload? request = null;
            try
            {
                // A lane-attach frame hands the open stream to SessionLaneRegistry instead of
                // starting a new session. This method returns once AcceptAsync completes, and the
                // socket is then disposed.
                if (frame.MessageType == MessageType.SessionLaneAttach)
                {
                    await SessionLaneRegistry
                        .AcceptAsync(viewerStream, frame, stoppingToken)
                        .ConfigureAwait(false);
                    return;
                }

                if (frame.MessageType != MessageType.ViewerRequest)
                {
                    await SendErrorAsync(viewerStream, sessionId, "invalid_request", "ViewerRequest expected.", stoppingToken).ConfigureAwait(false);
                    return;
                }

                request = HandshakeSerialization.FromUtf8Json<ViewerRequestPayload>(frame.Payload);
                // All three fields must contain non-whitespace text. A payload that fails to
                // deserialize to an object yields null and gets the same invalid_request reply.
                if (request is null ||
                    string.IsNullOrWhiteSpace(request.TargetAgentId) ||
                    string.IsNullOrWhiteSpace(request.Token) ||
                    string.IsNullOrWhiteSpace(request.ConnectionId))
                {
                    await SendErrorAsync(viewerStream, sessionId, "invalid_request", "TargetAgentId, token and connectionId are required.", stoppingToken).ConfigureAwait(false);
                    return;
                }

                // The target id is trimmed and compared case-insensitively with this machine's
                // agent id. For example, " ABC " matches "abc".
                if (!string.Equals(request.TargetAgentId.Trim(), agentId, StringComparison.OrdinalIgnoreCase))
                {
                    await SendErrorAsync(viewerStream, sessionId, "unauthorized", "Target agent mismatch.", stoppingToken).ConfigureAwait(false);
                    return;
                }

                connectionId = request.ConnectionId.Trim();
                viewerMachineName = request.ViewerMachineName?.Trim() ?? "";
                viewerUserName = request.ViewerUserName?.Trim() ?? "";

                // A well-known account cloud connection id is registered with the notifier before
                // the access-state lookup below.
                if (AccountCloudConnection.IsWellKnown(connectionId))
                    _notifier.EnsureAccountCloudConnectionRegistered();

                var accessState = _notifier.GetConnectionAccessState(connectionId);
                if (accessState != AgentConnectionAccessState.Allowed)
                {
                    // Each non-Allowed state maps to a stable error code plus a localized message.
                    // Any state not listed falls back to connection_denied.
                    var (accessCode, accessMessage) = accessState switch
                    {
                        AgentConnectionAccessState.MissingConnectionId => ("connection_id_missing", "Подключение не содержит ConnectionId."),
                        AgentConnectionAccessState.UnknownConnection => ("connection_unknown", "Это подключение не зарегистрировано на Agent."),
                        AgentConnectionAccessState.Revoked => ("connection_revoked", "Доступ по этому подключению отозван."),
                        _ => ("connection_denied", "Подключение по этому коду запрещено.")
                    };
                    await SendErrorAsync(viewerStream, sessionId, accessCode, accessMessage, stoppingToken).ConfigureAwait(false);
                    return;
                }

                // Relay validation runs only after the local access check passes. A network
                // failure or timeout throws, is caught by the outer catch and logged at debug
                // level, and the viewer receives no Error frame.
                var relayValidation = await ValidateWithRelayAsync(
                    agentId,
                    request.TargetAgentId.Trim(),
                    request.Token.Trim(),
                    connectionId,
                    viewerMachineName,
                    viewerUserName,
                    stoppingToken).ConfigureAwait(false);

                if (!relayValidation.Ok)
                {
                    await SendErrorAsync(viewerStream, sessionId, relayValidation.ErrorCode, relayValidation.Message, stoppingToken).ConfigureAwait(false);
                    return;
                }

                // The entitlement is fetched once per handshake and reused for the cooldown check,
                // the concurrency check and the duration limits of whichever session path follows.
                entitlement = await _entitlementClient.GetForAgentAsync(agentId, stoppingToken).ConfigureAwait(false);

                var cooldownError = _freeSessionCooldown.TryBuildAdmissionError(agentId, entitlement);
                if (cooldownError is not null)
                {
                    // Fallback code and message are used when the tracker's error leaves either
                    // field null.
                    await SendErrorAsync(
                        viewerStream,
                        sessionId,
                        cooldownError.Code ?? "free_session_cooldown",
                        cooldownError.Message ?? FreeSessionCooldown.BuildCooldownMessage(5),
                        stoppingToken).ConfigureAwait(false);
                    return;
                }

                // Only launch modes that count toward the limit are checked. For example, with
                // MaxConcurrentSessions of 2 and two active sessions, 2 >= 2 rejects the request,
                // while unlimited-concurrency plans skip the count entirely.
                if (ViewerLaunchModes.CountsTowardConcurrentSessionLimit(request.LaunchMode) &&
                    !entitlement.IsUnlimitedConcurrency &&
                    _notifier.GetActiveSessionCount() >= entitlement.MaxConcurrentSessions)
                {
                    await SendErrorAsync(viewerStream, sessionId, "plan_limit_reached", "Достигнут лимит одновременных сессий текущего плана.", stoppingToken).ConfigureAwait(false);
                    return;
                }
            }
            finally
            {
                // Returns the pooled frame buffer. frame.Payload must not be read after this
                // point, which is why the request is deserialized inside the try.
                owner?.Dispose();
            }

            // A missing launch mode means RDP. Every other mode (capture, files, terminal,
            // terminal_standalone, taskmanager) is a capture-mode session; the viewer's
            // standalone terminal connects with its own mode and must not reach the RDP bridge.
            var mode = (request!.LaunchMode ?? "rdp").Trim().ToLowerInvariant();
            // A launch mode that is whitespace only trims to an empty string. That fails the
            // length test and so takes the RDP path, the same as a missing mode.
            if (mode.Length > 0 && mode != ViewerLaunchModes.Rdp)
            {
                // Set before the capture handler runs, so the finally reports the session closed
                // even if the handler throws partway through.
                registeredSession = true;
                using var captureSessionCts = new CancellationTokenSource();
                // The notifier can cancel this source to kick the session. Linking it with the
                // stopping token below ends the capture handler on either a kick or a service
                // shutdown.
                _notifier.RegisterSessionKickCancellation(sessionId, captureSessionCts);
                try
                {
                    using var captureLinkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                        stoppingToken,
                        captureSessionCts.Token);
                    // A null entitlement or an unlimited-duration plan yields TimeSpan.Zero,
                    // meaning no limit. Otherwise the limit is at least one minute: a plan value
                    // of 0 becomes 1 minute, and 30 becomes 30 minutes.
                    var captureLimit = entitlement is { IsUnlimitedDuration: false }
                        ? TimeSpan.FromMinutes(Math.Max(1, entitlement.MaxSessionDurationMinutes))
                        : TimeSpan.Zero;
                    var captureOpenedUtc = DateTimeOffset.UtcNow;
                    await DirectCaptureSessionHandler.RunAsync(
                        viewerStream,
                        sessionId,
                        request,
                        _notifier,
                        _logger,
                        entitlement,
                        captureLimit,
                        captureOpenedUtc,
                        _options.BillingSessionWarningMinutesBeforeEnd,
                        _options,
                        _platform,
                        captureLinkedCts.Token,
                        _terminalSessionLauncher).ConfigureAwait(false);
                }
                finally
                {
                    // Unregistered in a finally so a finished or failed session cannot be kicked
                    // through a stale entry.
                    _notifier.UnregisterSessionKickCancellation(sessionId);
                }
                return;
            }

            using var remote = new TcpClient();
            try
            {
                // The local RDP host and port come from the platform service, which receives the
                // options. Any connect failure becomes an rdp_unavailable error for the viewer.
                await remote.ConnectAsync(
                        _platform.GetRdpHost(_options),
                        _platform.GetRdpPort(_options),
                        stoppingToken)
                    .ConfigureAwait(false);
                FrameIo.ConfigureSocketLowLatency(remote.Client);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Cannot connect to local RDP for direct session.");
                await SendErrorAsync(viewerStream, sessionId, "rdp_unavailable", "Agent cannot open local RDP endpoint.", stoppingToken).ConfigureAwait(false);
                return;
            }

            // The session id is sent in "N" format, 32 hex digits with no hyphens. SessionOpened
            // is written only after the local RDP connection succeeds, so the viewer never sees an
            // opened session that has no backend.
            var openedPayload = HandshakeSerialization.ToUtf8Json(new SessionOpenedPayload
            {
                SessionId = sessionId.ToString("N")
            });
            await FrameIo.WriteFrameAsync(
                    viewerStream,
                    MessageType.SessionOpened,
                    sessionId,
                    openedPayload,
                    stoppingToken)
                .ConfigureAwait(false);

            _notifier.SessionOpened(sessionId, connectionId, viewerMachineName, viewerUserName, 0);
            // Identity watching starts per session and is paired with EndWatch in the outer
            // finally.
            _rdpIdentityEnforcer.BeginWatch(sessionId, connectionId);
            // Set only after SessionOpened and BeginWatch have both run, so the close calls in the
            // finally always match an open.
            registeredSession = true;

            using var rdpSessionCts = new CancellationTokenSource();
            _notifier.RegisterSessionKickCancellation(sessionId, rdpSessionCts);
            try
            {
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                    stoppingToken,
                    rdpSessionCts.Token);
                // Same duration rule as the capture path. Zero tells the bridge to start no limit
                // timer and no warning scheduler.
                var sessionLimit = entitlement is { IsUnlimitedDuration: false }
                    ? TimeSpan.FromMinutes(Math.Max(1, entitlement.MaxSessionDurationMinutes))
                    : TimeSpan.Zero;
                var sessionOpenedUtc = DateTimeOffset.UtcNow;
                await BridgeDirectSessionAsync(
                        viewerStream,
                        remote.GetStream(),
                        sessionId,
                        _notifier,
                        sessionLimit,
                        sessionOpenedUtc,
                        _options.BillingSessionWarningMinutesBeforeEnd,
                        linkedCts.Token)
                    .ConfigureAwait(false);
            }
            finally
            {
                _notifier.UnregisterSessionKickCancellation(sessionId);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Direct viewer session failed.");
        }
        finally
        {
            // Runs on every exit path, including cancellation and exceptions, once a session was
            // registered.
            if (registeredSession)
            {
                _rdpIdentityEnforcer.EndWatch(sessionId);
                _notifier.SessionClosed(sessionId);
            }
        }
    }

    /// <summary>
    /// Runs two pumps, viewer frames to raw RDP bytes and RDP bytes to viewer frames, until either
    /// pump ends. It then stops both and sends a closing frame. writeLock serializes every write to
    /// the viewer stream across the RDP pump, time warnings and the final frames, so frames never
    /// interleave.
    /// </summary>
    private async Task BridgeDirectSessionAsync(
        Stream viewerStream,
        Stream rdpStream,
        Guid sessionId,
        IAgentConnectionNotifier notifier,
        TimeSpan sessionDurationLimit,
        DateTimeOffset sessionOpenedUtc,
        IReadOnlyList<int> sessionWarningMinutesBeforeEnd,
        CancellationToken parentToken)
    {
        using var writeLock = new SemaphoreSlim(1, 1);
        // Cancelled once either pump finishes. Through the linked token this stops the other pump.
        using var done = new CancellationTokenSource();

        if (sessionDurationLimit > TimeSpan.Zero)
        {
            // The warning scheduler is started without being awaited and is tied to parentToken
            // rather than the bridge's own linked token. Its notices go through the same write
            // lock as the data frames.
            _ = SessionDurationWarningScheduler.RunAsync(
                sessionOpenedUtc,
                sessionDurationLimit,
                sessionWarningMinutesBeforeEnd,
                async (int remaining, CancellationToken ct) =>
                {
                    await SendSessionNoticeAsync(viewerStream, sessionId, remaining, writeLock, ct)
                        .ConfigureAwait(false);
                },
                parentToken);
        }

        // This source cancels itself once the duration limit elapses. Linking it with the parent
        // and done tokens ends both pumps when time runs out.
        using var sessionLimitCts = sessionDurationLimit > TimeSpan.Zero
            ? new CancellationTokenSource(sessionDurationLimit)
            : null;
        using var linkedCts = sessionLimitCts is not null
            ? CancellationTokenSource.CreateLinkedTokenSource(
                parentToken,
                done.Token,
                sessionLimitCts.Token)
            : CancellationTokenSource.CreateLinkedTokenSource(parentToken, done.Token);
        var ct = linkedCts.Token;

        var viewerToRdp = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                var nextFrame = await FrameIo.ReadFrameOwnedAsync(viewerStream, ct).ConfigureAwait(false);
                if (nextFrame is null)
                    break;

                var (frame, owner) = nextFrame.Value;
                try
                {
                    switch (frame.MessageType)
                    {
                        case MessageType.Data:
                            // Data frames for any other session id are skipped. The continue still
                            // runs the finally, so the pooled buffer is returned.
                            if (frame.SessionId != sessionId)
                                continue;
                            // Flushing after each frame pushes the viewer's bytes to RDP
                            // immediately rather than buffering them.
                            await rdpStream.WriteAsync(frame.Payload, ct).ConfigureAwait(false);
                            await rdpStream.FlushAsync(ct).ConfigureAwait(false);
                            break;
                        // A close or error from the viewer ends this pump, and the finally below
                        // then sends the agent's own CloseSession.
                        case MessageType.CloseSession:
                        case MessageType.Error:
                            return;
                        case MessageType.Heartbeat:
                            // Heartbeats refresh the session with the notifier only when they
                            // carry this session's id.
                            if (frame.SessionId == sessionId)
                                notifier.SessionHeartbeat(sessionId);
                            break;
                        // Any other message type is treated as the end of the session.
                        default:
                            return;
                    }
                }
                finally
                {
                    owner?.Dispose();
                }
            }
        }, ct);

        var rdpToViewer = Task.Run(async () =>
        {
            // A single buffer is reused for every read. This is safe because each chunk is fully
            // written as a frame before the next read starts.
            var buffer = new byte[ProtocolConstants.StreamCopyBufferSize];
            while (!ct.IsCancellationRequested)
            {
                var read = await rdpStream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false);
                // A zero-byte read means the RDP server closed its side.
                if (read == 0)
                    break;

                await writeLock.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    await FrameIo.WriteFrameAsync(
                            viewerStream,
                            MessageType.Data,
                            sessionId,
                            buffer.AsMemory(0, read),
                            ct)
                        .ConfigureAwait(false);
                }
                finally
                {
                    writeLock.Release();
                }
            }
        }, ct);

        try
        {
            await Task.WhenAny(viewerToRdp, rdpToViewer).ConfigureAwait(false);
        }
        finally
        {
            // Computed before done.Cancel. It is true only when the duration timer fired while the
            // parent token is still live, which separates a time-limit expiry from a kick or a
            // shutdown, since both of those cancel parentToken.
            var limitReached = sessionLimitCts?.IsCancellationRequested == true
                && !parentToken.IsCancellationRequested;
            done.Cancel();
            // Both pumps are awaited before the final frames, so nothing else is still writing to
            // the viewer stream. Their cancellation exceptions are discarded.
            await AwaitQuietlyAsync(viewerToRdp).ConfigureAwait(false);
            await AwaitQuietlyAsync(rdpToViewer).ConfigureAwait(false);
            try
            {
                // The lock is taken with no token because the session tokens are already cancelled
                // at this point. The scheduler may still hold the lock while it finishes a notice.
                await writeLock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                try
                {
                    if (limitReached)
                    {
                        // Recording the expiry lets the cooldown tracker reject this agent's next
                        // admission while the cooldown window lasts.
                        _freeSessionCooldown.RecordTimeLimitReached(_platform.GetAgentId());
                        var errPayload = HandshakeSerialization.ToUtf8Json(new ErrorPayload
                        {
                            Code = "free_session_time_limit",
                            Message = "Free-сеанс завершен: превышен лимит 60 минут."
                        });
                        await FrameIo.WriteFrameAsync(
                                viewerStream,
                                MessageType.Error,
                                sessionId,
                                errPayload,
                                CancellationToken.None)
                            .ConfigureAwait(false);
                    }

                    // CloseSession is sent on every bridge exit, after any time-limit error frame.
                    await FrameIo.WriteFrameAsync(
                            viewerStream,
                            MessageType.CloseSession,
                            sessionId,
                            CancellationToken.None)
                        .ConfigureAwait(false);
                }
                finally
                {
                    writeLock.Release();
                }
            }
            catch
            {
            }
        }
    }

    private static async Task SendSessionNoticeAsync(
        Stream viewerStream,
        Guid sessionId,
        int remainingMinutes,
        SemaphoreSlim writeLock,
        CancellationToken ct)
    {
        // The payload is built before the lock is taken, so the lock is held only for the write
        // itself.
        var notice = SessionNoticeMessages.BuildTimeWarning(remainingMinutes);
        var payload = HandshakeSerialization.ToUtf8Json(notice);
        await writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await FrameIo.WriteFrameAsync(
                    viewerStream,
                    MessageType.SessionNotice,
                    sessionId,
                    payload,
                    ct)
                .ConfigureAwait(false);
        }
        finally
        {
            writeLock.Release();
        }
    }

    /// <summary>
    /// Awaits a pump only to observe its completion. Exceptions, usually cancellations, are
    /// discarded so shutdown can continue.
    /// </summary>
    private static async Task AwaitQuietlyAsync(Task task)
    {
        try { await task.ConfigureAwait(false); } catch { }
    }

    private static async Task<DirectConnectValidateResponse> ValidateWithRelayAsync(
        string agentId,
        string targetAgentId,
        string token,
        string connectionId,
        string viewerMachineName,
        string viewerUserName,
        CancellationToken ct)
    {
        // The proof is derived from the enrollment key and this agent's id, and is sent along with
        // the viewer's token for the relay to check.
        var proof = AgentEnrollmentProof.ComputeProof("<AGENT_ENROLLMENT_KEY>", agentId);
        var validateUrl = RelayWebAddress.BuildUrl(
            "control.example",
            443,
            "api/direct/validate");
        var payload = JsonSerializer.Serialize(new DirectConnectValidateRequest
        {
            AgentId = agentId,
            Proof = proof,
            TargetAgentId = targetAgentId,
            Token = token,
            ConnectionId = connectionId,
            ViewerMachineName = viewerMachineName,
            ViewerUserName = viewerUserName
        }, ProtocolJson.Options);

        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await RelayApiClient.PostAsync(validateUrl, content, ct).ConfigureAwait(false);
        // Any non-success HTTP status becomes relay_unavailable, and the response body is not
        // read.
        if (!response.IsSuccessStatusCode)
        {
            return new DirectConnectValidateResponse
            {
                Ok = false,
                ErrorCode = "relay_unavailable",
                Message = "Relay validation API is unavailable."
            };
        }

        var responseJson = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // A JSON null body becomes relay_invalid_response. Malformed JSON throws, so it ends the
        // handshake through the caller's catch instead.
        return JsonSerializer.Deserialize<DirectConnectValidateResponse>(responseJson, ProtocolJson.Options)
               ?? new DirectConnectValidateResponse
               {
                   Ok = false,
                   ErrorCode = "relay_invalid_response",
                   Message = "Relay returned invalid validation response."
               };
    }

    /// <summary>
    /// Writes one Error frame tagged with the given session id. Callers return right after it, so
    /// the socket closes immediately after the reply.
    /// </summary>
    private static async Task SendErrorAsync(
        Stream stream,
        Guid sessionId,
        string code,
        string message,
        CancellationToken ct)
    {
        var payload = HandshakeSerialization.ToUtf8Json(new ErrorPayload
        {
            Code = code,
            Message = message
        });
        await FrameIo.WriteFrameAsync(
                stream,
                MessageType.Error,
                sessionId,
                payload,
                ct)
            .ConfigureAwait(false);
    }
}
