using System.Diagnostics;

namespace ZenroTec.Agent.Capture;

/// <summary>Whether a UAC prompt (consent.exe, shown on the secure desktop) is up in a session.</summary>
internal static class SecureDesktopActivity
{
    internal static bool IsUacPromptActive(int sessionId)
    {
        Process[] processes;
        try
        {
            processes = Process.GetProcessesByName("consent");
        }
        catch
        {
            return false;
        }

        try
        {
            return processes.Any(process =>
            {
                try
                {
                    return sessionId <= 0 || process.SessionId == sessionId;
                }
                catch
                {
                    return false;
                }
            });
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }
}
