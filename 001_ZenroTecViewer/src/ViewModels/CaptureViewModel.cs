/*
 * Runs a remote screen-viewing session for a WPF view. It connects through CaptureClientService,
 * picks a Windows or desktop session and a display, draws incoming pixel frames into a
 * WriteableBitmap, and forwards mouse and keyboard input when input control is on. Connection
 * state moves through SetBusyState, SetConnected, ResetToIdle and SetFailed, and those methods
 * raise the computed properties and command states the view binds to. Capture and chat events can
 * arrive off the UI thread, so most handlers pass their work through Dispatch. Shared helpers map
 * points between stage coordinates, frame-local bitmap pixels and remote desktop pixels, allowing
 * for letterboxing, the selected display and the magnifier transform. Recording, chat, clipboard,
 * sound and the magnifier overlay all depend on the same connection flags and are torn down
 * together on disconnect or failure.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;
using ZenroTec.Viewer.Services;
using ZenroTec.Agent.Capture;
using ZenroTec.Agent.Control;
using ZenroTec.Wpf.Commands;
using Microsoft.Win32;

namespace ZenroTec.Viewer.ViewModels;

/// <summary>
/// Besides the view bindings, it serves as the session controller and the chat window's view model.
/// Dispose detaches every handler this class attached to the capture client, then disposes the chat
/// and capture clients it was given.
/// </summary>
internal sealed class CaptureViewModel : INotifyPropertyChanged, IViewerSessionController, IDisposable, ICaptureChatWindowViewModel
{
    private readonly CaptureClientService _captureClient;
    /// <summary>
    /// Full frames go through this mailbox rather than being drawn straight from the capture event.
    /// The mailbox is built with Dispatch and RenderFullFrame as its two callbacks.
    /// </summary>
    private readonly LatestFrameMailbox<PooledPixelBuffer> _renderMailbox;
    private readonly CaptureChatClientService _chatClient;
    /// <summary>
    /// This field is not readonly because StartSessionAsync swaps in the refreshed parameters
    /// returned by _refreshConnectionAsync on a retry.
    /// </summary>
    private ViewerConnectionParams _connection;
    /// <summary>
    /// This delegate is optional. When it is null, every retry reuses the connection parameters
    /// passed to the constructor.
    /// </summary>
    private readonly Func<CancellationToken, Task<ViewerConnectionParams?>>? _refreshConnectionAsync;
    /// <summary>
    /// Becomes true once ConnectAsync succeeds. StartSessionAsync closes the old transport first
    /// when the flag is set, and ResetToIdle and SetFailed clear it.
    /// </summary>
    private bool _transportOpened;
    /// <summary>
    /// Counts StartSessionAsync runs since the last grant refresh. A non-zero value tells the next
    /// run that it is a retry.
    /// </summary>
    private int _startAttempts;
    private readonly CaptureChatBootstrap? _chatBootstrap;
    private readonly string _portalBaseUrl;
    private readonly AgentAvailabilityService _availability;
    private readonly ILogger<CaptureViewModel> _logger;
    private readonly ILogger<FileManagerViewModel> _fileManagerLogger;
    private readonly Func<Task> _chooseAnotherConnectionAsync;
    private readonly Func<bool> _canChooseAnotherConnection;
    private readonly string _chatSenderName;
    /// <summary>
    /// These two handlers are kept in fields, unlike the other lambda handlers, so that Dispose can
    /// detach the same delegate instances it attached.
    /// </summary>
    private readonly Action<string> _onNoticeReceived;
    private readonly Action<string> _onFatalErrorReceived;
    /// <summary>
    /// Owned per start attempt. StartSessionAsync cancels and replaces it, DisconnectAsync cancels
    /// it, and Dispose cancels and disposes it.
    /// </summary>
    private CancellationTokenSource? _sessionCts;
    private bool _autoConnectTriggered;
    private bool _isChoosingAnotherConnection;
    private bool _isConnecting;
    private bool _isConnected;
    private bool _isDisconnecting;
    private bool _hasError;
    /// <summary>
    /// These initial texts are shown before any connect attempt. ResetToIdle writes the same title
    /// back.
    /// </summary>
    private string _stateTitle = "Готово к просмотру";
    private string _statusMessage = "Подготавливаем просмотр экрана.";
    private string _errorHint = "";
    private bool _isFrameLoading = true;
    private ImageSource? _frameImage;
    private WriteableBitmap? _bitmap;
    private int _virtualLeft;
    private int _virtualTop;
    private int _virtualWidth;
    private int _virtualHeight;
    private int _frameWidth;
    private int _frameHeight;
    private bool _captureOpened;
    /// <summary>
    /// Set by ApplyDisplays while it rebuilds the display list, so that restoring the previous
    /// selection does not start a SwitchDisplayAsync round trip.
    /// </summary>
    private bool _suppressDisplaySwitch;
    /// <summary>
    /// The size of the view area that holds the frame, pushed in by UpdateStageSize. Every
    /// stage-to-desktop mapping treats a width or height of 1 or less as not yet laid out.
    /// </summary>
    private Size _lastStageSize;
    private bool _isSessionPickerVisible;
    private bool _isRemoteCursorOverlayEnabled;
    /// <summary>
    /// The remote pointer position in desktop pixels, as last reported by OnCursorStateReceived.
    /// UpdateCursorPlacement and the recorder's cursor drawing map it into frame coordinates.
    /// </summary>
    private int _remoteCursorDesktopX;
    private int _remoteCursorDesktopY;
    private CaptureSessionOption? _selectedSession;
    /// <summary>
    /// Non-null only while ResolveInitialSessionAsync waits for the user to pick a session.
    /// SelectSessionAsync, CancelSessionSelection, ResetToIdle and SetFailed complete it.
    /// </summary>
    private TaskCompletionSource<CaptureSessionOption?>? _pendingSessionSelection;
    private bool _remoteCursorVisible;
    private CaptureDisplayOption? _selectedDisplay;
    private bool _isInputControlEnabled;
    private bool _isSoundEnabled;
    private bool _isRecording;
    /// <summary>
    /// The value -1000 parks the cursor overlay outside the visible stage. UpdateCursorPlacement
    /// writes the same value whenever it cannot place the cursor.
    /// </summary>
    private double _remoteCursorLeft = -1000;
    private double _remoteCursorTop = -1000;
    private bool _isSoundAvailable = true;
    private string _recordingElapsedText = "00:00";
    private double _magnifierZoom = 2;
    private bool _isChatOpen;
    private int _chatUnreadCount;
    private bool _isChatConnected;
    private string _chatInputText = "";
    private string _chatStatus = "Чат недоступен.";
    private string _footerStreamLine = "";
    private string _footerStreamTooltip = "";
    /// <summary>
    /// Decides when the "connected" operator activity may be published. SetBusyState resets it, and
    /// each rendered frame is recorded into it.
    /// </summary>
    private readonly CaptureSessionActivityGate _operatorActivityGate = new();
    public CaptureViewModel(
        CaptureClientService captureClient,
        CaptureChatClientService chatClient,
        ViewerConnectionParams connection,
        CaptureChatBootstrap? chatBootstrap,
        string portalBaseUrl,
        AgentAvailabilityService availability,
        ILogger<CaptureViewModel> logger,
        ILogger<FileManagerViewModel> fileManagerLogger,
        ILogger<TaskManagerViewModel> taskManagerLogger,
        Func<Task> chooseAnotherConnectionAsync,
        Func<bool> canChooseAnotherConnection,
        Func<CancellationToken, Task<ViewerConnectionParams?>>? refreshConnectionAsync = null)
    {
        _captureClient = captureClient;
        // The view model owns the mailbox and disposes it in Dispose. Frames published after that
        // point go to a disposed mailbox.
        _renderMailbox = new LatestFrameMailbox<PooledPixelBuffer>(Dispatch, RenderFullFrame);
        _clipboardService = new CaptureClipboardService(captureClient, logger);
        // The clipboard service can report status from any thread, so its messages are marshalled
        // through Dispatch before they touch StatusMessage.
        _clipboardService.StatusChanged += message =>
        {
            Dispatch(() => StatusMessage = message);
        };
        _chatClient = chatClient;
        _connection = connection;
        _chatBootstrap = chatBootstrap;
        _portalBaseUrl = portalBaseUrl;
        _availability = availability;
        _logger = logger;
        _fileManagerLogger = fileManagerLogger;
        _chooseAnotherConnectionAsync = chooseAnotherConnectionAsync;
        _canChooseAnotherConnection = canChooseAnotherConnection;
        _refreshConnectionAsync = refreshConnectionAsync;
        // The sender name is read once here. It is used both to sign outgoing chat messages and
        // activities and to recognise the viewer's own messages in the history.
        _chatSenderName = _captureClient.GetRemoteOperatorDisplayName();
        FileManager = new FileManagerViewModel(_captureClient, _fileManagerLogger);
        TaskManager = new TaskManagerViewModel(_captureClient, taskManagerLogger);
        _sessionRecorder = new CaptureSessionRecorder(logger);
        _sessionRecorder.Failed += OnRecordingFailed;
        // A DispatcherTimer ticks on the UI thread. Each second RefreshRecordingElapsed updates
        // the elapsed text while IsRecording is true.
        _recordingTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _recordingTimer.Tick += (_, _) => RefreshRecordingElapsed();

        AvailableDisplays = new ObservableCollection<CaptureDisplayOption>();
        AvailableWindowsSessions = new ObservableCollection<CaptureSessionOption>();
        ChatMessages = new ObservableCollection<CaptureChatMessageItem>();

        // Connect stays disabled while a start is already running or while another connection is
        // being chosen. StartSessionAsync checks the same two flags again.
        ConnectCommand = new RelayCommand(_ => StartSessionTrackedAsync(), _ => !_isConnecting && !_isChoosingAnotherConnection);
        // The disconnect runs fire-and-forget, so the command finishes at once. DisconnectAsync
        // itself ignores a second request while _isDisconnecting is set.
        DisconnectCommand = new RelayCommand(_ =>
        {
            _ = DisconnectAsync("user_command");
            return Task.CompletedTask;
        }, _ => _isConnecting || _isConnected || _isDisconnecting);
        ChooseAnotherConnectionCommand = new RelayCommand(_ => ChooseAnotherConnectionAsync(), _ => !_isChoosingAnotherConnection && CanChooseAnotherConnection);
        // The session picker is also allowed while connecting, because the initial session choice
        // uses the same picker during StartSessionAsync.
        ToggleSessionPickerCommand = new RelayCommand(_ => ToggleSessionPickerAsync(), _ => IsCaptureActive || IsConnecting);
        ToggleRemoteCursorOverlayCommand = new RelayCommand(_ =>
        {
            ToggleRemoteCursorOverlay();
            return Task.CompletedTask;
        }, _ => IsCaptureActive);
        ToggleInputControlCommand = new RelayCommand(_ => ToggleInputControlAsync(), _ => IsCaptureActive);
        ToggleSoundCommand = new RelayCommand(_ => ToggleSoundAsync(), _ => IsCaptureActive);
        ToggleRecordingCommand = new RelayCommand(_ => ToggleRecordingAsync(), _ => IsCaptureActive);
        ToggleMagnifierCommand = new RelayCommand(async _ =>
        {
            ToggleMagnifier();
            await Task.CompletedTask;
        }, _ => IsCaptureActive);
        SendCtrlAltDelCommand = new RelayCommand(_ => SendCtrlAltDelAsync(), _ => IsCaptureActive);
        // The chat toggle is always enabled. ToggleChatPanelAsync reports in ChatStatus when the
        // connection has no chat.
        ToggleChatCommand = new RelayCommand(_ => ToggleChatPanelAsync(), _ => true);
        SendChatMessageCommand = new RelayCommand(_ => SendChatMessageAsync(), _ => CanSendChatMessage);
        // Each capture-client event subscribed here is detached in Dispose. Frames, HUD snapshots
        // and layout, cursor, region, reset, clipboard and audio events all enter the view model
        // through these handlers.
        _captureClient.VideoFrameReceived += OnVideoFrameReceived;
        _captureClient.StreamHudUpdated += OnStreamHudUpdated;
        _captureClient.DisplayLayoutReceived += OnDisplayLayoutReceived;
        _captureClient.CursorStateReceived += OnCursorStateReceived;
        _captureClient.RoiSurfaceReceived += OnRoiSurfaceReceived;
        _captureClient.DirtyRectsReceived += OnDirtyRectsReceived;
        _captureClient.MoveRectsReceived += OnMoveRectsReceived;
        _captureClient.DesktopResetReceived += OnDesktopResetReceived;
        _onNoticeReceived = message =>
        {
            Dispatch(() => StatusMessage = message);
        };
        _captureClient.NoticeReceived += _onNoticeReceived;
        // A fatal error from the host turns into SetFailed, except while a disconnect is running.
        // That way the user's own disconnect ends in ResetToIdle and not in an error state.
        _onFatalErrorReceived = message =>
        {
            Dispatch(() =>
            {
                if (_isDisconnecting)
                {
                    return;
                }

                SetFailed(ViewerErrorMessages.GetFailureTitle("session_ended_by_host"), message);
            });
        };
        _captureClient.FatalErrorReceived += _onFatalErrorReceived;
        _captureClient.ClipboardManifestReceived += OnRemoteClipboardManifestReceived;
        _captureClient.AudioStateReceived += OnAudioStateReceived;
        _captureClient.AudioPcmDecoded += OnAudioPcmDecoded;
        // Chat history and messages are applied on the UI thread, because ChatMessages is an
        // ObservableCollection bound to the view.
        _chatClient.HistoryReceived += messages =>
        {
            Dispatch(() =>
            {
                ApplyChatHistory(messages);
            });
        };
        _chatClient.MessageReceived += message =>
        {
            Dispatch(() =>
            {
                AppendChatMessage(message);
            });
        };
        // The remote side can ask for the panel to open. A blank target or the target "viewer",
        // compared case-insensitively, opens it here; any other target is ignored.
        _chatClient.PanelOpenRequested += target =>
        {
            Dispatch(() =>
            {
                if (string.IsNullOrWhiteSpace(target) || string.Equals(target, "viewer", StringComparison.OrdinalIgnoreCase))
                {
                    SetChatOpen(true);
                }
            });
        };
        // A chat error marks chat as disconnected and re-evaluates the commands, so sending is
        // disabled until ConnectChatAsync succeeds again.
        _chatClient.ErrorReceived += message =>
        {
            Dispatch(() =>
            {
                ChatStatus = message;
                _isChatConnected = false;
                OnPropertyChanged(nameof(IsChatConnected));
                RaiseCommandStates();
            });
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? ChatScrollToEndRequested;

    public ObservableCollection<CaptureDisplayOption> AvailableDisplays { get; }
    public ObservableCollection<CaptureSessionOption> AvailableWindowsSessions { get; }
    public ObservableCollection<CaptureChatMessageItem> ChatMessages { get; }
    public FileManagerViewModel FileManager { get; }
    public TaskManagerViewModel TaskManager { get; }

    public ICommand ConnectCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand ChooseAnotherConnectionCommand { get; }
    public ICommand ToggleSessionPickerCommand { get; }
    public ICommand ToggleRemoteCursorOverlayCommand { get; }
    public ICommand ToggleInputControlCommand { get; }
    public ICommand ToggleSoundCommand { get; }
    public ICommand ToggleRecordingCommand { get; }
    public ICommand ToggleMagnifierCommand { get; }
    public ICommand SendCtrlAltDelCommand { get; }
    public ICommand ToggleChatCommand { get; }
    public ICommand SendChatMessageCommand { get; }

    public bool IsConnected => _isConnected;

    public bool IsConnecting
    {
        get => _isConnecting;
        private set => SetField(ref _isConnecting, value);
    }

    public bool IsDisconnecting
    {
        get => _isDisconnecting;
        private set => SetField(ref _isDisconnecting, value);
    }

    public bool HasError
    {
        get => _hasError;
        private set => SetField(ref _hasError, value);
    }

    /// <summary>
    /// Retrying is possible only when the view model is neither connecting nor connected. A failed
    /// or idle state both qualify.
    /// </summary>
    public bool CanRetry => !_isConnecting && !_isConnected;

    public bool CanChooseAnotherConnection => _canChooseAnotherConnection();

    /// <summary>
    /// Falls back to a fixed title when the connection has no display name. The recording file name
    /// is also built from this value.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(_connection.DisplayName)
        ? "Просмотр экрана"
        : _connection.DisplayName!;

    /// <summary>
    /// The gate for most session features. It needs a live connection and an opened capture, and it
    /// turns false as soon as a disconnect starts.
    /// </summary>
    public bool IsCaptureActive => _isConnected && _captureOpened && !_isDisconnecting;

    /// <summary>
    /// The "all" entry is always in AvailableDisplays, so only "single" entries count. With no
    /// monitors reported, the display picker stays hidden.
    /// </summary>
    public bool HasAnyDisplays => AvailableDisplays.Count(item => string.Equals(item.Mode, "single", StringComparison.Ordinal)) > 0;

    public bool ShowDisplayPicker => IsCaptureActive && HasAnyDisplays;

    public bool ShowSessionSwitcher => IsCaptureActive;

    public bool IsSessionPickerVisible
    {
        get => _isSessionPickerVisible;
        set => SetField(ref _isSessionPickerVisible, value);
    }

    public string SelectedSessionName => _selectedSessionName;

    /// <summary>
    /// Chat is offered only when the bootstrap is present, enabled and carries a non-blank ticket.
    /// </summary>
    public bool IsChatAvailable => _chatBootstrap?.Enabled == true && !string.IsNullOrWhiteSpace(_chatBootstrap.Ticket);

    public bool IsChatConnected => _isChatConnected;

    /// <summary>
    /// Opening the panel clears the unread count and asks the view to scroll to the newest message.
    /// Closing it changes nothing else.
    /// </summary>
    public bool IsChatOpen
    {
        get => _isChatOpen;
        private set
        {
            // SetField returns false when the value is unchanged, so repeated sets do not reset
            // the unread count or scroll again.
            if (!SetField(ref _isChatOpen, value))
            {
                return;
            }

            if (value)
            {
                ChatUnreadCount = 0;
                RequestChatScrollToEnd();
            }
        }
    }

    /// <summary>
    /// Each change also raises HasChatUnread, because that property is computed from this count and
    /// has no setter of its own.
    /// </summary>
    public int ChatUnreadCount
    {
        get => _chatUnreadCount;
        private set
        {
            if (!SetField(ref _chatUnreadCount, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasChatUnread));
        }
    }

    public bool HasChatUnread => ChatUnreadCount > 0;

    /// <summary>
    /// The chat button stays usable whether or not chat is connected, so the user can open the
    /// panel and see its status. It is disabled only during a disconnect or when chat is not
    /// offered.
    /// </summary>
    public bool IsChatButtonEnabled => IsChatAvailable && !_isDisconnecting;

    public bool IsFileManagerAvailable => IsCaptureActive;
    public bool IsTerminalAvailable => IsCaptureActive;
    public bool IsTaskManagerAvailable => IsCaptureActive;

    internal CaptureClientService TerminalClient => _captureClient;

    /// <summary>
    /// Typing changes whether a message can be sent, so each edit raises CanSendChatMessage and the
    /// send command's CanExecute.
    /// </summary>
    public string ChatInputText
    {
        get => _chatInputText;
        set
        {
            if (!SetField(ref _chatInputText, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanSendChatMessage));
            OnPropertyChanged(nameof(IsChatButtonEnabled));
            (SendChatMessageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public string ChatStatus
    {
        get => _chatStatus;
        private set
        {
            if (SetField(ref _chatStatus, value))
            {
                RaiseFooterProperties();
            }
        }
    }

    /// <summary>
    /// Sending needs chat to be offered, the session to be connected, the chat client to be
    /// connected, and non-blank input. All four are checked again on each CanExecute query.
    /// </summary>
    public bool CanSendChatMessage => IsChatAvailable && _isConnected && _isChatConnected && !string.IsNullOrWhiteSpace(ChatInputText);

    public enum CaptureHotkeyKind
    {
        CtrlAltDel,
        CtrlShiftEsc,
        AltTab,
        Windows,
        WindowsD,
        WindowsR,
    }

    /// <summary>
    /// Does nothing unless capture is active. A failed send is logged and its exception text is put
    /// into ErrorHint instead of being rethrown to the caller.
    /// </summary>
    public async Task SendHotkeyAsync(CaptureHotkeyKind hotkey)
    {
        if (!IsCaptureActive)
        {
            return;
        }

        try
        {
            switch (hotkey)
            {
                case CaptureHotkeyKind.CtrlAltDel:
                    // Ctrl+Alt+Del has its own client call. The other combinations go through
                    // SendKeyChordAsync as lists of numeric key codes in press order, and the
                    // status text set after each one names the combination.
                    await _captureClient.SendCtrlAltDelAsync().ConfigureAwait(true);
                    StatusMessage = "Комбинация Ctrl+Alt+Del отправлена.";
                    break;
                case CaptureHotkeyKind.CtrlShiftEsc:
                    await _captureClient.SendKeyChordAsync([17, 16, 27]).ConfigureAwait(true);
                    StatusMessage = "Комбинация Ctrl+Shift+Esc отправлена.";
                    break;
                case CaptureHotkeyKind.AltTab:
                    await _captureClient.SendKeyChordAsync([18, 9]).ConfigureAwait(true);
                    StatusMessage = "Комбинация Alt+Tab отправлена.";
                    break;
                case CaptureHotkeyKind.Windows:
                    await _captureClient.SendKeyChordAsync([91]).ConfigureAwait(true);
                    StatusMessage = "Клавиша Win отправлена.";
                    break;
                case CaptureHotkeyKind.WindowsD:
                    await _captureClient.SendKeyChordAsync([91, 68]).ConfigureAwait(true);
                    StatusMessage = "Комбинация Win+D отправлена.";
                    break;
                case CaptureHotkeyKind.WindowsR:
                    await _captureClient.SendKeyChordAsync([91, 82]).ConfigureAwait(true);
                    StatusMessage = "Комбинация Win+R отправлена.";
                    break;
                // An unknown enum value returns before ErrorHint is cleared, so any earlier hint
                // stays visible.
                default:
                    return;
            }

            ErrorHint = "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send capture hotkey {Hotkey}", hotkey);
            StatusMessage = "Не удалось отправить горячую клавишу.";
            ErrorHint = ex.Message;
        }
    }

    /// <summary>
    /// Turning control off also releases every key still held remotely, so no key stays down on the
    /// remote machine after input stops.
    /// </summary>
    public bool IsInputControlEnabled
    {
        get => _isInputControlEnabled;
        private set
        {
            if (!SetField(ref _isInputControlEnabled, value))
            {
                return;
            }

            if (!value)
            {
                ReleaseRemoteKeys("input_control_disabled");
            }

            OnPropertyChanged(nameof(InputControlButtonText));
            OnPropertyChanged(nameof(InputControlStateText));
            RaiseFooterProperties();
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Turning the magnifier off invalidates the remembered mouse point and raises the transform
    /// notification, so the view falls back to scale 1 with no offset.
    /// </summary>
    public bool IsMagnifierEnabled
    {
        get => _isMagnifierEnabled;
        private set
        {
            if (!SetField(ref _isMagnifierEnabled, value))
            {
                return;
            }

            OnPropertyChanged(nameof(MagnifierButtonText));
            if (!value)
            {
                _magnifierMouseValid = false;
                OnPropertyChanged(MagnifierTransformChanged);
            }
        }
    }

    public double MagnifierZoom
    {
        get => _magnifierZoom;
        set => SetMagnifierZoom(value);
    }

    /// <summary>
    /// The cap is the shorter frame edge divided by 80, floored, with a minimum of 2. A 2560×1440
    /// frame gives 18; before any frame arrives the defaults give 1080/80 = 13.5, which floors to
    /// 13.
    /// </summary>
    public double MagnifierMaxZoom =>
        Math.Max(2, Math.Floor(Math.Min(_frameWidth > 0 ? _frameWidth : 1920, _frameHeight > 0 ? _frameHeight : 1080) / 80.0));

    /// <summary>
    /// The magnifier code raises only this name, which equals nameof(MagnifierScale), when the
    /// transform changes. No separate notification is raised for MagnifierOffsetX or
    /// MagnifierOffsetY.
    /// </summary>
    internal const string MagnifierTransformChanged = "MagnifierScale";

    public double MagnifierScale => _isMagnifierEnabled
        ? _magnifierZoom
        : 1.0;

    /// <summary>
    /// The translation keeps the mouse point fixed under the zoom. A stage point p is shown at p·z
    /// + m·(1−z). With z = 2 and m.X = 400 the offset is −400, and p = 400 still lands at 800 − 400
    /// = 400.
    /// </summary>
    public double MagnifierOffsetX => _isMagnifierEnabled && _magnifierMouseValid && _lastStageSize.Width > 0
        ? _magnifierMouseStage.X * (1 - _magnifierZoom)
        : 0;

    public double MagnifierOffsetY => _isMagnifierEnabled && _magnifierMouseValid && _lastStageSize.Height > 0
        ? _magnifierMouseStage.Y * (1 - _magnifierZoom)
        : 0;

    public string MagnifierButtonText => IsMagnifierEnabled
        ? $"Лупа: {_magnifierZoom:F0}x"
        : "Лупа: выкл";

    public bool IsRemoteCursorOverlayEnabled
    {
        get => _isRemoteCursorOverlayEnabled;
        private set
        {
            if (!SetField(ref _isRemoteCursorOverlayEnabled, value))
            {
                return;
            }

            OnPropertyChanged(nameof(RemoteCursorButtonText));
            OnPropertyChanged(nameof(IsRemoteCursorOverlayVisible));
        }
    }

    public string RemoteCursorButtonText => IsRemoteCursorOverlayEnabled
        ? "Курсор: вкл"
        : "Курсор: выкл";

    public string InputControlButtonText => IsInputControlEnabled
        ? "Ввод: вкл"
        : "Ввод: выкл";

    public bool IsSoundEnabled
    {
        get => _isSoundEnabled;
        private set
        {
            if (SetField(ref _isSoundEnabled, value))
            {
                OnPropertyChanged(nameof(SoundButtonText));
            }
        }
    }

    /// <summary>
    /// When the remote side reports sound as unavailable, this text wins over the on/off state.
    /// </summary>
    public string SoundButtonText => IsSoundAvailable
        ? (IsSoundEnabled ? "Звук: вкл" : "Звук: выкл")
        : "Звук недоступен";

    public bool IsRecording
    {
        get => _isRecording;
        private set
        {
            if (!SetField(ref _isRecording, value))
            {
                return;
            }

            OnPropertyChanged(nameof(RecordingButtonText));
        }
    }

    public string RecordingElapsedText
    {
        get => _recordingElapsedText;
        private set => SetField(ref _recordingElapsedText, value);
    }

    /// <summary>
    /// The elapsed text is embedded in the label. RefreshRecordingElapsed raises this property
    /// every second for that reason.
    /// </summary>
    public string RecordingButtonText => IsRecording
        ? "Остановить запись (" + RecordingElapsedText + ")"
        : "Записать сессию";

    public bool IsSoundAvailable
    {
        get => _isSoundAvailable;
        private set
        {
            if (SetField(ref _isSoundAvailable, value))
            {
                OnPropertyChanged(nameof(SoundButtonText));
            }
        }
    }

    public string InputControlStateText => IsInputControlEnabled
        ? "Управление включено"
        : "Управление выключено";

    public string InputControlGlyph => IsInputControlEnabled
        ? "\uE785"
        : "\uE72E";

    public string StateTitle
    {
        get => _stateTitle;
        private set => SetField(ref _stateTitle, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetField(ref _statusMessage, value))
            {
                RaiseFooterProperties();
            }
        }
    }

    /// <summary>
    /// The footer lines are computed, so RaiseFooterProperties has to be called whenever
    /// StatusMessage, ChatStatus, the selected display or the input-control state changes.
    /// </summary>
    public string FooterStatusLine => StatusMessage;

    public string FooterStreamLine => _footerStreamLine;

    /// <summary>
    /// The tooltip falls back to the short stream line when the HUD gives no longer text.
    /// </summary>
    public string FooterStreamTooltip =>
        string.IsNullOrWhiteSpace(_footerStreamTooltip) ? FooterStreamLine : _footerStreamTooltip;

    public bool HasStreamHud => !string.IsNullOrWhiteSpace(_footerStreamLine);

    /// <summary>
    /// Blank parts are dropped before joining with " · ". With no chat text the line reads
    /// "&lt;display&gt; · &lt;input state&gt;" and has no trailing separator.
    /// </summary>
    public string FooterDetailLine => string.Join(
        " · ",
        new[] { SelectedDisplayName, InputControlStateText, ChatStatus }
            .Where(part => !string.IsNullOrWhiteSpace(part)));

    public string ErrorHint
    {
        get => _errorHint;
        private set => SetField(ref _errorHint, value);
    }

    public ImageSource? FrameImage
    {
        get => _frameImage;
        private set => SetField(ref _frameImage, value);
    }

    public bool IsFrameLoading
    {
        get => _isFrameLoading;
        private set => SetField(ref _isFrameLoading, value);
    }

    /// <summary>
    /// Visibility is ANDed with the connection flag, so a stale "visible" report never shows a
    /// cursor once the session drops.
    /// </summary>
    public bool RemoteCursorVisible
    {
        get => _remoteCursorVisible && _isConnected;
        private set
        {
            if (_remoteCursorVisible == value)
            {
                return;
            }

            _remoteCursorVisible = value;
            OnPropertyChanged(nameof(RemoteCursorVisible));
            OnPropertyChanged(nameof(IsRemoteCursorOverlayVisible));
        }
    }

    public bool IsRemoteCursorOverlayVisible => RemoteCursorVisible && IsRemoteCursorOverlayEnabled;

    public double RemoteCursorLeft
    {
        get => _remoteCursorLeft;
        private set => SetField(ref _remoteCursorLeft, value);
    }

    public double RemoteCursorTop
    {
        get => _remoteCursorTop;
        private set => SetField(ref _remoteCursorTop, value);
    }

    /// <summary>
    /// Besides the notifications, a user-driven change while capture is open asks the agent to
    /// switch the streamed display. ApplyDisplays suppresses that request while it restores the
    /// selection.
    /// </summary>
    public CaptureDisplayOption? SelectedDisplay
    {
        get => _selectedDisplay;
        set
        {
            if (!SetField(ref _selectedDisplay, value))
            {
                return;
            }

            OnPropertyChanged(nameof(SelectedDisplayName));
            RaiseFooterProperties();
            UpdateCursorPlacement();

            if (!_suppressDisplaySwitch && _captureOpened && value is not null)
            {
                // The switch is fire-and-forget. SwitchDisplayAsync handles its own failures by
                // setting the status and error hint.
                _ = SwitchDisplayAsync(value);
            }
        }
    }

    /// <summary>
    /// A null selection means "all screens", matching the first entry ApplyDisplays always adds.
    /// </summary>
    public string SelectedDisplayName => SelectedDisplay?.DisplayName ?? "Все экраны";


    /// <summary>
    /// The flag makes auto-connect a one-shot. Later calls return early even if the first attempt
    /// failed; the user has to retry with ConnectCommand.
    /// </summary>
    public void StartAutoConnect()
    {
        if (_autoConnectTriggered)
        {
            return;
        }

        _autoConnectTriggered = true;
        _ = StartSessionTrackedAsync();
    }

    public async Task PrepareForShutdownAsync()
    {
        await DisconnectAsync("application_shutdown").ConfigureAwait(true);
    }

    /// <summary>
    /// Remote keys are released first, while the capture client can still send, and the capture
    /// client is disposed last, after every other part has been shut down.
    /// </summary>
    public void Dispose()
    {
        ReleaseRemoteKeys("view_model_disposed");
        _renderMailbox.Dispose();
        _captureClient.VideoFrameReceived -= OnVideoFrameReceived;
        _captureClient.StreamHudUpdated -= OnStreamHudUpdated;
        _captureClient.DisplayLayoutReceived -= OnDisplayLayoutReceived;
        _captureClient.CursorStateReceived -= OnCursorStateReceived;
        _captureClient.RoiSurfaceReceived -= OnRoiSurfaceReceived;
        _captureClient.DirtyRectsReceived -= OnDirtyRectsReceived;
        _captureClient.MoveRectsReceived -= OnMoveRectsReceived;
        _captureClient.DesktopResetReceived -= OnDesktopResetReceived;
        _captureClient.NoticeReceived -= _onNoticeReceived;
        _captureClient.FatalErrorReceived -= _onFatalErrorReceived;
        _captureClient.ClipboardManifestReceived -= OnRemoteClipboardManifestReceived;
        _captureClient.AudioStateReceived -= OnAudioStateReceived;
        _captureClient.AudioPcmDecoded -= OnAudioPcmDecoded;
        _recordingTimer.Stop();
        _sessionRecorder.Failed -= OnRecordingFailed;
        _sessionRecorder.Dispose();
        _clipboardService.SetEnabled(false);
        _clipboardService.Dispose();
        // Cancelling the session token stops any StartSessionAsync still waiting on the network or
        // on session selection.
        _sessionCts?.Cancel();
        _sessionCts?.Dispose();
        // The chat client is disposed synchronously here. Any failure is swallowed so that the
        // capture client below still gets disposed.
        try
        {
            _chatClient.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        catch
        {
        }

        _captureClient.Dispose();
    }

    /// <summary>
    /// A new stage size changes the letterbox scale and padding, so the cursor overlay and the
    /// magnifier overlay are re-placed right away.
    /// </summary>
    public void UpdateStageSize(Size stageSize)
    {
        _lastStageSize = stageSize;
        UpdateCursorPlacement();
        UpdateRoiOverlayLayout();
    }

    /// <summary>
    /// The magnifier follows the mouse even when input control is off. Only after that are
    /// remote-input rules applied to the move.
    /// </summary>
    public void HandleMouseMove(Point stagePoint)
    {
        // The tick is read first and used for a throttle of one move per 16 ms. The subtraction is
        // done on int ticks, so a wrap of Environment.TickCount still gives the right small
        // difference.
        var now = Environment.TickCount;

        _magnifierMouseStage = stagePoint;
        // The magnifier point counts as valid only when frames can exist, that is when the session
        // is connected and capture is open.
        _magnifierMouseValid = _isConnected && _captureOpened;

        if (_isMagnifierEnabled)
        {
            UpdateMagnifierTransforms();

        }

        if (!CanSendRemoteInput())
        {
            return;
        }

        if (!TryMapStagePointToDesktop(stagePoint, out var desktopX, out var desktopY))
        {
            return;
        }

        // Moves closer together than 16 ms are dropped, not queued. At 8 ms apart every second
        // move is sent, so the remote pointer may lag the last local position until the next move
        // arrives.
        if (now - _lastMouseMoveTick < 16)
        {
            return;
        }

        _lastMouseMoveTick = now;
        _ = _captureClient.SendInputAsync(CaptureInputFactory.CreateMouseMove(desktopX, desktopY));
    }

    /// <summary>
    /// Unlike mouse moves, button events are never throttled, so presses and releases reach the
    /// remote side in order and none is lost.
    /// </summary>
    public void HandleMouseButton(MouseButton button, bool isDown, Point stagePoint)
    {
        if (!CanSendRemoteInput())
        {
            return;
        }

        _magnifierMouseStage = stagePoint;
        if (_isConnected && _captureOpened)
        {
            _magnifierMouseValid = true;
        }

        if (!TryMapStagePointToDesktop(stagePoint, out var desktopX, out var desktopY))
        {
            return;
        }

        // Right maps to 1, Middle to 2, and every other button, including XButton1 and XButton2,
        // is sent as 0.
        var buttonCode = button switch
        {
            MouseButton.Right => (byte)1,
            MouseButton.Middle => (byte)2,
            _ => (byte)0
        };
        _ = _captureClient.SendInputAsync(CaptureInputFactory.CreateMouseButton(desktopX, desktopY, buttonCode, isDown));
    }

    public void HandleMouseWheel(Point stagePoint, int delta)
    {
        if (!CanSendRemoteInput())
        {
            return;
        }

        _magnifierMouseStage = stagePoint;
        if (_isConnected && _captureOpened)
        {
            _magnifierMouseValid = true;
        }

        if (!TryMapStagePointToDesktop(stagePoint, out var desktopX, out var desktopY))
        {
            return;
        }

        // WPF wheel deltas are ints but the input packet holds a short, so out-of-range values are
        // clamped. A delta of 40000 is sent as 32767.
        _ = _captureClient.SendInputAsync(CaptureInputFactory.CreateMouseWheel(desktopX, desktopY, (short)Math.Clamp(delta, short.MinValue, short.MaxValue)));
    }

    /// <summary>
    /// Key downs are batched for 16 ms and sent by FlushKeyCoalesce, while key ups go out at once.
    /// A key released before the flush runs is removed from the pending list, so only its up is
    /// sent.
    /// </summary>
    public void HandleKey(ushort keyCode, bool isDown)
    {
        if (!CanSendRemoteInput())
        {
            return;
        }

        // The lock guards the pending list, the held-key set and the pending flag, because the
        // flush runs on a thread-pool thread and ReleaseRemoteKeys may run on any thread.
        lock (_keyCoalesceLock)
        {
            if (isDown)
            {
                _heldRemoteKeys.Add(keyCode);
                // Auto-repeat downs for a key already pending in this window are folded into one
                // down.
                if (!_pendingKeyDowns.Contains(keyCode))
                {
                    _pendingKeyDowns.Add(keyCode);
                }

                // Only the first down in a window schedules a flush. Later downs ride along until
                // the flush clears the flag.
                if (!_keyCoalescePending)
                {
                    _keyCoalescePending = true;
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(16);
                        FlushKeyCoalesce();
                    });
                }
            }
            else
            {
                _pendingKeyDowns.Remove(keyCode);
                _heldRemoteKeys.Remove(keyCode);
                // Clearing the flag here lets the next key down schedule a fresh flush, even
                // though the one already scheduled will still run and then find whatever is
                // pending at that time.
                _keyCoalescePending = false;
                _ = _captureClient.SendInputAsync(CaptureInputFactory.CreateKey(keyCode, false));
            }
        }
    }

    /// <summary>
    /// Sends every queued key down in first-press order, then empties the queue. Sends are
    /// fire-and-forget from inside the lock, so only the calls are ordered, not their completion.
    /// </summary>
    private void FlushKeyCoalesce()
    {
        lock (_keyCoalesceLock)
        {
            if (_pendingKeyDowns.Count == 0)
            {
                _keyCoalescePending = false;
                return;
            }

            var keys = _pendingKeyDowns.ToArray();
            foreach (var key in keys)
            {
                _ = _captureClient.SendInputAsync(CaptureInputFactory.CreateKey(key, true));
            }

            _pendingKeyDowns.Clear();
            _keyCoalescePending = false;
        }
    }

    private Task StartSessionTrackedAsync()
    {
        return StartSessionAsync();
    }

    /// <summary>
    /// Each start walks through these steps in order: a preflight check, opening the transport,
    /// listing sessions and displays, resolving a session, opening capture, then connecting chat.
    /// Any failure ends in SetFailed or ResetToIdle, never in a half-connected state.
    /// </summary>
    private async Task StartSessionAsync()
    {
        // This guards against re-entry from the command and from StartAutoConnect. A second call
        // while the first is in flight returns without doing anything.
        if (_isConnecting || _isChoosingAnotherConnection)
        {
            return;
        }

        // The sub-tools drop their state before the new session starts, so nothing from a previous
        // session is reused.
        FileManager.ResetConnectionState();
        TaskManager.ResetConnectionState();
        // The previous token is cancelled before it is disposed, so an older attempt still
        // awaiting will stop rather than continue on a disposed source.
        _sessionCts?.Cancel();
        _sessionCts?.Dispose();
        _sessionCts = new CancellationTokenSource();
        var cancellationToken = _sessionCts.Token;

        SetBusyState("Подключаемся", "Проверяем доступность устройства…");
        ErrorHint = "";

        try
        {
            // A transport left open by an earlier attempt is closed quietly first, because
            // ConnectAsync below reopens it.
            if (_transportOpened)
            {
                await CloseTransportQuietlyAsync("reconnect_prepare").ConfigureAwait(true);
                _transportOpened = false;
            }

            // Trace of the refresh: the first start has attempts 0 and skips it. On the retry,
            // attempts is 1, so the grant is refreshed and the counter reset to 0, and the
            // increment below sets it back to 1. Each later retry refreshes again.
            if (_startAttempts > 0 && _refreshConnectionAsync is not null && !string.IsNullOrWhiteSpace(_connection.ScreenViewGrantToken))
            {
                StatusMessage = "Обновляем разрешение просмотра экрана…";
                var refreshed = await _refreshConnectionAsync(cancellationToken).ConfigureAwait(true);
                // A null from the refresh callback means the user cancelled, which is treated as
                // an idle stop, not an error.
                if (refreshed is null)
                {
                    ResetToIdle("Подключение отменено.");
                    return;
                }

                _connection = refreshed;
                _startAttempts = 0;
            }

            _startAttempts++;
            // The preflight result carries an error code and a user message. A refusal ends here,
            // before any tunnel is opened.
            var preflight = await _availability.CheckPreflightAsync(_connection, cancellationToken).ConfigureAwait(true);
            if (!preflight.CanConnect)
            {
                SetFailed(ViewerErrorMessages.GetFailureTitle(preflight.ErrorCode), preflight.UserMessage);
                return;
            }

            StatusMessage = "Открываем capture-туннель…";
            await _captureClient.ConnectAsync(_connection, cancellationToken).ConfigureAwait(true);
            _transportOpened = true;

            StatusMessage = "Запрашиваем список сеансов и экранов…";
            // The same reply carries both the session lists and the display descriptors. Displays
            // are applied first so that a display mode exists before capture is opened.
            var displayList = await _captureClient.ListWindowsSessionsAsync(cancellationToken).ConfigureAwait(true);
            if (!displayList.Ok)
            {
                SetFailed("Подключение не удалось", string.IsNullOrWhiteSpace(displayList.Message) ? "Агент не вернул список экранов." : displayList.Message);
                return;
            }

            ApplyDisplays(displayList.Displays);

            // This may return at once with an automatic choice, or it may show the picker and wait
            // until the user picks or cancels.
            var initialSession = await ResolveInitialSessionAsync(displayList.Sessions, displayList.DesktopSessions, cancellationToken).ConfigureAwait(true);
            if (initialSession is null)
            {
                ResetToIdle("Выбор сессии отменен.");
                return;
            }

            _selectedSession = initialSession;
            _selectedSessionName = initialSession.DisplayName;
            OnPropertyChanged(nameof(SelectedSessionName));

            // When nothing is selected yet, the first entry is used, which ApplyDisplays always
            // makes the "all" option.
            var displayMode = SelectedDisplay ?? AvailableDisplays.FirstOrDefault();
            var display = displayMode?.Display;
            var displayModeName = displayMode?.Mode ?? "all";
            StatusMessage = "Запускаем просмотр экрана…";
            await _captureClient.OpenCaptureAsync(
                _connection,
                session: initialSession.SessionId,
                desktop: initialSession.DesktopKind,
                displayMode: displayModeName,
                display: display,
                cancellationToken,
                desktopSessionId: initialSession.DesktopSessionId).ConfigureAwait(true);
            // This flag has to be set before frames can render, since RenderFullFrame drops frames
            // while it is false. The UI-state properties are raised so that capture-gated controls
            // enable.
            _captureOpened = true;
            RaiseCaptureUiStateProperties();

            // Chat failure does not fail the session. ConnectChatAsync catches its own errors and
            // only updates ChatStatus.
            await ConnectChatAsync(cancellationToken).ConfigureAwait(true);

            HasError = false;
            StateTitle = "Подключено";
            StatusMessage = "Просмотр экрана активен. Управление выключено.";
            ErrorHint = "";
            IsConnecting = false;
            IsDisconnecting = false;
            SetConnected(true);
            // This tells the remote side whether to show the operator cursor; input control is off
            // at this point. An exception from it falls into the general catch and fails the
            // start.
            await SyncRemoteOperatorCursorAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A cancellation during a user disconnect is left to DisconnectAsync, whose finally
            // block already resets to idle.
            if (!_isDisconnecting)
            {
                ResetToIdle("Подключение остановлено.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Capture session failed");
            // The transport is closed before SetFailed so that a failed start does not leave the
            // tunnel open.
            await CloseTransportQuietlyAsync("start_failed").ConfigureAwait(true);
            SetFailed("Подключение не удалось", TunnelService.GetUserFacingMessage(ex));
        }
    }

    /// <summary>
    /// Close errors are logged and not rethrown, so callers in cleanup paths can go on.
    /// </summary>
    private async Task CloseTransportQuietlyAsync(string reason)
    {
        try
        {
            await _captureClient.DisconnectAsync(reason).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Capture transport close failed: reason={Reason}", reason);
        }
    }

    /// <summary>
    /// Teardown runs in this order: stop recording, disable the clipboard, cancel the start token,
    /// publish "disconnected" while chat is still up, hide the operator cursor while capture is
    /// still open, then close chat and capture. The finally block resets to idle even if a step
    /// throws.
    /// </summary>
    private async Task DisconnectAsync(string reason)
    {
        if (_isDisconnecting)
        {
            _logger.LogInformation("Capture view-model disconnect ignored because one is already running: reason={Reason}", reason);
            return;
        }

        _logger.LogInformation(
            "Capture view-model disconnect started: reason={Reason}, session={SessionId}, connected={Connected}, captureOpened={CaptureOpened}, connecting={Connecting}",
            reason,
            _captureClient.SessionId,
            _isConnected,
            _captureOpened,
            _isConnecting);

        // Setting this flag first makes IsCaptureActive false right away and makes the fatal-error
        // handler ignore errors raised by the teardown.
        IsDisconnecting = true;
        IsConnecting = false;
        ReleaseRemoteKeys("disconnect_started");
        StatusMessage = "Отключаемся…";

        try
        {
            await StopRecordingAsync(notify: true, savedMessage: "Запись остановлена.").ConfigureAwait(true);
            _clipboardService.SetEnabled(false);
            _sessionCts?.Cancel();
            // The "disconnected" activity is published only when "connected" was published before,
            // so the remote side does not get an unmatched notice.
            if (_operatorActivityGate.IsConnectedPublished)
            {
                await NotifyOperatorActivityAsync("disconnected").ConfigureAwait(true);
            }

            // This has to run before the capture disconnect, because it needs the connected and
            // capture-open flags, which ResetToIdle clears in the finally block.
            await DisableRemoteOperatorCursorIfNeededAsync().ConfigureAwait(true);
            await _chatClient.DisconnectAsync().ConfigureAwait(true);
            await _captureClient.DisconnectAsync(reason).ConfigureAwait(true);
        }
        finally
        {
            ResetToIdle("Сеанс завершён.");
            _logger.LogInformation(
                "Capture view-model disconnect completed: reason={Reason}, session={SessionId}",
                reason,
                _captureClient.SessionId);
        }
    }

    /// <summary>
    /// The flag disables Connect while the host is choosing another connection, and it is cleared
    /// in finally even if the callback throws.
    /// </summary>
    private async Task ChooseAnotherConnectionAsync()
    {
        if (_isChoosingAnotherConnection)
        {
            return;
        }

        _isChoosingAnotherConnection = true;
        RaiseCommandStates();
        try
        {
            await _chooseAnotherConnectionAsync().ConfigureAwait(true);
        }
        finally
        {
            _isChoosingAnotherConnection = false;
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// The picker works as a toggle: a second press cancels it. Opening it reloads the session list
    /// from the agent each time, instead of reusing the list from connect time.
    /// </summary>
    private async Task ToggleSessionPickerAsync()
    {
        if (IsSessionPickerVisible)
        {
            CancelSessionSelection();
            return;
        }

        try
        {
            StatusMessage = "Обновляем список сессий…";
            var result = await _captureClient.ListWindowsSessionsAsync().ConfigureAwait(true);
            if (!result.Ok)
            {
                StatusMessage = string.IsNullOrWhiteSpace(result.Message) ? "Не удалось получить список сессий." : result.Message;
                return;
            }

            var options = BuildSessionOptions(result.Sessions, result.DesktopSessions);
            ApplySessionOptions(options);
            // When every listed session is unavailable, the picker stays closed and the collected
            // reasons are shown in the status line.
            if (!options.Any(option => option.IsAvailable))
            {
                StatusMessage = GetUnavailableSessionMessage(options);
                return;
            }

            IsSessionPickerVisible = true;
            StatusMessage = "Выберите сессию.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load Windows sessions for capture switch");
            StatusMessage = "Не удалось получить список сессий.";
            ErrorHint = ex.Message;
        }
    }

    /// <summary>
    /// Completing the pending selection with null makes ResolveInitialSessionAsync return null,
    /// which StartSessionAsync turns into an idle "selection cancelled" state.
    /// </summary>
    public void CancelSessionSelection()
    {
        IsSessionPickerVisible = false;
        StatusMessage = "Выбор сессии отменён.";
        _pendingSessionSelection?.TrySetResult(null);
    }

    /// <summary>
    /// Handles three cases. An unavailable option only shows a reason. During the initial connect
    /// the choice completes the pending selection. During an active session capture is reopened on
    /// the chosen session.
    /// </summary>
    public async Task SelectSessionAsync(CaptureSessionOption? option)
    {
        if (option is null)
        {
            CancelSessionSelection();
            return;
        }

        if (!option.IsAvailable)
        {
            StatusMessage = GetUnavailableSessionMessage([option]);
            // The picker is reopened only while the initial selection is still waiting, so the
            // user can pick again without restarting the connect.
            if (_pendingSessionSelection?.Task.IsCompleted == false)
            {
                IsSessionPickerVisible = true;
            }

            return;
        }

        // During connect this only records the choice and completes the wait. StartSessionAsync
        // then opens capture with it.
        if (_pendingSessionSelection is not null)
        {
            _selectedSession = option;
            _selectedSessionName = option.DisplayName;
            OnPropertyChanged(nameof(SelectedSessionName));
            IsSessionPickerVisible = false;
            _pendingSessionSelection.TrySetResult(option);
            _pendingSessionSelection = null;
            return;
        }

        if (!IsCaptureActive)
        {
            IsSessionPickerVisible = false;
            return;
        }

        try
        {
            StatusMessage = "Переключаемся на " + option.DisplayName + "…";
            var displayMode = SelectedDisplay ?? AvailableDisplays.FirstOrDefault();
            var display = displayMode?.Display;
            // The session switch reopens capture with the current display mode. This call passes
            // no cancellation token, so it is not tied to the session token.
            await _captureClient.OpenCaptureAsync(
                _connection,
                session: option.SessionId,
                desktop: option.DesktopKind,
                displayMode: displayMode?.Mode ?? "all",
                display: display,
                desktopSessionId: option.DesktopSessionId).ConfigureAwait(true);
            _selectedSession = option;
            _selectedSessionName = option.DisplayName;
            OnPropertyChanged(nameof(SelectedSessionName));
            StatusMessage = "Показываем " + option.DisplayName + ".";
            ErrorHint = "";
            HasError = false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Capture session switch failed");
            StatusMessage = "Не удалось переключить сессию.";
            ErrorHint = ex.Message;
            HasError = true;
        }
        finally
        {
            IsSessionPickerVisible = false;
        }
    }

    /// <summary>
    /// The frame buffer is reset before the switch request, so no old-size bitmap or stale frame
    /// dimensions are used while frames of the new display arrive.
    /// </summary>
    private async Task SwitchDisplayAsync(CaptureDisplayOption option)
    {
        if (!IsCaptureActive && !IsConnecting)
        {
            return;
        }

        try
        {
            StatusMessage = option.Mode == "all" ? "Переключаемся на все экраны…" : "Переключаемся на " + option.DisplayName + "…";
            ResetFrameBufferForDisplaySwitch();
            await _captureClient.SwitchCaptureAsync(option.Mode, option.Display).ConfigureAwait(true);
            StatusMessage = option.Mode == "all" ? "Показываем все экраны." : "Показываем " + option.DisplayName + ".";
            ErrorHint = "";
            HasError = false;
            // After a display switch the operator cursor state is sent again, but only when
            // control is on.
            if (IsInputControlEnabled)
            {
                await RestoreRemoteSessionUiAfterDesktopResetAsync().ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Переключение экрана отменено.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Display switch failed");
            StatusMessage = "Не удалось переключить экран.";
            ErrorHint = ex.Message;
            HasError = true;
        }
    }

    private async Task SendCtrlAltDelAsync()
    {
        await SendHotkeyAsync(CaptureHotkeyKind.CtrlAltDel).ConfigureAwait(true);
    }

    /// <summary>
    /// Chat connects after capture is open. On success it may publish "connected" and, if the local
    /// panel is already open, ask the remote side to open its panel too.
    /// </summary>
    private async Task ConnectChatAsync(CancellationToken cancellationToken)
    {
        if (!IsChatAvailable)
        {
            return;
        }

        try
        {
            await _chatClient.ConnectAsync(_chatBootstrap!, _portalBaseUrl, cancellationToken).ConfigureAwait(true);
            _isChatConnected = true;
            OnPropertyChanged(nameof(IsChatConnected));
            ChatStatus = "Чат подключён.";
            PublishOperatorConnectedIfConfirmed();
            if (IsChatOpen)
            {
                await _chatClient.RequestPanelOpenAsync("agent_user", cancellationToken).ConfigureAwait(true);
            }

            RaiseCommandStates();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to connect capture chat");
            _isChatConnected = false;
            OnPropertyChanged(nameof(IsChatConnected));
            ChatStatus = "Чат временно недоступен.";
            RaiseCommandStates();
        }
    }

    private void OnVideoFrameReceived(PooledPixelBuffer pixelBuffer)
    {
        OnFullFrameReceived(pixelBuffer);
    }

    private void OnFullFrameReceived(PooledPixelBuffer pixelBuffer)
    {
        _renderMailbox.Publish(pixelBuffer);
    }

    /// <summary>
    /// Draws one full frame into the shared bitmap and then runs the per-frame follow-ups. Frames
    /// are dropped while an error is shown or before capture is open.
    /// </summary>
    private void RenderFullFrame(PooledPixelBuffer pixelBuffer)
    {
        if (HasError || !_captureOpened)
        {
            return;
        }

        // In single-monitor view a frame that looks like the whole virtual desktop is cropped to
        // the selected monitor. Otherwise the frame is written as it is.
        var (writeWidth, writeHeight, srcCropX, srcCropY) = ResolveFrameWriteTarget(pixelBuffer.Width, pixelBuffer.Height);
        _frameWidth = writeWidth;
        _frameHeight = writeHeight;
        // The magnifier cap depends on the frame size, so it is raised on each frame.
        OnPropertyChanged(nameof(MagnifierMaxZoom));
        EnsureBitmap(writeWidth, writeHeight);
        if (_bitmap is null)
        {
            return;
        }

        // A full frame replaces everything drawn before, so the stored incremental rectangle lists
        // no longer apply.
        _lastDirtyRects = null;
        _lastMoveRects = null;

        // Fast path: when no crop is needed, the pooled buffer is written straight in with its own
        // stride, and no extra copy is made.
        if (srcCropX == 0 && srcCropY == 0 && writeWidth == pixelBuffer.Width && writeHeight == pixelBuffer.Height)
        {
            _bitmap.WritePixels(
                new Int32Rect(0, 0, writeWidth, writeHeight),
                pixelBuffer.Array,
                pixelBuffer.Stride,
                0);
        }
        else
        {
            WriteCroppedPixels(_bitmap, pixelBuffer, srcCropX, srcCropY, writeWidth, writeHeight);
        }

        // These follow-ups run only after the pixels are written: stale magnifier overlays expire,
        // the cursor is placed, a pending desktop reset completes, the recorder gets this frame,
        // and the activity gate records a rendered frame.
        _captureClient.NoteFrameRendered();
        FrameImage = _bitmap;
        IsFrameLoading = false;
        ExpireStaleRoiOverlay();
        UpdateCursorPlacement();
        CompleteDesktopResetIfNeeded();
        SubmitRecordingFrame();
        _operatorActivityGate.RecordFrameRendered();
        PublishOperatorConnectedIfConfirmed();
    }

    /// <summary>
    /// The magnifier overlay is hidden once its last region image is older than 700 ms. This check
    /// runs on each rendered frame.
    /// </summary>
    private void ExpireStaleRoiOverlay()
    {
        if (_isRoiOverlayVisible && Environment.TickCount64 - _roiReceivedAtTick > RoiOverlayFreshnessMs)
        {
            IsRoiOverlayVisible = false;
        }
    }

    /// <summary>
    /// The held keys are snapshotted and all key state is cleared under the lock. The key-up sends
    /// happen outside it, so slow sends cannot block HandleKey.
    /// </summary>
    public void ReleaseRemoteKeys(string reason = "viewer_reset")
    {
        ushort[] heldKeys;
        lock (_keyCoalesceLock)
        {
            heldKeys = _heldRemoteKeys.ToArray();
            _pendingKeyDowns.Clear();
            _heldRemoteKeys.Clear();
            _keyCoalescePending = false;
        }

        foreach (var keyCode in heldKeys)
        {
            try
            {
                var sendTask = _captureClient.SendInputAsync(CaptureInputFactory.CreateKey(keyCode, false));
                // Sends that have not finished yet get a continuation that only logs a fault.
                // Sends that throw synchronously are caught below. Either way, one failed key-up
                // does not stop the rest.
                if (!sendTask.IsCompletedSuccessfully)
                {
                    _ = sendTask.ContinueWith(
                        task =>
                        {
                            if (task.IsFaulted)
                            {
                                _logger.LogDebug(
                                    task.Exception,
                                    "Unable to release remote key {KeyCode}: {Reason}",
                                    keyCode,
                                    reason);
                            }
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Unable to release remote key {KeyCode}: {Reason}", keyCode, reason);
            }
        }

        if (heldKeys.Length > 0)
        {
            _logger.LogInformation("Released {Count} remote keys: {Reason}", heldKeys.Length, reason);
        }
    }

    /// <summary>
    /// The UI state flips first and is rolled back if any remote step throws. Flipping it off also
    /// runs the key release in the property setter.
    /// </summary>
    private async Task ToggleInputControlAsync()
    {
        if (!IsCaptureActive)
        {
            return;
        }

        var nextState = !IsInputControlEnabled;
        try
        {
            // Operator cursor sync, clipboard enablement and the activity notice all follow the
            // new state, in that order.
            IsInputControlEnabled = nextState;
            await SyncRemoteOperatorCursorAsync().ConfigureAwait(true);
            _clipboardService.SetEnabled(nextState);
            await NotifyOperatorActivityAsync(nextState ? "input_enabled" : "input_disabled").ConfigureAwait(true);
            StatusMessage = nextState
                ? "Управление включено. На удалённом ПК показан курсор оператора."
                : "Управление выключено. Просмотр остаётся активным.";
            ErrorHint = "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to toggle capture input control");
            IsInputControlEnabled = !nextState;
            StatusMessage = "Не удалось переключить управление.";
            ErrorHint = ex.Message;
        }
    }

    /// <summary>
    /// Lets the view seed the magnifier focus before the magnifier is turned on. It is ignored
    /// while capture is inactive or the magnifier is already on.
    /// </summary>
    public void SetMagnifierInitialStagePosition(Point stagePoint)
    {
        if (!IsCaptureActive || IsMagnifierEnabled)
        {
            return;
        }

        _magnifierMouseStage = stagePoint;
        _magnifierMouseValid = true;
    }

    /// <summary>
    /// Turning on falls back to the stage centre when no mouse point is known. Turning off tells
    /// the agent to stop the region stream and clears the request key, so the next turn-on sends a
    /// fresh request.
    /// </summary>
    private void ToggleMagnifier()
    {
        if (!IsCaptureActive)
        {
            return;
        }

        var wasEnabled = IsMagnifierEnabled;
        IsMagnifierEnabled = !wasEnabled;
        if (!wasEnabled)
        {
            // With a zero-width stage the centre is (0, 0), so the zoom is anchored at the
            // top-left corner.
            if (!_magnifierMouseValid || _lastStageSize.Width <= 0)
            {
                _magnifierMouseStage = new Point(
                    _lastStageSize.Width > 0 ? _lastStageSize.Width / 2.0 : 0,
                    _lastStageSize.Height > 0 ? _lastStageSize.Height / 2.0 : 0);
            }

            _magnifierMouseValid = true;
            StatusMessage = $"Лупа включена, масштаб {_magnifierZoom:F0}x. Двигайте мышь для просмотра.";
            UpdateMagnifierTransforms();
        }
        else
        {
            StatusMessage = "Лупа выключена.";
            _ = _captureClient.SendRoiMagnifierRequestAsync(false, 0, 0, 0, 0);
            _lastRoiRequestKey = "";
            IsRoiOverlayVisible = false;
        }

        RaiseCommandStates();
    }

    /// <summary>
    /// Zoom is clamped to between 1.5 and the current cap. When the cap is 2, a request of 5 gives
    /// 2, and a request of 1 gives 1.5.
    /// </summary>
    public void SetMagnifierZoom(double zoom)
    {
        var maxZoom = MagnifierMaxZoom;
        _magnifierZoom = Math.Max(1.5, Math.Min(maxZoom, zoom));
        OnPropertyChanged(nameof(MagnifierZoom));
        OnPropertyChanged(nameof(MagnifierButtonText));
        OnPropertyChanged(MagnifierTransformChanged);
        RaiseCommandStates();
        StatusMessage = $"Лупа: {_magnifierZoom:F0}x";

        if (_isMagnifierEnabled)
        {
            SendRoiMagnifierRequest();
        }
    }

    /// <summary>
    /// Called when the magnifier focus moves. The region request that follows is throttled and
    /// de-duplicated in SendRoiMagnifierRequest.
    /// </summary>
    public void UpdateMagnifierTransforms()
    {
        OnPropertyChanged(MagnifierTransformChanged);

        if (_isMagnifierEnabled)
        {
            SendRoiMagnifierRequest();
        }
    }

    /// <summary>
    /// State of the magnifier's high-detail overlay: the region image, its place on the stage, the
    /// desktop region it covers, and timestamps used for freshness and request throttling.
    /// </summary>
    private BitmapSource? _roiOverlaySource;
    private bool _isRoiOverlayVisible;
    private double _roiOverlayLeft;
    private double _roiOverlayTop;
    private double _roiOverlayWidth;
    private double _roiOverlayHeight;
    private int _roiDesktopLeft;
    private int _roiDesktopTop;
    private int _roiRegionWidth;
    private int _roiRegionHeight;
    private long _roiReceivedAtTick;
    private long _lastRoiRequestAtTick;
    private string _lastRoiRequestKey = "";

    /// <summary>
    /// Region images older than this many milliseconds are hidden, so a stale close-up is not shown
    /// over newer frames.
    /// </summary>
    private const long RoiOverlayFreshnessMs = 700;

    public BitmapSource? RoiOverlaySource
    {
        get => _roiOverlaySource;
        private set { _roiOverlaySource = value; OnPropertyChanged(nameof(RoiOverlaySource)); }
    }

    public bool IsRoiOverlayVisible
    {
        get => _isRoiOverlayVisible;
        private set { if (SetField(ref _isRoiOverlayVisible, value)) OnPropertyChanged(nameof(IsRoiOverlayVisible)); }
    }

    public double RoiOverlayLeft
    {
        get => _roiOverlayLeft;
        private set => SetField(ref _roiOverlayLeft, value);
    }

    public double RoiOverlayTop
    {
        get => _roiOverlayTop;
        private set => SetField(ref _roiOverlayTop, value);
    }

    public double RoiOverlayWidth
    {
        get => _roiOverlayWidth;
        private set => SetField(ref _roiOverlayWidth, value);
    }

    public double RoiOverlayHeight
    {
        get => _roiOverlayHeight;
        private set => SetField(ref _roiOverlayHeight, value);
    }

    /// <summary>
    /// JPEG bytes are decoded on the calling thread. Only the frozen image and the region numbers
    /// are handed to the UI thread. Empty or undecodable payloads are dropped without any message.
    /// </summary>
    private void OnRoiSurfaceReceived(int desktopLeft, int desktopTop, int width, int height, byte[] jpegBytes)
    {
        if (jpegBytes is null || jpegBytes.Length <= 0)
        {
            return;
        }

        BitmapSource? image = null;
        try
        {
            var bmp = new BitmapImage();
            using var ms = new MemoryStream(jpegBytes);
            bmp.BeginInit();
            // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream at the
            // end of the block is fine. Freeze makes the image usable from the UI thread.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
            image = bmp;
        }
        catch
        {
            return;
        }

        Dispatch(() =>
        {
            _roiDesktopLeft = desktopLeft;
            _roiDesktopTop = desktopTop;
            _roiRegionWidth = width;
            _roiRegionHeight = height;
            _roiReceivedAtTick = Environment.TickCount64;
            RoiOverlaySource = image;
            UpdateRoiOverlayLayout();
        });
    }

    /// <summary>
    /// Clears the request key and timestamps, so the next magnifier request is sent at once instead
    /// of being treated as a duplicate or throttled.
    /// </summary>
    private void ResetRoiMagnifier()
    {
        _lastRoiRequestKey = "";
        _lastRoiRequestAtTick = 0;
        _roiReceivedAtTick = 0;
        _roiRegionWidth = 0;
        _roiRegionHeight = 0;
        RoiOverlaySource = null;
        IsRoiOverlayVisible = false;
    }

    /// <summary>
    /// Asks the agent for a close-up of the desktop area currently visible under the magnifier.
    /// Requests are skipped when the area is unchanged or when less than 80 ms have passed since
    /// the last one.
    /// </summary>
    private void SendRoiMagnifierRequest()
    {
        if (!_isConnected || !_isMagnifierEnabled || !_captureOpened)
        {
            return;
        }

        if (!TryComputeMagnifierDesktopRegion(
            out var desktopLeft,
            out var desktopTop,
            out var width,
            out var height))
        {
            return;
        }

        // The key divides each value by 4, so small jitters are not resent. Left edges of 1001 and
        // 1003 both give 250 and count as the same request, while 1004 gives 251 and differs.
        var requestKey = $"{desktopLeft / 4},{desktopTop / 4},{width / 4},{height / 4}";
        var now = Environment.TickCount64;
        if (requestKey == _lastRoiRequestKey || now - _lastRoiRequestAtTick < 80)
        {
            return;
        }

        _lastRoiRequestKey = requestKey;
        _lastRoiRequestAtTick = now;
        _ = _captureClient.SendRoiMagnifierRequestAsync(true, desktopLeft, desktopTop, width, height);
    }

    /// <summary>
    /// Works out which desktop rectangle is visible inside the zoomed stage by undoing the
    /// magnifier transform, then the letterbox, then the frame-to-desktop scale.
    /// </summary>
    private bool TryComputeMagnifierDesktopRegion(
        out int desktopLeft,
        out int desktopTop,
        out int width,
        out int height)
    {
        desktopLeft = desktopTop = width = height = 0;
        if (_frameWidth <= 0 || _frameHeight <= 0 || _lastStageSize.Width <= 1 || _lastStageSize.Height <= 1 || !_magnifierMouseValid)
        {
            return false;
        }

        var viewport = GetViewportBounds();
        if (viewport.width <= 0 || viewport.height <= 0)
        {
            return false;
        }

        var scale = Math.Min(_lastStageSize.Width / viewport.width, _lastStageSize.Height / viewport.height);
        if (scale <= 0)
        {
            return false;
        }

        // Zoom below 1 is treated as 1 here, so the visible area is never larger than the stage.
        var z = Math.Max(1.0, _magnifierZoom);
        var tx = _magnifierMouseStage.X * (1 - z);
        var ty = _magnifierMouseStage.Y * (1 - z);

        // Inverse mapping: stage point -> current bitmap pixels (before Viewbox scale).
        var bitmapLeft = (-tx) / z;
        var bitmapTop = (-ty) / z;
        // At zoom z only 1/z of the stage is visible. A 1000-wide stage at 2× shows 500 units
        // starting at m.X/2.
        var visibleWidth = _lastStageSize.Width / z;
        var visibleHeight = _lastStageSize.Height / z;
        // Half of the leftover space on each axis is the letterbox padding. A 1000×600 stage
        // showing a 1920×1080 frame scales by about 0.521, leaving about 18.75 units of padding at
        // the top and none at the sides.
        var pad = (_lastStageSize.Width - viewport.width * scale) / 2;
        var padTop = (_lastStageSize.Height - viewport.height * scale) / 2;

        var localLeft = (bitmapLeft - pad) / scale;
        var localTop = (bitmapTop - padTop) / scale;
        var localWidth = visibleWidth / scale;
        var localHeight = visibleHeight / scale;

        // Both corners are clamped into the frame before mapping, so a view that runs past the
        // frame edge still yields a desktop region inside the frame.
        MapFrameLocalToDesktop(
            (int)Math.Clamp(localLeft, 0, viewport.width - 1),
            (int)Math.Clamp(localTop, 0, viewport.height - 1),
            viewport,
            out var x1,
            out var y1);
        MapFrameLocalToDesktop(
            (int)Math.Clamp(localLeft + localWidth, 0, viewport.width - 1),
            (int)Math.Clamp(localTop + localHeight, 0, viewport.height - 1),
            viewport,
            out var x2,
            out var y2);

        // The corners are ordered with Min and Abs, and each side is at least 16 desktop pixels,
        // so a tiny or collapsed region still produces a usable request.
        desktopLeft = Math.Min(x1, x2);
        desktopTop = Math.Min(y1, y2);
        width = Math.Max(16, Math.Abs(x2 - x1));
        height = Math.Max(16, Math.Abs(y2 - y1));
        return true;
    }

    /// <summary>
    /// Places the received close-up image over the stage area its desktop region covers. The
    /// overlay is hidden whenever the magnifier is off, the image is stale, the frame or stage is
    /// not laid out, or either corner falls outside the frame.
    /// </summary>
    private void UpdateRoiOverlayLayout()
    {
        if (!_isMagnifierEnabled || RoiOverlaySource is null || _roiRegionWidth <= 0 || _roiRegionHeight <= 0 ||
            Environment.TickCount64 - _roiReceivedAtTick > RoiOverlayFreshnessMs)
        {
            IsRoiOverlayVisible = false;
            return;
        }

        if (_frameWidth <= 0 || _frameHeight <= 0 || _lastStageSize.Width <= 1 || _lastStageSize.Height <= 1)
        {
            IsRoiOverlayVisible = false;
            return;
        }

        var viewport = GetViewportBounds();
        if (viewport.width <= 0 || viewport.height <= 0)
        {
            IsRoiOverlayVisible = false;
            return;
        }

        var scale = Math.Min(_lastStageSize.Width / viewport.width, _lastStageSize.Height / viewport.height);
        if (scale <= 0)
        {
            IsRoiOverlayVisible = false;
            return;
        }

        // Both the top-left and the bottom-right corners must map into the frame. A region
        // sticking past the frame edge hides the overlay instead of being clipped.
        if (!TryMapDesktopToFrameLocal(_roiDesktopLeft, _roiDesktopTop, out var localLeft, out var localTop) ||
            !TryMapDesktopToFrameLocal(_roiDesktopLeft + _roiRegionWidth, _roiDesktopTop + _roiRegionHeight, out var localRight, out var localBottom))
        {
            IsRoiOverlayVisible = false;
            return;
        }

        // This is the same fit-and-centre letterbox math as the input mapping, so the overlay
        // lines up with the frame pixels under it.
        var padX = (_lastStageSize.Width - viewport.width * scale) / 2;
        var padY = (_lastStageSize.Height - viewport.height * scale) / 2;
        RoiOverlayLeft = padX + localLeft * scale;
        RoiOverlayTop = padY + localTop * scale;
        RoiOverlayWidth = Math.Max(1, (localRight - localLeft) * scale);
        RoiOverlayHeight = Math.Max(1, (localBottom - localTop) * scale);
        IsRoiOverlayVisible = true;
    }

    /// <summary>
    /// The local sound flag flips first and is rolled back if the audio control request or the
    /// activity notice throws.
    /// </summary>
    private async Task ToggleSoundAsync()
    {
        if (!IsCaptureActive)
        {
            return;
        }

        var nextState = !IsSoundEnabled;
        try
        {
            IsSoundEnabled = nextState;
            await _captureClient.SendAudioControlAsync(nextState).ConfigureAwait(true);
            await NotifyOperatorActivityAsync(nextState ? "sound_enabled" : "sound_disabled").ConfigureAwait(true);
            StatusMessage = nextState ? "Звук удалённого ПК включён." : "Звук выключен.";
            ErrorHint = "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to toggle capture sound");
            IsSoundEnabled = !nextState;
            StatusMessage = "Не удалось переключить звук.";
            ErrorHint = ex.Message;
        }
    }

    /// <summary>
    /// Starting needs a frame of at least 2×2 and a file chosen in the save dialog. Audio is
    /// included only when sound is on and the client already knows a sample rate and channel count.
    /// </summary>
    private async Task ToggleRecordingAsync()
    {
        if (!IsCaptureActive)
        {
            return;
        }

        if (IsRecording)
        {
            await StopRecordingAsync(notify: true, savedMessage: "Запись сохранена.").ConfigureAwait(true);
            return;
        }

        // The recorder takes its size from the current bitmap, so starting before the first frame
        // is refused with a hint.
        if (_bitmap is null || _bitmap.PixelWidth < 2 || _bitmap.PixelHeight < 2)
        {
            StatusMessage = "Дождитесь изображения экрана, затем включите запись.";
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Сохранить запись сессии",
            Filter = "Видео MPEG-4 (*.mp4)|*.mp4",
            DefaultExt = ".mp4",
            AddExtension = true,
            FileName = CaptureSessionRecordingNames.BuildFileName(DisplayName, DateTime.Now, "mp4"),
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // When sound is on but the audio format is not known yet, the video records without audio,
        // and the status says so.
        var includeAudio = IsSoundEnabled && _captureClient.AudioSampleRate > 0 && _captureClient.AudioChannels > 0;
        try
        {
            _sessionRecorder.Start(
                dialog.FileName!,
                _bitmap.PixelWidth,
                _bitmap.PixelHeight,
                includeAudio,
                includeAudio ? _captureClient.AudioSampleRate : 0,
                includeAudio ? _captureClient.AudioChannels : 0);
            IsRecording = true;
            _recordingStartedAt = DateTime.UtcNow;
            RecordingElapsedText = "00:00";
            _recordingTimer.Start();
            // Submitting a frame right away gives the file a first frame at once instead of
            // waiting for the next rendered one.
            SubmitRecordingFrame();
            await NotifyOperatorActivityAsync("recording_started").ConfigureAwait(true);
            StatusMessage = includeAudio
                ? "Идёт запись экрана и звука."
                : IsSoundEnabled
                    ? "Идёт запись экрана. Звук ещё не готов и в файл не попадёт."
                    : "Идёт запись экрана.";
            ErrorHint = "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to start capture recording");
            // On a start failure the recorder is stopped without an activity notice, and the flag
            // and timer are reset in case the recorder had already started.
            await StopRecordingAsync(notify: false).ConfigureAwait(true);
            IsRecording = false;
            _recordingTimer.Stop();
            StatusMessage = "Не удалось начать запись.";
            ErrorHint = ex.Message;
        }
    }

    /// <summary>
    /// Fire-and-forget wrapper for the synchronous teardown paths ResetToIdle and SetFailed.
    /// </summary>
    private void StopRecording(bool notify, string? savedMessage = null)
    {
        _ = StopRecordingAsync(notify, savedMessage);
    }

    /// <summary>
    /// Returns early when neither the view-model flag nor the recorder reports recording. Otherwise
    /// it stops the timer, optionally notifies, and closes the file. The saved path is shown only
    /// when the caller passed a message.
    /// </summary>
    private async Task StopRecordingAsync(bool notify, string? savedMessage = null)
    {
        if (!IsRecording && !_sessionRecorder.IsRecording)
        {
            return;
        }

        _recordingTimer.Stop();
        // The notice goes out before the file is closed, while chat may still be connected.
        if (notify)
        {
            await NotifyOperatorActivityAsync("recording_stopped").ConfigureAwait(true);
        }

        string? savedPath = null;
        try
        {
            savedPath = _sessionRecorder.Stop();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to stop capture recording");
            IsRecording = false;
            RecordingElapsedText = "00:00";
            StatusMessage = "Не удалось сохранить запись.";
            ErrorHint = ex.Message;
            return;
        }

        IsRecording = false;
        RecordingElapsedText = "00:00";
        if (!string.IsNullOrWhiteSpace(savedPath) && !string.IsNullOrWhiteSpace(savedMessage))
        {
            StatusMessage = savedMessage + " " + savedPath;
        }
    }

    /// <summary>
    /// Recorder failures are handled on the UI thread. A failure that arrives after recording
    /// already stopped is ignored, so the session is not stopped twice.
    /// </summary>
    private void OnRecordingFailed(Exception ex)
    {
        Dispatch(() =>
        {
            if (!IsRecording)
            {
                return;
            }

            _logger.LogWarning(ex, "Capture recording worker failed");
            _ = StopRecordingAsync(notify: true, savedMessage: "Запись остановлена из‑за ошибки.");
        });
    }

    private void RefreshRecordingElapsed()
    {
        if (!IsRecording)
        {
            return;
        }

        RecordingElapsedText = CaptureSessionRecordingNames.FormatElapsed(DateTime.UtcNow - _recordingStartedAt);
        OnPropertyChanged(nameof(RecordingButtonText));
    }

    /// <summary>
    /// Hands the recorder a callback that copies the current bitmap and, if the cursor overlay is
    /// on and the cursor is visible, draws the remote cursor into the copy. The on-screen bitmap is
    /// not changed.
    /// </summary>
    private void SubmitRecordingFrame()
    {
        if (!IsRecording || _bitmap is null)
        {
            return;
        }

        var width = _bitmap.PixelWidth;
        var height = _bitmap.PixelHeight;
        if (width < 2 || height < 2)
        {
            return;
        }

        _sessionRecorder.TrySubmitComposedFrame(width, height, (pixels, stride) =>
        {
            _bitmap.CopyPixels(pixels, stride, 0);
            if (IsRemoteCursorOverlayEnabled && _remoteCursorVisible)
            {
                DrawRemoteCursorIntoFrame(pixels, width, height, stride);
            }
        });
    }

    /// <summary>
    /// Paints a fixed arrow pattern into a recorded frame, with its first cell at the cursor's
    /// frame-local position. If the cursor is outside the frame, nothing is drawn.
    /// </summary>
    private void DrawRemoteCursorIntoFrame(byte[] pixels, int width, int height, int stride)
    {
        if (!TryMapDesktopToFrameLocal(_remoteCursorDesktopX, _remoteCursorDesktopY, out var localX, out var localY))
        {
            return;
        }

        var cx = (int)Math.Round(localX);
        var cy = (int)Math.Round(localY);
        // Each string is one pixel row. 'W' cells are painted white, 'D' cells a fixed dark
        // colour, and spaces are left untouched.
        ReadOnlySpan<string> rows =
        [
            "W",
            "WW",
            "WDW",
            "WDDW",
            "WDDDW",
            "WDDDDW",
            "WDDDDDW",
            "WDDDDDDW",
            "WDDDDWWWW",
            "WDDDW",
            "WDW",
            "W WW",
            "W  W",
            "   W",
        ];

        for (var row = 0; row < rows.Length; row++)
        {
            var line = rows[row];
            for (var col = 0; col < line.Length; col++)
            {
                var ch = line[col];
                if (ch == ' ')
                {
                    continue;
                }

                var x = cx + col;
                var y = cy + row;
                // The unsigned cast rejects negative coordinates and coordinates past the edge
                // with a single compare, so a cursor near any border is clipped pixel by pixel.
                if ((uint)x >= (uint)width || (uint)y >= (uint)height)
                {
                    continue;
                }

                // The bitmap is Bgra32, as created in EnsureBitmap, so each pixel is 4 bytes in
                // blue, green, red, alpha order, and alpha is forced to opaque.
                var o = y * stride + x * 4;
                if (ch == 'W')
                {
                    pixels[o] = 255;
                    pixels[o + 1] = 255;
                    pixels[o + 2] = 255;
                }
                else
                {
                    pixels[o] = 0x31;
                    pixels[o + 1] = 0x26;
                    pixels[o + 2] = 0x20;
                }

                pixels[o + 3] = 255;
            }
        }
    }

    /// <summary>
    /// Decoded audio is forwarded only while recording. The sample rate and channel count are not
    /// checked here; the recorder was configured from the client at start.
    /// </summary>
    private void OnAudioPcmDecoded(ReadOnlyMemory<short> pcm, int sampleRate, int channels)
    {
        if (!IsRecording)
        {
            return;
        }

        _sessionRecorder.SubmitPcm(pcm.Span);
    }

    /// <summary>
    /// An "enabled" report marks sound as available again. A disable with reason "unavailable"
    /// marks it as not offered. Any other disable only changes the status line if sound was on
    /// before.
    /// </summary>
    private void OnAudioStateReceived(bool enabled, string reason)
    {
        Dispatch(() =>
        {
            var wasEnabled = IsSoundEnabled;
            IsSoundEnabled = enabled;

            if (enabled)
            {
                IsSoundAvailable = true;
                return;
            }

            if (string.Equals(reason, "unavailable", StringComparison.OrdinalIgnoreCase))
            {
                IsSoundAvailable = false;
                StatusMessage = "Звук недоступен на удалённом ПК.";
                return;
            }

            if (wasEnabled)
            {
                StatusMessage = "Звук отключён на удалённой стороне.";
            }
        });
    }

    private void ToggleRemoteCursorOverlay()
    {
        if (!IsCaptureActive)
        {
            return;
        }

        IsRemoteCursorOverlayEnabled = !IsRemoteCursorOverlayEnabled;
    }

    public void SetChatOpen(bool value)
    {
        IsChatOpen = value;
    }

    public void ChatWindowClosedByUser()
    {
        SetChatOpen(false);
    }

    /// <summary>
    /// Opening works even before chat connects; the status then says it is connecting. The remote
    /// panel request is sent only when chat is already connected.
    /// </summary>
    private async Task ToggleChatPanelAsync()
    {
        if (IsChatOpen)
        {
            SetChatOpen(false);
            return;
        }

        if (!IsChatAvailable)
        {
            ChatStatus = "Чат недоступен для этого подключения.";
            return;
        }

        SetChatOpen(true);
        if (!_isChatConnected)
        {
            ChatStatus = "Чат подключается…";
            return;
        }

        try
        {
            await _chatClient.RequestPanelOpenAsync("agent_user").ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to request remote chat panel open");
            ChatStatus = "Не удалось открыть чат на удалённом ПК.";
        }
    }

    /// <summary>
    /// The text is trimmed before sending, and the input is cleared only after a successful send,
    /// so a failed message stays in the box.
    /// </summary>
    private async Task SendChatMessageAsync()
    {
        var text = (ChatInputText ?? "").Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        try
        {
            await _chatClient.SendMessageAsync(text, _chatSenderName).ConfigureAwait(true);
            ChatInputText = "";
            ChatStatus = "Сообщение отправлено.";
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to send capture chat message");
            ChatStatus = string.IsNullOrWhiteSpace(ex.Message) ? "Не удалось отправить сообщение." : ex.Message;
        }
    }

    private void ApplyRegionFrame(int left, int top, int width, int height, int screenWidth, int screenHeight, PooledPixelBuffer pixelBuffer)
    {
        var (protocolScreenWidth, protocolScreenHeight) = ResolveProtocolScreenSize(screenWidth, screenHeight);
        if (!TryNormalizeRegionForSingleMonitor(left, top, width, height, protocolScreenWidth, protocolScreenHeight, out var normalizedLeft, out var normalizedTop, out var normalizedWidth, out var normalizedHeight))
        {
            return;
        }

        var (frameWidth, frameHeight) = ResolveFrameViewportSize(protocolScreenWidth, protocolScreenHeight);
        _frameWidth = frameWidth;
        _frameHeight = frameHeight;
        OnPropertyChanged(nameof(MagnifierMaxZoom));
        EnsureBitmap(frameWidth, frameHeight);
        if (_bitmap is null)
        {
            return;
        }

        var destLeft = SelectedDisplay?.Mode == "single"
            ? Math.Max(0, normalizedLeft)
            : Math.Max(0, normalizedLeft - _virtualLeft);
        var destTop = SelectedDisplay?.Mode == "single"
            ? Math.Max(0, normalizedTop)
            : Math.Max(0, normalizedTop - _virtualTop);
        var copyWidth = Math.Min(normalizedWidth, _bitmap.PixelWidth - destLeft);
        var copyHeight = Math.Min(normalizedHeight, _bitmap.PixelHeight - destTop);
        if (copyWidth <= 0 || copyHeight <= 0)
        {
            return;
        }

        _bitmap.WritePixels(
            new Int32Rect(destLeft, destTop, copyWidth, copyHeight),
            pixelBuffer.Array,
            pixelBuffer.Stride,
            0);

        FrameImage = _bitmap;
        IsFrameLoading = false;
        UpdateCursorPlacement();
        CompleteDesktopResetIfNeeded();
        SubmitRecordingFrame();
    }

    /// <summary>
    /// The virtual-desktop size is replaced only when the layout reports a positive size, while
    /// left and top are always taken. The display list is then rebuilt and the cursor re-placed.
    /// </summary>
    private void OnDisplayLayoutReceived(CaptureDisplayLayoutPayload layout)
    {
        Dispatch(() =>
        {
            _virtualLeft = layout.VirtualLeft;
            _virtualTop = layout.VirtualTop;
            if (layout.VirtualWidth > 0 && layout.VirtualHeight > 0)
            {
                _virtualWidth = layout.VirtualWidth;
                _virtualHeight = layout.VirtualHeight;
            }
            ApplyDisplays(layout.Displays);
            UpdateCursorPlacement();
        });
    }

    /// <summary>
    /// Cursor reports can arrive off the UI thread. Visibility and position are stored together
    /// before the overlay is placed.
    /// </summary>
    private void OnCursorStateReceived(bool isVisible, int desktopX, int desktopY)
    {
        Dispatch(() =>
        {
            RemoteCursorVisible = isVisible;
            _remoteCursorDesktopX = desktopX;
            _remoteCursorDesktopY = desktopY;
            UpdateCursorPlacement();
        });
    }

    /// <summary>
    /// Stores the latest dirty-rectangle list, or null when it is empty, and shows its count in the
    /// status line.
    /// </summary>
    private void OnDirtyRectsReceived(System.Drawing.Rectangle[] rects)
    {
        _lastDirtyRects = rects.Length > 0 ? rects : null;
        if (rects.Length > 0)
        {
            Dispatch(() => StatusMessage = $"Dirty regions: {rects.Length}");
        }
    }

    private void OnMoveRectsReceived((int DstX, int DstY, int SrcX, int SrcY, int Width, int Height)[] moves)
    {
        _lastMoveRects = moves.Length > 0 ? moves : null;
        if (moves.Length > 0)
        {
            Dispatch(() => StatusMessage = $"Move regions: {moves.Length} (client copy)");
        }
    }

    /// <summary>
    /// The agent announced a desktop change. The frame buffer is reset so the next full frame
    /// starts a fresh bitmap, and the reset then completes in CompleteDesktopResetIfNeeded.
    /// </summary>
    private void OnDesktopResetReceived()
    {
        Dispatch(() =>
        {
            StatusMessage = "Переключение экрана…";
            _lastDirtyRects = null;
            _lastMoveRects = null;
            ResetFrameBufferForDisplaySwitch();
        });
    }

    /// <summary>
    /// Drops the bitmap and frame size and marks a reset as pending. Until the next frame, mapping
    /// helpers see a zero frame size and refuse to map input or place overlays.
    /// </summary>
    private void ResetFrameBufferForDisplaySwitch()
    {
        _pendingDesktopReset = true;
        IsFrameLoading = true;
        _lastDirtyRects = null;
        _bitmap = null;
        FrameImage = null;
        _frameWidth = 0;
        _frameHeight = 0;
        OnPropertyChanged(nameof(MagnifierMaxZoom));
        RemoteCursorVisible = false;
    }

    /// <summary>
    /// True only for a "single" selection whose descriptor has a positive width and height.
    /// </summary>
    private bool IsSingleMonitorView => SelectedDisplay?.Mode == "single" && SelectedDisplay.Display is { Width: > 0, Height: > 0 };

    /// <summary>
    /// Guesses that a frame covers the whole virtual desktop when it is more than 8% wider in
    /// aspect than the selected monitor. A 3840×1080 frame has aspect 3.56, which is above 1.78 ×
    /// 1.08 ≈ 1.92 for a 1920×1080 monitor, so it counts.
    /// </summary>
    private bool LooksLikeVirtualDesktopFrame(int frameWidth, int frameHeight)
    {
        if (!IsSingleMonitorView)
        {
            return false;
        }

        if (SelectedDisplay?.Display is not { } display)
        {
            return false;
        }

        var displayAspect = (double)display.Width / display.Height;
        var frameAspect = (double)frameWidth / Math.Max(1, frameHeight);
        return frameAspect > displayAspect * 1.08;
    }

    private (int viewportWidth, int viewportHeight) ResolveFrameViewportSize(int frameWidth, int frameHeight)
    {
        if (IsSingleMonitorView &&
            LooksLikeVirtualDesktopFrame(frameWidth, frameHeight) &&
            _virtualWidth > 0 &&
            _virtualHeight > 0 &&
            SelectedDisplay?.Display is { } display)
        {
            return (
                Math.Max(1, (int)Math.Round(display.Width * (double)frameWidth / _virtualWidth)),
                Math.Max(1, (int)Math.Round(display.Height * (double)frameHeight / _virtualHeight)));
        }

        return (Math.Max(1, frameWidth), Math.Max(1, frameHeight));
    }

    /// <summary>
    /// Scales the monitor's place in the virtual desktop to frame pixels. Virtual 3840×1080 at left
    /// 0, frame 1920×540, monitor at left 1920 and 1920×1080 gives source x = 960 with size
    /// 960×540.
    /// </summary>
    private (int srcX, int srcY, int width, int height) GetSelectedMonitorCaptureRegion(int frameWidth, int frameHeight)
    {
        if (SelectedDisplay?.Display is not { } display)
        {
            return (0, 0, frameWidth, frameHeight);
        }

        if (!LooksLikeVirtualDesktopFrame(frameWidth, frameHeight) || _virtualWidth <= 0 || _virtualHeight <= 0)
        {
            return (0, 0, frameWidth, frameHeight);
        }

        var srcLeft = (int)Math.Max(0, Math.Round((display.Left - _virtualLeft) * (double)frameWidth / _virtualWidth));
        var srcTop = (int)Math.Max(0, Math.Round((display.Top - _virtualTop) * (double)frameHeight / _virtualHeight));
        var srcWidth = (int)Math.Max(1, Math.Round(display.Width * (double)frameWidth / _virtualWidth));
        var srcHeight = (int)Math.Max(1, Math.Round(display.Height * (double)frameHeight / _virtualHeight));

        // Rounding can push the region past the frame edge, so width and height are trimmed to
        // fit, each keeping at least 1.
        if (srcLeft + srcWidth > frameWidth)
        {
            srcWidth = Math.Max(1, frameWidth - srcLeft);
        }

        if (srcTop + srcHeight > frameHeight)
        {
            srcHeight = Math.Max(1, frameHeight - srcTop);
        }

        return (srcLeft, srcTop, srcWidth, srcHeight);
    }

    /// <summary>
    /// Returns the size to write and the crop origin. When the monitor region covers the whole
    /// frame, this collapses to the uncropped case, so RenderFullFrame can take its fast path.
    /// </summary>
    private (int writeWidth, int writeHeight, int srcCropX, int srcCropY) ResolveFrameWriteTarget(int frameWidth, int frameHeight)
    {
        if (!IsSingleMonitorView)
        {
            return (frameWidth, frameHeight, 0, 0);
        }

        var (srcX, srcY, width, height) = GetSelectedMonitorCaptureRegion(frameWidth, frameHeight);
        if (srcX == 0 && srcY == 0 && width == frameWidth && height == frameHeight)
        {
            return (frameWidth, frameHeight, 0, 0);
        }

        return (width, height, srcX, srcY);
    }

    private bool TryNormalizeRegionForSingleMonitor(int left, int top, int width, int height, int screenWidth, int screenHeight, out int normalizedLeft, out int normalizedTop, out int normalizedWidth, out int normalizedHeight)
    {
        normalizedLeft = left;
        normalizedTop = top;
        normalizedWidth = width;
        normalizedHeight = height;

        if (!IsSingleMonitorView)
        {
            return true;
        }

        if (!LooksLikeVirtualDesktopFrame(screenWidth, screenHeight))
        {
            return true;
        }

        var (srcLeft, srcTop, srcWidth, srcHeight) = GetSelectedMonitorCaptureRegion(screenWidth, screenHeight);
        var regionRight = left + width;
        var regionBottom = top + height;
        var monitorRight = srcLeft + srcWidth;
        var monitorBottom = srcTop + srcHeight;

        if (regionRight <= srcLeft || regionBottom <= srcTop || left >= monitorRight || top >= monitorBottom)
        {
            return false;
        }

        var intersectLeft = Math.Max(left, srcLeft);
        var intersectTop = Math.Max(top, srcTop);
        var intersectRight = Math.Min(regionRight, monitorRight);
        var intersectBottom = Math.Min(regionBottom, monitorBottom);

        normalizedLeft = intersectLeft - srcLeft;
        normalizedTop = intersectTop - srcTop;
        normalizedWidth = Math.Max(0, intersectRight - intersectLeft);
        normalizedHeight = Math.Max(0, intersectBottom - intersectTop);

        return normalizedWidth > 0 && normalizedHeight > 0;
    }

    /// <summary>
    /// Copies the crop one row at a time into a tight buffer of width × 4 bytes per row. The caller
    /// must make sure the crop lies inside the source, because no bounds are checked here.
    /// </summary>
    private static void WriteCroppedPixels(WriteableBitmap bitmap, PooledPixelBuffer source, int srcX, int srcY, int width, int height)
    {
        var rowBytes = width * 4;
        var cropped = new byte[rowBytes * height];
        var srcStride = source.Stride;
        var srcArray = source.Array;
        for (var row = 0; row < height; row++)
        {
            var srcOffset = (srcY + row) * srcStride + srcX * 4;
            Buffer.BlockCopy(srcArray, srcOffset, cropped, row * rowBytes, rowBytes);
        }

        bitmap.WritePixels(new Int32Rect(0, 0, width, height), cropped, rowBytes, 0);
    }

    private static void CopyRectWithinBitmap(WriteableBitmap bitmap, int srcX, int srcY, int dstX, int dstY, int width, int height)
    {
        if (bitmap is null || width <= 0 || height <= 0)
        {
            return;
        }

        var bitmapWidth = bitmap.PixelWidth;
        var bitmapHeight = bitmap.PixelHeight;
        if (srcX < 0)
        {
            width += srcX;
            dstX -= srcX;
            srcX = 0;
        }

        if (srcY < 0)
        {
            height += srcY;
            dstY -= srcY;
            srcY = 0;
        }

        if (dstX < 0)
        {
            width += dstX;
            srcX -= dstX;
            dstX = 0;
        }

        if (dstY < 0)
        {
            height += dstY;
            srcY -= dstY;
            dstY = 0;
        }

        if (width <= 0 || height <= 0)
        {
            return;
        }

        width = Math.Min(width, Math.Min(bitmapWidth - srcX, bitmapWidth - dstX));
        height = Math.Min(height, Math.Min(bitmapHeight - srcY, bitmapHeight - dstY));
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var stride = bitmap.BackBufferStride;
        const int bytesPerPixel = 4;
        var rowBytes = width * bytesPerPixel;
        var rowBuffer = new byte[rowBytes];

        bitmap.Lock();
        try
        {
            var basePtr = bitmap.BackBuffer;
            if (dstY > srcY)
            {
                for (var row = height - 1; row >= 0; row--)
                {
                    var srcPtr = basePtr + (srcY + row) * stride + srcX * bytesPerPixel;
                    var dstPtr = basePtr + (dstY + row) * stride + dstX * bytesPerPixel;
                    System.Runtime.InteropServices.Marshal.Copy(srcPtr, rowBuffer, 0, rowBytes);
                    System.Runtime.InteropServices.Marshal.Copy(rowBuffer, 0, dstPtr, rowBytes);
                }
            }
            else
            {
                for (var row = 0; row < height; row++)
                {
                    var srcPtr = basePtr + (srcY + row) * stride + srcX * bytesPerPixel;
                    var dstPtr = basePtr + (dstY + row) * stride + dstX * bytesPerPixel;
                    System.Runtime.InteropServices.Marshal.Copy(srcPtr, rowBuffer, 0, rowBytes);
                    System.Runtime.InteropServices.Marshal.Copy(rowBuffer, 0, dstPtr, rowBytes);
                }
            }
        }
        finally
        {
            bitmap.AddDirtyRect(new Int32Rect(dstX, dstY, width, height));
            bitmap.Unlock();
        }
    }

    private static void WriteSubrectPixels(WriteableBitmap bitmap, PooledPixelBuffer source, int srcRectLeft, int srcRectTop, int destX, int destY, int width, int height)
    {
        if (bitmap is null || width <= 0 || height <= 0)
        {
            return;
        }

        var srcStride = source.Stride;
        var rowBytes = width * 4;
        var cropped = new byte[rowBytes * height];
        var srcArray = source.Array;

        for (var row = 0; row < height; row++)
        {
            var srcOffset = (srcRectTop + row) * srcStride + srcRectLeft * 4;
            Buffer.BlockCopy(srcArray, srcOffset, cropped, row * rowBytes, rowBytes);
        }

        bitmap.WritePixels(new Int32Rect(destX, destY, width, height), cropped, rowBytes, 0);
    }

    /// <summary>
    /// Runs on the first frame after a reset: it restores the normal status line and re-sends the
    /// operator cursor state, which the remote side may have lost with the desktop change.
    /// </summary>
    private void CompleteDesktopResetIfNeeded()
    {
        if (!_pendingDesktopReset)
        {
            return;
        }

        _pendingDesktopReset = false;
        StatusMessage = IsInputControlEnabled
            ? "Управление включено. На удалённом ПК показан курсор оператора."
            : "Просмотр экрана активен. Управление выключено.";
        _ = RestoreRemoteSessionUiAfterDesktopResetAsync();
    }

    /// <summary>
    /// Tries the cursor sync up to 8 times, 100 ms apart, and stops at the first success. If all
    /// attempts fail, it only logs; the user gets no error.
    /// </summary>
    private async Task RestoreRemoteSessionUiAfterDesktopResetAsync()
    {
        var attempt = 0;
        const int maxAttempts = 8;
        while (attempt < maxAttempts)
        {
            try
            {
                await SyncRemoteOperatorCursorAsync().ConfigureAwait(true);
                break;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Operator cursor resync attempt {Attempt} failed", attempt + 1);
            }

            await Task.Delay(100).ConfigureAwait(true);
            attempt++;
        }
    }

    /// <summary>
    /// Rebuilds the display list as "all" plus one "single" entry per descriptor, keeps the
    /// previous selection by id, and falls back to "all". A switch request is suppressed during the
    /// rebuild.
    /// </summary>
    private void ApplyDisplays(IReadOnlyList<CaptureDisplayDescriptor> displays)
    {
        _suppressDisplaySwitch = true;
        try
        {
            // The id is read before Clear, because clearing removes the option object the
            // selection refers to.
            var currentId = SelectedDisplay?.Id ?? "all";
            AvailableDisplays.Clear();
            AvailableDisplays.Add(new CaptureDisplayOption("all", "Все экраны", "all", null));
            foreach (var display in displays ?? [])
            {
                var name = string.IsNullOrWhiteSpace(display.DisplayName)
                    ? "Экран " + display.Id
                    : display.DisplayName.Trim();
                AvailableDisplays.Add(new CaptureDisplayOption(display.Id, name, "single", display));
            }

            SelectedDisplay = AvailableDisplays.FirstOrDefault(item => string.Equals(item.Id, currentId, StringComparison.Ordinal))
                              ?? AvailableDisplays.FirstOrDefault();
            // Virtual bounds are derived from the descriptors only when no layout message has set
            // them yet.
            EnsureVirtualBoundsFromDisplays();
        }
        finally
        {
            _suppressDisplaySwitch = false;
            RaiseCaptureUiStateProperties();
        }
    }

    /// <summary>
    /// Builds the virtual-desktop rectangle as the union of the monitors. Monitors at (0,0)
    /// 1920×1080 and (1920,0) 1280×1024 give left 0, top 0, width 3200, height 1080.
    /// </summary>
    private void EnsureVirtualBoundsFromDisplays()
    {
        if (_virtualWidth > 0 && _virtualHeight > 0)
        {
            return;
        }

        var descriptors = AvailableDisplays
            .Where(item => string.Equals(item.Mode, "single", StringComparison.Ordinal) && item.Display is not null)
            .Select(item => item.Display!)
            .ToArray();

        if (descriptors.Length == 0)
        {
            return;
        }

        _virtualLeft = descriptors.Min(display => display.Left);
        _virtualTop = descriptors.Min(display => display.Top);
        var right = descriptors.Max(display => display.Left + display.Width);
        var bottom = descriptors.Max(display => display.Top + display.Height);
        _virtualWidth = Math.Max(1, right - _virtualLeft);
        _virtualHeight = Math.Max(1, bottom - _virtualTop);
    }

    private (int width, int height) ResolveProtocolScreenSize(int screenWidth, int screenHeight)
    {
        EnsureVirtualBoundsFromDisplays();

        if (screenWidth <= 0 || screenHeight <= 0)
        {
            return (1, 1);
        }

        if (_virtualWidth <= 0 || _virtualHeight <= 0)
        {
            return (screenWidth, screenHeight);
        }

        if (screenWidth > _virtualWidth + 32 || screenHeight > _virtualHeight + 32)
        {
            return (screenWidth, screenHeight);
        }

        if (Math.Abs(screenWidth - _virtualWidth) <= 32 && Math.Abs(screenHeight - _virtualHeight) <= 32)
        {
            return ScaleToMaxLongEdge(_virtualWidth, _virtualHeight, 1920);
        }

        return (screenWidth, screenHeight);
    }

    private static (int width, int height) ScaleToMaxLongEdge(int width, int height, int maxLongEdge)
    {
        if (width <= 0 || height <= 0)
        {
            return (1, 1);
        }

        if (maxLongEdge <= 0)
        {
            return (width, height);
        }

        var longEdge = Math.Max(width, height);
        if (longEdge <= maxLongEdge)
        {
            return (width, height);
        }

        var scale = (double)maxLongEdge / longEdge;
        return (
            Math.Max(1, (int)Math.Round(width * scale)),
            Math.Max(1, (int)Math.Round(height * scale)));
    }

    /// <summary>
    /// One selectable target: a Windows session id with its desktop kind, or a desktop session id
    /// with session id 0. Unavailable options stay in the list so that their reason can be shown.
    /// </summary>
    public sealed class CaptureSessionOption
    {
        public CaptureSessionOption(int sessionId, string desktopKind, string displayName, string userName, string state, bool isAutomaticOnly, string? desktopSessionId = null, bool isAvailable = true, string unavailableReason = "")
        {
            SessionId = sessionId;
            DesktopKind = desktopKind;
            DisplayName = displayName;
            UserName = userName;
            State = state;
            IsAutomaticOnly = isAutomaticOnly;
            DesktopSessionId = desktopSessionId;
            IsAvailable = isAvailable;
            // An available option always has an empty reason, whatever the caller passed.
            UnavailableReason = isAvailable ? "" : unavailableReason;
        }

        public int SessionId { get; }
        public string DesktopKind { get; }
        public string DisplayName { get; }
        public string UserName { get; }
        public string State { get; }
        public bool IsAutomaticOnly { get; }
        public string? DesktopSessionId { get; }
        public bool IsAvailable { get; }
        public string UnavailableReason { get; }
        /// <summary>
        /// The secondary line in the picker shows the reason for unavailable options, the state (or
        /// a fixed label) for automatic-only options, and "user · state" otherwise.
        /// </summary>
        public string MetaText
        {
            get
            {
                if (!IsAvailable)
                {
                    return UnavailableReason;
                }

                if (IsAutomaticOnly)
                {
                    return string.IsNullOrWhiteSpace(State) ? "Служебная сессия" : State;
                }

                return string.IsNullOrWhiteSpace(UserName)
                    ? State
                    : UserName + " · " + State;
            }
        }
    }

    /// <summary>
    /// Chooses a session without asking when the rules allow it. Otherwise it shows the picker and
    /// waits. Cancellation of the token surfaces as OperationCanceledException, and a user cancel
    /// returns null.
    /// </summary>
    internal async Task<CaptureSessionOption?> ResolveInitialSessionAsync(
        IReadOnlyList<WindowsSessionDescriptor> sessions,
        IReadOnlyList<DesktopSessionDescriptor> desktopSessions,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var options = BuildSessionOptions(sessions, desktopSessions);
        ApplySessionOptions(options);

        // This throws InvalidOperationException when no option is available, and StartSessionAsync
        // turns that into SetFailed with the collected reasons.
        var automatic = ResolveAutomaticSession(options);
        if (automatic is not null)
        {
            return automatic;
        }

        StatusMessage = "Выберите сессию…";
        IsSessionPickerVisible = true;

        // Continuations run asynchronously, so completing the selection from SelectSessionAsync
        // does not run the rest of StartSessionAsync inline inside that call.
        var pending = new TaskCompletionSource<CaptureSessionOption?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingSessionSelection = pending;
        try
        {
            return await WaitForSessionSelectionAsync(pending, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            // The pending selection is cleared and the picker hidden on every exit: pick, cancel
            // or cancellation.
            _pendingSessionSelection = null;
            IsSessionPickerVisible = false;
        }
    }

    internal static async Task<CaptureSessionOption?> WaitForSessionSelectionAsync(
        TaskCompletionSource<CaptureSessionOption?> pending,
        CancellationToken cancellationToken)
    {
        // The registration turns a token cancel into a cancelled task and is removed when the wait
        // ends.
        using var registration = cancellationToken.Register(() => pending.TrySetCanceled(cancellationToken));
        return await pending.Task.ConfigureAwait(true);
    }

    /// <summary>
    /// With no interactive option, the first available one is used; the list order puts
    /// non-automatic options first, then higher session ids. With exactly one interactive option,
    /// that option is used. With two or more, null is returned so the user has to choose.
    /// </summary>
    internal static CaptureSessionOption? ResolveAutomaticSession(IReadOnlyList<CaptureSessionOption> options)
    {
        var available = options.Where(option => option.IsAvailable).ToList();
        if (available.Count == 0)
        {
            throw new InvalidOperationException(GetUnavailableSessionMessage(options));
        }

        var interactive = available.Where(option => !option.IsAutomaticOnly).ToList();

        return interactive.Count switch
        {
            0 => available[0],
            1 => interactive[0],
            _ => null,
        };
    }

    /// <summary>
    /// Joins the distinct non-blank reasons with "; ". Without any reason, a generic message is
    /// returned.
    /// </summary>
    internal static string GetUnavailableSessionMessage(IReadOnlyList<CaptureSessionOption> options)
    {
        var reasons = options
            .Where(option => !option.IsAvailable)
            .Select(option => option.UnavailableReason)
            .Where(reason => !string.IsNullOrWhiteSpace(reason))
            .Distinct();
        var detail = string.Join("; ", reasons);
        return string.IsNullOrWhiteSpace(detail)
            ? "Нет доступных сеансов для просмотра экрана."
            : $"Просмотр экрана недоступен: {detail}";
    }

    /// <summary>
    /// Replaces the picker list. The current selection is kept only if an option with the same
    /// session id, desktop session id and desktop kind still exists; otherwise the first option is
    /// used.
    /// </summary>
    private void ApplySessionOptions(IReadOnlyList<CaptureSessionOption> options)
    {
        AvailableWindowsSessions.Clear();
        foreach (var option in options)
        {
            AvailableWindowsSessions.Add(option);
        }

        if (_selectedSession is not null)
        {
            _selectedSession = AvailableWindowsSessions.FirstOrDefault(item =>
                item.SessionId == _selectedSession.SessionId &&
                string.Equals(item.DesktopSessionId, _selectedSession.DesktopSessionId, StringComparison.Ordinal) &&
                string.Equals(item.DesktopKind, _selectedSession.DesktopKind, StringComparison.OrdinalIgnoreCase));
        }

        if (_selectedSession is null && AvailableWindowsSessions.Count > 0)
        {
            _selectedSession = AvailableWindowsSessions[0];
        }

        _selectedSessionName = _selectedSession?.DisplayName ?? "Сессия не выбрана";
        OnPropertyChanged(nameof(SelectedSessionName));
    }

    /// <summary>
    /// When the Windows session list is empty, options are built from desktop sessions with session
    /// id 0. Those are available only when they have an id, support screen view and are x11 or
    /// wayland.
    /// </summary>
    internal static List<CaptureSessionOption> BuildSessionOptions(IReadOnlyList<WindowsSessionDescriptor> sessions, IReadOnlyList<DesktopSessionDescriptor>? desktopSessions = null)
    {
        if (sessions is null || sessions.Count <= 0)
        {
            return (desktopSessions ?? [])
                .Select(session => new CaptureSessionOption(
                    sessionId: 0,
                    desktopKind: "default",
                    displayName: $"{(string.IsNullOrWhiteSpace(session.UserName) ? "Сессия" : session.UserName)} · {session.SessionId} ({session.SessionType})",
                    userName: session.UserName,
                    state: session.IsActive ? "Активна" : "Неактивна",
                    isAutomaticOnly: false,
                    desktopSessionId: session.SessionId,
                    isAvailable: !string.IsNullOrWhiteSpace(session.SessionId) &&
                        session.SupportsScreenView &&
                        (string.Equals(session.SessionType, "x11", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(session.SessionType, "wayland", StringComparison.OrdinalIgnoreCase)),
                    unavailableReason: string.IsNullOrWhiteSpace(session.UnavailableReason)
                        ? "Графический сеанс не поддерживает просмотр экрана."
                        : session.UnavailableReason))
                .ToList();
        }

        // Windows sessions with id 0 are dropped unless their desktop kind is winlogon.
        return sessions
            .Where(session => session.SessionId > 0 || string.Equals(session.DesktopKind, "winlogon", StringComparison.OrdinalIgnoreCase))
            .Select(session => new CaptureSessionOption(
                session.SessionId,
                string.IsNullOrWhiteSpace(session.DesktopKind) ? "default" : session.DesktopKind,
                string.IsNullOrWhiteSpace(session.DisplayName) ? $"Сессия {session.SessionId}" : session.DisplayName.Trim(),
                session.UserName ?? "",
                session.State ?? "",
                session.IsAutomaticOnly))
            .OrderBy(item => item.IsAutomaticOnly ? 1 : 0)
            .ThenByDescending(item => item.SessionId)
            .ToList();
    }

    /// <summary>
    /// A new bitmap is created only when the size changes, so frames of the same size reuse one
    /// back buffer. Its Bgra32 format is what the pixel helpers assume.
    /// </summary>
    private void EnsureBitmap(int width, int height)
    {
        if (_bitmap is not null && _bitmap.PixelWidth == width && _bitmap.PixelHeight == height)
        {
            return;
        }

        _bitmap = new WriteableBitmap(
            width,
            height,
            96,
            96,
            PixelFormats.Bgra32,
            null);
        FrameImage = _bitmap;
    }

    /// <summary>
    /// Turns a stage point into desktop pixels. The magnifier transform is undone first, then the
    /// letterbox, then the frame is scaled to the desktop. Points outside the frame are clamped to
    /// its edge instead of being rejected.
    /// </summary>
    private bool TryMapStagePointToDesktop(Point stagePoint, out int desktopX, out int desktopY)
    {
        desktopX = 0;
        desktopY = 0;

        if (!_isConnected || _frameWidth <= 0 || _frameHeight <= 0 || _lastStageSize.Width <= 1 || _lastStageSize.Height <= 1)
        {
            return false;
        }

        var viewport = GetViewportBounds();
        if (viewport.width <= 0 || viewport.height <= 0)
        {
            return false;
        }

        var adjusted = stagePoint;
        // This is the inverse of p·z + t. With z = 2 and m.X = 400 (t = −400), stage x 400 maps
        // back to (400 + 400) / 2 = 400.
        if (_isMagnifierEnabled && _magnifierMouseValid)
        {
            var z = _magnifierZoom;
            var tx = _magnifierMouseStage.X * (1 - z);
            var ty = _magnifierMouseStage.Y * (1 - z);
            adjusted = new Point((adjusted.X - tx) / z, (adjusted.Y - ty) / z);
        }

        // The frame is fitted inside the stage and centred. A 1920×1080 frame in a 960×600 stage
        // gets scale 0.5, an image of 960×540, and 30 units of padding at the top and bottom.
        var scale = Math.Min(_lastStageSize.Width / viewport.width, _lastStageSize.Height / viewport.height);
        if (scale <= 0)
        {
            return false;
        }

        var scaledWidth = viewport.width * scale;
        var scaledHeight = viewport.height * scale;
        var left = (_lastStageSize.Width - scaledWidth) / 2;
        var top = (_lastStageSize.Height - scaledHeight) / 2;

        var localX = Math.Clamp((adjusted.X - left) / scale, 0, viewport.width - 1);
        var localY = Math.Clamp((adjusted.Y - top) / scale, 0, viewport.height - 1);

        MapFrameLocalToDesktop(localX, localY, viewport, out desktopX, out desktopY);
        return true;
    }

    /// <summary>
    /// A single-monitor view scales frame pixels to that monitor and offsets by its origin. With
    /// the monitor at left 1920, 1920 wide, and a 960-wide viewport, local x 480 maps to 1920 + 960
    /// = 2880. Otherwise the virtual-desktop rectangle is used.
    /// </summary>
    private void MapFrameLocalToDesktop(double localX, double localY, (int left, int top, int width, int height) viewport, out int desktopX, out int desktopY)
    {
        EnsureVirtualBoundsFromDisplays();

        if (SelectedDisplay?.Mode == "single" && SelectedDisplay.Display is not null)
        {
            var display = SelectedDisplay.Display;
            var monitorWidth = Math.Max(1, display.Width);
            var monitorHeight = Math.Max(1, display.Height);
            var viewportWidth = Math.Max(1, viewport.width);
            var viewportHeight = Math.Max(1, viewport.height);

            desktopX = display.Left + (int)Math.Round(localX * monitorWidth / viewportWidth);
            desktopY = display.Top + (int)Math.Round(localY * monitorHeight / viewportHeight);
            return;
        }

        // When no virtual size is known, the viewport size stands in, so the mapping becomes 1:1
        // plus the virtual origin.
        var desktopWidth = Math.Max(1, _virtualWidth > 0 ? _virtualWidth : viewport.width);
        var desktopHeight = Math.Max(1, _virtualHeight > 0 ? _virtualHeight : viewport.height);
        var targetWidth = Math.Max(1, viewport.width);
        var targetHeight = Math.Max(1, viewport.height);

        desktopX = _virtualLeft + (int)Math.Round(localX * desktopWidth / targetWidth);
        desktopY = _virtualTop + (int)Math.Round(localY * desktopHeight / targetHeight);
    }

    /// <summary>
    /// The inverse of MapFrameLocalToDesktop. It returns false for desktop points outside the
    /// viewed area, which callers use to hide the cursor or the magnifier overlay.
    /// </summary>
    private bool TryMapDesktopToFrameLocal(int desktopX, int desktopY, out double localX, out double localY)
    {
        localX = 0;
        localY = 0;

        if (_frameWidth <= 0 || _frameHeight <= 0)
        {
            return false;
        }

        var viewport = GetViewportBounds();
        if (viewport.width <= 0 || viewport.height <= 0)
        {
            return false;
        }

        EnsureVirtualBoundsFromDisplays();

        if (SelectedDisplay?.Mode == "single" && SelectedDisplay.Display is { } display)
        {
            var monitorWidth = Math.Max(1, display.Width);
            var monitorHeight = Math.Max(1, display.Height);
            var viewportWidth = Math.Max(1, viewport.width);
            var viewportHeight = Math.Max(1, viewport.height);
            localX = (desktopX - display.Left) * viewportWidth / monitorWidth;
            localY = (desktopY - display.Top) * viewportHeight / monitorHeight;
            return localX >= 0 && localY >= 0 && localX < viewportWidth && localY < viewportHeight;
        }

        var desktopWidth = Math.Max(1, _virtualWidth > 0 ? _virtualWidth : viewport.width);
        var desktopHeight = Math.Max(1, _virtualHeight > 0 ? _virtualHeight : viewport.height);
        var targetWidth = Math.Max(1, viewport.width);
        var targetHeight = Math.Max(1, viewport.height);

        localX = (desktopX - _virtualLeft) * targetWidth / desktopWidth;
        localY = (desktopY - _virtualTop) * targetHeight / desktopHeight;
        return localX >= 0 && localY >= 0 && localX < targetWidth && localY < targetHeight;
    }

    /// <summary>
    /// The viewport always starts at (0,0). In single-monitor view the monitor size fills in before
    /// the first frame, while the "all" view falls back to 1×1.
    /// </summary>
    private (int left, int top, int width, int height) GetViewportBounds()
    {
        if (SelectedDisplay?.Mode == "single" && SelectedDisplay.Display is { } display)
        {
            var width = _frameWidth > 0 ? _frameWidth : (display.Width > 0 ? display.Width : 1);
            var height = _frameHeight > 0 ? _frameHeight : (display.Height > 0 ? display.Height : 1);
            return (0, 0, Math.Max(1, width), Math.Max(1, height));
        }

        return (0, 0, Math.Max(1, _frameWidth), Math.Max(1, _frameHeight));
    }

    /// <summary>
    /// Maps the remote cursor to stage coordinates. It goes through the letterbox and then applies
    /// the magnifier transform forward, which is the reverse of the steps in
    /// TryMapStagePointToDesktop.
    /// </summary>
    private void UpdateCursorPlacement()
    {
        if (!_remoteCursorVisible || _frameWidth <= 0 || _frameHeight <= 0 || _lastStageSize.Width <= 1 || _lastStageSize.Height <= 1)
        {
            RemoteCursorLeft = -1000;
            RemoteCursorTop = -1000;
            return;
        }

        var viewport = GetViewportBounds();
        if (!TryMapDesktopToFrameLocal(_remoteCursorDesktopX, _remoteCursorDesktopY, out var localX, out var localY))
        {
            RemoteCursorLeft = -1000;
            RemoteCursorTop = -1000;
            return;
        }

        var scale = Math.Min(_lastStageSize.Width / viewport.width, _lastStageSize.Height / viewport.height);
        var scaledWidth = viewport.width * scale;
        var scaledHeight = viewport.height * scale;
        var left = (_lastStageSize.Width - scaledWidth) / 2;
        var top = (_lastStageSize.Height - scaledHeight) / 2;

        var baseX = left + localX * scale;
        var baseY = top + localY * scale;

        if (_isMagnifierEnabled && _magnifierMouseValid)
        {
            var z = _magnifierZoom;
            var tx = _magnifierMouseStage.X * (1 - z);
            var ty = _magnifierMouseStage.Y * (1 - z);
            baseX = baseX * z + tx;
            baseY = baseY * z + ty;
        }

        RemoteCursorLeft = Math.Round(baseX);
        RemoteCursorTop = Math.Round(baseY);
    }

    /// <summary>
    /// Remote input requires a live, capture-open session that is not disconnecting and has input
    /// control turned on.
    /// </summary>
    private bool CanSendRemoteInput()
    {
        return _isConnected && _captureOpened && IsInputControlEnabled && !_isDisconnecting;
    }

    /// <summary>
    /// Sends the current input-control state as the operator cursor visibility. Exceptions reach
    /// the caller, so toggles can roll back and the reset retry loop can try again.
    /// </summary>
    private async Task SyncRemoteOperatorCursorAsync()
    {
        if (!_isConnected || !_captureOpened || _isDisconnecting)
        {
            return;
        }

        await _captureClient.SendRemoteOperatorCursorStateAsync(IsInputControlEnabled).ConfigureAwait(true);
    }

    /// <summary>
    /// Called during disconnect. Failures are only logged, so teardown continues.
    /// </summary>
    private async Task DisableRemoteOperatorCursorIfNeededAsync()
    {
        if (!_isConnected || !_captureOpened)
        {
            return;
        }

        try
        {
            await _captureClient.SendRemoteOperatorCursorStateAsync(false).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to disable remote operator cursor during disconnect");
        }
    }

    private readonly CaptureSessionRecorder _sessionRecorder;
    private readonly System.Windows.Threading.DispatcherTimer _recordingTimer;
    private DateTime _recordingStartedAt;
    private bool _isMagnifierEnabled;
    /// <summary>
    /// The mouse position in stage coordinates that the magnifier zooms around. It is updated on
    /// each mouse event and by SetMagnifierInitialStagePosition.
    /// </summary>
    private Point _magnifierMouseStage;
    private bool _magnifierMouseValid;
    /// <summary>
    /// Set by a frame-buffer reset and cleared by the next rendered frame, which then re-syncs the
    /// operator cursor.
    /// </summary>
    private bool _pendingDesktopReset;
    private System.Drawing.Rectangle[]? _lastDirtyRects;
    private (int DstX, int DstY, int SrcX, int SrcY, int Width, int Height)[]? _lastMoveRects;
    /// <summary>
    /// Key downs waiting for the next 16 ms flush, kept in first-press order and without
    /// duplicates.
    /// </summary>
    private readonly List<ushort> _pendingKeyDowns = new();
    /// <summary>
    /// Every key the remote side currently believes is down. ReleaseRemoteKeys sends an up for each
    /// of them.
    /// </summary>
    private readonly HashSet<ushort> _heldRemoteKeys = new();
    private readonly object _keyCoalesceLock = new();
    private int _lastMouseMoveTick;
    private bool _keyCoalescePending;
    private string _selectedSessionName = "Сессия не выбрана";
    private readonly CaptureClipboardService _clipboardService;

    public void BindClipboardWindow(Window window)
    {
        _clipboardService.BindWindow(window);
    }

    /// <summary>
    /// Remote clipboard contents are applied only while input control is on, which matches
    /// SetEnabled being tied to that state.
    /// </summary>
    private void OnRemoteClipboardManifestReceived(ClipboardManifest manifest)
    {
        if (!IsInputControlEnabled)
        {
            return;
        }

        _ = _clipboardService.ApplyRemoteManifestAsync(manifest);
    }

    /// <summary>
    /// History replaces the whole list and clears the unread count, since the history is treated as
    /// already seen.
    /// </summary>
    private void ApplyChatHistory(IReadOnlyList<CaptureChatMessage> messages)
    {
        ChatMessages.Clear();
        foreach (var message in messages)
        {
            ChatMessages.Add(CaptureChatMessageItem.FromProtocol(message, IsOwnChatMessage(message)));
        }

        ChatUnreadCount = 0;
        ChatStatus = messages.Count == 0 ? "Чат готов." : "История чата загружена.";
        RequestChatScrollToEnd();
    }

    /// <summary>
    /// New messages scroll the open panel. With the panel closed, only messages from others that
    /// are not system messages raise the unread count.
    /// </summary>
    private void AppendChatMessage(CaptureChatMessage message)
    {
        ChatMessages.Add(CaptureChatMessageItem.FromProtocol(message, IsOwnChatMessage(message)));
        if (IsChatOpen)
        {
            RequestChatScrollToEnd();
        }
        else if (!IsOwnChatMessage(message) && !CaptureChatSenderRoles.IsSystem(message.SenderRole))
        {
            ChatUnreadCount++;
        }

        ChatStatus = "Чат подключён.";
    }

    /// <summary>
    /// A message counts as the viewer's own when its role is "viewer" (ignoring case) and its
    /// sender name matches this viewer's name exactly.
    /// </summary>
    private bool IsOwnChatMessage(CaptureChatMessage message)
    {
        return string.Equals(message.SenderRole, "viewer", StringComparison.OrdinalIgnoreCase)
            && string.Equals(message.SenderName, _chatSenderName, StringComparison.Ordinal);
    }

    public void NotifyOperatorActivity(string activityKind)
    {
        _ = NotifyOperatorActivityAsync(activityKind);
    }

    /// <summary>
    /// Activity notices go through the chat channel. Without a chat connection they are skipped,
    /// and send failures are only logged.
    /// </summary>
    private async Task NotifyOperatorActivityAsync(string activityKind)
    {
        if (!_isChatConnected)
        {
            return;
        }

        try
        {
            await _chatClient.SendActivityAsync(activityKind, _chatSenderName).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to publish operator activity {Activity}", activityKind);
        }
    }

    /// <summary>
    /// Publishes "connected" only when chat is connected and the gate allows it. The gate is
    /// consulted after chat connects and on each rendered frame.
    /// </summary>
    private void PublishOperatorConnectedIfConfirmed()
    {
        if (!_isChatConnected || !_operatorActivityGate.TryPublishConnected())
        {
            return;
        }

        _ = NotifyOperatorActivityAsync("connected");
    }

    private void RequestChatScrollToEnd()
    {
        ChatScrollToEndRequested?.Invoke();
    }

    public sealed class CaptureChatMessageItem
    {
        public required long Sequence { get; init; }
        public required string SenderName { get; init; }
        public required string Text { get; init; }
        public required string SenderRole { get; init; }
        public required DateTimeOffset CreatedUtc { get; init; }
        public required bool IsOwnMessage { get; init; }

        public bool IsSystemMessage => CaptureChatSenderRoles.IsSystem(SenderRole);

        /// <summary>
        /// The UTC timestamp is shown in the viewer's local time as hours and minutes.
        /// </summary>
        public string TimeText
        {
            get
            {
                var local = CreatedUtc.ToLocalTime();
                return local.ToString("HH:mm");
            }
        }

        public static CaptureChatMessageItem FromProtocol(CaptureChatMessage message, bool isOwnMessage)
        {
            return new CaptureChatMessageItem
            {
                Sequence = message.Sequence,
                SenderName = message.SenderName,
                Text = message.Text,
                SenderRole = message.SenderRole,
                CreatedUtc = message.CreatedUtc,
                IsOwnMessage = isOwnMessage,
            };
        }
    }

    /// <summary>
    /// Mode is "all" for the combined entry, whose Display is null, and "single" for entries that
    /// carry a display descriptor.
    /// </summary>
    public sealed class CaptureDisplayOption
    {
        public CaptureDisplayOption(string id, string displayName, string mode, CaptureDisplayDescriptor? display)
        {
            Id = id;
            DisplayName = displayName;
            Mode = mode;
            Display = display;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public string Mode { get; }
        public CaptureDisplayDescriptor? Display { get; }
    }

    /// <summary>
    /// Enters the connecting state: the activity gate is reset, errors are cleared, and
    /// SetConnected(false) turns off input, sound and clipboard before the new attempt starts.
    /// </summary>
    private void SetBusyState(string title, string message)
    {
        _operatorActivityGate.Reset();
        StateTitle = title;
        StatusMessage = message;
        ErrorHint = "";
        HasError = false;
        IsFrameLoading = true;
        IsConnecting = true;
        IsDisconnecting = false;
        SetConnected(false);
        RaiseCommandStates();
    }

    /// <summary>
    /// The idle counterpart of SetFailed. Both run the same teardown; idle clears HasError and
    /// reports chat as switched off, while failure sets HasError and a failure title.
    /// </summary>
    private void ResetToIdle(string message)
    {
        StopRecording(notify: true);
        _clipboardService.Reset();
        FileManager.MarkDisconnected(message);
        TaskManager.MarkDisconnected(message);
        _captureOpened = false;
        _transportOpened = false;
        ResetRoiMagnifier();
        _isChatConnected = false;
        IsSessionPickerVisible = false;
        // A pending session pick is completed with null so that a StartSessionAsync still awaiting
        // it can finish.
        _pendingSessionSelection?.TrySetResult(null);
        _pendingSessionSelection = null;
        StateTitle = "Готово к просмотру";
        StatusMessage = message;
        ChatStatus = "Чат отключён.";
        ClearStreamHud();
        ErrorHint = "";
        HasError = false;
        IsConnecting = false;
        IsDisconnecting = false;
        IsFrameLoading = false;
        OnPropertyChanged(nameof(IsChatConnected));
        OnPropertyChanged(nameof(IsChatButtonEnabled));
        SetConnected(false);
        RaiseCaptureUiStateProperties();
        RaiseCommandStates();
    }

    /// <summary>
    /// After a failure, RenderFullFrame drops frames until a new start clears HasError in
    /// SetBusyState.
    /// </summary>
    private void SetFailed(string title, string message)
    {
        StopRecording(notify: true);
        _clipboardService.Reset();
        FileManager.MarkDisconnected(message);
        TaskManager.MarkDisconnected(message);
        _captureOpened = false;
        _transportOpened = false;
        ResetRoiMagnifier();
        _isChatConnected = false;
        IsSessionPickerVisible = false;
        _pendingSessionSelection?.TrySetResult(null);
        _pendingSessionSelection = null;
        StateTitle = title;
        StatusMessage = message;
        ChatStatus = "Чат недоступен.";
        ClearStreamHud();
        ErrorHint = "";
        HasError = true;
        IsConnecting = false;
        IsDisconnecting = false;
        IsFrameLoading = false;
        OnPropertyChanged(nameof(IsChatConnected));
        OnPropertyChanged(nameof(IsChatButtonEnabled));
        SetConnected(false);
        RaiseCaptureUiStateProperties();
        RaiseCommandStates();
    }

    /// <summary>
    /// Going offline forces input control and sound off and disables the clipboard. Turning input
    /// control off also releases held keys.
    /// </summary>
    private void SetConnected(bool value)
    {
        if (_isConnected == value)
        {
            return;
        }

        _isConnected = value;
        if (!value)
        {
            IsInputControlEnabled = false;
            IsSoundEnabled = false;
            _clipboardService.SetEnabled(false);
        }
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(IsChatButtonEnabled));
        OnPropertyChanged(nameof(IsFileManagerAvailable));
        OnPropertyChanged(nameof(IsTerminalAvailable));
        OnPropertyChanged(nameof(IsTaskManagerAvailable));
        RaiseCaptureUiStateProperties();
        RaiseCommandStates();
    }

    /// <summary>
    /// Raises every computed availability property and refreshes every RelayCommand's CanExecute.
    /// It is called after any flag those predicates read has changed.
    /// </summary>
    private void RaiseCommandStates()
    {
        OnPropertyChanged(nameof(CanRetry));
        OnPropertyChanged(nameof(CanChooseAnotherConnection));
        OnPropertyChanged(nameof(CanSendChatMessage));
        OnPropertyChanged(nameof(IsChatButtonEnabled));
        OnPropertyChanged(nameof(IsFileManagerAvailable));
        OnPropertyChanged(nameof(IsTerminalAvailable));
        OnPropertyChanged(nameof(IsTaskManagerAvailable));
        OnPropertyChanged(nameof(ShowSessionSwitcher));
        (ConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (DisconnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ChooseAnotherConnectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ToggleSessionPickerCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ToggleRemoteCursorOverlayCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ToggleInputControlCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ToggleSoundCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ToggleRecordingCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ToggleMagnifierCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SendCtrlAltDelCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ToggleChatCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SendChatMessageCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private void OnStreamHudUpdated(CaptureStreamHudSnapshot snapshot)
    {
        Dispatch(() => ApplyStreamHud(snapshot));
    }

    /// <summary>
    /// Notifications are skipped when the formatted line and tooltip are both unchanged, which
    /// avoids re-rendering the footer on each snapshot.
    /// </summary>
    private void ApplyStreamHud(CaptureStreamHudSnapshot snapshot)
    {
        var line = CaptureStreamHud.FormatLine(snapshot);
        var tooltip = CaptureStreamHud.FormatTooltip(snapshot);
        if (line == _footerStreamLine && tooltip == _footerStreamTooltip)
        {
            return;
        }

        _footerStreamLine = line;
        _footerStreamTooltip = tooltip;
        OnPropertyChanged(nameof(FooterStreamLine));
        OnPropertyChanged(nameof(FooterStreamTooltip));
        OnPropertyChanged(nameof(HasStreamHud));
    }

    /// <summary>
    /// A default snapshot is used to produce the empty HUD text shown when there is no stream.
    /// </summary>
    private void ClearStreamHud()
    {
        ApplyStreamHud(default);
    }

    private void RaiseFooterProperties()
    {
        OnPropertyChanged(nameof(FooterStatusLine));
        OnPropertyChanged(nameof(FooterDetailLine));
    }

    private void RaiseCaptureUiStateProperties()
    {
        OnPropertyChanged(nameof(IsCaptureActive));
        OnPropertyChanged(nameof(HasAnyDisplays));
        OnPropertyChanged(nameof(ShowDisplayPicker));
        OnPropertyChanged(nameof(ShowSessionSwitcher));
        OnPropertyChanged(nameof(RemoteCursorVisible));
        OnPropertyChanged(nameof(IsRemoteCursorOverlayVisible));
    }

    /// <summary>
    /// Runs inline when already on the UI thread. Otherwise it queues the action with BeginInvoke
    /// and returns without waiting, so the work happens later and in queue order.
    /// </summary>
    private static void Dispatch(Action action)
    {
        if (System.Windows.Application.Current.Dispatcher.CheckAccess())
        {
            action();
            return;
        }

        System.Windows.Application.Current.Dispatcher.BeginInvoke(action);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns whether the value changed. Setters use this to skip their side effects when the same
    /// value is assigned again.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
