using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>
/// Browser-drawn shapes shown on the caller's screen (host.draw), one ghost-ink layer per
/// monitor across all displays. A finished mark stays up for 4 s, the last second of it
/// fading out. Laser points fade out over 0.6 s once they end; clear drops everything at once.
/// </summary>
public sealed class DrawOverlay
{
    readonly EngineClient _engine;
    readonly Func<Screens?> _screens;
    readonly DrawMarks _marks = new();
    readonly Dictionary<int, DrawWindow> _windows = new();
    List<(int Id, int W, int H, bool Primary)>? _monitors; // host.monitors, loaded lazily
    DispatcherTimer? _tick;   // repaint cadence only while something has a countdown running

    public DrawMarks Marks => _marks;

    /// <summary>Monitors with a draw layer open.</summary>
    public IEnumerable<int> OpenMonitors => _windows.Where(w => w.Value.IsVisible).Select(w => w.Key);

    /// <summary>Owner supplies a shared engine event hook and a screens accessor (either window).</summary>
    public DrawOverlay(EngineClient engine, Func<Screens?> screens)
    {
        _engine = engine;
        _screens = screens;
        engine.Event += (name, data) =>
        {
            // Events can arrive off the UI thread; all mark and window state is touched only on
            // the dispatcher.
            if (name == "host.draw" && data is not null) Dispatcher.UIThread.Post(() => Apply(data));
            // An ended session must not leave its ink up.
            else if (name == "host.session.ended" && data?["session"]?.ToString() is { } sid)
                Dispatcher.UIThread.Post(() => EndSession(sid));
        };
    }

    /// <summary>A host.draw event message: `session`, `id`, `op` (stroke|clear), and for strokes
    /// `tool`, `mon`, `color`, `pts` [[x,y]] normalized to that monitor, `end`.</summary>
    public void Apply(JsonNode d)
    {
        // A missing session id becomes the empty string, so such marks share one group and are
        // cleared together.
        var sid = d["session"]?.ToString() ?? "";
        if (d["op"]?.ToString() == "clear")
        {
            _marks.Clear(sid);
            Refresh();
            return;
        }
        // Coordinates are clamped to 0..1 and NaN becomes 0, so a bad point paints at the monitor
        // edge rather than off-window.
        var mon = d["mon"]?.GetValue<int>() ?? 0;
        var pts = new List<Point>();
        if (d["pts"] is JsonArray arr)
            foreach (var node in arr)
                if (node is JsonArray xy && xy.Count == 2)
                    pts.Add(new Point(DrawMarks.Clamp(xy[0].GetValue<double>()), DrawMarks.Clamp(xy[1].GetValue<double>())));
        // An id of 0 or an unknown tool is dropped inside DrawMarks.Apply.
        _marks.Apply(sid, d["id"]?.GetValue<uint>() ?? 0, d["tool"]?.ToString() ?? "",
            mon, d["color"]?.GetValue<int>() ?? 0, pts, d["end"]?.GetValue<bool>() ?? false,
            DateTimeOffset.UtcNow);
        // Screen mapping needs host.monitors; it is fetched once, only when a mark targets a
        // monitor without a window yet. While the call is pending, Refresh opens no window, so a
        // mark is not put on the wrong screen; the load's own Refresh opens it.
        if (_marks.Monitors.Any(m => !_windows.ContainsKey(m)) && _monitors is null)
            _ = LoadMonitors();
        Refresh();
    }

    public void EndSession(string sid)
    {
        _marks.Clear(sid);
        Refresh();
    }

    async Task LoadMonitors()
    {
        try
        {
            var result = await _engine.CallAsync("host.monitors");
            _monitors = result is JsonArray arr
                ? arr.Select(m => (m!["id"].GetValue<int>(), m["w"]?.GetValue<int>() ?? 0,
                    m["h"]?.GetValue<int>() ?? 0, m["primary"]?.GetValue<bool>() ?? false)).ToList()
                : new List<(int, int, int, bool)>();
        }
        catch (EngineException) { _monitors = new(); }
        // Windows skipped earlier for lack of a screen get another chance once the monitor list
        // arrives; an engine failure leaves an empty list so the load is not retried forever.
        Refresh();
    }

    /// <summary>The screen a monitor id draws onto: an unknown or primary monitor maps to the
    /// primary screen; any other maps onto the non-primary screens of the same physical size
    /// (all non-primary screens when none match), ordered left to right, by its rank among the
    /// non-primary monitors of that size ordered by id; ranks past the end take the last.</summary>
    public static Screen? ScreenFor(int mon, IReadOnlyList<Screen> screens,
        IReadOnlyList<(int Id, int W, int H, bool Primary)> monitors)
    {
        if (screens.Count == 0) return null;
        static bool Primary(Screen s) => s.IsPrimary;
        var primary = screens.FirstOrDefault(Primary) ?? screens[0];
        var target = monitors.FirstOrDefault(m => m.Id == mon);
        // The tuple default (0, 0, 0, false) is what FirstOrDefault yields for an id not in the
        // list, so an unknown monitor falls back to the primary screen, as does a single-screen
        // setup.
        if (target == (0, 0, 0, false) || target.Primary || screens.Count == 1) return primary;
        var live = monitors.Where(m => !m.Primary && m.W == target.W && m.H == target.H)
            .OrderBy(m => m.Id).ToList();
        var candidates = screens.Where(s => !s.IsPrimary && s.Bounds.Width == target.W
            && s.Bounds.Height == target.H).OrderBy(s => s.Bounds.X).ToList();
        if (candidates.Count == 0)
            candidates = screens.Where(s => !s.IsPrimary).OrderBy(s => s.Bounds.X).ToList();
        // IndexOf returns -1 when the target is missing from the size-matched list; clamping to 0
        // picks the leftmost candidate instead of throwing.
        var pos = Math.Max(0, live.IndexOf(target));
        // A rank past the candidate count takes the last screen, e.g. the third 1920x1080 monitor
        // with only two matching screens lands on the right-hand one.
        return candidates.Count > 0 ? candidates[Math.Min(pos, candidates.Count - 1)] : primary;
    }

    void Refresh()
    {
        var now = DateTimeOffset.UtcNow;
        // Pruning before walking monitors lets a monitor whose last mark just faded out lose its
        // window in the same pass.
        _marks.Prune(now);
        var screens = _screens();
        foreach (var mon in _marks.Monitors)
        {
            if (!_windows.TryGetValue(mon, out var w))
            {
                var screen = screens is null || _monitors is null ? null : ScreenFor(mon, screens.All, _monitors);
                // With no screens available, or the monitor list not loaded yet, the mark keeps its
                // state and is retried on the next Refresh.
                if (screen is null) continue;
                w = new DrawWindow(screen, _marks, mon);
                _windows[mon] = w;
            }
            if (!w.IsVisible) w.Show();
            w.Canvas.InvalidateVisual();
        }
        // ToList snapshots the dictionary so closed windows can be removed while iterating.
        foreach (var (mon, w) in _windows.ToList())
            if (!_marks.Monitors.Contains(mon))
            {
                w.Close();
                _windows.Remove(mon);
            }
        // The 33 ms timer, about 30 frames a second, runs only while marks exist, so fades advance
        // and pruning happens without input; it stops once the last mark is gone.
        if (_marks.Count > 0 && _tick is null)
        {
            _tick = new() { Interval = TimeSpan.FromMilliseconds(33) };
            _tick.Tick += (_, _) => Refresh();
            _tick.Start();
        }
        else if (_marks.Count == 0 && _tick is not null)
        {
            _tick.Stop();
            _tick = null;
        }
    }
}

/// <summary>The draw-layer state: shapes grouped into marks, fade countdown stamped at commit.
/// Normalized coordinates until paint time map onto the target screen.</summary>
public sealed class DrawMarks
{
    public const double Hold = 4;       // seconds a finished mark stays up after its last stroke
    public const double Fade = 1;       // seconds at the end of the hold spent fading out
    public const double LaserHold = 0.6;// seconds a laser point takes to fade out once it ends
    public const double Stale = 10;     // hard prune safety net
    static readonly HashSet<string> Tools = ["pen", "circle", "arrow", "laser"];

    public sealed class Mark
    {
        public string Session = "";
        public uint Id;
        public string Tool = "";
        public int Monitor;
        public int Color;
        public List<Point> Points = new();
        public DateTimeOffset? Ended;
        public DateTimeOffset Touched;
    }

    readonly List<Mark> _marks = new();
    public int Count => _marks.Count;
    public IEnumerable<Mark> All => _marks;
    public IReadOnlyCollection<int> Monitors => _marks.Select(m => m.Monitor).Distinct().ToList();

    public static double Clamp(double v) => double.IsNaN(v) ? 0 : Math.Clamp(v, 0, 1);

    /// <summary>Apply one shape: pen strokes append to their mark (a pen with one point is a
    /// dot and still draws); circle/arrow/laser replace the mark's points.</summary>
    public void Apply(string session, uint id, string tool, int mon, int color,
        List<Point> pts, bool end, DateTimeOffset now)
    {
        // Marks are keyed by session plus id, so two sessions may reuse the same id without mixing
        // strokes.
        if (id == 0 || !Tools.Contains(tool)) return;
        var mark = _marks.FirstOrDefault(x => x.Session == session && x.Id == id);
        if (mark is not null)
        {
            // Pen continuations append even when empty; other tools keep their old points if an
            // update carries none, so an end-only message still ends the shape.
            if (tool == "pen") mark.Points.AddRange(pts);
            else if (pts.Count > 0) mark.Points = pts;
            mark.Touched = now;
            // A later end restamps Ended, restarting the hold from the last stroke.
            if (end) mark.Ended = now;
            return;
        }
        // A first message without points cannot be drawn, so no mark is created for it.
        if (pts.Count == 0) return; // stray continuation with no known start
        _marks.Add(new Mark { Session = session, Id = id, Tool = tool, Monitor = mon,
            Color = Math.Clamp(color, 0, 5), Points = pts, Ended = end ? now : null, Touched = now });
    }

    public void Clear(string session) => _marks.RemoveAll(m => m.Session == session);

    /// <summary>Opacity of a mark now: 1 while drawing (0 once no update came for Stale
    /// seconds); once ended it stays for the hold and falls to 0 over its last Fade seconds.
    /// Laser marks fade out over LaserHold from their end.</summary>
    public static double Opacity(Mark m, DateTimeOffset now)
    {
        // A mark never ended is dropped after Stale seconds without updates, so a lost end message
        // cannot leave ink up forever.
        if (m.Ended is not { } ended) return (now - m.Touched).TotalSeconds > Stale ? 0 : 1;
        var age = (now - ended).TotalSeconds;
        var hold = m.Tool == "laser" ? LaserHold : Hold;
        if (age >= hold) return 0;
        var fade = m.Tool == "laser" ? LaserHold : Fade;
        // With Hold 4 and Fade 1, opacity is 1 until 3 s after end, then 0.5 at 3.5 s and 0 at 4
        // s. Lasers use 0.6 for both, so they fade linearly from the moment they end.
        return Math.Min(1, (hold - age) / fade);
    }

    /// <summary>
    /// Marks reaching opacity 0 are removed, which lets Refresh close empty windows and stop the
    /// timer.
    /// </summary>
    public void Prune(DateTimeOffset now) => _marks.RemoveAll(m => Opacity(m, now) <= 0);
}

/// <summary>Transparent, click-through overlay window pinned to one monitor; paints its marks.</summary>
sealed class DrawWindow : Window
{
    public DrawCanvas Canvas { get; }

    public DrawWindow(Screen screen, DrawMarks marks, int mon)
    {
        Title = "Obletia drawing";
        SystemDecorations = SystemDecorations.None;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        CanResize = false;
        Focusable = false;
        IsHitTestVisible = false;
        var b = screen.Bounds;
        Position = new PixelPoint(b.X, b.Y);
        // For a 3840x2160 screen at scaling 2 the window is 1920x1080 DIPs.
        Width = b.Width / screen.Scaling;   // Window.Width/Height are DIPs; Bounds is physical pixels
        Height = b.Height / screen.Scaling;
        Canvas = new DrawCanvas(marks, mon);
        Content = Canvas;
        // Native styles need the platform handle, which exists only once the window has opened.
        Opened += (_, _) => ClickThrough.Apply(this);
    }
}

/// <summary>Paints this monitor's marks: ink with the stroke color plus a black under-stroke so
/// marks read against any screen. Points are normalized into the window bounds.</summary>
sealed class DrawCanvas : Control
{
    static readonly Color[] Palette =
    [
        Color.Parse("#FF3B30"), // red
        Color.Parse("#FFCC00"), // yellow
        Color.Parse("#34C759"), // green
        Color.Parse("#0A84FF"), // blue
        Colors.White,
        Colors.Black,
    ];
    DrawMarks _marks;
    int _mon;

    public DrawCanvas(DrawMarks marks, int mon) { _marks = marks; _mon = mon; }

    public override void Render(DrawingContext ctx)
    {
        var now = DateTimeOffset.UtcNow;
        double w = Bounds.Width, h = Bounds.Height;
        // Stroke widths scale with the shorter side past 900 DIPs and never shrink below the base
        // size, e.g. 1800 high gives unit 2 and an 8 px pen.
        var unit = Math.Max(1, Math.Min(w, h) / 900);
        foreach (var m in _marks.All.Where(x => x.Monitor == _mon))
        {
            var op = DrawMarks.Opacity(m, now);
            if (op <= 0 || m.Points.Count == 0) continue;
            var color = Palette[m.Color];
            var pen = new Pen(new SolidColorBrush(color, op), 4 * unit)
                { LineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            var back = new Pen(new SolidColorBrush(Colors.Black, 0.35 * op), 7 * unit)
                { LineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            // Points stay normalized in the marks and map to this window's size only when drawn,
            // so the same mark fits any resolution.
            Point Px(Point p) => new(p.X * w, p.Y * h);
            var start = Px(m.Points[0]);
            var end = Px(m.Points[^1]);
            switch (m.Tool)
            {
                case "pen":
                    var geo = new StreamGeometry();
                    using (var gc = geo.Open())
                    {
                        gc.BeginFigure(start, false);
                        foreach (var p in m.Points.Skip(1)) gc.LineTo(Px(p));
                        // A dot (single point): hairline segment so round caps show.
                        if (m.Points.Count == 1) gc.LineTo(start + new Point(0.1, 0.1));
                        gc.EndFigure(false);
                    }
                    ctx.DrawGeometry(null, back, geo);
                    ctx.DrawGeometry(null, pen, geo);
                    break;
                case "circle":
                {
                    // Ellipse inscribed in the drag box; a click (two identical points) inflates
                    // to a small circle rather than vanishing.
                    var box = new Rect(start, end).Normalize();
                    // Only when both sides are tiny; a thin but long box still draws as a flat
                    // ellipse.
                    if (box.Width < 8 * unit && box.Height < 8 * unit) box = box.Inflate(12 * unit);
                    var ellipse = new EllipseGeometry(box);
                    ctx.DrawGeometry(null, back, ellipse);
                    ctx.DrawGeometry(null, pen, ellipse);
                    break;
                }
                case "arrow":
                {
                    ctx.DrawLine(back, start, end);
                    ctx.DrawLine(pen, start, end);
                    var dx = end.X - start.X; var dy = end.Y - start.Y;
                    // Very short arrows get no head because Atan2 of a near-zero vector gives an
                    // arbitrary direction.
                    if (Math.Sqrt(dx * dx + dy * dy) > 4)
                    {
                        var a = Math.Atan2(dy, dx);
                        // The head spans 2π/7 (about 51°), split evenly either side of the shaft.
                        var head = 18 * unit; var spread = 2 * Math.PI / 7;
                        var headGeo = new StreamGeometry();
                        using (var gc = headGeo.Open())
                        {
                            gc.BeginFigure(end, true);
                            gc.LineTo(new Point(end.X - head * Math.Cos(a - spread / 2), end.Y - head * Math.Sin(a - spread / 2)));
                            gc.LineTo(new Point(end.X - head * Math.Cos(a + spread / 2), end.Y - head * Math.Sin(a + spread / 2)));
                            gc.EndFigure(true);
                        }
                        ctx.DrawGeometry(new SolidColorBrush(color, op), null, headGeo);
                    }
                    break;
                }
                case "laser":
                    var r = 9 * unit;
                    // The laser is a faint halo of twice the radius under a solid dot; it always
                    // sits at the latest point.
                    ctx.DrawEllipse(new SolidColorBrush(color, 0.30 * op), null, end, r * 2, r * 2);
                    ctx.DrawEllipse(new SolidColorBrush(color, op),
                        new Pen(new SolidColorBrush(Colors.Black, 0.35 * op), 1.5 * unit), end, r, r);
                    break;
            }
        }
    }
}

/// <summary>Makes the draw window mouse-transparent and out of the focus path, on Windows and macOS.</summary>
static class ClickThrough
{
    const int GWL_EXSTYLE = -20;
    const long WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x8000000;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern nint GetWindowLongPtr(nint hWnd, int nIndex);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint value);
    [DllImport("/usr/lib/libobjc.A.dylib")] static extern nint sel_registerName(string name);
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    static extern void SendBool(nint obj, nint sel, bool v);
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    static extern void SendLong(nint obj, nint sel, long v);

    public static void Apply(Window w)
    {
        try
        {
            // Other platforms and a missing handle leave the window as Avalonia made it, relying
            // on IsHitTestVisible alone.
            if (w.TryGetPlatformHandle() is not { } handle) return;
            if (OperatingSystem.IsWindows())
                Windows(handle.Handle);
            else if (OperatingSystem.IsMacOS())
                Mac(handle.Handle);
        }
        catch { /* platform hook unavailable: the window stays as it is */ }
    }

    static void Windows(nint hwnd)
    {
        // Layered + transparent (+ ex-no-activate) + toolwindow: the caller's input and
        // the host's own mouse never reach ink, and the window stays off the taskbar
        // and alt-tab.
        long ex = GetWindowLongPtr(hwnd, GWL_EXSTYLE);
        // The existing extended style is OR-ed in so Avalonia's own flags survive.
        SetWindowLongPtr(hwnd, GWL_EXSTYLE,
            (nint)(ex | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE));
    }

    static void Mac(nint nsWindow)
    {
        // NSWindow*: ignore the mouse, float above everything including full-screen
        // spaces, and ride along when the host's apps switch spaces.
        nint sel(string n) => sel_registerName(n);
        SendBool(nsWindow, sel("setIgnoresMouseEvents:"), true);
        SendLong(nsWindow, sel("setLevel:"), 1000); // NSScreenSaverWindowLevel
        // 273 combines the flag values 1, 16 and 256 named at the end of the line.
        SendLong(nsWindow, sel("setCollectionBehavior:"), 273); // stationary | full-screen-auxiliary | can-join-all-spaces
        SendBool(nsWindow, sel("setHasShadow:"), false);
    }
}
