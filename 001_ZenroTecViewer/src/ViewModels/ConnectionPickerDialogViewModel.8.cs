using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ZenroTec.Viewer.ViewModels;

public sealed partial class ConnectionPickerDialogViewModel : INotifyPropertyChanged
{
    private static readonly TimeSpan StatusRefreshInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan OnlineStatusRefreshInterval = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Returns the Items index just after the last filtered-in item other than the moving one. For
    /// example, if that item sits at index 2, the result is 3. If no other item passes the filter,
    /// the result is Items.Count - 1.
    /// </summary>
    private int GetDropIndexForCurrentSelection(ConnectionPickerItem movingItem)
    {
        // The moving item is left out so the drop position never depends on where it currently
        // sits.
        var selectedItemsInView = FilteredItems.Cast<ConnectionPickerItem>()
            .Where(item => !ReferenceEquals(item, movingItem))
            .ToList();
        if (selectedItemsInView.Count == 0)
        {
            return Items.Count - 1;
        }

        var lastSelectedItem = selectedItemsInView[^1];
        return Items.IndexOf(lastSelectedItem) + 1;
    }

    /// <summary>
    /// A null id compares equal to an empty one, and letter case is ignored, so folder ids match
    /// however they were stored.
    /// </summary>
    private static bool FolderIdsEqual(string? left, string? right)
    {
        return string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The tree's catch-all node: its matcher accepts every connection, and it has no stored folder
    /// id, so it maps to no saved folder.
    /// </summary>
    private static ConnectionPickerFolderItem CreateAllFolderOption(string name)
        => new(
            id: "option:none",
            name: name,
            count: 0,
            nodeKind: ConnectionPickerFolderNodeKind.All,
            matcher: _ => true,
            storedFolderId: null,
            isExpanded: false,
            depth: 0);

    private bool CanRenameOnlineConnection(object? parameter)
    {
        // An explicit command parameter wins; the selected online item is used only when the
        // parameter does not resolve.
        var target = ResolveOnlineConnectionParameter(parameter) ?? SelectedOnlineItem;
        return target is not null && target.CanRename;
    }

    private bool CanChangeOnlineConnectionIcon(object? parameter)
    {
        var target = ResolveOnlineConnectionParameter(parameter) ?? SelectedOnlineItem;
        return target is not null && target.CanChangeIcon;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Returns false and raises nothing when the value is unchanged, so callers can skip their
    /// dependent notifications.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }

    /// <summary>
    /// Restores on Dispose the cursor captured at construction, so a using block puts the cursor
    /// back even if the work throws.
    /// </summary>
    private sealed class ShortcutCreationWaitScope : IDisposable
    {
        private readonly Cursor? _previousCursor;

        public ShortcutCreationWaitScope(Cursor? previousCursor)
        {
            _previousCursor = previousCursor;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = _previousCursor;
        }
    }
}
