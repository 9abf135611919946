/*
 * Chooses, for one watch, the Windows session that appeared since its baseline. A candidate must
 * be active or connected, either new or newly holding a user name, and not already bound to
 * another watch; the highest session id among candidates wins.
 */
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent.Service;

/// <summary>
/// Picks which new Windows session belongs to a ZenroTec RDP session.
/// </summary>
internal static class AgentRdpIdentityWatchCoordinator
{
    internal static int? TryAssignWindowsSessionId(
        IReadOnlyList<WindowsRdpSessionState> currentSessions,
        IReadOnlyDictionary<int, string> baselineSessionUserNames,
        IReadOnlyCollection<int> alreadyBoundSessionIds)
    {
        // Example: take baseline {1: userA, 2: blank} and active sessions 1 userA, 2 userB, 3
        // blank. Session 2 qualifies because it gained a name, and session 3 because it is new.
        // Session 3 is returned. The method returns null when nothing qualifies.
        return currentSessions
            .Where(x => x.IsActiveOrConnected)
            .Where(x => IsSessionCandidate(x, baselineSessionUserNames))
            .Where(x => !alreadyBoundSessionIds.Contains(x.SessionId))
            .OrderByDescending(x => x.SessionId)
            .Select(x => (int?)x.SessionId)
            .FirstOrDefault();
    }

    private static bool IsSessionCandidate(
        WindowsRdpSessionState session,
        IReadOnlyDictionary<int, string> baselineSessionUserNames)
    {
        // An id absent from the baseline is a new logon and qualifies even if it has no user name
        // yet.
        if (!baselineSessionUserNames.TryGetValue(session.SessionId, out var baselineUserName))
        {
            return true;
        }

        return string.IsNullOrWhiteSpace(baselineUserName) && !string.IsNullOrWhiteSpace(session.UserName);
    }
}
