using System.Windows;
using ZenroTec.Viewer.Services;

namespace ZenroTec.Viewer;

/// <summary>
/// The standalone terminal: an <see cref="AnsiTerminalControl"/> fed with the agent's terminal
/// output; what is typed goes back as terminal input, size changes as resize requests.
/// </summary>
public partial class TerminalWindow : Window
{
    private readonly CaptureClientService _client;
    private readonly AnsiTerminalControl _terminal = new();
    private readonly Action? _onClosing;

    /// <param name="client">The connected capture client with the terminal open.</param>
    /// <param name="owner">Window to center on, if any.</param>
    /// <param name="onClosing">Runs when the window closes (ends the terminal session).</param>
    /// <param name="initialError">A start failure to show instead of the prompt.</param>
    public TerminalWindow(CaptureClientService client, Window? owner, Action? onClosing, string? initialError)
    {
        InitializeComponent();
        _client = client;
        _onClosing = onClosing;
        if (owner is not null)
        {
            Owner = owner;
        }

        TerminalHost.Child = _terminal;
        StatusTextBlock.Text = initialError ?? "";
        _terminal.InputReceived += text => _ = _client.SendTerminalInputAsync(text);
        _terminal.Resized += (columns, rows) => _ = _client.ResizeTerminalAsync(columns, rows);
        _client.TerminalOutputReceived += OnOutput;
        _client.TerminalClosed += OnTerminalClosed;
        Loaded += (_, _) => _terminal.Focus();
        Closed += (_, _) =>
        {
            _client.TerminalOutputReceived -= OnOutput;
            _client.TerminalClosed -= OnTerminalClosed;
            _onClosing?.Invoke();
        };
    }

    private void OnOutput(byte[] bytes) => Dispatcher.BeginInvoke(() => _terminal.Write(bytes));

    private void OnTerminalClosed() => Dispatcher.BeginInvoke(() => StatusTextBlock.Text = "Терминал закрыт на удалённом компьютере.");
}
