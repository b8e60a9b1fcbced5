/*
 * Shows a modal card over a scrim that walks the user through the two macOS permissions, with the
 * checks themselves done by a hosted MacPermissionsPanel. The panel's events drive the view.
 * ScreenAsked reveals the reopen hint and button, ReopenNeeded reveals only the button, and
 * Changed relabels Done and hides "Not now" once everything is allowed. Both closing buttons go
 * through Close, which stops the panel before raising CloseRequested for the host to remove the
 * view.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>The Mac setup and repair window: the two macOS permissions remote help needs.
/// "Not now" closes it; the user can come back from Settings.</summary>
public sealed class MacSetupView : Grid
{
    /// <summary>
    /// Holds the permission state; the view only reads its AllAllowed, ScreenAllowed and
    /// InputAllowed and listens to its events.
    /// </summary>
    private readonly MacPermissionsPanel _panel;
    private readonly Button _done, _later;
    private readonly Button _reopen;
    private readonly TextBlock _reopenHint;
    /// <summary>
    /// Raised only by Close, after the panel has been stopped.
    /// </summary>
    public event System.Action? CloseRequested;

    /// <summary>True when the window should open on its own: macOS, a permission missing, and
    /// not switched off through the environment.</summary>
    public static bool Needed(HostStatus st)
        => OperatingSystem.IsMacOS() && (!st.ScreenPermission || !st.InputPermission)
           && Environment.GetEnvironmentVariable("DORBENOR_NO_MAC_SETUP") != "1";

    public MacSetupView(EngineClient engine, HostStatus st)
    {
        // The grid itself carries the scrim, so it covers whatever lies behind the centred card.
        Background = Ui.Brush("Scrim");

        var body = new StackPanel { Spacing = 14 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        head.Children.Add(Ui.Icon("IconLock", 22, Ui.Brush("BrandRed")));
        head.Children.Add(Ui.Text("Set up Obletia on this Mac", 18, FontWeight.SemiBold, Ui.Brush("Heading")));
        body.Children.Add(head);

        body.Children.Add(Ui.Text(
            "So a technician you accept can help you, macOS needs your OK for " +
            "two things. Only you can allow them, and remote access still stays off until you " +
            "switch it on. You can come back here any time from ⚙ Settings › Permissions.",
            13.5, FontWeight.Normal));

        _panel = new MacPermissionsPanel(engine, st);
        body.Children.Add(_panel);

        _reopenHint = Ui.Text("Allowed screen sharing but the technician still sees black? " +
                              "Click Reopen Obletia.", 12);
        _reopenHint.Classes.Add("muted");
        // Hidden until the panel raises ScreenAsked.
        _reopenHint.IsVisible = false;
        body.Children.Add(_reopenHint);

        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // "Not now" and Done both call Close, so the panel is stopped on either path.
        _later = Ui.Btn("Not now", "", () => Close());
        _reopen = Ui.Btn("Reopen Obletia", "", MacPermissionsPanel.Reopen);
        // Hidden until the panel raises ScreenAsked or ReopenNeeded.
        _reopen.IsVisible = false;
        _done = Ui.Btn("Done", "primary", () => Close());
        stack.Children.Add(_later);
        stack.Children.Add(_reopen);
        stack.Children.Add(_done);
        body.Children.Add(stack);

        // Height is capped at 680 and horizontal scrolling is off, so long text wraps within the
        // 600-wide card and scrolls vertically.
        Children.Add(new Border
        {
            Classes = { "card", "modal" }, Width = 600,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new ScrollViewer { MaxHeight = 680, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = body },
        });

        AutomationProperties.SetName(this, "Set up Obletia on this Mac");

        _panel.ScreenAsked += () => { _reopenHint.IsVisible = true; _reopen.IsVisible = true; };
        _panel.ReopenNeeded += () => _reopen.IsVisible = true;
        _panel.Changed += UpdateButtons;
        // Called once here so the buttons match the panel's starting state before any Changed
        // event.
        UpdateButtons();
    }

    public MacPermissionsPanel Panel => _panel;
    public Button DoneButton => _done;

    public bool ScreenAllowed => _panel.ScreenAllowed;
    public bool InputAllowed => _panel.InputAllowed;

    private void UpdateButtons()
    {
        // Example: with both permissions allowed this shows "Done" and hides "Not now"; with
        // either missing it shows "Done for now" and "Not now" stays visible.
        _done.Content = _panel.AllAllowed ? "Done" : "Done for now";
        _later.IsVisible = !_panel.AllAllowed;
    }

    public void Close()
    {
        // Stopped before the event so the panel is idle by the time the host tears the view down.
        _panel.Stop();
        CloseRequested?.Invoke();
    }
}
