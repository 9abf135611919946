using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ZenroTec.Protocol;

namespace ZenroTec.Viewer.ViewModels;

public sealed partial class ConnectionPickerDialogViewModel
{
    private void RebuildOnlineMoveFolderOptions(IReadOnlyList<ViewerLibraryFolderDto>? folders = null)
    {
        var selected = SelectedOnlineItem;
        // An explicit list wins over the cached definitions. If neither exists there are no
        // folders.
        var sourceFolders = folders ?? _onlineFolderDefinitions ?? [];
        var writableRoots = sourceFolders.Where(folder => !folder.IsVirtual && !folder.IsReadOnly).ToList();
        // The list is cleared before the early return, so no selection, or an item that cannot
        // move, leaves it empty.
        OnlineFolderOptions.Clear();
        if (selected is null || !selected.CanMove)
        {
            return;
        }

        // A shared item may only move among folders of its own shared root and gets no "Без папки"
        // option. A personal item gets that option plus the folders with no shared root.
        var isShared = !string.IsNullOrWhiteSpace(selected.SharedRootId);
        if (!isShared)
        {
            OnlineFolderOptions.Add(new ViewerOnlineFolderItem(
                "ungrouped",
                "Без папки",
                OnlineItems.Count(item => item.FolderId is null),
                item => item.FolderId is null,
                false,
                false,
                0,
                false,
                ""));
        }

        // Only writable folders are in this map, so a path stops at the first virtual or read-only
        // ancestor. Folder ids must be unique ignoring case, or ToDictionary throws.
        var folderById = writableRoots.ToDictionary(folder => folder.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var folder in writableRoots.Where(folder => isShared
                     ? string.Equals(folder.SharedRootId, selected.SharedRootId, StringComparison.OrdinalIgnoreCase)
                     : string.IsNullOrWhiteSpace(folder.SharedRootId)))
        {
            OnlineFolderOptions.Add(new ViewerOnlineFolderItem(
                folder.Id,
                BuildOnlineFolderPath(folder, folderById),
                OnlineItems.Count(item => string.Equals(item.FolderId, folder.Id, StringComparison.OrdinalIgnoreCase)),
                item => string.Equals(item.FolderId, folder.Id, StringComparison.OrdinalIgnoreCase),
                false,
                false,
                folder.Depth,
                false,
                folder.SharedRootId));
        }
    }

    /// <summary>
    /// Builds "Parent / Child" from the top down. A parent id not found in folderById ends the
    /// walk, so that folder is shown as the top.
    /// </summary>
    private static string BuildOnlineFolderPath(
        ViewerLibraryFolderDto folder,
        IReadOnlyDictionary<string, ViewerLibraryFolderDto> folderById)
    {
        var segments = new Stack<string>();
        var current = folder;
        segments.Push(current.Name);
        while (!string.IsNullOrWhiteSpace(current.ParentId) &&
               folderById.TryGetValue(current.ParentId!, out var parent))
        {
            segments.Push(parent.Name);
            current = parent;
        }

        return string.Join(" / ", segments);
    }

    private List<ViewerOnlineFolderItem> BuildOnlineFolderTree(IReadOnlyList<ViewerLibraryFolderDto> folders)
    {
        var root = new ViewerOnlineFolderItem(
            OnlineAllFoldersId,
            "Все подключения",
            OnlineItems.Count,
            _ => true,
            true,
            true,
            0,
            false,
            "");

        var favoriteCount = OnlineItems.Count(item => item.IsFavorite);
        // The favourites node appears only when at least one item is a favourite.
        if (favoriteCount > 0)
        {
            root.Children.Add(new ViewerOnlineFolderItem(
                OnlineFavoritesId,
                "Избранные",
                favoriteCount,
                item => item.IsFavorite,
                true,
                false,
                0,
                false,
                ""));
        }

        // Folders with a null parent are grouped under the empty key as roots. A folder whose
        // parent id is not in the list is never reached and does not appear in the tree.
        var grouped = folders
            .GroupBy(folder => folder.ParentId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

        foreach (var folder in grouped.GetValueOrDefault(string.Empty) ?? [])
        {
            root.Children.Add(CreateOnlineFolderNode(folder, grouped));
        }

        return [root];
    }

    private ViewerOnlineFolderItem CreateOnlineFolderNode(
        ViewerLibraryFolderDto folder,
        IReadOnlyDictionary<string, List<ViewerLibraryFolderDto>> childrenByParentId)
    {
        // The count and the filter cover the folder and all its descendants, not just its direct
        // contents.
        var branchIds = GetOnlineFolderBranchIds(folder.Id, childrenByParentId);
        var node = new ViewerOnlineFolderItem(
            folder.Id,
            folder.Name,
            OnlineItems.Count(item => !string.IsNullOrWhiteSpace(item.FolderId) && branchIds.Contains(item.FolderId!)),
            item => !string.IsNullOrWhiteSpace(item.FolderId) && branchIds.Contains(item.FolderId!),
            folder.IsVirtual,
            false,
            folder.Depth,
            folder.IsReadOnly,
            folder.SharedRootId);
        foreach (var child in childrenByParentId.GetValueOrDefault(folder.Id) ?? [])
        {
            node.Children.Add(CreateOnlineFolderNode(child, childrenByParentId));
        }

        return node;
    }

    private static void ApplyFolderSearch(IList<ConnectionPickerFolderItem> roots, string searchText)
    {
        // A blank search leaves the tree untouched. Otherwise the trimmed text is matched ignoring
        // case.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return;
        }

        var needle = searchText.Trim();
        // Walks backwards so RemoveAt does not shift entries not yet visited.
        for (var i = roots.Count - 1; i >= 0; i--)
        {
            if (!PruneNode(roots[i], needle))
            {
                roots.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Children are pruned first. A folder survives, and is expanded, if any descendant survived.
    /// Otherwise it survives only if IsAllFolder is set or its own name matches, and then it keeps
    /// none of its children.
    /// </summary>
    private static bool PruneNode(ConnectionPickerFolderItem node, string needle)
    {
        for (var i = node.Children.Count - 1; i >= 0; i--)
        {
            if (!PruneNode(node.Children[i], needle))
            {
                node.Children.RemoveAt(i);
            }
        }

        var selfMatches = node.Name.Contains(needle, StringComparison.OrdinalIgnoreCase);
        if (node.Children.Count > 0)
        {
            node.IsExpanded = true;
            return true;
        }

        return node.IsAllFolder || selfMatches;
    }

    /// <summary>
    /// Pre-order and lazy: each folder comes before its descendants.
    /// </summary>
    private static IEnumerable<ConnectionPickerFolderItem> FlattenFolders(IEnumerable<ConnectionPickerFolderItem> folders)
    {
        foreach (var folder in folders)
        {
            yield return folder;
            foreach (var child in FlattenFolders(folder.Children))
            {
                yield return child;
            }
        }
    }

    private static IEnumerable<ViewerOnlineFolderItem> FlattenOnlineFolders(IEnumerable<ViewerOnlineFolderItem> folders)
    {
        foreach (var folder in folders)
        {
            yield return folder;
            foreach (var child in FlattenOnlineFolders(folder.Children))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Null or whitespace-only names give an empty result and false.
    /// </summary>
    private static bool TryNormalizeFolderName(string? value, out string normalized)
    {
        normalized = (value ?? string.Empty).Trim();
        return normalized.Length > 0;
    }

    private static bool TryResolveOnlineParentFolder(ViewerOnlineFolderItem? folder, out string? normalizedParentFolderId, out bool isSubfolder)
    {
        // A null folder counts as the all-connections root. The root and "ungrouped" both resolve
        // to the empty id, meaning no parent. Virtual or read-only folders are refused.
        var folderId = folder?.Id ?? OnlineAllFoldersId;
        if (string.IsNullOrWhiteSpace(folderId) ||
            string.Equals(folderId, OnlineAllFoldersId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(folderId, "ungrouped", StringComparison.OrdinalIgnoreCase))
        {
            normalizedParentFolderId = string.Empty;
            isSubfolder = false;
            return true;
        }

        if (folder?.IsVirtual == true || folder?.IsReadOnly == true)
        {
            normalizedParentFolderId = string.Empty;
            isSubfolder = false;
            return false;
        }

        normalizedParentFolderId = folderId;
        isSubfolder = true;
        return true;
    }

    private static bool TryResolveOnlineTargetFolder(ViewerOnlineFolderItem? folder, out string? normalizedTargetFolderId)
    {
        // Same rules as TryResolveOnlineParentFolder: the empty id means no folder.
        var folderId = folder?.Id ?? OnlineAllFoldersId;
        if (string.IsNullOrWhiteSpace(folderId) ||
            string.Equals(folderId, OnlineAllFoldersId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(folderId, "ungrouped", StringComparison.OrdinalIgnoreCase))
        {
            normalizedTargetFolderId = string.Empty;
            return true;
        }

        if (folder?.IsVirtual == true || folder?.IsReadOnly == true)
        {
            normalizedTargetFolderId = string.Empty;
            return false;
        }

        normalizedTargetFolderId = folderId;
        return true;
    }

    private static string MapViewerLibraryMutationErrorMessage(ViewerLibraryMutationResponse response)
    {
        // A message from the server wins over the code. The code is trimmed and lowercased, and a
        // null or unknown code gets the generic message.
        if (!string.IsNullOrWhiteSpace(response.Message))
        {
            return response.Message;
        }

        return response.ErrorCode?.Trim().ToLowerInvariant() switch
        {
            "viewer_auth_invalid" => "Требуется вход в Viewer.",
            "folder_not_found" => "Папка не найдена.",
            "invalid_access_code" => "Введите код подключения из цифр.",
            "item_not_movable" => "Это облачное подключение нельзя перемещать по папкам.",
            "item_not_favoritable" => "Это облачное подключение нельзя добавить в избранное.",
            "save_connection_failed" => "Не удалось сохранить облачное подключение.",
            "item_not_deletable" => "Это облачное подключение нельзя удалить.",
            "item_not_renamable" => "Это облачное подключение нельзя переименовать.",
            "rename_failed" => "Не удалось переименовать подключение.",
            "item_icon_not_editable" => "Для этого облачного подключения нельзя сменить иконку.",
            "invalid_icon" => "Недопустимая иконка.",
            "invalid_icon_color" => "Недопустимый цвет иконки.",
            "set_icon_failed" => "Не удалось изменить иконку подключения.",
            "item_read_only" => "Подключения и папки из общего доступа нельзя изменять.",
            "item_not_found" => "Облачное подключение не найдено.",
            "invalid_code" => "Код подключения не найден.",
            "ambiguous_code" => "Код подключения конфликтует с другим режимом. Сгенерируйте новый код.",
            "code_revoked" => "Этот код подключения уже отозван.",
            "connection_unavailable" => "Подключение больше недоступно.",
            "portal_unreachable" => "Не удалось связаться с порталом.",
            "rate_limited" => "Слишком много попыток. Повторите позже.",
            _ => "Не удалось обновить облачные папки."
        };
    }

    private string GetSelectedOnlineManageableFolderId()
    {
        var selected = SelectedOnlineFolder;
        // Virtual and read-only folders cannot be managed, so they yield the empty id, the same as
        // no selection.
        if (selected is null || selected.IsVirtual || selected.IsReadOnly)
        {
            return string.Empty;
        }

        return selected.Id?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Keeps the first folder for each id, ignoring case. It then flattens the tree to at most two
    /// levels. A folder whose parent is missing, blank or itself becomes a root, and so does one
    /// whose parent has a parent of its own.
    /// </summary>
    private void NormalizeStoredFolders(List<ViewerConnectionFolder> storedFolders)
    {
        var uniqueFolders = storedFolders
            .GroupBy(folder => folder.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        storedFolders.Clear();
        storedFolders.AddRange(uniqueFolders);

        var folderById = storedFolders.ToDictionary(folder => folder.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var folder in storedFolders)
        {
            if (string.IsNullOrWhiteSpace(folder.ParentId) ||
                !folderById.ContainsKey(folder.ParentId!) ||
                string.Equals(folder.ParentId, folder.Id, StringComparison.OrdinalIgnoreCase))
            {
                folder.ParentId = null;
                continue;
            }

            // This reads the parent's ParentId as already updated earlier in this loop, so list
            // order matters. With A, B under A, C under B and D under C, in that order, C becomes
            // a root before D is checked, so D stays under C.
            if (!string.IsNullOrWhiteSpace(folderById[folder.ParentId!].ParentId))
            {
                folder.ParentId = null;
            }
        }

        // Roots sort before subfolders, then by name in the current culture, ignoring case.
        storedFolders.Sort(CompareFoldersForDisplay);
    }

    private Dictionary<string, string> BuildFolderPathMap(IReadOnlyList<ViewerConnectionFolder> storedFolders)
    {
        var folderById = storedFolders.ToDictionary(folder => folder.Id, StringComparer.OrdinalIgnoreCase);
        var pathById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in storedFolders)
        {
            // Folders are handled in list order, so a parent stored earlier is reused from the
            // cache.
            pathById[folder.Id] = BuildFolderPath(folder, folderById, pathById);
        }

        return pathById;
    }

    private static string BuildFolderPath(
        ViewerConnectionFolder folder,
        IReadOnlyDictionary<string, ViewerConnectionFolder> folderById,
        IDictionary<string, string> cache)
    {
        // Only hits for ids the caller has already stored, because this method never writes to
        // cache. A missing parent makes the path just the folder name.
        if (cache.TryGetValue(folder.Id, out var cached))
        {
            return cached;
        }

        if (string.IsNullOrWhiteSpace(folder.ParentId) ||
            !folderById.TryGetValue(folder.ParentId!, out var parent))
        {
            return folder.Name;
        }

        return $"{BuildFolderPath(parent, folderById, cache)} / {folder.Name}";
    }

    private IEnumerable<(string FolderId, string DisplayPath, int Depth)> EnumerateFoldersForOptions(
        IReadOnlyList<ViewerConnectionFolder> storedFolders)
    {
        var folderById = storedFolders.ToDictionary(folder => folder.Id, StringComparer.OrdinalIgnoreCase);
        var pathCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in storedFolders)
        {
            yield return (folder.Id, BuildFolderPath(folder, folderById, pathCache), GetFolderDepth(folder));
        }
    }

    private int CountItemsInFolderBranch(string folderId, IReadOnlyList<ViewerConnectionFolder> storedFolders)
    {
        var branchIds = GetFolderBranchIds(folderId, storedFolders);
        // Counts items in the folder and in every descendant.
        return Items.Count(item => !string.IsNullOrWhiteSpace(item.FolderId) && branchIds.Contains(item.FolderId!));
    }

    private HashSet<string> GetFolderBranchIds(string rootFolderId)
    {
        // Missing preference folders act as an empty list.
        var storedFolders = _preferences.ConnectionFolders ?? [];
        return GetFolderBranchIds(rootFolderId, (IReadOnlyList<ViewerConnectionFolder>)storedFolders);
    }

    private static HashSet<string> GetFolderBranchIds(string rootFolderId, IReadOnlyList<ViewerConnectionFolder> storedFolders)
    {
        var childrenByParentId = storedFolders
            .GroupBy(folder => folder.ParentId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

        return GetFolderBranchIds(rootFolderId, childrenByParentId);
    }

    private static HashSet<string> GetFolderBranchIds(
        string rootFolderId,
        IReadOnlyDictionary<string, List<ViewerConnectionFolder>> childrenByParentId)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A blank root id yields an empty set, which matches no item.
        if (string.IsNullOrWhiteSpace(rootFolderId))
        {
            return result;
        }

        var stack = new Stack<string>();
        stack.Push(rootFolderId);

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            // Skips ids already seen, so a loop in parent links ends instead of repeating forever.
            if (!result.Add(current))
            {
                continue;
            }

            foreach (var child in childrenByParentId.GetValueOrDefault(current) ?? [])
            {
                stack.Push(child.Id);
            }
        }

        return result;
    }

    private static HashSet<string> GetOnlineFolderBranchIds(
        string rootFolderId,
        IReadOnlyDictionary<string, List<ViewerLibraryFolderDto>> childrenByParentId)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(rootFolderId))
        {
            return result;
        }

        var stack = new Stack<string>();
        stack.Push(rootFolderId);

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (!result.Add(current))
            {
                continue;
            }

            foreach (var child in childrenByParentId.GetValueOrDefault(current) ?? [])
            {
                stack.Push(child.Id);
            }
        }

        return result;
    }

    /// <summary>
    /// Counts ancestors in the stored preferences, whatever list the caller holds. C under B under
    /// A gives 2. A parent id that is not found ends the count.
    /// </summary>
    private int GetFolderDepth(ViewerConnectionFolder folder)
    {
        if (string.IsNullOrWhiteSpace(folder.ParentId))
        {
            return 0;
        }

        var folderById = (_preferences.ConnectionFolders ?? []).ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
        var depth = 0;
        var currentId = folder.ParentId;
        while (!string.IsNullOrWhiteSpace(currentId) && folderById.TryGetValue(currentId!, out var current))
        {
            depth++;
            currentId = current.ParentId;
        }

        return depth;
    }

    private static int CompareFoldersForDisplay(ViewerConnectionFolder left, ViewerConnectionFolder right)
    {
        var rootCompare = (!string.IsNullOrWhiteSpace(left.ParentId) ? 1 : 0)
            .CompareTo(!string.IsNullOrWhiteSpace(right.ParentId) ? 1 : 0);
        if (rootCompare != 0)
        {
            return rootCompare;
        }

        return StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name);
    }

    private void NormalizeFavoriteGrouping(string? folderId)
    {
        var entries = Items
            .Select((item, index) => new { item, index })
            .Where(entry => FolderIdsEqual(entry.item.FolderId, folderId))
            .ToList();
        if (entries.Count < 2)
        {
            return;
        }

        // OrderByDescending is stable, so favourites keep their order among themselves and so do
        // the rest. Items N1 at index 1, F1 at index 4 and N2 at index 6 become F1, N1, N2 in
        // those same slots.
        var desired = entries
            .Select(entry => entry.item)
            .OrderByDescending(item => item.IsFavorite)
            .ToList();

        // The target slots are the indices recorded before any move. Each Move shifts the items in
        // between, so the current position is looked up again every time.
        for (var i = 0; i < entries.Count; i++)
        {
            var item = desired[i];
            var target = entries[i].index;
            var current = Items.IndexOf(item);
            if (current >= 0 && current != target)
            {
                Items.Move(current, target);
            }
        }
    }

    /// <summary>
    /// Expects favourites to sit before plain items within a folder. The moving item is left out of
    /// the siblings but is still in Items when the index is taken.
    /// </summary>
    private int GetInsertIndexForFolder(string? folderId, bool isFavorite, ConnectionPickerItem? movingItem)
    {
        var siblings = Items
            .Where(item => !ReferenceEquals(item, movingItem)
                           && FolderIdsEqual(item.FolderId, folderId))
            .ToList();
        if (siblings.Count == 0)
        {
            // An empty folder, or one holding only the moving item, appends at the end.
            return Items.Count;
        }

        if (!isFavorite)
        {
            return Items.IndexOf(siblings[^1]) + 1;
        }

        var firstNormalItem = siblings.FirstOrDefault(item => !item.IsFavorite);
        return firstNormalItem is null
            ? Items.IndexOf(siblings[^1]) + 1
            : Items.IndexOf(firstNormalItem);
    }
}
