/*
 * Lists the local Terminal Services sessions through wtsapi32 and keeps only those a capture can
 * target, turning each into a WindowsSessionDescriptor. For each kept session it queries the user,
 * domain, window-station name and client protocol; the strings pass through the formatter's
 * sanitizer and fall back to empty. The active console session with no user becomes the
 * logon-screen entry. If enumeration fails or no session survives the filters, a single synthetic
 * logon entry is returned. Every native buffer is released with WTSFreeMemory in a finally block.
 */
using System.Runtime.InteropServices;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Service;

/// <summary>
/// Windows Logon screen and console/RDP sessions must expose different capture backends.
/// </summary>
internal static class WindowsSessionEnumerator
{
    /// <summary>
    /// Handle value 0 is WTS_CURRENT_SERVER_HANDLE, which makes the calls target the local machine.
    /// </summary>
    private const uint WtsCurrentServerHandle = 0;
    /// <summary>
    /// In WTS_PROTOCOL_TYPE, 0 is the console, 1 is ICA and 2 is RDP.
    /// </summary>
    private const ushort RdpProtocolType = 2;

    public static IReadOnlyList<WindowsSessionDescriptor> ListSelectableSessions()
    {
        var result = new List<WindowsSessionDescriptor>();
        // Read once before the loop, so every session is compared against the same active console
        // id.
        var activeConsoleSessionId = WindowsSessionProcessLauncher.GetActiveConsoleSessionId();
        // The API requires reserved = 0 and version = 1; on failure no buffer was allocated, so
        // nothing is freed.
        if (!WTSEnumerateSessions((nint)WtsCurrentServerHandle, 0, 1, out var sessionInfoPtr, out var count))
        {
            return new[] { CreateWinlogonEntry() };
        }

        try
        {
            var infoSize = Marshal.SizeOf<WtsSessionInfo>();
            for (var index = 0; index < count; index++)
            {
                // The native result is a contiguous array of WTS_SESSION_INFOW structs, stepped
                // through by the marshalled struct size.
                var itemPtr = IntPtr.Add(sessionInfoPtr, index * infoSize);
                var info = Marshal.PtrToStructure<WtsSessionInfo>(itemPtr);
                var sessionId = (int)info.SessionId;
                // Session 0 is the non-interactive services session and is never listed.
                if (sessionId == 0 || !IsSelectableState(info.State))
                {
                    continue;
                }

                var userName = QuerySessionString(sessionId, WtsInfoClass.WtsUserName) ?? string.Empty;
                var domainName = QuerySessionString(sessionId, WtsInfoClass.WtsDomainName) ?? string.Empty;
                var winStationName = QuerySessionString(sessionId, WtsInfoClass.WtsWinStationName) ?? string.Empty;
                // A failed protocol query gives 0, which is then treated as a non-RDP session.
                var protocolType = QuerySessionUShort(sessionId, WtsInfoClass.WtsClientProtocolType) ?? 0;
                var isRdp = protocolType == RdpProtocolType;
                var isConsole = !isRdp
                    && (string.IsNullOrWhiteSpace(winStationName)
                        || winStationName.Contains("Console", StringComparison.OrdinalIgnoreCase));
                // The enum name, for example "WtsActive", is the form
                // IsWinlogonConsoleSessionCandidate compares against.
                var state = info.State.ToString();
                var isWinlogonSession = IsWinlogonConsoleSessionCandidate(
                    sessionId,
                    userName,
                    isRdp,
                    isConsole,
                    state,
                    activeConsoleSessionId);

                // The SID lookup runs for every session because arguments are evaluated before the
                // call. A session is kept if it is the logon screen, has a user SID, or is the
                // active console.
                if (!CanSelectCaptureSession(
                        isWinlogonSession,
                        hasUserIdentity: WindowsSessionProcessLauncher.TryGetUserSidForSession(sessionId, out var sid) && sid is not null,
                        isActiveConsoleSession: sessionId == activeConsoleSessionId))
                {
                    continue;
                }

                if (info.State == WtsConnectStateClass.WtsListen
                    || info.State == WtsConnectStateClass.WtsDown
                    || info.State == WtsConnectStateClass.WtsInit)
                {
                    continue;
                }

                // Inactive console sessions often have an empty user — they still capture the default
                // desktop and can show a black/stale frame after another user went away. Hide them.
                if (string.IsNullOrWhiteSpace(userName) && info.State is not (
                    WtsConnectStateClass.WtsActive
                    or WtsConnectStateClass.WtsConnected
                    or WtsConnectStateClass.WtsDisconnected))
                {
                    continue;
                }

                // The logon screen gets a fixed label instead of a formatted user/kind label.
                var displayName = isWinlogonSession
                    ? "Экран входа (Winlogon)"
                    : WindowsSessionDisplayNameFormatter.BuildDisplayName(sessionId, userName, isRdp, isConsole);
                // Idle sessions also get this suffix, because IsDisconnectedState counts them as
                // disconnected.
                if (!isWinlogonSession && IsDisconnectedState(info.State))
                {
                    displayName += " — отключена, экран может быть пустым";
                }

                // Since session 0 is skipped earlier, every non-RDP session that reaches this
                // point is marked as console.
                result.Add(new WindowsSessionDescriptor
                {
                    SessionId = sessionId,
                    State = isWinlogonSession ? "Winlogon" : state,
                    UserName = userName,
                    DomainName = domainName,
                    WinStationName = winStationName,
                    ProtocolType = protocolType,
                    IsRdp = isRdp,
                    IsConsole = isConsole || (!isRdp && sessionId > 0),
                    DesktopKind = isWinlogonSession ? "winlogon" : "default",
                    IsAutomaticOnly = isWinlogonSession,
                    DisplayName = displayName,
                });
            }
        }
        finally
        {
            // Runs even if marshalling throws; PtrToStructure has already copied each entry, so
            // freeing the array here loses no data.
            WTSFreeMemory(sessionInfoPtr);
        }

        if (result.Count == 0)
        {
            return new[] { CreateWinlogonEntry() };
        }

        // RDP sessions come first, then higher ids first; for example RDP 5, console 1 and RDP 3
        // are ordered 5, 3, 1.
        return result
            .OrderByDescending(x => x.IsRdp)
            .ThenByDescending(x => x.SessionId)
            .ToArray();
    }

    /// <summary>Winlogon is the active console session window station.</summary>
    internal static bool IsWinlogonConsoleSessionCandidate(
        int sessionId,
        string? userName,
        bool isRdp,
        bool isConsole,
        string? state,
        int activeConsoleSessionId)
    {
        // A non-positive active console id can never match, so no session is taken for the logon
        // screen in that case.
        if (sessionId <= 0 || activeConsoleSessionId <= 0 || sessionId != activeConsoleSessionId)
        {
            return false;
        }

        // Only a non-RDP console session with a blank user name qualifies; any user name means a
        // real desktop.
        if (isRdp || !isConsole || !string.IsNullOrWhiteSpace(userName))
        {
            return false;
        }

        // Also accepts "Winlogon", so a descriptor that was already relabelled still matches; for
        // example, active session 1 with an empty user returns true.
        return string.Equals(state, "WtsActive", StringComparison.OrdinalIgnoreCase)
            || string.Equals(state, "Winlogon", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when any one of the three conditions holds.
    /// </summary>
    internal static bool CanSelectCaptureSession(
        bool isWinlogonSession,
        bool hasUserIdentity,
        bool isActiveConsoleSession)
        => isWinlogonSession || hasUserIdentity || isActiveConsoleSession;

    /// <summary>
    /// Uses session id 0, which the enumeration loop never produces, so this entry can be told
    /// apart from real sessions.
    /// </summary>
    private static WindowsSessionDescriptor CreateWinlogonEntry() => new()
    {
        SessionId = 0,
        State = "Winlogon",
        DesktopKind = "winlogon",
        IsAutomaticOnly = true,
        DisplayName = "Экран входа (Winlogon)",
    };

    /// <summary>
    /// Excludes ConnectQuery, Listen, Reset, Down and Init.
    /// </summary>
    private static bool IsSelectableState(WtsConnectStateClass state)
        => state is WtsConnectStateClass.WtsActive
            or WtsConnectStateClass.WtsConnected
            or WtsConnectStateClass.WtsShadow
            or WtsConnectStateClass.WtsDisconnected
            or WtsConnectStateClass.WtsIdle;

    private static bool IsDisconnectedState(WtsConnectStateClass state)
        => state is WtsConnectStateClass.WtsDisconnected or WtsConnectStateClass.WtsIdle;

    private static string? QuerySessionString(int sessionId, WtsInfoClass infoClass)
    {
        // The byte count is ignored; the text is read up to its null terminator.
        if (!WTSQuerySessionInformation((nint)WtsCurrentServerHandle, sessionId, infoClass, out var buffer, out _))
        {
            return null;
        }

        try
        {
            var text = Marshal.PtrToStringUni(buffer);
            // Returns null for blank or rejected text, so callers substitute an empty string.
            return WindowsSessionDisplayNameFormatter.SanitizeSessionText(text);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    private static ushort? QuerySessionUShort(int sessionId, WtsInfoClass infoClass)
    {
        if (!WTSQuerySessionInformation((nint)WtsCurrentServerHandle, sessionId, infoClass, out var buffer, out _))
        {
            return null;
        }

        try
        {
            // Reads the first two bytes as the protocol value; the cast keeps the bit pattern.
            return (ushort)Marshal.ReadInt16(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSEnumerateSessions(
        nint hServer,
        int reserved,
        int version,
        out nint ppSessionInfo,
        out int pCount);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
    private static extern void WTSFreeMemory(nint pointer);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(
        nint hServer,
        int sessionId,
        WtsInfoClass wtsInfoClass,
        out nint ppBuffer,
        out int pBytesReturned);

    /// <summary>
    /// The order of the members sets the numeric values 0–9 of WTS_CONNECTSTATE_CLASS; reordering
    /// them would change how states read from native memory are interpreted.
    /// </summary>
    private enum WtsConnectStateClass
    {
        WtsActive,
        WtsConnected,
        WtsConnectQuery,
        WtsShadow,
        WtsDisconnected,
        WtsIdle,
        WtsListen,
        WtsReset,
        WtsDown,
        WtsInit,
    }

    /// <summary>
    /// These explicit values are the WTS_INFO_CLASS numbers that are passed straight to
    /// WTSQuerySessionInformationW.
    /// </summary>
    private enum WtsInfoClass
    {
        WtsUserName = 5,
        WtsWinStationName = 6,
        WtsDomainName = 7,
        WtsConnectState = 8,
        WtsClientProtocolType = 16,
    }

    /// <summary>
    /// The field order mirrors WTS_SESSION_INFOW. WinStationName is only a native pointer and is
    /// not read; the name is queried separately instead.
    /// </summary>
    private struct WtsSessionInfo
    {
        public uint SessionId;
        public nint WinStationName;
        public WtsConnectStateClass State;
    }
}
