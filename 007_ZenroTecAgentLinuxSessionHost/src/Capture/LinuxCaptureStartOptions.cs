/*
 * Carries the settings for starting one Linux capture session for a relay session.
 */
namespace ZenroTec.Agent.Linux.SessionHost.Capture;

internal sealed record LinuxCaptureStartOptions(
    string RelaySessionId,
    string DisplayMode,
    int BitrateKbps,
    int TargetFps,
    int GopFrames,
    string AudioCodec = "");
