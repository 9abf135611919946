using ZenroTec.Protocol.Capture;

namespace ZenroTec.Protocol.Tests;

public sealed class CaptureProtocolTests
{
    // avcC with one SPS (67 42 00 1F) and one PPS (68 CE 3C 80).
    private static readonly byte[] AvcC =
        [0x01, 0x42, 0x00, 0x1F, 0xFF, 0xE1, 0x00, 0x04, 0x67, 0x42, 0x00, 0x1F, 0x01, 0x00, 0x04, 0x68, 0xCE, 0x3C, 0x80];

    [Fact]
    public void HelperFrames_ReachWebrtcSourceAsAnnexBKeyframe()
    {
        // Keyframe AU in AVCC (IDR slice only), larger than one fragment so it travels in two frames.
        var idr = new byte[CaptureProtocol.MaxVideoFragmentBytes + 100];
        idr[0] = 0x65;
        var avcc = new byte[4 + idr.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(avcc, idr.Length);
        idr.CopyTo(avcc, 4);

        var source = new WebrtcH264AccessUnitSource();
        Assert.False(source.TryOnCaptureProtocolFrame(CaptureProtocol.BuildVideoConfigFrame(1280, 720, AvcC), out _, out _, out _));
        Assert.Equal((1280, 720), (source.Width, source.Height));

        var frames = CaptureProtocol.BuildVideoAccessUnitFrames(CaptureProtocol.VideoFlagKeyframe, 7, 123_456, avcc);
        Assert.Equal(2, frames.Length);
        Assert.False(source.TryOnCaptureProtocolFrame(frames[0], out _, out _, out _));
        Assert.True(source.TryOnCaptureProtocolFrame(frames[1], out var annexB, out var key, out var ts));

        Assert.True(key);
        Assert.Equal(123_456UL, ts);
        // Config NALs are put before the keyframe, each NAL with a 4-byte start code.
        byte[] expectedHead = [0, 0, 0, 1, 0x67, 0x42, 0x00, 0x1F, 0, 0, 0, 1, 0x68, 0xCE, 0x3C, 0x80, 0, 0, 0, 1, 0x65];
        Assert.Equal(expectedHead, annexB[..expectedHead.Length]);
        Assert.Equal(expectedHead.Length - 1 + idr.Length, annexB.Length);
    }

    [Fact]
    public void BadFrames_AreRefused()
    {
        Assert.False(CaptureProtocol.TryReadFrameHeader([], out _, out _));
        Assert.False(CaptureProtocol.TryReadFrameHeader([0, 1, 2], out _, out _));

        var au = CaptureProtocol.BuildVideoAccessUnitFrames(1, 1, 1, [0x65])[0];
        Assert.True(CaptureProtocol.TryReadFrameHeader(au, out _, out var body));
        Assert.False(CaptureProtocol.TryParseVideoAccessUnitFrame(body[..^1], out _, out _, out _, out _, out _, out _));
        var badIndex = body.ToArray();
        badIndex[5] = 1; // index 1 of count 1
        Assert.False(CaptureProtocol.TryParseVideoAccessUnitFrame(badIndex, out _, out _, out _, out _, out _, out _));

        Assert.True(CaptureProtocol.TryReadFrameHeader(CaptureProtocol.BuildVideoConfigFrame(0, 720, AvcC), out _, out var config));
        Assert.False(CaptureProtocol.TryParseVideoConfigFrame(config, out _, out _, out _));

        Assert.False(CaptureProtocol.TryParseCaptureFailureFrame("{not json"u8, out _));
        Assert.False(CaptureProtocol.TryParseRemoteOperatorCursorInput([2], out _, out _));
    }

    [Fact]
    public void InputFrames_ParseAsBuilt()
    {
        Assert.True(CaptureProtocol.TryReadFrameHeader(CaptureProtocol.BuildWebrtcStatsInput(true, 1, 2, 3, 4, 5, 6, 1920, 12000, 60), out var type, out var body));
        Assert.Equal((byte)CaptureMessageType.WebrtcStats, type);
        Assert.True(CaptureProtocol.TryParseWebrtcStatsInput(body, out var live, out _, out _, out _, out _, out _, out var keyFrames, out var edge, out var kbps, out var fps));
        Assert.Equal((true, (ushort)6, (ushort)1920, (ushort)12000, (byte)60), (live, keyFrames, edge, kbps, fps));

        Assert.True(CaptureProtocol.TryReadFrameHeader(CaptureProtocol.BuildRemoteOperatorCursorInput(true, "Оператор"), out _, out var cursor));
        Assert.True(CaptureProtocol.TryParseRemoteOperatorCursorInput(cursor, out var enabled, out var name));
        Assert.Equal((true, "Оператор"), (enabled, name));

        // The helper's cursor state as the viewer's capture client reads it (a monitor left of the primary: negative X).
        Assert.True(CaptureProtocol.TryReadFrameHeader(CaptureProtocol.BuildCursorStateFrame(true, -1920, 540), out type, out var cursorState));
        Assert.True(CaptureProtocol.TryParseCursorStateFrame(cursorState, out var visible, out var x, out var y));
        Assert.Equal(((byte)CaptureMessageType.CursorState, true, -1920, 540), (type, visible, x, y));

        Assert.True(CaptureProtocol.TryReadFrameHeader(CaptureProtocol.BuildCaptureFailureFrame("capture_failed", "x"), out _, out var failure));
        Assert.True(CaptureProtocol.TryParseCaptureFailureFrame(failure, out var payload));
        Assert.Equal("capture_failed", payload!.Code);
    }

    [Fact]
    public void AnnexB_ConversionAndDecoderConfigurationCompare()
    {
        // Two AVCC NALs, then a length that overruns: the overrun is dropped.
        byte[] avcc = [0, 0, 0, 2, 0x67, 0x01, 0, 0, 0, 1, 0x41, 0, 0, 0, 9, 0x41];
        Assert.Equal([0, 0, 0, 1, 0x67, 0x01, 0, 0, 0, 1, 0x41], H264AnnexB.ToAnnexB(avcc));
        Assert.True(H264AnnexB.ContainsSps(H264AnnexB.ToAnnexB(avcc)));
        Assert.False(H264AnnexB.ContainsSps([0, 0, 1, 0x41, 0x67]));
        // A 300-byte P slice: its AVCC length 00 00 01 2C looks like a 3-byte start code.
        byte[] slice = [0x41, .. Enumerable.Repeat((byte)0x9A, 299)];
        Assert.Equal([0, 0, 0, 1, .. slice], H264AnnexB.ToAnnexB([0, 0, 1, 0x2C, .. slice]));
        Assert.Null(H264AnnexB.TryBuildAnnexBConfigNals(AvcC[..10]));

        var otherPps = AvcC.ToArray();
        otherPps[^1] = 0x81;
        var otherReserved = AvcC.ToArray();
        otherReserved[4] = 0x03; // reserved bits cleared, same 4-byte length size
        Assert.True(H264AvcC.IsSameDecoderConfiguration(AvcC, otherReserved));
        Assert.False(H264AvcC.IsSameDecoderConfiguration(AvcC, otherPps));
    }
}
