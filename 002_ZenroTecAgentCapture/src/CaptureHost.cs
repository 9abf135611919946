using System.Buffers.Binary;
using System.Diagnostics;
using System.Drawing;
using System.IO.Pipes;
using SkiaSharp;
using ZenroTec.AuditLog;
using ZenroTec.Agent.Capture.Audio;
using ZenroTec.Agent.Capture.Clipboard;
using ZenroTec.Agent.Capture.Input;
using ZenroTec.Agent.Capture.Screen;
using ZenroTec.Agent.Capture.Session;
using ZenroTec.Agent.Capture.Ui;
using ZenroTec.Agent.Capture.Video;
using ZenroTec.Protocol.Capture;
using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent.Capture;

/// <summary>
/// The helper's work once started: the frame and input pipes (client side, "hello"/"ready"), the
/// capture → encode → send loop under the adaptive controller, input applied to the desktop,
/// clipboard and loopback audio. Ends when the server closes a pipe, when the desktop needs another
/// helper (restart), or when capture fails for good.
/// </summary>
internal sealed class CaptureHost : IDisposable
{
    public const int ExitOk = 0;
    public const int ExitPipeFailed = 2;
    public const int ExitDesktopRestart = 3;
    public const int ExitCaptureFailed = 4;

    private const int PipeConnectTimeoutMs = 30_000;
    private const int FirstFrameTimeoutMs = 10_000;
    private const int UacCheckIntervalMs = 500;
    private const byte StartupStateRunning = 1;
    private const byte StartupStatePaused = 3;

    private readonly CaptureLaunchOptions _options;
    private readonly SessionPermissionManager _permissions;
    private readonly CaptureNegotiatedPayload _negotiated;
    private readonly CaptureAdaptiveStreamController _controller;
    private readonly object _controllerLock = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly CaptureInputInjector _injector = new();
    private NamedPipeClientStream? _framePipe;
    private NamedPipeClientStream? _inputPipe;
    private CaptureClipboardSync? _clipboard;
    private WasapiLoopbackCapture? _audioCapture;
    private OpusAudioEncoder? _audioEncoder;
    private bool _audioEnabledSent;
    private int _keyframeRequested;
    private string _operatorName = "";
    private long _lastCursorSaveTick;
    private (bool Visible, int X, int Y)? _sentCursor;
    private int _exitCode = ExitOk;

    public CaptureHost(CaptureLaunchOptions options, SessionPermissionManager permissions)
    {
        _options = options;
        _permissions = permissions;
        _negotiated = options.ToNegotiatedPayload();
        _controller = new CaptureAdaptiveStreamController(
            options.MaxBitrateKbps,
            options.TargetFps,
            options.MaxLongEdge,
            options.FixedQuality);
    }

    /// <summary>Raised (on the input thread) when the remote operator cursor is switched or moves.</summary>
    public event Action<bool, string, Point?>? OperatorCursorChanged;

    public int Run()
    {
        try
        {
            if (!ConnectPipesAsync().GetAwaiter().GetResult())
            {
                return ExitPipeFailed;
            }

            RestoreOperatorCursor();
            var inputThread = new Thread(InputLoop) { IsBackground = true, Name = "ZenroTecCaptureInput" };
            inputThread.Start();
            _clipboard = new CaptureClipboardSync(() => _permissions.IsEnabled(SessionPermissionId.Clipboard), Send);
            _clipboard.Start();
            StartAudio();
            VideoLoop();
            return _exitCode;
        }
        catch (Exception ex)
        {
            _ = GlobalLogger.Instance.LogAsync("capture host failed: " + ex, ZenroTecAuditLogLevel.Error);
            TrySendFailure("capture_helper_failed", ex.Message);
            return ExitCaptureFailed;
        }
        finally
        {
            _stop.Cancel();
        }
    }

    public void Stop() => _stop.Cancel();

    public void Dispose()
    {
        _stop.Cancel();
        _audioCapture?.Dispose();
        _audioEncoder?.Dispose();
        _clipboard?.Dispose();
        _framePipe?.Dispose();
        _inputPipe?.Dispose();
    }

    private async Task<bool> ConnectPipesAsync()
    {
        _framePipe = await ConnectAsync(_options.PipeName).ConfigureAwait(false);
        _inputPipe = _framePipe is null ? null : await ConnectAsync(_options.InputPipeName).ConfigureAwait(false);
        return _framePipe is not null && _inputPipe is not null;
    }

    private async Task<NamedPipeClientStream?> ConnectAsync(string name)
    {
        var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(PipeConnectTimeoutMs, _stop.Token).ConfigureAwait(false);
            await CapturePipeHandshake.WriteHelloAsync(pipe, _stop.Token).ConfigureAwait(false);
            if (await CapturePipeHandshake.ReadReadyAsync(pipe, _stop.Token).ConfigureAwait(false))
            {
                return pipe;
            }

            _ = GlobalLogger.Instance.LogAsync($"capture pipe {name}: the server did not answer 'ready'.", ZenroTecAuditLogLevel.Error);
        }
        catch (Exception ex)
        {
            _ = GlobalLogger.Instance.LogAsync($"capture pipe {name}: connect failed: {ex.Message}", ZenroTecAuditLogLevel.Error);
        }

        pipe.Dispose();
        return null;
    }

    /// <summary>One frame on the frame pipe: Int32 LE length, then the frame. Any writer thread may call it.</summary>
    private void Send(byte[] frame)
    {
        var pipe = _framePipe;
        if (pipe is null || _stop.IsCancellationRequested)
        {
            return;
        }

        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, frame.Length);
        _writeLock.Wait();
        try
        {
            pipe.Write(length);
            pipe.Write(frame);
            pipe.Flush();
        }
        catch (IOException)
        {
            // The server went away: everything stops.
            _stop.Cancel();
        }
        catch (ObjectDisposedException)
        {
            _stop.Cancel();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private void TrySendFailure(string code, string message)
    {
        try
        {
            Send(CaptureProtocol.BuildCaptureFailureFrame(code, message));
        }
        catch
        {
        }
    }

    private void InputLoop()
    {
        var pipe = _inputPipe!;
        var header = new byte[4];
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                if (!ReadExactly(pipe, header))
                {
                    break;
                }

                var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                if (length <= 0 || length > 8 * 1024 * 1024)
                {
                    break;
                }

                var frame = new byte[length];
                if (!ReadExactly(pipe, frame))
                {
                    break;
                }

                try
                {
                    HandleInput(frame);
                }
                catch (Exception ex)
                {
                    _ = GlobalLogger.Instance.LogAsync("capture input frame failed: " + ex.Message, ZenroTecAuditLogLevel.Warning);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }

        _ = GlobalLogger.Instance.LogAsync("capture input pipe closed; the helper stops.", ZenroTecAuditLogLevel.Info);
        _stop.Cancel();
    }

    private static bool ReadExactly(Stream stream, byte[] buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0)
            {
                return false;
            }

            read += n;
        }

        return true;
    }

    internal void HandleInput(ReadOnlySpan<byte> frame)
    {
        if (!CaptureProtocol.TryReadFrameHeader(frame, out var type, out var body))
        {
            return;
        }

        switch ((CaptureMessageType)type)
        {
            case CaptureMessageType.MouseMove when body.Length >= 8:
            {
                var x = BinaryPrimitives.ReadInt32LittleEndian(body);
                var y = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
                if (_permissions.IsEnabled(SessionPermissionId.MouseControl))
                {
                    _injector.MoveMouse(x, y);
                }

                if (_operatorName.Length > 0)
                {
                    OperatorCursorChanged?.Invoke(true, _operatorName, new Point(x, y));
                    var now = Environment.TickCount64;
                    if (now - _lastCursorSaveTick >= 1000)
                    {
                        _lastCursorSaveTick = now;
                        CaptureSessionUiState.TrySaveOperatorCursor(_options.RelaySessionId, true, _operatorName, new Point(x, y));
                    }
                }

                break;
            }

            case CaptureMessageType.MouseButton when body.Length >= 10:
                if (_permissions.IsEnabled(SessionPermissionId.MouseControl))
                {
                    _injector.MouseButton(
                        BinaryPrimitives.ReadInt32LittleEndian(body),
                        BinaryPrimitives.ReadInt32LittleEndian(body[4..]),
                        body[8],
                        body[9] != 0);
                }

                break;

            case CaptureMessageType.MouseWheel when body.Length >= 10:
                if (_permissions.IsEnabled(SessionPermissionId.MouseControl))
                {
                    _injector.MouseWheelAt(
                        BinaryPrimitives.ReadInt32LittleEndian(body),
                        BinaryPrimitives.ReadInt32LittleEndian(body[4..]),
                        BinaryPrimitives.ReadInt16LittleEndian(body[8..]));
                }

                break;

            case CaptureMessageType.Key when body.Length >= 3:
                if (_permissions.IsEnabled(SessionPermissionId.KeyboardControl))
                {
                    _injector.Key(BinaryPrimitives.ReadUInt16LittleEndian(body), body[2] != 0);
                }

                break;

            case CaptureMessageType.CtrlAltDel:
                if (_permissions.IsEnabled(SessionPermissionId.KeyboardControl))
                {
                    _injector.CtrlAltDel();
                }

                break;

            case CaptureMessageType.RemoteOperatorCursor:
                if (CaptureProtocol.TryParseRemoteOperatorCursorInput(body, out var enabled, out var name))
                {
                    _operatorName = enabled ? name : "";
                    CaptureSessionUiState.TrySaveOperatorCursor(_options.RelaySessionId, enabled, name);
                    if (enabled && name.Length > 0)
                    {
                        _permissions.UpdateOperatorInfo(name, _permissions.Snapshot.OperatorMachine);
                    }

                    OperatorCursorChanged?.Invoke(enabled, name, null);
                }

                break;

            case CaptureMessageType.RequestKeyframe:
                Interlocked.Exchange(ref _keyframeRequested, 1);
                break;

            case CaptureMessageType.ViewerStats:
                if (CaptureProtocol.TryParseViewerStatsInput(body, out var statsEnabled, out var queue, out var decodeMs, out var drops, out var receiveKbps)
                    && statsEnabled)
                {
                    lock (_controllerLock)
                    {
                        _controller.OnViewerStats(queue, decodeMs, drops, receiveKbps);
                    }
                }

                break;

            case CaptureMessageType.WebrtcStats:
                if (CaptureProtocol.TryParseWebrtcStatsInput(
                        body, out var p2pLive, out _, out _, out var framesDecoded, out var framesDropped, out _, out _,
                        out var maxLongEdge, out var maxBitrateKbps, out var maxFps))
                {
                    lock (_controllerLock)
                    {
                        _controller.SetP2pLive(p2pLive, maxLongEdge, maxBitrateKbps, maxFps);
                        // The stats input carries per-second decoded and dropped frame counts; it has no
                        // receive rate, jitter or RTT, so those stay 0 and only drops count as loss.
                        _controller.OnWebrtcStats(framesDecoded, 0, framesDropped, 0, 0);
                    }
                }

                break;

            case CaptureMessageType.Clipboard:
                _clipboard?.ApplyRemote(body);
                break;

            case CaptureMessageType.ClipboardSync:
                if (CaptureProtocol.TryParseRemoteOperatorCursorInput(body, out var syncRequested, out _))
                {
                    _clipboard?.SetRequested(syncRequested);
                }

                break;
        }
    }

    private void RestoreOperatorCursor()
    {
        // A helper restarted for a desktop switch shows the operator cursor its predecessor showed.
        if (CaptureSessionUiState.TryLoadOperatorCursor(_options.RelaySessionId, out var enabled, out var name) && enabled)
        {
            _operatorName = name ?? "";
            Point? position = CaptureSessionUiState.TryLoadOperatorCursorPosition(_options.RelaySessionId, out var saved) ? saved : null;
            OperatorCursorChanged?.Invoke(true, _operatorName, position);
        }
    }

    private void StartAudio()
    {
        if (!CaptureNegotiation.IsOpusAudio(_negotiated.AudioCodec))
        {
            return;
        }

        try
        {
            _audioEncoder = new OpusAudioEncoder(_negotiated.AudioSampleRate, _negotiated.AudioChannels, _negotiated.AudioBitrateBps);
            var started = Stopwatch.StartNew();
            _audioCapture = new WasapiLoopbackCapture(
                _negotiated.AudioSampleRate,
                _negotiated.AudioChannels,
                _negotiated.AudioFrameSizeSamples,
                pcm => OnAudioFrame(pcm, (ulong)started.Elapsed.Ticks / 10));
            _audioCapture.Start();
        }
        catch (Exception ex)
        {
            _ = GlobalLogger.Instance.LogAsync("capture audio: loopback capture not started: " + ex.Message, ZenroTecAuditLogLevel.Warning);
            _audioCapture?.Dispose();
            _audioCapture = null;
        }
    }

    private void OnAudioFrame(short[] pcm, ulong timestampUs)
    {
        var enabled = _permissions.IsEnabled(SessionPermissionId.Sound);
        if (enabled != _audioEnabledSent)
        {
            _audioEnabledSent = enabled;
            Send(CaptureAudioFrames.BuildConfigFrame(enabled, CaptureAudioFrames.OpusCodec, _negotiated.AudioSampleRate, (byte)_negotiated.AudioChannels));
        }

        if (enabled && _audioEncoder!.TryEncode(pcm, out var packet))
        {
            Send(CaptureAudioFrames.BuildPacketFrame(timestampUs, packet));
        }
    }

    private void VideoLoop()
    {
        var gdiFallbackUsed = string.Equals(_options.CaptureBackend, CaptureScreenBackend.Gdi, StringComparison.Ordinal)
                              && !string.Equals(_options.Encoder, "nvenc", StringComparison.OrdinalIgnoreCase);
        var pipeline = VideoPipeline.Create(_options, _options.CaptureBackend, _options.Encoder);
        try
        {
            var started = Stopwatch.StartNew();
            var attemptStarted = Environment.TickCount64;
            var lastUacCheck = 0L;
            var paused = false;
            uint sequence = 0;

            while (!_stop.IsCancellationRequested)
            {
                var frameStart = Environment.TickCount64;

                if (pipeline.Capture.TryConsumeDesktopRestartRequest())
                {
                    _exitCode = ExitDesktopRestart;
                    return;
                }

                if (!_options.SecureDesktop && frameStart - lastUacCheck >= UacCheckIntervalMs)
                {
                    lastUacCheck = frameStart;
                    if (CaptureDesktopNames.ShouldRequestUacDesktopTransition(bornOnSecureDesktop: false))
                    {
                        _ = GlobalLogger.Instance.LogAsync("capture: UAC prompt on the secure desktop; handing over to a secure helper.", ZenroTecAuditLogLevel.Info);
                        _exitCode = ExitDesktopRestart;
                        return;
                    }
                }

                if (pipeline.Capture.TryConsumeDesktopReset())
                {
                    Send(CaptureProtocol.BuildDesktopResetFrame());
                    pipeline.ResetStream();
                }

                // The local user switched the screen off: nothing is captured and the server's
                // first-frame watchdog is held.
                var screenAllowed = _permissions.IsEnabled(SessionPermissionId.ScreenView);
                if (screenAllowed == paused)
                {
                    paused = !screenAllowed;
                    Send(CaptureProtocol.BuildStartupStateFrame(paused ? StartupStatePaused : StartupStateRunning));
                    if (!paused)
                    {
                        pipeline.Encoder?.ForceKeyframe();
                    }
                }

                if (paused)
                {
                    attemptStarted = Environment.TickCount64;
                    _stop.Token.WaitHandle.WaitOne(200);
                    continue;
                }

                // The viewer's remote cursor overlay: the cursor state each time it changes.
                if (pipeline.Capture.TryGetCursorState(out var cursor) && _sentCursor != (cursor.Visible, cursor.X, cursor.Y))
                {
                    _sentCursor = (cursor.Visible, cursor.X, cursor.Y);
                    Send(CaptureProtocol.BuildCursorStateFrame(cursor.Visible, cursor.X, cursor.Y));
                }

                bool skip;
                int targetFrameMs, maxLongEdge;
                lock (_controllerLock)
                {
                    skip = _controller.TryConsumeSkipFrame();
                    targetFrameMs = _controller.TargetFrameMs;
                    maxLongEdge = Math.Min(_controller.EffectiveMaxLongEdge, _options.MaxLongEdge > 0 ? _options.MaxLongEdge : int.MaxValue);
                }

                if (!skip)
                {
                    if (Interlocked.Exchange(ref _keyframeRequested, 0) == 1)
                    {
                        pipeline.Encoder?.ForceKeyframe();
                    }

                    var timestampUs = (ulong)started.Elapsed.Ticks / 10;
                    var encodeWatch = Stopwatch.StartNew();
                    var unit = pipeline.CaptureAndEncode(maxLongEdge, timestampUs, _negotiated, _options.TargetFps);
                    encodeWatch.Stop();
                    if (unit is { } au && au.AccessUnit.Length > 0)
                    {
                        SendAccessUnit(pipeline, au, ref sequence);
                        lock (_controllerLock)
                        {
                            if (_controller.ApplyAfterEncode(encodeWatch.ElapsedMilliseconds, pipeline.SetBitrateKbps))
                            {
                                _ = GlobalLogger.Instance.LogAsync($"capture adaptive: long edge now {_controller.EffectiveMaxLongEdge}.", ZenroTecAuditLogLevel.Info);
                            }

                            if (_controller.ShouldLogAdaptive(Environment.TickCount64, 5000))
                            {
                                _ = GlobalLogger.Instance.LogAsync("capture encoded stats: " + _controller.FormatStatusLine() + pipeline.DescribeInput(), ZenroTecAuditLogLevel.Debug);
                            }
                        }
                    }
                }

                // First-frame watchdog: a backend or encoder that produces nothing gets one fallback
                // to GDI capture with the software encoder; if that fails too, the failure is reported.
                if (sequence == 0 && Environment.TickCount64 - attemptStarted > FirstFrameTimeoutMs)
                {
                    if (!gdiFallbackUsed)
                    {
                        gdiFallbackUsed = true;
                        _ = GlobalLogger.Instance.LogAsync(
                            $"capture: no frame within {FirstFrameTimeoutMs / 1000} s on {pipeline.Describe()}; falling back to GDI capture with the software encoder.",
                            ZenroTecAuditLogLevel.Warning);
                        pipeline.Dispose();
                        pipeline = VideoPipeline.Create(_options, CaptureScreenBackend.Gdi, "software");
                        attemptStarted = Environment.TickCount64;
                        continue;
                    }

                    TrySendFailure("capture_first_frame_timeout", "Захват экрана не выдал ни одного кадра.");
                    _exitCode = ExitCaptureFailed;
                    return;
                }

                var elapsed = Environment.TickCount64 - frameStart;
                var wait = targetFrameMs - (int)elapsed;
                if (wait > 0)
                {
                    _stop.Token.WaitHandle.WaitOne(wait);
                }
            }
        }
        finally
        {
            pipeline.Dispose();
        }
    }

    private void SendAccessUnit(VideoPipeline pipeline, H264EncodedAccessUnit au, ref uint sequence)
    {
        byte flags = au.IsKeyframe ? CaptureProtocol.VideoFlagKeyframe : (byte)0;
        var avcC = au.AvcC;
        if (avcC is { Length: > 0 } && pipeline.NeedsConfig(avcC))
        {
            Send(CaptureProtocol.BuildVideoConfigFrame(pipeline.Width, pipeline.Height, avcC));
            pipeline.MarkConfigSent(avcC);
            flags |= CaptureProtocol.VideoFlagConfigChanged;
        }
        else if (!pipeline.ConfigSent)
        {
            // No decoder configuration yet: the viewer could not decode this unit.
            pipeline.Encoder?.ForceKeyframe();
            return;
        }

        var sent = 0;
        foreach (var frame in CaptureProtocol.BuildVideoAccessUnitFrames(flags, sequence++, au.TimestampUs, au.AccessUnit))
        {
            Send(frame);
            sent += frame.Length;
        }

        lock (_controllerLock)
        {
            _controller.OnBytesSent(sent);
        }
    }

    /// <summary>One capture backend with one encoder, sized to the stream.</summary>
    private sealed class VideoPipeline : IDisposable
    {
        private readonly CaptureLaunchOptions _options;
        private readonly string _backend;
        private readonly string _encoderName;
        private byte[]? _nv12Pool;
        private byte[]? _sentAvcC;
        private bool _bitmapDeliveryEnabled;
        private bool _texturePath;

        private VideoPipeline(CaptureLaunchOptions options, string backend, string encoderName, IScreenCapture capture)
        {
            _options = options;
            _backend = backend;
            _encoderName = encoderName;
            Capture = capture;
        }

        public IScreenCapture Capture { get; }

        public IVideoEncoder? Encoder { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public bool ConfigSent => _sentAvcC is not null;

        public static VideoPipeline Create(CaptureLaunchOptions options, string backend, string encoderName)
        {
            Rectangle? bounds = options.HasFixedBounds
                ? new Rectangle(options.CaptureDisplayLeft, options.CaptureDisplayTop, options.CaptureDisplayWidth, options.CaptureDisplayHeight)
                : null;
            IScreenCapture? capture = null;
            // The secure desktop (Winlogon, UAC) is captured with GDI only.
            if (!options.SecureDesktop
                && WgcScreenCapture.TryCreate(options.CaptureDisplayMode, options.CaptureDisplayId, bounds, options.MaxLongEdge, backend, out var wgc))
            {
                capture = wgc;
            }

            capture ??= string.Equals(backend, CaptureScreenBackend.Gdi, StringComparison.Ordinal)
                ? new GdiScreenCapture(options.CaptureDisplayMode, options.CaptureDisplayId, bounds, options.MaxLongEdge, options.SecureDesktop, options.ResolveTargetSessionId())
                : new DdaScreenCapture(options.CaptureDisplayMode, options.CaptureDisplayId, bounds, options.MaxLongEdge, options.SecureDesktop, options.ResolveTargetSessionId());
            return new VideoPipeline(options, backend, encoderName, capture);
        }

        public string Describe() => $"backend={Capture.GetType().Name} ({_backend}) encoder={_encoderName}";

        public string DescribeInput() => Encoder is NvencVideoEncoder ? $" texturePath={_texturePath}" : "";

        public bool NeedsConfig(byte[] avcC) => _sentAvcC is null || !H264AvcC.IsSameDecoderConfiguration(_sentAvcC, avcC);

        public void MarkConfigSent(byte[] avcC) => _sentAvcC = avcC;

        public void SetBitrateKbps(int kbps) => Encoder?.SetBitrateKbps(kbps);

        /// <summary>After a desktop reset the viewer restarts its decoder: config and a keyframe go out again.</summary>
        public void ResetStream()
        {
            _sentAvcC = null;
            Encoder?.ForceKeyframe();
        }

        public H264EncodedAccessUnit? CaptureAndEncode(int maxLongEdge, ulong timestampUs, CaptureNegotiatedPayload negotiated, int fps)
        {
            if (Encoder is null)
            {
                Encoder = CreateEncoder();
                _texturePath = _options.UseDirectD3DTexture && Encoder.SupportsD3DTextureInput && Capture.GetD3DDevice() is not null;
                Encoder.AllowTextureReadback = true;
            }

            if (_texturePath)
            {
                try
                {
                    var unit = TryEncodeTexture(maxLongEdge, timestampUs, negotiated);
                    if (unit is not null || !_texturePath)
                    {
                        return unit;
                    }

                    return null;
                }
                catch (BitmapInputRequiredException ex)
                {
                    _ = GlobalLogger.Instance.LogAsync("capture: texture input refused, using bitmaps: " + ex.Message, ZenroTecAuditLogLevel.Warning);
                    _texturePath = false;
                    Encoder.UseBitmapInput();
                }
            }

            if (!_bitmapDeliveryEnabled)
            {
                _bitmapDeliveryEnabled = true;
                Capture.EnableBitmapDelivery(fps);
            }

            var frame = Capture.TryCaptureFrameWithDirtyRects();
            var bitmap = frame?.Bitmap;
            if (bitmap is null)
            {
                return null;
            }

            try
            {
                // Nothing changed on screen since the last frame.
                if (!frame!.IsFullFrame && frame.DirtyRects is { Length: 0 } && frame.MoveRects is not { Length: > 0 } && ConfigSent)
                {
                    return null;
                }

                var (width, height) = ScreenCaptureScaler.GetScaledDimensions(bitmap.Width, bitmap.Height, maxLongEdge);
                EnsureConfigured(width, height, negotiated);
                using var sized = width == bitmap.Width && height == bitmap.Height ? null : ScreenCaptureScaler.ScaleTo(bitmap, width, height);
                var nv12 = Nv12FrameConverter.FromBgraBitmapPooled(sized ?? bitmap, ref _nv12Pool);
                return Encoder!.EncodeFrame(nv12, timestampUs);
            }
            finally
            {
                bitmap.Dispose();
            }
        }

        private H264EncodedAccessUnit? TryEncodeTexture(int maxLongEdge, ulong timestampUs, CaptureNegotiatedPayload negotiated)
        {
            var changed = Capture.UsesGpuFrameTickForHwPath
                ? Capture.TryConsumeGpuFrameUpdate()
                : Capture.TryCaptureDirtyRectsOnly() is { Length: > 0 };
            var texture = Capture.TryGetLastD3DTexture();
            if (texture is null || (!changed && ConfigSent))
            {
                return null;
            }

            var desc = texture.Description;
            var (width, height) = ScreenCaptureScaler.GetScaledDimensions((int)desc.Width, (int)desc.Height, maxLongEdge);
            EnsureConfigured(width, height, negotiated);
            return Encoder!.TryEncodeD3DTexture(texture, timestampUs, width, height);
        }

        private void EnsureConfigured(int width, int height, CaptureNegotiatedPayload negotiated)
        {
            if (width == Width && height == Height)
            {
                return;
            }

            Width = width;
            Height = height;
            Encoder!.Configure(width, height, negotiated);
            Encoder.ForceKeyframe();
            _sentAvcC = null;
        }

        private IVideoEncoder CreateEncoder()
        {
            if (string.Equals(_encoderName, "nvenc", StringComparison.OrdinalIgnoreCase))
            {
                var nvenc = new NvencVideoEncoder();
                nvenc.SetDevice(Capture.GetD3DDevice());
                return nvenc;
            }

            return new OpenH264VideoEncoder();
        }

        public void Dispose()
        {
            Encoder?.Dispose();
            Capture.Dispose();
        }
    }
}
