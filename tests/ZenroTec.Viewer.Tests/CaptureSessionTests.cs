using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ZenroTec.Agent.Capture;
using ZenroTec.Agent.Control;
using ZenroTec.Agent.Linux.Tests;
using ZenroTec.ConnectionFile;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Session;
using ZenroTec.Viewer.Services;

namespace ZenroTec.Viewer.Tests;

/// <summary>
/// The screen view's side jobs as CaptureViewModel, TerminalSessionController, FileManagerViewModel
/// and TaskManagerViewModel run them through <see cref="CaptureClientService"/> (redeemed code →
/// connection parameters → ConnectionRouter → the session), against the stand-in relay and the
/// Linux agent daemon with its FileHelper in the desktop user's session.
/// </summary>
[Collection(ViewerMachineCollection.Name)]
public sealed class CaptureSessionTests(ViewerMachine machine)
{
    private static readonly ViewerNetworkOptions Network = new() { RelayTlsServerName = "relay.example" };
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task Terminal_runs_what_is_typed_and_closes_on_request()
    {
        using var client = await ConnectAsync(ViewerLaunchModes.Capture);
        var output = new StringBuilder();
        var seen = new SemaphoreSlim(0);
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.TerminalOutputReceived += bytes =>
        {
            lock (output)
                output.Append(Encoding.UTF8.GetString(bytes));
            seen.Release();
        };
        client.TerminalClosed += () => closed.TrySetResult();

        await client.OpenTerminalSessionAsync(_connection!, CancellationToken.None);
        await client.ResizeTerminalAsync(100, 30);
        await client.SendTerminalInputAsync("echo zen$((6*7)); stty size\r");
        await WaitForOutputAsync(output, seen, "30 100");
        await client.CloseTerminalAsync(CancellationToken.None);
        await closed.Task.WaitAsync(Wait);

        Assert.Contains("zen42", output.ToString());
        Assert.Equal("closed_by_viewer", client.LastTerminalCloseReason);
    }

    [Fact]
    public async Task Standalone_terminal_refused_by_the_agent_leaves_the_controller_with_the_agents_reason()
    {
        // The daemon has no dedicated terminal user, and a standalone shell is never run as root.
        var connection = await RedeemAsync("Standalone PC");
        using var client = NewClient();
        using var controller = new TerminalSessionController(client, connection, NullLogger.Instance);

        controller.StartAutoConnect();

        await controller.Ready.WaitAsync(Wait);
        Assert.False(controller.IsConnected);
        Assert.Equal("terminal_user_session_unavailable", client.LastTerminalCloseReason);
        Assert.Equal(client.LastTerminalCloseReason, controller.LastError);
        Assert.False(client.IsConnected);
    }

    [Fact]
    public async Task Screen_view_the_agent_cannot_start_ends_with_its_reason_and_the_session_stays()
    {
        using var client = await ConnectAsync(ViewerLaunchModes.Capture);
        var targets = await client.ListWindowsSessionsAsync(CancellationToken.None);
        var desktop = Assert.Single(targets.DesktopSessions);
        var failure = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.FatalErrorReceived += message => failure.TrySetResult(message);

        await client.OpenCaptureAsync(_connection!, 0, "default", "all", null, CancellationToken.None, desktop.SessionId);

        // The daemon runs with Linux screen view switched off; the refusal leaves the session open.
        Assert.Equal("Linux Screen View is disabled by the rollout flag.", await failure.Task.WaitAsync(Wait));
        Assert.True((await client.ListWindowsSessionsAsync(CancellationToken.None)).Ok);
    }

    [Fact]
    public async Task Screen_view_of_the_desktop_session_brings_the_session_hosts_video_config_and_access_units()
    {
        // The rollout flag switched on where an administrator sets it; the daemon reads it at each check.
        const string settings = "/etc/zenrotec-agent/appsettings.json";
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        await File.WriteAllTextAsync(settings, """{"Agent":{"LinuxScreenViewEnabled":true}}""");
        var relay = "";
        try
        {
            using var client = await ConnectAsync(ViewerLaunchModes.Capture);
            relay = client.SessionId.ToString("N");
            var targets = await client.ListWindowsSessionsAsync(CancellationToken.None);
            Assert.True(targets.Ok, targets.Message);
            var desktop = Assert.Single(targets.DesktopSessions);
            Assert.Equal(AgentMachine.DesktopSessionId, desktop.SessionId);
            var failure = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var streaming = new TaskCompletionSource<CaptureStreamHudSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.FatalErrorReceived += message => failure.TrySetResult(message);
            // The HUD line, once a second: the size from the video config, the rate from the access units' bytes
            // (this machine has no H.264 decoder, so no pictures follow).
            client.StreamHudUpdated += hud => { if (hud.Width > 0 && hud.ReceiveKbps > 0) streaming.TrySetResult(hud); };

            await client.OpenCaptureAsync(_connection!, 0, "default", "all", null, CancellationToken.None, desktop.SessionId);

            var first = await Task.WhenAny(streaming.Task, failure.Task).WaitAsync(Wait);
            if (first == failure.Task)
                Assert.Fail($"capture failed: {await failure.Task}\n{File.ReadAllText(machine.SessionHostLog)}");
            var hud = await streaming.Task;
            Assert.Equal((320, 240), (hud.Width, hud.Height));
            Assert.Equal("h264", hud.VideoCodec);

            // The session chat the launch handed out: the operator's line and activity reach the
            // desktop user's side in the daemon, and the user's answer comes back to the operator.
            await using var chat = new CaptureChatClientService(NullLogger<CaptureChatClientService>.Instance);
            var answer = new TaskCompletionSource<CaptureChatMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            chat.MessageReceived += message => { if (message.SenderRole == CaptureChatSenderRoles.AgentUser) answer.TrySetResult(message); };
            await chat.ConnectAsync(_chat!, ViewerMachine.PortalBaseUrl, CancellationToken.None);
            // The desktop user's chat token, from the session folder the daemon wrote it into.
            var token = machine.ReadFileAs(ViewerMachine.DesktopUser, SessionPermissionsPaths.BuildChatTokenFilePath(relay))!;
            await ChatStateAsync(token, state => state.IsConnected);
            await chat.SendMessageAsync("Добрый день", "Иван");
            await chat.SendActivityAsync(CaptureChatActivityKinds.InputEnabled, "Иван");
            var seen = await ChatStateAsync(token, state => state.Messages.Count == 2);
            Assert.Equal(("viewer", "Добрый день", 1), (seen.Messages[0].SenderRole, seen.Messages[0].Text, seen.UnreadCount));
            Assert.True(CaptureChatSenderRoles.IsSystem(seen.Messages[1].SenderRole));
            var posted = await new AgentControlClient().SendAsync(new AgentControlRequest
            {
                Command = "post_capture_chat_message", DesktopSessionId = desktop.SessionId, ChatSessionToken = token, ChatText = "Спасибо"
            }, CancellationToken.None);
            Assert.True(posted!.Ok, posted.Message);
            Assert.Equal("Спасибо", (await answer.Task.WaitAsync(Wait)).Text);
        }
        finally
        {
            File.Delete(settings);
        }

        // The viewer gone, the session host ends; what it left in /run goes too.
        for (var i = 0; i < 100 && AgentMachine.IsSessionHostRunning(relay); i++)
            await Task.Delay(100);
        Assert.False(AgentMachine.IsSessionHostRunning(relay), "session host still running");
        Directory.Delete(SessionPermissionsPaths.BuildSessionDirectory(relay), recursive: true);
        foreach (var name in new[] { CapturePipeNames.Build(relay), CapturePipeNames.BuildInput(relay) })
            File.Delete(CapturePipeNames.BuildUnixSocketPath(name) + ".lock");
    }

    [Fact]
    public async Task Session_the_agent_ends_is_reported_once()
    {
        using var client = await ConnectAsync(ViewerLaunchModes.Capture);
        var ends = new List<string>();
        client.FatalErrorReceived += message => { lock (ends) ends.Add(message); };

        var kicked = await new AgentControlClient().SendAsync(new AgentControlRequest { Command = "kick_session", SessionId = client.SessionId.ToString("N") }, CancellationToken.None);

        Assert.True(kicked!.Ok, kicked.Message);
        for (var i = 0; i < 100 && ends.Count == 0; i++)
            await Task.Delay(50);
        await Task.Delay(500);
        lock (ends)
            Assert.Equal([ViewerErrorMessages.SessionEndedByHostText], ends);
    }

    [Fact]
    public async Task Task_manager_lists_the_machines_processes()
    {
        using var client = await ConnectAsync(ViewerLaunchModes.Capture);

        var result = await client.SendTaskCommandAsync(new RemoteTaskCommandPayload { Command = RemoteTaskCommandNames.ListProcesses }, CancellationToken.None);

        Assert.True(result.Ok, result.Message);
        Assert.Contains(result.Processes, p => p.ProcessId == machine.DaemonProcessId);
        Assert.Equal(result.Processes.Length, result.Stats!.ProcessCount);
    }

    [Fact]
    public async Task Files_are_listed_downloaded_and_uploaded_as_the_desktop_user()
    {
        using var client = await ConnectAsync(ViewerLaunchModes.Capture);
        var sessions = await client.ListWindowsSessionsAsync(CancellationToken.None);
        Assert.True(sessions.Ok, sessions.Message);
        Assert.Contains(sessions.DesktopSessions, s => s.UserName == ViewerMachine.DesktopUser);

        var content = RandomNumberGenerator.GetBytes(700_000);
        var remotePath = machine.WriteUserFile("viewer-download.bin", content);
        var listing = await client.SendFileCommandAsync(new RemoteFileCommandPayload { Command = RemoteFileCommandNames.ListDirectory, Path = machine.DesktopUserHome }, CancellationToken.None);
        Assert.True(listing.Ok, listing.Message);
        Assert.Equal(content.Length, Assert.Single(listing.Entries, e => e.Name == "viewer-download.bin").Size);

        var (downloaded, final) = await DownloadAsync(client, remotePath);
        Assert.True(final.Ok, final.Message);
        Assert.Equal(content, downloaded);

        var uploaded = RandomNumberGenerator.GetBytes(600_000);
        var done = await UploadAsync(client, Path.Combine(machine.DesktopUserHome, "viewer-upload.bin"), uploaded);
        Assert.True(done.Ok, done.Message);
        Assert.Equal(uploaded.Length, done.Offset);
        var stored = Path.Combine(machine.DesktopUserHome, "viewer-upload.bin");
        Assert.Equal(uploaded, await File.ReadAllBytesAsync(stored));
    }

    [Fact]
    public async Task Download_of_a_file_the_desktop_user_cannot_read_ends_with_a_failed_final_chunk()
    {
        using var client = await ConnectAsync(ViewerLaunchModes.Capture);
        var remotePath = machine.WriteUserFile("root-only.bin", RandomNumberGenerator.GetBytes(1000), owner: "root", mode: "600");

        var (downloaded, final) = await DownloadAsync(client, remotePath);

        Assert.False(final.Ok);
        Assert.False(string.IsNullOrWhiteSpace(final.Message));
        Assert.Empty(downloaded);
    }

    [Fact]
    public async Task Upload_chunk_that_skips_bytes_is_refused_in_its_ack_and_the_upload_does_not_complete()
    {
        using var client = await ConnectAsync(ViewerLaunchModes.Capture);
        var target = Path.Combine(machine.DesktopUserHome, "viewer-gap.bin");
        var start = await client.SendFileCommandAsync(new RemoteFileCommandPayload
        {
            Command = RemoteFileCommandNames.StartUpload, TargetPath = target, FileName = "viewer-gap.bin", FileSize = 2000
        }, CancellationToken.None);
        Assert.True(start.Ok, start.Message);
        var acks = new BlockingCollection<RemoteFileTransferAckPayload>();
        var finals = new TaskCompletionSource<RemoteFileTransferChunkPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.FileTransferAckReceived += acks.Add;
        client.FileTransferChunkReceived += chunk => { if (chunk.IsFinal) finals.TrySetResult(chunk); };

        // The second half arrives first: its end offset does not follow what the helper holds.
        await client.SendFileTransferChunkAsync(UploadChunk(start, 2000, new byte[1000], isFinal: false));
        var ack = await Task.Run(() => acks.Take()).WaitAsync(Wait);
        await client.SendFileTransferChunkAsync(UploadChunk(start, 2000, [], isFinal: true));
        var final = await finals.Task.WaitAsync(Wait);

        Assert.False(ack.Ok);
        Assert.Equal("transfer_offset_mismatch", ack.Message);
        Assert.False(final.Ok);
        Assert.Equal(0, final.Offset);
        Assert.False(File.Exists(target));
    }

    private ViewerConnectionParams? _connection;
    private CaptureChatBootstrap? _chat;

    /// <summary>The desktop user's chat as the session host polls it on the daemon's public socket.</summary>
    private static async Task<AgentCaptureChatStateDto> ChatStateAsync(string token, Func<AgentCaptureChatStateDto, bool> until)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (true)
        {
            var response = await new AgentControlClient().SendAsync(new AgentControlRequest
            {
                Command = "get_capture_chat_state", DesktopSessionId = AgentMachine.DesktopSessionId, ChatSessionToken = token
            }, CancellationToken.None);
            Assert.True(response!.Ok, response.Message);
            if (until(response.ChatState!))
                return response.ChatState!;
            Assert.True(DateTime.UtcNow < deadline, JsonSerializer.Serialize(response.ChatState));
            await Task.Delay(200);
        }
    }

    private async Task<CaptureClientService> ConnectAsync(string launchMode)
    {
        var client = NewClient();
        _connection = await RedeemAsync("Capture PC", launchMode);
        await client.ConnectAsync(_connection, launchMode, CancellationToken.None);
        return client;
    }

    private async Task<ViewerConnectionParams> RedeemAsync(string displayName, string? launchMode = null)
    {
        var code = await machine.IssueAccessCodeAsync(displayName, launchMode);
        var redeemed = await new ViewerConnectionCodeClient(ViewerMachine.PortalBaseUrl).RedeemAsync(code);
        Assert.True(redeemed.Ok, redeemed.ErrorCode + " " + redeemed.Message);
        _chat = redeemed.Chat;
        return ViewerConnectionProfileMapping.BuildConnectionParams(JsonSerializer.Deserialize<ConnectionProfile>(redeemed.ProfileJson)!);
    }

    private static CaptureClientService NewClient() =>
        new(
            new ConnectionRouter(NullLogger<ConnectionRouter>.Instance, Network),
            new ViewerWebrtcIceClient(ViewerMachine.PortalBaseUrl, NullLogger<ViewerWebrtcIceClient>.Instance),
            NullLogger<CaptureClientService>.Instance);

    private static async Task WaitForOutputAsync(StringBuilder output, SemaphoreSlim seen, string text)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (true)
        {
            lock (output)
            {
                if (output.ToString().Contains(text, StringComparison.Ordinal))
                    return;
            }

            Assert.True(await seen.WaitAsync(deadline - DateTime.UtcNow), "terminal output so far: " + output);
        }
    }

    /// <summary>As FileManagerViewModel downloads: every data chunk written and acknowledged with its end offset, until the final chunk.</summary>
    private static async Task<(byte[] Data, RemoteFileTransferChunkPayload Final)> DownloadAsync(CaptureClientService client, string path)
    {
        var received = new MemoryStream();
        var final = new TaskCompletionSource<RemoteFileTransferChunkPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        string? transferId = null;
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.FileTransferChunkReceived += async chunk =>
        {
            await ready.Task;
            if (chunk.TransferId != transferId || chunk.Direction != RemoteFileTransferDirections.Download)
                return;
            if (chunk.Data is { Length: > 0 })
            {
                received.Write(chunk.Data);
                await client.SendFileTransferAckAsync(new RemoteFileTransferAckPayload
                {
                    TransferId = chunk.TransferId, RequestId = chunk.RequestId, Direction = RemoteFileTransferDirections.Download, Offset = received.Length, Ok = true
                });
            }

            if (chunk.IsFinal)
                final.TrySetResult(chunk);
        };

        var start = await client.SendFileCommandAsync(new RemoteFileCommandPayload { Command = RemoteFileCommandNames.StartDownload, Path = path }, CancellationToken.None);
        Assert.True(start.Ok, start.Message);
        transferId = start.TransferId;
        ready.SetResult();
        var last = await final.Task.WaitAsync(Wait);
        return (received.ToArray(), last);
    }

    /// <summary>As FileManagerViewModel uploads: each chunk waits for its ack, then an empty final chunk answered by the helper's final chunk.</summary>
    private static async Task<RemoteFileTransferChunkPayload> UploadAsync(CaptureClientService client, string targetPath, byte[] content)
    {
        var start = await client.SendFileCommandAsync(new RemoteFileCommandPayload
        {
            Command = RemoteFileCommandNames.StartUpload, TargetPath = targetPath, FileName = Path.GetFileName(targetPath), FileSize = content.Length
        }, CancellationToken.None);
        Assert.True(start.Ok, start.Message);
        var acks = new BlockingCollection<RemoteFileTransferAckPayload>();
        var final = new TaskCompletionSource<RemoteFileTransferChunkPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.FileTransferAckReceived += ack => { if (ack.TransferId == start.TransferId) acks.Add(ack); };
        client.FileTransferChunkReceived += chunk => { if (chunk.TransferId == start.TransferId && chunk.IsFinal) final.TrySetResult(chunk); };

        const int chunkSize = 256 * 1024;
        for (var offset = 0; offset < content.Length; offset += chunkSize)
        {
            var data = content[offset..Math.Min(content.Length, offset + chunkSize)];
            await client.SendFileTransferChunkAsync(UploadChunk(start, content.Length, data, isFinal: false, end: offset + data.Length));
            var ack = await Task.Run(() => acks.Take()).WaitAsync(Wait);
            Assert.True(ack.Ok && ack.Offset == offset + data.Length, ack.Message);
        }

        await client.SendFileTransferChunkAsync(UploadChunk(start, content.Length, [], isFinal: true, end: content.Length));
        return await final.Task.WaitAsync(Wait);
    }

    private static RemoteFileTransferChunkPayload UploadChunk(RemoteFileCommandResultPayload start, long total, byte[] data, bool isFinal, long? end = null) => new()
    {
        TransferId = start.TransferId,
        RequestId = start.RequestId,
        Direction = RemoteFileTransferDirections.Upload,
        FileName = start.FileName,
        Offset = end ?? total,
        TotalBytes = total,
        Data = data,
        IsFinal = isFinal
    };
}
