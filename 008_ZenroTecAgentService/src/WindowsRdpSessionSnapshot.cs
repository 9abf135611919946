/*
 * Lists Windows Remote Desktop sessions through wtsapi32 and returns empty on non-Windows systems.
 * It enumerates every session on the local server, skips session 0 and negative ids, keeps only
 * sessions whose client protocol value equals RdpProtocolType, and reports each one's user, domain
 * and whether it is active or connected. Every native buffer is released with WTSFreeMemory in a
 * finally block.
 */
using System.Runtime.InteropServices;

namespace ZenroTec.Agent.Service;

internal sealed record WindowsRdpSessionState(
    int SessionId,
    string UserName,
    string DomainName,
    bool IsActiveOrConnected);

/// <summary>
/// Снимок RDP-сессий Windows.
/// </summary>
internal static class WindowsRdpSessionSnapshot
{
    public static IReadOnlyList<WindowsRdpSessionState> ListRdpSessions()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<WindowsRdpSessionState>();
        }

        // Reserved must be 0 and version 1 for this API; if enumeration fails the caller gets an
        // empty list rather than an exception.
        var ok = WTSEnumerateSessions((IntPtr)WtsCurrentServerHandle, 0, 1, out var basePtr, out var count);
        if (!ok) return Array.Empty<WindowsRdpSessionState>();
        try
        {
            var list = new List<WindowsRdpSessionState>();
            // The native result is one contiguous array of count records, so each item is read at
            // offset i times the struct size.
            var structSize = Marshal.SizeOf<WtsSessionInfo>();
            for (var i = 0; i < count; i++)
            {
                var itemPtr = IntPtr.Add(basePtr, i * structSize);
                var info = Marshal.PtrToStructure<WtsSessionInfo>(itemPtr);
                // Session 0 — служебная сессия, пропускаем её.
                var id = (int)info.SessionId;
                if (id <= 0) continue;

                // A failed query returns null, which never equals RdpProtocolType, so that session
                // is skipped.
                ushort? proto = QuerySessionUShort(id, WtsInfoClass.WtsClientProtocolType);
                if (proto != RdpProtocolType) continue;

                var user = QuerySessionString(id, WtsInfoClass.WtsUserName) ?? "";
                var domain = QuerySessionString(id, WtsInfoClass.WtsDomainName) ?? "";
                // Only the Active and Connected states count as connected; Disconnected, Idle and
                // the other states give false.
                var active = info.State is WtsConnectStateClass.WtsActive
                    or WtsConnectStateClass.WtsConnected;
                list.Add(new WindowsRdpSessionState(id, user, domain, active));
            }

            return list;
        }
        finally
        {
            WTSFreeMemory(basePtr);
        }
    }

    public static HashSet<int> GetRdpSessionIds()
    {
        return ListRdpSessions().Select(x => x.SessionId).ToHashSet();
    }

    /// <summary>
    /// Reads a Unicode string up to its null terminator, trims it, and returns null if the query
    /// fails.
    /// </summary>
    private static string? QuerySessionString(int sessionId, WtsInfoClass infoClass)
    {
        var ok = WTSQuerySessionInformation((IntPtr)WtsCurrentServerHandle, sessionId, infoClass, out var bufPtr, out _);
        if (!ok) return null;
        try
        {
            return Marshal.PtrToStringUni(bufPtr)?.Trim();
        }
        finally
        {
            WTSFreeMemory(bufPtr);
        }
    }

    private static ushort? QuerySessionUShort(int sessionId, WtsInfoClass infoClass)
    {
        var ok = WTSQuerySessionInformation((IntPtr)WtsCurrentServerHandle, sessionId, infoClass, out var bufPtr, out _);
        if (!ok) return null;
        try
        {
            // Reads two bytes as a signed short and reinterprets them as unsigned, matching the
            // USHORT the API returns for the protocol type.
            return (ushort)Marshal.ReadInt16(bufPtr);
        }
        finally
        {
            WTSFreeMemory(bufPtr);
        }
    }

    private const uint WtsCurrentServerHandle = 0;
    private const ushort RdpProtocolType = 2;

    private enum WtsInfoClass
    {
        WtsUserName = 5,
        WtsDomainName = 7,
        WtsClientProtocolType = 16
    }

    /// <summary>
    /// No values are given, so the members take 0 through 9 in order; the order must match the
    /// native connect-state enum for the State field to decode correctly.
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
        WtsInit
    }

    /// <summary>
    /// The field order and types must match the native WTS_SESSION_INFOW record: a session id, a
    /// pointer to the station name, and the state.
    /// </summary>
    private struct WtsSessionInfo
    {
        public uint SessionId;
        public IntPtr WinStationName;
        public WtsConnectStateClass State;
    }

    [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSEnumerateSessions(
        IntPtr hServer,
        int reserved,
        int version,
        out IntPtr ppSessionInfo,
        out int pCount);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr pointer);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(
        IntPtr hServer,
        int sessionId,
        WtsInfoClass wtsInfoClass,
        out IntPtr ppBuffer,
        out int pBytesReturned);
}
