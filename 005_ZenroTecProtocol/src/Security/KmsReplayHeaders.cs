/*
 * Names the HTTP headers that carry a KMS request nonce and timestamp.
 */
namespace ZenroTec.Protocol.Security;

public static class KmsReplayHeaders
{
    public const string NonceHeaderName = "X-ZenroTec-Kms-Nonce";

    public const string TimestampHeaderName = "X-ZenroTec-Kms-Timestamp";
}
