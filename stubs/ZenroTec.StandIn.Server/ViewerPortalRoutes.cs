// Stand-in for the maker's portal, the viewer's connect-by-code routes (001 ViewerConnectionCodeClient):
// redeem turns an access code issued by connection sync (or an agent's screen code) into the connection's
// profile, running the agent's screen-view policy (password, PIN, approval) as an attempt; lookup reports a
// code's status. The profile is the one the agent synced, with the relay address, target agent and viewer
// token filled in by the portal (the agent blanks them before syncing).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ZenroTec.ConnectionFile;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Security;

namespace ZenroTec.StandIn.Server;

public static class ViewerPortalRoutes
{
    private const int MaxFactorFailures = 5;
    private static readonly TimeSpan AttemptLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan GrantLifetime = TimeSpan.FromMinutes(10);

    public static void Map(WebApplication app, StandInState state)
    {
        app.MapPost("/api/viewer-connections/redeem", (ViewerConnectionRedeemRequest request) => Redeem(state, request));
        app.MapPost("/api/viewer-connections/lookup", (ViewerConnectionLookupRequest request) => Lookup(state, request));
    }

    internal static IResult Redeem(StandInState state, ViewerConnectionRedeemRequest request)
    {
        ExpireAttempts(state);
        var code = Digits(request.AccessCode);
        var attemptId = request.AttemptId?.Trim() ?? "";
        RedeemAttempt? attempt = null;
        CodeTarget? target;
        if (attemptId.Length > 0)
        {
            if (!state.Attempts.TryGetValue(attemptId, out attempt))
                return Fail("invalid_code", "Попытка подключения не найдена или истекла.");
            target = attempt.Target;
            code = attempt.AccessCode;
        }
        else
        {
            target = code.Length == 0 ? null : state.FindCode(code);
            if (target is null)
                return Fail("invalid_code", "");
        }

        var record = state.FindAgent(target.AgentId);
        if (record is null || !TryBuildProfile(state, record, target, out var profile))
            return Fail("connection_unavailable", "");
        var launchMode = target.IsScreenCode ? ViewerLaunchModes.Capture : (string.IsNullOrWhiteSpace(profile.ViewerTunnelMode) ? ViewerLaunchModes.Rdp : profile.ViewerTunnelMode.Trim());

        AgentScreenViewPolicyDto? policy;
        lock (record.Sync)
            policy = record.ScreenViewPolicy;
        var factors = (ScreenViewSecurityFactors)(policy?.RequiredFlags ?? 0);
        var screenView = string.Equals(launchMode, ViewerLaunchModes.Capture, StringComparison.OrdinalIgnoreCase);
        if (!screenView || factors == ScreenViewSecurityFactors.None)
            return Success(state, target.AgentId, code, launchMode, profile, "", "");

        attempt ??= state.Attempts.GetOrAdd(Guid.NewGuid().ToString("N"), id => new RedeemAttempt
        {
            AttemptId = id,
            AccessCode = code,
            Target = target,
            ExpiresUtc = DateTimeOffset.UtcNow + AttemptLifetime,
        });

        lock (attempt)
        {
            if (!string.IsNullOrWhiteSpace(request.ViewerMachineName))
                attempt.ViewerMachineName = request.ViewerMachineName.Trim();
            if (!string.IsNullOrWhiteSpace(request.ViewerUserName))
                attempt.ViewerUserName = request.ViewerUserName.Trim();
            switch (attempt.State)
            {
                case ScreenViewAuthStates.Granted:
                    return Success(state, target.AgentId, code, launchMode, profile, attempt.GrantToken, attempt.AttemptId);
                case ScreenViewAuthStates.Rejected:
                    return Fail(ViewerErrorCodes.AgentCancelled, "Запрос на просмотр отклонён на удалённом ПК.", attempt.AttemptId);
                case ScreenViewAuthStates.Expired:
                    return Fail(ScreenViewAuthStates.Expired, "Время ожидания подтверждения истекло.", attempt.AttemptId);
                case ScreenViewAuthStates.PendingApproval:
                    return Pending(attempt);
            }

            if (factors.HasFlag(ScreenViewSecurityFactors.PortalUser))
            {
                // The sign-in stand-in (ViewerLibraryRoutes) keeps no list of the users an agent admits, so a portal-user factor is never satisfied.
                return Auth(ScreenViewAuthStates.ViewerAuthRequired, "Требуется вход авторизованного пользователя системы.", attempt);
            }

            if (factors.HasFlag(ScreenViewSecurityFactors.Password) && !attempt.PasswordPassed)
            {
                if (string.IsNullOrEmpty(request.Password))
                    return Auth(ScreenViewAuthStates.PasswordRequired, "", attempt);
                if (!ScreenViewPasswordHasher.Verify(request.Password, policy!.PasswordHash, policy.PasswordSalt, policy.PasswordIterations))
                {
                    if (++attempt.PasswordFailures >= MaxFactorFailures)
                    {
                        attempt.State = ScreenViewAuthStates.Expired;
                        return Fail("password_attempts_exhausted", "", attempt.AttemptId);
                    }
                    return Auth(ScreenViewAuthStates.PasswordRequired, "Неверный пароль Screen View.", attempt);
                }
                attempt.PasswordPassed = true;
            }

            if (factors.HasFlag(ScreenViewSecurityFactors.PinCode) && !attempt.PinPassed)
            {
                if (string.IsNullOrWhiteSpace(request.PinCode))
                    return Auth(ScreenViewAuthStates.PinRequired, "", attempt);
                var digits = policy!.PinDigits > 0 ? policy.PinDigits : ScreenViewPinCode.DefaultDigits;
                var period = policy.PinPeriodSeconds > 0 ? policy.PinPeriodSeconds : ScreenViewPinCode.DefaultPeriodSeconds;
                if (!ScreenViewPinCode.Verify(request.PinCode, policy.PinSecret, DateTimeOffset.UtcNow, digits, period))
                {
                    if (++attempt.PinFailures >= MaxFactorFailures)
                    {
                        attempt.State = ScreenViewAuthStates.Expired;
                        return Fail("pin_attempts_exhausted", "", attempt.AttemptId);
                    }
                    return Auth(ScreenViewAuthStates.PinInvalid, "", attempt);
                }
                attempt.PinPassed = true;
            }

            if (factors.HasFlag(ScreenViewSecurityFactors.AgentApproval))
            {
                attempt.State = ScreenViewAuthStates.PendingApproval;
                var timeout = policy!.ApprovalTimeoutSeconds > 0 ? policy.ApprovalTimeoutSeconds : 60;
                attempt.ExpiresUtc = DateTimeOffset.UtcNow.AddSeconds(timeout);
                return Pending(attempt);
            }

            attempt.State = ScreenViewAuthStates.Granted;
            IssueGrant(attempt);
            return Success(state, target.AgentId, code, launchMode, profile, attempt.GrantToken, attempt.AttemptId);
        }
    }

    private static IResult Lookup(StandInState state, ViewerConnectionLookupRequest request)
    {
        var code = Digits(request.AccessCode);
        var target = code.Length == 0 ? null : state.FindCode(code);
        if (target is null)
            return Results.Json(new { ok = false, errorCode = "invalid_code", message = "" });
        var pollToken = StandInState.Base64Url(HMACSHA256.HashData(Encoding.UTF8.GetBytes(state.Options.EnrollmentSecret), Encoding.UTF8.GetBytes("status-poll:" + code)));
        if (!string.IsNullOrWhiteSpace(request.StatusPollToken) && !string.Equals(request.StatusPollToken.Trim(), pollToken, StringComparison.Ordinal))
            return Results.Json(new { ok = false, errorCode = "status_poll_token_invalid", message = "" });

        var record = state.FindAgent(target.AgentId);
        if (record is null || !TryBuildProfile(state, record, target, out var profile))
            return Results.Json(new { ok = false, errorCode = "connection_unavailable", message = "" });
        var online = record.Link is not null;
        return Results.Json(new
        {
            ok = true,
            errorCode = "",
            message = "",
            isStatusAvailable = true,
            statusPollToken = pollToken,
            displayName = profile.DisplayName,
            isOnline = online,
            lastOnlineUtc = online ? DateTimeOffset.UtcNow : record.OfflineSinceUtc,
            accessCode = code,
            launchMode = target.IsScreenCode ? ViewerLaunchModes.Capture : (string.IsNullOrWhiteSpace(profile.ViewerTunnelMode) ? ViewerLaunchModes.Rdp : profile.ViewerTunnelMode),
        });
    }

    /// <summary>The profile the viewer connects with: the agent's synced profile, or the account-cloud screen connection.</summary>
    private static bool TryBuildProfile(StandInState state, AgentRecord record, CodeTarget target, out ConnectionProfile profile)
    {
        profile = new ConnectionProfile();
        lock (record.Sync)
        {
            if (target.IsScreenCode)
            {
                if (record.BoundAccount is null)
                    return false;
                profile.DisplayName = record.MachineName ?? record.AgentId;
                profile.ViewerTunnelMode = ViewerLaunchModes.Capture;
            }
            else
            {
                if (!record.Connections.TryGetValue(target.ConnectionId, out var item))
                    return false;
                if (!string.IsNullOrWhiteSpace(item.ProfileJson))
                {
                    try
                    {
                        profile = JsonSerializer.Deserialize<ConnectionProfile>(item.ProfileJson) ?? profile;
                    }
                    catch (JsonException)
                    {
                    }
                }
                if (string.IsNullOrWhiteSpace(profile.DisplayName))
                    profile.DisplayName = item.DisplayName;
            }
        }

        profile.RelayHost = state.Options.PublicRelayHost;
        profile.RelayPort = state.Options.PublicRelayPort > 0 ? state.Options.PublicRelayPort : state.Options.RelayPort;
        profile.TargetAgentId = record.AgentId;
        profile.Token = state.ViewerTokenFor(record.AgentId);
        profile.ConnectionId = target.ConnectionId;
        return true;
    }

    internal static void IssueGrant(RedeemAttempt attempt)
    {
        attempt.GrantToken = StandInState.Base64Url(RandomNumberGenerator.GetBytes(32));
        attempt.GrantExpiresUtc = DateTimeOffset.UtcNow + GrantLifetime;
    }

    internal static bool IsValidGrant(StandInState state, string agentId, string? connectionId, string? grantToken)
    {
        var token = grantToken?.Trim() ?? "";
        return token.Length > 0 && state.Attempts.Values.Any(a =>
            a.State == ScreenViewAuthStates.Granted &&
            a.GrantExpiresUtc > DateTimeOffset.UtcNow &&
            string.Equals(a.Target.AgentId, agentId.Trim(), StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrWhiteSpace(connectionId) || string.Equals(a.Target.ConnectionId, connectionId.Trim(), StringComparison.OrdinalIgnoreCase)) &&
            CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a.GrantToken), Encoding.UTF8.GetBytes(token)));
    }

    /// <summary>Pending attempts past their time become expired; finished ones are dropped an hour after they began.</summary>
    internal static void ExpireAttempts(StandInState state)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var attempt in state.Attempts.Values)
        {
            lock (attempt)
            {
                if (attempt.State is ScreenViewAuthStates.PendingInput or ScreenViewAuthStates.PendingApproval && attempt.ExpiresUtc < now)
                    attempt.State = ScreenViewAuthStates.Expired;
            }
            if (attempt.CreatedUtc < now.AddHours(-1))
                state.Attempts.TryRemove(attempt.AttemptId, out _);
        }
    }

    private static string Digits(string? code) => new((code ?? "").Where(char.IsDigit).ToArray());

    private static IResult Success(StandInState state, string agentId, string code, string launchMode, ConnectionProfile profile, string grantToken, string attemptId) =>
        Results.Json(new
        {
            ok = true,
            errorCode = "",
            message = "",
            authState = grantToken.Length > 0 ? ScreenViewAuthStates.Granted : ScreenViewAuthStates.None,
            attemptId,
            pollingAfterMs = 0,
            accessCode = code,
            launchMode,
            profileJson = JsonSerializer.Serialize(profile),
            screenViewGrantToken = grantToken,
            // A screen view's session chat (CaptureChatHub).
            chat = string.Equals(launchMode, ViewerLaunchModes.Capture, StringComparison.OrdinalIgnoreCase) ? state.Chat.IssueTicket(agentId) : null,
        });

    private static IResult Pending(RedeemAttempt attempt) =>
        Results.Json(new
        {
            ok = false,
            errorCode = ScreenViewAuthStates.PendingApproval,
            message = "Запрос отправлен на удалённый Agent. Подождите подтверждение или отмените попытку.",
            authState = ScreenViewAuthStates.PendingApproval,
            attemptId = attempt.AttemptId,
            pollingAfterMs = 2000,
        });

    private static IResult Auth(string authState, string message, RedeemAttempt attempt) =>
        Results.Json(new { ok = false, errorCode = authState, message, authState, attemptId = attempt.AttemptId, pollingAfterMs = 0 });

    private static IResult Fail(string errorCode, string message, string attemptId = "") =>
        Results.Json(new { ok = false, errorCode, message, authState = "", attemptId, pollingAfterMs = 0 });
}
