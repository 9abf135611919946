using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ZenroTec.Agent.Ui;

namespace ZenroTec.Agent.Desktop;

/// <summary>Save-file picker of the window that owns the create-connection view model.</summary>
internal sealed class AvaloniaFileSaveDialogService : IAgentFileSaveDialogService
{
    public async Task<string?> ShowSaveConnectionFileDialogAsync(object? owner, string suggestedFileName, CancellationToken cancellationToken = default)
    {
        if (owner is not Visual visual || TopLevel.GetTopLevel(visual) is not { } topLevel)
        {
            return null;
        }

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = suggestedFileName,
            ShowOverwritePrompt = true
        }).ConfigureAwait(true);
        return file?.TryGetLocalPath();
    }
}
