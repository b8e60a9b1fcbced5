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
        foreach (string a in new[] { "-socket", Socket, "-draw" }.Concat(args)) psi.ArgumentList.Add(a);
        Process = Process.Start(psi)!;
        Process.ErrorDataReceived += (_, _) => { };
        Process.BeginErrorReadLine();
        Process.BeginOutputReadLine();
    }

    public async Task<EngineClient> ConnectAsync() {
        for (int i = 0; ; i++) {
            try { return await EngineClient.ConnectAsync(Socket); }
            catch when (i < 100) { await Task.Delay(100); }
        }
    }

    public async ValueTask DisposeAsync() {
        try { Process.Kill(true); await Process.WaitForExitAsync(); } catch { }
        try { Directory.Delete(Dir, true); } catch { }
    }
}
