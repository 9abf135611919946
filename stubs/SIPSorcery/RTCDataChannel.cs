// Stand-in for SIPSorcery's WebRTC data channel (SIPSorcery.Net), which is not served here. With no network
// the SCTP association never comes up: a channel stays "connecting" until its peer fails or closes, and
// sending on a channel that is not open throws, as in the library.
namespace SIPSorcery.Net;

public enum RTCDataChannelState { connecting, open, closing, closed }

public enum DataChannelPayloadProtocols { WebRTC_DCEP = 50, WebRTC_String = 51, WebRTC_Binary = 53 }

public delegate void OnDataChannelMessageDelegate(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data);

public sealed class RTCDataChannelInit
{
    public bool? ordered { get; set; }
    public ushort? maxRetransmits { get; set; }
}

public sealed class RTCDataChannel
{
    internal RTCDataChannel(string label, RTCDataChannelInit init)
    {
        this.label = label;
        ordered = init.ordered ?? true;
        maxRetransmits = init.maxRetransmits;
    }

    public string label { get; }
    public bool ordered { get; }
    public ushort? maxRetransmits { get; }
    public RTCDataChannelState readyState { get; private set; } = RTCDataChannelState.connecting;
    public ulong bufferedAmount => 0;
    public bool SendPriority { get; set; }

    public event Action? onopen;
    public event Action? onclose;
    public event OnDataChannelMessageDelegate? onmessage;

    public void send(byte[] data, int offset, int length)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(length, data.Length - offset);
        if (readyState != RTCDataChannelState.open)
            throw new InvalidOperationException($"The data channel {label} is {readyState}.");
    }

    public void close() => SetClosed();

    internal void SetClosed()
    {
        if (readyState == RTCDataChannelState.closed)
            return;
        readyState = RTCDataChannelState.closed;
        onclose?.Invoke();
    }
}
