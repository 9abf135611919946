/*
 * Computes relay reconnect delays that double with each failure, from the minimum up to the
 * maximum, both held within 1 to 60 seconds; with 1000 and 60000, delays run 1000, 2000, 4000 ms
 * and reach 60000 on the seventh call.
 */
namespace ZenroTec.Agent;

internal sealed class RelayReconnectBackoff
{
    private readonly int _minimum;
    private readonly int _maximum;
    private int _failures;

    public RelayReconnectBackoff(int minimumMs, int maximumMs)
    {
        _minimum = Math.Clamp(minimumMs, 1000, 60000);
        _maximum = Math.Clamp(Math.Max(minimumMs, maximumMs), 1000, 60000);
    }

    internal TimeSpan NextDelay(bool stableConnection, double jitter)
    {
        if (stableConnection) _failures = 0;
        var exponential = Math.Min(_maximum, (long)_minimum << Math.Min(_failures++, 16));
        // Jitter from 0 to 1 scales the delay by 0.8 to 1.0 before clamping, so a first delay of
        // 1000 × 0.8 = 800 still becomes 1000.
        return TimeSpan.FromMilliseconds(Math.Clamp(exponential * (0.8 + 0.2 * Math.Clamp(jitter, 0d, 1d)), _minimum, _maximum));
    }
}
