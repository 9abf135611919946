/*
 * Outcomes a connection picker status check can report, including rate limiting.
 */
namespace ZenroTec.Viewer;

public enum ConnectionPickerStatusResultKind
{
    Success,
    Invalid,
    Unavailable,
    RateLimited,
}
