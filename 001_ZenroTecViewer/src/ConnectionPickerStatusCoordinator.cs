/*
 * Refreshes online status for connection picker items and decides whether to keep a shown status
 * when a refresh fails. SelectRefreshBatch builds each batch from every item that has a status
 * poll token plus a rotating window of tokenless items; the caller keeps the cursor between
 * refreshes. ResolveAsync runs the resolver over a batch with bounded concurrency and returns
 * results in item order. Tokenless items share one rate-limit flag across the parallel tasks.
 * ConnectionPickerStatusPolicy pauses automatic refresh after a rate limit and remembers recent
 * successes, so a brief failure does not overwrite a recent status.
 */
namespace ZenroTec.Viewer;

using ZenroTec.Viewer.ViewModels;

internal static class ConnectionPickerStatusCoordinator
{
    public const int MaxConcurrency = 6;
    public const int MaxPublicBootstrapsPerRefresh = 20;

    public static IReadOnlyList<ConnectionPickerItem> SelectRefreshBatch(
        IReadOnlyList<ConnectionPickerItem> items,
        ref int publicBootstrapCursor)
    {
        // Items with a poll token are always included, while tokenless items are rotated through
        // so that no single refresh sends more than twenty of them.
        var selected = items.Where(item => !string.IsNullOrWhiteSpace(item.StatusPollToken)).ToList();
        var publicItems = items.Where(item => string.IsNullOrWhiteSpace(item.StatusPollToken)).ToArray();
        if (publicItems.Length == 0)
        {
            // Resetting the cursor when there are no tokenless items makes the rotation start from
            // the first one when some appear again.
            publicBootstrapCursor = 0;
            return selected;
        }

        var count = Math.Min(MaxPublicBootstrapsPerRefresh, publicItems.Length);
        // Math.Abs keeps the start index valid if the cursor is negative. For example, with 25
        // tokenless items and a cursor of 10, the batch takes indices 10 to 24 and then 0 to 4,
        // and the cursor becomes 30 % 25 = 5.
        var start = Math.Abs(publicBootstrapCursor % publicItems.Length);
        for (var offset = 0; offset < count; offset++)
        {
            selected.Add(publicItems[(start + offset) % publicItems.Length]);
        }

        publicBootstrapCursor = (start + count) % publicItems.Length;
        return selected;
    }

    public static async Task<ConnectionPickerStatusResult[]> ResolveAsync(
        IReadOnlyList<ConnectionPickerItem> items,
        Func<string, string, CancellationToken, Task<ConnectionPickerStatusResult>> resolver,
        CancellationToken cancellationToken)
    {
        // Each task writes only its own index, so the results line up with the items and no lock
        // is needed.
        var results = new ConnectionPickerStatusResult[items.Count];
        var publicRateLimited = 0;
        await Parallel.ForEachAsync(
            Enumerable.Range(0, items.Count),
            new ParallelOptions
            {
                MaxDegreeOfParallelism = MaxConcurrency,
                CancellationToken = cancellationToken
            },
            async (index, ct) =>
            {
                try
                {
                    var item = items[index];
                    // Once a tokenless item comes back rate-limited, tokenless items that start
                    // later skip the resolver and are marked RateLimited. Items already in flight
                    // still finish.
                    if (string.IsNullOrWhiteSpace(item.StatusPollToken) && Volatile.Read(ref publicRateLimited) != 0)
                    {
                        results[index] = ConnectionPickerStatusResult.RateLimited();
                        return;
                    }

                    var result = await resolver(item.AccessCode, item.StatusPollToken, ct)
                        .ConfigureAwait(false);
                    results[index] = result;
                    if (string.IsNullOrWhiteSpace(item.StatusPollToken) &&
                        result.Kind == ConnectionPickerStatusResultKind.RateLimited)
                    {
                        Interlocked.Exchange(ref publicRateLimited, 1);
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // A cancellation that did not come from the caller's token, such as a timeout
                    // inside the resolver, is recorded as Unavailable. A cancellation from the
                    // caller's token still propagates.
                    results[index] = ConnectionPickerStatusResult.Unavailable();
                }
            }).ConfigureAwait(false);

        return results;
    }

    internal static Task<ConnectionPickerStatusResult[]> ResolveAsync(
        IReadOnlyList<string> accessCodes,
        Func<string, CancellationToken, Task<ConnectionPickerStatusResult>> resolver,
        CancellationToken cancellationToken)
    {
        // Each code becomes an item with an empty poll token and a fresh id, so every one is
        // treated as tokenless and shares the rate-limit short-circuit.
        var items = accessCodes
            .Select(code => new ConnectionPickerItem(Guid.NewGuid().ToString("N"), code, code, "", "rdp", null, false, null, DateTimeOffset.UtcNow, null, false))
            .ToArray();
        return ResolveAsync(items, (code, _, token) => resolver(code, token), cancellationToken);
    }
}

internal sealed class ConnectionPickerStatusPolicy
{
    private static readonly TimeSpan RateLimitBackoff = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan UnavailableStatusRetention = TimeSpan.FromSeconds(60);
    private readonly Dictionary<string, DateTimeOffset> _confirmedStatusUtc = new(StringComparer.OrdinalIgnoreCase);
    private readonly TimeProvider _timeProvider;
    private DateTimeOffset? _automaticRefreshPausedUntilUtc;

    public ConnectionPickerStatusPolicy(TimeProvider timeProvider) => _timeProvider = timeProvider;

    /// <summary>
    /// Automatic refresh is allowed when no pause was ever set or the pause time has passed.
    /// </summary>
    public bool CanRunAutomaticRefresh =>
        _automaticRefreshPausedUntilUtc is null || _automaticRefreshPausedUntilUtc <= _timeProvider.GetUtcNow();

    public void RecordSuccess(string itemId) => _confirmedStatusUtc[itemId] = _timeProvider.GetUtcNow();

    /// <summary>
    /// Returns true when the item had a success within the last 60 seconds, meaning its shown
    /// status should be kept instead of this result. An Invalid result always drops the record and
    /// returns false.
    /// </summary>
    public bool ShouldPreserveStatus(string itemId, ConnectionPickerStatusResultKind resultKind)
    {
        if (resultKind == ConnectionPickerStatusResultKind.Invalid)
        {
            _confirmedStatusUtc.Remove(itemId);
            return false;
        }

        if (resultKind == ConnectionPickerStatusResultKind.RateLimited)
        {
            // Next(0, 31) adds 0 to 30 seconds, so the pause lasts 60 to 90 seconds from now. This
            // result still goes through the retention check below.
            var jitter = TimeSpan.FromSeconds(Random.Shared.Next(0, 31));
            _automaticRefreshPausedUntilUtc = _timeProvider.GetUtcNow() + RateLimitBackoff + jitter;
        }

        if (_confirmedStatusUtc.TryGetValue(itemId, out var confirmedUtc) &&
            _timeProvider.GetUtcNow() - confirmedUtc <= UnavailableStatusRetention)
        {
            return true;
        }

        // A missing or stale record is removed, so a later failure for this item also returns
        // false until RecordSuccess is called again.
        _confirmedStatusUtc.Remove(itemId);
        return false;
    }
}

public sealed record ConnectionPickerResolvedConnection(
    string AccessCode,
    string DisplayName,
    string LaunchMode,
    bool? IsOnline,
    DateTimeOffset? LastOnlineUtc,
    string StatusPollToken = "");

public sealed record ConnectionPickerStatusResult(
    ConnectionPickerStatusResultKind Kind,
    ConnectionPickerResolvedConnection? Connection = null,
    string StatusPollToken = "",
    bool ClearStatusPollToken = false)
{
    public static ConnectionPickerStatusResult Success(ConnectionPickerResolvedConnection connection) =>
        new(ConnectionPickerStatusResultKind.Success, connection);

    public static ConnectionPickerStatusResult Invalid() => new(ConnectionPickerStatusResultKind.Invalid);

    public static ConnectionPickerStatusResult Unavailable() => new(ConnectionPickerStatusResultKind.Unavailable);

    public static ConnectionPickerStatusResult Unavailable(string statusPollToken) =>
        new(ConnectionPickerStatusResultKind.Unavailable, null, statusPollToken);

    public static ConnectionPickerStatusResult RateLimited() => new(ConnectionPickerStatusResultKind.RateLimited);

    /// <summary>
    /// This reports Unavailable with ClearStatusPollToken set, so the caller can tell it apart from
    /// a plain Unavailable and discard the stored token.
    /// </summary>
    public static ConnectionPickerStatusResult InvalidStatusPollToken() =>
        new(ConnectionPickerStatusResultKind.Unavailable, null, "", true);
}
