/*
 * Resolves billing settings from AgentOptions. Each value is trimmed, and a missing or whitespace
 * value is replaced by a built-in default, so callers get a configured value or that default.
 */
namespace ZenroTec.Agent;

public static class AgentBillingSettings
{
    public static string PortalBaseUrl => "https://portal.zenrotec.example";

    public static string ResolveEntitlementApiBaseUrl(AgentOptions options)
    {
        // Trimming comes before the blank check, so a value of only spaces falls back to the
        // portal base URL.
        var value = options.BillingEntitlementApiBaseUrl?.Trim();
        return string.IsNullOrWhiteSpace(value)
            ? PortalBaseUrl
            : value;
    }

    public static string ResolveInternalApiKey(AgentOptions options)
    {
        var value = options.BillingInternalApiKey?.Trim();
        return string.IsNullOrWhiteSpace(value)
            ? "YOUR_INTERNAL_API_KEY".Trim()
            : value;
    }

    public static bool HasInternalApiKey(AgentOptions options)
    {
        return !string.IsNullOrWhiteSpace(ResolveInternalApiKey(options));
    }
}
