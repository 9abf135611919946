using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZenroTec.Agent.Control;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;
using ZenroTec.Viewer.ViewModels;

namespace ZenroTec.Viewer.Services;

/// <summary>What the agent can show: its displays, Windows sessions and desktop sessions.</summary>
public sealed record CaptureTargetList(
    bool Ok,
    string Message,
    IReadOnlyList<CaptureDisplayDescriptor> Displays,
    IReadOnlyList<WindowsSessionDescriptor> Sessions,
    IReadOnlyList<DesktopSessionDescriptor> DesktopSessions);

/// <summary>
/// One capture-mode connection to an agent (screen view, files, tasks, terminal) over
/// <see cref="ConnectionRouter"/>: the session is opened deferred, then the viewer asks for the
/// capture targets (agent query <see cref="CaptureSessionQueries.ListCaptureTargets"/>), opens the
/// capture (ViewerOpenSession; the agent answers with frames, a refusal is a capture failure frame) and exchanges
/// <see cref="MessageType.CaptureFrame"/> / <see cref="MessageType.CaptureInput"/> frames carrying
/// 005 <see cref="CaptureProtocol"/> frames. Video access units are put back together and decoded
/// (<see cref="MfH264FrameDecoder"/>) into <see cref="PooledPixelBuffer"/> pictures; sound is played
/// by <see cref="CaptureAudioPlayer"/>. Where the session is relayed and the portal hands out ICE
/// servers, a <see cref="ViewerWebrtcSession"/> offers a peer-to-peer video path and the TCP one stays
/// the fallback. File and task commands are request/answer pairs matched by request id; file chunks
/// and acks, terminal output and notices are events. Written without WPF types.
/// </summary>
public sealed class CaptureClientService : IDisposable
{
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);

    /// <summary>The frame types of the helper's sound (<see cref="CaptureAudioFrames"/>: config, Opus packet).</summary>
    private const byte AudioConfigFrameType = CaptureAudioFrames.AudioConfigType;
    private const byte AudioPacketFrameType = CaptureAudioFrames.AudioPacketType;

    private readonly ConnectionRouter _router;
    private readonly ViewerWebrtcIceClient? _iceClient;
    private readonly ILogger<CaptureClientService> _logger;
    private readonly SemaphoreSlim _write = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<RemoteFileCommandResultPayload>> _fileCommands = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<RemoteTaskCommandResultPayload>> _taskCommands = new();
    private readonly H264AccessUnitReassembler _reassembler = new();
    private readonly object _decodeLock = new();
    private readonly CaptureAudioPlayer _audio;
    private TaskCompletionSource<CaptureTargetsPayload>? _targets;
    private TaskCompletionSource<bool>? _terminalStart;
    private ConnectResult? _connection;
    private ViewerConnectionParams? _connectionParams;
    private CancellationTokenSource? _readerCts;
    private Task? _reader;
    private Timer? _statsTimer;
    private ViewerWebrtcSession? _webrtc;
    private MfH264FrameDecoder? _decoder;
    private bool _decoderFailed;
    private bool _audioWanted = true;
    private bool _audioRemoteEnabled;
    private (byte Codec, int SampleRate, byte Channels) _audioFormat;
    private int _videoWidth;
    private int _videoHeight;
    private long _framesRendered;
    private long _framesDecoded;
    private long _framesDropped;
    private long _videoBytes;
    private long _decodeTicks;
    private long _statsWindowStart = Stopwatch.GetTimestamp();

    public CaptureClientService(ConnectionRouter router, ViewerWebrtcIceClient iceClient, ILogger<CaptureClientService> logger)
    {
        _router = router;
        _iceClient = iceClient;
        _logger = logger;
        _audio = new CaptureAudioPlayer(logger);
        _audio.PcmDecoded += (pcm, rate, channels) => AudioPcmDecoded?.Invoke(pcm, rate, channels);
    }

    public event Action<PooledPixelBuffer>? VideoFrameReceived;
    internal event Action<CaptureStreamHudSnapshot>? StreamHudUpdated;
    public event Action<CaptureDisplayLayoutPayload>? DisplayLayoutReceived;
    public event Action<bool, int, int>? CursorStateReceived;
    public event Action<int, int, int, int, byte[]>? RoiSurfaceReceived;
    public event Action<System.Drawing.Rectangle[]>? DirtyRectsReceived;
    public event Action<(int DstX, int DstY, int SrcX, int SrcY, int Width, int Height)[]>? MoveRectsReceived;
    public event Action? DesktopResetReceived;
    public event Action<string>? NoticeReceived;
    public event Action<string>? FatalErrorReceived;
    public event Action<ClipboardManifest>? ClipboardManifestReceived;
    public event Action<bool, string>? AudioStateReceived;
    public event Action<ReadOnlyMemory<short>, int, int>? AudioPcmDecoded;
    public event Action<RemoteFileTransferChunkPayload>? FileTransferChunkReceived;
    public event Action<RemoteFileTransferAckPayload>? FileTransferAckReceived;

    /// <summary>UTF-8 output of the open terminal.</summary>
    public event Action<byte[]>? TerminalOutputReceived;

    /// <summary>The terminal was closed by the agent.</summary>
    public event Action? TerminalClosed;

    public Guid SessionId => _connection?.SessionId ?? Guid.Empty;
    public int AudioSampleRate => _audio.SampleRate;
    public int AudioChannels => _audio.Channels;
    public bool IsConnected => _connection is not null;

    /// <summary>Why the last terminal channel ended (<c>exited</c>, <c>closed_by_viewer</c> or an error code).</summary>
    public string LastTerminalCloseReason { get; private set; } = "";

    public Task ConnectAsync(ViewerConnectionParams connection, CancellationToken ct) => ConnectAsync(connection, ViewerLaunchModes.Capture, ct);

    /// <summary>Opens the relay (or direct) session with the session open deferred; the reader starts.</summary>
    public async Task ConnectAsync(ViewerConnectionParams connection, string launchMode, CancellationToken ct)
    {
        await DisconnectAsync("reconnect").ConfigureAwait(false);
        var result = await _router.ConnectAsync(
                connection.RelayHost,
                connection.RelayPort,
                connection.TargetAgentId,
                connection.Token,
                connection.ConnectionId,
                launchMode,
                deferSessionOpen: true,
                status: null,
                ct)
            .ConfigureAwait(false);
        _connection = result;
        _connectionParams = connection;
        _readerCts = new CancellationTokenSource();
        _reader = ReadLoopAsync(result, _readerCts.Token);
        _statsWindowStart = Stopwatch.GetTimestamp();
        _statsTimer = new Timer(_ => PublishStats(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public async Task<CaptureTargetList> ListWindowsSessionsAsync(CancellationToken ct = default)
    {
        var pending = new TaskCompletionSource<CaptureTargetsPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        _targets = pending;
        await SendJsonAsync(MessageType.AgentQuery, new AgentQueryPayload { Query = CaptureSessionQueries.ListCaptureTargets }, ct).ConfigureAwait(false);
        var answer = await pending.Task.WaitAsync(CommandTimeout, ct).ConfigureAwait(false);
        var desktopSessions = answer.DesktopSessions
            .Select(element => element.Deserialize<DesktopSessionDescriptor>(ProtocolJson.Options))
            .OfType<DesktopSessionDescriptor>()
            .ToList();
        return new CaptureTargetList(answer.Ok, answer.Message, answer.Layout?.Displays ?? [], answer.Sessions, desktopSessions);
    }

    /// <summary>
    /// Asks the agent to start the capture of a session and display; the frames follow, a refusal
    /// comes as a capture failure (<see cref="FatalErrorReceived"/>). On a relayed session with ICE
    /// servers the WebRTC video path is offered as well.
    /// </summary>
    public async Task OpenCaptureAsync(
        ViewerConnectionParams connection,
        int session,
        string desktop,
        string displayMode,
        CaptureDisplayDescriptor? display,
        CancellationToken ct = default,
        string? desktopSessionId = null)
    {
        var current = _connection ?? throw new InvalidOperationException("Нет подключения к агенту.");
        var iceServers = current.IsDirect || _iceClient is null
            ? []
            : await _iceClient.GetIceServersAsync(connection, "capture", ct).ConfigureAwait(false);
        var advertiseWebrtc = _webrtc is null && ViewerWebrtcAdvertiseDecision.ShouldAdvertise(current.IsDirect, iceServers);
        var ticket = advertiseWebrtc ? WebrtcSignalingTicket.Create() : "";
        var open = new OpenSessionPayload
        {
            Token = connection.Token,
            SessionId = SessionId.ToString("N"),
            CaptureTargetSessionId = session,
            DesktopSessionId = desktopSessionId,
            CaptureDesktop = string.IsNullOrWhiteSpace(desktop) ? "default" : desktop,
            ConnectionId = connection.ConnectionId,
            ViewerMachineName = Environment.MachineName,
            ViewerUserName = Environment.UserName,
            Mode = ViewerLaunchModes.Capture,
            CaptureDisplayMode = string.IsNullOrWhiteSpace(displayMode) ? "all" : displayMode,
            CaptureDisplayId = display?.Id ?? "",
            CaptureDisplayLeft = display?.Left ?? 0,
            CaptureDisplayTop = display?.Top ?? 0,
            CaptureDisplayWidth = display?.Width ?? 0,
            CaptureDisplayHeight = display?.Height ?? 0,
            CaptureMaxLongEdge = 2560,
            ScreenViewGrantToken = connection.ScreenViewGrantToken ?? "",
            CaptureCapabilities = ViewerWebrtcAdvertiseDecision.BuildCaptureCapabilities(advertiseWebrtc),
            WebrtcSignalingTicket = ticket,
        };
        await SendJsonAsync(MessageType.ViewerOpenSession, open, ct).ConfigureAwait(false);
        if (advertiseWebrtc)
        {
            await StartWebrtcAsync(current.SessionId, ticket, iceServers, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Moves the running capture to another display ("all" = every display); a failure comes as a capture failure.</summary>
    public Task SwitchCaptureAsync(string mode, CaptureDisplayDescriptor? display) =>
        SendJsonAsync(MessageType.AgentQuery, new AgentQueryPayload
        {
            Query = CaptureSessionQueries.SwitchCapture,
            CaptureDisplayMode = string.IsNullOrWhiteSpace(mode) ? "all" : mode,
            CaptureDisplayId = display?.Id ?? "",
            CaptureDisplayLeft = display?.Left ?? 0,
            CaptureDisplayTop = display?.Top ?? 0,
            CaptureDisplayWidth = display?.Width ?? 0,
            CaptureDisplayHeight = display?.Height ?? 0,
        }, CancellationToken.None);

    /// <summary>An input frame for the capture helper: over the WebRTC data channels while P2P video is live, else on the session.</summary>
    public Task SendInputAsync(byte[] captureFrame)
    {
        var webrtc = _webrtc;
        if (webrtc is not null && webrtc.TrySendInput(captureFrame))
        {
            return Task.CompletedTask;
        }

        return SendAsync(MessageType.CaptureInput, captureFrame, CancellationToken.None);
    }

    /// <summary>Presses the keys in order and releases them in reverse order.</summary>
    public async Task SendKeyChordAsync(ushort[] keyCodes)
    {
        foreach (var key in keyCodes)
        {
            await SendInputAsync(CaptureInputFactory.CreateKey(key, true)).ConfigureAwait(false);
        }

        foreach (var key in keyCodes.Reverse())
        {
            await SendInputAsync(CaptureInputFactory.CreateKey(key, false)).ConfigureAwait(false);
        }
    }

    public Task SendCtrlAltDelAsync() => SendInputAsync(CaptureInputFactory.CreateCtrlAltDel());

    /// <summary>
    /// Sound on or off for this viewer. The helper sends sound whenever the host's sound permission
    /// allows it; the switch decides whether it is played here (and recorded).
    /// </summary>
    public Task SendAudioControlAsync(bool enabled)
    {
        if (!IsConnected)
        {
            throw new InvalidOperationException("Нет подключения к агенту.");
        }

        _audioWanted = enabled;
        if (!enabled)
        {
            _audio.Stop();
        }
        else if (_audioRemoteEnabled)
        {
            // The helper announces its format only when it changes: playback restarts with the last one.
            _audio.ApplyConfig(true, _audioFormat.Codec, _audioFormat.SampleRate, _audioFormat.Channels);
        }

        return Task.CompletedTask;
    }

    public Task SendRoiMagnifierRequestAsync(bool enabled, int left, int top, int width, int height) =>
        SendJsonAsync(MessageType.AgentQuery, new AgentQueryPayload
        {
            Query = enabled ? "roi_on" : "roi_off",
            CaptureDisplayLeft = left,
            CaptureDisplayTop = top,
            CaptureDisplayWidth = width,
            CaptureDisplayHeight = height,
        }, CancellationToken.None);

    public Task SendRemoteOperatorCursorStateAsync(bool enabled) =>
        SendInputAsync(CaptureProtocol.BuildRemoteOperatorCursorInput(enabled, GetRemoteOperatorDisplayName()));

    public async Task<RemoteFileCommandResultPayload> SendFileCommandAsync(RemoteFileCommandPayload command, CancellationToken ct)
    {
        command.RequestId = string.IsNullOrWhiteSpace(command.RequestId) ? Guid.NewGuid().ToString("N") : command.RequestId;
        var pending = new TaskCompletionSource<RemoteFileCommandResultPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        _fileCommands[command.RequestId] = pending;
        try
        {
            await SendJsonAsync(MessageType.FileManagerCommand, command, ct).ConfigureAwait(false);
            return await pending.Task.WaitAsync(CommandTimeout, ct).ConfigureAwait(false);
        }
        finally
        {
            _fileCommands.TryRemove(command.RequestId, out _);
        }
    }

    /// <summary>One chunk of a transfer, in the chunk codec's form.</summary>
    public Task SendFileTransferChunkAsync(RemoteFileTransferChunkPayload chunk, CancellationToken ct = default) =>
        SendAsync(MessageType.FileTransferChunk, FileTransferChunkCodec.Encode(chunk), ct);

    public Task SendFileTransferAckAsync(RemoteFileTransferAckPayload ack, CancellationToken ct = default) =>
        SendJsonAsync(MessageType.FileTransferAck, ack, ct);

    public async Task<RemoteTaskCommandResultPayload> SendTaskCommandAsync(RemoteTaskCommandPayload command, CancellationToken ct)
    {
        command.RequestId = string.IsNullOrWhiteSpace(command.RequestId) ? Guid.NewGuid().ToString("N") : command.RequestId;
        var pending = new TaskCompletionSource<RemoteTaskCommandResultPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        _taskCommands[command.RequestId] = pending;
        try
        {
            await SendJsonAsync(MessageType.TaskManagerCommand, command, ct).ConfigureAwait(false);
            return await pending.Task.WaitAsync(CommandTimeout, ct).ConfigureAwait(false);
        }
        finally
        {
            _taskCommands.TryRemove(command.RequestId, out _);
        }
    }

    /// <summary>
    /// Starts the session's shell and waits until the agent confirms it (its TerminalStart); a
    /// TerminalClose instead throws with the agent's reason.
    /// </summary>
    public async Task OpenTerminalSessionAsync(ViewerConnectionParams connection, CancellationToken ct)
    {
        var pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _terminalStart = pending;
        await SendJsonAsync(MessageType.TerminalStart, new TerminalStartPayload(), ct).ConfigureAwait(false);
        await pending.Task.WaitAsync(CommandTimeout, ct).ConfigureAwait(false);
    }

    public Task SendTerminalInputAsync(string text) =>
        SendAsync(MessageType.TerminalInput, Encoding.UTF8.GetBytes(text), CancellationToken.None);

    public Task ResizeTerminalAsync(int columns, int rows) =>
        SendJsonAsync(MessageType.TerminalResize, new TerminalResizePayload { Columns = columns, Rows = rows }, CancellationToken.None);

    public Task CloseTerminalAsync(CancellationToken ct) =>
        SendAsync(MessageType.TerminalClose, ReadOnlyMemory<byte>.Empty, ct);

    public void NoteFrameRendered() => Interlocked.Increment(ref _framesRendered);

    /// <summary>The name the host sees next to the operator's cursor and chat messages.</summary>
    public string GetRemoteOperatorDisplayName() =>
        string.IsNullOrWhiteSpace(Environment.UserName) ? Environment.MachineName : $"{Environment.UserName} ({Environment.MachineName})";

    /// <summary>Closes the session (CloseSession to the agent) and the connection.</summary>
    public async Task DisconnectAsync(string reason)
    {
        var connection = Interlocked.Exchange(ref _connection, null);
        if (connection is null)
        {
            return;
        }

        _logger.LogInformation("Capture client disconnect: session={SessionId}, reason={Reason}", connection.SessionId, reason);
        _statsTimer?.Dispose();
        _statsTimer = null;
        var webrtc = Interlocked.Exchange(ref _webrtc, null);
        if (webrtc is not null)
        {
            await webrtc.DisposeAsync().ConfigureAwait(false);
        }

        await FrameIo.TryWriteCloseSessionAsync(connection.Stream, _write, connection.SessionId).ConfigureAwait(false);
        _readerCts?.Cancel();
        try
        {
            await connection.Stream.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
        }

        connection.TcpClient.Dispose();
        if (_reader is not null)
        {
            try
            {
                await _reader.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        FailPending(new IOException("Соединение закрыто."));
        _audio.Stop();
        lock (_decodeLock)
        {
            _decoder?.Dispose();
            _decoder = null;
            _decoderFailed = false;
            _reassembler.Reset();
        }
    }

    public void Dispose()
    {
        try
        {
            DisconnectAsync("disposed").GetAwaiter().GetResult();
        }
        catch
        {
        }

        _readerCts?.Dispose();
        _audio.Dispose();
    }

    private async Task StartWebrtcAsync(Guid sessionId, string ticket, WebrtcIceServerDto[] iceServers, CancellationToken ct)
    {
        var webrtc = new ViewerWebrtcSession(
            sessionId,
            ticket,
            iceServers,
            WebrtcTimeouts.DefaultConnectTimeoutMs,
            WebrtcTimeouts.DefaultFirstFrameTimeoutMs,
            _logger,
            (signaling, token) => SendJsonAsync(MessageType.WebrtcSignaling, signaling, token),
            (input, token) => SendAsync(MessageType.CaptureInput, input, token));
        webrtc.AccessUnitReceived += (annexB, keyframe) =>
        {
            if (webrtc.ShouldDecodeWebrtcVideo)
            {
                DecodeAndPublish(annexB, keyframe, 0, fromWebrtc: true);
            }
        };
        _webrtc = webrtc;
        try
        {
            await webrtc.StartAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The TCP video keeps running whatever became of the peer.
            _logger.LogWarning(ex, "WebRTC video path not started for session {SessionId}", sessionId);
        }
    }

    private async Task ReadLoopAsync(ConnectResult connection, CancellationToken ct)
    {
        var endedByAgent = false;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var received = await FrameIo.ReadFrameOwnedAsync(connection.Stream, ct).ConfigureAwait(false);
                if (received is null)
                {
                    break;
                }

                var (frame, owner) = received.Value;
                using (owner)
                {
                    if (!Dispatch(frame))
                    {
                        endedByAgent = true;
                        break;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Capture client reader failed");
        }

        FailPending(new IOException("Соединение с агентом прервано."));
        // An end the agent announced (Error / CloseSession) was already reported by Dispatch, with its reason.
        if (!endedByAgent && !ct.IsCancellationRequested && ReferenceEquals(_connection, connection))
        {
            FatalErrorReceived?.Invoke(ViewerErrorMessages.SessionEndedByHostText);
        }
    }

    /// <summary>False when the session ended.</summary>
    private bool Dispatch(WireFrame frame)
    {
        switch (frame.MessageType)
        {
            case MessageType.CaptureFrame:
                HandleCaptureFrame(frame.Payload.Span);
                break;
            case MessageType.AgentQueryResponse:
                var targets = HandshakeSerialization.FromUtf8Json<CaptureTargetsPayload>(frame.Payload);
                if (targets is not null)
                {
                    if (targets.Layout is not null)
                    {
                        DisplayLayoutReceived?.Invoke(targets.Layout);
                    }

                    _targets?.TrySetResult(targets);
                }

                break;
            case MessageType.FileManagerCommandResult:
                var fileResult = HandshakeSerialization.FromUtf8Json<RemoteFileCommandResultPayload>(frame.Payload);
                if (fileResult is not null && _fileCommands.TryGetValue(fileResult.RequestId, out var fileWaiter))
                {
                    fileWaiter.TrySetResult(fileResult);
                }

                break;
            case MessageType.TaskManagerCommandResult:
                var taskResult = HandshakeSerialization.FromUtf8Json<RemoteTaskCommandResultPayload>(frame.Payload);
                if (taskResult is not null && _taskCommands.TryGetValue(taskResult.RequestId, out var taskWaiter))
                {
                    taskWaiter.TrySetResult(taskResult);
                }

                break;
            case MessageType.FileTransferChunk:
            case MessageType.FileTransferChunkV2:
                // Chunks come in the codec's form; a peer of the first version sends them as JSON.
                var chunk = FileTransferChunkCodec.IsEncoded(frame.Payload.Span)
                    ? FileTransferChunkCodec.TryDecode(frame.Payload, out var decoded) ? decoded : null
                    : HandshakeSerialization.FromUtf8Json<RemoteFileTransferChunkPayload>(frame.Payload);
                if (chunk is not null)
                {
                    FileTransferChunkReceived?.Invoke(chunk);
                }

                break;
            case MessageType.FileTransferAck:
                var ack = HandshakeSerialization.FromUtf8Json<RemoteFileTransferAckPayload>(frame.Payload);
                if (ack is not null)
                {
                    FileTransferAckReceived?.Invoke(ack);
                }

                break;
            case MessageType.TerminalStart:
                _terminalStart?.TrySetResult(true);
                break;
            case MessageType.TerminalOutput:
                TerminalOutputReceived?.Invoke(frame.Payload.ToArray());
                break;
            case MessageType.TerminalClose:
                var closed = frame.Payload.IsEmpty ? null : HandshakeSerialization.FromUtf8Json<TerminalClosePayload>(frame.Payload);
                LastTerminalCloseReason = closed?.Reason ?? "";
                _terminalStart?.TrySetException(new InvalidOperationException(DescribeRefusal(LastTerminalCloseReason, "Терминал закрыт на удалённом компьютере.")));
                TerminalClosed?.Invoke();
                break;
            case MessageType.WebrtcSignaling:
                var signaling = HandshakeSerialization.FromUtf8Json<WebrtcSignalingPayload>(frame.Payload);
                if (signaling is not null)
                {
                    _webrtc?.HandleSignaling(signaling);
                }

                break;
            case MessageType.SessionNotice:
                var notice = HandshakeSerialization.FromUtf8Json<SessionNoticePayload>(frame.Payload);
                if (!string.IsNullOrWhiteSpace(notice?.Message))
                {
                    NoticeReceived?.Invoke(notice.Message);
                }

                break;
            case MessageType.Error:
                FatalErrorReceived?.Invoke(ViewerErrorMessages.Map(HandshakeSerialization.FromUtf8Json<ErrorPayload>(frame.Payload)!));
                return false;
            case MessageType.CloseSession:
                FatalErrorReceived?.Invoke(ViewerErrorMessages.SessionEndedByHostText);
                return false;
        }

        return true;
    }

    private void HandleCaptureFrame(ReadOnlySpan<byte> payload)
    {
        if (!CaptureProtocol.TryReadFrameHeader(payload, out var type, out var body))
        {
            return;
        }

        switch (type)
        {
            case (byte)CaptureMessageType.VideoConfig:
                if (CaptureProtocol.TryParseVideoConfigFrame(body, out var width, out var height, out var avcC))
                {
                    ConfigureDecoder(width, height, avcC);
                }

                break;
            case (byte)CaptureMessageType.VideoAccessUnit:
                if (CaptureProtocol.TryParseVideoAccessUnitFrame(body, out var flags, out var sequence, out var index, out var count, out var timestampUs, out var fragment))
                {
                    Interlocked.Add(ref _videoBytes, fragment.Length);
                    if (_reassembler.TryAddFragment(flags, sequence, index, count, timestampUs, fragment, out var accessUnit) && accessUnit is { } unit)
                    {
                        _webrtc?.NoteTcpAccessUnitReceived(unit.IsKeyframe);
                        if (_webrtc is null || _webrtc.ShouldDecodeTcpVideo)
                        {
                            DecodeAndPublish(H264AnnexB.ToAnnexB(unit.AccessUnit), unit.IsKeyframe, unit.TimestampUs, fromWebrtc: false);
                        }
                    }
                }

                break;
            case (byte)CaptureMessageType.DesktopReset:
                lock (_decodeLock)
                {
                    _reassembler.Reset();
                    _decoder?.Reset();
                }

                DesktopResetReceived?.Invoke();
                break;
            case (byte)CaptureMessageType.CursorState:
                if (CaptureProtocol.TryParseCursorStateFrame(body, out var cursorVisible, out var cursorX, out var cursorY))
                {
                    CursorStateReceived?.Invoke(cursorVisible, cursorX, cursorY);
                }

                break;
            case (byte)CaptureMessageType.Clipboard:
                if (ClipboardPayload.TryParseBody(body, out var manifest))
                {
                    ClipboardManifestReceived?.Invoke(manifest);
                }

                break;
            case (byte)CaptureMessageType.CaptureFailure:
                if (CaptureProtocol.TryParseCaptureFailureFrame(body, out var failure) && failure is not null)
                {
                    FatalErrorReceived?.Invoke(ViewerErrorMessages.Map(new ErrorPayload { Code = failure.Code, Message = DescribeRefusal(failure.Message, "") }));
                }

                break;
            case AudioConfigFrameType:
                if (CaptureAudioFrames.TryParseConfig(body, out var audioEnabled, out var codec, out var sampleRate, out var channels))
                {
                    _audioRemoteEnabled = audioEnabled;
                    _audioFormat = (codec, sampleRate, channels);
                    if (audioEnabled && _audioWanted)
                    {
                        _audio.ApplyConfig(true, codec, sampleRate, channels);
                    }
                    else if (!audioEnabled)
                    {
                        _audio.Stop();
                    }

                    AudioStateReceived?.Invoke(audioEnabled && _audioWanted, audioEnabled ? "enabled" : "remote_disabled");
                }

                break;
            case AudioPacketFrameType:
                if (_audioWanted && _audioRemoteEnabled && CaptureAudioFrames.TryParsePacket(body, out _, out var packet))
                {
                    _audio.SubmitPacket(packet);
                }

                break;
        }
    }

    private void ConfigureDecoder(int width, int height, ReadOnlySpan<byte> avcC)
    {
        _videoWidth = width;
        _videoHeight = height;
        lock (_decodeLock)
        {
            _reassembler.Reset();
            if (!MfH264FrameDecoder.IsSupported)
            {
                return;
            }

            try
            {
                _decoder ??= new MfH264FrameDecoder();
                _decoder.Configure(width, height, avcC);
                _decoderFailed = false;
                _webrtc?.NoteDecoderReconfigured();
            }
            catch (Exception ex)
            {
                _decoderFailed = true;
                _logger.LogWarning(ex, "H.264 decoder not configured for {Width}x{Height}", width, height);
                NoticeReceived?.Invoke("Не удалось запустить декодер видео: " + ex.Message);
            }
        }

        PublishStats();
    }

    private void DecodeAndPublish(byte[] annexB, bool keyframe, ulong timestampUs, bool fromWebrtc)
    {
        List<PooledPixelBuffer> pictures;
        lock (_decodeLock)
        {
            if (_decoder is null || _decoderFailed || annexB.Length == 0)
            {
                Interlocked.Increment(ref _framesDropped);
                return;
            }

            var started = Stopwatch.GetTimestamp();
            try
            {
                pictures = _decoder.Decode(annexB, keyframe, timestampUs);
            }
            catch (Exception ex)
            {
                // A broken picture: the decoder starts over at the next keyframe, which is asked for.
                _logger.LogDebug(ex, "H.264 access unit not decoded");
                _decoder.Reset();
                Interlocked.Increment(ref _framesDropped);
                _ = SendInputAsync(CaptureProtocol.BuildRequestKeyframeInput());
                return;
            }

            Interlocked.Add(ref _decodeTicks, Stopwatch.GetTimestamp() - started);
        }

        foreach (var picture in pictures)
        {
            Interlocked.Increment(ref _framesDecoded);
            _webrtc?.NoteDecodedFrame(fromWebrtc, keyframe);
            var handler = VideoFrameReceived;
            if (handler is null || (_webrtc is not null && !_webrtc.ShouldPresentDecodedFrame(fromWebrtc)))
            {
                picture.Dispose();
                continue;
            }

            // The receiver owns the picture from here and disposes it once drawn.
            handler(picture);
        }
    }

    /// <summary>Once a second: the HUD line and the viewer's stats for the helper's rate control.</summary>
    private void PublishStats()
    {
        var now = Stopwatch.GetTimestamp();
        var seconds = Math.Max(0.001, Stopwatch.GetElapsedTime(Interlocked.Exchange(ref _statsWindowStart, now), now).TotalSeconds);
        var decoded = Interlocked.Exchange(ref _framesDecoded, 0);
        var dropped = Interlocked.Exchange(ref _framesDropped, 0);
        var bytes = Interlocked.Exchange(ref _videoBytes, 0);
        var decodeTicks = Interlocked.Exchange(ref _decodeTicks, 0);
        var fps = decoded / seconds;
        var kbps = (int)(bytes * 8 / 1000 / seconds);
        var decodeMs = decoded > 0 ? (int)(decodeTicks * 1000 / Stopwatch.Frequency / decoded) : 0;
        var webrtc = _webrtc;
        var connection = _connection;
        if (connection is null)
        {
            return;
        }

        StreamHudUpdated?.Invoke(new CaptureStreamHudSnapshot(
            _videoWidth,
            _videoHeight,
            webrtc?.IsMediaLive == true ? webrtc.DecodedFps : fps,
            webrtc?.IsMediaLive == true ? webrtc.ReceiveKbps : kbps,
            decodeMs,
            connection.IsDirect,
            "h264",
            null,
            ViewerWebrtcVideoPath.TransportLabel(webrtc?.IsMediaLive == true),
            webrtc?.IceCandidateType,
            webrtc?.FallbackReason));
        if (_videoWidth > 0)
        {
            _ = SendAsync(
                MessageType.CaptureInput,
                CaptureProtocol.BuildViewerStatsInput(
                    1,
                    0,
                    (ushort)Math.Clamp(decodeMs, 0, ushort.MaxValue),
                    (ushort)Math.Clamp(dropped, 0, ushort.MaxValue),
                    (ushort)Math.Clamp(kbps, 0, ushort.MaxValue)),
                CancellationToken.None).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    /// <summary>An agent's refusal code as the user reads it (permission names stay as the agent gave them).</summary>
    private static string DescribeRefusal(string? code, string fallback)
    {
        var text = (code ?? "").Trim();
        if (text.Length == 0)
        {
            return fallback;
        }

        return text.StartsWith("permission_denied:", StringComparison.Ordinal)
            ? "Доступ запрещён на удалённом компьютере (" + text["permission_denied:".Length..] + ")."
            : text;
    }

    private void FailPending(Exception error)
    {
        foreach (var waiter in _fileCommands.Values)
        {
            waiter.TrySetException(error);
        }

        foreach (var waiter in _taskCommands.Values)
        {
            waiter.TrySetException(error);
        }

        _targets?.TrySetException(error);

        _terminalStart?.TrySetException(error);
    }

    private Task SendJsonAsync<T>(MessageType type, T payload, CancellationToken ct) =>
        SendAsync(type, HandshakeSerialization.ToUtf8Json(payload), ct);

    private async Task SendAsync(MessageType type, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var connection = _connection ?? throw new InvalidOperationException("Нет подключения к агенту.");
        await _write.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await FrameIo.WriteFrameAsync(connection.Stream, type, connection.SessionId, payload, ct).ConfigureAwait(false);
        }
        finally
        {
            _write.Release();
        }
    }
}
