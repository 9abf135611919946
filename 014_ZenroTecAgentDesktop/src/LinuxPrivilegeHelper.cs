using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZenroTec.Agent.Desktop;

/// <summary>
/// Root checks and the elevated jobs of the desktop app: opening the admin window as root and
/// starting/stopping the agent service. A non-root user is elevated through sudo; the password is
/// asked by <see cref="PasswordPrompt"/> (the app's own dialog) and handed to sudo on stdin.
/// </summary>
internal sealed partial class LinuxPrivilegeHelper
{
    private const string ServiceUnitName = "zenrotec-agent";
    private const string SudoPath = "/usr/bin/sudo";
    private const string SystemctlPath = "/usr/bin/systemctl";

    /// <summary>
    /// Session variables the elevated admin window needs to reach the same display and to find
    /// the same single-instance socket as this process.
    /// </summary>
    private static readonly string[] PreservedEnvironment =
    [
        "DISPLAY", "XAUTHORITY", "WAYLAND_DISPLAY", "XDG_RUNTIME_DIR", "XDG_SESSION_ID",
        "XDG_SESSION_TYPE", "DBUS_SESSION_BUS_ADDRESS", "ZENROTEC_SESSION_ID"
    ];

    /// <summary>Asks the user for the sudo password; null means the user cancelled.</summary>
    public static Func<string, string?>? PasswordPrompt { get; set; }

    public static uint EffectiveUserId => OperatingSystem.IsLinux() ? geteuid() : 0;

    public static bool IsRunningAsRoot() => OperatingSystem.IsLinux() && geteuid() == 0;

    /// <summary>
    /// Starts a second copy of this program as root in admin-window mode. Started means the
    /// elevated process is running (sudo accepted the password).
    /// </summary>
    public async Task<(LinuxPrivilegeRequestResult Result, string? Error)> OpenAdminWindowAsync(
        bool openSettings = false,
        CancellationToken cancellationToken = default)
    {
        var executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable))
        {
            return (LinuxPrivilegeRequestResult.Failed, "Не удалось определить путь к ZenroTec Agent.");
        }

        var arguments = new List<string>();
        // Run through the dotnet host, the program's own dll comes first.
        if (Path.GetFileNameWithoutExtension(executable) == "dotnet" && Environment.GetCommandLineArgs() is [var entry, ..])
        {
            arguments.Add(entry);
        }

        if (openSettings)
        {
            arguments.Add("--open-settings");
        }

        // The admin window stays open for a long time, so a sudo still running after the grace
        // period has accepted the password.
        return await RunElevatedAsync(executable, arguments, waitForExit: false, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>systemctl start|stop|restart of the agent service, elevated when needed.</summary>
    public async Task<(LinuxPrivilegeRequestResult Result, string? Error)> RequestServiceActionAsync(
        string action,
        CancellationToken cancellationToken = default)
    {
        string[] arguments = ["--no-ask-password", action, ServiceUnitName];
        if (IsRunningAsRoot())
        {
            return await RunAsync(SystemctlPath, arguments, password: null, waitForExit: true, cancellationToken).ConfigureAwait(true);
        }

        return await RunElevatedAsync(SystemctlPath, arguments, waitForExit: true, cancellationToken).ConfigureAwait(true);
    }

    private static async Task<(LinuxPrivilegeRequestResult, string?)> RunElevatedAsync(
        string executable,
        IReadOnlyList<string> arguments,
        bool waitForExit,
        CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsLinux())
        {
            return (LinuxPrivilegeRequestResult.Failed, "Повышение прав поддерживается только в Linux.");
        }

        if (IsRunningAsRoot())
        {
            return await RunAsync(executable, arguments, password: null, waitForExit, cancellationToken).ConfigureAwait(true);
        }

        if (!File.Exists(SudoPath))
        {
            return (LinuxPrivilegeRequestResult.Failed, "Не найден sudo: откройте ZenroTec Agent от имени администратора.");
        }

        var password = PasswordPrompt?.Invoke("Для этого действия нужны права администратора. Введите пароль пользователя " + Environment.UserName + ".");
        if (password is null)
        {
            return (LinuxPrivilegeRequestResult.Cancelled, null);
        }

        var sudoArguments = new List<string> { "-S", "-p", "", "--preserve-env=" + string.Join(',', PreservedEnvironment), "--", executable };
        sudoArguments.AddRange(arguments);
        return await RunAsync(SudoPath, sudoArguments, password, waitForExit, cancellationToken).ConfigureAwait(true);
    }

    private static async Task<(LinuxPrivilegeRequestResult, string?)> RunAsync(
        string executable,
        IReadOnlyList<string> arguments,
        string? password,
        bool waitForExit,
        CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = waitForExit
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        Process process;
        try
        {
            process = Process.Start(startInfo) ?? throw new InvalidOperationException();
        }
        catch (Exception ex)
        {
            return (LinuxPrivilegeRequestResult.Failed, "Не удалось запустить " + Path.GetFileName(executable) + ": " + ex.Message);
        }

        // Not disposed while the elevated program goes on running: closing its redirected stderr
        // would break the program's later writes.
        {
            var stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
            if (password is not null)
            {
                await process.StandardInput.WriteLineAsync(password).ConfigureAwait(true);
            }

            process.StandardInput.Close();
            if (!waitForExit)
            {
                // sudo refuses a wrong password within a few seconds; a process still running then
                // has started.
                using var grace = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                grace.CancelAfter(TimeSpan.FromSeconds(5));
                try
                {
                    await process.WaitForExitAsync(grace.Token).ConfigureAwait(true);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    return (LinuxPrivilegeRequestResult.Started, null);
                }
            }
            else
            {
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(true);
            }

            using var exited = process;
            if (process.ExitCode == 0)
            {
                return (LinuxPrivilegeRequestResult.Started, null);
            }

            var error = (await stderr.ConfigureAwait(true)).Trim();
            return (LinuxPrivilegeRequestResult.Failed, string.IsNullOrWhiteSpace(error)
                ? "Команда завершилась с кодом " + process.ExitCode + "."
                : error);
        }
    }

    [LibraryImport("libc")]
    private static partial uint geteuid();
}
