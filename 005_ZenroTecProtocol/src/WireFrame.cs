/*
 * Immutable frame value holding a message type, a session id and a payload as read-only memory.
 */
namespace ZenroTec.Protocol;

public readonly struct WireFrame(
    MessageType messageType,
    Guid sessionId,
    ReadOnlyMemory<byte> payload)
{
    public MessageType MessageType { get; } = messageType;
    public Guid SessionId { get; } = sessionId;
    public ReadOnlyMemory<byte> Payload { get; } = payload;
}
