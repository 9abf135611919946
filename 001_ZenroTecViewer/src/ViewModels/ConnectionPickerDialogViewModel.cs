/*
 * Backs the connection picker dialog, which has two lists: locally saved connection shortcuts
 * grouped into a stored folder tree, and an online library loaded through injected delegates once
 * the viewer account is signed in. Local edits change Items and the folder list in
 * ViewerPreferences; PersistPreferences then writes them back and RebuildFolders rebuilds the tree
 * and the editor options. Online edits call a server delegate and then force
 * RefreshOnlineItemsAsync, which reconciles OnlineItems in place so item objects and the selection
 * survive. InitializeAsync runs one status pass and starts a one-minute timer loop, and
 * StopStatusRefresh cancels both. An auth generation counter lets replies that arrive after a
 * sign-in, sign-out or email change be dropped. The dialog ends by raising CloseRequested, true
 * only after SelectedAccessCode has been set.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZenroTec.Protocol;
using ZenroTec.Wpf.Services;
using Microsoft.Win32;
using SkiaSharp;
using System.Collections.ObjectModel;
using ZenroTec.Wpf.Commands;
using System.Windows.Data;
using System.Linq;
using ZenroTec.AuditLog;
using ZenroTec.ConnectionFile;
using System.Windows.Input;
using ZenroTec.Viewer.Services;
using FontAwesome.WPF;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZenroTec.Viewer.ViewModels;

public sealed partial class ConnectionPickerDialogViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Ids of the virtual nodes in the two folder trees. Local stored-folder nodes get the id
    /// "folder:" plus the stored folder id, while online folder nodes reuse the server folder id
    /// unchanged. Every lookup against these ids ignores case.
    /// </summary>
    private const string AllFoldersId = "all";
    private const string FavoritesId = "favorites";
    private const string OnlineAllFoldersId = "online:all";
    private const string OnlineFavoritesId = "online:favorites";
    /// <summary>
    /// Limit checked in AddFolder: a stored parent whose Depth is 10 or more gets no new subfolder.
    /// Because a root folder has depth 0, a parent at depth 9 still accepts one.
    /// </summary>
    private const int MaxFolderDepth = 10;
    /// <summary>
    /// Message boxes, prompts, server calls and preference saving all come in through the interface
    /// and delegates below, so the class holds state and UI logic only. Every Window argument
    /// receives _owner, which may still be null when a delegate runs.
    /// </summary>
    private readonly IDialogService _dialogs;
    private readonly ViewerPreferences _preferences;
    private readonly Action<ViewerPreferences> _savePreferences;
    private readonly Func<Window, string> _promptForAccessCode;
    private readonly Func<Window, string, string, string, string, string> _promptForText;
    private readonly Func<Window, string, Task<ConnectionPickerResolvedConnection>> _resolveConnection;
    private readonly Func<string, string, CancellationToken, Task<ConnectionPickerStatusResult>> _resolveConnectionSilently;
    /// <summary>
    /// Position used by ConnectionPickerStatusCoordinator.SelectRefreshBatch. It is passed by ref,
    /// so whatever position the coordinator leaves it at carries over from one status pass to the
    /// next.
    /// </summary>
    private int _publicStatusBootstrapCursor;
    private readonly Func<ViewerDesktopAuthState> _getViewerAuthState;
    private readonly Action<string?, string?, string?, DateTimeOffset?> _persistViewerPlanDetails;
    private readonly Func<Window, Task<bool>> _ensureViewerAuthAsync;
    private readonly Func<Task> _signOutViewerAuthAsync;
    private readonly Func<CancellationToken, Task<ViewerLibraryListResponse>> _listViewerLibraryAsync;
    private readonly Func<long, CancellationToken, Task<ViewerLibraryMutationResponse>> _selectViewerWorkspaceAsync;
    private readonly Func<Window, ViewerOnlineConnectionItem, Task<string>> _launchViewerLibraryItemAsync;
    private readonly Func<string, string?, string?, CancellationToken, Task<ViewerLibraryMutationResponse>> _createViewerLibrarySavedConnectionAsync;
    private readonly Func<string, string?, CancellationToken, Task<ViewerLibraryMutationResponse>> _createViewerLibraryFolderAsync;
    private readonly Func<string, string?, CancellationToken, Task<ViewerLibraryMutationResponse>> _renameViewerLibraryFolderAsync;
    private readonly Func<string, CancellationToken, Task<ViewerLibraryMutationResponse>> _deleteViewerLibraryFolderAsync;
    private readonly Func<string, CancellationToken, Task<ViewerLibraryMutationResponse>> _deleteViewerLibraryItemAsync;
    private readonly Func<string, string?, CancellationToken, Task<ViewerLibraryMutationResponse>> _assignViewerLibraryFolderAsync;
    private readonly Func<Window, string, bool, CancellationToken, Task<ViewerLibraryMutationResponse>> _setViewerLibraryFavoriteAsync;
    private readonly Func<string, string, CancellationToken, Task<ViewerLibraryMutationResponse>> _renameViewerLibraryItemAsync;
    private readonly Func<string, string, string?, CancellationToken, Task<ViewerLibraryMutationResponse>> _setViewerLibraryIconAsync;
    /// <summary>
    /// Decides whether automatic refreshes may run now and, per item id, whether a failed check
    /// keeps the last known status. It reads time from the TimeProvider given to the constructor.
    /// </summary>
    private readonly ConnectionPickerStatusPolicy _statusPolicy;
    /// <summary>
    /// Owner window for prompts and message boxes. It stays null until SetDialogOwner is called.
    /// </summary>
    private Window? _owner;
    private ConnectionPickerFolderItem? _selectedFolder;
    private ViewerOnlineFolderItem? _selectedOnlineFolder;
    private ConnectionPickerItem? _selectedItem;
    private ViewerOnlineConnectionItem? _selectedOnlineItem;
    private ConnectionPickerFolderItem? _editorFolder;
    private bool _editorIsDefault;
    /// <summary>
    /// True while LoadEditorFromSelection copies the selection into the editor.
    /// RaiseEditorStateChanged then stays quiet for each field and fires once at the end.
    /// </summary>
    private bool _isLoadingEditor;
    private bool _isViewerAuthenticated;
    private DateTimeOffset? _viewerAuthPlanExpiresUtc;
    private ConnectionPickerTab _selectedTab = ConnectionPickerTab.Local;
    private bool _isOnlineLoading;
    /// <summary>
    /// Incremented by MarkOnlineAuthContextChanged when the sign-in state or email changes.
    /// RefreshOnlineItemsAsync records the value before its request and drops the reply if the
    /// number has moved on since.
    /// </summary>
    private long _onlineAuthGeneration;
    /// <summary>
    /// Task from the first InitializeAsync call, kept so that later calls return the same task.
    /// </summary>
    private Task? _initialStatusRefreshTask;
    /// <summary>
    /// Periodic status loop. InitializeCoreAsync starts it at most once.
    /// </summary>
    private Task? _backgroundStatusRefreshTask;
    /// <summary>
    /// Lifetime source for status and library work. InitializeCoreAsync creates it;
    /// StopStatusRefresh cancels it, disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _statusRefreshCts;
    /// <summary>
    /// Time of the last successful library load. A non-forced refresh within 20 seconds of it is
    /// skipped, and sign-out or a lost session resets it to null so the next refresh loads again.
    /// </summary>
    private DateTimeOffset? _lastOnlineRefreshUtc;
    private ViewerWorkspaceOptionDto? _selectedWorkspace;
    private bool _hasWorkspaceSwitcher;

    /// <summary>
    /// Lets one status refresh run at a time. RefreshStatusesAsync waits zero time on it, so a pass
    /// that finds it taken is skipped rather than queued.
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
    /// Starts with the sign-in-required text, the same text set whenever the account turns out to
    /// be signed out.
    /// </summary>
    private string _onlineStatusMessage = "Требуется вход в Viewer.";
    /// <summary>
    /// Folder DTOs from the last library reply. RebuildOnlineFolders and
    /// RebuildOnlineMoveFolderOptions build both online folder lists from it, so a rebuild without
    /// a new reply reuses these definitions.
    /// </summary>
    private List<ViewerLibraryFolderDto> _onlineFolderDefinitions = [];

    /// <summary>
    /// Stores the delegates, builds the local items from saved preferences, and wires every command
    /// to a handler and a CanExecute rule. It then builds the folder trees, the first selection and
    /// the recent chips, and reads the sign-in state. No status or library request is made here;
    /// those start in InitializeAsync or in the commands.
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
        // Without a TimeProvider argument the policy uses TimeProvider.System.
        _statusPolicy = new ConnectionPickerStatusPolicy(timeProvider ?? TimeProvider.System);
        // Assigned straight to the field, so opening the dialog saves no tab preference.
        // SyncViewerAuthState at the end of the constructor can still switch a stored Online
        // choice back to Local when signed out.
        _selectedTab = GetInitialSelectedTab();

        Folders = [];
        FolderOptions = [];
        // Saved shortcuts with a blank access code are dropped. The one whose id equals
        // DefaultConnectionShortcutId, ignoring case, is marked default. A null SavedConnections
        // list gives an empty list.
        Items = new ObservableCollection<ConnectionPickerItem>(
            (_preferences.SavedConnections ?? [])
            .Where(static shortcut => !string.IsNullOrWhiteSpace(shortcut.AccessCode))
            .Select(shortcut => ConnectionPickerItem.FromPreference(
                shortcut,
                string.Equals(shortcut.Id, _preferences.DefaultConnectionShortcutId, StringComparison.OrdinalIgnoreCase))));
        // The default view over Items carries the folder and search filter. FilterItem reads
        // SelectedFolder and SearchText, so every setter that changes them has to call Refresh for
        // the view to follow.
        FilteredItems = CollectionViewSource.GetDefaultView(Items);
        FilteredItems.Filter = FilterItem;

        OnlineFolders = [];
        OnlineFolderOptions = [];
        OnlineItems = [];
        // Same arrangement for the online list, filtered by FilterOnlineItem from
        // SelectedOnlineFolder and OnlineSearchText.
        FilteredOnlineItems = CollectionViewSource.GetDefaultView(OnlineItems);
        FilteredOnlineItems.Filter = FilterOnlineItem;
        OnlineWorkspaces = [];
        // AddShortcutCommand serves both tabs: AddShortcutAsync turns to the online add flow when
        // the Online tab is selected.
        AddShortcutCommand = new RelayCommand(async _ => await AddShortcutAsync().ConfigureAwait(true));
        // The save, remove, rename, icon and shortcut commands take the clicked item as parameter
        // and fall back to SelectedItem through ResolveConnectionParameter. Their CanExecute
        // checks only that a selection exists, not which item the parameter names.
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
        // Acts on SelectedItem, not on an item parameter. Here the parameter must be the target
        // folder node, and without both the command is disabled.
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
        // Shortcut creation for saved items passes the chosen location; the work itself runs in
        // CreateDesktopShortcutCoreAsync under a wait cursor.
        CreateDesktopShortcutCommand = new RelayCommand(async parameter => await CreateDesktopShortcutAsync(
            ResolveConnectionParameter(parameter),
            ViewerDesktopShortcutLocation.Desktop).ConfigureAwait(true), _ => HasSelectedShortcut);
        CreateStartMenuShortcutCommand = new RelayCommand(async parameter => await CreateDesktopShortcutAsync(
            ResolveConnectionParameter(parameter),
            ViewerDesktopShortcutLocation.StartMenu).ConfigureAwait(true), _ => HasSelectedShortcut);
        // Online shortcut commands enable only when the parameter or the online selection resolves
        // to an item. CreateOnlineDesktopShortcutAsync further requires a non-blank OnlineItemId.
        CreateOnlineDesktopShortcutCommand = new RelayCommand(async parameter => await CreateOnlineDesktopShortcutAsync(
            ResolveOnlineConnectionParameter(parameter),
            ViewerDesktopShortcutLocation.Desktop).ConfigureAwait(true), parameter => ResolveOnlineConnectionParameter(parameter) is not null);
        CreateOnlineStartMenuShortcutCommand = new RelayCommand(async parameter => await CreateOnlineDesktopShortcutAsync(
            ResolveOnlineConnectionParameter(parameter),
            ViewerDesktopShortcutLocation.StartMenu).ConfigureAwait(true), parameter => ResolveOnlineConnectionParameter(parameter) is not null);
        // Connect flow for a saved item: save pending editor edits, resolve the code through the
        // injected resolver, store the new status, and close only when the target is not reported
        // offline.
        ConnectCommand = new RelayCommand(async parameter =>
        {
            var selectedItem = ResolveConnectionParameter(parameter);
            if (selectedItem is null)
            {
                _dialogs.ShowWarning(_owner, "Выберите подключение.", "ZenroTec Viewer");
                return;
            }

            SelectedItem = selectedItem;
            // Editor changes are validated and saved first. A blank or duplicate code shows a
            // warning inside SaveSelectedShortcut and stops the connect here.
            if (!SaveSelectedShortcut())
            {
                return;
            }

            // SaveSelectedShortcut reassigns SelectedItem after RebuildFolders, so the item is
            // read again rather than reusing the local variable.
            selectedItem = SelectedItem;
            if (selectedItem is null) return;

            var resolved = await _resolveConnection(_owner, selectedItem.AccessCode).ConfigureAwait(true);
            // A null result from the resolver turns the saved status to unknown, persists that,
            // and keeps the dialog open without another message.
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
            // Only an explicit false status stops here with a warning that includes the last-seen
            // time when known; any other status value lets the dialog close.
            if (resolved.IsOnline == false)
            {
                var lastSeenText = resolved.LastOnlineUtc is { } lastSeenUtc
                    ? $"\nБыл в сети {LastOnlineStatusFormatter.FormatRelative(lastSeenUtc)}."
                    : string.Empty;
                _dialogs.ShowWarning(_owner, $"Подключение \"{selectedItem.Name}\" сейчас оффлайн.{lastSeenText}", "ZenroTec Viewer");
                return;
            }

            SelectedAccessCode = selectedItem.AccessCode;
            CloseRequested?.Invoke(true);
        }, _ => SelectedItem is not null);
        // Launches an online item through the launch delegate, which returns the access code to
        // hand back. A blank code means the launch did not complete, and the dialog stays open.
        ConnectOnlineCommand = new RelayCommand(async parameter =>
        {
            var onlineItem = ResolveOnlineConnectionParameter(parameter);
            if (onlineItem is null || !onlineItem.CanLaunch)
            {
                return;
            }

            SelectedOnlineItem = onlineItem;
            var accessCode = await _launchViewerLibraryItemAsync(_owner, onlineItem).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(accessCode))
            {
                return;
            }

            SelectedAccessCode = accessCode;
            CloseRequested?.Invoke(true);
        }, _ => SelectedOnlineItem?.CanLaunch == true);
        // Delete enables from SelectedOnlineItem.CanDelete; DeleteOnlineConnectionAsync checks
        // CanDelete again on the item it actually resolves.
        DeleteOnlineConnectionCommand = new RelayCommand(async parameter => await DeleteOnlineConnectionAsync(
            ResolveOnlineConnectionParameter(parameter)).ConfigureAwait(true),
            _ => SelectedOnlineItem is not null && SelectedOnlineItem.CanDelete);
        RenameOnlineConnectionCommand = new RelayCommand(async parameter => await RenameOnlineConnectionAsync(
            ResolveOnlineConnectionParameter(parameter)).ConfigureAwait(true),
            parameter => ResolveOnlineConnectionParameter(parameter)?.CanRename == true);
        ChangeOnlineIconCommand = new RelayCommand(async parameter => await ChangeOnlineConnectionIconAsync(
            ResolveOnlineConnectionParameter(parameter)).ConfigureAwait(true),
            parameter => ResolveOnlineConnectionParameter(parameter)?.CanRename == true);
        // Moves SelectedOnlineItem into the folder node given as parameter. Permission,
        // shared-root and server checks happen in MoveOnlineConnectionToFolderAsync.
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
        // Adding a folder needs no selection: with no stored parent, AddFolder creates a root
        // folder. Rename and delete require a stored folder to be selected.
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
        // Online folder commands: adding needs sign-in, while rename and delete need a selected
        // folder that is neither virtual nor read-only.
        AddOnlineFolderCommand = new RelayCommand(async parameter => await AddOnlineFolderAsync(ResolveOnlineFolderParameter(parameter)).ConfigureAwait(true), _ => IsViewerAuthenticated);
        RenameOnlineFolderCommand = new RelayCommand(async parameter => await RenameOnlineFolderAsync(ResolveOnlineFolderParameter(parameter)).ConfigureAwait(true), _ => CanManageSelectedOnlineFolder);
        DeleteOnlineFolderCommand = new RelayCommand(async parameter => await DeleteOnlineFolderAsync(ResolveOnlineFolderParameter(parameter)).ConfigureAwait(true), _ => CanManageSelectedOnlineFolder);
        // One command for both lists. The parameter's type decides whether the local or the online
        // toggle runs, and any other parameter does nothing.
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
        // Sign-in flow. A cancelled or failed sign-in returns at once; a successful one bumps the
        // generation so replies from the earlier context are ignored, reads the state again, opens
        // the Online tab (saving that choice) and loads the library with force.
        SignInCommand = new RelayCommand(async _ =>
        {
            if (!await _ensureViewerAuthAsync(_owner).ConfigureAwait(true))
            {
                return;
            }

            // Bumped before SyncViewerAuthState so even a reply started under the same email is
            // treated as stale.
            MarkOnlineAuthContextChanged();
            SyncViewerAuthState();
            SelectedTab = ConnectionPickerTab.Online;
            await RefreshOnlineItemsAsync(CancellationToken.None, true).ConfigureAwait(true);
        });
        // The generation is bumped before awaiting sign-out, so a library reply still in flight is
        // dropped instead of filling the list again.
        SignOutCommand = new RelayCommand(async _ =>
        {
            MarkOnlineAuthContextChanged();
            await _signOutViewerAuthAsync().ConfigureAwait(true);
            SyncViewerAuthState();
            // Clears online items and folders at once instead of waiting for a refresh. The null
            // timestamp makes the next refresh load again.
            ReplaceOnlineItems(Array.Empty<ViewerLibraryItemDto>(), Array.Empty<ViewerLibraryFolderDto>());
            OnlineStatusMessage = "Требуется вход в Viewer.";
            _lastOnlineRefreshUtc = null;
        }, _ => IsViewerAuthenticated);
        // Manual online refresh is forced, so it ignores the selected tab and the 20-second
        // throttle.
        RefreshOnlineCommand = new RelayCommand(async _ => await RefreshOnlineItemsAsync(CancellationToken.None, true).ConfigureAwait(true), _ => IsViewerAuthenticated);
        // Manual local refresh passes manual true, which bypasses the policy's automatic-refresh
        // check, and shows the checking state for items whose status is still unknown.
        RefreshLocalCommand = new RelayCommand(async _ => await RefreshStatusesAsync(GetDialogLifetimeToken(), true, true).ConfigureAwait(true));
        // Opening the Online tab refreshes without force, so a load from the last 20 seconds is
        // reused.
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
        // The search-code commands enable only while the filtered list is empty and the search
        // text yields an access code; the online variants also need sign-in.
        ConnectByLocalSearchCodeCommand = new RelayCommand(
            async _ => await ConnectByLocalSearchCodeAsync().ConfigureAwait(true),
            _ => IsLocalSearchAccessCodeQuery);
        ConnectByOnlineSearchCodeCommand = new RelayCommand(
            async _ => await ConnectByOnlineSearchCodeAsync().ConfigureAwait(true),
            _ => IsOnlineSearchAccessCodeQuery && IsViewerAuthenticated);
        // Primary action: a searched code that matches nothing in view wins over the selected
        // item. Otherwise ConnectCommand runs for SelectedItem, and with neither the command is
        // disabled.
        PrimaryConnectCommand = new RelayCommand(_ =>
        {
            if (IsLocalSearchAccessCodeQuery)
            {
                return ConnectByLocalSearchCodeAsync();
            }

            if (SelectedItem is not null)
            {
                ConnectCommand.Execute(SelectedItem);
            }

            return Task.CompletedTask;
        }, _ => IsLocalSearchAccessCodeQuery || SelectedItem is not null);
        // Online primary action with the same priority: a searched code first, then a launchable
        // selected item.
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
        // Adds the searched code to the online library. AddOnlineShortcutByCodeAsync asks for
        // sign-in again if needed and navigates instead when the library already holds the code.
        AddByOnlineSearchCodeCommand = new RelayCommand(
            async _ => await AddOnlineShortcutByCodeAsync(GetActiveOnlineSearchAccessCode()).ConfigureAwait(true),
            _ => IsOnlineSearchUnknownAccessCode && IsViewerAuthenticated);
        // The navigate commands clear the search and jump to the folder holding the item with the
        // searched code; they enable only for a code that is saved but hidden by the current
        // folder.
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
        // Set before RebuildFolders, because the SelectedFolder setter reached from there calls
        // RefreshFilteredItems, which fills this collection.
        RecentConnectionItems = [];

        // Build order matters: the local tree must exist before the initial selection is resolved
        // against it, and the online tree is built empty so SelectedOnlineFolder starts at the
        // all-connections node.
        RebuildFolders();
        RebuildOnlineFolders(OnlineAllFoldersId);
        SelectInitialFolderAndItem();
        RefreshFilteredItems();
        RefreshRecentConnectionItems();
        // Reads the current sign-in state last, which may move a stored Online tab back to Local
        // when signed out.
        SyncViewerAuthState();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised with true after a connection is chosen and SelectedAccessCode is set, and with false
    /// on cancel.
    /// </summary>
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

    /// <summary>
    /// Access code chosen by the user. It is set only just before CloseRequested(true) is raised.
    /// </summary>
    public string? SelectedAccessCode { get; private set; }

    /// <summary>
    /// Null becomes empty. A change refilters the list and, if the selection fell out of view,
    /// selects the first visible item or none.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!SetField(ref _searchText, value ?? string.Empty))
            {
                return;
            }

            RefreshFilteredItems();
            EnsureSelection();
        }
    }

    /// <summary>
    /// Same as SearchText for the online view, plus the count and empty-state notifications that
    /// RefreshFilteredItems raises on the local side.
    /// </summary>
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
            OnPropertyChanged(nameof(FilteredOnlineItemCount));
            RaiseOnlineEmptyStateChanged();
        }
    }

    /// <summary>
    /// Filters the folder tree, not the connection list: the whole tree is rebuilt from preferences
    /// and then pruned by ApplyFolderSearch.
    /// </summary>
    public string FolderSearchText
    {
        get => _folderSearchText;
        set
        {
            if (!SetField(ref _folderSearchText, value ?? string.Empty))
            {
                return;
            }

            RebuildFolders();
        }
    }

    /// <summary>
    /// Order matters: tree flags and expansion first, then the filter reads the new folder, then
    /// the selection moves to a visible item, then the folder commands re-evaluate.
    /// </summary>
    public ConnectionPickerFolderItem? SelectedFolder
    {
        get => _selectedFolder;
        set
        {
            if (!SetField(ref _selectedFolder, value))
            {
                return;
            }

            SyncFolderSelectionState();
            RefreshFilteredItems();
            EnsureSelection();
            OnPropertyChanged(nameof(CanManageSelectedFolder));
            (RenameFolderCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (DeleteFolderCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// A new selection reloads the editor fields from the item and refreshes every command whose
    /// CanExecute reads SelectedItem.
    /// </summary>
    public ConnectionPickerItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (!SetField(ref _selectedItem, value))
            {
                return;
            }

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

    /// <summary>
    /// Also rebuilds the move-target options, because the folders offered depend on the selected
    /// item's permissions and shared root.
    /// </summary>
    public ViewerOnlineConnectionItem? SelectedOnlineItem
    {
        get => _selectedOnlineItem;
        set
        {
            if (!SetField(ref _selectedOnlineItem, value))
            {
                return;
            }

            (ConnectOnlineCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            (PrimaryOnlineConnectCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            (DeleteOnlineConnectionCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            (RenameOnlineConnectionCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            (MoveOnlineConnectionCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            RebuildOnlineMoveFolderOptions();
        }
    }

    /// <summary>
    /// Refilters the online view and keeps SelectedOnlineItem among the visible items; rename and
    /// delete availability follow CanManageSelectedOnlineFolder.
    /// </summary>
    public ViewerOnlineFolderItem? SelectedOnlineFolder
    {
        get => _selectedOnlineFolder;
        set
        {
            if (!SetField(ref _selectedOnlineFolder, value))
            {
                return;
            }

            SyncOnlineFolderSelectionState();
            FilteredOnlineItems.Refresh();
            EnsureOnlineSelection();
            OnPropertyChanged(nameof(FilteredOnlineItemCount));
            OnPropertyChanged(nameof(CanManageSelectedOnlineFolder));
            (RenameOnlineFolderCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            (DeleteOnlineFolderCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Editor fields hold unsaved edits. Nothing is written to the item until SaveSelectedShortcut
    /// runs.
    /// </summary>
    public string EditorName
    {
        get => _editorName;
        set
        {
            if (!SetField(ref _editorName, value ?? ""))
            {
                return;
            }

            RaiseEditorStateChanged();
        }
    }

    /// <summary>
    /// The code is normalized on every set, so the field always holds the normalized form, and
    /// input that normalizes to the current value raises nothing.
    /// </summary>
    public string EditorAccessCode
    {
        get => _editorAccessCode;
        set
        {
            var normalized = ViewerConnectionCodeClient.NormalizeAccessCode(value ?? "");
            if (!SetField(ref _editorAccessCode, normalized))
            {
                return;
            }

            RaiseEditorStateChanged();
        }
    }

    public ConnectionPickerFolderItem? EditorFolder
    {
        get => _editorFolder;
        set
        {
            if (!SetField(ref _editorFolder, value))
            {
                return;
            }

            RaiseEditorStateChanged();
        }
    }

    public bool EditorIsDefault
    {
        get => _editorIsDefault;
        set
        {
            if (!SetField(ref _editorIsDefault, value))
            {
                return;
            }

            RaiseEditorStateChanged();
        }
    }

    public bool HasSelectedShortcut => SelectedItem is not null;

    /// <summary>
    /// Only stored folders can be renamed or deleted; the all-connections and favorites nodes
    /// cannot.
    /// </summary>
    public bool CanManageSelectedFolder => SelectedFolder is { IsStoredFolder: true };

    /// <summary>
    /// Online folders are manageable only when the selected node is real and writable.
    /// </summary>
    public bool CanManageSelectedOnlineFolder =>
        SelectedOnlineFolder is { IsVirtual: false, IsReadOnly: false };

    /// <summary>
    /// Changing it refreshes every account-derived property and every command that requires
    /// sign-in.
    /// </summary>
    public bool IsViewerAuthenticated
    {
        get => _isViewerAuthenticated;
        private set
        {
            if (!SetField(ref _isViewerAuthenticated, value))
            {
                return;
            }

            OnPropertyChanged(nameof(AccountStatusText));
            OnPropertyChanged(nameof(AccountStatusTooltip));
            OnPropertyChanged(nameof(HasAccountPlan));
            OnPropertyChanged(nameof(AccountPlanName));
            OnPropertyChanged(nameof(AccountPlanExpiryText));
            OnPropertyChanged(nameof(HasAccountPlanExpiry));
            OnPropertyChanged(nameof(IsProPlan));
            NotifyAccountExpiryToneChanged();
            RaiseOnlineEmptyStateChanged();
            (SignOutCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            (RefreshOnlineCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            (SelectOnlineTabCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            (AddOnlineFolderCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public string ViewerAuthEmail
    {
        get => _viewerAuthEmail;
        private set
        {
            if (!SetField(ref _viewerAuthEmail, value))
            {
                return;
            }

            OnPropertyChanged(nameof(AccountStatusText));
            OnPropertyChanged(nameof(AccountStatusTooltip));
        }
    }

    /// <summary>
    /// A plan shows only while signed in and with a non-blank plan name.
    /// </summary>
    public bool HasAccountPlan => IsViewerAuthenticated && !string.IsNullOrWhiteSpace(_viewerAuthPlanName);

    public string AccountPlanName
    {
        get => HasAccountPlan ? _viewerAuthPlanName! : "";
    }

    /// <summary>
    /// Expiry text needs both a plan and a non-blank summary; otherwise it is empty.
    /// </summary>
    public string AccountPlanExpiryText =>
        HasAccountPlan && !string.IsNullOrWhiteSpace(_viewerAuthPlanExpiresSummary)
            ? _viewerAuthPlanExpiresSummary!
            : "";

    public bool HasAccountPlanExpiry => !string.IsNullOrWhiteSpace(AccountPlanExpiryText);

    /// <summary>
    /// Joins email, plan name and expiry with a middle dot, skipping missing parts. For example, an
    /// email and a plan with no expiry give two parts and one separator. Signed out it is empty.
    /// </summary>
    public string AccountStatusTooltip
    {
        get
        {
            if (!IsViewerAuthenticated)
            {
                return "";
            }

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(ViewerAuthEmail))
            {
                parts.Add(ViewerAuthEmail);
            }

            if (HasAccountPlan)
            {
                parts.Add(AccountPlanName);
            }

            if (HasAccountPlanExpiry)
            {
                parts.Add(AccountPlanExpiryText);
            }

            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Compares the stored plan name with Pro ignoring case; it does not check the sign-in state.
    /// </summary>
    public bool IsProPlan =>
        string.Equals(_viewerAuthPlanName, "Pro", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tone for the expiry display, resolved from plan name and expiry time while signed in and
    /// None otherwise. Each IsAccountExpiry flag below tests one tone value.
    /// </summary>
    public SubscriptionExpiryTone AccountExpiryTone =>
        IsViewerAuthenticated
            ? SubscriptionExpiryToneResolver.Resolve(_viewerAuthPlanName, _viewerAuthPlanExpiresUtc)
            : SubscriptionExpiryTone.None;

    public bool IsAccountExpiryLong => AccountExpiryTone == SubscriptionExpiryTone.Long;
    public bool IsAccountExpiryMid => AccountExpiryTone == SubscriptionExpiryTone.Mid;
    public bool IsAccountExpiryNotice => AccountExpiryTone == SubscriptionExpiryTone.Notice;
    public bool IsAccountExpirySoon => AccountExpiryTone == SubscriptionExpiryTone.Soon;
    public bool IsAccountExpiryCritical => AccountExpiryTone == SubscriptionExpiryTone.Critical;
    public bool IsAccountExpiryExpired => AccountExpiryTone == SubscriptionExpiryTone.Expired;

    /// <summary>
    /// Setting from outside saves the choice to preferences; internal code calls SetSelectedTab
    /// with persistPreference false to switch without saving.
    /// </summary>
    public ConnectionPickerTab SelectedTab
    {
        get => _selectedTab;
        set => SetSelectedTab(value, persistPreference: true);
    }

    public bool IsOnlineTabSelected => SelectedTab == ConnectionPickerTab.Online;
    public bool IsLocalTabSelected => SelectedTab == ConnectionPickerTab.Local;

    /// <summary>
    /// True only while a library load runs on an empty list. It drives the footer text and hides
    /// the online empty state during that load.
    /// </summary>
    public bool IsOnlineLoading
    {
        get => _isOnlineLoading;
        private set
        {
            if (!SetField(ref _isOnlineLoading, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasOnlineStatusMessage));
            OnPropertyChanged(nameof(ShowOnlineEmptyState));
            OnPropertyChanged(nameof(FooterStatusText));
        }
    }

    public string FooterStatusText =>
        IsOnlineLoading ? "Обновляем подключения…" : "Готов к подключению";

    /// <summary>
    /// Read from the version provider each time the property is read.
    /// </summary>
    public string ApplicationVersion =>
        "Версия " + ZenroTec.Update.ApplicationVersionProvider.GetCurrentVersion<App>();
    public string OnlineStatusMessage
    {
        get => _onlineStatusMessage;
        private set
        {
            if (!SetField(ref _onlineStatusMessage, value ?? ""))
            {
                return;
            }

            OnPropertyChanged(nameof(HasOnlineStatusMessage));
        }
    }

    /// <summary>
    /// True while loading even when the message is blank, so the status area stays visible during
    /// the first load.
    /// </summary>
    public bool HasOnlineStatusMessage => !string.IsNullOrWhiteSpace(OnlineStatusMessage) || IsOnlineLoading;
    /// <summary>
    /// Counts by enumerating the filtered view each time it is read; the empty-state properties
    /// below depend on it.
    /// </summary>
    public int FilteredItemCount => FilteredItems.Cast<ConnectionPickerItem>().Count();
    public int FilteredOnlineItemCount => FilteredOnlineItems.Cast<ViewerOnlineConnectionItem>().Count();
    public bool ShowLocalEmptyState => FilteredItemCount == 0;
    public bool ShowOnlineEmptyState => FilteredOnlineItemCount == 0 && !IsOnlineLoading;
    public bool IsLocalSearchActive => !string.IsNullOrWhiteSpace(SearchText);
    public bool IsOnlineSearchActive => !string.IsNullOrWhiteSpace(OnlineSearchText);
    /// <summary>
    /// A code query exists when nothing is visible and TryExtractAccessCodeFromQuery finds an
    /// access code in the search text.
    /// </summary>
    public bool IsLocalSearchAccessCodeQuery =>
        ShowLocalEmptyState && GetActiveLocalSearchAccessCode() is not null;
    public bool IsOnlineSearchAccessCodeQuery =>
        ShowOnlineEmptyState && GetActiveOnlineSearchAccessCode() is not null;

    /// <summary>
    /// Hidden means a saved item has the code but the current view leaves it out; unknown means no
    /// saved item has it. Both require the empty view and a code in the query.
    /// </summary>
    public bool IsLocalSearchHiddenAccessCode =>
        IsLocalSearchAccessCodeQuery
        && FindLocalConnectionByAccessCode(GetActiveLocalSearchAccessCode()) is not null;

    public bool IsLocalSearchUnknownAccessCode =>
        IsLocalSearchAccessCodeQuery && !IsLocalSearchHiddenAccessCode;

    /// <summary>
    /// Online variant; unlike the local one it also requires sign-in, since the library is empty
    /// otherwise.
    /// </summary>
    public bool IsOnlineSearchHiddenAccessCode =>
        IsOnlineSearchAccessCodeQuery
        && IsViewerAuthenticated
        && FindOnlineConnectionByAccessCode(GetActiveOnlineSearchAccessCode()) is not null;

    public bool IsOnlineSearchUnknownAccessCode =>
        IsOnlineSearchAccessCodeQuery
        && IsViewerAuthenticated
        && !IsOnlineSearchHiddenAccessCode;

    /// <summary>
    /// The empty-state properties share one order: hidden code, unknown code, active search, then
    /// the plain empty list. Title, texts, commands and icon must keep this order to stay
    /// consistent with each other.
    /// </summary>
    public string LocalEmptyTitle
    {
        get
        {
            if (IsLocalSearchHiddenAccessCode)
            {
                return "Код в другой папке";
            }

            if (IsLocalSearchUnknownAccessCode)
            {
                return "Код не найден в списке";
            }

            if (IsLocalSearchActive)
            {
                return "Ничего не найдено";
            }

            return "Подключений пока нет";
        }
    }

    public string LocalEmptyDescription
    {
        get
        {
            if (IsLocalSearchHiddenAccessCode)
            {
                // Uses the saved item's folder label, falling back to a generic phrase when it has
                // none.
                var code = ViewerConnectionCodeClient.FormatAccessCodeLabel(GetActiveLocalSearchAccessCode());
                var folder = FindLocalConnectionByAccessCode(GetActiveLocalSearchAccessCode())?.FolderLabel
                    ?? "другой папке";
                return $"Код {code} сохранён в папке «{folder}». Переключитесь, чтобы увидеть его в текущем списке.";
            }

            if (IsLocalSearchUnknownAccessCode)
            {
                var code = ViewerConnectionCodeClient.FormatAccessCodeLabel(GetActiveLocalSearchAccessCode());
                return $"Код {code} отсутствует среди сохранённых подключений. Подключитесь сразу или добавьте в список.";
            }

            if (IsLocalSearchActive)
            {
                return "Измените запрос или очистите поиск, чтобы увидеть все сохранённые подключения.";
            }

            return "Добавьте первое подключение по цифровому коду — оно сохранится в этом списке.";
        }
    }

    public string LocalEmptyActionText
    {
        get
        {
            if (IsLocalSearchHiddenAccessCode)
            {
                return "Показать в папке";
            }

            if (IsLocalSearchUnknownAccessCode)
            {
                return "Подключиться";
            }

            if (IsLocalSearchActive)
            {
                return "Очистить поиск";
            }

            return "Добавить подключение";
        }
    }

    public string LocalEmptySecondaryActionText
    {
        get
        {
            if (IsLocalSearchHiddenAccessCode)
            {
                return "Подключиться";
            }

            if (IsLocalSearchUnknownAccessCode)
            {
                return "Добавить в список";
            }

            return "";
        }
    }

    public ICommand? LocalEmptyActionCommand
    {
        get
        {
            if (IsLocalSearchHiddenAccessCode)
            {
                return NavigateToLocalHiddenSearchCodeCommand;
            }

            if (IsLocalSearchUnknownAccessCode)
            {
                return ConnectByLocalSearchCodeCommand;
            }

            if (IsLocalSearchActive)
            {
                return ClearSearchCommand;
            }

            return AddShortcutCommand;
        }
    }

    public ICommand? LocalEmptySecondaryActionCommand
    {
        get
        {
            if (IsLocalSearchHiddenAccessCode)
            {
                return ConnectByLocalSearchCodeCommand;
            }

            if (IsLocalSearchUnknownAccessCode)
            {
                return AddByLocalSearchCodeCommand;
            }

            return null;
        }
    }

    public bool ShowLocalEmptySecondaryAction => IsLocalSearchHiddenAccessCode || IsLocalSearchUnknownAccessCode;

    public FontAwesomeIcon LocalEmptyIcon
    {
        get
        {
            if (IsLocalSearchHiddenAccessCode || IsLocalSearchUnknownAccessCode)
            {
                return FontAwesomeIcon.PlusCircle;
            }

            if (IsLocalSearchActive)
            {
                return FontAwesomeIcon.Refresh;
            }

            return FontAwesomeIcon.Heart;
        }
    }

    /// <summary>
    /// The online empty state puts the signed-out case first, so sign-in is offered before any
    /// search case is considered.
    /// </summary>
    public string OnlineEmptyTitle
    {
        get
        {
            if (!IsViewerAuthenticated)
            {
                return "Войдите в аккаунт";
            }

            if (IsOnlineSearchHiddenAccessCode)
            {
                return "Код в другой папке";
            }

            if (IsOnlineSearchUnknownAccessCode)
            {
                return "Код не найден в библиотеке";
            }

            if (IsOnlineSearchActive)
            {
                return "Ничего не найдено";
            }

            return "Облачных подключений нет";
        }
    }

    public string OnlineEmptyDescription
    {
        get
        {
            if (!IsViewerAuthenticated)
            {
                return "После входа здесь появятся подключения из вашей библиотеки на портале.";
            }

            if (IsOnlineSearchHiddenAccessCode)
            {
                var hiddenItem = FindOnlineConnectionByAccessCode(GetActiveOnlineSearchAccessCode());
                var code = ViewerConnectionCodeClient.FormatAccessCodeLabel(GetActiveOnlineSearchAccessCode());
                // Folder name taken from the online tree; an unknown folder id falls back to the
                // all-connections node's name.
                var folderName = ResolveOnlineFolderSelection(hiddenItem?.FolderId).Name;
                return $"Код {code} уже есть в папке «{folderName}». Переключитесь, чтобы увидеть его в текущем списке.";
            }

            if (IsOnlineSearchUnknownAccessCode)
            {
                var code = ViewerConnectionCodeClient.FormatAccessCodeLabel(GetActiveOnlineSearchAccessCode());
                return $"Код {code} отсутствует в облачной библиотеке. Подключитесь сразу или добавьте его.";
            }

            if (IsOnlineSearchActive)
            {
                return "Попробуйте другой запрос или очистите поиск.";
            }

            return "Добавьте подключение по коду или обновите список с портала.";
        }
    }

    public string OnlineEmptyActionText
    {
        get
        {
            if (!IsViewerAuthenticated)
            {
                return "Войти";
            }

            if (IsOnlineSearchHiddenAccessCode)
            {
                return "Показать в папке";
            }

            if (IsOnlineSearchUnknownAccessCode)
            {
                return "Подключиться";
            }

            if (IsOnlineSearchActive)
            {
                return "Очистить поиск";
            }

            return "Добавить подключение";
        }
    }

    public string OnlineEmptySecondaryActionText
    {
        get
        {
            if (IsOnlineSearchHiddenAccessCode)
            {
                return "Подключиться";
            }

            if (IsOnlineSearchUnknownAccessCode)
            {
                return "Добавить в библиотеку";
            }

            return "";
        }
    }

    public ICommand? OnlineEmptyActionCommand
    {
        get
        {
            if (!IsViewerAuthenticated)
            {
                return SignInCommand;
            }

            if (IsOnlineSearchHiddenAccessCode)
            {
                return NavigateToOnlineHiddenSearchCodeCommand;
            }

            if (IsOnlineSearchUnknownAccessCode)
            {
                return ConnectByOnlineSearchCodeCommand;
            }

            if (IsOnlineSearchActive)
            {
                return ClearOnlineSearchCommand;
            }

            // On the Online tab AddShortcutCommand leads to the online add flow.
            return AddShortcutCommand;
        }
    }

    public ICommand? OnlineEmptySecondaryActionCommand
    {
        get
        {
            if (IsOnlineSearchHiddenAccessCode)
            {
                return ConnectByOnlineSearchCodeCommand;
            }

            if (IsOnlineSearchUnknownAccessCode)
            {
                return AddByOnlineSearchCodeCommand;
            }

            return null;
        }
    }

    public FontAwesomeIcon OnlineEmptyIcon
    {
        get
        {
            if (!IsViewerAuthenticated)
            {
                return FontAwesomeIcon.Cloud;
            }

            if (IsOnlineSearchHiddenAccessCode || IsOnlineSearchUnknownAccessCode)
            {
                return FontAwesomeIcon.PlusCircle;
            }

            if (IsOnlineSearchActive)
            {
                return FontAwesomeIcon.Refresh;
            }

            return FontAwesomeIcon.FileTextO;
        }
    }

    /// <summary>
    /// The online primary action is shown in every state, including signed out, where it signs in.
    /// </summary>
    public bool ShowOnlineEmptyAction => true;
    public bool ShowOnlineEmptySecondaryAction => IsOnlineSearchHiddenAccessCode || IsOnlineSearchUnknownAccessCode;

    public bool HasRecentConnectionItems => RecentConnectionItems.Count > 0;

    public string AccountStatusText
    {
        get => IsViewerAuthenticated ? ViewerAuthEmail : "";
    }

    /// <summary>
    /// Merges plan details from a library reply or from the stored auth state. Blank name, summary
    /// or limits never overwrite known values, while the expiry time is taken as given, null
    /// included, only when hasPlanExpiresUtc is true. Notifications and the optional persist
    /// callback run only if something changed.
    /// </summary>
    private void ApplyViewerPlanDetails(
        string? planName,
        string? planExpiresSummary,
        string? limitsSummary,
        DateTimeOffset? planExpiresUtc = null,
        bool persist = false,
        bool hasPlanExpiresUtc = false)
    {
        var name = planName?.Trim() ?? "";
        var expiresSummary = planExpiresSummary?.Trim() ?? "";
        var limits = limitsSummary?.Trim() ?? "";

        var changed = false;
        if (!string.IsNullOrWhiteSpace(name) && !string.Equals(_viewerAuthPlanName, name, StringComparison.Ordinal))
        {
            _viewerAuthPlanName = name;
            changed = true;
        }

        if (!string.IsNullOrWhiteSpace(expiresSummary)
            && !string.Equals(_viewerAuthPlanExpiresSummary, expiresSummary, StringComparison.Ordinal))
        {
            _viewerAuthPlanExpiresSummary = expiresSummary;
            changed = true;
        }

        // Here a null expiry can replace a known one, which the text fields above cannot do.
        if (hasPlanExpiresUtc && _viewerAuthPlanExpiresUtc != planExpiresUtc)
        {
            _viewerAuthPlanExpiresUtc = planExpiresUtc;
            changed = true;
        }

        if (!string.IsNullOrWhiteSpace(limits) && !string.Equals(_viewerAuthLimitsSummary, limits, StringComparison.Ordinal))
        {
            _viewerAuthLimitsSummary = limits;
            changed = true;
        }

        if (!changed)
        {
            return;
        }

        NotifyAccountPlanChanged();
        // Persist passes the merged values, not only the incoming ones.
        if (persist)
        {
            _persistViewerPlanDetails(
                _viewerAuthPlanName,
                _viewerAuthPlanExpiresSummary,
                _viewerAuthLimitsSummary,
                _viewerAuthPlanExpiresUtc);
        }
    }

    /// <summary>
    /// Clears all plan details on sign-out. It returns early when everything is already clear, so
    /// no notifications fire.
    /// </summary>
    private void ClearViewerPlanDetails()
    {
        if (string.IsNullOrWhiteSpace(_viewerAuthPlanName)
            && string.IsNullOrWhiteSpace(_viewerAuthPlanExpiresSummary)
            && string.IsNullOrWhiteSpace(_viewerAuthLimitsSummary)
            && _viewerAuthPlanExpiresUtc is null)
        {
            return;
        }

        _viewerAuthPlanName = "";
        _viewerAuthPlanExpiresSummary = "";
        _viewerAuthPlanExpiresUtc = null;
        _viewerAuthLimitsSummary = "";
        NotifyAccountPlanChanged();
    }

    /// <summary>
    /// Raises every property derived from the plan fields, plus the expiry tone flags.
    /// </summary>
    private void NotifyAccountPlanChanged()
    {
        OnPropertyChanged(nameof(HasAccountPlan));
        OnPropertyChanged(nameof(AccountPlanName));
        OnPropertyChanged(nameof(AccountPlanExpiryText));
        OnPropertyChanged(nameof(HasAccountPlanExpiry));
        OnPropertyChanged(nameof(AccountStatusTooltip));
        OnPropertyChanged(nameof(IsProPlan));
        NotifyAccountExpiryToneChanged();
    }

    private void NotifyAccountExpiryToneChanged()
    {
        OnPropertyChanged(nameof(AccountExpiryTone));
        OnPropertyChanged(nameof(IsAccountExpiryLong));
        OnPropertyChanged(nameof(IsAccountExpiryMid));
        OnPropertyChanged(nameof(IsAccountExpiryNotice));
        OnPropertyChanged(nameof(IsAccountExpirySoon));
        OnPropertyChanged(nameof(IsAccountExpiryCritical));
        OnPropertyChanged(nameof(IsAccountExpiryExpired));
    }

    public string SelectedShortcutSubtitle => SelectedItem?.Subtitle ?? "";

    /// <summary>
    /// Creation time in local time, formatted with the current culture's short date and time
    /// pattern.
    /// </summary>
    public string SelectedShortcutCreatedLabel =>
        SelectedItem is null
            ? ""
            : $"Создано: {SelectedItem.CreatedUtc.LocalDateTime:g}";

    public ICommand AddShortcutCommand { get; }
    public ICommand SaveShortcutCommand { get; }
    public ICommand RemoveShortcutCommand { get; }
    public ICommand RenameConnectionCommand { get; }
    public ICommand MoveConnectionCommand { get; }
    public ICommand ChangeIconCommand { get; }
    public ICommand CreateDesktopShortcutCommand { get; }
    public ICommand CreateStartMenuShortcutCommand { get; }
    public ICommand CreateOnlineDesktopShortcutCommand { get; }
    public ICommand CreateOnlineStartMenuShortcutCommand { get; }
    public ICommand ConnectCommand { get; }
    public ICommand ConnectOnlineCommand { get; }
    public ICommand PrimaryConnectCommand { get; }
    public ICommand PrimaryOnlineConnectCommand { get; }
    public ICommand DeleteOnlineConnectionCommand { get; }
    public ICommand RenameOnlineConnectionCommand { get; }
    public ICommand ChangeOnlineIconCommand { get; }
    public ICommand MoveOnlineConnectionCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand AddFolderCommand { get; }
    public ICommand RenameFolderCommand { get; }
    public ICommand DeleteFolderCommand { get; }
    public ICommand AddOnlineFolderCommand { get; }
    public ICommand RenameOnlineFolderCommand { get; }
    public ICommand DeleteOnlineFolderCommand { get; }
    public ICommand ToggleFavoriteCommand { get; }
    public ICommand SignInCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand ClearOnlineSearchCommand { get; }
    public ICommand ConnectByLocalSearchCodeCommand { get; }
    public ICommand ConnectByOnlineSearchCodeCommand { get; }
    public ICommand AddByLocalSearchCodeCommand { get; }
    public ICommand AddByOnlineSearchCodeCommand { get; }
    public ICommand NavigateToLocalHiddenSearchCodeCommand { get; }
    public ICommand NavigateToOnlineHiddenSearchCodeCommand { get; }
    public ICommand SignOutCommand { get; }
    public ICommand RefreshOnlineCommand { get; }
    public ICommand RefreshLocalCommand { get; }
    public ICommand SelectOnlineTabCommand { get; }
    public ICommand SelectLocalTabCommand { get; }

    /// <summary>
    /// Owner window for later prompts and message boxes; null is accepted.
    /// </summary>
    public void SetDialogOwner(Window? owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// Single entry point for hydrating the dialog after construction.
    /// Idempotent — repeated calls return the same in-flight task.
    /// </summary>
    public Task InitializeAsync()
    {
        // The ??= keeps the first task, so repeated calls share one initialization, even after it
        // has finished or was cancelled.
        _initialStatusRefreshTask ??= InitializeCoreAsync();
        return _initialStatusRefreshTask;
    }

    /// <summary>
    /// Cancel any in-flight relay-status / refresh work and dispose the lifetime
    /// <see cref="CancellationTokenSource"/>. Idempotent.
    /// </summary>
    public void StopStatusRefresh()
    {
        // With no source there is nothing to cancel. The stored initialization task is not
        // cleared, so a later InitializeAsync call returns it instead of starting again.
        if (_statusRefreshCts is null)
        {
            return;
        }

        // Cancel runs registered callbacks, which may throw; any exception is swallowed so
        // disposal still happens.
        try
        {
            _statusRefreshCts.Cancel();
        }
        catch
        {
            // Cancellation failures are ignored; the source is disposed below.
        }
        finally
        {
            // After this GetDialogLifetimeToken returns CancellationToken.None.
            _statusRefreshCts.Dispose();
            _statusRefreshCts = null;
        }
    }

    /// <summary>
    /// Token for work tied to the dialog. Before initialization and after stop it is None, so such
    /// work then cannot be cancelled.
    /// </summary>
    private CancellationToken GetDialogLifetimeToken() =>
        _statusRefreshCts?.Token ?? CancellationToken.None;

    /// <summary>
    /// Local tab: prompt for a code, normalize it, and add it with the icon picker offered. A
    /// cancelled or blank prompt adds nothing.
    /// </summary>
    private async Task AddShortcutAsync()
    {
        if (IsOnlineTabSelected)
        {
            await AddOnlineShortcutAsync().ConfigureAwait(true);
            return;
        }

        // The null-forgiving operator only quiets the compiler; a null owner is still passed to
        // the prompt.
        var raw = _promptForAccessCode(_owner!);
        var normalized = ViewerConnectionCodeClient.NormalizeAccessCode(raw ?? "");
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        await AddShortcutByCodeAsync(normalized, true).ConfigureAwait(true);
    }

    /// <summary>
    /// Signs in first if needed, then asks for a code with the same prompt as the local path.
    /// </summary>
    private async Task AddOnlineShortcutAsync()
    {
        if (!await _ensureViewerAuthAsync(_owner!).ConfigureAwait(true))
        {
            return;
        }

        // Read again after the sign-in so the account properties and tab rules reflect it before
        // the add.
        SyncViewerAuthState();
        var raw = _promptForAccessCode(_owner!);
        var normalized = ViewerConnectionCodeClient.NormalizeAccessCode(raw ?? "");
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        await AddOnlineShortcutByCodeAsync(normalized).ConfigureAwait(true);
    }

    /// <summary>
    /// A saved code outside the current view connects as that saved item, updating its status. Any
    /// other code connects directly without saving a shortcut.
    /// </summary>
    private async Task ConnectByLocalSearchCodeAsync()
    {
        var accessCode = GetActiveLocalSearchAccessCode();
        if (string.IsNullOrWhiteSpace(accessCode))
        {
            return;
        }

        // The search runs over all saved items, so a code hidden only by the selected folder still
        // counts as saved.
        var hidden = FindLocalConnectionByAccessCode(accessCode);
        if (hidden is not null)
        {
            await ConnectToLocalItemAsync(hidden).ConfigureAwait(true);
            return;
        }

        await ConnectByAccessCodeAsync(accessCode).ConfigureAwait(true);
    }

    private async Task ConnectByOnlineSearchCodeAsync()
    {
        var accessCode = GetActiveOnlineSearchAccessCode();
        if (string.IsNullOrWhiteSpace(accessCode))
        {
            return;
        }

        // An online item with the code is launched as that library item rather than by raw code.
        var hidden = FindOnlineConnectionByAccessCode(accessCode);
        if (hidden is not null)
        {
            await ConnectToOnlineItemAsync(hidden).ConfigureAwait(true);
            return;
        }

        await ConnectByAccessCodeAsync(accessCode).ConfigureAwait(true);
    }

    /// <summary>
    /// Connects to a code that has no saved item: resolve it, warn and stay open when it is
    /// reported offline, otherwise set the result and close. Nothing is stored.
    /// </summary>
    private async Task ConnectByAccessCodeAsync(string normalizedCode)
    {
        // A null result means the resolver did not produce a connection; the dialog stays open
        // without further messages.
        var resolved = await _resolveConnection(_owner, normalizedCode);
        if (resolved is null)
        {
            return;
        }

        // Picks one of four messages depending on whether a display name and a last-seen time are
        // known.
        if (resolved.IsOnline == false)
        {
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

        // The normalized code passed in is returned, not the code from the resolver's reply.
        SelectedAccessCode = normalizedCode;
        CloseRequested?.Invoke(true);
    }

    /// <summary>
    /// Same flow as ConnectCommand, but it first shows the item's folder and selects it, so the
    /// editor, freshly loaded from the item, saves its current values.
    /// </summary>
    private async Task ConnectToLocalItemAsync(ConnectionPickerItem item)
    {
        SelectedFolder = ResolveFolderSelection(item.FolderId);
        SelectedItem = item;

        // Saving here validates the item's own code against duplicates before connecting.
        if (!SaveSelectedShortcut())
        {
            return;
        }

        // SaveSelectedShortcut replaces SelectedItem through a lookup by id, so the item is read
        // again.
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

    /// <summary>
    /// Selects the item and launches it. Its folder is not selected, so it may stay out of the
    /// current view.
    /// </summary>
    private async Task ConnectToOnlineItemAsync(ViewerOnlineConnectionItem item)
    {
        SelectedOnlineItem = item;
        var accessCode = await _launchViewerLibraryItemAsync(_owner, item);
        if (string.IsNullOrWhiteSpace(accessCode))
        {
            return;
        }

        SelectedAccessCode = accessCode;
        CloseRequested?.Invoke(true);
    }

    /// <summary>
    /// Clears the search first so the folder change does not leave the item filtered out; the code
    /// is read before the search is cleared.
    /// </summary>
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

        // Clearing the search refilters and may change the selection, which the next two steps
        // then override.
        SearchText = "";
        SelectedFolder = ResolveFolderSelection(item.FolderId);
        SelectedItem = item;
    }

    /// <summary>
    /// Online counterpart: clear the online search, select the item's folder, then the item.
    /// </summary>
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

        // Clearing first matters because the hidden-code state disappears once the search text is
        // gone.
        OnlineSearchText = "";
        SelectedOnlineFolder = ResolveOnlineFolderSelection(item.FolderId);
        SelectedOnlineItem = item;
    }

    /// <summary>
    /// Searches all saved items, not only visible ones, comparing codes ignoring case.
    /// </summary>
    private ConnectionPickerItem? FindLocalConnectionByAccessCode(string accessCode)
        => Items.FirstOrDefault(item => string.Equals(
            item.AccessCode,
            accessCode,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Online items without an access code never match.
    /// </summary>
    private ViewerOnlineConnectionItem? FindOnlineConnectionByAccessCode(string accessCode)
        => OnlineItems.FirstOrDefault(item =>
            !string.IsNullOrWhiteSpace(item.AccessCode) &&
            string.Equals(item.AccessCode, accessCode, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A code that is already saved is not added twice; the dialog navigates to the saved item
    /// instead. Otherwise the code is resolved, and a null result cancels the add.
    /// </summary>
    private async Task AddShortcutByCodeAsync(
        string normalizedCode,
        bool offerIconPicker = true)
    {
        if (string.IsNullOrWhiteSpace(normalizedCode))
        {
            return;
        }

        // NavigateToHiddenLocalSearchCode reads the code from the search text, so from the add
        // prompt it only moves when the search text holds the same code.
        if (FindLocalConnectionByAccessCode(normalizedCode) is not null)
        {
            NavigateToHiddenLocalSearchCode();
            return;
        }

        // The resolver supplies the name, access code, poll token, launch mode, online state and
        // last-seen time stored on the new item.
        var resolved = await _resolveConnection(_owner, normalizedCode);
        if (resolved is null)
        {
            return;
        }

        // The new item lands in the selected stored folder, or has no folder when a virtual node
        // such as all connections or favorites is selected.
        var targetFolderId = SelectedFolder?.StoredFolderId;
        // The id is a GUID in its 32-hex-digit form; the first shortcut in an empty list becomes
        // the default.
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

        // Mirrored into preferences here; PersistPreferences also derives the default from the
        // IsDefault flags.
        if (item.IsDefault)
        {
            _preferences.DefaultConnectionShortcutId = item.Id;
        }

        // Inserted at the top so the new item leads the list.
        Items.Insert(0, item);
        PersistPreferences();
        RebuildFolders();
        // RebuildFolders runs first so the new counts and nodes exist; selecting the folder and
        // then the item makes it visible and loads it into the editor.
        SelectedFolder = ResolveFolderSelection(targetFolderId);
        SelectedItem = item;

        // The picker saves the new icon right away if the user confirms a change.
        if (offerIconPicker)
        {
            ChangeConnectionIcon(item);
        }
    }

    /// <summary>
    /// Adds a code to the online library: signs in if needed, navigates instead when the library
    /// already has the code, resolves the code, creates the saved connection on the server in the
    /// selected writable folder, then reloads and selects it.
    /// </summary>
    private async Task AddOnlineShortcutByCodeAsync(string normalizedCode)
    {
        if (string.IsNullOrWhiteSpace(normalizedCode))
        {
            return;
        }

        if (!await _ensureViewerAuthAsync(_owner))
        {
            return;
        }

        SyncViewerAuthState();

        // Duplicates are found against the library as currently loaded, comparing codes ignoring
        // case.
        if (FindOnlineConnectionByAccessCode(normalizedCode) is not null)
        {
            NavigateToHiddenOnlineSearchCode();
            return;
        }

        // The code is checked with the same resolver as local adds before the server is asked to
        // save it; a null result stops here.
        var resolved = await _resolveConnection(_owner, normalizedCode);
        if (resolved is null)
        {
            return;
        }

        // An empty string stands for the library root when the selected node is virtual or
        // read-only.
        var targetManageableFolderId = GetSelectedOnlineManageableFolderId();
        // When the resolver gave no name, a generic name built from the code is sent.
        var response = await _createViewerLibrarySavedConnectionAsync(
            normalizedCode,
            resolved.DisplayName?.Trim() ?? $"Подключение {normalizedCode}",
            targetManageableFolderId,
            GetDialogLifetimeToken());
        // An auth error re-reads the sign-in state before the warning; other errors show only the
        // mapped message.
        if (!response.Ok)
        {
            if (string.Equals(response.ErrorCode, "viewer_auth_invalid", StringComparison.OrdinalIgnoreCase))
            {
                SyncViewerAuthState();
            }

            _dialogs.ShowWarning(_owner, MapViewerLibraryMutationErrorMessage(response), "ZenroTec Viewer");
            return;
        }

        // Forced reload so the new item exists in OnlineItems before it is selected by the id from
        // the reply.
        await RefreshOnlineItemsAsync(CancellationToken.None, force: true);
        SelectedOnlineFolder = ResolveOnlineFolderSelection(response.FolderId);
        SelectedOnlineItem = OnlineItems.FirstOrDefault(item =>
            string.Equals(item.OnlineItemId, response.OnlineItemId, StringComparison.OrdinalIgnoreCase));
        EnsureOnlineSelection();
    }

    /// <summary>
    /// Creates the lifetime source if none exists, checks statuses once with the checking state
    /// shown, then starts the timer loop. Cancellation through this source ends quietly; any other
    /// exception surfaces through InitializeAsync's task.
    /// </summary>
    private async Task InitializeCoreAsync()
    {
        // Kept in a local so the catch filter tests this source even if StopStatusRefresh clears
        // the field meanwhile.
        _statusRefreshCts ??= new CancellationTokenSource();
        var statusRefreshCts = _statusRefreshCts;

        try
        {
            SyncViewerAuthState();
            // The first pass is automatic, so the policy may skip it; the loop below starts either
            // way.
            await RefreshStatusesAsync(statusRefreshCts.Token, showCheckingState: true, manual: false);
            // The loop task is stored but not awaited; it runs until the token is cancelled.
            _backgroundStatusRefreshTask ??= RunStatusRefreshLoopAsync(statusRefreshCts.Token);
        }
        catch (OperationCanceledException) when (statusRefreshCts.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Every StatusRefreshInterval, one minute, runs an automatic status pass without the checking
    /// state. Cancellation interrupts both the wait and the pass and ends the loop quietly.
    /// </summary>
    private async Task RunStatusRefreshLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The timer is disposed when the loop ends, so no tick outlives cancellation.
            using var timer = new PeriodicTimer(StatusRefreshInterval);
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                await RefreshStatusesAsync(cancellationToken, showCheckingState: false, manual: false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// One status pass: pick a batch, mark still-unknown items as checking when asked, resolve them
    /// together, apply results and tokens, persist if a stored field changed, then let the online
    /// list refresh without force.
    /// </summary>
    private async Task RefreshStatusesAsync(CancellationToken cancellationToken, bool showCheckingState, bool manual)
    {
        // Automatic passes defer to the policy; manual ones always go on to the gate.
        if (!manual && !_statusPolicy.CanRunAutomaticRefresh)
        {
            return;
        }

        // Zero timeout: if another pass holds the gate this one returns at once. An already
        // cancelled token makes WaitAsync throw instead.
        if (!await _statusRefreshGate.WaitAsync(0, cancellationToken))
        {
            return;
        }

        try
        {
            SyncViewerAuthState();

            // A snapshot, so changes to Items during the awaits below do not disturb the batch.
            var itemsSnapshot = Items.ToArray();
            // The coordinator chooses which items to check in this pass; items outside the batch
            // keep their current status.
            var refreshSnapshot = ConnectionPickerStatusCoordinator.SelectRefreshBatch(
                itemsSnapshot,
                ref _publicStatusBootstrapCursor);
            // Only items with no known status show the checking state; items with a known status
            // keep showing it while checked.
            foreach (var item in refreshSnapshot)
            {
                if (showCheckingState && item.IsOnline is null)
                {
                    item.IsStatusRefreshing = true;
                }
            }

            // Results are read by index, one per batch item in the same order.
            var results = await ConnectionPickerStatusCoordinator.ResolveAsync(
                refreshSnapshot,
                _resolveConnectionSilently,
                cancellationToken);
            var storeChanged = false;
            for (var index = 0; index < refreshSnapshot.Count; index++)
            {
                // Checked before each item, so a cancelled pass stops applying results part way;
                // the finally block still clears the flags and releases the gate.
                cancellationToken.ThrowIfCancellationRequested();
                var item = refreshSnapshot[index];
                var result = results[index];

                item.IsStatusRefreshing = false;
                // A token the result says to clear is emptied; otherwise a non-blank new token
                // replaces a different one. Either change marks the store as changed.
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
                    // Success applies the resolved state and lets the policy record the id as
                    // good.
                    case ConnectionPickerStatusResultKind.Success when result.Connection is not null:
                        storeChanged |= ApplyResolvedConnection(item, result.Connection);
                        _statusPolicy.RecordSuccess(item.Id);
                        break;
                    // Invalid always clears the status to unknown; the policy call's return value
                    // is not used here.
                    case ConnectionPickerStatusResultKind.Invalid:
                        storeChanged |= ApplyUnknownStatus(item);
                        _statusPolicy.ShouldPreserveStatus(item.Id, result.Kind);
                        break;
                    // Rate limiting keeps the last status when the policy says so, and clears it
                    // otherwise.
                    case ConnectionPickerStatusResultKind.RateLimited:
                        if (_statusPolicy.ShouldPreserveStatus(item.Id, result.Kind))
                        {
                            break;
                        }

                        storeChanged |= ApplyUnknownStatus(item);
                        break;
                    // Any other result, including Success without a connection, follows the same
                    // policy check.
                    default:
                        if (!_statusPolicy.ShouldPreserveStatus(item.Id, result.Kind))
                        {
                            storeChanged |= ApplyUnknownStatus(item);
                        }

                        break;
                }
            }

            // Preferences are written only when a stored field changed; command states and the
            // subtitle refresh either way.
            if (storeChanged) PersistPreferences();
            UpdateConnectAvailability();
            OnPropertyChanged(nameof(SelectedShortcutSubtitle));
            // Runs inside the gate on the same token, so cancelling the dialog cancels the library
            // load too.
            await RefreshOnlineItemsAsync(cancellationToken, force: false);
        }
        finally
        {
            // Clears the flag on every item, not just the batch, so an interrupted pass leaves no
            // item shown as checking.
            foreach (var item in Items)
            {
                item.IsStatusRefreshing = false;
            }

            _statusRefreshGate.Release();
        }
    }

    /// <summary>
    /// Loads the online library. Signed out, it clears the list. Without force it loads only when
    /// the Online tab is selected and the last load is at least 20 seconds old. Replies are ignored
    /// if the auth generation changed meanwhile; cancellation is rethrown and other exceptions set
    /// an error message.
    /// </summary>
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

        // Forced loads skip both the tab check and the age check.
        if (!force)
        {
            if (!IsOnlineTabSelected)
            {
                return;
            }

            // Example: with a load 12 seconds ago a non-forced call returns here; at 25 seconds it
            // loads.
            if (_lastOnlineRefreshUtc is { } lastRefreshUtc &&
                DateTimeOffset.UtcNow - lastRefreshUtc < OnlineStatusRefreshInterval)
            {
                return;
            }
        }

        // The loading indicator shows only when the list is empty, so reloading a filled list
        // keeps its items on screen.
        var showLoadingIndicator = OnlineItems.Count == 0;
        if (showLoadingIndicator)
        {
            IsOnlineLoading = true;
            OnlineStatusMessage = "Загружаем облачные подключения...";
        }

        // Captured before the request and compared after it to drop replies from an earlier
        // sign-in.
        var authGeneration = _onlineAuthGeneration;

        try
        {
            var response = await _listViewerLibraryAsync(cancellationToken);
            // State is read again after the await; if it bumped the generation, the check below
            // drops the reply.
            SyncViewerAuthState();
            if (!IsCurrentOnlineAuthGeneration(authGeneration))
            {
                return;
            }

            // Signed out after the request: the list, workspaces and switcher are all cleared.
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

            // Auth errors clear the list as if signed out. Other errors keep the current items and
            // show the server message or a generic one; the timestamp stays unchanged, so the next
            // non-forced refresh tries again.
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

            // Reconciles the existing collection in place so item objects and the selection
            // survive the reload.
            ReplaceOnlineItems(response.Items, response.Folders);
            OnlineWorkspaces.Clear();
            foreach (var workspace in response.Workspaces)
            {
                OnlineWorkspaces.Add(workspace);
            }
            // The switcher shows with two or more workspaces; the selected workspace is the one
            // marked selected, else the first.
            HasWorkspaceSwitcher = OnlineWorkspaces.Count > 1;
            SelectedWorkspace = OnlineWorkspaces.FirstOrDefault(workspace => workspace.IsSelected)
                                ?? OnlineWorkspaces.FirstOrDefault();
            // Plan details from the reply are merged and persisted, with the reply's expiry time
            // taken as given, null included.
            ApplyViewerPlanDetails(
                response.PlanName,
                response.PlanExpiresSummary,
                response.LimitsSummary,
                response.PlanExpiresUtc,
                true,
                true);
            // An empty library gets its own message; otherwise the message is cleared.
            OnlineStatusMessage = OnlineItems.Count == 0 ? "Облачных подключений пока нет." : "";
            _lastOnlineRefreshUtc = DateTimeOffset.UtcNow;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not turned into an error message; it propagates to the caller.
            throw;
        }
        catch
        {
            // A failure after the auth context changed is ignored, leaving the message of the
            // newer state.
            if (!IsCurrentOnlineAuthGeneration(authGeneration))
            {
                return;
            }

            OnlineStatusMessage = "Не удалось загрузить облачные подключения.";
        }
        finally
        {
            // Only the call that turned the indicator on turns it off, and only while the
            // generation is unchanged.
            if (showLoadingIndicator && IsCurrentOnlineAuthGeneration(authGeneration))
            {
                IsOnlineLoading = false;
            }
        }
    }

    /// <summary>
    /// Writes the editor into SelectedItem. It fails with a warning when the code is blank after
    /// normalizing or equals another item's code ignoring case. On success it moves the default
    /// flag, persists, rebuilds folders and selects the item again, returning whether it saved.
    /// </summary>
    private bool SaveSelectedShortcut()
    {
        if (SelectedItem is null)
        {
            return false;
        }

        // Normalized again even though the setter already normalizes, so a blank result is caught
        // here.
        var normalizedCode = ViewerConnectionCodeClient.NormalizeAccessCode(EditorAccessCode);
        if (string.IsNullOrWhiteSpace(normalizedCode))
        {
            _dialogs.ShowWarning(_owner, "Введите код подключения из цифр.", "ZenroTec Viewer");
            return false;
        }

        // The selected item itself is excluded, so saving an unchanged code is not a duplicate.
        var duplicated = Items.FirstOrDefault(item =>
            !ReferenceEquals(item, SelectedItem) &&
            string.Equals(item.AccessCode, normalizedCode, StringComparison.OrdinalIgnoreCase));
        if (duplicated is not null)
        {
            _dialogs.ShowWarning(_owner, "Ярлык с таким кодом уже есть.", "ZenroTec Viewer");
            return false;
        }

        // A blank name is handled by NormalizeName, which also receives the code.
        SelectedItem.Name = ConnectionPickerItem.NormalizeName(EditorName, normalizedCode);
        SelectedItem.AccessCode = normalizedCode;
        SelectedItem.FolderId = EditorFolder?.StoredFolderId;
        // At most one default: all flags are cleared, then the selected item gets it if the editor
        // says so or if it is the only item.
        foreach (var item in Items)
        {
            item.IsDefault = false;
        }

        SelectedItem.IsDefault = EditorIsDefault || Items.Count == 1;
        // PersistPreferences rewrites these two fields from the IsDefault flags right after.
        _preferences.DefaultConnectionShortcutId = SelectedItem.IsDefault ? SelectedItem.Id : null;
        _preferences.DefaultAccessCode = SelectedItem.IsDefault ? SelectedItem.AccessCode : null;

        PersistPreferences();
        RebuildFolders();
        SelectedFolder = ResolveFolderSelection(SelectedItem.FolderId);
        // RebuildFolders and the folder change may reset SelectedItem, so it is looked up again by
        // id.
        SelectedItem = Items.FirstOrDefault(item => item.Id == SelectedItem.Id);
        return true;
    }

    /// <summary>
    /// Asks for confirmation, then removes the item. When exactly one item remains, that one
    /// becomes default. The view then shows the removed item's folder and selects its first visible
    /// item, or none.
    /// </summary>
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
        // Folder id is kept before removal so the view can return to the same folder.
        Items.Remove(item);

        if (string.Equals(_preferences.DefaultConnectionShortcutId, removedId, StringComparison.OrdinalIgnoreCase))
        {
            _preferences.DefaultConnectionShortcutId = null;
        }

        // With one item left it becomes default; with several left and the removed one default,
        // none is default.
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

        // PersistPreferences rewrites the default fields from the IsDefault flags, so the
        // remaining item's flag decides.
        PersistPreferences();
        RebuildFolders();
        SelectedFolder = ResolveFolderSelection(removedFolderId);
        // The first visible item in the restored folder, or null when that folder is now empty.
        SelectedItem = FilteredItems.Cast<ConnectionPickerItem>().FirstOrDefault();
    }

    /// <summary>
    /// Renames in place; a blank or cancelled prompt changes nothing. Folders need no rebuild
    /// because only the name changed.
    /// </summary>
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

        // A name that normalizes to blank is handled by NormalizeName with the item's code.
        item.Name = ConnectionPickerItem.NormalizeName(renamed, item.AccessCode);
        PersistPreferences();
        RefreshFilteredItems();
    }

    /// <summary>
    /// Builds a Windows shortcut request for a saved item, identified by its local id.
    /// </summary>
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

    /// <summary>
    /// Online shortcuts refer to the library item id instead of a local id.
    /// </summary>
    private async Task CreateOnlineDesktopShortcutAsync(ViewerOnlineConnectionItem? item, ViewerDesktopShortcutLocation location)
    {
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

    /// <summary>
    /// The wait cursor is restored by disposing the scope, including when CreateAsync throws.
    /// </summary>
    private async Task CreateDesktopShortcutCoreAsync(ViewerDesktopShortcutRequest request)
    {
        using var waitScope = BeginShortcutCreationWaitScope();
        var result = await ViewerDesktopShortcutService.CreateAsync(request);
        ShowDesktopShortcutResult(result);
    }

    /// <summary>
    /// The current override is saved so whatever cursor was in force before comes back afterwards.
    /// </summary>
    private static IDisposable BeginShortcutCreationWaitScope()
    {
        var previousCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        return new ShortcutCreationWaitScope(previousCursor);
    }

    /// <summary>
    /// Shows the created path on success, or the service's error text with a generic fallback.
    /// </summary>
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

    /// <summary>
    /// Opens the icon picker modally for a saved item. The current icon falls back to one derived
    /// from the launch mode. Only confirmed and changed values are written, then saved.
    /// </summary>
    private void ChangeConnectionIcon(ConnectionPickerItem? item)
    {
        if (item is null)
        {
            return;
        }

        // When the item has no icon id, the resolved id is what the picker starts with and what a
        // choice is compared against.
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
        // A null choice from the picker counts as no change for that part.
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

        // Saving also refilters, which refreshes the visible list and the recent chips.
        PersistPreferences();
        RefreshFilteredItems();
    }

    /// <summary>
    /// Flips the favorite flag, regroups the item's folder so favorites come first, saves and
    /// rebuilds the tree. When the favorites node was selected and the item left it, the view stays
    /// on that node if it still exists, else moves to the item's folder.
    /// </summary>
    private void ToggleFavorite(ConnectionPickerItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Read before RebuildFolders, which drops the favorites node when its last item is
        // removed.
        var isFavoritesSelected = string.Equals(
            SelectedFolder?.Id,
            FavoritesId,
            StringComparison.OrdinalIgnoreCase);
        var previousFolderId = item.FolderId;
        item.IsFavorite = !item.IsFavorite;
        // Regrouping reorders only items in the item's own folder; other folders keep their order.
        NormalizeFavoriteGrouping(previousFolderId);
        PersistPreferences();
        RebuildFolders();

        // Removing the last favorite leaves no favorites node, so the fallback folder is used.
        if (isFavoritesSelected && !item.IsFavorite)
        {
            SelectedFolder = ResolveFolderSelectionByNodeId(FavoritesId) ?? ResolveFolderSelection(item.FolderId);
        }

        EnsureSelection();
    }

    /// <summary>
    /// Optimistic toggle: the item and tree change first, then the server is asked; on failure the
    /// flag is restored and a warning shown. Read-only items and items without a saved connection
    /// id are refused before any change.
    /// </summary>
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
        // The target is computed once so the request and the rollback agree on it.
        var targetIsFavorite = !item.IsFavorite;
        // Token taken once, so the request uses the dialog lifetime as it stood when the toggle
        // began.
        var cancellationToken = GetDialogLifetimeToken();
        // Changed before the request, so the list shows the new state while it is in flight.
        item.IsFavorite = targetIsFavorite;
        RebuildOnlineFolders(SelectedOnlineFolder?.Id);
        FilteredOnlineItems.Refresh();
        OnPropertyChanged(nameof(FilteredOnlineItemCount));

        // Leaving the favorites view keeps the unfavorited item visible in its own folder.
        if (isFavoritesSelected && !targetIsFavorite)
        {
            SelectedOnlineFolder = ResolveOnlineFolderSelection(item.FolderId);
        }

        EnsureOnlineSelection();
        // The owner is passed because this delegate takes a window, unlike the other library
        // mutations.
        var response = await _setViewerLibraryFavoriteAsync(_owner, item.OnlineItemId, targetIsFavorite, cancellationToken);
        if (!response.Ok)
        {
            // Rollback repeats the same rebuild steps so tree, count and selection return to the
            // previous flag.
            item.IsFavorite = !targetIsFavorite;
            RebuildOnlineFolders(SelectedOnlineFolder?.Id);
            FilteredOnlineItems.Refresh();
            OnPropertyChanged(nameof(FilteredOnlineItemCount));
            EnsureOnlineSelection();
            _dialogs.ShowWarning(_owner, MapViewerLibraryMutationErrorMessage(response), "ZenroTec Viewer");
            return;
        }

        // Keeps the current selection when the item is no longer found.
        SelectedOnlineItem = OnlineItems.FirstOrDefault(candidate =>
            string.Equals(candidate.OnlineItemId, item.OnlineItemId, StringComparison.OrdinalIgnoreCase)) ?? SelectedOnlineItem;
    }

    /// <summary>
    /// Workspace choices from the last library reply.
    /// </summary>
    public ObservableCollection<Protocol.ViewerWorkspaceOptionDto> OnlineWorkspaces { get; }
    public Protocol.ViewerWorkspaceOptionDto? SelectedWorkspace
    {
        get => _selectedWorkspace;
        set => SetField(ref _selectedWorkspace, value);
    }

    public bool HasWorkspaceSwitcher { get => _hasWorkspaceSwitcher; private set => SetField(ref _hasWorkspaceSwitcher, value); }

    /// <summary>
    /// Switches the workspace on the server and reloads. Null, signed-out or already-selected
    /// workspaces do nothing, and the request is not tied to the dialog lifetime.
    /// </summary>
    public async Task SelectWorkspaceAsync(Protocol.ViewerWorkspaceOptionDto? workspace)
    {
        if (workspace is null || !IsViewerAuthenticated || workspace.IsSelected)
        {
            return;
        }
        // The workspace is chosen by its owner user id.
        var response = await _selectViewerWorkspaceAsync(workspace.OwnerUserId, CancellationToken.None).ConfigureAwait(true);
        if (!response.Ok)
        {
            _dialogs.ShowWarning(_owner, string.IsNullOrWhiteSpace(response.Message) ? "Не удалось переключить окружение." : response.Message, "ZenroTec Viewer");
            return;
        }
        // Forced reload so the list shows the newly selected workspace's items.
        await RefreshOnlineItemsAsync(CancellationToken.None, true).ConfigureAwait(true);
    }

    /// <summary>
    /// Creates a local folder under the given stored folder, or at the root for virtual nodes.
    /// Checks run in order: depth limit, name prompt, then a duplicate name among siblings ignoring
    /// case.
    /// </summary>
    private void AddFolder(ConnectionPickerFolderItem? parentFolder)
    {
        var parentStoredFolderId = parentFolder?.IsStoredFolder == true
            ? parentFolder.StoredFolderId
            : null;
        // Example: a stored parent at Depth 10 is refused; Depth 9 is accepted.
        if (parentFolder is { IsStoredFolder: true } &&
            parentFolder.Depth >= MaxFolderDepth)
        {
            _dialogs.ShowWarning(
                _owner,
                "Можно создавать подпапки не более 10 уровней вглубь.",
                "ZenroTec Viewer");
            return;
        }

        // A cancelled or blank prompt ends the add.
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

        // Siblings are compared through FolderIdsEqual, so root folders with null or empty
        // ParentId count as one group.
        if ((_preferences.ConnectionFolders ?? [])
            .Any(folder => FolderIdsEqual(folder.ParentId, parentStoredFolderId) &&
                           string.Equals(folder.Name, normalizedName, StringComparison.OrdinalIgnoreCase)))
        {
            _dialogs.ShowWarning(_owner, "Папка с таким именем уже существует.", "ZenroTec Viewer");
            return;
        }

        // New folder ids use the same 32-hex-digit GUID form as shortcuts.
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
        // Found by stored id after the rebuild, since node ids carry a prefix.
        SelectedFolder = FindFolderNodeByStoredFolderId(folderId);
    }

    /// <summary>
    /// Renames a stored folder after checking that no other folder under the same parent already
    /// has the name, ignoring case.
    /// </summary>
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

        // The parent is looked up from preferences for the folder being renamed. The folder's own
        // id is excluded, so a rename that only changes letter case passes.
        if ((_preferences.ConnectionFolders ?? [])
            .Any(existing => !string.Equals(existing.Id, folder.StoredFolderId, StringComparison.OrdinalIgnoreCase) &&
                             FolderIdsEqual(existing.ParentId, (_preferences.ConnectionFolders ?? []).FirstOrDefault(candidate =>
                                 string.Equals(candidate.Id, folder.StoredFolderId, StringComparison.OrdinalIgnoreCase))?.ParentId) &&
                             string.Equals(existing.Name, normalizedName, StringComparison.OrdinalIgnoreCase)))
        {
            _dialogs.ShowWarning(_owner, "Папка с таким именем уже существует.", "ZenroTec Viewer");
            return;
        }

        // If the folder is gone from preferences nothing happens.
        var target = (_preferences.ConnectionFolders ?? [])
            .FirstOrDefault(existing => string.Equals(existing.Id, folder.StoredFolderId, StringComparison.OrdinalIgnoreCase));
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

    /// <summary>
    /// Deletes a stored folder and all its subfolders. Items in that branch keep their place in
    /// Items but lose their folder, and the view returns to all connections.
    /// </summary>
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

        // Branch ids include the folder itself and every descendant found through ParentId links.
        var deletedFolderIds = GetFolderBranchIds(folder.StoredFolderId);
        _preferences.ConnectionFolders.RemoveAll(existing => deletedFolderIds.Contains(existing.Id));
        // Items are kept and moved to no folder rather than deleted with the branch.
        foreach (var item in Items.Where(item => !string.IsNullOrWhiteSpace(item.FolderId) && deletedFolderIds.Contains(item.FolderId!)))
        {
            item.FolderId = null;
        }

        PersistPreferences();
        RebuildFolders();
        // A null id resolves to the all-connections node.
        SelectedFolder = ResolveFolderSelection(null);
    }

    /// <summary>
    /// Creates an online folder under the selected writable folder, or at the root for the all or
    /// ungrouped nodes; virtual or read-only parents are refused.
    /// </summary>
    private async Task AddOnlineFolderAsync(ViewerOnlineFolderItem? parentFolder)
    {
        if (!IsViewerAuthenticated)
        {
            return;
        }

        // A refused parent is reported before the name prompt opens.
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

        var cancellationToken = GetDialogLifetimeToken();
        // An empty parent id stands for the root.
        var response = await _createViewerLibraryFolderAsync(parentFolderId, folderName, cancellationToken).ConfigureAwait(true);
        if (!response.Ok)
        {
            // An auth error signs out before the state is read, so the dialog then shows the
            // signed-out state.
            if (string.Equals(response.ErrorCode, "viewer_auth_invalid", StringComparison.OrdinalIgnoreCase))
            {
                await _signOutViewerAuthAsync().ConfigureAwait(true);
            }

            SyncViewerAuthState();
            _dialogs.ShowWarning(_owner, MapViewerLibraryMutationErrorMessage(response), "ZenroTec Viewer");
            return;
        }

        // Forced reload, then the new folder is selected by the id in the reply, or all
        // connections if it is not found.
        await RefreshOnlineItemsAsync(cancellationToken, force: true).ConfigureAwait(true);
        SelectedOnlineFolder = ResolveOnlineFolderSelection(response.FolderId);
    }

    /// <summary>
    /// Renames a real, writable online folder on the server and reselects it by id after the
    /// reload.
    /// </summary>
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

        // The id is kept so the folder can be reselected after the reload replaces the tree nodes.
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

    /// <summary>
    /// Deletes a real, writable online folder after confirmation, then reloads and shows all
    /// connections.
    /// </summary>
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
        // The deleted folder no longer exists, so the view goes to all connections.
        SelectedOnlineFolder = ResolveOnlineFolderSelection(OnlineAllFoldersId);
    }

    /// <summary>
    /// Renames an online item on the server with the trimmed name, then reloads and reselects it by
    /// item id, falling back to an item with the same agent id.
    /// </summary>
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
        if (string.IsNullOrWhiteSpace(nextName))
        {
            return;
        }

        var cancellationToken = GetDialogLifetimeToken();
        // Only the trimmed text is sent; a blank prompt was rejected above.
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
        SelectedOnlineItem = OnlineItems.FirstOrDefault(existing => string.Equals(existing.OnlineItemId, item.OnlineItemId, StringComparison.OrdinalIgnoreCase))
                             ?? OnlineItems.FirstOrDefault(existing => string.Equals(existing.AgentId, item.AgentId, StringComparison.OrdinalIgnoreCase));
        EnsureOnlineSelection();
    }

    /// <summary>
    /// Opens the icon picker for an online item and sends the choice to the server. The item is
    /// updated locally only after success, without a reload.
    /// </summary>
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
        // No icon chosen means nothing is sent.
        if (newIconId is null)
        {
            return;
        }
        // Unchanged icon and color skip the request.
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

        // Local copy updated only after the server accepted the change.
        item.IconId = newIconId;
        item.IconColorId = newColorId;
    }

    /// <summary>
    /// Starting name for the rename prompt. For kinds starting with bound_, one known mode suffix
    /// is cut from the display name; for example a name ending in the RDP suffix loses it. Other
    /// kinds get the display name unchanged.
    /// </summary>
    private static string GetOnlineRenamePromptName(ViewerOnlineConnectionItem item)
    {
        var displayName = item.DisplayName ?? string.Empty;
        // The kind prefix test ignores case, while the suffix tests below are exact.
        if (!item.Kind.StartsWith("bound_", StringComparison.OrdinalIgnoreCase))
        {
            return displayName;
        }

        const string screenSuffix = " · Экран";
        const string rdpSuffix = " · RDP";
        const string terminalSuffix = " · Терминал";

        // Only the first matching suffix is removed, and only one.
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

    /// <summary>
    /// Deletes an online item after confirmation; the reload drops it from OnlineItems and the
    /// selection moves to a visible item.
    /// </summary>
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

        // The deleted item may still be selected until the reload reconciles the list, so
        // selection is checked again.
        await RefreshOnlineItemsAsync(cancellationToken, force: true).ConfigureAwait(true);
        EnsureOnlineSelection();
    }

    /// <summary>
    /// Initial pick: the default item, else the most recently used, with creation time standing in
    /// for items never used. Its folder is selected first so it is visible. An empty list selects
    /// the all node and no item.
    /// </summary>
    private void SelectInitialFolderAndItem()
    {
        if (Items.Count == 0)
        {
            SelectedFolder = Folders.FirstOrDefault(folder => folder.IsAllFolder);
            SelectedItem = null;
            return;
        }

        // Example: items last used yesterday and never used but created today: the one created
        // today sorts first.
        var preferredItem = Items.FirstOrDefault(item => item.IsDefault)
            ?? Items.OrderByDescending(item => item.LastUsedUtc ?? item.CreatedUtc).FirstOrDefault();

        SelectedFolder = ResolveFolderSelection(preferredItem?.FolderId);

        SelectedItem = preferredItem ?? Items[0];
    }

    /// <summary>
    /// Copies SelectedItem into the editor fields, or clears them when nothing is selected;
    /// per-field notices are held back and one is raised at the end.
    /// </summary>
    private void LoadEditorFromSelection()
    {
        // Set before any field changes; the finally block resets it even if a setter throws.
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
            // One combined notice after all fields are loaded.
            _isLoadingEditor = false;
            RaiseEditorStateChanged();
        }
    }

    /// <summary>
    /// Rebuilds folder data from preferences: invalid entries dropped, duplicates and broken
    /// parents fixed, the cleaned list written back. Then each item's folder path, the editor
    /// options and the tree are recreated and selections restored by id.
    /// </summary>
    private void RebuildFolders()
    {
        // Folders with a blank id or name are dropped here and not written back.
        var storedFolders = (_preferences.ConnectionFolders ?? [])
            .Where(folder => !string.IsNullOrWhiteSpace(folder.Id) && !string.IsNullOrWhiteSpace(folder.Name))
            .ToList();
        // Cleans and sorts the list in place before it replaces the stored one.
        NormalizeStoredFolders(storedFolders);
        _preferences.ConnectionFolders = storedFolders;
        // Ids are kept rather than nodes, because Clear below discards the old node objects.
        var selectedFolderId = SelectedFolder?.Id;
        var editorFolderId = EditorFolder?.StoredFolderId;
        FolderOptions.Clear();
        FolderOptions.Add(CreateAllFolderOption("Без папки"));
        Folders.Clear();

        // Items whose folder id names no stored folder show the no-folder label.
        var folderPathMap = BuildFolderPathMap(storedFolders);
        foreach (var item in Items)
        {
            item.FolderName = !string.IsNullOrWhiteSpace(item.FolderId) && folderPathMap.TryGetValue(item.FolderId, out var folderName)
                ? folderName
                : "Без папки";
        }

        // Options list flat paths such as Parent / Child, each counting items in the whole branch.
        foreach (var folder in EnumerateFoldersForOptions(storedFolders))
        {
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

        // The tree is pruned by FolderSearchText before it is shown.
        var folderTree = BuildFolderTree(storedFolders);
        ApplyFolderSearch(folderTree, FolderSearchText);
        foreach (var folder in folderTree)
        {
            Folders.Add(folder);
        }

        // Falls back to the all node when the old node was pruned or deleted.
        SelectedFolder = ResolveFolderSelectionByNodeId(selectedFolderId)
                         ?? ResolveFolderSelection(null);
        // The SelectedFolder setter may already have replaced SelectedItem, so the current one is
        // looked up by id.
        if (SelectedItem is not null)
        {
            SelectedItem = Items.FirstOrDefault(item => item.Id == SelectedItem.Id);
        }
        EditorFolder = ResolveFolderOption(editorFolderId);
    }

    /// <summary>
    /// Writes Items back to preferences and saves. Folder ids that name no stored folder are
    /// cleared in the saved copies, and the default fields are recomputed from the IsDefault flags,
    /// the first flagged item winning. Then the list is refiltered.
    /// </summary>
    private void PersistPreferences()
    {
        // Order in Items is the saved order, so drag reorders are stored by this call.
        _preferences.SavedConnections = Items.Select(item => item.ToPreference()).ToList();
        // Folder ids compared ignoring case, as everywhere else.
        var folderIds = new HashSet<string>(
            _preferences.ConnectionFolders
                .Where(folder => !string.IsNullOrWhiteSpace(folder.Id))
                .Select(folder => folder.Id),
            StringComparer.OrdinalIgnoreCase);
        foreach (var item in _preferences.SavedConnections)
        {
            if (!string.IsNullOrWhiteSpace(item.FolderId) && !folderIds.Contains(item.FolderId))
            {
                // Only the saved copy changes; the live item keeps its folder id.
                item.FolderId = null;
            }
        }

        // With no flagged item both default fields become null.
        var defaultItem = Items.FirstOrDefault(item => item.IsDefault);

        _preferences.DefaultConnectionShortcutId = defaultItem?.Id;
        _preferences.DefaultAccessCode = defaultItem?.AccessCode;

        // Saved before refiltering, so a filter change never runs ahead of stored data.
        _savePreferences(_preferences);
        RefreshFilteredItems();
    }

    /// <summary>
    /// Only a stored value equal to Online, ignoring case, starts on the Online tab.
    /// </summary>
    private ConnectionPickerTab GetInitialSelectedTab()
    {
        return string.Equals(_preferences.PreferredConnectionPickerTab, ConnectionPickerTab.Online.ToString(), StringComparison.OrdinalIgnoreCase)
            ? ConnectionPickerTab.Online
            : ConnectionPickerTab.Local;
    }

    /// <summary>
    /// Saves the tab only when asked and only on a real change; the two tab flags are raised here.
    /// </summary>
    private void SetSelectedTab(ConnectionPickerTab value, bool persistPreference)
    {
        if (!SetField(ref _selectedTab, value))
        {
            return;
        }

        // Saving writes the whole preferences object, not only the tab field.
        if (persistPreference)
        {
            _preferences.PreferredConnectionPickerTab = value.ToString();
            _savePreferences(_preferences);
        }

        OnPropertyChanged(nameof(IsOnlineTabSelected));
        OnPropertyChanged(nameof(IsLocalTabSelected));
    }

    /// <summary>
    /// View filter: an item must match the selected folder node, and when a search is set, the
    /// trimmed query must match one of its six text fields.
    /// </summary>
    private bool FilterItem(object item)
    {
        if (item is not ConnectionPickerItem connectionItem)
        {
            return false;
        }

        // With no selected folder every item passes this step.
        if (SelectedFolder is not null && !SelectedFolder.Matches(connectionItem))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(SearchText))
        {
            return true;
        }

        // Trimmed so leading or trailing spaces do not stop a match.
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

    /// <summary>
    /// Online filter with the same two steps, searching the item's own search text and five display
    /// fields.
    /// </summary>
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

    /// <summary>
    /// Keeps the selection if it is still visible, else picks the first visible item or null.
    /// </summary>
    private void EnsureSelection()
    {
        if (SelectedItem is not null && FilteredItems.Cast<ConnectionPickerItem>().Contains(SelectedItem))
        {
            return;
        }

        SelectedItem = FilteredItems.Cast<ConnectionPickerItem>().FirstOrDefault();
    }

    /// <summary>
    /// Same rule for the online selection.
    /// </summary>
    private void EnsureOnlineSelection()
    {
        if (SelectedOnlineItem is not null && FilteredOnlineItems.Cast<ViewerOnlineConnectionItem>().Contains(SelectedOnlineItem))
        {
            return;
        }

        SelectedOnlineItem = FilteredOnlineItems.Cast<ViewerOnlineConnectionItem>().FirstOrDefault();
    }

    /// <summary>
    /// Refilters and raises everything derived from the filtered list, including the recent chips.
    /// </summary>
    private void RefreshFilteredItems()
    {
        FilteredItems.Refresh();
        OnPropertyChanged(nameof(FilteredItemCount));
        RaiseLocalEmptyStateChanged();
        RefreshRecentConnectionItems();
    }

    /// <summary>
    /// Rebuilds chips from the first eight recent codes in stored order. Blank codes and codes
    /// without a saved item are skipped, so fewer than eight chips may show. Each chip connects
    /// through ConnectCommand with its item.
    /// </summary>
    private void RefreshRecentConnectionItems()
    {
        RecentConnectionItems.Clear();
        var recentCodes = _preferences.RecentAccessCodes ?? [];
        foreach (var recentCode in recentCodes.Take(8))
        {
            if (string.IsNullOrWhiteSpace(recentCode))
            {
                continue;
            }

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
    /// Raises every local empty-state property and the commands whose CanExecute reads them; called
    /// after each local refilter.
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

    /// <summary>
    /// Online counterpart, called when the online filter, items or sign-in state change.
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

    /// <summary>
    /// Access code found in the search text, or null; the query helper decides what counts as a
    /// code.
    /// </summary>
    private string GetActiveLocalSearchAccessCode()
        => global::ZenroTec.Viewer.ViewerConnectionCodeClient.TryExtractAccessCodeFromQuery(
            SearchText);

    private string GetActiveOnlineSearchAccessCode()
        => global::ZenroTec.Viewer.ViewerConnectionCodeClient.TryExtractAccessCodeFromQuery(
            OnlineSearchText);

    /// <summary>
    /// Reconciles OnlineItems with a library reply in place. Items with blank or repeated ids are
    /// skipped, known ids reuse their object after ApplyFromDto, ids missing from the reply are
    /// removed, and the rest are moved or inserted into reply order. Example: [a,b,c] with reply
    /// [c,a,d] removes b, moves c first and appends a new d, giving [c,a,d].
    /// </summary>
    private void ReplaceOnlineItems(
        IEnumerable<global::ZenroTec.Protocol.ViewerLibraryItemDto> itemDtos,
        IEnumerable<global::ZenroTec.Protocol.ViewerLibraryFolderDto> folders)
    {
        // Previous selection and folder are captured before anything changes.
        var previousSelectedId = SelectedOnlineItem?.OnlineItemId ?? string.Empty;
        var previousFolderId = SelectedOnlineFolder?.Id ?? OnlineAllFoldersId;
        var sourceItems = (itemDtos ?? Array.Empty<global::ZenroTec.Protocol.ViewerLibraryItemDto>()).ToList();
        _onlineFolderDefinitions = (folders ?? Array.Empty<global::ZenroTec.Protocol.ViewerLibraryFolderDto>()).ToList();
        // An empty reply clears the list; when it is already empty only the folders are rebuilt.
        if (sourceItems.Count == 0)
        {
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

        // Keyed by id ignoring case, matching the duplicate check below.
        var existingById = OnlineItems.ToDictionary(
            item => item.OnlineItemId,
            item => item,
            StringComparer.OrdinalIgnoreCase);
        var orderedItems = new List<ViewerOnlineConnectionItem>(sourceItems.Count);
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var changed = false;

        // The reply's order decides the final order.
        foreach (var dto in sourceItems)
        {
            var onlineItemId = dto.OnlineItemId?.Trim() ?? string.Empty;
            // An id seen earlier in the same reply is skipped, so the first copy wins.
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

        // Runs backwards so removals do not shift indexes still to be checked.
        for (var index = OnlineItems.Count - 1; index >= 0; index--)
        {
            if (seenIds.Contains(OnlineItems[index].OnlineItemId))
            {
                continue;
            }

            OnlineItems.RemoveAt(index);
            changed = true;
        }

        // After the removals every remaining item is in orderedItems, so each target index is
        // filled by a move or an insert.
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

        // Folders are rebuilt before the refresh so counts and the selected folder match the new
        // items.
        RebuildOnlineFolders(previousFolderId);
        if (changed)
        {
            FilteredOnlineItems.Refresh();
        }

        // Selection survives when its id is still present; otherwise it goes to the item with the
        // id selected before the rebuild, else the first item.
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

    /// <summary>
    /// Copies a resolver result onto a saved item and reports whether a stored field changed. The
    /// code is normalized, a blank token never replaces a known one, and the checking flag is
    /// cleared.
    /// </summary>
    private bool ApplyResolvedConnection(
        ConnectionPickerItem item,
        ConnectionPickerResolvedConnection resolved)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(resolved);

        var changed = false;

        // The resolver's code may differ from the saved one; the item follows the resolver.
        var normalizedAccessCode = global::ZenroTec.Viewer.ViewerConnectionCodeClient.NormalizeAccessCode(resolved.AccessCode);
        if (!string.Equals(item.AccessCode, normalizedAccessCode, StringComparison.OrdinalIgnoreCase))
        {
            item.AccessCode = normalizedAccessCode;
            changed = true;
        }

        if (!string.IsNullOrWhiteSpace(resolved.StatusPollToken)
            && !string.Equals(item.StatusPollToken, resolved.StatusPollToken, StringComparison.Ordinal))
        {
            item.StatusPollToken = resolved.StatusPollToken;
            changed = true;
        }

        // Cleared in every case; the flag is not part of the changed result.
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

        // Offline results copy the last-seen time even when null; other results copy it only when
        // they carry one.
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

    /// <summary>
    /// Sets the status to unknown; returns false when it already was, so callers persist only real
    /// changes.
    /// </summary>
    private bool ApplyUnknownStatus(ConnectionPickerItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        item.IsStatusRefreshing = false;
        if (item.IsOnline is null)
        {
            return false;
        }

        item.IsOnline = null;
        return true;
    }

    /// <summary>
    /// Re-evaluates the connect commands after a status change.
    /// </summary>
    private void UpdateConnectAvailability()
    {
        (ConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ConnectOnlineCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PrimaryConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PrimaryOnlineConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Reads the injected auth state and mirrors it into the properties. A change of sign-in or
    /// email bumps the generation before the properties change. Signed in, plan details merge
    /// without persisting; signed out, they are cleared and the Online tab is left without saving
    /// the tab preference.
    /// </summary>
    private void SyncViewerAuthState()
    {
        var authState = _getViewerAuthState();
        // The email is trimmed before comparing, matching how it is stored below.
        if (_isViewerAuthenticated != authState.IsAuthenticated
            || !string.Equals(
                _viewerAuthEmail,
                authState.Email?.Trim() ?? string.Empty,
                StringComparison.Ordinal))
        {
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
        // Switching here uses persistPreference false, so a later sign-in can still reopen the
        // stored tab.
        if (!IsViewerAuthenticated && SelectedTab == ConnectionPickerTab.Online)
        {
            SetSelectedTab(ConnectionPickerTab.Local, persistPreference: false);
        }
    }

    /// <summary>
    /// Interlocked keeps the counter consistent if it is bumped and read from different threads.
    /// </summary>
    private void MarkOnlineAuthContextChanged()
    {
        Interlocked.Increment(ref _onlineAuthGeneration);
    }

    /// <summary>
    /// True when no auth change happened since the given value was captured.
    /// </summary>
    private bool IsCurrentOnlineAuthGeneration(long generation)
        => Interlocked.Read(ref _onlineAuthGeneration) == generation;

    /// <summary>
    /// Drag-and-drop reorder: moves draggedItem before or after targetItem in Items, then regroups
    /// favorites in both folders and saves. Example: with [A,B,C,D], dropping A after C gives index
    /// 3, lowered to 2 because A leaves from before it, so Move(0,2) yields [B,C,A,D].
    /// </summary>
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

        // The dragged item keeps its own folder; the target's folder only matters for regrouping.
        var insertIndex = targetIndex;
        if (insertAfter)
        {
            insertIndex++;
        }

        // Removing the dragged item first shifts later positions down by one.
        if (insertIndex > draggedIndex)
        {
            insertIndex--;
        }

        // Clamped into the list; an unchanged index means no move.
        insertIndex = Math.Max(0, Math.Min(insertIndex, Items.Count - 1));
        if (insertIndex == draggedIndex)
        {
            return;
        }

        Items.Move(draggedIndex, insertIndex);
        // Favorites are regrouped after the move, so a drop can be moved again within its folder.
        NormalizeFavoriteGrouping(previousFolderId);
        if (!FolderIdsEqual(previousFolderId, targetFolderId))
        {
            NormalizeFavoriteGrouping(targetFolderId);
        }

        PersistPreferences();
        RefreshFilteredItems();
        SelectedItem = draggedItem;
    }

    /// <summary>
    /// Moves the dragged item to just after the last other item in the current view, or to the end
    /// when no other item is visible.
    /// </summary>
    public void MoveConnectionToCurrentListEnd(ConnectionPickerItem draggedItem)
    {
        ArgumentNullException.ThrowIfNull(draggedItem);

        var sourceIndex = Items.IndexOf(draggedItem);
        // An item not in Items gives -1 and ends the call.
        var dropIndex = GetDropIndexForCurrentSelection(draggedItem);
        if (sourceIndex < 0 || dropIndex < 0)
        {
            return;
        }

        // Clamped so an index one past the end becomes the last index.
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

    /// <summary>
    /// Moves an item into a folder node. Dropping on the favorites node only marks it favorite and
    /// keeps its folder. Other nodes set the folder, with the all node meaning no folder, and place
    /// the item after that folder's favorites or at its end.
    /// </summary>
    public void MoveConnectionToFolder(ConnectionPickerItem draggedItem, ConnectionPickerFolderItem targetFolder)
    {
        ArgumentNullException.ThrowIfNull(draggedItem);
        ArgumentNullException.ThrowIfNull(targetFolder);

        var previousFolderId = draggedItem.FolderId;
        // The favorites node is not a stored folder, so the item's FolderId stays.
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

        // Category nodes other than favorites pass their StoredFolderId, which may be null.
        var targetStoredFolderId = targetFolder.IsAllFolder
            ? null
            : targetFolder.StoredFolderId;

        draggedItem.FolderId = targetStoredFolderId;
        var currentIndex = Items.IndexOf(draggedItem);
        if (currentIndex >= 0)
        {
            // Example: [A(f1), B, C(f2)] moving non-favorite A into f2: the index after C is 3,
            // lowered to 2 because A sits before it, giving [B, C, A].
            var insertIndex = GetInsertIndexForFolder(targetStoredFolderId, draggedItem.IsFavorite, draggedItem);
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
        // Prefers the dropped node itself, so dropping on all connections shows all connections.
        SelectedFolder = ResolveFolderSelectionByNodeId(targetFolder.Id)
            ?? ResolveFolderSelection(targetStoredFolderId);
        SelectedItem = draggedItem;
    }

    /// <summary>
    /// Moves an online item by drag or command. The favorites node toggles favorite instead. Items
    /// without a saved connection id, targets that are virtual or read-only, and moves across
    /// shared roots are refused before the server is asked.
    /// </summary>
    public async Task MoveOnlineConnectionToFolderAsync(ViewerOnlineConnectionItem draggedItem, ViewerOnlineFolderItem targetFolder)
    {
        ArgumentNullException.ThrowIfNull(draggedItem);
        ArgumentNullException.ThrowIfNull(targetFolder);

        if (!draggedItem.CanMove)
        {
            _dialogs.ShowWarning(_owner, "У вас нет права перемещать это подключение.", "ZenroTec Viewer");
            return;
        }

        // Dropping a favorite on the favorites node only shows it there.
        if (string.Equals(targetFolder.Id, OnlineFavoritesId, StringComparison.OrdinalIgnoreCase))
        {
            if (draggedItem.IsFavorite)
            {
                SelectedOnlineFolder = ResolveOnlineFolderSelectionByNodeId(OnlineFavoritesId);
                SelectedOnlineItem = draggedItem;
                return;
            }

            await ToggleOnlineFavoriteAsync(draggedItem).ConfigureAwait(true);
            SelectedOnlineFolder = ResolveOnlineFolderSelectionByNodeId(OnlineFavoritesId) ?? SelectedOnlineFolder;
            return;
        }

        // Only saved connections can be filed into folders.
        if (string.IsNullOrWhiteSpace(draggedItem.SavedConnectionPublicId))
        {
            _dialogs.ShowWarning(_owner, "Это облачное подключение нельзя перемещать по папкам.", "ZenroTec Viewer");
            return;
        }

        // The all and ungrouped nodes map to an empty id, meaning no folder.
        if (!TryResolveOnlineTargetFolder(targetFolder, out var targetFolderId))
        {
            _dialogs.ShowWarning(_owner, "В эту секцию нельзя переместить подключение.", "ZenroTec Viewer");
            return;
        }

        var sourceSharedRootId = draggedItem.SharedRootId;
        var targetSharedRootId = targetFolder.SharedRootId;
        // Shared items must stay under the same shared root, and personal items may not go into
        // any shared root. Example: an item with no root dropped on a folder with a root is
        // refused.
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

        // Taken after all checks so the request uses the current dialog lifetime.
        var cancellationToken = GetDialogLifetimeToken();
        var response = await _assignViewerLibraryFolderAsync(
            draggedItem.OnlineItemId,
            targetFolderId,
            cancellationToken).ConfigureAwait(true);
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

        // The selection is resolved by id after the refresh, and becomes null if the item is no
        // longer returned. The search is cleared so it does not hide the moved item.
        await RefreshOnlineItemsAsync(cancellationToken, force: true).ConfigureAwait(true);
        OnlineSearchText = "";
        SelectedOnlineFolder = ResolveOnlineFolderSelection(targetFolderId);
        SelectedOnlineItem = OnlineItems.FirstOrDefault(item =>
            string.Equals(item.OnlineItemId, draggedItem.OnlineItemId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Marks only the selected node as selected and expands its ancestors.
    /// </summary>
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
    /// Returns true when the node or a descendant has the id; each ancestor on the found path is
    /// expanded, the node itself is not.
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

    /// <summary>
    /// Stored folder id to tree node: "folder:" plus the id, then the all node, then the first
    /// root. A null id yields "folder:", which matches no node, so it lands on all connections.
    /// </summary>
    private ConnectionPickerFolderItem ResolveFolderSelection(string? folderId)
    {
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

    /// <summary>
    /// Online node ids equal server folder ids, so no prefix is added; unknown ids fall back to all
    /// connections.
    /// </summary>
    private ViewerOnlineFolderItem ResolveOnlineFolderSelection(string? folderId)
    {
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

    /// <summary>
    /// Editor option for a folder id, skipping the no-folder option in the first search; falls back
    /// to that option, or a new one if the list is empty.
    /// </summary>
    private ConnectionPickerFolderItem ResolveFolderOption(string? folderId)
    {
        var option = FolderOptions.FirstOrDefault(
            folder => !folder.IsAllFolder && string.Equals(folder.StoredFolderId, folderId, StringComparison.OrdinalIgnoreCase));
        return option ?? FolderOptions.FirstOrDefault(folder => folder.IsAllFolder) ?? CreateAllFolderOption("Без папки");
    }

    private ConnectionPickerFolderItem? FindFolderNodeByStoredFolderId(string folderId)
    {
        return FlattenFolders(Folders)
            .FirstOrDefault(folder => folder.IsStoredFolder &&
                                      string.Equals(folder.StoredFolderId, folderId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Commands get the clicked item as parameter; otherwise they act on the selection.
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

    /// <summary>
    /// Suppressed while the editor is being loaded.
    /// </summary>
    private void RaiseEditorStateChanged()
    {
        if (_isLoadingEditor)
        {
            return;
        }

        OnPropertyChanged(nameof(SelectedShortcutSubtitle));
        OnPropertyChanged(nameof(SelectedShortcutCreatedLabel));
    }

    /// <summary>
    /// Local tree: one all-connections root holding a favorites node when any favorite exists, then
    /// root stored folders sorted by name, each with its subtree.
    /// </summary>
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

        // The favorites node exists only while at least one item is a favorite.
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

        // Children grouped by ParentId, with root folders under the empty key; each group is
        // sorted by current-culture name ignoring case.
        var childrenByParentId = storedFolders
            .GroupBy(folder => folder.ParentId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group
                    .OrderBy(folder => folder.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);

        // Root folders are the ones under the empty key.
        foreach (var folder in childrenByParentId.GetValueOrDefault(string.Empty) ?? new List<ViewerConnectionFolder>())
        {
            allNode.Children.Add(CreateFolderNode(folder, childrenByParentId));
        }

        return [allNode];
    }

    /// <summary>
    /// Builds a node and its subtree; count and filter cover the whole branch, so a parent shows
    /// items from its subfolders too.
    /// </summary>
    private ConnectionPickerFolderItem CreateFolderNode(
        ViewerConnectionFolder folder,
        IReadOnlyDictionary<string, List<ViewerConnectionFolder>> childrenByParentId)
    {
        // Branch ids come from the same grouping, so the count matches the displayed children.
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

    /// <summary>
    /// Rebuilds the online tree and move options from the stored folder DTOs, skipping folders with
    /// a blank id or name, and selects the given folder, else the current one, else all
    /// connections.
    /// </summary>
    private void RebuildOnlineFolders(string? selectedFolderId = null)
    {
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
        // Assigning SelectedOnlineFolder refilters and fixes the online selection through its
        // setter.
        SelectedOnlineFolder = ResolveOnlineFolderSelection(selectedFolderId ?? SelectedOnlineFolder?.Id ?? OnlineAllFoldersId);
    }

    /// <summary>
    /// Move targets for the selected item: none if it cannot move. Personal items get a no-folder
    /// option and every writable folder without a shared root; shared items get only writable
    /// folders in their own shared root.
    /// </summary>
    private void RebuildOnlineMoveFolderOptions(IReadOnlyList<ViewerLibraryFolderDto>? folders = null)
    {
        var selected = SelectedOnlineItem;
        var sourceFolders = folders ?? _onlineFolderDefinitions ?? [];
        var writableRoots = sourceFolders.Where(folder => !folder.IsVirtual && !folder.IsReadOnly).ToList();
        OnlineFolderOptions.Clear();
        if (selected is null || !selected.CanMove)
        {
            return;
        }

        // An item belongs to a shared root when its SharedRootId is non-blank.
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

        // Paths are built only from writable folders, so a read-only parent ends the path early.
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
    /// Walks up ParentId links to build a path such as Parent / Child; a missing parent ends the
    /// walk.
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

    /// <summary>
    /// Online tree with the same layout as the local one; folders keep the reply's order within
    /// each parent instead of being sorted.
    /// </summary>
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

        // Root folders sit under the empty key, as in the local tree.
        var grouped = folders
            .GroupBy(folder => folder.ParentId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

        foreach (var folder in grouped.GetValueOrDefault(string.Empty) ?? [])
        {
            root.Children.Add(CreateOnlineFolderNode(folder, grouped));
        }

        return [root];
    }

    /// <summary>
    /// Count and filter cover the whole branch, as on the local side; virtual and read-only flags
    /// come from the DTO.
    /// </summary>
    private ViewerOnlineFolderItem CreateOnlineFolderNode(
        ViewerLibraryFolderDto folder,
        IReadOnlyDictionary<string, List<ViewerLibraryFolderDto>> childrenByParentId)
    {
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

    /// <summary>
    /// Keeps roots that survive PruneNode; a blank search leaves the tree untouched.
    /// </summary>
    private static void ApplyFolderSearch(IList<ConnectionPickerFolderItem> roots, string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return;
        }

        var needle = searchText.Trim();
        for (var i = roots.Count - 1; i >= 0; i--)
        {
            if (!PruneNode(roots[i], needle))
            {
                roots.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Post-order pruning: children are pruned first. A node stays if any child survived (it is
    /// then expanded), if it is the all node, or if its own name contains the text ignoring case.
    /// Example: searching serv in All→Work→Servers and All→Home keeps All, Work and Servers and
    /// drops Home.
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
    /// Pre-order walk: each node comes before its children.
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
    /// Trims the input; an empty result means no usable name.
    /// </summary>
    private static bool TryNormalizeFolderName(string? value, out string normalized)
    {
        normalized = (value ?? string.Empty).Trim();
        return normalized.Length > 0;
    }

    /// <summary>
    /// Parent for a new online folder: null, all and ungrouped nodes give the root as an empty
    /// string; virtual or read-only nodes are refused; any other node becomes the parent of a
    /// subfolder.
    /// </summary>
    private static bool TryResolveOnlineParentFolder(ViewerOnlineFolderItem? folder, out string? normalizedParentFolderId, out bool isSubfolder)
    {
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

    /// <summary>
    /// Same rules for a move target, where the empty string means no folder.
    /// </summary>
    private static bool TryResolveOnlineTargetFolder(ViewerOnlineFolderItem? folder, out string? normalizedTargetFolderId)
    {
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

    /// <summary>
    /// Prefers the server's message; otherwise maps the trimmed, lower-cased error code, and
    /// unknown or missing codes get a generic folder-update message.
    /// </summary>
    private static string MapViewerLibraryMutationErrorMessage(ViewerLibraryMutationResponse response)
    {
        if (!string.IsNullOrWhiteSpace(response.Message))
        {
            return response.Message;
        }

        // A null code falls through to the default branch.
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

    /// <summary>
    /// Folder id for new online items: empty when the selection is missing, virtual or read-only.
    /// </summary>
    private string GetSelectedOnlineManageableFolderId()
    {
        var selected = SelectedOnlineFolder;
        if (selected is null || selected.IsVirtual || selected.IsReadOnly)
        {
            return string.Empty;
        }

        return selected.Id?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Cleans stored folders in place: keeps the first entry per id ignoring case, moves a folder
    /// to the root when its parent is missing or is itself, and sorts roots before children by
    /// name.
    /// </summary>
    private void NormalizeStoredFolders(List<ViewerConnectionFolder> storedFolders)
    {
        var uniqueFolders = storedFolders
            .GroupBy(folder => folder.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        storedFolders.Clear();
        storedFolders.AddRange(uniqueFolders);

        // Built after duplicates are removed, so each id maps to one folder.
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

            // A folder is also moved to the root when its parent, as the loop finds it at that
            // point, still has a parent.
            if (!string.IsNullOrWhiteSpace(folderById[folder.ParentId!].ParentId))
            {
                folder.ParentId = null;
            }
        }

        storedFolders.Sort(CompareFoldersForDisplay);
    }

    /// <summary>
    /// Full path for every folder by id, reusing paths already stored in this map.
    /// </summary>
    private Dictionary<string, string> BuildFolderPathMap(IReadOnlyList<ViewerConnectionFolder> storedFolders)
    {
        var folderById = storedFolders.ToDictionary(folder => folder.Id, StringComparer.OrdinalIgnoreCase);
        var pathById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in storedFolders)
        {
            pathById[folder.Id] = BuildFolderPath(folder, folderById, pathById);
        }

        return pathById;
    }

    /// <summary>
    /// Cache hit first; otherwise a root returns its name, and a child returns its parent's path,
    /// built recursively, then " / " and its own name.
    /// </summary>
    private static string BuildFolderPath(
        ViewerConnectionFolder folder,
        IReadOnlyDictionary<string, ViewerConnectionFolder> folderById,
        IDictionary<string, string> cache)
    {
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

    /// <summary>
    /// Counts items whose folder is the given folder or any of its descendants.
    /// </summary>
    private int CountItemsInFolderBranch(string folderId, IReadOnlyList<ViewerConnectionFolder> storedFolders)
    {
        var branchIds = GetFolderBranchIds(folderId, storedFolders);
        return Items.Count(item => !string.IsNullOrWhiteSpace(item.FolderId) && branchIds.Contains(item.FolderId!));
    }

    /// <summary>
    /// Branch ids computed from the current preference folders.
    /// </summary>
    private HashSet<string> GetFolderBranchIds(string rootFolderId)
    {
        var storedFolders = _preferences.ConnectionFolders ?? [];
        return GetFolderBranchIds(rootFolderId, storedFolders);
    }

    private static HashSet<string> GetFolderBranchIds(string rootFolderId, IReadOnlyList<ViewerConnectionFolder> storedFolders)
    {
        var childrenByParentId = storedFolders
            .GroupBy(folder => folder.ParentId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

        return GetFolderBranchIds(rootFolderId, childrenByParentId);
    }

    /// <summary>
    /// Iterative depth-first walk from the root id; ids already in the set are skipped, so a
    /// ParentId loop cannot repeat. A blank root gives an empty set.
    /// </summary>
    private static HashSet<string> GetFolderBranchIds(
        string rootFolderId,
        IReadOnlyDictionary<string, List<ViewerConnectionFolder>> childrenByParentId)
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
    /// Same walk for online folder DTOs.
    /// </summary>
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
    /// Counts ancestors through the preference folders: a root is 0, its child 1, and so on; a
    /// missing parent ends the count.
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

    /// <summary>
    /// Roots sort before folders with a parent; ties go by name, current culture, ignoring case.
    /// </summary>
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

    /// <summary>
    /// Within one folder, puts favorites before other items while reusing that folder's slots in
    /// Items and keeping relative order in each group. Example: [X(f1), Y(f2), Z(f1, favorite)] for
    /// f1 moves Z to slot 0 and then X to slot 2, giving [Z, Y, X].
    /// </summary>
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

        // OrderByDescending is stable, so items keep their order within the favorite and
        // non-favorite groups.
        var desired = entries
            .Select(entry => entry.item)
            .OrderByDescending(item => item.IsFavorite)
            .ToList();

        // Each step moves the wanted item into the next recorded slot.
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
    /// Index in Items for an item entering a folder, ignoring the moving item: after the last
    /// sibling for non-favorites, before the first non-favorite sibling for favorites, or at the
    /// end when the folder is empty. Example: siblings at 1 (favorite), 3 and 4 give 3 for a
    /// favorite and 5 otherwise.
    /// </summary>
    private int GetInsertIndexForFolder(string? folderId, bool isFavorite, ConnectionPickerItem? movingItem)
    {
        var siblings = Items
            .Where(item => !ReferenceEquals(item, movingItem)
                           && FolderIdsEqual(item.FolderId, folderId))
            .ToList();
        if (siblings.Count == 0)
        {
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

    /// <summary>
    /// Period of the background status loop, and the minimum age of the online list before a
    /// non-forced reload.
    /// </summary>
    private static readonly TimeSpan StatusRefreshInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan OnlineStatusRefreshInterval = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Index just after the last visible item other than the moving one, or the last index when
    /// none is visible.
    /// </summary>
    private int GetDropIndexForCurrentSelection(ConnectionPickerItem movingItem)
    {
        var selectedItemsInView = FilteredItems.Cast<ConnectionPickerItem>()
            .Where(item => !ReferenceEquals(item, movingItem))
            .ToList();
        if (selectedItemsInView.Count == 0)
        {
            return Items.Count - 1;
        }

        // The view keeps Items order, so its last item is the furthest visible position.
        var lastSelectedItem = selectedItemsInView[^1];
        return Items.IndexOf(lastSelectedItem) + 1;
    }

    /// <summary>
    /// Null and empty compare equal, so both mean no folder.
    /// </summary>
    private static bool FolderIdsEqual(string? left, string? right)
    {
        return string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The no-folder editor option: it matches every item and has no stored id.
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

    /// <summary>
    /// True when the parameter, or else the selection, resolves to an item with CanRename.
    /// </summary>
    private bool CanRenameOnlineConnection(object? parameter)
    {
        var target = ResolveOnlineConnectionParameter(parameter) ?? SelectedOnlineItem;
        return target is not null && target.CanRename;
    }

    /// <summary>
    /// True when the parameter, or else the selection, resolves to an item with CanChangeIcon.
    /// </summary>
    private bool CanChangeOnlineConnectionIcon(object? parameter)
    {
        var target = ResolveOnlineConnectionParameter(parameter) ?? SelectedOnlineItem;
        return target is not null && target.CanChangeIcon;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Sets the field and raises PropertyChanged only on a real change under default equality,
    /// returning whether it changed so setters can skip follow-up work.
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
    /// Restores the previous override cursor when disposed.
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
