using System.Threading;
using System.Windows;
using ZenroTec.Agent.Control;
using ZenroTec.Agent.ViewModels;
using ZenroTec.Wpf.Services;

namespace ZenroTec.Agent;

/// <summary>
/// One window per desktop session: a second start hands activation to the first one and exits.
/// The main window talks to the agent service through the control pipe; the settings window is
/// opened from it and its result is saved by the service.
/// </summary>
public partial class App : Application
{
    private Mutex? _singleInstanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _singleInstanceMutex = new Mutex(true, @"Local\ZenroTec.Agent.MainWindow", out var createdNew);
        if (!createdNew)
        {
            AgentSingleInstanceActivation.TrySignalExistingInstance();
            Shutdown();
            return;
        }

        var controlClient = new AgentControlClient();
        var dialogs = new WpfAgentDialogService(new WpfDialogService());
        MainViewModel? viewModel = null;
        var createConnection = new ViewModels.CreateConnectionFileViewModel(
            new AgentConnectionRegistry(AgentConnectionRegistryStore.GetRegistryPath()),
            () => viewModel?.ViewerToken ?? "",
            WindowsPlatformServices.Instance.GetAgentId,
            dialogs,
            new WpfAgentFileSaveDialogService(new WpfFileSaveDialogService()),
            controlClient);
        viewModel = new MainViewModel(controlClient, dialogs, createConnection, ShowSettingsWindow);

        var window = new MainWindow { DataContext = viewModel };
        MainWindow = window;
        window.SourceInitialized += (_, _) => AgentSingleInstanceActivation.AttachActivationHookAndPublish(window);
        AgentSingleInstanceActivation.SetActivateCallback(() => _ = viewModel.RefreshStatusAsync());
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_singleInstanceMutex is not null)
        {
            AgentSingleInstanceActivation.ClearPublishedHandle();
            _singleInstanceMutex.Dispose();
        }

        base.OnExit(e);
    }

    /// <summary>Modal settings dialog; null when it was cancelled.</summary>
    private static AgentOptions? ShowSettingsWindow(object? owner, AgentOptions? options)
    {
        var window = new AgentSettingsWindow(options) { Owner = owner as Window };
        return window.ShowDialog() == true ? window.Result : null;
    }
}
