using ZenroTec.Agent.FileHelper;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Sessions.Tests;

/// <summary>The FileHelper's command loop (what it serves once the agent admitted it): its refusals.</summary>
public sealed class FileHelperServerTests : IAsyncLifetime
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "zenrotec-filehelper-" + Guid.NewGuid().ToString("N"));
    private FrameLink _link = null!;
    private Task _server = Task.CompletedTask;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_folder);
        _link = await FrameLink.CreateAsync();
        _server = new FileHelperServer(_link.Served).RunAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        await _link.DisposeAsync();
        await _server;
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Saving_text_over_a_file_changed_since_it_was_opened_is_a_revision_conflict()
    {
        var path = Path.Combine(_folder, "notes.txt");
        await File.WriteAllTextAsync(path, "first");
        var opened = await CommandAsync(new RemoteFileCommandPayload { Command = RemoteFileCommandNames.ReadTextFile, Path = path });
        Assert.Equal("first", opened.TextContent);
        await File.WriteAllTextAsync(path, "changed elsewhere");

        var stale = await CommandAsync(new RemoteFileCommandPayload { Command = RemoteFileCommandNames.WriteTextFile, Path = path, TextContent = "mine", ExpectedRevisionToken = opened.RevisionToken });
        Assert.False(stale.Ok);
        Assert.Equal("revision_conflict", stale.Message);
        Assert.Equal("changed elsewhere", await File.ReadAllTextAsync(path));

        var reopened = await CommandAsync(new RemoteFileCommandPayload { Command = RemoteFileCommandNames.ReadTextFile, Path = path });
        var saved = await CommandAsync(new RemoteFileCommandPayload { Command = RemoteFileCommandNames.WriteTextFile, Path = path, TextContent = "mine", ExpectedRevisionToken = reopened.RevisionToken });
        Assert.True(saved.Ok, saved.Message);
        Assert.Equal("mine", await File.ReadAllTextAsync(path));
    }

    [Fact]
    public async Task Paths_must_be_absolute_and_names_free()
    {
        var relative = await CommandAsync(new RemoteFileCommandPayload { Command = RemoteFileCommandNames.ListDirectory, Path = "some/folder" });
        Assert.Equal("absolute_path_required", relative.Message);

        Directory.CreateDirectory(Path.Combine(_folder, "taken"));
        var existing = await CommandAsync(new RemoteFileCommandPayload { Command = RemoteFileCommandNames.CreateDirectory, Path = Path.Combine(_folder, "taken") });
        Assert.Equal("target_already_exists", existing.Message);

        var missing = await CommandAsync(new RemoteFileCommandPayload { Command = RemoteFileCommandNames.ListDirectory, Path = Path.Combine(_folder, "absent") });
        Assert.Equal("directory_not_found", missing.Message);
    }

    [Fact]
    public async Task Upload_refuses_an_existing_target_a_wrong_resume_offset_and_a_gap_in_its_chunks()
    {
        var target = Path.Combine(_folder, "data.bin");
        await File.WriteAllBytesAsync(target, [1, 2, 3]);
        var taken = await CommandAsync(new RemoteFileCommandPayload { Command = RemoteFileCommandNames.StartUpload, TargetPath = target, FileSize = 10 });
        Assert.Equal("target_already_exists", taken.Message);

        var resumed = await CommandAsync(new RemoteFileCommandPayload { Command = RemoteFileCommandNames.StartUpload, TargetPath = target, FileSize = 10, Overwrite = true, ResumeOffset = 4 });
        Assert.Equal("resume_offset_mismatch", resumed.Message);

        var start = await CommandAsync(new RemoteFileCommandPayload { Command = RemoteFileCommandNames.StartUpload, TargetPath = target, FileSize = 10, Overwrite = true });
        Assert.True(start.Ok, start.Message);
        // Offsets are chunk ends: 4 bytes ending at 8 leave a gap after nothing was written.
        await _link.SendRawAsync(MessageType.FileTransferChunk, FileTransferChunkCodec.Encode(new RemoteFileTransferChunkPayload
        {
            TransferId = start.TransferId, Direction = RemoteFileTransferDirections.Upload, Offset = 8, TotalBytes = 10, Data = [9, 9, 9, 9]
        }));
        var ack = await _link.ReceiveAsync<RemoteFileTransferAckPayload>(MessageType.FileTransferAck);
        Assert.False(ack.Ok);
        Assert.Equal("transfer_offset_mismatch", ack.Message);

        await _link.SendRawAsync(MessageType.FileTransferChunk, FileTransferChunkCodec.Encode(new RemoteFileTransferChunkPayload
        {
            TransferId = start.TransferId, Direction = RemoteFileTransferDirections.Upload, Offset = 10, TotalBytes = 10, Data = [], IsFinal = true
        }));
        var final = await _link.ReceiveAsync();
        Assert.True(FileTransferChunkCodec.TryDecode(final.Payload, out var chunk));
        Assert.False(chunk!.Ok);
        Assert.Equal("transfer_incomplete", chunk.Message);
        Assert.Equal(new byte[] { 1, 2, 3 }, await File.ReadAllBytesAsync(target));
    }

    private async Task<RemoteFileCommandResultPayload> CommandAsync(RemoteFileCommandPayload command)
    {
        command.RequestId = Guid.NewGuid().ToString("N");
        await _link.SendAsync(MessageType.FileManagerCommand, command);
        var result = await _link.ReceiveAsync<RemoteFileCommandResultPayload>(MessageType.FileManagerCommandResult);
        Assert.Equal(command.RequestId, result.RequestId);
        return result;
    }
}
