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
    /// A caller on the public socket proves its desktop session with the chat token the daemon
    /// wrote for a capture of that session into its session folder, which only that session's
    /// user (and root) can read.
    /// </summary>
    public bool IsUserSessionAuthorized(string? desktopSessionId, string? chatSessionToken)
        => !string.IsNullOrWhiteSpace(chatSessionToken)
           && captureSessions.IsChatToken(desktopSessionId?.Trim() ?? "", chatSessionToken);
}
