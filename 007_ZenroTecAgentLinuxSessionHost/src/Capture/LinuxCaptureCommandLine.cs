using System.Globalization;

namespace ZenroTec.Agent.Linux.SessionHost.Capture;

/// <summary>
/// The arguments the daemon's launcher passes: --capture --relay-session ID --display-mode M
/// --bitrate-kbps N --target-fps N --gop-frames N [--audio-codec opus]. Unknown arguments are
/// skipped; numbers left out or unreadable keep the daemon's request defaults.
/// </summary>
internal static class LinuxCaptureCommandLine
{
    internal static bool TryParse(IReadOnlyList<string> args, out LinuxCaptureStartOptions? options)
    {
        options = null;
        if (!args.Contains("--capture", StringComparer.Ordinal)) return false;
        string? Value(string name)
        {
            var index = args.ToList().IndexOf(name);
            return index >= 0 && index + 1 < args.Count ? args[index + 1] : null;
        }
        int Number(string name, int fallback) =>
            int.TryParse(Value(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

        // The relay session must be a Guid: the daemon names the capture sockets after it.
        if (!Guid.TryParse(Value("--relay-session"), out var relaySession) || relaySession == Guid.Empty) return false;
        options = new LinuxCaptureStartOptions(
            relaySession.ToString("N"),
            Value("--display-mode") ?? "all",
            Number("--bitrate-kbps", 6000),
            Number("--target-fps", 30),
            Number("--gop-frames", 30),
            Value("--audio-codec") ?? "");
        return true;
    }
}
