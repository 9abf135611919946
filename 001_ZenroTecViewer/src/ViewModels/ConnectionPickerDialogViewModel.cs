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

namespace ZenroTec.Viewer.ViewModels;

public sealed partial class ConnectionPickerDialogViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The local pseudo-folder ids and their online counterparts differ by the "online:" prefix, so
    /// a local and an online selection never share an id.
    /// </summary>
    private const string AllFoldersId = "all";
    private const string FavoritesId = "favorites";
    private const string OnlineAllFoldersId = "online:all";
    private const string OnlineFavoritesId = "online:favorites";
    private const int MaxFolderDepth = 10;
    private readonly IDialogService _dialogs;
    private readonly ViewerPreferences _preferences;
    private readonly Action<ViewerPreferences> _savePreferences;
    private readonly Func<Window, string> _promptForAccessCode;
    private readonly Func<Window, string, string, string, string, string> _promptForText;
    private readonly Func<Window, string, Task<ConnectionPickerResolvedConnection>> _resolveConnection;
    /// <summary>
    /// Unlike _resolveConnection, this resolver takes no owner window and does take a cancellation
    /// token, so status checks can run without a dialog and be cancelled.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<ConnectionPickerStatusResult>> _resolveConnectionSilently;
    private int _publicStatusBootstrapCursor;
    private readonly Func<ViewerDesktopAuthState> _getViewerAuthState;
    /// <summary>
    /// Every argument is nullable, so plan details can be persisted with any part absent.
    /// </summary>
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
    /// <summary>
    /// This is the only library mutation delegate that also receives the owner window.
    /// </summary>
    private readonly Func<Window, string, bool, CancellationToken, Task<ViewerLibraryMutationResponse>> _setViewerLibraryFavoriteAsync;
    private readonly Func<string, string, CancellationToken, Task<ViewerLibraryMutationResponse>> _renameViewerLibraryItemAsync;
    private readonly Func<string, string, string?, CancellationToken, Task<ViewerLibraryMutationResponse>> _setViewerLibraryIconAsync;
    private readonly ConnectionPickerStatusPolicy _statusPolicy;
    private Window? _owner;
    private ConnectionPickerFolderItem? _selectedFolder;
    private ViewerOnlineFolderItem? _selectedOnlineFolder;
    private ConnectionPickerItem? _selectedItem;
    private ViewerOnlineConnectionItem? _selectedOnlineItem;
    private ConnectionPickerFolderItem? _editorFolder;
    private bool _editorIsDefault;
    private bool _isLoadingEditor;
    private bool _isViewerAuthenticated;
    private DateTimeOffset? _viewerAuthPlanExpiresUtc;
    private ConnectionPickerTab _selectedTab = ConnectionPickerTab.Local;
    private bool _isOnlineLoading;
    private long _onlineAuthGeneration;
    /// <summary>
    /// Initial and background refresh tasks are held separately and both start as null.
    /// </summary>
    private Task? _initialStatusRefreshTask;
    private Task? _backgroundStatusRefreshTask;
    /// <summary>
    /// Reassignable and nullable, so it starts absent and can be replaced.
    /// </summary>
    private CancellationTokenSource? _statusRefreshCts;
    private DateTimeOffset? _lastOnlineRefreshUtc;
    private ViewerWorkspaceOptionDto? _selectedWorkspace;
    private bool _hasWorkspaceSwitcher;
}
