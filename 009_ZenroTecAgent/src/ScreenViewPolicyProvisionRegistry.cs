using ZenroTec.Protocol;
using ZenroTec.Protocol.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using System.Linq;

namespace ZenroTec.Agent;

/// <summary>
/// Pending Screen View factor policy written by the MSI installer
/// (Software\ZenroTec\Agent). This reader returns the raw values; they are
/// validated into <see cref="AgentOptions"/> at service start so an
/// unattended agent engages the operator's explicit choice, including the
/// accept-all "none" mode.
/// </summary>
public static class ScreenViewPolicyProvisionRegistry
{
    public const string RegistryKeyPath = @"Software\ZenroTec\Agent";
    public const string PendingAuthModeValueName = "PendingAuthMode";
    public const string PendingAuthFactorsValueName = "PendingAuthFactors";
    public const string PendingScreenViewPasswordValueName = "PendingScreenViewPassword";
    public const string PendingApprovalTimeoutValueName = "PendingApprovalTimeout";
    public const string PendingAllowedPortalUsersValueName = "PendingAllowedPortalUsers";

    /// <summary>
    /// A pending exists only when the auth mode value is non-blank; other values may be empty.
    /// </summary>
    public static bool TryReadPending(out ScreenViewPolicyPendingState state)
    {
        state = new ScreenViewPolicyPendingState();
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath, writable: false);
            if (key is null)
            {
                return false;
            }

            var authMode = (key.GetValue(PendingAuthModeValueName) as string ?? "").Trim();
            if (string.IsNullOrWhiteSpace(authMode))
            {
                return false;
            }

            state = new ScreenViewPolicyPendingState
            {
                AuthMode = authMode,
                AuthFactors = (key.GetValue(PendingAuthFactorsValueName) as string ?? "").Trim(),
                ScreenViewPassword = key.GetValue(PendingScreenViewPasswordValueName) as string ?? "",
                ApprovalTimeoutRaw = (key.GetValue(PendingApprovalTimeoutValueName) as string ?? "").Trim(),
                AllowedPortalUsers = key.GetValue(PendingAllowedPortalUsersValueName) as string ?? "",
            };
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes every pending policy value together so a partial pending is never left behind.
    /// </summary>
    public static void ClearPending()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath, writable: true);
            if (key is null)
            {
                return;
            }

            key.DeleteValue(PendingAuthModeValueName, throwOnMissingValue: false);
            key.DeleteValue(PendingAuthFactorsValueName, throwOnMissingValue: false);
            key.DeleteValue(PendingScreenViewPasswordValueName, throwOnMissingValue: false);
            key.DeleteValue(PendingApprovalTimeoutValueName, throwOnMissingValue: false);
            key.DeleteValue(PendingAllowedPortalUsersValueName, throwOnMissingValue: false);
        }
        catch
        {
            // Best effort only.
        }
    }
}

/// <summary>
/// Raw pending Screen View policy as the MSI wrote it (never logged in full).
/// The password is hashed by TryBuild before it is persisted.
/// </summary>
public sealed class ScreenViewPolicyPendingState
{
    public string AuthMode { get; init; } = "";
    public string AuthFactors { get; init; } = "";
    public string ScreenViewPassword { get; init; } = "";
    public string ApprovalTimeoutRaw { get; init; } = "";
    public string AllowedPortalUsers { get; init; } = "";
}

/// <summary>
/// Pure translator from the MSI's pending intent (named mode + optional
/// password) into the on-disk Screen View security policy. Unknown modes are
/// rejected. The whole pending must validate before anything is persisted,
/// so a stale/corrupt MSI write can never half-apply a policy.
/// </summary>
public static class MsiScreenViewPolicyApplier
{
    public sealed class BuildResult
    {
        public bool Ok { get; init; }
        public string? Error { get; init; }
        public AgentOptions? Options { get; init; }
    }

    /// <summary>
    /// Never writes anything; returns either an error code or a fresh options copy, leaving current
    /// untouched.
    /// </summary>
    public static BuildResult TryBuild(AgentOptions current, ScreenViewPolicyPendingState pending)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(pending);

        var normalizedMode = (pending.AuthMode ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalizedMode))
        {
            return Fail("auth_mode_empty");
        }

        // Mode is lower-cased first, so "PIN" and "pin" resolve the same.
        if (!TryResolveFactors(normalizedMode, pending.AuthFactors, out var factors, out var factorError))
        {
            return Fail(factorError!);
        }

        var policy = current.ScreenViewSecurityPolicy ?? new ScreenViewSecurityPolicy();
        // A missing, non-numeric, zero or negative timeout keeps the existing value, or 60 if that
        // is not positive.
        var timeoutSeconds = ResolveApprovalTimeout(pending.ApprovalTimeoutRaw, policy.ApprovalTimeoutSeconds);
        var allowedPortal = NormalizeAllowedPortalUsers(pending.AllowedPortalUsers);

        // Existing hash/pin material is reused for engaged factors when no new
        // value is supplied; factors that are not engaged are cleared below.
        var passwordHash = policy.PasswordHash ?? "";
        var passwordSalt = policy.PasswordSalt ?? "";
        var passwordIterations = policy.PasswordIterations;
        var pinSecret = policy.PinSecret ?? "";
        var pinDigits = policy.PinDigits;
        var pinPeriod = policy.PinPeriodSeconds;

        // A new non-blank password is hashed with 100000 iterations; a blank one keeps the stored
        // hash, and fails if none exists.
        if ((factors & ScreenViewSecurityFactors.Password) != 0)
        {
            var password = pending.ScreenViewPassword ?? "";
            if (!string.IsNullOrWhiteSpace(password))
            {
                (passwordHash, passwordSalt, passwordIterations) =
                    ScreenViewPasswordHasher.HashPassword(password.Trim(), ScreenViewPasswordHasher.DefaultIterations);
            }

            if (string.IsNullOrWhiteSpace(passwordHash)
                || string.IsNullOrWhiteSpace(passwordSalt)
                || passwordIterations <= 0)
            {
                return Fail("password_required");
            }
        }
        else
        {
            passwordHash = "";
            passwordSalt = "";
            passwordIterations = 0;
        }

        if ((factors & ScreenViewSecurityFactors.PortalUser) != 0)
        {
            // Checked after normalisation, so a list of only separators like ";;," is treated as
            // empty.
            if (string.IsNullOrWhiteSpace(allowedPortal))
            {
                return Fail("portal_users_required");
            }
        }
        else
        {
            allowedPortal = "";
        }

        if ((factors & ScreenViewSecurityFactors.PinCode) != 0)
        {
            // A PIN secret is generated only when none exists, so switching mode again keeps the
            // current secret.
            if (string.IsNullOrWhiteSpace(pinSecret))
            {
                pinSecret = ScreenViewPinCode.GenerateSecret();
            }

            // Digits and period are run through the PIN normalisers so a zero left by a previously
            // disabled PIN becomes a usable value.
            pinDigits = ScreenViewPinCode.NormalizeDigits(pinDigits);
            pinPeriod = ScreenViewPinCode.NormalizePeriodSeconds(pinPeriod);
        }
        else
        {
            pinSecret = "";
            pinDigits = 0;
            pinPeriod = 0;
        }

        // The policy is rebuilt whole; factors not engaged lose their material so a stale password
        // or secret can't remain stored.
        var next = CloneOptions(current);
        next.ScreenViewSecurityPolicy = new ScreenViewSecurityPolicy
        {
            RequiredFlags = (int)factors,
            ApprovalTimeoutSeconds = timeoutSeconds,
            PasswordHash = passwordHash,
            PasswordSalt = passwordSalt,
            PasswordIterations = passwordIterations,
            AllowedPortalUsersRaw = allowedPortal,
            PinSecret = pinSecret,
            PinDigits = pinDigits,
            PinPeriodSeconds = pinPeriod,
        };

        return new BuildResult { Ok = true, Options = next };
    }

    /// <summary>
    /// Reads and validates the pending intent at agent service start and
    /// folds it into the agent options. A fully-valid pending is persisted
    /// and cleared; an invalid one is rejected outright (log + clear). If
    /// persisting fails, the pending is left for a retry. Because the mode
    /// code maps onto <see cref="ScreenViewSecurityFactors.None"/> for
    /// accept-all, the operator's explicit "none" intent is preserved.
    /// </summary>
    public static ApplyResult TryApplyPending(IAgentPathLayout? layout = null, ILogger? logger = null)
    {
        logger ??= NullLogger.Instance;

        // No pending or an unreadable registry both count as not present; nothing is loaded or
        // saved.
        if (!ScreenViewPolicyProvisionRegistry.TryReadPending(out var pending))
        {
            return new ApplyResult { Applied = false, PendingPresent = false };
        }

        var current = AgentOptionsStore.LoadEffectiveOptions(layout);
        var built = TryBuild(current, pending);
        if (!built.Ok || built.Options is null)
        {
            logger.LogWarning(
                "MSI Screen View policy pending rejected: {Error} (authMode set, password not logged).",
                built.Error ?? "unknown");
            // An invalid pending is cleared so it is not retried on every start; only the error
            // code is logged.
            ScreenViewPolicyProvisionRegistry.ClearPending();
            return new ApplyResult
            {
                Applied = false,
                PendingPresent = true,
                PendingCleared = true,
                Message = built.Error,
            };
        }

        try
        {
            // Save happens before clear: if saving throws, the pending stays for the next start;
            // if clearing fails after a save, the next start reapplies it.
            AgentOptionsStore.SaveAdminOptions(built.Options, layout);
            ScreenViewPolicyProvisionRegistry.ClearPending();
            logger.LogInformation(
                "MSI Screen View policy applied (mode={AuthMode}, flags={Flags}).",
                pending.AuthMode.Trim(),
                built.Options.ScreenViewSecurityPolicy.RequiredFlags);
            return new ApplyResult
            {
                Applied = true,
                PendingPresent = true,
                PendingCleared = true,
                Options = built.Options,
                Message = "applied",
            };
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to persist MSI Screen View policy; pending left for retry.");
            return new ApplyResult
            {
                Applied = false,
                PendingPresent = true,
                PendingCleared = false,
                Message = "persist_failed",
            };
        }
    }

    internal static bool TryResolveFactors(
        string normalizedMode,
        string? authFactorsRaw,
        out ScreenViewSecurityFactors factors,
        out string? error)
    {
        factors = ScreenViewSecurityFactors.None;
        error = null;

        switch (normalizedMode)
        {
            // "none" succeeds with no factors, unlike an empty combined list which is rejected.
            case "none":
                factors = ScreenViewSecurityFactors.None;
                return true;
            case "password":
                factors = ScreenViewSecurityFactors.Password;
                return true;
            case "pin":
                factors = ScreenViewSecurityFactors.PinCode;
                return true;
            case "approval":
                factors = ScreenViewSecurityFactors.AgentApproval;
                return true;
            case "portal":
                factors = ScreenViewSecurityFactors.PortalUser;
                return true;
            case "combined":
                // Combined needs at least one recognised factor; unknown names are skipped
                // silently.
                factors = ParseAuthFactors(authFactorsRaw);
                if (factors == ScreenViewSecurityFactors.None)
                {
                    error = "combined_factors_empty";
                    return false;
                }

                return true;
            default:
                error = "auth_mode_unknown";
                return false;
        }
    }

    internal static ScreenViewSecurityFactors ParseAuthFactors(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return ScreenViewSecurityFactors.None;
        }

        var result = ScreenViewSecurityFactors.None;
        // Separators are comma, semicolon, space and pipe; e.g. "password|Pin" gives Password and
        // Pin.
        foreach (var token in raw.Split(new[] { ',', ';', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (token.ToLowerInvariant())
            {
                case "password":
                    result |= ScreenViewSecurityFactors.Password;
                    break;
                case "approval":
                case "agentapproval":
                    result |= ScreenViewSecurityFactors.AgentApproval;
                    break;
                case "portal":
                case "portaluser":
                    result |= ScreenViewSecurityFactors.PortalUser;
                    break;
                case "pin":
                case "pincode":
                    result |= ScreenViewSecurityFactors.PinCode;
                    break;
            }
        }

        return result;
    }

    internal static int ResolveApprovalTimeout(string? raw, int existingSeconds)
    {
        if (int.TryParse((raw ?? "").Trim(), out var parsed) && parsed > 0)
        {
            return parsed;
        }

        return existingSeconds > 0 ? existingSeconds : 60;
    }

    internal static string NormalizeAllowedPortalUsers(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        // Entries are lower-cased and deduplicated, then joined with newlines; e.g.
        // "A@x;a@x\r\nb@y" gives two lines.
        var entries = raw
            .Replace("\r", "", StringComparison.Ordinal)
            .Split(new[] { '\n', ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(static value => value.Trim().ToLowerInvariant())
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        return entries.Length == 0 ? "" : string.Join(Environment.NewLine, entries);
    }

    private static BuildResult Fail(string error)
    {
        return new BuildResult { Ok = false, Error = error };
    }

    /// <summary>
    /// Copies field by field so changing the result never alters the loaded options; a new options
    /// field must be added here or it is reset on save.
    /// </summary>
    private static AgentOptions CloneOptions(AgentOptions o)
    {
        return new AgentOptions
        {
            ReconnectMinMs = o.ReconnectMinMs,
            ReconnectMaxMs = o.ReconnectMaxMs,
            HeartbeatIntervalSeconds = o.HeartbeatIntervalSeconds,
            ExpectedRelayOfflineTimeoutSeconds = o.ExpectedRelayOfflineTimeoutSeconds,
            RelayTcpKeepAliveTimeSeconds = o.RelayTcpKeepAliveTimeSeconds,
            RelayTcpKeepAliveIntervalSeconds = o.RelayTcpKeepAliveIntervalSeconds,
            RelayTlsEnabled = o.RelayTlsEnabled,
            RelayTlsServerName = o.RelayTlsServerName,
            RdpHost = o.RdpHost,
            RdpPort = o.RdpPort,
            BillingEntitlementApiBaseUrl = o.BillingEntitlementApiBaseUrl,
            BillingInternalApiKey = o.BillingInternalApiKey,
            BillingEntitlementCacheSeconds = o.BillingEntitlementCacheSeconds,
            BillingFreeMaxConcurrentSessions = o.BillingFreeMaxConcurrentSessions,
            BillingFreeMaxSessionDurationMinutes = o.BillingFreeMaxSessionDurationMinutes,
            BillingFreeSessionCooldownMinutes = o.BillingFreeSessionCooldownMinutes,
            BillingSessionWarningMinutesBeforeEnd = o.BillingSessionWarningMinutesBeforeEnd is { Length: > 0 }
                ? (int[])o.BillingSessionWarningMinutesBeforeEnd.Clone()
                : new[] { 15, 5, 1 },
            RdpIdentityEnforcementEnabled = o.RdpIdentityEnforcementEnabled,
            RdpIdentityEnforcementPollIntervalSeconds = o.RdpIdentityEnforcementPollIntervalSeconds,
            RdpIdentityEnforcementGraceSeconds = o.RdpIdentityEnforcementGraceSeconds,
            ScreenViewSecurityPolicy = new ScreenViewSecurityPolicy
            {
                RequiredFlags = o.ScreenViewSecurityPolicy.RequiredFlags,
                ApprovalTimeoutSeconds = o.ScreenViewSecurityPolicy.ApprovalTimeoutSeconds,
                PasswordHash = o.ScreenViewSecurityPolicy.PasswordHash,
                PasswordSalt = o.ScreenViewSecurityPolicy.PasswordSalt,
                PasswordIterations = o.ScreenViewSecurityPolicy.PasswordIterations,
                AllowedPortalUsersRaw = o.ScreenViewSecurityPolicy.AllowedPortalUsersRaw,
                PinSecret = o.ScreenViewSecurityPolicy.PinSecret,
                PinDigits = o.ScreenViewSecurityPolicy.PinDigits,
                PinPeriodSeconds = o.ScreenViewSecurityPolicy.PinPeriodSeconds,
            },
        };
    }

    public sealed class ApplyResult
    {
        public bool Applied { get; init; }
        public bool PendingPresent { get; init; }
        public bool PendingCleared { get; init; }
        public string? Message { get; init; }
        public AgentOptions? Options { get; init; }
    }
}
