using System.Diagnostics;
using System.Runtime.InteropServices;
using Obletia.App.Views;

namespace Obletia.App;

/// <summary>Whether the app's own animations should stop (0.7.19): the override, else the user's preference,
/// else the OS setting, which is read once per process.</summary>
public static class Motion
{
    /// <summary>True when animation should run as short and as little as it can.</summary>
    public static bool Reduced => Override ?? AppPrefs.Current.ReduceMotion ?? (_os ??= ReadOs());
    /// <summary>
    /// Caches the OS reading; null means not read yet, so ReadOs runs at most once unless two
    /// threads race on the first read.
    /// </summary>
    private static bool? _os;

    /// <summary>Takes precedence over the preference, for the window that is showing it: the control has to respond
    /// as it is moved rather than after a restart. Null preference and no override is the OS setting, so nothing
    /// about a machine that never touched the app moves.</summary>
    public static bool? Override { get; set; }

    /// <summary>The one length the app's own movement may take: 160 ms normally, ZERO when reduced.</summary>
    public static TimeSpan Short => Reduced ? TimeSpan.Zero : TimeSpan.FromMilliseconds(160);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, ref bool value, uint winIni);

    private static bool ReadOs()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var v = true;
                // v starts true so a failed call leaves it true; the result is reduced only when
                // the call succeeds and reports animations off.
                return SystemParametersInfo(0x1042 /* SPI_GETCLIENTAREAANIMATION */, 0, ref v, 0) && !v;
            }
            if (OperatingSystem.IsMacOS())
            {
                var psi = new ProcessStartInfo("/usr/bin/defaults", "read com.apple.universalaccess reduceMotion")
                { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                using var p = Process.Start(psi);
                if (p == null) return false;
                var output = p.StandardOutput.ReadToEnd();
                // A one-second limit keeps a hung child from stalling; ReadToEnd has already
                // drained the output by then.
                p.WaitForExit(1000);
                // The key is absent on a machine that never set it, so the output is not "1" and
                // motion is not reduced.
                return output.Trim() == "1";
            }
        }
        catch { }
        // Any other platform, or any failure, means full motion.
        return false;
    }

}
