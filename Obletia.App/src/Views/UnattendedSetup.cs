using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace Obletia.App.Views;

/// <summary>What unattended access needs from the machine: where the app is, whether the
/// company policy is there, the elevations that run the setup scripts, and the reopen after.</summary>
public static class UnattendedSetup
{
    /// <summary>The argument a restart with <c>showApp: false</c> passes to the new instance,
    /// which then starts without showing its window.</summary>
    public const string BackgroundFlag = "--background";

    const string OsaScript = "/usr/bin/osascript";
    const string MacPolicy = "/Library/Application Support/Obletia/managed.json";

    /// <summary>Test seam: the app's location. When set, the Program Files check is skipped.</summary>
    public static string? AppLocationOverride { get; set; }

    /// <summary>
    /// Where the background service is pointed at: on macOS the .app bundle, on Windows the
    /// install folder (no trailing separator). Null elsewhere, or outside a bundle on macOS.
    /// </summary>
    public static string? AppLocation()
    {
        if (AppLocationOverride is { } o) return o;
        if (OperatingSystem.IsMacOS()) return MacBundle();
        if (OperatingSystem.IsWindows()) return AppContext.BaseDirectory.TrimEnd('\\', '/');
        return null;
    }

    /// <summary>
    /// Environment.ProcessPath is Contents/MacOS/&lt;exe&gt;, so three levels up is the .app folder.
    /// </summary>
    static string? MacBundle()
    {
        var exe = Environment.ProcessPath;
        var bundle = exe is null ? null : Path.GetFullPath(Path.Combine(exe, "..", "..", ".."));
        return bundle is not null && bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase) ? bundle : null;
    }

    /// <summary>Whether the company's (managed) unattended policy is on this machine. Any
    /// file-system error, and any platform other than macOS and Windows, counts as not.</summary>
    public static bool Installed()
    {
        try
        {
            return OperatingSystem.IsMacOS() ? File.Exists(MacPolicy)
                 : OperatingSystem.IsWindows() && File.Exists(Path.Combine(WinData(), "managed.json"));
        }
        catch { return false; }
    }

    /// <summary>%ProgramData%\Obletia: the service's policies and logs.</summary>
    public static string WinData()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obletia");

    /// <summary>
    /// PowerShell for <c>-Command "…"</c> on a cmd line: exits non-zero when
    /// <paramref name="dataDir"/> exists and its owner is neither SYSTEM nor the Administrators
    /// group. Built-in SIDs, so it doesn't depend on the system language; a folder whose owner
    /// can't be read fails too. The text holds no '"' or '%', which would end or expand on the
    /// cmd line.
    /// </summary>
    public static string WinDataDirCheck(string dataDir)
    {
        if (dataDir.IndexOfAny(new[] { '"', '%' }) >= 0)
            throw new ArgumentException("unsafe path", nameof(dataDir));
        // A single quote inside a PowerShell single-quoted string is written twice.
        return "$ErrorActionPreference='Stop'; $d='" + dataDir.Replace("'", "''") + "'; "
             + "if (Test-Path -LiteralPath $d) { "
             + "$o=(Get-Acl -LiteralPath $d).GetOwner([System.Security.Principal.SecurityIdentifier]).Value; "
             + "if ($o -ne 'S-1-5-18' -and $o -ne 'S-1-5-32-544') { exit 5 } }; exit 0";
    }

    /// <summary>True when <paramref name="appDir"/> is inside one of the two Program Files
    /// folders (case-insensitive; the root folder itself is not inside).</summary>
    public static bool WinInstallDirOk(string appDir, string programFiles, string programFilesX86)
    {
        var dir = WinFull(appDir);
        return Under(programFiles) || Under(programFilesX86);

        bool Under(string root)
            => root.Length > 0 && dir.StartsWith(WinFull(root) + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// On Windows the full path, so ".." can't climb out of Program Files; then backslashes and no
    /// trailing separator, so the prefix test adds its own.
    /// </summary>
    static string WinFull(string path)
        => (OperatingSystem.IsWindows() ? Path.GetFullPath(path) : path).Replace('/', '\\').TrimEnd('\\');

    /// <summary>A POSIX single-quoted word: <c>it's</c> becomes <c>'it'\''s'</c>.</summary>
    public static string Sq(string s) => "'" + s.Replace("'", "'\\''") + "'";

    /// <summary>
    /// A root script on the Mac, approved with the administrator prompt. The script and prompt
    /// reach osascript as argv items, so neither needs quoting.
    /// </summary>
    public static Elevation MacElevation(string script, string prompt)
        => new(OsaScript,
            [
                "-e", "on run argv",
                "-e", "do shell script (item 1 of argv) with prompt (item 2 of argv) with administrator privileges",
                "-e", "end run",
                script, prompt,
            ],
            false, script);

    /// <summary>A cmd line run as administrator (the UAC prompt). <c>/s</c> makes cmd strip
    /// only the outer quotes, so the line keeps its own.</summary>
    public static Elevation WinElevation(string commandLine)
        => new("cmd.exe", ["/d", "/s", "/c", "\"" + commandLine + "\""], true, commandLine);

    /// <summary>
    /// Runs an elevation and waits for it. Declining the prompt gives a cancelled result, not an
    /// error. On the Mac the script's own exit code and error output are read back out of
    /// osascript's error line.
    /// </summary>
    public static async Task<ElevationResult> Run(Elevation e)
    {
        var psi = new ProcessStartInfo(e.FileName);
        if (e.RunAs)
        {
            // The pieces are already quoted for cmd.exe; ArgumentList would escape the quotes
            // inside the line in a way cmd doesn't read.
            psi.Arguments = string.Join(" ", e.Args);
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            psi.WindowStyle = ProcessWindowStyle.Hidden;
        }
        else
        {
            foreach (var a in e.Args) psi.ArgumentList.Add(a);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
        }

        Process? p;
        try { p = Process.Start(psi); }
        // 1223 = ERROR_CANCELLED: "No" on the UAC prompt.
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return new ElevationResult(1223, "", Cancelled: true); }
        catch (Exception ex) { return new ElevationResult(-1, ex.Message); }
        if (p is null) return new ElevationResult(-1, "");

        using (p)
        {
            // An elevated process can't be read from; its exit code is all there is.
            if (e.RunAs)
            {
                await p.WaitForExitAsync();
                return new ElevationResult(p.ExitCode, "");
            }
            // Both streams are read while it runs, so neither can fill up and stall it.
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            var output = (await outTask).Trim();
            var error = (await errTask).Trim();
            if (p.ExitCode == 0) return new ElevationResult(0, output);

            // osascript ends with "…: execution error: <the script's error output> (<its exit
            // code>)"; -128 is "User canceled." Line breaks in the output come back as CR.
            if (e.FileName == OsaScript
                && Regex.Match(error, @"execution error: (.*) \((-?\d+)\)$", RegexOptions.Singleline) is { Success: true } m
                && int.TryParse(m.Groups[2].Value, out var code))
            {
                return code == -128
                    ? new ElevationResult(code, "", Cancelled: true)
                    : new ElevationResult(code, m.Groups[1].Value.Replace('\r', '\n').Trim());
            }
            return new ElevationResult(p.ExitCode, error.Length > 0 ? error : output);
        }
    }

    /// <summary>
    /// Opens this app again once this process has ended, then stops the engine this window
    /// started and shuts down. With <paramref name="showApp"/> false the new instance gets
    /// <see cref="BackgroundFlag"/>. If the reopen can't be arranged, nothing is shut down.
    /// </summary>
    public static Task Restart(bool showApp)
    {
        if (!Relaunch(showApp)) return Task.CompletedTask;
        EngineHost.StopChild();
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
            Dispatcher.UIThread.Post(() => life.Shutdown(0));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts a helper that waits for this process to end, then starts the app (the bundle with
    /// <c>open</c> on the Mac), as MacPermissionsPanel.Reopen does. The path reaches the helper as
    /// data ($0, or a single-quoted PowerShell string), never as script text.
    /// </summary>
    static bool Relaunch(bool showApp)
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return false;
        var pid = Environment.ProcessId;
        ProcessStartInfo psi;
        if (OperatingSystem.IsWindows())
        {
            var start = "Start-Process -FilePath '" + exe.Replace("'", "''") + "'"
                      + (showApp ? "" : " -ArgumentList '" + BackgroundFlag + "'");
            psi = new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
                ["-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command",
                 $"Wait-Process -Id {pid} -ErrorAction SilentlyContinue; {start}"]);
        }
        else
        {
            var bundle = OperatingSystem.IsMacOS() ? MacBundle() : null;
            var run = bundle is not null
                ? "/usr/bin/open \"$0\"" + (showApp ? "" : " --args " + BackgroundFlag)
                : "exec \"$0\"" + (showApp ? "" : " " + BackgroundFlag);
            var script = $"while kill -0 {pid} 2>/dev/null; do sleep 0.2; done; {run}";
            psi = new ProcessStartInfo("/bin/sh", ["-c", script, bundle ?? exe]);
        }
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        try { Process.Start(psi)?.Dispose(); return true; }
        catch { return false; }
    }

    /// <summary>Opens a web address in the browser: the window's launcher first, then the
    /// system's own opener. Errors are swallowed.</summary>
    public static void OpenUrl(Visual? from, string url) => _ = OpenUrlAsync(from, url);

    static async Task OpenUrlAsync(Visual? from, string url)
    {
        try
        {
            if (TopLevel.GetTopLevel(from) is { } top && await top.Launcher.LaunchUriAsync(new Uri(url)))
                return;
        }
        catch { }
        try
        {
            var psi = OperatingSystem.IsWindows()
                ? new ProcessStartInfo(url) { UseShellExecute = true }
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "/usr/bin/open" : "xdg-open", [url]) { UseShellExecute = false };
            Process.Start(psi)?.Dispose();
        }
        catch { }
    }
}
