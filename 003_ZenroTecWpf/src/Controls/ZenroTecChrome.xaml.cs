/*
 * Hosts a custom window title bar as a user control. Its minimize, maximize and close buttons do
 * not act on the window themselves; each click handler raises a bubbling routed event for an
 * ancestor to handle. Changes to Caption, Title or LeftContent recompute HasTitleCaption. Pressing
 * the left button on the drag region moves the containing window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZenroTec.Wpf.Controls;

public partial class ZenroTecChrome : UserControl
{
    /// <summary>
    /// These are bubbling routed events, so an enclosing Window can subscribe to them and decide
    /// what minimize, maximize and close mean.
    /// </summary>
    public static readonly RoutedEvent MinimizeClickEvent =
        EventManager.RegisterRoutedEvent(nameof(MinimizeClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ZenroTecChrome));

    public static readonly RoutedEvent MaximizeClickEvent =
        EventManager.RegisterRoutedEvent(nameof(MaximizeClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ZenroTecChrome));

    public static readonly RoutedEvent CloseClickEvent =
        EventManager.RegisterRoutedEvent(nameof(CloseClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ZenroTecChrome));

    public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
        nameof(Caption), typeof(string), typeof(ZenroTecChrome),
        new PropertyMetadata(string.Empty, OnTitleCaptionChanged));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(ZenroTecChrome),
        new PropertyMetadata(string.Empty, OnTitleCaptionChanged));

    /// <summary>
    /// Setting LeftContent suppresses the title text, so this property has its own change callback
    /// that feeds HasTitleCaption.
    /// </summary>
    public static readonly DependencyProperty LeftContentProperty = DependencyProperty.Register(
        nameof(LeftContent), typeof(object), typeof(ZenroTecChrome),
        new PropertyMetadata(null, OnLeftContentChanged));

    /// <summary>
    /// Derived state with a default of false. Only UpdateHasTitleCaption writes it, through the
    /// private CLR setter.
    /// </summary>
    public static readonly DependencyProperty HasTitleCaptionProperty = DependencyProperty.Register(
        nameof(HasTitleCaption), typeof(bool), typeof(ZenroTecChrome),
        new PropertyMetadata(false));

    /// <summary>
    /// Minimize and close are visible by default, and maximize stays hidden unless a consumer turns
    /// it on.
    /// </summary>
    public static readonly DependencyProperty ShowMinimizeProperty = DependencyProperty.Register(
        nameof(ShowMinimize), typeof(bool), typeof(ZenroTecChrome),
        new PropertyMetadata(true));

    public static readonly DependencyProperty ShowMaximizeProperty = DependencyProperty.Register(
        nameof(ShowMaximize), typeof(bool), typeof(ZenroTecChrome),
        new PropertyMetadata(false));

    public static readonly DependencyProperty ShowCloseProperty = DependencyProperty.Register(
        nameof(ShowClose), typeof(bool), typeof(ZenroTecChrome),
        new PropertyMetadata(true));

    public ZenroTecChrome()
    {
        InitializeComponent();
    }

    public event RoutedEventHandler MinimizeClick
    {
        add => AddHandler(MinimizeClickEvent, value);
        remove => RemoveHandler(MinimizeClickEvent, value);
    }

    public event RoutedEventHandler MaximizeClick
    {
        add => AddHandler(MaximizeClickEvent, value);
        remove => RemoveHandler(MaximizeClickEvent, value);
    }

    public event RoutedEventHandler CloseClick
    {
        add => AddHandler(CloseClickEvent, value);
        remove => RemoveHandler(CloseClickEvent, value);
    }

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public object LeftContent
    {
        get => GetValue(LeftContentProperty);
        set => SetValue(LeftContentProperty, value);
    }

    public bool HasTitleCaption
    {
        get => (bool)GetValue(HasTitleCaptionProperty);
        private set => SetValue(HasTitleCaptionProperty, value);
    }

    public bool ShowMinimize
    {
        get => (bool)GetValue(ShowMinimizeProperty);
        set => SetValue(ShowMinimizeProperty, value);
    }

    public bool ShowMaximize
    {
        get => (bool)GetValue(ShowMaximizeProperty);
        set => SetValue(ShowMaximizeProperty, value);
    }

    public bool ShowClose
    {
        get => (bool)GetValue(ShowCloseProperty);
        set => SetValue(ShowCloseProperty, value);
    }

    private static void OnTitleCaptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ZenroTecChrome chrome)
        {
            chrome.UpdateHasTitleCaption();
        }
    }

    private static void OnLeftContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ZenroTecChrome chrome)
        {
            chrome.UpdateHasTitleCaption();
        }
    }

    /// <summary>
    /// True only when no LeftContent is set and at least one of Caption or Title has non-whitespace
    /// text. Example: Title "Main" with LeftContent null gives true; the same Title with any
    /// LeftContent gives false; Caption " " with an empty Title gives false.
    /// </summary>
    private void UpdateHasTitleCaption() =>
        HasTitleCaption = LeftContent is null && (!string.IsNullOrWhiteSpace(Caption) || !string.IsNullOrWhiteSpace(Title));

    private void DragRegion_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only when the left button is actually down at the moment the event
        // arrives.
        if (e.ButtonState != MouseButtonState.Pressed)
        {
            return;
        }

        // GetWindow returns null when the control is not inside a Window, and there is then
        // nothing to move.
        var window = Window.GetWindow(this);
        if (window == null)
        {
            return;
        }

        // Any exception from DragMove is caught and discarded, so a failed drag leaves the press
        // with no effect.
        try
        {
            window.DragMove();
        }
        catch
        {
        }
    }

    private void Minimize_OnClick(object sender, RoutedEventArgs e)
    {
        // The event is raised with the chrome as its source, so handlers see this control rather
        // than the inner button.
        RaiseEvent(new RoutedEventArgs(MinimizeClickEvent, this));
    }

    private void Maximize_OnClick(object sender, RoutedEventArgs e)
    {
        RaiseEvent(new RoutedEventArgs(MaximizeClickEvent, this));
    }

    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        RaiseEvent(new RoutedEventArgs(CloseClickEvent, this));
    }
}
