namespace ZenroTec.AuditLog;

/// <summary>Severity of an audit log line; <see cref="Info"/> and <see cref="Information"/> are the same level.</summary>
public enum ZenroTecAuditLogLevel
{
    Debug = 0,
    Info = 1,
    Information = Info,
    Warning = 2,
    Error = 3
}
