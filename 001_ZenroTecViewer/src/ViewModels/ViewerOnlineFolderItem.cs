using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZenroTec.Viewer.ViewModels;

/// <summary>
/// One node of the cloud library's folder tree (or of the move-to list). Which rows it shows is
/// decided by the matcher passed in. Virtual nodes ("all", favourites) and read-only shared
/// folders accept no changes.
/// </summary>
public sealed class ViewerOnlineFolderItem : INotifyPropertyChanged
{
    private readonly Func<ViewerOnlineConnectionItem, bool> _matcher;
    private bool _isExpanded;
    private bool _isSelected;

    public ViewerOnlineFolderItem(
        string id,
        string name,
        int count,
        Func<ViewerOnlineConnectionItem, bool> matcher,
        bool isVirtual,
        bool isExpanded,
        int depth,
        bool isReadOnly,
        string? sharedRootId)
    {
        ArgumentNullException.ThrowIfNull(matcher);
        Id = id?.Trim() ?? "";
        Name = name?.Trim() ?? "";
        Count = Math.Max(0, count);
        _matcher = matcher;
        IsVirtual = isVirtual;
        _isExpanded = isExpanded;
        Depth = Math.Max(0, depth);
        IsReadOnly = isReadOnly;
        SharedRootId = sharedRootId?.Trim() ?? "";
        Children = [];
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; }
    public string Name { get; }
    public int Count { get; }
    public bool IsVirtual { get; }
    public int Depth { get; }
    public bool IsReadOnly { get; }
    public string SharedRootId { get; }
    public ObservableCollection<ViewerOnlineFolderItem> Children { get; }
    public bool HasChildren => Children.Count > 0;

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetField(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public bool Matches(ViewerOnlineConnectionItem item) => _matcher(item);

    private void SetField(ref bool field, bool value, [CallerMemberName] string? name = null)
    {
        if (field == value)
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
