/*
 * Watches Remote Desktop logons opened through the agent and reports any logon whose Windows
 * account breaks the connection's policy. A caller starts a watch with BeginWatch, which records
 * the RDP sessions already present as a baseline, and ends it with EndWatch. Both methods share
 * the _watches map with the background poll loop. On each tick the loop binds each unbound watch
 * to one newly appeared Windows session and compares that session's user and domain with the
 * policy. On a mismatch it logs, asks the notifier to kick the session and drops the watch.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using ZenroTec.Agent.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ZenroTec.Agent.Service;

/// <summary>
/// Enforces local Windows account policy for Remote Desktop sessions on the agent machine.
/// </summary>
internal sealed class AgentRdpIdentityEnforcer : BackgroundService, IAgentRdpIdentityEnforcer
{
    private readonly AgentConnectionRegistry _registry;
    private readonly IAgentConnectionNotifier _notifier;
    private readonly AgentOptions _options;
    private readonly ILogger<AgentRdpIdentityEnforcer> _logger;
    /// <summary>
    /// Keyed by ZenroTec session id. Callers write it through BeginWatch and EndWatch while the
    /// poll loop reads and prunes it, so it needs to be a concurrent map.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, WatchEntry> _watches = new();
    private readonly string _machineName;

    public AgentRdpIdentityEnforcer(
        AgentConnectionRegistry registry,
        IAgentConnectionNotifier notifier,
        IOptions<AgentOptions> options,
        ILogger<AgentRdpIdentityEnforcer> logger)
    {
        _registry = registry;
        _notifier = notifier;
        _options = options.Value;
        _logger = logger;
        _machineName = Environment.MachineName ?? "";
    }

    /// <summary>
    /// Does nothing unless all of these hold: it runs on Windows, enforcement is enabled, the
    /// trimmed connection id is in the registry, and its resolved policy is enforced. Calling it
    /// again for the same session id replaces the old watch, including its baseline and any
    /// binding.
    /// </summary>
    public void BeginWatch(Guid zenroTecSessionId, string connectionId)
    {
        if (!OperatingSystem.IsWindows() || !_options.RdpIdentityEnforcementEnabled)
        {
            return;
        }

        connectionId = (connectionId ?? "").Trim();
        if (connectionId.Length == 0)
        {
            return;
        }

        if (!_registry.TryGetItem(connectionId, out var item) || item is null)
        {
            return;
        }

        var policy = AgentRdpIdentityPolicyResolver.Resolve(item);
        if (!policy.IsEnforced)
        {
            return;
        }

        // The snapshot is taken before the new RDP logon appears. Later sessions that are absent
        // here, or present here with no user name, become candidates for this watch. ToDictionary
        // throws if the snapshot lists one session id twice.
        var baseline = WindowsRdpSessionSnapshot.ListRdpSessions()
            .ToDictionary(x => x.SessionId, x => x.UserName);

        _watches[zenroTecSessionId] = new WatchEntry
        {
            ZenroTecSessionId = zenroTecSessionId,
            ConnectionId = connectionId,
            Policy = policy,
            OpenedUtc = DateTimeOffset.UtcNow,
            BaselineSessionUserNames = baseline
        };

        _logger.LogInformation(
            "RDP identity watch started: zenroTecSessionId={ZenroTecSessionId}, connectionId={ConnectionId}, requiredUser={RequiredUser}, requiredDomain={RequiredDomain}",
            zenroTecSessionId,
            connectionId,
            policy.RequiredUserName ?? "<any>",
            policy.RequiredDomain ?? "<any>");
    }

    /// <summary>
    /// Removing an unknown id is a no-op, so this can be called after the poll loop has already
    /// dropped a violating watch.
    /// </summary>
    public void EndWatch(Guid zenroTecSessionId)
    {
        _watches.TryRemove(zenroTecSessionId, out _);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows() || !_options.RdpIdentityEnforcementEnabled)
        {
            return;
        }

        // Both settings are clamped. A poll setting of 0 becomes 1 second and 45 becomes 30. A
        // grace setting of 5 becomes 10 seconds and 900 becomes 600.
        var poll = TimeSpan.FromSeconds(Math.Clamp(_options.RdpIdentityEnforcementPollIntervalSeconds, 1, 30));
        var gracePeriod = TimeSpan.FromSeconds(Math.Clamp(_options.RdpIdentityEnforcementGraceSeconds, 10, 600));
        using var timer = new PeriodicTimer(poll);

        // When stoppingToken is cancelled, WaitForNextTickAsync throws OperationCanceledException,
        // which ends ExecuteAsync.
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            EvaluateWatches(gracePeriod);
        }
    }

    private void EvaluateWatches(TimeSpan gracePeriod)
    {
        if (_watches.IsEmpty)
        {
            return;
        }

        // All watches share one snapshot per tick, so every binding made in a tick sees the same
        // session list.
        var sessions = WindowsRdpSessionSnapshot.ListRdpSessions();
        // The set starts with sessions bound on earlier ticks and grows as watches bind below, so
        // two watches cannot claim the same Windows session.
        var usedWindowsSessionIds = _watches.Values
            .Where(x => x.BoundWindowsSessionId.HasValue)
            .Select(x => x.BoundWindowsSessionId!.Value)
            .ToHashSet();

        // Watches are taken oldest first, so the earliest watch gets first pick among candidate
        // sessions. Removing entries inside this loop does not disturb it, because OrderBy has
        // already buffered them.
        foreach (var entry in _watches.Values.OrderBy(x => x.OpenedUtc))
        {
            if (entry.ViolationReported)
            {
                continue;
            }

            if (!entry.BoundWindowsSessionId.HasValue)
            {
                var assigned = AgentRdpIdentityWatchCoordinator.TryAssignWindowsSessionId(
                    sessions,
                    entry.BaselineSessionUserNames,
                    usedWindowsSessionIds);
                if (!assigned.HasValue)
                {
                    continue;
                }

                entry.BoundWindowsSessionId = assigned;
                usedWindowsSessionIds.Add(assigned.Value);
                _logger.LogDebug(
                    "RDP identity watch bound windowsSessionId={WindowsSessionId} to zenroTecSessionId={ZenroTecSessionId}",
                    assigned.Value,
                    entry.ZenroTecSessionId);
            }

            // If the bound session is missing from this snapshot, the watch is skipped and checked
            // again on the next tick.
            var session = sessions.FirstOrDefault(x => x.SessionId == entry.BoundWindowsSessionId);
            if (session is null)
            {
                continue;
            }

            // A session with no user name yet gets gracePeriod, counted from when the watch
            // opened. After that it is logged as a warning on every tick but is not kicked.
            if (string.IsNullOrWhiteSpace(session.UserName))
            {
                if (DateTimeOffset.UtcNow - entry.OpenedUtc < gracePeriod)
                {
                    continue;
                }

                _logger.LogWarning(
                    "RDP identity watch: no username after grace period; zenroTecSessionId={ZenroTecSessionId}, connectionId={ConnectionId}",
                    entry.ZenroTecSessionId,
                    entry.ConnectionId);
                continue;
            }

            if (entry.Policy.Matches(session.UserName, session.DomainName, _machineName))
            {
                continue;
            }

            // Marks, logs and requests the kick with reason rdp_identity_violation, then removes
            // the watch, so a watch reports at most one violation.
            entry.ViolationReported = true;
            _logger.LogWarning(
                "RDP identity policy violation: zenroTecSessionId={ZenroTecSessionId}, connectionId={ConnectionId}, expectedUser={ExpectedUser}, expectedDomain={ExpectedDomain}, actualUser={ActualUser}, actualDomain={ActualDomain}",
                entry.ZenroTecSessionId,
                entry.ConnectionId,
                entry.Policy.RequiredUserName ?? "<any>",
                entry.Policy.RequiredDomain ?? "<any>",
                session.UserName,
                string.IsNullOrWhiteSpace(session.DomainName) ? "<empty>" : session.DomainName);

            _notifier.RequestRdpIdentityViolationKick(entry.ZenroTecSessionId, "rdp_identity_violation");
            _watches.TryRemove(entry.ZenroTecSessionId, out _);
        }
    }

    /// <summary>
    /// Holds per-watch state. Only the poll loop sets BoundWindowsSessionId and ViolationReported
    /// after creation.
    /// </summary>
    private sealed class WatchEntry
    {
        public required Guid ZenroTecSessionId { get; init; }
        public required string ConnectionId { get; init; }
        public required AgentRdpIdentityPolicy Policy { get; init; }
        public required DateTimeOffset OpenedUtc { get; init; }
        public required IReadOnlyDictionary<int, string> BaselineSessionUserNames { get; init; }
        public int? BoundWindowsSessionId { get; set; }
        public bool ViolationReported { get; set; }
    }
}
