namespace ZenroTec.Agent.Capture.Screen;

/// <summary>
/// The <c>--capture-backend</c> values: auto (WGC first, then duplication/GDI), wgc (WGC or fail)
/// and gdi (never WGC).
/// </summary>
internal static class CaptureScreenBackend
{
    public const string Auto = "auto";
    public const string Wgc = "wgc";
    public const string Gdi = "gdi";

    /// <summary>Unknown or blank values become auto.</summary>
    public static string Normalize(string? backend)
    {
        var value = backend?.Trim().ToLowerInvariant();
        return value is Wgc or Gdi ? value : Auto;
    }

    public static bool ShouldTryWgc(string? backend) => Normalize(backend) != Gdi;
}
