/*
 * Classifies a desktop name as the secure (winlogon) desktop and decides whether to ask for a move
 * to the UAC desktop, with an optional probe that replaces the live session check.
 */
namespace ZenroTec.Agent.Capture.Screen;

/// <summary>
/// Desktop name helpers for ZenroTec capture.
/// </summary>
internal static class CaptureDesktopNames
{
    internal const int InputDesktopAccessDeniedWin32 = 5;

    internal static bool IsSecureDesktop(string desktopName) =>
        !string.IsNullOrWhiteSpace(desktopName) &&
        desktopName.Contains("winlogon", StringComparison.OrdinalIgnoreCase);

    internal static bool ShouldRequestUacDesktopTransition(bool bornOnSecureDesktop, Func<bool>? isUacPromptActive = null)
    {
        // A helper that was started on the secure desktop never asks for the transition.
        if (bornOnSecureDesktop)
        {
            return false;
        }

        isUacPromptActive ??= () => SecureDesktopActivity.IsUacPromptActive(
            CaptureHelperWinlogonLauncher.ResolveLaunchSessionId());

        return isUacPromptActive();
    }
}
