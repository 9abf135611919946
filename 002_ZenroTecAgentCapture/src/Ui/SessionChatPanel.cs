/*
 * Builds a chat view for a capture session: a scrollable stack of message rows above a compose
 * strip with a text box and a send button. Callers push the full message list through
 * ApplyMessages, which does nothing when the values it tracks are unchanged; otherwise it rebuilds
 * every row from scratch and reports whether a new system message arrived. Static factories create
 * rows sized to the current row width, LayoutRows stacks them, and each row's own SizeChanged
 * handler keeps it fitting. Sending goes through the injected delegate, and the connection flag
 * from the last ApplyMessages call decides whether input is enabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZenroTec.Agent.Capture.Session;

namespace ZenroTec.Agent.Capture.Ui;

/// <summary>
/// Owns two regions, the messages host that fills the panel and the compose panel docked at the
/// bottom. All row controls are disposed and recreated on each render rather than updated in place.
/// </summary>
internal sealed class SessionChatPanel : Panel
{
    /// <summary>
    /// Horizontal inset shared by the message host padding and the compose layout, so bubbles and
    /// the input box line up on the left.
    /// </summary>
    private const int ChatPadding = 14;
    private const int ComposeHeight = 70;
    private const int InputHeight = 38;
    private const int SendButtonWidth = 38;
    private const int SendButtonGap = 8;
    private readonly Panel _messagesHost;
    private readonly Panel _messagesList;
    private readonly Panel _composePanel;
    private readonly InjectedInputAwarePanel _inputSurface;
    private readonly TextBox _inputBox;
    private readonly Button _sendButton;
    /// <summary>
    /// Receives the trimmed text and returns whether it was accepted; only an accepted send clears
    /// the input.
    /// </summary>
    private readonly Func<string, Task<bool>> _sendMessageAsync;
    /// <summary>
    /// The four _last* fields form the change signature compared at the top of ApplyMessages.
    /// </summary>
    private long _lastRenderedSequence;
    private bool _lastIsConnected;
    private readonly List<Control> _rows = [];
    private IReadOnlyList<CaptureChatMessage> _messages = [];
    /// <summary>
    /// Starts at -1 so that the first ApplyMessages call renders even for an empty list, because 0
    /// never equals -1.
    /// </summary>
    private int _lastRenderedCount = -1;
    private string _lastStatusText = "";
    /// <summary>
    /// Until ApplyMessages runs, _isConnected is false, so this text becomes the input placeholder
    /// while input is disabled.
    /// </summary>
    private string _statusText = "Чат недоступен.";
    private bool _isConnected;
    /// <summary>
    /// Set only while the send delegate is awaited; it stops Enter from starting a second send.
    /// </summary>
    private bool _isSending;

    public SessionChatPanel(Func<string, Task<bool>> sendMessageAsync)
    {
        _sendMessageAsync = sendMessageAsync;

        BackColor = SessionControlTheme.ChatBackground;

        _messagesHost = new Panel
        {
            AutoScroll = true,
            BackColor = SessionControlTheme.ChatBackground,
            Dock = DockStyle.Fill,
            Padding = new Padding(ChatPadding, 10, ChatPadding, 6)
        };
        // Added before the compose panel, so WinForms docking gives the bottom strip to the
        // compose panel first and this host fills what remains.
        Controls.Add(_messagesHost);

        // Not docked: LayoutRows positions and sizes it by hand so that AutoScrollMinSize drives
        // the host's scrolling.
        _messagesList = new Panel
        {
            Location = new Point(ChatPadding, 10),
            BackColor = SessionControlTheme.ChatBackground
        };
        _messagesHost.Controls.Add(_messagesList);

        _composePanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = ComposeHeight,
            BackColor = SessionControlTheme.ChatBackground
        };
        // Draws a one-pixel top border that separates the compose strip from the messages.
        _composePanel.Paint += (_, e) =>
        {
            using var borderPen = new Pen(Color.FromArgb(225, 231, 240));
            e.Graphics.DrawLine(borderPen, 0, 0, _composePanel.ClientSize.Width, 0);
        };
        Controls.Add(_composePanel);

        _inputSurface = new InjectedInputAwarePanel
        {
            BackColor = SessionControlTheme.ChatInputBackground
        };
        _inputSurface.Paint += (_, e) =>
        {
            var bounds = _inputSurface.ClientRectangle;
            // Shrinks the rectangle by one pixel so the right and bottom edges of the border fall
            // inside the client area and are not clipped.
            bounds.Width = Math.Max(0, bounds.Width - 1);
            bounds.Height = Math.Max(0, bounds.Height - 1);
            using var pen = new Pen(SessionControlTheme.ChatInputBorder);
            e.Graphics.DrawRoundedRectangle(pen, bounds, 9);
        };
        _composePanel.Controls.Add(_inputSurface);

        _inputBox = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = SessionControlTheme.ChatInputBackground,
            ForeColor = SessionControlTheme.ChatIncomingText,
            Font = SessionControlTheme.ChatFont,
            Multiline = true,
            PlaceholderText = "Введите сообщение…",
            Location = new Point(12, 6),
            Height = 24,
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
        };
        // Enter sends and Shift+Enter inserts a newline, because the box is multiline.
        _inputBox.KeyDown += InputBox_OnKeyDown;
        _inputSurface.Controls.Add(_inputBox);

        _sendButton = new Button
        {
            Text = FaFont.GetText(FaIcon.PaperPlane),
            FlatStyle = FlatStyle.Flat,
            Width = SendButtonWidth,
            Height = InputHeight,
            BackColor = SessionControlTheme.Accent,
            ForeColor = Color.White,
            Font = FaFont.Get(13, FontStyle.Regular),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Right | AnchorStyles.Top
        };
        _sendButton.FlatAppearance.BorderSize = 0;
        _sendButton.FlatAppearance.MouseOverBackColor = SessionControlTheme.AccentHover;
        // ConfigureAwait(true) resumes on the UI thread, which the send method needs because it
        // touches controls after the await.
        _sendButton.Click += async (_, _) => await SendCurrentMessageAsync().ConfigureAwait(true);
        ApplyRoundedRegion(_sendButton, radius: 5);
        _composePanel.Controls.Add(_sendButton);

        // Layout is recomputed from both the compose panel and the outer panel resize, and again
        // once below so that the first show has valid bounds.
        _composePanel.Resize += (_, _) => LayoutCompose();
        _messagesHost.Resize += (_, _) => LayoutRows();
        Resize += (_, _) => LayoutCompose();

        LayoutCompose();
        ApplyComposeEnabled();
    }

    /// <summary>
    /// Returns true when at least one system message is new. With nothing rendered before, any
    /// system message counts. Otherwise it counts only if its Sequence exceeds the previously
    /// rendered last sequence. For example, if sequences up to 10 were rendered and a system
    /// message with sequence 12 arrives, the result is true.
    /// </summary>
    public bool ApplyMessages(IReadOnlyList<CaptureChatMessage> messages, bool isConnected = true, string? statusText = null)
    {
        // The change check uses only the count, the last message's Sequence, the connection flag
        // and the status text, so an edit inside the list that keeps all four unchanged is not
        // redrawn.
        var lastSequence = messages.Count == 0 ? 0L : messages[^1].Sequence;
        var statusDisplay = statusText ?? "";
        if (_lastRenderedCount == messages.Count
            && lastSequence == _lastRenderedSequence
            && _lastIsConnected == isConnected
            && string.Equals(_lastStatusText, statusDisplay, StringComparison.Ordinal))
        {
            return false;
        }

        // Captured before the fields are overwritten, because the return value compares against
        // the previous render.
        var previousLastSequence = _lastRenderedSequence;
        var hadRenderedMessages = _lastRenderedCount > 0;
        _messages = messages;
        _isConnected = isConnected;
        _statusText = statusDisplay;
        _lastRenderedSequence = lastSequence;
        _lastRenderedCount = messages.Count;
        _lastIsConnected = isConnected;
        _lastStatusText = statusDisplay;
        ApplyComposeEnabled();
        RenderMessages();
        return messages.Any(message => message.IsSystem
            && (!hadRenderedMessages || message.Sequence > previousLastSequence));
    }

    /// <summary>
    /// Worked example: with a compose width of 400, the input gets 400 - 14 - 8 - 38 - 14 = 326
    /// pixels at x = 14, and the send button starts 8 pixels to its right. The 220 floor means that
    /// in narrow panels the button can be pushed past the right edge.
    /// </summary>
    public void LayoutCompose()
    {
        // Skipped while the panel has no width, such as before it is shown, so the minimum widths
        // are not applied to a zero-size panel.
        if (_composePanel.ClientSize.Width <= 0)
        {
            return;
        }

        var inputWidth = Math.Max(
            220,
            _composePanel.ClientSize.Width - ChatPadding - SendButtonGap - SendButtonWidth - ChatPadding);
        // Placed at y = 16 with height 38, the surface ends at 54, which leaves a 16-pixel bottom
        // margin inside the 70-pixel compose strip.
        _inputSurface.SetBounds(ChatPadding, 16, inputWidth, InputHeight);
        _sendButton.SetBounds(_inputSurface.Right + SendButtonGap, 16, SendButtonWidth, InputHeight);
        // The text box is inset 12 pixels on each side inside the rounded surface, so its width is
        // the surface width minus 24, but at least 100.
        _inputBox.SetBounds(
            12,
            6,
            Math.Max(100, _inputSurface.ClientSize.Width - 24),
            24);
    }

    /// <summary>
    /// The usable width is the host client width minus its 28 pixels of horizontal padding and
    /// minus the scrollbar width when the scrollbar is showing. It is never below 180.
    /// </summary>
    private int GetRowWidth()
    {
        var scrollWidth = _messagesHost.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0;
        return Math.Max(180, _messagesHost.ClientSize.Width - _messagesHost.Padding.Horizontal - scrollWidth);
    }

    private void LayoutRows()
    {
        var width = GetRowWidth();
        if (width <= 0)
        {
            return;
        }

        // Stacks rows top to bottom with no gaps, and every row is stretched to the shared width.
        // Any spacing has to come from the rows' own heights.
        var y = 0;
        foreach (var row in _rows)
        {
            row.SetBounds(0, y, width, row.Height);
            y += row.Height;
        }

        // AutoScrollPosition is negative when the host is scrolled, so adding it keeps the list
        // aligned with the current scroll offset rather than snapping it back to the top.
        _messagesList.Location = new Point(
            _messagesHost.Padding.Left + _messagesHost.AutoScrollPosition.X,
            _messagesHost.Padding.Top + _messagesHost.AutoScrollPosition.Y);
        _messagesList.Size = new Size(width, Math.Max(0, y));
        // Example: rows of 48 and 60 pixels give y = 108, so the scrollable height becomes 108
        // plus the 16 pixels of vertical padding, which is 124.
        _messagesHost.AutoScrollMinSize = new Size(0, y + _messagesHost.Padding.Vertical);
    }

    private void RenderMessages()
    {
        // Old rows are disposed before clearing, because removing controls from a collection does
        // not free their handles.
        foreach (Control row in _rows)
        {
            row.Dispose();
        }
        _rows.Clear();
        _messagesList.Controls.Clear();

        var rowWidth = GetRowWidth();
        if (rowWidth <= 0)
        {
            rowWidth = Math.Max(180, ClientSize.Width - 28);
        }

        // An empty list shows only the status text, and shows nothing if that text is blank. A
        // non-empty list always starts with a single date header.
        if (_messages.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(_statusText))
            {
                _rows.Add(CreateStatusRow(_statusText, rowWidth));
            }
        }
        else
        {
            _rows.Add(CreateDateHeader(rowWidth));
            // Bubbles take at most 72% of the row width, but no less than 170. For example, a row
            // width of 400 gives 288.
            var bubbleMax = Math.Max(170, (int)(rowWidth * 0.72f));
            foreach (var message in _messages)
            {
                _rows.Add(message.IsSystem ? CreateSystemRow(message, rowWidth) : CreateMessageRow(message, rowWidth, bubbleMax));
            }
        }

        foreach (var row in _rows)
        {
            _messagesList.Controls.Add(row);
        }

        LayoutRows();

        if (_rows.Count > 0)
        {
            // Scrolls to the newest row after every rebuild, so the view jumps to the bottom even
            // when the user had scrolled up.
            _messagesHost.ScrollControlIntoView(_rows[^1]);
        }
    }

    private void ApplyComposeEnabled()
    {
        _inputBox.Enabled = _isConnected;
        _sendButton.Enabled = _isConnected;
        // While disconnected, the placeholder shows the status text in place of the prompt.
        _inputBox.PlaceholderText = _isConnected ? "Введите сообщение…" : _statusText;
    }

    private static Panel CreateStatusRow(string statusText, int rowWidth)
    {
        var row = new Panel
        {
            Width = rowWidth,
            Height = 72,
            BackColor = Color.Transparent,
            AccessibleName = statusText
        };

        var label = new Label
        {
            AutoSize = false,
            Width = rowWidth,
            Height = 72,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = SessionControlTheme.ChatFont,
            ForeColor = Color.FromArgb(131, 145, 167),
            BackColor = Color.Transparent,
            Text = statusText,
            AccessibleName = statusText
        };
        row.Controls.Add(label);

        // Keeps the centered label spanning the row when LayoutRows stretches it.
        row.SizeChanged += (_, _) => label.Width = row.ClientSize.Width;
        return row;
    }

    private static Panel CreateDateHeader(int rowWidth)
    {
        var row = new Panel
        {
            Width = rowWidth,
            Height = 48,
            BackColor = Color.Transparent
        };

        var russian = CultureInfo.GetCultureInfo("ru-RU");
        // The header always shows the current local date in Russian, not the date of any message.
        // The Cyrillic word is not a format specifier, so it is copied into the output literally.
        var textLabel = DateTime.Now.ToString("Сегодня, d MMMM", russian);
        var label = new Label
        {
            AutoSize = true,
            Text = textLabel,
            Padding = new Padding(13, 6, 13, 6),
            Font = SessionControlTheme.CreateFont("Segoe UI", 13, FontStyle.Regular),
            ForeColor = Color.FromArgb(131, 145, 167),
            BackColor = Color.FromArgb(246, 248, 251),
            TextAlign = ContentAlignment.MiddleCenter
        };
        // Centers the label using its preferred width, because an AutoSize label does not report
        // its final width before it is laid out.
        label.Location = new Point(Math.Max(0, (rowWidth - label.PreferredWidth) / 2), 0);
        row.Controls.Add(label);

        row.SizeChanged += (_, _) => label.Left = Math.Max(0, (row.ClientSize.Width - label.Width) / 2);
        return row;
    }

    private static Panel CreateMessageRow(CaptureChatMessage message, int rowWidth, int bubbleMax)
    {
        // Outgoing bubbles are right-aligned in the row and use the outgoing colors. Incoming
        // bubbles sit at the left edge.
        var isOutgoing = message.IsLocalUser;
        var row = new Panel
        {
            Width = rowWidth,
            BackColor = Color.Transparent
        };

        var bubbleBack = isOutgoing ? SessionControlTheme.ChatOutgoingBubble : SessionControlTheme.ChatIncomingBubble;
        var textColor = isOutgoing ? SessionControlTheme.ChatOutgoingText : SessionControlTheme.ChatIncomingText;
        // The 20 pixels subtracted here match the bubble's 10-pixel left and right padding.
        var innerWidth = bubbleMax - 20;

        // Blank or whitespace-only text is shown as a single space.
        var messageText = string.IsNullOrWhiteSpace(message.Text) ? " " : message.Text;
        var metaText = $"{message.SenderName}  {message.CreatedUtc.ToLocalTime():HH:mm}";

        // The metadata and the body are measured at the inner width with unlimited height, so the
        // body's wrapped height decides how tall the bubble is.
        var metaSize = TextRenderer.MeasureText(metaText, SessionControlTheme.ChatMetaFont, new Size(innerWidth, int.MaxValue), TextFormatFlags.NoPadding);
        var textFlags = TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        var textSize = TextRenderer.MeasureText(messageText, SessionControlTheme.ChatFont, new Size(innerWidth, int.MaxValue), textFlags);

        var bubble = new Panel
        {
            BackColor = bubbleBack,
            Padding = new Padding(10, 7, 10, 7)
        };

        var metaLabel = new Label
        {
            AutoSize = false,
            Width = innerWidth,
            Height = Math.Max(13, metaSize.Height + 2),
            Font = SessionControlTheme.ChatMetaFont,
            ForeColor = SessionControlTheme.ChatMetaText,
            BackColor = bubbleBack,
            Text = metaText
        };

        // The body is a borderless read-only TextBox rather than a Label, so the user can select
        // and copy it; ShortcutsEnabled keeps copy shortcuts working.
        var textBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            TabStop = false,
            ShortcutsEnabled = true,
            WordWrap = true,
            ScrollBars = ScrollBars.None,
            Width = innerWidth,
            Height = Math.Max(18, textSize.Height + 6),
            Font = SessionControlTheme.ChatFont,
            ForeColor = textColor,
            BackColor = bubbleBack,
            Text = messageText
        };

        metaLabel.Location = new Point(bubble.Padding.Left, bubble.Padding.Top);
        textBox.Location = new Point(bubble.Padding.Left, metaLabel.Bottom + 3);

        bubble.Controls.Add(metaLabel);
        bubble.Controls.Add(textBox);

        // Auto-size bubble
        var contentWidth = Math.Max(metaLabel.PreferredWidth, Math.Min(innerWidth, textSize.Width));
        // Example: with bubbleMax 288, a 90-pixel text and an 80-pixel meta line give a content
        // width of 90. Adding 20 gives 110, which the 130 minimum raises to 130. The height is
        // meta + 3 + body + 14.
        bubble.Size = new Size(
            Math.Min(bubbleMax, Math.Max(130, contentWidth + bubble.Padding.Horizontal)),
            metaLabel.Height + 3 + textBox.Height + bubble.Padding.Vertical);

        bubble.Left = isOutgoing ? Math.Max(0, rowWidth - bubble.Width) : 0;
        // The 6 extra pixels give the vertical gap between bubbles, since LayoutRows adds no
        // spacing.
        row.Height = bubble.Height + 6;
        row.Controls.Add(bubble);

        return row;
    }

    private static Control CreateSystemRow(CaptureChatMessage message, int rowWidth)
    {
        // System rows have a fixed height of one line; the text panel does not wrap, so long text
        // is clipped rather than growing the row.
        const int rowHeight = 41;
        const int timeWidth = 56;
        const int contentGap = 6;
        const int textTopOffset = 10;

        var text = string.IsNullOrWhiteSpace(message.Text) ? " " : message.Text;
        var time = message.CreatedUtc.ToLocalTime().ToString("HH:mm");

        var row = new Panel
        {
            Width = rowWidth,
            Height = rowHeight,
            BackColor = Color.Transparent,
            AccessibleName = text
        };

        var timeLabel = new Label
        {
            AutoSize = false,
            Width = timeWidth,
            Height = rowHeight,
            Left = Math.Max(0, rowWidth - timeWidth - contentGap),
            TextAlign = ContentAlignment.MiddleRight,
            Font = SessionControlTheme.ChatFont,
            ForeColor = Color.FromArgb(136, 149, 171),
            BackColor = Color.Transparent,
            Text = time,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };

        var textHost = new FlowLayoutPanel
        {
            Location = new Point(2, 0),
            Height = rowHeight,
            Width = Math.Max(100, rowWidth - timeWidth - contentGap - 16),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(0, textTopOffset, 0, 0),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        // When the text has the operator form, it becomes three labels placed side by side with no
        // margins, and the name is drawn in the accent color with the emphasized font.
        if (TrySplitOperatorSubject(text, out var prefix, out var operatorName, out var suffix))
        {
            textHost.Controls.Add(CreateSystemLabel(prefix, SessionControlTheme.ChatSystemText, emphasize: false));
            textHost.Controls.Add(CreateSystemLabel(operatorName, SessionControlTheme.Accent, emphasize: true));
            textHost.Controls.Add(CreateSystemLabel(suffix, SessionControlTheme.ChatSystemText, emphasize: false));
        }
        else
        {
            textHost.Controls.Add(CreateSystemLabel(text, SessionControlTheme.ChatSystemText, emphasize: false));
        }

        row.Controls.Add(textHost);
        row.Controls.Add(timeLabel);

        // Row widths change after creation when LayoutRows stretches them, so the time label and
        // the text panel are repositioned here.
        row.SizeChanged += (_, _) =>
        {
            timeLabel.Left = Math.Max(0, row.ClientSize.Width - timeWidth - contentGap);
            textHost.Width = Math.Max(100, row.ClientSize.Width - timeWidth - contentGap - 16);
        };

        return row;
    }

    private static Label CreateSystemLabel(string text, Color color, bool emphasize)
    {
        return new Label
        {
            AutoSize = true,
            Margin = new Padding(0),
            Text = text,
            Font = emphasize ? SessionControlTheme.ChatSystemEmphasizedFont : SessionControlTheme.ChatFont,
            ForeColor = color,
            BackColor = Color.Transparent
        };
    }

    /// <summary>
    /// Example: "Оператор Name вошёл" splits into the prefix "Оператор ", the name "Name" and the
    /// suffix " вошёл". The suffix keeps its leading space so the labels read as one line. The
    /// prefix keeps the casing of the input, because the match ignores case.
    /// </summary>
    private static bool TrySplitOperatorSubject(string text, out string prefix, out string operatorName, out string suffix)
    {
        prefix = "";
        operatorName = "";
        suffix = "";
        const string marker = "Оператор ";
        if (!text.StartsWith(marker, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var nameStart = marker.Length;
        var spaceAfterName = text.IndexOf(' ', nameStart);
        // Fails when there is no space after the name (IndexOf returns -1) or when the name would
        // be empty because a second space follows the marker at once.
        if (spaceAfterName <= nameStart)
        {
            return false;
        }

        prefix = text[..nameStart];
        operatorName = text[nameStart..spaceAfterName];
        suffix = text[spaceAfterName..];
        return true;
    }

    private void InputBox_OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Returns early whenever RemoteInputGuard.ShouldRejectSensitiveInteraction reports true,
        // so neither Enter nor the button can send in that state.
        if (RemoteInputGuard.ShouldRejectSensitiveInteraction())
        {
            return;
        }

        if (e.KeyCode != Keys.Enter || e.Shift)
        {
            return;
        }

        // SuppressKeyPress stops the multiline box from inserting a newline for the Enter that
        // triggered the send.
        e.Handled = true;
        e.SuppressKeyPress = true;
        // Not awaited, because key handlers are synchronous. Exceptions from the send are not
        // observed here.
        _ = SendCurrentMessageAsync();
    }

    private async Task SendCurrentMessageAsync()
    {
        if (RemoteInputGuard.ShouldRejectSensitiveInteraction())
        {
            return;
        }

        // The same connection and in-flight checks apply whether the send came from the button or
        // from Enter.
        if (!_isConnected || _isSending)
        {
            return;
        }

        var text = _inputBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Disabling the button during the await blocks double-clicks, and the sending flag blocks
        // Enter from this method. The text is cleared only when the delegate reports acceptance, so rejected text
        // stays for a retry.
        _sendButton.Enabled = false;
        _isSending = true;
        try
        {
            var accepted = await _sendMessageAsync(text).ConfigureAwait(true);
            if (accepted)
            {
                _inputBox.Clear();
            }
        }
        finally
        {
            // Runs even when the delegate throws, so a failed send does not leave _isSending stuck
            // and the button disabled.
            _isSending = false;
            _sendButton.Enabled = true;
        }
    }

    /// <summary>
    /// Clips the control to a rounded rectangle rebuilt on every size change, because a region made
    /// for one size would not fit another.
    /// </summary>
    private static void ApplyRoundedRegion(Control control, int radius)
    {
        control.SizeChanged += (_, _) =>
        {
            var bounds = control.ClientRectangle;
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }
            var diameter = radius * 2;
            using var path = new GraphicsPath();
            // The arcs run clockwise: top-left from 180 degrees, then top-right, bottom-right and
            // bottom-left, each sweeping 90 degrees with a diameter of twice the radius, so a
            // radius of 5 gives 10-pixel corner arcs.
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            control.Region = new Region(path);
        };
        control.PerformLayout();
    }
}
