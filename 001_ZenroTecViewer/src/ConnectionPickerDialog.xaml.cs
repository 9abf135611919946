using System.Windows;
using System.Windows.Input;
using ZenroTec.Viewer.ViewModels;

namespace ZenroTec.Viewer;

/// <summary>
/// The connection picker. Shown modal at start (its result is the dialog result) or modeless from a
/// running session (the caller reads the view model's SelectedAccessCode when it closes).
/// </summary>
public partial class ConnectionPickerDialog : Window
{
    private readonly ConnectionPickerDialogViewModel _viewModel;

    public ConnectionPickerDialog(ConnectionPickerDialogViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.SetDialogOwner(this);
        viewModel.CloseRequested += OnCloseRequested;
        Loaded += async (_, _) => await viewModel.InitializeAsync().ConfigureAwait(true);
        Closed += (_, _) =>
        {
            viewModel.CloseRequested -= OnCloseRequested;
            viewModel.StopStatusRefresh();
        };
    }

    /// <summary>Update download progress, 0..1; shown under the list while below 1.</summary>
    public void SetUpdateProgress(double progress)
    {
        var value = Math.Clamp(progress, 0, 1);
        UpdateProgressBar.Value = value;
        UpdateProgressBar.Visibility = value is > 0 and < 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnCloseRequested(bool accepted)
    {
        try
        {
            DialogResult = accepted;
        }
        catch (InvalidOperationException)
        {
            // Shown modeless: there is no dialog result to set.
            Close();
        }
    }

    private void LocalList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel.ConnectCommand.CanExecute(_viewModel.SelectedItem))
        {
            _viewModel.ConnectCommand.Execute(_viewModel.SelectedItem);
        }
    }

    private void OnlineList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel.ConnectOnlineCommand.CanExecute(_viewModel.SelectedOnlineItem))
        {
            _viewModel.ConnectOnlineCommand.Execute(_viewModel.SelectedOnlineItem);
        }
    }
}
