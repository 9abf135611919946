/*
 * Shows the system Save File dialog for a connection file and returns the chosen path, or null
 * when the user cancels. The dialog runs modally and synchronously, so the returned task is
 * already complete. The token is checked only before the dialog opens.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ZenroTec.Wpf.Services;

public interface IFileSaveDialogService
{
    Task<string?> ShowSaveConnectionFileDialogAsync(object owner, string suggestedFileName, CancellationToken cancellationToken = default);
}

public sealed class WpfFileSaveDialogService : IFileSaveDialogService
{
    public Task<string?> ShowSaveConnectionFileDialogAsync(object owner, string suggestedFileName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var dialog = new SaveFileDialog
        {
            Filter = "Файл подключения ZenroTec (*.zenrotec)|*.zenrotec|Все файлы|*.*",
            DefaultExt = ".zenrotec",
            FileName = suggestedFileName
        };

        // When the owner is not a Window, the dialog opens without an owner.
        var result = owner is System.Windows.Window window
            ? dialog.ShowDialog(window)
            : dialog.ShowDialog();

        return Task.FromResult(result == true ? dialog.FileName : null);
    }
}
