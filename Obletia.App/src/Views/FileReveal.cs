using System;
using System.Diagnostics;

namespace Obletia.App.Views;

/// <summary>Opens a file that arrived, or shows it in its folder. Failures are swallowed: the card
/// stays as it is.</summary>
public static class FileReveal
{
    /// <summary>Opens the file with the app the system uses for it.</summary>
    public static void Open(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose(); }
        catch { }
    }

    /// <summary>Shows the file selected in Explorer or Finder; elsewhere opens its folder.</summary>
    public static void Show(string path)
    {
        try
        {
            ProcessStartInfo p;
            if (OperatingSystem.IsWindows())
                p = new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"");
            else if (OperatingSystem.IsMacOS())
                p = new ProcessStartInfo("/usr/bin/open") { ArgumentList = { "-R", path } };
            else
                p = new ProcessStartInfo("xdg-open") { ArgumentList = { System.IO.Path.GetDirectoryName(path) ?? path } };
            p.UseShellExecute = false;
            Process.Start(p)?.Dispose();
        }
        catch { }
    }
}
