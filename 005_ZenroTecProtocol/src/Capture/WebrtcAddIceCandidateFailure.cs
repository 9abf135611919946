/*
 * Sanitizes the diagnostic fields a viewer attaches to an addIceCandidate failure report, and
 * formats them as one log line. CopyAllowlisted reads each field from the raw signaling JSON and
 * keeps only values of the expected JSON kind. It maps those values through the Allow helpers into
 * a fixed vocabulary. Fields that are missing or of the wrong kind leave the payload's existing
 * value untouched. Format applies the same helpers again, so it emits only allowlisted text even
 * for a payload that other code filled in.
 */
using System.Text.Json;

namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Diagnostic allowlist for viewer <c>addIceCandidate</c> failures.
/// Never transmits candidate strings, IP addresses, SDP, or reflection of arbitrary viewer fields.
/// </summary>
public static class WebrtcAddIceCandidateFailure
{
    public static readonly string[] ErrorNames =
    [
        "InvalidStateError",
        "OperationError",
        "SyntaxError",
        "TypeError",
        "Unknown",
    ];

    public const string Unknown = "Unknown";

    public static string AllowErrorName(string? value)
    {
        // Names longer than 32 characters are rejected before the scan. Matching is ordinal and
        // case-sensitive, so "typeerror" becomes Unknown.
        if (string.IsNullOrEmpty(value) || value.Length > 32)
        {
            return Unknown;
        }

        foreach (var allowed in ErrorNames)
        {
            if (value.Equals(allowed, StringComparison.Ordinal))
            {
                return allowed;
            }
        }

        return Unknown;
    }

    public static string AllowCandidateType(string? value)
    {
        // Lowercasing makes the match case-insensitive, so "SRFLX" maps to "srflx"; null maps to
        // "unknown".
        return (value ?? "").ToLowerInvariant() switch
        {
            "host" => "host",
            "srflx" => "srflx",
            "prflx" => "prflx",
            "relay" => "relay",
            _ => "unknown",
        };
    }

    public static int? AllowSdpMLineIndex(int? value)
    {
        // Only 0 through 9 survive; -1, 10 and null all give null.
        return value is >= 0 and <= 9 ? value : null;
    }

    /// <summary>True only when the viewer attached diagnostic fields (old viewers send none).</summary>
    public static bool HasReport(WebrtcSignalingPayload? payload)
    {
        return !string.IsNullOrEmpty(payload?.IceAddError);
    }

    public static string Format(WebrtcSignalingPayload payload)
    {
        var error = AllowErrorName(payload.IceAddError);
        // A null flag prints as "false", the same as an explicit false.
        var hasMid = payload.HasSdpMid == true ? "true" : "false";
        var hasIndex = payload.HasSdpMLineIndex == true ? "true" : "false";
        var index = AllowSdpMLineIndex(payload.SdpMLineIndex);
        // An index outside 0 to 9 prints as "-".
        var indexText = index is null ? "-" : index.Value.ToString();
        return $"WebRTC addIceCandidate failed: error={error} hasSdpMid={hasMid} hasSdpMLineIndex={hasIndex} sdpMLineIndex={indexText}";
    }

    public static void CopyAllowlisted(JsonElement root, WebrtcSignalingPayload payload)
    {
        if (TryReadString(root, "iceAddError", out var error))
        {
            payload.IceAddError = AllowErrorName(error);
        }

        if (TryReadBool(root, "hasSdpMid", out var hasMid))
        {
            payload.HasSdpMid = hasMid;
        }

        if (TryReadBool(root, "hasSdpMLineIndex", out var hasIndex))
        {
            payload.HasSdpMLineIndex = hasIndex;
        }

        if (TryReadSdpMLineIndex(root, out var index))
        {
            payload.SdpMLineIndex = index;
        }

        // CandidateType is stored sanitized but is not part of the Format line.
        if (TryReadString(root, "candidateType", out var candidateType))
        {
            payload.CandidateType = AllowCandidateType(candidateType);
        }
    }

    private static bool TryReadString(JsonElement root, string name, out string value)
    {
        value = "";
        // A non-object root, a missing property or a non-string value, including JSON null, all
        // report not found.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(name, out var element)
            || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = element.GetString() ?? "";
        return true;
    }

    private static bool TryReadBool(JsonElement root, string name, out bool value)
    {
        value = false;
        // Only the JSON literals true and false count; the string "true" or a number reports not
        // found.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var element))
        {
            return false;
        }

        if (element.ValueKind == JsonValueKind.True)
        {
            value = true;
            return true;
        }

        if (element.ValueKind == JsonValueKind.False)
        {
            return true;
        }

        return false;
    }

    private static bool TryReadSdpMLineIndex(JsonElement root, out int index)
    {
        index = 0;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("sdpMLineIndex", out var element))
        {
            return false;
        }

        // Non-integral numbers such as 1.5 and values beyond Int32 fail here. An integer outside 0
        // to 9 fails just below. Either way, a bad index never overwrites the payload.
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out var parsed))
        {
            return false;
        }

        var allowed = AllowSdpMLineIndex(parsed);
        if (allowed is null)
        {
            return false;
        }

        index = allowed.Value;
        return true;
    }
}
