using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Obletia.App.Views;

/// <summary>Turn unattended access with a password on, change it, repair it or turn it off:
/// the commands an elevation runs as root or SYSTEM.</summary>
public static class PersonalSetup
{
    public const string PolicyName = "personal.json";
    /// <summary>
    /// Exit code for a verifier that remotyd refuses. It matches the "exit 3" of the Mac scripts.
    /// </summary>
    public const int VerifierRefused = 3;

    /// <summary>Test seam: whether the daemon side is already on.</summary>
    public static Func<bool>? InstalledOverride { get; set; }

    private static string MacPolicy => Path.Combine("/Library/Application Support/Obletia", PolicyName);

    private static string WinPolicy(string? dataDir = null)
        => Path.Combine(dataDir ?? UnattendedSetup.WinData(), PolicyName);

    /// <summary>
    /// A test override takes precedence. Any file-system error counts as not installed, and so does
    /// any platform other than macOS and Windows.
    /// </summary>
    public static bool Installed()
    {
        var o = InstalledOverride;
        if (o != null) return o();
        try
        {
            return OperatingSystem.IsMacOS() ? File.Exists(MacPolicy)
                 : OperatingSystem.IsWindows() ? File.Exists(WinPolicy()) : false;
        }
        catch { return false; }
    }

    // ---- shell snippets shared by enable/repair ---------------------------

    private const string MacDaemonAndAgents = """
        mkdir -p "$LOGDIR" && chown root:wheel "$LOGDIR" && chmod 755 "$LOGDIR"
        for p in "$DLABEL:$DAEMON" "$ALABEL:$AGENT"; do
          cp "$APP/Contents/Resources/${p%%:*}.plist" "${p#*:}" && chown root:wheel "${p#*:}" && chmod 644 "${p#*:}" || exit 4
        done
        launchctl bootout "system/$DLABEL" 2>/dev/null
        launchctl bootstrap system "$DAEMON" 2>/dev/null || launchctl kickstart -k "system/$DLABEL" 2>/dev/null || true
        if [ "$CONSOLE_UID" != 0 ]; then
          launchctl bootout "gui/$CONSOLE_UID/$ALABEL" 2>/dev/null
          launchctl bootstrap "gui/$CONSOLE_UID" "$AGENT" 2>/dev/null || launchctl kickstart -k "gui/$CONSOLE_UID/$ALABEL" 2>/dev/null || true
        fi
        for lw in $(pgrep -x loginwindow); do
          [ "$(ps -o uid= -p "$lw" | tr -d ' ')" = 0 ] || continue
          launchctl bootstrap "loginwindow/$lw" "$AGENT" 2>/dev/null || true
        done

        """;

    /// <summary>The start of every root script on the Mac: paths and launchd labels, and a
    /// check that makes the app bundle root-owned before anything in it runs as root.</summary>
    private static StringBuilder MacStart(string verifierFile, string app)
        => new("APP=" + UnattendedSetup.Sq(app) + "\n"
             + "VFILE=" + UnattendedSetup.Sq(verifierFile) + "\n"
             + "SUP=\"/Library/Application Support/Obletia\"\n"
             + "POLICY=\"$SUP/managed.json\"\n"
             + """
DLABEL=au.com.ralsatro.dorbenor.daemon
ALABEL=au.com.ralsatro.dorbenor.agent
DAEMON=/Library/LaunchDaemons/$DLABEL.plist
AGENT=/Library/LaunchAgents/$ALABEL.plist
LOGDIR=/Library/Logs/Obletia
CONSOLE_UID=$(stat -f %u /dev/console)
secure_bundle() {
  [ -d "$1" ] && [ ! -L "$1" ] || return 1
  chown -R root:wheel "$1" 2>/dev/null && chmod -R go-w "$1" 2>/dev/null || return 1
  [ -z "$(find "$1/Contents/MacOS" "$1/Contents/Resources" -type l -print 2>/dev/null | head -n 1)" ] || return 1
  [ -z "$(find "$1" \( ! -user 0 -o -perm -0020 -o -perm -0002 \) ! -type l -print 2>/dev/null | head -n 1)" ]
}
[ -x "$APP/Contents/MacOS/remotyd" ] || { echo "Obletia isn't in $APP" >&2; exit 2; }
# root runs this bundle: root must own it before anything in it runs as root
secure_bundle "$APP" || { echo "Obletia in $APP can't be made root-owned (reinstall it with the pkg)" >&2; exit 2; }
mkdir -p "$SUP" && chown root:wheel "$SUP" && chmod 755 "$SUP" || exit 2

""");

    /// <summary>The app's own host key file, when there is one, so the daemon can take it
    /// over with the policy.</summary>
    public static string? AppHostKey()
    {
        try
        {
            // On Windows the path is under LocalApplicationData; elsewhere it is under
            // ~/Library/Application Support.
            var file = Path.Combine(OperatingSystem.IsWindows()
                        ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support"),
                        "Obletia", "host.key");
            return File.Exists(file) ? file : null;
        }
        catch { return null; }
    }

    /// <summary>Write a personal-access verifier to a fresh folder in the temp directory, where
    /// the elevated command reads it. Outside Windows the file is owner-only.</summary>
    public static string WriteVerifierFile(JsonNode verifier)
    {
        // Twelve hex characters of a new GUID give every call its own folder.
        var dir = Path.Combine(Path.GetTempPath(), "Obletia-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "verifier.json");
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
        };
        // 0600 at creation: there is no window where the verifier is world-readable.
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        // CreateNew throws if the file already exists, so an existing file is never written into.
        using var stream = new FileStream(file, options);
        using var writer = new StreamWriter(stream);
        writer.Write(verifier.ToJsonString());
        return file;
    }

    /// <summary>
    /// Errors are ignored. The folder delete succeeds only when the folder is empty, that is, after
    /// the file is gone.
    /// </summary>
    public static void DeleteVerifierFile(string file)
    {
        try { File.Delete(file); } catch { }
        try { Directory.Delete(Path.GetDirectoryName(file)!); } catch { }
    }

    // ---- Mac --------------------------------------------------------------

    public static Elevation MacEnable(string verifierFile, string app, string? hostKey = null)
    {
        // The host key path is quoted with Sq before it enters the script, like APP and VFILE.
        var sb = MacStart(verifierFile, app);
        if (hostKey != null) sb.Append($"HOSTKEY={UnattendedSetup.Sq(hostKey)}\n");
        // If remotyd fails, the script exits 3 before any launchd file is touched, so a refused
        // verifier leaves the daemon as it was.
        sb.Append(hostKey == null
            ? "\"$APP/Contents/MacOS/remotyd\" personal enable -verifier-file \"$VFILE\" -dir \"$SUP\" >&2 || exit 3\n"
            : "\"$APP/Contents/MacOS/remotyd\" personal enable -verifier-file \"$VFILE\" -host-key \"$HOSTKEY\" -dir \"$SUP\" >&2 || exit 3\n");
        // The launchd jobs are loaded only after the policy has been written, so the daemon starts
        // with it in place.
        sb.Append(MacDaemonAndAgents);
        sb.Append("echo \"Obletia: unattended access with a password set up\"\nexit 0\n");
        return UnattendedSetup.MacElevation(sb.ToString(),
            "Obletia wants to allow access to this Mac with your password, also when nobody is here.");
    }

    /// <summary>Re-install the daemon and wake it up — the one full repair.</summary>
    public static Elevation MacRepair(string app)
    {
        // The verifier path is empty because this script never reads VFILE. The bundle check and
        // folder setup from MacStart still run.
        var sb = MacStart("", app);
        sb.Append(MacDaemonAndAgents);
        sb.Append("echo \"Obletia: background service set up again\"\nexit 0\n");
        return UnattendedSetup.MacElevation(sb.ToString(),
            "Obletia wants to set up its background service again, for access to this Mac with your password.");
    }

    public static Elevation MacChange(string verifierFile, string app)
    {
        // Replaces only the password. The launchd jobs are not reloaded.
        var sb = MacStart(verifierFile, app);
        sb.Append("\"$APP/Contents/MacOS/remotyd\" personal set -verifier-file \"$VFILE\" -dir \"$SUP\" >&2 || exit 3\n");
        sb.Append("echo \"Obletia: password changed\"\nexit 0");
        return UnattendedSetup.MacElevation(sb.ToString(),
            "Obletia wants to change the password for unattended access to this Mac.");
    }

    public static Elevation MacDisable()
    {
        // Builds its own preamble instead of MacStart. Nothing from the app bundle runs here, so
        // no APP or bundle check is needed.
        var sb = new StringBuilder(
            "SUP=\"/Library/Application Support/Obletia\"\nPOLICY=\"$SUP/managed.json\"\n"
            + "DLABEL=au.com.ralsatro.dorbenor.daemon\nALABEL=au.com.ralsatro.dorbenor.agent\n"
            + "DAEMON=/Library/LaunchDaemons/$DLABEL.plist\nAGENT=/Library/LaunchAgents/$ALABEL.plist\n"
            + "LOGDIR=/Library/Logs/Obletia\nCONSOLE_UID=$(stat -f %u /dev/console)\n");
        // The personal files go first. The daemon, the agents and their plists are removed only
        // when no managed.json remains.
        sb.Append("rm -f \"$SUP/personal.json\" \"$SUP/personal.json.tmp\" \"$SUP/unattended-switch.json\"\n"
            + "if [ ! -f \"$POLICY\" ]; then\n"
            + "  launchctl bootout \"system/$DLABEL\" 2>/dev/null\n"
            + "  for pid in $(pgrep -f \"Obletia.app/Contents/MacOS/remotyd\"); do\n"
            + "    uid=$(ps -o uid= -p \"$pid\" | tr -d ' ')\n"
            + "    [ -n \"$uid\" ] && [ \"$uid\" != 0 ] && launchctl bootout \"gui/$uid/$ALABEL\" 2>/dev/null\n"
            + "  done\n"
            + "  for lw in $(pgrep -x loginwindow); do launchctl bootout \"loginwindow/$lw/$ALABEL\" 2>/dev/null; done\n"
            + "  rm -f \"$DAEMON\" \"$AGENT\"\n"
            + "fi\n"
            + "echo \"Obletia: unattended access with a password removed\"\nexit 0");
        return UnattendedSetup.MacElevation(sb.ToString(),
            "Obletia wants to turn off access to this Mac with a password.");
    }

    // ---- Windows ----------------------------------------------------------

    /// <summary>Test seam: the current user's SID without the process identity.</summary>
    public static string? OwnerSidOverride { get; set; }

    /// <summary>The current user's SID, checked against the SID form before it reaches a
    /// command line.</summary>
    public static string? OwnerSid()
    {
        // A test override takes precedence over the process identity.
        string? sid = OwnerSidOverride;
        if (sid == null && OperatingSystem.IsWindows())
        {
            try { sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value; }
            catch { }
        }
        // Only strings of the form S-1-n-n… pass. Anything else yields null, so no owner reaches
        // the command line.
        return sid != null && Regex.IsMatch(sid, @"^S-1-[0-9]+(-[0-9]+)+$") ? sid : null;
    }

    /// <summary>
    /// Empty when there is no valid SID. Otherwise the leading space is included, ready to append.
    /// </summary>
    private static string OwnerArg() => OwnerSid() is { } sid ? " -owner " + sid : "";

    /// <summary>Quotes a path for the cmd.exe line; refuses quotes, line breaks and the
    /// characters cmd would expand or treat as operators.</summary>
    private static string WinQuote(string path)
    {
        // Throws on these characters. Refusing '"' keeps a path from closing its own quotes.
        if (path.IndexOfAny(new[] { '"', '%', '^', '&', '|', '<', '>', '\r', '\n' }) >= 0)
            throw new ArgumentException("unsafe path", nameof(path));
        return "\"" + path + "\"";
    }

    public static Elevation WinEnable(string verifierFile, string installDir, string? dataDir = null,
                                      string? hostKey = null)
    {
        // Order: the exe must exist (exit 2), the data folder check (exit 5), logs, ACL, writing
        // the policy (exit 3), SAS, stopping non-SYSTEM copies, installing the service (exit 4),
        // starting it, and the registry flag.
        var data = dataDir ?? UnattendedSetup.WinData();
        var exe = WinQuote(Path.Combine(installDir, "remotyd.exe"));
        var vf = WinQuote(verifierFile);
        var log = WinQuote(data + "\\logs\\personal.log");
        var cmds = new List<string>
        {
            $"(if not exist {exe} exit 2)",   // never store an install path that isn't there
            $"(\"%SystemRoot%\\System32\\WindowsPowerShell\\v1.0\\powershell.exe\" -NoProfile -NonInteractive -Command \"{UnattendedSetup.WinDataDirCheck(data)}\" || exit 5)",
            $"(if not exist \"{data}\\logs\" mkdir \"{data}\\logs\")",
            // Built-in SIDs, so the grants don't depend on the system language.
            $"icacls \"{data}\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F *S-1-5-32-545:(OI)(CI)RX >nul",
            $"({exe} personal enable -verifier-file {vf}{(hostKey == null ? "" : " -host-key " + WinQuote(hostKey))}{OwnerArg()} -dir \"{data}\" >{log} 2>&1 || exit {VerifierRefused})",
            // Software Ctrl+Alt+Del, only when not set yet; the marker lets disable remove
            // only what setup added.
            "(reg query \"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System\" /v SoftwareSASGeneration >nul 2>&1 || (reg add \"HKLM\\Software\\RalsaTro\\Obletia\" /v SASSetBySetup /t REG_DWORD /d 1 /f >nul & reg add \"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System\" /v SoftwareSASGeneration /t REG_DWORD /d 1 /f >nul))",
            // Stop copies of remotyd.exe that don't run as SYSTEM, so they don't hold the binary.
            "taskkill /F /IM remotyd.exe /FI \"USERNAME ne NT AUTHORITY\\SYSTEM\" >nul 2>&1",
            $"({exe} service install -policy \"{data}\\managed.json\" -personal \"{data}\\{PolicyName}\" >>{log} 2>&1 || exit 4)",
            // No exit check: the service may already be running.
            exe + " service start >>" + log + " 2>&1",
            // Records that unattended access is on.
            "reg add \"HKLM\\Software\\RalsaTro\\Obletia\" /v Unattended /t REG_DWORD /d 1 /f >nul",
            "exit 0",
        };
        // The commands are joined with "&", so each one runs after the last. Only the bracketed
        // "|| exit n" steps end the chain early, with their own code.
        return UnattendedSetup.WinElevation(string.Join(" & ", cmds));
    }

    public static Elevation WinRepair(string installDir, string? dataDir = null)
    {
        var data = dataDir ?? UnattendedSetup.WinData();
        // Same steps as enable, but no verifier is written. The results of status and owner are
        // not checked, so a repair goes on to reinstall the service.
        var exe = WinQuote(Path.Combine(installDir, "remotyd.exe"));
        var log = WinQuote(data + "\\logs\\personal.log");
        var cmds = new List<string>
        {
            $"(if not exist {exe} exit 2)",   // never store an install path that isn't there
            $"(\"%SystemRoot%\\System32\\WindowsPowerShell\\v1.0\\powershell.exe\" -NoProfile -NonInteractive -Command \"{UnattendedSetup.WinDataDirCheck(data)}\" || exit 5)",
            $"(if not exist \"{data}\\logs\" mkdir \"{data}\\logs\")",
            "icacls \"" + data + "\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F *S-1-5-32-545:(OI)(CI)RX >nul",
            $"({exe} personal status -dir \"{data}\" >>{log} 2>&1)",
            // Re-state the owner on a repair.
            $"({exe} personal owner{OwnerArg()} -dir \"{data}\" >>{log} 2>&1)",
            // Stop copies of remotyd.exe that don't run as SYSTEM, so they don't hold the binary.
            "taskkill /F /IM remotyd.exe /FI \"USERNAME ne NT AUTHORITY\\SYSTEM\" >nul 2>&1",
            $"({exe} service install -policy \"{data}\\managed.json\" -personal \"{data}\\{PolicyName}\" >>{log} 2>&1 || exit 4)",
            // No exit check: the service may already be running.
            exe + " service start >>" + log + " 2>&1",
            // Records that unattended access is on.
            "reg add \"HKLM\\Software\\RalsaTro\\Obletia\" /v Unattended /t REG_DWORD /d 1 /f >nul",
            "exit 0",
        };
        return UnattendedSetup.WinElevation(string.Join(" & ", cmds));
    }

    public static Elevation WinChange(string verifierFile, string installDir, string? dataDir = null)
    {
        var data = dataDir ?? UnattendedSetup.WinData();
        var exe = WinQuote(Path.Combine(installDir, "remotyd.exe"));
        // Only replaces the verifier. ">" truncates the log to this run, and a refusal exits with
        // VerifierRefused.
        var cmds = new List<string>
        {
            $"(if not exist {exe} exit 2)",
            $"({exe} personal set -verifier-file {WinQuote(verifierFile)} -dir \"{data}\" >{WinQuote(data + "\\logs\\personal.log")} 2>&1 || exit {VerifierRefused})",
            "exit 0",
        };
        return UnattendedSetup.WinElevation(string.Join(" & ", cmds));
    }

    public static Elevation WinDisable(string installDir, string? dataDir = null)
    {
        // Deletes without a check, so the script always ends with exit 0. The SAS value is removed
        // only when the setup marker exists.
        var data = dataDir ?? UnattendedSetup.WinData();
        var exe = WinQuote(Path.Combine(installDir, "remotyd.exe"));
        var cmds = new List<string>
        {
            $"del /f /q \"{data}\\{PolicyName}\" \"{data}\\{PolicyName}.tmp\" \"{data}\\unattended-switch.json\" >nul 2>&1",
            // The service stays while a managed policy remains.
            $"(if not exist \"{data}\\managed.json\" ({exe} service uninstall >nul 2>&1 & " +
                $"(reg query \"HKLM\\Software\\RalsaTro\\Obletia\" /v SASSetBySetup >nul 2>&1 && reg delete \"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System\" /v SoftwareSASGeneration /f >nul 2>&1) & " +
                "reg delete \"HKLM\\Software\\RalsaTro\\Obletia\" /v SASSetBySetup /f >nul 2>&1 & " +
                "reg delete \"HKLM\\Software\\RalsaTro\\Obletia\" /v Unattended /f >nul 2>&1))",
            "exit 0",
        };
        return UnattendedSetup.WinElevation(string.Join(" & ", cmds));
    }
}
