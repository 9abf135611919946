/*
 * Exception for tunnel connection failures that carries an optional machine-readable error code.
 */
namespace ZenroTec.Protocol;

public sealed class TunnelConnectionException : Exception
{
    public string? ErrorCode { get; }

    public TunnelConnectionException(string? errorCode, string message) : base(message)
    {
        // Blank or whitespace codes become null; all others are trimmed.
        ErrorCode = string.IsNullOrWhiteSpace(errorCode) ? null : errorCode.Trim();
    }

    public TunnelConnectionException(string? errorCode, string message, Exception innerException)
        : base(message, innerException)
    {
        ErrorCode = string.IsNullOrWhiteSpace(errorCode) ? null : errorCode.Trim();
    }
}
