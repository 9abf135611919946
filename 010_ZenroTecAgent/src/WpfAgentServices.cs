using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZenroTec.Agent.Ui;
using ZenroTec.Wpf.Services;

namespace ZenroTec.Agent;

/// <summary>The agent view models' dialogs on the shared WPF dialog service, plus the clipboard.</summary>
internal sealed class WpfAgentDialogService : IAgentDialogService
{
    private readonly IDialogService _dialogs;

    public WpfAgentDialogService(IDialogService dialogs) => _dialogs = dialogs;

    public void ShowError(object? owner, string message, string title) => _dialogs.ShowError(owner, message, title);

    public void ShowWarning(object? owner, string message, string title) => _dialogs.ShowWarning(owner, message, title);

    public void ShowInformation(object? owner, string message, string title) => _dialogs.ShowInformation(owner, message, title);

    public bool ShowConfirmation(object? owner, string message, string title) => _dialogs.ShowConfirmation(owner, message, title);

    public void CopyToClipboard(object? owner, string text) => Clipboard.SetText(text);
}

/// <summary>The agent's save-file dialog on the shared WPF one.</summary>
internal sealed class WpfAgentFileSaveDialogService : IAgentFileSaveDialogService
{
    private readonly IFileSaveDialogService _dialog;

    public WpfAgentFileSaveDialogService(IFileSaveDialogService dialog) => _dialog = dialog;

    public Task<string?> ShowSaveConnectionFileDialogAsync(object? owner, string suggestedFileName, CancellationToken cancellationToken = default)
        => _dialog.ShowSaveConnectionFileDialogAsync(owner ?? new object(), suggestedFileName, cancellationToken);
}
