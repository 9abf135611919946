using System.Drawing;
using System.Windows.Forms;
using ZenroTec.Agent.Capture.Session;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent.Capture.Ui;

/// <summary>
/// The local user's panel for a remote session: who is connected, the permission switches, the
/// chat and "end session". Topmost, movable by its header, collapsible to the header; its position
/// and collapsed state are kept per relay session.
/// </summary>
internal sealed class SessionControlOverlayForm : Form
{
    private const int PanelWidth = 380;
    private const int HeaderHeight = 44;
    private const int ExpandedHeight = 520;

    private static readonly (string Id, string Label)[] PermissionLabels =
    [
        (SessionPermissionId.ScreenView, "Экран"),
        (SessionPermissionId.MouseControl, "Мышь"),
        (SessionPermissionId.KeyboardControl, "Клавиатура"),
        (SessionPermissionId.Clipboard, "Буфер"),
        (SessionPermissionId.Sound, "Звук"),
        (SessionPermissionId.CommandExecution, "Команды"),
        (SessionPermissionId.Restart, "Рестарт"),
    ];

    private readonly string _relaySessionId;
    private readonly SessionPermissionManager _permissions;
    private readonly CaptureChatControlClient _control;
    private readonly CancellationTokenSource _closing = new();
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 2000 };
    private readonly Label _operatorLabel;
    private readonly Button _collapseButton;
    private readonly Panel _body;
    private readonly SessionChatPanel _chat;
    private readonly Dictionary<string, CheckBox> _switches = new(StringComparer.Ordinal);
    private bool _collapsed;
    private bool _polling;
    private bool? _pipeConnected;
    private Point _dragStart;

    public SessionControlOverlayForm(string relaySessionId, SessionPermissionManager permissions, CaptureChatControlClient control)
    {
        _relaySessionId = relaySessionId;
        _permissions = permissions;
        _control = control;

        Text = "ZenroTec — удалённый сеанс";
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        BackColor = SessionControlTheme.ChatBackground;
        Size = new Size(PanelWidth, ExpandedHeight);

        var header = new Panel { Dock = DockStyle.Top, Height = HeaderHeight, BackColor = SessionControlTheme.HeaderBackground };
        _operatorLabel = new Label
        {
            AutoSize = false,
            Location = new Point(12, 0),
            Size = new Size(PanelWidth - 150, HeaderHeight),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = SessionControlTheme.HeaderText,
            Font = SessionControlTheme.HeaderFont,
            Text = "Оператор: —",
        };
        _collapseButton = CreateHeaderButton("—", SessionControlTheme.HeaderBackground);
        _collapseButton.Location = new Point(PanelWidth - 132, 8);
        _collapseButton.Click += (_, _) => SetCollapsed(!_collapsed, save: true);
        var endButton = CreateHeaderButton("Завершить", SessionControlTheme.Danger);
        endButton.Size = new Size(88, 28);
        endButton.Location = new Point(PanelWidth - 98, 8);
        endButton.Click += async (_, _) => await EndSessionAsync().ConfigureAwait(true);
        header.Controls.AddRange([_operatorLabel, _collapseButton, endButton]);
        header.MouseDown += (_, e) => _dragStart = e.Location;
        header.MouseMove += OnHeaderDrag;
        _operatorLabel.MouseDown += (_, e) => _dragStart = e.Location;
        _operatorLabel.MouseMove += OnHeaderDrag;
        header.MouseUp += (_, _) => CaptureSessionUiState.TrySaveOverlayPosition(_relaySessionId, Location);
        _operatorLabel.MouseUp += (_, _) => CaptureSessionUiState.TrySaveOverlayPosition(_relaySessionId, Location);

        _body = new Panel { Dock = DockStyle.Fill, BackColor = SessionControlTheme.ChatBackground };
        var switches = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 64,
            Padding = new Padding(10, 6, 10, 4),
            BackColor = SessionControlTheme.ChatInputBackground,
        };
        foreach (var (id, label) in PermissionLabels)
        {
            var box = new CheckBox { Text = label, AutoSize = true, Margin = new Padding(4, 3, 8, 3), Checked = _permissions.IsEnabled(id) };
            box.Click += (_, _) => OnSwitchClicked(id, box);
            _switches[id] = box;
            switches.Controls.Add(box);
        }

        _chat = new SessionChatPanel(SendChatAsync) { Dock = DockStyle.Fill };
        _body.Controls.Add(_chat);
        _body.Controls.Add(switches);
        Controls.Add(_body);
        Controls.Add(header);

        _permissions.Changed += () =>
        {
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(RefreshSwitches);
            }
        };
        _poll.Tick += async (_, _) => await PollAsync().ConfigureAwait(true);
        Shown += async (_, _) =>
        {
            CaptureSessionOverlayDiagnostics.LogShown(this);
            _poll.Start();
            await PollAsync().ConfigureAwait(true);
        };
        FormClosed += (_, _) =>
        {
            _poll.Stop();
            _closing.Cancel();
        };

        PlaceOnScreen();
        if (CaptureSessionUiState.TryLoadOverlayWindowMode(_relaySessionId, out var minimized) && minimized)
        {
            SetCollapsed(true, save: false);
        }
    }

    protected override bool ShowWithoutActivation => true;

    private static Button CreateHeaderButton(string text, Color back)
    {
        var button = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = back,
            ForeColor = Color.White,
            Size = new Size(28, 28),
            Cursor = Cursors.Hand,
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    private void PlaceOnScreen()
    {
        var area = System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
        var location = CaptureSessionUiState.TryLoadOverlayPosition(_relaySessionId, out var saved)
            ? saved
            : new Point(area.Right - PanelWidth - 16, area.Top + 16);
        // A saved position from another monitor layout is pulled back onto the primary screen.
        if (!System.Windows.Forms.Screen.AllScreens.Any(s => s.WorkingArea.Contains(location)))
        {
            location = new Point(area.Right - PanelWidth - 16, area.Top + 16);
        }

        Location = location;
    }

    private void OnHeaderDrag(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || RemoteInputGuard.ShouldRejectSensitiveInteraction())
        {
            return;
        }

        Location = new Point(Location.X + e.X - _dragStart.X, Location.Y + e.Y - _dragStart.Y);
    }

    private void SetCollapsed(bool collapsed, bool save)
    {
        _collapsed = collapsed;
        _body.Visible = !collapsed;
        Height = collapsed ? HeaderHeight : ExpandedHeight;
        _collapseButton.Text = collapsed ? "+" : "—";
        if (save)
        {
            CaptureSessionUiState.TrySaveOverlayWindowMode(_relaySessionId, collapsed);
        }
    }

    private void OnSwitchClicked(string id, CheckBox box)
    {
        if (RemoteInputGuard.ShouldRejectSensitiveInteraction())
        {
            // A click made by the remote side is undone.
            box.Checked = _permissions.IsEnabled(id);
            return;
        }

        _permissions.SetEnabled(id, box.Checked);
    }

    private void RefreshSwitches()
    {
        foreach (var (id, box) in _switches)
        {
            box.Checked = _permissions.IsEnabled(id);
        }
    }

    private async Task<bool> SendChatAsync(string text)
    {
        try
        {
            var response = await _control.SendAsync("post_capture_chat_message", _closing.Token, text).ConfigureAwait(true);
            await PollAsync().ConfigureAwait(true);
            return response?.Ok == true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task EndSessionAsync()
    {
        if (RemoteInputGuard.ShouldRejectSensitiveInteraction())
        {
            return;
        }

        try
        {
            var response = await _control.SendAsync("stop_capture", _closing.Token).ConfigureAwait(true);
            if (response?.Ok != true)
            {
                _operatorLabel.Text = "Не удалось завершить сеанс";
            }
        }
        catch (Exception)
        {
            _operatorLabel.Text = "Не удалось завершить сеанс";
        }
    }

    private async Task PollAsync()
    {
        if (_polling || _closing.IsCancellationRequested)
        {
            return;
        }

        _polling = true;
        try
        {
            var snapshot = _permissions.Snapshot;
            _operatorLabel.Text = "Оператор: " + (string.IsNullOrWhiteSpace(snapshot.OperatorName) ? "—" : snapshot.OperatorName);
            var response = await _control.SendAsync("get_capture_chat_state", _closing.Token).ConfigureAwait(true);
            SetPipeConnected(response?.Ok == true);
            if (response?.Ok == true && response.ChatState is { } state)
            {
                var messages = state.Messages
                    .Select(m => new CaptureChatMessage(
                        m.Sequence,
                        CaptureChatSenderRoles.IsSystem(m.SenderRole),
                        string.Equals(m.SenderRole, CaptureChatSenderRoles.AgentUser, StringComparison.OrdinalIgnoreCase),
                        string.Equals(m.SenderRole, CaptureChatSenderRoles.AgentUser, StringComparison.OrdinalIgnoreCase) ? "Вы" : m.SenderName,
                        m.Text,
                        m.CreatedUtc))
                    .ToList();
                if (_chat.ApplyMessages(messages, state.IsConnected, state.StatusText) && _collapsed)
                {
                    // A new notice (an operator joined or left) opens the panel.
                    SetCollapsed(false, save: false);
                }

                if (!_collapsed)
                {
                    await _control.SendAsync("mark_capture_chat_read", _closing.Token).ConfigureAwait(true);
                }
            }
            else
            {
                _chat.ApplyMessages([], false, "Чат недоступен.");
            }
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            SetPipeConnected(false);
            _chat.ApplyMessages([], false, "Чат недоступен.");
        }
        finally
        {
            _polling = false;
        }
    }

    private void SetPipeConnected(bool connected)
    {
        if (_pipeConnected == connected)
        {
            return;
        }

        _pipeConnected = connected;
        CaptureSessionOverlayDiagnostics.LogState(this, connected, "chat pipe");
    }
}
