/*
 * Gets an agent's billing entitlement from the portal's internal entitlements endpoint and caches
 * each result per trimmed agent id, ignoring case, until its time to live runs out. When no
 * credential is configured, the response is not a success, the body deserializes to null or an
 * exception other than cancellation occurs, a free-plan entitlement built from options is used
 * instead and cached the same way. As a result, a failing portal is asked again only once that
 * entry expires. Cancellation is passed to the caller and nothing is cached for it.
 */
using ZenroTec.Protocol;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent;

public sealed class AgentEntitlementClient
{
    private readonly HttpClient _httpClient;
    private readonly AgentOptions _options;
    private readonly ILogger<AgentEntitlementClient> _logger;
    /// <summary>
    /// Two calls that miss the cache for the same id at the same time both fetch, and the later
    /// assignment wins.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new(StringComparer.OrdinalIgnoreCase);

    public AgentEntitlementClient(AgentOptions options, ILogger<AgentEntitlementClient> logger)
    {
        _options = options;
        _logger = logger;
        _httpClient = AgentPortalHttpClientFactory.Create(options, TimeSpan.FromSeconds(5));
    }

    public async Task<AgentEntitlement> GetForAgentAsync(string agentId, CancellationToken ct)
    {
        var normalizedAgentId = (agentId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(normalizedAgentId))
            return BuildFree(string.Empty);

        if (_cache.TryGetValue(normalizedAgentId, out var cached) &&
            cached.ExpiresUtc > DateTimeOffset.UtcNow)
        {
            return cached.Entitlement;
        }

        var fetched = await TryFetchAsync(normalizedAgentId, ct).ConfigureAwait(false);
        var entitlement = fetched ?? BuildFree(normalizedAgentId);
        // Example: a fetched TtlSeconds of 0 with an option of 30 gives 30, with an option of 5
        // gives 10, and a fetched value of 120 gives 120.
        var ttlSeconds = Math.Max(10, entitlement.TtlSeconds > 0 ? entitlement.TtlSeconds : _options.BillingEntitlementCacheSeconds);
        _cache[normalizedAgentId] = new CacheEntry(entitlement, DateTimeOffset.UtcNow.AddSeconds(ttlSeconds));
        return entitlement;
    }

    private async Task<AgentEntitlement?> TryFetchAsync(string agentId, CancellationToken ct)
    {
        // Without an internal API key or a usable device certificate, no request is attempted.
        if (!AgentBillingSettings.HasInternalApiKey(_options) &&
            !AgentPortalHttpClientFactory.HasUsableDeviceCertificate(_options))
        {
            return null;
        }

        try
        {
            // Trimming the trailing slash avoids a doubled slash, and the id is escaped before it
            // goes into the path.
            var url = $"{AgentBillingSettings.ResolveEntitlementApiBaseUrl(_options).TrimEnd('/')}/api/internal/entitlements/{Uri.EscapeDataString(agentId)}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            AgentPortalHttpClientFactory.AddAuthorization(request, _options);
            using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;

            var payload = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var entitlement = JsonSerializer.Deserialize<AgentEntitlement>(payload, ProtocolJson.Options);
            if (entitlement is null)
                return null;

            // A response that omits AgentId is filled in with the id that was requested.
            if (string.IsNullOrWhiteSpace(entitlement.AgentId))
                entitlement.AgentId = agentId;

            return entitlement;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Failed to fetch entitlement for agent {AgentId}", agentId);
            return null;
        }
    }

    /// <summary>
    /// Each limit is raised to at least 1 and the time to live to at least 10 seconds, so an option
    /// of 0 concurrent sessions yields 1.
    /// </summary>
    private AgentEntitlement BuildFree(string agentId)
    {
        return new AgentEntitlement
        {
            AgentId = agentId,
            Plan = "free",
            MaxConcurrentSessions = Math.Max(1, _options.BillingFreeMaxConcurrentSessions),
            MaxSessionDurationMinutes = Math.Max(1, _options.BillingFreeMaxSessionDurationMinutes),
            TtlSeconds = Math.Max(10, _options.BillingEntitlementCacheSeconds),
            Version = 1,
        };
    }

    private sealed record CacheEntry(AgentEntitlement Entitlement, DateTimeOffset ExpiresUtc);
}
