using System.Runtime.InteropServices;
using Avalonia;
using ZenroTec.Agent.Linux.SessionHost.Capture;

namespace ZenroTec.Agent.Linux.SessionHost;

internal static class Program
{
    public static int Main(string[] args)
    {
        if (!LinuxCaptureCommandLine.TryParse(args, out var options))
        {
            Console.Error.WriteLine("usage: ZenroTec.Agent.Linux.SessionHost --capture --relay-session <id> [--display-mode all|primary] [--bitrate-kbps N] [--target-fps N] [--gop-frames N] [--audio-codec opus]");
            return 2;
        }
        App.CaptureOptions = options;
        // The daemon stops a capture with SIGTERM; the portal session is closed on the way out.
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; App.Stop.Cancel(); });
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; App.Stop.Cancel(); });
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, Avalonia.Controls.ShutdownMode.OnExplicitShutdown);
        return App.ExitCode;
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect();
}
