using System.Drawing;
using System.Drawing.Text;

namespace ZenroTec.Agent.Capture.Ui;

/// <summary>Icon glyphs (Font Awesome code points).</summary>
internal enum FaIcon
{
    PaperPlane = 0xF1D8,
}

/// <summary>
/// Font Awesome icons when its font file ships beside the helper (<c>fa-solid-900.ttf</c>); without
/// it, a plain Unicode stand-in glyph in Segoe UI Symbol.
/// </summary>
internal static class FaFont
{
    private const string FontFileName = "fa-solid-900.ttf";
    private static readonly PrivateFontCollection? Collection = TryLoad();

    public static Font Get(float size, FontStyle style)
    {
        return Collection is { Families.Length: > 0 }
            ? new Font(Collection.Families[0], size, style, GraphicsUnit.Point)
            : SessionControlTheme.CreateFont("Segoe UI Symbol", size, style);
    }

    public static string GetText(FaIcon icon)
    {
        if (Collection is { Families.Length: > 0 })
        {
            return char.ConvertFromUtf32((int)icon);
        }

        return icon switch
        {
            FaIcon.PaperPlane => "\u27A4",
            _ => "?",
        };
    }

    private static PrivateFontCollection? TryLoad()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, FontFileName);
            if (!File.Exists(path))
            {
                return null;
            }

            var collection = new PrivateFontCollection();
            collection.AddFontFile(path);
            return collection;
        }
        catch
        {
            return null;
        }
    }
}
