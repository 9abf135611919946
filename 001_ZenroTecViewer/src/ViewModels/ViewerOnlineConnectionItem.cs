using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZenroTec.Protocol;

namespace ZenroTec.Viewer.ViewModels;

/// <summary>
/// One row of the cloud library, built from the portal's <see cref="ViewerLibraryItemDto"/> and
/// refreshed in place (<see cref="ApplyFromDto"/>) so bound rows and the selection keep the same
/// object across list refreshes. Rows of kind "connection" are the user's own saved connections;
/// agent-originated rows ("agent_owned", "agent_shared", "bound_*") are managed by the agent.
/// </summary>
public sealed class ViewerOnlineConnectionItem : INotifyPropertyChanged
{
    private ViewerLibraryItemDto _dto;

    public ViewerOnlineConnectionItem(ViewerLibraryItemDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        _dto = Clone(dto);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string OnlineItemId => _dto.OnlineItemId?.Trim() ?? "";
    public string DisplayName => string.IsNullOrWhiteSpace(_dto.DisplayName) ? ViewerConnectionCodeClient.FormatAccessCodeLabel(AccessCode) : _dto.DisplayName.Trim();
    public string Kind => _dto.Kind?.Trim() ?? "";
    public string AgentId => _dto.AgentId?.Trim() ?? "";
    public string SavedConnectionPublicId => _dto.SavedConnectionPublicId?.Trim() ?? "";
    public string AccessCode => ViewerConnectionCodeClient.NormalizeAccessCode(_dto.AccessCode ?? "");
    public string LaunchMode => string.IsNullOrWhiteSpace(_dto.LaunchMode) ? "rdp" : _dto.LaunchMode.Trim();
    public string SourceLabel => _dto.SourceLabel?.Trim() ?? "";
    public string StatusHint => _dto.StatusHint?.Trim() ?? "";

    /// <summary>Null for a row outside every folder.</summary>
    public string? FolderId => string.IsNullOrWhiteSpace(_dto.FolderId) ? null : _dto.FolderId.Trim();

    public string SharedRootId => _dto.SharedRootId?.Trim() ?? "";
    public string IconId
    {
        get => ConnectionIconId.Resolve(_dto.IconId ?? "", LaunchMode);
        set => Set(() => _dto.IconId = value ?? ConnectionIconId.Default);
    }

    public string IconColorId
    {
        get => _dto.IconColorId?.Trim() ?? "";
        set => Set(() => _dto.IconColorId = value ?? "");
    }

    public bool IsFavorite
    {
        get => _dto.IsFavorite;
        set => Set(() => _dto.IsFavorite = value);
    }
    public bool IsReadOnly => _dto.IsReadOnly;
    public bool IsStatusAvailable => _dto.IsStatusAvailable;

    /// <summary>Null when the portal cannot tell the device's state.</summary>
    public bool? IsOnline => _dto.IsStatusAvailable ? _dto.IsOnline : null;

    public DateTimeOffset? LastOnlineUtc => _dto.LastOnlineUtc;

    public bool IsUserConnection => string.Equals(Kind, "connection", StringComparison.OrdinalIgnoreCase);

    public bool CanLaunch => OnlineItemId.Length > 0 && !string.Equals(Kind, "folder", StringComparison.OrdinalIgnoreCase);
    public bool CanMove => _dto.CanMove && !IsReadOnly;
    public bool CanRename => !IsReadOnly && OnlineItemId.Length > 0;
    public bool CanChangeIcon => !IsReadOnly && OnlineItemId.Length > 0;
    public bool CanDelete => !IsReadOnly && IsUserConnection;

    public string TypeLabel =>
        string.Equals(LaunchMode, "terminal_standalone", StringComparison.OrdinalIgnoreCase) ? "Терминал"
        : string.Equals(LaunchMode, "capture", StringComparison.OrdinalIgnoreCase) ? "Просмотр экрана"
        : "RDP";

    public string ConnectionCodeLabel => ViewerConnectionCodeClient.FormatAccessCodeLabel(AccessCode);

    /// <summary>Everything the search line matches besides the shown fields.</summary>
    public string SearchText => string.Join(" ", new[] { DisplayName, AccessCode, AgentId, SourceLabel, StatusHint }.Where(part => part.Length > 0));

    public string StatusLabel => IsOnline switch
    {
        true => "Онлайн",
        false => LastOnlineStatusFormatter.FormatOfflineStatus(LastOnlineUtc),
        _ => string.IsNullOrWhiteSpace(StatusHint) ? "Недоступно" : StatusHint,
    };

    public string IconAccentBackground => ConnectionIconMapper.IconAccentBackground(IconId, IconColorId);
    public string IconAccentBorderBrush => ConnectionIconMapper.IconAccentBorderBrush(IconId, IconColorId);
    public string IconAccentForeground => ConnectionIconMapper.IconAccentForeground(IconId, IconColorId);
    public FontAwesome.WPF.FontAwesomeIcon ConnectionIcon => ConnectionIconMapper.ToFontAwesomeIcon(IconId);

    /// <summary>
    /// Takes a fresh portal row for the same id; true when anything shown changed (then every
    /// bound property is raised).
    /// </summary>
    public bool ApplyFromDto(ViewerLibraryItemDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        var next = Clone(dto);
        if (System.Text.Json.JsonSerializer.Serialize(next) == System.Text.Json.JsonSerializer.Serialize(_dto))
        {
            return false;
        }

        _dto = next;
        OnPropertyChanged(string.Empty);
        return true;
    }

    /// <summary>A local change made before the portal confirms it (or rolled back after a refusal).</summary>
    private void Set(Action change)
    {
        change();
        OnPropertyChanged(string.Empty);
    }

    private static ViewerLibraryItemDto Clone(ViewerLibraryItemDto dto) =>
        System.Text.Json.JsonSerializer.Deserialize<ViewerLibraryItemDto>(System.Text.Json.JsonSerializer.Serialize(dto))!;

    private void OnPropertyChanged([CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
