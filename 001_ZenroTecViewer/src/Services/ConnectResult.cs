/*
 * Carries an open connection's TCP client, stream, session id, direct flag and optional RDP WebRTC
 * ticket.
 */
using System.Net.Sockets;

namespace ZenroTec.Viewer.Services;

public sealed record ConnectResult(
    TcpClient TcpClient,
    Stream Stream,
    Guid SessionId,
    bool IsDirect,
    string EndpointDescription,
    bool RdpWebrtcNegotiated = false,
    string RdpWebrtcTicket = "");
