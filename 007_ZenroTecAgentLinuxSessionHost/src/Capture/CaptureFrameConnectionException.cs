namespace ZenroTec.Agent.Linux.SessionHost.Capture;

/// <summary>
/// The daemon's capture socket refused the handshake or went away; the capture ends.
/// </summary>
internal sealed class CaptureFrameConnectionException : IOException
{
    public CaptureFrameConnectionException(string message, Exception? inner = null) : base(message, inner) { }
}
