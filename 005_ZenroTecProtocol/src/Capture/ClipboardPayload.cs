/*
 * Encodes and decodes clipboard bodies, either as a versioned JSON manifest describing text,
 * files, an image or a clear, or as legacy raw UTF-8 text. BuildBody stamps the current version
 * and serializes. TryParseBody accepts any body: an empty body means clear, a JSON object with the
 * current version and a non-blank kind becomes a manifest, and anything else is read as text.
 * BuildContentFingerprint reduces a manifest to a comparison string, which ClipboardSyncState uses
 * to spot repeated content.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Kind selects which of Text, Files or Image applies; a new instance is a version-2 text manifest.
/// </summary>
public sealed class ClipboardManifest
{
    [JsonPropertyName("v")]
    public int Version { get; set; } = ClipboardPayload.ManifestVersion;

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "text";

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("files")]
    public ClipboardFileEntry[]? Files { get; set; }

    [JsonPropertyName("image")]
    public ClipboardImageEntry? Image { get; set; }
}

public sealed class ClipboardFileEntry
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("transferId")]
    public string TransferId { get; set; } = "";

    [JsonPropertyName("remotePath")]
    public string RemotePath { get; set; } = "";
}

public sealed class ClipboardImageEntry
{
    [JsonPropertyName("mime")]
    public string Mime { get; set; } = "image/png";

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("transferId")]
    public string TransferId { get; set; } = "";

    [JsonPropertyName("remotePath")]
    public string RemotePath { get; set; } = "";
}

public static class ClipboardPayload
{
    public const int ManifestVersion = 2;
    public const long MaxClipboardFileBytes = 128L * 1024 * 1024;
    public const int MaxClipboardTextUtf8Bytes = 1_048_512;

    public static byte[] BuildBody(ClipboardManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Overwrites the caller's version on the passed object, so a body built here passes the
        // version check in TryParseManifestJson.
        manifest.Version = ManifestVersion;
        return HandshakeSerialization.ToUtf8Json(manifest);
    }

    public static byte[] BuildTextBody(string text) =>
        BuildBody(new ClipboardManifest { Kind = "text", Text = text ?? "" });

    /// <summary>
    /// Raw UTF-8 with no manifest; TryParseBody reads it back as text unless, after whitespace, it
    /// is a valid current-version JSON object.
    /// </summary>
    public static byte[] BuildLegacyTextUtf8Body(string text) =>
        System.Text.Encoding.UTF8.GetBytes(text ?? "");

    public static bool TryParseBody(ReadOnlySpan<byte> body, out ClipboardManifest manifest)
    {
        manifest = new ClipboardManifest();
        // An empty body is read as a clipboard clear.
        if (body.IsEmpty)
        {
            manifest.Kind = "clear";
            return true;
        }

        if (TryParseManifestJson(body, out var parsed) && parsed != null)
        {
            manifest = parsed;
            return true;
        }

        // Fallback for malformed JSON, other versions and plain text alike, so this method always
        // returns true.
        manifest.Kind = "text";
        manifest.Text = System.Text.Encoding.UTF8.GetString(body);
        return true;
    }

    /// <summary>Legacy UTF-8 text clipboard bodies never begin with JSON object '{'.</summary>
    public static bool IsManifestBody(ReadOnlySpan<byte> body)
    {
        // Skips only ASCII space, tab, CR and LF, so a body with a UTF-8 byte-order mark or other
        // leading bytes counts as text.
        while (!body.IsEmpty &&
               (body[0] == ' ' || body[0] == '\t' || body[0] == '\r' || body[0] == '\n'))
            body = body.Slice(1);
        return body.Length > 0 && body[0] == (byte)'{';
    }

    public static string BuildContentFingerprint(ClipboardManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Text is normalized so CRLF and LF copies match. Files are sorted by path then name,
        // ignoring case, so the same set in any order gives the same string, such as
        // "files:/a:3:a.txt|/b:5:b.txt". Transfer ids are left out for files but included for
        // images.
        return manifest.Kind switch
        {
            "text" => "text:" + ClipboardTextNormalizer.Normalize(manifest.Text),
            "clear" => "clear",
            "files" =>
                "files:" + string.Join(
                    "|",
                    (manifest.Files ?? Array.Empty<ClipboardFileEntry>())
                        .OrderBy(f => f.RemotePath, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(f => $"{f.RemotePath}:{f.Size}:{f.Name}")),
            "image" =>
                "image:" + string.Join(":", manifest.Image?.Mime ?? "", manifest.Image?.Width ?? 0,
                    manifest.Image?.Height ?? 0, manifest.Image?.Size ?? 0,
                    manifest.Image?.RemotePath ?? "", manifest.Image?.TransferId ?? ""),
            _ => "unknown:" + manifest.Kind,
        };
    }

    /// <summary>
    /// Per-session folder under the temp path, ending in the session GUID as 32 hex digits without
    /// dashes.
    /// </summary>
    public static string GetClipboardStagingRoot(Guid sessionId) =>
        Path.Combine(Path.GetTempPath(), "ZenroTec", "Clipboard", sessionId.ToString("N"));

    private static bool TryParseManifestJson(ReadOnlySpan<byte> body, out ClipboardManifest? manifest)
    {
        manifest = null;
        if (!IsManifestBody(body))
            return false;
        try
        {
            var parsed = JsonSerializer.Deserialize<ClipboardManifest>(body, ProtocolJson.Options);
            // Rejects other versions and blank kinds so that TryParseBody treats the body as text.
            if (parsed == null || parsed.Version != ManifestVersion
                || string.IsNullOrWhiteSpace(parsed.Kind))
                return false;
            manifest = parsed;
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON is not an error here; the caller falls back to text.
            return false;
        }
    }
}
