/*
 * A single shared serializer configuration: camelCase property names and compact output.
 */
using System.Text.Json;

namespace ZenroTec.Protocol;

public static class ProtocolJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };
}
