/*
 * Shows a topmost approval window asking the local user to allow or refuse a screen-view request,
 * and passes the choice to a callback given at construction. ApplyApproval fills the requester,
 * device, code and expiry labels and shows the window, or clears its state and hides it when there
 * is no request or the attempt id is blank. Either button runs SubmitDecisionAsync, which sends
 * the stored attempt id with the choice and hides the window only when the callback reports
 * delivery. Layout is positioned by hand: PerformLayoutCore stacks the controls and Reposition
 * pins the window above the bottom-right of the primary screen's working area, both rerun on show,
 * on resize and after each non-empty ApplyApproval. The content panel and every label also act as
 * drag handles for moving the window.
 */
using System.Drawing;

namespace ZenroTec.Agent.Notifier;

internal sealed class ScreenViewApprovalOverlayForm : Form
{
    private readonly Panel _contentPanel;
    private readonly Label _titleLabel;
    private readonly Label _requesterLabel;
    private readonly Label _viewerLabel;
    private readonly Label _codeLabel;
    private readonly Label _expiresLabel;
    private readonly Label _statusLabel;
    private readonly Panel _actionsPanel;
    private readonly Button _approveButton;
    private readonly Button _rejectButton;
    /// <summary>
    /// Called with the attempt id and true for approve or false for reject; a true result means the
    /// decision was delivered.
    /// </summary>
    private readonly Func<string, bool, Task<bool>> _submitDecisionAsync;
    /// <summary>
    /// Setting ClientSize in the constructor can raise OnResize before the controls exist, so
    /// layout code checks this flag before touching them.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Set while a decision is in flight; it blocks a second submission and keeps the sending
    /// message from being overwritten by a refreshed request.
    /// </summary>
    private bool _busy;
    private string _attemptId = "";
    /// <summary>
    /// Built from the access code, requester and viewer, not from the attempt id, and exposed
    /// through CurrentApprovalKey.
    /// </summary>
    private string _approvalKey = "";
    private bool _isDragging;
    /// <summary>
    /// Pointer position at press time, in the coordinates of the control that was pressed.
    /// </summary>
    private Point _dragStart;

    public ScreenViewApprovalOverlayForm(Func<string, bool, Task<bool>> submitDecisionAsync)
    {
        _submitDecisionAsync = submitDecisionAsync;

        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.FromArgb(236, 240, 247);
        ClientSize = new Size(430, 252);

        _contentPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.WhiteSmoke,
            Padding = new Padding(14)
        };
        Controls.Add(_contentPanel);

        _titleLabel = new Label
        {
            AutoSize = false,
            Height = 24,
            Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold),
            ForeColor = Color.FromArgb(15, 23, 42),
            Text = "Запрос на просмотр экрана"
        };
        _contentPanel.Controls.Add(_titleLabel);

        _requesterLabel = CreateBodyLabel("Кто запрашивает: -");
        _contentPanel.Controls.Add(_requesterLabel);

        _viewerLabel = CreateBodyLabel("Устройство: -");
        _contentPanel.Controls.Add(_viewerLabel);

        _codeLabel = CreateBodyLabel("Код: -");
        _contentPanel.Controls.Add(_codeLabel);

        _expiresLabel = CreateBodyLabel("Действует до: -");
        _contentPanel.Controls.Add(_expiresLabel);

        _statusLabel = new Label
        {
            AutoSize = false,
            Height = 20,
            Font = new Font("Segoe UI", 8.25F, FontStyle.Regular),
            ForeColor = Color.DimGray,
            Text = "Выберите действие."
        };
        _contentPanel.Controls.Add(_statusLabel);

        _actionsPanel = new Panel
        {
            Height = 38
        };
        _contentPanel.Controls.Add(_actionsPanel);

        _rejectButton = new Button
        {
            Text = "Запретить",
            Width = 135,
            Height = 30,
            FlatStyle = FlatStyle.System,
            Location = new Point(0, 4)
        };
        // ConfigureAwait(true) resumes on the UI thread, which SubmitDecisionAsync needs because
        // it updates labels and buttons after the await.
        _rejectButton.Click += async (_, _) => await SubmitDecisionAsync(false).ConfigureAwait(true);
        _actionsPanel.Controls.Add(_rejectButton);

        _approveButton = new Button
        {
            Text = "Разрешить",
            Width = 135,
            Height = 30,
            FlatStyle = FlatStyle.System,
            Location = new Point(0, 4)
        };
        _approveButton.Click += async (_, _) => await SubmitDecisionAsync(true).ConfigureAwait(true);
        _actionsPanel.Controls.Add(_approveButton);

        _contentPanel.MouseDown += OnDragMouseDown;
        _contentPanel.MouseMove += OnDragMouseMove;
        _contentPanel.MouseUp += OnDragMouseUp;

        _titleLabel.MouseDown += OnDragMouseDown;
        _titleLabel.MouseMove += OnDragMouseMove;
        _titleLabel.MouseUp += OnDragMouseUp;

        _requesterLabel.MouseDown += OnDragMouseDown;
        _requesterLabel.MouseMove += OnDragMouseMove;
        _requesterLabel.MouseUp += OnDragMouseUp;

        _viewerLabel.MouseDown += OnDragMouseDown;
        _viewerLabel.MouseMove += OnDragMouseMove;
        _viewerLabel.MouseUp += OnDragMouseUp;

        _codeLabel.MouseDown += OnDragMouseDown;
        _codeLabel.MouseMove += OnDragMouseMove;
        _codeLabel.MouseUp += OnDragMouseUp;

        _expiresLabel.MouseDown += OnDragMouseDown;
        _expiresLabel.MouseMove += OnDragMouseMove;
        _expiresLabel.MouseUp += OnDragMouseUp;

        _statusLabel.MouseDown += OnDragMouseDown;
        _statusLabel.MouseMove += OnDragMouseMove;
        _statusLabel.MouseUp += OnDragMouseUp;

        // Must be set before the layout calls below, which otherwise return without doing
        // anything.
        _isInitialized = true;
        // The window stays hidden until ApplyApproval supplies a request.
        Visible = false;
        PerformLayoutCore();
        Reposition();
    }

    public string CurrentApprovalKey => _approvalKey;

    public void ApplyApproval(PendingScreenViewApprovalDto? approval)
    {
        // This clearing path also resets the busy flag and re-enables the buttons, so the next
        // request starts in a usable state.
        if (approval is null || string.IsNullOrWhiteSpace(approval.AttemptId))
        {
            _attemptId = "";
            _approvalKey = "";
            _busy = false;
            SetButtonsEnabled(true);
            Hide();
            return;
        }

        _attemptId = approval.AttemptId.Trim();
        _approvalKey = BuildApprovalKey(approval);
        _requesterLabel.Text = $"Кто запрашивает: {NormalizeValue(approval.RequesterEmail)}";
        _viewerLabel.Text = $"Устройство: {NormalizeViewer(approval.ViewerMachineName, approval.ViewerUserName)}";
        _codeLabel.Text = $"Код: {NormalizeValue(approval.AccessCode)}";
        // Expiry arrives in UTC and is shown in local time as day.month.year with a 24-hour clock
        // and seconds.
        _expiresLabel.Text = $"Действует до: {approval.ExpiresUtc.ToLocalTime():dd.MM.yyyy HH:mm:ss}";
        // While a submission is running, the details still refresh but the sending message stays.
        if (!_busy)
        {
            _statusLabel.Text = "Разрешите или отклоните подключение.";
        }

        if (!Visible)
        {
            Show();
        }

        PerformLayoutCore();
        Reposition();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_isInitialized)
        {
            PerformLayoutCore();
            Reposition();
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (!_isInitialized)
        {
            return;
        }

        PerformLayoutCore();
        Reposition();
    }

    private static Label CreateBodyLabel(string text)
    {
        return new Label
        {
            AutoSize = false,
            Height = 25,
            Font = new Font("Segoe UI", 9F, FontStyle.Regular),
            ForeColor = Color.FromArgb(51, 65, 85),
            Text = text,
            Padding = new Padding(0, 4, 0, 0)
        };
    }

    private async Task SubmitDecisionAsync(bool approve)
    {
        // Ignores clicks during a submission and when no request is loaded.
        if (_busy || string.IsNullOrWhiteSpace(_attemptId))
        {
            return;
        }

        _busy = true;
        SetButtonsEnabled(false);
        _statusLabel.Text = approve ? "Отправляем подтверждение..." : "Отправляем отказ...";

        try
        {
            // Sends the attempt id as it stands at click time; a later ApplyApproval cannot change
            // it for this call.
            var delivered = await _submitDecisionAsync(_attemptId, approve).ConfigureAwait(true);
            // On failure the attempt id and key are kept and the window stays open, so the user
            // can press a button again.
            if (!delivered)
            {
                _statusLabel.Text = "Не удалось отправить решение.";
            }
            else
            {
                _attemptId = "";
                _approvalKey = "";
                Hide();
            }
        }
        catch
        {
            // Any exception from the callback is shown as the same failure message as a false
            // result, and the request stays loaded.
            _statusLabel.Text = "Не удалось отправить решение.";
        }
        finally
        {
            // Runs on success too, so the buttons are already enabled when a hidden window is
            // shown again.
            _busy = false;
            SetButtonsEnabled(true);
        }
    }

    private void SetButtonsEnabled(bool enabled)
    {
        _approveButton.Enabled = enabled;
        _rejectButton.Enabled = enabled;
    }

    private void PerformLayoutCore()
    {
        if (!_isInitialized)
        {
            return;
        }

        const int spacing = 4;
        // With the default heights and 14 px padding this is 14+24+8+(25+4)*3+25+10+20+10+38+14 =
        // 250, which fits the initial 252 px client height.
        var requiredHeight =
            _contentPanel.Padding.Top +
            _titleLabel.Height + 8 +
            _requesterLabel.Height + spacing +
            _viewerLabel.Height + spacing +
            _codeLabel.Height + spacing +
            _expiresLabel.Height + 10 +
            _statusLabel.Height + 10 +
            _actionsPanel.Height +
            _contentPanel.Padding.Bottom;

        // The window only grows to fit and never shrinks; a change here raises OnResize, whose
        // second layout pass finds the height sufficient.
        if (ClientSize.Height < requiredHeight)
        {
            ClientSize = new Size(ClientSize.Width, requiredHeight);
        }

        var x = _contentPanel.Padding.Left;
        var y = _contentPanel.Padding.Top;
        // With the 430 px client width and 14 px padding on both sides this gives 402.
        var width = _contentPanel.ClientSize.Width - _contentPanel.Padding.Left - _contentPanel.Padding.Right;

        _titleLabel.SetBounds(x, y, width, 24);
        y += _titleLabel.Height + 8;

        _requesterLabel.SetBounds(x, y, width, 25);
        y += _requesterLabel.Height + spacing;

        _viewerLabel.SetBounds(x, y, width, 25);
        y += _viewerLabel.Height + spacing;

        _codeLabel.SetBounds(x, y, width, 25);
        y += _codeLabel.Height + spacing;

        _expiresLabel.SetBounds(x, y, width, 25);
        y += _expiresLabel.Height + 10;

        _statusLabel.SetBounds(x, y, width, 20);
        y += _statusLabel.Height + 10;

        _actionsPanel.SetBounds(x, y, width, 38);

        _rejectButton.Location = new Point(0, 4);
        // Reject stays at the left edge and approve is right-aligned, e.g. 402 - 135 = 267.
        _approveButton.Location = new Point(width - _approveButton.Width, 4);
    }

    private void Reposition()
    {
        // Falls back to a 1280x720 area when there is no primary screen.
        var workingArea = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
        // Uses the outer window size to leave a 24 px gap from the right and bottom of the working
        // area. Reposition runs on every resize and show, so a dragged window returns here at
        // those points.
        Location = new Point(workingArea.Right - Width - 24, workingArea.Bottom - Height - 24);
    }

    private static string NormalizeValue(string? value)
    {
        var normalized = value?.Trim();
        // Null, empty and whitespace-only values all display as "-".
        return string.IsNullOrWhiteSpace(normalized) ? "-" : normalized!;
    }

    private static string NormalizeViewer(string? machineName, string? userName)
    {
        var normalizedMachine = machineName?.Trim() ?? "";
        var normalizedUser = userName?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(normalizedMachine) && string.IsNullOrWhiteSpace(normalizedUser))
        {
            return "-";
        }

        if (string.IsNullOrWhiteSpace(normalizedMachine))
        {
            return normalizedUser;
        }

        if (string.IsNullOrWhiteSpace(normalizedUser))
        {
            return normalizedMachine;
        }

        return $"{normalizedMachine}\\{normalizedUser}";
    }

    /// <summary>
    /// Trims every field and lowercases all but the access code; a code of " AB12 ", requester "
    /// Ops " and no viewer fields gives "AB12|ops||".
    /// </summary>
    private static string BuildApprovalKey(PendingScreenViewApprovalDto approval)
    {
        return string.Join("|",
            [
                (approval.AccessCode ?? "").Trim(),
                (approval.RequesterEmail ?? "").Trim().ToLowerInvariant(),
                (approval.ViewerMachineName ?? "").Trim().ToLowerInvariant(),
                (approval.ViewerUserName ?? "").Trim().ToLowerInvariant()
            ]);
    }

    /// <summary>
    /// Capturing the mouse keeps move events coming to the pressed control even if the pointer runs
    /// past its edge.
    /// </summary>
    private void OnDragMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        _isDragging = true;
        _dragStart = new Point(e.X, e.Y);
        if (sender is Control control)
        {
            control.Capture = true;
        }
    }

    private void OnDragMouseMove(object? sender, MouseEventArgs e)
    {
        if (!_isDragging)
        {
            return;
        }

        // The window moves with the pointer, so each event's offset from the press point is the
        // step since the last one: a press at (10,5) and a move reported at (13,5) shift the
        // window 3 px right, putting the pointer back at (10,5) in control coordinates.
        Left += e.X - _dragStart.X;
        Top += e.Y - _dragStart.Y;
    }

    private void OnDragMouseUp(object? sender, MouseEventArgs e)
    {
        // Only releasing the left button ends a drag, matching the button that started it.
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        _isDragging = false;
        if (sender is Control control)
        {
            control.Capture = false;
        }
    }
}
