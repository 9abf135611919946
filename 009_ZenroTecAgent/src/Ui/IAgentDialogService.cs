namespace ZenroTec.Agent.Ui;

/// <summary>Message boxes and clipboard of the UI toolkit that hosts the view models; owner may be null.</summary>
public interface IAgentDialogService
{
    void ShowError(object? owner, string message, string title);

    void ShowWarning(object? owner, string message, string title);

    void ShowInformation(object? owner, string message, string title);

    /// <summary>True when the user agreed.</summary>
    bool ShowConfirmation(object? owner, string message, string title);

    void CopyToClipboard(object? owner, string text);
}
