/*
 * Builds the flyout menu behind a session's display button. It offers fit or stretch picture
 * options and, when the agent supports resolution changes and control is granted, items to match
 * the window size, step up or down, pick a listed mode, or return to the original resolution. The
 * menu is rebuilt from scratch each time it opens and after each engine reply. The mode list and
 * the current and original sizes come from "view.modes", and every size change goes through
 * "view.resolution". With the follow-window preference on, the window is matched once 1.5 seconds
 * after construction and again after each pause in resizing; _lastAsked stops the same size from
 * being requested twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Obletia.Core;

namespace Obletia.App.Views;

/// Picture ▸ resolution menu for a remote session.
public sealed class DisplayMenu {
    private readonly SessionView _view;
    private readonly EngineClient _engine;
    private readonly ViewSession _info;

    public readonly Button Button;

    /// <summary>
    /// Deduplicated and sorted largest area first; the list stays empty until LoadModes succeeds,
    /// and Build then shows "Loading…".
    /// </summary>
    private List<(int W, int H)> _modes = new();
    /// <summary>
    /// (0, 0) means the size isn't known yet; Build and MatchWindow test W &gt; 0 for this.
    /// </summary>
    private (int W, int H) _current = (0, 0);
    /// <summary>
    /// The size reported as the original one, used only in the label of the "Back to original"
    /// item.
    /// </summary>
    private (int W, int H) _original = (0, 0);

    private readonly MenuFlyout _menu = new();

    public DisplayMenu(SessionView view, EngineClient engine, ViewSession info) {
        _view = view;
        _engine = engine;
        _info = info;

        // The click action is empty because the attached flyout opens the menu itself.
        Button = Ui.IconBtn("IconRemote", "Display", "float", () => { });
        AutomationProperties.SetName(Button, "Display and resolution");
        ToolTip.SetTip(Button, "Fit or fill the window, and the remote screen's resolution");
        Button.Flyout = _menu;
        // Build draws the menu at once from the stored values, then LoadModes fetches fresh sizes
        // and builds it again; its task isn't awaited.
        _menu.Opening += (_, _) => { Build(); LoadModes(); };
        Build();
        if (AppPrefs.Current.MatchWindowResolution && CanResize) {
            DispatcherTimer.RunOnce(() => MatchWindow(), TimeSpan.FromSeconds(1.5));
        }

        // Keep the resolution in step with the window: wait for a quiet spell.
        view.ScreenHost.PropertyChanged += (_, e) => {
            if (e.Property != Visual.BoundsProperty) return;
            if (!AppPrefs.Current.MatchWindowResolution || !CanResize) return;
            // Debounce: the timer is created on the first bounds change, and each later change
            // restarts it. MatchWindow therefore runs only after 900 ms without a change, and the
            // tick stops the timer so it fires once.
            resizeTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(900), DispatcherPriority.Background,
                (_, _) => { resizeTimer!.Stop(); _ = MatchWindow(); });
            resizeTimer.Stop();
            resizeTimer.Start();
        };
    }
    private DispatcherTimer? resizeTimer;

    /// Needs the agent's resolution feature and control of the computer.
    public bool CanResize =>
        _info.Features.Contains(Feature.Resolution) && _info.Granted.Control;

    /// The window's size in device pixels.
    public (int W, int H) WindowPixels() {
        var b = _view.ScreenHost.Bounds;
        // RenderScaling turns layout units into device pixels, for example 800×600 bounds at
        // scaling 2 give 1600×1200. With no top level the scale is taken as 1.
        double s = TopLevel.GetTopLevel(_view)?.RenderScaling ?? 1;
        return ((int)Math.Round(b.Width * s), (int)Math.Round(b.Height * s));
    }

    private void Build() {
        _menu.Items.Clear();
        var p = AppPrefs.Current;
        MenuItem Check(string text, bool on, Action act) {
            var item = new MenuItem { Header = text, ToggleType = MenuItemToggleType.CheckBox, IsChecked = on };
            item.Click += (_, _) => act();
            return item;
        }
        _menu.Items.Add(Check("Fit to window (no stretching)", !p.PictureFill, () => SetFill(false)));
        _menu.Items.Add(Check("Stretch to fill the window", p.PictureFill, () => SetFill(true)));
        _menu.Items.Add(new Separator());
        // Without resize support the menu ends after the picture options, with one disabled item
        // whose text depends on whether control was granted.
        if (!CanResize) {
            _menu.Items.Add(new MenuItem {
                Header = _info.Granted.Control
                    ? "Resolution: this computer's Obletia can't change it (update it)"
                    : "Resolution: needs control of the computer",
                IsEnabled = false,
            });
            return;
        }
        var setWindow = new MenuItem { Header = "Set resolution to this window's size" };
        setWindow.Click += (_, _) => MatchWindow();
        _menu.Items.Add(setWindow);
        // Toggles and saves the preference; turning it on matches the window right away.
        _menu.Items.Add(Check("Follow the window when I resize it", p.MatchWindowResolution, () => {
            p.MatchWindowResolution = !p.MatchWindowResolution; p.Save();
            if (p.MatchWindowResolution) MatchWindow();
        }));
        var up = _current.W > 0 ? Next(_modes, _current, +1) : null;
        var down = _current.W > 0 ? Next(_modes, _current, -1) : null;
        // Stays enabled while no modes are loaded, because Step loads them before choosing a
        // neighbour.
        var more = new MenuItem {
            Header = up is { } u ? $"Higher resolution ({Size(u)})" : "Higher resolution",
            IsEnabled = up != null || _modes.Count == 0,
        };
        more.Click += (_, _) => Step(+1);
        ToolTip.SetTip(more, "More fits on the remote screen; text and icons get smaller");
        var less = new MenuItem {
            Header = down is { } d ? $"Lower resolution ({Size(d)})" : "Lower resolution",
            IsEnabled = down != null || _modes.Count == 0,
        };
        less.Click += (_, _) => Step(-1);
        ToolTip.SetTip(less, "Text and icons get bigger; less fits on the remote screen");
        _menu.Items.Add(more);
        _menu.Items.Add(less);
        var res = new MenuItem {
            Header = _current.W > 0 ? $"Current resolution: {Size(_current)}" : "Resolution",
        };
        if (_modes.Count == 0)
            res.Items.Add(new MenuItem { Header = "Loading…", IsEnabled = false });
        foreach (var mode in _modes) {
            var item = new MenuItem {
                Header = $"{mode.W}×{mode.H}",
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = mode.W == _current.W && mode.H == _current.H,
            };
            item.Click += (_, _) => Set(mode.W, mode.H);
            res.Items.Add(item);
        }
        _menu.Items.Add(res);
        var back = new MenuItem {
            Header = _original.W > 0 ? $"Back to original ({Size(_original)})" : "Back to original resolution",
        };
        // Turns following off first, because otherwise the next resize would request the window's
        // size again; Set(0, 0) asks for the original resolution.
        back.Click += (_, _) => {
            if (p.MatchWindowResolution) { p.MatchWindowResolution = false; p.Save(); }
            Set(0, 0);
        };
        _menu.Items.Add(back);
    }

    /// <summary>
    /// Saves the choice so later sessions start with it, and applies it to the current screen at
    /// once.
    /// </summary>
    private void SetFill(bool fill) {
        var p = AppPrefs.Current;
        p.PictureFill = fill;
        p.Save();
        _view.Screen.Fill = fill;
    }

    /// <summary>
    /// Does nothing without resize support; a failure shows on the status line and leaves the
    /// earlier sizes in place.
    /// </summary>
    private async Task LoadModes() {
        if (!CanResize) return;
        try {
            var res = await _engine.CallAsync("view.modes",
                new { sid = _info.Id, monitor = _view.Screen.Monitor });
            _modes = Modes(res?["modes"]);
            _current = Size(res?["current"]);
            _original = Size(res?["original"]);
            Build();
        } catch (Exception e) { _view.SetStatus($"Resolution: {e.Message}"); }
    }

    /// <summary>
    /// For example [1920×1080, 1280×720, 1920×1080, 0×0] gives [1920×1080, 1280×720]: zero sizes
    /// are dropped, repeats are removed and the rest are sorted by area, largest first. Anything
    /// that isn't an array gives an empty list.
    /// </summary>
    public static List<(int W, int H)> Modes(JsonNode? n) =>
        n is JsonArray a
            ? a.Select(Size).Where(s => s.W > 0 && s.H > 0).Distinct()
                .OrderByDescending(s => s.W * s.H).ToList()
            : new();

    /// <summary>
    /// A missing node or a missing w or h field reads as 0.
    /// </summary>
    private static (int W, int H) Size(JsonNode? n) =>
        (n?["w"]?.GetValue<int>() ?? 0, n?["h"]?.GetValue<int>() ?? 0);

    /// <summary>
    /// Neighbours are compared by area only. With modes 1280×720, 1920×1080 and 2560×1440 and a
    /// current size of 1920×1080, +1 gives 2560×1440 and −1 gives 1280×720. From 2560×1440, +1
    /// finds nothing, the default (0, 0) fails the W &gt; 0 test, and null is returned.
    /// </summary>
    public static (int W, int H)? Next(List<(int W, int H)> modes, (int W, int H) current, int dir) {
        if (modes.Count == 0) return null;
        int area = current.W * current.H;
        var ordered = modes.OrderBy(m => m.W * m.H).ToList();
        if (dir > 0) {
            var bigger = ordered.FirstOrDefault(m => m.W * m.H > area);
            return bigger.W > 0 ? bigger : null;
        }
        var smaller = ordered.LastOrDefault(m => m.W * m.H < area);
        return smaller.W > 0 ? smaller : null;
    }

    private async Task Step(int dir) {
        // Loads the modes first when none are known, so a step can be taken before the menu has
        // ever finished loading.
        if (_modes.Count == 0) await LoadModes();
        if (Next(_modes, _current, dir) is var m && m.HasValue) await Set(m.Value.W, m.Value.H);
        else _view.SetStatus(dir > 0
            ? "That's the remote screen's largest resolution."
            : "That's the remote screen's smallest resolution.");
    }

    public async Task MatchWindow() {
        var (w, h) = WindowPixels();
        // A Mac remote reports backing pixels: the same screen is twice as
        // many pixels on a retina display. Change the mode, not the points.
        if (_info.Os?.Contains("darwin", StringComparison.OrdinalIgnoreCase) == true) {
            if (_current.W == 0) await LoadModes();
            var monitor = _info.Monitors.FirstOrDefault(m => m.Id == _view.Screen.Monitor)
                          ?? _info.Monitors.FirstOrDefault();
            if (monitor is { W: > 0 } && _current.W > 0 && monitor.W > _current.W) {
                // For example a monitor listed as 2880 wide with a current mode 1440 wide gives a
                // ratio of 2, so a 1600×1000 window asks for 800×500.
                var ratio = (double)monitor.W / _current.W;
                (w, h) = ((int)(w / ratio), (int)(h / ratio));
            }
        }
        // Too small to be worth asking for.
        if (w < 320 || h < 240) return;
        // _lastAsked is set before the request, so resize ticks that arrive while it is pending
        // don't repeat the same size.
        if (w == _lastAsked.W && h == _lastAsked.H) return;
        _lastAsked = (w, h);
        await Set(w, h);
    }
    /// <summary>
    /// default (0, 0) means no window size is being remembered, so the next match is always sent.
    /// </summary>
    private (int W, int H) _lastAsked;

    private async Task Set(int w, int h) {
        try {
            var res = await _engine.CallAsync("view.resolution",
                new { sid = _info.Id, monitor = _view.Screen.Monitor, w, h });
            // Shows the size the engine reports back, which can differ from the one asked for; a
            // reply of 0×0 is shown as the original resolution.
            _current = Size(res);
            // Any other size asked for (a mode, a step, or 0×0 for the original resolution) clears
            // the last size, so the next window match is sent even if it equals an earlier one.
            if ((w, h) != _lastAsked) _lastAsked = default;
            Build();
            _view.SetStatus(_current.W > 0
                ? $"Remote screen: {_current.W}×{_current.H}"
                : "Remote screen: original resolution");
        } catch (Exception e) { _lastAsked = default; _view.SetStatus($"Resolution: {e.Message}"); }
    }

    /// <summary>
    /// Formats a size for menu labels, for example (1920, 1080) gives "1920×1080".
    /// </summary>
    internal static string Size((int W, int H) m) => $"{m.W}×{m.H}";
}
