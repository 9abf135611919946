using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent.Session;

/// <summary>
/// Whether a session may run commands is decided by the shared permission gate under the
/// "command_execution" key.
/// </summary>
internal static class SessionTaskManagerPermission
{
    internal const string DeniedMessage = "permission_denied:command_execution";

    internal static bool IsEnabled(Guid sessionId)
    {
        // The "N" format is 32 hex digits without hyphens, matching relay session ids.
        return IsEnabled(sessionId.ToString("N"));
    }

    internal static bool IsEnabled(string relaySessionId)
    {
        return SessionPermissionGate.IsEnabled(relaySessionId, "command_execution");
    }
}
