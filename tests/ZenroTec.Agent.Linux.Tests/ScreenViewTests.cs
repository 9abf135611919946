using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ZenroTec.Agent.Capture;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;
using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent.Linux.Tests;

/// <summary>
/// Screen view as the viewer's capture client opens it on the direct port: the daemon makes the
/// capture sockets and starts the session host in the desktop user's session, which goes through
/// the portal (the stand-in) and sends H.264 from the session's PipeWire screen.
/// </summary>
[Collection(AgentMachineCollection.Name)]
public sealed class ScreenViewTests(AgentMachine machine)
{
    [Fact]
    public async Task Screen_view_brings_h264_from_the_session_host_and_takes_input_to_the_portal()
    {
        await machine.WaitForActiveSessionsAsync(0);
        var connectionId = await machine.RegisterConnectionAsync();
        var viewer = await SessionViewer.OpenAsync(machine, "direct", connectionId, ViewerLaunchModes.Capture);
        var relay = viewer.SessionId.ToString("N");
        try
        {
            await viewer.SendJsonAsync(MessageType.ViewerOpenSession, new OpenSessionPayload { Mode = ViewerLaunchModes.Capture, DesktopSessionId = AgentMachine.DesktopSessionId });

            // The decoder configuration first, then access units, a keyframe among the first.
            var (type, config) = await ReceiveCaptureAsync(viewer);
            Assert.Equal(CaptureMessageType.VideoConfig, type);
            Assert.True(CaptureProtocol.TryParseVideoConfigFrame(config, out var width, out var height, out var avcC));
            Assert.True(width > 0 && height > 0 && avcC.Length > 0, $"{width}x{height}");
            var keyframe = false;
            for (var units = 0; units < 30 && !keyframe; units++)
            {
                var (unitType, unit) = await ReceiveCaptureAsync(viewer);
                Assert.Equal(CaptureMessageType.VideoAccessUnit, unitType);
                Assert.True(CaptureProtocol.TryParseVideoAccessUnitFrame(unit, out var flags, out _, out _, out _, out _, out _));
                keyframe = (flags & CaptureProtocol.VideoFlagKeyframe) != 0;
            }
            Assert.True(keyframe, "no keyframe among the first 30 access units");

            // The admin window's private status names the capture's desktop session, as the public one does.
            var status = await machine.CtlAsync("""{"command":"get_private_status"}""");
            Assert.Equal(AgentMachine.DesktopSessionId, status.GetProperty("status").GetProperty("activeSessions")[0].GetProperty("desktopSessionId").GetString());

            // The chat token is in the session folder for the desktop user only: good for its desktop
            // session. Another local user knows the relay id and desktop session from the public
            // status, and with those its chat post and stop_capture are refused.
            var tokenPath = SessionPermissionsPaths.BuildChatTokenFilePath(relay);
            var token = machine.ReadFileAs(AgentMachine.DesktopUser, tokenPath);
            Assert.False(string.IsNullOrEmpty(token));
            Assert.Null(machine.ReadFileAs("nobody", tokenPath));
            Assert.True((await ChatStateAsync(AgentMachine.DesktopSessionId, token)).GetProperty("ok").GetBoolean());
            Assert.False((await ChatStateAsync("c8", token)).GetProperty("ok").GetBoolean());
            Assert.False((await StatusAsync(new { command = "post_capture_chat_message", desktopSessionId = AgentMachine.DesktopSessionId, chatSessionToken = relay, chatText = "x" })).GetProperty("ok").GetBoolean());
            Assert.False((await StatusAsync(new { command = "stop_capture", sessionId = relay, desktopSessionId = AgentMachine.DesktopSessionId, chatSessionToken = relay })).GetProperty("ok").GetBoolean());

            // The operator's mouse and keys reach the portal's RemoteDesktop calls.
            await viewer.SendAsync(MessageType.CaptureInput, Move(100, 50));
            await viewer.SendAsync(MessageType.CaptureInput, CaptureProtocol.WrapFrame((byte)CaptureMessageType.Key, [0x43, 0, 1]));
            await WaitForPortalAsync($"pointer-motion stream={machine.ScreenNode} x=100 y=50");
            await WaitForPortalAsync("keyboard-keycode key=46 state=1");

            // The local user switches the mouse off in the session host's panel, which keeps the
            // switches in the session folder the daemon prepared for that user: pointer moves stop there.
            var off = SessionPermissionsSnapshot.CreateInitial();
            off.SetEnabled(SessionPermissionId.MouseControl, false);
            machine.WriteFileAsDesktopUser(SessionPermissionsPaths.BuildPermissionsFilePath(relay), JsonSerializer.Serialize(off, ProtocolJson.Options));
            await Task.Delay(300);
            await viewer.SendAsync(MessageType.CaptureInput, Move(7, 8));
            await viewer.SendAsync(MessageType.CaptureInput, CaptureProtocol.WrapFrame((byte)CaptureMessageType.Key, [0x44, 0, 1]));
            await WaitForPortalAsync("keyboard-keycode key=32 state=1");
            Assert.DoesNotContain("x=7 y=8", File.ReadAllText(machine.PortalLog));

            // End in the panel: stop_capture on the public socket as the session host sends it
            // ends the capture and the viewer's session.
            var stop = await StatusAsync(new { command = "stop_capture", sessionId = relay, desktopSessionId = AgentMachine.DesktopSessionId, chatSessionToken = token });
            Assert.True(stop.GetProperty("ok").GetBoolean(), stop.ToString());
            var ended = await Assert.ThrowsAsync<InvalidDataException>(() => viewer.ReceiveAsync(MessageType.Heartbeat));
            Assert.Contains("CloseSession", ended.Message);
        }
        finally
        {
            await viewer.DisposeAsync();
        }

        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (AgentMachine.IsSessionHostRunning(relay))
        {
            Assert.True(DateTime.UtcNow < deadline, "session host still running");
            await Task.Delay(100);
        }

        // What the session left in /run: its permission folder and the capture sockets' lock files.
        Directory.Delete(SessionPermissionsPaths.BuildSessionDirectory(relay), recursive: true);
        foreach (var name in new[] { CapturePipeNames.Build(relay), CapturePipeNames.BuildInput(relay) })
            File.Delete(CapturePipeNames.BuildUnixSocketPath(name) + ".lock");
    }

    /// <summary>The next capture frame; a capture failure fails with the logs of the parts involved.</summary>
    private async Task<(CaptureMessageType Type, byte[] Body)> ReceiveCaptureAsync(SessionViewer viewer)
    {
        var frame = await viewer.ReceiveAsync(MessageType.CaptureFrame);
        Assert.True(CaptureProtocol.TryReadFrameHeader(frame, out var type, out var body));
        if (type == (byte)CaptureMessageType.CaptureFailure && CaptureProtocol.TryParseCaptureFailureFrame(body, out var failure))
            Assert.Fail($"capture failed: {failure!.Message}\n{Logs()}");
        return ((CaptureMessageType)type, body.ToArray());
    }

    private static byte[] Move(int x, int y)
    {
        var body = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(body, x);
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(4), y);
        return CaptureProtocol.WrapFrame((byte)CaptureMessageType.MouseMove, body);
    }

    private async Task WaitForPortalAsync(string line)
    {
        for (var i = 0; i < 250 && !File.ReadAllText(machine.PortalLog).Contains(line, StringComparison.Ordinal); i++)
            await Task.Delay(20);
        Assert.True(File.ReadAllText(machine.PortalLog).Contains(line, StringComparison.Ordinal), $"portal never took {line}\n{Logs()}");
    }

    private static Task<JsonElement> ChatStateAsync(string desktopSessionId, string chatToken)
        => StatusAsync(new { command = "get_capture_chat_state", desktopSessionId, chatSessionToken = chatToken });

    /// <summary>A request on the daemon's public status socket, as the session host sends it.</summary>
    private static async Task<JsonElement> StatusAsync(object request)
    {
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint("/run/zenrotec-agent/status.sock"));
        await using var stream = new NetworkStream(socket);
        await stream.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request) + "\n"));
        using var reader = new StreamReader(stream);
        return JsonDocument.Parse((await reader.ReadLineAsync())!).RootElement.Clone();
    }

    private string Logs()
        => string.Join("\n", new[] { machine.SessionHostLog, machine.PortalLog, machine.DaemonLog }
            .Select(path => path + ":\n" + (File.Exists(path) ? File.ReadAllText(path) : "(none)")));
}
