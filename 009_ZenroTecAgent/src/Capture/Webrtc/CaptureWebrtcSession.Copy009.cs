using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;
using ZenroTec.Protocol.Transport;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using IceServer = SIPSorcery.Net.RTCIceServer;
using RTCPeerConnection = SIPSorcery.Net.RTCPeerConnection;

namespace ZenroTec.Agent.Capture.Webrtc;

/// <summary>
/// Agent-side H.264 RTP sender. Receives IPC AU frames, sends only to the WebRTC track.
/// TCP CaptureVideo stays the rollback path and is not used while this session is live.
/// </summary>
internal sealed class CaptureWebrtcSession : ICaptureWebrtcSession, ICaptureEncodedVideoSink, IAsyncDisposable
{
    private const uint DefaultRtpDuration = 3000;
    private readonly Guid _sessionId;
    private readonly string _ticket;
    private readonly Stream _relayStream;
    private readonly SemaphoreSlim _relayWrite;
    private readonly CapturePipeServer _pipeServer;
    private readonly ILogger _logger;
    private readonly object _sync = new();
    private readonly string[] _stunUrls;
    private readonly WebrtcH264AccessUnitSource _auSource = new();
    private readonly WebrtcTcpVideoGate _tcpVideo = new();
    private readonly WebrtcRtpSendCounters _rtpCounters = new();
    private readonly WebrtcFirstFramePath _firstFrame = new();
    private readonly PathProbeBudget _capacityProbeBudget = new();
    private byte[]? _lastVideoConfigAvcC;
    private RTCPeerConnection? _pc;
    private RTCDataChannel? _moveChannel;
    private RTCDataChannel? _controlChannel;
    private uint _lastRtpTimestamp;
    private bool _haveRtpTimestamp;
    private int _disposed;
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
        _stunUrls = stunUrls ?? Array.Empty<string>();
    }

    /// <summary>Capture loop must not send TCP video while this returns true.</summary>
    public bool SuppressTcpVideo => _tcpVideo.TcpVideoSuppressed;

    public async Task HandleSignalingAsync(WebrtcSignalingPayload payload, CancellationToken ct)
    {
        if (_disposed != 0)
        {
            return;
        }

        if (!WebrtcSignalingTicket.FixedEquals(_ticket, payload.Ticket))
        {
            _logger.LogWarning(
                "WebRTC signaling rejected for session {SessionId}: ticket mismatch kind={Kind}",
                _sessionId,
                payload.Kind);
            return;
        }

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

        _firstFrame.NoteCaptureFrame();

        var pc = _pc;
        if (pc == null)
        {
            return;
        }

        // Never decode/encode here. Browser keeps decoding TCP video until media-live.
        if (CaptureProtocol.TryReadFrameHeader(payload, out var type, out var framePayload) &&
            type == (byte)CaptureMessageType.VideoConfig)
        {
            // VideoConfig is also fed to the AU source so it learns the stream parameters before
            // any access unit arrives.
            _auSource.TryOnCaptureProtocolFrame(payload, out _, out _, out _);
            if (CaptureProtocol.TryParseVideoConfigFrame(
                    framePayload,
                    out _,
                    out _,
                    out var avcC))
            {
                // TCP VideoConfig and WebRTC StreamConfig must track the same avcC. If
                // capture resets or the browser restarts, this boundary forces IDR while
                // next-frame desktop switches still use Section/None on the same stream.
                var previousAvcC = _lastVideoConfigAvcC;
                _lastVideoConfigAvcC = avcC.ToArray();
                // Only a changed decoder configuration asks for a keyframe; a repeated identical
                // config does not.
                if (previousAvcC == null ||
                    !H264AvcC.IsSameDecoderConfiguration(previousAvcC, avcC))
                {
                    RequestKeyframe(force: false);
                }
            }

            MaybeLogFirstFrame();
            return;
        }

        // RTP is withheld until the peer is connected and H.264 was negotiated; TCP video keeps
        // running meanwhile.
        if (!WebrtcFirstFramePath.CanSendRtp(
                suppressTcpVideo: false,
                pcPresent: true,
                connected: pc.connectionState == RTCPeerConnectionState.connected,
                h264Negotiated: _firstFrame.H264Negotiated,
                out var blocked))
        {
            MaybeLogFirstFrame();
            return;
        }

        if (!_auSource.TryOnCaptureProtocolFrame(payload, out var annexB, out var isKeyframe, out var timestampUs))
        {
            // Frames dropped while waiting for an IDR are counted for first-frame diagnostics and
            // are not treated as errors.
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
        if (_disposed != 0 || annexB.Length == 0)
        {
            _firstFrame.NoteSendError("empty_au");
            return;
        }

        if (!WebrtcFirstFramePath.CanSendRtp(
                suppressTcpVideo: false,
                pcPresent: true,
                connected: pc.connectionState == RTCPeerConnectionState.connected,
                h264Negotiated: _firstFrame.H264Negotiated,
                out var where))
        {
            _firstFrame.NoteSendError(where);
            MaybeLogFirstFrame();
            return;
        }

        var duration = DefaultRtpDuration;
        // Converts capture microseconds to the 90 kHz RTP clock: 33,333 us becomes 2,999 ticks.
        // The uint cast wraps, and the delta below relies on unsigned wraparound.
        var rtpTimestamp = (uint)(timestampUs * 90UL / 1000UL);
        if (_haveRtpTimestamp)
        {
            // Unsigned subtraction: a timestamp that goes backwards gives a huge value, which
            // fails the range check and keeps the default duration.
            var delta = rtpTimestamp - _lastRtpTimestamp;
            // Only deltas under one second at 90 kHz are trusted; zero, backwards or stalled gaps
            // fall back to 3000 ticks, about 33 ms at 30 fps.
            if (delta > 0 && delta < 90_000)
            {
                duration = delta;
            }
        }

        // Updated even when the delta was rejected, so the next frame measures from this one and
        // not from a stale anchor.
        _lastRtpTimestamp = rtpTimestamp;
        _haveRtpTimestamp = true;

        _firstFrame.NoteSendAttempt();
        _firstFrame.NoteCompleteAu();
        try
        {
            // Without a negotiated video track, send nothing and re-arm for IDR, so the first
            // frame after recovery is a keyframe.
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
            // After a failed send the decoder may be missing reference frames, so hold frames
            // until a fresh IDR arrives.
            _auSource.ArmIdr();
            RequestKeyframe(force: true);
            MaybeLogFirstFrame();
            return;
        }

        // Read before NoteRtpSendSucceeded so the first-AU log line fires exactly once per peer.
        var wasFirstRtp = !_tcpVideo.RtpSendSucceeded;
        _tcpVideo.NoteRtpSendSucceeded();

        _firstFrame.NoteSendSuccess();
        if (isKeyframe)
        {
            _firstFrame.NoteKeyframeSent();
        }

        _rtpCounters.NoteAccessUnit(annexB.Length, isKeyframe);
        if (_rtpCounters.TryFormatLine(
                Environment.TickCount64,
                _sessionId,
                _auSource.Width,
                _auSource.Height,
                _auSource.IsWaitingForIdr,
                out var countersLine))
        {
            _logger.LogInformation("{Line}", countersLine);
        }

        if (wasFirstRtp)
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
        RTCPeerConnection? pc = null;
        // An offer without SDP is ignored before teardown, so the current peer survives a
        // malformed offer.
        if (string.IsNullOrWhiteSpace(payload.Sdp))
        {
            return;
        }

        // Tear down previous peer for this session (same WebRTC session id).
        lock (_sync)
        {
            _pc?.close();
            _pc = null;
            _moveChannel = null;
            _controlChannel = null;
            // Per-peer state is reset under the lock together with the peer swap, so frames
            // arriving in between see no peer and are skipped.
            _tcpVideo.ResetForNewPeer();
            _firstFrame.Reset();
            _haveRtpTimestamp = false;
            _auSource.ResetForPeer();
        }

        try
        {
            var config = new RTCConfiguration
            {
                iceServers = BuildIceServers(payload.IceServers),
            };

            pc = new RTCPeerConnection(config);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WebRTC peer create failed for session {SessionId}", _sessionId);
            await NotifyErrorAsync("webrtc_peer_create_failed", "Не удалось создать WebRTC peer.", ct).ConfigureAwait(false);
            return;
        }

        var track = new MediaStreamTrack(
            new VideoFormat(
                VideoCodecsEnum.H264,
                96,
                90000,
                "level-asymmetry-allowed=1;packetization-mode=1;profile-level-id=42e01f"),
            MediaStreamStatusEnum.SendOnly);
        pc.addTrack(track);

        // Assumed true until OnVideoFormatsNegotiated reports otherwise, so sending is not blocked
        // before that callback runs.
        _firstFrame.H264Negotiated = true;

        pc.OnVideoFormatsNegotiated += formats =>
        {
            var h264 = false;
            var pt = 0;
            var clock = 0;
            if (formats != null)
            {
                foreach (var f in formats)
                {
                    if (f.Codec == VideoCodecsEnum.H264 ||
                        WebrtcH264RtpFormat.IsH264CodecName(f.FormatName))
                    {
                        h264 = true;
                        pt = f.FormatID;
                        clock = f.ClockRate;
                        break;
                    }
                }
            }

            _firstFrame.H264Negotiated = h264;
            _logger.LogInformation(
                "WebRTC video formats negotiated session {SessionId} h264={H264} pt={PayloadType} clock={Clock}",
                _sessionId,
                h264,
                pt,
                clock);
        };

        pc.onicecandidate += candidate =>
        {
            if (candidate == null || _disposed != 0)
            {
                return;
            }

            // Local candidates the direct ICE policy rejects are never signalled to the browser.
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

            _ = SendSignalingAsync(new WebrtcSignalingPayload
            {
                Kind = "ice-candidate",
                SessionId = _sessionId.ToString("N"),
                Ticket = _ticket,
                Candidate = normalized.Candidate,
                SdpMid = normalized.SdpMid,
                SdpMLineIndex = normalized.SdpMLineIndex,
            }, CancellationToken.None);
        };

        pc.onconnectionstatechange += state =>
        {
            if (state == RTCPeerConnectionState.connected)
            {
                // A new connection starts on an IDR, so the browser decoder gets a decodable first
                // frame.
                _auSource.ArmIdr();
                RequestKeyframe(force: true);
                _ = SetStateAndNotifyAsync("connected", CancellationToken.None);
                MaybeLogFirstFrame();
            }
            else if (state is RTCPeerConnectionState.failed or RTCPeerConnectionState.closed)
            {
                // On failure or close, TCP video resumes under the same session with a fresh
                // keyframe.
                RestoreTcpVideoOfSameSession(requestKeyframe: true);
                var phase = state == RTCPeerConnectionState.failed ? "failed" : "closed";
                _ = SetStateAndNotifyAsync(phase, CancellationToken.None);
            }
        };

        pc.ondatachannel += dc =>
        {
            if (dc == null)
            {
                return;
            }

            BindDataChannel(dc);
        };

        var offer = new RTCSessionDescriptionInit
        {
            type = RTCSdpType.offer,
            sdp = DirectWebrtcIcePolicy.FilterRemoteSdp(payload.Sdp),
        };

        // The remote SDP is filtered by the direct ICE policy before it is applied.
        var remoteResult = pc.setRemoteDescription(offer);
        if (remoteResult != SetDescriptionResultEnum.OK)
        {
            _logger.LogWarning(
                "WebRTC setRemoteDescription failed for session {SessionId}: {Result}",
                _sessionId,
                remoteResult);
            // A rejected offer closes the new peer; _pc stays null because the old one was already
            // torn down.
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

        // The peer is published only after a successful answer, so frame and ICE handlers never
        // use a half-built peer.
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

        await SendSignalingAsync(new WebrtcSignalingPayload
        {
            Kind = "answer",
            SessionId = _sessionId.ToString("N"),
            Ticket = _ticket,
            SdpType = "answer",
            Sdp = answer.sdp,
        }, ct).ConfigureAwait(false);

        // TCP remains on until viewer confirms DataChannelDq <video>.readyState >= 2.
        RequestKeyframe(force: true);
    }

    private void HandleRemoteIce(WebrtcSignalingPayload payload)
    {
        var pc = _pc;
        if (pc == null || string.IsNullOrWhiteSpace(payload.Candidate))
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
                sdpMLineIndex = (ushort)Math.Max(0, payload.SdpMLineIndex ?? 0),
            });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "WebRTC addIceCandidate fault for session {SessionId}", _sessionId);
        }
    }

    private void HandleRemoteState(WebrtcSignalingPayload payload)
    {
        var phase = payload.State ?? "";
        // Exact, case-sensitive match, unlike the other phases. The peer stays open here; only
        // video returns to TCP.
        if (phase == "adaptive-tcp")
        {
            // Instant A→B is a pure protocol handoff: fresh IDR on the existing
            // peer/io, no DataChannelDq reopen and no frame-deadline probe.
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

        if (string.Equals(phase, "media-live", StringComparison.OrdinalIgnoreCase))
        {
            // Viewer has a real decoded/presented WebRTC frame. Do not re-armWait:
            // video.readyState can already be HAVE_CURRENT_DATA / play landed early.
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

        var fallback = string.Equals(phase, "fallback", StringComparison.OrdinalIgnoreCase);
        var tcpRecover = string.Equals(phase, "tcp-recover", StringComparison.OrdinalIgnoreCase);
        var failed = string.Equals(phase, "failed", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(phase, "closed", StringComparison.OrdinalIgnoreCase);
        // Unknown phases are ignored and leave the peer and TCP state as they are.
        if (!fallback && !tcpRecover && !failed)
        {
            return;
        }

        // Read before RestoreTcpVideo, so the log shows whether the viewer was live before
        // fallback.
        var browserLive = _tcpVideo.BrowserMediaLive;

        RestoreTcpVideoOfSameSession(requestKeyframe: true);
        NotifyCaptureQuality(p2pLive: false);
        lock (_sync)
        {
            // close may throw on an already-failed peer; teardown must still clear the fields.
            try
            {
                _pc?.close();
            }
            catch
            {
                // ignore
            }

            _pc = null;
            _moveChannel = null;
            _controlChannel = null;

            _state = tcpRecover ? "tcp-recover" : "fallback";
        }

        _logger.LogInformation(
            "WebRTC {Mode} for session {SessionId} remoteState={State} browserLive={BrowserLive}",
            tcpRecover ? "tcp-recover" : "fallback",
            _sessionId,
            payload.State,
            browserLive);
    }

    private void RestoreTcpVideoOfSameSession(bool requestKeyframe)
    {
        // P2P and TCP are two transports of one DesktopReady VideoStream.
        // Returning to TCP must be the same way: fresh TCP IDR under the same
        // viewerSessionId, with no transport-level video handoff or QoS reset.
        _tcpVideo.RestoreTcpVideo();
        // Re-arming here keeps stale RTP deltas from reaching the browser if P2P is used again.
        _auSource.ArmIdr();
        if (requestKeyframe)
        {
            RequestKeyframe(force: true);
        }
    }

    private List<IceServer> BuildIceServers(WebrtcIceServerDto[]? portalServers)
    {
        var list = new List<IceServer>();
        // Deduplicates by trimmed URL, ignoring case; portal servers are added first, so their
        // credentials win over duplicate configured URLs.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (portalServers != null)
        {
            foreach (var s in portalServers)
            {
                foreach (var url in s.Urls ?? Array.Empty<string>())
                {
                    AddIceServer(url, s.Username, s.Credential, list, seen);
                }
            }
        }

        foreach (var url in _stunUrls)
        {
            AddIceServer(url, null, null, list, seen);
        }

        return list;
    }

    private static void AddIceServer(
        string url,
        string? username,
        string? credential,
        List<IceServer> list,
        HashSet<string> seen)
    {
        // Only STUN URLs are kept, so relay servers are never used and the link stays direct.
        if (!DirectWebrtcIcePolicy.IsStunUrl(url))
        {
            return;
        }

        var u = url.Trim();
        if (!seen.Add(u))
        {
            return;
        }

        list.Add(new IceServer
        {
            urls = u,
            username = username,
            credential = credential,
        });
    }

    private void BindDataChannel(RTCDataChannel dc)
    {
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
            if (data is not { Length: > 0 } || _disposed != 0)
            {
                return;
            }

            // A 9-byte message starting with 0xFE is echoed back unchanged on the same channel and
            // never reaches the helper.
            if (data.Length == 9 && data[0] == 0xFE)
            {
                if (dc.readyState == RTCDataChannelState.open)
                {
                    dc.send(data, 0, data.Length);
                }

                return;
            }

            // 0xFD messages that parse as probe requests are answered here. Others, including
            // unparsed ones, go to the helper as input.
            if (data[0] == 0xFD &&
                WebrtcControlChannelProbe.TryParseRequest(
                    data,
                    out var probeId,
                    out var requestedChunks))
            {
                RespondToCapacityProbe(dc, probeId, requestedChunks);
                return;
            }

            // Fire-and-forget, so input order on the pipe depends on the pipe server's own
            // ordering.
            _ = _pipeServer.WriteInputToHelperAsync(data);
        };

        dc.onopen += () =>
        {
            _logger.LogInformation("WebRTC data channel open session {SessionId} label={Label}", _sessionId, label);
        };
    }

    private void RequestKeyframe(bool force)
    {
        // Throttled by the first-frame path unless force is set; a suppressed request sends
        // nothing to the helper.
        if (!_firstFrame.TryRequestKeyframe(Environment.TickCount64, force))
        {
            return;
        }

        // Do not ArmIdr here: first-frame diag checks IsWaitingForIdr after this call,
        // which would look like a send error. Callers that lose RTP ArmIdr separately.
        _ = _pipeServer.WriteInputToHelperAsync(CaptureProtocol.BuildRequestKeyframeInput());
    }

    private void RespondToCapacityProbe(RTCDataChannel dc, uint probeId, int requestedChunks)
    {
        if (dc.readyState != RTCDataChannelState.open || _disposed != 0)
        {
            return;
        }

        // The budget limits chunk count and rate over time, so a viewer cannot make the agent send
        // unbounded 16384-byte echoes.
        if (!_capacityProbeBudget.TryAccept(
                requestedChunks,
                16384,
                Environment.TickCount64,
                out var chunkCount,
                out var rejectReason))
        {
            _logger.LogDebug(
                "WebRTC capacity probe rejected for session {SessionId}: {Reason}",
                _sessionId,
                rejectReason);
            return;
        }

        // Every accepted probe is echoed in-order on the already-open control
        // channel, so minute-scale measurement costs neither a TURN allocation
        // nor another WebRTC peer instance.
        _ = Task.Run(() =>
        {
            try
            {
                for (var chunk = 0; chunk < chunkCount; chunk++)
                {
                    if (_disposed != 0 || dc.readyState != RTCDataChannelState.open)
                    {
                        return;
                    }

                    var response = WebrtcControlChannelProbe.BuildResponse(
                        probeId,
                        (ushort)chunk,
                        16384);
                    dc.send(response, 0, response.Length);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "WebRTC capacity probe echo fault for session {SessionId}", _sessionId);
            }
        });
    }

    private void MaybeLogFirstFrame()
    {
        var pc = _pc;
        if (!_firstFrame.TryFormatLine(
                Environment.TickCount64,
                _sessionId,
                _auSource.IsWaitingForIdr,
                pc != null && pc.connectionState == RTCPeerConnectionState.connected,
                out var line))
        {
            return;
        }

        _logger.LogInformation("{Line}", line);
    }

    private void NotifyCaptureQuality(bool p2pLive)
    {
        // Quality limits are sent only while P2P is live; zeros tell the helper to drop the P2P
        // ceiling.
        var ceiling = CaptureWebrtcQualityPolicy.ForP2p();
        var input = CaptureProtocol.BuildWebrtcStatsInput(
            p2pLive: p2pLive,
            videoWidth: 0,
            videoHeight: 0,
            framesDecoded: 0,
            framesDropped: 0,
            framesReceived: 0,
            keyFramesDecoded: 0,
            maxLongEdge: p2pLive ? (ushort)ceiling.MaxLongEdge : (ushort)0,
            maxBitrateKbps: p2pLive ? (ushort)ceiling.MaxBitrateKbps : (ushort)0,
            maxFps: p2pLive ? (byte)ceiling.TargetFps : (byte)0);
        _ = _pipeServer.WriteInputToHelperAsync(input);

        if (p2pLive)
        {
            RequestKeyframe(force: true);
        }
    }

    private Task SetStateAndNotifyAsync(string state, CancellationToken ct)
    {
        lock (_sync)
        {
            _state = state;
        }

        return SendSignalingAsync(new WebrtcSignalingPayload
        {
            Kind = "state",
            SessionId = _sessionId.ToString("N"),
            Ticket = _ticket,
            State = state,
        }, ct);
    }

    /// <summary>
    /// The error also carries State "failed", so the viewer can treat it as a state change.
    /// </summary>
    private async Task NotifyErrorAsync(string code, string message, CancellationToken ct)
    {
        await SendSignalingAsync(new WebrtcSignalingPayload
        {
            Kind = "error",
            SessionId = _sessionId.ToString("N"),
            Ticket = _ticket,
            State = "failed",
            ErrorCode = code,
            ErrorMessage = message,
        }, ct).ConfigureAwait(false);
    }

    private async Task SendSignalingAsync(WebrtcSignalingPayload payload, CancellationToken ct)
    {
        if (_disposed != 0)
        {
            return;
        }

        try
        {
            // The relay stream is shared; the semaphore keeps signalling frames from interleaving
            // with other writers.
            await _relayWrite.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await FrameIo.WriteFrameAsync(
                    _relayStream,
                    MessageType.WebrtcSignaling,
                    _sessionId,
                    HandshakeSerialization.ToUtf8Json(payload),
                    ct).ConfigureAwait(false);
            }
            finally
            {
                _relayWrite.Release();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "WebRTC signaling send fault for session {SessionId}", _sessionId);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes; later and concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // TCP video is restored before the peer closes, so the capture loop never sees suppressed
        // TCP with no peer.
        _tcpVideo.RestoreTcpVideo();
        RTCPeerConnection? pc;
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
            // ignore
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }
}
