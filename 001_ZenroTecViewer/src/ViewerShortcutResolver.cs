/*
 * Looks up a saved connection by id, ignoring case and surrounding whitespace, and returns its
 * trimmed access code. A blank id, no match or a blank code gives null, and the first match wins
 * if ids repeat.
 */
namespace ZenroTec.Viewer;

public static class ViewerShortcutResolver
{
	public static string? TryResolveAccessCode(ViewerPreferences preferences, string shortcutId)
	{
		ArgumentNullException.ThrowIfNull(preferences);
		if(string.IsNullOrWhiteSpace(shortcutId))
		{
			return null;
		}

		var normalizedId = shortcutId.Trim();
		var match = (preferences.SavedConnections ?? new List<ViewerSavedConnectionShortcut>())
			.FirstOrDefault(candidate => string.Equals(candidate.Id, normalizedId, StringComparison.OrdinalIgnoreCase));
		if(match == null || string.IsNullOrWhiteSpace(match.AccessCode))
		{
			return null;
		}

		return match.AccessCode.Trim();
	}
}
