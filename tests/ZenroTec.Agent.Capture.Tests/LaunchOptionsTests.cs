using ZenroTec.Agent.Capture;

namespace ZenroTec.Agent.Capture.Tests;

public class LaunchOptionsTests
{
    [Fact]
    public void ServiceCommandLine_BecomesOptionsAndOpusPayload()
    {
        // The arguments the agent service builds for a winlogon desktop with audio.
        var options = CaptureLaunchOptions.Parse(
        [
            "--pipe", "ZenroTec.Agent.Capture.r1", "--input-pipe", "ZenroTec.Agent.Capture.Input.r1",
            "--relay-session", "r1", "--display-mode", "single", "--display-id", @"\\.\DISPLAY2",
            "--display-left", "-1920", "--display-top", "0", "--display-width", "1920", "--display-height", "1080",
            "--target-fps", "25", "--backpressure", "--capture-backend", "gdi", "--secure-desktop",
            "--encoder", "software", "--capture-session-id", "3", "--audio-codec", "OPUS",
        ])!;

        Assert.Equal("r1", options.RelaySessionId);
        Assert.Equal("single", options.CaptureDisplayMode);
        Assert.True(options.HasFixedBounds);
        Assert.Equal(-1920, options.CaptureDisplayLeft);
        Assert.Equal("gdi", options.CaptureBackend);
        Assert.True(options.SecureDesktop && options.BackpressureEnabled);
        Assert.Equal(3, options.ResolveTargetSessionId());

        var payload = options.ToNegotiatedPayload();
        Assert.Equal(25, payload.TargetFps);
        Assert.Equal(6000, payload.MaxBitrateKbps);
        Assert.Equal("opus", payload.AudioCodec);
        Assert.Equal((48000, 2, 960), (payload.AudioSampleRate, payload.AudioChannels, payload.AudioFrameSizeSamples));
    }

    [Theory]
    [InlineData("--pipe", "p", "--input-pipe", "i")]
    [InlineData("--pipe", "p", "--input-pipe", "i", "--relay-session", " ")]
    [InlineData("--pipe", "p", "--input-pipe", "i", "--relay-session")]
    public void MissingRequiredSwitch_GivesNull(params string[] args)
    {
        Assert.Null(CaptureLaunchOptions.Parse(args));
    }

    [Fact]
    public void BadNumbersAreDropped_LastValueWins_UnknownBackendIsAuto()
    {
        var options = CaptureLaunchOptions.Parse(
        [
            "--pipe", "p", "--input-pipe", "i", "--relay-session", "r",
            "--target-fps", "x", "--max-long-edge", "1280", "--max-long-edge", "1600",
            "--capture-backend", "dxgi", "--audio-codec", "aac", "--no-move-rects",
        ])!;

        Assert.Equal(30, options.TargetFps);
        Assert.Equal(1600, options.MaxLongEdge);
        Assert.Equal("auto", options.CaptureBackend);
        Assert.Equal("", options.AudioCodec);
        Assert.False(options.EnableMoveRects);
        Assert.True(options.UseDirectD3DTexture);
        Assert.Equal(0, options.ToNegotiatedPayload().AudioSampleRate);
    }
}
