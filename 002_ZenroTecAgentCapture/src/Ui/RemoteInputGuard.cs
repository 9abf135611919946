namespace ZenroTec.Agent.Capture.Ui;

/// <summary>
/// The overlay must not be operated by the remote side: while input was injected in the last
/// 400 ms, clicks and keys on its sensitive controls are ignored.
/// </summary>
internal static class RemoteInputGuard
{
    private const long WindowMs = 400;
    private static long _lastInjectedTick;

    public static void NoteInjectedInput() => Interlocked.Exchange(ref _lastInjectedTick, Environment.TickCount64);

    public static bool ShouldRejectSensitiveInteraction()
    {
        var last = Interlocked.Read(ref _lastInjectedTick);
        return last != 0 && Environment.TickCount64 - last < WindowMs;
    }
}
