using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZenroTec.AuditLog;
using ZenroTec.Wpf.Commands;

namespace ZenroTec.Viewer.ViewModels;

public sealed partial class ConnectionPickerDialogViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Every property derived from the online search and empty state is raised together, along with
    /// the commands whose CanExecute depends on them.
    /// </summary>
    private void RaiseOnlineEmptyStateChanged()
    {
        OnPropertyChanged(nameof(ShowOnlineEmptyState));
        OnPropertyChanged(nameof(IsOnlineSearchActive));
        OnPropertyChanged(nameof(IsOnlineSearchAccessCodeQuery));
        OnPropertyChanged(nameof(IsOnlineSearchHiddenAccessCode));
        OnPropertyChanged(nameof(IsOnlineSearchUnknownAccessCode));
        OnPropertyChanged(nameof(OnlineEmptyTitle));
        OnPropertyChanged(nameof(OnlineEmptyDescription));
        OnPropertyChanged(nameof(OnlineEmptyActionText));
        OnPropertyChanged(nameof(OnlineEmptySecondaryActionText));
        OnPropertyChanged(nameof(OnlineEmptyActionCommand));
        OnPropertyChanged(nameof(OnlineEmptySecondaryActionCommand));
        OnPropertyChanged(nameof(ShowOnlineEmptySecondaryAction));
        OnPropertyChanged(nameof(OnlineEmptyIcon));
        (ClearOnlineSearchCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ConnectByOnlineSearchCodeCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PrimaryOnlineConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (AddByOnlineSearchCodeCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (NavigateToOnlineHiddenSearchCodeCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private string GetActiveLocalSearchAccessCode()
        => global::ZenroTec.Viewer.ViewerConnectionCodeClient.TryExtractAccessCodeFromQuery(
            SearchText);

    private string GetActiveOnlineSearchAccessCode()
        => global::ZenroTec.Viewer.ViewerConnectionCodeClient.TryExtractAccessCodeFromQuery(
            OnlineSearchText);

    private void ReplaceOnlineItems(
        IEnumerable<global::ZenroTec.Protocol.ViewerLibraryItemDto> itemDtos,
        IEnumerable<global::ZenroTec.Protocol.ViewerLibraryFolderDto> folders)
    {
        var previousSelectedId = SelectedOnlineItem?.OnlineItemId ?? string.Empty;
        var previousFolderId = SelectedOnlineFolder?.Id ?? OnlineAllFoldersId;
        var sourceItems = (itemDtos ?? Array.Empty<global::ZenroTec.Protocol.ViewerLibraryItemDto>()).ToList();
        _onlineFolderDefinitions = (folders ?? Array.Empty<global::ZenroTec.Protocol.ViewerLibraryFolderDto>()).ToList();
        if (sourceItems.Count == 0)
        {
            // Already empty: only the folder tree is rebuilt, and no change notifications are
            // raised.
            if (OnlineItems.Count == 0)
            {
                RebuildOnlineFolders(previousFolderId);
                return;
            }

            OnlineItems.Clear();
            RebuildOnlineFolders(previousFolderId);
            FilteredOnlineItems.Refresh();
            SelectedOnlineItem = null;
            OnPropertyChanged(nameof(FilteredOnlineItemCount));
            RaiseOnlineEmptyStateChanged();
            return;
        }

        // ToDictionary throws on a duplicate key. This relies on OnlineItems never holding two ids
        // that differ only in case, which the dedupe below ensures.
        var existingById = OnlineItems.ToDictionary(
            item => item.OnlineItemId,
            item => item,
            StringComparer.OrdinalIgnoreCase);
        var orderedItems = new List<ViewerOnlineConnectionItem>(sourceItems.Count);
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var changed = false;

        foreach (var dto in sourceItems)
        {
            var onlineItemId = dto.OnlineItemId?.Trim() ?? string.Empty;
            // Blank ids are skipped. Duplicates are compared ignoring case, and the first
            // occurrence wins.
            if (string.IsNullOrWhiteSpace(onlineItemId) || !seenIds.Add(onlineItemId))
            {
                continue;
            }

            if (existingById.TryGetValue(onlineItemId, out var existing))
            {
                if (existing.ApplyFromDto(dto))
                {
                    changed = true;
                }

                orderedItems.Add(existing);
                continue;
            }

            orderedItems.Add(new ViewerOnlineConnectionItem(dto));
            changed = true;
        }

        // Walk backwards so that removing an item does not shift the indices still to be visited.
        // Items whose ids are missing from the new list are removed here, before the reorder pass.
        for (var index = OnlineItems.Count - 1; index >= 0; index--)
        {
            if (seenIds.Contains(OnlineItems[index].OnlineItemId))
            {
                continue;
            }

            OnlineItems.RemoveAt(index);
            changed = true;
        }

        // After the removal pass, OnlineItems holds only items that are also in orderedItems, so
        // placing each one at targetIndex in turn leaves the list in exactly the order of
        // orderedItems. Existing instances are moved, not replaced, so bound rows and the
        // selection keep the same objects.
        for (var targetIndex = 0; targetIndex < orderedItems.Count; targetIndex++)
        {
            var item = orderedItems[targetIndex];
            var currentIndex = OnlineItems.IndexOf(item);
            if (currentIndex < 0)
            {
                OnlineItems.Insert(targetIndex, item);
                changed = true;
                continue;
            }

            if (currentIndex == targetIndex)
            {
                continue;
            }

            OnlineItems.Move(currentIndex, targetIndex);
            changed = true;
        }

        RebuildOnlineFolders(previousFolderId);
        if (changed)
        {
            FilteredOnlineItems.Refresh();
        }

        // Keep the current selection if its id survived. Otherwise try the earlier selected id,
        // then fall back to the first item, which is null when nothing is left.
        if (SelectedOnlineItem is null || !seenIds.Contains(SelectedOnlineItem.OnlineItemId))
        {
            SelectedOnlineItem = orderedItems.FirstOrDefault(item => string.Equals(item.OnlineItemId, previousSelectedId, StringComparison.OrdinalIgnoreCase))
                ?? orderedItems.FirstOrDefault();
        }

        if (changed)
        {
            OnPropertyChanged(nameof(FilteredOnlineItemCount));
            RaiseOnlineEmptyStateChanged();
        }
    }

    private bool ApplyResolvedConnection(
        ConnectionPickerItem item,
        ConnectionPickerResolvedConnection resolved)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(resolved);

        var changed = false;

        var normalizedAccessCode = global::ZenroTec.Viewer.ViewerConnectionCodeClient.NormalizeAccessCode(resolved.AccessCode);
        // The normalized code is compared ignoring case, so a case-only difference is not treated
        // as a change.
        if (!string.Equals(item.AccessCode, normalizedAccessCode, StringComparison.OrdinalIgnoreCase))
        {
            item.AccessCode = normalizedAccessCode;
            changed = true;
        }

        // A blank token never overwrites a stored one.
        if (!string.IsNullOrWhiteSpace(resolved.StatusPollToken)
            && !string.Equals(item.StatusPollToken, resolved.StatusPollToken, StringComparison.Ordinal))
        {
            item.StatusPollToken = resolved.StatusPollToken;
            changed = true;
        }

        // The refreshing flag is always cleared but does not count as a change in the returned
        // result.
        item.IsStatusRefreshing = false;

        if (item.IsOnline != resolved.IsOnline)
        {
            item.IsOnline = resolved.IsOnline;
            changed = true;
        }

        if (!string.Equals(item.LaunchMode, resolved.LaunchMode, StringComparison.OrdinalIgnoreCase))
        {
            item.LaunchMode = resolved.LaunchMode;
            changed = true;
        }

        // An offline result copies LastOnlineUtc as-is, including null. An online result updates
        // it only when it carries a value, so a missing timestamp does not erase the previous one.
        if (resolved.IsOnline == false)
        {
            if (item.LastOnlineUtc != resolved.LastOnlineUtc)
            {
                item.LastOnlineUtc = resolved.LastOnlineUtc;
                changed = true;
            }
        }
        else if (resolved.LastOnlineUtc.HasValue && item.LastOnlineUtc != resolved.LastOnlineUtc)
        {
            item.LastOnlineUtc = resolved.LastOnlineUtc;
            changed = true;
        }

        return changed;
    }

    private bool ApplyUnknownStatus(ConnectionPickerItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        item.IsStatusRefreshing = false;
        // Returns true only when the status actually changed to unknown.
        if (item.IsOnline is null)
        {
            return false;
        }

        item.IsOnline = null;
        return true;
    }

    private void UpdateConnectAvailability()
    {
        (ConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ConnectOnlineCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PrimaryConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PrimaryOnlineConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private void SyncViewerAuthState()
    {
        var authState = _getViewerAuthState();
        // Compared against the stored fields before they are overwritten. The email is trimmed and
        // compared ordinally, so a case change also counts as a new auth context.
        if (_isViewerAuthenticated != authState.IsAuthenticated
            || !string.Equals(
                _viewerAuthEmail,
                authState.Email?.Trim() ?? string.Empty,
                StringComparison.Ordinal))
        {
            // Bumping the generation lets online work started under the earlier account see that
            // its result is stale.
            MarkOnlineAuthContextChanged();
        }
        IsViewerAuthenticated = authState.IsAuthenticated;
        ViewerAuthEmail = authState.Email?.Trim() ?? string.Empty;
        if (IsViewerAuthenticated)
        {
            ApplyViewerPlanDetails(
                authState.PlanName,
                authState.PlanExpiresSummary,
                authState.LimitsSummary,
                authState.PlanExpiresUtc,
                persist: false,
                hasPlanExpiresUtc: true);
        }
        else
        {
            ClearViewerPlanDetails();
        }
        // Signed out while on the Online tab: fall back to Local without starting an online
        // refresh.
        if (!IsViewerAuthenticated && SelectedTab == ConnectionPickerTab.Online)
        {
            SetSelectedTab(ConnectionPickerTab.Local, persistPreference: false);
        }
    }

    private void MarkOnlineAuthContextChanged()
    {
        Interlocked.Increment(ref _onlineAuthGeneration);
    }

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read when the counter is checked off the UI thread.
    /// </summary>
    private bool IsCurrentOnlineAuthGeneration(long generation)
        => Interlocked.Read(ref _onlineAuthGeneration) == generation;

    public void MoveConnectionRelative(ConnectionPickerItem draggedItem, ConnectionPickerItem targetItem, bool insertAfter)
    {
        ArgumentNullException.ThrowIfNull(draggedItem);

        if (targetItem is null || ReferenceEquals(draggedItem, targetItem))
        {
            return;
        }

        var previousFolderId = draggedItem.FolderId;
        var targetFolderId = targetItem.FolderId;
        var draggedIndex = Items.IndexOf(draggedItem);
        var targetIndex = Items.IndexOf(targetItem);
        if (draggedIndex < 0 || targetIndex < 0)
        {
            return;
        }

        var insertIndex = targetIndex;
        if (insertAfter)
        {
            insertIndex++;
        }

        // Move removes the dragged item first, so every later index drops by one. Example:
        // [a,b,c,d,e,f], drag b (1) after e (4): 4+1=5, minus 1 gives 4, and Move(1,4) yields
        // [a,c,d,e,b,f].
        if (insertIndex > draggedIndex)
        {
            insertIndex--;
        }

        // Dropping after the last item gives Count, which the decrement above turns into Count-1.
        // The clamp keeps Move within range.
        insertIndex = Math.Max(0, Math.Min(insertIndex, Items.Count - 1));
        if (insertIndex == draggedIndex)
        {
            return;
        }

        Items.Move(draggedIndex, insertIndex);
        // Both the source and target folders are normalized, because the move can change the
        // favourite ordering in either one.
        NormalizeFavoriteGrouping(previousFolderId);
        if (!FolderIdsEqual(previousFolderId, targetFolderId))
        {
            NormalizeFavoriteGrouping(targetFolderId);
        }

        PersistPreferences();
        RefreshFilteredItems();
        SelectedItem = draggedItem;
    }

    public void MoveConnectionToCurrentListEnd(ConnectionPickerItem draggedItem)
    {
        ArgumentNullException.ThrowIfNull(draggedItem);

        var sourceIndex = Items.IndexOf(draggedItem);
        var dropIndex = GetDropIndexForCurrentSelection(draggedItem);
        if (sourceIndex < 0 || dropIndex < 0)
        {
            return;
        }

        dropIndex = Math.Min(dropIndex, Items.Count - 1);
        if (sourceIndex == dropIndex)
        {
            return;
        }

        Items.Move(sourceIndex, dropIndex);
        NormalizeFavoriteGrouping(draggedItem.FolderId);
        PersistPreferences();
        RefreshFilteredItems();
        SelectedItem = draggedItem;
    }

    public void MoveConnectionToFolder(ConnectionPickerItem draggedItem, ConnectionPickerFolderItem targetFolder)
    {
        ArgumentNullException.ThrowIfNull(draggedItem);
        ArgumentNullException.ThrowIfNull(targetFolder);

        var previousFolderId = draggedItem.FolderId;
        // Favorites is a category, not a stored folder, so FolderId stays as it is.
        if (string.Equals(targetFolder.Id, FavoritesId, StringComparison.OrdinalIgnoreCase))
        {
            if (!draggedItem.IsFavorite)
            {
                draggedItem.IsFavorite = true;
            }

            NormalizeFavoriteGrouping(previousFolderId);
            PersistPreferences();
            RebuildFolders();
            SelectedItem = draggedItem;
            return;
        }

        // The All node maps to a null FolderId, meaning no folder.
        var targetStoredFolderId = targetFolder.IsAllFolder
            ? null
            : targetFolder.StoredFolderId;

        draggedItem.FolderId = targetStoredFolderId;
        var currentIndex = Items.IndexOf(draggedItem);
        if (currentIndex >= 0)
        {
            var insertIndex = GetInsertIndexForFolder(targetStoredFolderId, draggedItem.IsFavorite, draggedItem);
            // Same shift as in MoveConnectionRelative, because Move removes the item before
            // inserting it.
            if (insertIndex > currentIndex)
            {
                insertIndex--;
            }

            insertIndex = Math.Max(0, Math.Min(insertIndex, Items.Count - 1));
            Items.Move(currentIndex, insertIndex);
        }

        NormalizeFavoriteGrouping(previousFolderId);
        if (!FolderIdsEqual(previousFolderId, targetStoredFolderId))
        {
            NormalizeFavoriteGrouping(targetStoredFolderId);
        }

        PersistPreferences();
        RebuildFolders();
        // Prefer the exact node that was dropped on, then the node for the stored folder id.
        SelectedFolder = ResolveFolderSelectionByNodeId(targetFolder.Id)
            ?? ResolveFolderSelection(targetStoredFolderId);
        SelectedItem = draggedItem;
    }

    public async Task MoveOnlineConnectionToFolderAsync(ViewerOnlineConnectionItem draggedItem, ViewerOnlineFolderItem targetFolder)
    {
        ArgumentNullException.ThrowIfNull(draggedItem);
        ArgumentNullException.ThrowIfNull(targetFolder);

        if (!draggedItem.CanMove)
        {
            _dialogs.ShowWarning(_owner, "У вас нет права перемещать это подключение.", "ZenroTec Viewer");
            return;
        }

        // Dropping on Favorites only marks the item as a favourite. Its folder stays unchanged.
        if (string.Equals(targetFolder.Id, OnlineFavoritesId, StringComparison.OrdinalIgnoreCase))
        {
            if (draggedItem.IsFavorite)
            {
                SelectedOnlineFolder = ResolveOnlineFolderSelectionByNodeId(OnlineFavoritesId);
                SelectedOnlineItem = draggedItem;
                return;
            }

            // ConfigureAwait(true) resumes on the UI thread, since the code after the await sets
            // bound properties.
            await ToggleOnlineFavoriteAsync(draggedItem).ConfigureAwait(true);
            SelectedOnlineFolder = ResolveOnlineFolderSelectionByNodeId(OnlineFavoritesId) ?? SelectedOnlineFolder;
            return;
        }

        if (string.IsNullOrWhiteSpace(draggedItem.SavedConnectionPublicId))
        {
            _dialogs.ShowWarning(_owner, "Это облачное подключение нельзя перемещать по папкам.", "ZenroTec Viewer");
            return;
        }

        if (!TryResolveOnlineTargetFolder(targetFolder, out var targetFolderId))
        {
            _dialogs.ShowWarning(_owner, "В эту секцию нельзя переместить подключение.", "ZenroTec Viewer");
            return;
        }

        var sourceSharedRootId = draggedItem.SharedRootId;
        var targetSharedRootId = targetFolder.SharedRootId;
        // An item inside a shared root may move only within that same root. An item outside any
        // shared root may not move into one.
        if (!string.IsNullOrWhiteSpace(sourceSharedRootId)
            ? !string.Equals(sourceSharedRootId, targetSharedRootId, StringComparison.OrdinalIgnoreCase)
            : !string.IsNullOrWhiteSpace(targetSharedRootId))
        {
            _dialogs.ShowWarning(
                _owner,
                "Подключение из общей папки можно перемещать только внутри неё и её подпапок.",
                "ZenroTec Viewer");
            return;
        }

        var cancellationToken = GetDialogLifetimeToken();
        var response = await _assignViewerLibraryFolderAsync(
            draggedItem.OnlineItemId,
            targetFolderId,
            cancellationToken).ConfigureAwait(true);
        if (!response.Ok)
        {
            // An invalid session signs the viewer out. SyncViewerAuthState then runs for every
            // failure, so the UI reflects the current auth state before the warning is shown.
            if (string.Equals(response.ErrorCode, "viewer_auth_invalid", StringComparison.OrdinalIgnoreCase))
            {
                await _signOutViewerAuthAsync().ConfigureAwait(true);
            }

            SyncViewerAuthState();
            _dialogs.ShowWarning(_owner, MapViewerLibraryMutationErrorMessage(response), "ZenroTec Viewer");
            return;
        }

        // The selection is resolved by id after the refresh, and becomes null if the item is no
        // longer returned.
        await RefreshOnlineItemsAsync(cancellationToken, force: true).ConfigureAwait(true);
        SelectedOnlineFolder = ResolveOnlineFolderSelection(targetFolderId);
        SelectedOnlineItem = OnlineItems.FirstOrDefault(item =>
            string.Equals(item.OnlineItemId, draggedItem.OnlineItemId, StringComparison.OrdinalIgnoreCase));
    }

    private void SyncFolderSelectionState()
    {
        foreach (var folder in FlattenFolders(Folders))
        {
            folder.IsSelected = ReferenceEquals(folder, SelectedFolder);
        }

        if (SelectedFolder is null)
        {
            return;
        }

        ExpandFolderPath(SelectedFolder.Id);
    }

    private void ExpandFolderPath(string nodeId)
    {
        foreach (var node in Folders)
        {
            ExpandFolderPath(node, nodeId);
        }
    }

    private void SyncOnlineFolderSelectionState()
    {
        foreach (var folder in FlattenOnlineFolders(OnlineFolders))
        {
            folder.IsSelected = ReferenceEquals(folder, SelectedOnlineFolder);
        }

        if (SelectedOnlineFolder is null)
        {
            return;
        }

        ExpandOnlineFolderPath(SelectedOnlineFolder.Id);
    }

    private void ExpandOnlineFolderPath(string nodeId)
    {
        foreach (var node in OnlineFolders)
        {
            ExpandOnlineFolderPath(node, nodeId);
        }
    }

    /// <summary>
    /// Returns true if the node or any descendant matches. Only the ancestors of the match are
    /// expanded, never the matched node itself.
    /// </summary>
    private static bool ExpandOnlineFolderPath(ViewerOnlineFolderItem node, string nodeId)
    {
        if (string.Equals(node.Id, nodeId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (var child in node.Children)
        {
            if (!ExpandOnlineFolderPath(child, nodeId))
            {
                continue;
            }

            node.IsExpanded = true;
            return true;
        }

        return false;
    }

    private static bool ExpandFolderPath(ConnectionPickerFolderItem node, string nodeId)
    {
        if (string.Equals(node.Id, nodeId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (var child in node.Children)
        {
            if (!ExpandFolderPath(child, nodeId))
            {
                continue;
            }

            node.IsExpanded = true;
            return true;
        }

        return false;
    }

    private ConnectionPickerFolderItem ResolveFolderSelection(string? folderId)
    {
        // Fallback chain: the stored folder node, then All, then the first root. Folders must be
        // non-empty, or First throws.
        return ResolveFolderSelectionByNodeId("folder:" + folderId)
            ?? ResolveFolderSelectionByNodeId(AllFoldersId)
            ?? Folders.First();
    }

    private ConnectionPickerFolderItem? ResolveFolderSelectionByNodeId(string? nodeId)
    {
        if (string.IsNullOrWhiteSpace(nodeId))
        {
            return null;
        }

        return FlattenFolders(Folders)
            .FirstOrDefault(folder => string.Equals(folder.Id, nodeId, StringComparison.OrdinalIgnoreCase));
    }

    private ViewerOnlineFolderItem ResolveOnlineFolderSelection(string? folderId)
    {
        // Unlike the local version, folderId is used directly as a node id, with no "folder:"
        // prefix.
        return ResolveOnlineFolderSelectionByNodeId(folderId)
            ?? ResolveOnlineFolderSelectionByNodeId(OnlineAllFoldersId)
            ?? OnlineFolders.First();
    }

    private ViewerOnlineFolderItem? ResolveOnlineFolderSelectionByNodeId(string? nodeId)
    {
        if (string.IsNullOrWhiteSpace(nodeId))
        {
            return null;
        }

        return FlattenOnlineFolders(OnlineFolders)
            .FirstOrDefault(folder => string.Equals(folder.Id, nodeId, StringComparison.OrdinalIgnoreCase));
    }

    private ConnectionPickerFolderItem ResolveFolderOption(string? folderId)
    {
        var option = FolderOptions.FirstOrDefault(
            folder => !folder.IsAllFolder && string.Equals(folder.StoredFolderId, folderId, StringComparison.OrdinalIgnoreCase));
        // The last fallback builds a new option that is not part of FolderOptions.
        return option ?? FolderOptions.FirstOrDefault(folder => folder.IsAllFolder) ?? CreateAllFolderOption("Без папки");
    }

    private ConnectionPickerFolderItem? FindFolderNodeByStoredFolderId(string folderId)
    {
        return FlattenFolders(Folders)
            .FirstOrDefault(folder => folder.IsStoredFolder &&
                                      string.Equals(folder.StoredFolderId, folderId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A command parameter of the matching type wins. Otherwise the current selection is used, and
    /// the result may be null.
    /// </summary>
    private ConnectionPickerItem? ResolveConnectionParameter(object? parameter)
    {
        return parameter as ConnectionPickerItem ?? SelectedItem;
    }

    private ViewerOnlineConnectionItem? ResolveOnlineConnectionParameter(object? parameter)
    {
        return parameter as ViewerOnlineConnectionItem ?? SelectedOnlineItem;
    }

    private ConnectionPickerFolderItem? ResolveFolderParameter(object? parameter)
    {
        return parameter as ConnectionPickerFolderItem ?? SelectedFolder;
    }

    private ViewerOnlineFolderItem? ResolveOnlineFolderParameter(object? parameter)
    {
        return parameter as ViewerOnlineFolderItem ?? SelectedOnlineFolder;
    }

    private void RaiseEditorStateChanged()
    {
        // While the editor is loading, these notifications are suppressed.
        if (_isLoadingEditor)
        {
            return;
        }

        OnPropertyChanged(nameof(SelectedShortcutSubtitle));
        OnPropertyChanged(nameof(SelectedShortcutCreatedLabel));
    }

    private List<ConnectionPickerFolderItem> BuildFolderTree(IReadOnlyList<ViewerConnectionFolder> storedFolders)
    {
        var allNode = new ConnectionPickerFolderItem(
            AllFoldersId,
            "Все подключения",
            Items.Count,
            ConnectionPickerFolderNodeKind.All,
            _ => true,
            null,
            isExpanded: true,
            depth: 0);

        // The Favorites node appears only while at least one item is a favourite.
        var favoriteCount = Items.Count(item => item.IsFavorite);
        if (favoriteCount > 0)
        {
            allNode.Children.Add(new ConnectionPickerFolderItem(
                FavoritesId,
                "Избранные",
                favoriteCount,
                ConnectionPickerFolderNodeKind.Category,
                item => item.IsFavorite,
                null,
                isExpanded: false,
                depth: 0));
        }

        // A null or empty ParentId puts a folder at the root. Siblings are sorted by name in the
        // current culture, ignoring case. Folders are reached only through a chain of parents
        // starting at the root.
        var childrenByParentId = storedFolders
            .GroupBy(folder => folder.ParentId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group
                    .OrderBy(folder => folder.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);

        foreach (var folder in childrenByParentId.GetValueOrDefault(string.Empty) ?? new List<ViewerConnectionFolder>())
        {
            allNode.Children.Add(CreateFolderNode(folder, childrenByParentId));
        }

        return [allNode];
    }

    private ConnectionPickerFolderItem CreateFolderNode(
        ViewerConnectionFolder folder,
        IReadOnlyDictionary<string, List<ViewerConnectionFolder>> childrenByParentId)
    {
        // The count and the filter cover the whole branch, so items in subfolders also count
        // toward this node.
        var branchIds = GetFolderBranchIds(folder.Id, childrenByParentId);

        var node = new ConnectionPickerFolderItem(
            "folder:" + folder.Id,
            folder.Name,
            Items.Count(item => !string.IsNullOrWhiteSpace(item.FolderId) && branchIds.Contains(item.FolderId)),
            ConnectionPickerFolderNodeKind.StoredFolder,
            item => !string.IsNullOrWhiteSpace(item.FolderId) && branchIds.Contains(item.FolderId),
            folder.Id,
            isExpanded: false,
            depth: GetFolderDepth(folder));

        foreach (var child in childrenByParentId.GetValueOrDefault(folder.Id) ?? new List<ViewerConnectionFolder>())
        {
            node.Children.Add(CreateFolderNode(child, childrenByParentId));
        }

        return node;
    }

    private void RebuildOnlineFolders(string? selectedFolderId = null)
    {
        // Folders with a blank id or name are dropped before both the tree and the move options
        // are built.
        var storedFolders = (_onlineFolderDefinitions ?? new List<global::ZenroTec.Protocol.ViewerLibraryFolderDto>())
            .Where(folder => !string.IsNullOrWhiteSpace(folder.Id)
                && !string.IsNullOrWhiteSpace(folder.Name))
            .ToList();

        var items = BuildOnlineFolderTree(storedFolders);

        OnlineFolders.Clear();
        foreach (var item in items)
        {
            OnlineFolders.Add(item);
        }

        RebuildOnlineMoveFolderOptions(storedFolders);
        // Selection preference: the requested id, then the current node's id, then All.
        SelectedOnlineFolder = ResolveOnlineFolderSelection(selectedFolderId ?? SelectedOnlineFolder?.Id ?? OnlineAllFoldersId);
    }
}
