using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ZenroTec.Agent.Control;
using ZenroTec.Portal.Client;
using ZenroTec.Protocol;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZenroTec.Agent.Service;

/// <summary>
/// The portal calls the service makes for its clients: screen-view policy and approvals, account
/// binding and the screen access code. Results go into the notifier, so the tray and the agent
/// app see them in get_status. Only cancellation escapes; every failure is a failed response.
/// </summary>
internal sealed class AgentServicePortal : IAgentServicePortal
{
    private readonly AgentServiceRuntime _runtime;
    private readonly ILogger<AgentServicePortal> _logger;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private string _lastSyncedSignature = "";

    public AgentServicePortal(AgentServiceRuntime runtime, ILogger<AgentServicePortal> logger)
    {
        _runtime = runtime;
        _logger = logger;
    }

    private AgentServiceNotifier Notifier => _runtime.Notifier;

    public async Task<AgentControlResponse> RefreshScreenViewSecurityAsync(bool forcePolicySync, CancellationToken cancellationToken)
    {
        await RefreshApprovalsAsync(forcePolicySync, cancellationToken).ConfigureAwait(false);
        return StatusResponse(true, "ok");
    }

    /// <summary>
    /// Pushes the local screen-view policy to the portal when it changed and, when approval is
    /// one of its factors, fetches the requests waiting for the user's decision.
    /// </summary>
    public async Task RefreshApprovalsAsync(bool forcePolicySync, CancellationToken cancellationToken)
    {
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var options = _runtime.Options;
            if (!HasPortalCredential(options))
            {
                Notifier.SetPendingScreenViewApprovals([]);
                return;
            }

            var agentId = _runtime.Platform.GetAgentId();
            var policy = options.ScreenViewSecurityPolicy;
            var client = new AgentScreenViewSecurityClient(options, NullLogger<AgentScreenViewSecurityClient>.Instance);
            var signature = $"{policy.RequiredFlags}|{policy.PasswordHash}|{policy.PasswordSalt}|{policy.PasswordIterations}|{policy.ApprovalTimeoutSeconds}|{policy.AllowedPortalUsersRaw}|{policy.PinSecret}|{policy.PinDigits}|{policy.PinPeriodSeconds}";
            if (forcePolicySync || !string.Equals(signature, _lastSyncedSignature, StringComparison.Ordinal))
            {
                var synced = await client.SyncPolicyAsync(agentId, policy, cancellationToken).ConfigureAwait(false);
                if (synced.Ok)
                {
                    _lastSyncedSignature = signature;
                }
            }

            if (!policy.Factors.HasFlag(ScreenViewSecurityFactors.AgentApproval))
            {
                Notifier.SetPendingScreenViewApprovals([]);
                return;
            }

            var pending = await client.ListPendingApprovalsAsync(agentId, cancellationToken).ConfigureAwait(false);
            if (pending.Ok)
            {
                Notifier.SetPendingScreenViewApprovals(pending.Items);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Screen view security refresh failed.");
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    public async Task<AgentControlResponse> ResolveApprovalAsync(string? attemptId, bool approve, CancellationToken cancellationToken)
    {
        var id = attemptId?.Trim() ?? "";
        if (id.Length == 0)
        {
            return Fail("Не указан идентификатор запроса подтверждения.");
        }

        var options = _runtime.Options;
        if (!HasPortalCredential(options))
        {
            return Fail("Не настроен ключ Portal API.");
        }

        try
        {
            var client = new AgentScreenViewSecurityClient(options, NullLogger<AgentScreenViewSecurityClient>.Instance);
            var agentId = _runtime.Platform.GetAgentId();
            var actor = $"{Environment.MachineName}\\{Environment.UserName}";
            var result = approve
                ? await client.ApproveAsync(agentId, id, actor, cancellationToken).ConfigureAwait(false)
                : await client.RejectAsync(agentId, id, actor, cancellationToken).ConfigureAwait(false);
            await RefreshApprovalsAsync(false, cancellationToken).ConfigureAwait(false);
            return StatusResponse(result.Ok, string.IsNullOrWhiteSpace(result.Message) ? (approve ? "approved" : "rejected") : result.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Failed to resolve screen view approval {AttemptId}.", id);
            return Fail("Не удалось отправить решение: " + ex.Message);
        }
    }

    public async Task<AgentControlResponse> BindAsync(string? bindCode, CancellationToken cancellationToken)
    {
        var code = bindCode?.Trim() ?? "";
        if (code.Length == 0)
        {
            return Fail("Введите код привязки.");
        }

        var options = _runtime.Options;
        if (!HasPortalCredential(options))
        {
            return Fail("Не настроен ключ Portal API.");
        }

        try
        {
            var response = await PostAsync<BindRedeemResponse>(
                options,
                "/api/agent-bind/redeem",
                new { AgentId = _runtime.Platform.GetAgentId(), BindCode = code },
                cancellationToken).ConfigureAwait(false);
            if (response is null || !response.Ok)
            {
                return Fail(response?.Message ?? "Привязка не выполнена.");
            }

            PersistBinding(response.Entitlement?.Plan);
            Notifier.EnsureAccountCloudConnectionRegistered();
            await RefreshScreenAccessCodeAsync(rotate: false, cancellationToken).ConfigureAwait(false);
            await RefreshApprovalsAsync(true, cancellationToken).ConfigureAwait(false);
            return StatusResponse(true, "Устройство успешно привязано к аккаунту.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Account binding failed.");
            return Fail("Ошибка привязки: " + ex.Message);
        }
    }

    public async Task<AgentControlResponse> UnbindAsync(CancellationToken cancellationToken)
    {
        var options = _runtime.Options;
        if (!HasPortalCredential(options))
        {
            return Fail("Не настроен ключ Portal API.");
        }

        try
        {
            var response = await PostAsync<BindUnbindResponse>(
                options,
                "/api/agent-bind/unbind",
                new { AgentId = _runtime.Platform.GetAgentId() },
                cancellationToken).ConfigureAwait(false);
            // "not_bound" means the portal has no binding either, so the local one goes too.
            if ((response is null || !response.Ok)
                && !string.Equals(response?.ErrorCode, "not_bound", StringComparison.OrdinalIgnoreCase))
            {
                return Fail(response?.Message ?? "Отвязка не выполнена.");
            }

            ClearBinding();
            await RefreshScreenAccessCodeAsync(rotate: false, cancellationToken).ConfigureAwait(false);
            await RefreshApprovalsAsync(true, cancellationToken).ConfigureAwait(false);
            return StatusResponse(true, response?.Ok == true ? "Устройство отвязано от аккаунта." : "Устройство уже отвязано на портале.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Account unbinding failed.");
            return Fail("Ошибка отвязки: " + ex.Message);
        }
    }

    public async Task<AgentControlResponse> RefreshAccountBindingAsync(CancellationToken cancellationToken)
    {
        try
        {
            var options = _runtime.Options;
            if (!HasPortalCredential(options))
            {
                return StatusResponse(true, "Portal API не настроен.");
            }

            var client = new AgentEntitlementClient(options, NullLogger<AgentEntitlementClient>.Instance);
            var entitlement = await client.GetForAgentAsync(_runtime.Platform.GetAgentId(), cancellationToken).ConfigureAwait(false);
            if (entitlement.IsAccountBound)
            {
                PersistBinding(entitlement.Plan);
            }
            else
            {
                ClearBinding();
            }

            await RefreshScreenAccessCodeAsync(rotate: false, cancellationToken).ConfigureAwait(false);
            await RefreshApprovalsAsync(true, cancellationToken).ConfigureAwait(false);
            return StatusResponse(true, "ok");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Account binding refresh failed.");
            return Fail("Не удалось обновить привязку: " + ex.Message);
        }
    }

    public async Task<AgentControlResponse> RotateScreenAccessCodeAsync(CancellationToken cancellationToken)
    {
        var result = await RefreshScreenAccessCodeAsync(rotate: true, cancellationToken).ConfigureAwait(false);
        return StatusResponse(result?.Ok == true, result?.Message ?? "Портал недоступен.");
    }

    /// <summary>Reads (or with rotate renews) the screen access code and shows it in the status.</summary>
    public async Task<AgentScreenAccessCodeResponse?> RefreshScreenAccessCodeAsync(bool rotate, CancellationToken cancellationToken)
    {
        var client = new AgentScreenAccessCodeClient(_runtime.Options, _runtime.LoggerFactory.CreateLogger<AgentScreenAccessCodeClient>());
        var agentId = _runtime.Platform.GetAgentId();
        var result = rotate
            ? await client.RotateAsync(agentId, cancellationToken).ConfigureAwait(false)
            : await client.EnsureAsync(agentId, cancellationToken).ConfigureAwait(false);
        if (result is { Ok: true } && !string.IsNullOrWhiteSpace(result.AccessCode))
        {
            Notifier.SetScreenAccessCode(result.AccessCode, true, rotate ? "Код просмотра экрана обновлён." : "Код просмотра экрана готов.");
        }
        else if (rotate)
        {
            Notifier.SetScreenAccessCode("", false, result?.Message ?? "");
        }

        return result;
    }

    private static bool HasPortalCredential(AgentOptions options)
        => AgentBillingSettings.HasInternalApiKey(options) || AgentPortalHttpClientFactory.HasUsableDeviceCertificate(options);

    private async Task<T?> PostAsync<T>(AgentOptions options, string path, object payload, CancellationToken cancellationToken)
        where T : class
    {
        var baseUrl = AgentBillingSettings.ResolveEntitlementApiBaseUrl(options);
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        AgentPortalHttpClientFactory.AddAuthorization(request, options);
        request.Content = new StringContent(JsonSerializer.Serialize(payload, ProtocolJson.Options), Encoding.UTF8, "application/json");
        using var http = AgentPortalHttpClientFactory.Create(options, TimeSpan.FromSeconds(6));
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(json, ProtocolJson.Options);
    }

    private void PersistBinding(string? plan)
    {
        var normalized = string.IsNullOrWhiteSpace(plan) ? "free" : plan.Trim();
        var message = "Аккаунт привязан. Тариф: " + normalized + ".";
        var layout = _runtime.Layout;
        var previous = AgentOptionsStore.TryLoadAccountBinding(layout);
        AgentOptionsStore.SaveAccountBinding(new AgentAccountBindingState
        {
            IsAccountBound = true,
            AccountPlan = normalized,
            AccountStatusText = message,
            AccountBoundUtc = previous?.AccountBoundUtc ?? DateTimeOffset.UtcNow,
            AccountSyncUtc = DateTimeOffset.UtcNow
        }, layout);
        Notifier.SetAccountBindingState(true, normalized, message);
    }

    private void ClearBinding()
    {
        AgentOptionsStore.ClearAccountBinding(_runtime.Layout);
        Notifier.SetAccountBindingState(false, "", "");
    }

    private AgentControlResponse StatusResponse(bool ok, string message) => new()
    {
        Ok = ok,
        Message = message,
        Status = Notifier.GetStatus(_runtime.Options, _runtime.Platform)
    };

    private static AgentControlResponse Fail(string message) => new() { Ok = false, Message = message };

    private sealed class BindRedeemResponse
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = "";
        public AgentEntitlement? Entitlement { get; set; }
    }

    private sealed class BindUnbindResponse
    {
        public bool Ok { get; set; }
        public string ErrorCode { get; set; } = "";
        public string Message { get; set; } = "";
    }
}
