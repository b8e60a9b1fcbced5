/*
 * Lays out session tabs left to right, then an overflow button, then a plus button supplied by the
 * caller. Tabs shrink between MaxTab and MinTab, and any tabs that still do not fit are hidden
 * behind the overflow button. Set swaps in the tab list, keeps Children in step and marks the
 * active tab with the "on" class. MeasureOverride then picks the tab width and the visible subset,
 * and ArrangeOverride reads both, so arranging relies on the measure pass before it. SessionTab is
 * the tab button, with a status dot, label, path icon, timer, badge and close button.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Obletia.App.Views;

public sealed class TabStrip : Panel
{
    public const double MaxTab = 240d;
    public const double MinTab = 120d;
    /// <summary>
    /// Width taken off the available width before tabs are fitted, and never included in the
    /// desired size, so the strip leaves it unclaimed.
    /// </summary>
    public const double MinDrag = 96d;

    /// <summary>
    /// Every tab in display order, as last passed to Set.
    /// </summary>
    private readonly List<Control> _tabs = new();
    /// <summary>
    /// The subset shown; it is rebuilt on each measure pass and read by ArrangeOverride.
    /// </summary>
    private readonly List<Control> _visible = new();
    private readonly Button _plus;
    public readonly Button Overflow;
    private Control _active;
    private double _tabWidth;

    public IReadOnlyList<Control> Tabs => _tabs;
    public IReadOnlyList<Control> VisibleTabs => _visible;

    public TabStrip(Button plus)
    {
        _plus = plus;
        Overflow = new Button
        {
            Padding = new Thickness(8d, 4d),
            Margin = new Thickness(2d, 0d, 0d, 0d),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Overflow.Classes.Add("chrome");
        AutomationProperties.SetName(Overflow, "More sessions");
        ToolTip.SetTip(Overflow, "More sessions");
        Overflow.Click += (_, _) => ShowOverflow();
        // Set inserts tabs at their list index, which puts them ahead of these two buttons in
        // Children.
        Children.Add(Overflow);
        Children.Add(_plus);
    }

    /// <summary>
    /// Tabs missing from the new list leave Children, and tabs already present keep their place.
    /// Only new ones are inserted, at index i. Layout follows _tabs order, not Children order.
    /// </summary>
    public void Set(IReadOnlyList<Control> tabs, Control active)
    {
        _active = active;
        foreach (Control gone in _tabs.Where(t => !tabs.Contains(t)).ToList())
        {
            Children.Remove(gone);
        }
        _tabs.Clear();
        _tabs.AddRange(tabs);
        for (int i = 0; i < tabs.Count; i++)
        {
            if (!Children.Contains(tabs[i]))
            {
                Children.Insert(i, tabs[i]);
            }
            // Toggles the "on" class, so exactly the tab that is reference-equal to active carries
            // it.
            tabs[i].Classes.Set("on", ReferenceEquals(tabs[i], active));
        }
        InvalidateMeasure();
    }

    /// <summary>
    /// A fresh menu is built on each click, and it lists every tab, not just the hidden ones. A
    /// non-SessionTab entry falls back to ToString, and clicking it does nothing.
    /// </summary>
    private void ShowOverflow()
    {
        var menu = new MenuFlyout();
        foreach (Control tab in _tabs)
        {
            var item = new MenuItem { Header = (tab as SessionTab)?.Label ?? tab.ToString() };
            item.Click += (_, _) => (tab as SessionTab)?.Activate();
            menu.Items.Add(item);
        }
        menu.ShowAt(Overflow);
    }

    protected override Size MeasureOverride(Size available)
    {
        _plus.Measure(Size.Infinity);
        // An unbounded width is treated as 4000. Otherwise the room is the width minus MinDrag and
        // the plus button, floored at zero. Example: 800 wide with a 30-wide plus button gives
        // 674.
        double room = double.IsInfinity(available.Width)
            ? 4000d
            : System.Math.Max(0d, available.Width - MinDrag - _plus.DesiredSize.Width);
        int count = _tabs.Count;
        _visible.Clear();
        bool overflowing = false;
        if (count == 0)
        {
            _tabWidth = 0d;
        }
        else if (count * MinTab <= room)
        {
            // With 674 room and 5 tabs, 5 × 120 = 600 fits, so the width is min(240, 134.8) =
            // 134.8 and all 5 are shown.
            _tabWidth = System.Math.Min(MaxTab, room / count);
            _visible.AddRange(_tabs);
        }
        else
        {
            // With 674 room and 7 tabs, (674 − 46) / 120 truncates to 5 tabs at MinTab, and the
            // label reads "+2". At least one tab is always shown, even if it overflows.
            int fit = System.Math.Max(1, (int)((room - 46d) / MinTab));
            _tabWidth = MinTab;
            _visible.AddRange(_tabs.Take(fit));
            // If the active tab falls beyond the fitted prefix, it replaces the last visible slot
            // and the displaced tab joins the hidden ones. This way the active tab is always on
            // screen.
            if (_active != null && !_visible.Contains(_active))
            {
                _visible[_visible.Count - 1] = _active;
            }
            overflowing = true;
            string label = $"+{count - _visible.Count}";
            // Content and IsVisible are written only when they change, so a measure pass does not
            // keep dirtying the layout it is computing.
            if (Overflow.Content as string != label)
            {
                Overflow.Content = label;
            }
        }
        if (Overflow.IsVisible != overflowing)
        {
            Overflow.IsVisible = overflowing;
        }
        foreach (Control tab in _tabs)
        {
            // Hidden tabs are still measured, but at zero width, so they stay in Children without
            // taking space.
            tab.Measure(new Size(_visible.Contains(tab) ? _tabWidth : 0d, available.Height));
        }
        Overflow.Measure(Size.Infinity);
        // The desired width is the visible tabs plus the overflow button (when shown) plus the
        // plus button. The height falls back to 34 when unbounded.
        return new Size(
            _visible.Count * _tabWidth + (Overflow.IsVisible ? Overflow.DesiredSize.Width : 0d) + _plus.DesiredSize.Width,
            double.IsInfinity(available.Height) ? 34d : available.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double x = 0d;
        foreach (Control tab in _tabs)
        {
            // Hidden tabs get a zero-size rect and stop hit testing, so they cannot be clicked
            // while collapsed.
            if (_visible.Contains(tab))
            {
                tab.IsHitTestVisible = true;
                tab.Arrange(new Rect(x, 0d, _tabWidth, final.Height));
                x += _tabWidth;
            }
            else
            {
                tab.IsHitTestVisible = false;
                tab.Arrange(new Rect(x, 0d, 0d, 0d));
            }
        }
        if (Overflow.IsVisible)
        {
            double width = Overflow.DesiredSize.Width;
            // Centred vertically, then lifted 2 units; the plus button below gets the same offset.
            Overflow.Arrange(new Rect(x, (final.Height - Overflow.DesiredSize.Height) / 2d - 2d, width, Overflow.DesiredSize.Height));
            x += width;
        }
        double plusWidth = _plus.DesiredSize.Width;
        _plus.Arrange(new Rect(x, (final.Height - _plus.DesiredSize.Height) / 2d - 2d, plusWidth, _plus.DesiredSize.Height));
        return final;
    }
}

public sealed class SessionTab : Button
{
    private readonly Ellipse _dot;
    private readonly TextBlock _name;
    private readonly Avalonia.Controls.PathIcon _path;
    private readonly System.Action _activate;
    private readonly System.Action _close;

    /// <summary>
    /// Styles and the template are looked up by this key, so the subclass picks up the Button
    /// theme.
    /// </summary>
    protected override System.Type StyleKeyOverride => typeof(Button);

    public Button CloseButton { get; }

    /// <summary>
    /// Empty when the text is null.
    /// </summary>
    public string Label => _name.Text ?? "";

    public SessionTab(string label, string path, Control timer, Badge badge, System.Action activate, System.Action close)
    {
        _dot = new Ellipse { Width = 8d, Height = 8d, VerticalAlignment = VerticalAlignment.Center };
        _name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        _activate = activate;
        _close = close;
        Classes.Add("tab");
        Height = 34d;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Bottom;
        _name.Text = label;
        // The path string picks the icon here and also becomes the initial tooltip through
        // SetState below.
        _path = Ui.Icon(PathIcon(path), 11d, Ui.Brush("ChromeMuted"));

        CloseButton = new Button
        {
            Content = Ui.Icon("IconClose", 10d, null),
            Width = 22d,
            Height = 22d,
            Padding = new Thickness(0d),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(11d),
        };
        CloseButton.Classes.Add("chrome");
        AutomationProperties.SetName(CloseButton, "End the session with " + label);
        ToolTip.SetTip(CloseButton, "End this session");
        // Marking the click handled stops it bubbling to the tab's own Click, so closing does not
        // also activate the tab.
        CloseButton.Click += (_, e) =>
        {
            e.Handled = true;
            _close();
        };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Overwrites the control's Margin with a left-only inset and centres it vertically.
        void Add(Control control, int column, double left = 0d)
        {
            Grid.SetColumn(control, column);
            control.Margin = new Thickness(left, 0d, 0d, 0d);
            control.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(control);
        }

        Add(_dot, 0, 0d);
        Add(_name, 1, 8d);
        Add(_path, 2, 6d);
        timer.Margin = new Thickness(6d, 0d, 0d, 0d);
        Add(timer, 3, 6d);
        Add(badge, 4, 6d);
        Add(CloseButton, 5, 4d);
        Content = grid;
        AutomationProperties.SetName(this, label);
        Click += (_, _) => _activate();
        // New tabs start with the good dot, and the tooltip reads the path, then "Connected".
        SetState(path, "Connected", true);
    }

    public void Activate()
    {
        _activate();
    }

    private static string PathIcon(string path)
    {
        // Case-insensitive, and null falls to the default. Example: "LAN" maps to IconNetwork,
        // while "relay" or "tcp" map to IconCloud.
        switch ((path ?? "").ToLowerInvariant())
        {
            case "relay":
            case "tcp":
            case "relay-tcp":
                return "IconCloud";
            case "lan":
                return "IconNetwork";
            default:
                return "IconBolt";
        }
    }

    public void SetState(string tip, string status, bool good)
    {
        _dot.Fill = Ui.Brush(good ? "StatGood" : "StatWarn");
        // The status goes on a second tooltip line, and only when it is non-empty.
        ToolTip.SetTip(this, string.IsNullOrEmpty(status) ? tip : tip + "\n" + status);
    }

    public void SetPath(string path)
    {
        _path.Data = (Geometry)Application.Current.FindResource(PathIcon(path));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        // A middle-button release closes the tab and returns before the base Button handling runs.
        if (e.InitialPressMouseButton == MouseButton.Middle)
        {
            e.Handled = true;
            _close();
            return;
        }
        base.OnPointerReleased(e);
    }
}
