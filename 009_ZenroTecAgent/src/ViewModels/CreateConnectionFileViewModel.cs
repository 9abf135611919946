/*
 * Drives a form that builds RDP connection profiles for this agent, registers them and syncs them
 * to a portal so each one gets an access code. Two-way bound properties hold the form state, and
 * most setters call RefreshWarnings, which recomputes advisory warnings and the RDP-user readiness
 * status. Selecting an entry in Connections loads its stored profile JSON back into the form.
 * CreateFileCommand builds a ConnectionProfile, runs the preparation step, and then registers the
 * entry. On Windows it goes into the local AgentConnectionRegistry, elsewhere through the control
 * service, and either way it is then synced to the portal. Revoke, allow and delete use the same
 * platform split, and one interlocked flag plus CancelCreation limit creation to a single run that
 * closing the window ends.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Input;
using ZenroTec.ConnectionFile;
using ZenroTec.Agent.Control;
using ZenroTec.Agent.Ui;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.ViewModels;

public sealed class CreateConnectionFileViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Reads the platform from the current process, so the Linux-only rewrite below runs only when
    /// the agent itself runs on Linux.
    /// </summary>
    internal static void ApplyPlatformRdpDefaults(ConnectionProfile profile)
        => ApplyPlatformRdpDefaults(profile, OperatingSystem.IsLinux());

    /// <summary>
    /// Uses the current machine name. The three-argument overload lets a caller pass both the
    /// platform flag and the machine name explicitly.
    /// </summary>
    internal static void ApplyPlatformRdpDefaults(ConnectionProfile profile, bool isLinux)
        => ApplyPlatformRdpDefaults(profile, isLinux, Environment.MachineName);

    /// <summary>
    /// On non-Linux the profile is left untouched. On Linux the user name and domain are rewritten
    /// through RdpIdentityNormalizer against the machine name, and credential prompting and CredSSP
    /// are forced on whatever the form chose. CreateFileCoreAsync calls this after filling the
    /// profile from the form, so on Linux these values win.
    /// </summary>
    internal static void ApplyPlatformRdpDefaults(ConnectionProfile profile, bool isLinux, string machineName)
    {
        // The null check runs before the platform check, so a null profile throws even on Windows.
        ArgumentNullException.ThrowIfNull(profile);
        if (!isLinux)
        {
            return;
        }

        profile.RdpUserName = RdpIdentityNormalizer.NormalizeLocalUserName(profile.RdpUserName, machineName);
        profile.RdpDomain = RdpIdentityNormalizer.NormalizeLocalDomain(profile.RdpDomain, machineName);
        // Both flags are set unconditionally, replacing the PromptForCredentials and EnableCredSsp
        // values copied from the form.
        profile.RdpPromptForCredentials = true;
        profile.RdpEnableCredSspSupport = true;
    }

    /// <summary>
    /// Lower bound checked by TryValidateFilePassword: a 3-character password is rejected and a
    /// 4-character one passes.
    /// </summary>
    private const int MinFilePasswordLength = 4;

    private readonly AgentConnectionRegistry _registry;
    private readonly Func<string> _getViewerToken;
    private readonly Func<string> _getAgentId;
    private readonly IAgentDialogService _dialogs;
    private readonly IAgentFileSaveDialogService _fileSaveDialog;
    private readonly IAgentControlClient _controlClient;
    private readonly IConnectionCreationPreparation _preparation;
    /// <summary>
    /// Set only while CreateFileAsync is running, so CancelCreation can cancel the in-flight run.
    /// It is null at all other times.
    /// </summary>
    private CancellationTokenSource? _creationCts;
    /// <summary>
    /// 0 or 1, switched with Interlocked so only one creation can run at a time. IsCreating reads
    /// it with Volatile.Read.
    /// </summary>
    private int _creationInProgress;
    /// <summary>
    /// Set only by CancelCreation and never cleared in this class. Once true, CreateFileAsync
    /// returns at once, the create command stays disabled, and feedback and dialogs from a
    /// still-running creation are suppressed.
    /// </summary>
    private bool _creationOwnerClosed;
    /// <summary>
    /// Passed as the owner to every dialog call. It stays null until AttachOwner is called.
    /// </summary>
    private object? _owner;
    private Action? _closeWindow;
    /// <summary>
    /// When set, creation calls this instead of SyncConnectionsToPortalAsync. It receives the
    /// service snapshot on the service path and null on the local-registry path.
    /// </summary>
    internal Func<IReadOnlyList<AgentConnectionRegistryItem>, CancellationToken, Task<AgentConnectionSyncResponse?>>? CreationSyncOverride { get; set; }
    /// <summary>
    /// When non-null, forces creation onto the service path (true) or the local registry (false)
    /// instead of deciding from the operating system.
    /// </summary>
    internal bool? CreationUsesServiceRegistryOverride { get; set; }
    /// <summary>
    /// Resolved in the constructor. ResetFormFromSelection and the no-profile branch of
    /// ApplySelectedConnection restore these defaults.
    /// </summary>
    private readonly ComboIntItem _defaultAudioMode;
    private readonly ComboIntItem _defaultAuthenticationLevel;
    private readonly ComboIntItem _defaultConnectionType;
    private readonly ComboIntItem _defaultGatewayUsageMethod;
    private readonly ComboIntItem _defaultGatewayCredentialsSource;
    private readonly ComboIntItem _defaultGatewayProfileUsage;
    private string _displayName = "";
    private string _rdpUserName = "";
    private AgentRdpUserCandidate? _selectedRdpUserCandidate;
    private string _rdpUserPickerSearchText = "";
    /// <summary>
    /// Raised while SelectedRdpUserCandidate writes RdpUserName, so the RdpUserName setter does not
    /// search the candidate list again for the entry that was just chosen.
    /// </summary>
    private bool _suppressRdpUserCandidateSync;
    private AgentRdpStatusTone _rdpUserStatusTone;
    private string _rdpUserStatusTitle = "";
    private string _rdpUserStatusDetail = "";
    private string _createConnectionFeedbackText = "";
    private bool _isRemoteAppMode;
    /// <summary>
    /// When the profile is built, FullScreen, Admin, PromptForCredentials and RedirectPrinters turn
    /// null into false. The other nullable options are passed on as null.
    /// </summary>
    private bool? _fullScreen = true;
    private bool? _promptForCredentials = false;
    private bool? _redirectPrinters = false;
    private bool? _redirectClipboard = true;
    private bool? _redirectDrives;
    private bool? _audioCapture = false;
    private bool? _videoCapture = false;
    private bool? _useMultiMon = false;
    private string _desktopWidthText = "";
    private string _desktopHeightText = "";
    private ComboIntItem _selectedAudioMode;
    private bool? _smartSizing = true;
    private bool? _dynamicResolution;
    private string _selectedMonitors = "";
    private bool? _displayConnectionBar = true;
    private string _drivesToRedirect = "";
    private bool? _admin = false;
    private bool? _enableCredSsp;
    private ComboIntItem _selectedAuthenticationLevel;
    private string _domain = "";
    private bool? _autoReconnect = true;
    private bool? _compression = true;
    private bool? _networkAutoDetect = true;
    private bool? _bandwidthAutoDetect = true;
    private bool? _videoPlaybackMode = true;
    private ComboIntItem _selectedConnectionType;
    private string _gatewayHost = "";
    private ComboIntItem _selectedGatewayUsageMethod;
    private ComboIntItem _selectedGatewayCredentialsSource;
    private ComboIntItem _selectedGatewayProfileUsage;
    private string _loadBalanceInfo = "";
    private string _workspaceId = "";
    private string _remoteAppProgram = "";
    private string _remoteAppName = "";
    private string _remoteAppFile = "";
    private string _remoteAppCommandLine = "";
    private string _remoteAppIcon = "";
    private string _shellWorkingDirectory = "";
    private string _alternateShell = "";
    private bool? _remoteAppExpandCommandLine;
    private bool? _remoteAppExpandWorkingDir;
    private string _filePassword = "";
    private string _confirmFilePassword = "";
    private string _selectedCodeCopyStatus = "";
    private AgentConnectionRegistryItem? _selectedConnection;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Should be called before any command runs. Until then dialogs receive a null owner and
    /// CloseCommand only cancels creation without closing anything.
    /// </summary>
    public void AttachOwner(object owner, Action? closeWindow = null)
    {
        _owner = owner;
        _closeWindow = closeWindow;
    }

    /// <summary>
    /// The option lists and their defaults come first, because the selected-item fields copy the
    /// defaults. The collections must exist before RefreshRdpUserCandidates and RefreshConnections
    /// fill them. Commands are created after that; setters reach them with "as …?." so null
    /// commands are skipped. RefreshWarnings runs last, so the first warnings reflect the default
    /// form.
    /// </summary>
    public CreateConnectionFileViewModel(
        AgentConnectionRegistry registry,
        Func<string> getViewerToken,
        Func<string> getAgentId,
        IAgentDialogService dialogs,
        IAgentFileSaveDialogService fileSaveDialog,
        IAgentControlClient? controlClient = null,
        IConnectionCreationPreparation? preparation = null)
    {
        _registry = registry;
        _getViewerToken = getViewerToken;
        _getAgentId = getAgentId;
        _dialogs = dialogs;
        _fileSaveDialog = fileSaveDialog;
        // Without injected collaborators, a new AgentControlClient and the no-op preparation are
        // used.
        _controlClient = controlClient ?? new AgentControlClient();
        _preparation = preparation ?? NoOpConnectionCreationPreparation.Instance;

        AudioModeOptions = CreateAudioModeOptions();
        AuthenticationLevelOptions = CreateAuthenticationLevelOptions();
        ConnectionTypeOptions = CreateConnectionTypeOptions();
        GatewayUsageMethodOptions = CreateGatewayUsageMethodOptions();
        GatewayCredentialsSourceOptions = CreateGatewayCredentialsSourceOptions();
        GatewayProfileUsageOptions = CreateGatewayProfileUsageOptions();

        // Each default is looked up by value and falls back to the first "По умолчанию" entry,
        // whose value is null, if missing. With the lists below these resolve to DoNotPlay audio,
        // authentication level 0, connection type 6, gateway usage 4, credentials source 4 and
        // profile usage 0.
        _defaultAudioMode = FindOption(AudioModeOptions, (int)RdpAudioPlaybackMode.DoNotPlay) ?? AudioModeOptions[0];
        _defaultAuthenticationLevel = FindOption(AuthenticationLevelOptions, 0) ?? AuthenticationLevelOptions[0];
        _defaultConnectionType = FindOption(ConnectionTypeOptions, 6) ?? ConnectionTypeOptions[0];
        _defaultGatewayUsageMethod = FindOption(GatewayUsageMethodOptions, 4) ?? GatewayUsageMethodOptions[0];
        _defaultGatewayCredentialsSource = FindOption(GatewayCredentialsSourceOptions, 4) ?? GatewayCredentialsSourceOptions[0];
        _defaultGatewayProfileUsage = FindOption(GatewayProfileUsageOptions, 0) ?? GatewayProfileUsageOptions[0];

        _selectedAudioMode = _defaultAudioMode;
        _selectedAuthenticationLevel = _defaultAuthenticationLevel;
        _selectedConnectionType = _defaultConnectionType;
        _selectedGatewayUsageMethod = _defaultGatewayUsageMethod;
        _selectedGatewayCredentialsSource = _defaultGatewayCredentialsSource;
        _selectedGatewayProfileUsage = _defaultGatewayProfileUsage;

        Connections = new ObservableCollection<AgentConnectionRegistryItem>();
        RdpUserCandidates = new ObservableCollection<AgentRdpUserCandidate>();
        FilteredRdpUserCandidates = new ObservableCollection<AgentRdpUserCandidate>();
        RefreshRdpUserCandidates();
        RefreshConnections();

        // Close cancels any running creation first, which also disables creation for good, and
        // then closes the window.
        CloseCommand = new AsyncRelayCommand(
            _ =>
            {
                CancelCreation();
                _closeWindow?.Invoke();
                return Task.CompletedTask;
            });
        // Disabled while a creation runs and after the window has been closed.
        CreateFileCommand = new AsyncRelayCommand(
            _ => CreateFileAsync(),
            _ => !IsCreating && !_creationOwnerClosed);
        SaveAsConnectionCommand = new AsyncRelayCommand(_ => SaveAsConnectionAsync(), _ => SelectedConnection is not null);
        RevokeConnectionCommand = new AsyncRelayCommand(_ => RevokeSelectedConnectionAsync(), _ => CanRevokeSelected);
        AllowConnectionCommand = new AsyncRelayCommand(_ => AllowSelectedConnectionAsync(), _ => CanAllowSelected);
        DeleteConnectionCommand = new AsyncRelayCommand(_ => DeleteSelectedConnectionAsync(), _ => SelectedConnection is not null);
        // Copying is enabled only when the selected entry already has a non-blank access code from
        // the portal.
        CopyCodeCommand = new AsyncRelayCommand(_ =>
        {
            CopySelectedCode();
            return Task.CompletedTask;
        }, _ => SelectedConnection is not null && !string.IsNullOrWhiteSpace(SelectedConnection.AccessCode ?? ""));
        RefreshWarnings();
    }

    public ObservableCollection<ComboIntItem> AudioModeOptions { get; }
    public ObservableCollection<ComboIntItem> AuthenticationLevelOptions { get; }
    public ObservableCollection<ComboIntItem> ConnectionTypeOptions { get; }
    public ObservableCollection<ComboIntItem> GatewayUsageMethodOptions { get; }
    public ObservableCollection<ComboIntItem> GatewayCredentialsSourceOptions { get; }
    public ObservableCollection<ComboIntItem> GatewayProfileUsageOptions { get; }
    public ObservableCollection<AgentConnectionRegistryItem> Connections { get; }
    public ObservableCollection<AgentRdpUserCandidate> RdpUserCandidates { get; }
    public ObservableCollection<AgentRdpUserCandidate> FilteredRdpUserCandidates { get; }
    public bool HasRdpUserCandidates => RdpUserCandidates.Count > 0;
    /// <summary>
    /// Each change rebuilds FilteredRdpUserCandidates from the full candidate list.
    /// </summary>
    public string RdpUserPickerSearchText
    {
        get => _rdpUserPickerSearchText;
        set
        {
            if (SetField(ref _rdpUserPickerSearchText, value))
            {
                RefreshFilteredRdpUserCandidates();
            }
        }
    }

    /// <summary>
    /// Becomes true when the readiness check has produced a title; RdpUserStatusTitle raises this
    /// dependent property itself.
    /// </summary>
    public bool ShowRdpUserStatus => !string.IsNullOrWhiteSpace(RdpUserStatusTitle);

    public AgentRdpStatusTone RdpUserStatusTone
    {
        get => _rdpUserStatusTone;
        private set => SetField(ref _rdpUserStatusTone, value);
    }

    public string RdpUserStatusTitle
    {
        get => _rdpUserStatusTitle;
        private set
        {
            if (SetField(ref _rdpUserStatusTitle, value))
            {
                OnPropertyChanged(nameof(ShowRdpUserStatus));
            }
        }
    }

    public string RdpUserStatusDetail
    {
        get => _rdpUserStatusDetail;
        private set => SetField(ref _rdpUserStatusDetail, value);
    }

    /// <summary>
    /// Depends on CreateConnectionFeedbackText, whose setter raises the change for this property.
    /// </summary>
    public bool HasCreateConnectionFeedback => !string.IsNullOrWhiteSpace(CreateConnectionFeedbackText);

    public string CreateConnectionFeedbackText
    {
        get => _createConnectionFeedbackText;
        private set
        {
            if (SetField(ref _createConnectionFeedbackText, value))
            {
                OnPropertyChanged(nameof(HasCreateConnectionFeedback));
            }
        }
    }

    /// <summary>
    /// Picking a candidate copies its AccountName into RdpUserName. A null pick or a blank account
    /// name leaves the typed user name as it is, so clearing the picker does not wipe the field.
    /// </summary>
    public AgentRdpUserCandidate? SelectedRdpUserCandidate
    {
        get => _selectedRdpUserCandidate;
        set
        {
            if (!SetField(ref _selectedRdpUserCandidate, value))
            {
                return;
            }

            if (value is null || string.IsNullOrWhiteSpace(value.AccountName))
            {
                return;
            }

            // Suppression is set around the write and cleared in finally, so an exception from
            // RdpUserName cannot leave the sync switched off.
            _suppressRdpUserCandidateSync = true;
            try
            {
                RdpUserName = value.AccountName;
            }
            finally
            {
                _suppressRdpUserCandidateSync = false;
            }
        }
    }

    public string WarningsIntroText { get; private set; } = "";

    private readonly ObservableCollection<string> _warnings = new();
    public ObservableCollection<string> Warnings => _warnings;
    public bool HasWarnings => _warnings.Count > 0;
    /// <summary>
    /// Read after ReplaceConnections, which raises its change notification once the list is
    /// rebuilt.
    /// </summary>
    public bool ShowConnectionsEmptyHint => Connections.Count == 0;

    public bool HasSelectedConnection => SelectedConnection is not null;

    /// <summary>
    /// Shows the item's formatted code, or an em dash while no code has been assigned.
    /// </summary>
    public string SelectedAccessCodeDisplay =>
        !string.IsNullOrWhiteSpace(SelectedConnection?.AccessCode) ? SelectedConnection!.FormattedAccessCode : "—";

    public string SelectedCodeCopyStatus
    {
        get => _selectedCodeCopyStatus;
        private set => SetField(ref _selectedCodeCopyStatus, value);
    }

    /// <summary>
    /// A real change reloads the whole form from the entry and clears the copy status. It then
    /// raises every derived property and rechecks the commands that depend on the selection.
    /// </summary>
    public AgentConnectionRegistryItem? SelectedConnection
    {
        get => _selectedConnection;
        set
        {
            if (!SetField(ref _selectedConnection, value))
            {
                return;
            }

            ApplySelectedConnection(_selectedConnection);
            SelectedCodeCopyStatus = "";
            OnPropertyChanged(nameof(HasSelectedConnection));
            OnPropertyChanged(nameof(SelectedAccessCodeDisplay));
            OnPropertyChanged(nameof(CanRevokeSelected));
            OnPropertyChanged(nameof(CanAllowSelected));
            OnPropertyChanged(nameof(RevokeMenuVisible));
            OnPropertyChanged(nameof(AllowMenuVisible));
            (SaveAsConnectionCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (RevokeConnectionCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (AllowConnectionCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (DeleteConnectionCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (CopyCodeCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Заполняет поля формы на основе выбранного подключения.</summary>
    private void ApplySelectedConnection(AgentConnectionRegistryItem? item)
    {
        // Clearing the selection returns every field to the defaults used for a new connection.
        if (item is null)
        {
            ResetFormFromSelection();
            return;
        }

        ConnectionProfile? profile = null;
        // A JSON parse failure is treated the same as missing JSON: the form falls back to the
        // flat fields stored on the registry item.
        if (!string.IsNullOrWhiteSpace(item.ProfileJson))
        {
            try
            {
                profile = JsonSerializer.Deserialize<ConnectionProfile>(item.ProfileJson);
            }
            catch
            {
                profile = null;
            }
        }

        // Without a profile, only the basic fields come from the item; every other field gets
        // fixed defaults. RemoteApp mode is always turned off in this case.
        if (profile is null)
        {
            DisplayName = item.DisplayName ?? "";
            RdpUserName = item.RdpUserName ?? "";
            IsRemoteAppMode = false;
            FullScreen = item.RdpFullScreen;
            DesktopWidthText = item.RdpDesktopWidth > 0 ? item.RdpDesktopWidth.ToString(CultureInfo.InvariantCulture) : "";
            DesktopHeightText = item.RdpDesktopHeight > 0 ? item.RdpDesktopHeight.ToString(CultureInfo.InvariantCulture) : "";
            Admin = item.RdpAdmin;
            PromptForCredentials = item.RdpPromptForCredentials;
            RedirectPrinters = item.RdpRedirectPrinters;
            RedirectClipboard = true;
            RedirectDrives = null;
            DrivesToRedirect = "";
            AudioCapture = false;
            VideoCapture = false;
            UseMultiMon = false;
            SelectedMonitors = "";
            SmartSizing = true;
            DynamicResolution = null;
            DisplayConnectionBar = true;
            Domain = "";
            AutoReconnect = true;
            Compression = true;
            NetworkAutoDetect = true;
            BandwidthAutoDetect = true;
            VideoPlaybackMode = true;
            GatewayHost = "";
            LoadBalanceInfo = "";
            WorkspaceId = "";
            RemoteAppProgram = "";
            RemoteAppName = "";
            RemoteAppFile = "";
            RemoteAppCommandLine = "";
            RemoteAppIcon = "";
            RemoteAppExpandCommandLine = null;
            RemoteAppExpandWorkingDir = null;
            ShellWorkingDirectory = "";
            AlternateShell = "";
            SelectedAudioModeItem = _defaultAudioMode;
            SelectedAuthenticationLevelItem = _defaultAuthenticationLevel;
            SelectedConnectionTypeItem = _defaultConnectionType;
            SelectedGatewayUsageMethodItem = _defaultGatewayUsageMethod;
            SelectedGatewayCredentialsSourceItem = _defaultGatewayCredentialsSource;
            SelectedGatewayProfileUsageItem = _defaultGatewayProfileUsage;
            FilePassword = "";
            ConfirmFilePassword = "";
            RefreshWarnings();
            return;
        }

        DisplayName = profile.DisplayName ?? "";
        RdpUserName = profile.RdpUserName ?? "";
        IsRemoteAppMode = profile.RdpLaunchMode == RdpLaunchMode.RemoteApp;
        FullScreen = profile.RdpFullScreen;
        DesktopWidthText = profile.RdpDesktopWidth > 0 ? profile.RdpDesktopWidth.ToString(CultureInfo.InvariantCulture) : "";
        DesktopHeightText = profile.RdpDesktopHeight > 0 ? profile.RdpDesktopHeight.ToString(CultureInfo.InvariantCulture) : "";
        Admin = profile.RdpAdmin;
        PromptForCredentials = profile.RdpPromptForCredentials;
        RedirectPrinters = profile.RdpRedirectPrinters;
        RedirectClipboard = profile.RdpRedirectClipboard;
        RedirectDrives = profile.RdpRedirectDrives;
        DrivesToRedirect = profile.RdpDrivesToRedirect ?? "";
        // A stored mode selects the matching option, and an unknown one selects _defaultAudioMode.
        // A missing mode searches for int.MinValue, which matches nothing, and falls to
        // AudioModeOptions[0], the null "По умолчанию" entry.
        SelectedAudioModeItem = FindOption(AudioModeOptions, profile.RdpAudioMode is { } am ? (int)am : int.MinValue) ?? (profile.RdpAudioMode is null ? AudioModeOptions[0] : _defaultAudioMode);
        AudioCapture = profile.RdpAudioCapture;
        VideoCapture = profile.RdpVideoCapture;
        UseMultiMon = profile.RdpUseMultiMon;
        SelectedMonitors = profile.RdpSelectedMonitors ?? "";
        SmartSizing = profile.RdpSmartSizing;
        DynamicResolution = profile.RdpDynamicResolution;
        DisplayConnectionBar = profile.RdpDisplayConnectionBar;
        // Unlike the constructor defaults, a missing or unknown stored value selects the first,
        // null entry. For example, RdpConnectionType 6 selects "6", but null selects "По
        // умолчанию" rather than 6. The three gateway combos below follow the same rule.
        SelectedAuthenticationLevelItem = profile.RdpAuthenticationLevel is int auth ? FindOption(AuthenticationLevelOptions, auth) ?? AuthenticationLevelOptions[0] : AuthenticationLevelOptions[0];
        EnableCredSsp = profile.RdpEnableCredSspSupport;
        Domain = profile.RdpDomain ?? "";
        AutoReconnect = profile.RdpAutoReconnect;
        Compression = profile.RdpCompression;
        NetworkAutoDetect = profile.RdpNetworkAutoDetect;
        BandwidthAutoDetect = profile.RdpBandwidthAutoDetect;
        VideoPlaybackMode = profile.RdpVideoPlaybackMode;
        SelectedConnectionTypeItem = profile.RdpConnectionType is int ct ? FindOption(ConnectionTypeOptions, ct) ?? ConnectionTypeOptions[0] : ConnectionTypeOptions[0];
        GatewayHost = profile.RdpGatewayHostName ?? "";
        SelectedGatewayUsageMethodItem = profile.RdpGatewayUsageMethod is int gu ? FindOption(GatewayUsageMethodOptions, gu) ?? GatewayUsageMethodOptions[0] : GatewayUsageMethodOptions[0];
        SelectedGatewayCredentialsSourceItem = profile.RdpGatewayCredentialsSource is int gc ? FindOption(GatewayCredentialsSourceOptions, gc) ?? GatewayCredentialsSourceOptions[0] : GatewayCredentialsSourceOptions[0];
        SelectedGatewayProfileUsageItem = profile.RdpGatewayProfileUsageMethod is int gp ? FindOption(GatewayProfileUsageOptions, gp) ?? GatewayProfileUsageOptions[0] : GatewayProfileUsageOptions[0];
        LoadBalanceInfo = profile.RdpLoadBalanceInfo ?? "";
        WorkspaceId = profile.RdpWorkspaceId ?? "";
        RemoteAppProgram = profile.RdpRemoteApplicationProgram ?? "";
        RemoteAppName = profile.RdpRemoteApplicationName ?? "";
        RemoteAppFile = profile.RdpRemoteApplicationFile ?? "";
        RemoteAppCommandLine = profile.RdpRemoteApplicationCommandLine ?? "";
        RemoteAppIcon = profile.RdpRemoteApplicationIcon ?? "";
        RemoteAppExpandCommandLine = profile.RdpRemoteApplicationExpandCommandLine;
        RemoteAppExpandWorkingDir = profile.RdpRemoteApplicationExpandWorkingDirectory;
        ShellWorkingDirectory = profile.RdpShellWorkingDirectory ?? "";
        AlternateShell = profile.RdpAlternateShell ?? "";
        // File passwords are never loaded from a stored entry; both boxes are emptied on every
        // selection.
        FilePassword = "";
        ConfirmFilePassword = "";
        RefreshWarnings();
    }

    /// <summary>
    /// Uses the same values as the field initializers and constructor defaults, so an empty
    /// selection looks like a freshly opened form.
    /// </summary>
    private void ResetFormFromSelection()
    {
        DisplayName = "";
        RdpUserName = "";
        IsRemoteAppMode = false;
        FullScreen = true;
        PromptForCredentials = false;
        RedirectPrinters = false;
        RedirectClipboard = true;
        RedirectDrives = null;
        AudioCapture = false;
        VideoCapture = false;
        UseMultiMon = false;
        DesktopWidthText = "";
        DesktopHeightText = "";
        SelectedAudioModeItem = _defaultAudioMode;
        SmartSizing = true;
        DynamicResolution = null;
        SelectedMonitors = "";
        DisplayConnectionBar = true;
        DrivesToRedirect = "";
        Admin = false;
        EnableCredSsp = null;
        SelectedAuthenticationLevelItem = _defaultAuthenticationLevel;
        Domain = "";
        AutoReconnect = true;
        Compression = true;
        NetworkAutoDetect = true;
        BandwidthAutoDetect = true;
        VideoPlaybackMode = true;
        SelectedConnectionTypeItem = _defaultConnectionType;
        GatewayHost = "";
        SelectedGatewayUsageMethodItem = _defaultGatewayUsageMethod;
        SelectedGatewayCredentialsSourceItem = _defaultGatewayCredentialsSource;
        SelectedGatewayProfileUsageItem = _defaultGatewayProfileUsage;
        LoadBalanceInfo = "";
        WorkspaceId = "";
        RemoteAppProgram = "";
        RemoteAppName = "";
        RemoteAppFile = "";
        RemoteAppCommandLine = "";
        RemoteAppIcon = "";
        ShellWorkingDirectory = "";
        AlternateShell = "";
        RemoteAppExpandCommandLine = null;
        RemoteAppExpandWorkingDir = null;
        FilePassword = "";
        ConfirmFilePassword = "";
        RefreshWarnings();
    }

    /// <summary>
    /// An entry counts as revoked when RevokedUtc is non-blank, so for a selected entry exactly one
    /// of CanRevokeSelected and CanAllowSelected is true.
    /// </summary>
    public bool CanRevokeSelected
    {
        get
        {
            var item = SelectedConnection;
            return item is not null && string.IsNullOrWhiteSpace(item.RevokedUtc);
        }
    }

    public bool CanAllowSelected
    {
        get
        {
            var item = SelectedConnection;
            return item is not null && !string.IsNullOrWhiteSpace(item.RevokedUtc);
        }
    }

    public bool RevokeMenuVisible => CanRevokeSelected;

    public bool AllowMenuVisible => CanAllowSelected;

    public string DisplayName
    {
        get => _displayName;
        set
        {
            if (SetField(ref _displayName, value))
            {
                RefreshWarnings();
            }
        }
    }

    /// <summary>
    /// After a real change, the picker selection is re-matched unless the change came from the
    /// picker itself. Then the readiness status and warnings are recomputed.
    /// </summary>
    public string RdpUserName
    {
        get => _rdpUserName;
        set
        {
            if (!SetField(ref _rdpUserName, value))
            {
                return;
            }

            if (!_suppressRdpUserCandidateSync)
            {
                SyncSelectedRdpUserCandidate();
            }

            RefreshWarnings();
        }
    }

    /// <summary>
    /// Also refreshes the enabled state and opacity of the RemoteApp section, because the warnings
    /// depend on the launch mode.
    /// </summary>
    public bool IsRemoteAppMode
    {
        get => _isRemoteAppMode;
        set
        {
            if (!SetField(ref _isRemoteAppMode, value))
            {
                return;
            }

            OnPropertyChanged(nameof(RemoteAppSectionIsEnabled));
            OnPropertyChanged(nameof(RemoteAppSectionOpacity));
            RefreshWarnings();
        }
    }

    public bool RemoteAppSectionIsEnabled => IsRemoteAppMode;

    /// <summary>
    /// The RemoteApp section is dimmed to 0.72 opacity in desktop mode but stays visible.
    /// </summary>
    public double RemoteAppSectionOpacity => IsRemoteAppMode ? 1.0 : 0.72;

    public bool? FullScreen
    {
        get => _fullScreen;
        set
        {
            if (SetField(ref _fullScreen, value))
            {
                RefreshWarnings();
            }
        }
    }

    public bool? PromptForCredentials
    {
        get => _promptForCredentials;
        set
        {
            if (SetField(ref _promptForCredentials, value))
            {
                RefreshWarnings();
            }
        }
    }

    public bool? RedirectPrinters
    {
        get => _redirectPrinters;
        set => SetField(ref _redirectPrinters, value);
    }

    public bool? RedirectClipboard
    {
        get => _redirectClipboard;
        set => SetField(ref _redirectClipboard, value);
    }

    public bool? RedirectDrives
    {
        get => _redirectDrives;
        set
        {
            if (SetField(ref _redirectDrives, value))
            {
                RefreshWarnings();
            }
        }
    }

    public bool? AudioCapture
    {
        get => _audioCapture;
        set
        {
            if (SetField(ref _audioCapture, value))
            {
                RefreshWarnings();
            }
        }
    }

    public bool? VideoCapture
    {
        get => _videoCapture;
        set
        {
            if (SetField(ref _videoCapture, value))
            {
                RefreshWarnings();
            }
        }
    }

    public bool? UseMultiMon
    {
        get => _useMultiMon;
        set
        {
            if (SetField(ref _useMultiMon, value))
            {
                RefreshWarnings();
            }
        }
    }

    public string DesktopWidthText
    {
        get => _desktopWidthText;
        set
        {
            if (SetField(ref _desktopWidthText, value))
            {
                RefreshWarnings();
            }
        }
    }

    public string DesktopHeightText
    {
        get => _desktopHeightText;
        set
        {
            if (SetField(ref _desktopHeightText, value))
            {
                RefreshWarnings();
            }
        }
    }

    public ComboIntItem SelectedAudioModeItem
    {
        get => _selectedAudioMode;
        set
        {
            if (SetField(ref _selectedAudioMode, value))
            {
                RefreshWarnings();
            }
        }
    }

    public bool? SmartSizing
    {
        get => _smartSizing;
        set => SetField(ref _smartSizing, value);
    }

    public bool? DynamicResolution
    {
        get => _dynamicResolution;
        set => SetField(ref _dynamicResolution, value);
    }

    public string SelectedMonitors
    {
        get => _selectedMonitors;
        set
        {
            if (SetField(ref _selectedMonitors, value))
            {
                RefreshWarnings();
            }
        }
    }

    public bool? DisplayConnectionBar
    {
        get => _displayConnectionBar;
        set
        {
            if (SetField(ref _displayConnectionBar, value))
            {
                RefreshWarnings();
            }
        }
    }

    public string DrivesToRedirect
    {
        get => _drivesToRedirect;
        set
        {
            if (SetField(ref _drivesToRedirect, value))
            {
                RefreshWarnings();
            }
        }
    }

    public bool? Admin
    {
        get => _admin;
        set => SetField(ref _admin, value);
    }

    public bool? EnableCredSsp
    {
        get => _enableCredSsp;
        set => SetField(ref _enableCredSsp, value);
    }

    public ComboIntItem SelectedAuthenticationLevelItem
    {
        get => _selectedAuthenticationLevel;
        set => SetField(ref _selectedAuthenticationLevel, value);
    }

    public string Domain
    {
        get => _domain;
        set => SetField(ref _domain, value);
    }

    public bool? AutoReconnect
    {
        get => _autoReconnect;
        set => SetField(ref _autoReconnect, value);
    }

    public bool? Compression
    {
        get => _compression;
        set => SetField(ref _compression, value);
    }

    public bool? NetworkAutoDetect
    {
        get => _networkAutoDetect;
        set => SetField(ref _networkAutoDetect, value);
    }

    public bool? BandwidthAutoDetect
    {
        get => _bandwidthAutoDetect;
        set => SetField(ref _bandwidthAutoDetect, value);
    }

    public bool? VideoPlaybackMode
    {
        get => _videoPlaybackMode;
        set => SetField(ref _videoPlaybackMode, value);
    }

    public ComboIntItem SelectedConnectionTypeItem
    {
        get => _selectedConnectionType;
        set => SetField(ref _selectedConnectionType, value);
    }

    public string GatewayHost
    {
        get => _gatewayHost;
        set => SetField(ref _gatewayHost, value);
    }

    public ComboIntItem SelectedGatewayUsageMethodItem
    {
        get => _selectedGatewayUsageMethod;
        set => SetField(ref _selectedGatewayUsageMethod, value);
    }

    public ComboIntItem SelectedGatewayCredentialsSourceItem
    {
        get => _selectedGatewayCredentialsSource;
        set => SetField(ref _selectedGatewayCredentialsSource, value);
    }

    public ComboIntItem SelectedGatewayProfileUsageItem
    {
        get => _selectedGatewayProfileUsage;
        set => SetField(ref _selectedGatewayProfileUsage, value);
    }

    public string LoadBalanceInfo
    {
        get => _loadBalanceInfo;
        set => SetField(ref _loadBalanceInfo, value);
    }

    public string WorkspaceId
    {
        get => _workspaceId;
        set => SetField(ref _workspaceId, value);
    }

    public string RemoteAppProgram
    {
        get => _remoteAppProgram;
        set
        {
            if (SetField(ref _remoteAppProgram, value))
            {
                RefreshWarnings();
            }
        }
    }

    public string RemoteAppName
    {
        get => _remoteAppName;
        set
        {
            if (SetField(ref _remoteAppName, value))
            {
                RefreshWarnings();
            }
        }
    }

    public string RemoteAppFile
    {
        get => _remoteAppFile;
        set
        {
            if (SetField(ref _remoteAppFile, value))
            {
                RefreshWarnings();
            }
        }
    }

    public string RemoteAppCommandLine
    {
        get => _remoteAppCommandLine;
        set
        {
            if (SetField(ref _remoteAppCommandLine, value))
            {
                RefreshWarnings();
            }
        }
    }

    public string RemoteAppIcon
    {
        get => _remoteAppIcon;
        set
        {
            if (SetField(ref _remoteAppIcon, value))
            {
                RefreshWarnings();
            }
        }
    }

    public string ShellWorkingDirectory
    {
        get => _shellWorkingDirectory;
        set => SetField(ref _shellWorkingDirectory, value);
    }

    public string AlternateShell
    {
        get => _alternateShell;
        set
        {
            if (SetField(ref _alternateShell, value))
            {
                RefreshWarnings();
            }
        }
    }

    public bool? RemoteAppExpandCommandLine
    {
        get => _remoteAppExpandCommandLine;
        set => SetField(ref _remoteAppExpandCommandLine, value);
    }

    public bool? RemoteAppExpandWorkingDir
    {
        get => _remoteAppExpandWorkingDir;
        set => SetField(ref _remoteAppExpandWorkingDir, value);
    }

    /// <summary>
    /// Null from the binding is stored as "", so the length and equality checks in
    /// TryBuildOptionalFilePassword never see null.
    /// </summary>
    public string FilePassword
    {
        get => _filePassword;
        set => SetField(ref _filePassword, value ?? "");
    }

    public string ConfirmFilePassword
    {
        get => _confirmFilePassword;
        set => SetField(ref _confirmFilePassword, value ?? "");
    }

    public ICommand CloseCommand { get; }

    public ICommand CreateFileCommand { get; }

    public ICommand SaveAsConnectionCommand { get; }

    public ICommand RevokeConnectionCommand { get; }

    public ICommand AllowConnectionCommand { get; }

    public ICommand DeleteConnectionCommand { get; }

    public ICommand CopyCodeCommand { get; }

    /// <summary>
    /// Entries whose ids AccountCloudConnection.IsWellKnown recognizes are hidden, and the rest are
    /// shown newest first. CreatedUtc is a string written with the "O" format, so it is ordered as
    /// text.
    /// </summary>
    public void ReplaceConnections(IEnumerable<AgentConnectionRegistryItem> items)
    {
        Connections.Clear();
        foreach (var item in items.Where(x => !AccountCloudConnection.IsWellKnown(x.ConnectionId))
                     .OrderByDescending(x => x.CreatedUtc))
        {
            Connections.Add(item);
        }
        // The previous selection is looked up again by id, ignoring case. If the id is gone, the
        // selection becomes null and the form is reset.
        if (_selectedConnection is not null)
        {
            SelectedConnection = Connections.FirstOrDefault(x =>
                string.Equals(x.ConnectionId, _selectedConnection.ConnectionId, StringComparison.OrdinalIgnoreCase));
        }
        // Connections.Clear and Add do not raise this derived flag on their own.
        OnPropertyChanged(nameof(ShowConnectionsEmptyHint));
    }

    public bool IsCreating => Volatile.Read(ref _creationInProgress) != 0;

    /// <summary>
    /// Marks the owner as closed before cancelling, so the catch blocks in the running creation
    /// already see the flag and stay silent.
    /// </summary>
    public void CancelCreation()
    {
        _creationOwnerClosed = true;
        _creationCts?.Cancel();
        (CreateFileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// CompareExchange admits only the caller that switches the flag from 0 to 1; a second click
    /// returns at once. Cancellation that this run's own token requested is swallowed. Any other
    /// exception shows one generic error unless the window was closed or the run cancelled.
    /// </summary>
    internal async Task CreateFileAsync()
    {
        if (_creationOwnerClosed || Interlocked.CompareExchange(ref _creationInProgress, 1, 0) != 0)
            return;
        using var cts = new CancellationTokenSource();
        _creationCts = cts;
        OnPropertyChanged(nameof(IsCreating));
        (CreateFileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        try
        {
            CreateConnectionFeedbackText = "";
            await CreateFileCoreAsync(cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch
        {
            // Stays silent once the window is closed or the run has been cancelled, so no error
            // dialog appears after a Close.
            if (!_creationOwnerClosed && !cts.IsCancellationRequested)
                _dialogs.ShowError(_owner, "Не удалось подготовить подключение. Подключение не опубликовано.", "ZenroTec Agent");
        }
        finally
        {
            // The token source is forgotten before the flag is released, so CancelCreation cannot
            // reach a source that using is about to dispose.
            _creationCts = null;
            Interlocked.Exchange(ref _creationInProgress, 0);
            OnPropertyChanged(nameof(IsCreating));
            (CreateFileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Steps run in this order: resolve the viewer token and agent id, validate the size fields,
    /// build the profile, and apply platform defaults. Then it runs the preparation step, registers
    /// the entry (service or local registry), syncs with the portal, and reports the code. Each
    /// failing step stops here with feedback or a dialog.
    /// </summary>
    private async Task CreateFileCoreAsync(CancellationToken cancellationToken)
    {
        var viewerToken = _getViewerToken()?.Trim() ?? "";
        string? statusReadError = null;
        // On Linux only, an empty token from the getter is retried through the service's
        // "get_status" reply. If that also lacks a token, the service message is kept and shown as
        // an error instead of the generic warning.
        if (string.IsNullOrEmpty(viewerToken) && OperatingSystem.IsLinux())
        {
            var status = await _controlClient
                .SendAsync(new AgentControlRequest { Command = "get_status" }, cancellationToken)
                .ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();
            viewerToken = status?.Status?.ViewerToken?.Trim() ?? "";
            if (string.IsNullOrEmpty(viewerToken))
                statusReadError = status?.Message;
        }
        if (string.IsNullOrEmpty(viewerToken))
        {
            if (!string.IsNullOrWhiteSpace(statusReadError))
                _dialogs.ShowError(_owner, statusReadError, "ZenroTec Agent");
            else
                _dialogs.ShowWarning(_owner, "Сначала дождитесь статуса «Подключено».", "ZenroTec Agent");
            return;
        }

        string agentId;
        try
        {
            // A failure to get the agent id ends creation with an error dialog instead of
            // propagating.
            agentId = _getAgentId();
        }
        catch (Exception)
        {
            _dialogs.ShowError(_owner, "Не удалось подготовить подключение. Обратитесь к администратору.", "ZenroTec Agent");
            return;
        }

        // Blank fields read as 0. Text such as "abc" or "-5" stops creation with a warning.
        if (!TryReadInt(DesktopWidthText, out var dw))
        {
            _dialogs.ShowWarning(_owner, "Ширина должна быть целым неотрицательным числом.", "ZenroTec Agent");
            return;
        }

        if (!TryReadInt(DesktopHeightText, out var dh))
        {
            _dialogs.ShowWarning(_owner, "Высота должна быть целым неотрицательным числом.", "ZenroTec Agent");
            return;
        }

        // The "N" format gives 32 hex digits without hyphens. The same id is used for lookups in
        // the registry, the service snapshot and the portal codes.
        var connectionId = Guid.NewGuid().ToString("N");
        var isRemoteAppMode = IsRemoteAppMode;

        // The relay host and port are fixed literals, the same ones BuildProfileForSaveAs writes.
        // Every text field is trimmed, and the combo selections pass their int? Value, so a "По
        // умолчанию" choice becomes null.
        var profile = new ConnectionProfile
        {
            RelayHost = "relay.example",
            RelayPort = 17890,
            TargetAgentId = agentId,
            Token = viewerToken,
            DisplayName = DisplayName.Trim(),
            ConnectionId = connectionId,
            RdpUserName = RdpUserName.Trim(),
            RdpFullScreen = FullScreen ?? false,
            RdpDesktopWidth = dw,
            RdpDesktopHeight = dh,
            RdpAdmin = Admin ?? false,
            RdpPromptForCredentials = PromptForCredentials ?? false,
            RdpRedirectPrinters = RedirectPrinters ?? false,
            RdpLaunchMode = isRemoteAppMode ? RdpLaunchMode.RemoteApp : RdpLaunchMode.Desktop,
            RdpRedirectClipboard = RedirectClipboard,
            RdpRedirectDrives = RedirectDrives,
            RdpDrivesToRedirect = DrivesToRedirect.Trim(),
            RdpAudioMode = ReadOptionalAudioMode(),
            RdpAudioCapture = AudioCapture,
            RdpVideoCapture = VideoCapture,
            RdpUseMultiMon = UseMultiMon,
            RdpSelectedMonitors = SelectedMonitors.Trim(),
            RdpSmartSizing = SmartSizing,
            RdpDynamicResolution = DynamicResolution,
            RdpDisplayConnectionBar = DisplayConnectionBar,
            RdpAuthenticationLevel = SelectedAuthenticationLevelItem?.Value,
            RdpEnableCredSspSupport = EnableCredSsp,
            RdpDomain = Domain.Trim(),
            RdpAutoReconnect = AutoReconnect,
            RdpCompression = Compression,
            RdpNetworkAutoDetect = NetworkAutoDetect,
            RdpBandwidthAutoDetect = BandwidthAutoDetect,
            RdpVideoPlaybackMode = VideoPlaybackMode,
            RdpConnectionType = SelectedConnectionTypeItem?.Value,
            RdpGatewayHostName = GatewayHost.Trim(),
            RdpGatewayUsageMethod = SelectedGatewayUsageMethodItem?.Value,
            RdpGatewayCredentialsSource = SelectedGatewayCredentialsSourceItem?.Value,
            RdpGatewayProfileUsageMethod = SelectedGatewayProfileUsageItem?.Value,
            RdpLoadBalanceInfo = LoadBalanceInfo.Trim(),
            RdpWorkspaceId = WorkspaceId.Trim(),
            RdpRemoteApplicationProgram = RemoteAppProgram.Trim(),
            RdpRemoteApplicationName = RemoteAppName.Trim(),
            RdpRemoteApplicationFile = RemoteAppFile.Trim(),
            RdpRemoteApplicationCommandLine = RemoteAppCommandLine.Trim(),
            RdpRemoteApplicationIcon = RemoteAppIcon.Trim(),
            RdpRemoteApplicationExpandCommandLine = RemoteAppExpandCommandLine,
            RdpRemoteApplicationExpandWorkingDirectory = RemoteAppExpandWorkingDir,
            RdpShellWorkingDirectory = ShellWorkingDirectory.Trim(),
            RdpAlternateShell = AlternateShell.Trim(),
        };

        // Runs after the form values are copied, so on Linux its user, domain, prompt and CredSSP
        // values replace the form's.
        ApplyPlatformRdpDefaults(profile);

        try
        {
            // Preparation gets the already-normalized user and domain. A result other than Success
            // stops creation, but only Failed sets feedback text; the other results return
            // silently.
            var prepare = await _preparation.PrepareAsync(new ConnectionCreationPreparationRequest(profile.RdpUserName, profile.RdpDomain, profile.RdpLaunchMode), cancellationToken).ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();
            if (prepare != ConnectionCreationPreparationResult.Success)
            {
                if (prepare == ConnectionCreationPreparationResult.Failed && !_creationOwnerClosed)
                    CreateConnectionFeedbackText = "Подготовка RDP не выполнена. Подключение не создано.";
                return;
            }
        }
        catch (OperationCanceledException) { return; }
        catch
        {
            if (!_creationOwnerClosed && !cancellationToken.IsCancellationRequested)
            {
                CreateConnectionFeedbackText = "Подготовка RDP не выполнена. Подключение не создано.";
                _dialogs.ShowError(_owner, CreateConnectionFeedbackText, "ZenroTec Agent");
            }
            return;
        }

        // Checked again so a Close during preparation stops before anything is registered.
        cancellationToken.ThrowIfCancellationRequested();

        // AccessCode starts empty and is filled only by a later portal sync. ProfileJson holds the
        // full profile, which ApplySelectedConnection reads back; the flat Rdp fields serve as a
        // fallback when that JSON is missing.
        var registryItem = new AgentConnectionRegistryItem
        {
            ConnectionId = connectionId,
            DisplayName = profile.DisplayName ?? "",
            AccessCode = "",
            CreatedUtc = DateTimeOffset.UtcNow.ToString("O"),
            RevokedUtc = null,
            RdpUserName = profile.RdpUserName ?? "",
            RdpFullScreen = profile.RdpFullScreen,
            RdpDesktopWidth = profile.RdpDesktopWidth,
            RdpDesktopHeight = profile.RdpDesktopHeight,
            RdpAdmin = profile.RdpAdmin,
            RdpPromptForCredentials = profile.RdpPromptForCredentials,
            RdpRedirectPrinters = profile.RdpRedirectPrinters,
            ProfileJson = JsonSerializer.Serialize(profile),
        };
        // These two flags choose the catch message. If the service call throws, the result is
        // unknown; if an exception comes after registration, the entry exists locally. If neither
        // flag is set, nothing was registered.
        AgentConnectionSyncResponse? sync = null;
        var committed = false;
        var operationUnknown = false;
        try
        {
            // Uses the service path on every platform except Windows, unless the test override
            // says otherwise.
            if (CreationUsesServiceRegistryOverride ?? !OperatingSystem.IsWindows())
            {
                operationUnknown = true;
                var registerResponse = await _controlClient
                    .SendAsync(new AgentControlRequest { Command = "register_connection", RegistryItem = registryItem }, cancellationToken)
                    .ConfigureAwait(true);
                // A missing or not-Ok reply means nothing was registered, so creation returns with
                // feedback and skips the sync.
                if (registerResponse is null || !registerResponse.Ok)
                {
                    if (!_creationOwnerClosed && !cancellationToken.IsCancellationRequested)
                        CreateConnectionFeedbackText = "Не удалось зарегистрировать подключение. Код не создан.";
                    return;
                }
                committed = true;
                var registeredItems = registerResponse.Status?.ConnectionFiles;
                // The list is replaced from the service's own snapshot, and the new entry is
                // selected by id so the form shows what was actually stored.
                ApplyLinuxRegistrySnapshot(registerResponse.Status);
                cancellationToken.ThrowIfCancellationRequested();
                var serviceCreatedItem = Connections.FirstOrDefault(x => string.Equals(x.ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase));
                SelectedConnection = serviceCreatedItem;
                sync = CreationSyncOverride is null
                    ? await SyncConnectionsToPortalAsync(registeredItems, cancellationToken).ConfigureAwait(true)
                    : await CreationSyncOverride(registeredItems, cancellationToken).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();
                var syncedItem = Connections.FirstOrDefault(x => string.Equals(x.ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase));
                // Sync may rebuild Connections with new instances, so the entry is looked up
                // again. The pre-sync instance is highlighted if the new lookup fails.
                HighlightCreatedConnection(syncedItem ?? serviceCreatedItem);
            }
            else
            {
                // On Windows the entry goes straight into the local registry, and the list and
                // selection are reloaded from it.
                _registry.AddOrReplace(registryItem);
                committed = true;
                RefreshConnections();

                cancellationToken.ThrowIfCancellationRequested();
                var registeredItem = Connections.FirstOrDefault(x => string.Equals(x.ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase));
                SelectedConnection = registeredItem;
                sync = CreationSyncOverride is null
                    ? await SyncConnectionsToPortalAsync(cancellationToken: cancellationToken).ConfigureAwait(true)
                    : await CreationSyncOverride(null, cancellationToken).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();
                var syncedItem = Connections.FirstOrDefault(x => string.Equals(x.ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase));
                HighlightCreatedConnection(syncedItem ?? registeredItem);
            }
        }
        catch
        {
            if (!_creationOwnerClosed && !cancellationToken.IsCancellationRequested)
            {
                CreateConnectionFeedbackText = committed ? "Подключение зарегистрировано локально. Код пока не получен; дождитесь синхронизации с порталом." : operationUnknown ? "Результат регистрации неизвестен. Обновите список подключений перед повторной попыткой." : "Не удалось зарегистрировать подключение. Код не создан.";
                _dialogs.ShowWarning(_owner, CreateConnectionFeedbackText, "ZenroTec Agent");
            }
            return;
        }

        // The code is taken from the sync reply for this connection id. A null reply (for example
        // when no internal API key is configured) or a blank code gives the "code will appear
        // after sync" message.
        var code = sync?.ConnectionCodes.FirstOrDefault(x => string.Equals(x.ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase))?.AccessCode?.Trim();
        if (!string.IsNullOrWhiteSpace(code))
            CreateConnectionFeedbackText = $"Подключение создано. Код: {FormatAccessCodeForDisplay(code)} — передайте его пользователю Viewer.";
        else CreateConnectionFeedbackText = "Подключение зарегистрировано локально. Код появится после синхронизации с порталом.";
    }

    /// <summary>
    /// Sets the highlight now and clears it about three seconds later; the delay task is not
    /// awaited.
    /// </summary>
    private void HighlightCreatedConnection(AgentConnectionRegistryItem? item)
    {
        if (item is null) return;
        item.IsHighlighted = true;
        _ = ClearConnectionHighlightAsync(item);
    }

    private static async Task ClearConnectionHighlightAsync(AgentConnectionRegistryItem item)
    {
        await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        item.IsHighlighted = false;
    }

    /// <summary>
    /// Splits the code into groups of three from the left: "123456789" becomes "123 456 789" and
    /// "12345" becomes "123 45". Codes of three characters or fewer are returned unchanged.
    /// </summary>
    private static string FormatAccessCodeForDisplay(string accessCode)
    {
        if (accessCode.Length <= 3)
        {
            return accessCode;
        }

        var parts = new List<string>();
        for (var index = 0; index < accessCode.Length; index += 3)
        {
            parts.Add(accessCode.Substring(index, Math.Min(3, accessCode.Length - index)));
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Only tells the user that transfer through files is no longer supported and points to the
    /// access code; nothing is written.
    /// </summary>
    private async Task SaveAsConnectionAsync()
    {
        if (SelectedConnection is null)
        {
            return;
        }

        _dialogs.ShowInformation(_owner, "Передача через файлы больше не поддерживается. Используйте код подключения.", "ZenroTec Agent");
        await Task.CompletedTask;
    }

    /// <summary>
    /// Both boxes empty asks for confirmation; the answer decides the result and the password is
    /// null. Different values, or a matching value shorter than MinFilePasswordLength (for example
    /// "abc"), warn and return false. Otherwise the password is returned.
    /// </summary>
    private bool TryBuildOptionalFilePassword(out string? password)
    {
        var pwd = FilePassword;
        var confirm = ConfirmFilePassword;

        if (pwd.Length == 0 && confirm.Length == 0)
        {
            var proceed = _dialogs.ShowConfirmation(_owner, "Создать подключение без дополнительного пароля?", "ZenroTec Agent");
            password = null;
            return proceed;
        }

        if (pwd != confirm)
        {
            _dialogs.ShowWarning(_owner, "Пароли подключения не совпадают.", "ZenroTec Agent");
            password = null;
            return false;
        }

        if (!TryValidateFilePassword(pwd, out var passwordMessage))
        {
            _dialogs.ShowWarning(_owner, passwordMessage, "ZenroTec Agent");
            password = null;
            return false;
        }

        password = pwd;
        return true;
    }

    /// <summary>
    /// A blank display name falls back to "ZenroTec"; otherwise the trimmed name is used.
    /// </summary>
    private static string BuildSuggestedFileName(string displayName)
    {
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            return displayName.Trim();
        }

        return "ZenroTec";
    }

    /// <summary>
    /// Starts from the stored profile JSON, or from the item's flat fields as a desktop-mode
    /// profile when no JSON is stored. JSON that fails to parse or yields null gives an empty
    /// profile. The relay endpoint, agent id and token are always overwritten, and the item's
    /// display name and id win when non-null.
    /// </summary>
    private static ConnectionProfile BuildProfileForSaveAs(AgentConnectionRegistryItem item, string token, string agentId)
    {
        ConnectionProfile profile;
        if (!string.IsNullOrWhiteSpace(item.ProfileJson))
        {
            try
            {
                profile = JsonSerializer.Deserialize<ConnectionProfile>(item.ProfileJson) ?? new ConnectionProfile();
            }
            catch
            {
                profile = new ConnectionProfile();
            }
        }
        else
        {
            profile = new ConnectionProfile
            {
                DisplayName = item.DisplayName ?? "",
                ConnectionId = item.ConnectionId ?? "",
                RdpUserName = item.RdpUserName ?? "",
                RdpFullScreen = item.RdpFullScreen,
                RdpDesktopWidth = item.RdpDesktopWidth,
                RdpDesktopHeight = item.RdpDesktopHeight,
                RdpAdmin = item.RdpAdmin,
                RdpPromptForCredentials = item.RdpPromptForCredentials,
                RdpRedirectPrinters = item.RdpRedirectPrinters,
                RdpLaunchMode = RdpLaunchMode.Desktop,
            };
        }

        profile.RelayHost = "relay.example";
        profile.RelayPort = 17890;
        profile.TargetAgentId = agentId;
        profile.Token = token;
        profile.DisplayName = item.DisplayName ?? profile.DisplayName;
        profile.ConnectionId = item.ConnectionId ?? profile.ConnectionId;

        return profile;
    }

    private static bool TryValidateFilePassword(string password, out string message)
    {
        if (password.Length < MinFilePasswordLength)
        {
            message = $"Пароль для файла должен быть не короче {MinFilePasswordLength} символов.";
            return false;
        }

        message = "";
        return true;
    }

    /// <summary>
    /// Reloads the candidates, reapplies the current search, and re-matches the picker to the typed
    /// user name.
    /// </summary>
    private void RefreshRdpUserCandidates()
    {
        RdpUserCandidates.Clear();
        foreach (var candidate in AgentRdpUserCatalog.GetCandidates())
        {
            RdpUserCandidates.Add(candidate);
        }

        RefreshFilteredRdpUserCandidates();
        SyncSelectedRdpUserCandidate();
        OnPropertyChanged(nameof(HasRdpUserCandidates));
    }

    /// <summary>
    /// An empty search term keeps every candidate. Otherwise a candidate stays when its AccountName
    /// or DisplayText contains the term, ignoring case; for example, "adm" keeps an account named
    /// "Administrator".
    /// </summary>
    private void RefreshFilteredRdpUserCandidates()
    {
        FilteredRdpUserCandidates.Clear();
        var term = RdpUserPickerSearchText.Trim();
        foreach (AgentRdpUserCandidate candidate in RdpUserCandidates)
        {
            if (term.Length == 0
                || candidate.AccountName.Contains(term, StringComparison.OrdinalIgnoreCase)
                || candidate.DisplayText.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                FilteredRdpUserCandidates.Add(candidate);
            }
        }
    }

    /// <summary>Сбрасывает поиск в списке учётных записей.</summary>
    public void ResetRdpUserPickerSearch()
    {
        RdpUserPickerSearchText = "";
    }

    /// <summary>
    /// Writes the backing field through SetField with the property name instead of using the
    /// setter, so the picker updates without writing RdpUserName back. A blank name or no match
    /// clears the selection.
    /// </summary>
    private void SyncSelectedRdpUserCandidate()
    {
        var username = RdpUserName.Trim();
        if (username.Length == 0)
        {
            if (_selectedRdpUserCandidate is not null)
            {
                SetField(ref _selectedRdpUserCandidate, null, nameof(SelectedRdpUserCandidate));
            }

            return;
        }

        // Matches either on exact account name, ignoring case, or on
        // AgentWindowsAccountNames.AreSameAccount, so two different spellings of the same account
        // pick the same candidate.
        var match = RdpUserCandidates.FirstOrDefault(c =>
            string.Equals(c.AccountName, username, StringComparison.OrdinalIgnoreCase)
            || AgentWindowsAccountNames.AreSameAccount(c.AccountName, username));
        if (!ReferenceEquals(_selectedRdpUserCandidate, match))
        {
            SetField(ref _selectedRdpUserCandidate, match, nameof(SelectedRdpUserCandidate));
        }
    }

    /// <summary>
    /// If the registry read throws, ReplaceConnections is not called and the list keeps its
    /// previous contents.
    /// </summary>
    private void RefreshConnections()
    {
        try
        {
            ReplaceConnections(_registry.Snapshot());
        }
        catch
        {
            // ignore registry read errors
        }
    }

    /// <summary>
    /// On Windows this reads the local registry. Elsewhere it asks the service for its status and
    /// applies that snapshot, and falls back to the local registry if the request throws.
    /// </summary>
    public async Task RefreshConnectionsFromServiceAsync()
    {
        if (OperatingSystem.IsWindows())
        {
            RefreshConnections();
            return;
        }

        try
        {
            var response = await _controlClient.SendAsync(
                new AgentControlRequest { Command = "get_status" },
                CancellationToken.None);

            ApplyLinuxRegistrySnapshot(response?.Status);
        }
        catch
        {
            RefreshConnections();
        }
    }

    /// <summary>
    /// The id is captured before awaiting, so a selection change during the update cannot redirect
    /// it. Allow and delete below follow the same pattern.
    /// </summary>
    private async Task RevokeSelectedConnectionAsync()
    {
        var item = SelectedConnection;
        if (item is null)
        {
            return;
        }

        var connectionId = item.ConnectionId;
        await UpdateSelectedConnectionAsync(
            connectionId,
            "revoke_connection",
            registry => registry.Revoke(connectionId));
    }

    private async Task AllowSelectedConnectionAsync()
    {
        var item = SelectedConnection;
        if (item is null)
        {
            return;
        }

        var connectionId = item.ConnectionId;
        await UpdateSelectedConnectionAsync(
            connectionId,
            "allow_connection",
            registry => registry.Allow(connectionId));
    }

    private async Task DeleteSelectedConnectionAsync()
    {
        var item = SelectedConnection;
        if (item is null)
        {
            return;
        }

        var connectionId = item.ConnectionId;
        await UpdateSelectedConnectionAsync(
            connectionId,
            "delete_connection",
            registry => registry.Delete(connectionId));
    }

    /// <summary>
    /// A missing code shows a warning instead of copying. A clipboard failure shows an error, and a
    /// failure of that dialog itself is swallowed.
    /// </summary>
    private void CopySelectedCode()
    {
        try
        {
            var code = SelectedConnection?.AccessCode;
            if (string.IsNullOrWhiteSpace(code))
            {
                _dialogs.ShowWarning(_owner, "Код ещё не присвоен. Дождитесь синхронизации с порталом.", "ZenroTec Agent");
                return;
            }

            _dialogs.CopyToClipboard(_owner, code);
            SelectedCodeCopyStatus = "Скопировано";
        }
        catch (Exception ex)
        {
            try
            {
                _dialogs.ShowError(_owner, "Не удалось скопировать код.\n\n" + ex.Message, "ZenroTec Agent");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Revoke, allow and delete share this method. On Windows the given action updates the local
    /// registry, and the list is reloaded and synced; the sync result is not used. Elsewhere the
    /// named command goes to the service, and its snapshot is applied and synced.
    /// </summary>
    private async Task UpdateSelectedConnectionAsync(string connectionId, string command, Action<AgentConnectionRegistry> windowsUpdate)
    {
        if (string.IsNullOrWhiteSpace(connectionId))
        {
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            windowsUpdate(_registry);
            RefreshConnections();
            await SyncConnectionsToPortalAsync().ConfigureAwait(true);
            return;
        }

        try
        {
            var response = await _controlClient.SendAsync(
                new AgentControlRequest { Command = command, ConnectionId = connectionId },
                CancellationToken.None).ConfigureAwait(true);

            if (response is null || !response.Ok)
            {
                // The service's own message is preferred; a null reply or null message gets the
                // generic text.
                _dialogs.ShowWarning(_owner, response?.Message ?? "Не удалось обновить список подключений.", "ZenroTec Agent");
                return;
            }

            ApplyLinuxRegistrySnapshot(response.Status);
            await SyncConnectionsToPortalAsync(response.Status?.ConnectionFiles).ConfigureAwait(true);
        }
        catch
        {
            _dialogs.ShowWarning(_owner, "Не удалось обновить список подключений.", "ZenroTec Agent");
        }
    }

    /// <summary>
    /// A non-empty list replaces the connections and an empty list clears them. A missing status or
    /// list falls back to the local registry.
    /// </summary>
    private void ApplyLinuxRegistrySnapshot(AgentServiceStatusDto? status)
    {
        var items = status?.ConnectionFiles;
        if (items is { Count: > 0 })
        {
            ReplaceConnections(items);
            return;
        }

        if (items is { Count: 0 })
        {
            ReplaceConnections(Array.Empty<AgentConnectionRegistryItem>());
            return;
        }

        RefreshConnections();
    }

    /// <summary>
    /// Runs on every change to a field that affects warnings. WarningsIntroText has no notifying
    /// setter, so its change and HasWarnings are raised explicitly at the end.
    /// </summary>
    private void RefreshWarnings()
    {
        RefreshRdpUserStatus();

        var uniqueWarnings = BuildSessionWarnings();
        _warnings.Clear();
        foreach (var line in uniqueWarnings)
        {
            _warnings.Add(line);
        }

        // The intro text only appears when at least one warning exists. It says the warnings do
        // not block creation.
        WarningsIntroText = uniqueWarnings.Count == 0
            ? ""
            : "Эти сочетания не блокируют создание, но могут изменить поведение подключения.";

        OnPropertyChanged(nameof(HasWarnings));
        OnPropertyChanged(nameof(WarningsIntroText));
    }

    private void RefreshRdpUserStatus()
    {
        // Readiness is evaluated from the raw RdpUserName and turned into a tone, title and detail
        // for the status area.
        AgentRdpReadinessSummary readiness = AgentRdpReadinessText.BuildUserFieldSummary(
            AgentRdpReadinessChecker.Evaluate(RdpUserName));
        RdpUserStatusTone = readiness.Tone;
        RdpUserStatusTitle = readiness.Title;
        RdpUserStatusDetail = readiness.Detail;
    }

    /// <summary>
    /// Builds the advisory warnings from the current form only; none of them blocks creation. For
    /// example, width "abc" adds the first warning, and FullScreen with width 1920 adds the
    /// full-screen note. A size of "0" does not count as explicit.
    /// </summary>
    private List<string> BuildSessionWarnings()
    {
        var warnings = new List<string>();
        var launchMode = IsRemoteAppMode ? RdpLaunchMode.RemoteApp : RdpLaunchMode.Desktop;
        var hasExplicitWidth = TryReadInt(DesktopWidthText, out var explicitWidth);
        var hasExplicitHeight = TryReadInt(DesktopHeightText, out var explicitHeight);
        var hasExplicitSize = (hasExplicitWidth && explicitWidth > 0) || (hasExplicitHeight && explicitHeight > 0);
        var monitorsText = SelectedMonitors.Trim();
        var remoteAppProgram = RemoteAppProgram.Trim();
        var remoteAppFile = RemoteAppFile.Trim();
        var alternateShell = AlternateShell.Trim();
        var hasRemoteAppFields =
            remoteAppProgram.Length > 0
            || RemoteAppName.Trim().Length > 0
            || remoteAppFile.Length > 0
            || RemoteAppCommandLine.Trim().Length > 0
            || RemoteAppIcon.Trim().Length > 0;

        // A blank field counts as valid (0), so this warning appears only for text TryReadInt
        // rejects.
        if (!hasExplicitWidth || !hasExplicitHeight)
        {
            warnings.Add("[Важно] Ширина и высота должны быть неотрицательными целыми числами. Иначе будет использовано значение по умолчанию.");
        }

        if ((FullScreen ?? false) && hasExplicitSize)
        {
            warnings.Add("[Информация] При полном экране `desktopwidth` и `desktopheight` часто игнорируются клиентом mstsc.");
        }

        if ((UseMultiMon ?? false) && hasExplicitSize)
        {
            warnings.Add("[Предупреждение] Несколько мониторов вместе с явной шириной/высотой могут дать неоднозначный размер сессии.");
        }

        if ((UseMultiMon ?? false) && monitorsText.Length == 0)
        {
            warnings.Add("[Информация] Включен режим нескольких мониторов без списка `selectedmonitors` — mstsc выберет экраны по своим правилам.");
        }

        if ((PromptForCredentials ?? false) && !string.IsNullOrWhiteSpace(RdpUserName))
        {
            warnings.Add("[Информация] Предзаполненный пользователь вместе с запросом учетных данных не гарантирует бесшовный вход.");
        }

        // Null RedirectDrives counts as off, so a drive list with the indeterminate checkbox also
        // warns.
        if (!(RedirectDrives ?? false) && DrivesToRedirect.Trim().Length > 0)
        {
            warnings.Add("[Предупреждение] Указан список `drivestoredirect`, но редирект дисков выключен — значение может быть проигнорировано.");
        }

        if ((AudioCapture ?? false))
        {
            // An unset audio mode is treated as local playback, so only an explicit DoNotPlay
            // choice warns.
            var audioMode = ReadOptionalAudioMode() ?? RdpAudioPlaybackMode.PlayOnLocalComputer;
            if (audioMode == RdpAudioPlaybackMode.DoNotPlay)
            {
                warnings.Add("[Информация] Микрофон включен, но воспроизведение звука отключено. Обычно это допустимо, но может выглядеть неожиданно.");
            }
        }

        // In RemoteApp mode, checks for a missing program and desktop-only screen options. In
        // desktop mode it only checks whether any RemoteApp field is filled.
        if (launchMode == RdpLaunchMode.RemoteApp)
        {
            if (remoteAppProgram.Length == 0)
            {
                warnings.Add("[Важно] Для режима RemoteApp обычно нужен `remoteapplicationprogram`, иначе будет неясно, что запускать.");
            }

            if ((FullScreen ?? false) || (UseMultiMon ?? false) || (DisplayConnectionBar ?? false) || monitorsText.Length > 0)
            {
                warnings.Add("[Предупреждение] Часть экранных опций ориентирована на полный рабочий стол и может не иметь смысла в RemoteApp.");
            }
        }
        else if (hasRemoteAppFields)
        {
            warnings.Add("[Информация] Заполнены поля RemoteApp, но выбран режим рабочего стола — эти значения не будут записаны в `.rdp` как RemoteApp.");
        }

        // In desktop mode a filled RemoteApp file triggers both this note and the general
        // RemoteApp-fields note above.
        if (remoteAppFile.Length > 0 && launchMode != RdpLaunchMode.RemoteApp)
        {
            warnings.Add("[Информация] `remoteapplicationfile` без режима RemoteApp будет проигнорирован.");
        }

        if (alternateShell.Length > 0 && remoteAppProgram.Length > 0)
        {
            warnings.Add("[Предупреждение] Одновременное использование `alternate shell` и `remoteapplicationprogram` может вести себя по-разному в зависимости от конфигурации RDS.");
        }

        return warnings;
    }

    /// <summary>
    /// The null "По умолчанию" entry gives null; any other value is cast to the enum as is.
    /// </summary>
    private RdpAudioPlaybackMode? ReadOptionalAudioMode()
    {
        return SelectedAudioModeItem?.Value is int v ? (RdpAudioPlaybackMode)v : null;
    }

    /// <summary>
    /// Blank or whitespace input gives 0 and true. NumberStyles.Integer allows surrounding spaces
    /// and a sign, so " 1280 " gives 1280. A negative number such as "-5" is parsed but rejected by
    /// the value &gt;= 0 check.
    /// </summary>
    private static bool TryReadInt(string? s, out int value)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0)
        {
            value = 0;
            return true;
        }

        return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value >= 0;
    }

    /// <summary>
    /// Each list starts with a null-valued "По умолчанию" entry, which turns into a null profile
    /// field. FindOption never matches it, because an int search value is never equal to null.
    /// </summary>
    private static ObservableCollection<ComboIntItem> CreateAudioModeOptions()
    {
        return new ObservableCollection<ComboIntItem>(new[]
        {
            new ComboIntItem("По умолчанию", null),
            new ComboIntItem("На этом компьютере", (int)RdpAudioPlaybackMode.PlayOnLocalComputer),
            new ComboIntItem("На удаленном компьютере", (int)RdpAudioPlaybackMode.PlayOnRemoteComputer),
            new ComboIntItem("Отключить", (int)RdpAudioPlaybackMode.DoNotPlay),
        });
    }

    private static ObservableCollection<ComboIntItem> CreateAuthenticationLevelOptions()
    {
        return new ObservableCollection<ComboIntItem>(new[]
        {
            new ComboIntItem("По умолчанию", null),
            new ComboIntItem("0 - подключаться без предупреждения", 0),
            new ComboIntItem("1 - не подключаться", 1),
            new ComboIntItem("2 - показать предупреждение", 2),
            new ComboIntItem("3 - без требования", 3),
        });
    }

    private static ObservableCollection<ComboIntItem> CreateConnectionTypeOptions()
    {
        return new ObservableCollection<ComboIntItem>(new[]
        {
            new ComboIntItem("По умолчанию", null),
            new ComboIntItem("1", 1),
            new ComboIntItem("2", 2),
            new ComboIntItem("3", 3),
            new ComboIntItem("4", 4),
            new ComboIntItem("5", 5),
            new ComboIntItem("6", 6),
            new ComboIntItem("7 (LAN)", 7),
        });
    }

    private static ObservableCollection<ComboIntItem> CreateGatewayUsageMethodOptions()
    {
        return new ObservableCollection<ComboIntItem>(new[]
        {
            new ComboIntItem("По умолчанию", null),
            new ComboIntItem("0 - не использовать gateway", 0),
            new ComboIntItem("1 - всегда использовать gateway", 1),
            new ComboIntItem("2 - если прямое соединение недоступно", 2),
            new ComboIntItem("3 - системные настройки", 3),
            new ComboIntItem("4 - не использовать, обход локальных адресов", 4),
        });
    }

    private static ObservableCollection<ComboIntItem> CreateGatewayCredentialsSourceOptions()
    {
        return new ObservableCollection<ComboIntItem>(new[]
        {
            new ComboIntItem("По умолчанию", null),
            new ComboIntItem("0 - пароль (NTLM)", 0),
            new ComboIntItem("1 - смарт-карта", 1),
            new ComboIntItem("2 - текущий пользователь", 2),
            new ComboIntItem("3 - basic auth", 3),
            new ComboIntItem("4 - выбрать позже", 4),
            new ComboIntItem("5 - cookie-based auth", 5),
        });
    }

    private static ObservableCollection<ComboIntItem> CreateGatewayProfileUsageOptions()
    {
        return new ObservableCollection<ComboIntItem>(new[]
        {
            new ComboIntItem("По умолчанию", null),
            new ComboIntItem("0 - профиль администратора", 0),
            new ComboIntItem("1 - явные настройки пользователя", 1),
        });
    }

    /// <summary>
    /// Returns the first entry whose Value equals the given number, or null when none does. Callers
    /// supply their own fallback entry.
    /// </summary>
    private static ComboIntItem? FindOption(IEnumerable<ComboIntItem> options, int value)
    {
        return options.FirstOrDefault(x => x.Value == value);
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Returns true only on a real change. Setters rely on this to skip RefreshWarnings and the
    /// derived notifications when the same value is assigned again.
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
    /// Returns null without contacting the portal when no internal API key is configured. It syncs
    /// either the given service snapshot or the local registry contents. Any exception, including
    /// cancellation, is swallowed and yields null, which callers treat as "no code yet".
    /// </summary>
    private async Task<AgentConnectionSyncResponse?> SyncConnectionsToPortalAsync(IReadOnlyList<AgentConnectionRegistryItem>? snapshot = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // On Linux the settings the daemon reads (015 LinuxAgentOptionsLoader): appsettings.json,
            // then /etc/zenrotec-agent/appsettings.json, the environment, agent-options.json.
            var options = OperatingSystem.IsLinux()
                ? AgentOptionsStore.LoadEffectiveOptions(LinuxPlatformServices.Instance,
                    AgentOptionsLoader.LoadFromBasePath(AppContext.BaseDirectory, ["/etc/zenrotec-agent/appsettings.json"]))
                : AgentOptionsStore.LoadEffectiveOptions();
            if (!AgentBillingSettings.HasInternalApiKey(options))
                return null;
            var agentId = _getAgentId();
            // The list is copied to an array, so the sync request and the later code update work
            // on the same set of items.
            var items = (snapshot ?? _registry.Snapshot()).ToArray();
            var sync = new PortalConnectionSyncClient(options, Microsoft.Extensions.Logging.Abstractions.NullLogger<PortalConnectionSyncClient>.Instance);
            var response = await sync.TrySyncAsync(agentId, items, cancellationToken).ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();
            // Codes are applied only after a completed sync; a null response (no answer, an error
            // status or no agent id) leaves the codes as they are.
            if (response is not null)
                ApplyAccessCodes(items, response.ConnectionCodes);
            return response;
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Maps each connection id in the reply, trimmed and ignoring case, to its trimmed code. A
    /// duplicate id makes ToDictionary throw, which the caller's catch turns into a null result.
    /// Changed items are written back to the local registry one by one, and a failed write skips
    /// that item.
    /// </summary>
    private void ApplyAccessCodes(IReadOnlyList<AgentConnectionRegistryItem> snapshot, IReadOnlyList<AgentConnectionCodeInfo>? connectionCodes)
    {
        var codes = (connectionCodes ?? Array.Empty<AgentConnectionCodeInfo>())
            .Where(x => !string.IsNullOrWhiteSpace(x.ConnectionId))
            .ToDictionary(x => x.ConnectionId.Trim(), x => x.AccessCode?.Trim() ?? "", StringComparer.OrdinalIgnoreCase);
        var changed = false;
        foreach (var item in snapshot)
        {
            // Revoked entries always lose their code, and entries missing from the reply get an
            // empty code. For example, a revoked entry holding "123456" is cleared even if the
            // portal still lists a code for it.
            var nextCode = item.IsRevoked ? "" : codes.TryGetValue(item.ConnectionId, out var code) ? code : "";
            if (string.Equals(item.AccessCode ?? "", nextCode, StringComparison.Ordinal))
                continue;
            item.AccessCode = nextCode;
            try
            {
                _registry.AddOrReplace(item);
                changed = true;
            }
            catch
            {
            }
        }

        // The list is reloaded from the registry only when at least one code actually changed.
        if (changed)
            RefreshConnections();
    }

}
