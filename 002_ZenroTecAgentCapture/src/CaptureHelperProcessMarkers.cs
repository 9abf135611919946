/*
 * Keeps one small text file per relay session holding a helper pid, written for a spawned helper
 * and read back during cleanup. Write, delete and read each swallow exceptions, so a missing or
 * unreadable marker just reads as no pid.
 */
using System.IO;

namespace ZenroTec.Agent.Capture;

/// <summary>
/// Minimal file markers for post-crash capture helper cleanup. Does not persist desktop/window credentials.
/// </summary>
internal static class CaptureHelperProcessMarkers
{
    internal static string BuildPidFilePath(string relaySessionId) =>
        CaptureHostStatePaths.BuildPidFilePath(relaySessionId);

    internal static void TryWritePidFile(string relaySessionId)
    {
        TryWritePidFileForProcess(relaySessionId, Environment.ProcessId);
    }

    internal static void TryWritePidFileForProcess(string relaySessionId, int processId)
    {
        try
        {
            CaptureHostStatePaths.EnsureSessionDirectory(relaySessionId);
            // The pid is written as plain decimal text, replacing any earlier value.
            File.WriteAllText(BuildPidFilePath(relaySessionId), processId.ToString());
        }
        catch
        {
        }
    }

    internal static void TryDeletePidFile(string relaySessionId)
    {
        try
        {
            var path = BuildPidFilePath(relaySessionId);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    internal static bool TryReadPidFile(string relaySessionId, out int processId)
    {
        processId = 0;
        try
        {
            var path = BuildPidFilePath(relaySessionId);
            if (!File.Exists(path))
            {
                return false;
            }

            // Surrounding whitespace is trimmed; text that is not a positive integer, such as 0 or
            // -5, reads as no pid.
            return int.TryParse(File.ReadAllText(path).Trim(), out processId) && processId > 0;
        }
        catch
        {
            return false;
        }
    }
}
