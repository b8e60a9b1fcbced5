using System.Text.Json;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>Computers ticked <i>Remember this computer</i> — the connections screen's list. The record is on disk,
/// <b>never a credential</b>.</summary>
public sealed class RecentEntry
{
    /// <summary>
    /// Compared as written, by ordinal equality, with Target in every lookup; a Kind outside these
    /// three still shows "Through the relay" in KindText.
    /// </summary>
    public string Kind { get; set; } = "id";             // "id" · "lan" · "endpoint"
    public string Target { get; set; } = "";             // the ID digits, the address, or the relay endpoint
    public string Name { get; set; } = "";               // a name the person gave it, blank by default
    public string? HostKey { get; set; }                 // for an ID: the host's key as it was shown
    public DateTime LastUsed { get; set; }
    public int Count { get; set; }
    public string? Thumb { get; set; }                   // relative path of the stored picture, if any

    /// <summary>
    /// A name of only spaces counts as none, so the row falls back to the formatted target.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Name) ? Display : Name;
    public string KindText => Kind switch { "id" => "Dorbenor ID", "lan" => "On the network", _ => "Through the relay" };
    /// <summary>
    /// Only a nine-character ID is split into groups of three, e.g. "123456789" shows as "123 456
    /// 789"; any other length shows as typed.
    /// </summary>
    public string Display => Kind switch
    {
        "id" when Target.Length == 9 => $"{Target[..3]} {Target[3..6]} {Target[6..]}",
        "endpoint" => "Relay " + Target[..Math.Min(12, Target.Length)] + "…",
        _ => Target,
    };
}

public static class RecentStore
{
    /// <summary>
    /// The list is cut to the twenty most recently used each time a session is recorded.
    /// </summary>
    const int Max = 20;
    static readonly object Gate = new();

    public static event Action? Changed;
    public static string Dir
    {
        get
        {
            // A set DORBENOR_APPDATA moves the list and its pictures together, since both hang off
            // this folder.
            var d = Environment.GetEnvironmentVariable("DORBENOR_APPDATA");
            if (string.IsNullOrEmpty(d)) d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obletia");
            Directory.CreateDirectory(d);
            return d;
        }
    }
    static string FilePath => Path.Combine(Dir, "recent.json");

    /// <summary>Where a thumbnail stands, <b>by connection</b> — the same name whatever this computer's nickname
    /// for it.</summary>
    public static string ThumbName(string kind, string target)
    {
        // The newline keeps kind and target apart, so "id"+"x1" and "idx"+"1" never hash alike.
        var h = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(kind + "\n" + target));
        // Twelve bytes give 24 lowercase hex digits, the exact shape ThumbRe accepts.
        return "thumbs/" + Convert.ToHexString(h, 0, 12).ToLowerInvariant() + ".png";
    }
    static readonly System.Text.RegularExpressions.Regex ThumbRe = new("^thumbs/[0-9a-f]{24}\\.png$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>The picture's file, or nothing: the path is built from the stored name only if it is exactly the
    /// derived shape — a hand-edited list can never walk out.</summary>
    public static string? ThumbPath(RecentEntry e)
    {
        // A stored name of any other shape yields no path at all, so nothing outside the thumbs
        // folder is touched.
        if (string.IsNullOrEmpty(e.Thumb) || !ThumbRe.IsMatch(e.Thumb)) return null;
        var p = Path.Combine(Dir, e.Thumb);
        return File.Exists(p) ? p : null;
    }

    /// <summary>Store a picture for a connection on the list. The mark is applied while the lock is held, so a
    /// connection that has since been taken off the list is no longer there to be marked.</summary>
    public static bool SetThumb(string kind, string target, byte[] png)
    {
        lock (Gate)
        {
            // Loading inside the lock keeps a concurrent Record or Forget from being overwritten
            // by this save.
            var list = Load();
            var e = list.FirstOrDefault(x => x.Kind == kind && x.Target == target);
            if (e is null) return false;
            try
            {
                var rel = ThumbName(kind, target);
                var path = Path.Combine(Dir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing beside the file and moving over it means a reader never sees half a
                // picture.
                File.WriteAllBytes(path + ".tmp", png);
                File.Move(path + ".tmp", path, overwrite: true);
                e.Thumb = rel;
            }
            catch { return false; }
            Save(list);
        }
        Changed?.Invoke();   // outside the lock: a handler re-reading the list must not find it held
        return true;
    }

    public static List<RecentEntry> Load()
    {
        // A missing or unreadable file reads as an empty list, so the panel hides rather than
        // failing.
        try { return JsonSerializer.Deserialize<List<RecentEntry>>(File.ReadAllText(FilePath), Json.Options) ?? new(); }
        catch { return new(); }
    }

    static void Save(List<RecentEntry> list)
    {
        try
        {
            // Same write-then-move as the picture, so a crash leaves either the old list or the
            // new one.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(list, Json.Options));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { }
    }

    /// <summary>Called when a session that was ticked to be remembered ends. <paramref name="name"/> is what the
    /// person typed there — kept when given; the date and the count follow on their own.</summary>
    public static void Record(string kind, string target, string? hostKey, string? name)
    {
        if (string.IsNullOrWhiteSpace(target)) return;
        lock (Gate) RecordLocked(kind, target, hostKey, name);
        Changed?.Invoke();
    }

    static void RecordLocked(string kind, string target, string? hostKey, string? name)
    {
        var list = Load();
        var e = list.FirstOrDefault(x => x.Kind == kind && x.Target == target);
        if (e is null) { e = new RecentEntry { Kind = kind, Target = target }; list.Add(e); }
        // A null key keeps the one already stored rather than clearing it.
        e.HostKey = hostKey ?? e.HostKey;
        if (!string.IsNullOrWhiteSpace(name)) e.Name = name;
        e.LastUsed = DateTime.UtcNow; e.Count++;
        // Sorting newest first puts the entry just used at the top, so it is never the one cut
        // off.
        var keep = list.OrderByDescending(x => x.LastUsed).ToList();
        // whatever falls off the bottom goes with its picture — the file names a connection that is no longer remembered
        foreach (var gone in keep.Skip(Max)) DeleteThumb(gone);
        Save(keep.Take(Max).ToList());
    }

    public static void Forget(RecentEntry e)
    {
        lock (Gate)
        {
            DeleteThumb(e);
            // Deletes the derived name as well, in case Thumb was blank or malformed while a
            // picture existed.
            try { File.Delete(Path.Combine(Dir, ThumbName(e.Kind, e.Target))); } catch { }
            Save(Load().Where(x => !(x.Kind == e.Kind && x.Target == e.Target)).ToList());
        }
        Changed?.Invoke();
    }

    static void DeleteThumb(RecentEntry e)
    {
        var p = ThumbPath(e);
        if (p is not null) try { File.Delete(p); } catch { }
    }
}
