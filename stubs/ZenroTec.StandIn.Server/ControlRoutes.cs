// Stand-in for the maker's control API (https://control.example): the direct-connect checks against the
// relay's live state (/api/direct/validate for the agent's LAN port, /api/direct/preflight and /resolve for the
// viewer) and the KMS that wraps and unwraps connection-file data keys. Keys are derived from the server's
// enrollment secret; a DEK is only unwrapped for the viewer token of the agent it was wrapped for.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Security;

namespace ZenroTec.StandIn.Server;

public static class ControlRoutes
{
    private const int KekVersion = 1;
    private static readonly TimeSpan KmsClockSkew = TimeSpan.FromMinutes(5);
    private static readonly ConcurrentDictionary<string, DateTimeOffset> SeenKmsNonces = new(StringComparer.Ordinal);

    public static void Map(WebApplication app, StandInState state)
    {
        app.MapGet("/api/direct/resolve", (string? targetAgentId, string? token, string? connectionId) =>
        {
            var agentId = targetAgentId?.Trim() ?? "";
            if (!state.IsViewerToken(agentId, token) || IsRevoked(state, agentId, connectionId))
                return Results.Json(new { ok = false, offlineSinceUtc = (DateTimeOffset?)null });
            var record = state.FindAgent(agentId);
            return record?.Link is not null
                ? Results.Json(new { ok = true, offlineSinceUtc = (DateTimeOffset?)null })
                : Results.Json(new { ok = false, offlineSinceUtc = record?.OfflineSinceUtc });
        });

        app.MapGet("/api/direct/preflight", (string? targetAgentId, string? token, string? connectionId) =>
        {
            var agentId = targetAgentId?.Trim() ?? "";
            if (!state.IsViewerToken(agentId, token) || string.IsNullOrWhiteSpace(connectionId) || IsRevoked(state, agentId, connectionId))
                return Admission(ViewerErrorCodes.Unauthorized);
            if (state.FindAgent(agentId)?.Link is null)
                return Admission(ViewerErrorCodes.AgentOffline);
            var entitlement = state.EntitlementFor(agentId);
            var active = state.Sessions.Values.Count(s => string.Equals(s.Agent.AgentId, agentId, StringComparison.OrdinalIgnoreCase)
                                                         && ViewerLaunchModes.CountsTowardConcurrentSessionLimit(s.LaunchMode));
            return !entitlement.IsUnlimitedConcurrency && active >= entitlement.MaxConcurrentSessions
                ? Admission(ViewerErrorCodes.PlanLimitReached)
                : Admission("");
        });

        app.MapPost("/api/direct/validate", (DirectConnectValidateRequest request) =>
        {
            var agentId = request.AgentId?.Trim() ?? "";
            if (!state.IsEnrolledAgent(agentId, request.Proof))
                return Validation(ViewerErrorCodes.Unauthorized, "Agent enrollment proof rejected.");
            if (!string.Equals(agentId, request.TargetAgentId?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                !state.IsViewerToken(agentId, request.Token) ||
                string.IsNullOrWhiteSpace(request.ConnectionId) ||
                IsRevoked(state, agentId, request.ConnectionId))
                return Validation(ViewerErrorCodes.Unauthorized, "");
            if (!string.IsNullOrWhiteSpace(request.ScreenViewGrantToken) &&
                !ViewerPortalRoutes.IsValidGrant(state, agentId, request.ConnectionId, request.ScreenViewGrantToken))
                return Validation(ViewerErrorCodes.Unauthorized, "Разрешение на просмотр недействительно или истекло.");
            return Validation("", "");
        });

        app.MapPost("/api/internal/connection-files/wrap-dek", (ConnectionFileWrapDekRequest request) =>
        {
            var agentId = request.AgentId?.Trim() ?? "";
            var target = string.IsNullOrWhiteSpace(request.TargetAgentId) ? agentId : request.TargetAgentId.Trim();
            if (!state.IsEnrolledAgent(agentId, request.Proof) || !string.Equals(agentId, target, StringComparison.OrdinalIgnoreCase) ||
                !state.IsViewerToken(target, request.ViewerToken))
                return Results.Json(new ConnectionFileWrapDekResponse { Ok = false, ErrorCode = ViewerErrorCodes.Unauthorized, Message = "Agent or viewer token rejected." }, statusCode: 403);
            if (!TryDecode(request.DekBase64, out var dek) || dek.Length != 32 ||
                !TryDecode(request.WrapSaltBase64, out var salt) || salt.Length == 0 ||
                !TryDecode(request.HasUserPassword ? request.PasswordComponentBase64 : "", out var passwordComponent) ||
                (request.HasUserPassword && passwordComponent.Length == 0))
                return Results.Json(new ConnectionFileWrapDekResponse { Ok = false, ErrorCode = "invalid_request", Message = "Invalid wrap request." }, statusCode: 400);

            var iterations = request.Iterations > 0 ? request.Iterations : 100_000;
            var nonce = RandomNumberGenerator.GetBytes(12);
            var wrapped = new byte[dek.Length];
            var tag = new byte[16];
            using (var aes = new AesGcm(DeriveKek(state, salt, iterations, passwordComponent), 16))
                aes.Encrypt(nonce, dek, wrapped, tag, Encoding.UTF8.GetBytes(target.ToLowerInvariant()));
            return Results.Json(new ConnectionFileWrapDekResponse
            {
                Ok = true,
                ErrorCode = "",
                Message = "",
                WrappedDekBase64 = Convert.ToBase64String(wrapped),
                WrapNonceBase64 = Convert.ToBase64String(nonce),
                WrapTagBase64 = Convert.ToBase64String(tag),
                WrapSaltBase64 = Convert.ToBase64String(salt),
                Iterations = iterations,
                KekVersion = KekVersion,
            });
        });

        app.MapPost("/api/viewer/kms/unwrap-dek", (ConnectionFileUnwrapDekRequest request, HttpContext http) =>
        {
            if (!IsFreshKmsRequest(http))
                return Unwrap(401, "replay_rejected", "KMS request nonce or timestamp rejected.");
            var target = request.TargetAgentId?.Trim() ?? "";
            if (!state.IsViewerToken(target, request.ViewerToken))
                return Unwrap(403, ViewerErrorCodes.Unauthorized, "Viewer token rejected.");
            if (request.KekVersion != KekVersion ||
                !TryDecode(request.WrapSaltBase64, out var salt) || !TryDecode(request.WrapNonceBase64, out var nonce) ||
                !TryDecode(request.WrappedDekBase64, out var wrapped) || !TryDecode(request.WrapTagBase64, out var tag) ||
                !TryDecode(request.HasUserPassword ? request.PasswordComponentBase64 : "", out var passwordComponent) ||
                nonce.Length != 12 || tag.Length != 16)
                return Unwrap(400, "invalid_request", "Invalid unwrap request.");
            var dek = new byte[wrapped.Length];
            try
            {
                using var aes = new AesGcm(DeriveKek(state, salt, request.Iterations > 0 ? request.Iterations : 100_000, passwordComponent), 16);
                aes.Decrypt(nonce, wrapped, tag, dek, Encoding.UTF8.GetBytes(target.ToLowerInvariant()));
            }
            catch (CryptographicException)
            {
                return Unwrap(400, "unwrap_failed", request.HasUserPassword ? "Неверный пароль файла подключения." : "Ключ файла подключения не подходит.");
            }
            return Results.Json(new ConnectionFileUnwrapDekResponse { Ok = true, ErrorCode = "", Message = "", DekBase64 = Convert.ToBase64String(dek) });
        });
    }

    private static bool IsRevoked(StandInState state, string agentId, string? connectionId)
    {
        var record = state.FindAgent(agentId);
        if (record is null || string.IsNullOrWhiteSpace(connectionId))
            return false;
        lock (record.Sync)
            return record.RevokedConnections.Contains(connectionId.Trim()) && !record.Connections.ContainsKey(connectionId.Trim());
    }

    private static IResult Admission(string errorCode) =>
        Results.Json(new DirectConnectAdmissionResponse { Ok = errorCode.Length == 0, ErrorCode = errorCode, Message = "" });

    private static IResult Validation(string errorCode, string message) =>
        Results.Json(new { ok = errorCode.Length == 0, errorCode, message });

    private static IResult Unwrap(int status, string errorCode, string message) =>
        Results.Json(new ConnectionFileUnwrapDekResponse { Ok = false, ErrorCode = errorCode, Message = message, DekBase64 = "" }, statusCode: status);

    /// <summary>KEK = PBKDF2-SHA256(server KMS secret ‖ password component, wrap salt, iterations).</summary>
    private static byte[] DeriveKek(StandInState state, byte[] salt, int iterations, byte[] passwordComponent)
    {
        var secret = HMACSHA256.HashData(Encoding.UTF8.GetBytes(state.Options.EnrollmentSecret), "kms-kek-v1"u8);
        byte[] password = [.. secret, .. passwordComponent];
        return Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
    }

    private static bool IsFreshKmsRequest(HttpContext http)
    {
        var nonce = http.Request.Headers[KmsReplayHeaders.NonceHeaderName].ToString();
        if (!Guid.TryParse(nonce, out _) ||
            !long.TryParse(http.Request.Headers[KmsReplayHeaders.TimestampHeaderName].ToString(), out var unixSeconds))
            return false;
        var now = DateTimeOffset.UtcNow;
        var stamp = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
        if (stamp < now - KmsClockSkew || stamp > now + KmsClockSkew)
            return false;
        foreach (var (old, seen) in SeenKmsNonces)
            if (seen < now - KmsClockSkew * 2)
                SeenKmsNonces.TryRemove(old, out _);
        return SeenKmsNonces.TryAdd(nonce, now);
    }

    private static bool TryDecode(string? base64, out byte[] bytes)
    {
        bytes = [];
        if (string.IsNullOrWhiteSpace(base64))
            return true;
        try
        {
            bytes = Convert.FromBase64String(base64.Trim());
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
