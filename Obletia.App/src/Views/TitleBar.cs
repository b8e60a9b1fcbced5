using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Obletia.App.Views;

/// <summary>
/// The app-owned top bar: logo + tabs playing the address-bar role (HOME / NEW first), and the OS
/// caption buttons on the right. Native traffic lights / title stay hidden (ExtendClientAreaTitleBarHeightHint),
/// so this bar is the whole chrome: tab clicks + ✕ (Avalonia-level handling), a 1px bottom border, and
/// explicit drag + double-click-maximise on the empty strip. Left inset reserves space for the macOS traffic
/// lights; Windows gets an explicit min/max/close strip (no native buttons there either).
/// </summary>
public sealed class TitleBar : Border
{
    /// <summary>QA escape hatch: force "mac" / "windows" insets so the look can be tested off-OS.</summary>
    public static string? PreviewSystemButtons { get; set; }
    public Button NewTabButton { get; }
    public Button OverflowButton => _strip.Overflow;

    public event Action? HomeRequested;
    public event Action? NewTabRequested;

    /// <summary>
    /// When tabs is false the home logo is inert and unfocusable and the new-connection button is
    /// hidden.
    /// </summary>
    public TitleBar(Avalonia.Controls.Window window, bool tabs = true, string? title = null)
    {
        _window = window;
        Height = BarHeight;
        Background = Ui.Brush("ChromeBg");
        BorderBrush = Ui.Brush("ChromeLine");
        BorderThickness = new Thickness(0, 0, 0, 1);
        ClipToBounds = true;

        // HOME: a brand mark + the wordmark. The word is shown only while there are no tabs (see SetTabs),
        // so the tabs get the room once they exist.
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (Ui.Asset("mark-48.png") is { } mark)
            brand.Children.Add(new Image { Source = mark, Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center });
        _word = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold, LetterSpacing = -0.3, VerticalAlignment = VerticalAlignment.Center };
        _word.Inlines!.Add(new Run("Dorbenor") { Foreground = Ui.Brush("OnDark") });
        _word.Inlines!.Add(new Run("365") { Foreground = Ui.Brush("BrandAccent"), FontWeight = FontWeight.Medium });
        if (title != null) _word.Inlines!.Add(new Run("  " + title) { Foreground = Ui.Brush("ChromeMuted"), FontWeight = FontWeight.Medium });
        brand.Children.Add(_word);
        _home = new Button { Classes = { "chrome" }, Content = brand, Padding = new Thickness(6, 4, 8, 4), Margin = new Thickness(4, 0, 2, 0), Focusable = tabs };
        AutomationProperties.SetName(_home, "Home");
        if (tabs) ToolTip.SetTip(_home, "Home");
        // The logo stays in layout but ignores the pointer, so presses fall through to what lies
        // underneath.
        _home.IsHitTestVisible = tabs;    // inert while we're home: the logo must not overlay the page
        _home.Click += (_, _) => HomeRequested?.Invoke();

        NewTabButton = new Button { Classes = { "chrome" }, Content = Ui.Icon("IconPlus", 16), Width = 30, Height = 28, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        AutomationProperties.SetName(NewTabButton, "New connection");
        ToolTip.SetTip(NewTabButton, "Connect to another computer");
        NewTabButton.Click += (_, _) => NewTabRequested?.Invoke();
        NewTabButton.IsVisible = tabs;    // hidden while we're home — nothing to connect new from

        _strip = new TabStrip(NewTabButton) { VerticalAlignment = VerticalAlignment.Bottom, Height = 34 };

        // Drag/zoom strip = the whole bar; the logo, tabs and caption buttons consume their own presses
        // (click → focus, ✕ → close) before the press bubbles here.
        _drag = new Border { Background = Avalonia.Media.Brushes.Transparent };
        // Presses on the drag strip come only from areas no child covers, since it is docked last
        // beneath the rest.
        _drag.PointerPressed += OnDragPress;
        // Empty bar surface (only the Border itself) drags/zooms too, but never swallows a child's click.
        PointerPressed += (s, e) => { if (e.Source == this) OnDragPress(s, e); };

        var dock = new DockPanel();
        // Dock order matters: insets and the fixed HOME group claim their edges before the strip
        // takes what is left.
        DockPanel.SetDock(_leftInset, Dock.Left);      dock.Children.Add(_leftInset);
        DockPanel.SetDock(_home, Dock.Left);           dock.Children.Add(_home);       // fixed HOME/NEW group
        DockPanel.SetDock(_rightInset, Dock.Right);    dock.Children.Add(_rightInset);
        DockPanel.SetDock(_trailing, Dock.Right);      dock.Children.Add(_trailing);   // fullscreen switcher
        DockPanel.SetDock(_strip, Dock.Left);          dock.Children.Add(_strip);      // tabs fill the middle
        dock.Children.Add(_drag);                                                       // drag last (under the rest)
        Child = dock;

        // Insets depend on window state and decoration extension, so they are rebuilt whenever
        // either changes.
        window.PropertyChanged += (_, e) =>
        {
            if (e.Property == Avalonia.Controls.Window.WindowStateProperty
                || e.Property == Avalonia.Controls.Window.IsExtendedIntoWindowDecorationsProperty)
                UpdateInsets();
        };
        UpdateInsets();
    }

    private void OnDragPress(object? sender, PointerPressedEventArgs e)
    {
        var p = e.GetCurrentPoint(this);
        // Only a left press drags or toggles maximise; other buttons fall through untouched.
        if (!p.Properties.IsLeftButtonPressed) return;
        // A double press toggles Normal and Maximized, and is handled so no move drag starts
        // afterwards.
        if (e.ClickCount == 2)
        {
            _window.WindowState = _window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            e.Handled = true;
            return;
        }
        // A refused move drag is swallowed so a plain click on the bar still goes ahead.
        try { _window.BeginMoveDrag(e); } catch { /* platform refused; click path still works */ }
    }

    private void UpdateInsets()
    {
        // Full screen counts as undecorated, so neither OS gets a caption inset there.
        var decorated = _window.IsExtendedIntoWindowDecorations && _window.WindowState != WindowState.FullScreen;
        // A preview value forces the inset even off-OS or when the window is not extended into its
        // decorations.
        var mac = PreviewSystemButtons == "mac" || (decorated && OperatingSystem.IsMacOS());
        var win = PreviewSystemButtons == "windows" || (decorated && OperatingSystem.IsWindows());
        _leftInset.Width = mac ? MacInset : 6;
        _rightInset.Width = win ? WindowsInset : 4;
        // Preview: the chrome's own lights/buttons stand in for the native ones.
        _leftInset.Child = PreviewSystemButtons == "mac" ? TrafficLights() : null;
        // In preview the Windows buttons are passed no window, so they draw but do nothing.
        _rightInset.Child = PreviewSystemButtons == "windows" ? CaptionButtons(null) : win ? CaptionButtons(_window) : null;
    }

    public const double BarHeight = 40;
    public const double MacInset = 78;
    public const double WindowsInset = 140;

    private readonly Avalonia.Controls.Window _window;
    private readonly Border _leftInset = new(), _rightInset = new();
    private readonly Button _home;
    private readonly TextBlock _word;
    private readonly TabStrip _strip;
    private readonly ContentControl _trailing = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Border _drag;

    private static Control TrafficLights()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        foreach (var hex in new[] { "#FF5F57", "#FEBC2E", "#28C840" })
            row.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = 12, Height = 12, Fill = new SolidColorBrush(Avalonia.Media.Color.Parse(hex)) });
        return row;
    }

    /// <summary>
    /// Builds minimise, maximise/restore and close as 46x32 borders; a null window gives inert
    /// buttons.
    /// </summary>
    private static Control CaptionButtons(Avalonia.Controls.Window? window)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Stretch };
        foreach (var (icon, name, act) in new (string icon, string name, Action? act)[]
        {
            ("M0,5 H10", "Minimise", window == null ? null : () => window.WindowState = WindowState.Minimized),
            (window?.WindowState == WindowState.Maximized ? "M2,0 H10 V8 M0,2 H8 V10 H0 Z" : "M0,0 H10 V10 H0 Z",
                window?.WindowState == WindowState.Maximized ? "Restore" : "Maximise",
                window == null ? null : () => window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized),
            ("M0,0 L10,10 M10,0 L0,10", "Close", window == null ? null : () => window.Close()),
        })
        {
            var glyph = new Avalonia.Controls.Shapes.Path
            {
                Data = Avalonia.Media.Geometry.Parse(icon),
                Stroke = Brushes.White, StrokeThickness = 1,
                Width = 10, Height = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            var close = name == "Close";
            var b = new Border
            {
                Classes = { close ? "caption-close" : "caption" },
                Width = 46, Height = 32, Background = Brushes.Transparent, Child = glyph,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow),
            };
            AutomationProperties.SetName(b, name);
            ToolTip.SetTip(b, name);
            b.PointerEntered += (_, _) => b.Background = close
                ? new SolidColorBrush(Avalonia.Media.Color.Parse("#C42B1C"))
                : new SolidColorBrush(Avalonia.Media.Color.FromArgb(38, 255, 255, 255));
            b.PointerExited += (_, _) => b.Background = Brushes.Transparent;
            // Marking the press handled keeps it from bubbling to the bar's drag and double-click
            // handling.
            b.PointerPressed += (_, e) => e.Handled = true;       // never reaches the drag strip
            if (act != null) b.PointerReleased += (_, e) =>
            {
                // Acts only when a left press is released still over the button, so dragging off
                // cancels it.
                if (e.InitialPressMouseButton != MouseButton.Left || !b.IsPointerOver) return;
                e.Handled = true;
                act();
            };
            row.Children.Add(b);
        }
        return row;
    }

    /// <summary>
    /// A control can have only one parent, so it is detached from any previous ContentControl
    /// before being placed here.
    /// </summary>
    public void SetTrailing(Control? items)
    {
        // Setting the same control again is a no-op, which avoids detaching it from ourselves.
        if (_trailing.Content == items) return;
        if (items?.Parent is ContentControl p) p.Content = null;
        _trailing.Content = items;
    }

    public Control? Trailing => _trailing.Content as Control;

    /// <summary>
    /// The wordmark shows only with no tabs, and home is marked active only when there are tabs to
    /// contrast it with.
    /// </summary>
    public void SetTabs(IReadOnlyList<Control> tabs, Control? active, bool homeActive)
    {
        _strip.Set(tabs, active);
        _word.IsVisible = tabs.Count == 0;
        _home.Classes.Set("on", homeActive && tabs.Count > 0);
    }

    public IReadOnlyList<Control> Tabs => _strip.Tabs;
    public IReadOnlyList<Control> VisibleTabs => _strip.VisibleTabs;
}
