using System.IO.Compression;
using Microsoft.Extensions.Logging.Abstractions;
using ZenroTec.Update;

namespace ZenroTec.Viewer.Tests;

/// <summary>
/// The viewer's update coordinator over 006's UpdateClientService: check, download and unpack from the
/// stand-in update server (the viewer's own address and key), the update installer launched on exit,
/// and the decisions around other viewers' installs.
/// </summary>
[Collection(ViewerMachineCollection.Name)]
public sealed class UpdateCoordinatorTests(ViewerMachine machine) : IDisposable
{
    private readonly string _appDirectory = Directory.CreateTempSubdirectory("zenrotec-viewer-update-").FullName;

    [Fact]
    public async Task Newer_viewer_is_downloaded_kept_across_restarts_and_handed_to_the_installer_on_exit()
    {
        var packageFolder = Directory.CreateDirectory(Path.Combine(machine.UpdatesPath, UpdateApiConstants.ViewerProduct)).FullName;
        using (var zip = ZipFile.Open(Path.Combine(packageFolder, "9.1.0.zip"), ZipArchiveMode.Create))
            zip.CreateEntry("ZenroTec.Viewer/ZenroTec.Viewer.exe").Open().Dispose();
        var argsFile = Path.Combine(_appDirectory, "installer-args.txt");
        WriteInstaller($"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{argsFile}'\n");

        using var first = CreateCoordinator();
        var progress = new List<double>();
        string? completed = null;
        first.DownloadProgress = new Recorder(progress);
        first.DownloadCompleted = version => completed = version;
        await first.CheckAndDownloadAsync(CancellationToken.None);

        Assert.Equal("9.1.0", completed);
        Assert.Equal(1.0, progress[^1], 3);
        Assert.False(first.TryGetActiveDownloadProgress(out _));
        var prepared = first.PreparedUpdate!;
        Assert.True(File.Exists(Path.Combine(prepared.ContentRoot, "ZenroTec.Viewer.exe")));

        // A viewer started later finds the unpacked update through its pending flag.
        using var restarted = CreateCoordinator();
        await restarted.AdoptPendingUpdateAsync(CancellationToken.None);
        Assert.Equal("9.1.0", restarted.PreparedUpdate?.Version);

        first.Dispose();
        var shutdown = ViewerUpdateInstallSupport.TryReadShutdownRequest(_appDirectory);
        Assert.Equal(("9.1.0", Environment.ProcessId), (shutdown?.Version, shutdown?.LeaderProcessId));
        await WaitForFileAsync(argsFile);
        Assert.Equal([prepared.ContentRoot, prepared.BackupFolder, Path.Combine(_appDirectory, "ZenroTec.Viewer.exe"), _appDirectory],
            File.ReadAllLines(argsFile));
    }

    [Fact]
    public async Task Another_viewers_install_ends_this_one_without_installing_and_a_failed_launch_takes_the_request_back()
    {
        using var viewer = CreateCoordinator();
        await viewer.AdoptPendingUpdateAsync(CancellationToken.None);
        Assert.Null(viewer.PreparedUpdate);
        Assert.False(viewer.InstallPreparedUpdateOnExit());

        WritePendingUpdate("2.0.0");
        await viewer.AdoptPendingUpdateAsync(CancellationToken.None);
        Assert.NotNull(viewer.PreparedUpdate);

        // No installer next to the viewer: the launch fails and the other viewers are not told to exit.
        Assert.False(viewer.InstallPreparedUpdateOnExit());
        Assert.Null(ViewerUpdateInstallSupport.TryReadShutdownRequest(_appDirectory));

        // Its own request does not end a viewer; another live viewer's does, and then it installs nothing.
        var exits = 0;
        viewer.ForceExitForUpdate = () => exits++;
        viewer.IsViewerLeaderAlive = processId => processId is 4242 || processId == Environment.ProcessId;
        ViewerUpdateInstallSupport.WriteShutdownRequest(_appDirectory, "2.0.0", Environment.ProcessId);
        Assert.False(viewer.ExitIfAnotherViewerInstalls());
        ViewerUpdateInstallSupport.WriteShutdownRequest(_appDirectory, "2.0.0", 4242);
        Assert.True(viewer.ExitIfAnotherViewerInstalls());
        Assert.Equal(1, exits);
        WriteInstaller("#!/bin/sh\nexit 0\n");
        Assert.False(viewer.InstallPreparedUpdateOnExit());
        Assert.Equal(4242, ViewerUpdateInstallSupport.TryReadShutdownRequest(_appDirectory)?.LeaderProcessId);

        // An update not newer than the running viewer is left alone.
        using var current = CreateCoordinator("2.0.0");
        await current.AdoptPendingUpdateAsync(CancellationToken.None);
        Assert.Null(current.PreparedUpdate);
        Assert.False(ViewerUpdateCoordinator.IsNewer("1.9.9", "2.0.0") || ViewerUpdateCoordinator.IsNewer("next", "2.0.0"));
        Assert.True(ViewerUpdateCoordinator.IsNewer("2.0.1", "unknown"));
    }

    public void Dispose() => Directory.Delete(_appDirectory, recursive: true);

    /// <summary>The coordinator as App builds it, installed in a folder of its own at the given version.</summary>
    private ViewerUpdateCoordinator CreateCoordinator(string currentVersion = "1.0.0")
    {
        var coordinator = new ViewerUpdateCoordinator(new UpdateClientService(NullLogger<UpdateClientService>.Instance), new ViewerUpdateContext(), NullLogger<ViewerUpdateCoordinator>.Instance);
        coordinator.Options.ApplicationDirectory = _appDirectory;
        coordinator.Options.ExecutablePath = Path.Combine(_appDirectory, "ZenroTec.Viewer.exe");
        coordinator.Options.CurrentVersion = currentVersion;
        return coordinator;
    }

    private void WriteInstaller(string script)
    {
        var path = Path.Combine(_appDirectory, ViewerUpdateInstallSupport.UpdateInstallerExeName);
        File.WriteAllText(path, script);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>What an earlier run's download leaves: the unpacked content, the package and the pending flag.</summary>
    private void WritePendingUpdate(string version)
    {
        var work = Directory.CreateDirectory(Path.Combine(_appDirectory, "update", version)).FullName;
        var content = Directory.CreateDirectory(Path.Combine(work, "extracted")).FullName;
        var zipPath = Path.Combine(work, "update.zip");
        File.WriteAllBytes(zipPath, [1, 2, 3]);
        ViewerUpdateInstallSupport.WritePendingFlag(_appDirectory, version, Path.Combine(_appDirectory, "Backup", "x"), content,
            Path.Combine(_appDirectory, "ZenroTec.Viewer.exe"), _appDirectory, zipPath, "");
    }

    private static async Task WaitForFileAsync(string path)
    {
        for (var attempt = 0; attempt < 100 && !File.Exists(path); attempt++)
            await Task.Delay(100);
        await Task.Delay(100);
    }

    private sealed class Recorder(List<double> values) : IProgress<double>
    {
        public void Report(double value)
        {
            lock (values)
                values.Add(value);
        }
    }
}
