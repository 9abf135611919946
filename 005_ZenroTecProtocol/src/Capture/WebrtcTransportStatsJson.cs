/*
 * Turns browser WebRTC video stats into a DTO and back. Parse reads each field from a JSON object
 * leniently, Serialize writes the DTO with web JSON naming, and FormatLogLine renders it as one
 * key=value log line. Parse never throws on bad field values: any absent, non-numeric or negative
 * field becomes 0, and decodedFps falls back to framesPerSecond.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenroTec.Protocol.Capture;

/// <summary>Browser→viewer WebRTC video stats (WebSocket). Fields are non-negative diagnostics.</summary>
public sealed class WebrtcTransportStatsDto
{
    [JsonPropertyName("decodedFps")] public int DecodedFps { get; set; }

    [JsonPropertyName("renderFps")] public int RenderFps { get; set; }

    [JsonPropertyName("receiveKbps")] public int ReceiveKbps { get; set; }

    [JsonPropertyName("packetsLost")] public int PacketsLost { get; set; }

    [JsonPropertyName("packetsLostDelta")] public int PacketsLostDelta { get; set; }

    [JsonPropertyName("jitterMs")] public int JitterMs { get; set; }

    [JsonPropertyName("rttMs")] public int RttMs { get; set; }

    [JsonPropertyName("framesPerSecond")] public int FramesPerSecond { get; set; }
}

public static class WebrtcTransportStatsJson
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Serialize(WebrtcTransportStatsDto stats)
    {
        // A null argument is written as a DTO with every field 0.
        return JsonSerializer.Serialize(stats ?? new WebrtcTransportStatsDto(), SerializerOptions);
    }

    public static WebrtcTransportStatsDto Parse(JsonElement root)
    {
        var dto = new WebrtcTransportStatsDto
        {
            DecodedFps = ReadNonNegativeInt(root, "decodedFps"),
            RenderFps = ReadNonNegativeInt(root, "renderFps"),
            ReceiveKbps = ReadNonNegativeInt(root, "receiveKbps"),
            PacketsLost = ReadNonNegativeInt(root, "packetsLost"),
            PacketsLostDelta = ReadNonNegativeInt(root, "packetsLostDelta"),
            JitterMs = ReadNonNegativeInt(root, "jitterMs"),
            RttMs = ReadNonNegativeInt(root, "rttMs"),
            FramesPerSecond = ReadNonNegativeInt(root, "framesPerSecond"),
        };
        // Some senders report only framesPerSecond. For example, decodedFps 0 with framesPerSecond
        // 24 yields DecodedFps 24, while a positive decodedFps is kept as sent.
        if (dto.DecodedFps <= 0 && dto.FramesPerSecond > 0)
        {
            dto.DecodedFps = dto.FramesPerSecond;
        }

        return dto;
    }

    public static string FormatLogLine(WebrtcTransportStatsDto stats)
    {
        return $"decodedFps={stats.DecodedFps} renderFps={stats.RenderFps} recvKbps={stats.ReceiveKbps} " +
               $"loss={stats.PacketsLost} lossDelta={stats.PacketsLostDelta} jitterMs={stats.JitterMs} rttMs={stats.RttMs}";
    }

    private static int ReadNonNegativeInt(JsonElement root, string name)
    {
        // A root that is not an object, or that lacks the property, yields 0 for that field.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var value))
        {
            return 0;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var i))
        {
            return Math.Max(0, i);
        }

        // Fractional numbers land here: 29.6 rounds to 30 and -3.2 clamps to 0. Math.Round rounds
        // halves to even, so 2.5 becomes 2.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d))
        {
            return Math.Max(0, (int)Math.Round(d));
        }

        // Strings, booleans and null count as 0.
        return 0;
    }
}
