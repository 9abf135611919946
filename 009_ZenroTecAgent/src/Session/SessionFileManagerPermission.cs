/*
 * Allows the file manager when either the file_transfer or the command_execution permission is on
 * for the session.
 */
using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent.Session;

internal static class SessionFileManagerPermission
{
    internal const string DeniedMessage = "permission_denied:file_transfer";

    /// <summary>
    /// The Guid is formatted as 32 hex digits without hyphens before the lookup.
    /// </summary>
    internal static bool IsEnabled(Guid sessionId)
        => IsEnabled(sessionId.ToString("N"));

    internal static bool IsEnabled(string relaySessionId)
        => SessionPermissionGate.IsEnabled(relaySessionId, "file_transfer")
           || SessionPermissionGate.IsEnabled(relaySessionId, "command_execution");
}
