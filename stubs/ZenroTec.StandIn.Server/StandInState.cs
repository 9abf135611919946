// Stand-in for the maker's relay / portal back end: the in-memory state the relay and the HTTP routes share.
// Everything here comes from what agents and viewers sent (registrations, synced connections, policies,
// redeem attempts); nothing is preset. Viewer tokens are derived from the server's enrollment secret, so an
// agent's token stays the same across its reconnects and server restarts.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using ZenroTec.Protocol;

namespace ZenroTec.StandIn.Server;

public sealed class StandInState(StandInOptions options)
{
    private readonly object _sync = new();
    private readonly Dictionary<string, AgentRecord> _agents = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CodeTarget> _codes = new(StringComparer.Ordinal);

    public StandInOptions Options { get; } = options;

    public CaptureChatHub Chat { get; } = new();

    public ConcurrentDictionary<string, RedeemAttempt> Attempts { get; } = new(StringComparer.Ordinal);

    public ConcurrentDictionary<string, EnrollmentRequest> Enrollments { get; } = new(StringComparer.Ordinal);

    /// <summary>Thumbprints of the device certificates enrollment issued, by device id (an enrolled agent's portal credential).</summary>
    public ConcurrentDictionary<string, string> DeviceCertificates { get; } = new(StringComparer.OrdinalIgnoreCase);

    public ConcurrentDictionary<Guid, RelaySession> Sessions { get; } = new();

    /// <summary>The viewer token the relay issues to an agent (<c>AgentRegistered.token</c>).</summary>
    public string ViewerTokenFor(string agentId) =>
        Base64Url(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Options.EnrollmentSecret), Encoding.UTF8.GetBytes("viewer-token:" + agentId.Trim())));

    public bool IsViewerToken(string agentId, string? token) =>
        !string.IsNullOrWhiteSpace(agentId) && !string.IsNullOrWhiteSpace(token) &&
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(ViewerTokenFor(agentId)), Encoding.UTF8.GetBytes(token.Trim()));

    public bool IsEnrolledAgent(string agentId, string? proof) =>
        AgentEnrollmentProof.VerifyProof(Options.EnrollmentSecret, agentId, proof);

    public AgentRecord Agent(string agentId)
    {
        lock (_sync)
        {
            var id = agentId.Trim();
            if (!_agents.TryGetValue(id, out var record))
                _agents[id] = record = new AgentRecord(id);
            return record;
        }
    }

    public AgentRecord? FindAgent(string agentId)
    {
        lock (_sync)
            return _agents.GetValueOrDefault(agentId.Trim());
    }

    /// <summary>Access code already issued for the target, or a new unique 9-digit one.</summary>
    public string IssueCode(CodeTarget target)
    {
        lock (_sync)
        {
            foreach (var (code, existing) in _codes)
                if (existing == target)
                    return code;
            return IssueNewCodeLocked(target);
        }
    }

    /// <summary>Drops the target's code and issues another (screen code rotation).</summary>
    public string RotateCode(CodeTarget target)
    {
        lock (_sync)
        {
            foreach (var code in _codes.Where(pair => pair.Value == target).Select(pair => pair.Key).ToList())
                _codes.Remove(code);
            return IssueNewCodeLocked(target);
        }
    }

    public void DropCodes(CodeTarget target)
    {
        lock (_sync)
            foreach (var code in _codes.Where(pair => pair.Value == target).Select(pair => pair.Key).ToList())
                _codes.Remove(code);
    }

    public CodeTarget? FindCode(string code)
    {
        lock (_sync)
            return _codes.TryGetValue(code, out var target) ? target : null;
    }

    public string? FindCodeOf(CodeTarget target)
    {
        lock (_sync)
            return _codes.FirstOrDefault(pair => pair.Value == target).Key;
    }

    /// <summary>The plan limits the portal answers: the free plan unless a test set another for this agent.</summary>
    public AgentEntitlement EntitlementFor(string agentId)
    {
        var record = FindAgent(agentId);
        if (record?.EntitlementOverride is { } set)
        {
            return new AgentEntitlement
            {
                IsAccountBound = record.BoundAccount is not null,
                MaxDevices = set.MaxDevices,
                MaxConcurrentSessions = set.MaxConcurrentSessions,
                MaxSessionDurationMinutes = set.MaxSessionDurationMinutes,
                Version = set.Version,
                TtlSeconds = set.TtlSeconds,
                AgentId = agentId.Trim(),
                ScopeId = set.ScopeId,
                Plan = set.Plan,
            };
        }

        return new AgentEntitlement
        {
            IsAccountBound = record?.BoundAccount is not null,
            AgentId = agentId.Trim(),
            ScopeId = record?.BoundAccount ?? "",
            Plan = PlanCodes.Free,
        };
    }

    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string RandomDigits(int count) =>
        string.Concat(Enumerable.Range(0, count).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))));

    private string IssueNewCodeLocked(CodeTarget target)
    {
        string code;
        do
            code = RandomDigits(9);
        while (_codes.ContainsKey(code) || code[0] == '0');
        _codes[code] = target;
        return code;
    }
}

/// <summary>What an access code opens: one synced connection, or the agent's screen view (<see cref="IsScreenCode"/>).</summary>
public sealed record CodeTarget(string AgentId, string ConnectionId, bool IsScreenCode);

public sealed class AgentRecord(string agentId)
{
    public string AgentId { get; } = agentId;

    /// <summary>Current relay control connection; null while the agent is offline.</summary>
    public RelayAgentLink? Link { get; set; }

    public DateTimeOffset? OfflineSinceUtc { get; set; }

    /// <summary>Machine name from the agent's last registration.</summary>
    public string? MachineName { get; set; }

    /// <summary>Connections from the last connection sync, by id; earlier ids missing from it are revoked.</summary>
    public Dictionary<string, AgentConnectionSyncItem> Connections { get; } = new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> RevokedConnections { get; } = new(StringComparer.OrdinalIgnoreCase);

    public AgentScreenViewPolicyDto? ScreenViewPolicy { get; set; }

    /// <summary>Account the agent was bound to through the bind-code sign-in stand-in.</summary>
    public string? BoundAccount { get; set; }

    public AgentEntitlement? EntitlementOverride { get; set; }

    public object Sync { get; } = new();
}

public sealed class RelayAgentLink(string agentId, Stream stream, AgentRegisterPayload registration)
{
    public string AgentId { get; } = agentId;
    public Stream Stream { get; } = stream;
    public SemaphoreSlim WriteLock { get; } = new(1, 1);
    public AgentRegisterPayload Registration { get; } = registration;
    public DateTimeOffset LastSeenUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>The agent's LAN endpoints from its registration (<c>localAddresses</c> × <c>directConnectPort</c>).</summary>
    public DirectEndpointCandidate[] DirectEndpoints(string? hostOverride = null)
    {
        var settings = Registration.Client?.Settings;
        if (settings?.DirectConnectPort is not (> 0 and < 65536) || settings.LocalAddresses is null)
            return [];
        return settings.LocalAddresses
            .Where(address => !string.IsNullOrWhiteSpace(address))
            .Select(address => string.IsNullOrWhiteSpace(hostOverride) ? address.Trim() : hostOverride)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(host => new DirectEndpointCandidate { Host = host, Port = settings.DirectConnectPort.Value })
            .ToArray();
    }
}

/// <summary>One relayed session: the viewer's own connection and the agent's shared control connection.</summary>
public sealed class RelaySession(Guid id, RelayAgentLink agent, Stream viewerStream, string launchMode)
{
    public Guid Id { get; } = id;
    public RelayAgentLink Agent { get; } = agent;
    public Stream ViewerStream { get; } = viewerStream;
    public SemaphoreSlim ViewerWriteLock { get; } = new(1, 1);
    public string LaunchMode { get; } = launchMode;

    /// <summary>Completed by the agent's answer to OpenSession: its SessionOpened payload, or an error.</summary>
    public TaskCompletionSource<(SessionOpenedPayload? Opened, ErrorPayload? Error)> Opened { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Completed once the viewer has its SessionOpened (or the open failed); the agent's frames wait for it.</summary>
    public TaskCompletionSource ViewerOpened { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Cancelled when either side ends the session.</summary>
    public CancellationTokenSource Ended { get; } = new();
}

/// <summary>A viewer's redeem of an access code while the agent's screen-view policy is being satisfied.</summary>
public sealed class RedeemAttempt
{
    public string AttemptId { get; init; } = "";
    public string AccessCode { get; init; } = "";
    public CodeTarget Target { get; init; } = null!;
    public string ViewerMachineName { get; set; } = "";
    public string ViewerUserName { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ExpiresUtc { get; set; }
    public bool PasswordPassed { get; set; }
    public int PasswordFailures { get; set; }
    public bool PinPassed { get; set; }
    public int PinFailures { get; set; }

    /// <summary><see cref="ScreenViewAuthStates"/>: pending_input, pending_approval, granted, rejected, expired.</summary>
    public string State { get; set; } = ScreenViewAuthStates.PendingInput;

    public string ResolvedBy { get; set; } = "";
    public string GrantToken { get; set; } = "";
    public DateTimeOffset GrantExpiresUtc { get; set; }
}

public sealed class EnrollmentRequest
{
    public string RequestId { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string SigningRequestPem { get; init; } = "";
    public string ApprovalCode { get; init; } = "";
    public DateTimeOffset ExpiresUtc { get; init; }
    public bool Redeemed { get; set; }
}
