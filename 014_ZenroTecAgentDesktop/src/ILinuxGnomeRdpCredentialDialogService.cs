/*
 * Declares a dialog service that prompts for GNOME RDP credentials over an owner Avalonia window
 * and confirms replacing them.
 */
using Avalonia.Controls;

namespace ZenroTec.Agent.Desktop;

public interface ILinuxGnomeRdpCredentialDialogService
{
    Task<LinuxGnomeRdpCredentialResult> PromptCredentialsAsync(
        Window owner,
        string prefilledUserName,
        CancellationToken cancellationToken = default);

    Task<bool> ConfirmCredentialReplacementAsync(
        Window owner,
        string? candidateUser = null,
        CancellationToken cancellationToken = default);
}
