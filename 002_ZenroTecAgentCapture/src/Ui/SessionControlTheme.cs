using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZenroTec.Agent.Capture.Ui;

/// <summary>Colours and fonts of the session overlay and its chat.</summary>
internal static class SessionControlTheme
{
    public static readonly Color HeaderBackground = Color.FromArgb(24, 33, 48);
    public static readonly Color HeaderText = Color.FromArgb(243, 246, 251);
    public static readonly Color HeaderSubText = Color.FromArgb(143, 160, 184);
    public static readonly Color Danger = Color.FromArgb(223, 63, 67);
    public static readonly Color SwitchOn = Color.FromArgb(51, 187, 123);
    public static readonly Color SwitchOff = Color.FromArgb(90, 107, 128);
    public static readonly Color Accent = Color.FromArgb(47, 111, 235);
    public static readonly Color AccentHover = Color.FromArgb(35, 92, 205);
    public static readonly Color ChatBackground = Color.White;
    public static readonly Color ChatInputBackground = Color.FromArgb(246, 248, 251);
    public static readonly Color ChatInputBorder = Color.FromArgb(214, 221, 232);
    public static readonly Color ChatIncomingBubble = Color.FromArgb(245, 247, 250);
    public static readonly Color ChatOutgoingBubble = Color.FromArgb(232, 246, 238);
    public static readonly Color ChatIncomingText = Color.FromArgb(49, 64, 88);
    public static readonly Color ChatOutgoingText = Color.FromArgb(35, 76, 59);
    public static readonly Color ChatMetaText = Color.FromArgb(138, 151, 172);
    public static readonly Color ChatSystemText = Color.FromArgb(131, 145, 167);

    public static readonly Font ChatFont = CreateFont("Segoe UI", 10, FontStyle.Regular);
    public static readonly Font ChatMetaFont = CreateFont("Segoe UI", 8, FontStyle.Regular);
    public static readonly Font ChatSystemEmphasizedFont = CreateFont("Segoe UI", 10, FontStyle.Bold);
    public static readonly Font HeaderFont = CreateFont("Segoe UI", 10, FontStyle.Bold);

    /// <summary>Pixel-sized, so the overlay looks the same at any DPI setting of the helper.</summary>
    public static Font CreateFont(string family, float size, FontStyle style)
    {
        try
        {
            return new Font(family, size, style, GraphicsUnit.Point);
        }
        catch (ArgumentException)
        {
            return new Font(FontFamily.GenericSansSerif, size, style, GraphicsUnit.Point);
        }
    }
}

internal static class GraphicsExtensions
{
    /// <summary>A rounded outline with corners of the given radius.</summary>
    public static void DrawRoundedRectangle(this Graphics graphics, Pen pen, Rectangle bounds, int radius)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.DrawRoundedRectangle(pen, bounds, new Size(radius * 2, radius * 2));
    }
}
