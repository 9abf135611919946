using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.ComponentModel;

namespace ZenroTec.Agent.Desktop;

public partial class CreateConnectionFileWindow : Window
{
    private Control BuildConnectionItem()
    {
        // The transparent background makes the empty parts of the row hit-testable, so clicks
        // between the texts still reach the press handler and the context menu.
        var grid = new Grid
        {
            Margin = new Thickness(0, 2, 0, 2),
            Background = Brushes.Transparent
        };
        // Handles presses that reach the row directly or bubble up from its text blocks; presses
        // already marked handled are skipped.
        grid.AddHandler(InputElement.PointerPressedEvent, ConnectionItem_PointerPressed,
            RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

        var contextMenu = new ContextMenu();
        grid.ContextMenu = contextMenu;
        contextMenu.Opening += ConnectionContextMenu_Opening;

        var revokeItem = new MenuItem { Header = "Запретить" };
        // Reflection bindings resolve member names at run time against the row's data context, so
        // renaming those members breaks them without a compile error.
        revokeItem.Bind(MenuItem.CommandProperty, new ReflectionBinding("RevokeConnectionCommand"));
        revokeItem.Bind(Visual.IsVisibleProperty, new ReflectionBinding("RevokeMenuVisible"));
        contextMenu.Items.Add(revokeItem);

        var allowItem = new MenuItem { Header = "Разрешить" };
        allowItem.Bind(MenuItem.CommandProperty, new ReflectionBinding("AllowConnectionCommand"));
        allowItem.Bind(Visual.IsVisibleProperty, new ReflectionBinding("AllowMenuVisible"));
        contextMenu.Items.Add(allowItem);

        var copyCodeItem = new MenuItem { Header = "Скопировать код" };
        copyCodeItem.Bind(MenuItem.CommandProperty, new ReflectionBinding("CopyCodeCommand"));
        // This only shows the shortcut next to the header; it does not bind the key.
        copyCodeItem.InputGesture = KeyGesture.Parse("Ctrl+C");
        contextMenu.Items.Add(copyCodeItem);

        contextMenu.Items.Add(new Separator());

        var deleteItem = new MenuItem { Header = "Удалить" };
        deleteItem.Bind(MenuItem.CommandProperty, new ReflectionBinding("DeleteConnectionCommand"));
        contextMenu.Items.Add(deleteItem);

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var infoPanel = new StackPanel();
        Grid.SetColumn(infoPanel, 0);
        grid.Children.Add(infoPanel);

        var nameText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
        infoPanel.Children.Add(nameText);

        var codeText = new TextBlock
        {
            Margin = new Thickness(0, 3, 0, 0),
            FontSize = 16,
            FontWeight = FontWeight.SemiBold
        };
        codeText.Bind(TextBlock.TextProperty, new ReflectionBinding("FormattedAccessCode"));
        infoPanel.Children.Add(codeText);

        var createdText = new TextBlock
        {
            Margin = new Thickness(0, 3, 0, 0),
            FontSize = 11
        };
        createdText.Bind(TextBlock.ForegroundProperty, createdText.GetResourceObservable("MutedTextBrush"));
        // Shows CreatedUtc as stored, with no conversion to local time.
        createdText.Bind(TextBlock.TextProperty, new ReflectionBinding("CreatedUtc") { StringFormat = "Создан {0}" });
        infoPanel.Children.Add(createdText);

        // Both badges share column 1; the IsRevoked and !IsRevoked bindings keep exactly one of
        // them visible.
        grid.Children.Add(CreateStatusBadge("SubtleBadgeBrush", "SubtleBadgeForegroundBrush", "IsRevoked", "Отозван"));
        grid.Children.Add(CreateStatusBadge("SuccessBadgeBrush", "SuccessBadgeForegroundBrush", "!IsRevoked", "Активен"));

        return grid;
    }

    /// <summary>
    /// Resource brushes are looked up by key once the badge is in the visual tree, and they follow
    /// later resource changes.
    /// </summary>
    private static Border CreateStatusBadge(string backgroundKey, string foregroundKey, string visibilityPath, string text)
    {
        var badge = new Border
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3, 8, 3)
        };
        Grid.SetColumn(badge, 1);
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable(backgroundKey));
        badge.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibilityPath));

        var badgeText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        badge.Child = badgeText;
        badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable(foregroundKey));
        badgeText.Text = text;

        return badge;
    }
}
