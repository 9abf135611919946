using System.Buffers;

namespace ZenroTec.Protocol;

/// <summary>Length-prefixed session frames shared by relay TCP and WebRTC control/data tunnels.</summary>
public interface ISessionFrameStream
{
    /// <summary>
    /// Null means no further frame. The caller owns the pooled buffer and must dispose it once done
    /// with the frame.
    /// </summary>
    Task<(WireFrame Frame, IMemoryOwner<byte>? Owner)?> ReadFrameAsync(CancellationToken ct);

    /// <summary>
    /// Writes one length-prefixed frame tagged with its session id.
    /// </summary>
    Task WriteFrameAsync(MessageType type, Guid sessionId, ReadOnlyMemory<byte> payload, CancellationToken ct);
}
