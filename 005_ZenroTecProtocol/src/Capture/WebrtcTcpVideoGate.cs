namespace ZenroTec.Protocol.Capture;

/// <summary>Host-side gate: stop TCP video only after viewer confirms browser video is live.</summary>
public sealed class WebrtcTcpVideoGate
{
    /// <summary>
    /// One lock guards all three flags, so readers never see a half-applied reset or confirm.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Starts true so TCP video flows until the browser confirms it is showing WebRTC video.
    /// </summary>
    private bool _tcpVideoEnabled = true;
    private bool _browserMediaLive;
    private bool _rtpSendSucceeded;

    public bool TcpVideoEnabled
    {
        get
        {
            lock (_sync)
            {
                return _tcpVideoEnabled;
            }
        }
    }

    /// <summary>
    /// Derived from TcpVideoEnabled, so it takes the lock through that getter.
    /// </summary>
    public bool TcpVideoSuppressed => !TcpVideoEnabled;

    public bool BrowserMediaLive
    {
        get
        {
            lock (_sync)
            {
                return _browserMediaLive;
            }
        }
    }

    public bool RtpSendSucceeded
    {
        get
        {
            lock (_sync)
            {
                return _rtpSendSucceeded;
            }
        }
    }

    /// <summary>
    /// Only sets the flag; it does not change TcpVideoEnabled, so RTP success alone never stops TCP
    /// video.
    /// </summary>
    public void NoteRtpSendSucceeded()
    {
        lock (_sync)
        {
            _rtpSendSucceeded = true;
        }
    }

    /// <summary>Called when viewer confirms media-live after real video is ready.</summary>
    public bool TryConfirmBrowserMediaLive()
    {
        // Always succeeds and is idempotent; repeated confirms leave TCP video off.
        lock (_sync)
        {
            _browserMediaLive = true;
            _tcpVideoEnabled = false;
            return true;
        }
    }

    /// <summary>
    /// Clears all three flags, including the RTP success flag, so a new peer starts from the
    /// initial state.
    /// </summary>
    public void ResetForNewPeer()
    {
        lock (_sync)
        {
            _tcpVideoEnabled = true;
            _browserMediaLive = false;
            _rtpSendSucceeded = false;
        }
    }

    /// <summary>Turn TCP video back on after WebRTC attempt ended without confirmed media-live.</summary>
    public void RestoreTcpVideo()
    {
        // Keeps the RTP success flag, unlike ResetForNewPeer, so a retry on the same peer
        // remembers that RTP once worked.
        lock (_sync)
        {
            _tcpVideoEnabled = true;
            _browserMediaLive = false;
        }
    }
}
