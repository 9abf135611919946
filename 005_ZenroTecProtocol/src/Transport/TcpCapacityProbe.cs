/*
 * Builds and parses the fixed 12-byte header of TCP capacity probe messages for the LAN and relay
 * TCP paths. The header holds two magic bytes, version 2, a kind byte, a path byte (1 LAN, 2
 * relay), a zero byte, a big-endian 32-bit id at offset 6 and a big-endian 16-bit index at offset
 * 10. Only chunk messages carry a payload, and TryDecode checks the exact length expected for each
 * kind.
 */
namespace ZenroTec.Protocol.Transport;

using System.Buffers.Binary;

public static class TcpCapacityProbe
{
    public const int HeaderSize = 12;
    public const TcpCapacityKind Request = TcpCapacityKind.Request;
    public const TcpCapacityKind Chunk = TcpCapacityKind.Response;
    public const TcpCapacityKind Select = TcpCapacityKind.Select;
    public const TcpCapacityKind Selected = TcpCapacityKind.Accept;

    /// <summary>
    /// Byte 5 and the payload are left zero; an index outside 0–65535 throws OverflowException from
    /// the checked cast.
    /// </summary>
    public static byte[] Encode(TcpCapacityKind kind, TransportPathKind path, uint id, int index = 0, int payloadSize = 0)
    {
        if (path is not (TransportPathKind.LanTcp or TransportPathKind.RelayTcp))
        {
            throw new ArgumentOutOfRangeException(nameof(path));
        }

        if (payloadSize is < 0 or > PathProbeLimits.ChunkSizeBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(payloadSize));
        }

        byte[] bytes = new byte[HeaderSize + payloadSize];
        bytes[0] = (byte)'D';
        bytes[1] = (byte)'L';
        bytes[2] = 2;
        bytes[3] = (byte)kind;
        bytes[4] = path == TransportPathKind.LanTcp ? (byte)1 : (byte)2;
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(6), id);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(10), checked((ushort)index));
        return bytes;
    }

    public static bool IsEnvelope(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 3 && bytes[0] == (byte)'D' && bytes[1] == (byte)'L' && bytes[2] == 2;

    /// <summary>
    /// The out values stay filled even when the final check fails. A zero id is rejected. Chunks
    /// must be exactly header plus ChunkSizeBytes with index below MaxChunks. Other kinds must be
    /// header-only, with index 0 and a known kind.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> bytes, out TcpCapacityKind kind, out TransportPathKind path, out uint id, out int index)
    {
        kind = default;
        path = TransportPathKind.LanTcp;
        id = 0;
        index = 0;
        if (!IsEnvelope(bytes) || bytes.Length < HeaderSize || bytes[5] != 0 || bytes[4] is < 1 or > 2)
        {
            return false;
        }

        kind = (TcpCapacityKind)bytes[3];
        path = bytes[4] == 1 ? TransportPathKind.LanTcp : TransportPathKind.RelayTcp;
        id = BinaryPrimitives.ReadUInt32BigEndian(bytes[6..]);
        index = BinaryPrimitives.ReadUInt16BigEndian(bytes[10..]);
        return id != 0 && (kind == Chunk
            ? bytes.Length == HeaderSize + PathProbeLimits.ChunkSizeBytes && index < PathProbeLimits.MaxChunks
            : bytes.Length == HeaderSize && index == 0 && kind is Request or Select or Selected);
    }
}
