// Stand-in for remotyd: the picture stream. Each media.attach gets its own Debian `ffmpeg` that
// encodes a testsrc2 picture of the monitor it shows with libx264 (Annex B, about 10 frames a
// second); every access unit goes out as an 'F' record. Pointer moves that arrive as input come
// back as 'C' (cursor) records; the other input, and each fresh picture asked for, is written to
// the log. While a restarted computer is away, its session's streams stay open with no pictures.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obletia.Core;

namespace Remotyd;

sealed partial class Engine {
    /// <summary>This computer's monitors as the stand-in shows them.</summary>
    public static readonly Monitor[] Monitors = { new(0, "Display 1", 1280, 720, true), new(1, "Display 2", 1024, 768, false) };

    /// <summary>Whether a session may have pictures; the sessions part says which ones exist.</summary>
    public Func<string, bool> IsViewSession { get; set; } = _ => true;

    /// <summary>Whether the customer lets the session use the mouse and keyboard (sessions part).</summary>
    public Func<string, bool> MayControl { get; set; } = _ => true;

    /// <summary>The path a session runs on, for view.stats (sessions part).</summary>
    public Func<string, string> PathOf { get; set; } = _ => "lan";

    private readonly ConcurrentDictionary<MediaStream, bool> _mediaStreams = new();
    private readonly ConcurrentDictionary<string, int> _mediaShown = new();
    private readonly ConcurrentDictionary<string, MediaCounters> _mediaCounters = new();
    private readonly ConcurrentDictionary<string, bool> _mediaPaused = new();

    partial void RegisterMedia() {
        Register("host.monitors", (_, _) => Task.FromResult<object?>(Monitors));
        // A non-only stream shows the monitor picked here; its encoder starts again on it.
        Register("view.monitor", (_, a) => {
            string sid = MediaSession(a);
            int mon = (int?)a["monitor"] ?? -1;
            if (!Monitors.Any(m => m.Id == mon)) throw new Fail("There's no such monitor.", "not_found");
            _mediaShown[sid] = mon;
            foreach (MediaStream s in MediaStreamsOf(sid)) if (s.Only == null) s.Restart();
            return Task.FromResult<object?>(null);
        });
        // A new encoder starts with a keyframe: {session} restarts all of the session's streams,
        // {session, monitor, single} those showing that monitor.
        Register("view.keyframe", (_, a) => {
            bool single = (bool?)a["single"] == true;
            int? mon = (int?)a["monitor"];
            Console.Error.WriteLine($"keyframe {MediaSession(a)}{(single ? " monitor " + mon : "")}");
            foreach (MediaStream s in MediaStreamsOf(MediaSession(a))) if (!single || s.Shown == mon) s.Restart();
            return Task.FromResult<object?>(null);
        });
        Register("view.stats", (_, a) => {
            string sid = MediaSession(a);
            if (!IsViewSession(sid)) throw new Fail("There's no such session.", "not_found");
            return Task.FromResult<object?>(_mediaCounters.GetOrAdd(sid, _ => new()).Sample(PathOf(sid)));
        });
        // Input that came as JSON because the stream took none: the same as its records.
        Register("view.input", async (_, a) => {
            string sid = MediaSession(a);
            if (!MayControl(sid)) return null;
            foreach (InputEvent? e in a["events"].Deserialize<List<InputEvent>>(Json.Options) ?? new())
                if (e != null) await HostInput(sid, MediaClient.EncodeInput(e), MediaStreamsOf(sid).ToList());
            return null;
        });
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { foreach (MediaStream s in _mediaStreams.Keys) s.Stop(); };
    }

    /// <summary>Ends the picture streams of a session (the sessions part calls it when the session ends).</summary>
    public void EndMedia(string session) {
        foreach (MediaStream s in MediaStreamsOf(session)) s.Stop();
        _mediaShown.TryRemove(session, out _);
        _mediaPaused.TryRemove(session, out _);
        _mediaCounters.TryRemove(session, out _);
    }

    /// <summary>A connection whose first command is media.attach: the reply line, then records
    /// until either side ends the stream.</summary>
    public async Task AttachMedia(Conn c, int id, JsonObject args) {
        string sid = args["session"]?.ToString() ?? "";
        // The stream takes input only while the customer allows control; later input comes as view.input.
        bool only = (bool?)args["only"] == true, input = (bool?)args["input"] == true && MayControl(sid);
        int? mon = (int?)args["monitor"];
        if (!IsViewSession(sid)) { await c.Reply(id, new Fail("There's no such session.", "not_found")); return; }
        if (only && !Monitors.Any(m => m.Id == mon)) { await c.Reply(id, new Fail("There's no such monitor.", "not_found")); return; }
        // Compact, and "input":true only when input is on: the client looks for both as text.
        await c.Send($"{{\"id\":{id},\"ok\":true{(input ? ",\"input\":true" : "")}}}");
        MediaStream s = new(c, sid, only ? mon : null);
        _mediaStreams[s] = true;
        Task pump = Task.Run(() => PumpMedia(s));
        try { await ReadMediaInput(s); } catch { } finally {
            s.Stop();
            await pump;
            _mediaStreams.TryRemove(s, out _);
        }
    }

    /// <summary>Stops a session's pictures while its computer is away, and lets them go on; the
    /// streams stay open.</summary>
    public void PauseMedia(string session, bool paused) {
        if (!paused) { _mediaPaused.TryRemove(session, out _); return; }
        _mediaPaused[session] = true;
        foreach (MediaStream s in MediaStreamsOf(session)) s.Restart();
    }

    private static string MediaSession(JsonObject a) => (a["session"] ?? a["id"] ?? a["sid"])?.ToString() ?? "";

    private IEnumerable<MediaStream> MediaStreamsOf(string sid) => _mediaStreams.Keys.Where(s => s.Session == sid);

    /// <summary>Encoder output to 'F' records; a restart (keyframe, other monitor) runs a new encoder.</summary>
    private async Task PumpMedia(MediaStream s) {
        MediaCounters n = _mediaCounters.GetOrAdd(s.Session, _ => new());
        uint seq = 0;
        try {
            while (!s.End.IsCancellationRequested) {
                s.Again = false;
                while (_mediaPaused.ContainsKey(s.Session)) await Task.Delay(100, s.End.Token);
                int id = s.Only ?? _mediaShown.GetValueOrDefault(s.Session, Monitors.First(m => m.Primary).Id);
                Monitor m = Monitors.First(x => x.Id == id);
                s.Shown = m.Id;
                using Process ff = MediaStream.StartEncoder(m);
                s.Encoder = ff;
                try {
                    await foreach (byte[] au in MediaStream.AccessUnits(ff.StandardOutput.BaseStream)) {
                        bool key = MediaStream.IsIdr(au);
                        byte[] rec = new byte[MediaClient.Header + au.Length];
                        rec[0] = (byte)'F';
                        rec[1] = (byte)(key ? 1 : 0);
                        BinaryPrimitives.WriteUInt16BigEndian(rec.AsSpan(2), (ushort)m.Id);
                        BinaryPrimitives.WriteUInt32BigEndian(rec.AsSpan(4), seq++);
                        BinaryPrimitives.WriteInt32BigEndian(rec.AsSpan(8), au.Length);
                        au.CopyTo(rec, MediaClient.Header);
                        if (!await s.Conn.SendRaw(rec, s.End.Token)) { s.Stop(); break; }
                        Interlocked.Increment(ref n.Frames);
                        Interlocked.Add(ref n.Bytes, au.Length);
                        if (key) Interlocked.Increment(ref n.Keyframes);
                    }
                } catch (IOException) {
                } finally {
                    MediaStream.Kill(ff);
                    await ff.WaitForExitAsync();
                }
                // An encoder that ended by itself ends the stream.
                if (!s.Again) break;
            }
        } catch (OperationCanceledException) {
        } catch (Exception e) {
            Console.Error.WriteLine("media: " + e.Message);
        } finally {
            s.Stop();
        }
    }

    /// <summary>Input records (32 bytes and their text) while the customer allows control.</summary>
    private async Task ReadMediaInput(MediaStream s) {
        byte[] rec = new byte[MediaClient.InputRecord];
        while (true) {
            await s.Conn.Stream.ReadExactlyAsync(rec, s.End.Token);
            int text = BinaryPrimitives.ReadUInt16BigEndian(rec.AsSpan(6));
            if (text > 0) await s.Conn.Stream.ReadExactlyAsync(new byte[text], s.End.Token);
            if (MayControl(s.Session) && !await HostInput(s.Session, rec, [s])) return;
        }
    }

    private static readonly string[] InputKinds = ["unknown", "move", "button", "scroll", "key", "sas", "text"];

    /// <summary>The host takes one input record: a pointer move is answered with a cursor record
    /// at that spot on the given streams; anything else goes to the log.</summary>
    private static async Task<bool> HostInput(string sid, byte[] rec, IEnumerable<MediaStream> to) {
        if (rec[1] != 1) {
            Console.Error.WriteLine($"input {sid}: {InputKinds[Math.Min(rec[1], (byte)6)]} down={rec[2]} btn={rec[3]} code={BinaryPrimitives.ReadUInt32BigEndian(rec.AsSpan(24))}");
            return true;
        }
        byte[] cur = new byte[MediaClient.Header + 9];
        cur[0] = (byte)'C';
        rec.AsSpan(4, 2).CopyTo(cur.AsSpan(2));
        BinaryPrimitives.WriteInt32BigEndian(cur.AsSpan(8), 9);
        rec.AsSpan(8, 8).CopyTo(cur.AsSpan(MediaClient.Header));
        cur[MediaClient.Header + 8] = 1;
        foreach (MediaStream s in to) if (!await s.Conn.SendRaw(cur, s.End.Token)) return false;
        return true;
    }
}

/// <summary>One media connection and the ffmpeg encoding for it.</summary>
sealed class MediaStream(Conn conn, string session, int? only) {
    public Conn Conn { get; } = conn;
    public string Session { get; } = session;
    /// <summary>The monitor of an only stream; null for one that follows view.monitor.</summary>
    public int? Only { get; } = only;
    /// <summary>The monitor the current encoder shows.</summary>
    public int Shown { get; set; }
    public volatile bool Again;
    public CancellationTokenSource End { get; } = new();
    private readonly object _gate = new();
    private Process? _encoder;

    /// <summary>The running encoder; one that comes after a Stop or a Restart is stopped at once.</summary>
    public Process Encoder {
        set { lock (_gate) { _encoder = value; if (Again || End.IsCancellationRequested) Kill(value); } }
    }

    public void Restart() { lock (_gate) { Again = true; Kill(_encoder); } }

    public void Stop() { lock (_gate) { End.Cancel(); Kill(_encoder); } }

    public static void Kill(Process? p) {
        try { p?.Kill(); } catch { }
    }

    /// <summary>ffmpeg writing the monitor's testsrc2 picture as H.264 (Annex B, an access unit
    /// delimiter before every access unit, SPS and PPS before every IDR) to stdout.</summary>
    public static Process StartEncoder(Monitor m) {
        ProcessStartInfo psi = new("ffmpeg") { RedirectStandardOutput = true };
        foreach (string a in ("-hide_banner -loglevel error -nostdin -re -f lavfi -i testsrc2=size=" + m.W + "x" + m.H + ":rate=10"
            + " -c:v libx264 -preset ultrafast -tune zerolatency -threads 1 -g 50 -pix_fmt yuv420p -x264-params aud=1"
            + " -flush_packets 1 -f h264 -").Split(' '))
            psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    /// <summary>Cuts the byte stream before every access unit delimiter (NAL type 9). An access
    /// unit is handed out when the next one begins.</summary>
    public static async IAsyncEnumerable<byte[]> AccessUnits(Stream s) {
        byte[] buf = new byte[1 << 20];
        int n = 0, scan = 1;
        while (true) {
            if (n == buf.Length) Array.Resize(ref buf, n * 2);
            int r = await s.ReadAsync(buf.AsMemory(n));
            if (r == 0) yield break;
            n += r;
            int start = 0;
            for (; scan + 3 < n; scan++) {
                if (buf[scan] != 0 || buf[scan + 1] != 0 || buf[scan + 2] != 1 || (buf[scan + 3] & 0x1F) != 9) continue;
                int cut = buf[scan - 1] == 0 ? scan - 1 : scan;
                if (cut > start) { yield return buf[start..cut]; start = cut; }
            }
            Buffer.BlockCopy(buf, start, buf, 0, n - start);
            n -= start;
            scan -= start;
        }
    }

    /// <summary>An access unit with an IDR slice (NAL type 5).</summary>
    public static bool IsIdr(byte[] au) {
        for (int i = 0; i + 3 < au.Length; i++)
            if (au[i] == 0 && au[i + 1] == 0 && au[i + 2] == 1 && (au[i + 3] & 0x1F) == 5) return true;
        return false;
    }
}

/// <summary>What a session's streams sent, for view.stats; rates are since the last sample.</summary>
sealed class MediaCounters {
    public long Frames, Bytes, Keyframes;
    private long _frames, _bytes, _at = Stopwatch.GetTimestamp();

    public ViewStats Sample(string path) {
        lock (this) {
            long f = Interlocked.Read(ref Frames), b = Interlocked.Read(ref Bytes);
            double dt = Math.Max(Stopwatch.GetElapsedTime(_at).TotalSeconds, 0.001);
            double fps = (f - _frames) / dt, kbps = (b - _bytes) * 8 / 1000.0 / dt;
            _frames = f; _bytes = b; _at = Stopwatch.GetTimestamp();
            return new ViewStats {
                Path = path, Codec = "h264", FpsIn = fps, FpsOut = fps, KbpsIn = kbps,
                FramesIn = f, Delivered = f, Keyframes = Interlocked.Read(ref Keyframes),
                Host = new HostVideoStats { Encoder = "libx264", Fps = (int)Math.Round(fps), Kbps = (int)Math.Round(kbps) }
            };
        }
    }
}
