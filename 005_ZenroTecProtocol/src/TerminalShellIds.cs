/*
 * Lowercase ids naming five terminal shells: cmd, PowerShell, bash, sh and zsh.
 */
namespace ZenroTec.Protocol;

public static class TerminalShellIds
{
    public const string Cmd = "cmd";
    public const string PowerShell = "powershell";
    public const string Bash = "bash";
    public const string Sh = "sh";
    public const string Zsh = "zsh";
}
