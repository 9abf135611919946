/*
 * Carries one remote ICE candidate with its optional SDP placement fields.
 */
namespace ZenroTec.Protocol.Capture;

public sealed class WebrtcIncomingIceCandidate
{
    public string Candidate { get; init; } = "";
    public string? SdpMid { get; init; }
    public int? SdpMLineIndex { get; init; }
}
