/*
 * Filters viewer-reported peer-connection diagnostics down to known values before they reach a
 * WebrtcSignalingPayload or a log. The three state allowlists return the canonical lowercase name
 * on a case-insensitive match and an empty string otherwise. SanitizeErrorCode accepts only short
 * ASCII codes. CopyAllowlisted reads each field from the JSON object and writes it only when it
 * passes its filter.
 */
using System.Text.Json;

namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Allowlisted peer-connection diagnostics copied from viewer JS into signaling
/// payloads for host logs (no SDP or candidate bodies).
/// </summary>
public static class WebrtcPeerConnectionStates
{
    public const int MaxErrorCodeChars = 64;

    public static string AllowConnectionState(string? value)
        => Allow(value, "new", "connecting", "connected",
                 "disconnected", "failed", "closed");

    public static string AllowIceConnectionState(string? value)
        => Allow(value, "new", "checking", "connected", "completed",
                 "failed", "disconnected", "closed");

    public static string AllowIceGatheringState(string? value)
        => Allow(value, "new", "gathering", "complete");

    public static string SanitizeErrorCode(string? value)
    {
        // Example: "ice-timeout_2" is returned unchanged, while "bad code" (it contains a space)
        // or any string over 64 characters becomes empty.
        if (string.IsNullOrEmpty(value) || value.Length > MaxErrorCodeChars)
            return "";
        foreach (char c in value)
        {
            bool safe = char.IsAsciiLetterOrDigit(c)
                        || c == '-' || c == '_';
            if (!safe)
                return "";
        }
        return value;
    }

    public static void CopyAllowlisted(JsonElement root, WebrtcSignalingPayload payload)
    {
        string errorCode = SanitizeErrorCode(ReadString(root, "errorCode"));
        // An empty result leaves the payload's existing value in place rather than clearing it.
        if (errorCode.Length > 0)
            payload.ErrorCode = errorCode;

        string connection = AllowConnectionState(ReadString(root, "connectionState"));
        if (connection.Length > 0)
            payload.ConnectionState = connection;

        string ice = AllowIceConnectionState(ReadString(root, "iceConnectionState"));
        if (ice.Length > 0)
            payload.IceConnectionState = ice;

        string gathering = AllowIceGatheringState(
            ReadString(root, "iceGatheringState"));
        if (gathering.Length > 0)
            payload.IceGatheringState = gathering;
    }

    /// <summary>
    /// Returns the allowlist entry, not the input, so "Connected" comes back as "connected".
    /// </summary>
    private static string Allow(string? value, params string[] allowed)
    {
        if (string.IsNullOrEmpty(value))
            return "";
        foreach (string a in allowed)
        {
            if (value.Equals(a, StringComparison.OrdinalIgnoreCase))
                return a;
        }
        return "";
    }

    private static string? ReadString(JsonElement root, string name)
    {
        // Returns null when the root is not an object, the property is missing, or the value is
        // not a string, such as a number.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(name, out JsonElement v)
            || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }
}
