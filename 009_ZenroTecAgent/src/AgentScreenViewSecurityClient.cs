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
using ZenroTec.Agent;
using ZenroTec.Protocol;

namespace ZenroTec.Portal.Client;

/// <summary>
/// This client handles the screen-viewing security calls. Unlike the other two clients, it never
/// returns null: every failure becomes a response with Ok = false, a code and a localized message.
/// </summary>
public sealed class AgentScreenViewSecurityClient
{
    private readonly HttpClient _httpClient;
    private readonly AgentOptions _options;
    private readonly ILogger<AgentScreenViewSecurityClient> _logger;

    public AgentScreenViewSecurityClient(AgentOptions options, ILogger<AgentScreenViewSecurityClient> logger)
    {
        _options = options;
        _logger = logger;
        _httpClient = AgentPortalHttpClientFactory.Create(options, TimeSpan.FromSeconds(10));
    }

    public async Task<AgentScreenViewPolicySyncResponse> SyncPolicyAsync(
        string agentId,
        ScreenViewSecurityPolicy policy,
        CancellationToken cancellationToken = default)
    {
        var normalizedAgentId = NormalizeAgentId(agentId);
        if (!EnsurePortalApi(normalizedAgentId, out var error))
            return error!;

        try
        {
            var request = new AgentScreenViewPolicySyncRequest
            {
                AgentId = normalizedAgentId,
                Policy = new AgentScreenViewPolicyDto
                {
                    RequiredFlags = policy?.RequiredFlags ?? 0,
                    PasswordHash = policy?.PasswordHash ?? "",
                    PasswordSalt = policy?.PasswordSalt ?? "",
                    PasswordIterations = policy?.PasswordIterations ?? 0,
                    ApprovalTimeoutSeconds = policy?.ApprovalTimeoutSeconds ?? 0,
                    AllowedPortalUsersRaw = policy?.AllowedPortalUsersRaw ?? "",
                    PinSecret = policy?.PinSecret ?? "",
                    PinDigits = policy?.PinDigits ?? 0,
                    PinPeriodSeconds = policy?.PinPeriodSeconds ?? 0
                }
            };

            return await SendAsync<AgentScreenViewPolicySyncRequest, AgentScreenViewPolicySyncResponse>(
                    HttpMethod.Post,
                    $"/api/agent-screen-view-security/{Uri.EscapeDataString(normalizedAgentId)}",
                    request,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Failed to sync screen view policy for agent {AgentId}", normalizedAgentId);
            // "portal_unreachable" covers every exception except cancellation, including parse
            // failures that escape SendAsync.
            return new AgentScreenViewPolicySyncResponse
            {
                Ok = false,
                ErrorCode = "portal_unreachable",
                Message = "Портал недоступен."
            };
        }
    }

    public async Task<AgentScreenViewPendingApprovalsResponse> ListPendingApprovalsAsync(
        string agentId,
        CancellationToken cancellationToken = default)
    {
        var normalizedAgentId = NormalizeAgentId(agentId);
        // EnsurePortalApi reports through the policy-sync response type, so its code and message
        // are copied into this method's own response type.
        if (!EnsurePortalApi(normalizedAgentId, out var error))
        {
            return new AgentScreenViewPendingApprovalsResponse
            {
                Ok = false,
                ErrorCode = error!.ErrorCode,
                Message = error.Message
            };
        }

        try
        {
            return await SendAsync<object?, AgentScreenViewPendingApprovalsResponse>(
                    HttpMethod.Get,
                    $"/api/agent-screen-view-security/{Uri.EscapeDataString(normalizedAgentId)}/pending-approvals",
                    null,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Failed to fetch screen view approvals for agent {AgentId}", normalizedAgentId);
            return new AgentScreenViewPendingApprovalsResponse
            {
                Ok = false,
                ErrorCode = "portal_unreachable",
                Message = "Портал недоступен."
            };
        }
    }

    public Task<AgentScreenViewApprovalDecisionResponse> ApproveAsync(
        string agentId,
        string attemptId,
        string? resolvedBy,
        CancellationToken cancellationToken = default)
    {
        return ResolveApprovalAsync(agentId, attemptId, resolvedBy, approve: true, cancellationToken);
    }

    public Task<AgentScreenViewApprovalDecisionResponse> RejectAsync(
        string agentId,
        string attemptId,
        string? resolvedBy,
        CancellationToken cancellationToken = default)
    {
        return ResolveApprovalAsync(agentId, attemptId, resolvedBy, approve: false, cancellationToken);
    }

    public async Task<AgentScreenViewGrantValidationResponse> ValidateGrantAsync(
        string agentId,
        string connectionId,
        string screenViewGrantToken,
        CancellationToken cancellationToken = default)
    {
        var normalizedAgentId = NormalizeAgentId(agentId);
        if (!EnsurePortalApi(normalizedAgentId, out var error))
        {
            return new AgentScreenViewGrantValidationResponse
            {
                Ok = false,
                ErrorCode = error!.ErrorCode,
                Message = error.Message
            };
        }

        try
        {
            var request = new AgentScreenViewGrantValidationRequest
            {
                AgentId = normalizedAgentId,
                ConnectionId = connectionId?.Trim() ?? "",
                ScreenViewGrantToken = screenViewGrantToken?.Trim() ?? ""
            };

            return await SendAsync<AgentScreenViewGrantValidationRequest, AgentScreenViewGrantValidationResponse>(
                    HttpMethod.Post,
                    $"/api/agent-screen-view-security/{Uri.EscapeDataString(normalizedAgentId)}/validate-grant",
                    request,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Failed to validate screen view grant for agent {AgentId}", normalizedAgentId);
            return new AgentScreenViewGrantValidationResponse
            {
                Ok = false,
                ErrorCode = "portal_unreachable",
                Message = "Портал недоступен."
            };
        }
    }

    private async Task<AgentScreenViewApprovalDecisionResponse> ResolveApprovalAsync(
        string agentId,
        string attemptId,
        string? resolvedBy,
        bool approve,
        CancellationToken cancellationToken)
    {
        var normalizedAgentId = NormalizeAgentId(agentId);
        if (!EnsurePortalApi(normalizedAgentId, out var error))
        {
            return new AgentScreenViewApprovalDecisionResponse
            {
                Ok = false,
                ErrorCode = error!.ErrorCode,
                Message = error.Message
            };
        }

        // The attempt ID is checked after the portal preconditions. When both are missing, the
        // credential or agent error takes precedence.
        var normalizedAttemptId = (attemptId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(normalizedAttemptId))
        {
            return new AgentScreenViewApprovalDecisionResponse
            {
                Ok = false,
                ErrorCode = "invalid_attempt_id",
                Message = "Не указан идентификатор попытки."
            };
        }

        try
        {
            // The action is the last path segment and selects the portal endpoint. ResolvedBy may
            // be empty.
            var action = approve ? "approve" : "reject";
            var request = new AgentScreenViewApprovalDecisionRequest
            {
                AgentId = normalizedAgentId,
                AttemptId = normalizedAttemptId,
                ResolvedBy = resolvedBy?.Trim() ?? ""
            };

            return await SendAsync<AgentScreenViewApprovalDecisionRequest, AgentScreenViewApprovalDecisionResponse>(
                    HttpMethod.Post,
                    $"/api/agent-screen-view-security/{Uri.EscapeDataString(normalizedAgentId)}/pending-approvals/{Uri.EscapeDataString(normalizedAttemptId)}/{action}",
                    request,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(
                ex,
                "Failed to resolve screen view approval for agent {AgentId}, attempt {AttemptId}",
                normalizedAgentId,
                normalizedAttemptId);
            return new AgentScreenViewApprovalDecisionResponse
            {
                Ok = false,
                ErrorCode = "portal_unreachable",
                Message = "Портал недоступен."
            };
        }
    }

    /// <summary>
    /// This sends a JSON request and always yields a TResponse. A body that can be parsed wins,
    /// even on an error status. Only when the body is empty or cannot be parsed is an error built
    /// from the status code.
    /// </summary>
    private async Task<TResponse> SendAsync<TRequest, TResponse>(
        HttpMethod method,
        string relativeUrl,
        TRequest? payload,
        CancellationToken cancellationToken)
        where TResponse : class, new()
    {
        var baseUrl = AgentBillingSettings.ResolveEntitlementApiBaseUrl(_options).TrimEnd('/');
        var url = baseUrl + relativeUrl;
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        AgentPortalHttpClientFactory.AddAuthorization(request, _options);

        // GET requests never carry a body, even if a payload is passed.
        if (payload is not null && method != HttpMethod.Get)
        {
            var json = JsonSerializer.Serialize(payload, ProtocolJson.Options);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // A 200 response with an empty body also becomes an error; it is reported as
        // "portal_http_error" with HTTP 200.
        return Deserialize<TResponse>(body) ?? BuildHttpError<TResponse>((int)response.StatusCode);
    }

    /// <summary>
    /// This returns false with a filled error when neither credential is available or the agent ID
    /// is blank. The credential check runs first.
    /// </summary>
    private bool EnsurePortalApi(string normalizedAgentId, out AgentScreenViewPolicySyncResponse? error)
    {
        error = null;
        if (!AgentBillingSettings.HasInternalApiKey(_options) &&
            !AgentPortalHttpClientFactory.HasUsableDeviceCertificate(_options))
        {
            error = new AgentScreenViewPolicySyncResponse
            {
                Ok = false,
                ErrorCode = "portal_api_key_missing",
                Message = "Не настроен ключ Portal API."
            };
            return false;
        }

        if (string.IsNullOrWhiteSpace(normalizedAgentId))
        {
            error = new AgentScreenViewPolicySyncResponse
            {
                Ok = false,
                ErrorCode = "invalid_agent_id",
                Message = "Не указан идентификатор агента."
            };
            return false;
        }

        return true;
    }

    private static string NormalizeAgentId(string? agentId)
    {
        return (agentId ?? "").Trim();
    }

    /// <summary>
    /// This returns null for a blank body or any exception, which lets SendAsync fall back to the
    /// status-based error.
    /// </summary>
    private static TResponse? Deserialize<TResponse>(string? body) where TResponse : class
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        try
        {
            return JsonSerializer.Deserialize<TResponse>(body, ProtocolJson.Options);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// This maps a status code onto the four known response types. Any other type is returned
    /// freshly constructed, with default field values.
    /// </summary>
    private static TResponse BuildHttpError<TResponse>(int statusCode) where TResponse : class, new()
    {
        var response = new TResponse();
        if (response is AgentScreenViewPolicySyncResponse policy)
        {
            PopulateError(policy, statusCode);
            // The cast always succeeds because the object is the same TResponse instance created
            // above; the fallback is never reached.
            return policy as TResponse ?? new TResponse();
        }

        if (response is AgentScreenViewPendingApprovalsResponse pending)
        {
            PopulateError(pending, statusCode);
            return pending as TResponse ?? new TResponse();
        }

        if (response is AgentScreenViewApprovalDecisionResponse approval)
        {
            PopulateError(approval, statusCode);
            return approval as TResponse ?? new TResponse();
        }

        if (response is AgentScreenViewGrantValidationResponse grant)
        {
            PopulateError(grant, statusCode);
            return grant as TResponse ?? new TResponse();
        }

        return response;
    }

    /// <summary>
    /// 401, 403 and 429 get specific codes. Every other status, including success codes, becomes
    /// "portal_http_error" with the number in the message. The four overloads must stay in step,
    /// because callers compare these codes.
    /// </summary>
    private static void PopulateError(AgentScreenViewPolicySyncResponse response, int statusCode)
    {
        response.Ok = false;
        response.ErrorCode = statusCode switch
        {
            401 => "unauthorized",
            403 => "forbidden",
            429 => "rate_limited",
            _ => "portal_http_error"
        };
        response.Message = statusCode switch
        {
            401 => "Неверный ключ Portal API.",
            403 => "Портал отклонил запрос.",
            429 => "Слишком много запросов к порталу.",
            _ => $"Портал вернул HTTP {statusCode}."
        };
    }

    private static void PopulateError(AgentScreenViewPendingApprovalsResponse response, int statusCode)
    {
        response.Ok = false;
        response.ErrorCode = statusCode switch
        {
            401 => "unauthorized",
            403 => "forbidden",
            429 => "rate_limited",
            _ => "portal_http_error"
        };
        response.Message = statusCode switch
        {
            401 => "Неверный ключ Portal API.",
            403 => "Портал отклонил запрос.",
            429 => "Слишком много запросов к порталу.",
            _ => $"Портал вернул HTTP {statusCode}."
        };
    }

    private static void PopulateError(AgentScreenViewApprovalDecisionResponse response, int statusCode)
    {
        response.Ok = false;
        response.ErrorCode = statusCode switch
        {
            401 => "unauthorized",
            403 => "forbidden",
            429 => "rate_limited",
            _ => "portal_http_error"
        };
        response.Message = statusCode switch
        {
            401 => "Неверный ключ Portal API.",
            403 => "Портал отклонил запрос.",
            429 => "Слишком много запросов к порталу.",
            _ => $"Портал вернул HTTP {statusCode}."
        };
    }

    private static void PopulateError(AgentScreenViewGrantValidationResponse response, int statusCode)
    {
        response.Ok = false;
        response.ErrorCode = statusCode switch
        {
            401 => "unauthorized",
            403 => "forbidden",
            429 => "rate_limited",
            _ => "portal_http_error"
        };
        response.Message = statusCode switch
        {
            401 => "Неверный ключ Portal API.",
            403 => "Портал отклонил запрос.",
            429 => "Слишком много запросов к порталу.",
            _ => $"Портал вернул HTTP {statusCode}."
        };
    }
}
