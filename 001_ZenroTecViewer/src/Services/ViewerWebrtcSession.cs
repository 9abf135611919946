/*
 * Runs the viewer side of a WebRTC video session over SIPSorcery and decides when to give up on it
 * in favour of the TCP capture path. StartAsync builds a receive-only H.264 peer and two data
 * channels, sends an offer through the injected signaling callback, and arms a connect timer that
 * is later replaced by a first-frame timer. HandleSignaling feeds answers and remote ICE
 * candidates back in. The first decoded WebRTC frame marks the session media-live and starts a
 * once-per-second stats loop that measures throughput, decode rate, RTT and capacity and can
 * trigger a TCP handoff or fallback. FallbackAsync moves the session into a terminal state, and
 * the decode and present properties read that state.
 */
using System.Buffers.Binary;
using System.Net;
using System.Threading.Channels;
using ZenroTec.Protocol.Capture;
using ZenroTec.Protocol.Transport;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// Shared mutable flags are guarded by _sync, _disposed is read and written through
/// Volatile/Interlocked, and transport switching is delegated to the _handoff gate, so the public
/// properties can be polled from decoder threads while signaling and timer callbacks run elsewhere.
/// </summary>
internal sealed class ViewerWebrtcSession : IAsyncDisposable
{
    private readonly Guid _sessionId;
    private readonly string _ticket;
    private readonly WebrtcIceServerDto[] _iceServers;
    private readonly int _connectTimeoutMs;
    private readonly int _firstFrameTimeoutMs;
    private readonly ILogger _logger;
    private readonly Func<WebrtcSignalingPayload, CancellationToken, Task> _sendSignaling;
    private readonly Func<byte[], CancellationToken, Task> _sendCaptureInput;
    private readonly bool _directOnly;

    private RTCPeerConnection? _pc;
    private RTCDataChannel? _moveChannel;
    private RTCDataChannel? _controlChannel;
    private CancellationTokenSource? _timeoutsCts;
    /// <summary>
    /// Generation number returned by _incomingIce.Reset at start; queued remote candidates are
    /// tagged with it so ones from an older start are dropped in AddIceAsync.
    /// </summary>
    private int _generation;
    private int _disposed;

    private readonly object _sync = new();
    private bool _answerReceived;
    private bool _iceConnected;
    private bool _mediaLive;
    private bool _terminal;
    private bool _hadMediaLive;

    /// <summary>
    /// Holds remote ICE candidates that arrive before the answer has been applied, then drains them
    /// into the peer once the remote description is ready.
    /// </summary>
    private readonly WebrtcIncomingIceQueue _incomingIce = new();
    private string _iceCandidateType = "unknown";
    private string _selectedPairKey = "";
    private string _fallbackReason = "";
    /// <summary>
    /// Control-channel round-trip time in milliseconds, set from the echoed ping stamp; stays
    /// +infinity until the first reply arrives, and the pair log then reports null.
    /// </summary>
    private double _pathRtt = double.PositiveInfinity;
    public double PathRttMs => _pathRtt;

    public bool IsTerminal => _terminal;

    /// <summary>
    /// Decides which transport's video is decoded and shown during a switch between WebRTC and TCP;
    /// its State, ConfirmedTcp and ConsumeWebrtc values drive most of the decode and present
    /// decisions below.
    /// </summary>
    private readonly TransportHandoffGate _handoff = new(false, 3000, null);
    public event Action<bool>? WeakWindowObserved;

    /// <summary>
    /// Per-second counters that the stats loop swaps to zero each window to derive ReceiveKbps and
    /// DecodedFps.
    /// </summary>
    private long _rtpBytesWindow;
    private int _decodedFramesWindow;
    private int _receiveKbps;
    private int _decodedFps;
    private long _statsWindowStartMs;
    /// <summary>
    /// TickCount64 of the last H.264 frame from the peer; the stats loop treats a gap longer than
    /// DecoderWarmupMs as a stall, and 0 means no frame has arrived yet.
    /// </summary>
    private long _lastVideo;
    private long _handoffStartedMs;
    /// <summary>
    /// Diagnostic counts for the current handoff, reset in ApplyTransportAsync and written only to
    /// the handoff log lines.
    /// </summary>
    private int _handoffTcpReceived;
    private int _handoffTcpDecoded;
    private int _handoffRtcDecoded;
    /// <summary>
    /// Consecutive stats windows that looked weak or fully stalled; four hard-stall windows in a
    /// row trigger an emergency TCP restore.
    /// </summary>
    private int _weakWindows;
    private int _hardStallWindows;
    /// <summary>
    /// Until this tick, weak and stall windows are not counted, so a decoder that was just
    /// reconfigured has time to produce frames.
    /// </summary>
    private long _decoderWarmupUntilTickMs;

    /// <summary>
    /// At most one capacity probe is in flight; replies with a probe id other than _capacityProbeId
    /// are ignored.
    /// </summary>
    private PathProbeMeasurement? _capacityProbe;
    private uint _capacityProbeId;
    private long _lastCapacityProbeAtMs;
    private long _lastCapacityMeasuredAtMs;
    /// <summary>
    /// Last finite probe result; LastCapacityProbeKbps exposes it for 45 s after it was measured
    /// and returns NaN after that.
    /// </summary>
    private double _lastCapacityProbeKbps = double.NaN;
    private const long CapacityProbeCooldownMs = 30_000;
    /// <summary>
    /// RTCP loss and jitter older than this many milliseconds are reported as NaN by LossPercent
    /// and JitterMs.
    /// </summary>
    private const long RtcpStatsFreshMs = 12_000;
    private double _rtcpLossPercent = double.NaN;
    private double _rtcpJitterMs = double.NaN;
    private long _rtcpStatsAtMs;
    /// <summary>
    /// Also used as the no-video stall limit in the stats loop and as part of the handoff wait in
    /// ApplyTransportAsync.
    /// </summary>
    private const long DecoderWarmupMs = 3_000;

    public ViewerWebrtcSession(
        Guid sessionId,
        string ticket,
        WebrtcIceServerDto[]? iceServers,
        int connectTimeoutMs,
        int firstFrameTimeoutMs,
        ILogger logger,
        Func<WebrtcSignalingPayload, CancellationToken, Task> sendSignaling,
        Func<byte[], CancellationToken, Task> sendCaptureInput,
        bool directOnly = false)
    {
        _sessionId = sessionId;
        _ticket = ticket;
        // A null server list becomes empty, and the policy gets directOnly so it can pick which
        // servers to keep; the result is both given to the peer and echoed in the offer payload.
        _iceServers = CaptureWebrtcIcePolicy.SelectServers(iceServers ?? [], directOnly);
        _connectTimeoutMs = WebrtcTimeouts.ClampConnectTimeoutMs(connectTimeoutMs);
        _firstFrameTimeoutMs = WebrtcTimeouts.ClampFirstFrameTimeoutMs(firstFrameTimeoutMs);
        _logger = logger;
        _sendSignaling = sendSignaling;
        _sendCaptureInput = sendCaptureInput;
        _directOnly = directOnly;
    }

    /// <summary>
    /// True only between the first decoded WebRTC frame and fallback, and not while the handoff
    /// gate has confirmed TCP; TrySendInput uses it to decide whether input may go over the data
    /// channels.
    /// </summary>
    public bool IsMediaLive
    {
        get
        {
            lock (_sync)
                return _mediaLive && !_terminal && !_handoff.ConfirmedTcp;
        }
    }

    /// <summary>
    /// TCP video is decoded whenever WebRTC is not yet live, has failed, or the handoff gate asks
    /// for it, so both decoders can run during a switch.
    /// </summary>
    public bool ShouldDecodeTcpVideo
    {
        get
        {
            lock (_sync)
                return !_mediaLive || _terminal || _handoff.DecodeTcpVideo;
        }
    }

    public bool ShouldDecodeWebrtcVideo => _handoff.ConsumeWebrtc;

    /// <summary>
    /// A TCP frame is shown only when WebRTC is not live, has ended, or TCP is confirmed; a WebRTC
    /// frame is shown unless the session ended or TCP is confirmed. This keeps a single source on
    /// screen once a handoff settles.
    /// </summary>
    public bool ShouldPresentDecodedFrame(bool fromWebrtc)
    {
        if (!fromWebrtc)
            return !_mediaLive || _terminal || _handoff.ConfirmedTcp;
        return !_terminal && !_handoff.ConfirmedTcp;
    }

    /// <summary>
    /// Reports TCP only when the gate is settled and not reporting P2P as live.
    /// </summary>
    public bool IsTcpTransport => _handoff is { P2pLiveReporting: false, State: TransportHandoffState.Stable };

    public bool P2pLiveReporting => _handoff.P2pLiveReporting;

    public double LastCapacityProbeKbps
    {
        get
        {
            lock (_sync)
                return Environment.TickCount64 - _lastCapacityMeasuredAtMs <= 45_000 ? _lastCapacityProbeKbps : double.NaN;
        }
    }

    public long LastCapacityMeasuredAtMs
    {
        get { lock (_sync) return _lastCapacityMeasuredAtMs; }
    }

    /// <summary>
    /// Example: a value stamped at tick 100,000 is returned until tick 112,000 and becomes NaN
    /// after that.
    /// </summary>
    public double LossPercent
    {
        get
        {
            lock (_sync)
                return double.IsFinite(_rtcpLossPercent)
                       && Environment.TickCount64 - _rtcpStatsAtMs <= RtcpStatsFreshMs
                    ? _rtcpLossPercent
                    : double.NaN;
        }
    }

    public double JitterMs
    {
        get
        {
            lock (_sync)
                return double.IsFinite(_rtcpJitterMs)
                       && Environment.TickCount64 - _rtcpStatsAtMs <= RtcpStatsFreshMs
                    ? _rtcpJitterMs
                    : double.NaN;
        }
    }

    public string IceCandidateType
    {
        get { lock (_sync) return _iceCandidateType; }
    }

    public string FallbackReason
    {
        get { lock (_sync) return _fallbackReason; }
    }

    public int ReceiveKbps
    {
        get { lock (_sync) return _receiveKbps; }
    }

    public int DecodedFps
    {
        get { lock (_sync) return _decodedFps; }
    }

    public event Action<byte[], bool>? AccessUnitReceived;
    public event Action? StateChanged;

    /// <summary>
    /// Sets up the peer and sends the offer. Every failure before the offer is sent ends in
    /// FallbackAsync with hadMediaLive false, so the caller sees a terminal session rather than an
    /// exception. The signaling send itself does not throw, because SendSignalingAsync logs its
    /// faults.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        // The queue restarts under a new generation before any candidate can arrive for this peer.
        _generation = _incomingIce.Reset();

        RTCPeerConnection pc;
        try
        {
            var config = new RTCConfiguration { iceServers = BuildIceServers(_iceServers) };
            pc = new RTCPeerConnection(config);
            _logger.LogInformation(
                "WebRTC viewer ICE mode for session {SessionId}: directOnly={DirectOnly}, configuredIceServers={IceServers}",
                _sessionId,
                _directOnly,
                _iceServers.Length);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WebRTC viewer peer create failed for session {SessionId}", _sessionId);
            await FallbackAsync("webrtc_peer_create_failed", false, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Offers one H.264 format with the RTP payload type and clock rate from
        // WebrtcH264RtpFormat, and the SDP format parameters written as given.
        var h264Format = new VideoFormat(
            VideoCodecsEnum.H264,
            WebrtcH264RtpFormat.PayloadType,
            WebrtcH264RtpFormat.ClockRate,
            "level-asymmetry-allowed=1;packetization-mode=1;profile-level-id=42e01f");
        // A receive-only track means the viewer never sends video; frames arrive through
        // OnVideoFrameReceived.
        pc.addTrack(new MediaStreamTrack(h264Format, MediaStreamStatusEnum.RecvOnly));
        pc.OnVideoFrameReceived += OnVideoFrameReceived;
        pc.OnSendReport += OnSendReport;
        // Local candidates are filtered by the direct-only policy and rewritten into browser form;
        // any that fail either step are not sent. The send is fire-and-forget, and
        // CancellationToken.None lets a candidate go out even if the start token is cancelled.
        pc.onicecandidate += candidate =>
        {
            if (candidate == null || Volatile.Read(ref _disposed) != 0)
                return;
            if (!CaptureWebrtcIcePolicy.AllowsCandidate(candidate.candidate, _directOnly))
                return;
            if (!WebrtcIceCandidateFormat.TryNormalizeForBrowser(
                    candidate.candidate,
                    candidate.sdpMid,
                    candidate.sdpMLineIndex,
                    out var browserCandidate))
                return;
            NoteIceType(browserCandidate.Candidate);
            _ = SendSignalingAsync(
                new WebrtcSignalingPayload
                {
                    Kind = "ice-candidate",
                    SessionId = _sessionId.ToString("N"),
                    Ticket = _ticket,
                    Candidate = browserCandidate.Candidate,
                    SdpMid = browserCandidate.SdpMid,
                    SdpMLineIndex = browserCandidate.SdpMLineIndex,
                },
                CancellationToken.None);
        };
        // Either the peer or the ICE state reaching connected calls OnIceConnected, and its
        // _iceConnected flag makes the second call a no-op. Failed or closed leads to fallback,
        // which becomes tcp-recover if media was ever live.
        pc.onconnectionstatechange += state =>
        {
            if (state == RTCPeerConnectionState.connected)
            {
                OnIceConnected();
                return;
            }

            if (state is RTCPeerConnectionState.failed or RTCPeerConnectionState.closed)
            {
                var reason = state == RTCPeerConnectionState.failed ? "failed" : "closed";
                _ = FallbackAsync(reason, HadMediaLive, CancellationToken.None);
            }
        };
        pc.oniceconnectionstatechange += ice =>
        {
            if (ice == RTCIceConnectionState.connected)
                OnIceConnected();
        };

        try
        {
            // Pointer movement goes on an unordered channel with no retransmits, so a lost packet
            // is dropped rather than delaying newer positions.
            _moveChannel = await pc.createDataChannel(
                "dl-move",
                new RTCDataChannelInit
                {
                    ordered = false,
                    maxRetransmits = 0,
                }).ConfigureAwait(false);
            // The control channel is ordered and reliable; it carries other input, the RTT ping
            // and the capacity probe traffic.
            _controlChannel = await pc.createDataChannel(
                "dl-control",
                new RTCDataChannelInit { ordered = true }).ConfigureAwait(false);
            _controlChannel.onmessage += (_, _, data) =>
            {
                // A 9-byte message led by 254 has the same shape as the ping built in the stats
                // loop, and its big-endian stamp is subtracted from now. Example: a stamp of
                // 50,000 read at tick 50,040 gives a 40 ms RTT.
                if (data.Length == 9 && data[0] == 254)
                {
                    _pathRtt = Environment.TickCount64 - BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(1));
                    return;
                }

                // Messages led by the probe marker that parse as probe responses are passed to the
                // running measurement; anything else on this channel is ignored.
                if (data is [WebrtcControlChannelProbe.Marker, ..]
                    && WebrtcControlChannelProbe.TryParseResponse(
                        data,
                        out var probeId,
                        out var chunkIndex,
                        out var payloadLength))
                {
                    NoteCapacityProbeChunk(probeId, chunkIndex, payloadLength);
                }
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WebRTC viewer data channels failed for session {SessionId}", _sessionId);
            pc.close();
            await FallbackAsync("webrtc_negotiation_failed", false, cancellationToken).ConfigureAwait(false);
            return;
        }

        RTCSessionDescriptionInit offer;
        try
        {
            // The peer is closed here as well as in the previous catch because it was created but
            // never published to _pc, so ClosePeer could not reach it.
            offer = pc.createOffer(new RTCOfferOptions());
            await pc.setLocalDescription(offer).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WebRTC viewer createOffer failed for session {SessionId}", _sessionId);
            pc.close();
            await FallbackAsync("webrtc_negotiation_failed", false, cancellationToken).ConfigureAwait(false);
            return;
        }

        // _pc is published only once the local description is set; until then ApplyAnswerAsync and
        // EnqueueRemoteIce see null and do not touch the peer.
        lock (_sync)
            _pc = pc;

        var signaling = new WebrtcSignalingPayload
        {
            Kind = "offer",
            SessionId = _sessionId.ToString("N"),
            Ticket = _ticket,
            SdpType = "offer",
            Sdp = offer.sdp,
            IceServers = _iceServers,
            ConnectTimeoutMs = _connectTimeoutMs,
            FirstFrameTimeoutMs = _firstFrameTimeoutMs,
        };
        _logger.LogInformation(
            "WebRTC viewer offer created for session {SessionId} {Describe}",
            _sessionId,
            WebrtcSignalingLog.Describe(signaling));
        await SendSignalingAsync(signaling, cancellationToken).ConfigureAwait(false);
        // The connect timer starts only after the offer send has returned, so the connect budget
        // does not include the time spent building the offer.
        ArmConnectTimeout();
    }

    /// <summary>
    /// Drops everything once disposed or when _ticket does not match. Answers are applied without
    /// awaiting, candidates pass the direct-only filter before being queued, and a remote error
    /// goes straight to fallback.
    /// </summary>
    public void HandleSignaling(WebrtcSignalingPayload payload)
    {
        if (Volatile.Read(ref _disposed) != 0 || payload is null)
            return;
        if (!WebrtcSignalingTicket.FixedEquals(_ticket, payload.Ticket))
        {
            _logger.LogWarning(
                "WebRTC viewer signaling rejected for session {SessionId}: ticket mismatch {Describe}",
                _sessionId,
                WebrtcSignalingLog.Describe(payload));
            return;
        }

        switch (payload.Kind)
        {
            case "answer":
                _ = ApplyAnswerAsync(payload);
                break;
            case "ice-candidate":
                if (!CaptureWebrtcIcePolicy.AllowsCandidate(payload.Candidate, _directOnly))
                {
                    _logger.LogInformation(
                        "WebRTC direct-only candidate skipped for session {SessionId}: type={CandidateType}",
                        _sessionId,
                        WebrtcIceCandidateLog.Parse(payload.Candidate).CandidateType);
                    break;
                }

                EnqueueRemoteIce(payload);
                break;
            case "error":
                // The remote error code passes through ViewerWebrtcFallback.Allow before it
                // becomes the fallback reason, and FallbackAsync passes the reason through Allow
                // again.
                _ = FallbackAsync(ViewerWebrtcFallback.Allow(payload.ErrorCode), HadMediaLive, CancellationToken.None);
                break;
            default:
                _logger.LogDebug(
                    "WebRTC viewer signaling ignored for session {SessionId}: {Describe}",
                    _sessionId,
                    WebrtcSignalingLog.Describe(payload));
                break;
        }
    }

    /// <summary>
    /// Returns false whenever the input should go another way. That covers a path policy that
    /// rejects it given IsMediaLive, a missing channel, a channel that is not open, or a send that
    /// throws.
    /// </summary>
    public bool TrySendInput(ReadOnlySpan<byte> payload)
    {
        if (!ViewerWebrtcInputPath.TrySelectDataChannel(IsMediaLive, payload, out var channelLabel))
            return false;

        RTCDataChannel? channel;
        lock (_sync)
        {
            // The channel reference is taken under the lock because ClosePeer clears both fields
            // under the same lock.
            channel = string.Equals(channelLabel, "dl-move", StringComparison.Ordinal)
                ? _moveChannel
                : _controlChannel;
        }

        if (channel is null || channel.readyState != RTCDataChannelState.open)
            return false;

        try
        {
            // The span is copied because RTCDataChannel.send takes a byte array.
            var bytes = payload.ToArray();
            channel.send(bytes, 0, bytes.Length);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void NoteDecodedFrame() => NoteDecodedFrame(fromWebrtc: true, isKeyframe: false);

    /// <summary>
    /// Called for frames decoded from either transport. During a handoff it counts frames for the
    /// log. A WebRTC frame also feeds the fps window and may confirm media-live, and a TCP frame
    /// tells the gate whether it was a keyframe. The gate's state before and after the call shows
    /// whether this frame completed the handoff.
    /// </summary>
    public void NoteDecodedFrame(bool fromWebrtc, bool isKeyframe)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;
        var handoffBefore = _handoff.State;

        if (handoffBefore != TransportHandoffState.Stable)
        {
            if (fromWebrtc)
                Interlocked.Increment(ref _handoffRtcDecoded);
            else
                Interlocked.Increment(ref _handoffTcpDecoded);
        }

        if (fromWebrtc)
        {
            _handoff.NoteWebrtcDecoded();
            lock (_sync)
                _decodedFramesWindow++;
            // Fired on every WebRTC frame; ConfirmMediaLiveAsync returns at once after the first
            // one, so only one media-live transition happens.
            _ = ConfirmMediaLiveAsync();
        }
        else
        {
            _handoff.NoteTcpDecoded(isKeyframe);
        }

        if (handoffBefore != TransportHandoffState.Stable && _handoff.State == TransportHandoffState.Stable)
            _logger.LogInformation(
                "Capture handoff decoded confirmation session={SessionId} candidate={Candidate} keyframe={Keyframe} elapsedMs={Elapsed}",
                _sessionId,
                handoffBefore,
                isKeyframe,
                Environment.TickCount64 - _handoffStartedMs);
    }

    /// <summary>
    /// Logging only: counts TCP access units during a pending switch to TCP and logs the first one
    /// and every keyframe.
    /// </summary>
    public void NoteTcpAccessUnitReceived(bool keyframe)
    {
        if (_handoff.State != TransportHandoffState.PendingTcp)
            return;
        var count = Interlocked.Increment(ref _handoffTcpReceived);
        if (count == 1 || keyframe)
            _logger.LogInformation(
                "Capture handoff TCP AU received session={SessionId} keyframe={Keyframe} count={Count}",
                _sessionId,
                keyframe,
                count);
    }

    /// <summary>
    /// Clears the weak-window count and opens a 3 s window in which the stats loop counts neither
    /// weak nor stall windows.
    /// </summary>
    public void NoteDecoderReconfigured()
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;
        lock (_sync)
        {
            _weakWindows = 0;
            _decoderWarmupUntilTickMs = Environment.TickCount64 + DecoderWarmupMs;
        }
    }

    /// <summary>
    /// Ignores empty SDP. _answerReceived is set even if the peer is not published yet, so a later
    /// connect timeout reports connect-timeout rather than negotiation failure. A rejected SDP
    /// leads to fallback. Otherwise queued candidates are drained, but only if this is still the
    /// current generation and this call is the one that marks the remote description ready.
    /// </summary>
    private async Task ApplyAnswerAsync(WebrtcSignalingPayload payload)
    {
        if (string.IsNullOrWhiteSpace(payload.Sdp))
            return;

        RTCPeerConnection? pc;
        int generation;
        lock (_sync)
        {
            pc = _pc;
            generation = _generation;
            _answerReceived = true;
        }

        if (pc == null)
            return;

        // The remote SDP is filtered by the direct ICE policy before being applied.
        var result = pc.setRemoteDescription(new RTCSessionDescriptionInit
        {
            type = RTCSdpType.answer,
            sdp = DirectWebrtcIcePolicy.FilterRemoteSdp(payload.Sdp),
        });
        if (result != SetDescriptionResultEnum.OK)
        {
            _logger.LogWarning(
                "WebRTC viewer setRemoteDescription failed for session {SessionId}: {Result}",
                _sessionId,
                result);
            await FallbackAsync("webrtc_remote_sdp_failed", false, CancellationToken.None).ConfigureAwait(false);
            return;
        }

        if (!_incomingIce.IsCurrent(generation))
            return;
        // TryMarkRemoteDescriptionReady returns false if the description was already marked for
        // this generation, so this answer does not start a second drain.
        if (!_incomingIce.TryMarkRemoteDescriptionReady(generation))
            return;
        await _incomingIce.DrainAsync(
            generation,
            candidate => AddIceAsync(pc, generation, candidate))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Each non-empty candidate is queued under the current generation. If the answer is already
    /// applied and the peer exists, the queue is drained at once; otherwise the drain in
    /// ApplyAnswerAsync picks it up later.
    /// </summary>
    private void EnqueueRemoteIce(WebrtcSignalingPayload payload)
    {
        if (string.IsNullOrWhiteSpace(payload.Candidate))
            return;

        NoteIceType(payload.Candidate);

        int generation;
        RTCPeerConnection? pc;
        lock (_sync)
        {
            generation = _generation;
            pc = _pc;
        }

        if (!_incomingIce.Enqueue(
            new WebrtcIncomingIceCandidate
            {
                Candidate = payload.Candidate,
                SdpMid = payload.SdpMid,
                SdpMLineIndex = payload.SdpMLineIndex,
            },
            generation))
            return;

        if (pc != null && _incomingIce.RemoteDescriptionReady)
        {
            _ = _incomingIce.DrainAsync(
                generation,
                candidate => AddIceAsync(pc, generation, candidate));
        }
    }

    /// <summary>
    /// Synchronous despite its Task shape. Stale-generation candidates, candidates arriving after
    /// disposal, and candidates the direct policy rejects are dropped. A missing or negative line
    /// index becomes 0.
    /// </summary>
    private Task AddIceAsync(RTCPeerConnection pc, int generation, WebrtcIncomingIceCandidate candidate)
    {
        if (!_incomingIce.IsCurrent(generation))
            return Task.CompletedTask;
        if (Volatile.Read(ref _disposed) != 0)
            return Task.CompletedTask;
        if (!DirectWebrtcIcePolicy.AllowsCandidate(candidate.Candidate))
            return Task.CompletedTask;

        pc.addIceCandidate(new RTCIceCandidateInit
        {
            candidate = candidate.Candidate,
            sdpMid = candidate.SdpMid,
            sdpMLineIndex = (ushort)Math.Max(0, candidate.SdpMLineIndex ?? 0),
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the last reception report block of each video RTCP report and stores loss and jitter
    /// with a timestamp. Errors are swallowed so a bad report cannot break the RTP callback.
    /// </summary>
    private void OnSendReport(SDPMediaTypesEnum media, RTCPCompoundPacket report)
    {
        try
        {
            if (Volatile.Read(ref _disposed) != 0 || media != SDPMediaTypesEnum.video)
                return;
            var blocks = report?.ReceiverReport?.ReceptionReports;
            if (blocks is not { Count: > 0 })
                return;

            var sample = blocks[^1];
            // FractionLost is scaled to a percentage of 255 and clamped. Example: 51 becomes 20%.
            var loss = Math.Clamp(sample.FractionLost / 255.0 * 100.0, 0, 100);
            // Jitter is divided by 90 to give milliseconds. Example: 450 becomes 5 ms.
            var jitter = sample.Jitter / 90.0;

            lock (_sync)
            {
                _rtcpLossPercent = loss;
                _rtcpJitterMs = jitter;
                _rtcpStatsAtMs = Environment.TickCount64;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Non-empty H.264 frames always count toward the byte window and _lastVideo, even when the
    /// gate is not consuming WebRTC, so the stall and throughput checks still see the stream during
    /// a TCP handoff.
    /// </summary>
    private void OnVideoFrameReceived(IPEndPoint _, uint __, byte[] frame, VideoFormat format)
    {
        if (Volatile.Read(ref _disposed) != 0 || frame is not { Length: > 0 })
            return;
        if (format.Codec != VideoCodecsEnum.H264
            && !WebrtcH264RtpFormat.IsH264CodecName(format.FormatName))
            return;

        Interlocked.Add(ref _rtpBytesWindow, frame.Length);
        _lastVideo = Environment.TickCount64;

        if (!_handoff.ConsumeWebrtc)
            return;

        var isKeyframe = LooksLikeIdr(frame);
        AccessUnitReceived?.Invoke(frame, isKeyframe);
    }

    /// <summary>
    /// Scans for a 3-byte (00 00 01) or 4-byte (00 00 00 01) start code and returns true when the
    /// next NAL header's low five bits equal 5. Example: 00 00 01 65 gives 0x65 &amp; 0x1F = 5, so
    /// the frame counts as a keyframe.
    /// </summary>
    private static bool LooksLikeIdr(ReadOnlySpan<byte> annexB)
    {
        for (var i = 0; i < annexB.Length - 4; i++)
        {
            if (annexB[i] != 0 || annexB[i + 1] != 0)
                continue;
            var start = -1;
            if (annexB[i + 2] == 1)
                start = i + 3;
            else if (i + 3 < annexB.Length && annexB[i + 2] == 0 && annexB[i + 3] == 1)
                start = i + 4;
            if (start >= 0 && start < annexB.Length && (annexB[start] & 0x1F) == 5)
                return true;
        }

        return false;
    }

    /// <summary>
    /// The first call that finds the session neither disposed, terminal nor already live sets both
    /// live flags; every other call returns from inside the lock. The winning call stops the
    /// first-frame timer, announces media-live, and starts the single stats loop.
    /// </summary>
    private async Task ConfirmMediaLiveAsync()
    {
        var confirm = false;
        lock (_sync)
        {
            if (_disposed != 0 || _terminal || _mediaLive)
                return;
            _mediaLive = true;
            _hadMediaLive = true;
            confirm = true;
        }

        if (!confirm)
            return;

        CancelTimeouts();
        _logger.LogInformation("WebRTC viewer media-live for session {SessionId}", _sessionId);
        await SendSignalingAsync(
            new WebrtcSignalingPayload
            {
                Kind = "state",
                SessionId = _sessionId.ToString("N"),
                Ticket = _ticket,
                State = "media-live",
            },
            CancellationToken.None).ConfigureAwait(false);
        StartStatsLoop();
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Runs once per session. It switches from the connect timer to the first-frame timer, so
    /// reaching connected does not yet count as success.
    /// </summary>
    private void OnIceConnected()
    {
        lock (_sync)
        {
            if (_iceConnected || _terminal || _disposed != 0)
                return;
            _iceConnected = true;
        }

        CancelTimeouts();
        ArmFirstFrameTimeout();
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Any earlier timer is cancelled first, so only one timeout is pending. When the delay
    /// completes with no ICE connection, the reason shows whether an answer was ever received.
    /// </summary>
    private void ArmConnectTimeout()
    {
        CancelTimeouts();
        var cts = new CancellationTokenSource();
        _timeoutsCts = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(_connectTimeoutMs, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            bool connected;
            bool answered;
            lock (_sync)
            {
                if (_terminal || _mediaLive || _disposed != 0)
                    return;
                connected = _iceConnected;
                answered = _answerReceived;
            }

            if (connected)
                return;

            var reason = answered ? "connect-timeout" : "webrtc_negotiation_failed";
            await FallbackAsync(reason, false, CancellationToken.None).ConfigureAwait(false);
        }, CancellationToken.None);
    }

    /// <summary>
    /// Fires first-frame-timeout unless the session has gone live, ended, or been disposed during
    /// the wait.
    /// </summary>
    private void ArmFirstFrameTimeout()
    {
        CancelTimeouts();
        var cts = new CancellationTokenSource();
        _timeoutsCts = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(_firstFrameTimeoutMs, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            lock (_sync)
            {
                if (_terminal || _mediaLive || _disposed != 0)
                    return;
            }

            await FallbackAsync("first-frame-timeout", false, CancellationToken.None).ConfigureAwait(false);
        }, CancellationToken.None);
    }

    /// <summary>
    /// Runs once a second until the session is disposed, ends, or stops being live. Each pass can
    /// roll back a handoff that is overdue, sends an RTT ping, and checks for a video stall. It
    /// then turns the window counters into kbps and fps, tracks weak and hard-stall windows, runs
    /// the capacity probe, refreshes the ICE pair, and reports stats over the capture input
    /// channel.
    /// </summary>
    private void StartStatsLoop()
    {
        _statsWindowStartMs = Environment.TickCount64;
        _ = Task.Run(async () =>
        {
            while (Volatile.Read(ref _disposed) == 0)
            {
                try
                {
                    await Task.Delay(1000, CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                    return;
                }

                bool live;
                lock (_sync)
                    live = _mediaLive && !_terminal;
                if (!live || _disposed != 0)
                    return;

                // A handoff that passed its deadline is rolled back here as well as in
                // ApplyTransportAsync, and the peer is told which transport is now in effect.
                if (_handoff.RollbackIfDue())
                {
                    _logger.LogWarning(
                        "Capture handoff timeout session={SessionId} elapsedMs={Elapsed} tcpReceived={TcpReceived} tcpDecoded={TcpDecoded} rtcDecoded={RtcDecoded}",
                        _sessionId,
                        Environment.TickCount64 - _handoffStartedMs,
                        _handoffTcpReceived,
                        _handoffTcpDecoded,
                        _handoffRtcDecoded);
                    _logger.LogInformation(
                        "WebRTC transport handoff rolled back for session {SessionId}: transport={Transport}",
                        _sessionId,
                        _handoff.ConfirmedTcp ? "Tcp" : "WebRtc");
                    if (_handoff.ConfirmedTcp)
                        await SendStateAsync("adaptive-tcp", CancellationToken.None).ConfigureAwait(false);
                    else
                        await SendStateAsync("media-live", CancellationToken.None).ConfigureAwait(false);
                }

                var now = Environment.TickCount64;
                var channel = _controlChannel;
                if (channel?.readyState == RTCDataChannelState.open)
                {
                    var ping = new byte[9];
                    ping[0] = 254;
                    BinaryPrimitives.WriteInt64BigEndian(ping.AsSpan(1), now);
                    _controlChannel!.send(ping, 0, ping.Length);
                }

                // More than 3 s without any H.264 frame, while TCP is not confirmed, ends the
                // session as a recovery and stops the loop.
                if (_lastVideo > 0
                    && now - _lastVideo > DecoderWarmupMs
                    && !_handoff.ConfirmedTcp)
                {
                    await FallbackAsync("failed", true, CancellationToken.None).ConfigureAwait(false);
                    break;
                }

                // Kbps is bits divided by elapsed milliseconds. Example: 250,000 bytes in 1,000 ms
                // gives 2,000 kbps, and 30 frames in the same window gives 30 fps. The max of 1
                // avoids division by zero.
                var windowMs = Math.Max(1, now - _statsWindowStartMs);
                _statsWindowStartMs = now;
                var bytes = Interlocked.Exchange(ref _rtpBytesWindow, 0);
                int frames;
                lock (_sync)
                {
                    frames = _decodedFramesWindow;
                    _decodedFramesWindow = 0;
                }

                var receiveKbps = (int)Math.Max(0, bytes * 8 / windowMs);
                var fps = frames * 1000.0 / windowMs;

                bool warmupActive;
                lock (_sync)
                    warmupActive = now < _decoderWarmupUntilTickMs;
                var webrtcDecoding = _handoff.ConsumeWebrtc;
                // A window is weak when WebRTC is being decoded outside warmup at under 5 fps
                // while more than 100 kbps arrives; a hard stall is under 1 fps with more than 200
                // kbps. Any window that fails the test resets its counter.
                _weakWindows = webrtcDecoding && !warmupActive && fps < 5 && receiveKbps > 100
                    ? _weakWindows + 1
                    : 0;
                _hardStallWindows = webrtcDecoding && !warmupActive && fps < 1 && receiveKbps > 200
                    ? _hardStallWindows + 1
                    : 0;
                // Listeners are told every window whether the current one was weak.
                if (_weakWindows >= 1)
                    WeakWindowObserved?.Invoke(true);
                else
                    WeakWindowObserved?.Invoke(false);

                // Four consecutive hard-stall windows, about 4 s, force a switch to TCP; the
                // counter is reset first so the next pass starts counting again.
                if (_hardStallWindows >= 4)
                {
                    _logger.LogWarning(
                        "WebRTC hard decode stall ({Windows} windows, kbps={Kbps}) for session {SessionId}: emergency TCP restore",
                        _hardStallWindows,
                        receiveKbps,
                        _sessionId);
                    _hardStallWindows = 0;
                    await ApplyTransportAsync(true, emergency: true, CancellationToken.None).ConfigureAwait(false);
                }

                MaybeRunCapacityProbe(now);
                RefreshSelectedCandidatePair();

                lock (_sync)
                {
                    _receiveKbps = receiveKbps;
                    _decodedFps = (int)Math.Clamp(Math.Round(fps), 0, int.MaxValue);
                }

                // When P2P is not reported live, every field passed after the flag is zero. When
                // it is, fps fills both rate fields and is clamped to ushort, and the quality caps
                // come from CaptureWebrtcQualityPolicy.ForP2p. Send failures are ignored.
                var p2p = _handoff.P2pLiveReporting;
                var p2pQuality = CaptureWebrtcQualityPolicy.ForP2p(0, 0, 0);
                var statsInput = CaptureProtocol.BuildWebrtcStatsInput(
                    p2p,
                    p2p ? (ushort)Math.Clamp(Math.Round(fps), 0, ushort.MaxValue) : (ushort)0,
                    p2p ? (ushort)Math.Clamp(Math.Round(fps), 0, ushort.MaxValue) : (ushort)0,
                    p2p ? (ushort)Math.Clamp(receiveKbps, 0, ushort.MaxValue) : (ushort)0,
                    0,
                    0,
                    0,
                    p2p ? (ushort)p2pQuality.MaxLongEdge : (ushort)0,
                    p2p ? (ushort)p2pQuality.MaxBitrateKbps : (ushort)0,
                    p2p ? (byte)p2pQuality.TargetFps : (byte)0);

                try
                {
                    await _sendCaptureInput(statsInput, CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                }

                StateChanged?.Invoke();
            }
        }, CancellationToken.None);
    }

    public Task SelectTcpAsync(bool tcp, CancellationToken ct)
        => ApplyTransportAsync(tcp, false, ct);

    /// <summary>
    /// Asks the gate to switch transport and waits until it settles. Returns wantTcp unchanged when
    /// WebRTC is not live or has ended, and true when the gate reports the switch as already done.
    /// Otherwise it polls every 50 ms for up to 4 s. It returns true only if the gate settles on
    /// the requested transport; in every other case the peer is told the transport actually in
    /// effect and the result is false.
    /// </summary>
    public async Task<bool> ApplyTransportAsync(bool wantTcp, bool emergency, CancellationToken ct)
    {
        if (_terminal || !_mediaLive)
            return wantTcp;
        if (!_handoff.TryBegin(wantTcp, out var reason))
        {
            if (reason == "already")
                return true;
            _logger.LogDebug(
                "WebRTC transport handoff not started for session {SessionId}: {Reason}",
                _sessionId,
                reason);
            return false;
        }

        _handoffStartedMs = Environment.TickCount64;
        Interlocked.Exchange(ref _handoffTcpReceived, 0);
        Interlocked.Exchange(ref _handoffTcpDecoded, 0);
        Interlocked.Exchange(ref _handoffRtcDecoded, 0);
        _logger.LogInformation(
            "Capture handoff begin session={SessionId} candidate={Candidate} emergency={Emergency}",
            _sessionId,
            wantTcp ? "Tcp" : "WebRtc",
            emergency);

        // Only a switch to TCP is announced up front; a switch back to WebRTC announces media-live
        // only after the gate confirms it.
        if (wantTcp)
        {
            await SendStateAsync("adaptive-tcp", ct).ConfigureAwait(false);
            _logger.LogInformation(
                "Capture handoff command sent session={SessionId} state=adaptive-tcp",
                _sessionId);
        }

        StateChanged?.Invoke();
        // Deadline is 3,000 + 1,000 ms. Example: a start at tick 10,000 waits until 14,000 at
        // most.
        var deadline = Environment.TickCount64 + DecoderWarmupMs + 1_000;
        while (Environment.TickCount64 < deadline)
        {
            if (ct.IsCancellationRequested || _terminal || _disposed != 0)
                return false;
            if (_handoff.State == TransportHandoffState.Stable)
                break;
            try
            {
                await Task.Delay(50, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                return false;
            }
        }

        if (_handoff.State == TransportHandoffState.Stable && _handoff.ConfirmedTcp == wantTcp)
        {
            _logger.LogInformation(
                "Capture handoff committed session={SessionId} transport={Transport} elapsedMs={Elapsed}",
                _sessionId,
                wantTcp ? "Tcp" : "WebRtc",
                Environment.TickCount64 - _handoffStartedMs);
            if (!wantTcp)
                await SendStateAsync("media-live", ct).ConfigureAwait(false);
            StateChanged?.Invoke();
            return true;
        }

        if (_handoff.RollbackIfDue())
        {
            _logger.LogWarning(
                "Capture handoff timeout session={SessionId} elapsedMs={Elapsed} tcpReceived={TcpReceived} tcpDecoded={TcpDecoded} rtcDecoded={RtcDecoded}",
                _sessionId,
                Environment.TickCount64 - _handoffStartedMs,
                _handoffTcpReceived,
                _handoffTcpDecoded,
                _handoffRtcDecoded);
        }

        if (_handoff.ConfirmedTcp)
            await SendStateAsync("adaptive-tcp", ct).ConfigureAwait(false);
        else
            await SendStateAsync("media-live", ct).ConfigureAwait(false);
        StateChanged?.Invoke();
        return false;
    }

    /// <summary>
    /// Only the first call has any effect: it marks the session terminal, stops counting it as
    /// live, and records the filtered reason. The state reported is tcp-recover if media was ever
    /// live and fallback otherwise. The peer is closed after the state message is sent.
    /// </summary>
    private async Task FallbackAsync(string reason, bool hadMediaLive, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            if (_terminal || _disposed != 0)
                return;
            _terminal = true;
            _mediaLive = false;
            _fallbackReason = ViewerWebrtcFallback.Allow(reason);
        }

        // Tells the gate the transport failed, so the decode and present properties switch over to
        // TCP.
        _handoff.NoteTransportFailed(false);
        CancelTimeouts();

        var state = hadMediaLive ? "tcp-recover" : "fallback";
        _logger.LogInformation(
            "WebRTC viewer {State} for session {SessionId} reason={Reason}",
            state,
            _sessionId,
            ViewerWebrtcFallback.Allow(reason));

        await SendSignalingAsync(
            new WebrtcSignalingPayload
            {
                Kind = "state",
                SessionId = _sessionId.ToString("N"),
                Ticket = _ticket,
                State = state,
                ErrorCode = ViewerWebrtcFallback.Allow(reason),
            },
            cancellationToken).ConfigureAwait(false);

        ClosePeer();
        StateChanged?.Invoke();
    }

    private Task SendStateAsync(string state, CancellationToken ct)
        => SendSignalingAsync(
            new WebrtcSignalingPayload
            {
                Kind = "state",
                SessionId = _sessionId.ToString("N"),
                Ticket = _ticket,
                State = state,
            },
            ct);

    /// <summary>
    /// Called once per stats pass and only while P2P is not reported live. A finished probe
    /// publishes its kbps if finite. An unfinished probe is kept for up to 35 s from its start and
    /// then dropped. A new probe is sent only 30 s after the previous one and only on an open
    /// control channel.
    /// </summary>
    private void MaybeRunCapacityProbe(long now)
    {
        if (_handoff.P2pLiveReporting)
        {
            _capacityProbe = null;
            return;
        }

        var measurement = _capacityProbe;
        if (measurement is not null)
        {
            measurement.CloseIfOverdue();
            // CloseIfOverdue runs first so a probe that has run past its time can still count as
            // complete and yield a result on this pass.
            if (measurement.IsComplete)
            {
                var measuredKbps = measurement.TryGetKbps();
                if (double.IsFinite(measuredKbps))
                {
                    lock (_sync)
                    {
                        _lastCapacityProbeKbps = measuredKbps;
                        _lastCapacityMeasuredAtMs = now;
                    }
                }
                _capacityProbe = null;
            }
            else if (now - _lastCapacityProbeAtMs < 35_000)
                return;
            else
                _capacityProbe = null;
        }

        if (now - _lastCapacityProbeAtMs < CapacityProbeCooldownMs)
            return;

        var channel = _controlChannel;
        if (channel is not { readyState: RTCDataChannelState.open })
            return;

        _lastCapacityProbeAtMs = now;
        // The probe id is the low 32 bits of the current tick, so replies from an older probe fail
        // the id check in NoteCapacityProbeChunk.
        _capacityProbeId = unchecked((uint)now);
        // The same count, 16, is given to the measurement and to the request it is matched
        // against.
        _capacityProbe = new PathProbeMeasurement(16, now);
        try
        {
            var request = WebrtcControlChannelProbe.BuildRequest(_capacityProbeId, 16);
            channel.send(request, 0, WebrtcControlChannelProbe.RequestLength);
        }
        catch (Exception ex)
        {
            _capacityProbe = null;
            _logger.LogDebug(
                ex,
                "WebRTC capacity probe request failed for session {SessionId}",
                _sessionId);
        }
    }

    /// <summary>
    /// Chunks whose id matches the current probe are added to its measurement; others are ignored.
    /// </summary>
    private void NoteCapacityProbeChunk(uint probeId, ushort chunkIndex, int payloadLength)
    {
        if (probeId != _capacityProbeId)
            return;
        _capacityProbe?.NoteChunk(payloadLength, chunkIndex);
    }

    /// <summary>
    /// Reads the peer's selected candidate pair each stats pass and logs the route type and the
    /// full pair only when they change; an empty classification leaves both unchanged.
    /// </summary>
    private void RefreshSelectedCandidatePair()
    {
        var pc = _pc;
        if (pc is null)
            return;

        if (!WebrtcSelectedIcePair.TryDescribe(pc, out var local, out var remote))
            return;

        var iceType = WebrtcSelectedIcePair.Classify(local.Type, remote.Type);
        if (iceType.Length == 0)
            return;

        lock (_sync)
        {
            if (!string.Equals(_iceCandidateType, iceType, StringComparison.Ordinal))
            {
                _iceCandidateType = iceType;
                _logger.LogInformation(
                    "WebRTC selected ICE route for session {SessionId}: {Route}",
                    _sessionId,
                    iceType);
            }

            var pairKey = $"{local}|{remote}";
            if (_selectedPairKey != pairKey)
            {
                _selectedPairKey = pairKey;
                _logger.LogInformation(
                    "WebRTC selected ICE pair for session {SessionId}: selected=True route={Route} localType={LocalType} localProtocol={LocalProtocol} localAddress={LocalAddress} localPort={LocalPort} remoteType={RemoteType} remoteProtocol={RemoteProtocol} remoteAddress={RemoteAddress} remotePort={RemotePort} pathRttMs={PathRttMs}",
                    _sessionId,
                    iceType,
                    local.Type,
                    local.Protocol,
                    local.Address,
                    local.Port,
                    remote.Type,
                    remote.Protocol,
                    remote.Address,
                    remote.Port,
                    double.IsFinite(_pathRtt) ? (double?)_pathRtt : null);
            }
        }
    }

    private bool HadMediaLive
    {
        get
        {
            lock (_sync)
                return _hadMediaLive;
        }
    }

    /// <summary>
    /// Logs the type of each candidate seen, in both directions, at debug level only.
    /// </summary>
    private void NoteIceType(string candidate)
    {
        var parsed = WebrtcIceCandidateLog.Parse(candidate);
        _logger.LogDebug(
            "WebRTC ICE candidate seen for session {SessionId}: type={Type}",
            _sessionId,
            parsed.CandidateType);
    }

    private static string PreferIceType(string current, string incoming)
    {
        if (string.IsNullOrEmpty(current) || current == "unknown")
            return incoming;
        return current;
    }

    /// <summary>
    /// Produces one server entry per distinct trimmed URL, compared without regard to case. A URL
    /// listed under several entries keeps the credentials of the first one, and blank URLs are
    /// skipped.
    /// </summary>
    private static List<RTCIceServer> BuildIceServers(WebrtcIceServerDto[] servers)
    {
        var list = new List<RTCIceServer>();
        var seenUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in servers)
        foreach (var url in entry.Urls ?? [])
        {
            if (string.IsNullOrWhiteSpace(url))
                continue;
            if (!seenUrls.Add(url.Trim()))
                continue;
            list.Add(new RTCIceServer
            {
                urls = url.Trim(),
                username = entry.Username,
                credential = entry.Credential,
            });
        }

        return list;
    }

    /// <summary>
    /// Never throws to its callers. Nothing is sent after disposal, a cancellation caused by the
    /// given token is ignored quietly, and any other fault is logged with the payload kind and
    /// state.
    /// </summary>
    private async Task SendSignalingAsync(WebrtcSignalingPayload payload, CancellationToken ct)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;
        try
        {
            await _sendSignaling(payload, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "WebRTC viewer signaling send fault for session {SessionId}: kind={Kind} state={State}",
                _sessionId,
                payload.Kind,
                payload.State);
        }
    }

    /// <summary>
    /// The exchange hands the current source to exactly one caller, so two threads cannot cancel
    /// and dispose it twice. A timer waiting on it sees the cancellation and exits.
    /// </summary>
    private void CancelTimeouts()
    {
        var cts = Interlocked.Exchange(ref _timeoutsCts, null);
        if (cts is null)
            return;
        try
        {
            cts.Cancel();
        }
        catch
        {
        }

        cts.Dispose();
    }

    /// <summary>
    /// The peer and channel fields are cleared under the lock before closing, so TrySendInput and
    /// the stats loop stop using them; errors from close are ignored.
    /// </summary>
    private void ClosePeer()
    {
        RTCPeerConnection? pc;
        lock (_sync)
        {
            pc = _pc;
            _pc = null;
            _moveChannel = null;
            _controlChannel = null;
        }

        try
        {
            pc?.close();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only the first call runs: it stops the timers, closes the peer, and resets the ICE queue, so
    /// candidates still queued are discarded.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        CancelTimeouts();
        ClosePeer();
        _incomingIce.Reset();
        await Task.CompletedTask.ConfigureAwait(false);
    }

}
