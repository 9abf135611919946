/*
 * Starts a Windows Forms tray notifier. It either runs one tray instance or, when given a
 * command-line switch, stops the agent's Windows service and kills the other notifier processes.
 * In the normal path a named mutex controls startup. In the switch path, the other notifiers are
 * killed only after the service stop succeeds, and that result becomes the process exit code.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ZenroTec.Agent.Notifier;

internal static class Program
{
    private const string StopServiceAndExitArg = "--stop-service-and-exit";
    private const string AgentServiceName = "ZenroTec Agent Service";
    /// <summary>
    /// The static field keeps the owned mutex alive while the message loop runs; it is released
    /// only in the finally block.
    /// </summary>
    private static Mutex? _singleInstanceMutex;

    [STAThread]
    private static void Main(string[] args)
    {
        // The switch is matched ignoring case. This path returns before any mutex is created, so
        // it can run while a tray instance is active.
        if (args.Any(arg => string.Equals(arg, StopServiceAndExitArg, StringComparison.OrdinalIgnoreCase)))
        {
            Environment.ExitCode = StopAgentServiceForElevatedExit() ? 0 : 1;
            return;
        }

        // The mutex is created already owned. If it existed before, another instance in the same
        // session holds it, and this process exits without showing anything.
        _singleInstanceMutex = new Mutex(true, "Local\\ZenroTec.Agent.Notifier", out var createdNew);
        if (!createdNew)
        {
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            Application.Run(new AgentTrayApplicationContext());
        }
        finally
        {
            _singleInstanceMutex?.Dispose();
            _singleInstanceMutex = null;
        }
    }

    private static bool StopAgentServiceForElevatedExit()
    {
        if (!AgentServiceStopHelper.TryStop(AgentServiceName))
        {
            return false;
        }

        NotifierProcessTerminator.TerminateOtherInstances();
        return true;
    }
}

internal static class AgentServiceStopHelper
{
    public static bool TryStop(string serviceName)
    {
        try
        {
            using var service = new System.ServiceProcess.ServiceController(serviceName);
            service.Refresh();

            if (service.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
            {
                return true;
            }

            // Both waits throw when the 20 seconds run out; the catch below turns that, a missing
            // service or a refused request into false.
            var timeout = TimeSpan.FromSeconds(20);
            if (service.Status == System.ServiceProcess.ServiceControllerStatus.StopPending)
            {
                service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);
                service.Refresh();
                return service.Status == System.ServiceProcess.ServiceControllerStatus.Stopped;
            }

            if (!service.CanStop)
            {
                return false;
            }

            service.Stop();
            service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);
            service.Refresh();
            return service.Status == System.ServiceProcess.ServiceControllerStatus.Stopped;
        }
        catch
        {
            return false;
        }
    }
}

internal static class NotifierProcessTerminator
{
    internal const string ProcessName = "ZenroTec.Agent.Notifier";

    public static void TerminateOtherInstances()
    {
        var currentPid = Environment.ProcessId;
        Process[] processes;
        try
        {
            processes = Process.GetProcessesByName(ProcessName);
        }
        catch
        {
            return;
        }

        foreach (var process in processes)
        {
            using (process)
            {
                // The current process is skipped so it can still set its exit code.
                if (process.Id == currentPid || process.HasExited)
                {
                    continue;
                }

                TryKill(process);
            }
        }
    }

    private static void TryKill(Process process)
    {
        try
        {
            // Also kills child processes, then waits up to 3 seconds without checking whether the
            // wait succeeded.
            process.Kill(entireProcessTree: true);
            process.WaitForExit(3000);
        }
        catch
        {
            // Процесс мог уже завершиться.
        }
    }
}
