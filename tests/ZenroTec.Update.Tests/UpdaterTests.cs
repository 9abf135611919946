extern alias updater;
using updater::ZenroTec.Updater;

namespace ZenroTec.Update.Tests;

/// <summary>012 run in-process (its zip path runs as a process in <see cref="UpdateClientFlowTests"/>).</summary>
public sealed class UpdaterTests : IDisposable
{
    private readonly TestFolder _folder = new();

    public UpdaterTests()
    {
        UpdaterTestHooks.Reset();
        UpdaterTestHooks.ThreadSleep = _ => { };
        UpdaterTestHooks.ForceBuildRuntimeLogPathFallback = true;
    }

    [Fact]
    public void Missing_package_kind_fails_before_the_result_path_is_known()
    {
        var resultPath = Path.Combine(_folder.Path, "result.json");

        var exitCode = UpdaterApplication.Run(["--package-kind", "--package-path", "p.zip", "--result-path", resultPath, "--version", "2.0.0"]);

        Assert.Equal(1, exitCode);
        Assert.False(File.Exists(resultPath));
    }

    [Theory]
    [InlineData("zip", "target-dir is required")]
    [InlineData("exe", "Unsupported package kind: exe")]
    public void Refused_package_is_reported_as_failure_in_the_result_file(string packageKind, string message)
    {
        var package = _folder.File("", "update.zip");
        var resultPath = Path.Combine(_folder.Path, "data", "update-result.json");

        var exitCode = UpdaterApplication.Run(["--package-kind", packageKind, "--package-path", package, "--result-path", resultPath, "--version", "2.0.0"]);

        var result = UpdateResultStore.TryRead(resultPath);
        Assert.Equal(1, exitCode);
        Assert.False(result!.Success);
        Assert.Equal("2.0.0", result.Version);
        Assert.Contains(message, result.Message);
    }

    public void Dispose()
    {
        UpdaterTestHooks.Reset();
        _folder.Dispose();
    }
}
