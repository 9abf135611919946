using Microsoft.Extensions.Logging.Abstractions;

namespace ZenroTec.Update.Tests;

public sealed class ResultStoreAndCleanupTests
{
    [Fact]
    public void Result_store_writes_into_a_new_data_folder_and_reads_back_null_for_missing_or_broken_files()
    {
        using var folder = new TestFolder();
        var path = UpdateResultStore.GetDefaultResultPath(folder.Path);
        Assert.Null(UpdateResultStore.TryRead(path));

        var at = new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero);
        UpdateResultStore.Write(path, new UpdateInstallResult { Success = true, Version = "2.0.0", Message = "ok", TimestampUtc = at });
        var read = UpdateResultStore.TryRead(path);
        Assert.True(read!.Success);
        Assert.Equal(("2.0.0", "ok", at), (read.Version, read.Message, read.TimestampUtc));

        File.WriteAllText(path, "{ not json");
        Assert.Null(UpdateResultStore.TryRead(path));
    }

    [Fact]
    public void Viewer_cleanup_leaves_a_pending_update_alone_and_prunes_old_update_folders_once_it_is_dropped()
    {
        using var folder = new TestFolder();
        var app = folder.Dir("app");
        foreach (var version in new[] { "1.0.1", "1.0.2", "1.0.3", "1.0.4", "1.0.5" })
            folder.Dir("app", "update", version);
        var pendingZip = folder.File("zip", "app", "update", "1.0.1", "update.zip");
        ViewerUpdateInstallSupport.WritePendingFlag(app, "1.0.1", "", "", "", app, pendingZip, "");
        var options = new UpdateClientOptions { Product = "viewer", ApplicationDirectory = app };

        // While the operation is active (as right after PrepareViewerUpdateAsync) the flag stops all pruning.
        ClientArtifactCleanup.CleanupForProduct(options, currentEmbeddedRoot: null, protectedWorkDirectory: null, honorPendingFlagFile: true);
        Assert.Equal(5, Directory.GetDirectories(Path.Combine(app, "update")).Length);

        // Dropping it keeps the 3 newest versions plus the flag's own work folder, then removes the flag.
        new UpdateClientService(NullLogger<UpdateClientService>.Instance).CleanupPendingViewerUpdate(options, null);
        var left = Directory.GetDirectories(Path.Combine(app, "update")).Select(Path.GetFileName).Order().ToArray();
        Assert.Equal(new[] { "1.0.1", "1.0.3", "1.0.4", "1.0.5" }, left);
        Assert.False(File.Exists(Path.Combine(app, "update_pending.flag")));
    }
}
