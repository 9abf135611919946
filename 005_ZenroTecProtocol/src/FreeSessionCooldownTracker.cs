using System.Collections.Concurrent;

namespace ZenroTec.Protocol;

/// <summary>
/// In-memory per-Agent time-limit tracker for the click-to-share Free cooldown.
/// A session that reaches the hard time limit starts the cooldown for that Agent id.
/// Note: in-memory only, so the cooldown resets when the process restarts.
/// </summary>
public sealed class FreeSessionCooldownTracker
{
    private readonly int _cooldownMinutes;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastTimeLimitUtc = new(StringComparer.OrdinalIgnoreCase);

    public FreeSessionCooldownTracker(int cooldownMinutes)
    {
        // Cooldown is at least one minute, matching FreeSessionCooldown.
        _cooldownMinutes = Math.Max(1, cooldownMinutes);
    }

    /// <summary>Record that a Free session ended by reaching the hard time limit.</summary>
    public void RecordTimeLimitReached(string? agentId, DateTimeOffset? atUtc = null)
    {
        // Keys are trimmed and compared case-insensitively, so " A1" and "a1" share one entry.
        var key = NormalizeAgentId(agentId);
        // Blank ids are not tracked, so anonymous endpoints never enter cooldown.
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // Only the latest hit is kept; a later hit restarts the cooldown.
        _lastTimeLimitUtc[key] = atUtc ?? DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Returns cooldown error details when this Agent hit the time limit on click share
    /// (Free) recently; otherwise <c>null</c>. Unlimited endpoints are always clear.
    /// </summary>
    public ErrorPayload? TryBuildAdmissionError(string? agentId, AgentEntitlement entitlement, DateTimeOffset? nowUtc = null)
    {
        var key = NormalizeAgentId(agentId);
        if (string.IsNullOrWhiteSpace(key))
        {
            // Blank ids are always admitted.
            return null;
        }

        // A missing key leaves last as null, which TryBuildError treats as no cooldown.
        _lastTimeLimitUtc.TryGetValue(key, out var last);
        return FreeSessionCooldown.TryBuildError(entitlement, last, _cooldownMinutes, nowUtc ?? DateTimeOffset.UtcNow);
    }

    private static string NormalizeAgentId(string? agentId) => (agentId ?? "").Trim();
}
