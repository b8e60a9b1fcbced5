/*
 * Starts the engine in a fresh temporary directory that holds its control socket, and hands tests
 * client connections once the socket accepts them. It can pair two clients into a view session by
 * making the customer accept every prompt. Disposing kills the process tree and deletes the
 * directory.
 */
using System.Diagnostics;
using Obletia.Core;

namespace Obletia.Tests;

/// <summary>The stand-in engine started for one test on its own temporary socket.</summary>
public sealed class StandIn : IAsyncDisposable {
    public string Dir { get; } = Directory.CreateTempSubdirectory("obletia-test-").FullName;
    public string Socket => Path.Combine(Dir, "control.sock");
    public Process Process { get; }

    /// <summary>The engine's executable, built beside the tests.</summary>
    public static string Exe => Path.Combine(AppContext.BaseDirectory, "remotyd");

    public StandIn(params string[] args) {
        ProcessStartInfo psi = new(Exe) { RedirectStandardError = true, RedirectStandardOutput = true };
        // The socket path and -draw always come first, with the caller's arguments appended after
        // them.
        foreach (string a in new[] { "-socket", Socket, "-draw" }.Concat(args)) psi.ArgumentList.Add(a);
        Process = Process.Start(psi)!;
        Process.ErrorDataReceived += (_, _) => { };
        // Both redirected streams are read continuously so the engine never stalls on a full
        // output pipe.
        Process.BeginErrorReadLine();
        Process.BeginOutputReadLine();
    }

    public async Task<EngineClient> ConnectAsync() {
        // Makes up to 101 attempts 100 ms apart; the failure at i = 100 escapes the filter and
        // propagates.
        for (int i = 0; ; i++) {
            try { return await EngineClient.ConnectAsync(Socket); }
            catch when (i < 100) { await Task.Delay(100); }
        }
    }

    /// <summary>A session on this computer: the technician dials its ID and the customer accepts.</summary>
    public static async Task<ViewSession> OpenSessionAsync(EngineClient tech, EngineClient customer) {
        HostStatus st = (await customer.CallAsync<HostStatus>("host.set_allow", new { on = true }))!;
        // Subscribed before view.connect so the prompt that dialing raises gets answered; the
        // handler is never removed.
        customer.Event += (n, d) => {
            if (n == "prompt") _ = customer.CallAsync("prompt.answer", new { id = d!["id"]!.ToString(), accept = true, perms = Perms.All, always = false });
        };
        return (await tech.CallAsync<ViewSession>("view.connect", new { id = st.DorbenorId, want = Perms.All, name = "Tech" }))!;
    }

    public async ValueTask DisposeAsync() {
        // Failures are swallowed so directory deletion still runs.
        try { Process.Kill(true); await Process.WaitForExitAsync(); } catch { }
        try { Directory.Delete(Dir, true); } catch { }
    }
}
