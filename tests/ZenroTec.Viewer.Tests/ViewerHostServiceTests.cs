using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using ZenroTec.Agent.Capture;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;
using ZenroTec.Protocol.Security;
using ZenroTec.Viewer.Services;

namespace ZenroTec.Viewer.Tests;

/// <summary>
/// Viewer-host mode as App starts it: <see cref="ViewerHostService"/> created with the app folder
/// listens on TCP <see cref="ViewerBuildConstants.ViewerHostDirectConnectPort"/>, checks the PIN and
/// the plan (the portal is unreachable here, so the free plan), launches the capture helper with the
/// session's pipes and relays between the helper and the viewer. The helper is a script that records
/// its arguments; the test plays its side of the pipes (Linux capture sockets, so it runs as root,
/// as the Linux agent tests do).
/// </summary>
public sealed class ViewerHostServiceTests : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    private readonly string _work = Path.Combine(Path.GetTempPath(), "zenrotec-viewer-host-" + Guid.NewGuid().ToString("N"));
    private readonly string _appDirectory;
    private string? _sessionId;

    public ViewerHostServiceTests()
    {
        _appDirectory = Path.Combine(_work, "app");
        var helper = Path.Combine(_work, "embedded", "AgentCaptureRuntime", "ZenroTec.Agent.Capture.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(helper)!);
        File.WriteAllText(helper, $"#!/bin/sh\necho $$ > '{_work}/helper.pid'\nprintf '%s\\n' \"$@\" > '{_work}/helper.args.tmp'\nmv '{_work}/helper.args.tmp' '{_work}/helper.args'\nexec sleep 30\n");
        File.SetUnixFileMode(helper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Where the viewer keeps its unpacked capture runtime (and codec DLLs).
        Environment.SetEnvironmentVariable("ZENROTEC_EMBEDDED_ROOT", _work);
    }

    public void Dispose()
    {
        var pidFile = Path.Combine(_work, "helper.pid");
        if (File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile).Trim(), out var pid))
        {
            try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { } catch (InvalidOperationException) { }
        }

        Directory.Delete(_work, recursive: true);
        // The helper's pid marker (kept: a script is no helper the host may kill).
        if (_sessionId is not null && Directory.Exists(CaptureHostStatePaths.BuildSessionDirectory(_sessionId)))
        {
            Directory.Delete(CaptureHostStatePaths.BuildSessionDirectory(_sessionId), recursive: true);
        }
    }

    [Fact]
    public async Task Viewer_with_the_current_pin_gets_the_helpers_frames_and_a_second_viewer_meets_the_free_plan_limit()
    {
        var secret = ScreenViewPinCode.GenerateSecret();
        ViewerHostPinStore.Save(_appDirectory, new ViewerHostPinStore.Settings { PinSecret = secret });
        using var host = new ViewerHostService(NullLogger<ViewerHostService>.Instance, NullLoggerFactory.Instance) { AppDirectory = _appDirectory };

        using var viewer = await ConnectAsync();
        await SendRequestAsync(viewer, ScreenViewPinCode.Compute(secret, DateTimeOffset.UtcNow));
        var (type, payload) = await ReadAsync(viewer);
        Assert.Equal(MessageType.SessionOpened, type);
        var opened = HandshakeSerialization.FromUtf8Json<SessionOpenedPayload>(payload)!;
        _sessionId = opened.SessionId;
        Assert.Equal("h264", opened.CaptureNegotiated?.VideoCodec);

        // The helper was started for this session, in host mode, with its two pipes.
        var args = await WaitForHelperArgumentsAsync();
        Assert.Equal(opened.SessionId, ValueAfter(args, "--relay-session"));
        Assert.Contains("--host-mode", args);
        Assert.Equal(CapturePipeNames.Build(opened.SessionId), ValueAfter(args, "--pipe"));

        // The helper's side: both pipes, hello/ready, then one frame each way.
        using var framePipe = await ConnectHelperPipeAsync(ValueAfter(args, "--pipe"));
        using var inputPipe = await ConnectHelperPipeAsync(ValueAfter(args, "--input-pipe"));
        var config = CaptureProtocol.BuildVideoConfigFrame(1280, 720, [1, 0x42, 0xC0, 0x1F]);
        await framePipe.WriteAsync(BitConverter.GetBytes(config.Length));
        await framePipe.WriteAsync(config);
        (type, payload) = await ReadAsync(viewer);
        Assert.Equal(MessageType.CaptureFrame, type);
        Assert.Equal(config, payload);

        var keyframeRequest = CaptureProtocol.BuildRequestKeyframeInput();
        await FrameIo.WriteFrameAsync(viewer.GetStream(), MessageType.CaptureInput, Guid.Parse(opened.SessionId), keyframeRequest, CancellationToken.None);
        var length = new byte[4];
        await inputPipe.ReadExactlyAsync(length).AsTask().WaitAsync(Wait);
        var input = new byte[BitConverter.ToInt32(length)];
        await inputPipe.ReadExactlyAsync(input).AsTask().WaitAsync(Wait);
        Assert.Equal(keyframeRequest, input);

        // Free plan: one session at a time.
        using (var second = await ConnectAsync())
        {
            await SendRequestAsync(second, ScreenViewPinCode.Compute(secret, DateTimeOffset.UtcNow));
            (type, payload) = await ReadAsync(second);
            Assert.Equal(MessageType.Error, type);
            Assert.Equal(ViewerErrorCodes.PlanLimitReached, HandshakeSerialization.FromUtf8Json<ErrorPayload>(payload)!.Code);
        }

        // Once the first viewer closes, its plan slot is free again.
        await FrameIo.WriteFrameAsync(viewer.GetStream(), MessageType.CloseSession, Guid.Parse(opened.SessionId), ReadOnlyMemory<byte>.Empty, CancellationToken.None);
        var deadline = Stopwatch.StartNew();
        while (host.ActiveSessionCount > 0 && deadline.Elapsed < Wait)
        {
            await Task.Delay(100);
        }

        Assert.Equal(0, host.ActiveSessionCount);
    }

    [Fact]
    public async Task Without_a_pin_set_up_or_with_a_wrong_pin_no_session_opens()
    {
        using (var host = new ViewerHostService(NullLogger<ViewerHostService>.Instance, NullLoggerFactory.Instance) { AppDirectory = _appDirectory })
        {
            using var viewer = await ConnectAsync();
            await SendRequestAsync(viewer, "123456");
            var (type, payload) = await ReadAsync(viewer);
            Assert.Equal(MessageType.Error, type);
            var error = HandshakeSerialization.FromUtf8Json<ErrorPayload>(payload)!;
            Assert.Equal(ScreenViewAuthStates.PinRequired, error.Code);
            Assert.Equal("PIN-код на этом компьютере не настроен.", error.Message);
        }

        var secret = ScreenViewPinCode.GenerateSecret();
        ViewerHostPinStore.Save(_appDirectory, new ViewerHostPinStore.Settings { PinSecret = secret });
        using (var host = new ViewerHostService(NullLogger<ViewerHostService>.Instance, NullLoggerFactory.Instance) { AppDirectory = _appDirectory })
        {
            var wrong = Enumerable.Range(0, 3).Select(i => new string((char)('1' + i), 6))
                .First(code => !ScreenViewPinCode.Verify(code, secret, DateTimeOffset.UtcNow));
            using var viewer = await ConnectAsync();
            await SendRequestAsync(viewer, wrong);
            var (type, payload) = await ReadAsync(viewer);
            Assert.Equal(MessageType.Error, type);
            Assert.Equal(ScreenViewAuthStates.PinInvalid, HandshakeSerialization.FromUtf8Json<ErrorPayload>(payload)!.Code);
        }

        Assert.False(File.Exists(Path.Combine(_work, "helper.args")));
    }

    private static async Task<TcpClient> ConnectAsync()
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ViewerBuildConstants.ViewerHostDirectConnectPort);
        return client;
    }

    private static Task SendRequestAsync(TcpClient viewer, string pin) =>
        FrameIo.WriteFrameAsync(viewer.GetStream(), MessageType.ViewerRequest, Guid.Empty,
            HandshakeSerialization.ToUtf8Json(new ViewerRequestPayload { PinCode = pin, CaptureCapabilities = ["h264", "backpressure"] }),
            CancellationToken.None);

    private static async Task<(MessageType Type, byte[] Payload)> ReadAsync(TcpClient viewer)
    {
        var read = await FrameIo.ReadFrameOwnedAsync(viewer.GetStream(), CancellationToken.None).WaitAsync(Wait)
                   ?? throw new EndOfStreamException("The host closed the connection.");
        using (read.Owner)
        {
            return (read.Frame.MessageType, read.Frame.Payload.ToArray());
        }
    }

    private async Task<string[]> WaitForHelperArgumentsAsync()
    {
        var path = Path.Combine(_work, "helper.args");
        var deadline = Stopwatch.StartNew();
        while (!File.Exists(path))
        {
            Assert.True(deadline.Elapsed < Wait, "The capture helper was not started.");
            await Task.Delay(50);
        }

        return await File.ReadAllLinesAsync(path);
    }

    private static string ValueAfter(string[] args, string name) => args[Array.IndexOf(args, name) + 1];

    /// <summary>
    /// Hands the socket to this (root) user as the agent daemon does for its helper, then connects
    /// and does the hello/ready handshake.
    /// </summary>
    private static async Task<Stream> ConnectHelperPipeAsync(string pipeName)
    {
        LinuxCaptureEndpoint.Grant(pipeName, 0);
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(CapturePipeNames.BuildUnixSocketPath(pipeName)));
        var stream = new NetworkStream(socket, ownsSocket: true);
        await CapturePipeHandshake.WriteHelloAsync(stream, CancellationToken.None);
        Assert.True(await CapturePipeHandshake.ReadReadyAsync(stream, CancellationToken.None).WaitAsync(Wait));
        return stream;
    }
}
