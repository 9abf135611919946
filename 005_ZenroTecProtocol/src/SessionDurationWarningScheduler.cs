/*
 * Computes warning times counted back from the fixed end of a session, and then waits for each
 * one. BuildSchedule turns the thresholds, normalized to positive and unique values in descending
 * order, into UTC fire times; it drops any threshold that is not shorter than the session length.
 * RunAsync starts one delay task per entry and waits for all of them. Each task measures its delay
 * against the current wall clock, so entries already past due fire at once. Cancellation ends the
 * wait quietly, but exceptions thrown by the callback still propagate.
 */
namespace ZenroTec.Protocol;

/// <summary>
/// Schedules absolute-wall-clock notices before the assistance session duration limit ends.
/// Times are set when the session opens; short runtime pauses do not shift deadlines.
/// </summary>
public static class SessionDurationWarningScheduler
{
    /// <summary>
    /// The defaults apply when the caller passes no thresholds or an empty list.
    /// </summary>
    public static readonly int[] DefaultWarningMinutesBeforeEnd = { 15, 5, 1 };

    public static IReadOnlyList<(DateTimeOffset FireAtUtc, int RemainingMinutes)> BuildSchedule(
        DateTimeOffset sessionOpenedUtc,
        TimeSpan durationLimit,
        IReadOnlyList<int> warningMinutesBeforeEnd)
    {
        // A zero or negative limit means there is no end to warn about.
        if (durationLimit <= TimeSpan.Zero)
        {
            return Array.Empty<(DateTimeOffset FireAtUtc, int RemainingMinutes)>();
        }

        var thresholds = NormalizeThresholds(warningMinutesBeforeEnd);
        if (thresholds.Count == 0)
        {
            return Array.Empty<(DateTimeOffset FireAtUtc, int RemainingMinutes)>();
        }

        var durationMinutes = durationLimit.TotalMinutes;
        var scheduled = new List<(DateTimeOffset FireAtUtc, int RemainingMinutes)>(thresholds.Count);
        var hardEndUtc = sessionOpenedUtc + durationLimit;

        foreach (var remainingMinutes in thresholds)
        {
            // Example: with a 10-minute limit and thresholds 15, 5 and 1, the 15 is skipped, and
            // warnings fire 5 minutes and 1 minute before the end.
            if (durationMinutes <= remainingMinutes)
            {
                continue;
            }

            // The fire time is measured back from the fixed end rather than forward from now,
            // which keeps deadlines anchored to when the session opened.
            var fireAtUtc = hardEndUtc - TimeSpan.FromMinutes(remainingMinutes);
            scheduled.Add((fireAtUtc, remainingMinutes));
        }

        return scheduled;
    }

    public static async Task RunAsync(
        DateTimeOffset sessionOpenedUtc,
        TimeSpan durationLimit,
        IReadOnlyList<int> warningMinutesBeforeEnd,
        Func<int, CancellationToken, Task> onWarningAsync,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(onWarningAsync);

        var schedule = BuildSchedule(sessionOpenedUtc, durationLimit, warningMinutesBeforeEnd);
        if (schedule.Count == 0)
        {
            return;
        }

        // All tasks start at once and each waits on its own. Past-due entries therefore fire
        // together, in no guaranteed order.
        var tasks = schedule
            .Select(entry => FireWarningAtAsync(entry.FireAtUtc, entry.RemainingMinutes, onWarningAsync, ct))
            .ToArray();

        try
        {
            // Only cancellation of ct is swallowed; any other exception from a callback reaches
            // the caller.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Session ended before all warning points fired.
        }
    }

    private static async Task FireWarningAtAsync(
        DateTimeOffset fireAtUtc,
        int remainingMinutes,
        Func<int, CancellationToken, Task> onWarningAsync,
        CancellationToken ct)
    {
        // The delay is measured from the wall clock at this moment. Zero or negative values skip
        // the wait and fire immediately unless ct is already cancelled.
        var delay = fireAtUtc - DateTimeOffset.UtcNow;
        if (delay > TimeSpan.Zero)
        {
            try
            {
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
        }

        // This check also catches a cancellation that happened while the delay was being skipped.
        if (ct.IsCancellationRequested)
        {
            return;
        }

        await onWarningAsync(remainingMinutes, ct).ConfigureAwait(false);
    }

    public static IReadOnlyList<int> NormalizeThresholds(IReadOnlyList<int>? warningMinutesBeforeEnd)
    {
        // Both null and empty input fall back to the defaults.
        var raw = warningMinutesBeforeEnd is { Count: > 0 }
            ? warningMinutesBeforeEnd
            : DefaultWarningMinutesBeforeEnd;

        // Example: {1, 5, 0, 5} becomes {5, 1}; non-positive values and duplicates are dropped,
        // and the rest are sorted largest first.
        return raw
            .Where(m => m > 0)
            .Distinct()
            .OrderByDescending(m => m)
            .ToArray();
    }
}
