/*
 * Cleans a requested capability list and adds the baseline entries that negotiation needs. Blank
 * entries are dropped and the rest are trimmed. Duplicates are removed without regard to case,
 * keeping the first spelling. Then h264, backpressure and low-latency are appended if absent.
 */
namespace ZenroTec.Protocol.Capture;

public static class BrowserCaptureCapabilities
{
    public static string[] Normalize(IReadOnlyList<string>? requested)
    {
        var capabilities = new List<string>();
        if (requested is not null)
        {
            foreach (var raw in requested)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                var trimmed = raw.Trim();
                // Example: [" a ", "A", ""] becomes ["a"] before the baseline entries are
                // appended.
                if (!capabilities.Any(candidate => string.Equals(candidate, trimmed, StringComparison.OrdinalIgnoreCase)))
                {
                    capabilities.Add(trimmed);
                }
            }
        }

        AddIfMissing(capabilities, "h264");
        AddIfMissing(capabilities, "backpressure");
        AddIfMissing(capabilities, "low-latency");
        if (capabilities.Any(candidate => string.Equals(candidate, "webcodecs-h264", StringComparison.OrdinalIgnoreCase)))
        {
            AddIfMissing(capabilities, "h264");
        }

        return capabilities.ToArray();
    }

    private static void AddIfMissing(List<string> capabilities, string capability)
    {
        if (!capabilities.Any(candidate => string.Equals(candidate, capability, StringComparison.OrdinalIgnoreCase)))
        {
            capabilities.Add(capability);
        }
    }
}
