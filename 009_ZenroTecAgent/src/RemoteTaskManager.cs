using System.Diagnostics;
using ZenroTec.Protocol;

namespace ZenroTec.Agent;

/// <summary>
/// The task manager of a capture session, run by the agent itself: the process list with CPU load
/// measured since the previous listing of the same session, and killing a process (or its tree).
/// </summary>
internal sealed class RemoteTaskManager
{
    private Dictionary<int, TimeSpan> _previousCpu = new();
    private long _previousTimestamp;

    public RemoteTaskCommandResultPayload Execute(RemoteTaskCommandPayload command)
    {
        switch (command.Command?.Trim().ToLowerInvariant())
        {
            case RemoteTaskCommandNames.ListProcesses:
                return ListProcesses();
            case RemoteTaskCommandNames.KillProcess:
                return Kill(command.ProcessId, command.KillTree);
            case RemoteTaskCommandNames.Release:
                _previousCpu = new Dictionary<int, TimeSpan>();
                _previousTimestamp = 0;
                return new RemoteTaskCommandResultPayload { Ok = true };
            default:
                return new RemoteTaskCommandResultPayload { Ok = false, Message = "unknown_task_command" };
        }
    }

    private RemoteTaskCommandResultPayload ListProcesses()
    {
        var now = Stopwatch.GetTimestamp();
        var elapsed = _previousTimestamp == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(_previousTimestamp, now);
        var cpuNow = new Dictionary<int, TimeSpan>();
        var users = OperatingSystem.IsLinux() ? ReadLinuxUserNames() : null;
        var entries = new List<RemoteProcessEntryPayload>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    var entry = new RemoteProcessEntryPayload
                    {
                        ProcessId = process.Id,
                        Name = process.ProcessName,
                        WorkingSetBytes = process.WorkingSet64,
                        SessionId = OperatingSystem.IsWindows() ? process.SessionId : 0,
                        Responding = !OperatingSystem.IsWindows() || process.Responding,
                        UserName = users is null ? "" : ReadLinuxProcessUser(process.Id, users)
                    };
                    try { entry.StartTimeUtc = process.StartTime.ToUniversalTime(); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
                    try { entry.FileName = process.MainModule?.FileName ?? ""; } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
                    try
                    {
                        var cpu = process.TotalProcessorTime;
                        cpuNow[process.Id] = cpu;
                        if (elapsed > TimeSpan.Zero && _previousCpu.TryGetValue(process.Id, out var before))
                            entry.CpuPercent = Math.Round(Math.Max(0, (cpu - before).TotalMilliseconds) * 100 / (elapsed.TotalMilliseconds * Environment.ProcessorCount), 1);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
                    {
                    }

                    entries.Add(entry);
                }
                catch (InvalidOperationException)
                {
                    // The process ended while it was being read.
                }
            }
        }

        _previousCpu = cpuNow;
        _previousTimestamp = now;
        var (used, total) = ReadMemory();
        return new RemoteTaskCommandResultPayload
        {
            Ok = true,
            Processes = entries.ToArray(),
            Stats = new RemoteSystemStatsPayload
            {
                CpuPercent = Math.Min(100, Math.Round(entries.Sum(e => e.CpuPercent), 1)),
                MemoryUsedBytes = used,
                MemoryTotalBytes = total,
                ProcessCount = entries.Count
            }
        };
    }

    private static RemoteTaskCommandResultPayload Kill(int processId, bool killTree)
    {
        if (processId <= 0 || processId == Environment.ProcessId)
            return new RemoteTaskCommandResultPayload { Ok = false, Message = "invalid_process_id" };
        try
        {
            using var process = Process.GetProcessById(processId);
            process.Kill(killTree);
            return new RemoteTaskCommandResultPayload { Ok = true };
        }
        catch (ArgumentException)
        {
            return new RemoteTaskCommandResultPayload { Ok = false, Message = "process_not_found" };
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return new RemoteTaskCommandResultPayload { Ok = false, Message = ex.Message };
        }
    }

    private static (long Used, long Total) ReadMemory()
    {
        if (OperatingSystem.IsLinux())
        {
            long total = 0, available = 0;
            foreach (var line in File.ReadLines("/proc/meminfo"))
            {
                if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
                    total = ParseKiloBytes(line);
                else if (line.StartsWith("MemAvailable:", StringComparison.Ordinal))
                    available = ParseKiloBytes(line);
            }

            return (total - available, total);
        }

        var info = GC.GetGCMemoryInfo();
        return (info.MemoryLoadBytes, PhysicalMemory.TryGetTotalPhysicalMemoryBytes() ?? info.TotalAvailableMemoryBytes);
    }

    private static long ParseKiloBytes(string line)
        => long.TryParse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1], out var kb) ? kb * 1024 : 0;

    private static Dictionary<string, string> ReadLinuxUserNames()
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in File.ReadLines("/etc/passwd"))
        {
            var fields = line.Split(':');
            if (fields.Length > 2)
                names.TryAdd(fields[2], fields[0]);
        }

        return names;
    }

    private static string ReadLinuxProcessUser(int processId, Dictionary<string, string> users)
    {
        try
        {
            var uidLine = File.ReadLines($"/proc/{processId}/status").FirstOrDefault(l => l.StartsWith("Uid:", StringComparison.Ordinal));
            var uid = uidLine?.Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1);
            return uid is not null && users.TryGetValue(uid, out var name) ? name : uid ?? "";
        }
        catch (IOException)
        {
            return "";
        }
    }
}
