using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Security;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// Viewer-host mode: this PC shares its screen with an operator's viewer that connects directly
/// (TCP <see cref="ViewerBuildConstants.ViewerHostDirectConnectPort"/>). Every session must bring
/// the current PIN of this PC (<see cref="ViewerHostPinStore"/>, taken over from a local agent when
/// one is installed); without a PIN set up here no session opens. The plan limits come from
/// <see cref="ViewerHostEntitlementClient"/> (free plan when the portal does not answer): sessions
/// at once and session length. An accepted session runs the capture helper through
/// <see cref="ViewerHostCaptureSession"/> (pipe server, WebRTC bridge) until either side closes it.
/// Frames: ViewerRequest (PIN, capture capabilities) → SessionOpened with the negotiated capture |
/// Error; the capture request is the host's own (<see cref="ViewerHostCaptureLaunch.CreateDirectOpenSession"/>:
/// this session, default desktop, all displays); then CaptureInput / WebrtcSignaling from the viewer
/// until CloseSession. The PIN is taken over from the local agent in the background
/// (<see cref="ViewerHostAgentPinImporter"/>, until it has been read once).
/// </summary>
public sealed class ViewerHostService : IDisposable
{
    private static readonly TimeSpan PinSyncRetryInterval = TimeSpan.FromSeconds(30);

    private readonly ILogger<ViewerHostService> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ViewerHostEntitlementClient _entitlements;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _sync = new();
    private readonly HashSet<Guid> _activeSessions = [];
    private TcpListener? _listener;
    private string _appDirectory = "";

    public ViewerHostService(ILogger<ViewerHostService> logger, ILoggerFactory loggerFactory)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
        _entitlements = new ViewerHostEntitlementClient(loggerFactory.CreateLogger<ViewerHostEntitlementClient>());
    }

    /// <summary>Where host-pin.dat lives; setting it starts listening.</summary>
    public string AppDirectory
    {
        get => _appDirectory;
        init
        {
            _appDirectory = value ?? "";
            Start();
        }
    }

    public int ActiveSessionCount
    {
        get
        {
            lock (_sync)
            {
                return _activeSessions.Count;
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener?.Stop();
        _listener = null;
    }

    private void Start()
    {
        _ = SyncPinFromAgentAsync(_cts.Token);
        try
        {
            var listener = new TcpListener(IPAddress.Any, ViewerBuildConstants.ViewerHostDirectConnectPort);
            listener.Start();
            _listener = listener;
            _ = AcceptLoopAsync(listener, _cts.Token);
            _logger.LogInformation("Viewer host listening on TCP {Port}", ViewerBuildConstants.ViewerHostDirectConnectPort);
        }
        catch (SocketException ex)
        {
            _logger.LogWarning(ex, "Viewer host mode unavailable: TCP {Port} cannot be opened", ViewerBuildConstants.ViewerHostDirectConnectPort);
        }
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                _ = Task.Run(() => HandleClientAsync(client, ct), CancellationToken.None);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
        {
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        using var _ = client;
        var sessionId = Guid.NewGuid();
        var stream = client.GetStream();
        var writeLock = new SemaphoreSlim(1, 1);
        ViewerHostCaptureSession? session = null;
        try
        {
            FrameIo.ConfigureSocketLowLatency(client.Client);
            using var handshake = CancellationTokenSource.CreateLinkedTokenSource(ct);
            handshake.CancelAfter(TimeSpan.FromSeconds(30));
            var request = await ReadPayloadAsync<ViewerRequestPayload>(stream, MessageType.ViewerRequest, handshake.Token).ConfigureAwait(false);
            var refusal = CheckPin(request?.PinCode);
            AgentEntitlement? entitlement = null;
            if (refusal is null)
            {
                entitlement = await _entitlements.GetForHostAsync(Environment.MachineName, ct).ConfigureAwait(false);
                if (!TryReserveSession(sessionId, entitlement))
                {
                    refusal = new ErrorPayload { Code = ViewerErrorCodes.PlanLimitReached };
                }
            }

            if (refusal is not null)
            {
                refusal.Message = ViewerErrorMessages.Map(refusal);
                await WriteAsync(stream, writeLock, MessageType.Error, sessionId, HandshakeSerialization.ToUtf8Json(refusal), ct).ConfigureAwait(false);
                return;
            }

            var open = ViewerHostCaptureLaunch.CreateDirectOpenSession(request!);
            open.SessionId = sessionId.ToString("N");
            var negotiated = ViewerHostCaptureLaunch.Negotiate(open);
            if (negotiated is null)
            {
                var unsupported = new ErrorPayload
                {
                    Code = ViewerErrorCodes.AgentError,
                    Message = "Клиент не поддерживает передачу экрана H.264. Обновите Viewer и повторите подключение.",
                };
                await WriteAsync(stream, writeLock, MessageType.Error, sessionId, HandshakeSerialization.ToUtf8Json(unsupported), ct).ConfigureAwait(false);
                return;
            }

            // SessionOpened goes out before the helper starts, so no capture frame can precede it.
            await WriteAsync(stream, writeLock, MessageType.SessionOpened, sessionId,
                HandshakeSerialization.ToUtf8Json(new SessionOpenedPayload { SessionId = sessionId.ToString("N"), CaptureNegotiated = negotiated }), ct).ConfigureAwait(false);
            ViewerEmbeddedRuntimeCache.EnsureAgentCaptureRuntime();
            session = await ViewerHostCaptureSession.StartAsync(stream, writeLock, sessionId, open, _loggerFactory, ct, negotiated).ConfigureAwait(false);

            using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (!entitlement!.IsUnlimitedDuration)
            {
                lifetime.CancelAfter(TimeSpan.FromMinutes(Math.Max(1, entitlement.MaxSessionDurationMinutes)));
            }

            try
            {
                await PumpViewerFramesAsync(stream, session, lifetime.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                var limit = new ErrorPayload { Code = ViewerErrorCodes.FreeSessionTimeLimit };
                limit.Message = ViewerErrorMessages.Map(limit);
                await WriteAsync(stream, writeLock, MessageType.Error, sessionId, HandshakeSerialization.ToUtf8Json(limit), CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Viewer host session {SessionId} ended with an error", sessionId);
        }
        finally
        {
            try
            {
                if (session is not null)
                {
                    await session.NotifyViewerSessionEndedAsync().ConfigureAwait(false);
                    await session.DisposeAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                // The plan slot is given back even when stopping the helpers failed.
                lock (_sync)
                {
                    _activeSessions.Remove(sessionId);
                }
            }
        }
    }

    private static async Task PumpViewerFramesAsync(Stream stream, ViewerHostCaptureSession session, CancellationToken ct)
    {
        while (true)
        {
            var received = await FrameIo.ReadFrameOwnedAsync(stream, ct).ConfigureAwait(false);
            if (received is null)
            {
                return;
            }

            var (frame, owner) = received.Value;
            using (owner)
            {
                switch (frame.MessageType)
                {
                    case MessageType.CaptureInput:
                        await session.WriteInputAsync(frame.Payload, ct).ConfigureAwait(false);
                        break;
                    case MessageType.WebrtcSignaling:
                        await session.HandleWebrtcSignalingAsync(frame.Payload, ct).ConfigureAwait(false);
                        break;
                    case MessageType.CloseSession:
                        return;
                }
            }
        }
    }

    /// <summary>
    /// Takes over the local agent's screen-view PIN (agent-options.json) into host-pin.dat, retrying
    /// until it has been read once (<see cref="ViewerHostPinSyncRules"/>).
    /// </summary>
    private async Task SyncPinFromAgentAsync(CancellationToken ct)
    {
        var synced = false;
        while (ViewerHostPinSyncRules.ShouldContinueBackgroundSync(ct.IsCancellationRequested, synced))
        {
            try
            {
                synced = TryImportAgentPin(_appDirectory, ViewerHostAgentPinImporter.TryLoadAgentPinSettings());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Viewer host PIN could not be saved to {Path}", ViewerHostPinStore.GetPinPath(_appDirectory));
            }

            if (!synced)
            {
                try
                {
                    await Task.Delay(PinSyncRetryInterval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// False when no agent PIN was found; otherwise host-pin.dat holds the agent's PIN afterwards
    /// (written only when it differs).
    /// </summary>
    internal static bool TryImportAgentPin(string appDirectory, ViewerHostPinStore.Settings? agentPin)
    {
        if (agentPin is null)
        {
            return false;
        }

        if (!ViewerHostAgentPinImporter.PinSettingsMatch(ViewerHostPinStore.Load(appDirectory), agentPin))
        {
            ViewerHostPinStore.Save(appDirectory, agentPin);
        }

        return true;
    }

    /// <summary>Null when the PIN is the current one of this PC's secret; a PIN is always required.</summary>
    private ErrorPayload? CheckPin(string? pinCode)
    {
        var settings = ViewerHostPinStore.Load(_appDirectory);
        if (string.IsNullOrWhiteSpace(settings.PinSecret))
        {
            return new ErrorPayload { Code = ScreenViewAuthStates.PinRequired, Message = "PIN-код на этом компьютере не настроен." };
        }

        if (string.IsNullOrWhiteSpace(pinCode))
        {
            return new ErrorPayload { Code = ScreenViewAuthStates.PinRequired };
        }

        return ScreenViewPinCode.Verify(pinCode, settings.PinSecret, DateTimeOffset.UtcNow, settings.PinDigits, settings.PinPeriodSeconds)
            ? null
            : new ErrorPayload { Code = ScreenViewAuthStates.PinInvalid };
    }

    private bool TryReserveSession(Guid sessionId, AgentEntitlement entitlement)
    {
        lock (_sync)
        {
            if (!entitlement.IsUnlimitedConcurrency && _activeSessions.Count >= Math.Max(1, entitlement.MaxConcurrentSessions))
            {
                return false;
            }

            _activeSessions.Add(sessionId);
            return true;
        }
    }

    private static async Task<T?> ReadPayloadAsync<T>(Stream stream, MessageType expected, CancellationToken ct) where T : class
    {
        var received = await FrameIo.ReadFrameOwnedAsync(stream, ct).ConfigureAwait(false)
                       ?? throw new EndOfStreamException("Viewer closed the connection.");
        using (received.Owner)
        {
            return received.Frame.MessageType == expected
                ? HandshakeSerialization.FromUtf8Json<T>(received.Frame.Payload)
                : throw new InvalidDataException($"Expected {expected}, got {received.Frame.MessageType}.");
        }
    }

    private static async Task WriteAsync(Stream stream, SemaphoreSlim writeLock, MessageType type, Guid sessionId, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        await writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await FrameIo.WriteFrameAsync(stream, type, sessionId, payload, ct).ConfigureAwait(false);
        }
        finally
        {
            writeLock.Release();
        }
    }
}
