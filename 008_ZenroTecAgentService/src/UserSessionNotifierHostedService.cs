/*
 * Keeps one Notifier process running in each active or connected Windows session. At startup it
 * kills every Notifier in every session reported by the launcher, so new binaries take effect, and
 * waits 500 ms. It then reconciles right away and every 20 seconds: it starts missing Notifiers,
 * and it kills Notifiers in sessions seen disconnected for at least five minutes. The
 * disconnection times live in a plain Dictionary that is touched only from the ExecuteAsync loop,
 * so it carries state from one tick to the next.
 */
using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent.Service;

internal sealed class UserSessionNotifierHostedService : BackgroundService
{
    private const string NotifierExeName = "ZenroTec.Agent.Notifier.exe";
    private const string NotifierProcessName = "ZenroTec.Agent.Notifier";
    /// <summary>
    /// Also reused as the throttle interval for the missing-executable warning.
    /// </summary>
    private const int DisconnectTimeoutMinutes = 5;

    private readonly ILogger<UserSessionNotifierHostedService> _logger;
    /// <summary>
    /// MinValue makes the first missing-executable check log at once; after that it logs at most
    /// once every five minutes.
    /// </summary>
    private DateTimeOffset _nextWarningUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Maps a session id to the first time it was seen not active or connected, and keeps that time
    /// across ticks.
    /// </summary>
    private readonly Dictionary<int, DateTimeOffset> _disconnectedSinceUtc = new();

    public UserSessionNotifierHostedService(ILogger<UserSessionNotifierHostedService> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Pick up new agent binaries after service restarts.
        await RestartNotifierInUserSessionsAsync(stoppingToken).ConfigureAwait(false);
        await EnsureNotifierInUserSessionsAsync(stoppingToken).ConfigureAwait(false);

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(20));
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            await EnsureNotifierInUserSessionsAsync(stoppingToken).ConfigureAwait(false);
        }
    }

    private async Task RestartNotifierInUserSessionsAsync(CancellationToken cancellationToken)
    {
        var allSessions = WindowsSessionProcessLauncher.GetAllSessionStates()
            .Select(session => session.SessionId)
            .ToHashSet();

        foreach (var sessionId in allSessions)
        {
            KillNotifierInSession(sessionId);
        }

        if (allSessions.Count > 0)
        {
            // The pause gives the killed Notifiers time to go before the first launch pass; it is
            // skipped when there are no sessions.
            await Task.Delay(500, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task EnsureNotifierInUserSessionsAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        var notifierPath = Path.Combine(AppContext.BaseDirectory, NotifierExeName);
        if (!File.Exists(notifierPath))
        {
            if (_nextWarningUtc <= DateTimeOffset.UtcNow)
            {
                _logger.LogWarning("Не найден Notifier: {Path}", notifierPath);
                _nextWarningUtc = DateTimeOffset.UtcNow.AddMinutes(DisconnectTimeoutMinutes);
            }

            return;
        }

        var sessions = WindowsSessionProcessLauncher.GetAllSessionStates();
        if (sessions.Count == 0)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        var connectedSessions = new HashSet<int>();
        foreach (var (sessionId, isActiveOrConnected) in sessions)
        {
            if (isActiveOrConnected)
            {
                connectedSessions.Add(sessionId);
                // When a session reconnects, its disconnection timer is cleared, so a later
                // disconnect starts a fresh five minutes.
                _disconnectedSinceUtc.Remove(sessionId);
            }
            else if (!_disconnectedSinceUtc.ContainsKey(sessionId))
            {
                // Records only the first sighting, so repeated disconnected ticks do not push the
                // deadline back.
                _disconnectedSinceUtc[sessionId] = now;
            }
        }

        // Сессии, которых больше нет в списке, убираем из учёта.
        var observedSessions = sessions.Select(s => s.SessionId).ToHashSet();
        foreach (var staleSession in _disconnectedSinceUtc.Keys.ToArray())
        {
            if (!observedSessions.Contains(staleSession))
            {
                _disconnectedSinceUtc.Remove(staleSession);
            }
        }

        // Example: a session first seen disconnected at time T is skipped on every tick before
        // T+5:00. Its Notifier is killed on the first 20-second tick at or after that, and again
        // on each later tick while it stays disconnected.
        var disconnectedCutoff = now.AddMinutes(-DisconnectTimeoutMinutes);
        foreach (var (sessionId, disconnectedSinceUtc) in _disconnectedSinceUtc)
        {
            if (disconnectedSinceUtc > disconnectedCutoff)
            {
                continue;
            }

            KillNotifierInSession(sessionId);
        }

        // Any Notifier process in a session counts as present, whatever its state.
        var existingNotifierSessions = GetNotifierSessionIds();
        foreach (var sessionId in connectedSessions)
        {
            if (existingNotifierSessions.Contains(sessionId))
            {
                continue;
            }

            if (!WindowsSessionProcessLauncher.TryStartInSession(sessionId, notifierPath, null, _logger, out _, out var error))
            {
                _logger.LogWarning("Не удалось запустить Notifier в сессии {SessionId}: {Error}", sessionId, error ?? "unknown error");
            }

            // Launches into different sessions are spaced 150 ms apart, and the pause also
            // responds to cancellation.
            await Task.Delay(150, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Finds Notifiers by process name and session id, kills each one's process tree and waits up
    /// to 3 s. Errors are swallowed both for each process and for the whole enumeration.
    /// </summary>
    private static void KillNotifierInSession(int sessionId)
    {
        try
        {
            foreach (var process in Process.GetProcessesByName(NotifierProcessName))
            {
                using (process)
                {
                    if (process.SessionId != sessionId)
                    {
                        continue;
                    }

                    try
                    {
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit(3000);
                    }
                    catch
                    {
                        // Процесс уже может закрываться.
                    }
                }
            }
        }
        catch
        {
            // Перечисление процессов здесь не критично для работы агентского сервиса.
        }
    }

    private static HashSet<int> GetNotifierSessionIds()
    {
        var sessionIds = new HashSet<int>();
        try
        {
            foreach (var process in Process.GetProcessesByName(NotifierProcessName))
            {
                using (process)
                {
                    sessionIds.Add(process.SessionId);
                }
            }
        }
        catch
        {
            // Перечисление процессов здесь не критично для работы агентского сервиса.
        }
        return sessionIds;
    }
}
