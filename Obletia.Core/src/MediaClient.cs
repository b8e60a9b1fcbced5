using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Obletia.Core;

/// <summary>One record off the media stream: a frame or a cursor. For cursors Payload is x,y floats
/// (big endian) and a visible byte.</summary>
public readonly record struct MediaRecord(byte Kind, bool Key, int Monitor, uint Id, byte[] Payload) {
    public bool IsFrame => Kind == 0x46;   // 'F'
    public bool IsCursor => Kind == 0x43;  // 'C'

    /// <summary>
    /// Needs at least 9 payload bytes; a shorter cursor payload throws when read.
    /// </summary>
    public (float X, float Y, bool Visible) Cursor => (
        BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(Payload)),
        BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(Payload.AsSpan(4))),
        Payload[8] == 1);
}

/// <summary>
/// Frames on their own socket, next to the control one, so a slow frame never blocks the event stream.
/// </summary>
public sealed class MediaClient : IAsyncDisposable {
    /// <summary>
    /// The media header is 16 bytes: kind, key flag, monitor u16, id u32, payload length i32 at
    /// offset 8, then 4 more bytes.
    /// </summary>
    public const int Header = 16;
    public const int InputRecord = 32;
    private readonly Stream _s;

    private readonly Channel<InputEvent>? _input;
    private long _inputSent, _inputCoalesced;

    private MediaClient(Stream s, bool input) {
        _s = s;
        if (!input) return;
        // Unbounded so SendInput never waits; the drain loop keeps it short by coalescing moves.
        _input = Channel.CreateUnbounded<InputEvent>(new UnboundedChannelOptions { SingleReader = true });
        _ = Task.Run(WriteInput);
    }

    public bool HasInput => _input != null;
    public long InputSent => Interlocked.Read(ref _inputSent);
    public long InputCoalesced => Interlocked.Read(ref _inputCoalesced);

    /// <summary>Send a pointer, button, scroll, key, sas or text event. Returns false if the client didn't
    /// ask for input or the queue no longer takes events.</summary>
    public bool SendInput(InputEvent ev) => _input != null && _input.Writer.TryWrite(ev);

    // One writer so moves stay ordered with clicks and keys, and coalescing: a pointer event only ever
    // needs its latest position, so when events pile up the moves are dropped and the last one kept.
    private async Task WriteInput() {
        ChannelReader<InputEvent> r = _input!.Reader;
        MemoryStream buf = new();
        try {
            // Each wake drains everything queued and sends it as one write and flush.
            while (await r.WaitToReadAsync()) {
                buf.SetLength(0);
                InputEvent? pending = null;
                while (r.TryRead(out InputEvent ev)) {
                    // Only consecutive moves merge; a pending move is written before any other
                    // event, so a click lands at the position last moved to.
                    if (ev.T == "move") { if (pending != null) Interlocked.Increment(ref _inputCoalesced); pending = ev; continue; }
                    if (pending != null) { Encode(buf, pending); pending = null; }
                    Encode(buf, ev);
                }
                // A trailing move is kept until the batch ends, then sent as the last record.
                if (pending != null) Encode(buf, pending);
                await _s.WriteAsync(buf.GetBuffer().AsMemory(0, (int)buf.Length));
                await _s.FlushAsync();
            }
        } catch {
            // Socket gone: input stops with the session, and the queue takes no more events.
            _input.Writer.TryComplete();
        }
    }

    private void Encode(MemoryStream buf, InputEvent ev) {
        Interlocked.Increment(ref _inputSent);
        buf.Write(EncodeInput(ev));
    }

    /// <summary>32-byte input record: 'I' | type | down | btn | mon u16 | textlen u16 | x f32 | y f32 | dx f32 | dy f32
    /// | code u32 | mods u32, followed by the UTF-8 text.</summary>
    public static byte[] EncodeInput(InputEvent ev) {
        // Unknown event types encode as type 0 rather than failing.
        byte type = ev.T switch { "move" => 1, "button" => 2, "scroll" => 3, "key" => 4, "sas" => 5, "text" => 6, _ => (byte)0 };
        byte[] txt = ev.Text != null ? Encoding.UTF8.GetBytes(ev.Text) : Array.Empty<byte>();
        // Text is capped at 65535 bytes so its length fits the u16 field; the cut can split a
        // UTF-8 sequence.
        if (txt.Length > ushort.MaxValue) txt = txt[..ushort.MaxValue];
        byte[] m = new byte[InputRecord + txt.Length];
        m[0] = (byte)'I';
        m[1] = type;
        m[2] = (byte)(ev.Down == true ? 1 : 0);
        m[3] = (byte)(ev.Btn ?? 0);
        // Monitor indexes above 65535 wrap in the cast to ushort.
        BinaryPrimitives.WriteUInt16BigEndian(m.AsSpan(4), (ushort)(ev.Mon ?? 0));
        BinaryPrimitives.WriteUInt16BigEndian(m.AsSpan(6), (ushort)txt.Length);
        BinaryPrimitives.WriteSingleBigEndian(m.AsSpan(8), (float)(ev.X ?? 0));
        BinaryPrimitives.WriteSingleBigEndian(m.AsSpan(12), (float)(ev.Y ?? 0));
        BinaryPrimitives.WriteSingleBigEndian(m.AsSpan(16), (float)(ev.Dx ?? 0));
        BinaryPrimitives.WriteSingleBigEndian(m.AsSpan(20), (float)(ev.Dy ?? 0));
        BinaryPrimitives.WriteUInt32BigEndian(m.AsSpan(24), ev.Code ?? 0);
        BinaryPrimitives.WriteUInt32BigEndian(m.AsSpan(28), ev.Mods ?? 0);
        txt.CopyTo(m, InputRecord);
        return m;
    }

    /// <summary>Open, authenticate with the token, ask the engine to stream. onlyMonitor reads one screen so a switch doesn't decode them all.</summary>
    public static async Task<MediaClient> AttachAsync(string session, string? address = null, CancellationToken ct = default,
        int? onlyMonitor = null, bool input = false) {
        Stream s = await EngineClient.OpenStreamAsync(address ?? EngineClient.DefaultAddress, ct);
        // Whatever fails before the client takes the stream (an early close, an overlong or refused
        // answer, a cancelled or failed read or write) closes the stream before it is thrown.
        try {
            // With onlyMonitor 2 and input, opts is ,"monitor":2,"only":true,"input":true.
            string opts = (onlyMonitor is int m ? $",\"monitor\":{m},\"only\":true" : "") + (input ? ",\"input\":true" : "");
            // The session is JSON-escaped so quotes in it cannot break the request line.
            byte[] hello = Encoding.UTF8.GetBytes($"{{\"id\":1,\"cmd\":\"media.attach\",\"args\":{{\"session\":\"{JsonEncodedText.Encode(session ?? "")}\"{opts}}}}}\n");
            await s.WriteAsync(hello, ct);
            // The answer line is tiny; read it byte by byte up to the newline.
            List<byte> line = new();
            byte[] one = new byte[1];
            do {
                if (await s.ReadAsync(one, ct) == 0) throw new EngineException("The engine closed the video stream.", code: null);
                if (one[0] == '\n') break;
                line.Add(one[0]);
            } while (line.Count <= 4096);
            // Reached on overflow, since the last byte read was not a newline.
            if (one[0] != '\n') throw new EngineException("Bad answer from the engine.", code: null);
            string j = Encoding.UTF8.GetString(line.ToArray());
            // Any reply without "ok":true fails; the stream is closed before throwing.
            if (!j.Contains("\"ok\":true")) throw new EngineException(j.Contains("\"error\"") ? JsonNode.Parse(j)?["error"]?.ToString() ?? j : j, code: null);

            // Input is on only if both asked for and confirmed by the engine.
            return new MediaClient(s, input && j.Contains("\"input\":true"));
        } catch {
            await s.DisposeAsync();
            throw;
        }
    }

    public async Task<MediaRecord?> ReadAsync(CancellationToken ct = default) {
        byte[] hdr = new byte[Header];
        if (!await Fill(hdr, ct)) return null;
        int len = BinaryPrimitives.ReadInt32BigEndian(hdr.AsSpan(8));
        // Negative or over 64 MiB lengths mean the stream is out of step, so reading stops.
        if (len < 0 || len > 64 * 1024 * 1024) throw new EngineException("Corrupt video stream.", code: null);
        byte[] payload = new byte[len];
        // An end of stream mid-record returns null, the same as a clean close.
        return await Fill(payload, ct) ? new MediaRecord(hdr[0], hdr[1] == 1, BinaryPrimitives.ReadUInt16BigEndian(hdr.AsSpan(2)), BinaryPrimitives.ReadUInt32BigEndian(hdr.AsSpan(4)), payload) : null;
    }

    private async Task<bool> Fill(byte[] b, CancellationToken ct) {
        int got = 0;
        while (got < b.Length) {
            int n = await _s.ReadAsync(b.AsMemory(got), ct);
            if (n == 0) return false;
            got += n;
        }
        return true;
    }

    /// <summary>
    /// Completing the channel ends the writer loop; disposing the stream fails any write in
    /// progress.
    /// </summary>
    public ValueTask DisposeAsync() { _input?.Writer.TryComplete(); return _s.DisposeAsync(); }
}
