/*
 * Immutable sign-in state for the viewer; plan and limit texts default to empty, and plan expiry
 * defaults to null.
 */
namespace ZenroTec.Viewer.ViewModels;

public sealed record ViewerDesktopAuthState(
    bool IsAuthenticated,
    string? Email,
    DateTimeOffset? ExpiresUtc,
    string? PlanName = "",
    string? PlanExpiresSummary = "",
    string? LimitsSummary = "",
    DateTimeOffset? PlanExpiresUtc = null);
