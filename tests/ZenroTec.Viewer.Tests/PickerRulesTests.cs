using Microsoft.Extensions.Time.Testing;
using ZenroTec.Protocol;
using ZenroTec.Viewer.ViewModels;

namespace ZenroTec.Viewer.Tests;

/// <summary>
/// The connection picker's rules that stand outside its WPF view model: status polling (which rows a
/// refresh asks about, the public rate limit, how long a known status survives), search by code,
/// generated names and what a cloud row allows.
/// </summary>
public sealed class PickerRulesTests
{
    [Fact]
    public void Refresh_batch_takes_every_polled_row_and_twenty_public_ones_in_turn()
    {
        var polled = Enumerable.Range(0, 2).Select(i => Row("9" + i, "poll-token")).ToArray();
        var publicRows = Enumerable.Range(0, 25).Select(i => Row((100 + i).ToString(), "")).ToArray();
        var cursor = 10;

        var batch = ConnectionPickerStatusCoordinator.SelectRefreshBatch([.. publicRows, .. polled], ref cursor);

        Assert.Equal(2 + ConnectionPickerStatusCoordinator.MaxPublicBootstrapsPerRefresh, batch.Count);
        Assert.Equal(polled, batch.Take(2));
        Assert.Equal(publicRows[10], batch[2]);
        Assert.Equal(publicRows[4], batch[^1]);
        Assert.Equal(5, cursor);

        ConnectionPickerStatusCoordinator.SelectRefreshBatch(polled, ref cursor);
        Assert.Equal(0, cursor);
    }

    [Fact]
    public async Task A_rate_limited_public_lookup_stops_the_public_lookups_not_yet_started()
    {
        var rows = Enumerable.Range(0, 20).Select(i => Row((100 + i).ToString(), ""))
            .Append(Row("998", "poll-token")).Append(Row("999", "poll-token")).ToArray();
        var asked = new System.Collections.Concurrent.ConcurrentBag<string>();
        var firstBatchStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        var results = await ConnectionPickerStatusCoordinator.ResolveAsync(rows, async (code, token, ct) =>
        {
            asked.Add(code);
            if (asked.Count == ConnectionPickerStatusCoordinator.MaxConcurrency)
                firstBatchStarted.TrySetResult();
            if (code == "998")
                throw new OperationCanceledException();
            // The rate limit comes back once the first batch is running, however slowly it starts.
            await firstBatchStarted.Task;
            await Task.Delay(code == "100" ? 0 : 150, ct);
            return code == "100"
                ? ConnectionPickerStatusResult.RateLimited()
                : ConnectionPickerStatusResult.Success(new ConnectionPickerResolvedConnection(code, "PC", "rdp", true, null));
        }, CancellationToken.None);

        Assert.True(asked.Count(code => code.StartsWith('1')) <= ConnectionPickerStatusCoordinator.MaxConcurrency);
        Assert.Equal(ConnectionPickerStatusResultKind.RateLimited, results[19].Kind);
        Assert.Equal(ConnectionPickerStatusResultKind.Success, results[1].Kind);
        // A lookup cancelled on its own (not by the caller) counts as unavailable for that row only.
        Assert.Equal(ConnectionPickerStatusResultKind.Unavailable, results[20].Kind);
        Assert.Equal(ConnectionPickerStatusResultKind.Success, results[21].Kind);
    }

    [Fact]
    public void Status_policy_keeps_a_confirmed_status_a_minute_drops_it_on_invalid_and_pauses_after_rate_limit()
    {
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var policy = new ConnectionPickerStatusPolicy(clock);

        policy.RecordSuccess("a");
        clock.Advance(TimeSpan.FromSeconds(59));
        Assert.True(policy.ShouldPreserveStatus("a", ConnectionPickerStatusResultKind.Unavailable));
        clock.Advance(TimeSpan.FromSeconds(2));
        Assert.False(policy.ShouldPreserveStatus("a", ConnectionPickerStatusResultKind.Unavailable));

        policy.RecordSuccess("b");
        Assert.False(policy.ShouldPreserveStatus("b", ConnectionPickerStatusResultKind.Invalid));
        Assert.False(policy.ShouldPreserveStatus("b", ConnectionPickerStatusResultKind.Unavailable));

        Assert.True(policy.CanRunAutomaticRefresh);
        policy.ShouldPreserveStatus("c", ConnectionPickerStatusResultKind.RateLimited);
        clock.Advance(TimeSpan.FromSeconds(59));
        Assert.False(policy.CanRunAutomaticRefresh);
        clock.Advance(TimeSpan.FromSeconds(32));
        Assert.True(policy.CanRunAutomaticRefresh);
    }

    [Fact]
    public void Search_matches_codes_whatever_their_grouping_and_only_digit_queries_are_codes()
    {
        Assert.True(ViewerConnectionCodeClient.MatchesSearchQuery(["Офис", "123 456 789"], "456-789"));
        Assert.True(ViewerConnectionCodeClient.MatchesSearchQuery(["Бухгалтерия"], "бух"));
        Assert.False(ViewerConnectionCodeClient.MatchesSearchQuery(["Офис", "123 456 789"], "склад"));
        Assert.False(ViewerConnectionCodeClient.MatchesSearchQuery([], ""));

        Assert.Equal("123456", ViewerConnectionCodeClient.TryExtractAccessCodeFromQuery(" 123 456 "));
        Assert.Null(ViewerConnectionCodeClient.TryExtractAccessCodeFromQuery("12a4"));
        Assert.Null(ViewerConnectionCodeClient.TryExtractAccessCodeFromQuery("123"));
    }

    [Fact]
    public void Blank_names_are_generated_from_the_code_and_recognised_as_generated()
    {
        Assert.Equal("Код 123 456 78", ConnectionPickerItem.NormalizeName("  ", "123-456-78"));
        Assert.Equal("Новое подключение", ConnectionPickerItem.NormalizeName(null, "abc"));
        Assert.Equal("Сервер", ConnectionPickerItem.NormalizeName(" Сервер ", "123"));
        Assert.True(ConnectionPickerItem.LooksGeneratedName(ConnectionPickerItem.NormalizeName("", "987654")));
        Assert.False(ConnectionPickerItem.LooksGeneratedName("Сервер"));
    }

    [Fact]
    public void Cloud_row_rights_follow_kind_and_share_and_a_same_refresh_changes_nothing()
    {
        var own = new ViewerLibraryItemDto { OnlineItemId = "i1", Kind = "connection", CanMove = true, AccessCode = "123456", IsStatusAvailable = false };
        var shared = new ViewerLibraryItemDto { OnlineItemId = "i2", Kind = "agent_shared", CanMove = true, IsReadOnly = true };
        var agentOwned = new ViewerLibraryItemDto { OnlineItemId = "i3", Kind = "agent_owned" };

        var row = new ViewerOnlineConnectionItem(own);
        Assert.True(row.CanDelete && row.CanMove && row.CanRename);
        Assert.Null(row.IsOnline);
        Assert.Equal("123 456", row.DisplayName);
        Assert.False(new ViewerOnlineConnectionItem(shared).CanMove || new ViewerOnlineConnectionItem(shared).CanDelete);
        Assert.False(new ViewerOnlineConnectionItem(agentOwned).CanDelete);

        Assert.False(row.ApplyFromDto(own));
        own.IsStatusAvailable = true;
        own.IsOnline = true;
        Assert.True(row.ApplyFromDto(own));
        Assert.True(row.IsOnline);
    }

    private static ConnectionPickerItem Row(string code, string pollToken) =>
        new(Guid.NewGuid().ToString("N"), code, code, pollToken, "rdp", null, false, null, DateTimeOffset.UtcNow, null, false);
}
