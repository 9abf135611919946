using ZenroTec.ConnectionFile;
using System.Text.Json;

namespace ZenroTec.Agent;

/// <summary>
/// Registry connection for the account's well-known Cloud connection id on the
/// fixed relay, pointed at the given target agent id.
/// </summary>
public static class AccountCloudConnectionProvisioner
{
    /// <summary>
    /// Always replaces the entry, unlike the MSI provisioner, so CreatedUtc resets and a revoked
    /// entry becomes active again.
    /// </summary>
    public static AgentConnectionRegistryItem EnsureProvisioned(
        AgentConnectionRegistry registry,
        string targetAgentId,
        string? displayName = null)
    {
        ArgumentNullException.ThrowIfNull(registry);
        var normalizedTarget = (targetAgentId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(normalizedTarget))
        {
            throw new ArgumentException("TargetAgentId is required.", nameof(targetAgentId));
        }

        var resolvedName = string.IsNullOrWhiteSpace(displayName)
            ? Environment.MachineName
            : displayName.Trim();
        if (string.IsNullOrWhiteSpace(resolvedName))
        {
            // This fallback label differs from the MSI provisioner's, so which provisioner ran
            // last decides the name.
            resolvedName = "Облако (аккаунт)";
        }

        var profile = BuildProfile(normalizedTarget, resolvedName);
        var item = new AgentConnectionRegistryItem
        {
            ConnectionId = "zenrotec-account-cloud",
            DisplayName = resolvedName,
            CreatedUtc = DateTimeOffset.UtcNow.ToString("O"),
            RevokedUtc = null,
            ProfileJson = JsonSerializer.Serialize(profile),
        };

        return registry.AddOrReplace(item);
    }

    /// <summary>Removes the provisioned Cloud connection.</summary>
    public static void RemoveProvisioned(AgentConnectionRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        // Deletes by the fixed id, which also removes an entry written by the MSI provisioner.
        registry.Delete("zenrotec-account-cloud");
    }

    public static bool IsProvisioned(AgentConnectionRegistry registry)
    {
        return registry.GetAccessState("zenrotec-account-cloud")
               == AgentConnectionAccessState.Allowed;
    }

    public static ConnectionProfile BuildProfile(string targetAgentId, string displayName)
    {
        return new ConnectionProfile
        {
            RelayHost = "relay.example",
            RelayPort = 17890,
            TargetAgentId = targetAgentId,
            ConnectionId = "zenrotec-account-cloud",
            DisplayName = displayName,
            Token = string.Empty,
            RdpFullScreen = true,
        };
    }
}
