/*
 * Suppresses clipboard echo by holding the fingerprint of the last content either committed as a
 * local send or applied from the remote side. ShouldSendLocal reports content as sendable only
 * when its fingerprint differs. After ApplyRemote, reading the same content back locally gives the
 * same fingerprint, so it is not sent back.
 */
namespace ZenroTec.Protocol.Capture;

/// <summary>Tracks clipboard sync echo state (text, clear, and file manifests).</summary>
public sealed class ClipboardSyncState
{
    private string _lastObservedFingerprint = "";

    public string LastObservedFingerprint => _lastObservedFingerprint;

    public bool ShouldSendLocal(string? rawText)
    {
        if (string.IsNullOrEmpty(rawText))
            return false;
        return ShouldSendLocal(new ClipboardManifest { Kind = "text", Text = rawText });
    }

    public bool ShouldSendLocal(ClipboardManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Empty text is never sent, so a locally emptied clipboard does not go out through this
        // check.
        if (string.Equals(manifest.Kind, "text", StringComparison.Ordinal)
            && string.IsNullOrEmpty(manifest.Text))
            return false;
        var fingerprint = ClipboardPayload.BuildContentFingerprint(manifest);
        return !string.Equals(fingerprint, _lastObservedFingerprint, StringComparison.Ordinal);
    }

    public string NormalizeForTracking(string? rawText) =>
        ClipboardTextNormalizer.Normalize(rawText);

    public void MarkLocalSendCommitted(string rawText) =>
        MarkLocalSendCommitted(new ClipboardManifest { Kind = "text", Text = rawText ?? "" });

    public void MarkLocalSendCommitted(ClipboardManifest manifest) =>
        _lastObservedFingerprint = ClipboardPayload.BuildContentFingerprint(manifest);

    /// <summary>
    /// Null or empty remote text is recorded as a clear rather than as empty text.
    /// </summary>
    public void ApplyRemote(string? rawText) =>
        ApplyRemote(new ClipboardManifest
        {
            Kind = string.IsNullOrEmpty(rawText) ? "clear" : "text",
            Text = rawText ?? "",
        });

    public void ApplyRemote(ClipboardManifest manifest) =>
        _lastObservedFingerprint = ClipboardPayload.BuildContentFingerprint(manifest);

    /// <summary>
    /// The next non-empty local content counts as new, because no fingerprint is ever the empty
    /// string.
    /// </summary>
    public void Reset() => _lastObservedFingerprint = "";
}
