/*
 * Runs the host side of a screen-capture session. It negotiates H.264 capture, starts a named-pipe
 * server that relays helper frames and input over the shared stream, attaches a WebRTC bridge, and
 * launches a separate capture helper process. When the helper disconnects, a relaunch task
 * numbered by generation decides whether a successor already connected, or whether the desktop
 * moved into or out of the secure (UAC) desktop. It then keeps, attaches or relaunches a secure or
 * normal helper, and rejects a normal-desktop helper that runs as SYSTEM. Disposal fences all of
 * this off and then kills every helper it can find for the session, by tracked handle, PID file,
 * pipe client and process scan.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using ZenroTec.Agent.Capture;
using ZenroTec.Protocol.Capture;
using ZenroTec.Protocol;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZenroTec.Viewer.Services;

internal sealed class ViewerHostCaptureSession : IAsyncDisposable
{
    /// <summary>
    /// Input frame type that marks a remote cursor frame. WriteInputAsync keeps the last such frame
    /// so ReplayOperatorCursorAsync can send it again to a newly connected helper.
    /// </summary>
    private const byte RemoteCursorInputFrameType = 6;

    /// <summary>
    /// Pause before the single secure-launch retry in the relaunch error handler.
    /// </summary>
    private static readonly TimeSpan HelperRelaunchDelay = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Default wait for TryAttachExistingHelper, and the whole polling window of
    /// TryWaitForSuccessorReconnectAsync, for a normal-desktop helper.
    /// </summary>
    private static readonly TimeSpan HelperNormalAttachTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// The same attach window for a secure-desktop helper, one second shorter than the normal one.
    /// </summary>
    private static readonly TimeSpan HelperSecureAttachTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// How long each wait for the frame or input pipe may take after launching a normal helper.
    /// </summary>
    private static readonly TimeSpan HelperPipeWaitTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Pipe wait for a secure-desktop helper; LaunchHelperAndWaitForPipeAsync may spend it twice.
    /// </summary>
    private static readonly TimeSpan HelperSecurePipeWaitTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Guards _disposed, _sessionShuttingDown, _relaunchCts, _relaunchGeneration and _helperProcess
    /// across the pipe-server callback, relaunch tasks and disposal.
    /// </summary>
    private readonly object _sync = new();
    private Stream _stream = Stream.Null;
    private SemaphoreSlim _writeLock = new(1, 1);
    private OpenSessionPayload _open = new();
    private CaptureNegotiatedPayload _negotiated = new();
    private ILogger _logger = NullLogger.Instance;
    private CapturePipeServer? _pipeServer;
    private Process? _helperProcess;
    private bool _disposed;
    private bool _sessionShuttingDown;
    /// <summary>
    /// Frame-pipe client PID captured when shutdown begins, so DisposeAsync can still target that
    /// helper after the pipe server is detached.
    /// </summary>
    private int _shutdownPipeClientPid;
    private CancellationTokenSource? _relaunchCts;
    /// <summary>
    /// Raised on every helper disconnect and on shutdown. A relaunch task carries the value it was
    /// started with and gives up once the two differ. For example, disconnects that create
    /// generations 3 and 4 leave only task 4 able to launch.
    /// </summary>
    private int _relaunchGeneration;
    private HostCaptureSessionMode _sessionMode;
    /// <summary>
    /// True while the current helper is meant to capture the secure desktop. In UAC-enabled mode
    /// ResolveNextHelperSecureDesktop flips it to choose the next helper kind.
    /// </summary>
    private bool _helperSecureDesktop;
    /// <summary>
    /// Own copy of the last cursor frame, taken with ToArray so it outlives the caller's buffer.
    /// </summary>
    private byte[]? _lastOperatorCursorPayload;
    private ViewerHostWebrtcBridge? _webrtcBridge;
    private Guid _sessionId;

    public CaptureNegotiatedPayload Negotiated { get; private set; } = new();

    /// <summary>
    /// Builds the session, then starts the pipe server before launching the helper so the pipes
    /// exist when the helper connects. It attaches the WebRTC bridge and launches a normal-desktop
    /// helper. It returns only after the frame pipe connects within 15 seconds; otherwise it undoes
    /// what it started and rethrows.
    /// </summary>
    public static async Task<ViewerHostCaptureSession> StartAsync(
        Stream stream,
        SemaphoreSlim writeLock,
        Guid sessionId,
        OpenSessionPayload open,
        ILoggerFactory loggerFactory,
        CancellationToken ct,
        CaptureNegotiatedPayload? negotiatedOverride = null)
    {
        // An explicit override wins over negotiation. A null negotiation result means the client
        // cannot take H.264, and the session is refused with a user-facing message.
        var negotiated = negotiatedOverride
            ?? ViewerHostCaptureLaunch.Negotiate(open)
            ?? throw new NotSupportedException(
                "Клиент не поддерживает передачу экрана H.264. Обновите Viewer и повторите подключение.");

        var sessionMode = ViewerUacCaptureSupport.ResolveHostCaptureSessionMode();
        var logger = loggerFactory.CreateLogger(nameof(ViewerHostCaptureSession));
        logger.LogInformation(
            "Starting host capture session {SessionId} (mode={SessionMode}, uacEnabled={UacEnabled}, admin={IsAdmin})",
            sessionId,
            sessionMode,
            ViewerUacCaptureSupport.UacCaptureEnabled,
            ViewerUacCaptureSupport.IsRunningAsAdministrator());

        // The object initializer can set private fields because it runs inside the class itself.
        var session = new ViewerHostCaptureSession
        {
            Negotiated = negotiated,
            _stream = stream,
            _writeLock = writeLock,
            _sessionId = sessionId,
            _open = open,
            _negotiated = negotiated,
            _sessionMode = sessionMode,
            _logger = logger
        };

        // Both pipe names come from the session id in "N" format, which is 32 hex digits without
        // hyphens. TryLaunchHelperProcessIfActive builds the same names from the same id for every
        // later helper.
        var framePipeName = CapturePipeNames.Build(sessionId.ToString("N"));
        var inputPipeName = CapturePipeNames.BuildInput(sessionId.ToString("N"));
        var pipeLogger = loggerFactory.CreateLogger("ViewerHostCapturePipe");
        var pipeServer = new CapturePipeServer(
            sessionId,
            framePipeName,
            inputPipeName,
            stream,
            writeLock,
            pipeLogger,
            session.OnHelperDisconnected);
        pipeServer.Start();
        session._pipeServer = pipeServer;

        var webrtcBridge = new ViewerHostWebrtcBridge(logger);
        session._webrtcBridge = webrtcBridge;
        webrtcBridge.TryAttach(sessionId, open.WebrtcSignalingTicket, negotiated, stream, writeLock, pipeServer);

        // The first helper always targets the normal desktop, whatever the session mode.
        session.LaunchHelperProcess(secureDesktop: false);
        session._helperSecureDesktop = false;

        try
        {
            // Waits only for the frame pipe; the input pipe is not required before StartAsync
            // returns.
            await pipeServer.WaitForFrameConnectionAsync(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
        }
        catch
        {
            // On timeout, cancellation or failure, teardown runs bridge, then helper, then pipe
            // server, and the original exception is rethrown.
            await webrtcBridge.DisposeAsync().ConfigureAwait(false);
            session.KillHelperProcess();
            await pipeServer.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return session;
    }

    public Task NotifyViewerSessionEndedAsync()
    {
        // After DisposeAsync clears _pipeServer this returns a completed task and nothing is sent.
        return _pipeServer?.NotifyViewerSessionEndedAsync(CancellationToken.None) ?? Task.CompletedTask;
    }

    public Task WriteInputAsync(ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // Only parseable cursor frames are remembered. Every payload, parseable or not, is still
        // forwarded below.
        if (CaptureProtocol.TryReadFrameHeader(payload.Span, out var frameType, out _)
            && frameType == RemoteCursorInputFrameType)
        {
            _lastOperatorCursorPayload = payload.ToArray();
        }

        // Input that arrives after disposal detached the pipe server is dropped without error.
        return _pipeServer?.WriteInputToHelperAsync(payload, ct) ?? Task.CompletedTask;
    }

    public Task HandleWebrtcSignalingAsync(ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        return _webrtcBridge?.HandleSignalingAsync(payload, ct) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Runs only once. It marks the session as shutting down, records the current pipe-client PID
    /// (or keeps the earlier one when no pipe server is left), and raises the generation. It also
    /// cancels the relaunch token, so an in-flight relaunch fails its next generation check or has
    /// its delay cancelled.
    /// </summary>
    internal void BeginShutdown()
    {
        lock (_sync)
        {
            if (_sessionShuttingDown)
            {
                return;
            }

            _sessionShuttingDown = true;
            _shutdownPipeClientPid = _pipeServer?.LastFrameClientProcessId ?? _shutdownPipeClientPid;
            _relaunchGeneration++;
            _relaunchCts?.Cancel();
        }
    }

    /// <summary>
    /// BeginShutdown runs first so no relaunch can start a helper while teardown proceeds. Only the
    /// first call past the _disposed check does the work; later calls return early.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        BeginShutdown();
        CapturePipeServer? pipeServer;
        ViewerHostWebrtcBridge? webrtcBridge;

        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Prefers the live pipe-client PID at disposal time over the one BeginShutdown
            // captured. The else branch only turns a negative stored value into 0.
            var trackedPipePid = _pipeServer?.LastFrameClientProcessId ?? 0;
            if (trackedPipePid > 0)
            {
                _shutdownPipeClientPid = trackedPipePid;
            }
            else if (_shutdownPipeClientPid <= 0)
            {
                _shutdownPipeClientPid = 0;
            }

            pipeServer = _pipeServer;
            _pipeServer = null;
        }

        // First kill pass, made while the pipe server still reports its last frame client and
        // before the bridge and pipes are closed.
        var helpersStopped = KillAllSessionHelpers(pipeServer, _shutdownPipeClientPid);

        webrtcBridge = _webrtcBridge;
        _webrtcBridge = null;
        if (webrtcBridge != null)
        {
            await webrtcBridge.DisposeAsync().ConfigureAwait(false);
        }

        if (pipeServer != null)
        {
            await pipeServer.DisposeAsync().ConfigureAwait(false);
        }

        // After a 150 ms pause, a second pass without the pipe server catches helpers that
        // appeared during teardown. The &= keeps helpersStopped true only when both passes stopped
        // everything they found.
        await Task.Delay(150).ConfigureAwait(false);
        helpersStopped &= KillAllSessionHelpers(null, _shutdownPipeClientPid);

        // Only clear PID markers once helper is verified dead.
        if (helpersStopped || !CaptureHelperProcessDiagnostics.AnySessionCaptureHelperAlive(_sessionId.ToString("N")))
        {
            CaptureHelperProcessMarkers.TryDeletePidFile(_sessionId.ToString("N"));
        }

        // The relaunch token and helper handle are released last, under the lock, after every
        // relaunch path has been fenced off by the disposed flag.
        lock (_sync)
        {
            _relaunchCts?.Dispose();
            _relaunchCts = null;
            _helperProcess?.Dispose();
            _helperProcess = null;
        }
    }

    /// <summary>
    /// Pipe-server callback for a lost helper. Under the lock it cancels and replaces any earlier
    /// relaunch token and takes a new generation number. The relaunch then runs on the thread pool,
    /// so the callback returns at once. Nothing happens once shutdown or disposal has begun.
    /// </summary>
    private void OnHelperDisconnected()
    {
        CancellationToken ct;
        int generation;
        lock (_sync)
        {
            if (_disposed || _sessionShuttingDown)
            {
                return;
            }

            _relaunchCts?.Cancel();
            _relaunchCts?.Dispose();
            _relaunchCts = new CancellationTokenSource();
            ct = _relaunchCts.Token;
            generation = ++_relaunchGeneration;
        }

        _ = Task.Run(() => RelaunchHelperAfterDisconnectAsync(generation, ct));
    }

    /// <summary>
    /// Decides what follows a helper disconnect. It waits 150 ms, chooses the next desktop kind,
    /// and gives a successor up to the attach window to appear. It then either keeps a usable
    /// helper or kills and relaunches one. Every step re-checks the generation so a newer
    /// disconnect or shutdown wins.
    /// </summary>
    private async Task RelaunchHelperAfterDisconnectAsync(int generation, CancellationToken ct)
    {
        var nextSecureDesktop = false;

        try
        {
            // A short settling delay. Cancellation here leaves through the filtered catch without
            // logging.
            await Task.Delay(150, ct).ConfigureAwait(false);

            lock (_sync)
            {
                if (_disposed || generation != _relaunchGeneration)
                {
                    return;
                }
            }

            // In UacEnabled mode the kind alternates: a secure helper is followed by a normal one,
            // which is a UAC exit, and a normal one by a secure one, which is a UAC entry. In any
            // other mode the next helper is always normal.
            nextSecureDesktop = ResolveNextHelperSecureDesktop();
            var wasUacExit = _helperSecureDesktop && !nextSecureDesktop;

            // A helper may reconnect on its own after a desktop switch. If one is seen or attached
            // inside the attach window, no launch happens.
            if (await TryWaitForSuccessorReconnectAsync(nextSecureDesktop, ct).ConfigureAwait(false))
            {
                return;
            }

            lock (_sync)
            {
                if (_disposed || generation != _relaunchGeneration)
                {
                    return;
                }
            }

            // UAC-exit path: keep a verified non-SYSTEM helper on the normal desktop, or else do
            // the safe normal relaunch that clears out SYSTEM and stale secure clients first.
            if (wasUacExit)
            {
                if (_sessionShuttingDown || _disposed)
                {
                    return;
                }

                var verifiedActiveHelper = TryGetVerifiedActiveHelper(out var verifiedHelperDetails);
                var connectedHelperIsSystem = IsConnectedCaptureHelperRunningAsSystem(out var connectedHelperSystemDetails);

                // Keeping requires connected pipes plus a live or PID-file-matching pipe client
                // that is not SYSTEM. That client becomes the tracked helper, and a brief 100 ms
                // attach may swap in the launcher's handle.
                if (verifiedActiveHelper && !connectedHelperIsSystem)
                {
                    _helperSecureDesktop = false;
                    TrackLivePipeClientAsHelper("UAC exit keep-verified");
                    TryAttachExistingHelper(
                        secureDesktop: false,
                        out _,
                        TimeSpan.FromMilliseconds(100));
                    _logger.LogInformation(
                        "Keeping active helper after UAC exit (user-context pipe client). {Details} for host session {SessionId}",
                        verifiedHelperDetails,
                        _sessionId);
                    await RestoreHostUiAfterUacExitAsync().ConfigureAwait(false);
                    return;
                }

                // A SYSTEM helper on the normal desktop is only logged here.
                // SafeRelaunchNormalHelperAfterUacExitAsync kills it through
                // TryKillSystemNormalHelpers.
                if (connectedHelperIsSystem)
                {
                    _logger.LogWarning(
                        "UAC exit: rejecting SYSTEM normal helper ({Details}). Forcing user-context relaunch for host session {SessionId}",
                        connectedHelperSystemDetails,
                        _sessionId);
                }

                lock (_sync)
                {
                    if (_disposed || generation != _relaunchGeneration)
                    {
                        return;
                    }
                }

                _logger.LogInformation(
                    "UAC exit: cannot keep helper ({Details}). Safe relaunch of NORMAL helper for host session {SessionId}",
                    verifiedHelperDetails,
                    _sessionId);
                await SafeRelaunchNormalHelperAfterUacExitAsync(generation).ConfigureAwait(false);
                return;
            }

            // Outside a UAC exit, a SYSTEM helper that would serve the normal desktop is never
            // kept and falls through to kill-and-relaunch. A connected normal helper with both
            // pipes up is kept instead.
            if (!nextSecureDesktop
                && IsConnectedCaptureHelperRunningAsSystem(out var connectedHelperSystem))
            {
                _logger.LogWarning(
                    "Rejecting SYSTEM normal capture helper after UAC transition ({Details}) for host session {SessionId}",
                    connectedHelperSystem,
                    _sessionId);
            }
            else if (IsActiveCaptureSessionConnected() && !nextSecureDesktop)
            {
                _helperSecureDesktop = false;
                _logger.LogInformation(
                    "Keeping active capture helper after UAC transition (pipes connected) for host session {SessionId}",
                    _sessionId);
                await RestoreHostUiAfterUacExitAsync().ConfigureAwait(false);
                return;
            }

            // The tracked helper is killed under the lock. The generation is then checked in a
            // separate lock before anything new is launched.
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                KillHelperProcessUnsafe();
            }

            lock (_sync)
            {
                if (_disposed || generation != _relaunchGeneration)
                {
                    return;
                }
            }

            // On UAC entry every helper found for the session is stopped, including the pipe
            // client and scan results, not just the tracked handle.
            if (nextSecureDesktop)
            {
                KillAllSessionHelpers(_pipeServer, _pipeServer?.LastFrameClientProcessId ?? 0);
            }

            _logger.LogInformation(
                "Relaunching capture helper (secure={SecureDesktop}, mode={SessionMode}) for host session {SessionId}",
                nextSecureDesktop,
                _sessionMode,
                _sessionId);

            // _helperSecureDesktop is updated once launch-and-wait returns, whether or not the
            // pipes connected. A pipe timeout is only logged inside that method.
            await LaunchHelperAndWaitForPipeAsync(nextSecureDesktop, generation).ConfigureAwait(false);
            _helperSecureDesktop = nextSecureDesktop;
            if (!nextSecureDesktop)
            {
                await RestoreHostUiAfterUacExitAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Capture helper relaunch failed for host session {SessionId}",
                _sessionId);

            // After a failure, a superseded or shutting-down relaunch stops here. Otherwise it
            // makes one more attempt: a secure retry in UAC mode, or a normal fallback.
            if (!ShouldContinueRelaunch(generation))
            {
                return;
            }

            // With targetSecureDesktop true this is true when the mode is UacEnabled and either
            // this attempt was secure or the current helper is flagged secure. Example: a failed
            // normal launch while _helperSecureDesktop is still true still retries as secure.
            if (ShouldRetrySecureLaunch(nextSecureDesktop, targetSecureDesktop: true))
            {
                try
                {
                    _logger.LogInformation(
                        "Retrying secure capture helper for host session {SessionId} (UAC active, no normal fallback)",
                        _sessionId);
                    await Task.Delay(HelperRelaunchDelay).ConfigureAwait(false);
                    if (!ShouldContinueRelaunch(generation))
                    {
                        return;
                    }

                    await LaunchHelperAndWaitForPipeAsync(secureDesktop: true, generation).ConfigureAwait(false);
                    _helperSecureDesktop = true;
                }
                catch (Exception retryEx)
                {
                    _logger.LogWarning(
                        retryEx,
                        "Secure capture helper retry failed for host session {SessionId}",
                        _sessionId);
                }
            }
            else
            {
                try
                {
                    _logger.LogInformation(
                        "Falling back to normal capture helper for host session {SessionId}",
                        _sessionId);
                    if (!ShouldContinueRelaunch(generation))
                    {
                        return;
                    }

                    await LaunchHelperAndWaitForPipeAsync(secureDesktop: false, generation).ConfigureAwait(false);
                    _helperSecureDesktop = false;
                }
                catch (Exception fallbackEx)
                {
                    _logger.LogWarning(
                        fallbackEx,
                        "Capture helper normal fallback relaunch failed for host session {SessionId}",
                        _sessionId);
                }
            }
        }
        finally
        {
            // Only the task that owns the current generation disposes the token. A newer task's
            // token is left for that task.
            lock (_sync)
            {
                if (generation == _relaunchGeneration)
                {
                    _relaunchCts?.Dispose();
                    _relaunchCts = null;
                }
            }
        }
    }

    /// <summary>
    /// All three conditions must hold. Outside UacEnabled mode this is always false, so the error
    /// path always takes the normal fallback.
    /// </summary>
    private bool ShouldRetrySecureLaunch(bool attemptedSecure, bool targetSecureDesktop)
    {
        return _sessionMode == HostCaptureSessionMode.UacEnabled
            && targetSecureDesktop
            && (attemptedSecure || _helperSecureDesktop);
    }

    /// <summary>
    /// True only while the session is live and no newer disconnect or shutdown has raised the
    /// generation. It is checked before each launch and after each wait.
    /// </summary>
    private bool ShouldContinueRelaunch(int generation)
    {
        lock (_sync)
        {
            return !_disposed && !_sessionShuttingDown && generation == _relaunchGeneration;
        }
    }

    /// <summary>
    /// Returns the opposite of the current helper kind in UAC mode; otherwise false.
    /// </summary>
    private bool ResolveNextHelperSecureDesktop()
    {
        if (_sessionMode != HostCaptureSessionMode.UacEnabled)
        {
            return false;
        }

        return !_helperSecureDesktop;
    }

    /// <summary>
    /// Polls until the deadline, 2 s secure or 3 s normal. Each round first checks the skip rules,
    /// then tries an 80 ms attach, then sleeps 40 ms. So one round with no successor takes roughly
    /// 120 ms or more, and the loop runs a couple of dozen times at most.
    /// </summary>
    private async Task<bool> TryWaitForSuccessorReconnectAsync(
        bool nextSecureDesktop,
        CancellationToken ct)
    {
        var attachWindow = nextSecureDesktop ? HelperSecureAttachTimeout : HelperNormalAttachTimeout;
        // TickCount64 counts elapsed milliseconds and ignores wall-clock changes, so the deadline
        // cannot jump.
        var deadline = Environment.TickCount64 + (long)attachWindow.TotalMilliseconds;
        while (Environment.TickCount64 < deadline)
        {
            ct.ThrowIfCancellationRequested();

            if (TrySkipRelaunchForConnectedSuccessor(nextSecureDesktop, out var skipReason))
            {
                _logger.LogInformation(
                    "{SkipReason} for host session {SessionId}",
                    skipReason,
                    _sessionId);
                // Only skip reasons from the UAC-exit branch contain the literal "UAC exit", so
                // only they restore the host UI. Entry and bootstrap skips do not.
                if (skipReason.Contains("UAC exit", StringComparison.Ordinal))
                {
                    await RestoreHostUiAfterUacExitAsync().ConfigureAwait(false);
                }
                return true;
            }

            if (TryAttachExistingHelper(
                    nextSecureDesktop,
                    out var attached,
                    TimeSpan.FromMilliseconds(80)))
            {
                // TryAttachExistingHelper always sets attached when it returns true, which the
                // null-forgiving Id access relies on.
                _helperSecureDesktop = nextSecureDesktop;
                _logger.LogInformation(
                    "Capture helper reattached after successor reconnect (pid={ProcessId}, secure={SecureDesktop}) for host session {SessionId}",
                    attached!.Id,
                    nextSecureDesktop,
                    _sessionId);
                return true;
            }

            await Task.Delay(40, ct).ConfigureAwait(false);
        }

        return false;
    }

    /// <summary>
    /// Branches on the next and current desktop kinds. With both secure it skips only while the
    /// frame pipe is connected. On UAC entry it skips when a secure successor attaches or the live
    /// pipe client is a secure helper. On UAC exit it refuses a SYSTEM client and otherwise keeps a
    /// verified, attached or live non-SYSTEM helper. With both normal it never skips.
    /// </summary>
    private bool TrySkipRelaunchForConnectedSuccessor(
        bool nextSecureDesktop,
        out string skipReason)
    {
        skipReason = string.Empty;

        if (nextSecureDesktop && _helperSecureDesktop)
        {
            if (_pipeServer?.IsFrameConnected == true)
            {
                skipReason = "Skipping capture helper relaunch during secure bootstrap (frame connected)";
                return true;
            }

            return false;
        }

        if (nextSecureDesktop && !_helperSecureDesktop)
        {
            if (TryAttachExistingHelper(
                    secureDesktop: true,
                    out var successor,
                    TimeSpan.FromMilliseconds(250)))
            {
                _helperSecureDesktop = true;
                // The successor's liveness is logged for diagnosis; it does not affect the result.
                skipReason = $"Skipping capture helper relaunch after UAC entry (successor attached pid={successor!.Id}, pidAlive={IsHelperPidAlive(successor.Id)})";
                return true;
            }

            // Fallback for UAC entry: the last frame-pipe client counts as the successor if it is
            // alive and recognised as a secure-desktop helper. It is then adopted as the tracked
            // helper.
            var transitionHelperPid = _pipeServer?.LastFrameClientProcessId ?? 0;
            if (transitionHelperPid > 0
                && IsHelperPidAlive(transitionHelperPid)
                && CaptureHelperProcessDiagnostics.IsSecureDesktopCaptureHelper(transitionHelperPid))
            {
                _helperSecureDesktop = true;
                TrackLivePipeClientAsHelper("UAC entry secure pipe client");
                skipReason = $"Skipping capture helper relaunch after UAC entry (secure pipe client pid={transitionHelperPid})";
                return true;
            }

            return false;
        }

        if (!nextSecureDesktop && _helperSecureDesktop)
        {
            if (IsConnectedCaptureHelperRunningAsSystem(out var badSuccessor))
            {
                _logger.LogWarning(
                    "Not skipping UAC-exit relaunch: connected normal helper is SYSTEM ({Details}) for host session {SessionId}",
                    badSuccessor,
                    _sessionId);
                return false;
            }

            // Verified means the pipes are connected and the pipe client is alive or matches the
            // PID file. The newly adopted helper also gets a 200 ms chance to be attached through
            // the launcher.
            if (TryGetVerifiedActiveHelper(out var verifiedHelper)
                && !IsConnectedCaptureHelperRunningAsSystem(out _))
            {
                _helperSecureDesktop = false;
                TrackLivePipeClientAsHelper("UAC exit verified");
                TryAttachExistingHelper(
                    secureDesktop: false,
                    out _,
                    TimeSpan.FromMilliseconds(200));
                skipReason = $"Skipping capture helper relaunch after UAC exit (verified: {verifiedHelper})";
                return true;
            }

            if (TryAttachExistingHelper(
                    secureDesktop: false,
                    out var exitSuccessor,
                    TimeSpan.FromMilliseconds(250)))
            {
                // SafeProcessId gives 0 for a process that has already exited, which fails both
                // checks below.
                var exitSuccessorPid = SafeProcessId(exitSuccessor);
                if (exitSuccessorPid > 0
                    && IsHelperPidAlive(exitSuccessorPid)
                    && !CaptureHelperProcessDiagnostics.IsProcessRunningAsSystem(exitSuccessorPid))
                {
                    _helperSecureDesktop = false;
                    skipReason = $"Skipping capture helper relaunch after UAC exit (normal successor attached pid={exitSuccessorPid})";
                    return true;
                }

                if (exitSuccessorPid > 0
                    && CaptureHelperProcessDiagnostics.IsProcessRunningAsSystem(exitSuccessorPid))
                {
                    _logger.LogWarning(
                        "Not skipping UAC-exit relaunch: attached normal successor is SYSTEM (pid={ProcessId}) for host session {SessionId}",
                        exitSuccessorPid,
                        _sessionId);
                    // A SYSTEM successor on the normal desktop is killed, and the relaunch goes
                    // ahead.
                    TryKillVerifiedProcess(exitSuccessorPid, "SYSTEM normal successor after UAC exit");
                    return false;
                }
            }

            // Last resort on UAC exit: adopt the last frame-pipe client if it is alive and not
            // SYSTEM.
            var uacExitHelperPid = _pipeServer?.LastFrameClientProcessId ?? 0;
            if (uacExitHelperPid > 0
                && IsHelperPidAlive(uacExitHelperPid)
                && !CaptureHelperProcessDiagnostics.IsProcessRunningAsSystem(uacExitHelperPid))
            {
                _helperSecureDesktop = false;
                TrackLivePipeClientAsHelper("UAC exit pipe client");
                skipReason = $"Skipping capture helper relaunch after UAC exit (pipe client pid={uacExitHelperPid})";
                return true;
            }

            return false;
        }

        return false;
    }

    /// <summary>
    /// True only when both the frame and input pipes report connected. The second property is read
    /// only after the first proved the server non-null.
    /// </summary>
    private bool IsActiveCaptureSessionConnected()
    {
        return _pipeServer?.IsFrameConnected == true && _pipeServer.IsInputConnected;
    }

    /// <summary>
    /// Returns 0 when no PID file can be read for this session.
    /// </summary>
    private int ReadHelperPid()
    {
        return CaptureHelperProcessMarkers.TryReadPidFile(_sessionId.ToString("N"), out var helperPid)
            ? helperPid
            : 0;
    }

    private static bool IsHelperPidAlive(int processId)
    {
        return CaptureHelperProcessDiagnostics.IsProcessAlive(processId);
    }

    private bool TryGetActivePipeClientAlive(out string details)
    {
        var pipesConnected = IsActiveCaptureSessionConnected();
        var clientPid = _pipeServer?.LastFrameClientProcessId ?? 0;
        var clientAlive = IsHelperPidAlive(clientPid);
        details = $"pipes={pipesConnected} clientPid={clientPid} clientAlive={clientAlive}";
        return pipesConnected && clientAlive;
    }

    /// <summary>
    /// Returns true when both pipes are connected and either the pipe-client PID equals a positive
    /// PID-file value, or the pipe client is alive. For example, PID file 0 and a live client 1200
    /// give effectivePid 1200 and true. A matching PID 900 counts even if the liveness check says
    /// otherwise. The details string carries every input for logging.
    /// </summary>
    private bool TryGetVerifiedActiveHelper(out string details)
    {
        var pipesConnected = IsActiveCaptureSessionConnected();
        var trackedPid = ReadHelperPid();
        var clientPid = _pipeServer?.LastFrameClientProcessId ?? 0;
        var trackedAlive = IsHelperPidAlive(trackedPid);
        var clientAlive = IsHelperPidAlive(clientPid);
        var clientPidMatches = trackedPid > 0 && clientPid == trackedPid;
        var effectivePid = clientPidMatches ? trackedPid : clientAlive ? clientPid : trackedAlive ? trackedPid : 0;
        details = $"pipes={pipesConnected} trackedPid={trackedPid} trackedAlive={trackedAlive} clientPid={clientPid} clientAlive={clientAlive} clientPidMatches={clientPidMatches} effectivePid={effectivePid}";
        return pipesConnected && effectivePid > 0 && (clientPidMatches || clientAlive);
    }

    /// <summary>
    /// Used for UAC exit when no helper can be kept. If a verified non-SYSTEM helper has appeared
    /// by now, it is kept. Otherwise the method kills SYSTEM helpers, the tracked helper, a stale
    /// secure pipe client and a dead pipe client, then launches a normal helper and waits for fresh
    /// frame and input connections. If superseded during a wait, it stops every session helper
    /// instead of restoring the UI.
    /// </summary>
    private async Task SafeRelaunchNormalHelperAfterUacExitAsync(int generation)
    {
        if (!ShouldContinueRelaunch(generation))
        {
            return;
        }

        if (TryGetVerifiedActiveHelper(out var verifiedHelper) &&
            !IsConnectedCaptureHelperRunningAsSystem(out _))
        {
            _helperSecureDesktop = false;
            TryAttachExistingHelper(
                secureDesktop: false,
                out _,
                TimeSpan.FromMilliseconds(100));
            _logger.LogInformation(
                "Safe relaunch skipped: user-context helper already connected ({Details}) for host session {SessionId}",
                verifiedHelper,
                _sessionId);
            await RestoreHostUiAfterUacExitAsync().ConfigureAwait(false);
            return;
        }

        TryKillSystemNormalHelpers("safe normal relaunch after UAC exit");
        KillHelperProcess();
        TryKillStaleUacPipeClient();
        TryKillDeadPipeClient();

        if (!ShouldContinueRelaunch(generation))
        {
            return;
        }

        var pipeServer = _pipeServer;
        // The frame epoch is captured before launching, so the wait needs a frame connection made
        // after this point, not one left from the previous helper.
        var epochBefore = pipeServer?.FrameConnectionEpoch ?? 0;
        if (!TryLaunchHelperProcessIfActive(secureDesktop: false, generation))
        {
            return;
        }

        _helperSecureDesktop = false;
        if (pipeServer != null)
        {
            await pipeServer.WaitForFreshFrameConnectionAsync(
                    HelperPipeWaitTimeout,
                    epochBefore,
                    CancellationToken.None)
                .ConfigureAwait(false);
            if (!ShouldContinueRelaunch(generation))
            {
                try
                {
                    KillAllSessionHelpers(pipeServer, pipeServer.LastFrameClientProcessId);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        ex,
                        "KillAllSessionHelpers failed after cancelled UAC-exit relaunch for {SessionId}",
                        _sessionId);
                }
                return;
            }
            await pipeServer.WaitForInputConnectionAsync(
                    HelperPipeWaitTimeout,
                    CancellationToken.None)
                .ConfigureAwait(false);
            if (!ShouldContinueRelaunch(generation))
            {
                try
                {
                    KillAllSessionHelpers(pipeServer, pipeServer.LastFrameClientProcessId);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        ex,
                        "KillAllSessionHelpers failed after cancelled UAC-exit relaunch for {SessionId}",
                        _sessionId);
                }
                return;
            }
        }

        await RestoreHostUiAfterUacExitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the relay a desktop reset first, then replays the last cursor frame to the new helper.
    /// Each step handles its own failures.
    /// </summary>
    private async Task RestoreHostUiAfterUacExitAsync()
    {
        await NudgeDesktopResetAfterUacExitAsync().ConfigureAwait(false);
        await ReplayOperatorCursorAsync().ConfigureAwait(false);
    }

    private async Task NudgeDesktopResetAfterUacExitAsync()
    {
        try
        {
            if (_pipeServer != null)
            {
                // Failures are logged at debug level only; a missed nudge never interrupts a
                // relaunch.
                await _pipeServer.SendDesktopResetToRelayIfConnectedAsync(CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(
                ex,
                "Desktop reset nudge after UAC exit failed for host session {SessionId}",
                _sessionId);
        }
    }

    private async Task ReplayOperatorCursorAsync()
    {
        // Nothing to replay when no cursor frame has been seen in this session.
        if (_lastOperatorCursorPayload is not { Length: > 0 })
        {
            return;
        }

        // Up to 40 attempts 50 ms apart, about two seconds, waiting for the input pipe. The loop
        // ends on the first successful write.
        for (var attempt = 0; attempt < 40; attempt++)
        {
            if (_pipeServer?.IsInputConnected == true)
            {
                try
                {
                    await _pipeServer.WriteInputToHelperAsync(_lastOperatorCursorPayload, CancellationToken.None)
                        .ConfigureAwait(false);
                    // Logs the frame-pipe client PID, or the PID-file value if the pipe server was
                    // detached meanwhile.
                    var helperPid = _pipeServer?.LastFrameClientProcessId ?? ReadHelperPid();
                    _logger.LogInformation(
                        "Replayed operator cursor state to live helper pid={HelperPid} for host session {SessionId}",
                        helperPid,
                        _sessionId);
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(
                        ex,
                        "Operator cursor replay attempt {Attempt} failed for host session {SessionId}",
                        attempt + 1,
                        _sessionId);
                }
            }

            await Task.Delay(50).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Attaches a helper the launcher already started, or launches one if none attaches, then waits
    /// for both pipes. A secure launch gets a second attach and wait when the first wait times out.
    /// If the generation went stale while waiting, every helper for the session is stopped so no
    /// orphan survives.
    /// </summary>
    private async Task LaunchHelperAndWaitForPipeAsync(bool secureDesktop, int generation)
    {
        if (!ShouldContinueRelaunch(generation))
        {
            return;
        }

        var pipeServer = _pipeServer;
        var epochBefore = pipeServer?.FrameConnectionEpoch ?? 0;
        // With no timeout given, the attach uses the full default window, 2 s secure or 3 s
        // normal, before a launch is tried.
        if (!TryAttachExistingHelper(secureDesktop, out _) &&
            !TryLaunchHelperProcessIfActive(secureDesktop, generation))
        {
            return;
        }

        if (pipeServer == null)
        {
            return;
        }

        var pipeWait = secureDesktop ? HelperSecurePipeWaitTimeout : HelperPipeWaitTimeout;
        var pipesConnected = await WaitForHelperPipesAsync(
                pipeServer,
                epochBefore,
                pipeWait)
            .ConfigureAwait(false);

        if (!pipesConnected && secureDesktop && ShouldContinueRelaunch(generation))
        {
            _logger.LogWarning(
                "Secure capture pipe wait timed out; retrying wait for host session {SessionId}",
                _sessionId);
            TryAttachExistingHelper(
                secureDesktop: true,
                out _,
                TimeSpan.FromMilliseconds(500));
            // The second wait uses the current epoch, so a frame connection made before the retry
            // does not satisfy it.
            pipesConnected = await WaitForHelperPipesAsync(
                    pipeServer,
                    pipeServer.FrameConnectionEpoch,
                    HelperSecurePipeWaitTimeout)
                .ConfigureAwait(false);
        }

        if (!pipesConnected)
        {
            _logger.LogWarning(
                "Capture helper pipes not connected after launch (secure={Secure}) for host session {SessionId}",
                secureDesktop,
                _sessionId);
            if (!ShouldContinueRelaunch(generation))
            {
                KillAllSessionHelpers(pipeServer, pipeServer.LastFrameClientProcessId);
            }

            return;
        }

        if (!ShouldContinueRelaunch(generation))
        {
            KillAllSessionHelpers(pipeServer, pipeServer.LastFrameClientProcessId);
        }
    }

    /// <summary>
    /// Waits for a fresh frame connection and an input connection at the same time. The result
    /// comes from the server's flags, so a cancelled wait still reports true if both pipes happen
    /// to be up. Exceptions other than cancellation reach the caller.
    /// </summary>
    private static async Task<bool> WaitForHelperPipesAsync(
        CapturePipeServer pipeServer,
        int epochBefore,
        TimeSpan timeout)
    {
        try
        {
            await Task.WhenAll(
                    pipeServer.WaitForFreshFrameConnectionAsync(timeout, epochBefore, CancellationToken.None),
                    pipeServer.WaitForInputConnectionAsync(timeout, CancellationToken.None))
                .ConfigureAwait(false);
            return pipeServer.IsFrameConnected && pipeServer.IsInputConnected;
        }
        catch (OperationCanceledException)
        {
            return pipeServer.IsFrameConnected && pipeServer.IsInputConnected;
        }
    }

    /// <summary>
    /// Asks the launcher for a helper process for this session within the window, then screens it.
    /// An exited or invalid PID is dropped. A non-secure process is refused for the secure desktop
    /// and the PID file deleted. A SYSTEM process is killed and refused for the normal desktop,
    /// also deleting the PID file. Under the lock it refuses during shutdown and otherwise replaces
    /// the tracked handle.
    /// </summary>
    private bool TryAttachExistingHelper(
        bool secureDesktop,
        out Process? existing,
        TimeSpan? timeout = null)
    {
        existing = null;
        var attachWindow = timeout ?? (secureDesktop ? HelperSecureAttachTimeout : HelperNormalAttachTimeout);
        if (!CaptureHelperPortableSecureLauncher.TryWaitForHelperProcess(
                _sessionId.ToString("N"),
                out var process,
                attachWindow))
        {
            return false;
        }

        var pid = SafeProcessId(process);
        if (pid <= 0)
        {
            process.Dispose();
            return false;
        }

        if (secureDesktop && !CaptureHelperProcessDiagnostics.IsSecureDesktopCaptureHelper(pid))
        {
            _logger.LogWarning(
                "Rejecting pre-started helper as secure (pid={ProcessId} is not secure/SYSTEM) for host session {SessionId}",
                pid,
                _sessionId);
            process.Dispose();
            CaptureHelperProcessMarkers.TryDeletePidFile(_sessionId.ToString("N"));
            return false;
        }

        if (!secureDesktop
            && CaptureHelperProcessDiagnostics.IsProcessRunningAsSystem(pid))
        {
            _logger.LogWarning(
                "Rejecting pre-started SYSTEM normal capture helper (pid={ProcessId}) for host session {SessionId}",
                pid,
                _sessionId);
            TryKillVerifiedProcess(pid, "SYSTEM normal pre-start rejected");
            process.Dispose();
            CaptureHelperProcessMarkers.TryDeletePidFile(_sessionId.ToString("N"));
            return false;
        }

        _logger.LogInformation(
            "Attaching to pre-started capture helper (pid={ProcessId}, secure={SecureDesktop}) for host session {SessionId}",
            pid,
            secureDesktop,
            _sessionId);
        lock (_sync)
        {
            if (_disposed || _sessionShuttingDown)
            {
                // An attach that races with shutdown kills the found process, so disposal is not
                // left with an untracked helper.
                TryKillVerifiedProcess(process.Id, "attach rejected during shutdown");
                process.Dispose();
                return false;
            }

            _helperProcess?.Dispose();
            _helperProcess = process;
        }

        existing = process;
        return true;
    }

    /// <summary>
    /// Prefers the live frame-pipe client. If that client is alive, its identity alone decides the
    /// result and the PID file is not consulted. The PID file is checked only when no live client
    /// exists.
    /// </summary>
    private bool IsConnectedCaptureHelperRunningAsSystem(out string details)
    {
        details = string.Empty;
        var pipeClientPid = _pipeServer?.LastFrameClientProcessId ?? 0;
        if (pipeClientPid > 0 && IsHelperPidAlive(pipeClientPid))
        {
            if (CaptureHelperProcessDiagnostics.IsProcessRunningAsSystem(pipeClientPid))
            {
                details = $"clientPid={pipeClientPid} identity=SYSTEM";
                return true;
            }

            return false;
        }

        var trackedPid = ReadHelperPid();
        if (trackedPid > 0
            && IsHelperPidAlive(trackedPid)
            && CaptureHelperProcessDiagnostics.IsProcessRunningAsSystem(trackedPid))
        {
            details = $"trackedPid={trackedPid} identity=SYSTEM";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Collects the tracked, pipe-client and PID-file PIDs, skips duplicates, zeros and dead ones,
    /// and kills any that run as SYSTEM. The PID file is then deleted unless it names a live
    /// non-SYSTEM process.
    /// </summary>
    private void TryKillSystemNormalHelpers(string reason)
    {
        var pidFromFile = ReadHelperPid();
        var pipeClientPid = _pipeServer?.LastFrameClientProcessId ?? 0;
        Process? tracked;
        lock (_sync)
        {
            tracked = _helperProcess;
        }

        var trackedPid = SafeProcessId(tracked);
        var candidates = new[] { trackedPid, pipeClientPid, pidFromFile }
            .Where(pid => pid > 0)
            .Distinct();

        foreach (var processId in candidates)
        {
            if (!IsHelperPidAlive(processId))
            {
                continue;
            }

            if (CaptureHelperProcessDiagnostics.IsProcessRunningAsSystem(processId))
            {
                _logger.LogWarning(
                    "Killing SYSTEM normal capture helper pid={ProcessId} ({Reason}) for host session {SessionId}",
                    processId,
                    reason,
                    _sessionId);
                TryKillVerifiedProcess(processId, reason);
            }
        }

        if (pidFromFile > 0
            && IsHelperPidAlive(pidFromFile)
            && !CaptureHelperProcessDiagnostics.IsProcessRunningAsSystem(pidFromFile))
        {
            return;
        }

        CaptureHelperProcessMarkers.TryDeletePidFile(_sessionId.ToString("N"));
    }

    /// <summary>
    /// Returns 0 for null, for an exited process, and for any exception while reading the process
    /// state.
    /// </summary>
    private static int SafeProcessId(Process? process)
    {
        if (process == null)
        {
            return 0;
        }

        try
        {
            return process.HasExited ? 0 : process.Id;
        }
        catch (InvalidOperationException)
        {
            return 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Makes the live frame-pipe client the tracked helper and writes its PID file. It does nothing
    /// if that PID is already tracked or no longer alive, and only logs failures.
    /// </summary>
    private void TrackLivePipeClientAsHelper(string reason)
    {
        var clientPid = _pipeServer?.LastFrameClientProcessId ?? 0;
        if (clientPid <= 0 || !IsHelperPidAlive(clientPid))
        {
            return;
        }

        try
        {
            var process = Process.GetProcessById(clientPid);
            if (process.HasExited)
            {
                process.Dispose();
                return;
            }

            lock (_sync)
            {
                if (SafeProcessId(_helperProcess) == clientPid)
                {
                    process.Dispose();
                    return;
                }

                _helperProcess?.Dispose();
                _helperProcess = process;
            }

            CaptureHelperProcessMarkers.TryWritePidFileForProcess(_sessionId.ToString("N"), clientPid);
            _logger.LogInformation(
                "Tracked live capture helper pid={ProcessId} ({Reason}) for host session {SessionId}",
                clientPid,
                reason,
                _sessionId);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(
                ex,
                "Failed to track live capture helper pid={ProcessId} for host session {SessionId}",
                clientPid,
                _sessionId);
        }
    }

    /// <summary>
    /// Passing -1 skips the generation check, so only disposal and shutdown can stop this launch;
    /// StartAsync uses it.
    /// </summary>
    private void LaunchHelperProcess(bool secureDesktop)
    {
        TryLaunchHelperProcessIfActive(secureDesktop, expectedGeneration: -1);
    }

    /// <summary>
    /// Checks state before launching. It then launches outside the lock and checks again
    /// afterwards, because shutdown or a newer disconnect may happen during the launch. A process
    /// started too late is killed rather than tracked.
    /// </summary>
    private bool TryLaunchHelperProcessIfActive(bool secureDesktop, int expectedGeneration)
    {
        if (expectedGeneration >= 0)
        {
            if (!ShouldContinueRelaunch(expectedGeneration))
            {
                return false;
            }
        }
        else
        {
            lock (_sync)
            {
                if (_disposed || _sessionShuttingDown)
                {
                    return false;
                }
            }
        }

        if (secureDesktop)
        {
            // Extra diagnostics are logged only before a secure-desktop launch.
            WinlogonCaptureLaunchDiagnostics.LogPreLaunch(_logger);
        }

        var framePipeName = CapturePipeNames.Build(_sessionId.ToString("N"));
        var inputPipeName = CapturePipeNames.BuildInput(_sessionId.ToString("N"));
        var helperProcess = ViewerHostCaptureLaunch.LaunchHelperProcess(
            framePipeName,
            inputPipeName,
            _sessionId,
            _open,
            _negotiated,
            secureDesktop,
            message => _logger.LogInformation("{Message}", message));

        lock (_sync)
        {
            if (_disposed
                || _sessionShuttingDown
                || (expectedGeneration >= 0 && expectedGeneration != _relaunchGeneration))
            {
                TryKillVerifiedProcess(helperProcess.Id, "launch rejected after start");
                helperProcess.Dispose();
                return false;
            }

            _helperProcess?.Dispose();
            _helperProcess = helperProcess;
        }

        return true;
    }

    private void KillHelperProcess()
    {
        lock (_sync)
        {
            KillHelperProcessUnsafe();
        }
    }

    /// <summary>
    /// Acts only while the current helper is flagged secure. It stops the last frame-pipe client
    /// before a normal helper is started after UAC exit.
    /// </summary>
    private void TryKillStaleUacPipeClient()
    {
        if (!_helperSecureDesktop)
        {
            return;
        }

        var clientPid = _pipeServer?.LastFrameClientProcessId ?? 0;
        if (clientPid <= 0)
        {
            return;
        }

        _logger.LogInformation(
            "Stopping stale secure capture pipe client pid={ClientPid} before NORMAL relaunch for host session {SessionId}",
            clientPid,
            _sessionId);
        TryKillVerifiedProcess(clientPid, "stale secure pipe client");
    }

    /// <summary>
    /// Acts only on a positive pipe-client PID that the liveness check reports as not alive,
    /// passing it to the verified kill with reason "dead pipe client".
    /// </summary>
    private void TryKillDeadPipeClient()
    {
        var clientPid = _pipeServer?.LastFrameClientProcessId ?? 0;
        if (clientPid <= 0 || IsHelperPidAlive(clientPid))
        {
            return;
        }

        TryKillVerifiedProcess(clientPid, "dead pipe client");
    }

    /// <summary>
    /// Callers must hold _sync; both call sites take the lock first. The handle is disposed and
    /// cleared even when it has already exited.
    /// </summary>
    private void KillHelperProcessUnsafe()
    {
        if (_helperProcess == null)
        {
            return;
        }

        var pid = SafeProcessId(_helperProcess);
        if (pid > 0)
        {
            TryKillVerifiedProcess(pid, "tracked helper");
        }

        try
        {
            _helperProcess.Dispose();
        }
        catch
        {
        }

        _helperProcess = null;
    }

    /// <summary>
    /// Gathers candidate PIDs from the tracked handle, the PID file and the pipe client, with the
    /// override taking precedence, plus a session process scan. Each PID is killed once. The method
    /// returns false if any kill reports failure. The tracked handle is disposed, and the field is
    /// cleared only if it still holds that same object.
    /// </summary>
    private bool KillAllSessionHelpers(CapturePipeServer? pipeServer, int pipeClientPidOverride = 0)
    {
        Process? tracked;
        lock (_sync)
        {
            tracked = _helperProcess;
        }

        var sessionId = _sessionId.ToString("N");
        var pidFromFile = CaptureHelperProcessMarkers.TryReadPidFile(sessionId, out var filePid)
            ? filePid
            : 0;
        var pipeClientPid = pipeClientPidOverride > 0
            ? pipeClientPidOverride
            : pipeServer?.LastFrameClientProcessId ?? 0;
        var trackedPid = SafeProcessId(tracked);
        var allStopped = true;

        var stopped = new HashSet<int>();
        foreach (var pid in EnumerateSessionHelperProcessIds(sessionId, trackedPid, pidFromFile, pipeClientPid))
        {
            if (!stopped.Add(pid))
            {
                continue;
            }

            // Labels follow precedence: a PID that is both tracked and in the PID file, for
            // example 4200, is logged as "tracked helper".
            var reason = pid == trackedPid
                ? "tracked helper"
                : pid == pidFromFile
                    ? "pid file"
                    : pid == pipeClientPid
                        ? "pipe client"
                        : "session scan";
            if (!TryKillVerifiedProcess(pid, reason))
            {
                allStopped = false;
            }
        }

        if (tracked != null)
        {
            try
            {
                tracked.Dispose();
            }
            catch
            {
            }

            lock (_sync)
            {
                if (ReferenceEquals(_helperProcess, tracked))
                {
                    _helperProcess = null;
                }
            }
        }

        _logger.LogInformation(
            "Stopped capture helpers for host session {SessionId} (trackedPid={TrackedPid}, pidFile={PidFile}, pipeClientPid={PipeClientPid}, allStopped={AllStopped})",
            _sessionId,
            trackedPid,
            pidFromFile,
            pipeClientPid,
            allStopped);

        return allStopped;
    }

    /// <summary>
    /// A lazy iterator. It yields the known positive PIDs first, without duplicates, then scan
    /// results not already yielded. The scan starts only when enumeration reaches it.
    /// </summary>
    private static IEnumerable<int> EnumerateSessionHelperProcessIds(
        string relaySessionId,
        int trackedPid,
        int pidFromFile,
        int pipeClientPid)
    {
        var seen = new HashSet<int>();
        foreach (var pid in new[] { trackedPid, pidFromFile, pipeClientPid })
        {
            if (pid > 0 && seen.Add(pid))
            {
                yield return pid;
            }
        }

        foreach (var pid in CaptureHelperProcessDiagnostics.EnumerateSessionCaptureHelperProcessIds(relaySessionId))
        {
            if (seen.Add(pid))
            {
                yield return pid;
            }
        }
    }

    /// <summary>
    /// Kills through the diagnostics helper, which receives the session id and the trust flag.
    /// Warnings it reports are logged with the reason given here.
    /// </summary>
    private bool TryKillVerifiedProcess(int processId, string reason, bool trustedSessionSource = true)
    {
        return CaptureHelperProcessDiagnostics.TryKillCaptureHelperProcess(
            processId,
            _sessionId.ToString("N"),
            trustedSessionSource,
            warning => _logger.LogWarning(
                "Capture helper kill ({Reason}) for host session {SessionId}: {Message}",
                reason,
                _sessionId,
                warning));
    }
}
