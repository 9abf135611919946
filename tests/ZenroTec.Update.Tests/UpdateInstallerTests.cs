using System.Diagnostics;
using ZenroTec.UpdateInstaller;

namespace ZenroTec.Update.Tests;

/// <summary>013 run in-process on a folder prepared the way 006 prepares it (backup + pending flag).</summary>
public sealed class UpdateInstallerTests : IDisposable
{
    private readonly TestFolder _folder = new();
    private readonly string _app;
    private readonly string _update;
    private readonly string _backup;
    private readonly string _exe;
    private readonly List<ProcessStartInfo> _started = [];

    public UpdateInstallerTests()
    {
        UpdateInstallerTestHooks.Reset();
        UpdateInstallerTestHooks.WaitForViewerProcessesOverride = true;
        UpdateInstallerTestHooks.ThreadSleep = _ => { };

        _exe = _folder.File("old-exe", "app", "ZenroTec.Viewer.exe");
        _folder.File("old-settings", "app", "settings.json");
        _folder.File("user-data", "app", "data", "history.json");
        _app = Path.GetDirectoryName(_exe)!;
        _folder.File("new-exe", "update", "ZenroTec.Viewer.exe");
        _folder.File("new-settings", "update", "settings.json");
        _folder.File("package-data", "update", "data", "history.json");
        _update = Path.Combine(_folder.Path, "update");
        _backup = ViewerUpdateInstallSupport.CreateTopLevelBackupExcludingProtected(_app, "20250101_000000");
        ViewerUpdateInstallSupport.WritePendingFlag(_app, "2.0.0", _backup);
    }

    [Fact]
    public void Update_folder_replaces_the_app_files_and_the_new_viewer_is_started()
    {
        UpdateInstallerTestHooks.StartViewer = psi => Start(psi, exited: false);

        var exitCode = ViewerUpdateInstallerApp.Run([_update, _backup, _exe, _app]);

        Assert.Equal(0, exitCode);
        Assert.Equal(_exe, Assert.Single(_started).FileName);
        Assert.Equal(("new-exe", "new-settings", "user-data"), (Read("ZenroTec.Viewer.exe"), Read("settings.json"), Read("data", "history.json")));
        Assert.Empty(Directory.GetFiles(_app, "*.old"));
        AssertResult(success: true, "Обновление успешно установлено.");
    }

    [Fact]
    public void Viewer_exiting_at_once_rolls_the_app_folder_back()
    {
        UpdateInstallerTestHooks.StartViewer = psi => Start(psi, exited: true);

        var exitCode = ViewerUpdateInstallerApp.Run([_update, _backup, _exe, _app]);

        Assert.Equal(1, exitCode);
        Assert.Equal(("old-exe", "old-settings"), (Read("ZenroTec.Viewer.exe"), Read("settings.json")));
        AssertResult(success: false, "Приложение завершилось сразу после запуска (код 3).");
    }

    private string Read(params string[] parts) => File.ReadAllText(Path.Combine([_app, .. parts]));

    private void AssertResult(bool success, string message)
    {
        var result = UpdateResultStore.TryRead(UpdateResultStore.GetDefaultResultPath(_app));
        Assert.Equal((success, "2.0.0", message), (result!.Success, result.Version, result.Message));
        Assert.False(File.Exists(Path.Combine(_app, "update_pending.flag")));
    }

    private IViewerLaunchProcess Start(ProcessStartInfo psi, bool exited)
    {
        _started.Add(psi);
        return new FakeViewer(exited);
    }

    private sealed class FakeViewer(bool exited) : IViewerLaunchProcess
    {
        public bool HasExited => exited;
        public int ExitCode => 3;
        public int Id => 4242;
        public void Dispose() { }
    }

    public void Dispose()
    {
        UpdateInstallerTestHooks.Reset();
        _folder.Dispose();
    }
}
