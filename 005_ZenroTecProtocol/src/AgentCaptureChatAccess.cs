namespace ZenroTec.Protocol;

/// <summary>
/// Gate for chat dock on the capture Agent.
/// </summary>
public static class AgentCaptureChatAccess
{
    /// <summary>
    /// Session 0 never qualifies; only positive session ids can serve chat.
    /// </summary>
    public static bool CanServeForWindowsSession(int windowsSessionId) => windowsSessionId > 0;
}
