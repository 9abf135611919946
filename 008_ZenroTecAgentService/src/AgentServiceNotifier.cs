using System.Collections.Concurrent;
using ZenroTec.Agent.Control;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Security;

namespace ZenroTec.Agent.Service;

/// <summary>
/// The Windows service's side of the agent host: relay registration state, the connection
/// registry, live sessions and kick requests, plus what the tray and the agent app are shown
/// (account binding, screen access code, pending screen-view approvals). No Windows-only types,
/// so the control pipe's request handling can be tested with it.
/// </summary>
internal sealed class AgentServiceNotifier : IAgentConnectionNotifier, IAgentTelemetryProvider
{
    private readonly AgentConnectionRegistry _registry;
    private readonly Func<string> _getAgentId;
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _sessionKickSources = new();
    private readonly ConcurrentDictionary<Guid, ActiveAgentSessionDto> _activeSessions = new();
    private readonly ConcurrentQueue<Guid> _kickQueue = new();
    private readonly SemaphoreSlim _kickSignal = new(0);
    private readonly object _sync = new();
    private string? _viewerToken;
    private string _statusTitle = "Подключаемся…";
    private string _statusText = "Пожалуйста, подождите…";
    private bool _isBoundToAccount;
    private string _boundAccountPlan = "";
    private string _boundAccountStatus = "";
    private List<PendingScreenViewApprovalDto> _pendingScreenViewApprovals = [];
    private string _screenAccessCode = "";
    private string _screenAccessCodeStatus = "Код просмотра экрана ещё не получен.";
    private bool _isScreenAccessCodeAvailable;

    public AgentServiceNotifier(AgentConnectionRegistry registry, Func<string> getAgentId, AgentAccountBindingState? binding)
    {
        _registry = registry;
        _getAgentId = getAgentId;
        if (binding?.IsAccountBound == true)
        {
            _isBoundToAccount = true;
            _boundAccountPlan = binding.AccountPlan;
            _boundAccountStatus = binding.AccountStatusText;
        }
    }

    public AgentConnectionRegistry Registry => _registry;

    public void SetRegistered(string viewerToken)
    {
        lock (_sync)
        {
            _viewerToken = viewerToken;
            _statusTitle = "Подключено";
            _statusText = "Готово. Можно создать код подключения.";
        }
    }

    public void SetDisconnected()
    {
        lock (_sync)
        {
            _viewerToken = null;
            _statusTitle = "Подключаемся…";
            _statusText = "Подключение к relay не установлено.";
        }
    }

    /// <summary>Clearing the token makes the next status report IsConnected false.</summary>
    public void SetRuntimeError(string message)
    {
        lock (_sync)
        {
            _viewerToken = null;
            _statusTitle = "Ошибка";
            _statusText = message;
        }
    }

    public bool IsConnectionAllowed(string connectionId) => _registry.IsAllowed(connectionId);

    public AgentConnectionAccessState GetConnectionAccessState(string connectionId) => _registry.GetAccessState(connectionId);

    /// <summary>Best effort: a failure leaves provisioning for the next call.</summary>
    public void EnsureAccountCloudConnectionRegistered()
    {
        try
        {
            AccountCloudConnectionProvisioner.EnsureProvisioned(_registry, _getAgentId());
        }
        catch
        {
        }
    }

    public void SessionOpened(Guid sessionId, string connectionId, string remoteMachineName = "", string remoteUserName = "", int captureTargetWindowsSessionId = 0)
    {
        _activeSessions[sessionId] = new ActiveAgentSessionDto
        {
            SessionId = sessionId,
            ConnectionId = connectionId,
            RemoteMachineName = remoteMachineName,
            RemoteUserName = remoteUserName,
            CaptureTargetWindowsSessionId = captureTargetWindowsSessionId,
            OpenedUtc = DateTimeOffset.UtcNow
        };
    }

    public void SessionHeartbeat(Guid sessionId)
    {
    }

    public void SessionClosed(Guid sessionId) => _activeSessions.TryRemove(sessionId, out _);

    public int GetActiveSessionCount() => _activeSessions.Count;

    public bool TryDequeueKick(out Guid sessionId) => _kickQueue.TryDequeue(out sessionId);

    public ValueTask WaitForKickAsync(CancellationToken cancellationToken)
    {
        return _kickQueue.IsEmpty
            ? new ValueTask(_kickSignal.WaitAsync(cancellationToken))
            : ValueTask.CompletedTask;
    }

    public void RegisterSessionKickCancellation(Guid sessionId, CancellationTokenSource cancellation)
        => _sessionKickSources[sessionId] = cancellation;

    public void UnregisterSessionKickCancellation(Guid sessionId)
    {
        if (_sessionKickSources.TryRemove(sessionId, out var existing))
        {
            existing.Dispose();
        }
    }

    public void RequestRdpIdentityViolationKick(Guid sessionId, string reasonCode) => Kick(sessionId);

    /// <summary>False only for an id that is not a GUID; a queued kick also reports true.</summary>
    public bool TryKick(string? sessionId)
    {
        var text = sessionId?.Trim() ?? "";
        if (!Guid.TryParse(text, out var parsed))
        {
            return false;
        }

        Kick(parsed);
        return true;
    }

    private void Kick(Guid sessionId)
    {
        // A session whose handler registered a cancellation is ended directly; otherwise the id
        // waits in the queue for the relay loop.
        if (_sessionKickSources.TryGetValue(sessionId, out var cancellation))
        {
            try { cancellation.Cancel(); } catch (ObjectDisposedException) { }
            return;
        }

        _kickQueue.Enqueue(sessionId);
        _kickSignal.Release();
    }

    public AgentConnectionTelemetry? GetConnectionTelemetry()
    {
        var (total, active) = _registry.GetConnectionFileCounts();
        return new AgentConnectionTelemetry(total, active);
    }

    public void SetAccountBindingState(bool isBound, string plan, string status)
    {
        lock (_sync)
        {
            _isBoundToAccount = isBound;
            _boundAccountPlan = isBound ? plan?.Trim() ?? "" : "";
            _boundAccountStatus = isBound ? status?.Trim() ?? "" : "";
        }
    }

    public void SetPendingScreenViewApprovals(IEnumerable<PendingScreenViewApprovalDto>? pending)
    {
        lock (_sync)
        {
            _pendingScreenViewApprovals = pending?.ToList() ?? [];
        }
    }

    public void SetScreenAccessCode(string accessCode, bool available, string status)
    {
        lock (_sync)
        {
            _screenAccessCode = accessCode?.Trim() ?? "";
            _isScreenAccessCodeAvailable = available && _screenAccessCode.Length > 0;
            _screenAccessCodeStatus = status?.Trim() ?? "";
        }
    }

    public AgentServiceStatusDto GetStatus(AgentOptions options, IAgentPlatformServices platform)
    {
        AgentServiceStatusDto status;
        lock (_sync)
        {
            status = new AgentServiceStatusDto
            {
                IsRunning = true,
                IsConnected = !string.IsNullOrWhiteSpace(_viewerToken),
                ViewerToken = _viewerToken,
                StatusTitle = _statusTitle,
                StatusText = _statusText,
                IsBoundToAccount = _isBoundToAccount,
                BoundAccountPlan = _boundAccountPlan,
                BoundAccountStatus = _boundAccountStatus,
                ScreenAccessCode = _screenAccessCode,
                IsScreenAccessCodeAvailable = _isScreenAccessCodeAvailable,
                ScreenAccessCodeStatus = _screenAccessCodeStatus,
                PendingScreenViewApprovals = _pendingScreenViewApprovals.ToList()
            };
        }

        status.ReconnectMinMs = options.ReconnectMinMs;
        status.ReconnectMaxMs = options.ReconnectMaxMs;
        status.ConnectionFiles = _registry.Snapshot().OrderByDescending(x => x.CreatedUtc).ToList();
        status.ActiveSessions = _activeSessions.Values.OrderByDescending(x => x.OpenedUtc).ToList();
        // Secrets stay in the service: the policy goes out without password hash and PIN secret.
        var policy = options.ScreenViewSecurityPolicy;
        status.ScreenViewSecurityPolicy = new ScreenViewSecurityPolicy
        {
            RequiredFlags = policy.RequiredFlags,
            ApprovalTimeoutSeconds = policy.ApprovalTimeoutSeconds,
            AllowedPortalUsersRaw = policy.AllowedPortalUsersRaw,
            PinDigits = policy.PinDigits,
            PinPeriodSeconds = policy.PinPeriodSeconds
        };

        if (platform.GetRemoteDesktopEnabled(options) == false)
        {
            status.StatusText = $"{status.StatusText} RDP endpoint не отвечает на {platform.GetRdpHost(options)}:{platform.GetRdpPort(options)}.".Trim();
        }

        var hasPin = policy.Factors.HasFlag(ScreenViewSecurityFactors.PinCode) && !string.IsNullOrWhiteSpace(policy.PinSecret);
        var now = DateTimeOffset.UtcNow;
        status.IsScreenViewPinAvailable = hasPin;
        status.CurrentScreenViewPin = hasPin ? ScreenViewPinCode.Compute(policy.PinSecret, now, policy.PinDigits, policy.PinPeriodSeconds) : "";
        status.CurrentScreenViewPinExpiresUtc = hasPin ? ScreenViewPinCode.GetSlotExpiresUtc(now, policy.PinPeriodSeconds) : null;
        return status;
    }
}
