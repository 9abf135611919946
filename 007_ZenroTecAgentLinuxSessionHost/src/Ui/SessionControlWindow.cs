/*
 * Shows a floating Avalonia window on the local desktop that lists the remote sessions attached to
 * one desktop session, toggles session permissions, ends sessions and carries a chat with the
 * operator. A two-second DispatcherTimer drives RefreshAsync, which asks SessionHostChatClient for
 * status and chat state and hands the results to ApplySessions and ApplyChat, which rebuild the
 * session cards and message list. Tunnel-routed handlers and checks inside each action consult
 * RemoteInputActivity, so clicks and keys arriving within 400 ms of remote input do not reach the
 * controls, apart from dragging the header and the collapse button. Permission managers are kept
 * per session id, seeded from the relay session's snapshot and pruned when sessions vanish.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ZenroTec.Agent.Control;
using ZenroTec.Agent.Linux.SessionHost.Capture;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent.Linux.SessionHost.Ui;

internal sealed partial class SessionControlWindow : Window
{
    /// <summary>
    /// The Closing handler cancels every close while this is false, so the owner must set it before
    /// calling Close.
    /// </summary>
    internal bool AllowClose { get; set; }
    /// <summary>
    /// The relay entry is keyed by the constructor string as passed; sessions from status are keyed
    /// by Guid.ToString("N"), and pruning in ApplySessions never removes the relay key.
    /// </summary>
    private readonly Dictionary<string, LinuxSessionPermissionManager> _permissions = new();
    /// <summary>
    /// Cancelled when the window closes; its token goes to every request, and RefreshAsync stops
    /// polling once it is cancelled.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Started in Opened and stopped in Closed.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    private const string SwitchOnColor = "#33BB7B";
    private const string SwitchOffColor = "#5A6B80";
    private readonly string _relaySession;
    private readonly string _desktopSession;
    private readonly RemoteInputActivity _activity;
    private readonly SessionHostChatClient _client;
    /// <summary>
    /// Starts at -1 so the first ApplyChat never matches a real last sequence (0 for an empty list)
    /// and always renders.
    /// </summary>
    private long _lastSequence = -1;
    /// <summary>
    /// Re-entrancy guard: a timer tick or the refresh inside SendAsync/EndAsync is skipped while
    /// another refresh is still awaiting.
    /// </summary>
    private bool _refreshing;
    private bool _collapsed;
    /// <summary>
    /// Stops a second stop_capture request while one is in flight, for example from a double click.
    /// </summary>
    private bool _ending;
    private string? _lastChatStatus;
    private Guid _selected;
    private List<ActiveAgentSessionDto> _sessions = [];

    internal SessionControlWindow(string relaySession, string desktopSession, string token, RemoteInputActivity activity)
    {
        InitializeComponent();
        _relaySession = relaySession;
        _desktopSession = desktopSession;
        _activity = activity;
        // Guid.Parse throws FormatException if relaySession is not a Guid, so construction fails
        // for such input.
        _selected = Guid.Parse(relaySession);
        _client = new SessionHostChatClient(desktopSession, token);
        _permissions[relaySession] = new LinuxSessionPermissionManager(relaySession);
        // Tunnel routing runs these handlers at the window before child controls see the event, so
        // marking it handled keeps buttons and text boxes from reacting.
        AddHandler(PointerPressedEvent, GuardPointer, RoutingStrategies.Tunnel);
        AddHandler(PointerReleasedEvent, GuardPointer, RoutingStrategies.Tunnel);
        // Wheel, key and text events are blocked outright during remote input; only pointer
        // presses and releases get the operator exceptions.
        AddHandler(PointerWheelChangedEvent, GuardOpaque, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, GuardOpaque, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, GuardOpaque, RoutingStrategies.Tunnel);
        AddHandler(TextInputEvent, GuardOpaque, RoutingStrategies.Tunnel);
        Header.PointerPressed += (_, e) =>
        {
            // A press whose source sits inside a Button is left to that button, so a BeginMoveDrag
            // call cannot take the pointer away from the click.
            for (Visual? visual = e.Source as Visual; visual is not null; visual = visual.GetVisualParent())
                if (visual is Button) return;
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && !e.Handled) BeginMoveDrag(e);
        };
        Collapse.Click += (_, _) =>
        {
            _collapsed = !_collapsed;
            Body.IsVisible = !_collapsed;
            // 44 leaves only the header visible; 500 restores the full layout.
            Height = _collapsed ? 44 : 500;
        };
        // Header button ends whichever session is currently selected.
        End.Click += async (_, _) => await EndAsync(_selected);
        Send.Click += async (_, _) => await SendAsync();
        Compose.KeyDown += async (_, e) =>
        {
            // Plain Enter sends and is marked handled; Shift+Enter is left to the text box.
            if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                e.Handled = true;
                await SendAsync();
            }
        };
        BuildPermissions();
        Opened += (_, _) =>
        {
            var screen = Screens.Primary;
            // Places the window in the top-right of the primary working area with a 16 px margin;
            // 720 is scaled to device pixels, e.g. Right 1920 at scaling 1.0 gives X = 1920 - 720
            // - 16 = 1184.
            if (screen is not null) Position = new PixelPoint(screen.WorkingArea.Right - (int)(720 * screen.Scaling) - 16, screen.WorkingArea.Y + 16);
            _timer.Start();
            // Refreshes at once instead of waiting for the first 2 s tick.
            _ = RefreshAsync();
        };
        Closing += (_, e) => { if (!AllowClose) e.Cancel = true; };
        Closed += (_, _) => { _timer.Stop(); _shutdown.Cancel(); };
        _timer.Tick += async (_, _) => await RefreshAsync();
    }

    private void GuardPointer(object? sender, RoutedEventArgs e)
    {
        // Outside the 400 ms window every pointer event passes untouched.
        if (!_activity.WasRemoteInputWithin(400)) return;
        if (e is PointerEventArgs && e.Source is Visual visual && IsOperatorPointerTarget(visual)) return;
        e.Handled = true;
    }
    private void GuardOpaque(object? sender, RoutedEventArgs e)
    { if (_activity.WasRemoteInputWithin(400)) e.Handled = true; }
    /// <summary>
    /// Walks up from the event source; the first Button met decides (only one named Collapse
    /// counts), the Header border allows and the Body grid denies, so a button nested in the header
    /// is judged by the Button check first.
    /// </summary>
    private static bool IsOperatorPointerTarget(Visual source)
    {
        for (Visual? visual = source; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is Button button) return string.Equals(button.Name, "Collapse", StringComparison.Ordinal);
            if (visual is Border && visual.Name == "Header") return true;
            if (visual is Grid && visual.Name == "Body") return false;
        }
        return false;
    }

    private static readonly Dictionary<string, string> PermissionIcons = new(StringComparer.Ordinal)
    {
        ["screen_view"] = "M1,2 H15 V11 H1 Z M5,11 V13 M11,11 V13 M4,13 H12",
        ["mouse_control"] = "M4,2 L4,13 L7,10 L9,14 L11,13 L9,9 L13,9 Z",
        ["keyboard_control"] = "M1,5 H15 V11 H1 Z M4,7 H5 M7,7 H8 M10,7 H11 M12,7 H13 M4,9 H12",
        ["clipboard"] = "M6,3 H10 V5 H6 Z M4,4 H12 V14 H4 Z M6,8 H10 M6,11 H10",
        ["sound"] = "M3,6 H6 L9,3 V13 L6,10 H3 Z M11,6 A3,3 0 0 1 11,10",
        ["command_execution"] = "M4,5 L7,8 L4,11 M9,11 H12",
        ["restart"] = "M12,8 A4,4 0 1 1 8,4 M8,2 V6 H12",
    };

    private void BuildPermissions()
    {
        var panel = Permissions;
        // file_transfer gets no switch even when marked implemented.
        foreach (var definition in SessionPermissionId.All.Where(x =>
            x.Availability == SessionPermissionAvailability.Implemented && x.Id != "file_transfer"))
        {
            // Ids without a label fall back to showing the raw id.
            string label = definition.Id switch
            {
                "screen_view" => "Экран",
                "mouse_control" => "Мышь",
                "keyboard_control" => "Клавиатура",
                "clipboard" => "Буфер",
                "sound" => "Звук",
                "command_execution" => "Команды",
                "restart" => "Рестарт",
                _ => definition.Id,
            };
            var pill = new Border
            {
                Width = 34,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = Brush.Parse(_permissions[_relaySession].Snapshot.IsEnabled(definition.Id) ? SwitchOnColor : SwitchOffColor),
            };
            var knob = new Border
            {
                Width = 14,
                Height = 14,
                CornerRadius = new CornerRadius(7),
                Background = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 0, 0),
                HorizontalAlignment = _permissions[_relaySession].Snapshot.IsEnabled(definition.Id) ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            };
            // Keeps the knob inset 2 px from whichever edge it rests against.
            if (knob.HorizontalAlignment == HorizontalAlignment.Right) knob.Margin = new Thickness(0, 0, 2, 0);
            pill.Child = knob;
            // From here on this local copy is the switch state; later clicks flip it without
            // re-reading the snapshot.
            bool enabled = _permissions[_relaySession].Snapshot.IsEnabled(definition.Id);
            pill.PointerPressed += (_, e) =>
            {
                // During remote input the click is ignored and the switch keeps its state.
                if (_activity.WasRemoteInputWithin(400)) return;
                // The visuals flip before saving, so if SetEnabled throws, the switch shows the
                // new state while the operator label reports the failure.
                enabled = !enabled;
                pill.Background = Brush.Parse(enabled ? SwitchOnColor : SwitchOffColor);
                knob.HorizontalAlignment = enabled ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                knob.Margin = new Thickness(enabled ? 0 : 2, 0, enabled ? 2 : 0, 0);
                try
                {
                    // Applied to every known session manager, including the relay one, whose
                    // snapshot seeds managers for sessions that appear later.
                    foreach (var manager in _permissions.Values) manager.SetEnabled(definition.Id, enabled);
                }
                catch
                {
                    Operator.Text = "Не удалось сохранить разрешения.";
                }
                e.Handled = true;
            };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("24,*,Auto"), Height = 48, VerticalAlignment = VerticalAlignment.Center };
            // Ids without an icon get a plain square outline.
            row.Children.Add(new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse(PermissionIcons.TryGetValue(definition.Id, out var iconData)
                    ? iconData
                    : "M1,1 H15 V15 H1 Z"),
                Stroke = Brush.Parse("#8FA0B8"), StrokeThickness = 1.4, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
                Width = 16, Height = 16, Stretch = Avalonia.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            });
            var text = new TextBlock { Text = label, Foreground = Brush.Parse("#F3F6FB"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 8, 0) };
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            Grid.SetColumn(pill, 2);
            row.Children.Add(pill);
            panel.Children.Add(row);
        }
    }

    private async Task SendAsync()
    {
        // Sending is refused during remote input and for blank text.
        if (_activity.WasRemoteInputWithin(400))
            return;
        var text = Compose.Text?.Trim();
        if (string.IsNullOrWhiteSpace(text)) return;
        // Disabled for the duration of the request so a second click cannot post the same text
        // twice; the finally block re-enables it even when the request throws or is cancelled.
        Send.IsEnabled = false;
        try
        {
            var response = await _client.SendAsync("post_capture_chat_message", _shutdown.Token, text);
            // The draft is cleared only on an Ok response, so a failed post keeps the text for
            // another try.
            if (response?.Ok == true) Compose.Clear();
            await RefreshAsync();
        }
        catch { } finally { Send.IsEnabled = true; }
    }
    private async Task EndAsync(Guid session)
    {
        if (_activity.WasRemoteInputWithin(400) || _ending)
            return;
        _ending = true;
        try
        {
            // The session id is sent in "N" format, the same format used for permission keys.
            var response = await _client.SendAsync("stop_capture", _shutdown.Token, null, session.ToString("N"));
            if (response is null || !response.Ok)
            {
                // The error text stays only until the next ApplySessions rewrites the operator
                // label.
                Operator.Text = "Ошибка";
                return;
            }
            await RefreshAsync();
        }
        catch { Operator.Text = "Ошибка"; }
        finally { _ending = false; }
    }


    private async Task RefreshAsync()
    {
        if (_refreshing || _shutdown.IsCancellationRequested) return;
        _refreshing = true;
        try
        {
            var status = await _client.SendAsync("get_status", _shutdown.Token);
            if (status?.Ok == true && status.Status is not null)
            {
                // Only sessions of this desktop session are kept, oldest first, so the fallback
                // selection picks the oldest one.
                var sessions = status.Status.ActiveSessions
                    .Where(x => x.DesktopSessionId == _desktopSession)
                    .OrderBy(x => x.OpenedUtc)
                    .ToList();
                ApplySessions(sessions);
            }
            var chatResponse = await _client.SendAsync("get_capture_chat_state", _shutdown.Token);
            if (chatResponse?.Ok == true && chatResponse.ChatState is { } chat)
            {
                ApplyChat(chat);
                // The chat is marked read only while the first tab is selected.
                if (Tabs.SelectedIndex == 0)
                    await _client.SendAsync("mark_capture_chat_read", _shutdown.Token);
            }
        }
        catch { }
        finally { _refreshing = false; }
    }

    private void ApplySessions(List<ActiveAgentSessionDto> sessions)
    {
        _sessions = sessions;
        // If the selected session is gone, selection moves to the oldest session, or to Guid.Empty
        // when the list is empty, since All on an empty list is true.
        if (sessions.All(x => x.SessionId != _selected))
            _selected = sessions.FirstOrDefault()?.SessionId ?? Guid.Empty;
        var selected = sessions.FirstOrDefault(x => x.SessionId == _selected);
        Operator.Text = selected is null ? "Оператор: —" : "Оператор: " + OperatorName(selected);
        Duration.Text = selected is null ? "00:00" : DurationText(selected.OpenedUtc);
        SessionsTab.Header = $"Сессии ({sessions.Count})";
        Participants.Text = $"Участники: {sessions.Count}";
        var list = Sessions;
        list.Children.Clear();
        foreach (var session in sessions)
        {
            string sessionId = session.SessionId.ToString("N");
            // A session seen for the first time gets a manager seeded with the relay session's
            // current permissions.
            if (!_permissions.ContainsKey(sessionId))
            {
                var manager = new LinuxSessionPermissionManager(sessionId);
                foreach (var permission in _permissions[_relaySession].Snapshot.Permissions)
                    manager.SetEnabled(permission.Key, permission.Value);
                _permissions[sessionId] = manager;
            }
            var card = new Grid { ColumnDefinitions = new ColumnDefinitions("*,78"), Height = 56 };
            // The duration is computed at build time, so it advances with each 2 s refresh.
            var select = new Button { Content = OperatorName(session) + "\n" + DurationText(session.OpenedUtc), HorizontalAlignment = HorizontalAlignment.Stretch };
            select.Click += (_, _) =>
            {
                if (_activity.WasRemoteInputWithin(400)) return;
                _selected = session.SessionId;
                // Re-renders from the same list to move the selection; no request is sent.
                ApplySessions(sessions);
            };
            card.Children.Add(select);
            var end = new Button { Content = "Завершить", Background = Brush.Parse("#DF3F43"), Foreground = Brushes.White, FontSize = 11, Padding = new Thickness(3), VerticalAlignment = VerticalAlignment.Center };
            end.Click += async (_, _) => await EndAsync(session.SessionId);
            Grid.SetColumn(end, 1);
            card.Children.Add(end);
            list.Children.Add(card);
        }
        // ToArray snapshots the keys first, since removing from the dictionary while enumerating
        // its Keys would throw.
        foreach (var stale in _permissions.Keys.Where(x => x != _relaySession && sessions.All(s => s.SessionId.ToString("N") != x)).ToArray())
            _permissions.Remove(stale);
    }

    private void ApplyChat(AgentCaptureChatStateDto chat)
    {
        Compose.IsEnabled = chat.IsConnected;
        Send.IsEnabled = chat.IsConnected;
        // An empty message list yields 0.
        long last = chat.Messages.LastOrDefault()?.Sequence ?? 0;
        // When the last sequence and status text are unchanged the panel is not rebuilt, which
        // keeps the scroll position between polls.
        if (_lastSequence == last && _lastChatStatus == chat.StatusText) return;
        _lastSequence = last;
        _lastChatStatus = chat.StatusText;
        var panel = Messages;
        panel.Children.Clear();
        DateTime? renderedDate = null;
        foreach (var message in chat.Messages)
        {
            var local = message.CreatedUtc.ToLocalTime();
            // A date pill is inserted before the first message and whenever the local date changes
            // between consecutive messages.
            if (renderedDate is null || renderedDate != local.Date)
            {
                panel.Children.Add(BuildDatePill(local.Date));
                renderedDate = local.Date;
            }
            panel.Children.Add(BuildMessage(message, local));
        }
        if (chat.Messages.Count == 0)
            panel.Children.Add(new TextBlock { Text = chat.StatusText, Foreground = Brush.Parse("#8391A7") });
        ChatScroll.ScrollToEnd();
    }

    private Avalonia.Controls.Control BuildMessage(AgentCaptureChatMessageDto message, DateTimeOffset local)
    {
        var time = new TextBlock
        {
            Text = local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            FontSize = 11,
            Foreground = Brush.Parse("#8A97AC"),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10, 2, 0, 0),
        };
        // System messages render as plain text with the time at the right, without a bubble or
        // sender line.
        if (CaptureChatSenderRoles.IsSystem(message.SenderRole))
        {
            var system = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            system.Children.Add(BuildSystemText(message.Text));
            Grid.SetColumn(time, 1);
            system.Children.Add(time);
            return system;
        }
        // agent_user marks the local user's own messages, which are right-aligned with a green
        // background.
        bool mine = string.Equals(message.SenderRole, "agent_user", StringComparison.OrdinalIgnoreCase);
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(new TextBlock
        {
            Text = mine ? "Вы" : string.IsNullOrWhiteSpace(message.SenderName) ? "Оператор" : message.SenderName,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush.Parse(mine ? "#234C3B" : "#314058"),
        });
        Grid.SetColumn(time, 1);
        header.Children.Add(time);
        var body = new StackPanel { Spacing = 4 };
        body.Children.Add(header);
        body.Children.Add(new TextBlock { Text = message.Text, TextWrapping = TextWrapping.Wrap, FontSize = 14, Foreground = Brush.Parse("#314058") });
        return new Border
        {
            Child = body,
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(6),
            Background = Brush.Parse(mine ? "#E8F6EE" : "#F5F7FA"),
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            MaxWidth = 360,
        };
    }

    private TextBlock BuildSystemText(string text)
    {
        var block = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Foreground = Brush.Parse("#495974"),
        };
        // The first non-blank remote user name from the current sessions that occurs in the text
        // is highlighted, and only at its first occurrence.
        var name = _sessions.Select(s => s.RemoteUserName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n) && text.Contains(n, StringComparison.Ordinal));
        if (name is null)
        {
            block.Text = text;
            return block;
        }
        int index = text.IndexOf(name, StringComparison.Ordinal);
        var inlines = new Avalonia.Controls.Documents.InlineCollection();
        // Splits around the name, e.g. "op1 joined" with name "op1": index 0 adds no leading run,
        // then the coloured name, then " joined" since 3 < 10.
        if (index > 0) inlines.Add(new Avalonia.Controls.Documents.Run(text[..index]));
        inlines.Add(new Avalonia.Controls.Documents.Run(name)
        {
            Foreground = Brush.Parse("#2E9E6B"),
            FontWeight = FontWeight.SemiBold,
        });
        if (index + name.Length < text.Length) inlines.Add(new Avalonia.Controls.Documents.Run(text[(index + name.Length)..]));
        block.Inlines = inlines;
        return block;
    }

    private static Avalonia.Controls.Control BuildDatePill(DateTime date)
    {
        return new Border
        {
            Background = Brush.Parse("#F1F4F9"),
            Padding = new Thickness(10, 4),
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = FormatDate(date),
                FontSize = 12,
                Foreground = Brush.Parse("#5A6B85"),
            },
        };
    }

    /// <summary>
    /// The date is already local; today and yesterday get a word prefix and day-month, older dates
    /// get day, month and year, formatted with the ru-RU culture.
    /// </summary>
    private static string FormatDate(DateTime date)
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
        var today = DateTime.Today;
        if (date == today) return "Сегодня, " + date.ToString("d MMMM", culture);
        if (date == today.AddDays(-1)) return "Вчера, " + date.ToString("d MMMM", culture);
        return date.ToString("d MMMM yyyy", culture);
    }

    /// <summary>
    /// Prefers the user name, then the machine name, then a fixed fallback, appending the machine
    /// in parentheses when it differs: user "op1" on "ws-7" gives "op1 (ws-7)", while machine
    /// "ws-7" alone gives "ws-7".
    /// </summary>
    private static string OperatorName(ActiveAgentSessionDto session)
    {
        string user = !string.IsNullOrWhiteSpace(session.RemoteUserName)
            ? session.RemoteUserName!
            : !string.IsNullOrWhiteSpace(session.RemoteMachineName)
                ? session.RemoteMachineName!
                : "Оператор";
        if (string.IsNullOrWhiteSpace(session.RemoteMachineName) || session.RemoteMachineName == user)
            return user;
        return $"{user} ({session.RemoteMachineName})";
    }

    private static string DurationText(DateTimeOffset opened)
    {
        var elapsed = DateTimeOffset.UtcNow - opened;
        // A negative span from clock skew shows as zero.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        // Under an hour shows minutes and seconds, e.g. 75 s gives "01:15"; from an hour up it
        // adds hours, e.g. 3725 s gives "01:02:05".
        return elapsed.TotalHours >= 1 ? elapsed.ToString("hh\\:mm\\:ss") : elapsed.ToString("mm\\:ss");
    }
}
