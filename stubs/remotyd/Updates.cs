// Stand-in for remotyd: software updates. Without -feed DIR updates aren't set up; with it, DIR
// stands in for the update server: a manifest.json naming the offered version and its file, and
// the file itself beside it.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obletia.Core;

namespace Remotyd;

/// <summary>update.check, update.status and update.download against a local feed folder.</summary>
sealed class Updates(Engine e) {
    private const string NotSetUp = "updates aren't set up in this build";

    /// <summary>The feed's manifest.json: {version, notes, file, sha256, size, kind}. sha256 is the
    /// file's digest in hex; file is a name inside the feed folder.</summary>
    private sealed class Manifest {
        public string Version { get; set; } = "";
        public string? Notes { get; set; }
        public string File { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long Size { get; set; }
        public string? Kind { get; set; }
    }

    /// <summary>The installed version: the stand-in is built from the same tree as the app.</summary>
    public static string Current {
        get {
            Assembly asm = typeof(Updates).Assembly;
            string v = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? asm.GetName().Version?.ToString() ?? "";
            int plus = v.IndexOf('+');
            return plus > 0 ? v[..plus] : v;
        }
    }

    // The feed the last check used: -feed, or the url a check named.
    private string? _feed;

    public void Register() {
        _feed = e.Opt.Feed;
        e.Register("update.check", (_, a) => Task.FromResult<object?>(Check(a)));
        e.Register("update.status", (_, _) => Task.FromResult<object?>(new { configured = _feed != null, current = Current }));
        e.Register("update.download", (_, _) => Task.FromResult<object?>(Download()));
    }

    private (string dir, Manifest m) Read() {
        if (_feed is not { } dir) throw new Fail(NotSetUp);
        try {
            Manifest m = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(dir, "manifest.json")), Json.Options) ?? new();
            if (m.Version == "" || m.File == "") throw new JsonException("it names no version or file");
            return (dir, m);
        } catch (Exception x) when (x is IOException or JsonException or UnauthorizedAccessException) {
            throw new Fail("The update feed couldn't be read: " + x.Message);
        }
    }

    private static Version? Numbers(string v) => System.Version.TryParse(v.Split('-', '+')[0], out Version? n) ? n : null;

    private object Check(JsonObject a) {
        if (a["url"]?.ToString() is { Length: > 0 } url) _feed = Uri.TryCreate(url, UriKind.Absolute, out Uri? u) && u.IsFile ? u.LocalPath : url;
        (_, Manifest m) = Read();
        bool newer = Numbers(m.Version) is { } offered && Numbers(Current) is { } current && offered > current;
        return new {
            configured = true, available = newer, version = m.Version, notes = m.Notes, size = m.Size, kind = m.Kind,
            @checked = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), current = Current,
        };
    }

    /// <summary>Copies the feed's file to a folder of its own and answers with the checksum the
    /// manifest promises; the app checks the copy against it before running it.</summary>
    private object Download() {
        (string dir, Manifest m) = Read();
        string src = Path.Combine(dir, Path.GetFileName(m.File));
        if (!File.Exists(src)) throw new Fail("The update file " + m.File + " isn't in the feed.");
        string dst = Path.Combine(Directory.CreateTempSubdirectory("obletia-update-").FullName, Path.GetFileName(m.File));
        File.Copy(src, dst);
        return new { file = dst, sha256 = m.Sha256 };
    }
}
