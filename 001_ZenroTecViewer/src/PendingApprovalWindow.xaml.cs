/*
 * A waiting window shown while a remote agent has not yet confirmed a request. A one-second
 * dispatcher timer counts elapsed seconds from Loaded until Closed, and a status text is shown.
 * When the user cancels, the window raises CancelRequested and then closes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZenroTec.Viewer;

public partial class PendingApprovalWindow : Window
{
    private readonly DispatcherTimer _elapsedTimer;
    private int _elapsedSeconds;

    public PendingApprovalWindow()
    {
        InitializeComponent();

        _elapsedTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _elapsedTimer.Tick += ElapsedTimer_OnTick;

        Loaded += PendingApprovalWindow_OnLoaded;
        Closed += PendingApprovalWindow_OnClosed;
    }

    public event Action? CancelRequested;

    public int ElapsedSeconds
    {
        get => _elapsedSeconds;
        private set
        {
            _elapsedSeconds = value;
            // Shows minutes and zero-padded seconds, so 75 gives 1:15 and 605 gives 10:05.
            ElapsedTextBlock.Text = $"Ожидание: {(value / 60)}:{(value % 60):D2}";
        }
    }

    public string StatusMessage
    {
        get => MessageTextBlock.Text;
        set
        {
            // Null or blank text falls back to the default waiting message; any other text is
            // trimmed.
            MessageTextBlock.Text = string.IsNullOrWhiteSpace(value)
                ? "Запрос отправлен на удалённый Agent. Подождите подтверждение или отмените попытку."
                : value.Trim();
        }
    }

    private void PendingApprovalWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        ElapsedSeconds = 0;
        _elapsedTimer.Start();
    }

    private void PendingApprovalWindow_OnClosed(object? sender, EventArgs e)
    {
        _elapsedTimer.Stop();
    }

    private void ElapsedTimer_OnTick(object? sender, EventArgs e)
    {
        // DispatcherTimer ticks on the window's dispatcher thread, so the setter can update the
        // TextBlock directly.
        ElapsedSeconds++;
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        // Subscribers are notified before Close, while the window is still open.
        CancelRequested?.Invoke();
        Close();
    }

    private void Card_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        try
        {
            DragMove();
        }
        catch
        {
        }
    }
}
