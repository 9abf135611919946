using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ZenroTec.Protocol;
using ZenroTec.Wpf.Services;
using FontAwesome.WPF;

namespace ZenroTec.Viewer.ViewModels;

public sealed partial class ConnectionPickerDialogViewModel : INotifyPropertyChanged
{
    private async Task ConnectByAccessCodeAsync(string normalizedCode)
    {
        var resolved = await _resolveConnection(_owner, normalizedCode);
        if (resolved is null)
        {
            return;
        }

        // IsOnline is nullable. Only a confirmed offline result blocks the connection; an unknown
        // status still connects.
        if (resolved.IsOnline == false)
        {
            // A blank or missing name drops the quoted name from the message. Without a last-seen
            // time, the second line is omitted.
            var displayName = resolved.DisplayName?.Trim();
            var text = resolved.LastOnlineUtc is { } lastOnlineUtc
                ? string.IsNullOrWhiteSpace(displayName)
                    ? $"Подключение сейчас оффлайн.\nБыл в сети {LastOnlineStatusFormatter.FormatRelative(lastOnlineUtc)}."
                    : $"Подключение \"{displayName}\" сейчас оффлайн.\nБыл в сети {LastOnlineStatusFormatter.FormatRelative(lastOnlineUtc)}."
                : string.IsNullOrWhiteSpace(displayName)
                    ? "Подключение сейчас оффлайн."
                    : $"Подключение \"{displayName}\" сейчас оффлайн.";
            _dialogs.ShowWarning(_owner, text, "ZenroTec Viewer");
            return;
        }

        SelectedAccessCode = normalizedCode;
        CloseRequested?.Invoke(true);
    }

    private async Task ConnectToLocalItemAsync(ConnectionPickerItem item)
    {
        // SaveSelectedShortcut works on SelectedItem, so the item and its folder must be selected
        // before saving.
        SelectedFolder = ResolveFolderSelection(item.FolderId);
        SelectedItem = item;

        if (!SaveSelectedShortcut())
        {
            return;
        }

        // SaveSelectedShortcut reassigns SelectedItem by looking up its Id after rebuilding
        // folders, so the item is re-read here rather than reusing the argument. The code below
        // uses the saved access code.
        item = SelectedItem;
        if (item is null)
        {
            return;
        }

        var resolved = await _resolveConnection(_owner, item.AccessCode);
        if (resolved is null)
        {
            ApplyUnknownStatus(item);
            PersistPreferences();
            UpdateConnectAvailability();
            return;
        }

        ApplyResolvedConnection(item, resolved);
        PersistPreferences();
        UpdateConnectAvailability();

        if (resolved.IsOnline == false)
        {
            var warningText = resolved.LastOnlineUtc is { } lastOnlineUtc
                ? $"Подключение \"{item.Name}\" сейчас оффлайн.\nБыл в сети {LastOnlineStatusFormatter.FormatRelative(lastOnlineUtc)}."
                : $"Подключение \"{item.Name}\" сейчас оффлайн.";
            _dialogs.ShowWarning(_owner, warningText, "ZenroTec Viewer");
            return;
        }

        SelectedAccessCode = item.AccessCode;
        CloseRequested?.Invoke(true);
    }

    private async Task ConnectToOnlineItemAsync(ViewerOnlineConnectionItem item)
    {
        SelectedOnlineItem = item;
        var accessCode = await _launchViewerLibraryItemAsync(_owner, item);
        // A blank code from the launcher keeps the picker open.
        if (string.IsNullOrWhiteSpace(accessCode))
        {
            return;
        }

        SelectedAccessCode = accessCode;
        CloseRequested?.Invoke(true);
    }

    private void NavigateToHiddenLocalSearchCode()
    {
        var accessCode = GetActiveLocalSearchAccessCode();
        if (string.IsNullOrWhiteSpace(accessCode))
        {
            return;
        }

        var item = FindLocalConnectionByAccessCode(accessCode);
        if (item is null)
        {
            return;
        }

        // The search is cleared so the found item is not filtered out of the list it is selected
        // in.
        SearchText = "";
        SelectedFolder = ResolveFolderSelection(item.FolderId);
        SelectedItem = item;
    }

    private void NavigateToHiddenOnlineSearchCode()
    {
        var accessCode = GetActiveOnlineSearchAccessCode();
        if (string.IsNullOrWhiteSpace(accessCode))
        {
            return;
        }

        var item = FindOnlineConnectionByAccessCode(accessCode);
        if (item is null)
        {
            return;
        }

        OnlineSearchText = "";
        SelectedOnlineFolder = ResolveOnlineFolderSelection(item.FolderId);
        SelectedOnlineItem = item;
    }

    private ConnectionPickerItem? FindLocalConnectionByAccessCode(string accessCode)
        => Items.FirstOrDefault(item => string.Equals(
            item.AccessCode,
            accessCode,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Cloud items without an access code never match, even when the search code is blank.
    /// </summary>
    private ViewerOnlineConnectionItem? FindOnlineConnectionByAccessCode(string accessCode)
        => OnlineItems.FirstOrDefault(item =>
            !string.IsNullOrWhiteSpace(item.AccessCode) &&
            string.Equals(item.AccessCode, accessCode, StringComparison.OrdinalIgnoreCase));

    private async Task AddShortcutByCodeAsync(
        string normalizedCode,
        bool offerIconPicker = true)
    {
        if (string.IsNullOrWhiteSpace(normalizedCode))
        {
            return;
        }

        // An existing shortcut with this code is shown rather than duplicated. The connection is
        // not resolved in that case.
        if (FindLocalConnectionByAccessCode(normalizedCode) is not null)
        {
            NavigateToHiddenLocalSearchCode();
            return;
        }

        var resolved = await _resolveConnection(_owner, normalizedCode);
        if (resolved is null)
        {
            return;
        }

        var targetFolderId = SelectedFolder?.StoredFolderId;
        var item = new ConnectionPickerItem(
            Guid.NewGuid().ToString("N"),
            resolved.DisplayName,
            resolved.AccessCode,
            resolved.StatusPollToken,
            resolved.LaunchMode,
            targetFolderId,
            isFavorite: false,
            lastOnlineUtc: resolved.LastOnlineUtc,
            createdUtc: DateTimeOffset.UtcNow,
            lastUsedUtc: null,
            isDefault: Items.Count == 0)
        {
            IsOnline = resolved.IsOnline
        };

        if (item.IsDefault)
        {
            _preferences.DefaultConnectionShortcutId = item.Id;
        }

        // New shortcuts go to the top. Folders are rebuilt before selecting, so a newly used
        // folder exists as a node.
        Items.Insert(0, item);
        PersistPreferences();
        RebuildFolders();
        SelectedFolder = ResolveFolderSelection(targetFolderId);
        SelectedItem = item;

        if (offerIconPicker)
        {
            ChangeConnectionIcon(item);
        }
    }

    private async Task AddOnlineShortcutByCodeAsync(string normalizedCode)
    {
        if (string.IsNullOrWhiteSpace(normalizedCode))
        {
            return;
        }

        // Sign-in comes first. Cloud lookups and duplicate checks below depend on the synced auth
        // state.
        if (!await _ensureViewerAuthAsync(_owner))
        {
            return;
        }

        SyncViewerAuthState();

        if (FindOnlineConnectionByAccessCode(normalizedCode) is not null)
        {
            NavigateToHiddenOnlineSearchCode();
            return;
        }

        var resolved = await _resolveConnection(_owner, normalizedCode);
        if (resolved is null)
        {
            return;
        }

        var targetManageableFolderId = GetSelectedOnlineManageableFolderId();
        var response = await _createViewerLibrarySavedConnectionAsync(
            normalizedCode,
            resolved.DisplayName?.Trim() ?? $"Подключение {normalizedCode}",
            targetManageableFolderId,
            GetDialogLifetimeToken());
        if (!response.Ok)
        {
            if (string.Equals(response.ErrorCode, "viewer_auth_invalid", StringComparison.OrdinalIgnoreCase))
            {
                SyncViewerAuthState();
            }

            _dialogs.ShowWarning(_owner, MapViewerLibraryMutationErrorMessage(response), "ZenroTec Viewer");
            return;
        }

        // Forced so the new entry appears despite the refresh throttle. It is then selected by the
        // id the server returned.
        await RefreshOnlineItemsAsync(CancellationToken.None, force: true);
        SelectedOnlineFolder = ResolveOnlineFolderSelection(response.FolderId);
        SelectedOnlineItem = OnlineItems.FirstOrDefault(item =>
            string.Equals(item.OnlineItemId, response.OnlineItemId, StringComparison.OrdinalIgnoreCase));
        EnsureOnlineSelection();
    }

    private async Task InitializeCoreAsync()
    {
        // The source is reused if it already exists. The local copy makes the catch filter test
        // the same source the token came from.
        _statusRefreshCts ??= new CancellationTokenSource();
        var statusRefreshCts = _statusRefreshCts;

        try
        {
            SyncViewerAuthState();
            await RefreshStatusesAsync(statusRefreshCts.Token, showCheckingState: true, manual: false);
            // ??= keeps this to one background loop, even if initialization runs again.
            _backgroundStatusRefreshTask ??= RunStatusRefreshLoopAsync(statusRefreshCts.Token);
        }
        catch (OperationCanceledException) when (statusRefreshCts.IsCancellationRequested)
        {
        }
    }

    private async Task RunStatusRefreshLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(StatusRefreshInterval);
            // PeriodicTimer waits a full interval before its first tick. The initial refresh above
            // covers the dialog's opening.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                await RefreshStatusesAsync(cancellationToken, showCheckingState: false, manual: false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RefreshStatusesAsync(CancellationToken cancellationToken, bool showCheckingState, bool manual)
    {
        // Manual refreshes always run. Automatic ones defer to the status policy.
        if (!manual && !_statusPolicy.CanRunAutomaticRefresh)
        {
            return;
        }

        // The zero timeout makes this a try-enter. If a refresh is already running, this call
        // returns at once instead of queuing a second pass behind it.
        if (!await _statusRefreshGate.WaitAsync(0, cancellationToken))
        {
            return;
        }

        try
        {
            SyncViewerAuthState();

            // This snapshot lets Items change during the awaits below without breaking
            // enumeration. Items added meanwhile are checked on a later pass.
            var itemsSnapshot = Items.ToArray();
            var refreshSnapshot = ConnectionPickerStatusCoordinator.SelectRefreshBatch(
                itemsSnapshot,
                ref _publicStatusBootstrapCursor);
            foreach (var item in refreshSnapshot)
            {
                if (showCheckingState && item.IsOnline is null)
                {
                    item.IsStatusRefreshing = true;
                }
            }

            var results = await ConnectionPickerStatusCoordinator.ResolveAsync(
                refreshSnapshot,
                _resolveConnectionSilently,
                cancellationToken);
            var storeChanged = false;
            for (var index = 0; index < refreshSnapshot.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var item = refreshSnapshot[index];
                var result = results[index];

                item.IsStatusRefreshing = false;
                // A request to clear the poll token wins over a new token in the same result.
                // storeChanged is set only when the stored token actually differs.
                if (result.ClearStatusPollToken &&
                    !string.IsNullOrWhiteSpace(item.StatusPollToken))
                {
                    item.StatusPollToken = "";
                    storeChanged = true;
                }
                else if (!string.IsNullOrWhiteSpace(result.StatusPollToken) &&
                    !string.Equals(item.StatusPollToken, result.StatusPollToken, StringComparison.Ordinal))
                {
                    item.StatusPollToken = result.StatusPollToken;
                    storeChanged = true;
                }

                switch (result.Kind)
                {
                    case ConnectionPickerStatusResultKind.Success when result.Connection is not null:
                        storeChanged |= ApplyResolvedConnection(item, result.Connection);
                        _statusPolicy.RecordSuccess(item.Id);
                        break;
                    case ConnectionPickerStatusResultKind.Invalid:
                        storeChanged |= ApplyUnknownStatus(item);
                        // Invalid results always reset the item to unknown status. The policy
                        // call's return value does not affect that here.
                        _statusPolicy.ShouldPreserveStatus(item.Id, result.Kind);
                        break;
                    case ConnectionPickerStatusResultKind.RateLimited:
                        // A rate-limited result keeps the last known status when the policy says
                        // so. Otherwise the item falls back to unknown.
                        if (_statusPolicy.ShouldPreserveStatus(item.Id, result.Kind))
                        {
                            break;
                        }

                        storeChanged |= ApplyUnknownStatus(item);
                        break;
                    default:
                        if (!_statusPolicy.ShouldPreserveStatus(item.Id, result.Kind))
                        {
                            storeChanged |= ApplyUnknownStatus(item);
                        }

                        break;
                }
            }

            if (storeChanged) PersistPreferences();
            UpdateConnectAvailability();
            OnPropertyChanged(nameof(SelectedShortcutSubtitle));
            // The cloud list refreshes inside the gate with the same token. Because force is
            // false, it is still limited by tab selection and the refresh interval.
            await RefreshOnlineItemsAsync(cancellationToken, force: false);
        }
        finally
        {
            // Runs on cancellation and on failure too. It clears the checking flag on every item,
            // including ones the loop never reached.
            foreach (var item in Items)
            {
                item.IsStatusRefreshing = false;
            }

            _statusRefreshGate.Release();
        }
    }

    private async Task RefreshOnlineItemsAsync(CancellationToken cancellationToken, bool force)
    {
        SyncViewerAuthState();

        if (!IsViewerAuthenticated)
        {
            ReplaceOnlineItems([], []);
            OnlineStatusMessage = "Требуется вход в Viewer.";
            _lastOnlineRefreshUtc = null;
            return;
        }

        // force skips both the tab check and the interval throttle. Callers that just changed the
        // library use it to see their change immediately.
        if (!force)
        {
            if (!IsOnlineTabSelected)
            {
                return;
            }

            if (_lastOnlineRefreshUtc is { } lastRefreshUtc &&
                DateTimeOffset.UtcNow - lastRefreshUtc < OnlineStatusRefreshInterval)
            {
                return;
            }
        }

        // The indicator appears only for an empty list, so background refreshes of a populated
        // list do not blank the view.
        var showLoadingIndicator = OnlineItems.Count == 0;
        if (showLoadingIndicator)
        {
            IsOnlineLoading = true;
            OnlineStatusMessage = "Загружаем облачные подключения...";
        }

        // The auth generation is captured before the await. If sign-in state changes while the
        // list request is in flight, the stale response and its error are dropped.
        var authGeneration = _onlineAuthGeneration;

        try
        {
            var response = await _listViewerLibraryAsync(cancellationToken);
            SyncViewerAuthState();
            if (!IsCurrentOnlineAuthGeneration(authGeneration))
            {
                return;
            }

            if (!IsViewerAuthenticated)
            {
                ReplaceOnlineItems([], []);
                OnlineWorkspaces.Clear();
                SelectedWorkspace = null;
                HasWorkspaceSwitcher = false;
                OnlineStatusMessage = "Требуется вход в Viewer.";
                _lastOnlineRefreshUtc = null;
                return;
            }

            if (!response.Ok)
            {
                if (!IsViewerAuthenticated || string.Equals(response.ErrorCode, "viewer_auth_invalid", StringComparison.OrdinalIgnoreCase))
                {
                    ReplaceOnlineItems([], []);
                    OnlineWorkspaces.Clear();
                    SelectedWorkspace = null;
                    HasWorkspaceSwitcher = false;
                    OnlineStatusMessage = "Требуется вход в Viewer.";
                    _lastOnlineRefreshUtc = null;
                    return;
                }

                OnlineStatusMessage = string.IsNullOrWhiteSpace(response.Message)
                    ? "Не удалось загрузить облачные подключения."
                    : response.Message;
                return;
            }

            ReplaceOnlineItems(response.Items, response.Folders);
            OnlineWorkspaces.Clear();
            foreach (var workspace in response.Workspaces)
            {
                OnlineWorkspaces.Add(workspace);
            }
            // The switcher is shown only when there is more than one workspace to choose from.
            HasWorkspaceSwitcher = OnlineWorkspaces.Count > 1;
            // Falls back to the first workspace when the server marks none as selected.
            SelectedWorkspace = OnlineWorkspaces.FirstOrDefault(workspace => workspace.IsSelected)
                                ?? OnlineWorkspaces.FirstOrDefault();
            ApplyViewerPlanDetails(
                response.PlanName,
                response.PlanExpiresSummary,
                response.LimitsSummary,
                response.PlanExpiresUtc,
                true,
                true);
            OnlineStatusMessage = OnlineItems.Count == 0 ? "Облачных подключений пока нет." : "";
            _lastOnlineRefreshUtc = DateTimeOffset.UtcNow;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller. Every other failure becomes a status message
            // and leaves the current list in place.
            throw;
        }
        catch
        {
            if (!IsCurrentOnlineAuthGeneration(authGeneration))
            {
                return;
            }

            OnlineStatusMessage = "Не удалось загрузить облачные подключения.";
        }
        finally
        {
            // Only the call that showed the loading indicator clears it, and only while its auth
            // generation is still current.
            if (showLoadingIndicator && IsCurrentOnlineAuthGeneration(authGeneration))
            {
                IsOnlineLoading = false;
            }
        }
    }

    private bool SaveSelectedShortcut()
    {
        if (SelectedItem is null)
        {
            return false;
        }

        var normalizedCode = ViewerConnectionCodeClient.NormalizeAccessCode(EditorAccessCode);
        if (string.IsNullOrWhiteSpace(normalizedCode))
        {
            _dialogs.ShowWarning(_owner, "Введите код подключения из цифр.", "ZenroTec Viewer");
            return false;
        }

        // The duplicate check skips the shortcut being edited, so saving without changing the code
        // succeeds. Codes compare case-insensitively.
        var duplicated = Items.FirstOrDefault(item =>
            !ReferenceEquals(item, SelectedItem) &&
            string.Equals(item.AccessCode, normalizedCode, StringComparison.OrdinalIgnoreCase));
        if (duplicated is not null)
        {
            _dialogs.ShowWarning(_owner, "Ярлык с таким кодом уже есть.", "ZenroTec Viewer");
            return false;
        }

        SelectedItem.Name = ConnectionPickerItem.NormalizeName(EditorName, normalizedCode);
        SelectedItem.AccessCode = normalizedCode;
        SelectedItem.FolderId = EditorFolder?.StoredFolderId;
        // At most one shortcut stays default. A sole shortcut is always default, even if the
        // editor box is unchecked.
        foreach (var item in Items)
        {
            item.IsDefault = false;
        }

        SelectedItem.IsDefault = EditorIsDefault || Items.Count == 1;
        // When the edited shortcut is not default, both the default id and the default code are
        // cleared.
        _preferences.DefaultConnectionShortcutId = SelectedItem.IsDefault ? SelectedItem.Id : null;
        _preferences.DefaultAccessCode = SelectedItem.IsDefault ? SelectedItem.AccessCode : null;

        PersistPreferences();
        RebuildFolders();
        SelectedFolder = ResolveFolderSelection(SelectedItem.FolderId);
        SelectedItem = Items.FirstOrDefault(item => item.Id == SelectedItem.Id);
        return true;
    }

    private void RemoveShortcut(ConnectionPickerItem? item)
    {
        if (item is null)
        {
            return;
        }

        SelectedItem = item;
        if (!_dialogs.ShowConfirmation(_owner, $"Удалить ярлык \"{item.Name}\"?", "ZenroTec Viewer"))
        {
            return;
        }

        var removedId = item.Id;
        var removedFolderId = item.FolderId;
        Items.Remove(item);

        if (string.Equals(_preferences.DefaultConnectionShortcutId, removedId, StringComparison.OrdinalIgnoreCase))
        {
            _preferences.DefaultConnectionShortcutId = null;
        }

        // A single remaining shortcut becomes default. If the removed one was default and several
        // remain, no default is left.
        if (Items.Count == 1)
        {
            Items[0].IsDefault = true;
            _preferences.DefaultConnectionShortcutId = Items[0].Id;
            _preferences.DefaultAccessCode = Items[0].AccessCode;
        }
        else if (_preferences.DefaultConnectionShortcutId is null)
        {
            _preferences.DefaultAccessCode = null;
        }

        PersistPreferences();
        RebuildFolders();
        SelectedFolder = ResolveFolderSelection(removedFolderId);
        // Selects the first visible item in the resolved folder, or null if it is empty.
        SelectedItem = FilteredItems.Cast<ConnectionPickerItem>().FirstOrDefault();
    }

    private void RenameConnection(ConnectionPickerItem? item)
    {
        if (item is null)
        {
            return;
        }

        SelectedItem = item;
        var renamed = _promptForText(
            _owner,
            "Переименовать подключение",
            "Ярлык подключения",
            "Введите новое название подключения.",
            item.Name);
        if (string.IsNullOrWhiteSpace(renamed))
        {
            return;
        }

        item.Name = ConnectionPickerItem.NormalizeName(renamed, item.AccessCode);
        PersistPreferences();
        RefreshFilteredItems();
    }

    private async Task CreateDesktopShortcutAsync(ConnectionPickerItem? item, ViewerDesktopShortcutLocation location)
    {
        if (item is null)
        {
            return;
        }

        await CreateDesktopShortcutCoreAsync(new ViewerDesktopShortcutRequest
        {
            ShortcutId = item.Id,
            DisplayName = item.Name,
            IconId = item.IconId,
            IconColorId = item.IconColorId,
            Location = location
        });
    }

    private async Task CreateOnlineDesktopShortcutAsync(ViewerOnlineConnectionItem? item, ViewerDesktopShortcutLocation location)
    {
        // Cloud items without an id cannot be launched from a desktop shortcut, so none is
        // created.
        if (item is null || string.IsNullOrWhiteSpace(item.OnlineItemId))
        {
            return;
        }

        await CreateDesktopShortcutCoreAsync(new ViewerDesktopShortcutRequest
        {
            OnlineItemId = item.OnlineItemId,
            DisplayName = item.DisplayName,
            IconId = item.IconId,
            IconColorId = item.IconColorId,
            Location = location
        });
    }

    private async Task CreateDesktopShortcutCoreAsync(ViewerDesktopShortcutRequest request)
    {
        using var waitScope = BeginShortcutCreationWaitScope();
        var result = await ViewerDesktopShortcutService.CreateAsync(request);
        ShowDesktopShortcutResult(result);
    }

    private static IDisposable BeginShortcutCreationWaitScope()
    {
        // The previous cursor is restored when the scope is disposed. The using above does that
        // even if shortcut creation throws.
        var previousCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        return new ShortcutCreationWaitScope(previousCursor);
    }

    private void ShowDesktopShortcutResult(ViewerDesktopShortcutResult result)
    {
        if (result.Ok)
        {
            _dialogs.ShowInformation(
                _owner,
                $"Ярлык создан:\n{result.ShortcutPath}",
                "ZenroTec Viewer");
            return;
        }

        _dialogs.ShowWarning(
            _owner,
            result.ErrorMessage ?? "Не удалось создать ярлык Windows.",
            "ZenroTec Viewer");
    }

    private void ChangeConnectionIcon(ConnectionPickerItem? item)
    {
        if (item is null)
        {
            return;
        }

        // The comparison uses the resolved icon, so choosing the icon already shown by launch mode
        // is not counted as a change.
        var currentIconId = ConnectionIconId.Resolve(item.IconId, item.LaunchMode);
        var dialogVm = new IconPickerDialogViewModel(currentIconId, item.IconColorId);
        var dialog = new IconPickerDialog(dialogVm);
        if (_owner is not null)
        {
            dialog.Owner = _owner;
        }

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var selectedIconId = dialogVm.SelectedIconId;
        var selectedColorId = dialogVm.SelectedColorId;
        // A null selection from the picker means that part is left unchanged.
        var iconChanged = selectedIconId is not null && selectedIconId != currentIconId;
        var colorChanged = selectedColorId is not null && selectedColorId != item.IconColorId;

        if (!iconChanged && !colorChanged)
        {
            return;
        }

        if (iconChanged)
        {
            item.IconId = selectedIconId;
        }

        if (colorChanged)
        {
            item.IconColorId = selectedColorId;
        }

        PersistPreferences();
        RefreshFilteredItems();
    }

    private void ToggleFavorite(ConnectionPickerItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        var isFavoritesSelected = string.Equals(
            SelectedFolder?.Id,
            FavoritesId,
            StringComparison.OrdinalIgnoreCase);
        // The folder is captured before toggling so favorite grouping can be normalized against
        // where the item was.
        var previousFolderId = item.FolderId;
        item.IsFavorite = !item.IsFavorite;
        NormalizeFavoriteGrouping(previousFolderId);
        PersistPreferences();
        RebuildFolders();

        if (isFavoritesSelected && !item.IsFavorite)
        {
            // Stays on Favorites if that node still exists after the rebuild; otherwise it moves
            // to the item's own folder.
            SelectedFolder = ResolveFolderSelectionByNodeId(FavoritesId) ?? ResolveFolderSelection(item.FolderId);
        }

        EnsureSelection();
    }

    private async Task ToggleOnlineFavoriteAsync(ViewerOnlineConnectionItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        if (item.IsReadOnly)
        {
            _dialogs.ShowWarning(_owner, "Подключение из общей папки нельзя изменять.", "ZenroTec Viewer");
            return;
        }

        if (string.IsNullOrWhiteSpace(item.SavedConnectionPublicId))
        {
            _dialogs.ShowWarning(_owner, "Это облачное подключение нельзя добавить в избранное.", "ZenroTec Viewer");
            return;
        }

        var isFavoritesSelected = string.Equals(
            SelectedOnlineFolder?.Id,
            OnlineFavoritesId,
            StringComparison.OrdinalIgnoreCase);
        var targetIsFavorite = !item.IsFavorite;
        // The token is taken before the await so the request is tied to the dialog's lifetime.
        var cancellationToken = GetDialogLifetimeToken();
        // Optimistic update: the UI flips at once, and the failure branch below restores the
        // previous value and rebuilds again.
        item.IsFavorite = targetIsFavorite;
        RebuildOnlineFolders(SelectedOnlineFolder?.Id);
        FilteredOnlineItems.Refresh();
        OnPropertyChanged(nameof(FilteredOnlineItemCount));

        if (isFavoritesSelected && !targetIsFavorite)
        {
            SelectedOnlineFolder = ResolveOnlineFolderSelection(item.FolderId);
        }

        EnsureOnlineSelection();
        var response = await _setViewerLibraryFavoriteAsync(_owner, item.OnlineItemId, targetIsFavorite, cancellationToken);
        if (!response.Ok)
        {
            item.IsFavorite = !targetIsFavorite;
            RebuildOnlineFolders(SelectedOnlineFolder?.Id);
            FilteredOnlineItems.Refresh();
            OnPropertyChanged(nameof(FilteredOnlineItemCount));
            EnsureOnlineSelection();
            _dialogs.ShowWarning(_owner, MapViewerLibraryMutationErrorMessage(response), "ZenroTec Viewer");
            return;
        }

        // Reselects by id after success, keeping the current selection if the item is no longer
        // listed.
        SelectedOnlineItem = OnlineItems.FirstOrDefault(candidate =>
            string.Equals(candidate.OnlineItemId, item.OnlineItemId, StringComparison.OrdinalIgnoreCase)) ?? SelectedOnlineItem;
    }
}
