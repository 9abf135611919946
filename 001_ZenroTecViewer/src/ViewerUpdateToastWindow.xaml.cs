using System.Windows;
using System.Windows.Threading;

namespace ZenroTec.Viewer;

/// <summary>Tells that an update was downloaded; closes itself after 20 s.</summary>
public partial class ViewerUpdateToastWindow : Window
{
    private readonly DispatcherTimer _autoClose = new() { Interval = TimeSpan.FromSeconds(20) };

    public ViewerUpdateToastWindow(string version)
    {
        InitializeComponent();
        MessageTextBlock.Text = $"Загружено обновление ZenroTec Viewer {version}. Оно будет установлено после закрытия Viewer.";
        _autoClose.Tick += (_, _) => Close();
        Loaded += (_, _) => _autoClose.Start();
        Closed += (_, _) => _autoClose.Stop();
    }

    private void Close_OnClick(object sender, RoutedEventArgs e) => Close();
}
