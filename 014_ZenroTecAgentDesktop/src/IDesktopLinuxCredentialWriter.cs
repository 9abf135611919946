/*
 * Declares an asynchronous writer that saves a GNOME RDP credential secret and a separate refresh
 * call that reports success.
 */
namespace ZenroTec.Agent.Desktop;

internal interface ILinuxGnomeRdpCredentialWriter
{
    Task<LinuxGnomeRdpCredentialWriteResult> WriteAsync(
        LinuxGnomeRdpCredentialSecret secret,
        CancellationToken cancellationToken);

    Task<bool> RefreshAsync(CancellationToken cancellationToken);
}

internal enum LinuxGnomeRdpCredentialWriteResult
{
    Failed,
    /// <summary>
    /// The only success value, and its name says a refresh call must follow the save.
    /// </summary>
    SavedRefreshRequired
}
