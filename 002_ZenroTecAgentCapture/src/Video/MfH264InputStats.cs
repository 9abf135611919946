namespace ZenroTec.Agent.Capture.Video;

/// <summary>How frames reach the hardware encoder.</summary>
internal enum MfH264InputPath
{
    /// <summary>NV12 frames in system memory.</summary>
    MemoryNv12,
    /// <summary>Capture textures of the stream size, handed over as D3D surfaces.</summary>
    DirectSurface,
    /// <summary>Capture textures scaled on the GPU into pooled stream-sized surfaces.</summary>
    GpuScaledSurface,
    /// <summary>Capture textures read back on the CPU and encoded as NV12 memory.</summary>
    TextureReadbackNv12,
}

/// <summary>One immutable snapshot of the hardware encoder's input diagnostics.</summary>
internal sealed record MfH264InputStats(
    MfH264InputPath Path,
    int InputWidth,
    int InputHeight,
    int StreamWidth,
    int StreamHeight,
    long ScaledFrames,
    long AcceptedScaledFrames,
    long SkippedBusy,
    long RefusedScale,
    long ScaleCalls,
    double TotalScaleMs,
    int SurfaceCount,
    int BusySurfaces,
    int HeldSurfaces,
    long SurfaceReleases,
    long ReadbackFailures,
    string? ScalingUnavailableReason)
{
    public static MfH264InputStats Empty { get; } = new(MfH264InputPath.MemoryNv12, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, null);

    public override string ToString() =>
        $"path={Path} input={InputWidth}x{InputHeight} stream={StreamWidth}x{StreamHeight} scaled={ScaledFrames} accepted={AcceptedScaledFrames} " +
        $"skippedBusy={SkippedBusy} refused={RefusedScale} avgScaleMs={(ScaleCalls > 0 ? TotalScaleMs / ScaleCalls : 0):F2} " +
        $"surfaces={SurfaceCount} busy={BusySurfaces} held={HeldSurfaces} releases={SurfaceReleases} readbackFailures={ReadbackFailures}" +
        (ScalingUnavailableReason is null ? "" : $" gpuScaling=off ({ScalingUnavailableReason})");
}

/// <summary>The hardware encoder cannot take this texture and texture readback is not allowed: the caller must hand over bitmaps.</summary>
internal sealed class BitmapInputRequiredException(string message) : Exception(message);
