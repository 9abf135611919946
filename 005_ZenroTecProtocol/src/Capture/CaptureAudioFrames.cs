using System.Buffers.Binary;

namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Audio frames the helper sends beside the video (capture-protocol types 20 and 21, which
/// <see cref="CaptureMessageType"/> does not list yet). Config: enabled flag, codec (1 = Opus),
/// sample rate (Int32 LE), channels. Packet: timestamp in µs (UInt64 LE), then one Opus packet.
/// </summary>
public static class CaptureAudioFrames
{
    public const byte AudioConfigType = 20;
    public const byte AudioPacketType = 21;
    public const byte OpusCodec = 1;

    public static byte[] BuildConfigFrame(bool enabled, byte codec, int sampleRate, byte channels)
    {
        Span<byte> body = stackalloc byte[7];
        body[0] = enabled ? (byte)1 : (byte)0;
        body[1] = codec;
        BinaryPrimitives.WriteInt32LittleEndian(body[2..], sampleRate);
        body[6] = channels;
        return CaptureProtocol.WrapFrame(AudioConfigType, body);
    }

    public static bool TryParseConfig(ReadOnlySpan<byte> body, out bool enabled, out byte codec, out int sampleRate, out byte channels)
    {
        enabled = false;
        codec = channels = 0;
        sampleRate = 0;
        if (body.Length < 7)
        {
            return false;
        }

        enabled = body[0] != 0;
        codec = body[1];
        sampleRate = BinaryPrimitives.ReadInt32LittleEndian(body[2..]);
        channels = body[6];
        return true;
    }

    public static byte[] BuildPacketFrame(ulong timestampUs, ReadOnlySpan<byte> packet)
    {
        var body = new byte[8 + packet.Length];
        BinaryPrimitives.WriteUInt64LittleEndian(body, timestampUs);
        packet.CopyTo(body.AsSpan(8));
        return CaptureProtocol.WrapFrame(AudioPacketType, body);
    }

    public static bool TryParsePacket(ReadOnlySpan<byte> body, out ulong timestampUs, out ReadOnlySpan<byte> packet)
    {
        timestampUs = 0;
        packet = default;
        if (body.Length <= 8)
        {
            return false;
        }

        timestampUs = BinaryPrimitives.ReadUInt64LittleEndian(body);
        packet = body[8..];
        return true;
    }
}
