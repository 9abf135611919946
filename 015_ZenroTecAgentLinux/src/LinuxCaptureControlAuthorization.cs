using ZenroTec.Agent.Control;

namespace ZenroTec.Agent.Linux;

internal static class LinuxCaptureControlAuthorization
{
    /// <summary>
    /// A stop_capture on the public status socket is allowed only for a capture that belongs to the
    /// caller's desktop session, and only when the caller proves that session with its chat token.
    /// </summary>
    public static bool IsPublicStopAllowed(
        AgentControlRequest request,
        bool belongsToDesktop,
        Func<string?, string?, bool> isUserSessionAuthorized)
        => request is not null
           && belongsToDesktop
           && isUserSessionAuthorized(request.DesktopSessionId, request.ChatSessionToken);
}
