using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;

namespace Obletia.App.Views;

/// <summary>Chat arrived while Obletia isn't in front, and @mention call-outs, as a REAL desktop
/// notification — the line at the bottom of the window was missed by everyone who wasn't looking
/// right at it. Notification centre on macOS, a toast on Windows, notify-send on Linux, by whatever each
/// system already ships; no notification UI of our own (SPEC §14).
/// Any failure is ignored — a missed toast is not an error.</summary>
public static class DesktopNotify
{
    /// <summary>Tests point this at a recorder, so running the suite shows no real banners.</summary>
    public static Action<string, string>? Sink;
    public static void Show(string title, string body)
    {
        // Bodies over 220 characters are cut to 220 plus "…", so a 300-character message becomes
        // 221. This happens before Sink, so tests see the trimmed text.
        if (body.Length > 220) body = body[..220] + "…";
        // With a Sink set, no process is ever started.
        if (Sink is { } s) { s(title, body); return; }
        try
        {
            ProcessStartInfo p;
            if (OperatingSystem.IsMacOS())
            {
                p = new ProcessStartInfo("/usr/bin/osascript");
                // Title and body travel as argv items, not as script text. Quotes in a message
                // therefore can't change the AppleScript.
                foreach (var a in new[] { "-e", "on run argv", "-e",
                    "display notification (item 2 of argv) with title (item 1 of argv) sound name \"Glass\"",
                    "-e", "end run", title, body }) p.ArgumentList.Add(a);
            }
            else if (OperatingSystem.IsWindows())
            {
                p = new ProcessStartInfo("powershell.exe") { CreateNoWindow = true };
                foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command",
                    "[Windows.UI.Notifications.ToastNotificationManager,Windows.UI.Notifications,ContentType=WindowsRuntime]>$null;"
                  + "[Windows.Data.Xml.Dom.XmlDocument,Windows.Data.Xml.Dom.XmlDocument,ContentType=WindowsRuntime]>$null;"
                  + "$t=[Security.SecurityElement]::Escape($env:RMT_NOTE_T);$b=[Security.SecurityElement]::Escape($env:RMT_NOTE_B);"
                  + "$x=New-Object Windows.Data.Xml.Dom.XmlDocument;"
                  + "$x.LoadXml(\"<toast><visual><binding template='ToastGeneric'><text>$t</text><text>$b</text></binding></visual></toast>\");"
                  + "[Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier('{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}\\WindowsPowerShell\\v1.0\\powershell.exe')"
                  + ".Show([Windows.UI.Notifications.ToastNotification]::new($x))" }) p.ArgumentList.Add(a);
                // The text is handed over in environment variables and XML-escaped inside the
                // script, so it is never spliced into the command line.
                p.Environment["RMT_NOTE_T"] = title; p.Environment["RMT_NOTE_B"] = body;
            }
            else
            {
                // notify-send is looked up on PATH. If it is missing, Start throws and the catch
                // swallows it.
                p = new ProcessStartInfo("notify-send");
                p.ArgumentList.Add(title); p.ArgumentList.Add(body);
            }
            // Must stay false: ProcessStartInfo only honours ArgumentList and Environment without
            // the shell.
            p.UseShellExecute = false;
            // The handle is released at once. Nothing waits for the notifier to exit.
            Process.Start(p)?.Dispose();
        }
        catch { }
    }
}
