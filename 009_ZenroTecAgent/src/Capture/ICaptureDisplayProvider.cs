using ZenroTec.Protocol;

namespace ZenroTec.Agent.Capture;

/// <summary>The monitors a capture session can show.</summary>
public interface ICaptureDisplayProvider
{
    CaptureDisplayDescriptor[] ListDisplays();

    bool IsDisplayAvailable(string displayId);
}
