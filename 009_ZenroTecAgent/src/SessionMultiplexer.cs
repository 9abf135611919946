/*
 * Holds the agent's open RDP tunnels keyed by relay session id and routes relay data, signaling
 * and probes to them. Messages for unknown ids are dropped, with a warning logged for data.
 * Opening connects to RDP and enables WebRTC but leaves the session idle. AcknowledgeAndStartAsync
 * then writes the acknowledgement, publishes and starts the pumps, but only while the same session
 * object is still registered. Commit and removal both take _sessionsGate, so a session that
 * CloseSessionAsync has removed can never be started.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent;

/// <summary>
/// Набор открытых RDP-сессий агента, адресуемых по идентификатору сессии relay.
/// </summary>
internal sealed class SessionMultiplexer
{
    private readonly ILogger _logger;

    private readonly Action<Guid>? _onClosed;

    private readonly ConcurrentDictionary<Guid, RdpTunnelSession> _sessions = new();

    /// <summary>
    /// Taken only by removal and by the start commit; TryAdd and lookups go straight to the
    /// concurrent dictionary.
    /// </summary>
    private readonly object _sessionsGate = new();

    public SessionMultiplexer(ILogger logger, Action<Guid>? onClosed = null)
    {
        _logger = logger;
        _onClosed = onClosed;
    }

    public async Task<bool> OpenSessionAsync(Guid sessionId, string rdpHost, int rdpPort, Stream relayStream, SemaphoreSlim relayWrite, CancellationToken ct, string? webRtcTicket = null)
    {
        // A repeat open for a live id reports success without connecting again. Two opens racing
        // for the same id can both connect; the loser's TryAdd fails, its session is disposed, and
        // it returns false.
        if (_sessions.ContainsKey(sessionId))
        {
            return true;
        }

        var tcp = new TcpClient();

        try
        {
            await tcp.ConnectAsync(rdpHost, rdpPort, ct).ConfigureAwait(false);
            FrameIo.ConfigureSocketLowLatency(tcp.Client);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось подключиться к RDP {Host}:{Port} для сессии {SessionId}", rdpHost, rdpPort, sessionId);
            tcp.Dispose();
            return false;
        }

        var session = new RdpTunnelSession(sessionId, tcp, relayStream, relayWrite, _logger);

        try
        {
            // If enabling fails, for example on a duplicate lane registry entry, the new session
            // is disposed, which closes its socket, and the error is rethrown.
            if (!string.IsNullOrEmpty(webRtcTicket))
            {
                session.EnableWebrtc(webRtcTicket);
            }
        }
        catch
        {
            await session.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        if (!_sessions.TryAdd(sessionId, session))
        {
            await session.DisposeAsync().ConfigureAwait(false);
            return false;
        }

        try
        {
            // Reading the endpoints can throw once the socket is closed, so the fallback logs
            // without them.
            _logger.LogInformation("Сессия {SessionId}: туннель к RDP открыт ({Local} -> {Remote})", sessionId, tcp.Client.LocalEndPoint, tcp.Client.RemoteEndPoint);
        }
        catch
        {
            _logger.LogInformation("Сессия {SessionId}: туннель к RDP открыт", sessionId);
        }

        return true;
    }

    /// <summary>
    /// Returns true only when the ack was written and the commit found this same session still
    /// registered. Otherwise a CloseSession frame tells the relay the session is gone. On an
    /// exception the session is closed locally, the terminal frame is tried if not already sent,
    /// and the error is rethrown.
    /// </summary>
    public async Task<bool> AcknowledgeAndStartAsync(Guid sessionId, Func<Task> acknowledge, Action publish, Stream relayStream, SemaphoreSlim relayWrite, CancellationToken ct)
    {
        var terminalAttempted = false;

        try
        {
            var live = false;

            if (_sessions.TryGetValue(sessionId, out var session))
            {
                live = await session.AcknowledgeAsync(
                    acknowledge,
                    () => _sessions.TryGetValue(sessionId, out var current) && ReferenceEquals(current, session),
                    () =>
                    {
                        lock (_sessionsGate)
                        {
                            if (!_sessions.TryGetValue(sessionId, out var current) || !ReferenceEquals(current, session))
                            {
                                return false;
                            }

                            publish();
                            session.StartPump();
                            return true;
                        }
                    },
                    ct).ConfigureAwait(false);
            }

            if (!live)
            {
                terminalAttempted = true;
                await WriteTerminalCloseAsync(relayStream, relayWrite, sessionId).ConfigureAwait(false);
            }

            return live;
        }
        catch
        {
            await CloseSessionAsync(sessionId).ConfigureAwait(false);

            if (!terminalAttempted)
            {
                try
                {
                    await WriteTerminalCloseAsync(relayStream, relayWrite, sessionId).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            throw;
        }
    }

    /// <summary>
    /// The 2-second deadline covers both the lock wait and the write. On any failure the stream is
    /// closed and the error rethrown, and the lock is released only if it was acquired.
    /// </summary>
    private static async Task WriteTerminalCloseAsync(Stream stream, SemaphoreSlim writeLock, Guid sessionId)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var acquired = false;

        try
        {
            await writeLock.WaitAsync(deadline.Token).ConfigureAwait(false);
            acquired = true;
            await FrameIo.WriteFrameAsync(stream, MessageType.CloseSession, sessionId, deadline.Token).ConfigureAwait(false);
        }
        catch
        {
            try
            {
                stream.Close();
            }
            catch
            {
            }

            throw;
        }
        finally
        {
            if (acquired)
            {
                writeLock.Release();
            }
        }
    }

    public async Task HandleDataAsync(Guid sessionId, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        if (_sessions.TryGetValue(sessionId, out var session))
        {
            await session.WriteFromRelayAsync(payload, ct).ConfigureAwait(false);
            return;
        }

        _logger.LogWarning("Сессия {SessionId}: получены данные {Bytes}B, но сессия уже закрыта/не найдена", sessionId, payload.Length);
    }

    public bool HasSession(Guid sessionId)
    {
        return _sessions.ContainsKey(sessionId);
    }

    /// <summary>Completes once the session is closed; at once for a session that is not open.</summary>
    public Task WhenClosedAsync(Guid sessionId)
    {
        return _sessions.TryGetValue(sessionId, out var session) ? session.Closed : Task.CompletedTask;
    }

    public Task HandleSignalingAsync(Guid sessionId, WebrtcSignalingPayload payload, CancellationToken ct)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            return Task.CompletedTask;
        }

        return session.HandleSignalingAsync(payload, ct);
    }

    public Task HandleProbeAsync(Guid sessionId, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            return Task.CompletedTask;
        }

        return session.HandleProbeAsync(payload, ct);
    }

    /// <summary>
    /// Removal happens under the gate, but disposal happens outside it because awaiting is not
    /// allowed inside a lock. Only the caller whose TryRemove succeeded disposes and notifies, so
    /// concurrent closes dispose a session once. Errors from the callback are ignored.
    /// </summary>
    public async Task CloseSessionAsync(Guid sessionId)
    {
        RdpTunnelSession? session;

        lock (_sessionsGate)
        {
            _sessions.TryRemove(sessionId, out session);
        }

        if (session is not null)
        {
            await session.DisposeAsync().ConfigureAwait(false);
            _logger.LogInformation("Сессия {SessionId} закрыта", sessionId);

            try
            {
                _onClosed?.Invoke(sessionId);
            }
            catch
            {
            }
        }
    }

    public async Task CloseAllAsync()
    {
        // The keys are copied first so removal during the loop is fine; sessions added after the
        // copy stay open.
        foreach (var sessionId in _sessions.Keys.ToArray())
        {
            await CloseSessionAsync(sessionId).ConfigureAwait(false);
        }
    }
}
