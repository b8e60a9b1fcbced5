using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Obletia.App.Views;
using Obletia.Core;

namespace Obletia.App;

/// <summary>Why the background service isn't serving this window: the facts, gathered from
/// the helpers that already know them, and the one plain sentence they add up to.</summary>
public static class ServiceDiag
{
    /// <summary>The Mac daemon's fixed address (as in EngineHost); Windows uses the service pipe.</summary>
    const string MacSocket = "/var/run/obletia/control.sock";

    /// <summary>
    /// Collects the facts and a plain report of them for IT support. The report holds names and
    /// states only: no password, keys or tokens. <paramref name="engine"/>, when given, adds the
    /// engine's API version.
    /// </summary>
    public static async Task<(DiagFacts Facts, string Text)> Collect(EngineClient? engine = null)
    {
        var f = new DiagFacts
        {
            Windows = OperatingSystem.IsWindows(),
            ServiceInstalled = BackgroundService.Installed(),
            PersonalPolicy = PersonalSetup.Installed(),
            ManagedPolicy = UnattendedSetup.Installed(),
            OwnSession = BackgroundService.OwnSession(),
            ConsoleSession = BackgroundService.ConsoleSession(),
            Mode = EngineHost.Mode,
            ModeReason = EngineHost.ModeReason,
        };

        if (f.Windows)
        {
            f.ServiceState = f.ServiceInstalled ? ServiceState(await Sc("query")) : "not installed";
            if (f.ServiceInstalled) f.StartType = StartType(await Sc("qc"));
        }

        // The engine the background service runs: the service pipe on Windows, the daemon's
        // socket on the Mac. Elsewhere there is none to ask.
        var address = OperatingSystem.IsWindows() || EngineHost.ServicePipeOverride is not null
            ? EngineHost.ServicePipeOverride ?? BackgroundService.Pipe
            : OperatingSystem.IsMacOS() ? MacSocket : null;
        if (address is not null)
        {
            var probe = await BackgroundService.ProbeAsync(address, TimeSpan.FromSeconds(3));
            f.PipeError = probe.Error;
            f.PipeRefused = probe.Refused;
            f.PipeRefusedReason = probe.RefusedReason;
            f.PipeAnswersPassword = probe.Error == null && probe.Refused == null;
        }

        string? api = null;
        if (engine is not null)
        {
            try { api = (await engine.CallAsync("version", null, TimeSpan.FromSeconds(3)))?["api"]?.ToString(); }
            catch { }
        }
        return (f, Report(f, address is not null, api));
    }

    /// <summary>
    /// One plain sentence on what stops the background service, the first that applies in
    /// order: service missing, service stopped or manual, supervisor unhealthy, a refusal, no
    /// answer, no policy, another Windows session. "" when nothing wrong is found.
    /// </summary>
    public static string Reason(DiagFacts f)
    {
        if (f.Windows && !f.ServiceInstalled)
            return "The background service isn't installed. Use Repair to set it up again.";
        if (f.Windows && f.ServiceState is { } state && state != "running")
            return $"The background service isn't running (it is {state}). Use Repair to start it again.";
        if (f.Windows && f.StartType is "manual" or "disabled")
            return $"The background service is set to start {(f.StartType == "manual" ? "manually" : "never")}, so it doesn't start with Windows. Use Repair to set it up again.";
        if (f.SupervisorState is { } sup && sup != "healthy" && !string.IsNullOrEmpty(f.SupervisorWhy))
            return f.SupervisorWhy;
        if (f.PipeRefused is { } refused)
            return f.PipeRefusedReason is "not_owner" or "unknown_peer" ? BackgroundService.NotOwnerText : refused;
        if (f.PipeError is { } error)
            return $"The background service's engine isn't answering ({error}).";
        if (!f.PersonalPolicy && !f.ManagedPolicy)
            return "Unattended access isn't set up on this computer: neither a password nor a company policy is in place.";
        if (f.Mode == EngineMode.ViewerOnly && f.ConsoleSession is { } console && f.OwnSession != console)
            return "This window is in another Windows session (Remote Desktop), not on the computer's own screen, where the background service runs.";
        return "";
    }

    /// <summary>The facts as lines of "name: value", then the reason.</summary>
    static string Report(DiagFacts f, bool probed, string? api)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Obletia diagnostics");
        sb.AppendLine($"Time: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
        sb.AppendLine($"System: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
        sb.AppendLine($"App: {typeof(ServiceDiag).Assembly.GetName().Version}");
        if (api is not null) sb.AppendLine($"Engine API: {api}");
        sb.AppendLine($"Mode: {f.Mode}" + (f.ModeReason is { } why ? $" ({why})" : ""));
        if (f.Windows)
        {
            sb.AppendLine($"Service installed: {Yes(f.ServiceInstalled)}");
            sb.AppendLine($"Service state: {f.ServiceState ?? "unknown"}");
            sb.AppendLine($"Start type: {f.StartType ?? "unknown"}");
        }
        sb.AppendLine($"Password policy: {Yes(f.PersonalPolicy)}");
        sb.AppendLine($"Company policy: {Yes(f.ManagedPolicy)}");
        if (f.SupervisorState is not null)
            sb.AppendLine($"Supervisor: {f.SupervisorState}" + (f.SupervisorWhy is { } sw ? $" ({sw})" : ""));
        if (f.SupervisorPersonal is not null) sb.AppendLine($"Supervisor, password access: {f.SupervisorPersonal}");
        if (f.HelperSession is not null) sb.AppendLine($"Helper session: {f.HelperSession}");
        if (f.LastExit is not null) sb.AppendLine($"Last exit: {f.LastExit}");
        sb.AppendLine($"This session: {f.OwnSession}");
        sb.AppendLine($"Console session: {f.ConsoleSession?.ToString() ?? "unknown"}");
        if (probed) sb.AppendLine($"Background engine answers: {Yes(f.PipeAnswersPassword)}");
        if (f.PipeError is not null) sb.AppendLine($"Background engine error: {f.PipeError}");
        if (f.PipeRefused is not null)
            sb.AppendLine($"Background engine refused: {f.PipeRefused}" + (f.PipeRefusedReason is { } r ? $" ({r})" : ""));
        var reason = Reason(f);
        sb.AppendLine("Reason: " + (reason.Length > 0 ? reason : "nothing wrong found"));
        return sb.ToString();
    }

    static string Yes(bool b) => b ? "yes" : "no";

    /// <summary>The output of <c>sc query|qc ObletiaHost</c>, or "" when it can't run.</summary>
    static async Task<string> Sc(string verb)
    {
        try
        {
            var psi = new ProcessStartInfo("sc.exe", [verb, BackgroundService.Name])
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            };
            using var p = Process.Start(psi);
            if (p is null) return "";
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var output = await p.StandardOutput.ReadToEndAsync(cts.Token);
            await p.WaitForExitAsync(cts.Token);
            return output;
        }
        catch { return ""; }
    }

    /// <summary>
    /// The number after STATE, which (unlike the words) doesn't change with the system language.
    /// </summary>
    static string? ServiceState(string sc)
        => Regex.Match(sc, @"STATE\s*:\s*(\d+)") is { Success: true } m
            ? m.Groups[1].Value switch
            {
                "1" => "stopped",
                "2" => "starting",
                "3" => "stopping",
                "4" => "running",
                "5" => "continuing",
                "6" => "pausing",
                "7" => "paused",
                var n => "state " + n,
            }
            : null;

    /// <summary>The number after START_TYPE, and "(DELAYED)" for a delayed automatic start.</summary>
    static string? StartType(string sc)
        => Regex.Match(sc, @"START_TYPE\s*:\s*(\d+)(.*)") is { Success: true } m
            ? m.Groups[1].Value switch
            {
                "2" => m.Groups[2].Value.Contains("DELAYED", StringComparison.OrdinalIgnoreCase) ? "automatic-delayed" : "automatic",
                "3" => "manual",
                "4" => "disabled",
                var n => "start type " + n,
            }
            : null;
}
