/*
 * Builds the app's views in code rather than in markup. The static Ui helpers create styled
 * controls and look up brushes, shadows and icon shapes by key in the application resources,
 * matched to the current theme variant. BigSwitch is a custom on/off control that only requests a
 * new state through Toggled; it redraws when its owner sets IsOn. PermToggle puts a label and an
 * optional hint next to a ToggleSwitch. Application.Current must exist before any of these are
 * built, because every lookup dereferences it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Obletia.App.Views;

public static class Ui
{
    public static readonly Thickness PageMargin = new(28, 24, 28, 28);

    /// <summary>
    /// Looks up the key for the current theme variant first. If the key is missing there or holds
    /// something other than a brush, it falls back to a plain FindResource and a cast, which throws
    /// when that result is not a brush.
    /// </summary>
    public static IBrush Brush(string key)
    {
        var a = Application.Current!;
        return a.TryFindResource(key, a.ActualThemeVariant, out var v) && v is IBrush b
            ? b : (IBrush)a.FindResource(key)!;
    }

    /// <summary>
    /// Unlike Brush, a missing or non-shadow resource gives the default BoxShadows instead of
    /// throwing.
    /// </summary>
    public static BoxShadows Shadow(string key)
    {
        var a = Application.Current!;
        return a.TryFindResource(key, a.ActualThemeVariant, out var v) && v is BoxShadows b
            ? b : default;
    }

    /// <summary>
    /// With no explicit fg, the icon binds its Foreground to the nearest ContentPresenter ancestor,
    /// so it takes the text colour of the button or item that holds it.
    /// </summary>
    public static PathIcon Icon(string key, double size = 16, IBrush? fg = null)
    {
        var p = new PathIcon { Data = (Geometry)Application.Current!.FindResource(key)!, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        if (fg != null) p.Foreground = fg;
        else p.Bind(TemplatedControl.ForegroundProperty, new Avalonia.Data.Binding("Foreground") { RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor) { AncestorType = typeof(Avalonia.Controls.Presenters.ContentPresenter) } });
        return p;
    }

    public static StackPanel IconText(string icon, string text, double size = 14)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        sp.Children.Add(Icon(icon, size));
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    /// <summary>
    /// Creates the button through Btn with empty text, then replaces its content with a 13-size
    /// icon and the label.
    /// </summary>
    public static Button IconBtn(string icon, string text, string cls = "", System.Action? onClick = null)
    {
        var b = Btn("", cls, onClick);
        b.Content = IconText(icon, text, 13);
        return b;
    }

    /// <summary>
    /// Any failure to open or decode the asset returns null instead of throwing, so callers must
    /// handle a missing image.
    /// </summary>
    public static IImage? Asset(string name)
    {
        try { return new Avalonia.Media.Imaging.Bitmap(Avalonia.Platform.AssetLoader.Open(new System.Uri("avares://Obletia/Assets/" + name))); }
        catch { return null; }
    }

    /// <summary>
    /// fg takes precedence over foreground, and when both are null the Ink brush is used; the text
    /// always wraps.
    /// </summary>
    public static TextBlock Text(string s, double size = 13.5, FontWeight w = FontWeight.Normal, IBrush? fg = null,
        IBrush? foreground = null, VerticalAlignment? valign = null)
    {
        var t = new TextBlock { Text = s, FontSize = size, FontWeight = w, Foreground = fg ?? foreground ?? Brush("Ink"), TextWrapping = TextWrapping.Wrap };
        if (valign is { } v) t.VerticalAlignment = v;
        return t;
    }

    public static Border Card(Control child) => new() { Classes = { "card" }, Child = child };

    public static TextBlock PageTitle(string text)
        => new() { Text = text, Classes = { "h1" }, Foreground = Brush("Heading"), TextWrapping = TextWrapping.Wrap };

    public static TextBlock Title(string text) => PageTitle(text);

    /// <summary>
    /// An empty cls adds no class, and onClick is wrapped so that it ignores the event's sender and
    /// arguments.
    /// </summary>
    public static Button Btn(string text, string cls = "", System.Action? onClick = null)
    {
        var b = new Button { Content = text };
        if (cls != "") b.Classes.Add(cls);
        if (onClick != null) b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Gives the control the name a screen reader reads out.</summary>
    public static T Ax<T>(T c, string name) where T : Control
    {
        AutomationProperties.SetName(c, name);
        return c;
    }

    /// <summary>A text box; watermark is the hint shown while it is empty.</summary>
    public static TextBox Entry(string? text = null, string? watermark = null) => new() { Text = text, Watermark = watermark };

    public static TextBlock Lbl(string text, bool muted = false)
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        if (muted) t.Classes.Add("muted");
        return t;
    }

    /// <summary>
    /// Children are added in the order given.
    /// </summary>
    public static StackPanel Stack(double spacing = 8, params Control[] children)
    {
        var sp = new StackPanel { Spacing = spacing };
        sp.Children.AddRange(children);
        return sp;
    }

    /// <summary>sectionGap = the gap between the sections of a card.</summary>
    public static StackPanel Stack(bool sectionGap, params Control[] children) => Stack(sectionGap ? 12 : 8, children);

    /// <summary>
    /// Reuses the vertical Stack and then changes its orientation, so the spacing goes between
    /// items placed side by side.
    /// </summary>
    public static StackPanel StackH(double spacing = 8, params Control[] children)
    {
        var sp = Stack(spacing, children);
        sp.Orientation = Orientation.Horizontal;
        return sp;
    }

    /// <summary>
    /// These extension helpers return the same instance so that calls can be chained.
    /// </summary>
    public static TextBlock Muted(this TextBlock t)
    {
        t.Classes.Add("muted");
        return t;
    }

    public static Button Flat(this Button b)
    {
        b.Classes.Add("flat");
        return b;
    }
}

/// <summary>The big on/off switch. When on, the knob sits on the right and shows a check mark; when locked, it dims and gives the reason as its tooltip.</summary>
public sealed class BigSwitch : Border
{
    private readonly Grid _knob;
    private readonly Avalonia.Controls.Shapes.Path _check;
    private bool _on;

    /// <summary>
    /// Carries the requested new state, the opposite of IsOn. Raising it does not change IsOn, so
    /// the handler must set IsOn to accept the change.
    /// </summary>
    public event System.Action<bool>? Toggled;

    public BigSwitch()
    {
        Width = 150; Height = 76; CornerRadius = new CornerRadius(38);
        Cursor = new Cursor(StandardCursorType.Hand);
        BorderThickness = new Thickness(2);
        Focusable = true;

        _check = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M 19,30 L 26,37 L 40,22"),
            Stroke = Ui.Brush("SwitchOnMark"), StrokeThickness = 5,
            StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
            IsVisible = false
        };
        // The knob moves between the two ends of the track. The inner width is 150 minus 2 + 2 of
        // border, which is 146; taking away the 58-wide knob and 7 + 7 of margin leaves 74 pixels
        // of travel.
        _knob = new Grid { Width = 58, Height = 58, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(7, 0) };
        _knob.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = 58, Height = 58, Fill = Ui.Brush("OnDark") });
        _knob.Children.Add(_check);
        Child = _knob;

        AutomationProperties.SetName(this, "Remote access");
        Apply();
        // Marks the press as handled before flipping; Focusable together with the key handler lets
        // Enter or Space flip the switch the same way.
        PointerPressed += (_, e) => { e.Handled = true; Flip(); };
        KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Space) { e.Handled = true; Flip(); } };
    }

    /// <summary>
    /// IsEffectivelyEnabled also reflects disabled ancestors, so a locked switch or a disabled
    /// parent raises nothing.
    /// </summary>
    private void Flip() { if (IsEffectivelyEnabled) Toggled?.Invoke(!_on); }

    /// <summary>
    /// Null unlocks the switch and clears the tooltip and help text; any non-null reason locks it
    /// and is shown as both.
    /// </summary>
    public void SetLocked(string? why)
    {
        IsEnabled = why == null;
        Opacity = why == null ? 1 : 0.45;
        Cursor = new Cursor(why == null ? StandardCursorType.Hand : StandardCursorType.No);
        ToolTip.SetTip(this, why);
        AutomationProperties.SetHelpText(this, why);
    }

    public bool IsOn
    {
        get => _on;
        // Setting IsOn always redraws, even to the same value, and never raises Toggled.
        set { _on = value; Apply(); }
    }

    /// <summary>
    /// Brushes are read at call time, so a theme change shows only on the next Apply.
    /// </summary>
    private void Apply()
    {
        Background = Ui.Brush(_on ? "SwitchOnFill" : "SwitchOffFill");
        BorderBrush = Ui.Brush(_on ? "SwitchOnLine" : "SwitchOffLine");
        _knob.HorizontalAlignment = _on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        _check.IsVisible = _on;
    }
}

/// <summary>One line in a card: a title, a short gloss, and a switch.</summary>
public sealed class PermToggle : DockPanel
{
    /// <summary>
    /// Public so that callers can subscribe to its events; the empty OnContent and OffContent hide
    /// the switch's own text.
    /// </summary>
    public readonly ToggleSwitch Switch;

    public PermToggle(string label, string? hint = null, bool on = false, bool locked = false)
    {
        Switch = new ToggleSwitch { OnContent = "", OffContent = "", HorizontalAlignment = HorizontalAlignment.Right };
        Margin = new Thickness(0, 4);
        Switch.IsChecked = on;
        // locked disables only the switch, not the label.
        Switch.IsEnabled = !locked;
        // The dock is set and the switch added before the text panel, because DockPanel gives the
        // last child the remaining space.
        DockPanel.SetDock(Switch, Dock.Right);
        Children.Add(Switch);

        var tx = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        tx.Children.Add(Ui.Text(label));
        if (hint != null) tx.Children.Add(new TextBlock { Text = hint, Classes = { "muted" }, TextWrapping = TextWrapping.Wrap });
        Children.Add(tx);
    }

    /// <summary>
    /// A null IsChecked counts as off.
    /// </summary>
    public bool On => Switch.IsChecked == true;
}
