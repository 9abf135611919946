/*
 * Resolves a host's entitlement: GetForHostAsync trims the host id and returns a cached entry
 * while it is unexpired. Otherwise TryFetchAsync sends a GET to the portal's internal entitlements
 * endpoint and turns every failure into null, which falls back to the free plan from BuildFree.
 * The fetched or fallback result is then cached with a TTL of at least 10 seconds. All instances
 * share one static HttpClient.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using ZenroTec.Protocol;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Viewer.Services;

internal sealed class ViewerHostEntitlementClient
{
    private readonly ILogger<ViewerHostEntitlementClient> _logger;
    /// <summary>
    /// Keys compare case-insensitively, so "HOST1" and "host1" share one cache entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new(StringComparer.OrdinalIgnoreCase);

    public ViewerHostEntitlementClient(ILogger<ViewerHostEntitlementClient> logger)
    {
        _logger = logger;
    }

    public async Task<AgentEntitlement> GetForHostAsync(string hostId, CancellationToken ct)
    {
        // A null or blank id gets a free entitlement with an empty AgentId and is never cached.
        var normalizedHostId = (hostId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(normalizedHostId))
        {
            return BuildFree("");
        }

        // Expired entries stay in the map until the next fetch overwrites them. Two concurrent
        // misses for one host can both fetch, and the last write wins.
        if (_cache.TryGetValue(normalizedHostId, out var cached) && cached.ExpiresUtc > DateTimeOffset.UtcNow)
        {
            return cached.Entitlement;
        }

        var fetched = await TryFetchAsync(normalizedHostId, ct).ConfigureAwait(false)
                      ?? BuildFree(normalizedHostId);

        // Examples: TtlSeconds 0 gives 120, 5 gives 10 and 300 stays 300. The free fallback
        // carries 120, so a failed host is asked again after two minutes.
        var ttl = Math.Max(10, fetched.TtlSeconds > 0 ? fetched.TtlSeconds : 120);
        _cache[normalizedHostId] = new CacheEntry(fetched, DateTimeOffset.UtcNow.AddSeconds(ttl));
        return fetched;
    }

    private async Task<AgentEntitlement?> TryFetchAsync(string hostId, CancellationToken ct)
    {
        var portalBaseUrl = ViewerPortalSettings.ResolvePortalBaseUrl();
        var internalKey = "YOUR_INTERNAL_API_KEY";
        // With no portal URL or key the request is skipped, and the caller falls back to the free
        // plan.
        if (string.IsNullOrWhiteSpace(portalBaseUrl) || string.IsNullOrWhiteSpace(internalKey))
        {
            return null;
        }

        try
        {
            // Escaping keeps a host id containing '/' or spaces inside one path segment.
            var url = portalBaseUrl.TrimEnd('/') + "/api/internal/entitlements/" + Uri.EscapeDataString(hostId);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.TryAddWithoutValidation("X-ZenroTec-Internal-Key", internalKey);

            using var response = await HttpClient.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var entitlement = System.Text.Json.JsonSerializer.Deserialize<AgentEntitlement>(raw, ProtocolJson.Options);
            if (entitlement is null)
            {
                return null;
            }

            // The response may omit AgentId, so the requested host id is filled in.
            if (string.IsNullOrWhiteSpace(entitlement.AgentId))
            {
                entitlement.AgentId = hostId;
            }

            return entitlement;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Failed to fetch entitlement for viewer host {HostId}", hostId);
            return null;
        }
    }

    private static AgentEntitlement BuildFree(string hostId)
    {
        return new AgentEntitlement
        {
            AgentId = hostId,
            Plan = "free",
            MaxConcurrentSessions = 1,
            MaxSessionDurationMinutes = 60,
            TtlSeconds = 120,
            Version = 1
        };
    }

    private sealed record CacheEntry(AgentEntitlement Entitlement, DateTimeOffset ExpiresUtc);

    /// <summary>
    /// Static and shared, with a 5-second timeout that bounds each fetch.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };
}
