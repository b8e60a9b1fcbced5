using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>Decodes a picture stream and paints it; input forwards normalised mouse/keys to the host.</summary>
public sealed class RemoteScreen : Avalonia.Controls.Control
{
    readonly EngineClient _engine;
    readonly string _session;
    readonly string _codec;
    WriteableBitmap[] _bufs = new WriteableBitmap[4];
    WriteableBitmap? _front, _shown;
    long _frontAt;
    PixelSize _bufSize;
    Rect _dest;
    (float x, float y, bool visible) _cursor;
    readonly CursorModel _cm = new();          // the cursor the LOCAL pointer is drawn with (OS or remote)
    (float, float, bool)? _cursorIn;
    int _cursorPosted;                         // 1 while a UI-thread handoff of the latest cursor is queued
    public bool OsPointerShown => ReferenceEquals(Cursor, OsPointer);
    public CursorModel Pointer => _cm;
    MediaClient? _media;
    double _presentMs;
    public double PresentMs => Volatile.Read(ref _presentMs);
    public bool FastInput => _media?.HasInput ?? false;
    public MediaClient? Media => _media;        // the live stream a controller forwards input over
    public bool ControlAllowed { get; set; } = true;   // local "take control" toggle
    public int Frames { get; private set; }
    public long Decoded => Interlocked.Read(ref _decoded);
    public long Skipped => Interlocked.Read(ref _skipped);
    public double DecodeMs => Volatile.Read(ref _decodeMs);
    public bool WaitingKey { get; private set; }
    readonly CancellationTokenSource _cts = new();
    /// <summary>Current picture size in pixels (of the last frame). 0x0 until the first one.</summary>
    public PixelSize PictureSize { get { lock (_bmu) return Frames > 0 ? _bufSize : default; } }
    /// <summary>First frame on screen.</summary>
    public event Action? FirstPicture;
    public event Action<string>? Status;
    readonly List<InputEvent> _batch = new();
    readonly object _bmu = new();
    bool _flushing;
    int _monitor;
    readonly bool _only;
    int _invalidatePending;
    long _decoded, _skipped;
    double _decodeMs;

    static readonly Cursor OsPointer = new(StandardCursorType.Arrow);
    static readonly Cursor NoPointer = new(StandardCursorType.None);
    public static bool CommandIsCtrl { get; set; } = OperatingSystem.IsMacOS();
    public bool RemoteIsWindows { get; set; }
    readonly CommandKeys _cmd = new();
    /// <summary>Draw the pointer on the LOCAL machine (default) instead of following the host's one.</summary>
    public static bool LocalCursor { get; set; } = true;
    IBrush? _screenBg; bool _fill;
    public int Monitor
    {
        get => _monitor;
        set { _monitor = value; }
    }
    public bool Fill { get => _fill; set { _fill = value; InvalidateVisual(); } }

    public RemoteScreen(EngineClient engine, string session, string codec, int monitor, bool only = false)
    {
        _engine = engine; _session = session; _codec = codec; _monitor = monitor; _only = only;
        Focusable = true;
        ClipToBounds = true;
        Cursor = LocalCursor ? OsPointer : NoPointer;
        _ = Task.Run(() => Pump(_cts.Token));
    }

    /// <summary>
    /// Runs on a thread-pool task started by the constructor; everything it touches that the UI
    /// thread also reads goes through _bmu, Volatile or Interlocked, or a Dispatcher post.
    /// </summary>
    async Task Pump(CancellationToken ct)
    {
        NativeDecoder? dec = null;
        try
        {
            dec = new NativeDecoder(_codec);
            await using var media = await MediaClient.AttachAsync(_session, _engine.Address, ct, _only ? _monitor : null, true);
            _media = media;
            var sw = new Stopwatch();
            while (!ct.IsCancellationRequested)
            {
                var r = await media.ReadAsync(ct);
                if (r is null) break;
                if (r.Value.IsCursor)
                {
                    lock (_bmu) { _cursor = r.Value.Cursor; _cursorIn = r.Value.Cursor; }
                    // Only one handoff is queued at a time: later cursor updates overwrite
                    // _cursorIn, and the queued ApplyRemoteCursor picks up whichever is latest
                    // when it runs.
                    if (Interlocked.Exchange(ref _cursorPosted, 1) == 0)
                        Dispatcher.UIThread.Post(ApplyRemoteCursor, DispatcherPriority.Render);
                    continue;
                }
                // After a decode failure every frame up to the next key frame is dropped and
                // counted as skipped, since non-key frames depend on the picture that was lost.
                if (WaitingKey && !r.Value.Key) { Interlocked.Increment(ref _skipped); continue; }
                WaitingKey = false;
                sw.Restart();
                bool drawn;
                try { drawn = DecodeToBack(dec, r.Value.Payload); }
                catch (EngineException)
                {
                    WaitingKey = true;
                    // Asks the host for a fresh key frame; the call is not awaited, so the pump
                    // keeps reading and skipping while it is pending.
                    if (_only) _ = _engine.CallAsync("view.keyframe", new { session = _session, monitor = _monitor, single = true }); else _ = _engine.CallAsync("view.keyframe", new { session = _session });
                    continue;
                }
                // Exponential moving average with weight 0.1: from 10 ms, one 20 ms decode gives
                // 10*0.9 + 20*0.1 = 11 ms.
                Volatile.Write(ref _decodeMs, _decodeMs * 0.9 + sw.Elapsed.TotalMilliseconds * 0.1);
                if (drawn)
                {
                    Interlocked.Increment(ref _decoded);
                    if (++Frames == 1) Dispatcher.UIThread.Post(() => FirstPicture?.Invoke());
                    Repaint();
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Dispatcher.UIThread.Post(() => Status?.Invoke(e.Message)); }
        finally { _media = null; dec?.Dispose(); }
    }

    /// <summary>
    /// Picks a buffer that is neither the latest decoded frame (_front), the one Render last drew
    /// (_shown), nor <paramref name="busy"/>, a picture still being copied from. With four buffers
    /// one is always free, so the throw below is reached only if that rule is broken.
    /// </summary>
    WriteableBitmap Back(WriteableBitmap? busy = null)
    {
        lock (_bmu)
        {
            for (int i = 0; i < _bufs.Length; i++)
            {
                var cand = _bufs[i];
                if (cand is null || !ReferenceEquals(cand, _front) && !ReferenceEquals(cand, _shown) && !ReferenceEquals(cand, busy))
                {
                    // A slot is lazily (re)allocated when it is empty or sized for an old picture
                    // size. The bitmap it replaces is disposed on the UI thread, because Render
                    // may still be holding a reference to it.
                    if (cand is null || cand.PixelSize != _bufSize)
                    {
                        var old = cand;
                        _bufs[i] = cand = new WriteableBitmap(_bufSize, new Avalonia.Vector(96, 96),
                            Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
                        if (old != null) Dispatcher.UIThread.Post(() => old.Dispose());
                    }
                    return cand;
                }
            }
        }
        throw new InvalidOperationException("no free picture buffer");
    }

    /// <summary>Decode into the hidden buffer and swap only on success, so a busy frame repeats the previous one instead of flickering.</summary>
    bool DecodeToBack(NativeDecoder dec, byte[] au)
    {
        var bmp = Back();
        int r, w, h;
        // The decoder writes straight into the locked buffer. A result of 1 means a picture was
        // written, and -1 means the buffer size is wrong, with w and h holding the size it needs.
        using (var fb = bmp.Lock()) r = dec.DecodeInto(au, fb.Address, fb.RowBytes, bmp.PixelSize.Width, bmp.PixelSize.Height, out w, out h);
        if (r == -1)
        {
            lock (_bmu) _bufSize = new PixelSize(w, h);
            // Retries into a buffer of the reported size. The null payload asks the decoder to
            // emit the frame it is already holding, instead of decoding the data again.
            bmp = Back();
            using var fb = bmp.Lock();
            r = dec.DecodeInto(null, fb.Address, fb.RowBytes, w, h, out w, out h);
        }
        if (r != 1) return false;
        // When the decoder still reports a size different from the buffer, the rows are copied
        // into a buffer of the new size so that _front always matches _bufSize. Each row copies
        // only the width both buffers hold, times 4 bytes, because the two may have different
        // strides, and only the rows both hold; prev stays out of Back's choice until it is copied.
        if (w != bmp.PixelSize.Width || h != bmp.PixelSize.Height)
        {
            var prev = bmp;
            lock (_bmu) _bufSize = new PixelSize(w, h);
            bmp = Back(prev);
            using (var src = prev.Lock()) using (var dst = bmp.Lock())
            {
                var row = new byte[Math.Min(w, prev.PixelSize.Width) * 4];
                for (int y = 0; y < Math.Min(h, prev.PixelSize.Height); y++)
                { Marshal.Copy(src.Address + y * src.RowBytes, row, 0, row.Length); Marshal.Copy(row, 0, dst.Address + y * dst.RowBytes, row.Length); }
            }
        }
        // The swap is published together with its timestamp under the lock, so Render's
        // present-latency reading refers to this exact frame.
        lock (_bmu) { _front = bmp; _frontAt = Stopwatch.GetTimestamp(); }
        return true;
    }

    /// <summary>A small downscaled PNG of the current picture, taken straight from the front buffer. Null if nothing is decoded yet.</summary>
    public Task<byte[]?> SnapshotPngAsync(int width = 320)
    {
        return Task.Run(() =>
        {
            byte[] px;
            int totalW, totalH;
            WriteableBitmap? big;                 // still held while the picture is copied out
            // Reads from _front while holding _bmu. This keeps Back() from picking this buffer,
            // and keeps a resize from disposing it, until the copy is finished.
            lock (_bmu)
            {
                big = _front;
                if (big is null) return null;
                int bw = big.PixelSize.Width, bh = big.PixelSize.Height;
                if (bw <= 0 || bh <= 0) return null;
                totalW = Math.Min(width, bw);
                // The aspect ratio is kept: a 1920x1080 picture at width 320 gives 320x180.
                // Clamping to at least 1 keeps a very wide picture from producing a zero-height
                // thumbnail.
                totalH = Math.Max(1, (int)Math.Round(bh * (double)totalW / bw));
                px = new byte[totalW * totalH * 4];
                using var fb = big.Lock();
                // Average a small, strided sample of each output pixel rather than the full source
                // block, so the work is bounded by the thumbnail size rather than the monitor resolution.
                var row = new byte[bw * 4];
                var sum = new int[totalW * 4];
                var count = new int[totalW];
                for (int oy = 0; oy < totalH; oy++)
                {
                    Array.Clear(sum); Array.Clear(count);
                    // Maps each output row to a source band of at least one row. The band for 1080
                    // → 180 is 6 rows, and stepping by 6/3 = 2 samples 3 of them.
                    int y0 = oy * bh / totalH, y1 = Math.Max(y0 + 1, (oy + 1) * bh / totalH);
                    int ys = Math.Max(1, (y1 - y0) / 3);
                    for (int y = y0; y < y1; y += ys)
                    {
                        Marshal.Copy(fb.Address + y * fb.RowBytes, row, 0, row.Length);
                        for (int ox = 0; ox < totalW; ox++)
                        {
                            int x0 = ox * bw / totalW, x1 = Math.Max(x0 + 1, (ox + 1) * bw / totalW);
                            int xs = Math.Max(1, (x1 - x0) / 3);
                            for (int x = x0; x < x1; x += xs)
                            {
                                int s = x * 4;
                                // Only the three colour channels are summed. Alpha is written as
                                // 255 below, because the buffers are opaque.
                                sum[ox * 4] += row[s]; sum[ox * 4 + 1] += row[s + 1]; sum[ox * 4 + 2] += row[s + 2]; count[ox]++;
                            }
                        }
                    }
                    for (int ox = 0; ox < totalW; ox++)
                    {
                        int d = (oy * totalW + ox) * 4, n = Math.Max(1, count[ox]);
                        px[d] = (byte)(sum[ox * 4] / n); px[d + 1] = (byte)(sum[ox * 4 + 1] / n); px[d + 2] = (byte)(sum[ox * 4 + 2] / n); px[d + 3] = 255;
                    }
                }
            }
            // The PNG is encoded outside the lock, from the copied pixels, so decoding is not held
            // up by the encode.
            using var wb = new WriteableBitmap(new PixelSize(totalW, totalH), new Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
            using (var dst = wb.Lock())
                for (int oy = 0; oy < totalH; oy++) Marshal.Copy(px, oy * totalW * 4, dst.Address + oy * dst.RowBytes, totalW * 4);
            using var ms = new MemoryStream();
            wb.Save(ms);
            return ms.ToArray();
        });
    }

    public void ShowBlank(int w, int h)
    {
        lock (_bmu) _bufSize = new PixelSize(w, h);
        var bmp = Back();
        // Shows a new, blank buffer of the requested size until real frames arrive. It is not
        // counted in Frames, so PictureSize stays 0x0.
        lock (_bmu) _front = bmp;
        Repaint();
    }

    /// <summary>Apply the latest host cursor state. Runs once per UI-frame batch, from a handoff posted off the pump.</summary>
    void ApplyRemoteCursor()
    {
        // Cleared first, so that a cursor update arriving while this runs queues a new handoff
        // rather than being lost.
        Volatile.Write(ref _cursorPosted, 0);
        (float, float, bool)? cursorIn;
        lock (_bmu) cursorIn = _cursorIn;
        if (cursorIn is not var (rx, ry, rv)) return;
        HostCursor(rx, ry, rv);
    }

    /// <summary>Feed the cursor the HOST is drawing.</summary>
    public void HostCursor(double x, double y, bool visible)
    {
        // With the host's pointer drawn, Render reads _cursor directly, so a repaint is all that
        // is needed.
        if (!LocalCursor) { InvalidateVisual(); return; }
        if (_cm.Remote(x, y, visible, Environment.TickCount64 * TimeSpan.TicksPerMillisecond))
        { InvalidateVisual(); }
        UpdatePointer();
    }

    void UpdatePointer()
    {
        Cursor want = LocalCursor ? OsPointer : NoPointer;
        if (!ReferenceEquals(Cursor, want)) Cursor = want;
    }
    public bool RemotePointerDrawn => LocalCursor && _cm.RemoteVisible && !_cm.Inside;

    void Repaint()
    {
        // Coalesces repaints: at most one invalidate is queued, however many frames are decoded
        // before the UI thread runs it.
        if (Interlocked.Exchange(ref _invalidatePending, 1) == 1) return;
        Dispatcher.UIThread.Post(() => { Volatile.Write(ref _invalidatePending, 0); InvalidateVisual(); }, DispatcherPriority.Render);
    }

    public override void Render(DrawingContext ctx)
    {
        ctx.FillRectangle(_screenBg ??= Ui.Brush("ScreenBg"), new Rect(Bounds.Size));
        WriteableBitmap? bmp;
        (float x, float y, bool visible) cursor;
        lock (_bmu)
        {
            cursor = _cursor;
            bmp = _front;
            if (bmp is not null && !ReferenceEquals(bmp, _shown))
            {
                // Records the time from the swap to the first paint of each new frame, smoothed
                // the same way as DecodeMs. Repainting the same frame does not count again.
                double ms = Stopwatch.GetElapsedTime(_frontAt).TotalMilliseconds;
                Volatile.Write(ref _presentMs, _presentMs * 0.9 + ms * 0.1);
            }
            _shown = bmp;
        }
        if (bmp is null) return;
        var src = new Size(bmp.PixelSize.Width, bmp.PixelSize.Height);
        if (Fill) _dest = new Rect(Bounds.Size);
        else
        {
            // Letterboxes the picture: the whole picture fits, with the aspect ratio kept and the
            // result centred. _dest is stored because Norm maps pointer positions through the same
            // rectangle.
            double scale = Math.Min(Bounds.Width / src.Width, Bounds.Height / src.Height);
            var size = src * scale;
            _dest = new Rect((Bounds.Width - size.Width) / 2, (Bounds.Height - size.Height) / 2, size.Width, size.Height);
        }
        ctx.DrawImage(bmp, new Rect(src), _dest);
        // Cursor coordinates are fractions of the picture (0..1), so they scale with _dest just as
        // Norm's output does.
        var (cx, cy, vis) = LocalCursor ? (_cm.X, _cm.Y, RemotePointerDrawn) : ((double)cursor.x, (double)cursor.y, cursor.visible);
        if (vis)
        {
            var p = new Point(_dest.X + cx * _dest.Width, _dest.Y + cy * _dest.Height);
            var geo = new StreamGeometry();
            using (var g = geo.Open())
            {
                g.BeginFigure(p, true); g.LineTo(p + new Point(0, 17)); g.LineTo(p + new Point(4.5, 13));
                g.LineTo(p + new Point(8, 20)); g.LineTo(p + new Point(10.5, 19));
                g.LineTo(p + new Point(7, 12)); g.LineTo(p + new Point(12.5, 12)); g.EndFigure(true);
            }
            ctx.DrawGeometry(Brushes.White, new Pen(Brushes.Black, 1), geo);
        }
    }

    (double X, double Y)? Norm(Point p)
    {
        // Before the first paint _dest is empty, and input is dropped instead of dividing by zero.
        if (_dest.Width <= 0) return null;
        return (Math.Clamp((p.X - _dest.X) / _dest.Width, 0, 1), Math.Clamp((p.Y - _dest.Y) / _dest.Height, 0, 1));
    }

    void Queue(InputEvent ev)
    {
        if (!ControlAllowed) return;
        // Every event is stamped with the monitor this view shows.
        ev = ev with { Mon = _monitor };
        // Prefer the direct stream; if it is gone, the serialised RPC path carries the event.
        var media = _media;
        if (media?.HasInput == true && media.SendInput(ev)) return;
        lock (_batch) _batch.Add(ev);
        // Only one flush loop runs at a time. It keeps draining until the batch is empty and then
        // clears _flushing under the batch lock. _flushing is read here outside that lock.
        if (_flushing) return;
        _flushing = true;
        Dispatcher.UIThread.Post(async () =>
        {
            await Task.Yield();
            while (true)
            {
                InputEvent[] evs;
                lock (_batch) { if (_batch.Count == 0) { _flushing = false; return; } evs = _batch.ToArray(); _batch.Clear(); }
                try
                {
                    // Each batch is awaited before the next is sent, so events reach the host in
                    // order. A failed or timed-out call drops that batch.
                    await _engine.CallAsync("view.input", new { session = _session, events = evs }, TimeSpan.FromSeconds(1));
                }
                catch { }
            }
        }, DispatcherPriority.Input);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (Norm(e.GetPosition(this)) is not var (x, y)) return;
        if (LocalCursor)
        {
            // The cursor model is checked before LocalMove, since the move itself changes whether
            // the pointer follows the local one.
            bool entering = !_cm.FollowsLocal;
            _cm.LocalMove(x, y, Environment.TickCount64 * TimeSpan.TicksPerMillisecond);
            UpdatePointer();
            if (entering) InvalidateVisual();   // the host pointer hides when we arrive
        }
        Queue(new InputEvent { T = "move", X = x, Y = y });
    }
    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _cm.Leave();
        UpdatePointer();
        InvalidateVisual();
    }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        Focus();
        int btn = e.GetCurrentPoint(this).Properties.PointerUpdateKind switch
        {
            PointerUpdateKind.MiddleButtonPressed => 2,
            PointerUpdateKind.RightButtonPressed => 1,
            _ => 0,
        };
        if (Norm(e.GetPosition(this)) is var (x, y)) Queue(new InputEvent { T = "button", X = x, Y = y, Btn = btn, Down = true });
        e.Handled = true;
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        int btn = e.GetCurrentPoint(this).Properties.PointerUpdateKind switch
        {
            PointerUpdateKind.MiddleButtonReleased => 2,
            PointerUpdateKind.RightButtonReleased => 1,
            _ => 0,
        };
        if (Norm(e.GetPosition(this)) is var (x, y)) Queue(new InputEvent { T = "button", X = x, Y = y, Btn = btn, Down = false });
        e.Handled = true;
    }
    /// <summary>
    /// Scales the wheel delta by 40 per notch before it is sent.
    /// </summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e) { Queue(new InputEvent { T = "scroll", Dx = e.Delta.X * 40, Dy = e.Delta.Y * 40 }); e.Handled = true; }

    void SendKey(string physical, bool down)
    {
        // The key is resolved without Command mapping first, so that CommandKeys can decide how
        // Command maps when the host is Windows.
        if (KeyMap.ToHid(physical, false) is not { } code) return;
        if (CommandIsCtrl && RemoteIsWindows)
        {
            _cmd.Enabled = true;
            foreach (var (c, d) in _cmd.Map(code, down))
                Queue(new InputEvent { T = "key", Code = c, Down = d });
            return;
        }
        // On a Mac ⌘ stands in for Ctrl.
        if (KeyMap.ToHid(physical, CommandIsCtrl) is not { } m) return;
        Queue(new InputEvent { T = "key", Code = m, Down = down });
    }
    protected override void OnKeyDown(KeyEventArgs e) { SendKey(e.PhysicalKey.ToString()!, true); e.Handled = true; }
    protected override void OnKeyUp(KeyEventArgs e) { SendKey(e.PhysicalKey.ToString()!, false); e.Handled = true; }

    /// <summary>If focus leaves while modifiers are held, the ones already forwarded would stay held on the host. Release them all.</summary>
    protected override void OnLostFocus(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        _cmd.Release();
        // LCtrl LShift LAlt LGui RCtrl RShift RAlt RGui
        foreach (uint m in new uint[] { 224, 225, 226, 227, 228, 229, 230, 231 })
            Queue(new InputEvent { T = "key", Code = m, Down = false });
    }
    public void SendCtrlAltDel() => Queue(new InputEvent { T = "sas" });
    public void Stop() => _cts.Cancel();
}
