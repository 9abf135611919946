/*
 * Encodes and decodes probe messages. A request is a marker byte, a 32-bit big-endian probe id and
 * a one-byte chunk count. A response chunk is the marker, the probe id, a 16-bit big-endian chunk
 * index and then the payload.
 */
namespace ZenroTec.Protocol.Transport;

/// <summary>
/// Binary framing for control-channel capacity probes.
/// </summary>
public static class WebrtcControlChannelProbe
{
    public const byte Marker = 0xFD;
    public const int RequestLength = 6;
    public const int ResponseHeaderLength = 7;

    /// <summary>
    /// Only the low 8 bits of chunkCount are sent, so counts must lie in 0 to 255; the 16 to 64
    /// range from PathProbeLimits fits.
    /// </summary>
    public static byte[] BuildRequest(uint probeId, int chunkCount) =>
    [
        Marker,
        (byte)(probeId >> 24),
        (byte)(probeId >> 16),
        (byte)(probeId >> 8),
        (byte)probeId,
        (byte)chunkCount
    ];

    public static byte[] BuildResponse(uint probeId, ushort chunkIndex, int payloadBytes)
    {
        // Payload bytes stay zero, and payloadBytes must not be negative.
        var buffer = new byte[ResponseHeaderLength + payloadBytes];
        buffer[0] = Marker;
        buffer[1] = (byte)(probeId >> 24);
        buffer[2] = (byte)(probeId >> 16);
        buffer[3] = (byte)(probeId >> 8);
        buffer[4] = (byte)probeId;
        buffer[5] = (byte)(chunkIndex >> 8);
        buffer[6] = (byte)chunkIndex;
        return buffer;
    }

    public static bool TryParseRequest(ReadOnlySpan<byte> frame, out uint probeId, out int chunkCount)
    {
        probeId = 0;
        chunkCount = 0;
        if (frame.Length != RequestLength || frame[0] != Marker)
            return false;

        probeId = ((uint)frame[1] << 24) | ((uint)frame[2] << 16) | ((uint)frame[3] << 8) | frame[4];
        chunkCount = frame[5];
        return true;
    }

    public static bool TryParseResponse(
        ReadOnlySpan<byte> frame,
        out uint probeId,
        out ushort chunkIndex,
        out int payloadLength)
    {
        probeId = 0;
        chunkIndex = 0;
        payloadLength = 0;
        // Any length from the header up is accepted; payloadLength is whatever follows the seven
        // header bytes.
        if (frame.Length < ResponseHeaderLength || frame[0] != Marker)
            return false;

        probeId = ((uint)frame[1] << 24) | ((uint)frame[2] << 16) | ((uint)frame[3] << 8) | frame[4];
        chunkIndex = (ushort)((frame[5] << 8) | frame[6]);
        payloadLength = frame.Length - ResponseHeaderLength;
        return true;
    }
}
