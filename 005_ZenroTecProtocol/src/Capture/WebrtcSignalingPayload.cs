/*
 * Defines the JSON shape of signaling messages: a flat WebrtcSignalingPayload whose Kind names the
 * message type, plus WebrtcIceServerDto entries for ICE server configuration. The JsonPropertyName
 * attributes fix the camelCase wire names, so renaming a C# property does not change the protocol.
 * An absent connectTimeoutMs or firstFrameTimeoutMs deserializes to 0, which the matching
 * WebrtcTimeouts clamp method turns into its default.
 */
using System.Text.Json.Serialization;

namespace ZenroTec.Protocol.Capture;

/// <summary>
/// JSON carried inside <see cref="OpCode.WebrtcSignaling"/> frames.
/// </summary>
public sealed class WebrtcSignalingPayload
{
    /// <summary>
    /// Keeps "capture" when the JSON omits the property, because the initializer value is not
    /// overwritten.
    /// </summary>
    [JsonPropertyName("purpose")]
    public string Purpose { get; set; } = "capture";

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    [JsonPropertyName("sessionId")]
    public string SessionId { get; set; } = "";

    [JsonPropertyName("ticket")]
    public string Ticket { get; set; } = "";

    [JsonPropertyName("sdpType")]
    public string? SdpType { get; set; }

    [JsonPropertyName("sdp")]
    public string? Sdp { get; set; }

    [JsonPropertyName("candidate")]
    public string? Candidate { get; set; }

    [JsonPropertyName("sdpMid")]
    public string? SdpMid { get; set; }

    [JsonPropertyName("sdpMLineIndex")]
    public int? SdpMLineIndex { get; set; }

    /// <summary>
    /// Starts as an empty array, but an explicit JSON null still sets it to null, which is why
    /// Describe reads its length with "?.".
    /// </summary>
    [JsonPropertyName("iceServers")]
    public WebrtcIceServerDto[] IceServers { get; set; } = [];

    [JsonPropertyName("state")]
    public string? State { get; set; }

    [JsonPropertyName("errorCode")]
    public string? ErrorCode { get; set; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }

    [JsonPropertyName("connectionState")]
    public string? ConnectionState { get; set; }

    [JsonPropertyName("iceConnectionState")]
    public string? IceConnectionState { get; set; }

    [JsonPropertyName("iceGatheringState")]
    public string? IceGatheringState { get; set; }

    [JsonPropertyName("iceAddError")]
    public string? IceAddError { get; set; }

    /// <summary>
    /// Nullable so that a missing value stays distinguishable from false in the data. Describe
    /// prints both as "false".
    /// </summary>
    [JsonPropertyName("hasSdpMid")]
    public bool? HasSdpMid { get; set; }

    [JsonPropertyName("hasSdpMLineIndex")]
    public bool? HasSdpMLineIndex { get; set; }

    [JsonPropertyName("candidateType")]
    public string? CandidateType { get; set; }

    /// <summary>
    /// Optional per-session handshake/connect watchdog override;
    /// clamped to <see cref="WebrtcTimeouts"/> limits by the host.
    /// </summary>
    [JsonPropertyName("connectTimeoutMs")]
    public int ConnectTimeoutMs { get; set; }

    /// <summary>
    /// Optional per-session first-encoded-frame deadline override;
    /// clamped to <see cref="WebrtcTimeouts"/> limits by the host.
    /// </summary>
    [JsonPropertyName("firstFrameTimeoutMs")]
    public int FirstFrameTimeoutMs { get; set; }
}

/// <summary>
/// One ICE server entry. Describe logs only how many entries there are, never their URLs, usernames
/// or credentials.
/// </summary>
public sealed class WebrtcIceServerDto
{
    [JsonPropertyName("urls")]
    public string[] Urls { get; set; } = [];

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("credential")]
    public string? Credential { get; set; }
}
