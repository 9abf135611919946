/*
 * Builds RDP readiness reports as lists of Critical, Warning and Info issues. Machine checks come
 * first: on Windows they read whether remote desktop accepts connections and probe the RDP port on
 * loopback, and on Linux they ask LinuxPlatformServices whether the configured endpoint is
 * enabled. User checks follow. The Windows path resolves the account SID, then checks whether the
 * account is disabled and whether it has remote desktop rights. The Linux path only looks up a
 * local /etc/passwd entry and its shell. Each user check stops at its first critical finding and
 * returns the issues gathered so far.
 */
using System.Net.Sockets;
using System.Security.Principal;

namespace ZenroTec.Agent;

/// <summary>
/// Упрощённая проверка готовности машины к RDP перед привязыванием подключения.
/// Работает на Windows и Linux; на остальных ОС возвращает Info о недоступности.
/// </summary>
internal static class AgentRdpReadinessChecker
{
    /// <summary>
    /// Checks the machine alone, with no user. On operating systems other than Windows and Linux
    /// the report is built without setting any issues, unlike Evaluate.
    /// </summary>
    internal static AgentRdpReadinessReport EvaluateMachine(
        AgentOptions? options = null)
    {
        if (OperatingSystem.IsWindows())
        {
            return new AgentRdpReadinessReport {
                Issues = EvaluateWindowsMachine(),
            };
        }

        if (OperatingSystem.IsLinux())
        {
            return new AgentRdpReadinessReport {
                Issues = EvaluateLinuxMachine(options ?? new AgentOptions()),
            };
        }

        return new AgentRdpReadinessReport();
    }

    internal static AgentRdpReadinessReport Evaluate(
        string rdpUserName,
        AgentOptions? options = null)
    {
        if (OperatingSystem.IsWindows())
            return EvaluateWindows(rdpUserName);
        if (OperatingSystem.IsLinux())
        {
            return EvaluateLinux(
                rdpUserName,
                options ?? new AgentOptions());
        }

        return new AgentRdpReadinessReport {
            Issues = new[] {
                new AgentRdpReadinessIssue(
                    AgentRdpReadinessLevel.Info,
                    "Проверка готовности RDP доступна только на Windows и Linux."),
            },
        };
    }

    private static AgentRdpReadinessReport EvaluateWindows(string rdpUserName)
    {
        var issues = new List<AgentRdpReadinessIssue>();
        // Machine issues are added first so the empty-user branch below can look at their levels.
        AppendMachineIssues(issues, EvaluateWindowsMachine());

        var trimmed = (rdpUserName ?? "").Trim();
        if (trimmed.Length == 0)
        {
            // The hint about credentials is added only when the machine has no critical problem,
            // because otherwise the connection would fail anyway.
            if (issues.All(x => x.Level != AgentRdpReadinessLevel.Critical))
            {
                issues.Add(new AgentRdpReadinessIssue(
                    AgentRdpReadinessLevel.Info,
                    "Пользователь RDP не указан — Viewer запросит учётные данные при подключении."));
            }

            return new AgentRdpReadinessReport { Issues = issues };
        }

        // When the name cannot be parsed, a warning is added and no user checks run.
        if (!AgentRdpUserNameParser.TryParse(trimmed, out var parsed))
        {
            issues.Add(new AgentRdpReadinessIssue(
                AgentRdpReadinessLevel.Warning,
                "Не удалось разобрать имя пользователя RDP."));
            return new AgentRdpReadinessReport { Issues = issues };
        }

        // User checks run only after machine issues have been collected; they are appended after
        // them, even when the machine already has critical issues.
        AppendUserIssues(issues, EvaluateWindowsUser(parsed));

        return new AgentRdpReadinessReport {
            Issues = issues,
        };
    }

    private static AgentRdpReadinessReport EvaluateLinux(
        string rdpUserName,
        AgentOptions options)
    {
        var issues = new List<AgentRdpReadinessIssue>();
        AppendMachineIssues(issues, EvaluateLinuxMachine(options));
        // This note is added before any user handling, so every Linux report from Evaluate
        // contains it.
        issues.Add(new AgentRdpReadinessIssue(
            AgentRdpReadinessLevel.Info,
            "Проверка /etc/passwd относится только к локальной учётной записи "
            + "Linux. Учётные данные и права входа на RDP endpoint "
            + "(включая GNOME Remote Desktop) не проверяются."));

        var trimmed = (rdpUserName ?? "").Trim();
        if (trimmed.Length == 0)
        {
            if (issues.All(x => x.Level != AgentRdpReadinessLevel.Critical))
            {
                issues.Add(new AgentRdpReadinessIssue(
                    AgentRdpReadinessLevel.Info,
                    "Пользователь RDP не указан — Viewer запросит учётные данные при подключении."));
            }

            return new AgentRdpReadinessReport { Issues = issues };
        }

        if (!AgentRdpUserNameParser.TryParse(trimmed, out var parsed))
        {
            issues.Add(new AgentRdpReadinessIssue(
                AgentRdpReadinessLevel.Warning,
                "Не удалось разобрать имя пользователя RDP."));
            return new AgentRdpReadinessReport { Issues = issues };
        }

        // Domain-qualified names are not checked on Linux at all; the report gets only an Info
        // issue for them.
        if (parsed.HasDomain)
        {
            issues.Add(new AgentRdpReadinessIssue(
                AgentRdpReadinessLevel.Info,
                "Указан доменный пользователь «"
                + parsed.DisplayName
                + "». На Linux агент проверяет только локальные учётные записи."));
            return new AgentRdpReadinessReport { Issues = issues };
        }

        AppendUserIssues(issues, EvaluateLinuxUser(parsed.UserName));

        return new AgentRdpReadinessReport { Issues = issues };
    }

    /// <summary>
    /// Appends the machine issues in their original order.
    /// </summary>
    private static void AppendMachineIssues(
        List<AgentRdpReadinessIssue> issues,
        IReadOnlyList<AgentRdpReadinessIssue> machineIssues)
    {
        foreach (var issue in machineIssues)
            issues.Add(issue);
    }

    /// <summary>
    /// Appends the user issues after the issues already gathered, keeping their order.
    /// </summary>
    private static void AppendUserIssues(
        List<AgentRdpReadinessIssue> issues,
        IReadOnlyList<AgentRdpReadinessIssue> userIssues)
    {
        foreach (var issue in userIssues)
            issues.Add(issue);
    }

    private static IReadOnlyList<AgentRdpReadinessIssue> EvaluateWindowsMachine()
    {
        var issues = new List<AgentRdpReadinessIssue>();
        var rdpEnabled = WindowsRemoteDesktopEnabledReader.TryGetRemoteDesktopAcceptConnectionsEnabled();
        // The port is resolved even when remote desktop turns out to be disabled; it is used only
        // for the probe and its message.
        var port = WindowsRdpPortResolver.GetPortOrDefault();

        // The tri-state value maps as follows: false gives a Critical issue, null gives a Warning,
        // and true adds nothing.
        if (rdpEnabled == false)
        {
            issues.Add(new AgentRdpReadinessIssue(
                AgentRdpReadinessLevel.Critical,
                "Удалённый рабочий стол на этом компьютере выключен. "
                + "Включите его в «Параметры → Система → Удалённый рабочий стол»."));
        }
        else if (rdpEnabled == null)
        {
            issues.Add(new AgentRdpReadinessIssue(
                AgentRdpReadinessLevel.Warning,
                "Не удалось проверить, включён ли удалённый рабочий стол на этом компьютере."));
        }

        // The probe is skipped when remote desktop is known to be off, which avoids a second
        // critical issue for the same cause. An unknown state is still probed, so null with a
        // closed port gives both a Warning and a Critical issue.
        if (rdpEnabled != false && !IsLocalPortOpen("127.0.0.1", port))
        {
            issues.Add(new AgentRdpReadinessIssue(
                AgentRdpReadinessLevel.Critical,
                $"Служба RDP не отвечает на порту {port}. "
                + "Проверьте, что служба «Удалённый рабочий стол» запущена и брандмауэр разрешает подключения."));
        }

        return issues;
    }

    internal static IReadOnlyList<AgentRdpReadinessIssue> EvaluateLinuxMachine(
        AgentOptions options)
    {
        var issues = new List<AgentRdpReadinessIssue>();
        var rdpHost = string.IsNullOrWhiteSpace(options.RdpHost)
            ? "127.0.0.1"
            : options.RdpHost.Trim();
        // A port outside 1 to 65535 falls back to 3389, for example 0 or 70000 gives 3389.
        var rdpPort = options.RdpPort > 0 && options.RdpPort < 65536
            ? options.RdpPort
            : 3389;
        // The host and port above are used only in the message; whether the endpoint is up is
        // decided by GetRemoteDesktopEnabled, and a null result adds no issue.
        var rdpEnabled = LinuxPlatformServices.Instance.GetRemoteDesktopEnabled(
            options);

        if (rdpEnabled == false)
        {
            issues.Add(new AgentRdpReadinessIssue(
                AgentRdpReadinessLevel.Critical,
                $"RDP endpoint не отвечает на {rdpHost}:{rdpPort}. "
                + "Проверьте настроенный RDP сервер и адрес endpoint."));
        }

        return issues;
    }

    private static IReadOnlyList<AgentRdpReadinessIssue> EvaluateWindowsUser(
        AgentRdpUserNameParser.ParsedRdpUser parsed)
    {
        var issues = new List<AgentRdpReadinessIssue>();
        var machine = Environment.MachineName;
        // An account counts as a domain account only when it names a domain other than this
        // machine; this flag only changes the wording of the success message.
        var isDomainAccount = parsed.HasDomain && !parsed.IsLocalAccountForMachine(machine);

        if (!TryResolveUserSid(parsed, out var userSid, out var error))
        {
            issues.Add(new AgentRdpReadinessIssue(
                AgentRdpReadinessLevel.Critical,
                error ?? $"Пользователь «{parsed.DisplayName}» не найден на этом компьютере."));
            return issues;
        }

        // This check fires only when the disabled state could be read and is true; if it cannot be
        // read, the checks continue.
        if (AgentWindowsRdpUserAccess.TryIsAccountDisabled(parsed, out var disabled) && disabled)
        {
            issues.Add(new AgentRdpReadinessIssue(
                AgentRdpReadinessLevel.Critical,
                $"Учётная запись «{parsed.DisplayName}» отключена."));
            return issues;
        }

        // userSid is non-null here because TryResolveUserSid returned true only for Success with a
        // SID.
        if (!AgentWindowsRdpUserAccess.IsUserAllowedRemoteDesktop(userSid!))
        {
            var membershipIssue = AgentRdpMembershipEvaluator.BuildMissingLocalGroupIssue(
                parsed,
                machine);
            // When the builder returns null, no issue is added for this user, and the success Info
            // below is still skipped.
            if (membershipIssue is not null)
                issues.Add(membershipIssue);

            return issues;
        }

        issues.Add(new AgentRdpReadinessIssue(
            AgentRdpReadinessLevel.Info,
            isDomainAccount
                ? $"Доменный пользователь «{parsed.DisplayName}» найден и может подключаться по RDP на этом компьютере."
                : $"Пользователь «{parsed.DisplayName}» найден и может подключаться по RDP на этом компьютере."));

        return issues;
    }

    private static IReadOnlyList<AgentRdpReadinessIssue> EvaluateLinuxUser(string userName)
    {
        var issues = new List<AgentRdpReadinessIssue>();

        if (!TryReadLinuxPasswdEntry(userName, out var entry))
        {
            issues.Add(new AgentRdpReadinessIssue(
                AgentRdpReadinessLevel.Critical,
                $"Локальная учётная запись Linux «{userName}» не найдена в "
                + "/etc/passwd. Это не проверка учётных данных RDP."));
            return issues;
        }

        if (IsLinuxLoginDisabled(entry))
        {
            issues.Add(new AgentRdpReadinessIssue(
                AgentRdpReadinessLevel.Critical,
                $"Локальная учётная запись Linux «{userName}» не предназначена "
                + "для интерактивного входа. Это не проверка учётных данных RDP."));
            return issues;
        }

        issues.Add(new AgentRdpReadinessIssue(
            AgentRdpReadinessLevel.Info,
            $"Локальная учётная запись Linux «{userName}» найдена в "
            + "/etc/passwd. Учётные данные и права входа по RDP не проверены."));

        return issues;
    }

    private static bool TryResolveUserSid(
        AgentRdpUserNameParser.ParsedRdpUser parsed,
        out SecurityIdentifier? userSid,
        out string? error)
    {
        userSid = null;
        error = null;

        var status = AgentWindowsRdpUserAccess.TryResolveAccountSid(parsed, out userSid);
        if (status == AccountSidResolveStatus.Success && userSid != null)
        {
            return true;
        }

        // NotFound for a name whose domain is not this machine gives the domain-controller
        // message, and NotFound otherwise gives the local message. Any other status, including
        // Success without a SID, gives the generic retry message.
        error = status switch {
            AccountSidResolveStatus.NotFound when parsed.HasDomain
                && !parsed.IsLocalAccountForMachine(Environment.MachineName) =>
                $"Доменный пользователь «{parsed.DisplayName}» не найден. "
                + "Проверьте имя и доступность контроллера домена.",
            AccountSidResolveStatus.NotFound =>
                $"Пользователь «{parsed.DisplayName}» не найден на этом компьютере.",
            _ =>
                $"Не удалось проверить пользователя «{parsed.DisplayName}». "
                + "Повторите попытку или проверьте доступность контроллера домена.",
        };

        return false;
    }

    private static bool IsLocalPortOpen(string host, int port)
    {
        try
        {
            using var client = new TcpClient();
            // Waits at most two seconds. A timeout, a refused connection or any exception counts
            // as closed.
            return client.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(2))
                && client.Connected;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryReadLinuxPasswdEntry(
        string userName,
        out LinuxPasswdEntry entry)
    {
        entry = default;
        try
        {
            const string path = "/etc/passwd";
            // A missing file makes the user count as not found, which the caller reports as
            // Critical.
            if (!File.Exists(path))
                return false;

            foreach (var line in File.ReadLines(path))
            {
                // Blank lines and lines starting with '#' are skipped.
                if (line.Length == 0 || line[0] == '#')
                    continue;

                var parts = line.Split(':');
                // Lines with fewer than seven colon-separated fields are skipped; the home
                // directory is field 5 and the shell is field 6.
                if (parts.Length < 7)
                    continue;

                // Matching is case-sensitive, and the first matching line wins.
                if (!parts[0].Equals(userName, StringComparison.Ordinal))
                    continue;

                entry = new LinuxPasswdEntry(
                    UserName: parts[0],
                    HomeDirectory: parts[5],
                    Shell: parts[6]);
                return true;
            }
        }
        catch
        {
            // ignore
        }

        // Read errors caught above end here too, so they are reported the same way as a user that
        // is not found.
        return false;
    }

    private static bool IsLinuxLoginDisabled(LinuxPasswdEntry entry)
    {
        var shell = entry.Shell.Trim();
        // An empty shell or one of the four listed nologin or false shells counts as
        // non-interactive. Any other shell, such as /bin/bash, is accepted without checking that
        // it exists.
        return shell.Length == 0
            || shell.Equals("/usr/sbin/nologin", StringComparison.Ordinal)
            || shell.Equals("/sbin/nologin", StringComparison.Ordinal)
            || shell.Equals("/bin/false", StringComparison.Ordinal)
            || shell.Equals("/usr/bin/false", StringComparison.Ordinal);
    }

    private readonly record struct LinuxPasswdEntry(
        string UserName,
        string HomeDirectory,
        string Shell);
}
