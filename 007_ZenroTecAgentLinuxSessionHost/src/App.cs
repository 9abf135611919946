using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using ZenroTec.Agent.Linux.SessionHost.Capture;
using ZenroTec.Agent.Linux.SessionHost.Portal;
using ZenroTec.Agent.Linux.SessionHost.Ui;
using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent.Linux.SessionHost;

internal sealed class App : Application
{
    /// <summary>Set by Main before the lifetime starts; null when only the UI is hosted (tests).</summary>
    internal static LinuxCaptureStartOptions? CaptureOptions { get; set; }

    internal static int ExitCode { get; private set; }

    internal static readonly CancellationTokenSource Stop = new();

    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && CaptureOptions is { } options)
            _ = RunCaptureAsync(desktop, options);
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Portal consent first, then the control panel, then the capture until the daemon, the
    /// operator or a signal ends it.
    /// </summary>
    private static async Task RunCaptureAsync(IClassicDesktopStyleApplicationLifetime desktop, LinuxCaptureStartOptions options)
    {
        SessionControlWindow? window = null;
        try
        {
            var allowMultipleMonitors = string.Equals(options.DisplayMode, "all", StringComparison.OrdinalIgnoreCase);
            await using var portal = await PortalScreenViewSession.StartAsync(allowMultipleMonitors, Stop.Token);
            var activity = new RemoteInputActivity();
            var desktopSession = Environment.GetEnvironmentVariable("ZENROTEC_SESSION_ID") ?? "";
            // The chat token the daemon wrote into this capture's session folder for this user.
            var chatToken = SessionPermissionsPaths.ReadChatToken(options.RelaySessionId) ?? "";
            window = new SessionControlWindow(options.RelaySessionId, desktopSession, chatToken, activity);
            window.Show();
            await Task.Run(() => new LinuxCaptureHost(options, portal, activity).RunAsync(Stop.Token));
        }
        catch (OperationCanceledException) when (Stop.IsCancellationRequested) { }
        catch (Exception exception)
        {
            Console.Error.WriteLine("session host: capture failed: " + exception);
            ExitCode = 1;
        }
        finally
        {
            if (window is not null)
            {
                window.AllowClose = true;
                window.Close();
            }
            desktop.Shutdown(ExitCode);
        }
    }
}
