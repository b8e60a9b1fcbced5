// Stand-in for remotyd: the engine's state and its command table. Each part of the stand-in adds
// its commands in its own file (Register* below); a command nobody registered answers ok with null.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Obletia.Core;

namespace Remotyd;

delegate Task<object?> Command(Conn from, JsonObject args);

sealed partial class Engine {
    private readonly Dictionary<string, Command> _commands = new();
    private readonly ConcurrentDictionary<Conn, bool> _control = new();
    public readonly object Gate = new();
    public Options Opt { get; }

    /// <summary>This computer's host side: what subscribe and host.status answer.</summary>
    public HostStatus Host { get; } = new();

    public Engine(Options o) {
        Opt = o;
        Host.HostOff = o.HostOff;
        Host.ScreenPermission = Host.InputPermission = true;
        Host.EndpointId = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        Host.PublicKey = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        Register("subscribe", (from, _) => { _atComputer[from] = true; return Task.FromResult<object?>(Host); });
        Register("host.status", (_, _) => Task.FromResult<object?>(Host));
        Register("version", (_, _) => Task.FromResult<object?>(new { api = "1", engine = "remotyd stand-in" }));
        Register("host.set_allow", (_, a) => Task.FromResult<object?>(SetAllow((bool?)a["on"] == true)));
        RegisterMedia();
        RegisterSessions();
        RegisterPages();
        RegisterPassword();
    }

    // The parts: the picture stream (Media.cs), sessions between the two sides (Sessions.cs), the
    // technician's pages and settings (Pages.cs), and access with a password (Password.cs).
    partial void RegisterMedia();
    partial void RegisterSessions();
    partial void RegisterPages();
    partial void RegisterPassword();

    /// <summary>The technician's account (the sign-in service's stand-in sets it); a guest while
    /// signed out.</summary>
    public AccountStatus Account { get; set; } = new();

    /// <summary>The sessions of this run, for history.list; the sessions part adds and closes them.</summary>
    public List<HistoryItem> History { get; } = new();

    public void Register(string name, Command c) => _commands[name] = c;

    public Task<object?> Run(Conn from, string cmd, JsonObject args) =>
        _commands.TryGetValue(cmd, out Command? c) ? c(from, args) : Task.FromResult<object?>(null);

    /// <summary>A control connection hears every event from its first command on.</summary>
    public void Join(Conn c) => _control[c] = true;
    public void Leave(Conn c) { _control.TryRemove(c, out _); _atComputer.TryRemove(c, out _); }

    /// <summary>The windows on this computer that show its host side (they subscribed): someone
    /// is at the computer while there is one.</summary>
    private readonly ConcurrentDictionary<Conn, bool> _atComputer = new();
    public bool SomeoneHere => !_atComputer.IsEmpty;

    public void Broadcast(string name, object? data) {
        foreach (Conn c in _control.Keys) _ = c.Event(name, data);
    }

    /// <summary>Pushes the whole status, as every change must.</summary>
    public void StatusChanged() => Broadcast("host.status", Host);

    /// <summary>The remote-access switch. ON gives this computer its Dorbenor ID, a relay and, with -lan,
    /// its LAN address; policy text (-host-off) keeps it off.</summary>
    public HostStatus SetAllow(bool on) {
        if (on && Host.HostOff != null) throw new Fail(Host.HostOff, "host_off");
        lock (Gate) {
            Host.AllowIncoming = on;
            Host.Relay = on ? "the stand-in's relay on this computer" : "";
            if (on) {
                Host.DorbenorId ??= DorbenorId;
                if (Opt.Lan is { } lan) Host.LanAddr = "0.0.0.0:" + lan.Split(':')[^1];
            }
        }
        if (!on) AccessOff();
        StatusChanged();
        return Host;
    }

    /// <summary>Stays the same for the engine's life, so a technician can dial it again.</summary>
    public readonly string DorbenorId = (100_000_000 + Random.Shared.Next(900_000_000)).ToString();

    /// <summary>Turning access off ends every session on this computer (sessions part).</summary>
    partial void AccessOff();

    public void Shutdown() { }
}

/// <summary>One session of this run as history.list reports it (the only snake_case reply).</summary>
sealed class HistoryItem {
    [JsonPropertyName("sid")] public string Sid { get; set; } = "";
    [JsonPropertyName("dorbenor_id")] public string? DorbenorId { get; set; }
    [JsonPropertyName("hostname")] public string? Hostname { get; set; }
    [JsonPropertyName("path")] public string? Path { get; set; }
    [JsonPropertyName("started")] public long Started { get; set; }
    [JsonPropertyName("ended")] public long? Ended { get; set; }
    [JsonPropertyName("duration")] public long Duration { get; set; }
    [JsonPropertyName("perms")] public List<string> Perms { get; set; } = new();
    [JsonPropertyName("files")] public List<FileMoved> Files { get; set; } = new();
    [JsonPropertyName("files_total")] public int FilesTotal => Files.Count;
    [JsonPropertyName("bytes_total")] public long BytesTotal => Files.Sum(f => f.Size);
    [JsonPropertyName("restarts")] public int Restarts { get; set; }
    [JsonPropertyName("end_reason")] public string? EndReason { get; set; }
    [JsonPropertyName("confirmed")] public string Confirmed { get; set; } = "both";
}

sealed class FileMoved {
    [JsonPropertyName("dir")] public string Dir { get; set; } = "down";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}
