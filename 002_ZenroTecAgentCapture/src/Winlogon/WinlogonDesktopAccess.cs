using System.Security.Principal;

namespace ZenroTec.Agent.Capture;

/// <summary>Who this process runs as, for the Winlogon (secure desktop) paths.</summary>
internal static class WinlogonDesktopAccess
{
    /// <summary>Only LocalSystem may start processes on winsta0\Winlogon.</summary>
    internal static bool IsRunningAsSystem()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true;
        }
        catch
        {
            return false;
        }
    }
}
