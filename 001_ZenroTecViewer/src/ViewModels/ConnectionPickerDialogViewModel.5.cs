using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ZenroTec.Viewer.Services;
using ZenroTec.Wpf.Commands;

namespace ZenroTec.Viewer.ViewModels;

public sealed partial class ConnectionPickerDialogViewModel : INotifyPropertyChanged
{
    public ObservableCollection<Protocol.ViewerWorkspaceOptionDto> OnlineWorkspaces { get; }
    public Protocol.ViewerWorkspaceOptionDto? SelectedWorkspace
    {
        get => _selectedWorkspace;
        set => SetField(ref _selectedWorkspace, value);
    }

    public bool HasWorkspaceSwitcher { get => _hasWorkspaceSwitcher; private set => SetField(ref _hasWorkspaceSwitcher, value); }

    public async Task SelectWorkspaceAsync(Protocol.ViewerWorkspaceOptionDto? workspace)
    {
        // No-op when signed out or when the workspace is already the selected one.
        if (workspace is null || !IsViewerAuthenticated || workspace.IsSelected)
        {
            return;
        }
        // Not tied to the dialog lifetime token, unlike the library mutations.
        var response = await _selectViewerWorkspaceAsync(workspace.OwnerUserId, CancellationToken.None).ConfigureAwait(true);
        if (!response.Ok)
        {
            _dialogs.ShowWarning(_owner, string.IsNullOrWhiteSpace(response.Message) ? "Не удалось переключить окружение." : response.Message, "ZenroTec Viewer");
            return;
        }
        // Forced refresh so the lists reload for the newly selected workspace.
        await RefreshOnlineItemsAsync(CancellationToken.None, true).ConfigureAwait(true);
    }

    private void AddFolder(ConnectionPickerFolderItem? parentFolder)
    {
        // Only stored folders can be parents; any other node (such as the all-items node) creates
        // a top-level folder with a null parent.
        var parentStoredFolderId = parentFolder?.IsStoredFolder == true
            ? parentFolder.StoredFolderId
            : null;
        // A parent already at MaxFolderDepth cannot get children.
        if (parentFolder is { IsStoredFolder: true } &&
            parentFolder.Depth >= MaxFolderDepth)
        {
            _dialogs.ShowWarning(
                _owner,
                "Можно создавать подпапки не более 10 уровней вглубь.",
                "ZenroTec Viewer");
            return;
        }

        if (!TryNormalizeFolderName(
                _promptForText(
                    _owner,
                    parentStoredFolderId is null ? "Новая папка" : "Новая подпапка",
                    "Организация ярлыков",
                    parentStoredFolderId is null
                        ? "Введите название новой папки для ярлыков подключения."
                        : "Введите название новой подпапки для ярлыков подключения.",
                    string.Empty),
                out var normalizedName))
        {
            return;
        }

        // Names must be unique among siblings with the same parent, compared case-insensitively.
        if ((_preferences.ConnectionFolders ?? [])
            .Any(folder => FolderIdsEqual(folder.ParentId, parentStoredFolderId) &&
                           string.Equals(folder.Name, normalizedName, StringComparison.OrdinalIgnoreCase)))
        {
            _dialogs.ShowWarning(_owner, "Папка с таким именем уже существует.", "ZenroTec Viewer");
            return;
        }

        // Format "N" gives 32 hex digits with no hyphens.
        var folderId = Guid.NewGuid().ToString("N");
        _preferences.ConnectionFolders ??= [];
        _preferences.ConnectionFolders.Add(new ViewerConnectionFolder
        {
            Id = folderId,
            Name = normalizedName,
            ParentId = parentStoredFolderId,
            CreatedUtc = DateTimeOffset.UtcNow
        });

        PersistPreferences();
        RebuildFolders();
        SelectedFolder = FindFolderNodeByStoredFolderId(folderId);
    }

    private void RenameFolder(ConnectionPickerFolderItem? folder)
    {
        if (folder?.IsStoredFolder != true)
        {
            return;
        }

        SelectedFolder = folder;
        if (!TryNormalizeFolderName(
                _promptForText(_owner, "Переименовать папку", "Организация ярлыков", "Введите новое название папки.", folder.Name),
                out var normalizedName))
        {
            return;
        }

        // Sibling check excludes the folder itself, so renaming to the same name with different
        // letter case passes. The parent comes from the stored record; if that record is missing,
        // the parent is null and the check runs against top-level folders.
        if ((_preferences.ConnectionFolders ?? [])
            .Any(existing => !string.Equals(existing.Id, folder.StoredFolderId, StringComparison.OrdinalIgnoreCase) &&
                             FolderIdsEqual(existing.ParentId, (_preferences.ConnectionFolders ?? []).FirstOrDefault(candidate =>
                                 string.Equals(candidate.Id, folder.StoredFolderId, StringComparison.OrdinalIgnoreCase))?.ParentId) &&
                             string.Equals(existing.Name, normalizedName, StringComparison.OrdinalIgnoreCase)))
        {
            _dialogs.ShowWarning(_owner, "Папка с таким именем уже существует.", "ZenroTec Viewer");
            return;
        }

        var target = (_preferences.ConnectionFolders ?? [])
            .FirstOrDefault(existing => string.Equals(existing.Id, folder.StoredFolderId, StringComparison.OrdinalIgnoreCase));
        // The folder may have vanished from preferences since the node was built; then nothing is
        // renamed.
        if (target == null)
        {
            return;
        }

        var folderId = target.Id;
        target.Name = normalizedName;
        PersistPreferences();
        RebuildFolders();
        SelectedFolder = ResolveFolderSelection(folderId);
    }

    private void DeleteFolder(ConnectionPickerFolderItem? folder)
    {
        if (folder?.IsStoredFolder != true)
        {
            return;
        }

        SelectedFolder = folder;
        if (!_dialogs.ShowConfirmation(
                _owner,
                $"Удалить папку \"{folder.Name}\"? Подпапки тоже будут удалены, а ярлыки из этой ветки останутся и будут перенесены в общий список.",
                "ZenroTec Viewer"))
        {
            return;
        }

        // The whole branch is removed, not just this folder. Its connections are detached to no
        // folder before persisting, so they stay in the list instead of pointing at removed ids.
        var deletedFolderIds = GetFolderBranchIds(folder.StoredFolderId);
        _preferences.ConnectionFolders.RemoveAll(existing => deletedFolderIds.Contains(existing.Id));
        foreach (var item in Items.Where(item => !string.IsNullOrWhiteSpace(item.FolderId) && deletedFolderIds.Contains(item.FolderId!)))
        {
            item.FolderId = null;
        }

        PersistPreferences();
        RebuildFolders();
        SelectedFolder = ResolveFolderSelection(null);
    }

    private async Task AddOnlineFolderAsync(ViewerOnlineFolderItem? parentFolder)
    {
        if (!IsViewerAuthenticated)
        {
            return;
        }

        if (!TryResolveOnlineParentFolder(parentFolder, out var parentFolderId, out var createsSubfolder))
        {
            _dialogs.ShowWarning(_owner, "В этой секции нельзя создавать подпапки.", "ZenroTec Viewer");
            return;
        }

        if (!TryNormalizeFolderName(
                _promptForText(
                    _owner,
                    createsSubfolder ? "Новая подпапка" : "Новая папка",
                    "Облачные подключения",
                    createsSubfolder ? "Введите название новой подпапки для облачных подключений." : "Введите название новой папки для облачных подключений.",
                    string.Empty),
                out var folderName))
        {
            return;
        }

        // One dialog-lifetime token covers both the mutation and the following refresh.
        var cancellationToken = GetDialogLifetimeToken();
        var response = await _createViewerLibraryFolderAsync(parentFolderId, folderName, cancellationToken).ConfigureAwait(true);
        if (!response.Ok)
        {
            // Only viewer_auth_invalid signs out. Auth state is synced after that, so the dialog
            // shows signed-out before the warning appears; every failure still shows the warning
            // and leaves the lists as they were.
            if (string.Equals(response.ErrorCode, "viewer_auth_invalid", StringComparison.OrdinalIgnoreCase))
            {
                await _signOutViewerAuthAsync().ConfigureAwait(true);
            }

            SyncViewerAuthState();
            _dialogs.ShowWarning(_owner, MapViewerLibraryMutationErrorMessage(response), "ZenroTec Viewer");
            return;
        }

        await RefreshOnlineItemsAsync(cancellationToken, force: true).ConfigureAwait(true);
        // Selects the folder by the id the server returned for the new folder.
        SelectedOnlineFolder = ResolveOnlineFolderSelection(response.FolderId);
    }

    private async Task RenameOnlineFolderAsync(ViewerOnlineFolderItem? folder)
    {
        if (folder is null || folder.IsVirtual || folder.IsReadOnly)
        {
            return;
        }

        SelectedOnlineFolder = folder;
        if (!TryNormalizeFolderName(
                _promptForText(_owner, "Переименовать папку", "Облачные подключения", "Введите новое название папки.", folder.Name),
                out var folderName))
        {
            return;
        }

        // Id captured before the await so the folder can be reselected after the refresh replaces
        // the nodes.
        var folderId = folder.Id;
        var cancellationToken = GetDialogLifetimeToken();
        var response = await _renameViewerLibraryFolderAsync(folderId, folderName, cancellationToken).ConfigureAwait(true);
        if (!response.Ok)
        {
            if (string.Equals(response.ErrorCode, "viewer_auth_invalid", StringComparison.OrdinalIgnoreCase))
            {
                await _signOutViewerAuthAsync().ConfigureAwait(true);
            }

            SyncViewerAuthState();
            _dialogs.ShowWarning(_owner, MapViewerLibraryMutationErrorMessage(response), "ZenroTec Viewer");
            return;
        }

        await RefreshOnlineItemsAsync(cancellationToken, force: true).ConfigureAwait(true);
        SelectedOnlineFolder = ResolveOnlineFolderSelection(folderId);
    }

    private async Task DeleteOnlineFolderAsync(ViewerOnlineFolderItem? folder)
    {
        if (folder is null || folder.IsVirtual || folder.IsReadOnly)
        {
            return;
        }

        SelectedOnlineFolder = folder;
        if (!_dialogs.ShowConfirmation(
                _owner,
                $"Удалить папку \"{folder.Name}\"? Подпапки тоже будут удалены, а облачные подключения из этой ветки останутся и будут перенесены в общий список.",
                "ZenroTec Viewer"))
        {
            return;
        }

        var cancellationToken = GetDialogLifetimeToken();
        var response = await _deleteViewerLibraryFolderAsync(folder.Id, cancellationToken).ConfigureAwait(true);
        if (!response.Ok)
        {
            if (string.Equals(response.ErrorCode, "viewer_auth_invalid", StringComparison.OrdinalIgnoreCase))
            {
                await _signOutViewerAuthAsync().ConfigureAwait(true);
            }

            SyncViewerAuthState();
            _dialogs.ShowWarning(_owner, MapViewerLibraryMutationErrorMessage(response), "ZenroTec Viewer");
            return;
        }

        await RefreshOnlineItemsAsync(cancellationToken, force: true).ConfigureAwait(true);
        // The deleted folder no longer exists, so selection falls back to the all-folders node.
        SelectedOnlineFolder = ResolveOnlineFolderSelection(OnlineAllFoldersId);
    }

    private async Task RenameOnlineConnectionAsync(ViewerOnlineConnectionItem? item)
    {
        if (item is null || !item.CanRename)
        {
            return;
        }

        SelectedOnlineItem = item;
        var nextName = _promptForText(
            _owner,
            "Переименовать подключение",
            "Ярлык подключения",
            "Введите новое название подключения.",
            GetOnlineRenamePromptName(item));
        // A cancelled or blank prompt changes nothing; the name is sent trimmed.
        if (string.IsNullOrWhiteSpace(nextName))
        {
            return;
        }

        var cancellationToken = GetDialogLifetimeToken();
        var response = await _renameViewerLibraryItemAsync(item.OnlineItemId, nextName.Trim(), cancellationToken).ConfigureAwait(true);
        if (!response.Ok)
        {
            if (string.Equals(response.ErrorCode, "viewer_auth_invalid", StringComparison.OrdinalIgnoreCase))
            {
                await _signOutViewerAuthAsync().ConfigureAwait(true);
            }
            SyncViewerAuthState();
            _dialogs.ShowWarning(_owner, MapViewerLibraryMutationErrorMessage(response), "ZenroTec Viewer");
            return;
        }

        await RefreshOnlineItemsAsync(cancellationToken, force: true).ConfigureAwait(true);
        // Reselect by library item id, falling back to the agent id. EnsureOnlineSelection then
        // covers the case where neither is visible under the current filter.
        SelectedOnlineItem = OnlineItems.FirstOrDefault(existing => string.Equals(existing.OnlineItemId, item.OnlineItemId, StringComparison.OrdinalIgnoreCase))
                             ?? OnlineItems.FirstOrDefault(existing => string.Equals(existing.AgentId, item.AgentId, StringComparison.OrdinalIgnoreCase));
        EnsureOnlineSelection();
    }

    private async Task ChangeOnlineConnectionIconAsync(ViewerOnlineConnectionItem? item)
    {
        if (item is null || !item.CanChangeIcon)
        {
            return;
        }

        SelectedOnlineItem = item;

        // Открываем modal-диалог выбора иконки и цвета с текущими значениями item.
        var iconVm = new IconPickerDialogViewModel(item.IconId, item.IconColorId);
        var dialog = new IconPickerDialog(iconVm);
        if (_owner != null)
        {
            dialog.Owner = _owner;
        }

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var newIconId = iconVm.SelectedIconId;
        var newColorId = iconVm.SelectedColorId;
        // A null icon from the picker is treated as no choice.
        if (newIconId is null)
        {
            return;
        }
        // An unchanged icon and color pair skips the server call.
        if (newIconId == item.IconId && newColorId == item.IconColorId)
        {
            return; // ничего не менялось
        }

        var cancellationToken = GetDialogLifetimeToken();
        var response = await _setViewerLibraryIconAsync(item.OnlineItemId, newIconId, newColorId, cancellationToken)
            .ConfigureAwait(true);
        if (!response.Ok)
        {
            if (string.Equals(response.ErrorCode, "viewer_auth_invalid", StringComparison.OrdinalIgnoreCase))
            {
                await _signOutViewerAuthAsync().ConfigureAwait(true);
            }
            SyncViewerAuthState();
            _dialogs.ShowWarning(_owner, MapViewerLibraryMutationErrorMessage(response), "ZenroTec Viewer");
            return;
        }

        // Only the local item is updated after success; no refresh is done.
        item.IconId = newIconId;
        item.IconColorId = newColorId;
    }

    /// <summary>
    /// For "bound_" kinds the display name carries one type suffix, and the prompt shows the name
    /// without it. For example "Office PC · RDP" becomes "Office PC". Only the first matching
    /// suffix is stripped, with an ordinal comparison.
    /// </summary>
    private static string GetOnlineRenamePromptName(ViewerOnlineConnectionItem item)
    {
        var displayName = item.DisplayName ?? string.Empty;
        if (!item.Kind.StartsWith("bound_", StringComparison.OrdinalIgnoreCase))
        {
            return displayName;
        }

        const string screenSuffix = " · Экран";
        const string rdpSuffix = " · RDP";
        const string terminalSuffix = " · Терминал";

        if (displayName.EndsWith(screenSuffix, StringComparison.Ordinal))
        {
            return displayName[..^screenSuffix.Length];
        }

        if (displayName.EndsWith(rdpSuffix, StringComparison.Ordinal))
        {
            return displayName[..^rdpSuffix.Length];
        }

        if (displayName.EndsWith(terminalSuffix, StringComparison.Ordinal))
        {
            return displayName[..^terminalSuffix.Length];
        }

        return displayName;
    }

    private async Task DeleteOnlineConnectionAsync(ViewerOnlineConnectionItem? item)
    {
        if (item is null || !item.CanDelete)
        {
            return;
        }

        SelectedOnlineItem = item;
        if (!_dialogs.ShowConfirmation(_owner, $"Удалить облачное подключение \"{item.DisplayName}\"?", "ZenroTec Viewer"))
        {
            return;
        }

        var cancellationToken = GetDialogLifetimeToken();
        var response = await _deleteViewerLibraryItemAsync(item.OnlineItemId, cancellationToken).ConfigureAwait(true);
        if (!response.Ok)
        {
            if (string.Equals(response.ErrorCode, "viewer_auth_invalid", StringComparison.OrdinalIgnoreCase))
            {
                await _signOutViewerAuthAsync().ConfigureAwait(true);
            }
            SyncViewerAuthState();
            _dialogs.ShowWarning(_owner, MapViewerLibraryMutationErrorMessage(response), "ZenroTec Viewer");
            return;
        }

        await RefreshOnlineItemsAsync(cancellationToken, force: true).ConfigureAwait(true);
        EnsureOnlineSelection();
    }

    private void SelectInitialFolderAndItem()
    {
        if (Items.Count == 0)
        {
            SelectedFolder = Folders.FirstOrDefault(folder => folder.IsAllFolder);
            SelectedItem = null;
            return;
        }

        // Preference order is the default shortcut, then the most recently used. Items never used
        // sort by CreatedUtc.
        var preferredItem = Items.FirstOrDefault(item => item.IsDefault)
            ?? Items.OrderByDescending(item => item.LastUsedUtc ?? item.CreatedUtc).FirstOrDefault();

        // Selects the preferred item's folder so the item is visible under the folder filter.
        SelectedFolder = ResolveFolderSelection(preferredItem?.FolderId);

        SelectedItem = preferredItem ?? Items[0];
    }

    private void LoadEditorFromSelection()
    {
        // The flag stays set only while the Editor* properties are assigned from the selection;
        // the finally clears it even on the early return for a null selection, then raises the
        // editor state once.
        _isLoadingEditor = true;
        try
        {
            if (SelectedItem is null)
            {
                EditorName = string.Empty;
                EditorAccessCode = string.Empty;
                EditorFolder = FolderOptions.FirstOrDefault(folder => folder.IsAllFolder);
                EditorIsDefault = false;
                return;
            }

            EditorName = SelectedItem.Name;
            EditorAccessCode = SelectedItem.AccessCode;
            EditorFolder = ResolveFolderOption(SelectedItem.FolderId);
            EditorIsDefault = SelectedItem.IsDefault;
        }
        finally
        {
            _isLoadingEditor = false;
            RaiseEditorStateChanged();
        }
    }

    private void RebuildFolders()
    {
        var storedFolders = (_preferences.ConnectionFolders ?? [])
            .Where(folder => !string.IsNullOrWhiteSpace(folder.Id) && !string.IsNullOrWhiteSpace(folder.Name))
            .ToList();
        NormalizeStoredFolders(storedFolders);
        // Writes back the filtered and normalized list, so folders with a blank id or name drop
        // out of preferences on the next save.
        _preferences.ConnectionFolders = storedFolders;
        // Capture the ids before clearing because the folder nodes and options are rebuilt as new
        // objects, so selection has to be found again by id afterwards.
        var selectedFolderId = SelectedFolder?.Id;
        var editorFolderId = EditorFolder?.StoredFolderId;
        FolderOptions.Clear();
        FolderOptions.Add(CreateAllFolderOption("Без папки"));
        Folders.Clear();

        var folderPathMap = BuildFolderPathMap(storedFolders);
        foreach (var item in Items)
        {
            // Items whose folder id is blank or unknown are labelled "Без папки".
            item.FolderName = !string.IsNullOrWhiteSpace(item.FolderId) && folderPathMap.TryGetValue(item.FolderId, out var folderName)
                ? folderName
                : "Без папки";
        }

        foreach (var folder in EnumerateFoldersForOptions(storedFolders))
        {
            // The "option:" prefix keeps option ids apart from tree node ids. The count covers the
            // whole branch, but the predicate matches only items directly in this folder.
            FolderOptions.Add(new ConnectionPickerFolderItem(
                $"option:{folder.FolderId}",
                folder.DisplayPath,
                CountItemsInFolderBranch(folder.FolderId, storedFolders),
                ConnectionPickerFolderNodeKind.StoredFolder,
                item => string.Equals(item.FolderId, folder.FolderId, StringComparison.OrdinalIgnoreCase),
                folder.FolderId,
                false,
                folder.Depth));
        }

        var folderTree = BuildFolderTree(storedFolders);
        // The folder search is applied to the tree before it is published to Folders.
        ApplyFolderSearch(folderTree, FolderSearchText);
        foreach (var folder in folderTree)
        {
            Folders.Add(folder);
        }

        // Keeps the previously selected node when it still exists after the rebuild, otherwise
        // falls back to the default selection.
        SelectedFolder = ResolveFolderSelectionByNodeId(selectedFolderId)
                         ?? ResolveFolderSelection(null);
        if (SelectedItem is not null)
        {
            // Re-resolves by Id against Items; becomes null when the item is gone.
            SelectedItem = Items.FirstOrDefault(item => item.Id == SelectedItem.Id);
        }
        EditorFolder = ResolveFolderOption(editorFolderId);
    }

    private void PersistPreferences()
    {
        _preferences.SavedConnections = Items.Select(item => item.ToPreference()).ToList();
        // Saved connections that reference a folder id not in the folder list are moved to no
        // folder before saving, so no dangling folder reference is written.
        var folderIds = new HashSet<string>(
            _preferences.ConnectionFolders
                .Where(folder => !string.IsNullOrWhiteSpace(folder.Id))
                .Select(folder => folder.Id),
            StringComparer.OrdinalIgnoreCase);
        foreach (var item in _preferences.SavedConnections)
        {
            if (!string.IsNullOrWhiteSpace(item.FolderId) && !folderIds.Contains(item.FolderId))
            {
                item.FolderId = null;
            }
        }

        var defaultItem = Items.FirstOrDefault(item => item.IsDefault);

        // The default shortcut and access code mirror the first item flagged IsDefault; both
        // become null when none is.
        _preferences.DefaultConnectionShortcutId = defaultItem?.Id;
        _preferences.DefaultAccessCode = defaultItem?.AccessCode;

        _savePreferences(_preferences);
        // Filtering runs after the save so the list, counts and recent chips reflect the persisted
        // state.
        RefreshFilteredItems();
    }

    private ConnectionPickerTab GetInitialSelectedTab()
    {
        // The stored tab name is compared case-insensitively; any other value, including null,
        // means Local.
        return string.Equals(_preferences.PreferredConnectionPickerTab, ConnectionPickerTab.Online.ToString(), StringComparison.OrdinalIgnoreCase)
            ? ConnectionPickerTab.Online
            : ConnectionPickerTab.Local;
    }

    private void SetSelectedTab(ConnectionPickerTab value, bool persistPreference)
    {
        // SetField returns false when the value is unchanged, so nothing is saved or raised.
        if (!SetField(ref _selectedTab, value))
        {
            return;
        }

        if (persistPreference)
        {
            _preferences.PreferredConnectionPickerTab = value.ToString();
            _savePreferences(_preferences);
        }

        OnPropertyChanged(nameof(IsOnlineTabSelected));
        OnPropertyChanged(nameof(IsLocalTabSelected));
    }

    private bool FilterItem(object item)
    {
        if (item is not ConnectionPickerItem connectionItem)
        {
            return false;
        }

        // The folder filter runs first; the search query is applied only to items inside the
        // selected folder, and a blank query keeps them all.
        if (SelectedFolder is not null && !SelectedFolder.Matches(connectionItem))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(SearchText))
        {
            return true;
        }

        var query = SearchText.Trim();
        return ViewerConnectionCodeClient.MatchesSearchQuery(
            [
                connectionItem.Name,
                connectionItem.AccessCode,
                connectionItem.TypeLabel,
                connectionItem.ConnectionCodeLabel,
                connectionItem.FolderLabel,
                connectionItem.FolderName
            ],
            query);
    }

    private bool FilterOnlineItem(object item)
    {
        if (item is not ViewerOnlineConnectionItem onlineItem)
        {
            return false;
        }

        if (SelectedOnlineFolder is not null && !SelectedOnlineFolder.Matches(onlineItem))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(OnlineSearchText))
        {
            return true;
        }

        var query = OnlineSearchText.Trim();
        return ViewerConnectionCodeClient.MatchesSearchQuery(
            [
                onlineItem.SearchText,
                onlineItem.DisplayName,
                onlineItem.AccessCode,
                onlineItem.TypeLabel,
                onlineItem.SourceLabel,
                onlineItem.StatusHint
            ],
            query);
    }

    private void EnsureSelection()
    {
        // If the selection is filtered out, the first visible item is taken, or null when none is.
        if (SelectedItem is not null && FilteredItems.Cast<ConnectionPickerItem>().Contains(SelectedItem))
        {
            return;
        }

        SelectedItem = FilteredItems.Cast<ConnectionPickerItem>().FirstOrDefault();
    }

    private void EnsureOnlineSelection()
    {
        if (SelectedOnlineItem is not null && FilteredOnlineItems.Cast<ViewerOnlineConnectionItem>().Contains(SelectedOnlineItem))
        {
            return;
        }

        SelectedOnlineItem = FilteredOnlineItems.Cast<ViewerOnlineConnectionItem>().FirstOrDefault();
    }

    private void RefreshFilteredItems()
    {
        FilteredItems.Refresh();
        OnPropertyChanged(nameof(FilteredItemCount));
        RaiseLocalEmptyStateChanged();
        RefreshRecentConnectionItems();
    }

    private void RefreshRecentConnectionItems()
    {
        RecentConnectionItems.Clear();
        var recentCodes = _preferences.RecentAccessCodes ?? [];
        // Take(8) applies before blank and unmatched codes are skipped. For example, 8 stored
        // codes with 2 blank yield at most 6 chips, even if later codes would match.
        foreach (var recentCode in recentCodes.Take(8))
        {
            if (string.IsNullOrWhiteSpace(recentCode))
            {
                continue;
            }

            // Codes are normalized before comparing with the stored AccessCode.
            var normalizedCode = ViewerConnectionCodeClient.NormalizeAccessCode(recentCode);
            var item = Items.FirstOrDefault(candidate => string.Equals(candidate.AccessCode, normalizedCode, StringComparison.OrdinalIgnoreCase));
            if (item is null)
            {
                continue;
            }
            RecentConnectionItems.Add(new RecentConnectionChipItem(item.Name, item.AccessCode, ConnectCommand, item));
        }

        OnPropertyChanged(nameof(HasRecentConnectionItems));
    }

    /// <summary>
    /// All empty-state properties and command availability derive from the search and filter state,
    /// so they are raised together after each refresh.
    /// </summary>
    private void RaiseLocalEmptyStateChanged()
    {
        OnPropertyChanged(nameof(ShowLocalEmptyState));
        OnPropertyChanged(nameof(IsLocalSearchActive));
        OnPropertyChanged(nameof(IsLocalSearchAccessCodeQuery));
        OnPropertyChanged(nameof(IsLocalSearchHiddenAccessCode));
        OnPropertyChanged(nameof(IsLocalSearchUnknownAccessCode));
        OnPropertyChanged(nameof(LocalEmptyTitle));
        OnPropertyChanged(nameof(LocalEmptyDescription));
        OnPropertyChanged(nameof(LocalEmptyActionText));
        OnPropertyChanged(nameof(LocalEmptySecondaryActionText));
        OnPropertyChanged(nameof(LocalEmptyActionCommand));
        OnPropertyChanged(nameof(LocalEmptySecondaryActionCommand));
        OnPropertyChanged(nameof(ShowLocalEmptySecondaryAction));
        OnPropertyChanged(nameof(LocalEmptyIcon));
        (ClearSearchCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ConnectByLocalSearchCodeCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PrimaryConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (AddByLocalSearchCodeCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (NavigateToLocalHiddenSearchCodeCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
