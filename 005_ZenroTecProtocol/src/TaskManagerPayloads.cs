/*
 * JSON shapes for a remote task-manager view: one entry per process and one summary for the whole
 * host. The camelCase property names are fixed by attributes, so renaming a C# property does not
 * change the wire format.
 */
using System.Text.Json.Serialization;

namespace ZenroTec.Protocol;

/// <summary>
/// One running process as seen by the capture Agent's Task Manager pane.
/// </summary>
public sealed class RemoteProcessEntryPayload
{
    [JsonPropertyName("processId")]
    public int ProcessId { get; set; }

    [JsonPropertyName("sessionId")]
    public int SessionId { get; set; }

    [JsonPropertyName("cpuPercent")]
    public double CpuPercent { get; set; }

    [JsonPropertyName("workingSetBytes")]
    public long WorkingSetBytes { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("userName")]
    public string UserName { get; set; } = "";

    /// <summary>
    /// Defaults to true, so a process entry that lacks this field reads as responding.
    /// </summary>
    [JsonPropertyName("responding")]
    public bool Responding { get; set; } = true;

    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = "";

    /// <summary>
    /// This value is nullable, so an entry can leave the start time absent.
    /// </summary>
    [JsonPropertyName("startTimeUtc")]
    public DateTimeOffset? StartTimeUtc { get; set; }
}

/// <summary>
/// Rolled-up host utilisation; memory numbers are bytes.
/// </summary>
public sealed class RemoteSystemStatsPayload
{
    [JsonPropertyName("cpuPercent")]
    public double CpuPercent { get; set; }

    [JsonPropertyName("memoryUsedBytes")]
    public long MemoryUsedBytes { get; set; }

    [JsonPropertyName("memoryTotalBytes")]
    public long MemoryTotalBytes { get; set; }

    [JsonPropertyName("processCount")]
    public int ProcessCount { get; set; }
}
