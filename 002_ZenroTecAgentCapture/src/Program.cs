using System.Drawing;
using System.Windows.Forms;
using ZenroTec.AuditLog;
using ZenroTec.Agent.Capture.Session;
using ZenroTec.Agent.Capture.Ui;

namespace ZenroTec.Agent.Capture;

/// <summary>
/// ZenroTec.Agent.Capture.exe: started per relay session by the agent service (CaptureSessionManager)
/// or by the viewer in host mode, with the switches <see cref="CaptureLaunchOptions"/> reads.
/// Exit codes: 0 the server closed the pipes, 1 bad arguments, 2 pipes not reached, 3 the desktop
/// needs another helper (UAC/Winlogon switch), 4 capture failed.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("LOG_SERVICE_NAME")))
        {
            Environment.SetEnvironmentVariable("LOG_SERVICE_NAME", "ZenroTec.Agent.Capture");
        }

        // Cursor-overlay and WGC self-check: writes a JSON report and exits.
        if (args.Length == 2 && string.Equals(args[0], "--interactive-diagnostic", StringComparison.OrdinalIgnoreCase))
        {
            return CaptureInteractiveDiagnostic.Run(args[1]);
        }

        var options = CaptureLaunchOptions.Parse(args);
        if (options is null)
        {
            Log("capture helper: --pipe, --input-pipe and --relay-session are required.", ZenroTecAuditLogLevel.Error);
            return 1;
        }

        if (CaptureSecureDesktopBootstrap.TryRelaunchOnWinlogonDesktop(args, options, message => Log(message, ZenroTecAuditLogLevel.Info)))
        {
            return 0;
        }

        CaptureDesktopDiagnostics.LogStartup(options);
        CaptureHelperProcessMarkers.TryWritePidFile(options.RelaySessionId);
        Log($"capture helper started: relaySession={options.RelaySessionId} mode={options.CaptureDisplayMode} backend={options.CaptureBackend} " +
            $"encoder={options.Encoder} secureDesktop={options.SecureDesktop} hostMode={options.HostMode} audio={options.AudioCodec}", ZenroTecAuditLogLevel.Info);

        var permissions = new SessionPermissionManager(options.RelaySessionId);
        using var host = new CaptureHost(options, permissions);
        var exitCode = options.SecureDesktop ? host.Run() : RunWithUi(options, permissions, host);

        // The session ends with the server's pipes; a desktop hand-over leaves it to the next helper.
        if (exitCode == CaptureHost.ExitOk)
        {
            permissions.Dispose();
        }

        Log($"capture helper exits with code {exitCode}.", ZenroTecAuditLogLevel.Info);
        return exitCode;
    }

    /// <summary>
    /// The WinForms thread: the session overlay with chat (service sessions), or an invisible host
    /// window (host mode, where the viewer shows its own panel), which also carries the operator cursor.
    /// </summary>
    private static int RunWithUi(CaptureLaunchOptions options, SessionPermissionManager permissions, CaptureHost host)
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        Form form = options.HostMode
            ? new Form { ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None, Size = new Size(1, 1), Opacity = 0 }
            : new SessionControlOverlayForm(options.RelaySessionId, permissions, CaptureChatControlClient.For(options));
        var hostDone = false;
        form.FormClosing += (_, e) =>
        {
            if (!hostDone && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
            }
        };
        _ = form.Handle;
        RemoteOperatorCursorOverlay.Attach(form);
        host.OperatorCursorChanged += (enabled, name, position) => RemoteOperatorCursorOverlay.Configure(enabled, name, position);

        var exitCode = CaptureHost.ExitOk;
        var worker = new Thread(() =>
        {
            exitCode = host.Run();
            hostDone = true;
            try
            {
                form.BeginInvoke(form.Close);
            }
            catch (InvalidOperationException)
            {
            }
        })
        {
            IsBackground = true,
            Name = "ZenroTecCaptureHost",
        };
        worker.Start();
        Application.Run(form);
        host.Stop();
        worker.Join(5000);
        RemoteOperatorCursorOverlay.Shutdown();
        return exitCode;
    }

    private static void Log(string message, ZenroTecAuditLogLevel level)
    {
        try
        {
            GlobalLogger.Instance.LogAsync(message, level).GetAwaiter().GetResult();
        }
        catch
        {
        }
    }
}
