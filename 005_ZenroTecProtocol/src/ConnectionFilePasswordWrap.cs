/*
 * Request and response bodies for the portal endpoints that wrap and unwrap a data-encryption key
 * for connection files. A wrap request carries the raw key and a salt and gets back the wrapped
 * key with its nonce, tag, salt, iteration count and key-encryption-key version. An unwrap request
 * sends those same fields back to recover the key. Both requests also carry the agent id, proof,
 * viewer token, portal user and file reference.
 */
namespace ZenroTec.Protocol;

/// <summary>
/// Server-side portal wrap request/response (<c>POST/GET /api/internal/connection-files/wrap-dek</c>).
/// </summary>
public sealed class ConnectionFileWrapDekRequest
{
    public string DekBase64 { get; set; }
    public string WrapSaltBase64 { get; set; }
    /// <summary>Defaults to <c>100000</c> when omitted.</summary>
    public int Iterations { get; set; } = 100_000;
    public bool HasUserPassword { get; set; }
    /// <summary>Used when <see cref="HasUserPassword"/> is <c>true</c>.</summary>
    public string PasswordComponentBase64 { get; set; }
    public string AgentId { get; set; }
    public string Proof { get; set; }
    public string TargetAgentId { get; set; }
    public string ViewerToken { get; set; }
    public long? PortalUserId { get; set; }
    public string FileRef { get; set; }
}

public sealed class ConnectionFileWrapDekResponse
{
    public bool Ok { get; set; }
    public string ErrorCode { get; set; }
    public string Message { get; set; }
    public string WrappedDekBase64 { get; set; }
    public string WrapNonceBase64 { get; set; }
    public string WrapTagBase64 { get; set; }
    public string WrapSaltBase64 { get; set; }
    /// <summary>
    /// These echoed values correspond to the Iterations and KekVersion fields of the unwrap
    /// request.
    /// </summary>
    public int Iterations { get; set; }
    public int KekVersion { get; set; }
}

/// <summary>
/// Portal unwrap request/response (<c>POST/GET /api/internal/connection-files/unwrap-dek</c>).
/// </summary>
public sealed class ConnectionFileUnwrapDekRequest
{
    /// <summary>
    /// Defaults to 1 when omitted; it pairs with the KekVersion returned by the wrap response.
    /// </summary>
    public int KekVersion { get; set; } = 1;
    public string WrapSaltBase64 { get; set; }
    public string WrapNonceBase64 { get; set; }
    public string WrappedDekBase64 { get; set; }
    public string WrapTagBase64 { get; set; }
    /// <summary>Defaults to <c>100000</c> when omitted.</summary>
    public int Iterations { get; set; } = 100_000;
    public bool HasUserPassword { get; set; }
    /// <summary>
    /// As on the wrap request, this component is paired with HasUserPassword.
    /// </summary>
    public string PasswordComponentBase64 { get; set; }
    public string AgentId { get; set; }
    public string Proof { get; set; }
    public string TargetAgentId { get; set; }
    public string ViewerToken { get; set; }
    public long? PortalUserId { get; set; }
    public string FileRef { get; set; }
}

public sealed class ConnectionFileUnwrapDekResponse
{
    public bool Ok { get; set; }
    public string ErrorCode { get; set; }
    public string Message { get; set; }
    /// <summary>
    /// Ok flags success, and ErrorCode and Message carry the failure details.
    /// </summary>
    public string DekBase64 { get; set; }
}
