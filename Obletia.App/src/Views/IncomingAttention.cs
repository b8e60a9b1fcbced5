using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Obletia.Core;

namespace Obletia.App.Views;

// A request that appears while the person is away from Obletia (window hidden,
// minimised, or not active) must reach them: a desktop notification, the main window
// brought up and held above the others, and a small card beside it.
public static class IncomingAttention
{
    static Window? _pinned;      // the window presently held above, null when free
    static bool _wasTopmost;     // how it was before, so it can be put back

    public static bool Holding => _pinned is not null;

    // inView: already on the tab asking. That needs no more.
    public static void Show(Window w, Prompt p, bool inView, Action show, Action decline)
    {
        // Away covers three cases: minimised, hidden, or shown but not the active window. Only
        // when none holds and the person is already on the asking tab does nothing more happen.
        var away = w.WindowState == WindowState.Minimized || !w.IsActive || !w.IsVisible;
        if (!away && inView) return;

        var who = string.IsNullOrWhiteSpace(p.Name) ? "Someone" : p.Name;
        if (away)
        {
            DesktopNotify.Show("Incoming connection (Obletia)", $"{who} wants to connect to this computer. Open Obletia to accept or decline.");
            // Raising the window happens only when away. When it is in front but on another tab,
            // only the card is raised.
            Hold(w);
        }

        IncomingCard.Show(
            w, p,
            show: () => { ChatAttention.BringForward(w); show(); },
            decline: decline);
    }

    // Done, whichever way it ended: answered, cancelled, or it lapsed. Closes the card
    // and puts the window back as it was.
    public static void Done(Window w)
    {
        IncomingCard.CloseCurrent();
        // Done can be called when nothing was held, for example for a request that arrived while
        // the window was active. Then only the card closes.
        if (_pinned is not { } held) return;
        // Clear the pin before touching Topmost, so a throw in the setter still leaves Holding
        // false.
        _pinned = null;
        // Topmost is restored only if it was off before the hold. A window that was already
        // topmost keeps it.
        try { if (!_wasTopmost) held.Topmost = false; } catch { }
        // Not brought back. The card is gone, the window stays where it is.
    }

    static void Hold(Window w)
    {
        try
        {
            if (w.WindowState == WindowState.Minimized)
                w.WindowState = AppPrefs.Current.WindowMaximized ? WindowState.Maximized : WindowState.Normal;
            if (!w.IsVisible) w.Show();
            // Only the first hold records the prior Topmost. A second request while held would
            // otherwise record true, which is the held state, and the window would never be put
            // back.
            if (_pinned is null) { _wasTopmost = w.Topmost; _pinned = w; }
            w.Topmost = true;
            w.Activate();
        }
        catch { }
    }
}

// A small borderless card in the bottom right corner of the screen, above other
// windows and without taking focus, with Decline and Show request and the time left.
public sealed class IncomingCard : Window
{
    public static IncomingCard? Current { get; private set; }
    // Text shown on the card most recently raised, which can outlive it. Lets a caller
    // confirm a specific request has shown rather than assume that a card exists.
    public static string? LastWho { get; private set; }
    /// <summary>
    /// Reads the live text block, so it follows the latest request when the card is reused.
    /// </summary>
    public string Who => _who.Text ?? "";
    readonly TextBlock _who, _badge, _left;
    DispatcherTimer? _timer;
    Action? _show;
    Action? _decline;

    IncomingCard()
    {
        _who = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 15, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        _badge = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        _left = new TextBlock { Classes = { "muted" }, FontSize = 11.5, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };

        Title = "Obletia incoming connection";
        SystemDecorations = SystemDecorations.None;
        Topmost = true;
        ShowActivated = false;      // must not steal the keystrokes typed into the app
        ShowInTaskbar = false;
        CanResize = false;
        Width = 340;
        SizeToContent = SizeToContent.Height;
        Background = Avalonia.Media.Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];

        var head = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(Ui.Icon("IconKey", 14, Ui.Brush("BrandRed")));
        head.Children.Add(new TextBlock { Text = "INCOMING CONNECTION", Classes = { "muted" }, FontSize = 11.5, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center });

        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        // Take the action before CloseCard, then invoke it after the card is closed, so a callback
        // that raises a new card does not have that card closed under it.
        row.Children.Add(Ui.Btn("Decline", "", () => { var d = _decline; CloseCard(); d?.Invoke(); }));
        row.Children.Add(Ui.Btn("Show request", "primary", () => { var s = _show; CloseCard(); s?.Invoke(); }));
        var actions = new DockPanel { Margin = new global::Avalonia.Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(row, global::Avalonia.Controls.Dock.Right);
        actions.Children.Add(row);
        actions.Children.Add(_left);

        var body = new StackPanel { Spacing = 4 };
        body.Children.Add(head);
        body.Children.Add(_who);
        body.Children.Add(_badge);
        body.Children.Add(new TextBlock { Text = "wants to connect to this computer.", TextWrapping = TextWrapping.Wrap });
        body.Children.Add(actions);

        var card = new Border
        {
            Background = Ui.Brush("CardBg"),
            BorderBrush = Ui.Brush("BrandRed"),
            BorderThickness = new global::Avalonia.Thickness(1.5),
            CornerRadius = new global::Avalonia.CornerRadius(14),
            Padding = new global::Avalonia.Thickness(14, 12),
            Margin = new global::Avalonia.Thickness(10),
            BoxShadow = Ui.Shadow("ShadowFloat")
        };
        card.Child = body;
        Content = card;

        Opened += (_, _) => Place();
    }

    // Bottom right of the working area, which already excludes the taskbar.
    void Place()
    {
        try
        {
            var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (screen is null) return;
            var wa = screen.WorkingArea;
            var s = screen.Scaling;
            // Bounds can still be zero when Opened fires, before layout has sized the card, so 150
            // is used as a floor. For example, with a height of 150, a width of 340 and scaling 2,
            // the card sits 712 px left of and 332 px above the bottom-right corner.
            var h = Math.Max(Bounds.Height, 150);
            Position = new global::Avalonia.PixelPoint(
                wa.Right - (int)((Width + 16) * s),
                wa.Bottom - (int)((h + 16) * s));
        }
        catch { }
    }

    // Reuses the card that is up, if any, fills it with this request and restarts
    // its countdown.
    public static IncomingCard Show(Window owner, Prompt p, Action show, Action decline)
    {
        Current ??= new IncomingCard();
        // The tick closure captures this local rather than Current. CloseCard sets Current to
        // null, and a later tick would otherwise fail.
        var card = Current;
        Current._who.Text = string.IsNullOrWhiteSpace(p.Name) ? "Someone" : p.Name;
        LastWho = Current._who.Text;
        Current._badge.Text = p.Verified ? $"✓ Verified{(string.IsNullOrEmpty(p.Company) ? "" : " — " + p.Company)}"
                                         : $"⚠ Not verified{(string.IsNullOrEmpty(p.Company) ? "" : " — " + p.Company)}";
        Current._badge.Foreground = Ui.Brush(p.Verified ? "Good" : "WarnInk");
        Current._show = show;
        Current._decline = decline;

        // Stop the old countdown before replacing it, or two timers would keep writing to the same
        // label.
        Current._timer?.Stop();
        void tick()
        {
            var left = (int)(DateTimeOffset.FromUnixTimeSeconds(p.Expires) - DateTimeOffset.UtcNow).TotalSeconds;
            // An Expires of 0 or less means no deadline, so the label stays empty. A deadline
            // already passed shows 0 rather than a negative count.
            card._left.Text = p.Expires > 0 ? $"Declines in {Math.Max(0, left)} s" : "";
        }
        tick();
        Current._timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        Current._timer.Tick += (_, _) => tick();
        Current._timer.Start();

        if (!Current.IsVisible) Current.Show();
        // Already here: reposition only, and do not steal focus.
        else Current.Place();

        // One close handler per owner, however often the card is shown or reused.
        owner.Closed -= OwnerClosed;
        owner.Closed += OwnerClosed;
        return Current;
    }

    void CloseCard()
    {
        _timer?.Stop();
        // Current is cleared only when it still points at this card, so closing an older card
        // never drops a newer one.
        if (Current == this) Current = null;
        Close();
    }

    public static void CloseCurrent() => Current?.CloseCard();

    static void OwnerClosed(object? sender, EventArgs e) => CloseCurrent();
}
