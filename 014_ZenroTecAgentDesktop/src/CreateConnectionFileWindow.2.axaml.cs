using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ZenroTec.Agent.Core;
using System;

namespace ZenroTec.Agent.Desktop;

public partial class CreateConnectionFileWindow : Window
{
    private static readonly BooleanNegationConverter NegationConverter = new();

    private static readonly FuncDataTemplate<object> DisplayTextTemplate = new((_, _) =>
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayText"));
        return textBlock;
    });

    private static readonly FuncDataTemplate<object> WarningTemplate = new((_, _) =>
    {
        var textBlock = new TextBlock
        {
            Margin = new Thickness(0, 0, 0, 6),
            FontSize = 12,
        };
        textBlock.Bind(
            TextBlock.ForegroundProperty,
            textBlock.GetResourceObservable("WarningBadgeForegroundBrush")
        );
        textBlock.TextWrapping = TextWrapping.Wrap;
        // A path-less binding shows the item itself.
        textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding());
        return textBlock;
    });

    private async void OnOpened(object? sender, EventArgs e)
    {
        // Detach so the sizing and the refresh run only on the first open, not on every later
        // Opened event.
        Opened -= OnOpened;

        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is not null)
        {
            var scale = RenderScaling;
            // Guards the division below against a zero scale.
            if (scale <= 0)
            {
                scale = 1;
            }

            var workingArea = screen.WorkingArea;
            const double edgeMargin = 24;

            // Working area is in physical pixels while Width is in scaled units; 1920 px at scale
            // 1.5 gives a cap of 1280 - 24 = 1256.
            var maxWidth = Math.Max(MinWidth, workingArea.Width / scale - edgeMargin);
            var maxHeight = Math.Max(MinHeight, workingArea.Height / scale - edgeMargin);
            Width = Math.Min(Width, maxWidth);
            Height = Math.Min(Height, maxHeight);

            if (Width < MinWidth)
            {
                Width = MinWidth;
            }

            if (Height < MinHeight)
            {
                Height = MinHeight;
            }

            // Position takes physical pixels, so the size is scaled back before centering.
            var physicalWidth = (int)Math.Round(Width * scale);
            var physicalHeight = (int)Math.Round(Height * scale);
            // Clamping at zero pins an oversized window to the working area's left edge.
            var x = workingArea.X + Math.Max(0, (workingArea.Width - physicalWidth) / 2);
            var y = workingArea.Y + Math.Max(0, (workingArea.Height - physicalHeight) / 2);
            Position = new PixelPoint(x, y);
        }

        await _viewModel.RefreshConnectionsFromServiceAsync();
    }
}
