using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using ZenroTec.Protocol;
using ZenroTec.Wpf.Commands;
using ZenroTec.Wpf.Services;
using System.Windows.Data;

namespace ZenroTec.Viewer.ViewModels;

public sealed partial class ConnectionPickerDialogViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Count of one, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _statusRefreshGate = new(1, 1);
    private string _searchText = string.Empty;
    private string _onlineSearchText = string.Empty;
    private string _folderSearchText = string.Empty;
    private string _editorName = string.Empty;
    private string _editorAccessCode = string.Empty;
    private string _viewerAuthEmail = string.Empty;
    private string _viewerAuthPlanName = string.Empty;
    private string _viewerAuthPlanExpiresSummary = string.Empty;
    private string _viewerAuthLimitsSummary = string.Empty;
    /// <summary>
    /// The sign-out command resets the message to this same text, so keep the two in step.
    /// </summary>
    private string _onlineStatusMessage = "Требуется вход в Viewer.";
    private List<ViewerLibraryFolderDto> _onlineFolderDefinitions = [];

    /// <summary>
    /// Every outside operation arrives as a delegate. The constructor builds the collections first,
    /// then the commands, then the initial state, and later steps rely on that order.
    /// </summary>
    public ConnectionPickerDialogViewModel(
        IDialogService dialogs,
        ViewerPreferences preferences,
        Action<ViewerPreferences> savePreferences,
        Func<Window, string?> promptForAccessCode,
        Func<Window?, string, string, string, string, string?> promptForText,
        Func<Window, string, Task<ConnectionPickerResolvedConnection?>> resolveConnection,
        Func<string, string, CancellationToken, Task<ConnectionPickerStatusResult?>> resolveConnectionSilently,
        Func<ViewerDesktopAuthState?> getViewerAuthState,
        Action<string?, string?, string?, DateTimeOffset?> persistViewerPlanDetails,
        Func<Window, Task<bool>> ensureViewerAuthAsync,
        Func<Task> signOutViewerAuthAsync,
        Func<CancellationToken, Task<ViewerLibraryListResponse>> listViewerLibraryAsync,
        Func<long, CancellationToken, Task<ViewerLibraryMutationResponse>> selectViewerWorkspaceAsync,
        Func<Window?, ViewerOnlineConnectionItem, Task<string?>> launchViewerLibraryItemAsync,
        Func<string, string, string, CancellationToken, Task<ViewerLibraryMutationResponse>> createViewerLibrarySavedConnectionAsync,
        Func<string, string, CancellationToken, Task<ViewerLibraryMutationResponse>> createViewerLibraryFolderAsync,
        Func<string, string, CancellationToken, Task<ViewerLibraryMutationResponse>> renameViewerLibraryFolderAsync,
        Func<string, CancellationToken, Task<ViewerLibraryMutationResponse>> deleteViewerLibraryFolderAsync,
        Func<string, CancellationToken, Task<ViewerLibraryMutationResponse>> deleteViewerLibraryItemAsync,
        Func<string, string, CancellationToken, Task<ViewerLibraryMutationResponse>> assignViewerLibraryFolderAsync,
        Func<Window?, string, bool, CancellationToken, Task<ViewerLibraryMutationResponse>> setViewerLibraryFavoriteAsync,
        Func<string, string, CancellationToken, Task<ViewerLibraryMutationResponse>> renameViewerLibraryItemAsync,
        Func<string, string, string, CancellationToken, Task<ViewerLibraryMutationResponse>> setViewerLibraryIconAsync,
        TimeProvider? timeProvider = null)
    {
        _dialogs = dialogs;
        _preferences = preferences;
        _savePreferences = savePreferences;
        _promptForAccessCode = promptForAccessCode;
        _promptForText = promptForText;
        _resolveConnection = resolveConnection;
        _resolveConnectionSilently = resolveConnectionSilently;
        _getViewerAuthState = getViewerAuthState;
        _persistViewerPlanDetails = persistViewerPlanDetails;
        _ensureViewerAuthAsync = ensureViewerAuthAsync;
        _signOutViewerAuthAsync = signOutViewerAuthAsync;
        _listViewerLibraryAsync = listViewerLibraryAsync;
        _selectViewerWorkspaceAsync = selectViewerWorkspaceAsync;
        _launchViewerLibraryItemAsync = launchViewerLibraryItemAsync;
        _createViewerLibrarySavedConnectionAsync = createViewerLibrarySavedConnectionAsync;
        _createViewerLibraryFolderAsync = createViewerLibraryFolderAsync;
        _renameViewerLibraryFolderAsync = renameViewerLibraryFolderAsync;
        _deleteViewerLibraryFolderAsync = deleteViewerLibraryFolderAsync;
        _deleteViewerLibraryItemAsync = deleteViewerLibraryItemAsync;
        _assignViewerLibraryFolderAsync = assignViewerLibraryFolderAsync;
        _setViewerLibraryFavoriteAsync = setViewerLibraryFavoriteAsync;
        _renameViewerLibraryItemAsync = renameViewerLibraryItemAsync;
        _setViewerLibraryIconAsync = setViewerLibraryIconAsync;
        // A null provider falls back to the system clock.
        _statusPolicy = new ConnectionPickerStatusPolicy(timeProvider ?? TimeProvider.System);
        _selectedTab = GetInitialSelectedTab();

        Folders = [];
        FolderOptions = [];
        // A null saved list counts as empty. Shortcuts with a blank access code are dropped and
        // never listed. The default flag matches the shortcut Id ignoring case.
        Items = new ObservableCollection<ConnectionPickerItem>(
            (_preferences.SavedConnections ?? [])
            .Where(static shortcut => !string.IsNullOrWhiteSpace(shortcut.AccessCode))
            .Select(shortcut => ConnectionPickerItem.FromPreference(
                shortcut,
                string.Equals(shortcut.Id, _preferences.DefaultConnectionShortcutId, StringComparison.OrdinalIgnoreCase))));
        // This is the shared default view of Items, so its filter applies to every binding that
        // uses the default view.
        FilteredItems = CollectionViewSource.GetDefaultView(Items);
        FilteredItems.Filter = FilterItem;

        OnlineFolders = [];
        OnlineFolderOptions = [];
        OnlineItems = [];
        FilteredOnlineItems = CollectionViewSource.GetDefaultView(OnlineItems);
        FilteredOnlineItems.Filter = FilterOnlineItem;
        OnlineWorkspaces = [];
        // ConfigureAwait(true) keeps each continuation on the UI thread, because the handlers
        // touch bound properties and collections.
        AddShortcutCommand = new RelayCommand(async _ => await AddShortcutAsync().ConfigureAwait(true));
        SaveShortcutCommand = new RelayCommand(_ =>
        {
            SaveSelectedShortcut();
            return Task.CompletedTask;
        }, _ => HasSelectedShortcut);
        RemoveShortcutCommand = new RelayCommand(parameter =>
        {
            RemoveShortcut(ResolveConnectionParameter(parameter));
            return Task.CompletedTask;
        }, _ => HasSelectedShortcut);
        RenameConnectionCommand = new RelayCommand(parameter =>
        {
            RenameConnection(ResolveConnectionParameter(parameter));
            return Task.CompletedTask;
        }, _ => HasSelectedShortcut);
        // The parameter is the target folder, not the item. The item moved is always the current
        // SelectedItem.
        MoveConnectionCommand = new RelayCommand(parameter =>
        {
            if (SelectedItem is not null && parameter is ConnectionPickerFolderItem folder)
            {
                MoveConnectionToFolder(SelectedItem, folder);
            }

            return Task.CompletedTask;
        },
            parameter => SelectedItem is not null && parameter is ConnectionPickerFolderItem);
        ChangeIconCommand = new RelayCommand(parameter =>
        {
            ChangeConnectionIcon(ResolveConnectionParameter(parameter));
            return Task.CompletedTask;
        }, _ => HasSelectedShortcut);
        CreateDesktopShortcutCommand = new RelayCommand(async parameter => await CreateDesktopShortcutAsync(
            ResolveConnectionParameter(parameter),
            ViewerDesktopShortcutLocation.Desktop).ConfigureAwait(true), _ => HasSelectedShortcut);
        CreateStartMenuShortcutCommand = new RelayCommand(async parameter => await CreateDesktopShortcutAsync(
            ResolveConnectionParameter(parameter),
            ViewerDesktopShortcutLocation.StartMenu).ConfigureAwait(true), _ => HasSelectedShortcut);
        // CanExecute resolves the parameter too, so these stay disabled until an online item can
        // be resolved.
        CreateOnlineDesktopShortcutCommand = new RelayCommand(async parameter => await CreateOnlineDesktopShortcutAsync(
            ResolveOnlineConnectionParameter(parameter),
            ViewerDesktopShortcutLocation.Desktop).ConfigureAwait(true), parameter => ResolveOnlineConnectionParameter(parameter) is not null);
        CreateOnlineStartMenuShortcutCommand = new RelayCommand(async parameter => await CreateOnlineDesktopShortcutAsync(
            ResolveOnlineConnectionParameter(parameter),
            ViewerDesktopShortcutLocation.StartMenu).ConfigureAwait(true), parameter => ResolveOnlineConnectionParameter(parameter) is not null);
        // The order matters. The item is selected and saved, and a failed save stops the flow.
        // Then the connection is resolved and the result persisted before anything is shown or the
        // dialog closes.
        ConnectCommand = new RelayCommand(async parameter =>
        {
            var selectedItem = ResolveConnectionParameter(parameter);
            if (selectedItem is null)
            {
                _dialogs.ShowWarning(_owner, "Выберите подключение.", "ZenroTec Viewer");
                return;
            }

            SelectedItem = selectedItem;
            if (!SaveSelectedShortcut())
            {
                return;
            }

            // Re-read after the save, so the rest of the flow uses whatever item is selected now.
            selectedItem = SelectedItem;
            if (selectedItem is null) return;

            var resolved = await _resolveConnection(_owner, selectedItem.AccessCode).ConfigureAwait(true);
            // An unresolved connection is stored as unknown status and the dialog stays open.
            if (resolved is null)
            {
                ApplyUnknownStatus(selectedItem);
                PersistPreferences();
                UpdateConnectAvailability();
                return;
            }

            ApplyResolvedConnection(selectedItem, resolved);
            PersistPreferences();
            UpdateConnectAvailability();
            // Only an explicit false stops here. Any other result goes on to connect.
            if (resolved.IsOnline == false)
            {
                // The last-seen line is added only when the time is known.
                var lastSeenText = resolved.LastOnlineUtc is { } lastSeenUtc
                    ? $"\nБыл в сети {LastOnlineStatusFormatter.FormatRelative(lastSeenUtc)}."
                    : string.Empty;
                _dialogs.ShowWarning(_owner, $"Подключение \"{selectedItem.Name}\" сейчас оффлайн.{lastSeenText}", "ZenroTec Viewer");
                return;
            }

            // SelectedAccessCode must be set before CloseRequested fires, because the listener
            // reads it on close.
            SelectedAccessCode = selectedItem.AccessCode;
            CloseRequested?.Invoke(true);
        }, _ => SelectedItem is not null);
        ConnectOnlineCommand = new RelayCommand(async parameter =>
        {
            var onlineItem = ResolveOnlineConnectionParameter(parameter);
            // CanLaunch is checked again, since the parameter can name a different item than the
            // selected one that gated the command.
            if (onlineItem is null || !onlineItem.CanLaunch)
            {
                return;
            }

            SelectedOnlineItem = onlineItem;
            var accessCode = await _launchViewerLibraryItemAsync(_owner, onlineItem).ConfigureAwait(true);
            // A null or blank code means the launch produced nothing, so the dialog stays open.
            if (string.IsNullOrWhiteSpace(accessCode))
            {
                return;
            }

            SelectedAccessCode = accessCode;
            CloseRequested?.Invoke(true);
        }, _ => SelectedOnlineItem?.CanLaunch == true);
        DeleteOnlineConnectionCommand = new RelayCommand(async parameter => await DeleteOnlineConnectionAsync(
            ResolveOnlineConnectionParameter(parameter)).ConfigureAwait(true),
            _ => SelectedOnlineItem is not null && SelectedOnlineItem.CanDelete);
        RenameOnlineConnectionCommand = new RelayCommand(async parameter => await RenameOnlineConnectionAsync(
            ResolveOnlineConnectionParameter(parameter)).ConfigureAwait(true),
            parameter => ResolveOnlineConnectionParameter(parameter)?.CanRename == true);
        ChangeOnlineIconCommand = new RelayCommand(async parameter => await ChangeOnlineConnectionIconAsync(
            ResolveOnlineConnectionParameter(parameter)).ConfigureAwait(true),
            parameter => ResolveOnlineConnectionParameter(parameter)?.CanRename == true);
        MoveOnlineConnectionCommand = new RelayCommand(async parameter =>
        {
            if (SelectedOnlineItem is not null && parameter is ViewerOnlineFolderItem folder)
            {
                await MoveOnlineConnectionToFolderAsync(SelectedOnlineItem, folder).ConfigureAwait(true);
            }
        }, parameter => SelectedOnlineItem?.CanMove == true && parameter is ViewerOnlineFolderItem);
        CancelCommand = new RelayCommand(_ =>
        {
            CloseRequested?.Invoke(false);
            return Task.CompletedTask;
        });
        AddFolderCommand = new RelayCommand(parameter =>
        {
            AddFolder(ResolveFolderParameter(parameter));
            return Task.CompletedTask;
        });
        RenameFolderCommand = new RelayCommand(parameter =>
        {
            RenameFolder(ResolveFolderParameter(parameter));
            return Task.CompletedTask;
        }, _ => CanManageSelectedFolder);
        DeleteFolderCommand = new RelayCommand(parameter =>
        {
            DeleteFolder(ResolveFolderParameter(parameter));
            return Task.CompletedTask;
        }, _ => CanManageSelectedFolder);
        AddOnlineFolderCommand = new RelayCommand(async parameter => await AddOnlineFolderAsync(ResolveOnlineFolderParameter(parameter)).ConfigureAwait(true), _ => IsViewerAuthenticated);
        RenameOnlineFolderCommand = new RelayCommand(async parameter => await RenameOnlineFolderAsync(ResolveOnlineFolderParameter(parameter)).ConfigureAwait(true), _ => CanManageSelectedOnlineFolder);
        DeleteOnlineFolderCommand = new RelayCommand(async parameter => await DeleteOnlineFolderAsync(ResolveOnlineFolderParameter(parameter)).ConfigureAwait(true), _ => CanManageSelectedOnlineFolder);
        // Dispatch goes by parameter type. Local items toggle synchronously and online items go
        // through the server. Any other parameter is ignored.
        ToggleFavoriteCommand = new RelayCommand(async parameter =>
        {
            if (parameter is ConnectionPickerItem localItem)
            {
                ToggleFavorite(localItem);
                return;
            }

            if (parameter is ViewerOnlineConnectionItem onlineItem)
            {
                await ToggleOnlineFavoriteAsync(onlineItem).ConfigureAwait(true);
            }
        });
        SignInCommand = new RelayCommand(async _ =>
        {
            // A false result means the user is not signed in, and nothing changes.
            if (!await _ensureViewerAuthAsync(_owner).ConfigureAwait(true))
            {
                return;
            }

            // The auth context is marked as changed before the state sync and the forced refresh,
            // so both run against the new account.
            MarkOnlineAuthContextChanged();
            SyncViewerAuthState();
            SelectedTab = ConnectionPickerTab.Online;
            await RefreshOnlineItemsAsync(CancellationToken.None, true).ConfigureAwait(true);
        });
        SignOutCommand = new RelayCommand(async _ =>
        {
            // This is marked before the sign-out is awaited. The list is then cleared from empty
            // arrays rather than reloaded, because there is no account left to list from.
            MarkOnlineAuthContextChanged();
            await _signOutViewerAuthAsync().ConfigureAwait(true);
            SyncViewerAuthState();
            ReplaceOnlineItems(Array.Empty<ViewerLibraryItemDto>(), Array.Empty<ViewerLibraryFolderDto>());
            OnlineStatusMessage = "Требуется вход в Viewer.";
            // Cleared so no earlier refresh time survives into the next sign-in.
            _lastOnlineRefreshUtc = null;
        }, _ => IsViewerAuthenticated);
        // Manual refresh and sign-in pass true. Switching tabs passes false.
        RefreshOnlineCommand = new RelayCommand(async _ => await RefreshOnlineItemsAsync(CancellationToken.None, true).ConfigureAwait(true), _ => IsViewerAuthenticated);
        // This uses the dialog lifetime token, whereas the online refreshes pass
        // CancellationToken.None.
        RefreshLocalCommand = new RelayCommand(async _ => await RefreshStatusesAsync(GetDialogLifetimeToken(), true, true).ConfigureAwait(true));
        SelectOnlineTabCommand = new RelayCommand(async _ =>
        {
            SelectedTab = ConnectionPickerTab.Online;
            await RefreshOnlineItemsAsync(CancellationToken.None, false).ConfigureAwait(true);
        }, _ => IsViewerAuthenticated);
        SelectLocalTabCommand = new RelayCommand(_ =>
        {
            SelectedTab = ConnectionPickerTab.Local;
            return Task.CompletedTask;
        });
        ClearSearchCommand = new RelayCommand(_ =>
        {
            SearchText = string.Empty;
            return Task.CompletedTask;
        }, _ => IsLocalSearchActive);
        ClearOnlineSearchCommand = new RelayCommand(_ =>
        {
            OnlineSearchText = string.Empty;
            return Task.CompletedTask;
        }, _ => IsOnlineSearchActive);
        ConnectByLocalSearchCodeCommand = new RelayCommand(
            async _ => await ConnectByLocalSearchCodeAsync().ConfigureAwait(true),
            _ => IsLocalSearchAccessCodeQuery);
        ConnectByOnlineSearchCodeCommand = new RelayCommand(
            async _ => await ConnectByOnlineSearchCodeAsync().ConfigureAwait(true),
            _ => IsOnlineSearchAccessCodeQuery && IsViewerAuthenticated);
        // An access code typed into search takes priority over the selected item.
        PrimaryConnectCommand = new RelayCommand(_ =>
        {
            if (IsLocalSearchAccessCodeQuery)
            {
                return ConnectByLocalSearchCodeAsync();
            }

            if (SelectedItem is not null)
            {
                // Execute is not awaited, so this command's task completes before the connect flow
                // does.
                ConnectCommand.Execute(SelectedItem);
            }

            return Task.CompletedTask;
        }, _ => IsLocalSearchAccessCodeQuery || SelectedItem is not null);
        PrimaryOnlineConnectCommand = new RelayCommand(_ =>
        {
            if (IsOnlineSearchAccessCodeQuery && IsViewerAuthenticated)
            {
                return ConnectByOnlineSearchCodeAsync();
            }

            if (SelectedOnlineItem?.CanLaunch == true)
            {
                ConnectOnlineCommand.Execute(SelectedOnlineItem);
            }

            return Task.CompletedTask;
        }, _ => (IsOnlineSearchAccessCodeQuery && IsViewerAuthenticated) || SelectedOnlineItem?.CanLaunch == true);
        // offerIconPicker is false: a shortcut added from the search line opens no icon picker.
        AddByLocalSearchCodeCommand = new RelayCommand(
            async _ => await AddShortcutByCodeAsync(GetActiveLocalSearchAccessCode(), offerIconPicker: false).ConfigureAwait(true),
            _ => IsLocalSearchUnknownAccessCode);
        AddByOnlineSearchCodeCommand = new RelayCommand(
            async _ => await AddOnlineShortcutByCodeAsync(GetActiveOnlineSearchAccessCode()).ConfigureAwait(true),
            _ => IsOnlineSearchUnknownAccessCode && IsViewerAuthenticated);
        NavigateToLocalHiddenSearchCodeCommand = new RelayCommand(
            _ =>
            {
                NavigateToHiddenLocalSearchCode();
                return Task.CompletedTask;
            },
            _ => IsLocalSearchHiddenAccessCode);
        NavigateToOnlineHiddenSearchCodeCommand = new RelayCommand(
            _ =>
            {
                NavigateToHiddenOnlineSearchCode();
                return Task.CompletedTask;
            },
            _ => IsOnlineSearchHiddenAccessCode && IsViewerAuthenticated);
        // Created before the initial build below, which fills it.
        RecentConnectionItems = [];

        // These calls run only after every command is assigned, because setters reached from here
        // raise CanExecuteChanged on them. Folders are built before the initial folder is chosen,
        // and filtering runs after the selection.
        RebuildFolders();
        RebuildOnlineFolders(OnlineAllFoldersId);
        SelectInitialFolderAndItem();
        RefreshFilteredItems();
        RefreshRecentConnectionItems();
        // The auth state is synced last, so the online flags reflect the stored sign-in from the
        // start.
        SyncViewerAuthState();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public event Action<bool>? CloseRequested;

    public ObservableCollection<ConnectionPickerFolderItem> Folders { get; }

    public ObservableCollection<ConnectionPickerFolderItem> FolderOptions { get; }

    public ObservableCollection<ConnectionPickerItem> Items { get; }

    public ICollectionView FilteredItems { get; }

    public ObservableCollection<ViewerOnlineFolderItem> OnlineFolders { get; }

    public ObservableCollection<ViewerOnlineFolderItem> OnlineFolderOptions { get; }

    public ObservableCollection<ViewerOnlineConnectionItem> OnlineItems { get; }

    public ICollectionView FilteredOnlineItems { get; }

    public ObservableCollection<RecentConnectionChipItem> RecentConnectionItems { get; }

    public string? SelectedAccessCode { get; private set; }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as empty. An unchanged value returns before refiltering.
            if (!SetField(ref _searchText, value ?? string.Empty))
            {
                return;
            }

            RefreshFilteredItems();
            // The filter can hide the selected item, so the selection is repaired after each
            // refresh.
            EnsureSelection();
        }
    }

    public string OnlineSearchText
    {
        get => _onlineSearchText;
        set
        {
            if (!SetField(ref _onlineSearchText, value ?? string.Empty))
            {
                return;
            }

            FilteredOnlineItems.Refresh();
            EnsureOnlineSelection();
            // The count is derived from the filtered view, so its change must be raised by hand.
            OnPropertyChanged(nameof(FilteredOnlineItemCount));
            RaiseOnlineEmptyStateChanged();
        }
    }

    public string FolderSearchText
    {
        get => _folderSearchText;
        set
        {
            if (!SetField(ref _folderSearchText, value ?? string.Empty))
            {
                return;
            }

            // Only the folder list is rebuilt. The item filter does not depend on this text.
            RebuildFolders();
        }
    }

    public ConnectionPickerFolderItem? SelectedFolder
    {
        get => _selectedFolder;
        set
        {
            if (!SetField(ref _selectedFolder, value))
            {
                return;
            }

            // Folder state is synced before refiltering, because the item filter reads the
            // selected folder.
            SyncFolderSelectionState();
            RefreshFilteredItems();
            EnsureSelection();
            OnPropertyChanged(nameof(CanManageSelectedFolder));
            (RenameFolderCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (DeleteFolderCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public ConnectionPickerItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (!SetField(ref _selectedItem, value))
            {
                return;
            }

            // The editor fields load before the dependent properties and commands are notified, so
            // bindings see the new values.
            LoadEditorFromSelection();
            OnPropertyChanged(nameof(HasSelectedShortcut));
            OnPropertyChanged(nameof(SelectedShortcutSubtitle));
            OnPropertyChanged(nameof(SelectedShortcutCreatedLabel));
            (SaveShortcutCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (RemoveShortcutCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (PrimaryConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (MoveConnectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }
}
