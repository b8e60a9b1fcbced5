// Stand-in for remotyd: a session's files and display modes. Files move between the technician's
// paths and this computer's shared folder (-files), only while the customer allows Files; each move
// goes into the session's history with its SHA-256. Display modes are kept per session and monitor
// (the picture itself is Media.cs's).
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Obletia.Core;

namespace Remotyd;

sealed partial class Engine {
    private static readonly (int W, int H)[] DisplayModes = [(1920, 1080), (1600, 900), (1366, 768), (1280, 720), (1024, 768), (800, 600)];

    partial void RegisterFiles() {
        // The technician's file into the shared folder.
        Register("view.files.put", (_, a) => Task.Run(object? () => {
            LiveSession s = FilesOf(a);
            string src = a["src"]?.ToString() ?? "";
            if (!File.Exists(src)) throw new Fail("That file isn't there any more.", "not_found");
            string dst = SharedPath(a["dst"]?.ToString() is { Length: > 0 } d ? d : Path.GetFileName(src));
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(src, dst, overwrite: true);
            NoteFile(s, "up", dst);
            return null;
        }));
        // A file from the shared folder to the technician's path.
        Register("view.files.get", (_, a) => Task.Run(object? () => {
            LiveSession s = FilesOf(a);
            string src = SharedPath(a["src"]?.ToString());
            if (!File.Exists(src)) throw new Fail("That file isn't in the shared folder.", "not_found");
            string dst = a["dst"]?.ToString() is { Length: > 0 } d ? d : throw new Fail("Say where to save the file.", "bad_args");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dst))!);
            File.Copy(src, dst, overwrite: true);
            return new { sha256 = NoteFile(s, "down", src) };
        }));
        Register("view.files.list", (_, a) => {
            FilesOf(a);
            string dir = SharedPath(a["dir"]?.ToString());
            if (!Directory.Exists(dir)) throw new Fail("That folder isn't in the shared folder.", "not_found");
            return Task.FromResult<object?>(new DirectoryInfo(dir).EnumerateFileSystemInfos()
                .Select(i => new RemoteEntry { Name = i.Name, Dir = i is DirectoryInfo, Size = i is FileInfo f ? f.Length : 0, Mod = i.LastWriteTimeUtc })
                .ToList());
        });

        // Display modes of a session's monitor: the list, what's in force, and the monitor's own.
        Register("view.modes", (_, a) => {
            LiveSession s = SessionOf(a);
            Monitor m = MonitorOf(a);
            (int W, int H) current;
            lock (Gate) current = s.Resolution.GetValueOrDefault(m.Id, (m.W, m.H));
            return Task.FromResult<object?>(new {
                modes = DisplayModes.Append((m.W, m.H)).Distinct().Select(ModeJson),
                current = ModeJson(current),
                original = ModeJson((m.W, m.H)),
            });
        });
        // w = h = 0 restores the monitor's own mode; otherwise the largest mode that fits.
        Register("view.resolution", (_, a) => {
            LiveSession s = SessionOf(a);
            Monitor m = MonitorOf(a);
            int w = (int?)a["w"] ?? 0, h = (int?)a["h"] ?? 0;
            (int W, int H)[] modes = DisplayModes.Append((m.W, m.H)).Distinct().OrderByDescending(x => x.W * x.H).ToArray();
            (int W, int H) pick = w <= 0 || h <= 0 ? (m.W, m.H) : modes.FirstOrDefault(x => x.W <= w && x.H <= h, modes[^1]);
            lock (Gate) s.Resolution[m.Id] = pick;
            return Task.FromResult<object?>(ModeJson(pick));
        });
    }

    private static object ModeJson((int W, int H) m) => new { w = m.W, h = m.H };

    private static Monitor MonitorOf(JsonObject a) {
        int id = (int?)a["monitor"] ?? 0;
        return Monitors.FirstOrDefault(m => m.Id == id) ?? Monitors[0];
    }

    /// <summary>The session, if the customer allows Files in it and this computer has a shared folder.</summary>
    private LiveSession FilesOf(JsonObject a) {
        LiveSession s = SessionOf(a);
        if (!s.Host.Granted.Files) throw new Fail("The customer hasn't allowed file transfer in this session.", "not_allowed");
        if (Opt.Files == null) throw new Fail("That computer has no shared folder for files.", "no_folder");
        return s;
    }

    /// <summary>A path inside the shared folder; nothing outside it.</summary>
    private string SharedPath(string? relative) {
        string root = Path.GetFullPath(Opt.Files!);
        Directory.CreateDirectory(root);
        string full = Path.GetFullPath(Path.Combine(root, relative ?? ""));
        if (full != root && !full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar))
            throw new Fail("That path is outside the shared folder.", "bad_path");
        return full;
    }

    /// <summary>Records a moved file in the session's history; its SHA-256 in hex.</summary>
    private string NoteFile(LiveSession s, string dir, string path) {
        string sha;
        using (FileStream f = File.OpenRead(path)) sha = Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
        lock (Gate) s.History.Files.Add(new FileMoved { Dir = dir, Name = Path.GetFileName(path), Size = new FileInfo(path).Length, Sha256 = sha });
        return sha;
    }
}
