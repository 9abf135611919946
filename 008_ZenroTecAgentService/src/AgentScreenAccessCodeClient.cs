/*
 * Fetches or rotates the agent's screen access code through the portal API. EnsureAsync issues a
 * GET and RotateAsync a POST to the /rotate path, and both go through SendAsync. SendAsync checks
 * credentials and the agent id, builds the URL, then authorizes and sends the request. It maps
 * every failure to a response with Ok=false and an error code rather than throwing, except when
 * the caller's token cancels.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using ZenroTec.Protocol;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent.Service;

sealed class AgentScreenAccessCodeClient
{
    private readonly AgentOptions _options;
    private readonly ILogger<AgentScreenAccessCodeClient> _logger;

    public AgentScreenAccessCodeClient(AgentOptions options, ILogger<AgentScreenAccessCodeClient> logger)
    {
        _options = options;
        _logger = logger;
    }

    public Task<AgentScreenAccessCodeResponse?> EnsureAsync(string agentId, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Get, agentId, rotate: false, cancellationToken);

    public Task<AgentScreenAccessCodeResponse?> RotateAsync(string agentId, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, agentId, rotate: true, cancellationToken);

    private async Task<AgentScreenAccessCodeResponse?> SendAsync(
        HttpMethod method,
        string agentId,
        bool rotate,
        CancellationToken cancellationToken)
    {
        // Either an internal API key or a usable device certificate is enough to proceed. With
        // neither, no request is sent.
        if (!AgentBillingSettings.HasInternalApiKey(_options)
            && !AgentPortalHttpClientFactory.HasUsableDeviceCertificate(_options))
        {
            return new AgentScreenAccessCodeResponse
            {
                Ok = false,
                ErrorCode = "portal_api_key_missing",
                Message = "Не настроен ключ Portal API."
            };
        }

        // A null id is treated as empty, and a blank id is rejected before any network call.
        var normalizedAgentId = (agentId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(normalizedAgentId))
        {
            return new AgentScreenAccessCodeResponse
            {
                Ok = false,
                ErrorCode = "invalid_agent_id",
                Message = "Не указан идентификатор агента."
            };
        }

        try
        {
            var baseUrl = AgentBillingSettings.ResolveEntitlementApiBaseUrl(_options);
            var suffix = rotate ? "/rotate" : "";
            // Example: a base URL ending in "/" with id " a/b " yields base +
            // "/api/agent-screen-codes/a%2Fb", plus "/rotate" when rotating. TrimEnd prevents a
            // double slash, and EscapeDataString keeps the id a single path segment.
            var url = baseUrl.TrimEnd('/')
                + "/api/agent-screen-codes/"
                + Uri.EscapeDataString(normalizedAgentId)
                + suffix;

            using var request = new HttpRequestMessage(method, url);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            AgentPortalHttpClientFactory.AddAuthorization(request, _options);

            // Each call creates a fresh client with a 5-second timeout and disposes it together
            // with the request and response.
            using var httpClient = AgentPortalHttpClientFactory.Create(_options, TimeSpan.FromSeconds(5));
            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // The body is parsed whatever the status, so an error payload from the portal can be
            // passed back unchanged.
            var payload = Deserialize(body);

            if (response.IsSuccessStatusCode)
            {
                return payload ?? new AgentScreenAccessCodeResponse
                {
                    Ok = false,
                    ErrorCode = "invalid_response",
                    Message = "Некорректный ответ от портала."
                };
            }

            // On a non-success status, a parsed body takes priority. Otherwise BuildHttpError maps
            // the status code.
            return payload ?? BuildHttpError((int)response.StatusCode);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets cancellation by the caller's token propagate. Other failures become
            // portal_unreachable, including an HttpClient timeout, which raises
            // OperationCanceledException while the token is still uncancelled.
            _logger.LogWarning(ex, "Failed to fetch screen access code for agent {AgentId}", normalizedAgentId);
            return new AgentScreenAccessCodeResponse
            {
                Ok = false,
                ErrorCode = "portal_unreachable",
                Message = "Портал недоступен."
            };
        }
    }

    /// <summary>
    /// Returns null for a blank body, malformed JSON or a JSON null literal, leaving the caller to
    /// pick the fallback response.
    /// </summary>
    private static AgentScreenAccessCodeResponse? Deserialize(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<AgentScreenAccessCodeResponse>(body, ProtocolJson.Options);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Maps 401 to unauthorized, 403 to not_bound and 429 to rate_limited. Any other status, such
    /// as 500, gives portal_http_error with the number in the message.
    /// </summary>
    private static AgentScreenAccessCodeResponse BuildHttpError(int statusCode) => statusCode switch
    {
        401 => new AgentScreenAccessCodeResponse { Ok = false, ErrorCode = "unauthorized", Message = "Неверный ключ Portal API." },
        403 => new AgentScreenAccessCodeResponse { Ok = false, ErrorCode = "not_bound", Message = "Устройство не привязано к аккаунту портала." },
        429 => new AgentScreenAccessCodeResponse { Ok = false, ErrorCode = "rate_limited", Message = "Слишком много запросов к порталу." },
        _ => new AgentScreenAccessCodeResponse { Ok = false, ErrorCode = "portal_http_error", Message = $"Портал вернул HTTP {statusCode}." }
    };
}
