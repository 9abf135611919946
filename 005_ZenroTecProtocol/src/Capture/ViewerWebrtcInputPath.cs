namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Viewer-side routing for WebRTC DataChannel input during P2P media.
/// Non-motion commands prefer <c>dl-control</c>; motion prefers <c>dl-move</c>.
/// Control TCP socket stays the fallback when WebRTC input is unavailable.
/// </summary>
public static class ViewerWebrtcInputPath
{
    /// <summary>
    /// Chooses a WebRTC DataChannel for an encoded input command.
    /// Returns false when media is not live on WebRTC — caller must use the control TCP socket.
    /// </summary>
    public static bool TrySelectDataChannel(bool mediaLive, ReadOnlySpan<byte> payload, out string channelName)
    {
        // The out name is always set, even on false, so callers can read it unconditionally.
        channelName = "";
        if (!mediaLive)
        {
            return false;
        }

        // A payload whose frame header can't be read gets no channel, which sends it to the TCP
        // socket.
        if (!CaptureProtocol.TryReadFrameHeader(payload, out var inputType, out _))
        {
            return false;
        }

        return TrySelectDataChannel(mediaLive, inputType, out channelName);
    }

    public static bool TrySelectDataChannel(bool mediaLive, byte inputType, out string channelName)
    {
        channelName = "";
        if (!mediaLive)
        {
            return false;
        }

        switch (inputType)
        {
            // Type 1 is the only one routed to the motion channel; types 2 to 6 go to the control
            // channel.
            case (byte)CaptureMessageType.MouseMove:
                channelName = "dl-move";
                return true;
            case (byte)CaptureMessageType.MouseButton:
            case (byte)CaptureMessageType.MouseWheel:
            case (byte)CaptureMessageType.Key:
            case (byte)CaptureMessageType.CtrlAltDel:
            case (byte)CaptureMessageType.RemoteOperatorCursor:
                channelName = "dl-control";
                return true;
            // Any other type returns false, so new input types use TCP until they are listed here.
            default:
                return false;
        }
    }
}
