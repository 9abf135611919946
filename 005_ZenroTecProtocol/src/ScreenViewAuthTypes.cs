/*
 * Defines viewer-authentication state strings, a session notice code, and bit flags for the
 * security factors a screen view may require.
 */
using System;

namespace ZenroTec.Protocol;

/// <summary>Agent that requires viewer sign-in (portal account and/or PIN).</summary>
public static class ScreenViewAuthStates
{
    public const string None = "none";
    public const string PendingInput = "pending_input";
    public const string PendingApproval = "pending_approval";
    public const string Granted = "granted";
    public const string Rejected = "rejected";
    public const string Expired = "expired";
    public const string Consumed = "consumed";
    public const string ViewerAuthRequired = "viewer_auth_required";
    public const string PasswordRequired = "password_required";
    public const string PinRequired = "pin_required";
    public const string PinInvalid = "pin_invalid";
    public const string RateLimited = "rate_limited";
}

public static class SessionNoticeCodes
{
    public const string TimeWarning = "session_time_warning";
}

/// <summary>
/// Each factor is its own bit, so factors combine; for example, Password | PinCode is 9. None is 0
/// and means no factor is set.
/// </summary>
[Flags]
public enum ScreenViewSecurityFactors
{
    None = 0,
    Password = 1 << 0,
    AgentApproval = 1 << 1,
    PortalUser = 1 << 2,
    PinCode = 1 << 3,
}
