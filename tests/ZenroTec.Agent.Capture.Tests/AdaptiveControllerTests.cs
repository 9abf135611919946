using ZenroTec.Agent.Capture;

namespace ZenroTec.Agent.Capture.Tests;

public class AdaptiveControllerTests
{
    private long _now = 1_000;

    private CaptureAdaptiveStreamController Create(int kbps = 6000, bool fixedQuality = false) =>
        new(kbps, 30, 1920, fixedQuality, () => _now);

    [Fact]
    public void SustainedViewerCongestion_AfterGrace_BacksOffBitrateFrameRateThenResolution()
    {
        var controller = Create();
        var applied = new List<int>();
        _now += CaptureAdaptiveStreamController.AdaptiveGraceMs + 1;

        for (var tick = 0; tick < 20; tick++)
        {
            _now += CaptureAdaptiveStreamController.AdaptTickMs;
            controller.OnViewerStats(queueDepth: 6, decodeMs: 130, droppedFrames: 4, receiveKbps: 900);
            controller.ApplyAfterEncode(20, applied.Add);
        }

        Assert.NotEmpty(applied);
        Assert.True(controller.BitrateKbps < 5700);
        Assert.True(controller.TargetFrameMs > CaptureAdaptiveStreamController.MinFrameMs);
        Assert.True(controller.EffectiveMaxLongEdge < 1920);
        Assert.Contains("queue", controller.LastReasons);
        Assert.True(controller.TryConsumeSkipFrame());
    }

    [Fact]
    public void HealthyStreak_ClimbsBackToTheCeiling()
    {
        var controller = Create();
        _now += CaptureAdaptiveStreamController.AdaptiveGraceMs + 1;
        for (var tick = 0; tick < 6; tick++)
        {
            _now += CaptureAdaptiveStreamController.AdaptTickMs;
            controller.OnViewerStats(6, 130, 4, 900);
            controller.ApplyAfterEncode(20, _ => { });
        }

        var lowered = controller.BitrateKbps;
        for (var tick = 0; tick < 30; tick++)
        {
            _now += CaptureAdaptiveStreamController.AdaptTickMs;
            controller.OnViewerStats(0, 10, 0, 6000);
            controller.ApplyAfterEncode(10, _ => { });
        }

        Assert.True(controller.BitrateKbps > lowered);
        Assert.Equal(6000, controller.BitrateKbps);
        Assert.Equal(CaptureAdaptiveStreamController.MinFrameMs, controller.TargetFrameMs);
    }

    [Fact]
    public void FixedQuality_IgnoresCongestion_AndP2pRaisesTheFloor()
    {
        var fixedController = Create(8000, fixedQuality: true);
        var applied = new List<int>();
        fixedController.OnViewerStats(6, 200, 5, 100);
        _now += 60_000;
        Assert.False(fixedController.ApplyAfterEncode(150, applied.Add));
        Assert.Equal([8000], applied);
        Assert.Equal("fixed", fixedController.LastReasons);

        var controller = Create(2000);
        controller.SetP2pLive(true, maxBitrateKbps: 3000);
        Assert.True(controller.P2pLive);
        Assert.Equal(6000, controller.MinBitrateKbpsCurrent);
        Assert.True(controller.BitrateKbps >= 6000);
        controller.SetP2pLive(false);
        Assert.Equal(CaptureAdaptiveStreamController.MinBitrateKbps, controller.MinBitrateKbpsCurrent);
        Assert.Equal(1900, controller.BitrateKbps);
    }

    [Theory]
    [InlineData(1700, 1600)]
    [InlineData(0, 2560)]
    [InlineData(500, 854)]
    public void LongEdge_RoundsDownToAStep(int requested, int expected)
    {
        Assert.Equal(expected, CaptureAdaptiveStreamController.NormalizeLongEdge(requested));
    }
}
