/*
 * Turns a remote file name into an unused path inside the download folder. It keeps only the last
 * path segment, replaces unsafe characters, then tries "name", "stem (2).ext" and so on up to 999.
 * It returns null when nothing usable or free is found.
 */
namespace Obletia.App.Views;

public static class SafeFiles
{
    public static string? DownloadTarget(string dir, string remoteName)
    {
        var name = (remoteName ?? "").Replace('\\', '/');
        name = name[(name.LastIndexOf('/') + 1)..];
        var bad = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
        name = new string(name.Select(c => char.IsControl(c) || bad.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        if (name.Length == 0 || name.All(c => c == '.')) return null;
        // Keeps the last 200 characters, so the extension survives the cut.
        if (name.Length > 200) name = name[^200..];
        var baseDir = Path.GetFullPath(dir);
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        for (var i = 1; i < 1000; i++)
        {
            // For example, "report.pdf" becomes "report (2).pdf" on the second try.
            var candidate = Path.Combine(baseDir, i == 1 ? name : $"{stem} ({i}){ext}");
            // Any candidate whose resolved parent is not exactly the download folder is refused
            // outright.
            if (Path.GetDirectoryName(Path.GetFullPath(candidate)) != baseDir.TrimEnd(Path.DirectorySeparatorChar)) return null;
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
        return null;
    }
}
