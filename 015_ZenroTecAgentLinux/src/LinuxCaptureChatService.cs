using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ZenroTec.Agent.Linux;

/// <summary>
/// Capture chat per logind session: a conversation is live while a capture runs for that desktop
/// session (<see cref="AgentCaptureChatService"/>).
/// </summary>
internal sealed class LinuxCaptureChatService(
    LinuxCaptureSessionManager captureSessions,
    IOptions<AgentOptions> options,
    IAgentPlatformServices platform,
    ILoggerFactory loggers)
    : AgentCaptureChatService(captureSessions.IsActiveForDesktop, () => options.Value, platform.GetAgentId, loggers)
{
    /// <summary>
    /// The session host's chat token is the relay session id the daemon started it for: a caller
    /// on the public socket proves its desktop session with a capture tracked for that session.
    /// </summary>
    public bool IsUserSessionAuthorized(string? desktopSessionId, string? chatSessionToken)
        => !string.IsNullOrWhiteSpace(chatSessionToken)
           && captureSessions.BelongsToDesktop(chatSessionToken, desktopSessionId?.Trim() ?? "");
}
