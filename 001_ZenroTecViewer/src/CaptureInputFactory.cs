/*
 * Encodes viewer input events as capture-protocol frames. Each method writes a fixed-size
 * little-endian payload into stack memory and passes it with a one-byte packet type to
 * CaptureProtocol.WrapFrame, which returns the byte array. Viewer statistics are instead built by
 * CaptureProtocol.BuildViewerStatsInput.
 */
using System.Buffers.Binary;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Viewer;

internal static class CaptureInputFactory
{
    /// <summary>
    /// Packet type codes 1 to 5 tell the receiver which payload layout follows.
    /// </summary>
    private const byte MouseMovePacket = 1;
    private const byte MouseButtonPacket = 2;
    private const byte MouseWheelPacket = 3;
    private const byte KeyPacket = 4;
    private const byte CtrlAltDelPacket = 5;

    public static byte[] CreateMouseMove(int desktopX, int desktopY)
    {
        // Bytes 0–3 hold X and 4–7 hold Y; for example X = 300 is written as 2C 01 00 00.
        Span<byte> payload = stackalloc byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(payload, desktopX);
        BinaryPrimitives.WriteInt32LittleEndian(payload[4..], desktopY);
        return CaptureProtocol.WrapFrame(MouseMovePacket, payload);
    }

    public static byte[] CreateMouseButton(int desktopX, int desktopY, byte button, bool isDown)
    {
        // Same coordinates, then the button byte at offset 8 and the down flag (1 or 0) at 9;
        // bytes 10 and 11 are not written here.
        Span<byte> payload = stackalloc byte[12];
        BinaryPrimitives.WriteInt32LittleEndian(payload, desktopX);
        BinaryPrimitives.WriteInt32LittleEndian(payload[4..], desktopY);
        payload[8] = button;
        payload[9] = isDown ? (byte)1 : (byte)0;
        return CaptureProtocol.WrapFrame(MouseButtonPacket, payload);
    }

    public static byte[] CreateMouseWheel(int desktopX, int desktopY, short ticks)
    {
        // Ticks are a signed 16-bit value at offset 8, so -1 is written as FF FF.
        Span<byte> payload = stackalloc byte[10];
        BinaryPrimitives.WriteInt32LittleEndian(payload, desktopX);
        BinaryPrimitives.WriteInt32LittleEndian(payload[4..], desktopY);
        BinaryPrimitives.WriteInt16LittleEndian(payload[8..], ticks);
        return CaptureProtocol.WrapFrame(MouseWheelPacket, payload);
    }

    public static byte[] CreateKey(ushort keyCode, bool isDown)
    {
        // Key code in bytes 0–1, down flag at byte 2.
        Span<byte> payload = stackalloc byte[3];
        BinaryPrimitives.WriteUInt16LittleEndian(payload, keyCode);
        payload[2] = isDown ? (byte)1 : (byte)0;
        return CaptureProtocol.WrapFrame(KeyPacket, payload);
    }

    public static byte[] CreateCtrlAltDel()
    {
        // This packet carries no payload; the type code alone identifies it.
        return CaptureProtocol.WrapFrame(CtrlAltDelPacket, ReadOnlySpan<byte>.Empty);
    }

    public static byte[] CreateViewerStats(bool enabled, byte queueDepth, ushort decodeMs, ushort droppedFrames, ushort receiveKbps = 0)
    {
        // The enabled flag becomes 1 or 0; receiveKbps is 0 when not given.
        return CaptureProtocol.BuildViewerStatsInput(enabled ? (byte)1 : (byte)0, queueDepth, decodeMs, droppedFrames, receiveKbps);
    }
}
