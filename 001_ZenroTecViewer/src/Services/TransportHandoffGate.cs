using ZenroTec.Protocol.Transport;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// Which transport the capture video is taken from, and the switch between them: a switch starts
/// pending, keeps decoding both transports, and commits only when the new transport delivers a
/// decoded frame (a keyframe for TCP, whose decoder must restart); a pending switch that sees none
/// within the timeout rolls back. Once WebRTC failed for good, TCP is final.
/// </summary>
internal sealed class TransportHandoffGate
{
    private readonly object _sync = new();
    private readonly long _timeoutMs;
    private readonly Func<long> _clock;
    private TransportHandoffState _state = TransportHandoffState.Stable;
    private bool _confirmedTcp;
    private bool _failed;
    private long _pendingSinceMs;

    /// <param name="startTcp">The transport confirmed at start: TCP, or WebRTC.</param>
    /// <param name="timeoutMs">How long a pending switch may wait for its first decoded frame.</param>
    /// <param name="clock">Millisecond ticks; null = <see cref="Environment.TickCount64"/>.</param>
    public TransportHandoffGate(bool startTcp, long timeoutMs, Func<long>? clock)
    {
        _confirmedTcp = startTcp;
        _timeoutMs = timeoutMs;
        _clock = clock ?? (() => Environment.TickCount64);
    }

    public TransportHandoffState State
    {
        get { lock (_sync) return _state; }
    }

    public bool ConfirmedTcp
    {
        get { lock (_sync) return _confirmedTcp; }
    }

    /// <summary>TCP video is decoded while TCP is confirmed or being switched to.</summary>
    public bool DecodeTcpVideo
    {
        get { lock (_sync) return _confirmedTcp || _state == TransportHandoffState.PendingTcp; }
    }

    /// <summary>WebRTC video is decoded while WebRTC is confirmed or being switched to.</summary>
    public bool ConsumeWebrtc
    {
        get { lock (_sync) return !_failed && (!_confirmedTcp || _state == TransportHandoffState.PendingWebrtc); }
    }

    /// <summary>The HUD says P2P while WebRTC is the confirmed transport.</summary>
    public bool P2pLiveReporting
    {
        get { lock (_sync) return !_failed && !_confirmedTcp; }
    }

    /// <summary>
    /// Starts a switch. Refused with "already" when that transport is confirmed or pending,
    /// "busy" while the other switch is pending, "failed" after WebRTC failed for good.
    /// </summary>
    public bool TryBegin(bool wantTcp, out string reason)
    {
        lock (_sync)
        {
            if (_failed && !wantTcp)
            {
                reason = "failed";
                return false;
            }

            var pendingTarget = _state switch
            {
                TransportHandoffState.PendingTcp => (bool?)true,
                TransportHandoffState.PendingWebrtc => false,
                _ => null,
            };
            if ((pendingTarget is null && _confirmedTcp == wantTcp) || pendingTarget == wantTcp)
            {
                reason = "already";
                return false;
            }

            if (pendingTarget is not null)
            {
                reason = "busy";
                return false;
            }

            _state = wantTcp ? TransportHandoffState.PendingTcp : TransportHandoffState.PendingWebrtc;
            _pendingSinceMs = _clock();
            reason = "";
            return true;
        }
    }

    public void NoteWebrtcDecoded()
    {
        lock (_sync)
        {
            if (_state == TransportHandoffState.PendingWebrtc)
            {
                _confirmedTcp = false;
                _state = TransportHandoffState.Stable;
            }
        }
    }

    public void NoteTcpDecoded(bool isKeyframe)
    {
        lock (_sync)
        {
            if (_state == TransportHandoffState.PendingTcp && isKeyframe)
            {
                _confirmedTcp = true;
                _state = TransportHandoffState.Stable;
            }
        }
    }

    /// <summary>True when a pending switch ran out of time and was dropped (the old transport stays).</summary>
    public bool RollbackIfDue()
    {
        lock (_sync)
        {
            if (_state == TransportHandoffState.Stable || _clock() - _pendingSinceMs <= _timeoutMs)
            {
                return false;
            }

            _state = TransportHandoffState.Stable;
            return true;
        }
    }

    /// <summary>The WebRTC path is gone (recoverable = false: for the rest of the session); TCP takes over.</summary>
    public void NoteTransportFailed(bool recoverable)
    {
        lock (_sync)
        {
            _confirmedTcp = true;
            _state = TransportHandoffState.Stable;
            _failed |= !recoverable;
        }
    }
}
