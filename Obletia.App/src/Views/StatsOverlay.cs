/*
 * Polls the engine once a second for a session's video statistics and shows them in a floating
 * panel. VideoStatsSource calls "view.stats" on a DispatcherTimer, combines the reply with the
 * remote screen's decode counters, and raises Sampled with a StatsSample. StatsOverlay subscribes
 * to that event and writes each value into a fixed grid row, grading it Good, Warn or Bad. The
 * worst grade sets the header dot and its label. Polling runs only while the panel is visible and
 * attached to a window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Obletia.Core;

namespace Obletia.App.Views;

/// One "view.stats" result, folded with the screen's own counters. Built on
/// the UI thread only.
public sealed class StatsSample
{
    public required ViewStats Stats { get; init; }
    public JsonNode? Raw { get; init; }
    /// Decoded pictures per second, counted here.
    public double FpsDecoded { get; init; }
    /// Milliseconds per decode, as the screen reports it.
    public double DecodeMs { get; init; }
    /// Pictures the screen skipped.
    public long Skipped { get; init; }
    public Avalonia.PixelSize Picture { get; init; }
    /// Drops since the previous sample.
    public long DropsDelta { get; init; }

    public HostVideoStats? Host => Stats.Host;
    public long Drops => Stats.Dropped + Stats.PipeDropped + Skipped;

    /// <summary>
    /// GetValue throws when a node holds a different JSON kind, so a field of the wrong type is
    /// treated as absent rather than failing the sample.
    /// </summary>
    static double? Num(JsonNode? n)
    {
        try { return n?.GetValue<double>(); } catch { return null; }
    }
    static bool? Bool(JsonNode? n)
    {
        try { return n?.GetValue<bool>(); } catch { return null; }
    }
    /// <summary>
    /// Reads fields from a nested "overlay" object when the reply has one, otherwise from the
    /// reply's root.
    /// </summary>
    JsonNode? Overlay => Raw?["overlay"] as JsonObject ?? Raw;
    static string? Str(JsonNode? n) { try { return n?.GetValue<string>(); } catch { return null; } }

    public double? LossPct => Num(Overlay?["lossPct"]) ?? Host?.LossPct;
    /// <summary>
    /// An engine latency of zero or less counts as unknown, so the row shows a dash instead of "0
    /// ms".
    /// </summary>
    public double? LatencyP50Ms => Num(Overlay?["latencyP50Ms"]) ?? (Stats.LatencyMs > 0 ? Stats.LatencyMs : null);
    public double? LatencyP95Ms => Num(Overlay?["latencyP95Ms"]) ?? (Stats.LatencyP95Ms > 0 ? Stats.LatencyP95Ms : null);
    /// The longest time the picture stopped, as the engine measured it.
    public double? FreezeMaxMs => Num(Overlay?["freezeMaxMs"]) ?? (Stats.Recoveries > 0 ? Stats.RecoverMaxMs : 0);

    /// True for hardware encoding, false for software, null when unknown.
    public bool? HardwareEncoder
    {
        get
        {
            // Sources are tried in order: the overlay's "hw"/"sw" string, then the host's "hw" or
            // "hardware" flag, then a guess from the encoder name.
            bool? from = Str(Overlay?["encoderHw"]) switch { "hw" => true, "sw" => false, _ => null };
            if (from != null) return from;
            return Bool(Raw?["host"]?["hw"]) ?? Bool(Raw?["host"]?["hardware"]) ?? GuessHw(Host?.Encoder);
        }
    }
    /// The encoded picture size, falling back to the decoded one.
    public Avalonia.PixelSize Resolution
    {
        get
        {
            double? w = Num(Overlay?["width"]), h = Num(Overlay?["height"]);
            // Both sides must be positive; a reply carrying only a width falls back to the
            // screen's own decoded size.
            if (w is > 0 && h is > 0)
                return new Avalonia.PixelSize((int)w, (int)h);
            return Picture;
        }
    }
    public string PathKind => Stats.Path ?? "";

    static bool? GuessHw(string? encoder)
    {
        if (string.IsNullOrEmpty(encoder)) return null;
        string s = encoder.ToLowerInvariant();
        // Hardware markers are checked before software ones, so a name matching both counts as
        // hardware. For example "h264_nvenc" gives true, "libx264" gives false, and an
        // unrecognised name gives null.
        if (s.Contains("videotoolbox") || s.Contains("nvenc") || s.Contains("qsv") ||
            s.Contains("amf") || s.Contains("mediafoundation") || s.Contains("mf ") ||
            s.Contains("hw") || s.Contains("hardware"))
            return true;
        if (s.Contains("x264") || s.Contains("openh264") || s.Contains("software") ||
            s.Contains("sw") || s.Contains("libvpx"))
            return false;
        return null;
    }
}

/// Asks the engine for its statistics once a second and turns them into
/// samples for the overlay.
public sealed class VideoStatsSource
{
    readonly EngineClient _engine;
    readonly string _session;
    readonly RemoteScreen _screen;
    DispatcherTimer? _timer;
    long _lastDecoded;
    /// <summary>
    /// Set before the engine call and cleared in finally, so a tick that fires while a call is
    /// still pending is skipped instead of queued.
    /// </summary>
    bool _busy;
    DateTime _lastAt = DateTime.UtcNow;
    /// <summary>
    /// Minus one means no earlier sample exists, so the first DropsDelta is reported as zero.
    /// </summary>
    long _lastDrops = -1;

    public event Action<StatsSample>? Sampled;
    public StatsSample? Last { get; private set; }

    public VideoStatsSource(EngineClient engine, string session, RemoteScreen screen)
    { _engine = engine; _session = session; _screen = screen; }

    public void Start()
    {
        // Start is idempotent, so repeated visibility or attach events do not create a second
        // timer.
        if (_timer != null) return;
        // Resets the baseline so the first frame rate counts only frames decoded after polling
        // began.
        _lastDecoded = _screen.Decoded;
        _lastAt = DateTime.UtcNow;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => _ = Refresh();
        _timer.Start();
        // Fetches one sample immediately, so the panel fills without waiting for the first
        // one-second tick.
        _ = Refresh();
    }
    public void Stop() { _timer?.Stop(); _timer = null; }

    public async System.Threading.Tasks.Task Refresh()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            JsonNode node = await _engine.CallAsync("view.stats", new { id = _session });
            var stats = System.Text.Json.JsonSerializer.Deserialize<ViewStats>(node, Json.Options);
            if (stats == null) return;
            DateTime now = DateTime.UtcNow;
            long decoded = _screen.Decoded;
            // The interval is clamped to one millisecond so the division below cannot be by zero.
            // For example, 30 new frames over 1.0 s gives 30 fps.
            double dt = Math.Max((now - _lastAt).TotalSeconds, 0.001);
            double fpsDecoded = (decoded - _lastDecoded) / dt;
            _lastDecoded = decoded; _lastAt = now;
            // This first sample exists only to compute the Drops total. The properties are
            // init-only, so the sample is rebuilt below with DropsDelta filled in.
            var sample = new StatsSample
            {
                Stats = stats,
                Raw = node,
                FpsDecoded = fpsDecoded,
                DecodeMs = _screen.DecodeMs,
                Skipped = _screen.Skipped,
                Picture = _screen.PictureSize
            };
            // The delta is clamped at zero, so a counter that goes backwards shows no new drops.
            // For example, a previous total of 10 and a current total of 14 gives +4.
            sample = new StatsSample
            {
                Stats = stats,
                Raw = node,
                FpsDecoded = fpsDecoded,
                DecodeMs = _screen.DecodeMs,
                Skipped = _screen.Skipped,
                Picture = _screen.PictureSize,
                DropsDelta = _lastDrops < 0 ? 0 : Math.Max(0, sample.Drops - _lastDrops)
            };
            _lastDrops = sample.Drops;
            Last = sample;
            // If the engine or JSON parsing fails, execution skips to the catch blocks below, so
            // Last and the overlay keep the previous sample.
            Sampled?.Invoke(sample);
        }
        catch (EngineException) { }
        catch (System.Text.Json.JsonException) { }
        finally { _busy = false; }
    }
}

/// A small floating panel on the remote page. Shows where the stream comes
/// from, how good the connection is, what the video looks like and why the
/// picture sometimes stops.
public sealed class StatsOverlay : Border
{
    /// Row order is the display order and may not change between samples.
    public static readonly string[] RowNames =
    {
        "Path", "Round trip", "Packet loss", "Frame rate", "Bitrate",
        "Codec", "Resolution", "Latency", "Decode", "Keyframes",
        "Longest freeze", "Drops"
    };

    readonly VideoStatsSource _source;
    readonly Grid _grid;
    readonly Ellipse _overall;
    readonly TextBlock _headline;
    readonly Dictionary<string, TextBlock> _values = new();
    /// <summary>
    /// Last value and grade per row, exposed through Rows and used to compute Overall.
    /// </summary>
    readonly Dictionary<string, (string value, Level level)> _rows = new();
    static readonly FontFamily Mono = new("Menlo, Consolas, monospace");

    public IReadOnlyDictionary<string, (string value, Level level)> Rows => _rows;
    public VideoStatsSource Source => _source;
    public Level Overall { get; private set; }

    public StatsOverlay(EngineClient engine, ViewSession info, RemoteScreen screen)
    {
        // The overlay owns this source and starts or stops it from the visibility and visual-tree
        // events wired below.
        _source = new VideoStatsSource(engine, info.Id, screen);
        _source.Sampled += Apply;

        Background = Ui.Brush("FloatBg");
        BorderBrush = Ui.Brush("FloatLine");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(12, 10, 14, 11);
        BoxShadow = Ui.Shadow("ShadowFloat");
        MinWidth = 250;
        // Pointer input passes through the panel to the remote screen underneath.
        IsHitTestVisible = false;

        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                                   Margin = new Thickness(0, 0, 0, 8) };
        _overall = new Ellipse { Width = 9, Height = 9, VerticalAlignment = VerticalAlignment.Center };
        _headline = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold,
                                    Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(_overall);
        head.Children.Add(_headline);
        _headline.Text = "Connection";

        _grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                           RowSpacing = 3, ColumnSpacing = 14 };
        // Each name in RowNames gets one Auto-height grid row with a muted label and a white
        // monospace value. The dictionary is keyed by name, so Set works only with these exact
        // names.
        for (int i = 0; i < RowNames.Length; i++)
        {
            _grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var k = new TextBlock { Text = RowNames[i], FontSize = 11.5,
                                    Foreground = Ui.Brush("ChromeMuted"),
                                    VerticalAlignment = VerticalAlignment.Center };
            var v = new TextBlock { Text = "—", FontSize = 11.5, FontFamily = Mono,
                                    Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(k, i); Grid.SetRow(v, i); Grid.SetColumn(v, 1);
            _grid.Children.Add(k); _grid.Children.Add(v);
            _values[RowNames[i]] = v;
        }

        var panel = new StackPanel();
        panel.Children.Add(head);
        panel.Children.Add(_grid);
        Child = panel;
        _overall.Fill = Ui.Brush("ChromeMuted");
        // Hiding the panel stops polling, and showing it starts polling again.
        PropertyChanged += (_, e) => { if (e.Property == IsVisibleProperty) Watch(); };
        AttachedToVisualTree      += (_, _) => Watch();
        DetachedFromVisualTree    += (_, _) => _source.Stop();
    }

    void Watch()
    {
        // Polling needs both visibility and a TopLevel; before the panel is attached to a window
        // the source stays stopped.
        if (IsVisible && TopLevel.GetTopLevel(this) != null) _source.Start();
        else _source.Stop();
    }

    public enum Level { None, Good, Warn, Bad }

    /// <summary>
    /// Lower values are better and both limits are inclusive. For example, Grade(100, 60, 150) is
    /// Warn, Grade(60, 60, 150) is Good, and a null value is None.
    /// </summary>
    public static Level Grade(double? v, double good, double warn)
    {
        if (v is not { } x) return Level.None;
        return x <= good ? Level.Good : x <= warn ? Level.Warn : Level.Bad;
    }

    void Set(string row, string value, Level level)
    {
        _rows[row] = (value, level);
        _values[row].Text = value;
        // Rows graded None are shown in plain white.
        _values[row].Foreground = level switch
        {
            Level.Good => Ui.Brush("StatGood"),
            Level.Warn => Ui.Brush("StatWarn"),
            Level.Bad => Ui.Brush("StatBad"),
            _ => Brushes.White
        };
    }

    public void Apply(StatsSample sample)
    {
        ViewStats s = sample.Stats;
        HostVideoStats? h = sample.Host;
        // The lowercased kind is used only for matching; an unrecognised kind is shown in its
        // original text.
        string kind = sample.PathKind.ToLowerInvariant();
        string path = (kind switch
            {
                "lan" => "Direct · local network",
                "direct" => "Direct",
                "relay" => "Relay (Sydney)",
                "tcp" or "relay-tcp" => "Relay over TCP 443",
                _ => sample.PathKind
            }) + (s.Protocol > 0 ? $" · v{s.Protocol}" : "");
        Set("Path", path, kind switch { "lan" or "direct" => Level.Good, "tcp" or "relay-tcp" => Level.Warn, _ => Level.None });

        // A zero round trip counts as unmeasured: it shows a dash and gets no grade.
        Set("Round trip", s.RttMs > 0 ? $"{s.RttMs:0} ms" : "—", s.RttMs > 0 ? Grade(s.RttMs, 60, 150) : Level.None);
        Set("Packet loss", sample.LossPct is { } l ? $"{l:0.0} %" : "—", Grade(sample.LossPct, 1, 5));
        Set("Frame rate", $"{sample.FpsDecoded:0} fps" + (h != null && h.Fps > 0 ? $" (cap {h.Fps})" : ""), Level.None);
        // Kbit/s values are divided by 1000 and shown as received bitrate, then the host's
        // bitrate. For example, 8500 and 10000 become "8.5 / 10.0 Mbit/s".
        Set("Bitrate", $"{s.KbpsIn / 1000.0:0.0}" + (h != null && h.Kbps > 0 ? $" / {h.Kbps / 1000.0:0.0}" : "")
                       + " Mbit/s", Level.None);
        string? hw = sample.HardwareEncoder is { } v ? (v ? "hardware" : "software") : null;
        // A software encoder is graded Warn; an unknown encoder type adds no suffix and no grade.
        Set("Codec", s.Codec.ToUpperInvariant() + (hw == null ? "" : " · " + hw)
                                                + (string.IsNullOrEmpty(h?.Encoder) ? "" : " (" + h!.Encoder + ")"),
            sample.HardwareEncoder == false ? Level.Warn : Level.None);
        Set("Resolution", sample.Resolution.Width > 0 ? $"{sample.Resolution.Width}×{sample.Resolution.Height}" : "—", Level.None);
        // p95 falls back to p50 for display, and the grade uses p95 when it exists. Negative
        // values are shown as 0.
        Set("Latency", sample.LatencyP50Ms is { } p50
            ? $"p50 {Math.Max(0, p50):0} · p95 {Math.Max(0, sample.LatencyP95Ms ?? p50):0} ms"
            : "—", Grade(sample.LatencyP95Ms ?? sample.LatencyP50Ms, 80, 200));
        // Decode time is graded only when frames were decoded in this interval, so a stale figure
        // from a still picture is not coloured.
        Set("Decode", $"{sample.DecodeMs:0.0} ms", sample.FpsDecoded > 0 ? Grade(sample.DecodeMs, 8, 16) : Level.None);
        Set("Keyframes", $"{s.Keyframes} ({s.KeyRequests} asked)" + (s.WaitingKey ? " · waiting" : ""),
            s.WaitingKey ? Level.Warn : Level.None);
        // Without an engine value, the longest freeze is 0 when no recoveries happened, so the row
        // shows "0 ms" graded Good rather than a dash.
        Set("Longest freeze", sample.FreezeMaxMs is { } f ? $"{f:0} ms" : "—", Grade(sample.FreezeMaxMs, 250, 1000));
        // Graded on new drops only: none is Good, one or two is Warn, three or more is Bad.
        Set("Drops", $"{sample.Drops}" + (sample.DropsDelta > 0 ? $" (+{sample.DropsDelta})" : ""),
            sample.DropsDelta == 0 ? Level.Good : sample.DropsDelta < 3 ? Level.Warn : Level.Bad);

        // Bad is the highest Level value, so Max picks the worst row grade. Rows graded None do
        // not lower the result.
        Overall = _rows.Values.Select(r => r.level).DefaultIfEmpty(Level.None).Max();
        _overall.Fill = Ui.Brush(Overall switch
        {
            Level.Bad => "StatBad", Level.Warn => "StatWarn", Level.Good => "StatGood", _ => "ChromeMuted"
        });
        _headline.Text = "Connection" + (Overall switch
        {
            Level.Bad => " · poor", Level.Warn => " · fair", Level.Good => " · good", _ => ""
        });
    }
}
