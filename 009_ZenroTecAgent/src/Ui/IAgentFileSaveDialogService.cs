/*
 * Declares an asynchronous contract for a save dialog that may return no file name.
 */
namespace ZenroTec.Agent.Ui;

public interface IAgentFileSaveDialogService
{
    Task<string?> ShowSaveConnectionFileDialogAsync(object? owner, string suggestedFileName, CancellationToken cancellationToken = default);
}
