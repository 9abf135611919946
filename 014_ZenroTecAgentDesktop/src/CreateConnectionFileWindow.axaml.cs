using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZenroTec.Agent.Control;
using ZenroTec.Agent.ViewModels;
using System.ComponentModel;

namespace ZenroTec.Agent.Desktop;

public partial class CreateConnectionFileWindow : Window
{
    private readonly CreateConnectionFileViewModel _viewModel;

    public CreateConnectionFileWindow()
        : this(() => null, "")
    {
    }

    public CreateConnectionFileWindow(Func<string?> getViewerToken, string defaultDisplayName = "")
        : this(getViewerToken, defaultDisplayName, null)
    {
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        // Unsubscribing first means discovery starts only once, even if Opened fires again.
        Opened -= OnOpened;
        await _viewModel.StartDiscoveryAsync();
    }

    private void RdpUserPicker_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A null selection, such as a cleared list, leaves the flyout open.
        if (sender is ListBox { SelectedItem: not null })
        {
            RdpUserPickerButton.Flyout?.Hide();
        }
    }

    private void ConnectionItem_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A right-click selects the item first, so context menu commands apply to that connection.
        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed &&
            sender is StyledElement { DataContext: AgentConnectionRegistryItem item })
        {
            _viewModel.SelectedConnection = item;
        }
    }

    private void ConnectionContextMenu_Opening(object? sender, CancelEventArgs e)
    {
        if (sender is ContextMenu menu)
        {
            // The menu's bindings resolve against the view model, not the connection item it was
            // opened on.
            menu.DataContext = _viewModel;
        }
    }

    private void CancelButton_Click(object? sender, EventArgs e)
    {
        _viewModel.CancelCreation();
    }
}
