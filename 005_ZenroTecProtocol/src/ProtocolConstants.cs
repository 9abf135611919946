/*
 * Wire-framing constants shared by both ends: the magic marker, the header size, the payload cap,
 * and the copy buffer size.
 */
namespace ZenroTec.Protocol;

public static class ProtocolConstants
{
    public static ReadOnlySpan<byte> Magic => "DLK1"u8;

    public const int HeaderLength = 25;

    /// <summary>Max payload per framed message.</summary>
    public const int MaxPayloadLength = 1048576;

    public const int StreamCopyBufferSize = 65536;
}
