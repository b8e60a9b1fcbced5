using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;

namespace Obletia.App.Views;

/// <summary>
/// A small always-on-top chat message card that appears when someone writes: "Open chat" opens the
/// chat, or the card goes away once its owner window is activated again. The card floats over the
/// bottom-right of the working area and takes no focus when shown.
/// </summary>
public sealed class ChatBubble : Window
{
    /// <summary>
    /// This is replaced on every Show, so "Open chat" runs the newest caller's action.
    /// </summary>
    private Action? _open;
    /// <summary>There is only ever ONE of these on a customer's screen. A second colleague writing must
    /// update it, not stack another card on top of it — otherwise the first one is too far away to
    /// click and stays forever (auto-dismiss only ever closes the LAST one shown).</summary>
    public static ChatBubble? Current { get; private set; }
    /// <summary>Tests read the bubble's real text through here: the last text the bubble was ever asked
    /// to show, whether still in view or not.</summary>
    public static string? LastMessage { get; private set; }
    /// <summary>Who writes, and what they wrote — so a test states the CONTENT of the bubble, not
    /// "a bubble opened".</summary>
    public string From => _who.Text ?? "";
    public string Message => _text.Text ?? "";
    private readonly TextBlock _who = new() { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, MaxLines = 4,
        TextTrimming = TextTrimming.CharacterEllipsis };

    /// <summary>Always built on the UI thread — it opens a Window.</summary>
    private ChatBubble()
    {
        Title = "Obletia chat";
        SystemDecorations = SystemDecorations.None;
        Topmost = true;
        // With this off, showing the card never takes focus away from the window the user is
        // typing in.
        ShowActivated = false;
        ShowInTaskbar = false;
        CanResize = false;
        Width = 320;
        // The width is fixed at 320. The height follows the text, up to four lines of message.
        SizeToContent = SizeToContent.Height;
        Background = Brushes.Transparent;
        // The window itself is transparent, so only the rounded card, with its margin and shadow,
        // is visible.
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };

        // The action is captured first, then the card closes, then the action runs.
        var open = Ui.IconBtn("IconChat", "Open chat", "primary", () => { var o = _open; CloseBubble(); o?.Invoke(); });
        var close = new Button { Classes = { "flat" }, Content = Ui.Icon("IconClose", 12, null), Padding = new Thickness(6), VerticalAlignment = VerticalAlignment.Top };
        AutomationProperties.SetName(close, "Close");
        close.Click += (_, _) => CloseBubble();
        // ONE aligned row: the sender on the left, close on the right.
        var head = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        var icon = Ui.Icon("IconChat", 16, Ui.Brush("BrandRedDark"));
        icon.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(icon, Dock.Left);
        head.Children.Add(icon);
        head.Children.Add(_who);

        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(head);
        body.Children.Add(_text);
        open.HorizontalAlignment = HorizontalAlignment.Right;
        body.Children.Add(open);

        var card = new Border { Background = Ui.Brush("CardBg"), BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 10), Margin = new Thickness(10),
            BoxShadow = Ui.Shadow("ShadowFloat"), Child = body };
        Content = card;
        // Position is set once the window is open, when a screen and bounds are available.
        Opened += (_, _) => Place();
    }

    private void Place()
    {
        try
        {
            var scr = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (scr is null) return;
            var wa = scr.WorkingArea;
            double s = scr.Scaling;
            double pad = 16;
            // A minimum of 130 covers the case where layout has not measured the card yet.
            double h = Math.Max(Bounds.Height, 130);
            // WorkingArea is in pixels and the sizes are in DIPs, hence the scaling. At 1.5, the
            // left edge is (320+16)×1.5 = 504 px in from the right.
            Position = new PixelPoint(wa.Right - (int)((Width + pad) * s), wa.Bottom - (int)((h + pad) * s));
        }
        catch { }
    }

    public static ChatBubble Show(Window owner, string from, string text, Action open)
    {
        // An existing card is reused, so a second sender updates it instead of stacking another.
        var win = Current ?? new ChatBubble();
        Current = win;
        win._who.Text = from;
        win._text.Text = text;
        win._open = open;
        LastMessage = text;
        // The first show places the card through Opened. An already-visible card is re-placed
        // because new text can change its height.
        if (!win.IsVisible)
            win.Show();
        else
            win.Place();
        // Closes when the user comes back to the owner window; the handler takes itself off again.
        owner.Activated -= LetGoOfIt;
        owner.Activated += LetGoOfIt;
        // One close handler per owner, however many messages come.
        owner.Closed -= OwnerClosed;
        owner.Closed += OwnerClosed;
        return win;
        void LetGoOfIt(object? _, EventArgs __)
        {
            // The handler removes itself on the first activation, so it closes the card only once.
            owner.Activated -= LetGoOfIt;
            CloseCurrent();
        }
    }

    private void CloseBubble()
    {
        // Current is cleared only when this card is the current one, so closing an older card
        // never drops the newer one.
        if (Current == this) Current = null;
        Close();
    }

    /// <summary>
    /// Does nothing when no card is showing.
    /// </summary>
    public static void CloseCurrent() => Current?.CloseBubble();

    static void OwnerClosed(object? sender, EventArgs e) => CloseCurrent();
}
