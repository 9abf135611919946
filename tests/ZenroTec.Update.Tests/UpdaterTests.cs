extern alias updater;
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using ZenroTec.Agent.Service;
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

    [Fact]
    public void Agent_service_folder_reaches_the_updater_as_that_folder()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Update:ClientId"] = "client-1" }).Build();
        var options = new AgentServiceUpdateHostedService(new UpdateClientService(NullLogger<UpdateClientService>.Instance), configuration, NullLogger<AgentServiceUpdateHostedService>.Instance).BuildOptions();
        var arguments = UpdateClientService.BuildUpdaterArguments(options, "zip", "update.zip", "update-result.json", "2.0.0");

        // The updater gets its argv split from that line as a started program does (printf shows it).
        using var printf = Process.Start(new ProcessStartInfo("printf", @"%s\n " + arguments) { RedirectStandardOutput = true })!;
        var parsed = UpdaterApplication.ParseArgs(printf.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries));

        Assert.EndsWith(Path.DirectorySeparatorChar.ToString(), AppContext.BaseDirectory);
        Assert.Equal(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), parsed["target-dir"]);
        Assert.Equal(options.ExecutablePath, parsed["executable-path"]);
    }

    public void Dispose()
    {
        UpdaterTestHooks.Reset();
        _folder.Dispose();
    }
}
