using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace Obletia.App.Views;

/// <summary>
/// What's on the clipboard? Ctrl/Cmd+V in the chat asks this. Files come first: a copied file arrives as
/// a file list, and any picture-shaped format next to it is only a render of that file. Then a picture:
/// PNG wins every time; TIFF, image/* and Windows bitmaps only when there's no PNG, and those are
/// re-encoded to PNG. Plain text gives no files.
/// </summary>
public static class ChatClipboard
{
    public static IClipSource From(IClipboard cb) => new Real(cb);

    public static Task<List<string>> FilesAsync(IClipboard cb) => FilesAsync(From(cb));

    /// <summary>
    /// Order matters: files first, then any non-blank text, then picture formats. The result is
    /// empty when none of these match.
    /// </summary>
    public static async Task<List<string>> FilesAsync(IClipSource cb)
    {
        var formats = await cb.FormatsAsync();

        // A copied file wins over its picture render.
        if (formats.Contains(DataFormats.Files))
        {
            // Items with no local path are dropped, so a file list can still give an empty result.
            // A value that is not an item list falls through to the text and picture checks.
            if (await cb.GetAsync(DataFormats.Files) is IEnumerable<IStorageItem> items)
                return items.Select(i => i.TryGetLocalPath()).OfType<string>().ToList();
        }

        // Non-blank text counts as a text paste and yields no files, even if a picture render sits
        // beside it. Whitespace-only text falls through to the picture formats.
        if (formats.Contains(DataFormats.Text)            // the generic format covers RTF and HTML tables too
            && await cb.GetAsync(DataFormats.Text) is string t && !string.IsNullOrWhiteSpace(t))
            return new List<string>();

        // Only a picture-SHAPED format arrives as bytes: PNG first, then the other picture formats.
        var pictures = formats.Where(x => x.Contains("png", StringComparison.OrdinalIgnoreCase))
            .Concat(formats.Where(x => x.Contains("tiff", StringComparison.OrdinalIgnoreCase)
                || x.Contains("image", StringComparison.OrdinalIgnoreCase)
                || x == "Bitmap" || x == "DeviceIndependentBitmap"))
            .Distinct();
        foreach (var format in pictures)
        {
            // Formats that give no bytes, or an empty array, are skipped and the next candidate is
            // tried.
            if (await cb.GetAsync(format) is not byte[] bytes || bytes.Length == 0) continue;
            // PNG bytes are written as they are, with no decoding.
            if (IsPng(bytes)) return new List<string> { SavePng(bytes) };
            using var ms = new MemoryStream(bytes);
            Bitmap decoded;
            // Bytes the decoder can't read leave the next candidate format to try.
            try { decoded = new Bitmap(ms); } catch (Exception) { continue; }
            // Everything else re-encodes to PNG, so a pasted picture always lands as .png.
            using (decoded) return new List<string> { SavePng(decoded) };
        }
        return new List<string>();
    }

    /// <summary>True when the bytes start with the PNG signature.</summary>
    public static bool IsPng(byte[] b) =>
        b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47;

    private static string NewPngPath()
    {
        // "Pasted image 2026-08-21 21.14.12.png" labels the bubble (and goes to the remote machine) in
        // capture time. Own subfolder per paste: two pastes in the same second still can't collide.
        var dir = Directory.CreateTempSubdirectory("dorbenor-paste").FullName;
        // The name uses local time, so it matches the user's clock.
        return Path.Combine(dir, $"Pasted image {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png");
    }

    public static string SavePng(byte[] png) { var p = NewPngPath(); File.WriteAllBytes(p, png); return p; }

    public static string SavePng(Bitmap bmp) { var p = NewPngPath(); bmp.Save(p); return p; }

    private sealed class Real : IClipSource
    {
        private readonly IClipboard _clipboard;
        public Real(IClipboard cb) => _clipboard = cb;
        public async Task<string[]> FormatsAsync() => await _clipboard.GetFormatsAsync() ?? Array.Empty<string>();
        /// <summary>
        /// Text is read through GetTextAsync. Every other format goes through GetDataAsync.
        /// </summary>
        public async Task<object?> GetAsync(string format) => format == DataFormats.Text
            ? await _clipboard.GetTextAsync()
            : await _clipboard.GetDataAsync(format);
    }
}
