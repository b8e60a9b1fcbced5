using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>
/// The customer's half of a file: put it in the session's shared folder where the technician can
/// fetch it, and keep the card on the customer's own row up to date.
/// </summary>
public static class CustomerFiles
{
    /// <summary>Puts paths into the session's shared folder for the technician to come and TAKE.
    /// Needs the session's file right.</summary>
    public static async Task Share(EngineClient engine, ChatPanel chat, HostSession? s, IReadOnlyList<string> paths)
    {
        // No session means nothing is shared and no note is written.
        if (s == null) return;
        if (!s.Granted.Files) { chat.Note("Not shared: file transfer is off for this session. Turn on “Files” on the left to share files with your technician."); return; }
        var root = SharedFolder.Path;
        if (root == null) { chat.Note("Not shared: file transfer is off while Obletia's background service hosts this computer (it serves every account, so it has no folder of yours). Use a shared drive or email instead."); return; }
        // This does nothing when the folder already exists.
        Directory.CreateDirectory(root);
        foreach (var p in paths)
        {
            // Trailing separators are trimmed, so "C:\Docs\" gives "Docs", not an empty name.
            var name = Path.GetFileName(p.TrimEnd('/', '\\'));
            // A folder is not a file: it would have to be zipped first.
            if (Directory.Exists(p)) { chat.Note(name + ": folders can't be shared. Zip it first (right-click › Compress), then share the .zip."); continue; }
            if (!File.Exists(p))    { chat.Note(name + ": that file isn't there any more."); continue; }
            var size = new FileInfo(p).Length;
            // The card is added before the name check, so a rejected name still shows as a failed
            // card.
            var item = chat.AddFile(name, size, mine: true);
            // A null result means the name can't be used in the shared folder.
            var dest = SafeFiles.DownloadTarget(root, name);      // a name is a NAME, not a path
            // The stored name is marked as soon as the destination is known, before any bytes are
            // copied.
            if (dest != null) SharedFolder.MarkOurs(Path.GetFileName(dest));
            if (dest == null) { item.Failed("That file's name can't be used. Rename it and try again."); continue; }
            try
            {
                item.Progress(0, "Sharing…");
                // Copied asynchronously, with progress on the card, so the window does not freeze.
                await CopyWithProgress(p, dest, f => item.Progress(f, $"Sharing… {f:P0}"));
                // The stored name can differ from the original, so the notice names what is
                // actually in the folder.
                var stored = Path.GetFileName(dest);
                SharedFolder.MarkOurs(stored);
                await engine.CallAsync("host.chat", new { session = s.Id,
                    text = FileNotice.Shared(stored, size) });
                // LocalPath is the customer's original file, not the copy in the shared folder.
                item.Done("Shared ✓ — your technician can download it during this session", p);
            }
            catch (Exception ex) { item.Failed("Not shared: " + ex.Message); }
        }
    }

    /// <summary>Copies in 1 MB pieces and reports how far along it is, so sharing a large file shows
    /// how it's going instead of freezing the chat. Writes to a temp name and moves into place, so a
    /// failed copy never leaves a half-written file that looks finished. At most ~10 progress updates
    /// a second (not one per block).</summary>
    private static async Task CopyWithProgress(string from, string to, Action<double> progress)
    {
        const int Buf = 1 << 20;                                   // 1 MB per block
        var part = to + ".dorbenor-part";
        await using var src = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true);
        await using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, true))
        {
            // The minimum of 1 avoids dividing by zero. An empty file skips the loop and reports 1
            // at the end.
            var total = Math.Max(1L, src.Length);
            var buf = new byte[Buf];
            // Starting at MinValue makes the first block always report.
            long done = 0; var last = DateTime.MinValue;
            int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                done += n;
                // Reports at most once per 100 ms, however fast the blocks arrive.
                if (DateTime.UtcNow - last > TimeSpan.FromMilliseconds(100)) { last = DateTime.UtcNow; progress((double)done / total); }
            }
        }
        // The move runs after the write stream has been closed, so the finished name only appears
        // once all bytes are written.
        File.Move(part, to);
        progress(1);
    }

    /// <summary>Builds the card for a file that arrived — it is already on disk (the proxy
    /// placed it), so this is just history.</summary>
    public static ChatFileItem Received(FileNotice.Info n)
    {
        var item = new ChatFileItem(n.Name, n.Size, false);
        // Take gives null when the file can't be found, which produces the "Not found" status.
        var path = SharedFolder.Take(n.Name);
        item.Done(path == null ? "Not found on this computer"
            : "Saved in Downloads › Obletia › " + Path.GetFileName(Path.GetDirectoryName(path)), path);
        return item;
    }
}
