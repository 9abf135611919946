using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;

namespace ZenroTec.Agent.Notifier;

/// <summary>
/// The notifier's tray: an icon whose tooltip and menu show the agent service's status (polled
/// over the service's control pipe), and the screen-view approval popup whose buttons send the
/// decision back to the service.
/// </summary>
internal sealed class AgentTrayApplicationContext : ApplicationContext
{
    private const int PollIntervalMs = 3_000;
    private const string AgentAppExeName = "ZenroTec.Agent.exe";

    private readonly NotifierControlClient _control = new();
    private readonly Dictionary<AgentTrayState, Icon> _icons = new();
    private readonly NotifyIcon _notifyIcon;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _statusItem;
    private readonly ToolStripMenuItem _detailItem;
    private readonly ScreenViewApprovalOverlayForm _approvalOverlay;
    private readonly System.Windows.Forms.Timer _pollTimer;
    private bool _refreshing;
    private string _shownAttemptId = "";
    private AgentTrayState? _lastState;
    private string _lastStateText = "";

    public AgentTrayApplicationContext()
    {
        foreach (AgentTrayState state in Enum.GetValues(typeof(AgentTrayState)))
        {
            _icons[state] = LoadIcon(state);
        }

        _statusItem = new ToolStripMenuItem("Статус: …") { Enabled = false };
        _detailItem = new ToolStripMenuItem("") { Enabled = false, Visible = false };
        var openAgentItem = new ToolStripMenuItem("Открыть ZenroTec Agent", null, (_, _) => OpenAgentApp());
        var stopServiceItem = new ToolStripMenuItem("Остановить службу и выйти", null, (_, _) => StopServiceAndExit());
        _menu = new ContextMenuStrip();
        _menu.Items.AddRange(new ToolStripItem[]
        {
            _statusItem,
            _detailItem,
            new ToolStripSeparator(),
            openAgentItem,
            stopServiceItem
        });

        _notifyIcon = new NotifyIcon
        {
            Icon = _icons[AgentTrayState.Connecting],
            Text = NotifierNotifyTextFormatter.BuildNotifyText("подключение…", ""),
            ContextMenuStrip = _menu,
            Visible = true
        };
        _notifyIcon.DoubleClick += (_, _) => OpenAgentApp();

        _approvalOverlay = new ScreenViewApprovalOverlayForm(SubmitDecisionAsync);
        // The close box dismisses the popup; the form is kept for the next request.
        _approvalOverlay.FormClosing += (_, e) =>
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                _approvalOverlay.Hide();
            }
        };

        _pollTimer = new System.Windows.Forms.Timer { Interval = 100 };
        _pollTimer.Tick += async (_, _) =>
        {
            _pollTimer.Interval = PollIntervalMs;
            await RefreshAsync().ConfigureAwait(true);
        };
        _pollTimer.Start();
    }

    private async Task RefreshAsync()
    {
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            string? error = null;
            var response = await Task.Run(() => _control.GetStatus(out error))
                .ConfigureAwait(true);
            var status = response is { Ok: true } ? response.Status : null;
            ApplyView(AgentTrayStatusPresenter.Build(status, DateTimeOffset.UtcNow), error ?? response?.Message);
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void ApplyView(AgentTrayView view, string? error)
    {
        _notifyIcon.Icon = _icons[view.State];
        _notifyIcon.Text = view.NotifyText;
        _statusItem.Text = "Статус: " + view.StateText;
        _detailItem.Text = view.DetailText;
        _detailItem.Visible = view.DetailText.Length > 0;

        if (_lastState != view.State || _lastStateText != view.StateText)
        {
            _lastState = view.State;
            _lastStateText = view.StateText;
            Console.WriteLine($"ZenroTec Agent Notifier: {view.State}: {view.StateText}"
                + (string.IsNullOrWhiteSpace(error) ? "" : $" ({error})"));
        }

        switch (AgentTrayStatusPresenter.DecideApprovalPopup(view.Approval, _shownAttemptId, _approvalOverlay.Visible))
        {
            case ApprovalPopupAction.Show:
                _shownAttemptId = view.Approval!.AttemptId.Trim();
                _approvalOverlay.ApplyApproval(view.Approval);
                break;
            case ApprovalPopupAction.Hide:
                _approvalOverlay.ApplyApproval(null);
                break;
        }

        if (view.Approval is null)
        {
            _shownAttemptId = "";
        }
    }

    private async Task<bool> SubmitDecisionAsync(string attemptId, bool approve)
    {
        var request = new NotifierControlRequest
        {
            Command = approve ? "approve_screen_view" : "reject_screen_view",
            AttemptId = attemptId
        };
        var response = await Task.Run(() => _control.Send(request, out _)).ConfigureAwait(true);
        var delivered = response?.Ok == true;
        if (delivered)
        {
            _ = RefreshAsync();
        }

        return delivered;
    }

    private void OpenAgentApp()
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AgentAppExeName);
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or FileNotFoundException or InvalidOperationException)
        {
            _notifyIcon.ShowBalloonTip(5000, "ZenroTec Agent", $"Не удалось открыть {AgentAppExeName}.", ToolTipIcon.Warning);
        }
    }

    /// <summary>
    /// Stopping the service needs administrator rights, so this copy starts itself elevated with
    /// --stop-service-and-exit; that copy ends the other notifiers, this one included, once the
    /// service has stopped.
    /// </summary>
    private async void StopServiceAndExit()
    {
        int exitCode;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--stop-service-and-exit")
            {
                UseShellExecute = true,
                Verb = "runas"
            });
            if (process is null)
            {
                return;
            }

            exitCode = await Task.Run(() =>
            {
                process.WaitForExit();
                return process.ExitCode;
            }).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Declined elevation lands here as well.
            exitCode = -1;
        }

        if (exitCode == 0)
        {
            ExitThread();
            return;
        }

        _notifyIcon.ShowBalloonTip(5000, "ZenroTec Agent", "Не удалось остановить службу ZenroTec Agent.", ToolTipIcon.Warning);
    }

    protected override void ExitThreadCore()
    {
        _pollTimer.Stop();
        _notifyIcon.Visible = false;
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _pollTimer.Dispose();
            _notifyIcon.Dispose();
            _menu.Dispose();
            _approvalOverlay.Dispose();
            foreach (var icon in _icons.Values)
            {
                icon.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>The tray art is not in the sources: the state icons are blank placeholders.</summary>
    private static Icon LoadIcon(AgentTrayState state)
    {
        var name = "ZenroTec.Agent.Notifier.Assets.tray-" + state.ToString().ToLowerInvariant() + ".ico";
        using var stream = typeof(AgentTrayApplicationContext).Assembly.GetManifestResourceStream(name);
        return stream is null ? (Icon)SystemIcons.Application.Clone() : new Icon(stream);
    }
}
