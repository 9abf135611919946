// Stand-in for the maker's portal, the routes the agent parts (009, 015, 008) call: entitlements (billing
// stand-in: always the free, unpaid plan unless a test sets another through /stand-in/entitlements),
// connection sync (issues the access codes), library-provision redeem, screen-view security (policy, pending
// approvals, approve/reject, validate-grant), screen access codes, and account binding / device enrollment as
// plain stand-ins of the sign-in service. Calls carry X-ZenroTec-Internal-Key, checked against the server's
// own setting, or once enrolled the device certificate (HTTPS); the two enrollment routes are anonymous, as the agent sends them.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Security;

namespace ZenroTec.StandIn.Server;

public static class AgentPortalRoutes
{
    public const string InternalKeyHeader = "X-ZenroTec-Internal-Key";

    public static void Map(WebApplication app, StandInState state, DeviceCertificateAuthority deviceCa)
    {
        var logger = app.Logger;

        app.MapGet("/api/internal/entitlements/{agentId}", (string agentId, HttpContext http) =>
            !HasInternalKey(http, state) ? Unauthorized() : Results.Json(state.EntitlementFor(agentId)));

        // Test hook: the only way the stand-in answers anything but the free plan is a test setting it here.
        app.MapPut("/stand-in/entitlements/{agentId}", (string agentId, AgentEntitlement entitlement, HttpContext http) =>
        {
            if (!HasInternalKey(http, state))
                return Unauthorized();
            state.Agent(agentId).EntitlementOverride = entitlement;
            return Results.Json(state.EntitlementFor(agentId));
        });
        app.MapDelete("/stand-in/entitlements/{agentId}", (string agentId, HttpContext http) =>
        {
            if (!HasInternalKey(http, state))
                return Unauthorized();
            state.Agent(agentId).EntitlementOverride = null;
            return Results.Json(state.EntitlementFor(agentId));
        });

        app.MapPost("/api/agent-connections/sync", (AgentConnectionSyncRequest request, HttpContext http) =>
        {
            if (!HasInternalKey(http, state))
                return Unauthorized();
            if (string.IsNullOrWhiteSpace(request.AgentId))
                return Results.Json(new { ok = false, errorCode = "invalid_agent_id", message = "Не указан идентификатор агента.", syncedCount = 0, connectionCodes = Array.Empty<object>() }, statusCode: 400);
            var codes = Sync(state, request.AgentId, request.Connections);
            logger.LogInformation("Portal: agent {AgentId} synced {Count} connections", request.AgentId.Trim(), codes.Count);
            return Results.Json(new
            {
                ok = true,
                errorCode = "",
                message = "",
                syncedCount = codes.Count,
                connectionCodes = codes.Select(c => new { connectionId = c.ConnectionId, accessCode = c.AccessCode }).ToList(),
            });
        });

        app.MapPost("/api/library-provision/redeem", (LibraryProvisionRedeemBody request, HttpContext http) =>
        {
            if (!HasInternalKey(http, state))
                return Unauthorized();
            if (string.IsNullOrWhiteSpace(request.AgentId) || string.IsNullOrWhiteSpace(request.ProvisionToken))
                return Results.Json(new { ok = false, errorCode = "invalid_request", message = "Не указан агент или токен." }, statusCode: 400);
            var codes = Sync(state, request.AgentId, request.Connections ?? []);
            var first = codes.FirstOrDefault();
            if (first is null)
                return Results.Json(new { ok = false, errorCode = "no_connections", message = "Нет активных подключений для библиотеки." });
            var item = request.Connections!.First(c => string.Equals(c.ConnectionId, first.ConnectionId, StringComparison.OrdinalIgnoreCase));
            return Results.Json(new
            {
                ok = true,
                errorCode = "",
                message = "",
                accessCode = first.AccessCode,
                connectionId = first.ConnectionId,
                displayName = string.IsNullOrWhiteSpace(request.DisplayName) ? item.DisplayName : request.DisplayName.Trim(),
            });
        });

        var security = "/api/agent-screen-view-security/{agentId}";
        app.MapPost(security, (string agentId, AgentScreenViewPolicySyncRequest request, HttpContext http) =>
        {
            if (!HasInternalKey(http, state))
                return Unauthorized();
            var record = state.Agent(agentId);
            lock (record.Sync)
                record.ScreenViewPolicy = request.Policy;
            logger.LogInformation("Portal: screen-view policy of {AgentId} set, flags={Flags}", agentId, request.Policy?.RequiredFlags ?? 0);
            return Results.Json(new { ok = true, errorCode = "", message = "" });
        });

        app.MapGet(security + "/pending-approvals", (string agentId, HttpContext http) =>
        {
            if (!HasInternalKey(http, state))
                return Unauthorized();
            ViewerPortalRoutes.ExpireAttempts(state);
            var items = state.Attempts.Values
                .Where(a => string.Equals(a.Target.AgentId, agentId.Trim(), StringComparison.OrdinalIgnoreCase) && a.State == ScreenViewAuthStates.PendingApproval)
                .OrderBy(a => a.CreatedUtc)
                .Select(a => new PendingScreenViewApprovalDto
                {
                    AttemptId = a.AttemptId,
                    AccessCode = a.AccessCode,
                    RequesterEmail = "",
                    ViewerMachineName = a.ViewerMachineName,
                    ViewerUserName = a.ViewerUserName,
                    CreatedUtc = a.CreatedUtc,
                    ExpiresUtc = a.ExpiresUtc,
                })
                .ToList();
            return Results.Json(new { ok = true, errorCode = "", message = "", items });
        });

        app.MapPost(security + "/pending-approvals/{attemptId}/{action}", (string agentId, string attemptId, string action, AgentScreenViewApprovalDecisionRequest request, HttpContext http) =>
        {
            if (!HasInternalKey(http, state))
                return Unauthorized();
            if (action is not ("approve" or "reject"))
                return Results.NotFound();
            ViewerPortalRoutes.ExpireAttempts(state);
            if (!state.Attempts.TryGetValue(attemptId, out var attempt) ||
                !string.Equals(attempt.Target.AgentId, agentId.Trim(), StringComparison.OrdinalIgnoreCase))
                return Results.Json(new { ok = false, errorCode = "attempt_not_found", message = "Запрос на просмотр не найден." }, statusCode: 404);
            lock (attempt)
            {
                if (attempt.State != ScreenViewAuthStates.PendingApproval)
                    return Results.Json(new { ok = false, errorCode = "attempt_not_pending", message = "Запрос уже обработан или истёк." }, statusCode: 409);
                attempt.ResolvedBy = request.ResolvedBy ?? "";
                attempt.State = action == "approve" ? ScreenViewAuthStates.Granted : ScreenViewAuthStates.Rejected;
                if (action == "approve")
                    ViewerPortalRoutes.IssueGrant(attempt);
            }
            logger.LogInformation("Portal: attempt {AttemptId} of {AgentId} {Action} by {By}", attemptId, agentId, action, request.ResolvedBy);
            return Results.Json(new { ok = true, errorCode = "", message = "" });
        });

        app.MapPost(security + "/validate-grant", (string agentId, AgentScreenViewGrantValidationRequest request, HttpContext http) =>
        {
            if (!HasInternalKey(http, state))
                return Unauthorized();
            return ViewerPortalRoutes.IsValidGrant(state, agentId, request.ConnectionId, request.ScreenViewGrantToken)
                ? Results.Json(new { ok = true, errorCode = "", message = "" })
                : Results.Json(new { ok = false, errorCode = "grant_invalid", message = "Разрешение на просмотр недействительно или истекло." });
        });

        app.MapGet("/api/agent-screen-codes/{agentId}", (string agentId, HttpContext http) => ScreenCode(state, agentId, http, rotate: false));
        app.MapPost("/api/agent-screen-codes/{agentId}/rotate", (string agentId, HttpContext http) => ScreenCode(state, agentId, http, rotate: true));

        app.MapPost("/api/agent-bind/redeem", (AgentBindBody request, HttpContext http) =>
        {
            if (!HasInternalKey(http, state))
                return Unauthorized();
            if (string.IsNullOrWhiteSpace(request.AgentId) || string.IsNullOrWhiteSpace(request.BindCode))
                return Results.Json(new { ok = false, errorCode = "invalid_request", message = "Не указан агент или код привязки." }, statusCode: 400);
            // Sign-in stand-in: the bind code stands for the account the user signed in with.
            var account = "account-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(request.BindCode.Trim())))[..12].ToLowerInvariant();
            var record = state.Agent(request.AgentId);
            lock (record.Sync)
                record.BoundAccount = account;
            logger.LogInformation("Portal: agent {AgentId} bound to {Account}", request.AgentId, account);
            return Results.Json(new { ok = true, errorCode = "", message = "Устройство привязано к аккаунту.", entitlement = state.EntitlementFor(request.AgentId) });
        });

        app.MapPost("/api/agent-bind/unbind", (AgentBindBody request, HttpContext http) =>
        {
            if (!HasInternalKey(http, state))
                return Unauthorized();
            var record = state.FindAgent(request.AgentId ?? "");
            if (record?.BoundAccount is null)
                return Results.Json(new { ok = false, errorCode = "not_bound", message = "Устройство не привязано к аккаунту." });
            lock (record.Sync)
                record.BoundAccount = null;
            state.DropCodes(new CodeTarget(record.AgentId, AccountCloudConnection.WellKnownConnectionId, true));
            return Results.Json(new { ok = true, errorCode = "", message = "Устройство отвязано." });
        });

        app.MapPost("/api/v2/devices/enrollment-requests", (EnrollmentBody request) =>
        {
            if (string.IsNullOrWhiteSpace(request.DeviceId) || string.IsNullOrWhiteSpace(request.SigningRequestPem))
                return Results.BadRequest();
            try
            {
                CertificateRequest.LoadSigningRequestPem(request.SigningRequestPem, HashAlgorithmName.SHA256);
            }
            catch (CryptographicException)
            {
                return Results.BadRequest();
            }
            var enrollment = new EnrollmentRequest
            {
                RequestId = Guid.NewGuid().ToString("N"),
                DeviceId = request.DeviceId.Trim(),
                SigningRequestPem = request.SigningRequestPem,
                ApprovalCode = StandInState.RandomDigits(6),
                ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(30),
            };
            state.Enrollments[enrollment.RequestId] = enrollment;
            // Stand-in for approving the device in the account page: the operator reads the code here.
            logger.LogWarning("Portal: device {DeviceId} asks for enrollment: request {RequestId}, approval code {Code}",
                enrollment.DeviceId, enrollment.RequestId, enrollment.ApprovalCode);
            return Results.Json(new { requestId = enrollment.RequestId });
        });

        app.MapPost("/api/v2/devices/enrollment-requests/{requestId}/redeem", (string requestId, EnrollmentRedeemBody request) =>
        {
            if (!state.Enrollments.TryGetValue(requestId, out var enrollment) || enrollment.Redeemed ||
                enrollment.ExpiresUtc < DateTimeOffset.UtcNow ||
                !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(enrollment.ApprovalCode), Encoding.UTF8.GetBytes((request.Code ?? "").Trim())))
                return Results.Json(new { errorCode = "invalid_code", message = "Код не подходит или истёк." }, statusCode: 400);
            enrollment.Redeemed = true;
            var certificatePem = deviceCa.Sign(enrollment.SigningRequestPem, enrollment.DeviceId);
            using (var issued = X509Certificate2.CreateFromPem(certificatePem))
                state.DeviceCertificates[issued.Thumbprint] = enrollment.DeviceId;
            return Results.Json(new { certificatePem });
        });
    }

    /// <summary>The internal key, or (HTTPS only) a device certificate that enrollment issued: an enrolled agent sends no key.</summary>
    internal static bool HasInternalKey(HttpContext http, StandInState state) =>
        HeaderEquals(http, InternalKeyHeader, state.Options.InternalApiKey) ||
        http.Connection.ClientCertificate is { } certificate && state.DeviceCertificates.ContainsKey(certificate.Thumbprint);

    internal static bool HeaderEquals(HttpContext http, string header, string expected)
    {
        var given = http.Request.Headers[header].ToString();
        return !string.IsNullOrEmpty(expected) &&
               CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(given), Encoding.UTF8.GetBytes(expected));
    }

    internal static IResult Unauthorized() =>
        Results.Json(new { ok = false, errorCode = "unauthorized", message = "Неверный ключ Portal API." }, statusCode: 401);

    /// <summary>
    /// Records the agent's current connections (ids missing from an earlier sync count as revoked) and returns
    /// each connection's access code, issuing one the first time.
    /// </summary>
    private static List<SyncedCode> Sync(StandInState state, string agentId, IEnumerable<AgentConnectionSyncItem> items)
    {
        var record = state.Agent(agentId);
        var list = items.Where(i => !string.IsNullOrWhiteSpace(i.ConnectionId)).ToList();
        lock (record.Sync)
        {
            foreach (var old in record.Connections.Keys.ToList())
            {
                if (list.Any(i => string.Equals(i.ConnectionId.Trim(), old, StringComparison.OrdinalIgnoreCase)))
                    continue;
                record.Connections.Remove(old);
                record.RevokedConnections.Add(old);
                state.DropCodes(new CodeTarget(record.AgentId, old, false));
            }
            foreach (var item in list)
            {
                record.Connections[item.ConnectionId.Trim()] = item;
                record.RevokedConnections.Remove(item.ConnectionId.Trim());
            }
        }
        return list.Select(i => new SyncedCode(i.ConnectionId.Trim(), state.IssueCode(new CodeTarget(record.AgentId, i.ConnectionId.Trim(), false)))).ToList();
    }

    private static IResult ScreenCode(StandInState state, string agentId, HttpContext http, bool rotate)
    {
        if (!HasInternalKey(http, state))
            return Unauthorized();
        var record = state.FindAgent(agentId);
        if (record?.BoundAccount is null)
            return Results.Json(new { ok = false, errorCode = "not_bound", message = "Устройство не привязано к аккаунту.", accessCode = "" }, statusCode: 403);
        var target = new CodeTarget(record.AgentId, AccountCloudConnection.WellKnownConnectionId, true);
        var code = rotate ? state.RotateCode(target) : state.IssueCode(target);
        return Results.Json(new { ok = true, errorCode = "", message = "", accessCode = code });
    }

    private sealed record SyncedCode(string ConnectionId, string AccessCode);

    public sealed class LibraryProvisionRedeemBody
    {
        public string AgentId { get; set; } = "";
        public string ProvisionToken { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public List<AgentConnectionSyncItem>? Connections { get; set; }
    }

    public sealed class AgentBindBody
    {
        public string AgentId { get; set; } = "";
        public string BindCode { get; set; } = "";
    }

    public sealed class EnrollmentBody
    {
        public string DeviceId { get; set; } = "";
        public string SigningRequestPem { get; set; } = "";
    }

    public sealed class EnrollmentRedeemBody
    {
        public string Code { get; set; } = "";
    }
}

/// <summary>Stand-in device CA of the sign-in service: signs enrollment CSRs (key made at start, kept in memory).</summary>
public sealed class DeviceCertificateAuthority : IDisposable
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly X500DistinguishedName _name = new("CN=ZenroTec stand-in device CA");

    public string Sign(string signingRequestPem, string deviceId)
    {
        var request = CertificateRequest.LoadSigningRequestPem(signingRequestPem, HashAlgorithmName.SHA256,
            CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
        // Issued for the name the agent checks (009 AgentDeviceCertificateStore).
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(DeviceCertificatePolicy.GetTlsName(deviceId));
        request.CertificateExtensions.Add(names.Build());
        var now = DateTimeOffset.UtcNow;
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        using var certificate = request.Create(_name, X509SignatureGenerator.CreateForECDsa(_key), now.AddMinutes(-5), now.AddYears(1), serial);
        return certificate.ExportCertificatePem();
    }

    public void Dispose() => _key.Dispose();
}
