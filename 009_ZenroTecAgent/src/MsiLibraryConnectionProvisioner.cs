using ZenroTec.ConnectionFile;
using System.Text.Json;

namespace ZenroTec.Agent;

/// <summary>Adds relay:relay.example/targetAgentId to the agent connection registry from an account where MSI library was streamed.</summary>
public static class MsiLibraryConnectionProvisioner
{
    public static AgentConnectionRegistryItem EnsureProvisioned(
        AgentConnectionRegistry registry,
        string targetAgentId,
        string displayName,
        string? preferredConnectionId)
    {
        ArgumentNullException.ThrowIfNull(registry);
        var normalizedTarget = (targetAgentId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(normalizedTarget))
        {
            throw new ArgumentException("TargetAgentId is required.", nameof(targetAgentId));
        }

        // Stable id: the MSI connection is always bound to the account-level cloud connection id.
        var resolvedConnectionId = "zenrotec-account-cloud";

        // A blank display name falls back to the machine name, then to a fixed label if that is
        // blank too.
        var resolvedName = string.IsNullOrWhiteSpace(displayName)
            ? Environment.MachineName
            : displayName.Trim();
        if (string.IsNullOrWhiteSpace(resolvedName))
        {
            resolvedName = "ZenroTec";
        }

        // Short-circuit only when the entry is allowed, unrevoked, has the exact same name
        // (case-sensitive) and already uses capture mode; any difference rewrites it.
        if (registry.GetAccessState(resolvedConnectionId) == AgentConnectionAccessState.Allowed)
        {
            var existing = registry.Snapshot()
                .FirstOrDefault(item => string.Equals(item.ConnectionId, resolvedConnectionId, StringComparison.OrdinalIgnoreCase)
                                        && !item.IsRevoked);
            if (existing is not null
                && string.Equals(existing.DisplayName, resolvedName, StringComparison.Ordinal)
                && ProfileUsesCaptureMode(existing.ProfileJson))
            {
                return existing;
            }
        }

        var profile = BuildProfile(normalizedTarget, resolvedConnectionId, resolvedName);
        var item = new AgentConnectionRegistryItem
        {
            ConnectionId = resolvedConnectionId,
            DisplayName = resolvedName,
            CreatedUtc = DateTimeOffset.UtcNow.ToString("O"),
            RevokedUtc = null,
            ProfileJson = JsonSerializer.Serialize(profile),
        };

        // Replacing resets CreatedUtc to now and clears any revocation.
        return registry.AddOrReplace(item);
    }

    /// <summary>
    /// Builds the persisted library peer profile with the capture tunnel mode set.
    /// </summary>
    public static ConnectionProfile BuildProfile(string targetAgentId, string connectionId, string displayName)
    {
        return new ConnectionProfile
        {
            RelayHost = "relay.example",
            RelayPort = 17890,
            TargetAgentId = targetAgentId,
            ConnectionId = connectionId,
            DisplayName = displayName,
            Token = string.Empty,
            ViewerTunnelMode = "capture",
        };
    }

    /// <summary>
    /// Missing, blank or unparseable JSON counts as not capture mode, forcing a rewrite.
    /// </summary>
    private static bool ProfileUsesCaptureMode(string? profileJson)
    {
        if (string.IsNullOrWhiteSpace(profileJson))
        {
            return false;
        }

        try
        {
            var profile = JsonSerializer.Deserialize<ConnectionProfile>(profileJson);
            return string.Equals(
                profile?.ViewerTunnelMode,
                "capture",
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
