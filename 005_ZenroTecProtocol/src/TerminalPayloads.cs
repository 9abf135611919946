using System.Text.Json.Serialization;

namespace ZenroTec.Protocol;

/// <summary>Remote shell capability response sent before terminal data is relayed.</summary>
public sealed class TerminalCapabilitiesPayload
{
    /// <summary>
    /// <c>true</c> means the capture Agent can start a Viewer-elevated
    /// backend (<see cref="TerminalStartPayload.Elevated"/>).
    /// </summary>
    [JsonPropertyName("supportsElevation")]
    public bool SupportsElevation { get; set; }

    [JsonPropertyName("shells")]
    public TerminalShellDescriptor[] Shells { get; set; } = Array.Empty<TerminalShellDescriptor>();

    /// <summary>
    /// Signal that the agent hosting the terminal session is itself already
    /// running elevated.
    /// </summary>
    [JsonPropertyName("elevated")]
    public bool Elevated { get; set; }
}

/// <summary>Optional terminal start payload. An empty payload keeps compatibility with older peers.</summary>
public sealed class TerminalStartPayload
{
    /// <summary>
    /// Viewer explicitly requests an elevated shell for this tab
    /// (see <see cref="TerminalCapabilitiesPayload.SupportsElevation"/>).
    /// </summary>
    [JsonPropertyName("elevated")]
    public bool Elevated { get; set; }

    /// <summary>
    /// Empty string is the default when no shell is named.
    /// </summary>
    [JsonPropertyName("shell")]
    public string Shell { get; set; } = "";
}
