using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using ZenroTec.Agent.Capture;
using ZenroTec.Agent.Linux.SessionHost.Portal;
using ZenroTec.Protocol.Capture;
using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent.Linux.SessionHost.Capture;

/// <summary>
/// One screen-view capture: connects to the daemon's frame and input sockets of the relay session,
/// sends the portal streams as H.264 (and Opus when asked) capture-protocol frames, and applies
/// the operator's input and clipboard through the portal. Ends when either socket closes.
/// </summary>
internal sealed class LinuxCaptureHost
{
    private const byte StartupStateRunning = 1;
    private const byte StartupStatePaused = 3;
    private readonly LinuxCaptureStartOptions _options;
    private readonly PortalScreenViewSession _portal;
    private readonly RemoteInputActivity _activity;
    private readonly LinuxSessionPermissionManager _permissions;
    private readonly string _framePath;
    private readonly string _inputPath;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private Stream? _frameStream;
    private int _keyframeRequested;

    internal LinuxCaptureHost(LinuxCaptureStartOptions options, PortalScreenViewSession portal, RemoteInputActivity activity,
        string? framePath = null, string? inputPath = null)
    {
        _options = options;
        _portal = portal;
        _activity = activity;
        _permissions = new LinuxSessionPermissionManager(options.RelaySessionId);
        _framePath = framePath ?? CapturePipeNames.BuildUnixSocketPath(CapturePipeNames.Build(options.RelaySessionId));
        _inputPath = inputPath ?? CapturePipeNames.BuildUnixSocketPath(CapturePipeNames.BuildInput(options.RelaySessionId));
    }

    internal async Task RunAsync(CancellationToken cancellationToken)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        await using var frame = await ConnectAsync(_framePath, stop.Token).ConfigureAwait(false);
        await using var input = await ConnectAsync(_inputPath, stop.Token).ConfigureAwait(false);
        _frameStream = frame;

        GStreamerH264Pipeline video;
        try
        {
            // pipewiresrc duplicates the descriptor, so the portal keeps owning its handle.
            var fd = (int)_portal.PipeWireRemote.DangerousGetHandle();
            var sources = _portal.Streams.Select(s => new GStreamerPipeWireSource(fd, s.NodeId, s.Position.X, s.Position.Y)).ToList();
            video = new GStreamerH264Pipeline(sources, _options.BitrateKbps, _options.TargetFps, _options.GopFrames);
        }
        catch (Exception exception)
        {
            await SendAsync(CaptureProtocol.BuildCaptureFailureFrame("linux_capture_pipeline_failed", exception.Message), stop.Token).ConfigureAwait(false);
            throw;
        }

        using var clipboard = new PortalClipboardRelay(_portal.Clipboard,
            () => _permissions.Snapshot.IsEnabled(SessionPermissionId.Clipboard),
            SendAsync,
            error => Console.Error.WriteLine($"clipboard: {error.Code}: {error.Message}"));
        using (video)
        {
            var tasks = new List<Task>
            {
                Task.Factory.StartNew(() => VideoLoop(video, stop.Token), stop.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default),
                InputLoopAsync(input, clipboard, stop.Token),
                clipboard.RunAsync(stop.Token),
            };
            if (string.Equals(_options.AudioCodec, "opus", StringComparison.OrdinalIgnoreCase))
                tasks.Add(Task.Factory.StartNew(() => AudioLoop(stop.Token), stop.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default));
            // The first part to end (a closed socket, a failed pipeline) ends the capture.
            var first = await Task.WhenAny(tasks).ConfigureAwait(false);
            stop.Cancel();
            try { await Task.WhenAll(tasks).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (CaptureFrameConnectionException) { }
            if (first.IsFaulted && first.Exception!.InnerException is not (OperationCanceledException or CaptureFrameConnectionException))
                throw first.Exception.InnerException!;
        }
    }

    private static async Task<Stream> ConnectAsync(string path, CancellationToken cancellationToken)
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(path), cancellationToken).ConfigureAwait(false);
            var stream = new NetworkStream(socket, ownsSocket: true);
            await CapturePipeHandshake.WriteHelloAsync(stream, cancellationToken).ConfigureAwait(false);
            if (!await CapturePipeHandshake.ReadReadyAsync(stream, cancellationToken).ConfigureAwait(false))
            {
                await stream.DisposeAsync().ConfigureAwait(false);
                throw new CaptureFrameConnectionException($"Capture socket {path} did not answer 'ready'.");
            }
            return stream;
        }
        catch (SocketException exception)
        {
            socket.Dispose();
            throw new CaptureFrameConnectionException($"Cannot connect to capture socket {path}.", exception);
        }
    }

    /// <summary>One frame on the frame socket: Int32 LE length, then the frame.</summary>
    private async Task SendAsync(byte[] frame, CancellationToken cancellationToken)
    {
        var stream = _frameStream ?? throw new CaptureFrameConnectionException("Capture frame socket is not connected.");
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, frame.Length);
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await stream.WriteAsync(length, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            throw new CaptureFrameConnectionException("Capture frame socket closed.", exception);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private void Send(byte[] frame, CancellationToken cancellationToken) => SendAsync(frame, cancellationToken).GetAwaiter().GetResult();

    private ulong TimestampUs => (ulong)(_clock.Elapsed.Ticks / 10);

    private void VideoLoop(GStreamerH264Pipeline pipeline, CancellationToken cancellationToken)
    {
        uint sequence = 0;
        byte[]? sentAvcC = null;
        (int Width, int Height) sentSize = default;
        var paused = false;
        while (!cancellationToken.IsCancellationRequested)
        {
            // The local user switched the screen off: frames are dropped and the daemon's
            // first-frame watchdog is held.
            var screenAllowed = _permissions.Snapshot.IsEnabled(SessionPermissionId.ScreenView);
            if (screenAllowed == paused)
            {
                paused = !screenAllowed;
                Send(CaptureProtocol.BuildStartupStateFrame(paused ? StartupStatePaused : StartupStateRunning), cancellationToken);
                if (!paused) pipeline.TryForceKeyframe();
            }
            if (Interlocked.Exchange(ref _keyframeRequested, 0) == 1) pipeline.TryForceKeyframe();
            var sample = pipeline.TryReadSample();
            if (sample is null || paused) continue;
            byte flags = IsKeyframe(sample.AccessUnit) ? CaptureProtocol.VideoFlagKeyframe : (byte)0;
            if (sample.AvcC is { Length: > 0 } avcC && CaptureProtocol.IsValidVideoSize(sample.Width, sample.Height)
                && (sentAvcC is null || sentSize != (sample.Width, sample.Height) || !H264AvcC.IsSameDecoderConfiguration(sentAvcC, avcC)))
            {
                Send(CaptureProtocol.BuildVideoConfigFrame(sample.Width, sample.Height, avcC), cancellationToken);
                sentAvcC = avcC;
                sentSize = (sample.Width, sample.Height);
                flags |= CaptureProtocol.VideoFlagConfigChanged;
            }
            else if (sentAvcC is null)
            {
                // No decoder configuration yet: the viewer could not decode this unit.
                pipeline.TryForceKeyframe();
                continue;
            }
            foreach (var frame in CaptureProtocol.BuildVideoAccessUnitFrames(flags, sequence++, TimestampUs, sample.AccessUnit))
                Send(frame, cancellationToken);
        }
    }

    /// <summary>An access unit in AVC form (4-byte big-endian lengths) holding an IDR slice.</summary>
    internal static bool IsKeyframe(ReadOnlySpan<byte> accessUnit)
    {
        var offset = 0;
        while (offset + 4 < accessUnit.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(accessUnit[offset..]);
            offset += 4;
            if (length <= 0 || length > accessUnit.Length - offset) return false;
            if ((accessUnit[offset] & 0x1F) == 5) return true;
            offset += length;
        }
        return false;
    }

    private void AudioLoop(CancellationToken cancellationToken)
    {
        GStreamerOpusPipeline audio;
        try { audio = new GStreamerOpusPipeline(); }
        catch (Exception exception)
        {
            // The picture goes on without sound, as on Windows when loopback capture fails: this
            // part waits for the capture's end rather than ending it.
            Console.Error.WriteLine("capture audio: not started: " + exception.Message);
            cancellationToken.WaitHandle.WaitOne();
            return;
        }
        using (audio)
        {
            bool? sentEnabled = null;
            while (!cancellationToken.IsCancellationRequested)
            {
                var enabled = _permissions.Snapshot.IsEnabled(SessionPermissionId.Sound);
                if (enabled != sentEnabled)
                {
                    sentEnabled = enabled;
                    Send(CaptureAudioFrames.BuildConfigFrame(enabled, CaptureAudioFrames.OpusCodec, CaptureNegotiation.DefaultAudioSampleRate, CaptureNegotiation.DefaultAudioChannels), cancellationToken);
                }
                var packet = audio.TryReadPacket();
                if (packet is null)
                {
                    cancellationToken.WaitHandle.WaitOne(5);
                    continue;
                }
                if (enabled) Send(CaptureAudioFrames.BuildPacketFrame(TimestampUs, packet), cancellationToken);
            }
        }
    }

    private async Task InputLoopAsync(Stream input, PortalClipboardRelay clipboard, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        while (!cancellationToken.IsCancellationRequested)
        {
            if (!await ReadExactAsync(input, header, cancellationToken).ConfigureAwait(false)) return;
            var length = BinaryPrimitives.ReadInt32LittleEndian(header);
            if (length <= 0 || length > 8 * 1024 * 1024) return;
            var frame = new byte[length];
            if (!await ReadExactAsync(input, frame, cancellationToken).ConfigureAwait(false)) return;
            try
            {
                await HandleInputAsync(frame, clipboard, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Console.Error.WriteLine("capture input frame failed: " + exception.Message);
            }
        }
    }

    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            int n;
            try { n = await stream.ReadAsync(buffer.AsMemory(read), cancellationToken).ConfigureAwait(false); }
            catch (IOException) { return false; }
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    internal async Task HandleInputAsync(byte[] frame, PortalClipboardRelay clipboard, CancellationToken cancellationToken)
    {
        if (!CaptureProtocol.TryReadFrameHeader(frame, out var type, out _)) return;
        var body = frame.AsMemory(1);
        var permissions = _permissions.Snapshot;
        var pointer = permissions.IsEnabled(SessionPermissionId.MouseControl);
        var keyboard = permissions.IsEnabled(SessionPermissionId.KeyboardControl);
        switch ((CaptureMessageType)type)
        {
            case CaptureMessageType.MouseMove when body.Length >= 8 && pointer:
                await MovePointerAsync(body.Span).ConfigureAwait(false);
                break;
            case CaptureMessageType.MouseButton when body.Length >= 10 && pointer:
                await MovePointerAsync(body.Span).ConfigureAwait(false);
                await _portal.NotifyPointerButtonAsync(PortalInputMapper.MapButton(body.Span[8]), body.Span[9] != 0).ConfigureAwait(false);
                break;
            case CaptureMessageType.MouseWheel when body.Length >= 10 && pointer:
                var steps = PortalInputMapper.MapWheelSteps(BinaryPrimitives.ReadInt16LittleEndian(body.Span[8..]));
                await MovePointerAsync(body.Span).ConfigureAwait(false);
                if (steps != 0) await _portal.NotifyPointerAxisDiscreteAsync(0, steps).ConfigureAwait(false);
                break;
            case CaptureMessageType.Key when body.Length >= 3 && keyboard:
                if (PortalInputMapper.TryMapKey(BinaryPrimitives.ReadUInt16LittleEndian(body.Span), out var key))
                {
                    _activity.MarkRemoteInput();
                    await _portal.NotifyKeyboardKeycodeAsync(key, body.Span[2] != 0).ConfigureAwait(false);
                }
                break;
            case CaptureMessageType.CtrlAltDel when keyboard:
                _activity.MarkRemoteInput();
                int[] chord = [PortalInputMapper.EvdevLeftCtrl, PortalInputMapper.EvdevLeftAlt, PortalInputMapper.EvdevDelete];
                foreach (var code in chord) await _portal.NotifyKeyboardKeycodeAsync(code, true).ConfigureAwait(false);
                foreach (var code in chord.Reverse()) await _portal.NotifyKeyboardKeycodeAsync(code, false).ConfigureAwait(false);
                break;
            case CaptureMessageType.RequestKeyframe:
                Interlocked.Exchange(ref _keyframeRequested, 1);
                break;
            case CaptureMessageType.Clipboard:
                await clipboard.ApplyInputAsync(body.ToArray(), cancellationToken).ConfigureAwait(false);
                break;
            case CaptureMessageType.ClipboardSync:
                clipboard.HandleSyncCommand(body.ToArray());
                break;
        }
    }

    private Task MovePointerAsync(ReadOnlySpan<byte> body)
    {
        var (node, x, y) = PortalInputMapper.MapPointer(_portal.Streams,
            BinaryPrimitives.ReadInt32LittleEndian(body), BinaryPrimitives.ReadInt32LittleEndian(body[4..]));
        _activity.MarkRemoteInput();
        return _portal.NotifyPointerMotionAbsoluteAsync(node, x, y);
    }
}
