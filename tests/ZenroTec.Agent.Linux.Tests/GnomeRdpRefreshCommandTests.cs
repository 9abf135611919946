namespace ZenroTec.Agent.Linux.Tests;

public sealed class GnomeRdpRefreshCommandTests
{
    private const string Verb = GnomeRdpRefreshCommand.CommandName;

    [Theory]
    // Root is checked before the arguments.
    [InlineData(false, new[] { "x" }, true, "", "", "root_required", 0)]
    [InlineData(true, new[] { Verb, "extra" }, true, "", "", "invalid_arguments", 0)]
    [InlineData(true, new[] { Verb }, false, "", "", "credential_busy", 0)]
    // Only "active" is restarted; an inactive unit is left alone.
    [InlineData(true, new[] { Verb }, true, "inactive", "", "refresh_service_inactive", 1)]
    [InlineData(true, new[] { Verb }, true, "activating", "", "refresh_service_state_unknown", 1)]
    [InlineData(true, new[] { Verb }, true, "active", "failed", "refresh_service_not_active", 3)]
    [InlineData(true, new[] { Verb }, true, "active", "active", GnomeRdpRefreshCommand.SuccessCode, 3)]
    public async Task Refresh_answers_with_its_code(bool root, string[] args, bool lockFree, string before, string after, string expected, int calls)
    {
        var runner = new ScriptedRunner(before, after);

        var code = await GnomeRdpRefreshCommand.ExecuteAsync(args, () => root, () => lockFree ? new MemoryStream() : null, runner);

        Assert.Equal(expected, code);
        Assert.Equal(calls, runner.Calls.Count);
        if (calls == 3)
            Assert.Equal("try-restart", runner.Calls[1][1]);
    }

    [Fact]
    public async Task A_runner_timeout_is_reported_as_timeout_not_failure()
    {
        var runner = new ScriptedRunner(timeout: true);

        var code = await GnomeRdpRefreshCommand.ExecuteAsync([Verb], () => true, () => new MemoryStream(), runner);

        Assert.Equal("refresh_timeout_state_unknown", code);
    }

    private sealed class ScriptedRunner(string before = "", string after = "", bool timeout = false) : IGnomeRdpProcessRunner
    {
        public List<string[]> Calls { get; } = [];

        public Task<GnomeRdpProcessResult> RunAsync(string executable, string[] arguments, CancellationToken cancellationToken)
        {
            Calls.Add(arguments);
            if (timeout)
                return Task.FromResult(new GnomeRdpProcessResult("probe_timeout", ""));
            var state = Calls.Count == 1 ? before : after;
            return Task.FromResult(new GnomeRdpProcessResult("ok", arguments.Contains("show") ? state + "\n" : ""));
        }
    }
}
