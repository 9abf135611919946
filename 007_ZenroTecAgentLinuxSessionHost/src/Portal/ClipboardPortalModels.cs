/*
 * Records for clipboard portal errors and content, where content can become a text clipboard
 * manifest.
 */
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Agent.Linux.SessionHost.Portal;

internal sealed record ClipboardPortalError(string Code, string Message);
internal sealed record ClipboardPortalContent(string MimeType, byte[] Bytes)
{
    /// <summary>
    /// Only this exact MIME string converts; any other type, even differently spelled text, throws
    /// NotSupportedException.
    /// </summary>
    internal ClipboardManifest ToTextManifest() => MimeType == "text/plain;charset=utf-8"
        ? new() { Kind = "text", Text = ClipboardPortal.Utf8.GetString(Bytes) }
        : throw new NotSupportedException("PNG requires a real image transfer/staging operation.");
}
