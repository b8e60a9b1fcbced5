// Stand-in for remotyd, Obletia's engine (a remote-control server that commands other machines,
// which is not rebuilt here). It keeps its state in memory, speaks the app's control wire on a
// local socket, and lets every job of the app run on one machine: this computer is the remote
// computer. See the README's "Stand-ins".
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obletia.Core;

namespace Remotyd;

/// <summary>A command's refusal: the reply's error text, code and offer.</summary>
sealed class Fail(string message, string? code = null, string? offer = null) : Exception(message) {
    public string? Code { get; } = code;
    public string? Offer { get; } = offer;
}

/// <summary>The process contract: -socket, -draw, -lan, -host-off, -files, the QuickSupport state
/// folder, exit code 3 when the address is already served; the stand-in's own -feed, -accounts
/// and -password.</summary>
static class Program {
    public static async Task<int> Main(string[] args) {
        Options o = new();
        for (int i = 0; i < args.Length; i++) {
            string? Next() => i + 1 < args.Length ? args[++i] : null;
            switch (args[i]) {
                case "-socket": o.Socket = Next(); break;
                case "-draw": o.Draw = true; break;
                case "-lan": o.Lan = Next(); break;
                case "-host-off": o.HostOff = Next(); break;
                case "-files": o.Files = Next(); break;
                case "-feed": o.Feed = Next(); break;
                case "-accounts": o.Accounts = Next(); break;
                case "-password": o.Password = Next(); break;
            }
        }
        string? stateDir = Environment.GetEnvironmentVariable(TokenFile.StateDirEnv);
        string? token = null;
        if (o.Socket == null) {
            if (string.IsNullOrEmpty(stateDir)) { Console.Error.WriteLine("usage: remotyd -socket PATH [-draw] [-lan :PORT] [-host-off TEXT] [-files DIR] [-feed DIR] [-accounts FILE] [-password TEXT]"); return 2; }
            // QuickSupport: the engine picks its own endpoint inside the state folder, guarded by a token.
            Directory.CreateDirectory(Path.Combine(stateDir, "state"));
            o.Socket = Path.Combine(stateDir, "control.sock");
            token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }

        if (File.Exists(o.Socket)) {
            // A live engine answers on the socket: never take its address. A dead one left a file.
            using Socket probe = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try { probe.Connect(new UnixDomainSocketEndPoint(o.Socket)); Console.Error.WriteLine("another remotyd already serves " + o.Socket); return 3; }
            catch (SocketException) { File.Delete(o.Socket); }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(o.Socket))!);
        using Socket listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(o.Socket));
        listener.Listen(16);

        if (stateDir != null && token != null) {
            WriteAtomic(Path.Combine(stateDir, TokenFile.FileName), token);
            WriteAtomic(Path.Combine(stateDir, TokenFile.EndpointFile), "unix:" + o.Socket);
        }

        Engine engine = new(o);
        Console.Error.WriteLine("listening on " + o.Socket);
        using CancellationTokenSource stop = new();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { stop.Cancel(); try { File.Delete(o.Socket); } catch { } engine.Shutdown(); };
        while (!stop.IsCancellationRequested) {
            Socket s;
            try { s = await listener.AcceptAsync(stop.Token); } catch { break; }
            _ = Task.Run(() => new Conn(engine, new NetworkStream(s, ownsSocket: true), token).RunAsync());
        }
        return 0;
    }

    private static void WriteAtomic(string path, string text) {
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, overwrite: true);
    }
}

/// <summary>What the engine was started with.</summary>
sealed class Options {
    public string? Socket;
    public bool Draw;
    public string? Lan;
    public string? HostOff;
    public string? Files;
    public string? Feed;
    public string? Accounts;
    /// <summary>Read once at the start for its verifier, then dropped (Password.cs).</summary>
    public string? Password;
}

/// <summary>One connection: the control wire (a JSON object a line), or, after media.attach, a
/// binary media stream.</summary>
sealed class Conn(Engine engine, Stream stream, string? token) {
    private readonly SemaphoreSlim _write = new(1, 1);
    public Stream Stream => stream;

    public async Task RunAsync() {
        bool authed = token == null;
        try {
            // Lines are read byte by byte until the connection says what it is, so nothing past a
            // media.attach line is taken from the media stream.
            while (await ReadRawLine() is { } line) {
                JsonNode? msg = Parse(line);
                if (msg == null) continue;
                int id = (int?)msg["id"] ?? 0;
                string cmd = msg["cmd"]?.ToString() ?? "";
                JsonObject args = msg["args"] as JsonObject ?? new JsonObject();
                if (cmd == "auth") {
                    authed = token == null || args["token"]?.ToString() == token;
                    await Reply(id, authed ? null : new Fail("The token doesn't match.", "bad_token"));
                    if (!authed) return;
                    continue;
                }
                if (!authed) { await Reply(id, new Fail("Authenticate first.", "unauthenticated")); return; }
                if (cmd == "media.attach") { await engine.AttachMedia(this, id, args); return; }
                engine.Join(this);
                await Handle(id, cmd, args);
                break;
            }
            // From here on a control connection: buffered reading is safe.
            using StreamReader r = new(stream, Encoding.UTF8, false, 4096, leaveOpen: true);
            while (await r.ReadLineAsync() is { } line) {
                JsonNode? msg = Parse(line);
                if (msg == null) continue;
                _ = Handle((int?)msg["id"] ?? 0, msg["cmd"]?.ToString() ?? "", msg["args"] as JsonObject ?? new JsonObject());
            }
        } catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException) {
        } finally {
            engine.Leave(this);
            try { stream.Dispose(); } catch { }
        }
    }

    private static JsonNode? Parse(string line) {
        try { return JsonNode.Parse(line); } catch (JsonException) { return null; }
    }

    private async Task<string?> ReadRawLine() {
        List<byte> b = new();
        byte[] one = new byte[1];
        while (true) {
            if (await stream.ReadAsync(one) == 0) return null;
            if (one[0] == '\n') return Encoding.UTF8.GetString(b.ToArray());
            b.Add(one[0]);
        }
    }

    private async Task Handle(int id, string cmd, JsonObject args) {
        object? result = null;
        Exception? error = null;
        try { result = await engine.Run(this, cmd, args); } catch (Exception e) { error = e; }
        await Reply(id, error, result);
    }

    /// <summary>Answers a request: ok with the result, or the refusal's text, code and offer.</summary>
    public Task Reply(int id, Exception? error, object? result = null) {
        JsonObject o = new() { ["id"] = id, ["ok"] = error == null };
        if (error == null) o["result"] = result is JsonNode n ? n.DeepClone() : JsonSerializer.SerializeToNode(result, Json.Options);
        else {
            o["error"] = error.Message;
            if (error is Fail f) {
                if (f.Code != null) o["code"] = f.Code;
                if (f.Offer != null) o["offer"] = f.Offer;
            } else Console.Error.WriteLine(error);
        }
        return Send(o.ToJsonString());
    }

    public Task Event(string name, object? data) {
        JsonObject o = new() { ["event"] = name, ["data"] = data is JsonNode n ? n.DeepClone() : JsonSerializer.SerializeToNode(data, Json.Options) };
        return Send(o.ToJsonString());
    }

    public async Task Send(string line) {
        byte[] b = Encoding.UTF8.GetBytes(line + "\n");
        await _write.WaitAsync();
        try { await stream.WriteAsync(b); await stream.FlushAsync(); } catch { } finally { _write.Release(); }
    }

    /// <summary>Raw bytes on a media connection (records), under the same write lock.</summary>
    public async Task<bool> SendRaw(ReadOnlyMemory<byte> b, CancellationToken ct = default) {
        await _write.WaitAsync(ct);
        try { await stream.WriteAsync(b, ct); await stream.FlushAsync(ct); return true; } catch { return false; } finally { _write.Release(); }
    }
}
