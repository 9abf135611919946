namespace ZenroTec.Protocol.Capture;

/// <summary>Fixed RTCDataChannel labels for the first Windows RDP WebRTC P2P slice.</summary>
public static class WebrtcChannelNames
{
    /// <summary>
    /// Labels must match exactly on both peers, or the channel is not recognised.
    /// </summary>
    public const string MouseMove = "dl-move";
    public const string Control = "dl-control";
}

public static class RdpWebrtcCapabilityNames
{
    /// <summary>
    /// Capability token naming the data-channel mode; peers compare it as an exact string.
    /// </summary>
    public const string ReliableOrderedDataChannel = "rdp-webrtc-reliable-ordered";

    public const string SwitchableStream = "rdp-switchable-stream-v2";
}

/// <summary>Shared string FSM for Layer A (WebRTC) vs TCP RDP.</summary>
public static class WebrtcTransportStates
{
    public const string New = "new";
    public const string Signaling = "signaling";
    public const string Connecting = "connecting";
    public const string Connected = "connected";
    /// <summary>
    /// Only this state corresponds to confirmed browser video, after which the host gate stops TCP
    /// video.
    /// </summary>
    public const string MediaLive = "media-live";
    public const string Fallback = "fallback";
    public const string TcpRecover = "tcp-recover";
    public const string Failed = "failed";
    public const string Closed = "closed";
    public const string IceCandidateSkipped = "ice-candidate-skipped";
}

/// <summary>Optional limits shared by host encoders and viewer parsers.</summary>
public static class UdpVideoConstants
{
    /// <summary>
    /// Header plus payload fills the datagram exactly: 37 + 1163 = 1200.
    /// </summary>
    public const int RecommendedMaxDatagramSize = 1200;
    public const int HeaderSize = 37;
    public const int MaxPayloadPerDatagram = 1163;
}
