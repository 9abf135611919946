using SkiaSharp;
using ZenroTec.Agent.Capture.Video;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Agent.Capture.Tests;

public class VideoTests
{
    [Fact]
    public void SoftwareEncoder_ProducesKeyframeWithAvcC_ThenDeltaFrames()
    {
        OpenH264TestLibrary.Prepare();
        using var encoder = new OpenH264VideoEncoder();
        encoder.Configure(64, 48, new CaptureNegotiatedPayload { TargetFps = 30, MaxBitrateKbps = 800, GopFrames = 30 });

        var units = new List<H264EncodedAccessUnit>();
        for (var i = 0; i < 3; i++)
        {
            using var bitmap = Gradient(64, 48, shift: i * 8);
            var unit = encoder.EncodeFrame(Nv12FrameConverter.FromBgraBitmap(bitmap), (ulong)(i * 33_333));
            Assert.NotNull(unit);
            units.Add(unit.Value);
        }

        Assert.True(units[0].IsKeyframe);
        Assert.False(units[2].IsKeyframe);
        Assert.Equal(66_666UL, units[2].TimestampUs);
        // AVCC out, with a decoder configuration whose SPS/PPS come back as Annex B.
        Assert.False(H264BitstreamUtils.IsAnnexB(units[0].AccessUnit));
        Assert.NotNull(H264BitstreamUtils.TryBuildAnnexBConfigNals(units[0].AvcC));
        var annexB = H264BitstreamUtils.AvccToAnnexB(units[0].AccessUnit);
        Assert.True(H264NalUtils.ContainsKeyframe(annexB));
        Assert.False(H264NalUtils.ContainsKeyframe(H264BitstreamUtils.AvccToAnnexB(units[2].AccessUnit)));
        Assert.Equal(units[0].AccessUnit, H264BitstreamUtils.AnnexBToAvcc(annexB));

        encoder.ForceKeyframe();
        using var next = Gradient(64, 48, shift: 40);
        Assert.True(encoder.EncodeFrame(Nv12FrameConverter.FromBgraBitmap(next), 100_000)!.Value.IsKeyframe);
    }

    [Fact]
    public void AnnexBWithThreeAndFourByteStartCodes_RoundTripsThroughAvcc()
    {
        byte[] sps = [0x67, 0x42, 0xC0, 0x1F, 0x8C];
        byte[] pps = [0x68, 0xCE, 0x3C, 0x80];
        byte[] idr = [0x65, 0x88, 0x84, 0x00, 0x21];
        byte[] annexB = [0, 0, 0, 1, .. sps, 0, 0, 1, .. pps, 0, 0, 0, 1, .. idr];

        var avcc = H264BitstreamUtils.AnnexBToAvcc(annexB);
        Assert.Equal(4 + sps.Length + 4 + pps.Length + 4 + idr.Length, avcc.Length);
        Assert.Equal(new byte[] { 0, 0, 0, 5 }, avcc[..4]);
        Assert.Equal([0, 0, 0, 1, .. sps, 0, 0, 0, 1, .. pps, 0, 0, 0, 1, .. idr], H264BitstreamUtils.AvccToAnnexB(avcc));

        var avcC = H264BitstreamUtils.TryBuildAvcC(avcc)!;
        Assert.Equal(new byte[] { 1, 0x42, 0xC0, 0x1F, 0xFF, 0xE1 }, avcC[..6]);
        // Header (6) + SPS length (2) + SPS + PPS count (1) + PPS length (2) + PPS, nothing after.
        Assert.Equal(8 + sps.Length + 1 + 2 + pps.Length, avcC.Length);
        Assert.Equal(pps, avcC[^pps.Length..]);
        Assert.True(H264NalUtils.ContainsKeyframe(annexB));
        Assert.Null(H264BitstreamUtils.TryBuildAvcC([0, 0, 1, .. idr]));
    }

    [Fact]
    public void Nv12_VectorPathMatchesScalar_AndKnownColours()
    {
        using var bitmap = new SKBitmap(70, 6, SKColorType.Bgra8888, SKAlphaType.Premul);
        var random = new Random(7);
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                bitmap.SetPixel(x, y, new SKColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256)));
            }
        }

        Assert.Equal(Nv12FrameConverter.FromBgraBitmapScalar(bitmap), Nv12FrameConverter.FromBgraBitmap(bitmap));

        using var red = new SKBitmap(4, 2, SKColorType.Bgra8888, SKAlphaType.Premul);
        red.Erase(SKColors.Red);
        var nv12 = Nv12FrameConverter.FromBgraBitmap(red);
        Assert.Equal(Nv12FrameConverter.GetBufferSize(4, 2), nv12.Length);
        // BT.601 limited range, as the viewer decodes it: red is Y 82 (16 + 66), U 90, V 240.
        Assert.All(nv12[..8], value => Assert.Equal(82, value));
        Assert.Equal(new byte[] { 90, 240, 90, 240 }, nv12[8..]);
    }

    private static SKBitmap Gradient(int width, int height, int shift)
    {
        var bitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                bitmap.SetPixel(x, y, new SKColor((byte)((x * 4) + shift), (byte)(y * 5), (byte)((x + y + shift) * 2)));
            }
        }

        return bitmap;
    }
}

/// <summary>
/// Points the helper's native-library search at the system OpenH264 (Debian libopenh264-7) under
/// the file name the helper looks for.
/// </summary>
internal static class OpenH264TestLibrary
{
    private static readonly object Sync = new();
    private static bool _prepared;

    public static void Prepare()
    {
        lock (Sync)
        {
            if (_prepared)
            {
                return;
            }

            var system = new[] { "/usr/lib/x86_64-linux-gnu/libopenh264.so.7", "/usr/lib64/libopenh264.so.7", "/usr/lib/libopenh264.so.7" }
                .FirstOrDefault(File.Exists)
                ?? throw new InvalidOperationException("libopenh264.so.7 is not installed (Debian package libopenh264-7).");
            var directory = Directory.CreateTempSubdirectory("zenrotec-h264-").FullName;
            File.CreateSymbolicLink(Path.Combine(directory, OpenH264NativeLibrary.OpenH264DllName), system);
            Environment.SetEnvironmentVariable(OpenH264NativeLibrary.NativeDirEnvVar, directory);
            _prepared = true;
        }
    }
}
