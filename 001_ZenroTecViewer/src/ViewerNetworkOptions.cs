/*
 * Holds network settings with their defaults: WebRTC for RDP and relay TLS are on, and the direct
 * resolve and connect timeouts are in milliseconds.
 */
namespace ZenroTec.Viewer;

public sealed class ViewerNetworkOptions
{
	public bool RdpWebRtcEnabled { get; set; } = true;
	public int DirectResolveTimeoutMs { get; set; } = 4000;
	public int DirectConnectTimeoutMs { get; set; } = 3000;
	public bool RelayTlsEnabled { get; set; } = true;
	public string RelayTlsServerName { get; set; } = "remote-desk.example";
}
