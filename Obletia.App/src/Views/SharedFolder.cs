using System;
using System.Collections.Generic;
using System.IO;

namespace Obletia.App.Views;

/// <summary>
/// The customer's shared folder (Downloads › Obletia › Shared): the engine receives the
/// technician's files there and serves from it what the customer shares. Names the customer put
/// there are remembered, so a file of theirs is never taken for one the technician sent.
/// </summary>
public static class SharedFolder
{
    private static readonly HashSet<string> Ours = new();

    public static string Default { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Obletia", "Shared");

    /// <summary>True once this app started the engine with <see cref="Default"/> as its folder.</summary>
    public static bool OwnEngine { get; set; }

    /// <summary>Null while the background service hosts this computer: its folder isn't ours.</summary>
    public static string? Path => OwnEngine ? Default : null;

    /// <summary>Creates the folder, readable by this user alone on Unix. Throws when it can't.</summary>
    public static void Prepare(string dir)
    {
        if (OperatingSystem.IsWindows()) { Directory.CreateDirectory(dir); return; }
        const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        Directory.CreateDirectory(dir, OwnerOnly);
        // An older folder keeps its mode through CreateDirectory, so it is set again.
        File.SetUnixFileMode(dir, OwnerOnly);
    }

    /// <summary>A name the customer shared themselves.</summary>
    public static void MarkOurs(string name)
    {
        lock (Ours) Ours.Add(name);
    }

    /// <summary>The full path of a file the technician put in the folder; null when it isn't
    /// there, when the name is not a plain file name, or when the customer shared it.</summary>
    public static string? Take(string name)
    {
        if (Path is not { } dir || name != System.IO.Path.GetFileName(name)) return null;
        lock (Ours) if (Ours.Contains(name)) return null;
        var p = System.IO.Path.Combine(dir, name);
        return File.Exists(p) ? p : null;
    }
}
