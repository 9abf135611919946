/*
 * Handles the agent's account lifecycle against the portal API: binding with a user-entered code,
 * unbinding, periodic resync, fetching or rotating the screen-view access code, and device
 * certificate enrollment. Account operations first require either an internal API key or a usable
 * device certificate. They then call the portal, write local state through AgentOptionsStore, and
 * push it to LinuxAgentNotifier so the reported status matches. Bind, unbind and refresh each end
 * by refreshing the screen access code without rotation and then the screen-view security service,
 * in that order. Failures come back as AgentControlResponse with Ok false.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZenroTec.Agent.Control;
using ZenroTec.Protocol;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent.Linux;

internal sealed class LinuxAccountBindingService
{
    private readonly LinuxAgentNotifier _notifier;
    private readonly IAgentPlatformServices _platform;
    private readonly IAgentPathLayout _layout;
    private readonly LinuxScreenViewSecurityService _screenViewSecurity;
    private readonly ILogger<LinuxAccountBindingService> _logger;

    public LinuxAccountBindingService(
        LinuxAgentNotifier notifier,
        IAgentPlatformServices platform,
        IAgentPathLayout layout,
        LinuxScreenViewSecurityService screenViewSecurity,
        ILogger<LinuxAccountBindingService> logger)
    {
        _notifier = notifier;
        _platform = platform;
        _layout = layout;
        _screenViewSecurity = screenViewSecurity;
        _logger = logger;
    }

    /// <summary>
    /// Redeems a bind code for this agent id, then persists the returned plan, registers the cloud
    /// connection and refreshes the screen code and screen-view security.
    /// </summary>
    public async Task<AgentControlResponse> BindAsync(string bindCode, CancellationToken cancellationToken)
    {
        // Null and whitespace-only input both collapse to empty, so one check rejects them.
        var code = bindCode?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(code))
            return new AgentControlResponse { Ok = false, Message = "Введите код привязки." };

        var options = LinuxAgentOptionsLoader.Load();
        // Either credential is enough; the check runs before any network call.
        if (!AgentBillingSettings.HasInternalApiKey(options) &&
            !AgentPortalHttpClientFactory.HasUsableDeviceCertificate(options))
        {
            return new AgentControlResponse { Ok = false, Message = "Не настроен ключ Portal API." };
        }

        try
        {
            var agentId = _platform.GetAgentId();
            var response = await SendAsync<BindRedeemResponse>(
                options,
                "/api/agent-bind/redeem",
                new { AgentId = agentId, BindCode = code },
                cancellationToken).ConfigureAwait(false);

            // A JSON null body and Ok false are both failures; the portal's message is passed
            // through when the body exists.
            if (response is null || !response.Ok)
            {
                return new AgentControlResponse
                {
                    Ok = false,
                    Message = response?.Message ?? "Привязка не выполнена."
                };
            }

            var plan = response.Entitlement?.Plan?.Trim();
            PersistBinding(plan);
            _notifier.EnsureAccountCloudConnectionRegistered();
            await RefreshScreenAccessCodeAsync(options, rotate: false, cancellationToken)
                .ConfigureAwait(false);
            await _screenViewSecurity.RefreshAsync(true, cancellationToken).ConfigureAwait(false);

            return StatusResponse(true, "Устройство успешно привязано к аккаунту.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets a caller-requested cancellation propagate, while an
            // OperationCanceledException raised without it, such as an HTTP timeout, is logged and
            // returned as a failure.
            _logger.LogWarning(ex, "Linux account binding failed.");
            return new AgentControlResponse { Ok = false, Message = "Ошибка привязки: " + ex.Message };
        }
    }

    public async Task<AgentControlResponse> UnbindAsync(CancellationToken cancellationToken)
    {
        var options = LinuxAgentOptionsLoader.Load();
        if (!AgentBillingSettings.HasInternalApiKey(options) &&
            !AgentPortalHttpClientFactory.HasUsableDeviceCertificate(options))
        {
            return new AgentControlResponse { Ok = false, Message = "Не настроен ключ Portal API." };
        }

        try
        {
            var response = await SendAsync<BindUnbindResponse>(
                options,
                "/api/agent-bind/unbind",
                new { AgentId = _platform.GetAgentId() },
                cancellationToken).ConfigureAwait(false);
            // A not_bound error code, compared ignoring case, counts as success, so local state is
            // still cleared when the portal already had no binding.
            if ((response is null || !response.Ok) &&
                !string.Equals(response?.ErrorCode, "not_bound", StringComparison.OrdinalIgnoreCase))
            {
                return new AgentControlResponse { Ok = false, Message = response?.Message ?? "Отвязка не выполнена." };
            }

            ClearBinding();
            await RefreshScreenAccessCodeAsync(options, rotate: false, cancellationToken)
                .ConfigureAwait(false);
            await _screenViewSecurity.RefreshAsync(true, cancellationToken).ConfigureAwait(false);
            // The message tells a real unbind apart from the already-unbound case by the
            // response's Ok flag.
            return StatusResponse(true, response?.Ok == true
                ? "Устройство отвязано от аккаунта."
                : "Устройство уже отвязано на портале.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Linux account unbinding failed.");
            return new AgentControlResponse { Ok = false, Message = "Ошибка отвязки: " + ex.Message };
        }
    }

    /// <summary>
    /// Resyncs the local binding with the portal's entitlement; without credentials it returns Ok
    /// true with a status message instead of a failure.
    /// </summary>
    public async Task<AgentControlResponse> RefreshAsync(CancellationToken cancellationToken)
    {
        try
        {
            var options = LinuxAgentOptionsLoader.Load();
            if (!AgentBillingSettings.HasInternalApiKey(options) &&
                !AgentPortalHttpClientFactory.HasUsableDeviceCertificate(options))
            {
                return StatusResponse(true, "Portal API не настроен.");
            }

            // A new entitlement client is built on each call, with its logging discarded.
            var client = new AgentEntitlementClient(options, Microsoft.Extensions.Logging.Abstractions.NullLogger<AgentEntitlementClient>.Instance);
            var entitlement = await client.GetForAgentAsync(_platform.GetAgentId(), cancellationToken).ConfigureAwait(false);
            // The portal's answer decides: the local binding is rewritten or cleared on every
            // refresh.
            if (entitlement.IsAccountBound)
                PersistBinding(entitlement.Plan);
            else
                ClearBinding();
            await RefreshScreenAccessCodeAsync(options, rotate: false, cancellationToken)
                .ConfigureAwait(false);
            await _screenViewSecurity.RefreshAsync(true, cancellationToken).ConfigureAwait(false);
            return StatusResponse(true, "ok");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Unlike the other methods, this filter excludes every OperationCanceledException, so
            // HTTP timeouts propagate as well.
            _logger.LogWarning(ex, "Linux account binding refresh failed.");
            return new AgentControlResponse { Ok = false, Message = "Не удалось обновить привязку: " + ex.Message };
        }
    }

    public async Task<AgentControlResponse> RotateScreenAccessCodeAsync(CancellationToken cancellationToken)
    {
        var options = LinuxAgentOptionsLoader.Load();
        if (!AgentBillingSettings.HasInternalApiKey(options) &&
            !AgentPortalHttpClientFactory.HasUsableDeviceCertificate(options))
        {
            return new AgentControlResponse { Ok = false, Message = "Не настроен ключ Portal API." };
        }

        // RefreshScreenAccessCodeAsync catches its own non-cancellation errors, so its Ok and
        // Message carry straight into the status response.
        var code = await RefreshScreenAccessCodeAsync(options, rotate: true, cancellationToken)
            .ConfigureAwait(false);
        return StatusResponse(code.Ok, code.Message);
    }

    /// <summary>
    /// Runs in two phases: without a requestId it builds a signing request and submits an
    /// enrollment request; with a requestId and approval code it redeems the code for a certificate
    /// and installs it. Both portal calls go through PostAnonymousAsync.
    /// </summary>
    public async Task<AgentControlResponse> EnrollDeviceAsync(
        string? requestId,
        string? approvalCode,
        CancellationToken cancellationToken)
    {
        var options = LinuxAgentOptionsLoader.Load();
        var agentId = _platform.GetAgentId();
        try
        {
            if (string.IsNullOrWhiteSpace(requestId))
            {
                var csr = AgentDeviceCertificateStore.CreateLinuxSigningRequest(agentId);
                var request = await PostAnonymousAsync<EnrollmentRequestResponse>(
                    options,
                    "/api/v2/devices/enrollment-requests",
                    new { DeviceId = agentId, SigningRequestPem = csr },
                    cancellationToken).ConfigureAwait(false);
                // Ok requires a non-empty RequestId, and the message is that RequestId, which the
                // second phase takes back as requestId. The fallback text appears only when the
                // response is null.
                return new AgentControlResponse
                {
                    Ok = request is not null && !string.IsNullOrWhiteSpace(request.RequestId),
                    Message = request?.RequestId ?? "Заявка создана; подтвердите её в личном кабинете."
                };
            }

            if (string.IsNullOrWhiteSpace(approvalCode))
            {
                return new AgentControlResponse
                {
                    Ok = false,
                    Message = "Введите код подтверждения enrollment."
                };
            }

            var response = await PostAnonymousAsync<EnrollmentCertificateResponse>(
                options,
                "/api/v2/devices/enrollment-requests/" + Uri.EscapeDataString(requestId.Trim()) + "/redeem",
                new { Code = approvalCode.Trim() },
                cancellationToken).ConfigureAwait(false);
            // A non-success status also lands here, because PostAnonymousAsync returns null for
            // it.
            if (response is null || string.IsNullOrWhiteSpace(response.CertificatePem))
            {
                return new AgentControlResponse
                {
                    Ok = false,
                    Message = "Сертификат не выдан или код истёк."
                };
            }

            // Installed under the same agent id used in the signing request.
            AgentDeviceCertificateStore.InstallLinuxCertificate(response.CertificatePem, agentId);
            return new AgentControlResponse
            {
                Ok = true,
                Message = "Сертификат устройства установлен. Перезапустите агент."
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Linux device enrollment failed.");
            return new AgentControlResponse
            {
                Ok = false,
                Message = "Enrollment не выполнен: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Posts without authorization through a fresh HttpClient with a 15-second timeout. The body is
    /// read first, and a non-success status yields null rather than an exception; for example, a
    /// 404 with a JSON error body returns null.
    /// </summary>
    private static async Task<T?> PostAnonymousAsync<T>(
        AgentOptions options,
        string path,
        object payload,
        CancellationToken ct)
        where T : class
    {
        var baseUrl = AgentBillingSettings.ResolveEntitlementApiBaseUrl(options);
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        using var response = await client.PostAsJsonAsync(
            baseUrl.TrimEnd('/') + path,
            payload,
            ProtocolJson.Options,
            ct).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return response.IsSuccessStatusCode
            ? JsonSerializer.Deserialize<T>(json, ProtocolJson.Options)
            : null;
    }

    /// <summary>
    /// Authenticated POST through the factory client with a 6-second timeout. The status code is
    /// not checked, so an error response's JSON is still deserialized into TResponse, which is how
    /// UnbindAsync can read ErrorCode.
    /// </summary>
    private async Task<TResponse?> SendAsync<TResponse>(
        AgentOptions options,
        string path,
        object payload,
        CancellationToken cancellationToken)
        where TResponse : class
    {
        var baseUrl = AgentBillingSettings.ResolveEntitlementApiBaseUrl(options);
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        AgentPortalHttpClientFactory.AddAuthorization(request, options);
        request.Content = new StringContent(JsonSerializer.Serialize(payload, ProtocolJson.Options), Encoding.UTF8, "application/json");

        var http = AgentPortalHttpClientFactory.Create(options, TimeSpan.FromSeconds(6));
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<TResponse>(json, ProtocolJson.Options);
    }

    /// <summary>
    /// A GET reads the current code and a POST to the /rotate suffix issues a new one; the agent id
    /// is escaped into the path in both cases.
    /// </summary>
    private async Task<AgentScreenAccessCodeResponse> RefreshScreenAccessCodeAsync(
        AgentOptions options,
        bool rotate,
        CancellationToken cancellationToken)
    {
        try
        {
            var agentId = _platform.GetAgentId();
            var baseUrl = AgentBillingSettings.ResolveEntitlementApiBaseUrl(options);
            var method = rotate ? HttpMethod.Post : HttpMethod.Get;
            var suffix = rotate ? "/rotate" : "";
            using var request = new HttpRequestMessage(
                method,
                baseUrl.TrimEnd('/') + "/api/agent-screen-codes/" + Uri.EscapeDataString(agentId) + suffix);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            AgentPortalHttpClientFactory.AddAuthorization(request, options);
            var http = AgentPortalHttpClientFactory.Create(options, TimeSpan.FromSeconds(6));
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // A JSON null body becomes an Ok false result, so callers never receive null.
            var result = JsonSerializer.Deserialize<AgentScreenAccessCodeResponse>(
                           json, ProtocolJson.Options)
                         ?? new AgentScreenAccessCodeResponse
                         {
                             Ok = false,
                             Message = "Некорректный ответ от портала."
                         };
            // A usable code is both saved and shown. A failed plain fetch leaves the notifier
            // untouched, while a failed rotation clears the displayed code and shows the portal's
            // message.
            if (result.Ok && !string.IsNullOrWhiteSpace(result.AccessCode))
            {
                _notifier.SaveScreenAccessCode(result.AccessCode);
                _notifier.SetScreenAccessCode(
                    result.AccessCode, true,
                    rotate ? "Код просмотра экрана обновлён." : "Код просмотра экрана готов.");
            }
            else if (rotate)
            {
                _notifier.SetScreenAccessCode("", false, result.Message);
            }
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Failed to refresh Linux screen access code.");
            // Returned rather than thrown, so bind, unbind and refresh continue to the screen-view
            // security step after a portal outage.
            return new AgentScreenAccessCodeResponse { Ok = false, Message = "Портал недоступен." };
        }
    }

    private void PersistBinding(string? plan)
    {
        // An empty or whitespace plan becomes "free"; " pro " becomes "pro".
        var normalized = string.IsNullOrWhiteSpace(plan) ? "free" : plan.Trim();
        var message = "Аккаунт привязан. Тариф: " + normalized + ".";
        var previous = AgentOptionsStore.TryLoadAccountBinding(_layout);
        var state = new AgentAccountBindingState
        {
            IsAccountBound = true,
            AccountPlan = normalized,
            AccountStatusText = message,
            AccountBoundUtc = previous?.AccountBoundUtc ?? DateTimeOffset.UtcNow,
            AccountSyncUtc = DateTimeOffset.UtcNow
        };
        // Saved to disk before the notifier is updated, so the persisted and in-memory state match
        // afterwards.
        AgentOptionsStore.SaveAccountBinding(state, _layout);
        _notifier.SetAccountBindingState(true, normalized, message);
    }

    private void ClearBinding()
    {
        // Both the stored binding and the notifier state are cleared, the notifier with empty plan
        // and text.
        AgentOptionsStore.ClearAccountBinding(_layout);
        _notifier.SetAccountBindingState(false, "", "");
    }

    /// <summary>
    /// Options are reloaded on every call, so the returned status reflects the current
    /// configuration.
    /// </summary>
    private AgentControlResponse StatusResponse(bool ok, string? message)
    {
        return new AgentControlResponse
        {
            Ok = ok,
            Message = message,
            Status = _notifier.GetStatus(LinuxAgentOptionsLoader.Load(), _platform)
        };
    }

    /// <summary>
    /// Defaults of "" keep Message and ErrorCode non-null when the portal omits them.
    /// </summary>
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

    /// <summary>
    /// Each record carries only the field that EnrollDeviceAsync reads from its response.
    /// </summary>
    private sealed record EnrollmentRequestResponse(string RequestId);

    private sealed record EnrollmentCertificateResponse(string CertificatePem);
}
