using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenroTec.Agent.Capture.Ui;

/// <summary>
/// Shows the remote operator's pointer with their name on the local screen: a small topmost,
/// click-through window that follows the injected cursor position. Lives on the UI thread of the
/// form it is attached to; every other thread goes through <see cref="Configure"/>.
/// </summary>
internal static class RemoteOperatorCursorOverlay
{
    private static readonly object Sync = new();
    private static Control? _host;
    private static CursorWindow? _window;
    private static bool _enabled;
    private static string _operatorName = "";
    private static Point? _position;
    private static int _renders;
    private static string? _lastError;

    public static bool IsEnabled
    {
        get
        {
            lock (Sync)
            {
                return _enabled;
            }
        }
    }

    /// <summary>Binds the overlay to a UI thread (the host's).</summary>
    public static void Attach(Control host)
    {
        lock (Sync)
        {
            _host = host;
        }
    }

    /// <summary>Thread-safe; a null position keeps the last one.</summary>
    public static void Configure(bool enabled, string? operatorName = null, Point? cursorPosition = null)
    {
        Control? host;
        lock (Sync)
        {
            _enabled = enabled;
            if (operatorName is not null)
            {
                _operatorName = operatorName;
            }

            if (cursorPosition is not null)
            {
                _position = cursorPosition;
            }

            host = _host;
        }

        if (host is null || host.IsDisposed || !host.IsHandleCreated)
        {
            return;
        }

        try
        {
            host.BeginInvoke(Render);
        }
        catch (InvalidOperationException)
        {
        }
    }

    public static object GetRenderDiagnostics()
    {
        lock (Sync)
        {
            return new
            {
                Enabled = _enabled,
                OperatorName = _operatorName,
                Position = _position?.ToString(),
                WindowVisible = _window is { IsDisposed: false, Visible: true },
                WindowBounds = _window is { IsDisposed: false } window ? window.Bounds.ToString() : null,
                Renders = _renders,
                LastError = _lastError,
            };
        }
    }

    public static void Shutdown()
    {
        CursorWindow? window;
        lock (Sync)
        {
            _enabled = false;
            window = _window;
            _window = null;
            _host = null;
        }

        if (window is { IsDisposed: false })
        {
            try
            {
                if (window.InvokeRequired)
                {
                    window.BeginInvoke(window.Dispose);
                }
                else
                {
                    window.Dispose();
                }
            }
            catch
            {
            }
        }
    }

    private static void Render()
    {
        try
        {
            bool enabled;
            string name;
            Point? position;
            lock (Sync)
            {
                enabled = _enabled;
                name = _operatorName;
                position = _position;
                _renders++;
            }

            if (!enabled || position is null)
            {
                _window?.Hide();
                return;
            }

            if (_window is null || _window.IsDisposed)
            {
                _window = new CursorWindow();
            }

            _window.SetLabel(name);
            _window.Location = new Point(position.Value.X + 2, position.Value.Y + 2);
            if (!_window.Visible)
            {
                _window.Show();
            }
        }
        catch (Exception ex)
        {
            lock (Sync)
            {
                _lastError = ex.Message;
            }
        }
    }

    private sealed class CursorWindow : Form
    {
        private const int WsExTransparent = 0x20;
        private const int WsExLayered = 0x80000;
        private const int WsExToolWindow = 0x80;
        private const int WsExNoActivate = 0x08000000;
        private const int WsExTopmost = 0x8;
        private string _label = "";

        public CursorWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            BackColor = Color.Magenta;
            TransparencyKey = Color.Magenta;
            Size = new Size(180, 28);
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= WsExTransparent | WsExLayered | WsExToolWindow | WsExNoActivate | WsExTopmost;
                return cp;
            }
        }

        public void SetLabel(string label)
        {
            if (_label == label)
            {
                return;
            }

            _label = label;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var badge = new SolidBrush(SessionControlTheme.Accent);
            g.FillPolygon(badge, new[] { new Point(0, 0), new Point(0, 14), new Point(4, 10), new Point(10, 10) });
            if (string.IsNullOrWhiteSpace(_label))
            {
                return;
            }

            var size = TextRenderer.MeasureText(_label, SessionControlTheme.ChatMetaFont);
            var rect = new Rectangle(12, 10, Math.Min(Width - 14, size.Width + 8), size.Height + 2);
            g.FillRectangle(badge, rect);
            TextRenderer.DrawText(g, _label, SessionControlTheme.ChatMetaFont, rect, Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }
    }
}
