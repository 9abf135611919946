using Microsoft.Extensions.Logging;
using ZenroTec.Protocol;

namespace ZenroTec.Agent;

/// <summary>
/// Capture-mode sessions (screen view, terminal, files) on the direct port. Their runner comes with
/// the remote-sessions work; until then the viewer is told the mode is not served, so the direct
/// port still admits RDP sessions.
/// </summary>
internal static class DirectCaptureSessionHandler
{
    public static async Task RunAsync(
        Stream viewerStream,
        Guid sessionId,
        ViewerRequestPayload request,
        IAgentConnectionNotifier notifier,
        ILogger logger,
        AgentEntitlement? entitlement,
        TimeSpan sessionDurationLimit,
        DateTimeOffset sessionOpenedUtc,
        IReadOnlyList<int> sessionWarningMinutesBeforeEnd,
        AgentOptions options,
        IAgentPlatformServices platform,
        CancellationToken cancellationToken,
        ITerminalSessionLauncher? terminalSessionLauncher = null)
    {
        logger.LogInformation("Direct capture session {SessionId} refused: capture sessions are not served by this agent build.", sessionId);
        await FrameIo.WriteFrameAsync(
                viewerStream,
                MessageType.Error,
                sessionId,
                HandshakeSerialization.ToUtf8Json(new ErrorPayload
                {
                    Code = ViewerErrorCodes.AgentError,
                    Message = "Просмотр экрана на этом агенте пока недоступен."
                }),
                cancellationToken)
            .ConfigureAwait(false);
    }
}
