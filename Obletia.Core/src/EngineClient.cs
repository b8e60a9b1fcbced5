using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Obletia.Core;

/// <summary>A failed engine call: the engine's own words, its machine-readable code, and for
/// free_time_used the discount offer the upgrade sheet carries.</summary>
public sealed class EngineException : Exception {
    public string? Code { get; }
    public string? Offer { get; }

    public EngineException(string message, string? code = null, string? offer = null) : base(message) {
        Code = code;
        Offer = offer;
    }
}

/// <summary>The one JSON shape of the wire, prefs and recents: camelCase, case-insensitive reads,
/// nulls left out when writing.</summary>
public static class Json {
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>Where a QuickSupport engine leaves its token and endpoint: the folder named by
/// <see cref="StateDirEnv"/>; the token is written first, the endpoint last.</summary>
public static class TokenFile {
    public const string StateDirEnv = "DORBENOR_STATE_DIR";
    public const string FileName = "token";
    public const string EndpointFile = "endpoint";
}

/// <summary>A way to reach the engine: an address that can be dialled again for media.</summary>
public interface IEngineTransport {
    string Address { get; }
    Task<Stream> OpenAsync(CancellationToken ct = default);
}

/// <summary>Endpoint text to a transport: <c>unix:/path</c>, <c>pipe:Name</c>, or a bare
/// address (a pipe name on Windows, a socket path elsewhere).</summary>
public static class TransportFactory {
    public static IEngineTransport Connect(string endpoint) => new LocalTransport(endpoint);

    private sealed class LocalTransport(string address) : IEngineTransport {
        public string Address => address;

        public async Task<Stream> OpenAsync(CancellationToken ct = default) {
            bool pipe = address.StartsWith("pipe:") || (OperatingSystem.IsWindows() && !address.StartsWith("unix:"));
            if (pipe) {
                NamedPipeClientStream p = new(".", address.StartsWith("pipe:") ? address[5..] : address, PipeDirection.InOut, PipeOptions.Asynchronous);
                await p.ConnectAsync(ct);
                return p;
            }
            Socket s = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try { await s.ConnectAsync(new UnixDomainSocketEndPoint(address.StartsWith("unix:") ? address[5..] : address), ct); }
            catch { s.Dispose(); throw; }
            return new NetworkStream(s, ownsSocket: true);
        }
    }
}

/// <summary>
/// The control channel to remotyd: one JSON object a line, requests answered by id, events pushed
/// to every handler of <see cref="Event"/>.
/// </summary>
public sealed class EngineClient : IAsyncDisposable {
    /// <summary>Used when a call passes no timeout; under the 30 s some callers wait themselves.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

    // Tokens by address, so a media connection to a token-guarded engine authenticates too.
    private static readonly ConcurrentDictionary<string, string> Tokens = new();

    private readonly Stream _s;
    private readonly SemaphoreSlim _write = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode?>> _pending = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _reader;
    private int _id, _disposed;
    private volatile bool _closed;

    public string Address { get; }

    /// <summary>Raised on the reader thread; handlers post to the UI themselves. A throwing
    /// handler doesn't stop the others or the reader.</summary>
    public event Action<string, JsonNode?>? Event;

    public static string DefaultAddress {
        get {
            if (OperatingSystem.IsWindows()) return "Obletia";
            if (OperatingSystem.IsMacOS() && File.Exists("/var/run/obletia/control.sock")) return "/var/run/obletia/control.sock";
            return Path.Combine(Path.GetTempPath(), "obletia-" + Environment.UserName, "control.sock");
        }
    }

    private EngineClient(Stream s, string address) {
        _s = s;
        Address = address;
        _reader = Task.Run(ReadLoop);
    }

    public static Task<EngineClient> ConnectAsync(string address, CancellationToken ct = default) =>
        ConnectAsync(TransportFactory.Connect(address), Tokens.GetValueOrDefault(address), ct);

    public static async Task<EngineClient> ConnectAsync(IEngineTransport transport, string? token, CancellationToken ct = default) {
        if (!string.IsNullOrEmpty(token)) Tokens[transport.Address] = token;
        return new EngineClient(await Open(transport, token, ct), transport.Address);
    }

    /// <summary>A raw, unbuffered stream to the engine, already authenticated when its address
    /// has a token.</summary>
    public static Task<Stream> OpenStreamAsync(string address, CancellationToken ct = default) =>
        Open(TransportFactory.Connect(address), Tokens.GetValueOrDefault(address), ct);

    private static async Task<Stream> Open(IEngineTransport transport, string? token, CancellationToken ct) {
        Stream s;
        try { s = await transport.OpenAsync(ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw new EngineException("timeout", "timeout"); }
        if (string.IsNullOrEmpty(token)) return s;
        try {
            await s.WriteAsync(Encoding.UTF8.GetBytes($"{{\"id\":0,\"cmd\":\"auth\",\"args\":{{\"token\":{JsonSerializer.Serialize(token)}}}}}\n"), ct);
            // Byte by byte, so nothing past the answer's newline is taken from the caller.
            List<byte> line = new();
            byte[] one = new byte[1];
            while (await s.ReadAsync(one, ct) == 1 && one[0] != '\n') line.Add(one[0]);
            JsonNode? reply = JsonNode.Parse(Encoding.UTF8.GetString(line.ToArray()));
            if (reply?["ok"]?.GetValue<bool>() != true)
                throw new EngineException(reply?["error"]?.ToString() ?? "The engine refused the token.", reply?["code"]?.ToString());
            return s;
        } catch (Exception e) {
            await s.DisposeAsync();
            if (e is EngineException) throw;
            throw new EngineException(e is OperationCanceledException ? "timeout" : "The engine closed the connection.", e is OperationCanceledException ? "timeout" : "closed");
        }
    }

    public async Task<T?> CallAsync<T>(string cmd, object? args = null, TimeSpan? timeout = null) {
        JsonNode? result = await CallAsync(cmd, args, timeout);
        return result is null ? default : result.Deserialize<T>(Json.Options);
    }

    public async Task<JsonNode?> CallAsync(string cmd, object? args = null, TimeSpan? timeout = null) {
        int id = Interlocked.Increment(ref _id);
        TaskCompletionSource<JsonNode?> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        try {
            if (_closed) throw new IOException();
            // A caller's JsonNode is written out, never re-parented into the request.
            string a = args switch { null => "null", JsonNode n => n.ToJsonString(Json.Options), _ => JsonSerializer.Serialize(args, args.GetType(), Json.Options) };
            byte[] line = Encoding.UTF8.GetBytes($"{{\"id\":{id},\"cmd\":{JsonSerializer.Serialize(cmd)},\"args\":{a}}}\n");
            await _write.WaitAsync(_stop.Token);
            try {
                await _s.WriteAsync(line, _stop.Token);
                await _s.FlushAsync(_stop.Token);
            } finally { _write.Release(); }
        } catch (Exception e) when (e is not EngineException) {
            _pending.TryRemove(id, out _);
            throw new EngineException("The engine closed the connection.", "closed");
        }
        Task done = await Task.WhenAny(tcs.Task, Task.Delay(timeout ?? DefaultTimeout));
        if (done != tcs.Task) {
            _pending.TryRemove(id, out _);
            throw new EngineException($"The engine didn't answer in time ({cmd}).", "timeout");
        }
        return await tcs.Task;
    }

    private async Task ReadLoop() {
        try {
            using StreamReader r = new(_s, Encoding.UTF8, false, 4096, leaveOpen: true);
            while (await r.ReadLineAsync(_stop.Token) is { } line) {
                if (line.Length == 0) continue;
                JsonNode? msg;
                try { msg = JsonNode.Parse(line); } catch (JsonException) { continue; }
                if (msg?["event"] is { } ev) { Raise(ev.ToString(), msg["data"]); continue; }
                if (msg?["id"]?.GetValue<int>() is not int id || !_pending.TryRemove(id, out var tcs)) continue;
                if (msg["ok"]?.GetValue<bool>() == true) tcs.TrySetResult(msg["result"]);
                else tcs.TrySetException(new EngineException(msg["error"]?.ToString() ?? "The engine refused.", msg["code"]?.ToString(), msg["offer"]?.ToString()));
            }
        } catch { /* connection gone: the calls still waiting fail below */ }
        _closed = true;
        foreach (int id in _pending.Keys)
            if (_pending.TryRemove(id, out var tcs)) tcs.TrySetException(new EngineException("The engine closed the connection.", "closed"));
    }

    private void Raise(string name, JsonNode? data) {
        if (Event is not { } handlers) return;
        foreach (Action<string, JsonNode?> h in handlers.GetInvocationList().Cast<Action<string, JsonNode?>>()) {
            try { h(name, data); } catch { /* one handler's fault stays its own */ }
        }
    }

    public async ValueTask DisposeAsync() {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        _stop.Cancel();
        try { await _s.DisposeAsync(); } catch { }
        try { await _reader; } catch { }
    }
}

/// <summary>Commands that sit behind a session feature: blank screen, all monitors, wake.</summary>
public static class FeatureCommands {
    public sealed class WakeResult {
        public string Via { get; set; } = "";
    }

    public static Task SetBlankAsync(EngineClient engine, string session, bool screen, bool input) =>
        engine.CallAsync("view.blank", new { session, screen, input });

    public static Task SelectMonitorsAsync(EngineClient engine, string session, IEnumerable<int> monitors) =>
        engine.CallAsync("view.monitors", new { session, monitors = monitors.ToArray() });

    public static async Task<WakeResult> WakeAsync(EngineClient engine, string? id, string? mac, string? hostKey, string? addr) =>
        await engine.CallAsync<WakeResult>("wake", new { id, mac, hostKey, addr }) ?? new WakeResult();
}

/// <summary>The customer's notice when a technician lifts a blank screen.</summary>
public sealed class BlankNotice {
    public string Text { get; set; } = "";
}
