/*
 * Runs one direct WebRTC video peer for a single capture session and keeps the relayed video path
 * as its backup. Offers, ICE candidates and state messages come in through HandleSignalingAsync,
 * and replies go out over the shared relay stream. Capture frames enter through
 * OnCaptureProtocolFrame and are grouped into complete H.264 access units before RTP sends them.
 * Data-channel messages are echoed, answered as capacity probes or passed to the helper as input.
 * Connection changes and browser state messages decide whether relayed video is suppressed or
 * restored, and each such switch asks the helper for a fresh keyframe.
 */
using System.Threading.Channels;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;
using ZenroTec.Protocol.Transport;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using System.Runtime.InteropServices;

namespace ZenroTec.Agent.Capture.Webrtc;

/// <summary>
/// WebRTC P2P pilot: один peer на helper session; ICE через Portal relay; RTP только H.264.
/// TCP/dl-control остаётся backend и рабочей веткой до browser media-live ACK.
/// </summary>
internal sealed class CaptureWebrtcSession : ICaptureWebrtcSession, ICaptureEncodedVideoSink, IAsyncDisposable
{
    // Fallback, если timestamp AU пришли кривыми; после первого кадра считаем реальный инкремент.
    private const uint DefaultRtpDuration = 3000; // 90kHz @ ~30fps
    /// <summary>
    /// Turns capture protocol frames into complete Annex B access units and tracks whether sending
    /// must wait for an IDR; it is reset for each new peer.
    /// </summary>
    private readonly WebrtcH264AccessUnitSource _auSource = new();
    /// <summary>
    /// Holds the rule for suppressing relayed video: it stays on until an RTP send has succeeded
    /// and the browser has confirmed media-live.
    /// </summary>
    private readonly WebrtcTcpVideoGate _tcpVideo = new();
    private readonly WebrtcRtpSendCounters _rtpCounters = new();
    /// <summary>
    /// Records first-frame progress, such as negotiation, send attempts and errors, and also
    /// decides when a keyframe request may go to the helper.
    /// </summary>
    private readonly WebrtcFirstFramePath _firstFrame = new();
    /// <summary>
    /// Limits how many capacity-probe responses may be sent, based on the requested count and the
    /// current tick.
    /// </summary>
    private readonly PathProbeBudget _capacityProbeBudget = new();
    private readonly Guid _sessionId;
    private readonly string _ticket;
    /// <summary>
    /// The relay stream is shared, so every write to it must hold _relayWrite to keep frames from
    /// interleaving.
    /// </summary>
    private readonly Stream _relayStream;
    private readonly SemaphoreSlim _relayWrite;
    private readonly CapturePipeServer _pipeServer;
    private readonly ILogger _logger;
    private readonly string[] _stunUrls;

    /// <summary>
    /// Replaced on each offer and cleared on fallback or dispose; readers copy it into a local
    /// first, so a concurrent swap cannot change it in the middle of a call.
    /// </summary>
    private SIPSorcery.Net.RTCPeerConnection? _pc;
    private RTCDataChannel? _moveChannel;
    private RTCDataChannel? _controlChannel;
    /// <summary>
    /// The last decoder configuration seen, kept so that a repeated identical configuration does
    /// not trigger another keyframe request.
    /// </summary>
    private byte[]? _lastVideoConfigAvcC;
    /// <summary>
    /// The RTP timestamp of the previous sent access unit, used to measure the frame duration;
    /// _haveRtpTimestamp is cleared per peer, so the first unit on a new peer falls back to the
    /// default duration.
    /// </summary>
    private uint _lastRtpTimestamp;
    private bool _haveRtpTimestamp;
    /// <summary>
    /// An int rather than a bool so DisposeAsync can set it once with Interlocked.Exchange; every
    /// entry point checks it and becomes a no-op after dispose.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Guards the swap of _pc, the data channel fields and _state.
    /// </summary>
    private readonly object _sync = new();
    private string _state = "new";

    public CaptureWebrtcSession(
        Guid sessionId,
        string ticket,
        Stream relayStream,
        SemaphoreSlim relayWrite,
        CapturePipeServer pipeServer,
        ILogger logger,
        string[]? stunUrls = null)
    {
        _sessionId = sessionId;
        _ticket = ticket;
        _relayStream = relayStream;
        _relayWrite = relayWrite;
        _pipeServer = pipeServer;
        _logger = logger;
        // A null list becomes empty, so BuildIceServers can iterate it without a check.
        _stunUrls = stunUrls ?? Array.Empty<string>();
    }

    /// <summary>
    /// True only while _tcpVideo considers relayed video suppressed, which needs both a successful
    /// RTP send and a browser media-live confirmation.
    /// </summary>
    public bool SuppressTcpVideo => _tcpVideo.TcpVideoSuppressed;

    public async Task HandleSignalingAsync(WebrtcSignalingPayload payload, CancellationToken ct)
    {
        if (_disposed != 0)
        {
            return;
        }

        // Every signaling message must carry this session's ticket; a mismatch is logged with its
        // kind and dropped before any peer state is touched.
        if (!WebrtcSignalingTicket.FixedEquals(_ticket, payload.Ticket))
        {
            _logger.LogWarning(
                "WebRTC signaling rejected for session {SessionId}: ticket mismatch kind={Kind}",
                _sessionId,
                payload.Kind);
            return;
        }

        // Only offers, ICE candidates and state messages are acted on; any other kind is logged at
        // debug level and ignored.
        switch (payload.Kind)
        {
            case "offer":
                await HandleOfferAsync(payload, ct).ConfigureAwait(false);
                break;
            case "ice-candidate":
                HandleRemoteIce(payload);
                break;
            case "state":
                HandleRemoteState(payload);
                break;
            default:
                _logger.LogDebug(
                    "WebRTC signaling ignored for session {SessionId}: {Describe}",
                    _sessionId,
                    WebrtcSignalingLog.Describe(payload));
                break;
        }
    }

    public void OnCaptureProtocolFrame(ReadOnlySpan<byte> payload)
    {
        if (_disposed != 0)
        {
            return;
        }

        // Counted before the peer check, so capture frames are recorded even while no peer exists.
        _firstFrame.NoteCaptureFrame();

        var pc = _pc;
        if (pc is null)
        {
            return;
        }

        // Configuration frames are handled before the connection gate, so a change of decoder
        // configuration is noticed even when RTP cannot be sent yet.
        if (CaptureProtocol.TryReadFrameHeader(payload, out var type, out var frameData) &&
            type == (byte)CaptureMessageType.VideoConfig)
        {
            // The configuration frame is still passed to the access-unit source, with its outputs
            // discarded, so the source sees every configuration.
            _ = _auSource.TryOnCaptureProtocolFrame(payload, out _, out _, out _);
            if (CaptureProtocol.TryParseVideoConfigFrame(frameData, out _, out _, out var avcC))
            {
                var oldConfig = _lastVideoConfigAvcC;
                _lastVideoConfigAvcC = avcC.ToArray();
                // A keyframe is requested, without forcing, only for the first configuration or
                // when the decoder configuration really changes; an identical resend keeps the
                // stored copy and requests nothing.
                if (oldConfig is null || !H264AvcC.IsSameDecoderConfiguration(oldConfig, avcC))
                {
                    RequestKeyframe(force: false);
                }
            }
            MaybeLogFirstFrame();
            return;
        }

        // Frames are dropped here until the peer is connected and H.264 counts as negotiated; the
        // reason is not recorded on this path.
        if (!WebrtcFirstFramePath.CanSendRtp(
                false,
                true,
                pc.connectionState == RTCPeerConnectionState.connected,
                _firstFrame.H264Negotiated,
                out _))
        {
            MaybeLogFirstFrame();
            return;
        }

        // False means no complete access unit is ready yet; if the source is holding frames until
        // an IDR arrives, that is counted for the first-frame log.
        if (!_auSource.TryOnCaptureProtocolFrame(payload, out var annexB, out var isKeyframe, out var timestampUs))
        {
            if (_auSource.IsWaitingForIdr)
            {
                _firstFrame.NoteHeldWaitingIdr();
            }
            MaybeLogFirstFrame();
            return;
        }

        SendCompleteAccessUnit(pc, annexB, isKeyframe, timestampUs);
    }

    private void SendCompleteAccessUnit(RTCPeerConnection pc, byte[] annexB, bool isKeyframe, ulong timestampUs)
    {
        // After dispose, the same "empty_au" reason is recorded as for an empty unit.
        if (_disposed != 0 || annexB.Length == 0)
        {
            _firstFrame.NoteSendError("empty_au");
            return;
        }

        // The gate is checked again so that a failure records its reason, because the connection
        // may have changed since the caller checked.
        if (!WebrtcFirstFramePath.CanSendRtp(
                false,
                true,
                pc.connectionState == RTCPeerConnectionState.connected,
                _firstFrame.H264Negotiated,
                out var gateReason))
        {
            _firstFrame.NoteSendError(gateReason);
            MaybeLogFirstFrame();
            return;
        }

        var duration = DefaultRtpDuration;
        // Microseconds become 90 kHz ticks, for example 33,333 µs * 90 / 1000 = 2999, and the uint
        // cast wraps the value.
        var rtpTimestamp = (uint)(timestampUs * 90UL / 1000UL);
        if (_haveRtpTimestamp)
        {
            // The subtraction is done on uint, so a wrapped timestamp still gives a small step,
            // while a timestamp going backwards wraps to a huge value and falls back to 3000; for
            // example, units at 0 and 33,333 µs give a duration of 2999.
            var delta = rtpTimestamp - _lastRtpTimestamp;
            if (delta > 0 && delta < 90_000)
            {
                duration = delta;
            }
        }

        // The timestamp is stored before sending, so a failed send still becomes the reference
        // point for the next duration.
        _lastRtpTimestamp = rtpTimestamp;
        _haveRtpTimestamp = true;
        _firstFrame.NoteSendAttempt();
        _firstFrame.NoteCompleteAu();

        try
        {
            // With no video track, or after a send exception, the source waits for a fresh IDR and
            // a forced keyframe is requested, because a partly delivered stream cannot be decoded
            // from the next delta frame.
            if (!pc.HasVideo)
            {
                _firstFrame.NoteSendError("no_video");
                _auSource.ArmIdr();
                RequestKeyframe(force: true);
                MaybeLogFirstFrame();
                return;
            }
            pc.SendVideo(duration, annexB);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "WebRTC SendVideo fault for session {SessionId}", _sessionId);
            _firstFrame.NoteSendError("send_fault");
            _auSource.ArmIdr();
            RequestKeyframe(force: true);
            MaybeLogFirstFrame();
            return;
        }

        // Captured before NoteRtpSendSucceeded, so it is true only for the first successful send
        // since the last peer reset and the one-time log below fires once per peer.
        var firstSuppress = !_tcpVideo.RtpSendSucceeded;
        _tcpVideo.NoteRtpSendSucceeded();
        _firstFrame.NoteSendSuccess();
        if (isKeyframe)
        {
            _firstFrame.NoteKeyframeSent();
        }

        _rtpCounters.NoteAccessUnit(annexB.Length, isKeyframe);
        // The counters decide, from the current tick, whether a periodic stats line is due.
        if (_rtpCounters.TryFormatLine(
                Environment.TickCount64,
                _sessionId,
                _auSource.Width,
                _auSource.Height,
                _auSource.IsWaitingForIdr,
                out var rtpStatsLine))
        {
            _logger.LogInformation("{Line}", rtpStatsLine);
        }

        if (firstSuppress)
        {
            _logger.LogInformation(
                "WebRTC first complete AU sent for session {SessionId} {Width}x{Height} auBytes={AuBytes}; TCP video stays on until viewer media-live",
                _sessionId,
                _auSource.Width,
                _auSource.Height,
                annexB.Length);
        }
        MaybeLogFirstFrame();
    }

    private async Task HandleOfferAsync(WebrtcSignalingPayload payload, CancellationToken ct)
    {
        // An offer without SDP is ignored and leaves any existing peer in place.
        if (string.IsNullOrWhiteSpace(payload.Sdp))
        {
            return;
        }

        // Any previous peer is closed and every piece of per-peer state is reset under the lock
        // before the new peer is built, so frames arriving meanwhile see no peer and are dropped.
        lock (_sync)
        {
            _pc?.close();
            _pc = null;
            _moveChannel = null;
            _controlChannel = null;
            _tcpVideo.ResetForNewPeer();
            _firstFrame.Reset();
            _haveRtpTimestamp = false;
            _auSource.ResetForPeer();
        }

        RTCPeerConnection pc;
        try
        {
            pc = new RTCPeerConnection(new RTCConfiguration
            {
                iceServers = BuildIceServers(payload.IceServers)
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WebRTC peer create failed for session {SessionId}", _sessionId);
            // On this and the later failure paths _pc stays null, so the session has no peer until
            // the browser sends another offer.
            await NotifyErrorAsync("webrtc_peer_create_failed", "Не удалось создать WebRTC peer.", ct).ConfigureAwait(false);
            return;
        }

        var track = new MediaStreamTrack(
            new VideoFormat(
                VideoCodecsEnum.H264,
                WebrtcH264RtpFormat.PayloadType,
                WebrtcH264RtpFormat.ClockRate,
                "level-asymmetry-allowed=1;packetization-mode=1;profile-level-id=42e01f"),
            MediaStreamStatusEnum.SendOnly);

        pc.addTrack(track);
        // Set before negotiation so the send gate is open by default; OnVideoFormatsNegotiated
        // later replaces it with the real result.
        _firstFrame.H264Negotiated = true;

        pc.OnVideoFormatsNegotiated += formats =>
        {
            var negotiated = false;
            var negotiatedPt = 0;
            var negotiatedClock = 0;
            if (formats is not null)
            {
                // The first format recognised as H.264, by codec enum or by name, wins; a null
                // list or a list with no H.264 format closes the send gate.
                foreach (var format in formats)
                {
                    if (format.Codec == VideoCodecsEnum.H264 ||
                        WebrtcH264RtpFormat.IsH264CodecName(format.FormatName))
                    {
                        negotiated = true;
                        negotiatedPt = format.FormatID;
                        negotiatedClock = format.ClockRate;
                        break;
                    }
                }
            }

            _firstFrame.H264Negotiated = negotiated;
            _logger.LogInformation(
                "WebRTC video formats negotiated session {SessionId} h264={H264} pt={PayloadType} clock={Clock}",
                _sessionId,
                negotiated,
                negotiatedPt,
                negotiatedClock);
        };

        pc.onicecandidate += candidate =>
        {
            if (candidate is null || _disposed != 0)
            {
                return;
            }
            // Local candidates are sent only if the policy allows them and they can be put into a
            // browser-compatible form; each is sent without waiting for the result.
            if (!DirectWebrtcIcePolicy.AllowsCandidate(candidate.candidate))
            {
                return;
            }
            if (!WebrtcIceCandidateFormat.TryNormalizeForBrowser(
                    candidate.candidate,
                    candidate.sdpMid,
                    candidate.sdpMLineIndex,
                    out var normalized))
            {
                return;
            }

            _ = SendSignalingAsync(
                new WebrtcSignalingPayload
                {
                    Kind = "ice-candidate",
                    SessionId = _sessionId.ToString("N"),
                    Ticket = _ticket,
                    Candidate = normalized.Candidate,
                    SdpMid = normalized.SdpMid,
                    SdpMLineIndex = normalized.SdpMLineIndex
                },
                CancellationToken.None);
        };

        pc.onconnectionstatechange += state =>
        {
            // A forced keyframe is requested on every transition to connected, because an IDR sent
            // before the connection existed never reached the browser.
            if (state == RTCPeerConnectionState.connected)
            {
                // Старый IDR мог приехать до DataChannel — ждём свежий при каждом connected.
                _auSource.ArmIdr();
                RequestKeyframe(force: true);
                _ = SetStateAndNotifyAsync("connected", CancellationToken.None);
                MaybeLogFirstFrame();
            }
            else if (state is RTCPeerConnectionState.failed or RTCPeerConnectionState.closed)
            {
                // Сбой/закрытие peer: видео снова только по TCP.
                RestoreTcpVideoOfSameSession(requestKeyframe: true);
                var stateName = state == RTCPeerConnectionState.failed
                    ? "failed"
                    : "closed";
                _ = SetStateAndNotifyAsync(stateName, CancellationToken.None);
            }
        };

        // Channels are opened by the browser; this side only binds whatever arrives.
        pc.ondatachannel += dc =>
        {
            if (dc is null)
            {
                return;
            }
            BindDataChannel(dc);
        };

        // The remote offer is filtered by the ICE policy before it is applied, so the peer only
        // sees candidates the policy permits.
        var remote = new RTCSessionDescriptionInit
        {
            type = RTCSdpType.offer,
            sdp = DirectWebrtcIcePolicy.FilterRemoteSdp(payload.Sdp)
        };

        var setResult = pc.setRemoteDescription(remote);
        if (setResult != SetDescriptionResultEnum.OK)
        {
            _logger.LogWarning(
                "WebRTC setRemoteDescription failed for session {SessionId}: {Result}",
                _sessionId,
                setResult);
            // The new peer was never stored in _pc, so closing it here is the only cleanup needed.
            pc.close();
            await NotifyErrorAsync("webrtc_remote_sdp_failed", "Агент отклонил WebRTC offer.", ct).ConfigureAwait(false);
            return;
        }

        RTCSessionDescriptionInit answer;
        try
        {
            answer = pc.createAnswer(null);
            await pc.setLocalDescription(answer).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WebRTC createAnswer failed for session {SessionId}", _sessionId);
            pc.close();
            await NotifyErrorAsync("webrtc_answer_failed", "Агент не смог ответить на WebRTC offer.", ct).ConfigureAwait(false);
            return;
        }

        // The peer is published only after the local answer is set, so frame and ICE handlers
        // never use a half-built peer.
        lock (_sync)
        {
            _pc = pc;
            _state = "connecting";
        }

        _logger.LogInformation(
            "WebRTC answer created for session {SessionId} sdpBytes={SdpBytes} iceServers={IceServerCount}",
            _sessionId,
            answer.sdp?.Length ?? 0,
            payload.IceServers?.Length ?? 0);

        await SendSignalingAsync(
                new WebrtcSignalingPayload
                {
                    Kind = "answer",
                    SessionId = _sessionId.ToString("N"),
                    Ticket = _ticket,
                    SdpType = "answer",
                    Sdp = answer.sdp
                },
                ct)
            .ConfigureAwait(false);

        // После answer браузер может успеть поймать delta до ICE — просим IDR ещё раз.
        RequestKeyframe(force: true);
    }

    private void HandleRemoteIce(WebrtcSignalingPayload payload)
    {
        var pc = _pc;
        // Candidates that arrive while no peer is stored, or that are empty or not allowed by the
        // policy, are dropped.
        if (pc is null || string.IsNullOrWhiteSpace(payload.Candidate))
        {
            return;
        }
        if (!DirectWebrtcIcePolicy.AllowsCandidate(payload.Candidate))
        {
            return;
        }

        try
        {
            pc.addIceCandidate(new RTCIceCandidateInit
            {
                candidate = payload.Candidate,
                sdpMid = payload.SdpMid,
                sdpMLineIndex = (ushort)Math.Max(0, payload.SdpMLineIndex ?? 0)
            });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "WebRTC addIceCandidate fault for session {SessionId}", _sessionId);
        }
    }

    private void HandleRemoteState(WebrtcSignalingPayload payload)
    {
        // Browser может уронить P2P и вернуться к TCP-видео.
        var state = payload.State ?? "";

        // Matched exactly, unlike the other states, which ignore case; relayed video returns, but
        // the peer is kept open.
        if (state == "adaptive-tcp")
        {
            _logger.LogInformation(
                "Capture handoff command received session={SessionId} state=adaptive-tcp tcpSuppressed={Suppressed}",
                _sessionId,
                _tcpVideo.TcpVideoSuppressed);
            RestoreTcpVideoOfSameSession(requestKeyframe: true);
            NotifyCaptureQuality(p2pLive: false);
            _logger.LogInformation(
                "Capture handoff TCP restored session={SessionId} keyframeRequested=true peerKept=true",
                _sessionId);
            return;
        }

        if (string.Equals(state, "media-live", StringComparison.OrdinalIgnoreCase))
        {
            // The quality notice goes to the helper only when this call newly confirms media-live;
            // _state becomes "media-live" in either case.
            if (_tcpVideo.TryConfirmBrowserMediaLive())
            {
                _logger.LogInformation(
                    "WebRTC TCP video suppressed after viewer media-live for session {SessionId}",
                    _sessionId);
                NotifyCaptureQuality(p2pLive: true);
            }
            lock (_sync)
            {
                _state = "media-live";
            }
            return;
        }

        var fallback = string.Equals(state, "fallback", StringComparison.OrdinalIgnoreCase);
        var recover = string.Equals(state, "tcp-recover", StringComparison.OrdinalIgnoreCase);
        var peerEnded = string.Equals(state, "failed", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(state, "closed", StringComparison.OrdinalIgnoreCase);
        // Any other state value leaves the peer and the video path unchanged.
        if (!fallback && !recover && !peerEnded)
        {
            return;
        }

        // Read before the restore so the log shows whether the browser had confirmed media-live
        // before the fallback.
        var browserLive = _tcpVideo.BrowserMediaLive;
        RestoreTcpVideoOfSameSession(requestKeyframe: true);
        NotifyCaptureQuality(p2pLive: false);
        lock (_sync)
        {
            try
            {
                // The peer is closed and forgotten here, unlike adaptive-tcp; "failed" and
                // "closed" from the browser are recorded as "fallback".
                _pc?.close();
            }
            catch
            {
                // ignored
            }

            _pc = null;
            _moveChannel = null;
            _controlChannel = null;
            _state = recover ? "tcp-recover" : "fallback";
        }

        _logger.LogInformation(
            "WebRTC {Mode} for session {SessionId} remoteState={State} browserLive={BrowserLive}",
            recover ? "tcp-recover" : "fallback",
            _sessionId,
            payload.State,
            browserLive);
    }

    private void RestoreTcpVideoOfSameSession(bool requestKeyframe)
    {
        _tcpVideo.RestoreTcpVideo();
        // RTP будет заново нарезан с первого нового IDR.
        _auSource.ArmIdr();
        if (requestKeyframe)
        {
            RequestKeyframe(force: true);
        }
    }

    private List<RTCIceServer> BuildIceServers(WebrtcIceServerDto[]? portalServers)
    {
        var list = new List<RTCIceServer>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Portal servers come before the configured list, so when a URL appears in both, the
        // portal entry and its credentials are kept.
        if (portalServers is not null)
        {
            foreach (var server in portalServers)
            {
                foreach (var url in server.Urls ?? Array.Empty<string>())
                {
                    TryAdd(url, server.Username, server.Credential);
                }
            }
        }

        foreach (var url in _stunUrls)
        {
            TryAdd(url, null, null);
        }

        return list;

        void TryAdd(string url, string? username, string? credential)
        {
            // Only URLs the policy accepts as STUN are added, so other server types from the
            // portal are skipped.
            if (!DirectWebrtcIcePolicy.IsStunUrl(url))
            {
                return;
            }
            var normalized = url.Trim();
            // Duplicates are removed after trimming and ignoring case, so "stun:x:3478" and "
            // STUN:x:3478" keep only the first.
            if (!seen.Add(normalized))
            {
                return;
            }

            list.Add(new RTCIceServer
            {
                urls = normalized,
                username = username,
                credential = credential
            });
        }
    }

    private void BindDataChannel(RTCDataChannel dc)
    {
        // Only the two known labels are stored in fields; channels with other labels still get the
        // message handler below.
        var label = dc.label ?? "";
        if (string.Equals(label, "dl-move", StringComparison.OrdinalIgnoreCase))
        {
            _moveChannel = dc;
        }
        else if (string.Equals(label, "dl-control", StringComparison.OrdinalIgnoreCase))
        {
            _controlChannel = dc;
        }

        dc.onmessage += (_, _, data) =>
        {
            if (data is null || data.Length <= 0 || _disposed != 0)
            {
                return;
            }

            // A 9-byte message starting with 254 is echoed back unchanged on the same channel, and
            // only while the channel is open.
            if (data.Length == 9 && data[0] == 254)
            {
                if (dc.readyState == RTCDataChannelState.open)
                {
                    dc.send(data, 0, data.Length);
                }
                return;
            }

            // A message starting with 253 that does not parse as a probe falls through and goes to
            // the helper as input.
            if (data[0] == WebrtcControlChannelProbe.Marker &&
                WebrtcControlChannelProbe.TryParseRequest(data, out var probeId, out var requestedChunks))
            {
                RespondToCapacityProbe(dc, probeId, requestedChunks);
                return;
            }

            // Everything else is forwarded to the helper as raw input bytes, and the call is not
            // awaited.
            _pipeServer.WriteInputToHelperAsync(data.AsMemory(), CancellationToken.None);
        };

        dc.onopen += () =>
        {
            _logger.LogInformation(
                "WebRTC data channel open session {SessionId} label={Label}",
                _sessionId,
                label);
        };
    }

    private void RequestKeyframe(bool force)
    {
        // _firstFrame decides, from the current tick and the force flag, whether this request goes
        // to the helper.
        if (!_firstFrame.TryRequestKeyframe(Environment.TickCount64, force))
        {
            return;
        }

        _pipeServer.WriteInputToHelperAsync(
            CaptureProtocol.BuildRequestKeyframeInput().AsMemory(),
            CancellationToken.None);
    }

    private void RespondToCapacityProbe(RTCDataChannel dc, uint probeId, int requestedChunks)
    {
        if (dc.readyState != RTCDataChannelState.open || _disposed != 0)
        {
            return;
        }
        // The budget may reduce or refuse the requested count; the same 16384 value is also passed
        // to BuildResponse.
        if (!_capacityProbeBudget.TryAccept(
                requestedChunks,
                PathProbeLimits.ChunkSizeBytes,
                Environment.TickCount64,
                out var chunkCount,
                out var rejection))
        {
            _logger.LogDebug(
                "WebRTC capacity probe rejected for session {SessionId}: {Reason}",
                _sessionId,
                rejection);
            return;
        }

        // The responses are sent on a pool thread so the data-channel message handler returns at
        // once; each chunk first checks for dispose and an open channel, so the loop stops early
        // if either changes.
        _ = Task.Run(() =>
        {
            try
            {
                for (var index = 0; index < chunkCount; index++)
                {
                    if (_disposed != 0 || dc.readyState != RTCDataChannelState.open)
                    {
                        return;
                    }
                    var response = WebrtcControlChannelProbe.BuildResponse(
                        probeId,
                        (ushort)index,
                        PathProbeLimits.ChunkSizeBytes);
                    dc.send(response, 0, response.Length);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "WebRTC capacity probe echo fault for session {SessionId}", _sessionId);
            }
        }, CancellationToken.None);
    }

    private void MaybeLogFirstFrame()
    {
        var pc = _pc;
        // _firstFrame decides from the tick whether a progress line is due; no line is logged
        // otherwise.
        if (!_firstFrame.TryFormatLine(
                Environment.TickCount64,
                _sessionId,
                _auSource.IsWaitingForIdr,
                pc?.connectionState == RTCPeerConnectionState.connected,
                out var line))
        {
            return;
        }

        _logger.LogInformation("{Line}", line);
    }

    private void NotifyCaptureQuality(bool p2pLive)
    {
        // The ceiling comes from zero inputs and is sent only while P2P is live; otherwise the
        // limit fields are zero as well.
        var ceiling = CaptureWebrtcQualityPolicy.ForP2p(0, 0, 0);
        var input = CaptureProtocol.BuildWebrtcStatsInput(
            p2pLive,
            0,
            0,
            0,
            0,
            0,
            0,
            p2pLive ? (ushort)ceiling.MaxLongEdge : (ushort)0,
            p2pLive ? (ushort)ceiling.MaxBitrateKbps : (ushort)0,
            p2pLive ? (byte)ceiling.TargetFps : (byte)0);
        _pipeServer.WriteInputToHelperAsync(input.AsMemory(), CancellationToken.None);

        // Going live asks for a forced keyframe, so the browser's first decodable frame arrives
        // without waiting for the helper's own schedule.
        if (p2pLive)
        {
            RequestKeyframe(force: true);
        }
    }

    private Task SetStateAndNotifyAsync(string state, CancellationToken ct)
    {
        // The state is changed under the lock and then sent to the browser without holding the
        // lock.
        lock (_sync)
        {
            _state = state;
        }

        return SendSignalingAsync(
            new WebrtcSignalingPayload
            {
                Kind = "state",
                SessionId = _sessionId.ToString("N"),
                Ticket = _ticket,
                State = state
            },
            ct);
    }

    private async Task NotifyErrorAsync(string code, string message, CancellationToken ct)
    {
        await SendSignalingAsync(
                new WebrtcSignalingPayload
                {
                    Kind = "error",
                    SessionId = _sessionId.ToString("N"),
                    Ticket = _ticket,
                    State = "failed",
                    ErrorCode = code,
                    ErrorMessage = message
                },
                ct)
            .ConfigureAwait(false);
    }

    private async Task SendSignalingAsync(WebrtcSignalingPayload payload, CancellationToken ct)
    {
        if (_disposed != 0)
        {
            return;
        }

        try
        {
            // The wait sits outside the inner try, so a cancelled wait never releases a semaphore
            // it did not take.
            await _relayWrite.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await FrameIo.WriteFrameAsync(
                        _relayStream,
                        MessageType.WebrtcSignaling,
                        _sessionId,
                        HandshakeSerialization.ToUtf8Json(payload),
                        ct)
                    .ConfigureAwait(false);
            }
            finally
            {
                _relayWrite.Release();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // ignore
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "WebRTC signaling send fault for session {SessionId}", _sessionId);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call does any work; every later call, and every other entry point, sees
        // the flag and returns.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Relayed video is restored before the peer closes, so the viewer does not lose video
        // during teardown.
        _tcpVideo.RestoreTcpVideo();

        RTCPeerConnection? pc;
        // The peer is taken out under the lock and closed outside it, and any fault from close is
        // ignored.
        lock (_sync)
        {
            pc = _pc;
            _pc = null;
        }

        try
        {
            pc?.close();
        }
        catch
        {
            // ignored
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }
}
