using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent.Linux.Tests;

/// <summary>
/// Capture-mode sessions against the running daemon, as the viewer's capture client speaks them:
/// terminal, task manager and the file manager through the FileHelper in the desktop user's session.
/// </summary>
[Collection(AgentMachineCollection.Name)]
public sealed class RemoteSessionTests(AgentMachine machine)
{
    [Theory]
    [InlineData("direct")]
    [InlineData("relay")]
    public async Task Capture_session_runs_a_terminal_command_lists_processes_and_moves_files_as_the_desktop_user(string route)
    {
        await machine.WaitForActiveSessionsAsync(0);
        var connectionId = await machine.RegisterConnectionAsync();
        await using var viewer = await SessionViewer.OpenAsync(machine, route, connectionId, ViewerLaunchModes.Capture);

        // The desktop session the file manager runs in is listed for the viewer.
        await viewer.SendJsonAsync(MessageType.AgentQuery, new AgentQueryPayload { Query = CaptureSessionQueries.ListCaptureTargets });
        var targets = await viewer.ReceiveJsonAsync<CaptureTargetsPayload>(MessageType.AgentQueryResponse);
        Assert.True(targets.Ok, targets.Message);
        var desktop = Assert.Single(targets.DesktopSessions);
        Assert.Equal(AgentMachine.DesktopUser, desktop.GetProperty("userName").GetString());
        Assert.True(desktop.GetProperty("supportsFileManager").GetBoolean(), desktop.ToString());

        // Screen view itself: ScreenViewTests.
        Assert.True(desktop.GetProperty("supportsScreenView").GetBoolean(), desktop.ToString());

        // Terminal: a shell on a pty runs what is typed.
        await viewer.SendJsonAsync(MessageType.TerminalStart, new TerminalStartPayload { Shell = TerminalShellIds.Bash });
        await viewer.ReceiveJsonAsync<TerminalStartPayload>(MessageType.TerminalStart);
        await viewer.SendAsync(MessageType.TerminalInput, Encoding.UTF8.GetBytes("echo zen$((6*7)); tty\n"));
        var output = await viewer.ReadTerminalUntilAsync("zen42");
        Assert.Contains("/dev/pts/", await viewer.ReadTerminalUntilAsync("/dev/pts/", output));
        await viewer.SendAsync(MessageType.TerminalClose, []);
        Assert.Equal("closed_by_viewer", (await viewer.ReceiveJsonAsync<TerminalClosePayload>(MessageType.TerminalClose)).Reason);

        // Task manager: the daemon itself is among the processes.
        await viewer.SendJsonAsync(MessageType.TaskManagerCommand, new RemoteTaskCommandPayload { RequestId = "t1", Command = RemoteTaskCommandNames.ListProcesses });
        var tasks = await viewer.ReceiveJsonAsync<RemoteTaskCommandResultPayload>(MessageType.TaskManagerCommandResult);
        Assert.True(tasks.Ok, tasks.Message);
        Assert.Equal("t1", tasks.RequestId);
        Assert.Contains(tasks.Processes!, p => p.ProcessId == machine.DaemonProcessId && p.UserName == "root");
        Assert.Equal(tasks.Processes!.Length, tasks.Stats!.ProcessCount);

        // Files: listing, a download and an upload through the FileHelper, which runs as the desktop user.
        var name = "remote-" + route + ".bin";
        var content = RandomNumberGenerator.GetBytes(600_000);
        var remotePath = machine.WriteUserFile(name, content);
        var listing = await viewer.FileCommandAsync(new RemoteFileCommandPayload { Command = RemoteFileCommandNames.ListDirectory, Path = machine.DesktopUserHome });
        Assert.True(listing.Ok, listing.Message);
        Assert.Equal(content.Length, Assert.Single(listing.Entries, e => e.Name == name).Size);

        Assert.Equal(content, await viewer.DownloadAsync(remotePath));

        var uploaded = RandomNumberGenerator.GetBytes(300_000);
        // A Windows viewer joins the remote folder and the name with its own separator.
        var uploadPath = machine.DesktopUserHome + "\\uploaded-" + route + ".bin";
        await viewer.UploadAsync(uploadPath, uploaded);
        var stored = Path.Combine(machine.DesktopUserHome, "uploaded-" + route + ".bin");
        Assert.Equal(uploaded, await File.ReadAllBytesAsync(stored));
        Assert.Equal(AgentMachine.DesktopUser, OwnerOf(stored));
    }

    [Fact]
    public async Task Switched_off_permissions_refuse_commands_files_and_the_terminal()
    {
        var connectionId = await machine.RegisterConnectionAsync();
        await using var viewer = await SessionViewer.OpenAsync(machine, "relay", connectionId, ViewerLaunchModes.TaskManager);
        // The local user switched command execution and file transfer off (as the session host's switches write it).
        var snapshot = SessionPermissionsSnapshot.CreateInitial();
        snapshot.SetEnabled(SessionPermissionId.CommandExecution, false);
        snapshot.SetEnabled(SessionPermissionId.FileTransfer, false);
        var permissionsFile = SessionPermissionsPaths.BuildPermissionsFilePath(viewer.SessionId.ToString("N"));
        Directory.CreateDirectory(Path.GetDirectoryName(permissionsFile)!);
        await File.WriteAllTextAsync(permissionsFile, JsonSerializer.Serialize(snapshot, ProtocolJson.Options));
        try
        {
            await viewer.SendJsonAsync(MessageType.TaskManagerCommand, new RemoteTaskCommandPayload { RequestId = "t2", Command = RemoteTaskCommandNames.ListProcesses });
            var tasks = await viewer.ReceiveJsonAsync<RemoteTaskCommandResultPayload>(MessageType.TaskManagerCommandResult);
            Assert.False(tasks.Ok);
            Assert.Equal("permission_denied:command_execution", tasks.Message);
            Assert.True(tasks.Processes is null or { Length: 0 });

            await viewer.SendJsonAsync(MessageType.TerminalStart, new TerminalStartPayload());
            Assert.Equal("permission_denied:command_execution", (await viewer.ReceiveJsonAsync<TerminalClosePayload>(MessageType.TerminalClose)).Reason);

            var listing = await viewer.FileCommandAsync(new RemoteFileCommandPayload { Command = RemoteFileCommandNames.ListRoots });
            Assert.False(listing.Ok);
            Assert.Equal("permission_denied:file_transfer", listing.Message);
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(permissionsFile)!, recursive: true);
        }
    }

    private static string OwnerOf(string path)
    {
        var info = new System.Diagnostics.ProcessStartInfo("stat", ["-c", "%U", path]) { RedirectStandardOutput = true };
        using var process = System.Diagnostics.Process.Start(info)!;
        var owner = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return owner;
    }
}

/// <summary>The viewer's side of one capture-mode session over a relay or direct leg.</summary>
internal sealed class SessionViewer : IAsyncDisposable
{
    private readonly ViewerLeg _leg;
    private int _requests;

    private SessionViewer(ViewerLeg leg, Guid sessionId)
    {
        _leg = leg;
        SessionId = sessionId;
    }

    public Guid SessionId { get; }

    public static async Task<SessionViewer> OpenAsync(AgentMachine machine, string route, string connectionId, string mode)
    {
        var request = new ViewerRequestPayload
        {
            TargetAgentId = machine.AgentId,
            Token = machine.ViewerToken,
            ConnectionId = connectionId,
            ViewerMachineName = "viewer-pc",
            ViewerUserName = "operator",
            LaunchMode = mode
        };
        var leg = route == "relay" ? await machine.ConnectRelayAsync(request) : await machine.ConnectDirectAsync(request);
        var opened = await leg.ReceiveAsync();
        Assert.True(opened.Type == MessageType.SessionOpened, Encoding.UTF8.GetString(opened.Payload));
        return new SessionViewer(leg, opened.SessionId);
    }

    public Task SendAsync(MessageType type, byte[] payload) => _leg.SendAsync(type, SessionId, payload);

    public Task SendJsonAsync<T>(MessageType type, T payload) => SendAsync(type, HandshakeSerialization.ToUtf8Json(payload));

    /// <summary>The next frame of the type, skipping notices and other traffic; the session ending fails.</summary>
    public async Task<byte[]> ReceiveAsync(MessageType type)
    {
        while (true)
        {
            var frame = await _leg.ReceiveAsync();
            if (frame.Type == type)
                return frame.Payload;
            if (frame.Type is MessageType.CloseSession or MessageType.Error)
                throw new InvalidDataException($"session ended with {frame.Type}: {Encoding.UTF8.GetString(frame.Payload)}");
        }
    }

    public async Task<T> ReceiveJsonAsync<T>(MessageType type)
        => HandshakeSerialization.FromUtf8Json<T>(await ReceiveAsync(type))!;

    public async Task<string> ReadTerminalUntilAsync(string text, string seen = "")
    {
        var output = new StringBuilder(seen);
        while (!output.ToString().Contains(text, StringComparison.Ordinal))
            output.Append(Encoding.UTF8.GetString(await ReceiveAsync(MessageType.TerminalOutput)));
        return output.ToString();
    }

    public async Task<RemoteFileCommandResultPayload> FileCommandAsync(RemoteFileCommandPayload command)
    {
        command.RequestId = "f" + Interlocked.Increment(ref _requests);
        await SendJsonAsync(MessageType.FileManagerCommand, command);
        var result = await ReceiveJsonAsync<RemoteFileCommandResultPayload>(MessageType.FileManagerCommandResult);
        Assert.Equal(command.RequestId, result.RequestId);
        return result;
    }

    /// <summary>As FileManagerViewModel downloads: every chunk acknowledged with its end offset, until the final chunk.</summary>
    public async Task<byte[]> DownloadAsync(string path)
    {
        var start = await FileCommandAsync(new RemoteFileCommandPayload { Command = RemoteFileCommandNames.StartDownload, Path = path });
        Assert.True(start.Ok, start.Message);
        var received = new MemoryStream();
        while (true)
        {
            Assert.True(FileTransferChunkCodec.TryDecode(await ReceiveAsync(MessageType.FileTransferChunk), out var chunk));
            Assert.Equal(start.TransferId, chunk!.TransferId);
            if (chunk.Data is { Length: > 0 })
            {
                received.Write(chunk.Data);
                Assert.Equal(received.Length, chunk.Offset);
                await SendJsonAsync(MessageType.FileTransferAck, new RemoteFileTransferAckPayload
                {
                    TransferId = chunk.TransferId, RequestId = chunk.RequestId, Direction = RemoteFileTransferDirections.Download, Offset = chunk.Offset
                });
            }

            if (chunk.IsFinal)
            {
                Assert.True(chunk.Ok, chunk.Message);
                Assert.Equal(start.FileSize, received.Length);
                return received.ToArray();
            }
        }
    }

    /// <summary>As FileManagerViewModel uploads: chunks that wait for their ack, then an empty final chunk answered by the helper's final chunk.</summary>
    public async Task UploadAsync(string targetPath, byte[] content)
    {
        var start = await FileCommandAsync(new RemoteFileCommandPayload
        {
            Command = RemoteFileCommandNames.StartUpload, TargetPath = targetPath, FileName = Path.GetFileName(targetPath.Replace('\\', '/')), FileSize = content.Length
        });
        Assert.True(start.Ok, start.Message);
        for (var offset = 0; offset < content.Length; offset += FileTransferConstants.DefaultChunkBytes)
        {
            var data = content[offset..Math.Min(content.Length, offset + FileTransferConstants.DefaultChunkBytes)];
            await SendAsync(MessageType.FileTransferChunk, FileTransferChunkCodec.Encode(new RemoteFileTransferChunkPayload
            {
                TransferId = start.TransferId, RequestId = start.RequestId, Direction = RemoteFileTransferDirections.Upload,
                Offset = offset + data.Length, TotalBytes = content.Length, Data = data
            }));
            var ack = await ReceiveJsonAsync<RemoteFileTransferAckPayload>(MessageType.FileTransferAck);
            Assert.True(ack.Ok, ack.Message);
            Assert.Equal(offset + data.Length, ack.Offset);
        }

        await SendAsync(MessageType.FileTransferChunk, FileTransferChunkCodec.Encode(new RemoteFileTransferChunkPayload
        {
            TransferId = start.TransferId, RequestId = start.RequestId, Direction = RemoteFileTransferDirections.Upload,
            Offset = content.Length, TotalBytes = content.Length, Data = [], IsFinal = true
        }));
        Assert.True(FileTransferChunkCodec.TryDecode(await ReceiveAsync(MessageType.FileTransferChunk), out var final));
        Assert.True(final!.IsFinal && final.Ok, final.Message);
        Assert.Equal(content.Length, final.Offset);
    }

    public async ValueTask DisposeAsync()
    {
        try { await _leg.SendAsync(MessageType.CloseSession, SessionId, ReadOnlyMemory<byte>.Empty); } catch (IOException) { }
        await _leg.DisposeAsync();
    }
}
