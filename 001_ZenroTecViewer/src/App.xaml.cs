/*
 * Runs the WPF desktop viewer process: at startup it obtains one connection selection and then
 * keeps replacing a single active runtime session until the user declines to pick another
 * connection. A selection comes from a portal library item id, a connection file, an access code,
 * a saved shortcut or the picker dialog, and a code is redeemed through a retry loop that asks for
 * sign-in, password, PIN or remote approval as the portal requests. Each selection becomes a
 * session with its own service provider, window and controller, chosen by launch mode. Sign-in
 * state lives in private fields and is written into the stored preferences on every preferences
 * save.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ZenroTec.Viewer.Services;
using ZenroTec.Agent.Capture;
using ZenroTec.Viewer.ViewModels;
using ZenroTec.ConnectionFile;
using ZenroTec.Protocol.Security;
using ZenroTec.Wpf.Services;
using ZenroTec.AuditLog;
using ZenroTec.Protocol;
using ZenroTec.Update;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using static ZenroTec.Viewer.ViewerConnectionProfileMapping;

namespace ZenroTec.Viewer;

public partial class App : Application
{
    /// <summary>
    /// Upper bound on the recent access code list kept by RecordSuccessfulConnection; any entries
    /// past this count are trimmed after each successful connection.
    /// </summary>
    private const int MaxRecentConnections = 8;

    /// <summary>
    /// One dialog service instance is shared by this class, every picker and text-entry view model,
    /// and both dependency containers, which register this same object.
    /// </summary>
    private readonly IDialogService _dialogs = new WpfDialogService();
    /// <summary>
    /// Warning-level logger factory built in the constructor, so the availability service it feeds
    /// can be used by the picker before any session exists; it is disposed in OnExit.
    /// </summary>
    private readonly ILoggerFactory _pickerLoggerFactory;
    /// <summary>
    /// Single availability checker shared by the picker (live online status) and by every session
    /// container, which registers this instance rather than building its own.
    /// </summary>
    private readonly AgentAvailabilityService _pickerAvailabilityService;
    private readonly ViewerConnectionCodeClient _connectionCodeClient;
    private readonly string _portalBaseUrl = ViewerPortalSettings.ResolvePortalBaseUrl();
    /// <summary>
    /// One-shot hand-off from picker resolution to session creation: a selection redeemed while the
    /// picker is open is stored under its key and removed by TryTakePickerSelection, so the same
    /// code is not redeemed twice. Keys compare case-insensitively.
    /// </summary>
    private readonly Dictionary<string, ViewerConnectionSelection> _pickerSelectionCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays empty until OnStartup sets it; ClearViewerDesktopAuth checks for empty so it does not
    /// write preferences before the directory is known.
    /// </summary>
    private string _appDir = "";
    /// <summary>
    /// Sign-in token for the portal; a blank value means signed out. It and the auth fields below
    /// are loaded from preferences at startup and copied back on every preferences save.
    /// </summary>
    private string _viewerAuthToken = "";
    private string _viewerAuthEmail = "";
    private string _viewerAuthPlanName = "";
    private string _viewerAuthPlanExpiresSummary = "";
    private string _viewerAuthLimitsSummary = "";
    /// <summary>
    /// Created in InitializeHostService during startup and disposed in OnExit; null before startup
    /// and after exit.
    /// </summary>
    private ZenroTec.Viewer.Services.ViewerHostService? _hostService;
    private ILoggerFactory? _hostLoggerFactory;
    /// <summary>
    /// The window that owns dialogs for the current session. It is set to null while the closing
    /// flow shows the picker, so dialogs shown then have no owner.
    /// </summary>
    private Window? _activeWindow;
    /// <summary>
    /// The single live session. ApplySession swaps it and disposes the previous one; OnExit
    /// disposes whatever is left.
    /// </summary>
    private ViewerRuntimeSession? _runtime;
    /// <summary>
    /// Lets ActiveWindow_OnClosing pass a close through without intercepting it. ApplySession
    /// resets it for each new window; ForceExitForUpdate, update shutdown and the end of the
    /// closing flow set it.
    /// </summary>
    private bool _allowWindowClose;
    /// <summary>
    /// Set once a close has been turned into "return to the picker", so further close attempts on
    /// the same window are cancelled while that flow is still running.
    /// </summary>
    private bool _windowClosingHandled;
    private ServiceProvider? _updateServices;
    private ViewerUpdateCoordinator? _updateCoordinator;
    private ViewerUpdateContext? _updateContext;
    /// <summary>
    /// Picker dialog that currently receives update download progress; only the latest attached
    /// dialog is kept.
    /// </summary>
    private ConnectionPickerDialog? _connectionPickerProgressSink;
    /// <summary>
    /// At most one update toast is open; a newer toast closes the previous one.
    /// </summary>
    private ViewerUpdateToastWindow? _updateToastWindow;
    private long? _viewerAuthWorkspaceOwnerUserId;
    private DateTimeOffset? _viewerAuthExpiresUtc;
    private DateTimeOffset? _viewerAuthPlanExpiresUtc;
    public IDialogService DialogService => _dialogs;
    public ZenroTec.Viewer.Services.ViewerHostService? HostService => _hostService;

    /// <summary>
    /// Builds only the objects the picker needs before startup: the warning-level logger factory,
    /// the shared availability service and the portal client bound to the resolved portal address.
    /// </summary>
    public App()
    {
        _pickerLoggerFactory = LoggerFactory.Create(builder => builder.SetMinimumLevel(LogLevel.Warning));
        _pickerAvailabilityService = new AgentAvailabilityService(_pickerLoggerFactory.CreateLogger<AgentAvailabilityService>());
        _connectionCodeClient = new ViewerConnectionCodeClient(_portalBaseUrl);
    }

    /// <summary>
    /// Startup sequence; the method is async void, so an exception after the first await goes to
    /// the dispatcher handler registered here. Closing the app is explicit throughout: if no
    /// runtime is installed or no connection is chosen, Shutdown is called and nothing else starts.
    /// Saved sign-in is restored before the update coordinator and the first picker, so both see
    /// the signed-in state.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Sets a default logging service name only when none was supplied through the environment;
        // an existing value is kept.
        if (string.IsNullOrWhiteSpace(
                Environment.GetEnvironmentVariable("LOG_SERVICE_NAME")))
        {
            Environment.SetEnvironmentVariable(
                "LOG_SERVICE_NAME", "Viewer");
        }
        // Handlers are attached before any other work so failures during bootstrap and the first
        // picker are logged; OnExit detaches them.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        if (!ViewerDesktopRuntimeBootstrap.EnsureDesktopRuntimeInstalled())
        {
            Shutdown();
            return;
        }

        base.OnStartup(e);
        // Windows are hidden, closed and replaced as sessions change, so the process must not end
        // when the last window closes; only an explicit Shutdown ends it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        _appDir = AppContext.BaseDirectory;
        ViewerEmbeddedRuntimeCache.EnsureH264Native();
        // Publishes the directory returned after EnsureH264Native so other code in this process
        // can read it from the environment.
        Environment.SetEnvironmentVariable("ZENROTEC_H264_NATIVE_DIR", ViewerEmbeddedRuntimeCache.H264NativeDirectory);
        RestoreViewerDesktopAuth(LoadPreferences());
        InitializeUpdateCoordinator();
        _updateCoordinator?.Start();
        InitializeHostService();
        // No owner exists yet, so the first picker and any error dialogs open without a parent
        // window.
        var selection = await ResolveInitialConnectionSelectionAsync(e.Args, owner: null);
        if (selection == null)
        {
            Shutdown();
            return;
        }

        var session = await CreateSessionAsync(selection);
        ApplySession(session);
    }

    /// <summary>
    /// Tears down in a fixed order: log the exit, stop the active session (preparing its controller
    /// first), then host service, its logger factory, the toast, update coordinator, update
    /// container and the picker logger factory. OnExit cannot be awaited, so each async step is
    /// waited on synchronously with GetResult.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        GlobalLogger.Instance.LogAsync(
            $"Viewer process exiting: exitCode={e.ApplicationExitCode}, runtimeActive={_runtime is not null}",
            ZenroTecAuditLogLevel.Info,
            memberName: nameof(OnExit)).GetAwaiter().GetResult();

        DisposeRuntimeSessionAsync(_runtime, prepareController: true).GetAwaiter().GetResult();
        _runtime = null;
        _hostService?.Dispose();
        _hostService = null;
        _hostLoggerFactory?.Dispose();
        _hostLoggerFactory = null;
        _updateToastWindow?.Close();
        _updateToastWindow = null;
        _updateCoordinator?.Dispose();
        _updateCoordinator = null;
        DisposeServiceProviderAsync(_updateServices).GetAwaiter().GetResult();
        _updateServices = null;
        _pickerLoggerFactory.Dispose();
        DispatcherUnhandledException -= OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException -= OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        base.OnExit(e);
    }

    /// <summary>
    /// Passes terminating: true; Handled is left unset here, so WPF continues its normal
    /// unhandled-exception behaviour after logging.
    /// </summary>
    private static void OnDispatcherUnhandledException(
        object sender,
        DispatcherUnhandledExceptionEventArgs e)
    {
        LogProcessException("dispatcher_unhandled", e.Exception, terminating: true);
    }

    private static void OnAppDomainUnhandledException(
        object sender,
        UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception; anything else is wrapped in an
        // InvalidOperationException carrying its text, or "Unknown exception" when it is null, so
        // the logger always gets an exception.
        var exception = e.ExceptionObject as Exception
            ?? new InvalidOperationException(e.ExceptionObject?.ToString() ?? "Unknown exception");
        LogProcessException("appdomain_unhandled", exception, e.IsTerminating);
    }

    private static void OnUnobservedTaskException(
        object? sender,
        UnobservedTaskExceptionEventArgs e)
    {
        LogProcessException("unobserved_task", e.Exception, terminating: false);
    }

    /// <summary>
    /// Logs synchronously because it may run while the process is going down; any failure of the
    /// logger itself is swallowed so it cannot raise a second unhandled exception. The correlation
    /// id is "viewer_process_" plus the source, for example "viewer_process_unobserved_task".
    /// </summary>
    private static void LogProcessException(
        string source,
        Exception exception,
        bool terminating)
    {
        try
        {
            GlobalLogger.Instance.LogAsync(
                $"Viewer process exception: source={source}, terminating={terminating}{Environment.NewLine}{exception}",
                ZenroTecAuditLogLevel.Error,
                memberName: nameof(LogProcessException),
                relayCorrelationId: "viewer_process_" + source).GetAwaiter().GetResult();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tries launch sources in a fixed order and falls through on failure: a portal library item
    /// id, then a connection file, then an access code or shortcut from the arguments, then the
    /// picker. Returns null only when the picker is cancelled or yields a blank code, which callers
    /// treat as "exit". The same method is reused by the closing flow with empty arguments, where
    /// it goes straight to the picker.
    /// </summary>
    private async Task<ViewerConnectionSelection?> ResolveInitialConnectionSelectionAsync(
        string[] args,
        Window? owner)
    {
        var launchArgs = ViewerLaunchArguments.TryParse(args);
        if (launchArgs.Mode == ViewerLaunchMode.OnlineItemId)
        {
            var onlineSelection = await TryLaunchOnlineLibraryItemByIdAsync(launchArgs.OnlineItemId, owner)
                .ConfigureAwait(true);
            if (onlineSelection is not null)
            {
                return onlineSelection;
            }

            // A failed cloud launch warns and continues; since that mode sets no access code, the
            // picker loop below takes over.
            _dialogs.ShowWarning(owner!, "Облачное подключение недоступно. Войдите в Viewer и выберите подключение вручную.", "ZenroTec Viewer");
        }

        if (launchArgs.Mode == ViewerLaunchMode.ConnectionFile)
        {
            var fileSelection = await TryOpenConnectionFileAsync(launchArgs.ConnectionFilePath!, owner).ConfigureAwait(true);
            if (fileSelection is not null)
            {
                return fileSelection;
            }
        }

        // Resolved once before the loop: a code from the arguments, or a shortcut looked up in
        // preferences (which warns and yields null when missing).
        var suggestedCode = ResolveLaunchAccessCode(launchArgs, owner);
        while (true)
        {
            var accessCode = string.IsNullOrWhiteSpace(suggestedCode)
                ? ShowConnectionPickerDialog(owner)
                : suggestedCode;
            // The launch code is used for the first attempt only; if redeeming it fails, the next
            // pass shows the picker instead of retrying the same code forever.
            suggestedCode = null;
            if (string.IsNullOrWhiteSpace(accessCode))
            {
                return null;
            }

            // The picker may already have redeemed this code while validating it; taking the
            // cached selection avoids a second redeem and a second round of PIN or password
            // prompts.
            if (TryTakePickerSelection(accessCode, out var cachedSelection))
            {
                return cachedSelection;
            }

            // A failed redeem has already shown its error, so the loop just reopens the picker.
            var selection = await TryRedeemConnectionSelectionAsync(accessCode, owner);
            if (selection is not null)
            {
                return selection;
            }
        }
    }

    private Task<ViewerConnectionSelection?> TryRedeemConnectionSelectionAsync(string accessCode, Window? owner)
    {
        return TryRedeemConnectionSelectionAsync(accessCode, owner, showErrors: true);
    }

    /// <summary>
    /// Given to the capture view model so it can fetch fresh connection parameters for the same
    /// access code. The redeem itself runs with CancellationToken.None, so the token is checked
    /// before and after it; a cancellation during the redeem surfaces as an exception afterwards,
    /// not as an interrupted request.
    /// </summary>
    private async Task<ViewerConnectionParams?> RefreshCaptureConnectionAsync(
        string accessCode,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var selection = await TryRedeemConnectionSelectionAsync(
                accessCode,
                _activeWindow)
            .ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
        return selection?.ConnectionParams;
    }

    /// <summary>
    /// Redeems an access code into a selection by talking to the portal until it answers Ok or with
    /// a state this loop does not handle. Sign-in, password and PIN answers each prompt the user
    /// and resend with the server's AttemptId and a blank AccessCode, so the portal continues the
    /// same attempt. Cancelling any prompt returns null. A pending-approval answer is polled
    /// separately; any other failure shows a mapped message only when showErrors is true, although
    /// the prompts themselves always appear. A successful selection is also put into the picker
    /// cache.
    /// </summary>
    private async Task<ViewerConnectionSelection?> TryRedeemConnectionSelectionAsync(string accessCode, Window? owner, bool showErrors)
    {
        var normalizedCode = ViewerConnectionCodeClient.NormalizeAccessCode(accessCode);
        var request = new ViewerConnectionRedeemRequest
        {
            AccessCode = normalizedCode,
            SupportsScreenViewAuthFlow = true,
            ViewerMachineName = Environment.MachineName ?? "",
            ViewerUserName = Environment.UserName ?? "",
            ViewerAuthToken = GetActiveViewerAuthToken(),
        };

        ViewerConnectionRedeemResponse response;
        while (true)
        {
            try
            {
                // A cancelled request ends the whole redeem with null; other exceptions from the
                // client propagate to the caller.
                response = await _connectionCodeClient.RedeemAsync(request, CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                return null;
            }

            if (response.Ok)
            {
                break;
            }

            if (string.Equals(response.AuthState, "viewer_auth_required", StringComparison.OrdinalIgnoreCase))
            {
                // Forces a fresh sign-in even when a token exists, because the portal has just
                // rejected the current one.
                if (!await EnsureViewerDesktopAuthAsync(owner, forceReauthenticate: true).ConfigureAwait(true))
                {
                    return null;
                }

                request.AttemptId = response.AttemptId ?? "";
                request.AccessCode = "";
                request.ViewerAuthToken = GetActiveViewerAuthToken();
                continue;
            }

            if (string.Equals(response.AuthState, "password_required", StringComparison.OrdinalIgnoreCase))
            {
                var password = ShowTextEntryDialog(
                    owner,
                    "Пароль Screen View",
                    "Защищенное подключение",
                    "Введите пароль, настроенный на Agent для просмотра экрана.",
                    null,
                    "Введите пароль.",
                    isSecret: true,
                    acceptButtonText: "Продолжить");
                if (string.IsNullOrWhiteSpace(password))
                {
                    return null;
                }

                request.AttemptId = response.AttemptId ?? "";
                request.AccessCode = "";
                request.Password = password;
                request.ViewerAuthToken = GetActiveViewerAuthToken();
                continue;
            }

            // pin_invalid reuses the same prompt, so a wrong PIN simply asks again; the loop ends
            // only on success, cancellation or a state such as pin_attempts_exhausted, which
            // reaches the error mapping below.
            if (string.Equals(response.AuthState, "pin_required", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(response.AuthState, "pin_invalid", StringComparison.OrdinalIgnoreCase))
            {
                var pin = ShowTextEntryDialog(
                    owner,
                    "PIN-код Screen View",
                    "Защищенное подключение",
                    "Введите PIN-код, который сейчас показан на принимающем компьютере.",
                    null,
                    "Введите PIN-код.",
                    isSecret: false,
                    acceptButtonText: "Продолжить");
                if (string.IsNullOrWhiteSpace(pin))
                {
                    return null;
                }

                request.AttemptId = response.AttemptId ?? "";
                request.AccessCode = "";
                // The PIN is normalized before sending, and the same normalized value is later
                // copied into the profile by CreateSelectionFromLaunchResponse.
                request.PinCode = ScreenViewPinCode.NormalizeCode(pin);
                request.ViewerAuthToken = GetActiveViewerAuthToken();
                continue;
            }

            break;
        }

        // Pending approval is the one non-Ok state handled after the loop: the polling window
        // either yields an Ok response that replaces this one or null when cancelled or rejected.
        if (!response.Ok && string.Equals(response.AuthState, "pending_approval", StringComparison.OrdinalIgnoreCase))
        {
            var pendingResponse = await WaitForPendingApprovalAsync(request, response, owner);
            if (pendingResponse is null)
            {
                return null;
            }

            response = pendingResponse;
        }
        else if (!response.Ok)
        {
            if (showErrors)
            {
                _dialogs.ShowError(owner!, MapRedeemErrorMessage(response), "ZenroTec Viewer");
            }

            return null;
        }

        // The portal may return a canonical code; when it returns none, the code the user entered
        // is used. Either is normalized, so the cache key and the session code share one form.
        var resolvedAccessCode = ViewerConnectionCodeClient.NormalizeAccessCode(
            string.IsNullOrWhiteSpace(response.AccessCode) ? accessCode : response.AccessCode);
        var selectionFromLaunchResponse = CreateSelectionFromLaunchResponse(
            resolvedAccessCode,
            response.LaunchMode,
            response.ProfileJson,
            response.Chat,
            owner,
            "Портал не вернул параметры подключения.",
            request.PinCode,
            response.ScreenViewGrantToken);
        if (selectionFromLaunchResponse is null)
        {
            return null;
        }

        // Cached under the normalized code so that a later TryTakePickerSelection for the same
        // code reuses this result instead of redeeming again.
        CachePickerSelection(selectionFromLaunchResponse, resolvedAccessCode);
        return selectionFromLaunchResponse;
    }

    /// <summary>
    /// Builds a fresh dependency container per session holding the selection's params and profile,
    /// session-scoped logging and the shared availability service, then picks a window and
    /// controller by launch mode: "terminal_standalone", "capture", or the fallback for any other
    /// value. The container is handed to the returned session, which disposes it; nothing here
    /// shows or starts the window except the terminal branch's early connect.
    /// </summary>
    private async Task<ViewerRuntimeSession> CreateSessionAsync(ViewerConnectionSelection selection)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IDialogService>(_dialogs);
        services.AddSingleton<IDialogService>(_dialogs);
        services.AddSingleton(selection.ConnectionParams);
        services.AddSingleton(selection.Profile);
        services.AddSingleton(new ViewerNetworkOptions());
        services.AddLogging(builder =>
        {
            builder.ClearProviders();
            builder.AddGlobalLoggerProvider();
            builder.SetMinimumLevel(LogLevel.Information);
        });
        services.AddSingleton(_pickerAvailabilityService);
        services.AddSingleton<ConnectionRouter>();
        services.AddSingleton<TunnelService>();
        services.AddSingleton<ViewerWebrtcIceClient>();
        services.AddSingleton<CaptureClientService>();
        services.AddSingleton<CaptureChatClientService>();
        var provider = services.BuildServiceProvider();

        // Launch modes are compared case-insensitively, so "Capture" and "capture" pick the same
        // branch.
        if (string.Equals(selection.LaunchMode, "terminal_standalone", StringComparison.OrdinalIgnoreCase))
        {
            var captureClient = provider.GetRequiredService<CaptureClientService>();
            var controller = new TerminalSessionController(
                captureClient,
                selection.ConnectionParams,
                provider.GetRequiredService<ILogger<TerminalSessionController>>());
            // The terminal controller connects and is awaited before its window exists, so the
            // first error (if any) can be shown and also passed into the window.
            controller.StartAutoConnect();
            await controller.Ready;
            if (!string.IsNullOrWhiteSpace(controller.LastError))
            {
                _dialogs.ShowError(_activeWindow!, controller.LastError, "ZenroTec Viewer");
            }

            var terminalWindow = new TerminalWindow(
                captureClient,
                null,
                () => _ = controller.PrepareForShutdownAsync(),
                controller.LastError)
            {
                Title = string.IsNullOrWhiteSpace(selection.Profile.DisplayName)
                    ? "ZenroTec Viewer - Терминал"
                    : $"ZenroTec Viewer - {selection.Profile.DisplayName.Trim()} - Терминал"
            };
            return new ViewerRuntimeSession(selection.AccessCode, selection.LaunchMode, selection.Profile, selection.ConnectionParams, provider, terminalWindow, controller);
        }

        if (string.Equals(selection.LaunchMode, "capture", StringComparison.OrdinalIgnoreCase))
        {
            // The two trailing callbacks let the view model open the picker modelessly to switch
            // connections and re-redeem this session's access code for fresh parameters.
            var viewModel = new CaptureViewModel(
                provider.GetRequiredService<CaptureClientService>(),
                provider.GetRequiredService<CaptureChatClientService>(),
                selection.ConnectionParams,
                selection.Chat,
                selection.PortalBaseUrl,
                provider.GetRequiredService<AgentAvailabilityService>(),
                provider.GetRequiredService<ILogger<CaptureViewModel>>(),
                provider.GetRequiredService<ILogger<FileManagerViewModel>>(),
                provider.GetRequiredService<ILogger<TaskManagerViewModel>>(),
                ChooseAnotherConnectionAsync,
                () => true,
                cancellationToken => RefreshCaptureConnectionAsync(selection.AccessCode, cancellationToken));

            var captureWindow = new CaptureWindow
            {
                DataContext = viewModel,
                Title = string.IsNullOrWhiteSpace(selection.Profile.DisplayName)
                    ? "ZenroTec Viewer - Просмотр экрана"
                    : $"ZenroTec Viewer - {selection.Profile.DisplayName.Trim()}"
            };

            return new ViewerRuntimeSession(selection.AccessCode, selection.LaunchMode, selection.Profile, selection.ConnectionParams, provider, captureWindow, viewModel);
        }

        // Preferences are read here only to seed the auto-retry switch; later toggles are written
        // back through UpdateAutoRetryPreference.
        var preferences = LoadPreferences();
        var viewModelRdp = new MainViewModel(
            provider.GetRequiredService<TunnelService>(),
            selection.ConnectionParams,
            provider.GetRequiredService<AgentAvailabilityService>(),
            provider.GetRequiredService<ILogger<MainViewModel>>(),
            ChooseAnotherConnectionAsync,
            () => true,
            value => UpdateAutoRetryPreference(value),
            onConnected: () => RecordSuccessfulConnection(selection.AccessCode, selection.Profile),
            initialAutoRetryOffline: preferences.AutoRetryOffline);
        var rdpWindow = new MainWindow
        {
            DataContext = viewModelRdp,
            Title = string.IsNullOrWhiteSpace(selection.Profile.DisplayName)
                ? "ZenroTec Viewer"
                : $"ZenroTec Viewer - {selection.Profile.DisplayName.Trim()}"
        };

        return new ViewerRuntimeSession(selection.AccessCode, selection.LaunchMode, selection.Profile, selection.ConnectionParams, provider, rdpWindow, viewModelRdp);
    }

    /// <summary>
    /// Installs a session as the active one, then retires the previous one. The new window is shown
    /// and activated before the old one is closed, so a window is on screen throughout. The closing
    /// handler is detached from the old window before Close, so closing it does not start the
    /// "return to picker" flow. The old controller is not prepared here because every replacing
    /// caller has already prepared it.
    /// </summary>
    private void ApplySession(ViewerRuntimeSession session)
    {
        var previousRuntime = _runtime;
        _runtime = session;
        // The update context is created in InitializeUpdateCoordinator; it is updated only when
        // that container exists.
        if (_updateContext is not null)
        {
            _updateContext.CurrentProfile = session.Profile;
        }
        // Both close flags start fresh for each window, so a window that replaced one which went
        // through the closing flow is intercepted again.
        _allowWindowClose = false;
        _windowClosingHandled = false;
        session.Window.Closing += ActiveWindow_OnClosing;
        MainWindow = session.Window;
        _activeWindow = session.Window;
        if (!session.Window.IsVisible)
        {
            session.Window.Show();
        }
        session.Controller.StartAutoConnect();
        session.Window.Activate();
        if (previousRuntime is not null)
        {
            previousRuntime.Window.Closing -= ActiveWindow_OnClosing;
            if (previousRuntime.Window.IsVisible)
            {
                previousRuntime.Window.Hide();
            }
            previousRuntime.Window.Close();
            DisposeRuntimeSessionAsync(previousRuntime, prepareController: false).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Null is a no-op. prepareController lets callers that already ran PrepareForShutdownAsync
    /// skip a second run; the session's own DisposeAsync guards against double disposal.
    /// </summary>
    private static async Task DisposeRuntimeSessionAsync(ViewerRuntimeSession? session, bool prepareController)
    {
        if (session is null)
        {
            return;
        }

        if (prepareController)
        {
            await session.Controller.PrepareForShutdownAsync().ConfigureAwait(false);
        }

        await session.DisposeAsync().ConfigureAwait(false);
    }

    private static async Task DisposeServiceProviderAsync(ServiceProvider? provider)
    {
        if (provider is null)
        {
            return;
        }

        await provider.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Requires _appDir to be set first, because the directory is copied into the host service when
    /// it is created. The logger factory is kept so OnExit can dispose it after the host service.
    /// </summary>
    private void InitializeHostService()
    {
        _hostLoggerFactory = LoggerFactory.Create(builder =>
        {
            builder.AddGlobalLoggerProvider();
            builder.SetMinimumLevel(LogLevel.Information);
        });
        var hostLog = _hostLoggerFactory.CreateLogger<ZenroTec.Viewer.Services.ViewerHostService>();
        _hostService = new ZenroTec.Viewer.Services.ViewerHostService(hostLog, _hostLoggerFactory)
        {
            AppDirectory = _appDir,
        };
    }

    /// <summary>
    /// Gives updates their own container, independent of any connection session, so it lives for
    /// the whole process. The shared ViewerUpdateContext is kept so ApplySession can report the
    /// current profile to it, and the coordinator gets a callback that can close the app for
    /// installation.
    /// </summary>
    private void InitializeUpdateCoordinator()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IDialogService>(_dialogs);
        services.AddSingleton<IDialogService>(_dialogs);
        services.AddSingleton(new ViewerUpdateContext());
        services.AddLogging(builder =>
        {
            builder.ClearProviders();
            builder.AddGlobalLoggerProvider();
            builder.SetMinimumLevel(LogLevel.Information);
        });
        services.AddSingleton<UpdateClientService>();
        services.AddSingleton<ViewerUpdateCoordinator>();

        _updateServices = services.BuildServiceProvider();
        _updateContext = _updateServices.GetRequiredService<ViewerUpdateContext>();
        _updateCoordinator = _updateServices.GetRequiredService<ViewerUpdateCoordinator>();
        _updateCoordinator.ForceExitForUpdate = ForceExitForUpdate;
    }

    /// <summary>
    /// Closes the app for an update without the usual prompts: _allowWindowClose makes the closing
    /// handler return at once, and the handler is also detached. Each step swallows its exceptions
    /// so the shutdown attempt is not stopped by a failure in the first.
    /// </summary>
    private void ForceExitForUpdate()
    {
        _allowWindowClose = true;
        _windowClosingHandled = false;

        try
        {
            if (_runtime is not null)
            {
                _runtime.Window.Closing -= ActiveWindow_OnClosing;
            }
        }
        catch
        {
        }

        try
        {
            Shutdown();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Makes this dialog the target for update download progress and completion, replacing any
    /// previously attached dialog. Does nothing when no coordinator exists. If a download is
    /// already running, its current progress is shown straight away instead of waiting for the next
    /// report.
    /// </summary>
    internal void AttachConnectionPickerProgress(ConnectionPickerDialog dialog)
    {
        if (_updateCoordinator is null)
        {
            return;
        }

        _connectionPickerProgressSink = dialog;
        // Progress reports are routed through DispatcherProgress into the method below.
        _updateCoordinator.DownloadProgress = new DispatcherProgress(ReportConnectionPickerDownloadProgress);
        _updateCoordinator.DownloadCompleted = NotifyUpdateDownloadCompleted;
        dialog.Closed += OnConnectionPickerClosed;

        if (_updateCoordinator.TryGetActiveDownloadProgress(out var activeProgress))
        {
            dialog.SetUpdateProgress(activeProgress);
        }
    }

    /// <summary>
    /// The dialog may already be closed or not yet loaded; reports are dropped until it is loaded
    /// again.
    /// </summary>
    private void ReportConnectionPickerDownloadProgress(double progress)
    {
        var dialog = _connectionPickerProgressSink;
        if (dialog is not null && dialog.IsLoaded)
        {
            _connectionPickerProgressSink!.SetUpdateProgress(progress);
        }
    }

    /// <summary>
    /// Unhooks itself from the dialog in every case, but clears the progress sink only if that
    /// dialog is still the current one; a newer dialog attached later keeps its wiring.
    /// DownloadCompleted stays set so the toast still appears after the picker is gone.
    /// </summary>
    private void OnConnectionPickerClosed(object? sender, EventArgs e)
    {
        if (sender is not ConnectionPickerDialog dialog)
        {
            return;
        }

        dialog.Closed -= OnConnectionPickerClosed;
        if (!ReferenceEquals(_connectionPickerProgressSink, dialog))
        {
            return;
        }

        _connectionPickerProgressSink = null;
        if (_updateCoordinator is not null)
        {
            _updateCoordinator.DownloadProgress = null;
        }
    }

    /// <summary>
    /// Queued onto the UI dispatcher, so the toast is always created on the UI thread whatever
    /// thread reports completion; a failure to queue is swallowed.
    /// </summary>
    private void NotifyUpdateDownloadCompleted(string version)
    {
        try
        {
            Dispatcher.BeginInvoke(new Action(() => ShowUpdateDownloadToast(version)));
        }
        catch
        {
        }
    }

    /// <summary>
    /// A blank version shows nothing. Otherwise the picker's bar is set to full (1), any earlier
    /// toast is replaced, and the new toast is owned by the session window, or by MainWindow when
    /// no session window is active.
    /// </summary>
    private void ShowUpdateDownloadToast(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        _connectionPickerProgressSink?.SetUpdateProgress(1);
        _updateToastWindow?.Close();
        var toast = new ViewerUpdateToastWindow(version.Trim())
        {
            Owner = _activeWindow ?? MainWindow,
        };
        // Only clears the field if it still points at this toast, so closing an older toast does
        // not forget a newer one.
        toast.Closed += (_, _) =>
        {
            if (ReferenceEquals(_updateToastWindow, toast))
            {
                _updateToastWindow = null;
            }
        };
        _updateToastWindow = toast;
        toast.Show();
    }

    internal ViewerPreferences LoadViewerPreferences()
    {
        return LoadPreferences();
    }

    internal void SaveViewerPreferences(ViewerPreferences preferences)
    {
        SavePreferences(preferences);
    }

    /// <summary>
    /// Turns a user close of the session window into "end this session and show the picker". The
    /// handler is async void: e.Cancel must be set before the first await, because the closing
    /// event reads it as soon as the handler returns. If the picker yields a selection, a new
    /// session is built on the dispatcher; if not, the app shuts down.
    /// </summary>
    private async void ActiveWindow_OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowWindowClose)
        {
            return;
        }

        // A pending update-install shutdown request lets the window close normally and tells the
        // coordinator the close happened for the update.
        if (ViewerUpdateInstallSupport.TryReadActiveShutdownRequest(_appDir) is not null)
        {
            _allowWindowClose = true;
            _updateCoordinator?.NotifyClosedForUpdate();
            return;
        }

        // A second close while the first is still being handled (for example during the picker) is
        // cancelled.
        if (_windowClosingHandled)
        {
            e.Cancel = true;
            return;
        }

        var runtime = _runtime;
        // Closes of windows other than the current session window are let through untouched.
        if (runtime is null || !ReferenceEquals(sender, runtime.Window))
        {
            return;
        }

        // Only a connected session asks for confirmation; declining keeps the window open.
        if (runtime.Controller.IsConnected &&
            !_dialogs.ShowConfirmation(runtime.Window, "Сеанс активен: при закрытии Viewer удалённое подключение будет завершено и откроется список подключений. Продолжить?", "ZenroTec Viewer"))
        {
            e.Cancel = true;
            return;
        }

        _windowClosingHandled = true;
        e.Cancel = true;
        ViewerConnectionSelection? nextSelection;
        try
        {
            await runtime.Controller.PrepareForShutdownAsync();

            if (runtime.Window.IsVisible)
            {
                runtime.Window.Hide();
            }

            // The session window is hidden, so the picker opens without an owner instead of being
            // tied to an invisible window.
            _activeWindow = null;
            nextSelection = await ResolveInitialConnectionSelectionAsync(Array.Empty<string>(), owner: null);
        }
        finally
        {
            // Runs even if preparation or the picker throws, so the window is no longer
            // intercepted and a later close goes through.
            _allowWindowClose = true;
            runtime.Window.Closing -= ActiveWindow_OnClosing;
        }

        if (nextSelection is not null)
        {
            // The new session is built later at background priority rather than inside this
            // handler, after the cancelled close has returned. ApplySession will then close and
            // dispose this runtime as the previous one.
            runtime.Window.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    if (runtime.Window.IsVisible)
                    {
                        runtime.Window.Hide();
                    }

                    _ = CreateAndApplySessionAsync(nextSelection);
                }));

            return;
        }

        // Reached when the picker was cancelled; Shutdown ends the process and OnExit disposes the
        // remaining runtime.
        e.Cancel = false;
        Shutdown();
    }

    /// <summary>
    /// Switches connections from inside a running session using a modeless picker owned by the
    /// current window. A failed redeem reopens the picker; a blank result leaves the current
    /// session running. The current runtime is prepared for shutdown only after a new selection is
    /// in hand, so cancelling never disturbs it.
    /// </summary>
    private async Task ChooseAnotherConnectionAsync()
    {
        var currentWindow = _activeWindow;
        while (true)
        {
            var accessCode = await ShowConnectionPickerWindowAsync(currentWindow);
            if (string.IsNullOrWhiteSpace(accessCode))
            {
                return;
            }

            if (TryTakePickerSelection(accessCode, out var cachedSelection))
            {
                await PrepareRuntimeForReplacementAsync(currentWindow).ConfigureAwait(true);
                var cachedSession = await CreateSessionAsync(cachedSelection);
                ApplySession(cachedSession);
                return;
            }

            var selection = await TryRedeemConnectionSelectionAsync(accessCode, currentWindow).ConfigureAwait(true);
            if (selection is null)
            {
                continue;
            }

            await PrepareRuntimeForReplacementAsync(currentWindow).ConfigureAwait(true);
            var session = await CreateSessionAsync(selection);
            ApplySession(session);
            return;
        }
    }

    /// <summary>
    /// Prepares the active runtime only when it still belongs to the window that opened the picker;
    /// if the session changed meanwhile, nothing is stopped.
    /// </summary>
    private async Task PrepareRuntimeForReplacementAsync(Window? expectedWindow)
    {
        var runtime = _runtime;
        if (runtime is null || expectedWindow is null || !ReferenceEquals(runtime.Window, expectedWindow))
        {
            return;
        }

        await runtime.Controller.PrepareForShutdownAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Fire-and-forget target for the closing flow: any failure building or applying the session is
    /// shown as a user-facing message instead of escaping unobserved.
    /// </summary>
    private async Task CreateAndApplySessionAsync(ViewerConnectionSelection selection)
    {
        try
        {
            var session = await CreateSessionAsync(selection).ConfigureAwait(true);
            ApplySession(session);
        }
        catch (Exception ex)
        {
            _dialogs.ShowError(_activeWindow, TunnelService.GetUserFacingMessage(ex), "ZenroTec Viewer");
        }
    }

    /// <summary>
    /// Returns null unless the dialog closes with a true result, so cancel and the close box both
    /// mean "no code".
    /// </summary>
    private string? ShowAccessCodeDialog(Window? owner, string? initialAccessCode)
    {
        var viewModel = new AccessCodeDialogViewModel(_dialogs, initialAccessCode);
        var dialog = new AccessCodeDialog(viewModel);
        if (owner is not null)
            dialog.Owner = owner;

        return dialog.ShowDialog() != true ? null : viewModel.AccessCode;
    }

    /// <summary>
    /// Modal picker used at startup and by the closing flow; like the access code dialog, only a
    /// true dialog result yields the selected code.
    /// </summary>
    private string? ShowConnectionPickerDialog(Window? owner)
    {
        var preferences = LoadPreferences();
        var viewModel = CreateConnectionPickerDialogViewModel(preferences);

        var dialog = new ConnectionPickerDialog(viewModel);
        AttachConnectionPickerProgress(dialog);
        if (owner is not null)
            dialog.Owner = owner;

        return dialog.ShowDialog() != true ? null : viewModel.SelectedAccessCode;
    }

    /// <summary>
    /// Modeless picker used from inside a session, so the session window stays usable. The task
    /// completes on Closed with whatever code the view model holds at that moment, regardless of
    /// dialog result; callers treat a blank value as cancel.
    /// </summary>
    private Task<string?> ShowConnectionPickerWindowAsync(Window? owner)
    {
        var preferences = LoadPreferences();
        var dialogViewModel = CreateConnectionPickerDialogViewModel(preferences);

        var dialog = new ConnectionPickerDialog(dialogViewModel);
        AttachConnectionPickerProgress(dialog);
        if (owner is not null)
        {
            dialog.Owner = owner;
        }

        var completion = new TaskCompletionSource<string?>();
        dialog.Closed += (_, _) => completion.TrySetResult(dialogViewModel.SelectedAccessCode);
        dialog.Show();
        dialog.Activate();
        return completion.Task;
    }

    /// <summary>
    /// Wires the picker view model to this class: preferences, dialogs, code redemption (loud and
    /// silent), sign-in and sign-out, and each portal library operation. Preferences are loaded
    /// once per picker, so the suggested code is fixed when the picker opens.
    /// </summary>
    private ConnectionPickerDialogViewModel CreateConnectionPickerDialogViewModel(ViewerPreferences preferences)
    {
        return new ConnectionPickerDialogViewModel(
                _dialogs,
                preferences,
                SavePreferences,
                promptOwner => ShowAccessCodeDialog(promptOwner, GetSuggestedAccessCode(preferences)),
                ShowTextEntryDialog,
                ResolveConnectionForPickerAsync,
                ResolveConnectionForPickerSilentlyAsync,
                GetViewerDesktopAuthState,
                UpdateViewerAuthPlanDetails,
                owner => EnsureViewerDesktopAuthAsync(owner, forceReauthenticate: false),
                SignOutViewerDesktopAuthAsync,
                ListViewerLibraryAsync,
                SelectViewerWorkspaceAsync,
                LaunchViewerLibraryItemForPickerAsync,
                CreateViewerLibrarySavedConnectionAsync,
                CreateViewerLibraryFolderAsync,
                RenameViewerLibraryFolderAsync,
                DeleteViewerLibraryFolderAsync,
                DeleteViewerLibraryItemAsync,
                AssignViewerLibraryFolderAsync,
                SetViewerLibraryFavoriteAsync,
                RenameViewerLibraryItemAsync,
                SetViewerLibraryIconAsync);
    }

    /// <summary>
    /// Returns true at once when a token exists and no re-login is forced. Otherwise runs the email
    /// one-time-code flow: ask for email, request a code, ask for the code, verify. Old sign-in
    /// data is cleared only after verification succeeds on a forced re-login, so a cancelled or
    /// failed re-login keeps the previous token. Returns false on any cancel or portal error, and
    /// true only when the portal returned a non-blank token.
    /// </summary>
    private async Task<bool> EnsureViewerDesktopAuthAsync(Window? owner, bool forceReauthenticate = false)
    {
        if (!forceReauthenticate && HasActiveViewerAuthToken())
        {
            return true;
        }

        var email = ShowTextEntryDialog(
            owner,
            "Вход в Viewer",
            "Авторизация пользователя",
            "Введите email аккаунта портала. Портал отправит одноразовый код на эту почту.",
            _viewerAuthEmail,
            "Введите email.",
            acceptButtonText: "Получить код");
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        var sendCode = await _connectionCodeClient.SendViewerAuthCodeAsync(email, CancellationToken.None);
        if (!sendCode.Ok)
        {
            _dialogs.ShowError(owner!, MapViewerAuthErrorMessage(sendCode), "ZenroTec Viewer");
            return false;
        }

        var code = ShowTextEntryDialog(
            owner,
            "Код из письма",
            "Подтверждение входа",
            $"Введите код, отправленный на {sendCode.Email}.",
            null,
            "Введите код.",
            acceptButtonText: "Войти");
        if (string.IsNullOrWhiteSpace(code))
        {
            return false;
        }

        var verification = await _connectionCodeClient.VerifyViewerAuthCodeAsync(sendCode.Email, code, CancellationToken.None);
        if (!verification.Ok)
        {
            _dialogs.ShowError(owner!, MapViewerAuthErrorMessage(verification), "ZenroTec Viewer");
            return false;
        }

        if (forceReauthenticate)
        {
            ClearViewerDesktopAuth(persist: true);
        }

        _viewerAuthToken = verification.ViewerAuthToken?.Trim() ?? "";
        // Falls back to the email that received the code when verification returns none.
        _viewerAuthEmail = verification.Email?.Trim() ?? sendCode.Email;
        _viewerAuthExpiresUtc = null;
        _viewerAuthPlanName = verification.PlanName?.Trim() ?? "";
        _viewerAuthPlanExpiresSummary = verification.PlanExpiresSummary?.Trim() ?? "";
        _viewerAuthPlanExpiresUtc = verification.PlanExpiresUtc;
        _viewerAuthLimitsSummary = verification.LimitsSummary?.Trim() ?? "";
        // The workspace is unknown after a new sign-in until ListViewerLibraryAsync or
        // SelectViewerWorkspaceAsync records one.
        _viewerAuthWorkspaceOwnerUserId = null;
        SaveViewerDesktopAuthState();
        return !string.IsNullOrWhiteSpace(_viewerAuthToken);
    }

    /// <summary>
    /// Local sign-in data is cleared and saved first, so the app is signed out even if the portal
    /// call fails; the portal logout is best-effort and its errors are swallowed.
    /// </summary>
    private async Task SignOutViewerDesktopAuthAsync()
    {
        var token = _viewerAuthToken;
        ClearViewerDesktopAuth(persist: true);
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        try
        {
            await _connectionCodeClient.LogoutViewerAuthTokenAsync(token, CancellationToken.None);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Picker callback that refreshes plan details and persists them along with the rest of the
    /// auth state.
    /// </summary>
    private void UpdateViewerAuthPlanDetails(string? planName, string? planExpiresSummary, string? limitsSummary, DateTimeOffset? planExpiresUtc)
    {
        _viewerAuthPlanName = planName?.Trim() ?? "";
        _viewerAuthPlanExpiresSummary = planExpiresSummary?.Trim() ?? "";
        _viewerAuthPlanExpiresUtc = planExpiresUtc;
        _viewerAuthLimitsSummary = limitsSummary?.Trim() ?? "";
        SaveViewerDesktopAuthState();
    }

    /// <summary>
    /// Snapshot handed to the picker; the third value is always null here, and the plan expiry
    /// passes through unchanged.
    /// </summary>
    private ViewerDesktopAuthState GetViewerDesktopAuthState()
    {
        return new ViewerDesktopAuthState(
            HasActiveViewerAuthToken(),
            _viewerAuthEmail?.Trim() ?? "",
            null,
            _viewerAuthPlanName?.Trim() ?? "",
            _viewerAuthPlanExpiresSummary?.Trim() ?? "",
            _viewerAuthLimitsSummary?.Trim() ?? "",
            _viewerAuthPlanExpiresUtc);
    }

    /// <summary>
    /// Without a token, returns a synthetic viewer_auth_invalid response and makes no network call.
    /// A successful listing records the active workspace owner (a non-positive id is stored as
    /// null). A viewer_auth_invalid answer from the portal clears and saves the local sign-in, so
    /// the picker sees a signed-out state next time.
    /// </summary>
    private async Task<ViewerLibraryListResponse> ListViewerLibraryAsync(CancellationToken cancellationToken)
    {
        var token = GetActiveViewerAuthToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            return new ViewerLibraryListResponse
            {
                Ok = false,
                ErrorCode = "viewer_auth_invalid",
                Message = "Требуется вход в Viewer.",
            };
        }

        var response = await _connectionCodeClient.ListViewerLibraryAsync(token, cancellationToken);
        if (response.Ok)
        {
            _viewerAuthWorkspaceOwnerUserId = response.ActiveWorkspaceOwnerUserId > 0L
                ? response.ActiveWorkspaceOwnerUserId
                : null;
            SaveViewerDesktopAuthState();
        }

        if (string.Equals(response.ErrorCode, "viewer_auth_invalid", StringComparison.OrdinalIgnoreCase))
        {
            ClearViewerDesktopAuth(persist: true);
        }

        return response;
    }

    /// <summary>
    /// The workspace is remembered and persisted only when the portal accepts the switch.
    /// </summary>
    private async Task<ViewerLibraryMutationResponse> SelectViewerWorkspaceAsync(
        long ownerUserId,
        CancellationToken cancellationToken)
    {
        var response = await _connectionCodeClient.SelectViewerWorkspaceAsync(
            new ViewerWorkspaceSelectRequest
            {
                ViewerAuthToken = GetActiveViewerAuthToken(),
                OwnerUserId = ownerUserId,
            },
            cancellationToken);
        if (response.Ok)
        {
            _viewerAuthWorkspaceOwnerUserId = ownerUserId;
            SaveViewerDesktopAuthState();
        }

        return response;
    }

    /// <summary>
    /// Launches a library item and caches the resulting selection, returning the cache key to the
    /// picker; the picker later hands that key back and TryTakePickerSelection finds the selection.
    /// The item id is the key when the portal returned no access code.
    /// </summary>
    private async Task<string?> LaunchViewerLibraryItemForPickerAsync(Window? owner, ViewerOnlineConnectionItem item)
    {
        var selection = await TryLaunchViewerLibraryItemAsync(owner, item).ConfigureAwait(true);
        if (selection is null)
        {
            return null;
        }

        return CachePickerSelection(selection, string.IsNullOrWhiteSpace(selection.AccessCode)
            ? item.OnlineItemId
            : selection.AccessCode);
    }

    /// <summary>
    /// This and the following library mutations all trim their text arguments (null becomes empty)
    /// and attach the current token; portal errors are returned to the picker unchanged.
    /// </summary>
    private Task<ViewerLibraryMutationResponse> CreateViewerLibraryFolderAsync(string parentFolderId, string name, CancellationToken cancellationToken)
    {
        return _connectionCodeClient.CreateViewerLibraryFolderAsync(
            new ViewerLibraryCreateFolderRequest
            {
                ViewerAuthToken = GetActiveViewerAuthToken(),
                ParentFolderId = parentFolderId?.Trim() ?? "",
                Name = name?.Trim() ?? "",
            },
            cancellationToken);
    }

    private Task<ViewerLibraryMutationResponse> CreateViewerLibrarySavedConnectionAsync(string accessCode, string displayName, string folderId, CancellationToken cancellationToken)
    {
        return _connectionCodeClient.CreateViewerLibrarySavedConnectionAsync(
            new ViewerLibraryCreateSavedConnectionRequest
            {
                ViewerAuthToken = GetActiveViewerAuthToken(),
                AccessCode = accessCode?.Trim() ?? "",
                DisplayName = displayName?.Trim() ?? "",
                TargetFolderId = folderId?.Trim() ?? "",
            },
            cancellationToken);
    }

    private Task<ViewerLibraryMutationResponse> RenameViewerLibraryFolderAsync(string folderId, string name, CancellationToken cancellationToken)
    {
        return _connectionCodeClient.RenameViewerLibraryFolderAsync(
            new ViewerLibraryRenameFolderRequest
            {
                ViewerAuthToken = GetActiveViewerAuthToken(),
                FolderId = folderId?.Trim() ?? "",
                Name = name?.Trim() ?? "",
            },
            cancellationToken);
    }

    private Task<ViewerLibraryMutationResponse> DeleteViewerLibraryFolderAsync(string folderId, CancellationToken cancellationToken)
    {
        return _connectionCodeClient.DeleteViewerLibraryFolderAsync(
            new ViewerLibraryDeleteFolderRequest
            {
                ViewerAuthToken = GetActiveViewerAuthToken(),
                FolderId = folderId?.Trim() ?? "",
            },
            cancellationToken);
    }

    private Task<ViewerLibraryMutationResponse> DeleteViewerLibraryItemAsync(string onlineItemId, CancellationToken cancellationToken)
    {
        return _connectionCodeClient.DeleteViewerLibraryItemAsync(
            new ViewerLibraryDeleteSavedConnectionRequest
            {
                ViewerAuthToken = GetActiveViewerAuthToken(),
                OnlineItemId = onlineItemId?.Trim() ?? "",
            },
            cancellationToken);
    }

    private Task<ViewerLibraryMutationResponse> AssignViewerLibraryFolderAsync(string onlineItemId, string folderId, CancellationToken cancellationToken)
    {
        return _connectionCodeClient.AssignViewerLibraryFolderAsync(
            new ViewerLibraryAssignFolderRequest
            {
                ViewerAuthToken = GetActiveViewerAuthToken(),
                OnlineItemId = onlineItemId?.Trim() ?? "",
                TargetFolderId = folderId?.Trim() ?? "",
            },
            cancellationToken);
    }

    private Task<ViewerLibraryMutationResponse> RenameViewerLibraryItemAsync(string onlineItemId, string name, CancellationToken cancellationToken)
    {
        return _connectionCodeClient.RenameViewerLibraryItemAsync(
            new ViewerLibraryRenameItemRequest
            {
                ViewerAuthToken = GetActiveViewerAuthToken(),
                OnlineItemId = onlineItemId?.Trim() ?? "",
                Name = name?.Trim() ?? "",
            },
            cancellationToken);
    }

    private Task<ViewerLibraryMutationResponse> SetViewerLibraryIconAsync(
        string onlineItemId,
        string iconId,
        string iconColorId,
        CancellationToken cancellationToken)
    {
        return _connectionCodeClient.SetViewerLibraryIconAsync(
            new ViewerLibrarySetIconRequest
            {
                ViewerAuthToken = GetActiveViewerAuthToken(),
                OnlineItemId = onlineItemId?.Trim() ?? "",
                IconId = iconId?.Trim() ?? "",
                IconColorId = iconColorId?.Trim() ?? "",
            },
            cancellationToken);
    }

    /// <summary>
    /// Unlike the other mutations, retries after re-login: each viewer_auth_invalid answer forces a
    /// fresh sign-in and resends. It returns the portal's answer as soon as it is anything else, or
    /// the failed answer when the user abandons sign-in.
    /// </summary>
    private async Task<ViewerLibraryMutationResponse> SetViewerLibraryFavoriteAsync(
        Window? owner,
        string onlineItemId,
        bool isFavorite,
        CancellationToken cancellationToken)
    {
        var normalizedId = (onlineItemId ?? "").Trim();
        while (true)
        {
            var response = await _connectionCodeClient.SetViewerLibraryFavoriteAsync(
                new ViewerLibrarySetFavoriteRequest
                {
                    ViewerAuthToken = GetActiveViewerAuthToken(),
                    OnlineItemId = normalizedId,
                    IsFavorite = isFavorite,
                },
                cancellationToken).ConfigureAwait(true);

            if (!string.Equals(response.ErrorCode, "viewer_auth_invalid", StringComparison.OrdinalIgnoreCase))
            {
                return response;
            }

            if (!await EnsureViewerDesktopAuthAsync(owner, forceReauthenticate: true).ConfigureAwait(true))
            {
                return response;
            }
        }
    }

    /// <summary>
    /// Library counterpart of the access code redeem: returns null for items that cannot launch and
    /// requires sign-in before the first request. Each loop pass resends the same request object
    /// after asking for sign-in, password or PIN. Pending approval is polled after the loop; other
    /// failures always show a mapped error. The selection key is the returned access code, or the
    /// item id when none comes back.
    /// </summary>
    private async Task<ViewerConnectionSelection?> TryLaunchViewerLibraryItemAsync(Window? owner, ViewerOnlineConnectionItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!item.CanLaunch)
        {
            return null;
        }

        if (!await EnsureViewerDesktopAuthAsync(owner).ConfigureAwait(true))
        {
            return null;
        }

        var request = new ViewerLibraryLaunchRequest
        {
            ViewerAuthToken = GetActiveViewerAuthToken(),
            OnlineItemId = item.OnlineItemId,
            ViewerMachineName = Environment.MachineName ?? "",
            ViewerUserName = Environment.UserName ?? "",
        };

        var response = await _connectionCodeClient.LaunchViewerLibraryItemAsync(request, CancellationToken.None);
        while (!response.Ok)
        {
            if (string.Equals(response.ErrorCode, "viewer_auth_invalid", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(response.AuthState, "viewer_auth_required", StringComparison.OrdinalIgnoreCase))
            {
                if (!await EnsureViewerDesktopAuthAsync(owner, forceReauthenticate: true).ConfigureAwait(true))
                {
                    return null;
                }

                // After re-login the previous AttemptId is kept when the portal returns none,
                // whereas the password and PIN branches below reset it to empty in that case.
                request.AttemptId = response.AttemptId ?? request.AttemptId;
                request.ViewerAuthToken = GetActiveViewerAuthToken();
                response = await _connectionCodeClient.LaunchViewerLibraryItemAsync(request, CancellationToken.None);
                continue;
            }

            if (string.Equals(response.AuthState, "password_required", StringComparison.OrdinalIgnoreCase))
            {
                var password = ShowTextEntryDialog(
                    owner,
                    "Пароль Screen View",
                    "Защищенное подключение",
                    "Введите пароль, настроенный на Agent для просмотра экрана.",
                    null,
                    "Введите пароль.",
                    isSecret: true,
                    acceptButtonText: "Продолжить");
                if (string.IsNullOrWhiteSpace(password))
                {
                    return null;
                }

                request.AttemptId = response.AttemptId ?? "";
                request.Password = password;
                request.ViewerAuthToken = GetActiveViewerAuthToken();
                response = await _connectionCodeClient.LaunchViewerLibraryItemAsync(request, CancellationToken.None);
                continue;
            }

            if (string.Equals(response.AuthState, "pin_required", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(response.AuthState, "pin_invalid", StringComparison.OrdinalIgnoreCase))
            {
                var pin = ShowTextEntryDialog(
                    owner,
                    "PIN-код Screen View",
                    "Защищенное подключение",
                    "Введите PIN-код, который сейчас показан на принимающем компьютере.",
                    null,
                    "Введите PIN-код.",
                    isSecret: false,
                    acceptButtonText: "Продолжить");
                if (string.IsNullOrWhiteSpace(pin))
                {
                    return null;
                }

                request.AttemptId = response.AttemptId ?? "";
                request.PinCode = ScreenViewPinCode.NormalizeCode(pin);
                request.ViewerAuthToken = GetActiveViewerAuthToken();
                response = await _connectionCodeClient.LaunchViewerLibraryItemAsync(request, CancellationToken.None);
                continue;
            }

            break;
        }

        if (!response.Ok && string.Equals(response.AuthState, "pending_approval", StringComparison.OrdinalIgnoreCase))
        {
            var pendingResponse = await WaitForPendingApprovalAsync(request, response, owner);
            if (pendingResponse is null)
            {
                return null;
            }

            response = pendingResponse;
        }
        else if (!response.Ok)
        {
            _dialogs.ShowError(owner!, MapViewerLibraryLaunchErrorMessage(response), "ZenroTec Viewer");
            return null;
        }

        return CreateSelectionFromLaunchResponse(
            string.IsNullOrWhiteSpace(response.AccessCode) ? item.OnlineItemId : response.AccessCode,
            response.LaunchMode,
            response.ProfileJson,
            response.Chat,
            owner,
            "Портал не вернул параметры облачного подключения.",
            request.PinCode,
            response.ScreenViewGrantToken);
    }

    /// <summary>
    /// Polls the redeem endpoint for an attempt awaiting approval on the remote side, while a
    /// cancellable window shows the status. Cancel or closing the window cancels the token, which
    /// ends the delay or request with OperationCanceledException and returns null. Returns the
    /// first Ok response; any state other than pending_approval shows its error and returns null.
    /// The window is closed in every exit path.
    /// </summary>
    private async Task<ViewerConnectionRedeemResponse?> WaitForPendingApprovalAsync(ViewerConnectionRedeemRequest request, ViewerConnectionRedeemResponse initialResponse, Window? owner)
    {
        using var cts = new CancellationTokenSource();
        var dialog = new PendingApprovalWindow
        {
            Owner = owner,
            ShowInTaskbar = false,
            WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
            StatusMessage = string.IsNullOrWhiteSpace(initialResponse.Message)
                ? "Запрос отправлен на удалённый Agent. Подождите подтверждение или отмените попытку."
                : initialResponse.Message,
        };
        dialog.CancelRequested += () => cts.Cancel();
        dialog.Closed += (_, _) => cts.Cancel();
        dialog.Show();
        dialog.Activate();

        try
        {
            // The attempt id is refreshed from each response that carries one, so later polls
            // follow the attempt if the portal changes it.
            var attemptId = initialResponse.AttemptId ?? "";

            while (!cts.IsCancellationRequested)
            {
                // The delay is taken from the first response only: PollingAfterMs of 1500 gives a
                // 1.5 s wait every round, and 0 or a negative value falls back to 2000 ms.
                var pollAfterMs = initialResponse.PollingAfterMs > 0 ? initialResponse.PollingAfterMs : 2000;
                await Task.Delay(pollAfterMs, cts.Token);

                // Each poll sends only the attempt id and client identity, never the code,
                // password or PIN again; the token is re-read each round in case sign-in changed.
                var response = await _connectionCodeClient.RedeemAsync(
                    new ViewerConnectionRedeemRequest
                    {
                        AttemptId = attemptId,
                        ViewerAuthToken = GetActiveViewerAuthToken(),
                        SupportsScreenViewAuthFlow = true,
                        ViewerMachineName = request.ViewerMachineName,
                        ViewerUserName = request.ViewerUserName,
                        ClientVersion = request.ClientVersion,
                        ClientKind = request.ClientKind,
                        ClientOs = request.ClientOs,
                    },
                    cts.Token);

                if (response.Ok)
                {
                    return response;
                }

                if (!string.Equals(response.AuthState, "pending_approval", StringComparison.OrdinalIgnoreCase))
                {
                    _dialogs.ShowError(owner!, MapRedeemErrorMessage(response), "ZenroTec Viewer");
                    return null;
                }

                attemptId = response.AttemptId ?? attemptId;
                dialog.StatusMessage = string.IsNullOrWhiteSpace(response.Message)
                    ? "Запрос все еще ожидает подтверждения на Agent."
                    : response.Message;
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        finally
        {
            if (dialog.IsVisible)
            {
                dialog.Close();
            }
        }

        return null;
    }

    /// <summary>
    /// Same polling scheme for library launches: fixed delay from the first response (default 2000
    /// ms), follow the returned attempt id, return the first Ok response, and return null on
    /// cancel, window close or any state other than pending_approval.
    /// </summary>
    private async Task<ViewerLibraryLaunchResponse?> WaitForPendingApprovalAsync(ViewerLibraryLaunchRequest request, ViewerLibraryLaunchResponse initialResponse, Window? owner)
    {
        using var cts = new CancellationTokenSource();
        var dialog = new PendingApprovalWindow
        {
            Owner = owner,
            ShowInTaskbar = false,
            WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
            StatusMessage = string.IsNullOrWhiteSpace(initialResponse.Message)
                ? "Запрос отправлен на удалённый Agent. Подождите подтверждение или отмените попытку."
                : initialResponse.Message,
        };
        dialog.CancelRequested += () => cts.Cancel();
        dialog.Closed += (_, _) => cts.Cancel();
        dialog.Show();
        dialog.Activate();

        try
        {
            var attemptId = initialResponse.AttemptId ?? "";

            while (!cts.IsCancellationRequested)
            {
                var pollAfterMs = initialResponse.PollingAfterMs > 0 ? initialResponse.PollingAfterMs : 2000;
                await Task.Delay(pollAfterMs, cts.Token);

                var response = await _connectionCodeClient.LaunchViewerLibraryItemAsync(
                    new ViewerLibraryLaunchRequest
                    {
                        ViewerAuthToken = GetActiveViewerAuthToken(),
                        OnlineItemId = request.OnlineItemId,
                        AttemptId = attemptId,
                        ViewerMachineName = request.ViewerMachineName,
                        ViewerUserName = request.ViewerUserName,
                    },
                    cts.Token);

                if (response.Ok)
                {
                    return response;
                }

                if (!string.Equals(response.AuthState, "pending_approval", StringComparison.OrdinalIgnoreCase))
                {
                    _dialogs.ShowError(owner!, MapViewerLibraryLaunchErrorMessage(response), "ZenroTec Viewer");
                    return null;
                }

                attemptId = response.AttemptId ?? attemptId;
                dialog.StatusMessage = string.IsNullOrWhiteSpace(response.Message)
                    ? "Запрос все еще ожидает подтверждения на Agent."
                    : response.Message;
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        finally
        {
            if (dialog.IsVisible)
            {
                dialog.Close();
            }
        }

        return null;
    }

    /// <summary>
    /// Picks the code to prefill the access code dialog: the configured default first, then the
    /// last successful code, then the first non-blank recent code, each trimmed; null if all are
    /// empty.
    /// </summary>
    private static string? GetSuggestedAccessCode(ViewerPreferences preferences)
    {
        if (!string.IsNullOrWhiteSpace(preferences.DefaultAccessCode))
        {
            return preferences.DefaultAccessCode.Trim();
        }

        if (!string.IsNullOrWhiteSpace(preferences.LastSuccessfulAccessCode))
        {
            return preferences.LastSuccessfulAccessCode.Trim();
        }

        return preferences.RecentAccessCodes.FirstOrDefault(code => !string.IsNullOrWhiteSpace(code))?.Trim();
    }

    /// <summary>
    /// A server message always wins; otherwise the error code, trimmed and lower-cased, selects a
    /// fixed text, so "PIN_INVALID " maps like "pin_invalid". Unknown codes get a generic failure
    /// text.
    /// </summary>
    private static string MapRedeemErrorMessage(ViewerConnectionRedeemResponse response)
    {
        if (!string.IsNullOrWhiteSpace(response.Message))
        {
            return response.Message;
        }

        return (response.ErrorCode ?? "").Trim().ToLowerInvariant() switch
        {
            "invalid_code" => "Код подключения не найден.",
            "code_revoked" => "Этот код подключения уже отозван.",
            "connection_unavailable" => "Подключение больше недоступно.",
            "portal_unreachable" => "Не удалось связаться с порталом.",
            "relay_unreachable" => "Relay недоступен.",
            "agent_blocked" => "Подключение к этому устройству заблокировано.",
            "viewer_auth_required" => "Требуется вход авторизованного пользователя системы.",
            "portal_user_binding_required" => "Этот режим требует привязки устройства к аккаунту.",
            "password_required" => "Требуется пароль Screen View.",
            "password_attempts_exhausted" => "Лимит неверных паролей исчерпан.",
            "pin_required" => "Требуется PIN-код Screen View.",
            "pin_invalid" => "Неверный PIN-код Screen View.",
            "pin_attempts_exhausted" => "Лимит неверных PIN-кодов исчерпан.",
            "pending_approval" => "Ожидаем подтверждение на стороне Agent.",
            "viewer_update_required" => "Для защищенного Screen View нужно обновить Viewer.",
            "rate_limited" => "Слишком много попыток. Повторите позже.",
            _ => "Не удалось получить параметры подключения по коду.",
        };
    }

    /// <summary>
    /// Same rule for sign-in: the server message first, then a fixed text per known error code,
    /// then a generic sign-in failure.
    /// </summary>
    private static string MapViewerAuthErrorMessage(ViewerAuthTokenResponse response)
    {
        if (!string.IsNullOrWhiteSpace(response.Message))
        {
            return response.Message;
        }

        return (response.ErrorCode ?? "").Trim().ToLowerInvariant() switch
        {
            "invalid_email" => "Укажите email.",
            "invalid_code" => "Неверный или просроченный код.",
            "rate_limited" => "Слишком много запросов. Повторите позже.",
            "portal_unreachable" => "Не удалось связаться с порталом.",
            _ => "Не удалось выполнить вход в Viewer.",
        };
    }

    /// <summary>
    /// Same rule for library launches: the server message first, then a fixed text per known error
    /// code, then a generic launch failure.
    /// </summary>
    private static string MapViewerLibraryLaunchErrorMessage(ViewerLibraryLaunchResponse response)
    {
        if (!string.IsNullOrWhiteSpace(response.Message))
        {
            return response.Message;
        }

        return (response.ErrorCode ?? "").Trim().ToLowerInvariant() switch
        {
            "viewer_auth_invalid" => "Требуется вход в Viewer.",
            "item_not_found" => "Облачное подключение не найдено.",
            "connection_unavailable" => "Подключение больше недоступно.",
            "portal_unreachable" => "Не удалось связаться с порталом.",
            "rate_limited" => "Слишком много попыток. Повторите позже.",
            _ => "Не удалось открыть облачное подключение.",
        };
    }

    /// <summary>
    /// Short form that fills in the default validation text, a visible field and the default accept
    /// button.
    /// </summary>
    private string? ShowTextEntryDialog(
        Window? owner,
        string title,
        string caption,
        string description,
        string? initialValue)
    {
        return ShowTextEntryDialog(owner, title, caption, description, initialValue, "Введите значение.", false, null);
    }

    /// <summary>
    /// Returns null unless the dialog closes with a true result; an owner is set only when one is
    /// given.
    /// </summary>
    private string? ShowTextEntryDialog(
        Window? owner,
        string title,
        string caption,
        string description,
        string? initialValue,
        string validationMessage = "Введите значение.",
        bool isSecret = false,
        string? acceptButtonText = null)
    {
        var viewModel = new TextEntryDialogViewModel(
            _dialogs,
            title,
            caption,
            description,
            initialValue,
            validationMessage,
            isSecret,
            acceptButtonText);
        var dialog = new TextEntryDialog(viewModel);
        if (owner is not null)
        {
            dialog.Owner = owner;
        }

        return dialog.ShowDialog() != true ? null : viewModel.Value;
    }

    private bool HasActiveViewerAuthToken()
    {
        return !string.IsNullOrWhiteSpace(_viewerAuthToken);
    }

    /// <summary>
    /// Always returns a non-null string, so request builders can assign it directly; empty means
    /// not signed in.
    /// </summary>
    private string GetActiveViewerAuthToken()
    {
        if (!HasActiveViewerAuthToken())
        {
            return "";
        }

        return _viewerAuthToken;
    }

    private Task<ConnectionPickerResolvedConnection?> ResolveConnectionForPickerAsync(Window? owner, string accessCode)
    {
        return ResolveConnectionForPickerAsync(owner, accessCode, showErrors: true);
    }

    /// <summary>
    /// Background status check for picker entries: a lookup only, with no redeem, no prompts and no
    /// dialogs. The poll token from the previous check is sent back and the new one is carried in
    /// the result.
    /// </summary>
    private async Task<ConnectionPickerStatusResult> ResolveConnectionForPickerSilentlyAsync(
        string accessCode,
        string statusPollToken,
        CancellationToken cancellationToken)
    {
        var lookup = await _connectionCodeClient
            .LookupAsync(accessCode, statusPollToken, cancellationToken)
            .ConfigureAwait(true);
        return MapPickerLookupStatus(accessCode, lookup);
    }

    /// <summary>
    /// Maps a lookup to a picker status. Failures become rate-limited, invalid poll token, invalid
    /// (for invalid_code, ambiguous_code, code_revoked or connection_unavailable) or unavailable
    /// for anything else. An Ok answer without status data is unavailable but keeps the poll token.
    /// Otherwise a resolved entry is built, its name falling back to "Код" plus the normalized
    /// code.
    /// </summary>
    private static ConnectionPickerStatusResult MapPickerLookupStatus(
        string accessCode,
        ViewerConnectionLookupResponse response)
    {
        if (!response.Ok)
        {
            if (string.Equals(response.ErrorCode, "rate_limited", StringComparison.OrdinalIgnoreCase))
            {
                return ConnectionPickerStatusResult.RateLimited();
            }

            if (string.Equals(response.ErrorCode, "status_poll_token_invalid", StringComparison.OrdinalIgnoreCase))
            {
                return ConnectionPickerStatusResult.InvalidStatusPollToken();
            }

            return response.ErrorCode is "invalid_code" or "ambiguous_code" or "code_revoked" or "connection_unavailable"
                ? ConnectionPickerStatusResult.Invalid()
                : ConnectionPickerStatusResult.Unavailable();
        }

        if (!response.IsStatusAvailable)
        {
            return ConnectionPickerStatusResult.Unavailable(response.StatusPollToken);
        }

        var displayName = (response.DisplayName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = "Код " + ViewerConnectionCodeClient.NormalizeAccessCode(response.AccessCode);
        }

        // The portal's code is preferred over the code asked about, and either is normalized. The
        // launch mode is passed as both arguments because a lookup carries no profile tunnel mode.
        return ConnectionPickerStatusResult.Success(new ConnectionPickerResolvedConnection(
            ViewerConnectionCodeClient.NormalizeAccessCode(string.IsNullOrWhiteSpace(response.AccessCode)
                ? accessCode
                : response.AccessCode),
            displayName,
            NormalizeLaunchMode(response.LaunchMode, response.LaunchMode),
            response.IsOnline,
            response.LastOnlineUtc,
            response.StatusPollToken));
    }

    /// <summary>
    /// Full resolution used when the user adds or opens a code in the picker: redeems it (which
    /// also caches the selection), then checks live availability. The display name falls back from
    /// the profile to the connection params. The status poll token is empty because a redeem
    /// provides none.
    /// </summary>
    private async Task<ConnectionPickerResolvedConnection?> ResolveConnectionForPickerAsync(Window? owner, string accessCode, bool showErrors)
    {
        var selection = await TryRedeemConnectionSelectionAsync(accessCode, owner, showErrors).ConfigureAwait(true);
        if (selection is null)
        {
            return null;
        }

        var liveAvailability = await _pickerAvailabilityService
            .GetAvailabilityAsync(selection.ConnectionParams, CancellationToken.None)
            .ConfigureAwait(true);

        var displayName = (selection.Profile.DisplayName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = selection.ConnectionParams.DisplayName.Trim();
        }

        return new ConnectionPickerResolvedConnection(
            selection.AccessCode,
            displayName,
            selection.LaunchMode,
            liveAvailability.IsOnline,
            liveAvailability.LastOnlineUtc,
            "");
    }

    /// <summary>
    /// Removes and returns a cached selection, so each cached entry is used at most once. The
    /// trimmed input is tried first, then its normalized form if that differs; for example a cached
    /// "ABC123" is found for " abc123 " by the trimmed, case-insensitive key. The out value is null
    /// when false is returned.
    /// </summary>
    private bool TryTakePickerSelection(string accessCode, out ViewerConnectionSelection selection)
    {
        var trimmed = accessCode?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(trimmed) && _pickerSelectionCache.Remove(trimmed, out selection!))
        {
            return true;
        }

        var normalized = ViewerConnectionCodeClient.NormalizeAccessCode(trimmed);
        if (!string.IsNullOrWhiteSpace(normalized) &&
            !string.Equals(trimmed, normalized, StringComparison.OrdinalIgnoreCase) &&
            _pickerSelectionCache.Remove(normalized, out selection!))
        {
            return true;
        }

        selection = null!;
        return false;
    }

    /// <summary>
    /// Reloads preferences before changing them, so other fields saved meanwhile are not
    /// overwritten by a stale copy.
    /// </summary>
    private void UpdateAutoRetryPreference(bool value)
    {
        var preferences = LoadPreferences();
        preferences.AutoRetryOffline = value;
        SavePreferences(preferences);
    }

    /// <summary>
    /// Blank codes are ignored. The normalized code becomes the last successful one and moves to
    /// the front of the recent list without duplicates: with eight entries and the code at position
    /// three, it moves to the front and the count stays eight; a new code makes nine and the last
    /// entry is dropped. A matching saved shortcut gets its last-used time, and a name that looks
    /// generated is replaced by the profile's display name.
    /// </summary>
    private void RecordSuccessfulConnection(string? accessCode, ConnectionProfile profile)
    {
        var normalizedCode = ViewerConnectionCodeClient.NormalizeAccessCode(accessCode);
        if (string.IsNullOrWhiteSpace(normalizedCode))
        {
            return;
        }

        var preferences = LoadPreferences();
        preferences.LastSuccessfulAccessCode = normalizedCode;
        preferences.RecentAccessCodes.RemoveAll(code => string.Equals(code, normalizedCode, StringComparison.OrdinalIgnoreCase));
        preferences.RecentAccessCodes.Insert(0, normalizedCode);
        if (preferences.RecentAccessCodes.Count > MaxRecentConnections)
        {
            preferences.RecentAccessCodes.RemoveRange(MaxRecentConnections, preferences.RecentAccessCodes.Count - MaxRecentConnections);
        }

        var shortcut = preferences.SavedConnections.FirstOrDefault(item => string.Equals(item.AccessCode, normalizedCode, StringComparison.OrdinalIgnoreCase));
        if (shortcut is not null)
        {
            shortcut.LastUsedUtc = DateTimeOffset.UtcNow;
            if (ConnectionPickerItem.LooksGeneratedName(shortcut.Name) &&
                !string.IsNullOrWhiteSpace(profile.DisplayName))
            {
                shortcut.Name = profile.DisplayName.Trim();
            }
        }

        SavePreferences(preferences);
    }

    private ViewerPreferences LoadPreferences()
    {
        return ViewerPreferencesStore.Load(_appDir);
    }

    /// <summary>
    /// Every save stamps the in-memory sign-in state into the preferences first, so saving any
    /// other setting can never write back an older token from the loaded copy.
    /// </summary>
    private void SavePreferences(ViewerPreferences preferences)
    {
        ApplyViewerDesktopAuthToPreferences(preferences);
        ViewerPreferencesStore.Save(_appDir, preferences);
    }

    /// <summary>
    /// Copies stored sign-in data into the fields, trimming strings and turning null into empty;
    /// the auth expiry is not restored and stays null.
    /// </summary>
    private void RestoreViewerDesktopAuth(ViewerPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        _viewerAuthToken = preferences.ViewerAuthToken?.Trim() ?? "";
        _viewerAuthEmail = preferences.ViewerAuthEmail?.Trim() ?? "";
        _viewerAuthExpiresUtc = null;
        _viewerAuthPlanName = preferences.ViewerAuthPlanName?.Trim() ?? "";
        _viewerAuthPlanExpiresSummary = preferences.ViewerAuthPlanExpiresSummary?.Trim() ?? "";
        _viewerAuthPlanExpiresUtc = preferences.ViewerAuthPlanExpiresUtc;
        _viewerAuthLimitsSummary = preferences.ViewerAuthLimitsSummary?.Trim() ?? "";
        _viewerAuthWorkspaceOwnerUserId = preferences.ViewerAuthWorkspaceOwnerUserId;
    }

    /// <summary>
    /// Reloads the stored preferences before stamping, so only the sign-in fields change and other
    /// settings on disk are kept.
    /// </summary>
    private void SaveViewerDesktopAuthState()
    {
        var preferences = LoadPreferences();
        ApplyViewerDesktopAuthToPreferences(preferences);
        ViewerPreferencesStore.Save(_appDir, preferences);
    }

    private void ApplyViewerDesktopAuthToPreferences(ViewerPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        preferences.ViewerAuthToken = _viewerAuthToken;
        preferences.ViewerAuthEmail = _viewerAuthEmail;
        preferences.ViewerAuthExpiresUtc = _viewerAuthExpiresUtc;
        preferences.ViewerAuthPlanName = _viewerAuthPlanName;
        preferences.ViewerAuthPlanExpiresSummary = _viewerAuthPlanExpiresSummary;
        preferences.ViewerAuthPlanExpiresUtc = _viewerAuthPlanExpiresUtc;
        preferences.ViewerAuthLimitsSummary = _viewerAuthLimitsSummary;
        preferences.ViewerAuthWorkspaceOwnerUserId = _viewerAuthWorkspaceOwnerUserId;
    }

    /// <summary>
    /// Resets every sign-in field; with persist true it also saves, but only after _appDir is
    /// known.
    /// </summary>
    private void ClearViewerDesktopAuth(bool persist)
    {
        _viewerAuthToken = "";
        _viewerAuthEmail = "";
        _viewerAuthExpiresUtc = null;
        _viewerAuthPlanName = "";
        _viewerAuthPlanExpiresSummary = "";
        _viewerAuthPlanExpiresUtc = null;
        _viewerAuthLimitsSummary = "";
        _viewerAuthWorkspaceOwnerUserId = null;
        if (persist && !string.IsNullOrWhiteSpace(_appDir))
        {
            SaveViewerDesktopAuthState();
        }
    }

    /// <summary>
    /// Wraps a bare item id from the launch arguments in a placeholder item so it can go through
    /// the normal library launch, including its sign-in and PIN prompts. Blank ids return null at
    /// once.
    /// </summary>
    private async Task<ViewerConnectionSelection?> TryLaunchOnlineLibraryItemByIdAsync(string onlineItemId, Window? owner)
    {
        var normalizedOnlineItemId = onlineItemId?.Trim();
        if (string.IsNullOrWhiteSpace(normalizedOnlineItemId))
        {
            return null;
        }

        var item = new ViewerOnlineConnectionItem(
            new ViewerLibraryItemDto
            {
                OnlineItemId = normalizedOnlineItemId,
                DisplayName = "Облачное подключение",
                IsOnline = true,
            });
        return await TryLaunchViewerLibraryItemAsync(owner, item).ConfigureAwait(true);
    }

    /// <summary>
    /// Only the access code and shortcut modes yield a code; every other mode returns null and
    /// leaves the decision to the picker.
    /// </summary>
    private string? ResolveLaunchAccessCode(ViewerLaunchArguments launchArgs, Window? owner)
    {
        return launchArgs.Mode switch
        {
            ViewerLaunchMode.AccessCode => launchArgs.AccessCode,
            ViewerLaunchMode.ShortcutId => ResolveShortcutLaunchAccessCode(launchArgs.ShortcutId, owner),
            _ => null,
        };
    }

    /// <summary>
    /// A shortcut id missing from preferences produces a warning and null, so startup continues to
    /// the picker.
    /// </summary>
    private string? ResolveShortcutLaunchAccessCode(string? shortcutId, Window? owner)
    {
        if (string.IsNullOrWhiteSpace(shortcutId))
        {
            return null;
        }

        var preferences = LoadPreferences();
        var resolvedAccessCode = ViewerShortcutResolver.TryResolveAccessCode(preferences, shortcutId);
        if (!string.IsNullOrWhiteSpace(resolvedAccessCode))
        {
            return resolvedAccessCode;
        }

        _dialogs.ShowWarning(owner!, "Ярлык подключения не найден. Выберите подключение вручную.", "ZenroTec Viewer");
        return null;
    }

    /// <summary>
    /// Turns a portal profile JSON into a selection, or shows an error and returns null. Malformed
    /// JSON and a null result are treated alike. The profile must have a relay host, a port from 1
    /// to 65535 (0 and 65536 both fail), a target agent id, a token and a connection id. A PIN or
    /// grant token from the current auth flow is copied into the profile only when non-blank, so
    /// existing profile values are otherwise kept.
    /// </summary>
    private ViewerConnectionSelection? CreateSelectionFromLaunchResponse(
        string selectionKey,
        string launchMode,
        string? profileJson,
        ZenroTec.Protocol.CaptureChatBootstrap? chat,
        Window? owner,
        string invalidProfileMessage,
        string? screenViewPinCode = null,
        string? screenViewGrantToken = null)
    {
        if (string.IsNullOrWhiteSpace(profileJson))
        {
            _dialogs.ShowError(owner!, invalidProfileMessage, "ZenroTec Viewer");
            return null;
        }

        ConnectionProfile? profile;
        try
        {
            profile = JsonSerializer.Deserialize<ConnectionProfile>(profileJson);
        }
        catch (JsonException)
        {
            profile = null;
        }

        if (profile is null)
        {
            _dialogs.ShowError(owner!, "Портал вернул некорректный профиль подключения.", "ZenroTec Viewer");
            return null;
        }

        var relayHost = profile.RelayHost?.Trim() ?? "";
        var token = profile.Token?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(relayHost) ||
            profile.RelayPort is <= 0 or >= 65536 ||
            string.IsNullOrWhiteSpace(profile.TargetAgentId) ||
            string.IsNullOrWhiteSpace(token) ||
            string.IsNullOrWhiteSpace(profile.ConnectionId))
        {
            _dialogs.ShowError(owner!, "Портал вернул неполные параметры подключения.", "ZenroTec Viewer");
            return null;
        }

        if (!string.IsNullOrWhiteSpace(screenViewPinCode))
        {
            profile.ScreenViewPinCode = screenViewPinCode.Trim();
        }

        var tunnelGrant = screenViewGrantToken?.Trim() ?? "";
        if (tunnelGrant.Length > 0)
        {
            profile.ScreenViewGrantToken = tunnelGrant;
        }

        // The launch mode is normalized together with the profile's tunnel mode, and the
        // connection params are built from the completed profile, including any PIN or grant set
        // just above.
        return new ViewerConnectionSelection(
            selectionKey,
            NormalizeLaunchMode(launchMode, profile.ViewerTunnelMode),
            profile,
            BuildConnectionParams(profile),
            chat,
            _portalBaseUrl);
    }

    /// <summary>
    /// Stores under the trimmed preferred key, replacing any entry with the same key; with no key a
    /// unique "online:"-prefixed key is generated. The key is returned so it can be given back to
    /// TryTakePickerSelection.
    /// </summary>
    private string CachePickerSelection(ViewerConnectionSelection selection, string? preferredKey)
    {
        var key = string.IsNullOrWhiteSpace(preferredKey)
            ? "online:" + Guid.NewGuid().ToString("N")
            : preferredKey.Trim();
        _pickerSelectionCache[key] = selection;
        return key;
    }

    /// <summary>
    /// Everything needed to build a session. AccessCode holds the selection key, which for library
    /// launches may be an online item id instead of a real code.
    /// </summary>
    private sealed record ViewerConnectionSelection(
        string AccessCode,
        string LaunchMode,
        ConnectionProfile Profile,
        ViewerConnectionParams ConnectionParams,
        ZenroTec.Protocol.CaptureChatBootstrap? Chat,
        string PortalBaseUrl);


    /// <summary>
    /// Owns one session's container, window and controller. The window is not closed here;
    /// ApplySession closes it before disposing.
    /// </summary>
    private sealed class ViewerRuntimeSession : IAsyncDisposable
    {
        private bool _disposed;

        public ViewerRuntimeSession(
            string accessCode,
            string launchMode,
            ConnectionProfile profile,
            ViewerConnectionParams connectionParams,
            ServiceProvider services,
            Window window,
            IViewerSessionController controller)
        {
            AccessCode = accessCode;
            LaunchMode = launchMode;
            Profile = profile;
            ConnectionParams = connectionParams;
            Services = services;
            Window = window;
            Controller = controller;
        }

        public string AccessCode { get; }
        public string LaunchMode { get; }
        public ConnectionProfile Profile { get; }
        public ViewerConnectionParams ConnectionParams { get; }
        public ServiceProvider Services { get; }
        public Window Window { get; }
        public IViewerSessionController Controller { get; }

        /// <summary>
        /// Idempotent: later calls return at once. The controller is disposed before the container
        /// that provided its services.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Controller.Dispose();
            await Services.DisposeAsync().ConfigureAwait(false);
        }
    }
}
