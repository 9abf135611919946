/*
 * Carries the details of one open remote session for display: its ids, the user, the remote
 * viewer, when it opened and a preformatted relative-time text.
 */
namespace ZenroTec.Agent.Desktop;

internal sealed class DesktopActiveSessionItem
{
    public Guid SessionId { get; init; }
    public string UserName { get; init; } = string.Empty;
    public string RemoteViewer { get; init; } = string.Empty;
    public string ConnectionId { get; init; } = string.Empty;
    public DateTimeOffset OpenedUtc { get; init; }
    public string OpenedRelativeText { get; init; } = string.Empty;
}
