using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ZenroTec.Agent;

/// <summary>
/// The agent's relay connection: one long-lived TCP (TLS) connection to the relay named by
/// <see cref="AgentOptions.RelayTlsServerName"/> on port 17890, registered with the enrollment
/// proof. The relay answers with the viewer token; then heartbeats keep it alive and each
/// OpenSession becomes an RDP tunnel to the local RDP endpoint, multiplexed by session id, or a
/// capture-mode session (screen view, files, terminal, tasks) run by the same handler as the direct port's.
/// A dropped connection is retried with <see cref="RelayReconnectBackoff"/>.
/// </summary>
public sealed class AgentHostedService : BackgroundService
{
    /// <summary>Relay port of every profile the agent writes (relay.example:17890).</summary>
    private const int RelayPort = 17890;

    /// <summary>The direct viewer listener's port (AgentDirectViewerHostedService).</summary>
    private const int DirectConnectPort = 17892;

    /// <summary>Same enrollment key placeholder the direct-port validation proves with.</summary>
    private const string EnrollmentKey = "<AGENT_ENROLLMENT_KEY>";

    private static readonly TimeSpan RegisterTimeout = TimeSpan.FromSeconds(30);

    private readonly AgentOptions _options;
    private readonly IAgentConnectionNotifier _notifier;
    private readonly IAgentPlatformServices _platform;
    private readonly IAgentTelemetryProvider _telemetry;
    private readonly IAgentRdpIdentityEnforcer _rdpIdentityEnforcer;
    private readonly ILogger<AgentHostedService> _logger;
    private readonly AgentEntitlementClient _entitlementClient;
    private readonly FreeSessionCooldownTracker _freeSessionCooldown;
    private readonly ITerminalSessionLauncher? _terminalSessionLauncher;

    /// <summary>Capture-mode sessions of the current relay connection, by session id.</summary>
    private readonly ConcurrentDictionary<Guid, RelayCaptureSession> _captureSessions = new();

    public AgentHostedService(
        IOptions<AgentOptions> options,
        IAgentConnectionNotifier notifier,
        IAgentPlatformServices platform,
        IAgentTelemetryProvider telemetry,
        IAgentRdpIdentityEnforcer rdpIdentityEnforcer,
        ILogger<AgentHostedService> logger,
        ILoggerFactory loggerFactory,
        ITerminalSessionLauncher? terminalSessionLauncher = null)
    {
        _terminalSessionLauncher = terminalSessionLauncher;
        _options = options.Value;
        _notifier = notifier;
        _platform = platform;
        _telemetry = telemetry;
        _rdpIdentityEnforcer = rdpIdentityEnforcer;
        _logger = logger;
        _entitlementClient = new AgentEntitlementClient(_options, loggerFactory.CreateLogger<AgentEntitlementClient>());
        _freeSessionCooldown = new FreeSessionCooldownTracker(_options.BillingFreeSessionCooldownMinutes);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var backoff = new RelayReconnectBackoff(_options.ReconnectMinMs, _options.ReconnectMaxMs);
        while (!stoppingToken.IsCancellationRequested)
        {
            var registered = false;
            try
            {
                registered = await RunConnectionAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Relay connection failed.");
            }

            _notifier.SetDisconnected();
            // A connection that got as far as registering counts as stable and resets the backoff.
            var delay = backoff.NextDelay(registered, Random.Shared.NextDouble());
            _logger.LogInformation("Reconnecting to relay in {Delay} ms.", (int)delay.TotalMilliseconds);
            try
            {
                await Task.Delay(delay, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Returns true when the relay accepted the registration.</summary>
    private async Task<bool> RunConnectionAsync(CancellationToken stoppingToken)
    {
        var agentId = _platform.GetAgentId();
        var relayHost = _options.RelayTlsServerName.Trim();
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(relayHost, RelayPort, stoppingToken).ConfigureAwait(false);
        FrameIo.ConfigureSocketLowLatency(tcp.Client);
        FrameIo.TryConfigureSocketKeepAlive(tcp.Client, Math.Max(1, _options.RelayTcpKeepAliveTimeSeconds), Math.Max(1, _options.RelayTcpKeepAliveIntervalSeconds));
        await using var stream = await RelayTls.AuthenticateClientAsync(tcp, relayHost, _options.RelayTlsEnabled, stoppingToken).ConfigureAwait(false);
        using var relayWrite = new SemaphoreSlim(1, 1);

        await FrameIo.WriteFrameAsync(stream, MessageType.AgentRegister, Guid.Empty, HandshakeSerialization.ToUtf8Json(BuildRegisterPayload(agentId, relayHost)), stoppingToken).ConfigureAwait(false);
        using (var registerCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
        {
            registerCts.CancelAfter(RegisterTimeout);
            var answer = await FrameIo.ReadFrameOwnedAsync(stream, registerCts.Token).ConfigureAwait(false)
                         ?? throw new IOException("Relay closed the connection during registration.");
            using (answer.Owner)
            {
                if (answer.Frame.MessageType == MessageType.Error)
                {
                    var error = HandshakeSerialization.FromUtf8Json<ErrorPayload>(answer.Frame.Payload);
                    _logger.LogError("Relay refused the agent registration: {Code} {Message}", error?.Code, error?.Message);
                    return false;
                }

                var registered = answer.Frame.MessageType == MessageType.AgentRegistered
                    ? HandshakeSerialization.FromUtf8Json<AgentRegisteredPayload>(answer.Frame.Payload)
                    : null;
                if (string.IsNullOrWhiteSpace(registered?.Token))
                    throw new InvalidDataException($"Relay answered {answer.Frame.MessageType} instead of AgentRegistered.");
                _notifier.SetRegistered(registered.Token);
            }
        }

        _logger.LogInformation("Registered at relay {Host}:{Port} as agent {AgentId}.", relayHost, RelayPort, agentId);

        using var connectionCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        var ct = connectionCts.Token;
        var multiplexer = new SessionMultiplexer(_logger, sessionId =>
        {
            _rdpIdentityEnforcer.EndWatch(sessionId);
            _notifier.SessionClosed(sessionId);
        });
        var lastFrameUtc = DateTimeOffset.UtcNow;
        var heartbeat = HeartbeatAsync(stream, relayWrite, () => lastFrameUtc, connectionCts);
        var kicks = KickAsync(multiplexer, ct);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var read = await FrameIo.ReadFrameOwnedAsync(stream, ct).ConfigureAwait(false);
                if (read is null)
                {
                    _logger.LogWarning("Relay closed the connection.");
                    break;
                }

                lastFrameUtc = DateTimeOffset.UtcNow;
                using (read.Value.Owner)
                {
                    await OnRelayFrameAsync(read.Value.Frame, multiplexer, stream, relayWrite, agentId, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested && !stoppingToken.IsCancellationRequested)
        {
            // The heartbeat watchdog gave up on a silent relay.
        }
        finally
        {
            connectionCts.Cancel();
            foreach (var capture in _captureSessions.Values)
                capture.Complete();
            await multiplexer.CloseAllAsync().ConfigureAwait(false);
            try { await Task.WhenAll(heartbeat, kicks).ConfigureAwait(false); } catch { }
        }

        return true;
    }

    private async Task OnRelayFrameAsync(WireFrame frame, SessionMultiplexer multiplexer, Stream stream, SemaphoreSlim relayWrite, string agentId, CancellationToken ct)
    {
        if (frame.SessionId != Guid.Empty && _captureSessions.TryGetValue(frame.SessionId, out var capture))
        {
            if (frame.MessageType == MessageType.CloseSession)
                capture.Complete();
            else
                await capture.PostAsync(frame.MessageType, frame.Payload, ct).ConfigureAwait(false);
            return;
        }

        switch (frame.MessageType)
        {
            case MessageType.OpenSession:
                var open = HandshakeSerialization.FromUtf8Json<OpenSessionPayload>(frame.Payload) ?? new OpenSessionPayload();
                var sessionId = frame.SessionId != Guid.Empty ? frame.SessionId : Guid.TryParse(open.SessionId, out var parsed) ? parsed : Guid.Empty;
                // Opening connects to local RDP; it runs beside the read loop so other sessions keep flowing.
                _ = Task.Run(() => OpenSessionAsync(sessionId, open, multiplexer, stream, relayWrite, agentId, ct), CancellationToken.None);
                break;
            case MessageType.Data:
                try
                {
                    await multiplexer.HandleDataAsync(frame.SessionId, frame.Payload, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A session that cannot take its data (local RDP gone, malformed switched chunk)
                    // ends alone; the relay connection carries the other sessions on.
                    _logger.LogWarning(ex, "Session {SessionId}: relay data could not be delivered; closing the session.", frame.SessionId);
                    await multiplexer.CloseSessionAsync(frame.SessionId).ConfigureAwait(false);
                }

                break;
            case MessageType.CloseSession:
                await multiplexer.CloseSessionAsync(frame.SessionId).ConfigureAwait(false);
                break;
            case MessageType.Heartbeat:
                if (frame.SessionId != Guid.Empty)
                    _notifier.SessionHeartbeat(frame.SessionId);
                break;
            case MessageType.WebrtcSignaling:
                var signaling = HandshakeSerialization.FromUtf8Json<WebrtcSignalingPayload>(frame.Payload);
                if (signaling is not null)
                    await multiplexer.HandleSignalingAsync(frame.SessionId, signaling, ct).ConfigureAwait(false);
                break;
            case MessageType.TransportProbe:
                await multiplexer.HandleProbeAsync(frame.SessionId, frame.Payload, ct).ConfigureAwait(false);
                break;
            case MessageType.Error:
                var error = HandshakeSerialization.FromUtf8Json<ErrorPayload>(frame.Payload);
                _logger.LogWarning("Relay error for {SessionId}: {Code} {Message}", frame.SessionId, error?.Code, error?.Message);
                break;
            default:
                _logger.LogDebug("Relay frame {Type} for {SessionId} ignored.", frame.MessageType, frame.SessionId);
                break;
        }
    }

    /// <summary>
    /// Admits the session like the direct port does (connection registry, free cooldown, plan
    /// concurrency), opens the local RDP tunnel and acknowledges with SessionOpened; a refusal goes
    /// back as Error. An RDP session then keeps the plan's time limit as on the direct port.
    /// </summary>
    private async Task OpenSessionAsync(Guid sessionId, OpenSessionPayload open, SessionMultiplexer multiplexer, Stream stream, SemaphoreSlim relayWrite, string agentId, CancellationToken ct)
    {
        try
        {
            if (sessionId == Guid.Empty)
                return;
            var connectionId = open.ConnectionId?.Trim() ?? "";
            var mode = string.IsNullOrWhiteSpace(open.Mode) ? ViewerLaunchModes.Rdp : open.Mode.Trim().ToLowerInvariant();
            if (AccountCloudConnection.IsWellKnown(connectionId))
                _notifier.EnsureAccountCloudConnectionRegistered();
            var accessState = _notifier.GetConnectionAccessState(connectionId);
            if (accessState != AgentConnectionAccessState.Allowed)
            {
                var (code, message) = accessState switch
                {
                    AgentConnectionAccessState.MissingConnectionId => ("connection_id_missing", "Подключение не содержит ConnectionId."),
                    AgentConnectionAccessState.UnknownConnection => ("connection_unknown", "Это подключение не зарегистрировано на Agent."),
                    AgentConnectionAccessState.Revoked => ("connection_revoked", "Доступ по этому подключению отозван."),
                    _ => ("connection_denied", "Подключение по этому коду запрещено.")
                };
                await SendErrorAsync(stream, relayWrite, sessionId, code, message, ct).ConfigureAwait(false);
                return;
            }

            var entitlement = await _entitlementClient.GetForAgentAsync(agentId, ct).ConfigureAwait(false);
            var cooldownError = _freeSessionCooldown.TryBuildAdmissionError(agentId, entitlement);
            if (cooldownError is not null)
            {
                await SendErrorAsync(stream, relayWrite, sessionId, cooldownError.Code, cooldownError.Message, ct).ConfigureAwait(false);
                return;
            }

            if (ViewerLaunchModes.CountsTowardConcurrentSessionLimit(mode) &&
                !entitlement.IsUnlimitedConcurrency && _notifier.GetActiveSessionCount() >= entitlement.MaxConcurrentSessions)
            {
                await SendErrorAsync(stream, relayWrite, sessionId, ViewerErrorCodes.PlanLimitReached, "Достигнут лимит одновременных сессий текущего плана.", ct).ConfigureAwait(false);
                return;
            }

            if (mode != ViewerLaunchModes.Rdp)
            {
                await RunCaptureSessionAsync(sessionId, open, stream, relayWrite, entitlement, ct).ConfigureAwait(false);
                return;
            }

            var ticket = string.IsNullOrWhiteSpace(open.RdpWebrtcSignalingTicket) ? null : open.RdpWebrtcSignalingTicket;
            if (!await multiplexer.OpenSessionAsync(sessionId, _platform.GetRdpHost(_options), _platform.GetRdpPort(_options), stream, relayWrite, ct, ticket).ConfigureAwait(false))
            {
                await SendErrorAsync(stream, relayWrite, sessionId, "rdp_unavailable", "Agent cannot open local RDP endpoint.", ct).ConfigureAwait(false);
                return;
            }

            var opened = HandshakeSerialization.ToUtf8Json(new SessionOpenedPayload
            {
                SessionId = sessionId.ToString("N"),
                RdpWebrtcNegotiated = ticket is not null
            });
            var live = await multiplexer.AcknowledgeAndStartAsync(
                sessionId,
                // Runs under the relay write lock the session already holds.
                () => FrameIo.WriteFrameAsync(stream, MessageType.SessionOpened, sessionId, opened, ct),
                () =>
                {
                    _notifier.SessionOpened(sessionId, connectionId, open.ViewerMachineName ?? "", open.ViewerUserName ?? "", open.CaptureTargetSessionId);
                    _rdpIdentityEnforcer.BeginWatch(sessionId, connectionId);
                },
                stream,
                relayWrite,
                ct).ConfigureAwait(false);
            if (live && !entitlement.IsUnlimitedDuration)
                await EndAtTimeLimitAsync(sessionId, agentId, TimeSpan.FromMinutes(Math.Max(1, entitlement.MaxSessionDurationMinutes)), multiplexer, stream, relayWrite, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Relay session {SessionId} could not be opened.", sessionId);
        }
    }

    /// <summary>
    /// The plan's time rules on a relayed RDP session, as the direct port keeps them: SessionNotice
    /// warnings before the end; at the limit Error <c>free_session_time_limit</c>, the close and the
    /// cooldown record that refuses the next sessions for a while. Returns once the session is closed.
    /// </summary>
    private async Task EndAtTimeLimitAsync(Guid sessionId, string agentId, TimeSpan limit, SessionMultiplexer multiplexer, Stream stream, SemaphoreSlim relayWrite, CancellationToken ct)
    {
        var closed = multiplexer.WhenClosedAsync(sessionId);
        using var running = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _ = SessionDurationWarningScheduler.RunAsync(
            DateTimeOffset.UtcNow,
            limit,
            _options.BillingSessionWarningMinutesBeforeEnd,
            async (remaining, token) =>
            {
                await relayWrite.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    await FrameIo.WriteFrameAsync(stream, MessageType.SessionNotice, sessionId, HandshakeSerialization.ToUtf8Json(SessionNoticeMessages.BuildTimeWarning(remaining)), token).ConfigureAwait(false);
                }
                finally
                {
                    relayWrite.Release();
                }
            },
            running.Token);
        var limitReached = await Task.WhenAny(closed, Task.Delay(limit, running.Token)).ConfigureAwait(false) != closed && !ct.IsCancellationRequested;
        running.Cancel();
        if (!limitReached)
            return;

        _freeSessionCooldown.RecordTimeLimitReached(agentId);
        await SendErrorAsync(stream, relayWrite, sessionId, ViewerErrorCodes.FreeSessionTimeLimit, $"Free-сеанс завершен: превышен лимит {(int)limit.TotalMinutes} минут.", ct).ConfigureAwait(false);
        await multiplexer.CloseSessionAsync(sessionId).ConfigureAwait(false);
    }

    /// <summary>
    /// A capture-mode session through the relay: its frames are routed to it by session id until it
    /// ends; a kick (control socket, session host) cancels it like on the direct port.
    /// </summary>
    private async Task RunCaptureSessionAsync(Guid sessionId, OpenSessionPayload open, Stream stream, SemaphoreSlim relayWrite, AgentEntitlement entitlement, CancellationToken ct)
    {
        var capture = new RelayCaptureSession();
        if (!_captureSessions.TryAdd(sessionId, capture))
            return;
        using var kick = new CancellationTokenSource();
        _notifier.RegisterSessionKickCancellation(sessionId, kick);
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, kick.Token);
            await capture.RunAsync(sessionId, open, stream, relayWrite, _notifier, _logger, entitlement, _options, _terminalSessionLauncher, linked.Token).ConfigureAwait(false);
        }
        finally
        {
            _captureSessions.TryRemove(sessionId, out _);
            _notifier.UnregisterSessionKickCancellation(sessionId);
            _notifier.SessionClosed(sessionId);
        }
    }

    /// <summary>
    /// Sends a heartbeat every HeartbeatIntervalSeconds; when nothing has come from the relay for
    /// ExpectedRelayOfflineTimeoutSeconds the connection is given up.
    /// </summary>
    private async Task HeartbeatAsync(Stream stream, SemaphoreSlim relayWrite, Func<DateTimeOffset> lastFrameUtc, CancellationTokenSource connection)
    {
        var ct = connection.Token;
        var interval = TimeSpan.FromSeconds(Math.Max(1, _options.HeartbeatIntervalSeconds));
        var offline = TimeSpan.FromSeconds(Math.Max(_options.HeartbeatIntervalSeconds * 2, _options.ExpectedRelayOfflineTimeoutSeconds));
        try
        {
            using var timer = new PeriodicTimer(interval);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                if (DateTimeOffset.UtcNow - lastFrameUtc() > offline)
                {
                    _logger.LogWarning("Relay silent for {Seconds} s; reconnecting.", (int)offline.TotalSeconds);
                    connection.Cancel();
                    return;
                }

                await relayWrite.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    await FrameIo.WriteFrameAsync(stream, MessageType.Heartbeat, Guid.Empty, ct).ConfigureAwait(false);
                }
                finally
                {
                    relayWrite.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Relay heartbeat failed.");
            connection.Cancel();
        }
    }

    /// <summary>Closes the relay sessions that were kicked locally (control socket, identity enforcer).</summary>
    private async Task KickAsync(SessionMultiplexer multiplexer, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await _notifier.WaitForKickAsync(ct).ConfigureAwait(false);
                while (_notifier.TryDequeueKick(out var sessionId))
                {
                    if (multiplexer.HasSession(sessionId))
                    {
                        _logger.LogInformation("Session {SessionId} kicked.", sessionId);
                        await multiplexer.CloseSessionAsync(sessionId).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private AgentRegisterPayload BuildRegisterPayload(string agentId, string relayHost)
    {
        var telemetry = _telemetry.GetConnectionTelemetry();
        return new AgentRegisterPayload
        {
            AgentId = agentId,
            Proof = AgentEnrollmentProof.ComputeProof(EnrollmentKey, agentId),
            Client = new AgentRegisterClientProfile
            {
                MachineName = Environment.MachineName,
                UserFriendlyName = Environment.MachineName,
                AgentVersion = typeof(AgentHostedService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                               ?? typeof(AgentHostedService).Assembly.GetName().Version?.ToString(),
                OsDescription = RuntimeInformation.OSDescription,
                OsVersion = Environment.OSVersion.VersionString,
                Is64Bit = Environment.Is64BitOperatingSystem,
                ProcessorCount = Environment.ProcessorCount,
                TotalPhysicalMemoryBytes = _platform.GetTotalPhysicalMemoryBytes(),
                Settings = new AgentRegisterClientSettings
                {
                    RelayHost = relayHost,
                    RelayPort = RelayPort,
                    RdpHost = _platform.GetRdpHost(_options),
                    RdpPort = _platform.GetRdpPort(_options),
                    RdpRemoteDesktopEnabled = _platform.GetRemoteDesktopEnabled(_options),
                    ReconnectMinMs = _options.ReconnectMinMs,
                    ReconnectMaxMs = _options.ReconnectMaxMs,
                    HeartbeatIntervalSeconds = _options.HeartbeatIntervalSeconds,
                    ExpectedRelayOfflineTimeoutSeconds = _options.ExpectedRelayOfflineTimeoutSeconds,
                    ConnectionFilesTotal = telemetry?.TotalFiles,
                    ConnectionFilesActive = telemetry?.ActiveFiles,
                    DirectConnectPort = DirectConnectPort,
                    LocalAddresses = LocalNetworkAddressCollector.CollectLanAddresses(_logger)
                }
            }
        };
    }

    private static async Task SendErrorAsync(Stream stream, SemaphoreSlim relayWrite, Guid sessionId, string code, string message, CancellationToken ct)
    {
        await relayWrite.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await FrameIo.WriteFrameAsync(stream, MessageType.Error, sessionId, HandshakeSerialization.ToUtf8Json(new ErrorPayload { Code = code, Message = message }), ct).ConfigureAwait(false);
        }
        finally
        {
            relayWrite.Release();
        }
    }
}
