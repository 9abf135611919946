/*
 * A node in the folder tree of the connection picker. Its identity fields are normalized once in
 * the constructor and never change. Only IsExpanded and IsSelected change later, and each raises
 * PropertyChanged when it does. Which connections belong to the folder is decided by a
 * caller-supplied predicate that Matches runs. Children starts empty, and the builder of the tree
 * fills it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZenroTec.Viewer.ViewModels;

public sealed class ConnectionPickerFolderItem : INotifyPropertyChanged
{
    private bool _isExpanded;
    private bool _isSelected;
    /// <summary>
    /// The folder holds no member list. Matches asks this predicate, so membership follows whatever
    /// rule the tree builder passed in.
    /// </summary>
    private readonly Func<ConnectionPickerItem, bool> _matcher;

    public ConnectionPickerFolderItem(
        string id,
        string name,
        int count,
        ConnectionPickerFolderNodeKind nodeKind,
        Func<ConnectionPickerItem, bool> matcher,
        string? storedFolderId = null,
        bool isExpanded = false,
        int depth = 0)
    {
        // Id and name must be non-blank. Both are then trimmed, so " work " is stored as "work".
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(matcher);

        Id = id.Trim();
        Name = name.Trim();
        // Negative inputs clamp to zero, so a count of -3 becomes Count 0. Depth is clamped the
        // same way.
        Count = Math.Max(0, count);
        NodeKind = nodeKind;
        // A blank storedFolderId becomes null rather than an empty string, so null alone means "no
        // stored folder".
        StoredFolderId = string.IsNullOrWhiteSpace(storedFolderId) ? null : storedFolderId.Trim();
        Depth = Math.Max(0, depth);
        _matcher = matcher;
        _isExpanded = isExpanded;
        // The collection is created empty here. Child nodes are added by the caller after
        // construction.
        Children = [];
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; }

    public string Name { get; }

    public int Count { get; }

    public ConnectionPickerFolderNodeKind NodeKind { get; }

    public string? StoredFolderId { get; }

    public int Depth { get; }

    public ObservableCollection<ConnectionPickerFolderItem> Children { get; }

    public bool IsAllFolder => NodeKind == ConnectionPickerFolderNodeKind.All;

    public bool IsStoredFolder => NodeKind == ConnectionPickerFolderNodeKind.StoredFolder;

    public bool HasChildren => Children.Count > 0;

    public bool IsExpanded
    {
        get => _isExpanded;
        set => this.SetField(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => this.SetField(ref _isSelected, value);
    }

    public bool Matches(ConnectionPickerItem item)
        => _matcher(item);

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Returns false without raising anything when the default comparer finds the values equal. The
    /// property name comes from CallerMemberName, for example "IsExpanded".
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
}
