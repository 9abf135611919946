/*
 * Names the task-manager commands for listing processes, killing a process and release.
 */
namespace ZenroTec.Protocol;

public static class RemoteTaskCommandNames
{
    public const string ListProcesses = "list_processes";
    public const string KillProcess = "kill_process";
    public const string Release = "release";
}
