using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Obletia.Core;

/// <summary>H.264/H.265/AV1 to BGRA through the native media library. One instance per format.</summary>
public sealed class NativeDecoder : IDisposable {
    private const string Lib = "remotymedia";
    private nint _h;

    [DllImport(Lib, EntryPoint = "rm_decoder_new")] private static extern unsafe nint rm_decoder_new(int codec, byte* err, int errlen);
    [DllImport(Lib, EntryPoint = "rm_decode")] private static extern unsafe int rm_decode(nint dec, byte* data, int len, byte* bgra, int stride, int maxw, int maxh, int* w, int* h);
    [DllImport(Lib, EntryPoint = "rm_decoder_free")] private static extern void rm_decoder_free(nint dec);

    static NativeDecoder() {
        // Load the media library beside the app (or from DORBENOR_MEDIA_DIR) on every platform, whatever the file is called.
        NativeLibrary.SetDllImportResolver(typeof(NativeDecoder).Assembly, (name, asm, path) => {
            // Other library names fall through to the default loader.
            if (name != Lib) return nint.Zero;
            string file = OperatingSystem.IsWindows() ? "remotymedia.dll" : OperatingSystem.IsMacOS() ? "libremotymedia.dylib" : "libremotymedia.so";
            System.Collections.Generic.List<string> dirs = new() { AppContext.BaseDirectory };
            string? env = Environment.GetEnvironmentVariable("DORBENOR_MEDIA_DIR");
            // The environment directory is tried before the app directory.
            if (env != null) dirs.Insert(0, env);
            foreach (string d in dirs) {
                string p = Path.Combine(d, file);
                if (File.Exists(p) && NativeLibrary.TryLoad(p, out nint h)) return h;
            }
            return nint.Zero;
        });
    }

    public NativeDecoder(string codec) {
        unsafe {
            // The native side writes its error text here; the zeroed first byte gives an empty
            // message if it writes none.
            byte* err = stackalloc byte[256];
            err[0] = 0;
            // Any codec other than "hevc" or "av1" becomes codec 1.
            _h = rm_decoder_new(codec == "hevc" ? 2 : codec == "av1" ? 3 : 1, err, 256);
            if (_h == nint.Zero) throw new EngineException("No video decoder: " + Marshal.PtrToStringUTF8((nint)err), code: null);
        }
    }

    /// <summary>
    /// Starts sized for 1920x1080 BGRA, 8,294,400 bytes, and is replaced when a larger frame
    /// arrives.
    /// </summary>
    private byte[] _buf = new byte[1920 * 1080 * 4];
    private int _bw = 1920, _bh = 1080;

    /// <summary>Decode one access unit. Returns null if the decoder wants more input. Output buffer grows on demand.</summary>
    public (byte[] Bgra, int Width, int Height, int Stride)? Decode(byte[] au) {
        // At most one regrow: the second pass decodes with no input so the frame already queued is
        // drained into the new buffer.
        for (int tries = 0; tries < 2; tries++) {
            int w = 0, h = 0, r;
            unsafe {
                fixed (byte* pi = au)
                fixed (byte* po = _buf) {
                    // Stride is always width times 4, so rows are tightly packed.
                    r = tries == 0 ? rm_decode(_h, pi, au.Length, po, _bw * 4, _bw, _bh, &w, &h)
                                   : rm_decode(_h, null, 0, po, _bw * 4, _bw, _bh, &w, &h);
                }
            }
            // The returned array is the decoder's own buffer and is overwritten by the next
            // decode.
            if (r == 1) return (_buf, w, h, _bw * 4);
            if (r == 0) return null;
            // -1 with a size reports the frame was too big; the buffer is rebuilt to exactly w by
            // h.
            if (r == -1 && w > 0 && h > 0) { _bw = w; _bh = h; _buf = new byte[w * h * 4]; continue; }
            throw new EngineException($"Video decode failed ({r}).", code: null);
        }
        // Reached only when even the regrown buffer came back -1.
        return null;
    }

    /// <summary>Decode into caller-owned memory, so the host skips the frame copy.
    /// Returns 1 and the size, 0 when a frame has to be fed first, -1 when the surface outgrew the buffer:
    /// that case keeps the frame queued and fills w and h so the caller can recreate the target.</summary>
    public unsafe int DecodeInto(byte[]? au, nint dst, int stride, int maxw, int maxh, out int w, out int h) {
        int ow = 0, oh = 0, r, len = au?.Length ?? 0;
        // A null access unit asks for the frame already held, as after a -1.
        if (au == null) r = rm_decode(_h, null, 0, (byte*)dst, stride, maxw, maxh, &ow, &oh);
        else fixed (byte* pi = au) r = rm_decode(_h, pi, len, (byte*)dst, stride, maxw, maxh, &ow, &oh);
        w = ow; h = oh;
        if (r == 1 || r == 0) return r;
        // -1 without a positive size is treated as a failure, not a resize.
        if (r == -1 && ow > 0 && oh > 0) return -1;
        throw new EngineException($"Video decode failed ({r}).", code: null);
    }

    /// <summary>
    /// Clearing the handle makes a second Dispose do nothing.
    /// </summary>
    public void Dispose() { if (_h != nint.Zero) rm_decoder_free(_h); _h = nint.Zero; }
}

/// <summary>Permission set.</summary>
public sealed record Perms {
    public bool Control { get; init; }
    public bool Files { get; init; }
    public bool Clipboard { get; init; }
    public bool Audio { get; init; }
    public bool Restart { get; init; }
    public bool Blank { get; init; }
    /// <summary>
    /// Audio is left false even in All.
    /// </summary>
    public static Perms All => new() { Control = true, Files = true, Clipboard = true, Restart = true, Blank = true };
}
