/*
 * Collects agent-side counters for one WebRTC peer's H.264-to-RTP send path, and throttles both
 * keyframe requests and the periodic diagnostic line. Plain counter increments go through
 * Interlocked without taking the lock. Timestamps, the outstanding-keyframe flag, the last error
 * and the negotiated flag change under _sync. TryFormatLine reads every field under that lock and
 * emits at most one line per LogPeriodMs. Reset returns each field, including H264Negotiated, to
 * its starting value.
 */
namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Agent-side H.264→RTP send-path counters for first-frame ownership (<c>webrtc-first-frame</c>).
/// </summary>
public sealed class WebrtcFirstFramePath
{
    public const int LogPeriodMs = 5000;
    public const int KeyframeMinIntervalMs = 400;

    private readonly object _sync = new();
    private int _captureFrames;
    private int _completeAu;
    private int _heldWaitingIdr;
    private int _keyframeRequests;
    private int _sendAttempts;
    private int _sendSuccess;
    private int _sendErrors;
    private string _lastSendError = "-";
    /// <summary>
    /// Starting one full interval back lets the first request at nowMs 0 pass, since 0 - (-400) is
    /// 400, which is not less than 400. _lastLogMs uses the same starting offset.
    /// </summary>
    private long _lastKeyframeMs = -KeyframeMinIntervalMs;
    private bool _keyframeOutstanding;
    private long _lastLogMs = -LogPeriodMs;
    private bool _h264Negotiated;

    public bool H264Negotiated
    {
        get
        {
            lock (_sync)
            {
                return _h264Negotiated;
            }
        }
        set
        {
            lock (_sync)
            {
                _h264Negotiated = value;
            }
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            _captureFrames = 0;
            _completeAu = 0;
            _heldWaitingIdr = 0;
            _keyframeRequests = 0;
            _sendAttempts = 0;
            _sendSuccess = 0;
            _sendErrors = 0;
            _lastSendError = "-";
            _lastKeyframeMs = -KeyframeMinIntervalMs;
            _keyframeOutstanding = false;
            _lastLogMs = -LogPeriodMs;
            _h264Negotiated = false;
        }
    }

    public void NoteCaptureFrame()
    {
        Interlocked.Increment(ref _captureFrames);
    }

    public void NoteCompleteAu()
    {
        Interlocked.Increment(ref _completeAu);
    }

    public void NoteHeldWaitingIdr()
    {
        Interlocked.Increment(ref _heldWaitingIdr);
    }

    public void NoteSendAttempt()
    {
        Interlocked.Increment(ref _sendAttempts);
    }

    public void NoteSendSuccess()
    {
        Interlocked.Increment(ref _sendSuccess);
    }

    public void NoteKeyframeSent()
    {
        lock (_sync)
        {
            // Only clears the flag set by TryRequestKeyframe; the request count and timestamp are
            // kept.
            _keyframeOutstanding = false;
        }
    }

    public void NoteSendError(string? code)
    {
        Interlocked.Increment(ref _sendErrors);
        lock (_sync)
        {
            // Any unknown or overlong code is stored as send_fault, so only listed codes appear in
            // the log line.
            _lastSendError = AllowSendError(code);
        }
    }

    public bool TryRequestKeyframe(long nowMs, bool force)
    {
        lock (_sync)
        {
            // Example: a request is accepted at 1000, rejected at 1300 (300 < 400), and accepted
            // at 1400. Force skips this check but still moves the timestamp and counts the
            // request, so it also delays the next unforced request.
            if (!force && nowMs - _lastKeyframeMs < KeyframeMinIntervalMs)
            {
                return false;
            }

            _keyframeOutstanding = true;
            _lastKeyframeMs = nowMs;
            _keyframeRequests++;
            return true;
        }
    }

    /// <summary>
    /// Checks run in this order and the first failure names the reason, so a disposed sender
    /// reports disposed even when it has no peer. Every reason here is a code that AllowSendError
    /// accepts.
    /// </summary>
    public static bool CanSendRtp(bool disposed, bool hasPeer, bool connected, bool h264Negotiated, out string denyReason)
    {
        if (disposed)
        {
            denyReason = "disposed";
            return false;
        }

        if (!hasPeer)
        {
            denyReason = "no_peer";
            return false;
        }

        if (!connected)
        {
            denyReason = "not_connected";
            return false;
        }

        if (!h264Negotiated)
        {
            denyReason = "codec_mismatch";
            return false;
        }

        denyReason = "";
        return true;
    }

    public static string AllowSendError(string? code)
    {
        if (string.IsNullOrEmpty(code) || code.Length > 32)
        {
            return "send_fault";
        }

        return code switch
        {
            "not_connected" => "not_connected",
            "no_peer" => "no_peer",
            "no_video" => "no_video",
            "codec_mismatch" => "codec_mismatch",
            "send_fault" => "send_fault",
            "empty_au" => "empty_au",
            "disposed" => "disposed",
            _ => "send_fault",
        };
    }

    public bool TryFormatLine(long nowMs, Guid sessionId, bool waitingForIdr, bool connected, out string line)
    {
        line = "";
        lock (_sync)
        {
            // Example: a line produced at 0 blocks further lines until 5000, when the next one is
            // produced.
            if (nowMs - _lastLogMs < LogPeriodMs)
            {
                return false;
            }

            _lastLogMs = nowMs;
            line = $"WebRTC first-frame session={sessionId:N} connected={connected} h264={_h264Negotiated} " +
                   $"waitingIdr={waitingForIdr} captureFrames={_captureFrames} au={_completeAu} " +
                   $"heldIdr={_heldWaitingIdr} keyframeReq={_keyframeRequests} keyframeOutstanding={_keyframeOutstanding} " +
                   $"sendAttempts={_sendAttempts} sendOk={_sendSuccess} sendErr={_sendErrors} lastSend={_lastSendError}";
            return true;
        }
    }
}
