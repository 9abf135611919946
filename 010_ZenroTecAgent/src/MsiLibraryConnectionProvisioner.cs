/*
 * Ensures the local connection registry holds one connection with a fixed id that points at the
 * given target agent, reusing the current entry when it already matches. EnsureProvisioned trims
 * and checks the agent id, then chooses a label. It writes a new item through AddOrReplace unless
 * an allowed, unrevoked entry with the same display name and a capture-mode profile already
 * exists.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenroTec.AuditLog;
using ZenroTec.ConnectionFile;

namespace ZenroTec.Agent;

/// <summary>
/// After an MSI library code is committed on the server, mirrors the server connection
/// into the local registry (idempotent if the registry already has it).
/// </summary>
public static class MsiLibraryConnectionProvisioner
{
    public static AgentConnectionRegistryItem EnsureProvisioned(
        AgentConnectionRegistry registry,
        string targetAgentId,
        string displayName,
        string preferredConnectionId)
    {
        ArgumentNullException.ThrowIfNull(registry);
        var normalizedTargetAgentId = (targetAgentId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(normalizedTargetAgentId))
        {
            throw new ArgumentException("TargetAgentId is required.", nameof(targetAgentId));
        }

        // The agent's library window identity is intentionally stable. A conflicting
        // account row must never create a second connection for this same installation.
        var connectionId = "zenrotec-account-cloud";

        // The label falls back from the trimmed display name to the machine name, and then to a
        // fixed product name. For example, a blank display name on host PC1 gives the label PC1.
        var label = string.IsNullOrWhiteSpace(displayName) ? Environment.MachineName : displayName.Trim();
        if (string.IsNullOrWhiteSpace(label))
        {
            label = "ZenroTec";
        }

        // The existing entry is reused only when every check passes. A changed label, or a profile
        // in a different tunnel mode, causes the entry to be rewritten.
        if (registry.GetAccessState(connectionId) == AgentConnectionAccessState.Allowed)
        {
            var existing = registry.Snapshot()
                .FirstOrDefault(item =>
                    string.Equals(item.ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase) &&
                    !item.IsRevoked);
            if (existing is not null &&
                string.Equals(existing.DisplayName, label, StringComparison.Ordinal) &&
                ProfileUsesCaptureMode(existing.ProfileJson))
            {
                return existing;
            }
        }

        var profile = BuildProfile(normalizedTargetAgentId, connectionId, label);
        // The new item has no revocation time and records its creation time in round-trip ISO 8601
        // form. Callers receive the item returned by AddOrReplace.
        var item = new AgentConnectionRegistryItem
        {
            ConnectionId = connectionId,
            DisplayName = label,
            CreatedUtc = DateTimeOffset.UtcNow.ToString("O"),
            RevokedUtc = null,
            ProfileJson = JsonSerializer.Serialize(profile)
        };

        return registry.AddOrReplace(item);
    }

    public static ConnectionProfile BuildProfile(string targetAgentId, string connectionId, string displayName)
    {
        return new ConnectionProfile
        {
            RelayHost = "relay.example",
            RelayPort = 17890,
            TargetAgentId = targetAgentId,
            ConnectionId = connectionId,
            DisplayName = displayName,
            Token = "",
            ViewerTunnelMode = "capture"
        };
    }

    /// <summary>
    /// Profile JSON that is missing, blank or unparsable counts as not using capture mode, which
    /// forces the entry to be rebuilt. The mode comparison ignores case.
    /// </summary>
    private static bool ProfileUsesCaptureMode(string? profileJson)
    {
        if (string.IsNullOrWhiteSpace(profileJson))
        {
            return false;
        }

        try
        {
            var profile = JsonSerializer.Deserialize<ConnectionProfile>(profileJson!);
            return string.Equals(profile?.ViewerTunnelMode, "capture", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
