namespace ZenroTec.Protocol.Capture;

/// <summary>Normalizes clipboard text for equality checks (avoids CRLF/echo loops).</summary>
public static class ClipboardTextNormalizer
{
    /// <summary>
    /// CRLF is replaced first so it becomes one LF, then lone CR; "a\r\nb\rc" becomes "a\nb\nc".
    /// </summary>
    public static string Normalize(string? text) =>
        (text ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
}
