/*
 * Holds the viewer's per-user preferences in memory, and ViewerPreferencesStore reads and writes
 * them. Lists start empty rather than null. MaxRecentConnections defaults to 8, the same fallback
 * the store uses when a stored value lies outside 5 to 20.
 */
namespace ZenroTec.Viewer;

public sealed class ViewerPreferences
{
	public string? DefaultAccessCode { get; set; }
	public string? DefaultConnectionShortcutId { get; set; }
	public string? LastSuccessfulAccessCode { get; set; }
	public bool AutoRetryOffline { get; set; }
	public string? ViewerAuthToken { get; set; }
	public string? ViewerAuthEmail { get; set; }
	public DateTimeOffset? ViewerAuthExpiresUtc { get; set; }
	public string? ViewerAuthPlanName { get; set; }
	public string? ViewerAuthPlanExpiresSummary { get; set; }
	public DateTimeOffset? ViewerAuthPlanExpiresUtc { get; set; }
	public string? ViewerAuthLimitsSummary { get; set; }
	public long? ViewerAuthWorkspaceOwnerUserId { get; set; }
	public string? PreferredConnectionPickerTab { get; set; }
	public List<string> RecentAccessCodes { get; set; } = new();
	public List<ViewerSavedConnectionShortcut> SavedConnections { get; set; } = new();
	public List<ViewerConnectionFolder> ConnectionFolders { get; set; } = new();
	public int MaxRecentConnections { get; set; } = 8;
}
