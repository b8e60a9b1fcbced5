using System.Diagnostics;
using Obletia.Core;

namespace Obletia.App;

/// Looking after the working core (remotyd): attaching to the Windows
/// background service's engine, or starting one of the app's own.
public static class EngineHost
{
    /// Which engine this window works off — the state every page reads.
    public static EngineMode Mode { get; private set; } = EngineMode.Own;

    /// Viewing-only mode: why this window isn't managing the host.
    /// null when the service's engine or the app's own engine is in use.
    public static string? ModeReason { get; private set; }

    /// How long a window keeps looking for the service before it concludes
    /// nothing is answering: a fail-closed backstop. Tests shorten it.
    public static TimeSpan ServiceWait { get; set; } = TimeSpan.FromSeconds(15);

    /// A started remotyd's pid (the app started it), null when this window
    /// attached to an engine somebody else started — the state the handover
    /// picks between.
    private static Process? _child;
    /// <summary>
    /// HasExited can throw, for instance on a process object that can't be queried. The catch turns
    /// that into "no child".
    /// </summary>
    public static int? ChildPid { get { try { return _child is { HasExited: false } c ? c.Id : null; } catch { return null; } } }

    /// Set while the foreground client is handing the host over between owners
    /// (the incoming client told the engine with client_ready): the engine
    /// reports closed for that instant, which is expected, not an error — the
    /// page leaves well alone. Not while the host is off (it isn't handing over).
    public static bool HandingOver { get; set; }

    /// Test override of the background service's pipe name.
    public static string? ServicePipeOverride { get; set; }

    /// Viewing-only mode mounted into the running window (in-window): given
    /// the "why I'm not managing" text, it swaps the page host for a viewer-only
    /// home (no restart) and returns its engine. When unset, the caller falls
    /// back to a small own-core engine. Set by MainWindow; tests replace it with
    /// a stand-in.
    public static Func<string, Task<EngineClient>>? ViewerOnlyOverride { get; set; }

    /// Connect once (starting the engine if nothing is there yet and we know
    /// where remotyd is) and keep the client. Quick Support starts its own
    /// engine; the reconnect loop (EngineService), MainWindow and Pairing all
    /// connect through here, so they follow automatically.
    public static async Task<EngineClient> ConnectAsync(string? address = null)
    {
        // An explicit address bypasses Quick Support and the service. Only the default path is
        // redirected.
        if (QuickSupport.Enabled && address is null)
            return await QuickSupport.StartEngineAsync();
        // On Windows, with the background service configured and no address
        // passed: attach to the service's engine over its named pipe.
        if (address is null && (OperatingSystem.IsWindows() || ServicePipeOverride is not null)
            && BackgroundService.Configured())
            return await ConnectWindowsService();
        address ??= EngineClient.DefaultAddress;
        // One attempt at an already-running engine comes first. Any failure falls through to the
        // managed-Mac wait or to starting one.
        try { return await EngineClient.ConnectAsync(address); } catch { }
        // On a managed Mac the engine runs as a system service at a fixed
        // address; give it a short while to answer before giving up.
        if (address == "/var/run/obletia/control.sock")
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (true)
            {
                // The first catch applies only while the 15 s deadline is still ahead. After that,
                // the second catch replaces the connect error with the managed-Mac message.
                try { return await EngineClient.ConnectAsync(address); }
                catch when (DateTime.UtcNow < deadline) { await Task.Delay(300); }
                catch { throw new EngineException("Obletia's service on this managed Mac isn't responding. Ask your IT team to check it."); }
            }
        }
        Mode = EngineMode.Own;
        ModeReason = null;
        // On Windows the engine listens on the named-pipe form of the address, while the client
        // connects by the bare name. Elsewhere the two are the same socket path.
        return await StartOwn(address, OperatingSystem.IsWindows() ? "\\\\.\\pipe\\" + address : address, true, null);
    }

    /// Windows with the service configured: the service's engine when it
    /// answers; otherwise viewing-only mode with the reason, either mounted in
    /// the window or on a small engine of this session's own.
    private static async Task<EngineClient> ConnectWindowsService()
    {
        var addr = ServicePipeOverride ?? BackgroundService.Pipe;
        // Keep asking within ServiceWait (the engine may just be starting);
        // a refusal ends the wait at once.
        var until = DateTime.UtcNow + ServiceWait;
        BackgroundService.Probe probe;
        while (true)
        {
            probe = await BackgroundService.ProbeAsync(addr, TimeSpan.FromSeconds(3), true);
            if (probe.Client is { } c) { Mode = EngineMode.Service; ModeReason = null; return c; }
            // A refusal is a definite answer, so the loop stops at once. Only silence or errors
            // are retried until ServiceWait runs out.
            if (probe.Refused is not null || DateTime.UtcNow >= until) break;
            await Task.Delay(500);
        }

        // The explanation: the diagnosis as this user sees it.
        string reason;
        try
        {
            // Any failure while diagnosing leaves the reason empty. The generic "isn't answering"
            // text below then takes over.
            var (diag, _) = await ServiceDiag.Collect();
            // The mode is set before Reason runs, so the explanation is worded for a window that
            // reached no engine. This happens even though Mode is only assigned below.
            diag.Mode = EngineMode.ViewerOnly; // work it out as a window that couldn't ask anyone
            reason = ServiceDiag.Reason(diag);
        }
        catch { reason = ""; }
        // For these two refusals the service saw this caller and declined. Its fixed text replaces
        // the collected diagnosis, and the message is used without the "can't reach it" preface.
        var opaque = probe.RefusedReason is "not_owner" or "unknown_peer";
        if (opaque) reason = BackgroundService.NotOwnerText;
        // This becomes, for example, "The background service's engine isn't answering (timeout)."
        // when the probe carries an error.
        if (reason.Length == 0) reason = "The background service's engine isn't answering" + (probe.Error is { } e ? $" ({e})" : "") + ".";
        Mode = EngineMode.ViewerOnly;
        ModeReason = reason;
        string message = opaque
            ? reason
            : $"Remote access on this computer is managed by its background service, and this window can't reach it right now. {reason}";
        // When a viewer-only page is mounted, no fallback engine process is started.
        if (ViewerOnlyOverride is { } onScreen)
            return await onScreen(message);
        // The fallback engine's pipe carries this session's number, so it never shares the
        // service's address. It starts without -lan and with -host-off carrying the message.
        var own = "Obletia-s" + BackgroundService.OwnSession().ToString();
        return await StartOwn(own, "\\\\.\\pipe\\" + own, false, message);
    }

    /// The one remotyd startup behind both the own-core mode and the
    /// Windows-service fallback: the engine binary next to the app,
    /// its files and draw-through, then a bounded connect.
    private static async Task<EngineClient> StartOwn(string address, string listen, bool lan, string? hostOff)
    {
        var remotyd = Environment.GetEnvironmentVariable("DORBENOR_ENGINE");
        if (string.IsNullOrEmpty(remotyd))
            remotyd = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "remotyd.exe" : "remotyd");
        if (!File.Exists(remotyd))
            throw new EngineException("Obletia's engine isn't running and wasn't found next to the app.");
        var psi = new ProcessStartInfo(remotyd)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true,
        };
        psi.ArgumentList.Add("-socket"); psi.ArgumentList.Add(listen);
        psi.ArgumentList.Add("-draw");
        // Only the own-core mode listens on the LAN port.
        if (lan) { psi.ArgumentList.Add("-lan"); psi.ArgumentList.Add(":7365"); }
        if (hostOff is not null) { psi.ArgumentList.Add("-host-off"); psi.ArgumentList.Add(hostOff); }

        // The received-files folder: prepared and passed to the engine.
        try
        {
            Views.SharedFolder.Prepare(Views.SharedFolder.Default);
            psi.ArgumentList.Add("-files"); psi.ArgumentList.Add(Views.SharedFolder.Default);
            // This is set only after Prepare succeeded. If the folder fails, the engine starts
            // without -files and this stays as it was.
            Views.SharedFolder.OwnEngine = true;
        }
        catch { } // file receiving doesn't block remote control

        // Extra arguments are split on single spaces, so a value that contains a space can't be
        // passed this way.
        foreach (var a in (Environment.GetEnvironmentVariable("DORBENOR_ENGINE_ARGS") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            psi.ArgumentList.Add(a);
        _child = Process.Start(psi);
        // Neither stream must backlog — a backlogged remotyd stops writing.
        // The error stream is forwarded with an origin prefix: engine logs are
        // part of the field diagnosis.
        if (_child is not null)
        {
            _child.ErrorDataReceived += (_, e) => { if (e.Data is not null) Trace.WriteLine($"remotyd: {e.Data}"); };
            _child.BeginErrorReadLine();
            // Output is read even though no handler uses it. This draining keeps the pipe from
            // filling up.
            _child.BeginOutputReadLine();
        }
        var until = DateTime.UtcNow.AddSeconds(8);
        while (true)
        {
            // Until eight seconds have passed, a failed connect is retried every 150 ms. After
            // that, the connect error propagates unchanged unless the child exited with code 3.
            try { return await EngineClient.ConnectAsync(address); }
            catch when (DateTime.UtcNow < until) { await Task.Delay(150); }
            // Exit code 3 = another remotyd already serves this address:
            // tell the truth instead of "won't start".
            catch when (_child is { HasExited: true, ExitCode: 3 })
            {
                throw new EngineException("Another Obletia engine already runs on this computer (the background service's, or another copy of the app). Close other Obletia windows and open it again.");
            }
        }
    }

    /// Back to the own-engine mode, with no viewing-only reason.
    public static void ResetMode()
    {
        Mode = EngineMode.Own;
        ModeReason = null;
    }

    public static void StopChild()
    {
        // Killing only affects an engine this window started. An attached service engine is left
        // running.
        try { if (_child is { HasExited: false }) _child.Kill(); } catch { }
        if (QuickSupport.Enabled)
            QuickSupport.Stop();
    }
}
