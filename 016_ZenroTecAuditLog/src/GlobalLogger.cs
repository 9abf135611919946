using System.Runtime.CompilerServices;
using System.Text;

namespace ZenroTec.AuditLog;

/// <summary>
/// Process-wide file logger that needs no DI. Lines go to <c>logs/&lt;LOG_SERVICE_NAME&gt;-yyyyMMdd.log</c>
/// under the program's folder; the service name is what the process set in <c>LOG_SERVICE_NAME</c>.
/// </summary>
public sealed class GlobalLogger
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public static GlobalLogger Instance { get; } = new();

    /// <summary>Lines below this level are dropped.</summary>
    public static ZenroTecAuditLogLevel MinimumLevel { get; set; } = ZenroTecAuditLogLevel.Info;

    public static bool IsLevelEnabled(ZenroTecAuditLogLevel level) => level >= MinimumLevel;

    public static string LogDirectory => Path.Combine(AppContext.BaseDirectory, "logs");

    public static string ServiceName
    {
        get
        {
            var name = Environment.GetEnvironmentVariable("LOG_SERVICE_NAME");
            return string.IsNullOrWhiteSpace(name) ? "ZenroTec" : name.Trim();
        }
    }

    public async Task LogAsync(
        string message,
        ZenroTecAuditLogLevel level = ZenroTecAuditLogLevel.Info,
        [CallerMemberName] string memberName = "",
        string? relayCorrelationId = null)
    {
        if (!IsLevelEnabled(level))
            return;

        var now = DateTimeOffset.UtcNow;
        var line = new StringBuilder()
            .Append(now.ToString("O")).Append(" [").Append(level.ToString().ToUpperInvariant()).Append("] ")
            .Append(memberName);
        if (!string.IsNullOrWhiteSpace(relayCorrelationId))
            line.Append(" {").Append(relayCorrelationId).Append('}');
        line.Append(": ").Append(message).AppendLine();

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(LogDirectory);
            var path = Path.Combine(LogDirectory, $"{ServiceName}-{now:yyyyMMdd}.log");
            await File.AppendAllTextAsync(path, line.ToString()).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // A log line that can't be written never breaks the caller.
        }
        catch (UnauthorizedAccessException)
        {
        }
        finally
        {
            _gate.Release();
        }
    }
}
