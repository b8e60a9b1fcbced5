using System.Runtime.InteropServices;
using Microsoft.Win32;
using Obletia.App.Views;
using Obletia.Core;

namespace Obletia.App;

/// <summary>The ONE definition of "the background service is installed and usable" (0.7.11).
/// Two places had grown two answers to it, and where they disagreed a user already on the
/// everyday mode was asked to re-approve the same policy on every start.</summary>
public static class BackgroundService
{
    public const string Name = "ObletiaHost";
    public const string Pipe = "Obletia";
    public const string NotOwnerText = "Remote access on this computer is managed by its background service, which runs on the computer's own screen. Only the computer's owner or an administrator can switch it from another session. Sign in at the computer, or ask its owner.";

    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    /// <summary>Replaces what <see cref="Configured"/> reports, for a test: a real host is elevated, so a test
    /// has nothing of its own to put in the registry.</summary>
    public static Func<bool>? ConfiguredOverride { get; set; }

    public static bool Installed()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // Only the presence of the service key counts; its contents and whether the service runs
        // are not checked.
        try { using (var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{Name}")) return key != null; }
        catch { return false; }
    }

    /// <summary>
    /// The override short-circuits the whole check, including the Windows and registry tests.
    /// </summary>
    public static bool Configured() =>
        ConfiguredOverride?.Invoke() ??
        (OperatingSystem.IsWindows() && Installed() && (PersonalSetup.Installed() || UnattendedSetup.Installed()));

    /// <summary>The session the console image is on, or null where that cannot be said.</summary>
    public static uint? ConsoleSession()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // 0 and uint.MaxValue are both reported as unknown, so callers never treat either as a
        // real console session.
        try { var s = WTSGetActiveConsoleSessionId(); return s is 0 or uint.MaxValue ? null : s; }
        catch { return null; }
    }

    /// <summary>THIS process's session. If it is the console session, this process is in the privileged
    /// session itself, and engine.switch_user would move it off its own screen.</summary>
    public static uint OwnSession()
    {
        // Zero on failure, which matches nothing that ConsoleSession returns, since it never
        // returns 0.
        try { return (uint)System.Diagnostics.Process.GetCurrentProcess().SessionId; }
        catch { return 0; }
    }

    /// <summary>Connect to a pipe and ask it who it is.</summary>
    /// <param name="keep">Do not dispose the client — a caller that attaches an event handler needs to hear the refusal
    /// BEFORE the answer, which CallAsync returns no earlier than.</param>
    public static async Task<Probe> ProbeAsync(string address, TimeSpan timeout, bool keep = false)
    {
        EngineClient? client = null;
        string? refused = null, reason = null;
        try
        {
            // One timeout budget covers the connect, and the status call gets the same length
            // again on its own.
            using var cts = new CancellationTokenSource(timeout);
            client = await EngineClient.ConnectAsync(address, cts.Token);
            // The handler is attached before the status call, so a refusal announced while that
            // call is pending is still captured for the error path.
            client.Event += (name, d) => { if (name == "engine.refused") { refused = d?["text"]?.ToString() ?? "refused"; reason = d?["reason"]?.ToString(); } };
            var st = await client.CallAsync<HostStatus>("host.status", null, timeout);
            // With keep set, the caller owns the still-open client and must dispose it.
            if (keep) return new Probe(client, null, null, st);
            await client.DisposeAsync();
            return new Probe(null, null, null, st);
        }
        catch (Exception ex)
        {
            // After a pipe ends, .NET's own reader still holds an in-flight read: disposing the
            // client at once races it, and the unobserved exception is what surfaces (0.7.10).
            await Task.Delay(50);
            if (client != null) try { await client.DisposeAsync(); } catch { }
            // An announced refusal text is preferred over the exception message, since the refusal
            // explains why the pipe closed.
            return new Probe(null, refused ?? ex.Message, refused, null, reason);
        }
    }

    /// <summary>A probe that got as far as an answer or an announced refusal HAS reached the exe.</summary>
    public sealed record Probe(EngineClient? Client, string? Error, string? Refused, HostStatus? Status,
        string? RefusedReason = null);
}
