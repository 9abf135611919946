/*
 * Keeps the Linux agent's in-memory connection state and turns it into status snapshots. It guards
 * the on-disk viewer token with libc `statx`, `open` and `fchmod` checks on its directory chain
 * and its file, and writes new tokens through a temporary file. Session kicks go one of two ways:
 * a registered cancellation source is cancelled directly, and any other session id is queued, with
 * a semaphore to wake a consumer. Fields under `_sync` are written by setter methods and copied
 * out in one locked block by `GetStatus`. The constructor checks token storage before it builds
 * the connection registry, and it throws if that check fails.
 */
using ZenroTec.Protocol;
using ZenroTec.Protocol.Security;
using ZenroTec.Agent.Control;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Text;

namespace ZenroTec.Agent.Linux;

internal sealed class LinuxAgentNotifier : IAgentConnectionNotifier, IAgentTelemetryProvider
{
    private readonly AgentConnectionRegistry _registry;
    private readonly IAgentPathLayout _layout;
    private readonly ILogger<LinuxAgentNotifier> _logger;
    /// <summary>
    /// Per-session cancellation sources registered by the session owner; a kick cancels the source
    /// found here instead of queueing the id.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _sessionKickSources = new();
    private readonly ConcurrentDictionary<Guid, ActiveSessionState> _activeSessions = new();
    /// <summary>
    /// The queue and the semaphore work as a pair: each enqueue is followed by one `Release`, so
    /// the semaphore count tracks how many ids were queued.
    /// </summary>
    private readonly ConcurrentQueue<Guid> _kickQueue = new();
    private readonly SemaphoreSlim _kickSignal = new(0);
    /// <summary>
    /// Guards the status, account, approval and screen-code fields below; the concurrent
    /// dictionaries and the kick queue are not under this lock.
    /// </summary>
    private readonly object _sync = new();
    private string? _viewerToken;
    private string _statusTitle = "Подключаемся…";
    private string _statusText = "Пожалуйста, подождите…";
    private bool _isBoundToAccount;
    private string _boundAccountPlan = "";
    private string _boundAccountStatus = "";
    private List<PendingScreenViewApprovalDto> _pendingScreenViewApprovals = new();
    private string _screenAccessCode = "";
    private string _screenAccessCodeStatus = "Код просмотра экрана ещё не получен.";
    private bool _isScreenAccessCodeAvailable;

    /// <summary>
    /// Fixed 256-byte buffer for the `statx` result; only the fields read by the checks are mapped,
    /// at their explicit byte offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 256)]
    private struct TokenStatus
    {
        [FieldOffset(0)] public uint Mask;
        [FieldOffset(16)] public uint LinkCount;
        [FieldOffset(20)] public uint Uid;
        [FieldOffset(28)] public ushort Mode;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int statx(int fd, string path, int flags, uint mask, out TokenStatus status);

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int fchmod(int fd, uint mode);

    public LinuxAgentNotifier(
        IAgentPathLayout layout,
        ILogger<AgentConnectionRegistry>? registryLogger = null,
        ILogger<LinuxAgentNotifier>? logger = null)
    {
        _layout = layout;
        _logger = logger ?? NullLogger<LinuxAgentNotifier>.Instance;
        // The existing token is checked before the registry is created, so a failed check stops
        // construction; the caught exception is replaced by a generic `IOException` after logging.
        try { SecureExistingViewerToken(); } catch { _logger.LogError("Unable to secure existing Linux viewer token storage; check root ownership, directory permissions and available disk space."); throw new IOException("Unable to secure Linux viewer token storage."); }
        _registry = new AgentConnectionRegistry(layout.GetConnectionRegistryPath(), registryLogger ?? NullLogger<AgentConnectionRegistry>.Instance);

        var binding = AgentOptionsStore.TryLoadAccountBinding(layout);
        if (binding?.IsAccountBound == true)
        {
            _isBoundToAccount = true;
            _boundAccountPlan = binding.AccountPlan;
            _boundAccountStatus = binding.AccountStatusText;
        }

        // A saved screen access code is loaded last; any failure there leaves the default "not
        // received" status.
        TryLoadScreenAccessCode();
    }

    public void SetRegistered(string viewerToken)
    {
        lock (_sync)
        {
            // The token is written to disk before the fields change, so `GetViewerToken` and
            // `GetStatus` only see a token once persistence succeeded; on failure the state
            // switches to the error text and the call throws.
            try { PersistViewerToken(viewerToken); _viewerToken = viewerToken; _statusTitle = "Подключено"; _statusText = "Готово. Можно создать код подключения."; }
            catch { _viewerToken = null; _statusTitle = "Ошибка"; _statusText = "Не удалось безопасно сохранить токен подключения."; _logger.LogError("Linux viewer token persistence failed; registration was not published. Check root ownership, directory permissions and available disk space."); throw new IOException("Unable to securely persist Linux viewer token; registration was not published."); }
        }
    }
    /// <summary>
    /// Returns the normalized state root after checking that the token path sits directly in it and
    /// that every ancestor, then the root itself, passes `ValidateRootDirectory`.
    /// </summary>
    private string ValidateTokenDirectory()
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("Linux token persistence requires Linux.");
        var target = Path.GetFullPath(_layout.GetStateRoot());
        // Both sides are normalized with `GetFullPath`, so only a token file whose parent is
        // exactly the state root is accepted, not one in a subdirectory.
        if (Path.GetDirectoryName(Path.GetFullPath(_layout.GetViewerTokenPath())) != target) throw new IOException("Viewer token must reside in the state directory.");
        var trusted = new Stack<string>();
        // Walks parent directories upward and pushes each one; a `Stack` enumerates last-pushed
        // first, so `/` is checked before deeper levels. For `/var/lib/agent` the pushes are
        // `/var/lib`, `/var`, `/`, and the checks run `/`, `/var`, `/var/lib`.
        for (var directory = Path.GetDirectoryName(target); directory is not null; directory = Path.GetDirectoryName(directory)) trusted.Push(directory);
        foreach (var directory in trusted) ValidateRootDirectory(directory);
        // Every ancestor was already required to exist, so this creates at most the last
        // directory; the mode applies only on creation, which is why the target is checked again
        // afterwards.
        Directory.CreateDirectory(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        ValidateRootDirectory(target);
        return target;
    }
    /// <summary>
    /// `statx` request mask and the bits that must come back set in `Mask` before the returned
    /// fields are used.
    /// </summary>
    const uint TokenStatxBasicStats = 2047U, TokenStatxRequiredMask = 15U;
    /// <summary>
    /// Throws unless the masked file type equals 16384, the owner uid is 0 and no bit of 0x12 is
    /// set in the mode.
    /// </summary>
    private static void ValidateRootDirectory(string path) { var status = ReadTokenStatus(-100, path, 256); if ((status.Mode & 61440) != 16384 || status.Uid != 0 || (status.Mode & 0x12) != 0) throw new IOException("Token directory must be root-owned and not writable by other users."); }
    private void SecureExistingViewerToken()
    {
        ValidateTokenDirectory();
        var path = _layout.GetViewerTokenPath();
        // A failed path lookup with last error 2 returns with nothing to check; any other failure
        // throws.
        if (statx(-100, path, 256, TokenStatxBasicStats, out _) != 0)
        {
            if (Marshal.GetLastPInvokeError() == 2)
                return;
            throw new IOException("Unable to inspect existing token.");
        }
        int O_NOFOLLOW;
        // The `O_NOFOLLOW` value differs between architectures, so it is picked per process
        // architecture; for example X64 gives 131072 and Arm64 gives 32768, and any other
        // architecture throws.
        switch (RuntimeInformation.ProcessArchitecture)
        {
            case Architecture.X64:
                O_NOFOLLOW = 131072;
                break;
            case Architecture.Arm64:
                O_NOFOLLOW = 32768;
                break;
            default:
                throw new PlatformNotSupportedException();
        }

        // The descriptor is wrapped in a `SafeFileHandle` right after the check so it is closed on
        // every exit path, including the throw below.
        int fd = open(path, O_NOFOLLOW | 2048 | 524288);
        if (fd < 0)
            throw new IOException("Unable to open existing token securely.");
        using SafeFileHandle handle = new SafeFileHandle(fd, ownsHandle: true);
        // Metadata is read through the open descriptor with an empty path, so the checks apply to
        // the file that was opened rather than to a second lookup of the path.
        TokenStatus token = ReadTokenStatus(fd, "", 4096);
        // The `||` chain short-circuits, so `fchmod` to 384 runs only after the type, uid-0 and
        // single-link checks pass; a failed `fchmod` throws like the other checks.
        if ((token.Mode & 61440) != 32768 || token.Uid != 0 || token.LinkCount != 1 || fchmod(fd, 384U) != 0)
            throw new IOException("Existing token is not a private root-owned regular file.");
    }
    /// <summary>
    /// Checks the directory and any existing token, writes the token to a fresh temp file in that
    /// directory, forces it to disk, and moves it over the token path.
    /// </summary>
    private void PersistViewerToken(string token)
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("Linux token persistence requires Linux.");
        var tokenDirectory = ValidateTokenDirectory();
        SecureExistingViewerToken();

        // A random name plus `FileMode.CreateNew` means an existing file at that path makes the
        // open fail instead of being reused.
        var tempPath = Path.Combine(tokenDirectory, $".viewer-token-{Guid.NewGuid():N}.tmp");
        var tempCreated = false;
        try
        {
            using (var stream = new FileStream(tempPath, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            }))
            {
                // Set only once the stream exists, so the cleanup below never deletes a file this
                // call did not create.
                tempCreated = true;
                stream.Write(Encoding.UTF8.GetBytes(token));
                stream.Flush(flushToDisk: true);
            }

            // After a successful move the temp path is gone, and `File.Delete` on a missing file
            // does not throw, so the cleanup is harmless on success and removes the temp file when
            // writing or moving fails.
            File.Move(tempPath, _layout.GetViewerTokenPath(), overwrite: true);
        }
        finally { if (tempCreated) File.Delete(tempPath); }
    }
    private static TokenStatus ReadTokenStatus(int fd, string path, int flags)
    {
        // A zero return is not enough: fields whose bits are absent from `Mask` were not filled,
        // so any missing required bit also throws.
        if (statx(fd, path, flags, TokenStatxBasicStats, out var status) != 0 || (status.Mask & TokenStatxRequiredMask) != TokenStatxRequiredMask) throw new IOException("Unable to validate token storage metadata.");
        return status;
    }

    /// <summary>
    /// Clearing the token makes `GetStatus` report `IsConnected` as false until `SetRegistered`
    /// runs again.
    /// </summary>
    public void SetDisconnected()
    {
        lock (_sync)
        {
            _viewerToken = null;
            _statusTitle = "Подключаемся…";
            _statusText = "Подключение к relay не установлено.";
        }
    }

    public bool IsConnectionAllowed(string connectionId)
    {
        return _registry.IsAllowed(connectionId);
    }

    public AgentConnectionAccessState GetConnectionAccessState(string connectionId)
    {
        return _registry.GetAccessState(connectionId);
    }

    /// <summary>
    /// Best-effort: any failure while reading the agent id or provisioning is swallowed, and the
    /// call never throws.
    /// </summary>
    public void EnsureAccountCloudConnectionRegistered()
    {
        try
        {
            var agentId = LinuxPlatformServices.Instance.GetAgentId();
            AccountCloudConnectionProvisioner.EnsureProvisioned(_registry, agentId);
        }
        catch
        {
        }
    }

    public void SessionOpened(Guid sessionId, string connectionId, string remoteMachineName = "", string remoteUserName = "", int captureTargetWindowsSessionId = 0)
    {
        // Indexer assignment, so opening the same session id again replaces the earlier entry and
        // resets its open time.
        _activeSessions[sessionId] = new ActiveSessionState
        {
            SessionId = sessionId,
            ConnectionId = connectionId,
            RemoteMachineName = remoteMachineName,
            RemoteUserName = remoteUserName,
            OpenedUtc = DateTimeOffset.UtcNow
        };
    }

    public void SessionHeartbeat(Guid sessionId)
    {
        // Heartbeats for ids that were never opened, or were already closed, are ignored.
        if (_activeSessions.TryGetValue(sessionId, out var s))
        {
            s.LastHeartbeatUtc = DateTimeOffset.UtcNow;
        }
    }

    public void SessionClosed(Guid sessionId)
    {
        _activeSessions.TryRemove(sessionId, out _);
    }

    public int GetActiveSessionCount()
    {
        return _activeSessions.Count;
    }

    public bool TryDequeueKick(out Guid sessionId)
    {
        return _kickQueue.TryDequeue(out sessionId);
    }

    /// <summary>
    /// Returns at once if ids are already queued; otherwise it waits for the next `Release`. A
    /// consumer is expected to await this, then drain with `TryDequeueKick`.
    /// </summary>
    public ValueTask WaitForKickAsync(CancellationToken cancellationToken)
    {
        if (!_kickQueue.IsEmpty)
            return ValueTask.CompletedTask;
        return new ValueTask(_kickSignal.WaitAsync(cancellationToken));
    }

    public void RegisterSessionKickCancellation(Guid sessionId, CancellationTokenSource cancellation)
    {
        _sessionKickSources[sessionId] = cancellation;
    }

    /// <summary>
    /// Removing the source here also disposes it, so a source handed to
    /// `RegisterSessionKickCancellation` is disposed by this method.
    /// </summary>
    public void UnregisterSessionKickCancellation(Guid sessionId)
    {
        if (_sessionKickSources.TryRemove(sessionId, out var existing))
            existing.Dispose();
    }

    /// <summary>
    /// A registered session is cancelled directly and not queued; errors from `Cancel` are ignored.
    /// Unregistered ids go to the queue and wake a waiter.
    /// </summary>
    public void RequestRdpIdentityViolationKick(Guid sessionId, string reasonCode)
    {
        if (_sessionKickSources.TryGetValue(sessionId, out var cancellation))
        {
            try { cancellation.Cancel(); } catch { }
            return;
        }

        _kickQueue.Enqueue(sessionId);
        try { _kickSignal.Release(); } catch { }
    }

    /// <summary>
    /// Returns false only when the id cannot be parsed; any parsed id returns true, either by
    /// cancelling its source or by being queued, even if no such session exists.
    /// </summary>
    public Task<bool> TryKickAsync(string sessionId)
    {
        if (!TryParseSessionGuid(sessionId, out var parsed))
            return Task.FromResult(false);

        if (_sessionKickSources.TryGetValue(parsed, out var cancellation))
        {
            try
            {
                cancellation.Cancel();
            }
            catch
            {
            }

            return Task.FromResult(true);
        }

        _kickQueue.Enqueue(parsed);
        try
        {
            _kickSignal.Release();
        }
        catch
        {
        }

        return Task.FromResult(true);
    }

    public AgentConnectionTelemetry? GetConnectionTelemetry()
    {
        // Total counts every registry entry; active counts entries whose `RevokedUtc` is blank.
        var files = _registry.Snapshot();
        return new AgentConnectionTelemetry(
            TotalFiles: files.Count,
            ActiveFiles: files.Count(x => string.IsNullOrWhiteSpace(x.RevokedUtc)));
    }

    public string? GetViewerToken()
    {
        lock (_sync)
        {
            return _viewerToken;
        }
    }

    public AgentConnectionRegistry Registry => _registry;

    public void SetAccountBindingState(bool isBound, string plan, string status)
    {
        lock (_sync)
        {
            _isBoundToAccount = isBound;
            // When unbound, the plan and status are cleared whatever arguments were passed; when
            // bound, null becomes empty and values are trimmed.
            _boundAccountPlan = isBound ? (plan?.Trim() ?? "") : "";
            _boundAccountStatus = isBound ? (status?.Trim() ?? "") : "";
        }
    }

    public void SetPendingScreenViewApprovals(IEnumerable<PendingScreenViewApprovalDto>? pending)
    {
        lock (_sync)
        {
            // Items are cloned so later changes by the caller don't reach the stored list; null
            // stores an empty list.
            _pendingScreenViewApprovals = pending?.Select(ClonePendingApproval).ToList() ?? new List<PendingScreenViewApprovalDto>();
        }
    }

    public void SetScreenAccessCode(string accessCode, bool available, string status)
    {
        lock (_sync)
        {
            _screenAccessCode = accessCode?.Trim() ?? "";
            // Availability needs both the flag and a non-blank code after trimming; for example
            // `("  ", true, "x")` stores an empty code with availability false.
            _isScreenAccessCodeAvailable = available && !string.IsNullOrWhiteSpace(_screenAccessCode);
            _screenAccessCodeStatus = status?.Trim() ?? "";
        }
    }

    /// <summary>
    /// Writes only the file; the in-memory code is set separately through `SetScreenAccessCode`.
    /// Any I/O error, or a null argument failing on `Trim`, is swallowed.
    /// </summary>
    public void SaveScreenAccessCode(string accessCode)
    {
        var path = GetScreenAccessCodePath();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? _layout.GetStateRoot());
            File.WriteAllText(path, accessCode.Trim());
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch { }
    }

    /// <summary>
    /// Memory is cleared under the lock and the file is deleted outside it;
    /// `_screenAccessCodeStatus` keeps its previous text.
    /// </summary>
    public void ClearScreenAccessCode()
    {
        lock (_sync)
        {
            _screenAccessCode = "";
            _isScreenAccessCodeAvailable = false;
        }

        try
        {
            var p = GetScreenAccessCodePath();
            if (File.Exists(p)) File.Delete(p);
        }
        catch { }
    }

    public AgentServiceStatusDto GetStatus(AgentOptions options, IAgentPlatformServices platform)
    {
        string? viewerToken;
        bool hasToken;
        string title;
        string text;
        bool isBound;
        string plan;
        string bindStatus;
        List<PendingScreenViewApprovalDto> pendingScreenView;
        string screenCode;
        bool screenCodeAvailable;
        string screenCodeHint;

        // All locked fields are copied in one block so the snapshot is consistent; the registry,
        // sessions and platform calls run after the lock is released.
        lock (_sync)
        {
            viewerToken = _viewerToken;
            hasToken = !string.IsNullOrWhiteSpace(_viewerToken);
            title = _statusTitle;
            text = _statusText;
            isBound = _isBoundToAccount;
            plan = _boundAccountPlan;
            bindStatus = _boundAccountStatus;
            pendingScreenView = _pendingScreenViewApprovals.Select(ClonePendingApproval).ToList();
            screenCode = _screenAccessCode;
            screenCodeAvailable = _isScreenAccessCodeAvailable;
            screenCodeHint = _screenAccessCodeStatus;
        }

        var rdpEnabled = platform.GetRemoteDesktopEnabled(options);

        // The policy copy leaves the password hash, salt, iterations and PIN secret empty or zero;
        // the PIN itself is added later from the full options policy.
        var status = new AgentServiceStatusDto
        {
            IsRunning = true,
            IsConnected = hasToken,
            ScreenViewSecurityPolicy = new ScreenViewSecurityPolicy
            {
                RequiredFlags = options.ScreenViewSecurityPolicy.RequiredFlags,
                ApprovalTimeoutSeconds = options.ScreenViewSecurityPolicy.ApprovalTimeoutSeconds,
                PasswordHash = "",
                PasswordSalt = "",
                PasswordIterations = 0,
                AllowedPortalUsersRaw = options.ScreenViewSecurityPolicy.AllowedPortalUsersRaw,
                PinSecret = "",
                PinDigits = options.ScreenViewSecurityPolicy.PinDigits,
                PinPeriodSeconds = options.ScreenViewSecurityPolicy.PinPeriodSeconds
            },
            PendingScreenViewApprovals = pendingScreenView,
            ConnectionFiles = _registry.Snapshot().OrderByDescending(x => x.CreatedUtc).ToList(),
            ActiveSessions = _activeSessions.Values
                .OrderByDescending(x => x.OpenedUtc)
                .Select(x => new ActiveAgentSessionDto
                {
                    SessionId = x.SessionId,
                    ConnectionId = x.ConnectionId,
                    RemoteMachineName = x.RemoteMachineName,
                    RemoteUserName = x.RemoteUserName,
                    OpenedUtc = x.OpenedUtc
                })
                .ToList(),
            StatusTitle = title,
            StatusText = text,
            BoundAccountPlan = plan,
            BoundAccountStatus = bindStatus,
            IsBoundToAccount = isBound,
            ViewerToken = viewerToken,
            ScreenAccessCode = screenCode,
            IsScreenAccessCodeAvailable = screenCodeAvailable,
            ScreenAccessCodeStatus = screenCodeHint
        };

        // Terminal-only mode replaces the status text, and its code availability depends only on a
        // non-blank code, ignoring the stored availability flag.
        if (options.LinuxTerminalOnly)
        {
            status.StatusText = hasToken
                ? "Готово. Консоль доступна из личного кабинета или по коду подключения."
                : "Подключение к relay не установлено.";
            status.IsScreenAccessCodeAvailable = !string.IsNullOrWhiteSpace(screenCode);
            status.ScreenAccessCodeStatus = status.IsScreenAccessCodeAvailable
                ? "Код подключения открывает консоль. Передайте его оператору."
                : "Код подключения появится после привязки к аккаунту.";
        }
        else
        {
            // Only an explicit false from `GetRemoteDesktopEnabled` appends the RDP note; the note
            // is added to any existing text rather than replacing it.
            if (rdpEnabled == false)
            {
                var rdpHost = platform.GetRdpHost(options);
                var rdpPort = platform.GetRdpPort(options);
                status.StatusText = string.IsNullOrWhiteSpace(status.StatusText)
                    ? $"RDP endpoint не отвечает на {rdpHost}:{rdpPort}."
                    : $"{status.StatusText} RDP endpoint не отвечает на {rdpHost}:{rdpPort}.";
            }
        }

        ApplyScreenViewPinStatus(status, options.ScreenViewSecurityPolicy, DateTimeOffset.UtcNow);
        return status;
    }

    /// <summary>
    /// Takes the time as a parameter, so the PIN and its expiry are computed from the same instant
    /// and refer to the same slot.
    /// </summary>
    internal static void ApplyScreenViewPinStatus(
        AgentServiceStatusDto status,
        ScreenViewSecurityPolicy policy,
        DateTimeOffset nowUtc)
    {
        // A PIN is shown only when the PinCode factor is set and a secret exists. Otherwise the
        // PIN is empty and its expiry is null.
        var hasPin = policy.Factors.HasFlag(ScreenViewSecurityFactors.PinCode)
            && !string.IsNullOrWhiteSpace(policy.PinSecret);
        status.IsScreenViewPinAvailable = hasPin;
        status.CurrentScreenViewPin = hasPin
            ? ScreenViewPinCode.Compute(policy.PinSecret, nowUtc, policy.PinDigits, policy.PinPeriodSeconds)
            : "";
        status.CurrentScreenViewPinExpiresUtc = hasPin
            ? ScreenViewPinCode.GetSlotExpiresUtc(nowUtc, policy.PinPeriodSeconds)
            : null;
    }

    /// <summary>
    /// Builds a new DTO from listed fields only. Pending approvals are not copied, the policy gets
    /// no password or PIN-secret values, and the reconnect bounds come from options.
    /// </summary>
    internal static AgentServiceStatusDto CreatePublicStatus(AgentServiceStatusDto status, AgentOptions options)
    {
        return new AgentServiceStatusDto
        {
            IsRunning = status.IsRunning,
            IsConnected = status.IsConnected,
            StatusTitle = status.StatusTitle,
            StatusText = status.StatusText,
            BoundAccountPlan = status.BoundAccountPlan,
            BoundAccountStatus = status.BoundAccountStatus,
            IsBoundToAccount = status.IsBoundToAccount,
            ViewerToken = status.ViewerToken,
            ScreenAccessCode = status.ScreenAccessCode,
            IsScreenAccessCodeAvailable = status.IsScreenAccessCodeAvailable,
            ScreenAccessCodeStatus = status.ScreenAccessCodeStatus,
            IsScreenViewPinAvailable = status.IsScreenViewPinAvailable,
            CurrentScreenViewPin = status.CurrentScreenViewPin,
            CurrentScreenViewPinExpiresUtc = status.CurrentScreenViewPinExpiresUtc,
            ReconnectMinMs = options.ReconnectMinMs,
            ReconnectMaxMs = options.ReconnectMaxMs,
            ScreenViewSecurityPolicy = new ScreenViewSecurityPolicy
            {
                RequiredFlags = options.ScreenViewSecurityPolicy.RequiredFlags,
                ApprovalTimeoutSeconds = options.ScreenViewSecurityPolicy.ApprovalTimeoutSeconds,
                AllowedPortalUsersRaw = options.ScreenViewSecurityPolicy.AllowedPortalUsersRaw,
                PinDigits = options.ScreenViewSecurityPolicy.PinDigits,
                PinPeriodSeconds = options.ScreenViewSecurityPolicy.PinPeriodSeconds
            },
            ConnectionFiles = status.ConnectionFiles,
            ActiveSessions = status.ActiveSessions
        };
    }

    public void SetRuntimeError(string message)
    {
        lock (_sync)
        {
            // A runtime error drops the token as well, so the status also reports not connected.
            _viewerToken = null;
            _statusTitle = "Ошибка";
            _statusText = message;
        }
    }

    private static bool TryParseSessionGuid(string sessionId, out Guid id)
    {
        id = default;
        if (string.IsNullOrWhiteSpace(sessionId))
            return false;
        // Surrounding whitespace is trimmed first, so " {guid} " parses; the exact "N" parse is
        // tried only for 32-character input.
        var t = sessionId.Trim();
        if (Guid.TryParse(t, out id))
            return true;
        return t.Length == 32 && Guid.TryParseExact(t, "N", out id);
    }

    /// <summary>
    /// Field-by-field copy so stored approvals and returned approvals are separate objects.
    /// </summary>
    private static PendingScreenViewApprovalDto ClonePendingApproval(PendingScreenViewApprovalDto item)
    {
        return new PendingScreenViewApprovalDto
        {
            AttemptId = item.AttemptId,
            AccessCode = item.AccessCode,
            RequesterEmail = item.RequesterEmail,
            ViewerMachineName = item.ViewerMachineName,
            ViewerUserName = item.ViewerUserName,
            CreatedUtc = item.CreatedUtc,
            ExpiresUtc = item.ExpiresUtc
        };
    }

    private void TryLoadScreenAccessCode()
    {
        try
        {
            var path = GetScreenAccessCodePath();
            // A missing or unreadable file throws into the empty catch, and a blank file is
            // ignored; either way the constructor defaults stay.
            var code = File.ReadAllText(path).Trim();
            if (!string.IsNullOrWhiteSpace(code))
            {
                _screenAccessCode = code;
                _isScreenAccessCodeAvailable = true;
                _screenAccessCodeStatus = "Сохранённый код загружен. Обновляем на портале…";
            }
        }
        catch { }
    }

    /// <summary>
    /// The screen-code file sits in the state root under a fixed name.
    /// </summary>
    private string GetScreenAccessCodePath()
    {
        return Path.Combine(_layout.GetStateRoot(), "screen-access-code.txt");
    }

    private sealed class ActiveSessionState
    {
        public Guid SessionId { get; init; }
        public string ConnectionId { get; init; } = "";
        public string RemoteMachineName { get; init; } = "";
        public string RemoteUserName { get; init; } = "";
        public DateTimeOffset OpenedUtc { get; init; }
        /// <summary>
        /// The only settable member, written by `SessionHeartbeat`; it is not copied into the
        /// session DTOs that `GetStatus` builds.
        /// </summary>
        public DateTimeOffset? LastHeartbeatUtc { get; set; }
    }
}
