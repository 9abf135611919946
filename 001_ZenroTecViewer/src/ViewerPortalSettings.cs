/*
 * Picks the portal base URL from the viewer-specific environment variable, then the shared one,
 * then a built-in default; values are trimmed and blank ones skipped.
 */
namespace ZenroTec.Viewer;

internal static class ViewerPortalSettings
{
	private const string DefaultPortalBaseUrl = "https://portal.remote-desk.example";

	public static string ResolvePortalBaseUrl()
	{
		var fromEnv = Environment.GetEnvironmentVariable("ZENROTEC_VIEWER_PORTAL_BASE_URL")?.Trim();
		if(!string.IsNullOrWhiteSpace(fromEnv))
		{
			return fromEnv;
		}

		var fallbackEnv = Environment.GetEnvironmentVariable("ZENROTEC_PORTAL_BASE_URL")?.Trim();
		if(!string.IsNullOrWhiteSpace(fallbackEnv))
		{
			return fallbackEnv;
		}

		return DefaultPortalBaseUrl;
	}
}
