/*
 * Adjusts capture quality from viewer and network feedback. Callers report the latest samples
 * through OnViewerStats, OnWebrtcStats and OnBytesSent. Those methods overwrite the last-seen
 * viewer values, update throughput EMAs and add skip-frame credits, which TryConsumeSkipFrame
 * drains one at a time. ApplyAfterEncode is the decision point after each encoded frame. It scores
 * congestion on every call, but moves bitrate, frame interval and long edge at most once per adapt
 * tick. It pushes the bitrate through its callback and reports whether the long edge changed.
 * SetP2pLive swaps the ceilings and floor that every later decision is clamped against.
 */
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Agent.Capture;

/// <summary>
/// Viewer-feedback driven QoS for capture: bitrate / frame-rate back-off under congestion, with
/// long-edge step-down only after sustained viewer pressure. Recovery is slow and happens after
/// a healthy streak.
/// <para>
/// TCP transport (no <see cref="SetP2pLive"/> call) keeps the ceilings passed to the constructor.
/// </para>
/// <para>
/// WebRTC P2P (<see cref="SetP2pLive"/>) takes its ceilings from
/// <see cref="CaptureWebrtcQualityPolicy.ForP2p"/>, with the bitrate held between 6 and 12 Mbps.
/// RTCP per-second loss + RTT drive the same back-off path the TCP viewer stats use.
/// </para>
/// </summary>
internal sealed class CaptureAdaptiveStreamController
{
    /// <summary>
    /// Bitrate range used for TCP. The constructor clamps its default into it; P2P raises the floor
    /// to 6000 but keeps this upper bound.
    /// </summary>
    public const int MinBitrateKbps = 1_200;
    public const int MaxBitrateKbps = 12_000;
    /// <summary>
    /// Frame-interval bounds: 33 ms is about 30 fps and 100 ms is 10 fps, so FrameMsFromFps(60)
    /// yields 33.
    /// </summary>
    public const int MinFrameMs = 33;
    public const int MaxFrameMs = 100;
    /// <summary>
    /// For this long after construction, congestion only trims bitrate in small steps and leaves
    /// frame interval and long edge alone.
    /// </summary>
    public const int AdaptiveGraceMs = 15_000;
    /// <summary>
    /// Minimum spacing between any two long-edge changes, up or down, enforced by both
    /// TryStepLongEdge methods.
    /// </summary>
    public const int LongEdgeMinDwellMs = 12_000;
    /// <summary>
    /// Spacing of adaptation steps in ApplyAfterEncode; also serves as the 1000 ms used to convert
    /// between fps and frame interval.
    /// </summary>
    public const int AdaptTickMs = 1000;
    /// <summary>
    /// A new bitrate is pushed to the encoder only when it moved at least this far from the last
    /// pushed value. It is also the per-tick cut at congestion score 2.
    /// </summary>
    public const int BitrateApplyMinDeltaKbps = 300;

    /// <summary>
    /// Bit flags OR-ed together by ComputeCongestionScore and turned into the reasons text by
    /// FormatReasons.
    /// </summary>
    private const int ReasonNone = 0;
    private const int ReasonQueue = 1;
    private const int ReasonDecode = 2;
    private const int ReasonDrops = 4;
    private const int ReasonNetGap = 8;
    private const int ReasonRecvEma = 16;
    private const int ReasonEncode = 32;
    private const int ReasonLoss = 64;
    private const int ReasonRtt = 128;

    /// <summary>
    /// Descending ladder of allowed long edges; every stored long edge is one of these values.
    /// </summary>
    public static readonly int[] LongEdgeSteps = [2560, 1920, 1600, 1280, 1024, 854];

    /// <summary>
    /// TCP values are kept separately so SetP2pLive(false) can restore them after P2P used other
    /// ceilings.
    /// </summary>
    private readonly int _tcpCeilingBitrateKbps;
    private readonly int _tcpDefaultTargetFrameMs;
    private readonly int _tcpCeilingMaxLongEdge;
    private readonly bool _fixedQuality;
    /// <summary>
    /// Every timing decision in this class reads this millisecond clock.
    /// </summary>
    private readonly Func<long> _nowMs;

    // Ceiling/floor; renegotiable via SetP2pLive.
    private int _ceilingBitrateKbps;
    private int _defaultTargetFrameMs;
    private int _ceilingMaxLongEdge;
    private int _minBitrateKbps;
    /// <summary>
    /// Selects which stats feed the receive EMA and which pressure and score signals apply.
    /// </summary>
    private bool _p2pLive;

    /// <summary>
    /// Current operating point. ApplyAfterEncode clamps the bitrate into [_minBitrateKbps,
    /// _ceilingBitrateKbps] on every call.
    /// </summary>
    private int _bitrateKbps;
    private int _targetFrameMs;
    private int _maxLongEdge;
    /// <summary>
    /// Skip credits added by OnViewerStats without an upper cap and removed one per
    /// TryConsumeSkipFrame call.
    /// </summary>
    private int _pendingSkipFrames;
    /// <summary>
    /// Streak counters measured in adapt ticks; a healthy climb clears _badTicks and any congested
    /// tick clears _goodTicks.
    /// </summary>
    private int _goodTicks;
    private int _badTicks;
    private int _lastCongestion;
    private string _lastReasons = "none";
    /// <summary>
    /// Latest viewer samples; each OnViewerStats call replaces them rather than accumulating.
    /// </summary>
    private byte _queueDepth;
    private ushort _decodeMs;
    private ushort _droppedFramesWindow;
    private ushort _webrtcDecodedFps;
    /// <summary>
    /// Latest RTCP-derived samples; SetP2pLive(false) zeroes them so stale P2P values do not
    /// linger.
    /// </summary>
    private ushort _webrtcReceiveKbps;
    private ushort _webrtcLossDelta;
    private ushort _webrtcJitterMs;
    private ushort _webrtcRttMs;

    // Both the TCP receive heartbeat and the WebRTC stats path feed receiveKbps; only one path
    // is active at a time so the EMA reflects whichever transport is actually live.
    private double _receiveKbpsEma;
    private bool _receiveEmaInit;

    // Uplink throughput, sampled locally as bytes leave this capture process.
    private double _sendKbpsEma;
    private bool _sendEmaInit;
    /// <summary>
    /// Bytes accumulated since _sendWindowStartMs; OnBytesSent turns them into a rate once the
    /// window spans 200 ms.
    /// </summary>
    private long _sendWindowBytes;
    private long _sendWindowStartMs;
    private bool _sendWindowOpen;

    private long _lastAdaptiveLogTick;
    /// <summary>
    /// Set when the long edge changes, and consumed and cleared by the next ApplyAfterEncode.
    /// </summary>
    private bool _resolutionChanged;
    private readonly long _graceUntilTickMs;
    /// <summary>
    /// Zero means the long edge has not changed yet, so the first step skips the dwell check.
    /// </summary>
    private long _lastLongEdgeChangeTickMs;
    private long _lastAdaptTickMs;
    /// <summary>
    /// Last value passed to the bitrate callback. int.MinValue is set on transport switches so the
    /// next call always pushes.
    /// </summary>
    private int _lastAppliedBitrateKbps;

    public CaptureAdaptiveStreamController(
        int defaultBitrateKbps,
        int defaultTargetFps,
        int defaultMaxLongEdge = 1920,
        bool fixedQuality = false,
        Func<long>? nowMs = null)
    {
        _nowMs = nowMs ?? (() => Environment.TickCount64);
        _fixedQuality = fixedQuality;
        // For example, a default of 20000 becomes 12000 and 500 becomes 1200.
        _tcpCeilingBitrateKbps = Math.Clamp(defaultBitrateKbps, MinBitrateKbps, MaxBitrateKbps);
        // For example, 30 fps gives 1000 / 30 = 33 ms.
        _tcpDefaultTargetFrameMs = FrameMsFromFps(defaultTargetFps);
        // For example, 2000 becomes 1920, and zero or negative falls back to 1920.
        _tcpCeilingMaxLongEdge = NormalizeLongEdge(defaultMaxLongEdge <= 0 ? 1920 : defaultMaxLongEdge);

        _ceilingBitrateKbps = _tcpCeilingBitrateKbps;
        _defaultTargetFrameMs = _tcpDefaultTargetFrameMs;
        _ceilingMaxLongEdge = _tcpCeilingMaxLongEdge;
        _minBitrateKbps = MinBitrateKbps;

        // Starts below the ceiling at 95%: a ceiling of 8000 starts at 7600. A ceiling of 1200
        // gives 1140, which is lifted to the 1200 floor.
        _bitrateKbps = Math.Max(_minBitrateKbps, (int)(_ceilingBitrateKbps * 0.95));
        _targetFrameMs = _defaultTargetFrameMs;
        _maxLongEdge = _ceilingMaxLongEdge;
        long now = _nowMs();
        // With fixed quality the grace window is already over.
        _graceUntilTickMs = fixedQuality ? now - 1 : now + AdaptiveGraceMs;
        _sendWindowStartMs = now;
        _sendWindowOpen = false;
        _lastAdaptTickMs = now;
        // The starting bitrate counts as already applied, so the callback fires only once the
        // bitrate moves away from it.
        _lastAppliedBitrateKbps = _bitrateKbps;
    }

    public int BitrateKbps => _bitrateKbps;
    public int TargetFrameMs => _targetFrameMs;
    public int EffectiveMaxLongEdge => _maxLongEdge;
    public int LastCongestionScore => _lastCongestion;
    public string LastReasons => _lastReasons;
    public bool FixedQuality => _fixedQuality;

    /// <summary>
    /// For example, 33 ms gives 30 fps and 100 ms gives 10 fps.
    /// </summary>
    public int ApproximateTargetFps => Math.Max(1, AdaptTickMs / Math.Max(1, _targetFrameMs));

    /// <summary>
    /// Reads as 0 until the first nonzero sample seeds the EMA.
    /// </summary>
    public int ReceiveKbpsEma => _receiveEmaInit ? (int)_receiveKbpsEma : 0;
    public int SendKbpsEma => _sendEmaInit ? (int)_sendKbpsEma : 0;
    public bool P2pLive => _p2pLive;
    public int CeilingBitrateKbps => _ceilingBitrateKbps;
    public int MinBitrateKbpsCurrent => _minBitrateKbps;

    public void OnViewerStats(byte queueDepth, ushort decodeMs, ushort droppedFrames, ushort receiveKbps)
    {
        _queueDepth = queueDepth;
        _decodeMs = decodeMs;
        _droppedFramesWindow = droppedFrames;
        // Queue depth 3 adds 2 credits; depth 6 or more adds the cap of 4.
        if (queueDepth >= 3)
        {
            _pendingSkipFrames += Math.Min(queueDepth - 1, 4);
        }
        // Five dropped frames add the cap of 3 credits, on top of any queue credits.
        if (droppedFrames > 0)
        {
            _pendingSkipFrames += Math.Min((int)droppedFrames, 3);
        }
        // TCP-only: for the P2P path the WebRTC RTCP receiveKbps drives the same EMA via OnWebrtcStats.
        if (_p2pLive || receiveKbps == 0) return;
        // A receiveKbps of 0 is treated as no sample. The first real sample seeds the EMA directly
        // instead of averaging against zero.
        if (!_receiveEmaInit)
        {
            _receiveKbpsEma = receiveKbps;
            _receiveEmaInit = true;
            return;
        }

        // New samples weigh 35%: an EMA of 1000 and a sample of 2000 give 1350.
        _receiveKbpsEma = (_receiveKbpsEma * 0.65) + (receiveKbps * 0.35);
    }

    /// <summary>
    /// All samples are stored for scoring and the status line, but receiveKbps reaches the shared
    /// EMA only while P2P is live.
    /// </summary>
    public void OnWebrtcStats(ushort decodedFps, ushort receiveKbps, ushort packetsLostDelta, ushort jitterMs, ushort rttMs)
    {
        _webrtcDecodedFps = decodedFps;
        _webrtcReceiveKbps = receiveKbps;
        _webrtcLossDelta = packetsLostDelta;
        _webrtcJitterMs = jitterMs;
        _webrtcRttMs = rttMs;
        if (!_p2pLive || receiveKbps == 0) return;
        if (!_receiveEmaInit)
        {
            _receiveKbpsEma = receiveKbps;
            _receiveEmaInit = true;
            return;
        }

        _receiveKbpsEma = (_receiveKbpsEma * 0.65) + (receiveKbps * 0.35);
    }

    /// <summary>
    /// Switch to the P2P ceilings from <see cref="CaptureWebrtcQualityPolicy.ForP2p"/> when WebRTC
    /// P2P becomes live. When <paramref name="live"/> is false, falls back to the TCP values
    /// immediately.
    /// </summary>
    public void SetP2pLive(bool live, int maxLongEdge = 0, int maxBitrateKbps = 0, int targetFps = 0)
    {
        if (live)
        {
            CaptureWebrtcQualityCeiling q = CaptureWebrtcQualityPolicy.ForP2p(
                maxLongEdge,
                maxBitrateKbps,
                targetFps);
            // Whatever the policy returns is held in 6000..12000; for example, 4000 becomes 6000.
            int newBitrate = Math.Clamp(q.MaxBitrateKbps, 6000, MaxBitrateKbps);
            int newLongEdge = NormalizeLongEdge(q.MaxLongEdge);
            int newFrameMs = FrameMsFromFps(q.TargetFps);
            // Separates the first switch into P2P from a renegotiation while already live.
            bool transitionToLive = !_p2pLive;

            _p2pLive = true;
            _ceilingBitrateKbps = newBitrate;
            _ceilingMaxLongEdge = newLongEdge;
            _defaultTargetFrameMs = newFrameMs;
            _minBitrateKbps = 6000;
            // A fixed-quality renegotiation only updates the ceilings; the next ApplyAfterEncode
            // in fixed mode snaps the operating point to them.
            if (_fixedQuality && !transitionToLive)
            {
                return;
            }

            if (transitionToLive)
            {
                // The first switch restarts from 95% of the P2P ceiling (10000 gives 9500) and
                // clears both streaks.
                _bitrateKbps = Math.Max(_minBitrateKbps, (int)(_ceilingBitrateKbps * 0.95));
                _targetFrameMs = _defaultTargetFrameMs;
                _maxLongEdge = _ceilingMaxLongEdge;
                _badTicks = 0;
                _goodTicks = 0;
                // Reports a resolution change only when the P2P ceiling differs from the TCP
                // ceiling.
                _resolutionChanged = _maxLongEdge != _tcpCeilingMaxLongEdge;
                _lastAppliedBitrateKbps = int.MinValue;
            }
            else
            {
                // Renegotiation keeps the current bitrate but moves it into the new range: 11000
                // with a new ceiling of 8000 becomes 8000.
                _bitrateKbps = Math.Clamp(_bitrateKbps, _minBitrateKbps, _ceilingBitrateKbps);
                // The long edge is only lowered here; raising it toward a higher ceiling is left
                // to the healthy climb.
                if (_maxLongEdge > _ceilingMaxLongEdge)
                {
                    _maxLongEdge = _ceilingMaxLongEdge;
                    _resolutionChanged = true;
                }
            }
            return;
        }

        // Already on TCP, so there is nothing to restore.
        if (!_p2pLive) return;
        _p2pLive = false;
        _ceilingBitrateKbps = _tcpCeilingBitrateKbps;
        _ceilingMaxLongEdge = _tcpCeilingMaxLongEdge;
        _defaultTargetFrameMs = _tcpDefaultTargetFrameMs;
        _minBitrateKbps = MinBitrateKbps;
        // Leaving P2P resets the operating point to 95% of the TCP ceiling and always reports a
        // resolution change. The receive EMA is kept as is.
        _bitrateKbps = Math.Max(_minBitrateKbps, (int)(_ceilingBitrateKbps * 0.95));
        _targetFrameMs = _defaultTargetFrameMs;
        _maxLongEdge = _ceilingMaxLongEdge;
        _webrtcDecodedFps = 0;
        _webrtcReceiveKbps = 0;
        _webrtcLossDelta = 0;
        _webrtcJitterMs = 0;
        _webrtcRttMs = 0;
        _badTicks = 0;
        _goodTicks = 0;
        _resolutionChanged = true;
        _lastAppliedBitrateKbps = int.MinValue;
    }

    /// <summary>Sample local send-side throughput for diagnostics.</summary>
    public void OnBytesSent(int bytes)
    {
        // Zero and negative counts are ignored.
        if (bytes <= 0) return;
        long now = _nowMs();
        // The window opens on the first send, so idle time before it is not counted.
        if (!_sendWindowOpen)
        {
            _sendWindowStartMs = now;
            _sendWindowOpen = true;
        }

        _sendWindowBytes += bytes;
        long elapsed = now - _sendWindowStartMs;
        // Sends less than 200 ms apart accumulate into one window.
        if (elapsed < 200)
        {
            return;
        }

        // Bytes times 8 over milliseconds is bits per millisecond, which equals kbit/s: 50000
        // bytes over 250 ms gives 1600 kbps.
        double instantKbps = _sendWindowBytes * 8.0 / Math.Max(1L, elapsed);
        _sendWindowBytes = 0;
        // The next window starts now; the bytes of the send that closed this window were counted
        // in it.
        _sendWindowStartMs = now;
        _sendWindowOpen = true;

        if (!_sendEmaInit)
        {
            _sendKbpsEma = instantKbps;
            _sendEmaInit = true;
            return;
        }

        _sendKbpsEma = (_sendKbpsEma * 0.65) + (instantKbps * 0.35);
    }

    public bool TryConsumeSkipFrame()
    {
        // Each true return uses one credit added by OnViewerStats.
        if (_pendingSkipFrames <= 0)
        {
            return false;
        }

        _pendingSkipFrames--;
        return true;
    }

    /// <param name="encodeElapsedMs">Wall time spent encoding the last frame.</param>
    /// <param name="setBitrateKbps">Applied when the target bitrate moves far enough or reaches a bound.</param>
    public bool ApplyAfterEncode(long encodeElapsedMs, Action<int> setBitrateKbps)
    {
        // The return value reports long-edge changes made during this call or by SetP2pLive since
        // the previous call.
        bool pendingResolutionChange = _resolutionChanged;
        // Cleared here and set again if this call steps the long edge.
        _resolutionChanged = false;
        // Fixed mode ignores all stats and pins the operating point to the ceilings. It pushes the
        // bitrate only when it differs from the last pushed value.
        if (_fixedQuality)
        {
            _bitrateKbps = _ceilingBitrateKbps;
            _targetFrameMs = _defaultTargetFrameMs;
            _maxLongEdge = _ceilingMaxLongEdge;
            _lastCongestion = 0;
            _lastReasons = "fixed";
            _goodTicks = 0;
            _badTicks = 0;
            if (_lastAppliedBitrateKbps != _bitrateKbps)
            {
                _lastAppliedBitrateKbps = _bitrateKbps;
                setBitrateKbps(_bitrateKbps);
            }
            return pendingResolutionChange;
        }

        long now = _nowMs();
        // The score is refreshed on every call, so LastCongestionScore and LastReasons follow the
        // latest frame even between adapt ticks.
        _lastCongestion = ComputeCongestionScore(encodeElapsedMs, out string reasons, out bool viewerPressure);
        _lastReasons = reasons;
        bool graceActive = now < _graceUntilTickMs;
        bool healthyViewer = IsHealthyViewer();

        // Adaptation runs at most once per AdaptTickMs, although this method is called per frame.
        // The clamp and the push check below run on every call.
        if (now - _lastAdaptTickMs >= AdaptTickMs)
        {
            _lastAdaptTickMs = now;
            // Climbing requires a healthy viewer, a score of at most 1 and encode time within 70
            // ms.
            if (healthyViewer && _lastCongestion <= 1 && encodeElapsedMs <= 70)
            {
                ApplyHealthyClimb(encodeElapsedMs, now);
            }
            else if (_lastCongestion >= 4)
            {
                // Score 4 to 6. Outside grace each tick adds 12 ms and cuts 800 kbps, so 33 ms and
                // 8000 become 45 ms and 7200. A long-edge step needs viewer pressure plus 5 bad
                // ticks on TCP or 8 in P2P. During grace only 200 kbps is cut.
                _badTicks++;
                _goodTicks = 0;
                if (!graceActive)
                {
                    _targetFrameMs = Math.Min(MaxFrameMs, _targetFrameMs + 12);
                    _bitrateKbps = Math.Max(_minBitrateKbps, _bitrateKbps - 800);
                    bool canDownscale = _badTicks >= 5 && viewerPressure && !_p2pLive;
                    bool canDownscaleP2p = _p2pLive && _badTicks >= 8 && viewerPressure;
                    if (canDownscale || canDownscaleP2p)
                    {
                        TryStepLongEdgeDown(now);
                    }
                }
                else
                {
                    _bitrateKbps = Math.Max(_minBitrateKbps, _bitrateKbps - 200);
                }
            }
            else if (_lastCongestion >= 3)
            {
                // Score 3: outside grace each tick adds 8 ms and cuts 500 kbps. A long-edge step
                // needs 8 bad ticks with viewer pressure, plus either a bitrate at or below the
                // threshold or 14 bad ticks.
                _badTicks++;
                _goodTicks = 0;
                if (!graceActive)
                {
                    _targetFrameMs = Math.Min(MaxFrameMs, _targetFrameMs + 8);
                    _bitrateKbps = Math.Max(_minBitrateKbps, _bitrateKbps - 500);
                    // The threshold is 40% of the ceiling but never below the floor. A TCP ceiling
                    // of 8000 gives 3200; a P2P ceiling of 12000 gives 4800, which is raised to
                    // the 6000 floor.
                    bool severeBitrateBelowFloor = _bitrateKbps <= BitrateResDownThreshold();
                    if (_badTicks >= 8 && viewerPressure && (severeBitrateBelowFloor || _badTicks >= 14))
                    {
                        TryStepLongEdgeDown(now);
                    }
                }
                else
                {
                    _bitrateKbps = Math.Max(_minBitrateKbps, _bitrateKbps - 150);
                }
            }
            else if (_lastCongestion >= 2)
            {
                // Score 2 adds 5 ms and cuts 300 kbps outside grace, without touching resolution.
                // During grace only the bad streak grows.
                _badTicks++;
                _goodTicks = 0;
                if (!graceActive)
                {
                    _targetFrameMs = Math.Min(MaxFrameMs, _targetFrameMs + 5);
                    _bitrateKbps = Math.Max(_minBitrateKbps, _bitrateKbps - BitrateApplyMinDeltaKbps);
                }
            }
            else if (_lastCongestion == 1)
            {
                // Score 1 eases the bad streak down by one but still breaks any good streak.
                _badTicks = Math.Max(0, _badTicks - 1);
                _goodTicks = 0;
                if (!graceActive)
                {
                    _bitrateKbps = Math.Max(_minBitrateKbps, _bitrateKbps - 150);
                }
            }
            else
            {
                // Reached with score 0 only when decode time is 40 to 59 ms. That fails the
                // healthy-viewer test but adds no score, and it climbs the same way.
                ApplyHealthyClimb(encodeElapsedMs, now);
            }

            // A slow encoder stretches the frame interval by a further 8 ms, on top of any branch
            // change above.
            if (!graceActive && encodeElapsedMs > 70)
            {
                _targetFrameMs = Math.Min(MaxFrameMs, _targetFrameMs + 8);
            }
            else if (encodeElapsedMs < 25 && _lastCongestion == 0 && _targetFrameMs > _defaultTargetFrameMs)
            {
                // A fast encode with a score of 0 eases the interval back by 2 ms, never past the
                // default.
                _targetFrameMs = Math.Max(_defaultTargetFrameMs, _targetFrameMs - 2);
            }
        }

        _bitrateKbps = Math.Clamp(_bitrateKbps, _minBitrateKbps, _ceilingBitrateKbps);
        if (_bitrateKbps != _lastAppliedBitrateKbps)
        {
            // With 7600 last pushed, 7400 is held back because it moved only 200, while 7300 is
            // pushed. Reaching the floor or ceiling is always pushed so small final steps still
            // land.
            if (Math.Abs(_bitrateKbps - _lastAppliedBitrateKbps) >= BitrateApplyMinDeltaKbps
                || _bitrateKbps == _minBitrateKbps
                || _bitrateKbps == _ceilingBitrateKbps)
            {
                _lastAppliedBitrateKbps = _bitrateKbps;
                setBitrateKbps(_bitrateKbps);
            }
        }

        // Reports a long-edge change from this call or one left pending by SetP2pLive.
        return _resolutionChanged || pendingResolutionChange;
    }

    public string FormatStatusLine()
    {
        // EMAs print as 0 until seeded.
        int recv = _receiveEmaInit ? (int)_receiveKbpsEma : 0;
        int send = _sendEmaInit ? (int)_sendKbpsEma : 0;
        string transport = _p2pLive ? "WebRtc" : "Tcp";
        string qualityProfile = _fixedQuality ? "Fixed" : (_p2pLive ? "P2p" : "Adaptive");
        return $"transport={transport} qualityProfile={qualityProfile} congestion={_lastCongestion} reasons={_lastReasons} " +
               $"bitrate={_bitrateKbps}kbps targetFps~{ApproximateTargetFps} " +
               $"(frameMs={_targetFrameMs}) longEdge={_maxLongEdge} queue={_queueDepth} " +
               $"decodeMs={_decodeMs} recvEma={recv}kbps sendEma={send}kbps drops={_droppedFramesWindow} " +
               $"decodedFps={_webrtcDecodedFps} webrtcRecv={_webrtcReceiveKbps}kbps " +
               $"lossDelta={_webrtcLossDelta} jitterMs={_webrtcJitterMs} rttMs={_webrtcRttMs}";
    }

    public bool ShouldLogAdaptive(long nowTickMs, int periodMs = 2000)
    {
        // The caller supplies the time. The last log tick starts at 0, so the first call passes
        // for any nowTickMs of at least periodMs.
        if (nowTickMs - _lastAdaptiveLogTick < periodMs)
        {
            return false;
        }

        _lastAdaptiveLogTick = nowTickMs;
        return true;
    }

    /// <summary>
    /// Each healthy tick clears the bad streak. From the second good tick it adds 400 kbps and
    /// removes 4 ms per tick. From the eighth, a long-edge step up is tried if the frame interval
    /// is within 5 ms of default, the bitrate is at least 70% of the ceiling (5600 of 8000) and
    /// encode time is under 50 ms.
    /// </summary>
    private void ApplyHealthyClimb(long encodeElapsedMs, long now)
    {
        _badTicks = 0;
        _goodTicks++;
        if (_goodTicks >= 2 && _bitrateKbps < _ceilingBitrateKbps)
        {
            _bitrateKbps = Math.Min(_ceilingBitrateKbps, _bitrateKbps + 400);
        }

        if (_goodTicks >= 2 && _targetFrameMs > _defaultTargetFrameMs)
        {
            _targetFrameMs = Math.Max(_defaultTargetFrameMs, _targetFrameMs - 4);
        }

        if (_goodTicks >= 8 && _targetFrameMs <= _defaultTargetFrameMs + 5 &&
            _bitrateKbps >= (int)(_ceilingBitrateKbps * 0.7) && encodeElapsedMs < 50)
        {
            TryStepLongEdgeUp(now);
        }
    }

    private bool IsHealthyViewer()
    {
        // Stricter than the scoring thresholds: decode of 40 ms or more already fails this test
        // while adding no score.
        return _queueDepth <= 1 && _droppedFramesWindow == 0 && _decodeMs < 40;
    }

    /// <summary>
    /// In P2P a decoded-fps shortfall also counts. At a 30 fps target, fewer than 18 decoded fps is
    /// pressure, and 0 is read as no sample.
    /// </summary>
    private bool HasViewerPressure()
    {
        if (!_p2pLive)
        {
            // TCP pressure comes from the viewer queue, drops and decode time only.
            return _queueDepth >= 2 || _droppedFramesWindow > 0 || _decodeMs >= 60;
        }

        // WebRTC: per-second loss / RTT are the primary pressure signals; queue/decode stay as
        // secondary signals.
        return _webrtcLossDelta > 0
            || _webrtcRttMs >= 250
            || _decodeMs >= 60
            || _droppedFramesWindow > 0
            || (_webrtcDecodedFps > 0 && _webrtcDecodedFps < ApproximateTargetFps * 0.6);
    }

    private int BitrateResDownThreshold()
    {
        // For example, a ceiling of 8000 and a floor of 1200 give 3200.
        return Math.Max(_minBitrateKbps, (int)(_ceilingBitrateKbps * 0.4));
    }

    private void TryStepLongEdgeDown(long now)
    {
        // Both step directions share the dwell timer, so any change blocks the next one for 12 s.
        if (_lastLongEdgeChangeTickMs != 0 && now - _lastLongEdgeChangeTickMs < LongEdgeMinDwellMs)
        {
            return;
        }

        int next = NextLowerLongEdge(_maxLongEdge);
        // At 854 the next lower step is also 854, so the bottom rung causes no change. A
        // successful step clears the bad streak, so another step needs a fresh streak.
        if (next < _maxLongEdge && next > 0)
        {
            _maxLongEdge = next;
            _resolutionChanged = true;
            _badTicks = 0;
            _lastLongEdgeChangeTickMs = now;
        }
    }

    private void TryStepLongEdgeUp(long now)
    {
        if (_lastLongEdgeChangeTickMs != 0 && now - _lastLongEdgeChangeTickMs < LongEdgeMinDwellMs)
        {
            return;
        }

        // The ceiling caps the step, and a successful step clears the good streak.
        int next = NextHigherLongEdge(_maxLongEdge, _ceilingMaxLongEdge);
        if (next > _maxLongEdge)
        {
            _maxLongEdge = next;
            _resolutionChanged = true;
            _goodTicks = 0;
            _lastLongEdgeChangeTickMs = now;
        }
    }

    private int ComputeCongestionScore(long encodeElapsedMs, out string reasons, out bool viewerPressure)
    {
        // Adds points per signal and caps the total at 6. For example, queue 4 (+2), decode 70 ms
        // (+1) and encode 80 ms (+1) give 4 with reasons "queue+decode+encode".
        int score = 0;
        int flags = 0;
        viewerPressure = HasViewerPressure();

        if (_queueDepth >= 6)
        {
            score += 3;
            flags |= ReasonQueue;
        }
        else if (_queueDepth >= 4)
        {
            score += 2;
            flags |= ReasonQueue;
        }
        else if (_queueDepth >= 2)
        {
            score += 1;
            flags |= ReasonQueue;
        }

        if (_decodeMs >= 120)
        {
            score += 2;
            flags |= ReasonDecode;
        }
        else if (_decodeMs >= 60)
        {
            score += 1;
            flags |= ReasonDecode;
        }

        if (_droppedFramesWindow > 0)
        {
            score += _droppedFramesWindow >= 3 ? 2 : 1;
            flags |= ReasonDrops;
        }

        // TCP only, and at most one of netgap and recv counts. Netgap applies when send is above
        // 1500 kbps and receive is under 60% of it: send 5000 against receive 2800 qualifies,
        // since 2800 is below 3000.
        if (!_p2pLive && viewerPressure && _sendEmaInit && _receiveEmaInit &&
            _sendKbpsEma > 1500 && _receiveKbpsEma < _sendKbpsEma * 0.6)
        {
            score += 1;
            flags |= ReasonNetGap;
        }
        else if (!_p2pLive && viewerPressure && _receiveEmaInit && _receiveKbpsEma > 0 && _receiveKbpsEma < _bitrateKbps * 0.5)
        {
            // Receive below half the current bitrate, such as 2500 against 6000, counts when the
            // netgap rule does not.
            score += 1;
            flags |= ReasonRecvEma;
        }

        if (_p2pLive)
        {
            // RTCP loss and RTT are scored only while P2P is live, each for up to 2 points.
            if (_webrtcLossDelta >= 3)
            {
                score += 2;
                flags |= ReasonLoss;
            }
            else if (_webrtcLossDelta >= 1)
            {
                score += 1;
                flags |= ReasonLoss;
            }

            if (_webrtcRttMs >= 400)
            {
                score += 2;
                flags |= ReasonRtt;
            }
            else if (_webrtcRttMs >= 250)
            {
                score += 1;
                flags |= ReasonRtt;
            }
        }

        // Encode time is scored on both transports.
        if (encodeElapsedMs > 100)
        {
            score += 2;
            flags |= ReasonEncode;
        }
        else if (encodeElapsedMs > 70)
        {
            score += 1;
            flags |= ReasonEncode;
        }

        reasons = FormatReasons(flags);
        return Math.Min(score, 6);
    }

    private static string FormatReasons(int flags)
    {
        // Common combinations map to fixed strings; every other combination, including all with
        // loss or rtt, is built by the fallback. Each table entry matches what the fallback would
        // produce.
        return flags switch
        {
            ReasonNone => "none",
            ReasonQueue => "queue",
            ReasonDecode => "decode",
            (ReasonQueue | ReasonDecode) => "queue+decode",
            ReasonDrops => "drops",
            (ReasonQueue | ReasonDrops) => "queue+drops",
            (ReasonDecode | ReasonDrops) => "decode+drops",
            (ReasonQueue | ReasonDecode | ReasonDrops) => "queue+decode+drops",
            ReasonNetGap => "netgap",
            (ReasonQueue | ReasonNetGap) => "queue+netgap",
            (ReasonDecode | ReasonNetGap) => "decode+netgap",
            (ReasonQueue | ReasonDecode | ReasonNetGap) => "queue+decode+netgap",
            (ReasonDrops | ReasonNetGap) => "drops+netgap",
            (ReasonQueue | ReasonDrops | ReasonNetGap) => "queue+drops+netgap",
            (ReasonDecode | ReasonDrops | ReasonNetGap) => "decode+drops+netgap",
            (ReasonQueue | ReasonDecode | ReasonDrops | ReasonNetGap) => "queue+decode+drops+netgap",
            ReasonRecvEma => "recv",
            (ReasonQueue | ReasonRecvEma) => "queue+recv",
            (ReasonDecode | ReasonRecvEma) => "decode+recv",
            (ReasonQueue | ReasonDecode | ReasonRecvEma) => "queue+decode+recv",
            (ReasonDrops | ReasonRecvEma) => "drops+recv",
            (ReasonQueue | ReasonDrops | ReasonRecvEma) => "queue+drops+recv",
            (ReasonDecode | ReasonDrops | ReasonRecvEma) => "decode+drops+recv",
            (ReasonQueue | ReasonDecode | ReasonDrops | ReasonRecvEma) => "queue+decode+drops+recv",
            ReasonEncode => "encode",
            (ReasonQueue | ReasonEncode) => "queue+encode",
            (ReasonDecode | ReasonEncode) => "decode+encode",
            (ReasonQueue | ReasonDecode | ReasonEncode) => "queue+decode+encode",
            (ReasonDrops | ReasonEncode) => "drops+encode",
            (ReasonQueue | ReasonDrops | ReasonEncode) => "queue+drops+encode",
            (ReasonDecode | ReasonDrops | ReasonEncode) => "decode+drops+encode",
            (ReasonQueue | ReasonDecode | ReasonDrops | ReasonEncode) => "queue+decode+drops+encode",
            (ReasonNetGap | ReasonEncode) => "netgap+encode",
            (ReasonQueue | ReasonNetGap | ReasonEncode) => "queue+netgap+encode",
            (ReasonRecvEma | ReasonEncode) => "recv+encode",
            (ReasonQueue | ReasonRecvEma | ReasonEncode) => "queue+recv+encode",
            _ => BuildReasonsFallback(flags),
        };
    }

    private static string BuildReasonsFallback(int flags)
    {
        // Joins the set flags with '+' in a fixed order: queue, decode, drops, netgap, recv,
        // encode, loss, rtt.
        var parts = new System.Text.StringBuilder();
        void Add(string token)
        {
            if (parts.Length > 0)
            {
                parts.Append('+');
            }

            parts.Append(token);
        }

        if ((flags & ReasonQueue) != 0) Add("queue");
        if ((flags & ReasonDecode) != 0) Add("decode");
        if ((flags & ReasonDrops) != 0) Add("drops");
        if ((flags & ReasonNetGap) != 0) Add("netgap");
        if ((flags & ReasonRecvEma) != 0) Add("recv");
        if ((flags & ReasonEncode) != 0) Add("encode");
        if ((flags & ReasonLoss) != 0) Add("loss");
        if ((flags & ReasonRtt) != 0) Add("rtt");
        return parts.Length == 0 ? "none" : parts.ToString();
    }

    internal static int FrameMsFromFps(int fps)
    {
        // For example, 15 fps gives 66 ms, and 0 fps is treated as 1 fps, giving 1000 ms clamped
        // to 100.
        return Math.Clamp(AdaptTickMs / Math.Max(1, fps), MinFrameMs, MaxFrameMs);
    }

    /// <summary>
    /// Rounds down to the largest step not above the input: 1700 becomes 1600. Inputs below 854
    /// become 854, while zero or negative becomes 2560.
    /// </summary>
    internal static int NormalizeLongEdge(int longEdge)
    {
        if (longEdge <= 0)
        {
            return LongEdgeSteps[0];
        }

        for (int i = 0; i < LongEdgeSteps.Length; i++)
        {
            if (LongEdgeSteps[i] <= longEdge)
            {
                return LongEdgeSteps[i];
            }
        }

        return LongEdgeSteps[^1];
    }

    /// <summary>
    /// Finds the first step at or below current and returns the one after it: 1920 gives 1600. The
    /// loop never reaches the last rung, so 854 and below give 854.
    /// </summary>
    internal static int NextLowerLongEdge(int current)
    {
        for (int i = 0; i < LongEdgeSteps.Length - 1; i++)
        {
            if (LongEdgeSteps[i] <= current)
            {
                return LongEdgeSteps[i + 1];
            }
        }

        return LongEdgeSteps[^1];
    }

    /// <summary>
    /// Scans upward from the smallest step and returns the next larger one only if it fits under
    /// the ceiling: 1280 with a ceiling of 1920 gives 1600. At 1920 with the same ceiling it stays
    /// at 1920, and 2560 stays 2560.
    /// </summary>
    internal static int NextHigherLongEdge(int current, int ceiling)
    {
        for (int i = LongEdgeSteps.Length - 1; i >= 1; i--)
        {
            if (LongEdgeSteps[i] >= current)
            {
                int candidate = LongEdgeSteps[i - 1];
                return candidate <= ceiling ? candidate : current;
            }
        }

        return current;
    }
}
