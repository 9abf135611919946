/*
 * Capture WebRTC session factory that reports itself disabled and returns null from every Create
 * call, exposed through one shared Instance.
 */
namespace ZenroTec.Agent.Capture;

internal sealed class NullCaptureWebrtcSessionFactory : ICaptureWebrtcSessionFactory
{
    public static readonly NullCaptureWebrtcSessionFactory Instance = new();

    public bool Enabled => false;

    /// <summary>
    /// Ignores every argument and returns null, so no session is created and the relay stream,
    /// semaphore and pipe server are left untouched.
    /// </summary>
    public ICaptureWebrtcSession? Create(
        Guid sessionId,
        string ticket,
        System.IO.Stream relayStream,
        SemaphoreSlim relayWrite,
        CapturePipeServer pipeServer,
        Microsoft.Extensions.Logging.ILogger logger)
        => null;
}
