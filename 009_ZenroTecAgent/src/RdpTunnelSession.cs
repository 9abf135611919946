/*
 * Tunnels one RDP connection. Bytes read from the local RDP socket go to the relay as Data frames,
 * or to a WebRTC peer once the viewer reports its channel ready, and bytes arriving from either
 * side are written back to the RDP socket. A ticket with the v2 prefix adds a frame stream,
 * registered in the lane registry, and a switchable stream that picks relay or peer for each send;
 * without it, one flag moves all outbound traffic to the peer. EnableWebrtc has to run before
 * StartPump, because StartPump only starts monitors for streams that already exist. DisposeAsync
 * cancels and awaits every task, closes the socket and completes Closed.
 */
using System.Net.Sockets;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;
using ZenroTec.Protocol.Rdp;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent;

/// <summary>
/// Одна RDP-сессия: перекачивает байты между локальным RDP-портом и relay, при наличии тикета — через WebRTC.
/// </summary>
internal sealed class RdpTunnelSession : IAsyncDisposable
{
    /// <summary>
    /// Tickets with this prefix select the v2 path: frame stream, lane registry entry and
    /// switchable stream. Every peer created is also told whether the prefix matched.
    /// </summary>
    private const string V2TicketPrefix = "rdp-v2-";

    /// <summary>
    /// Close-reason codes for _closeReason, where 0 means none yet. Each is set with
    /// CompareExchange against 0, so the first reason recorded wins; DisposeAsync turns them into
    /// log text.
    /// </summary>
    private const int CloseReasonRdpEof = 1;

    private const int CloseReasonRdpException = 2;

    private const int CloseReasonCancelled = 3;

    private readonly TcpClient _rdp;

    private readonly NetworkStream _rdpStream;

    private readonly Stream _relayStream;

    /// <summary>
    /// Serialises frame writes to the relay stream. The RDP pump, signaling replies, peer signaling
    /// and the close notice can all write at once, so each holds this for a whole frame.
    /// </summary>
    private readonly SemaphoreSlim _relayWrite;

    private readonly Guid _sessionId;

    private readonly ILogger _logger;

    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Guards _disposed and _rdpPump together, so a pump can never be started once disposal has
    /// begun.
    /// </summary>
    private readonly object _lifecycleGate = new();

    private Task? _rdpPump;

    /// <summary>
    /// Updated with Interlocked because the pumps run on separate threads; the totals appear only
    /// in the final log line.
    /// </summary>
    private long _bytesToRelay;

    private long _bytesToRdp;

    private int _closeReason;

    private RdpWebrtcPeer? _peer;

    /// <summary>
    /// Used only when there is no switchable stream. Once it is true, RDP output goes to the peer
    /// and any relay Data frame is rejected. It is volatile because signaling sets it while the
    /// pump thread reads it.
    /// </summary>
    private volatile bool _webRtcActive;

    private Task? _peerPump;

    /// <summary>
    /// The peer that already has a reader. It is swapped in with Interlocked.Exchange, so each peer
    /// is read by at most one pump.
    /// </summary>
    private RdpWebrtcPeer? _pumpedPeer;

    private SwitchableRdpStream? _switchable;

    private Task? _monitor;

    private SessionFrameStream? _paths;

    private Task? _pathMonitor;

    private bool _disposed;

    private bool _laneRegistered;

    private string _webRtcTicket = "";

    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Closed from running inline inside
    /// DisposeAsync's TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public RdpTunnelSession(Guid sessionId, TcpClient rdp, Stream relayStream, SemaphoreSlim relayWrite, ILogger logger)
    {
        _sessionId = sessionId;
        _rdp = rdp;
        _rdpStream = rdp.GetStream();
        _relayStream = relayStream;
        _relayWrite = relayWrite;
        _logger = logger;
    }

    /// <summary>Completes when the session has been disposed.</summary>
    public Task Closed => _closed.Task;

    public void EnableWebrtc(string ticket)
    {
        // Only a bool, whether the prefix matched, is logged, never the ticket itself.
        _logger.LogInformation("RDP WebRTC {SessionId}: enabling ticketPrefix={TicketPrefix}", _sessionId, ticket.StartsWith(V2TicketPrefix, StringComparison.Ordinal));
        _webRtcTicket = ticket;
        _peer = CreatePeer();

        if (ticket.StartsWith(V2TicketPrefix, StringComparison.Ordinal))
        {
            // Only Data frames arriving on the frame stream reach RDP, through
            // WriteFromRelayAsync, which is the same path plain relay Data takes. Other message
            // types are dropped here.
            _paths = new SessionFrameStream(_relayStream, _relayWrite, _sessionId, async (frame, ct) =>
            {
                if (frame.MessageType == MessageType.Data)
                {
                    await WriteFromRelayAsync(frame.Payload, ct).ConfigureAwait(false);
                }
            });

            // Register fails when an entry already exists for this id. The throw leaves
            // _laneRegistered false, so disposing this session will not remove the other entry.
            if (!SessionLaneRegistry.Register(_sessionId, ticket, _paths))
            {
                throw new InvalidOperationException($"RDP session {_sessionId} already has a transport registry entry.");
            }

            _laneRegistered = true;

            // Sinks in order: relay Data frames through the frame stream, the current peer, and
            // the RDP socket, whose byte count is added after each write. The peer lambda reads
            // _peer on every call, so it follows restarts.
            _switchable = new SwitchableRdpStream(
                async (bytes, ct) => await _paths!.WriteFrameAsync(MessageType.Data, _sessionId, bytes, ct).ConfigureAwait(false),
                (bytes, ct) => _peer!.SendAsync(bytes, ct),
                async (bytes, ct) =>
                {
                    await _rdpStream.WriteAsync(bytes, ct).ConfigureAwait(false);
                    Interlocked.Add(ref _bytesToRdp, bytes.Length);
                },
                message => _logger.LogDebug("RDP {SessionId}: {Decision}", _sessionId, message),
                null);
        }
    }

    private RdpWebrtcPeer CreatePeer()
    {
        // Outgoing peer signaling is wrapped in a WebrtcSignaling frame under the relay lock,
        // exactly as SendSignalAsync does it.
        return new RdpWebrtcPeer(_sessionId, _webRtcTicket, async (payload, ct) =>
        {
            await _relayWrite.WaitAsync(ct).ConfigureAwait(false);

            try
            {
                await FrameIo.WriteFrameAsync(_relayStream, MessageType.WebrtcSignaling, _sessionId, HandshakeSerialization.ToUtf8Json(payload), ct).ConfigureAwait(false);
            }
            finally
            {
                _relayWrite.Release();
            }
        }, _webRtcTicket.StartsWith(V2TicketPrefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// Relay signaling for this session. The viewer opens the peer: its offer and candidates go to
    /// the peer; "rdp-ready" (its channel is open) starts carrying RDP over the peer and is
    /// answered with "rdp-ready-ack"; "rdp-restart" replaces a failed peer with a new one.
    /// </summary>
    public async Task HandleSignalingAsync(WebrtcSignalingPayload payload, CancellationToken ct)
    {
        // The snapshot pins the peer for this call, even if a concurrent restart replaces _peer.
        // Sessions without WebRTC, or ones already disposed, ignore signaling.
        var peer = _peer;
        if (peer is null || _disposed)
        {
            return;
        }

        // The session id is compared in "N" form (32 hex digits, no dashes). Messages that fail
        // the check skip the state handling below but are still passed to the peer.
        var forThisSession = payload.Purpose == "rdp"
            && payload.SessionId == _sessionId.ToString("N")
            && WebrtcSignalingTicket.FixedEquals(_webRtcTicket, payload.Ticket);
        // Traffic is moved off the peer first, so the pump stops sending to it. A fresh peer is
        // then installed before the old one is disposed. _pumpedPeer still holds the old peer, so
        // the next rdp-ready starts a reader on the new one.
        if (forThisSession && payload.Kind == "state" && payload.State == "rdp-restart")
        {
            _switchable?.SetPeerReady(false);
            _webRtcActive = false;
            _peer = CreatePeer();
            await peer.DisposeAsync().ConfigureAwait(false);
            return;
        }

        if (forThisSession && payload.Kind == "state" && payload.State == "rdp-ready")
        {
            // Waits up to 5 seconds for the peer's own readiness. A timeout throws, so no ack is
            // sent and routing stays as it was.
            await peer.Ready.WaitAsync(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            // A repeated "rdp-ready" for the same peer must not start a second reader on it.
            if (!ReferenceEquals(Interlocked.Exchange(ref _pumpedPeer, peer), peer))
            {
                _peerPump = Task.Run(() => PumpPeerToRdpAsync(peer), CancellationToken.None);
            }

            // With v2 the switchable stream decides routing for each send; otherwise the flag
            // moves all RDP output to the peer.
            if (_switchable is not null)
            {
                _switchable.SetPeerReady(true);
            }
            else
            {
                _webRtcActive = true;
            }

            // The ack is sent only after routing has already switched.
            await SendSignalAsync(new WebrtcSignalingPayload
            {
                Purpose = "rdp",
                SessionId = _sessionId.ToString("N"),
                Ticket = _webRtcTicket,
                Kind = "state",
                State = "rdp-ready-ack",
            }, ct).ConfigureAwait(false);
            return;
        }

        await peer.HandleAsync(payload, ct).ConfigureAwait(false);
    }

    private async Task SendSignalAsync(WebrtcSignalingPayload payload, CancellationToken ct)
    {
        await _relayWrite.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await FrameIo.WriteFrameAsync(_relayStream, MessageType.WebrtcSignaling, _sessionId, HandshakeSerialization.ToUtf8Json(payload), ct).ConfigureAwait(false);
        }
        finally
        {
            _relayWrite.Release();
        }
    }

    /// <summary>
    /// Reads from the given peer rather than _peer, so after a restart the old reader ends with its
    /// own peer. On an error, v2 marks the peer not ready and the session stays open. Without v2
    /// the RDP socket is closed, which ends the RDP read loop.
    /// </summary>
    private async Task PumpPeerToRdpAsync(RdpWebrtcPeer receivingPeer)
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var data = await receivingPeer.ReceiveAsync(_cts.Token).ConfigureAwait(false);

                if (_switchable is not null)
                {
                    await _switchable.ReceiveAsync(data, true, _cts.Token).ConfigureAwait(false);
                }
                else
                {
                    Interlocked.Add(ref _bytesToRdp, data.Length);
                    await _rdpStream.WriteAsync(data, _cts.Token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (_switchable is not null)
            {
                _switchable.SetPeerReady(false);
                return;
            }

            _rdp.Close();
        }
    }

    /// <summary>
    /// Calling this more than once, or after disposal, does nothing. It starts the RDP read loop
    /// plus, when present, the frame stream monitor and the switchable monitor, all on the
    /// session's token.
    /// </summary>
    public void StartPump()
    {
        lock (_lifecycleGate)
        {
            if (_disposed || _rdpPump is not null)
            {
                return;
            }

            var token = _cts.Token;
            _rdpPump = Task.Run(() => PumpRdpToRelayAsync(token), CancellationToken.None);

            if (_paths is not null)
            {
                _pathMonitor = _paths.MonitorAsync(token);
            }

            if (_switchable is not null)
            {
                _monitor = Task.Run(async () =>
                {
                    try
                    {
                        await _switchable.MonitorAsync(token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                    }
                    catch
                    {
                        // A monitor failure other than cancellation closes the RDP socket, which
                        // brings the session down through the read loop.
                        _rdp.Close();
                    }
                }, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// The relay lock is held through the check, the acknowledge and the commit. A pump started
    /// inside commit therefore blocks on its first relay write until release, so the ack frame
    /// always precedes session data. After a failure the relay stream is closed, since a partly
    /// written frame would leave it out of step.
    /// </summary>
    public async Task<bool> AcknowledgeAsync(Func<Task> acknowledge, Func<bool> isRegistered, Func<bool> commit, CancellationToken ct)
    {
        await _relayWrite.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            if (!isRegistered())
            {
                return false;
            }

            await acknowledge().ConfigureAwait(false);
            return commit();
        }
        catch
        {
            try
            {
                _relayStream.Close();
            }
            catch
            {
            }

            throw;
        }
        finally
        {
            _relayWrite.Release();
        }
    }

    /// <summary>
    /// The v2 path hands the data to the switchable stream, marked as coming from the relay.
    /// Otherwise Data arriving after WebRTC activation throws to the caller. Each write is flushed
    /// so RDP sees it at once.
    /// </summary>
    public async Task WriteFromRelayAsync(ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        if (_switchable is not null)
        {
            await _switchable.ReceiveAsync(payload, false, ct).ConfigureAwait(false);
            return;
        }

        if (_webRtcActive)
        {
            throw new InvalidDataException("Relay RDP data after WebRTC activation.");
        }

        Interlocked.Add(ref _bytesToRdp, payload.Length);
        await _rdpStream.WriteAsync(payload, ct).ConfigureAwait(false);
        await _rdpStream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The buffer is reused, so each chunk is fully sent before the next read. Routing is checked
    /// in this order: switchable stream, then the active peer, then a Data frame under the relay
    /// lock. A close notice is attempted after every exit: EOF, cancellation or error.
    /// </summary>
    private async Task PumpRdpToRelayAsync(CancellationToken ct)
    {
        var buffer = new byte[ProtocolConstants.StreamCopyBufferSize];

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var n = await _rdpStream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false);

                if (n == 0)
                {
                    if (_switchable is not null)
                    {
                        // On EOF the switchable stream is drained before the close notice, so
                        // queued bytes are not lost.
                        await _switchable.DrainAsync(ct).ConfigureAwait(false);
                    }

                    Interlocked.CompareExchange(ref _closeReason, CloseReasonRdpEof, 0);
                    _logger.LogInformation("Сессия {SessionId}: RDP закрыл соединение (EOF)", _sessionId);
                    break;
                }

                Interlocked.Add(ref _bytesToRelay, n);

                if (_switchable is not null)
                {
                    await _switchable.SendAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                }
                else if (_webRtcActive && _peer is not null)
                {
                    await _peer.SendAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                }
                else
                {
                    await _relayWrite.WaitAsync(ct).ConfigureAwait(false);

                    try
                    {
                        await FrameIo.WriteFrameAsync(_relayStream, MessageType.Data, _sessionId, buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        _relayWrite.Release();
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            Interlocked.CompareExchange(ref _closeReason, CloseReasonCancelled, 0);
        }
        catch (Exception ex)
        {
            Interlocked.CompareExchange(ref _closeReason, CloseReasonRdpException, 0);
            _logger.LogWarning(ex, "Сессия {SessionId}: ошибка чтения из RDP (соединение будет закрыто)", _sessionId);
        }

        if (!await FrameIo.TryWriteCloseSessionAsync(_relayStream, _relayWrite, _sessionId, null).ConfigureAwait(false))
        {
            _logger.LogDebug("RDP close notification timed out or transport closed for session {SessionId}", _sessionId);
        }
    }

    public Task HandleProbeAsync(ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        return _paths?.HandleRelayProbeAsync(payload, ct) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Marking disposed under the gate stops StartPump racing with disposal. The RDP pump is
    /// awaited before the peer is disposed, because it may still be sending through the peer. _cts
    /// is disposed only after every task using its token has finished.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (_lifecycleGate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        if (_laneRegistered)
        {
            SessionLaneRegistry.Remove(_sessionId);
        }

        _paths?.Dispose();

        try
        {
            _cts.Cancel();
        }
        catch
        {
        }

        var pump = _rdpPump;

        if (pump is not null)
        {
            try
            {
                // Errors are swallowed here; the outcome is already recorded in _closeReason.
                await pump.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        if (_peer is not null)
        {
            await _peer.DisposeAsync().ConfigureAwait(false);
        }

        if (_monitor is not null)
        {
            try
            {
                await _monitor.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        if (_pathMonitor is not null)
        {
            try
            {
                await _pathMonitor.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        if (_peerPump is not null)
        {
            try
            {
                await _peerPump.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        _cts.Dispose();

        try
        {
            _rdp.Close();
        }
        catch
        {
        }

        // For example, a session that hit EOF has _closeReason 1 and logs "rdp_eof"; one that
        // never stopped through the pump stays at 0 and logs "unknown".
        var reason = _closeReason switch
        {
            CloseReasonRdpEof => "rdp_eof",
            CloseReasonRdpException => "rdp_exception",
            CloseReasonCancelled => "cancelled",
            _ => "unknown",
        };

        _logger.LogInformation(
            "Сессия {SessionId}: завершена ({Reason}, toRelay={ToRelayBytes}B toRdp={ToRdpBytes}B)",
            _sessionId,
            reason,
            Interlocked.Read(ref _bytesToRelay),
            Interlocked.Read(ref _bytesToRdp));
        _closed.TrySetResult();
    }
}
