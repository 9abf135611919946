using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Capture-protocol frames exchanged between the capture helper (Windows 002, Linux 007), the
/// agent/host pipe server and the viewer. A frame is one type byte (<see cref="CaptureMessageType"/>)
/// followed by its body; the pipes and the relay carry the frame length, so the frame holds none.
/// All multi-byte numbers are little-endian.
/// </summary>
public static class CaptureProtocol
{
    /// <summary>Upper bound of either video dimension.</summary>
    public const int MaxVideoDimension = 16384;

    /// <summary>
    /// Largest fragment payload per access-unit frame; matches what
    /// <see cref="H264AccessUnitReassembler"/> accepts and keeps each frame under the 1 MiB relay limit.
    /// </summary>
    public const int MaxVideoFragmentBytes = 917_504;

    /// <summary>Flags bit 0 of an access unit: keyframe.</summary>
    public const byte VideoFlagKeyframe = 1;

    /// <summary>Flags bit 1 of an access unit: the decoder configuration changed.</summary>
    public const byte VideoFlagConfigChanged = 2;

    private const int VideoConfigHeaderBytes = 8;
    // flags(1) sequence(4) index(2) count(2) timestampUs(8)
    private const int VideoAccessUnitHeaderBytes = 17;
    private const int ViewerStatsBytes = 8;
    private const int WebrtcStatsBytes = 18;

    /// <summary>
    /// Splits a frame into its type and body. An empty frame or type 0 is refused.
    /// </summary>
    public static bool TryReadFrameHeader(ReadOnlySpan<byte> frame, out byte type, out ReadOnlySpan<byte> body)
    {
        type = 0;
        body = default;
        if (frame.IsEmpty || frame[0] == 0)
        {
            return false;
        }

        type = frame[0];
        body = frame[1..];
        return true;
    }

    public static byte[] WrapFrame(byte type, ReadOnlySpan<byte> body)
    {
        var frame = new byte[1 + body.Length];
        frame[0] = type;
        body.CopyTo(frame.AsSpan(1));
        return frame;
    }

    private static byte[] WrapFrame(CaptureMessageType type, ReadOnlySpan<byte> body) => WrapFrame((byte)type, body);

    /// <summary>Video configuration and access-unit frames, the ones held back while P2P carries the video.</summary>
    public static bool IsEncodedVideoFrame(byte type) =>
        type == (byte)CaptureMessageType.VideoConfig || type == (byte)CaptureMessageType.VideoAccessUnit;

    public static bool IsValidVideoSize(int width, int height) =>
        width > 0 && height > 0 && width <= MaxVideoDimension && height <= MaxVideoDimension;

    public static byte[] BuildVideoConfigFrame(int width, int height, ReadOnlySpan<byte> avcC)
    {
        var body = new byte[VideoConfigHeaderBytes + avcC.Length];
        BinaryPrimitives.WriteInt32LittleEndian(body, width);
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(4), height);
        avcC.CopyTo(body.AsSpan(VideoConfigHeaderBytes));
        return WrapFrame(CaptureMessageType.VideoConfig, body);
    }

    /// <summary>Body of a <see cref="CaptureMessageType.VideoConfig"/> frame: size plus a non-empty avcC record.</summary>
    public static bool TryParseVideoConfigFrame(ReadOnlySpan<byte> body, out int width, out int height, out ReadOnlySpan<byte> avcC)
    {
        width = 0;
        height = 0;
        avcC = default;
        if (body.Length <= VideoConfigHeaderBytes)
        {
            return false;
        }

        var w = BinaryPrimitives.ReadInt32LittleEndian(body);
        var h = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
        if (!IsValidVideoSize(w, h))
        {
            return false;
        }

        width = w;
        height = h;
        avcC = body[VideoConfigHeaderBytes..];
        return true;
    }

    /// <summary>
    /// Cuts one access unit into <see cref="CaptureMessageType.VideoAccessUnit"/> frames of at most
    /// <see cref="MaxVideoFragmentBytes"/> each, all sharing flags, sequence and timestamp.
    /// </summary>
    public static byte[][] BuildVideoAccessUnitFrames(byte flags, uint sequence, ulong timestampUs, ReadOnlySpan<byte> accessUnit)
    {
        if (accessUnit.IsEmpty)
        {
            throw new ArgumentException("An access unit needs at least one byte.", nameof(accessUnit));
        }

        var count = (accessUnit.Length + MaxVideoFragmentBytes - 1) / MaxVideoFragmentBytes;
        if (count > ushort.MaxValue)
        {
            throw new ArgumentException("Access unit is too large.", nameof(accessUnit));
        }

        var frames = new byte[count][];
        for (var index = 0; index < count; index++)
        {
            var fragment = accessUnit.Slice(
                index * MaxVideoFragmentBytes,
                Math.Min(MaxVideoFragmentBytes, accessUnit.Length - (index * MaxVideoFragmentBytes)));
            var frame = new byte[1 + VideoAccessUnitHeaderBytes + fragment.Length];
            frame[0] = (byte)CaptureMessageType.VideoAccessUnit;
            var body = frame.AsSpan(1);
            body[0] = flags;
            BinaryPrimitives.WriteUInt32LittleEndian(body[1..], sequence);
            BinaryPrimitives.WriteUInt16LittleEndian(body[5..], (ushort)index);
            BinaryPrimitives.WriteUInt16LittleEndian(body[7..], (ushort)count);
            BinaryPrimitives.WriteUInt64LittleEndian(body[9..], timestampUs);
            fragment.CopyTo(body[VideoAccessUnitHeaderBytes..]);
            frames[index] = frame;
        }

        return frames;
    }

    /// <summary>
    /// Body of a <see cref="CaptureMessageType.VideoAccessUnit"/> frame. Refused when the fragment is
    /// empty, the count is zero or the index is not below the count.
    /// </summary>
    public static bool TryParseVideoAccessUnitFrame(
        ReadOnlySpan<byte> body,
        out byte flags,
        out uint sequence,
        out ushort fragmentIndex,
        out ushort fragmentCount,
        out ulong timestampUs,
        out ReadOnlySpan<byte> fragment)
    {
        flags = 0;
        sequence = 0;
        fragmentIndex = 0;
        fragmentCount = 0;
        timestampUs = 0;
        fragment = default;
        if (body.Length <= VideoAccessUnitHeaderBytes)
        {
            return false;
        }

        var index = BinaryPrimitives.ReadUInt16LittleEndian(body[5..]);
        var count = BinaryPrimitives.ReadUInt16LittleEndian(body[7..]);
        if (count == 0 || index >= count)
        {
            return false;
        }

        flags = body[0];
        sequence = BinaryPrimitives.ReadUInt32LittleEndian(body[1..]);
        fragmentIndex = index;
        fragmentCount = count;
        timestampUs = BinaryPrimitives.ReadUInt64LittleEndian(body[9..]);
        fragment = body[VideoAccessUnitHeaderBytes..];
        return true;
    }

    public static byte[] BuildCaptureFailureFrame(string code, string message) =>
        WrapFrame(
            CaptureMessageType.CaptureFailure,
            HandshakeSerialization.ToUtf8Json(new CaptureFailurePayload { Code = code, Message = message }));

    /// <summary>Body of a <see cref="CaptureMessageType.CaptureFailure"/> frame: UTF-8 JSON, camelCase.</summary>
    public static bool TryParseCaptureFailureFrame(ReadOnlySpan<byte> body, out CaptureFailurePayload? failure)
    {
        failure = null;
        if (body.IsEmpty)
        {
            return false;
        }

        try
        {
            failure = JsonSerializer.Deserialize<CaptureFailurePayload>(body, ProtocolJson.Options);
        }
        catch (JsonException)
        {
            return false;
        }

        return failure is not null;
    }

    public static byte[] BuildCursorStateFrame(bool visible, int x, int y)
    {
        var body = new byte[9];
        body[0] = visible ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(1), x);
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(5), y);
        return WrapFrame(CaptureMessageType.CursorState, body);
    }

    /// <summary>Body of a <see cref="CaptureMessageType.CursorState"/> frame: flag byte, X, Y.</summary>
    public static bool TryParseCursorStateFrame(ReadOnlySpan<byte> body, out bool visible, out int x, out int y)
    {
        visible = false;
        x = y = 0;
        if (body.Length < 9)
        {
            return false;
        }

        visible = body[0] != 0;
        x = BinaryPrimitives.ReadInt32LittleEndian(body[1..]);
        y = BinaryPrimitives.ReadInt32LittleEndian(body[5..]);
        return true;
    }

    /// <summary>One state byte; the pipe server holds its first-frame watchdog while the state is 3 (paused).</summary>
    public static byte[] BuildStartupStateFrame(byte state) =>
        WrapFrame(CaptureMessageType.StartupState, [state]);

    public static byte[] BuildDesktopResetFrame() =>
        WrapFrame(CaptureMessageType.DesktopReset, ReadOnlySpan<byte>.Empty);

    /// <summary>The body is a <see cref="ClipboardPayload"/> body, passed unchanged.</summary>
    public static byte[] BuildClipboardFrame(ReadOnlySpan<byte> body) =>
        WrapFrame(CaptureMessageType.Clipboard, body);

    public static byte[] BuildRemoteOperatorCursorInput(bool enabled, string? operatorName)
    {
        var name = Encoding.UTF8.GetBytes(operatorName ?? "");
        var body = new byte[1 + name.Length];
        body[0] = enabled ? (byte)1 : (byte)0;
        name.CopyTo(body, 1);
        return WrapFrame(CaptureMessageType.RemoteOperatorCursor, body);
    }

    /// <summary>
    /// Body of a <see cref="CaptureMessageType.RemoteOperatorCursor"/> (or clipboard sync) input: a flag
    /// byte of 0 or 1, then the operator name as UTF-8 (may be empty). Anything else is refused.
    /// </summary>
    public static bool TryParseRemoteOperatorCursorInput(ReadOnlySpan<byte> body, out bool enabled, out string operatorName)
    {
        enabled = false;
        operatorName = "";
        if (body.IsEmpty || body[0] > 1)
        {
            return false;
        }

        try
        {
            operatorName = StrictUtf8.GetString(body[1..]);
        }
        catch (DecoderFallbackException)
        {
            return false;
        }

        enabled = body[0] == 1;
        return true;
    }

    public static byte[] BuildRequestKeyframeInput() =>
        WrapFrame(CaptureMessageType.RequestKeyframe, ReadOnlySpan<byte>.Empty);

    public static byte[] BuildViewerStatsInput(byte enabled, byte queueDepth, ushort decodeMs, ushort droppedFrames, ushort receiveKbps)
    {
        Span<byte> body = stackalloc byte[ViewerStatsBytes];
        body[0] = enabled;
        body[1] = queueDepth;
        BinaryPrimitives.WriteUInt16LittleEndian(body[2..], decodeMs);
        BinaryPrimitives.WriteUInt16LittleEndian(body[4..], droppedFrames);
        BinaryPrimitives.WriteUInt16LittleEndian(body[6..], receiveKbps);
        return WrapFrame(CaptureMessageType.ViewerStats, body);
    }

    public static bool TryParseViewerStatsInput(
        ReadOnlySpan<byte> body,
        out bool enabled,
        out byte queueDepth,
        out ushort decodeMs,
        out ushort droppedFrames,
        out ushort receiveKbps)
    {
        enabled = false;
        queueDepth = 0;
        decodeMs = droppedFrames = receiveKbps = 0;
        if (body.Length < ViewerStatsBytes)
        {
            return false;
        }

        enabled = body[0] != 0;
        queueDepth = body[1];
        decodeMs = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
        droppedFrames = BinaryPrimitives.ReadUInt16LittleEndian(body[4..]);
        receiveKbps = BinaryPrimitives.ReadUInt16LittleEndian(body[6..]);
        return true;
    }

    /// <summary>
    /// P2P state, six UInt16 counters, then the P2P quality ceiling (all zero while P2P is not live).
    /// </summary>
    public static byte[] BuildWebrtcStatsInput(
        bool p2pLive,
        ushort videoWidth,
        ushort videoHeight,
        ushort framesDecoded,
        ushort framesDropped,
        ushort framesReceived,
        ushort keyFramesDecoded,
        ushort maxLongEdge,
        ushort maxBitrateKbps,
        byte maxFps)
    {
        Span<byte> body = stackalloc byte[WebrtcStatsBytes];
        body[0] = p2pLive ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(body[1..], videoWidth);
        BinaryPrimitives.WriteUInt16LittleEndian(body[3..], videoHeight);
        BinaryPrimitives.WriteUInt16LittleEndian(body[5..], framesDecoded);
        BinaryPrimitives.WriteUInt16LittleEndian(body[7..], framesDropped);
        BinaryPrimitives.WriteUInt16LittleEndian(body[9..], framesReceived);
        BinaryPrimitives.WriteUInt16LittleEndian(body[11..], keyFramesDecoded);
        BinaryPrimitives.WriteUInt16LittleEndian(body[13..], maxLongEdge);
        BinaryPrimitives.WriteUInt16LittleEndian(body[15..], maxBitrateKbps);
        body[17] = maxFps;
        return WrapFrame(CaptureMessageType.WebrtcStats, body);
    }

    public static bool TryParseWebrtcStatsInput(
        ReadOnlySpan<byte> body,
        out bool p2pLive,
        out ushort videoWidth,
        out ushort videoHeight,
        out ushort framesDecoded,
        out ushort framesDropped,
        out ushort framesReceived,
        out ushort keyFramesDecoded,
        out ushort maxLongEdge,
        out ushort maxBitrateKbps,
        out byte maxFps)
    {
        p2pLive = false;
        videoWidth = videoHeight = framesDecoded = framesDropped = framesReceived = keyFramesDecoded = 0;
        maxLongEdge = maxBitrateKbps = 0;
        maxFps = 0;
        if (body.Length < WebrtcStatsBytes)
        {
            return false;
        }

        p2pLive = body[0] != 0;
        videoWidth = BinaryPrimitives.ReadUInt16LittleEndian(body[1..]);
        videoHeight = BinaryPrimitives.ReadUInt16LittleEndian(body[3..]);
        framesDecoded = BinaryPrimitives.ReadUInt16LittleEndian(body[5..]);
        framesDropped = BinaryPrimitives.ReadUInt16LittleEndian(body[7..]);
        framesReceived = BinaryPrimitives.ReadUInt16LittleEndian(body[9..]);
        keyFramesDecoded = BinaryPrimitives.ReadUInt16LittleEndian(body[11..]);
        maxLongEdge = BinaryPrimitives.ReadUInt16LittleEndian(body[13..]);
        maxBitrateKbps = BinaryPrimitives.ReadUInt16LittleEndian(body[15..]);
        maxFps = body[17];
        return true;
    }

    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
}
