/*
 * Wire role strings for chat senders, with case-insensitive checks; viewer and portal both count
 * as operators, and agent_user matches neither check.
 */
namespace ZenroTec.Protocol;

/// <summary>
/// Wire roles for capture chat messages.
/// </summary>
public static class CaptureChatSenderRoles
{
    public const string Viewer = "viewer";
    public const string Portal = "portal";
    public const string AgentUser = "agent_user";
    public const string System = "system";

    public static bool IsSystem(string senderRole) =>
        string.Equals(senderRole, System, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null role equals none of the constants, so it counts as neither operator nor system.
    /// </summary>
    public static bool IsOperator(string senderRole) =>
        string.Equals(senderRole, Viewer, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(senderRole, Portal, StringComparison.OrdinalIgnoreCase);
}
