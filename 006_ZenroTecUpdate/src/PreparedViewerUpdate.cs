/*
 * Mutable data holder whose string properties start empty; only Sha256 may be null, so an absent
 * hash differs from an empty one.
 */
namespace ZenroTec.Update;

public sealed class PreparedViewerUpdate
{
    public string ContentRoot { get; set; } = "";

    public string BackupFolder { get; set; } = "";

    public string Version { get; set; } = "";

    public string? Sha256 { get; set; }

    public string AppFolder { get; set; } = "";

    public string WorkDir { get; set; } = "";

    public string ZipPath { get; set; } = "";

    public string ExecutablePath { get; set; } = "";
}
