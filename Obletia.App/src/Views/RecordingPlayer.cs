using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>
/// Plays a finished recording, opened and closed through rec.open / rec.close
/// on the engine.
/// </summary>
public sealed class RecordingPlayer : Control
{
    readonly EngineClient _engine;
    readonly Slider _seek;
    readonly TextBlock _time, _title;
    readonly ListBox _events;
    readonly Button _play;
    readonly object _bmu = new();
    WriteableBitmap? _bmp;
    CancellationTokenSource? _run;
    CancellationTokenSource? _step;   // a single-frame seek still running while paused
    bool _seeking;
    // The last picture it shows is the one left on screen when it is paused.
    public (byte[] BGRA, int W, int H)? LastPicture { get; private set; }
    int _queued;
    // The last frame it stepped past, held as owned memory: the decoder is
    // disposed by then and steps are single frames.
    (byte[], int, int, int)? _pending;

    public RecOpened? Opened { get; private set; }
    public long Position { get; private set; }          // µs of recording
    public long Duration => Opened?.Index.Duration ?? 0;
    public bool Playing => _run != null;
    public int FramesShown { get; private set; }
    public double Speed { get; set; } = 1.0;

    public Control View { get; }

    /// <summary>
    /// View holds the title on top, Play, the seek bar and the time at the bottom, the event list
    /// on the right and this picture in the rest.
    /// </summary>
    public RecordingPlayer(EngineClient engine)
    {
        _engine = engine;
        _title = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Text = "Open a recording to play it.", Margin = new Thickness(0, 0, 0, 8) };
        _time = new TextBlock { Classes = { "muted" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        _seek = new Slider { Minimum = 0, Maximum = 1, Margin = new Thickness(12, 0, 0, 0) };
        _seek.PropertyChanged += OnSeekPropertyChanged;
        _events = new ListBox { Width = 260, Margin = new Thickness(12, 0, 0, 0) };
        _play = Ui.Btn("▶ Play", "", TogglePlay);
        _play.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

        var bar = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(_play, Dock.Left);
        DockPanel.SetDock(_time, Dock.Right);
        bar.Children.Add(_play);
        bar.Children.Add(_time);
        bar.Children.Add(_seek);
        var view = new DockPanel();
        DockPanel.SetDock(_title, Dock.Top);
        DockPanel.SetDock(bar, Dock.Bottom);
        DockPanel.SetDock(_events, Dock.Right);
        view.Children.Add(_title);
        view.Children.Add(bar);
        view.Children.Add(_events);
        view.Children.Add(new Border { Background = Ui.Brush("ScreenBg"), Child = this });
        View = view;
    }

    public async Task<string?> OpenAsync(string file)
    {
        // The current run is stopped before the old handle is closed, so it cannot read chunks
        // from a closed recording.
        Pause();
        await CloseAsync();
        RecOpened o;
        try { o = await _engine.CallAsync<RecOpened>("rec.open", new { path = file }, TimeSpan.FromSeconds(60)); }
        catch (EngineException ex) { _title.Text = ex.Message; return ex.Message; }
        Opened = o; FramesShown = 0;
        _title.Text = $"{o.Meta.Label ?? o.Index.Session.Host} — {o.Meta.Tech} ({o.Meta.Company}), {DateTimeOffset.FromUnixTimeMilliseconds(o.Meta.Started).ToLocalTime():d MMM yyyy HH:mm}"
            + (o.Recovered ? " · incomplete (the recording was cut short)" : "");
        _events.ItemsSource = o.Index.Events.Where(e => e.Kind != "session")
            .Select(e => Clock(e.T) + "  " + Describe(e)).ToList();
        // _seeking is set so that setting Maximum and Value here does not start a second seek
        // through the slider handler.
        _seeking = true; _seek.Maximum = Math.Max(1, o.Index.Duration); _seek.Value = 0; _seeking = false;
        await SeekAsync(0, false);
        return null;
    }

    static string Describe(RecEvent e) => e.Kind switch
    {
        "chat.in" => "Customer: " + e.Data?["text"],
        "chat.out" => "Technician: " + e.Data?["text"],
        "file.get" => "Downloaded " + e.Data?["remote"],
        "file.put" => "Uploaded " + e.Data?["remote"],
        "perms" => "Permissions changed",
        "monitor" => "Switched monitor",
        "start" => "Recording started",
        "end" => "Ended" + (e.Data?["reason"] is { } r && r.ToString() != "" ? ": " + r : ""),
        _ => e.Kind
    };

    /// <summary>
    /// The time comes in as microseconds and is shown as h:mm:ss. For example, 3,723,000,000 µs is
    /// shown as 1:02:03.
    /// </summary>
    static string Clock(long us) => TimeSpan.FromMilliseconds(us / 1000).ToString(@"h\:mm\:ss");

    public async Task CloseAsync()
    {
        // Opened is cleared before the await, so a second close during the call does not send
        // rec.close twice for the same handle.
        if (Opened is { } o) { Opened = null; try { await _engine.CallAsync("rec.close", new { handle = o.Handle }); } catch (EngineException) { } }
    }

    /// <summary>
    /// If playback ended at the end of the recording, it starts again from the beginning. The task
    /// is not awaited, and SeekAsync reports its own errors in the title.
    /// </summary>
    public void Play() { if (Opened == null || _run != null) return; if (Position >= Duration) SeekAsync(0, true); else SeekAsync(Position, true); }
    public void Pause() { _run?.Cancel(); _step?.Cancel(); _run = null; _play.Content = "▶ Play"; }

    public async Task SeekAsync(long t, bool resume)
    {
        var o = Opened; if (o == null) return;
        _run?.Cancel(); _step?.Cancel();
        var cts = new CancellationTokenSource();
        // A single-frame seek leaves _run null, so Playing stays false and a seek while paused
        // does not start playback; it is kept in _step, so the next seek or a close cancels it.
        _run = resume ? cts : null;
        _step = resume ? null : cts;
        _play.Content = resume ? "⏸ Pause" : "▶ Play";
        t = Math.Clamp(t, 0, o.Index.Duration);
        try { await Task.Run(() => Run(o, t, resume, cts.Token)); }
        catch (OperationCanceledException) { }
        catch (EngineException ex) { _title.Text = ex.Message; }
        // Only the run started here may reset the button. A newer seek has already replaced _run
        // with its own source.
        if (ReferenceEquals(_run, cts)) { _run = null; _play.Content = "▶ Play"; }
    }

    async Task Run(RecOpened o, long target, bool play, CancellationToken ct)
    {
        // The keyframe the target frame needs comes first; everything before it
        // is decoded too, because the codec is inter-frame.
        int k = 0;
        // This picks the last keyframe whose chunk starts at or before the target. If none is
        // marked, it falls back to chunk 0.
        for (int i = 0; i < o.Index.Chunks.Count; i++) { if (o.Index.Chunks[i].T0 > target) break; if (o.Index.Chunks[i].Key) k = i; }
        using var dec = new NativeDecoder(o.Index.Session.Codec);
        var clock = Stopwatch.StartNew();
        long shown = -1;
        for (int i = k; i < o.Index.Chunks.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var c = await _engine.CallAsync<RecChunk>("rec.read", new { handle = o.Handle, index = i }, TimeSpan.FromSeconds(30));
            foreach (var r in c?.Records ?? [])
            {
                ct.ThrowIfCancellationRequested();
                if (r.Type != "frame") continue;
                (byte[] px, int w, int h, int s)? p;
                try { p = dec.Decode(r.Data); } catch (EngineException) { continue; }
                if (p == null) continue;
                // Frames before the target are decoded only to build up decoder state. The latest
                // one is copied, because the decoder reuses its buffer for the next frame.
                if (r.T < target) { Keep(p.Value); shown = r.T; continue; }
                if (!play) { Show(p.Value, r.T); return; }   // single frame: it was being asked for
                // Frame times are in microseconds, so they are divided by Speed and by 1000 to get
                // wall-clock milliseconds. The time already spent decoding is then taken off. At
                // Speed 2, a frame 4,000,000 µs past the target is due 2000 ms after the run
                // started.
                // Each wait is capped at 2 s, so a long gap with no frames still lets cancellation
                // be checked at least that often, and what is left is worked out again after it. A
                // wait of 1 ms or less is skipped, and the frame is shown right away.
                double wait;
                while ((wait = (r.T - target) / Speed / 1000.0 - clock.Elapsed.TotalMilliseconds) > 1)
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(wait, 2000)), ct);
                Show(p.Value, r.T);
            }
        }
        // No frame at or after the target: the last one before it is shown
        // instead of leaving the picture as it was.
        if (!play && shown >= 0 && _pending is { } last) Show(last, shown);
    }

    void Keep((byte[] px, int w, int h, int s) p) => _pending = ((byte[])p.px.Clone(), p.w, p.h, p.s);

    void Show((byte[] px, int w, int h, int s) p, long t)
    {
        // The decoder reuses its plane, so the picture is copied twice: out of
        // it before the next chunk is read, and into the WriteableBitmap for
        // the UI thread.
        var pic = new byte[p.w * p.h * 4];
        for (int y = 0; y < p.h; y++) Buffer.BlockCopy(p.px, y * p.s, pic, y * p.w * 4, p.w * 4);
        lock (_bmu)
        {
            // The bitmap is only recreated when the frame size changes. Otherwise its pixels are
            // overwritten in place under the same lock that Render uses.
            if (_bmp == null || _bmp.PixelSize.Width != p.w || _bmp.PixelSize.Height != p.h)
                _bmp = new WriteableBitmap(new PixelSize(p.w, p.h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
            using var fb = _bmp.Lock();
            // Rows are copied one at a time, because the bitmap's RowBytes can be larger than the
            // packed width times 4.
            for (int y = 0; y < p.h; y++) System.Runtime.InteropServices.Marshal.Copy(pic, y * p.w * 4, fb.Address + y * fb.RowBytes, p.w * 4);
        }
        LastPicture = (pic, p.w, p.h); FramesShown++; Position = t;
        // The flag allows at most one UI update to be queued at a time. Frames shown in between
        // only update Position and the bitmap, and the queued post reads the latest values when it
        // runs.
        if (Interlocked.Exchange(ref _queued, 1) == 0)
            Dispatcher.UIThread.Post(() =>
            {
                // The flag is cleared before the UI is read, so a frame that arrives during the
                // update queues a new post instead of being missed.
                Interlocked.Exchange(ref _queued, 0);
                _seeking = true; _seek.Value = Position; _seeking = false;   // moving the slider here must not seek
                _time.Text = Clock(Position) + " / " + Clock(Duration);
                InvalidateVisual();
            });
    }

    public override void Render(DrawingContext ctx)
    {
        lock (_bmu)
        {
            if (_bmp == null) return;
            var r = Bounds;
            // The picture is scaled by the smaller of the two ratios, so it fits in the control,
            // keeps its aspect ratio, and is centred.
            double k = Math.Min(r.Width / _bmp.PixelSize.Width, r.Height / _bmp.PixelSize.Height);
            double w = _bmp.PixelSize.Width * k, h = _bmp.PixelSize.Height * k;
            ctx.DrawImage(_bmp, new Rect(0, 0, _bmp.PixelSize.Width, _bmp.PixelSize.Height), new Rect((r.Width - w) / 2, (r.Height - h) / 2, w, h));
        }
    }

    void TogglePlay()
    {
        if (Playing) { Pause(); return; }
        Play();
    }

    void OnSeekPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == RangeBase.ValueProperty && !_seeking && Opened != null)
            _ = SeekAsync((long)_seek.Value, Playing);
    }
}
