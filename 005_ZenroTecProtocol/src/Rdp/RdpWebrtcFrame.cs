using System.Buffers.Binary;

namespace ZenroTec.Protocol.Rdp;

/// <summary>
/// One frame on an RDP WebRTC data channel: version byte 1, big-endian uint32 lane sequence,
/// big-endian uint32 payload length, payload (9 bytes of framing). The sequence lets the receiver
/// reorder frames of an unordered channel.
/// </summary>
public static class RdpWebrtcFrame
{
    public const int HeaderSize = 9;
    private const byte Version = 1;

    public static byte[] Create(uint sequence, ReadOnlySpan<byte> payload)
    {
        var frame = new byte[HeaderSize + payload.Length];
        frame[0] = Version;
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1), sequence);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(5), (uint)payload.Length);
        payload.CopyTo(frame.AsSpan(HeaderSize));
        return frame;
    }

    /// <summary>False for a wrong version or a length that does not match the frame.</summary>
    public static bool TryParse(ReadOnlySpan<byte> frame, out uint sequence, out ReadOnlySpan<byte> payload)
    {
        sequence = 0;
        payload = default;
        if (frame.Length < HeaderSize || frame[0] != Version)
            return false;

        var length = BinaryPrimitives.ReadUInt32BigEndian(frame[5..]);
        if (length != (uint)(frame.Length - HeaderSize))
            return false;

        sequence = BinaryPrimitives.ReadUInt32BigEndian(frame[1..]);
        payload = frame[HeaderSize..];
        return true;
    }
}
