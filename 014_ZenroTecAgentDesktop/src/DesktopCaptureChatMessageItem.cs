/*
 * Holds one chat line for display, ordered by Sequence; IsRegular is just the negation of
 * IsSystem.
 */
namespace ZenroTec.Agent.Desktop;

internal sealed class DesktopCaptureChatMessageItem
{
    public long Sequence { get; init; }
    public bool IsSystem { get; init; }
    public bool IsRegular => !this.IsSystem;
    public string Sender { get; init; } = "";
    public string Text { get; init; } = "";
    public string Time { get; init; } = "";
}
