/*
 * Lets the connected state be published at most once per session, and only after a frame has been
 * rendered; Reset clears both flags for the next session.
 */
namespace ZenroTec.Viewer.Services;

internal sealed class CaptureSessionActivityGate
{
    private bool _frameRendered;
    private bool _connectedPublished;

    public bool IsConnectedPublished => _connectedPublished;

    public void RecordFrameRendered() => _frameRendered = true;

    public bool TryPublishConnected()
    {
        if (!_frameRendered || _connectedPublished)
        {
            return false;
        }

        _connectedPublished = true;
        return true;
    }

    public void Reset()
    {
        _frameRendered = false;
        _connectedPublished = false;
    }
}
