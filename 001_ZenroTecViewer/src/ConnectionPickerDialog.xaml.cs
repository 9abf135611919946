using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZenroTec.Protocol;
using ZenroTec.Viewer.ViewModels;

namespace ZenroTec.Viewer;

/// <summary>
/// The connection picker. Shown modal at start (its result is the dialog result) or modeless from a
/// running session (the caller reads the view model's SelectedAccessCode when it closes). Everything
/// it shows and does is the view model's; this file only carries what bindings cannot: the folder
/// trees' selection, the workspace switch, drag and drop, double-click and the update progress bar.
/// </summary>
public partial class ConnectionPickerDialog : Window
{
    private readonly ConnectionPickerDialogViewModel _viewModel;
    private Point _dragStart;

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

    /// <summary>Update download progress, 0..1; shown under the lists while below 1.</summary>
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
        if (FindItem<ConnectionPickerItem>(e.OriginalSource) is not null &&
            _viewModel.ConnectCommand.CanExecute(_viewModel.SelectedItem))
        {
            _viewModel.ConnectCommand.Execute(_viewModel.SelectedItem);
        }
    }

    private void OnlineList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FindItem<ViewerOnlineConnectionItem>(e.OriginalSource) is not null &&
            _viewModel.ConnectOnlineCommand.CanExecute(_viewModel.SelectedOnlineItem))
        {
            _viewModel.ConnectOnlineCommand.Execute(_viewModel.SelectedOnlineItem);
        }
    }

    private void LocalFolderTree_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // A node removed by a rebuild reports null; the view model has already chosen its next folder.
        if (e.NewValue is ConnectionPickerFolderItem folder)
        {
            _viewModel.SelectedFolder = folder;
        }
    }

    private void OnlineFolderTree_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is ViewerOnlineFolderItem folder)
        {
            _viewModel.SelectedOnlineFolder = folder;
        }
    }

    /// <summary>Only a choice the user makes switches the workspace; the list refresh setting it raises none.</summary>
    private async void WorkspaceComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!WorkspaceComboBox.IsDropDownOpen && !WorkspaceComboBox.IsKeyboardFocusWithin)
        {
            return;
        }

        if (e.AddedItems.Count == 1 && e.AddedItems[0] is ViewerWorkspaceOptionDto workspace)
        {
            await _viewModel.SelectWorkspaceAsync(workspace).ConfigureAwait(true);
        }
    }

    private void DragSource_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(this);
    }

    private void LocalList_OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (IsDragGesture(e) && FindItem<ConnectionPickerItem>(e.OriginalSource) is { } item)
        {
            DragDrop.DoDragDrop(LocalList, new DataObject(typeof(ConnectionPickerItem), item), DragDropEffects.Move);
        }
    }

    private void OnlineList_OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (IsDragGesture(e) && FindItem<ViewerOnlineConnectionItem>(e.OriginalSource) is { } item && item.CanMove)
        {
            DragDrop.DoDragDrop(OnlineList, new DataObject(typeof(ViewerOnlineConnectionItem), item), DragDropEffects.Move);
        }
    }

    private void LocalList_OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(typeof(ConnectionPickerItem)) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>Dropped on a row: placed before or after it (by the row's half); on empty space: at the end of the list shown.</summary>
    private void LocalList_OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(ConnectionPickerItem)) is not ConnectionPickerItem dragged)
        {
            return;
        }

        var row = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        if (row?.DataContext is ConnectionPickerItem target)
        {
            var insertAfter = e.GetPosition(row).Y > row.ActualHeight / 2;
            _viewModel.MoveConnectionRelative(dragged, target, insertAfter);
        }
        else
        {
            _viewModel.MoveConnectionToCurrentListEnd(dragged);
        }

        e.Handled = true;
    }

    private void LocalFolderTree_OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(typeof(ConnectionPickerItem)) && FindItem<ConnectionPickerFolderItem>(e.OriginalSource) is not null
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void LocalFolderTree_OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(ConnectionPickerItem)) is ConnectionPickerItem dragged &&
            FindItem<ConnectionPickerFolderItem>(e.OriginalSource) is { } folder)
        {
            _viewModel.MoveConnectionToFolder(dragged, folder);
        }

        e.Handled = true;
    }

    private void OnlineFolderTree_OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(typeof(ViewerOnlineConnectionItem)) && FindItem<ViewerOnlineFolderItem>(e.OriginalSource) is not null
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnlineFolderTree_OnDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (e.Data.GetData(typeof(ViewerOnlineConnectionItem)) is ViewerOnlineConnectionItem dragged &&
            FindItem<ViewerOnlineFolderItem>(e.OriginalSource) is { } folder)
        {
            await _viewModel.MoveOnlineConnectionToFolderAsync(dragged, folder).ConfigureAwait(true);
        }
    }

    private bool IsDragGesture(MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return false;
        }

        var delta = e.GetPosition(this) - _dragStart;
        return Math.Abs(delta.X) > SystemParameters.MinimumHorizontalDragDistance ||
               Math.Abs(delta.Y) > SystemParameters.MinimumVerticalDragDistance;
    }

    /// <summary>The data item of the row or tree node under the element that raised the event.</summary>
    private static T? FindItem<T>(object source) where T : class
    {
        for (var current = source as DependencyObject; current is not null; current = GetParent(current))
        {
            if (current is ListBoxItem or TreeViewItem)
            {
                return (current as FrameworkElement)?.DataContext as T;
            }
        }

        return null;
    }

    private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (current is T match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>Runs inside a row are content elements, not visuals: their logical parent leads back to it.</summary>
    private static DependencyObject? GetParent(DependencyObject element) =>
        element is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);
}
