/*
 * Builds the window for creating connection files and gives almost all of its behaviour to a
 * CreateConnectionFileViewModel. The constructors wire the view model with the connection
 * registry, a viewer-token source, dialog services and one shared control client. On Linux, that
 * same client also goes to a GNOME RDP preparation step. The first Opened event fits and centres
 * the window on its screen, then loads connections from the service. List item visuals are built
 * in code and bound by reflection, so each row's right-click, context menu and status badges all
 * resolve against the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ZenroTec.Agent.Control;
using ZenroTec.Agent.ViewModels;
using System;
using System.ComponentModel;

namespace ZenroTec.Agent.Desktop;

public partial class CreateConnectionFileWindow : Window
{
    private readonly CreateConnectionFileViewModel _viewModel;

    /// <summary>
    /// The token delegate here returns null, which the view model receives as an empty string
    /// through the wrapping lambda in the full constructor.
    /// </summary>
    public CreateConnectionFileWindow()
        : this(() => null, "")
    {
    }

    /// <summary>
    /// Passes a null client, so the full constructor creates its own AgentControlClient.
    /// </summary>
    public CreateConnectionFileWindow(Func<string?> getViewerToken, string defaultDisplayName = "")
        : this(getViewerToken, defaultDisplayName, null)
    {
    }

    public CreateConnectionFileWindow(Func<string?> getViewerToken, string defaultDisplayName, IAgentControlClient? controlClient)
    {
        InitializeComponent();
        // One client instance is shared by the view model and the Linux preparation object, so
        // both talk to the agent through the same connection.
        var control = controlClient ?? new AgentControlClient();
        _viewModel = new CreateConnectionFileViewModel(
            new AgentConnectionRegistry(LinuxPathLayout.GetConnectionRegistryPath()),
            () => getViewerToken() ?? "",
            LinuxPlatformServices.Instance.GetAgentId,
            new AvaloniaDialogService(),
            new AvaloniaFileSaveDialogService(),
            control,
            OperatingSystem.IsLinux() ? new LinuxGnomeRdpCreationPreparation(this, control) : null);
        // A blank or whitespace default leaves whatever display name the view model starts with.
        if (!string.IsNullOrWhiteSpace(defaultDisplayName))
        {
            _viewModel.DisplayName = defaultDisplayName;
        }

        // The view model receives this window and its Close method so it can parent dialogs and
        // close the window itself.
        _viewModel.AttachOwner(this, Close);
        DataContext = _viewModel;
        RdpUserPickerList.ItemTemplate = DisplayTextTemplate;
        WarningsList.ItemTemplate = WarningTemplate;
        // Rows are built freshly per item by BuildConnectionItem; their bindings pick up each
        // AgentConnectionRegistryItem as DataContext.
        ConnectionsList.ItemTemplate = new FuncDataTemplate<AgentConnectionRegistryItem>((_, _) => BuildConnectionItem());
        Opened += OnOpened;
        // A run still in flight is cancelled when the window goes away.
        Closed += CancelButton_Click;
    }

    /// <summary>
    /// Once a user is picked, the flyout hosting the list is hidden; clearing the selection to null
    /// leaves it open.
    /// </summary>
    private void RdpUserPicker_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox { SelectedItem: not null })
        {
            RdpUserPickerButton.Flyout?.Hide();
        }
    }

    /// <summary>
    /// A right-click makes the clicked row the selected connection, so the context menu commands
    /// that follow act on that row and not on an earlier selection.
    /// </summary>
    private void ConnectionItem_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed &&
            sender is StyledElement { DataContext: AgentConnectionRegistryItem item })
        {
            _viewModel.SelectedConnection = item;
        }
    }

    /// <summary>
    /// Pointing the menu at the view model makes its command and visibility bindings resolve there,
    /// not on the row item the menu would otherwise inherit.
    /// </summary>
    private void ConnectionContextMenu_Opening(object? sender, CancelEventArgs e)
    {
        if (sender is ContextMenu menu)
        {
            menu.DataContext = _viewModel;
        }
    }

    private void CancelButton_Click(object? sender, EventArgs e)
    {
        _viewModel.CancelCreation();
    }

    private static readonly BooleanNegationConverter NegationConverter = new();

    /// <summary>
    /// Binds DisplayText by reflection, so any item type exposing that property can be shown in the
    /// RDP user picker.
    /// </summary>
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
        // An empty binding path binds the text to the warning item itself.
        textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding());
        return textBlock;
    });

    /// <summary>
    /// Unsubscribing first makes the sizing and the initial refresh run only once, even if Opened
    /// fires again.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        Opened -= OnOpened;

        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is not null)
        {
            var scale = RenderScaling;
            // Guards the divisions below against a zero or negative scaling value.
            if (scale <= 0)
            {
                scale = 1;
            }

            var workingArea = screen.WorkingArea;
            const double edgeMargin = 24;

            // The working area is in physical pixels, so it is divided by the scale to get layout
            // units. For example, 1920 wide at scale 1.5 gives 1280, minus the 24 margin gives
            // 1256. The outer Max keeps this limit from dropping below MinWidth.
            var maxWidth = Math.Max(MinWidth, workingArea.Width / scale - edgeMargin);
            var maxHeight = Math.Max(MinHeight, workingArea.Height / scale - edgeMargin);
            Width = Math.Min(Width, maxWidth);
            Height = Math.Min(Height, maxHeight);

            // Catches a Width that was already below MinWidth, which the Min above leaves
            // untouched.
            if (Width < MinWidth)
            {
                Width = MinWidth;
            }

            if (Height < MinHeight)
            {
                Height = MinHeight;
            }

            // Position is in physical pixels, so the size is scaled back. Continuing the example,
            // 1256 × 1.5 = 1884, and x = X + (1920 − 1884) / 2 = X + 18. Max(0, …) pins a window
            // wider than the area to its left or top edge.
            var physicalWidth = (int)Math.Round(Width * scale);
            var physicalHeight = (int)Math.Round(Height * scale);
            var x = workingArea.X + Math.Max(0, (workingArea.Width - physicalWidth) / 2);
            var y = workingArea.Y + Math.Max(0, (workingArea.Height - physicalHeight) / 2);
            Position = new PixelPoint(x, y);
        }

        // The connection list is only loaded after the window has been positioned.
        await _viewModel.RefreshConnectionsFromServiceAsync();
    }

    private Avalonia.Controls.Control BuildConnectionItem()
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, 2, 0, 2),
            Background = Brushes.Transparent
        };
        // Handlers are added for direct and bubbling routes with handledEventsToo false, so
        // presses already handled by a child do not change the selection.
        grid.AddHandler(InputElement.PointerPressedEvent, ConnectionItem_PointerPressed,
            RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

        var contextMenu = new ContextMenu();
        grid.ContextMenu = contextMenu;
        contextMenu.Opening += ConnectionContextMenu_Opening;

        var revokeItem = new MenuItem { Header = "Запретить" };
        revokeItem.Bind(MenuItem.CommandProperty, new ReflectionBinding("RevokeConnectionCommand"));
        // Revoke and allow share a slot; the view model's visibility flags decide which of the two
        // appears.
        revokeItem.Bind(Visual.IsVisibleProperty, new ReflectionBinding("RevokeMenuVisible"));
        contextMenu.Items.Add(revokeItem);

        var allowItem = new MenuItem { Header = "Разрешить" };
        allowItem.Bind(MenuItem.CommandProperty, new ReflectionBinding("AllowConnectionCommand"));
        allowItem.Bind(Visual.IsVisibleProperty, new ReflectionBinding("AllowMenuVisible"));
        contextMenu.Items.Add(allowItem);

        var copyCodeItem = new MenuItem { Header = "Скопировать код" };
        copyCodeItem.Bind(MenuItem.CommandProperty, new ReflectionBinding("CopyCodeCommand"));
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
        createdText.Bind(TextBlock.TextProperty, new ReflectionBinding("CreatedUtc") { StringFormat = "Создан {0}" });
        infoPanel.Children.Add(createdText);

        // Both badges sit in column 1, and their opposite IsRevoked paths make only one visible at
        // a time.
        grid.Children.Add(CreateStatusBadge("SubtleBadgeBrush", "SubtleBadgeForegroundBrush", "IsRevoked", "Отозван"));
        grid.Children.Add(CreateStatusBadge("SuccessBadgeBrush", "SuccessBadgeForegroundBrush", "!IsRevoked", "Активен"));

        return grid;
    }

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
        // Brushes come from resource observables, so the badge follows resource changes such as a
        // theme switch.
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
