using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ZenroTec.Viewer.ViewModels;
using ZenroTec.Wpf.Services;

namespace ZenroTec.Viewer;

/// <summary>
/// The remote machine's processes (<see cref="TaskManagerViewModel"/>): search, sort by a column
/// header, refresh, end a process or its tree. Loaded lists them; the window closes itself when the
/// session is lost.
/// </summary>
public partial class TaskManagerWindow : Window
{
    private readonly WpfDialogService _dialogs = new();
    private TaskManagerViewModel? _subscribedViewModel;

    public TaskManagerWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (ViewModel is not null)
            {
                await ExecuteGuardedAsync(() => ViewModel.InitializeAsync()).ConfigureAwait(true);
            }
        };
        DataContextChanged += (_, _) => AttachViewModel();
    }

    private TaskManagerViewModel? ViewModel => DataContext as TaskManagerViewModel;

    private void AttachViewModel()
    {
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.PropertyChanged -= ViewModelOnPropertyChanged;
        }

        _subscribedViewModel = ViewModel;
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.PropertyChanged += ViewModelOnPropertyChanged;
        }
    }

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TaskManagerViewModel.IsDisconnected) && ViewModel?.IsDisconnected == true)
        {
            Close();
        }
    }

    private async void Refresh_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            await ExecuteGuardedAsync(() => ViewModel.RefreshAsync()).ConfigureAwait(true);
        }
    }

    private async void Kill_OnClick(object sender, RoutedEventArgs e) => await KillAsync(killTree: false).ConfigureAwait(true);

    private async void KillTree_OnClick(object sender, RoutedEventArgs e) => await KillAsync(killTree: true).ConfigureAwait(true);

    private async Task KillAsync(bool killTree)
    {
        var process = ViewModel?.SelectedProcess;
        if (ViewModel is null || process is null)
        {
            return;
        }

        var question = killTree
            ? $"Завершить процесс {process.Name} ({process.ProcessId}) и все его дочерние процессы?"
            : $"Завершить процесс {process.Name} ({process.ProcessId})?";
        if (!_dialogs.ShowConfirmation(this, question, "Диспетчер задач"))
        {
            return;
        }

        await ExecuteGuardedAsync(() => ViewModel.KillSelectedAsync(killTree)).ConfigureAwait(true);
    }

    /// <summary>The view model keeps its own order (the same column again flips it).</summary>
    private void ProcessesDataGrid_OnSorting(object sender, DataGridSortingEventArgs e)
    {
        e.Handled = true;
        ViewModel?.SortBy(e.Column.SortMemberPath);
    }

    private async Task ExecuteGuardedAsync(Func<Task> action)
    {
        try
        {
            await action().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _dialogs.ShowWarning(this, exception.Message, "ZenroTec Viewer");
        }
    }
}
