namespace ZenroTec.Agent.Linux.SessionHost.Capture;

/// <summary>
/// When the operator last injected input, so the local panel can ignore the clicks and keys the
/// operator's own input produces on it.
/// </summary>
internal sealed class RemoteInputActivity
{
    private long _lastInputAt = long.MinValue;

    internal void MarkRemoteInput() => Volatile.Write(ref _lastInputAt, Environment.TickCount64);

    internal bool WasRemoteInputWithin(int milliseconds)
    {
        var last = Volatile.Read(ref _lastInputAt);
        return last != long.MinValue && Environment.TickCount64 - last <= milliseconds;
    }
}
