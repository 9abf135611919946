using ZenroTec.Protocol;

namespace ZenroTec.Agent.Capture;

internal sealed class NullCaptureDisplayProvider : ICaptureDisplayProvider
{
    public static NullCaptureDisplayProvider Instance { get; } = new();

    public CaptureDisplayDescriptor[] ListDisplays() => Array.Empty<CaptureDisplayDescriptor>();

    public bool IsDisplayAvailable(string displayId) => false;
}
