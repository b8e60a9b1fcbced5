using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obletia.App.Views;
using Obletia.Core;

namespace Obletia.App;

/// <summary>The client's saved preferences — small, human-readable JSON under `%APPDATA%\Obletia`
/// (overridable with DORBENOR_APPDATA, which also lets a test point at a scratch folder). Only once the
/// user has changed something, so a fresh install has no file and follows the engine's own defaults.
/// Preferences, not credentials.</summary>
public sealed class AppPrefs
{
    private static AppPrefs? current;
    private static string? loadedFrom;

    // The two control settings are null until the user picks one, and null leaves the remote screen's own setting intact.
    public string Quality { get; set; } = "auto";
    /// <summary>
    /// An empty ConnectMode means no mode has been chosen yet.
    /// </summary>
    public string ConnectMode { get; set; } = "";
    public bool? CommandIsCtrl { get; set; }
    public bool? LocalCursor { get; set; }

    // The main window's size and state (0.7.7), saved when it closes so the next run opens where the
    // user left it. Null until the first save: a fresh install (or one that never moved the window)
    // keeps whatever size and position the system gives a new window. WindowMaximized tracks the restore
    // bounds so un-maximising lands on the remembered normal size.
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
    /// <summary>
    /// Any value other than "light" or "dark", including an unknown one from a hand-edited file, is
    /// treated as "system" by AppTheme.
    /// </summary>
    public string Theme { get; set; } = "system";                  // system | light | dark
    public bool ToolbarPinned { get; set; }                        // keep the remote-window toolbar shown
    public bool PictureFill { get; set; }                          // true: fill the window, cropping; false: fit, letterboxing
    public bool MatchWindowResolution { get; set; }                // ask the host to match the window size (0.7.15)
    public bool TrustDevices { get; set; }                         // an incoming caller counts as the owner (0.7.18)
    public bool OpenChatOnMessage { get; set; } = true;            // show a new message on its own (0.7.5)
    public bool MenuPinned { get; set; }                           // keep the Tools / App menus open (0.7.17)
    public bool SidePanelPinned { get; set; }                      // keep the device panel open (0.7.17)
    public bool? ReduceMotion { get; set; }                        // the in-app animation override; null defers to the OS setting (0.7.19)

    public static string Dir
    {
        get
        {
            // An empty DORBENOR_APPDATA counts as unset and falls back to the per-user application
            // data folder.
            var dir = Environment.GetEnvironmentVariable("DORBENOR_APPDATA");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obletia");
            // CreateDirectory is a no-op when the folder exists, so every read of Dir also
            // guarantees that Save can write into it.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string FilePath => Path.Combine(Dir, "prefs.json");

    /// <summary>The live preferences — loaded once, and reloaded if DORBENOR_APPDATA moves them.</summary>
    public static AppPrefs Current
    {
        get
        {
            var path = FilePath;
            // FilePath is re-read on every access, so changing DORBENOR_APPDATA mid-process makes
            // the next read load from the new folder instead of returning the cached copy.
            if (current == null || loadedFrom != path) { current = Load(); loadedFrom = path; }
            return current;
        }
    }

    public static AppPrefs Load()
    {
        // A file holding the JSON literal null deserialises to null, so that case also yields
        // fresh defaults rather than a null Current.
        try { return JsonSerializer.Deserialize<AppPrefs>(File.ReadAllText(FilePath), Json.Options) ?? new AppPrefs(); }
        catch { return new AppPrefs(); }    // no file, or not one we wrote: the defaults, never an error
    }

    /// <summary>Write the file, ATOMICALLY — serialise to a sibling temp file, then rename it over the
    /// real one (0.7.5 truncation fix). The old File.WriteAllText truncated the real file and wrote in place,
    /// so a crash or a kill mid-write left a zero-byte / half-written prefs.json — and Load swallows the
    /// parse error into the defaults, so the user's saved settings silently vanished on restart. Rename
    /// is atomic on one filesystem, so prefs.json is always either the old complete file or the new one.</summary>
    public void Save()
    {
        try
        {
            var path = FilePath;
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json.Options));
            // Passing overwrite as true lets the rename replace an existing prefs.json; without it
            // the second save would throw and be swallowed.
            File.Move(tmp, path, true);
            // The cache is only repointed once the rename succeeds; a failed write leaves Current
            // on the last loaded copy.
            current = this;
            loadedFrom = path;
        }
        catch { /* best effort — losing one preference beats crashing the app */ }
        // Apply runs even when the write failed, so a change still takes effect for this session.
        Apply();
    }

    /// <summary>Hand a control setting to the remote screen, which holds it statically for the process.</summary>
    public void Apply()
    {
        // A null preference skips the assignment, leaving the remote screen's own default
        // untouched.
        if (CommandIsCtrl is { } ctrl) RemoteScreen.CommandIsCtrl = ctrl;
        // When no public static writable bool property with "Cursor" in its name exists, the
        // cursor preference is silently ignored.
        if (LocalCursor is { } local && CursorSetting is { } prop)
            try { prop.SetValue(null, local); } catch { }
    }

    /// <summary>The remote screen's writable cursor setting. Resolved by name rather than by reference,
    /// so renaming it does not break the preference.</summary>
    public static PropertyInfo? CursorSetting =>
        typeof(RemoteScreen).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(p => p.PropertyType == typeof(bool) && p.CanWrite && p.Name.Contains("Cursor", StringComparison.OrdinalIgnoreCase));
}
