/*
 * Converts protocol objects to and from UTF-8 JSON bytes, always using the shared ProtocolJson
 * options.
 */
using System.Text.Json;

namespace ZenroTec.Protocol;

public static class HandshakeSerialization
{
    public static byte[] ToUtf8Json<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, ProtocolJson.Options);

    public static T? FromUtf8Json<T>(ReadOnlyMemory<byte> utf8) => JsonSerializer.Deserialize<T>(utf8.Span, ProtocolJson.Options);
}
