/*
 * Two portal clients send an agent's non-revoked connections to the entitlement API. One redeems a
 * library provision token and the other syncs the connection list. Each client creates its
 * HttpClient once through the factory with its own timeout. A call returns null before any request
 * when neither an internal API key nor a usable device certificate is configured, or when the
 * agent id is blank. Before sending, ToSyncItem rewrites each stored profile with its token and
 * target agent id blanked. Errors other than caller cancellation are logged and turned into null.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZenroTec.ConnectionFile;
using ZenroTec.Protocol;

namespace ZenroTec.Agent;

/// <summary>
/// Reply body of the redeem endpoint; string properties start as empty strings, so fields absent
/// from the JSON read as "" rather than null.
/// </summary>
public sealed class LibraryProvisionRedeemResponse
{
    public bool Ok { get; set; }
    public string ErrorCode { get; set; } = "";
    public string Message { get; set; } = "";
    public string AccessCode { get; set; } = "";
    public string ConnectionId { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

public sealed class PortalLibraryProvisionClient
{
    private readonly HttpClient _httpClient;
    private readonly AgentOptions _options;
    private readonly ILogger _logger;

    public PortalLibraryProvisionClient(AgentOptions options, ILogger logger)
    {
        _options = options;
        _logger = logger;
        // The 15-second timeout applies to every redeem call made through this instance, since the
        // HttpClient is built once here and reused.
        _httpClient = AgentPortalHttpClientFactory.Create(options, TimeSpan.FromSeconds(15));
    }

    public async Task<LibraryProvisionRedeemResponse?> TryRedeemAsync(
        string agentId,
        string provisionToken,
        string displayName,
        IReadOnlyList<AgentConnectionRegistryItem> activeConnections,
        CancellationToken cancellationToken = default)
    {
        // With neither credential available there is nothing to authenticate with, so no request
        // is attempted.
        if (!AgentBillingSettings.HasInternalApiKey(_options) &&
            !AgentPortalHttpClientFactory.HasUsableDeviceCertificate(_options))
            return null;

        // Null-safe trim: "  agent-1 " becomes "agent-1", while null or whitespace-only input ends
        // the call with null below.
        var normalizedAgentId = (agentId ?? "").Trim();
        var normalizedToken = (provisionToken ?? "").Trim();
        if (string.IsNullOrWhiteSpace(normalizedAgentId) ||
            string.IsNullOrWhiteSpace(normalizedToken))
            return null;

        // Anonymous request object, so its JSON property names come from these member names under
        // ProtocolJson.Options; revoked connections are filtered out before sanitizing.
        var request = new
        {
            agentId = normalizedAgentId,
            provisionToken = normalizedToken,
            displayName = (displayName ?? "").Trim(),
            connections = activeConnections
                .Where(item => !item.IsRevoked)
                .Select(ToSyncItem)
                .ToList()
        };

        try
        {
            var baseUrl = AgentBillingSettings.ResolveEntitlementApiBaseUrl(_options).TrimEnd('/');
            var url = baseUrl + "/api/library-provision/redeem";
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
            httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            AgentPortalHttpClientFactory.AddAuthorization(httpRequest, _options);
            var json = JsonSerializer.Serialize(request, ProtocolJson.Options);
            httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            LibraryProvisionRedeemResponse? parsed = null;
            // An empty body leaves parsed null, and malformed JSON is swallowed so the status code
            // can still be logged below.
            if (!string.IsNullOrWhiteSpace(body))
            {
                try
                {
                    parsed = JsonSerializer.Deserialize<LibraryProvisionRedeemResponse>(body, ProtocolJson.Options);
                }
                catch (JsonException)
                {
                }
            }

            // Both branches return whatever was parsed, including the server's ErrorCode and
            // Message on an HTTP error, so callers must check Ok rather than rely on a non-null
            // result.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Library provision redeem failed with HTTP {StatusCode} for agent {AgentId}: {Body}",
                    (int)response.StatusCode,
                    normalizedAgentId,
                    Truncate(body, 500));
                return parsed;
            }

            return parsed;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets an OperationCanceledException escape only when the caller's token
            // was cancelled; a timeout cancellation with the token unset is logged here and yields
            // null.
            _logger.LogWarning(ex, "Library provision redeem failed for agent {AgentId}", normalizedAgentId);
            return null;
        }
    }

    /// <summary>
    /// Trims and caps logged text: a 600-character body becomes its first 500 characters plus
    /// "...", and null becomes "".
    /// </summary>
    private static string Truncate(string? value, int maxLength)
    {
        var normalized = (value ?? "").Trim();
        return normalized.Length <= maxLength ? normalized : normalized[..maxLength] + "...";
    }

    /// <summary>
    /// Blanks Token and TargetAgentId before the profile leaves the agent, re-serializing with
    /// default options rather than ProtocolJson.Options. Any exception drops the profile entirely,
    /// a JSON literal null keeps the original string, and whitespace-only profiles pass through
    /// unchanged.
    /// </summary>
    private static AgentConnectionSyncItem ToSyncItem(AgentConnectionRegistryItem item)
    {
        var profileJson = item.ProfileJson;
        if (!string.IsNullOrWhiteSpace(profileJson))
        {
            try
            {
                var profile = JsonSerializer.Deserialize<ConnectionProfile>(profileJson);
                if (profile is not null)
                {
                    profile.Token = "";
                    profile.TargetAgentId = "";
                    profileJson = JsonSerializer.Serialize(profile);
                }
            }
            catch
            {
                profileJson = null;
            }
        }

        return new AgentConnectionSyncItem
        {
            ConnectionId = item.ConnectionId,
            DisplayName = item.DisplayName,
            CreatedUtc = item.CreatedUtc,
            ProfileJson = profileJson
        };
    }
}

/// <summary>
/// Sends the full non-revoked connection list for an agent and returns the portal's sync result.
/// </summary>
public sealed class PortalConnectionSyncClient
{
    private readonly HttpClient _httpClient;
    private readonly AgentOptions _options;
    private readonly ILogger<PortalConnectionSyncClient> _logger;

    public PortalConnectionSyncClient(AgentOptions options, ILogger<PortalConnectionSyncClient> logger)
    {
        _options = options;
        _logger = logger;
        // Shorter 10-second timeout than the redeem client, fixed for this instance's lifetime.
        _httpClient = AgentPortalHttpClientFactory.Create(options, TimeSpan.FromSeconds(10));
    }

    public async Task<AgentConnectionSyncResponse?> TrySyncAsync(
        string agentId,
        IReadOnlyList<AgentConnectionRegistryItem> activeConnections,
        CancellationToken cancellationToken = default)
    {
        // Same credential gate as redeem: no API key and no usable device certificate means null
        // without a request.
        if (!AgentBillingSettings.HasInternalApiKey(_options) &&
            !AgentPortalHttpClientFactory.HasUsableDeviceCertificate(_options))
            return null;
        var normalizedAgentId = (agentId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(normalizedAgentId))
            return null;

        // Unlike redeem, the request uses the typed AgentConnectionSyncRequest, and no display
        // name is sent.
        var request = new AgentConnectionSyncRequest
        {
            AgentId = normalizedAgentId,
            Connections = activeConnections
                .Where(item => !item.IsRevoked)
                .Select(ToSyncItem)
                .ToList()
        };

        try
        {
            var baseUrl = AgentBillingSettings.ResolveEntitlementApiBaseUrl(_options).TrimEnd('/');
            var url = baseUrl + "/api/agent-connections/sync";
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
            httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            AgentPortalHttpClientFactory.AddAuthorization(httpRequest, _options);
            var json = JsonSerializer.Serialize(request, ProtocolJson.Options);
            httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
            // On an HTTP error the body is never read, so callers get null and no server error
            // code.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Portal connection sync failed with HTTP {StatusCode} for agent {AgentId}",
                    (int)response.StatusCode,
                    normalizedAgentId);
                return null;
            }

            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // An empty or malformed body throws JsonException here, which the catch below turns
            // into a logged null.
            var parsed = JsonSerializer.Deserialize<AgentConnectionSyncResponse>(body, ProtocolJson.Options);
            // Covers both a null deserialization and an explicit Ok of false; the rejection
            // object, possibly null, is still returned so callers can inspect it.
            if (parsed?.Ok != true)
            {
                _logger.LogWarning(
                    "Portal connection sync rejected for agent {AgentId}: {ErrorCode} {Message}",
                    normalizedAgentId,
                    parsed?.ErrorCode ?? "",
                    parsed?.Message ?? "");
                return parsed;
            }

            // parsed is non-null here because Ok was true.
            _logger.LogInformation(
                "Portal connection sync succeeded for agent {AgentId}, count={Count}",
                normalizedAgentId,
                parsed.SyncedCount);
            return parsed;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Portal connection sync failed for agent {AgentId}", normalizedAgentId);
            return null;
        }
    }

    /// <summary>
    /// Same sanitizing as the redeem client: Token and TargetAgentId are blanked, and an
    /// unparseable profile is sent as null.
    /// </summary>
    private static AgentConnectionSyncItem ToSyncItem(AgentConnectionRegistryItem item)
    {
        var profileJson = item.ProfileJson;
        if (!string.IsNullOrWhiteSpace(profileJson))
        {
            try
            {
                var profile = JsonSerializer.Deserialize<ConnectionProfile>(profileJson);
                if (profile is not null)
                {
                    profile.Token = "";
                    profile.TargetAgentId = "";
                    profileJson = JsonSerializer.Serialize(profile);
                }
            }
            catch
            {
                profileJson = null;
            }
        }

        return new AgentConnectionSyncItem
        {
            ConnectionId = item.ConnectionId,
            DisplayName = item.DisplayName,
            CreatedUtc = item.CreatedUtc,
            ProfileJson = profileJson
        };
    }
}
