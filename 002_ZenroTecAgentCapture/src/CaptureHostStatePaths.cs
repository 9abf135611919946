/*
 * Builds the folder and file paths for one relay session's helper state. The PID file sits under
 * the machine-wide common application data folder, and ui.json sits under the current user's local
 * application data, each in ZenroTec\host-capture\<trimmed session id>. The Ensure methods create
 * those folders, so they must run before anything writes into them.
 */
using System;
using System.IO;

namespace ZenroTec.Agent.Capture;

/// <summary>Per-relay-session file paths for the helper PID and UI state.</summary>
internal static class CaptureHostStatePaths
{
    private const string RootFolderName = "ZenroTec";
    private const string HostCaptureFolderName = "host-capture";

    internal static string BuildSessionDirectory(string relaySessionId)
    {
        var safeId = NormalizeRelaySessionId(relaySessionId);
        var commonRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(commonRoot, RootFolderName, HostCaptureFolderName, safeId);
    }

    internal static string BuildPidFilePath(string relaySessionId)
    {
        return Path.Combine(BuildSessionDirectory(relaySessionId), "helper.pid");
    }

    internal static string BuildUiStateFilePath(string relaySessionId)
    {
        return Path.Combine(BuildUserSessionDirectory(relaySessionId), "ui.json");
    }

    internal static void EnsureSessionDirectory(string relaySessionId)
    {
        Directory.CreateDirectory(BuildSessionDirectory(relaySessionId));
    }

    internal static void EnsureUiStateDirectory(string relaySessionId)
    {
        Directory.CreateDirectory(BuildUserSessionDirectory(relaySessionId));
    }

    private static string BuildUserSessionDirectory(string relaySessionId)
    {
        var safeId = NormalizeRelaySessionId(relaySessionId);
        var localRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localRoot, RootFolderName, HostCaptureFolderName, safeId);
    }

    /// <summary>
    /// Trimming makes " abc " and "abc" share one folder. A null id becomes empty, and Path.Combine
    /// then yields the host-capture folder itself.
    /// </summary>
    private static string NormalizeRelaySessionId(string relaySessionId)
    {
        return relaySessionId?.Trim() ?? string.Empty;
    }
}
