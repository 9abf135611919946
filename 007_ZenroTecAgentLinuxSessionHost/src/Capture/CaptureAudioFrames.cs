using System.Buffers.Binary;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Agent.Linux.SessionHost.Capture;

/// <summary>
/// Audio frames beside the video, in the layout the Windows capture helper sends (types 20 and
/// 21). Config: enabled flag, codec (1 = Opus), sample rate (Int32 LE), channels. Packet: timestamp
/// in µs (UInt64 LE), then one Opus packet.
/// </summary>
internal static class CaptureAudioFrames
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

    public static byte[] BuildPacketFrame(ulong timestampUs, ReadOnlySpan<byte> packet)
    {
        var body = new byte[8 + packet.Length];
        BinaryPrimitives.WriteUInt64LittleEndian(body, timestampUs);
        packet.CopyTo(body.AsSpan(8));
        return CaptureProtocol.WrapFrame(AudioPacketType, body);
    }
}
