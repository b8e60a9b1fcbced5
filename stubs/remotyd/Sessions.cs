// Stand-in for remotyd: the sessions between the two sides of this one computer. A technician who
// dials this computer (its Dorbenor ID, its -lan address, its endpoint, or a support code the
// customer types here) reaches its own host side: the customer is asked (the prompt event), and on
// yes one session opens that both sides see. Chat, permissions, blank, end and close pass between
// the sides as events; files go to and from the shared folder (Files.cs). A browser viewer's ink
// comes in as view.draw and goes to the app as host.draw. A restart (view.restart) is played: the
// computer is away for DORBENOR_RESTART_SECONDS, letting that technician back in, then the session goes on.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obletia.Core;

namespace Remotyd;

/// <summary>The technician as a connect call describes them; the account wins when signed in.</summary>
sealed class Technician {
    public string Name = "", Key = "";
    public string? Company, Label;
    public bool Verified, Guest;
    public Perms Want = Perms.All;
}

/// <summary>One live session: the host side's record, the technician's, and the history row.</summary>
sealed class LiveSession {
    public required HostSession Host;
    public required ViewSession View;
    public required HistoryItem History;
    public required Technician Tech;
    public bool Screen, Input;
    public readonly Dictionary<int, (int W, int H)> Resolution = new();
    /// <summary>Set by a restart: the session lets its technician back in, and turns access off when it ends.</summary>
    public ResumeInfo? Resume;
}

/// <summary>A prompt on the customer's screen and the connect call waiting for its answer.</summary>
sealed class PendingPrompt {
    public required Prompt Prompt;
    public required Technician Tech;
    public readonly TaskCompletionSource<ViewSession> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>A support code: live until it expires, is cancelled, or a customer types it once.</summary>
sealed class SupportCode {
    public required CodeInfo Info;
    public Technician? Tech;
    public bool Used;
    public readonly TaskCompletionSource<ViewSession> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>An always-allowed technician, as host.allowlist lists them (keyed by their key).</summary>
sealed class AllowRow {
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public long Added { get; set; }
    public Perms Perms { get; set; } = new();
}

sealed partial class Engine {
    private readonly Dictionary<string, LiveSession> _sessions = new();
    private readonly Dictionary<string, PendingPrompt> _prompts = new();
    private readonly Dictionary<string, SupportCode> _supportCodes = new();
    private readonly Dictionary<string, AllowRow> _alwaysAllowed = new();
    private long _freeUsed;
    private DateTime _freeDay;

    // The free allowance a day for a technician who isn't signed in, how long a prompt waits, how
    // long a support code lives: seconds, each overridable so a test needn't wait.
    private static readonly int FreeSeconds = EnvSeconds("DORBENOR_GUEST_SECONDS", 900);
    private static readonly int PromptSeconds = EnvSeconds("DORBENOR_PROMPT_SECONDS", 30);
    private static readonly int CodeSeconds = EnvSeconds("DORBENOR_CODE_SECONDS", 600);
    // How long the helped computer is away when a technician restarts it.
    private static readonly int RestartSeconds = EnvSeconds("DORBENOR_RESTART_SECONDS", 5);
    private static readonly string FreeOffer = "guest-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
    private static readonly string[] Words = ["amber", "harbour", "maple", "orbit", "pepper", "quartz", "ripple", "saffron", "tundra", "velvet", "willow", "zephyr"];

    private static int EnvSeconds(string name, int fallback) =>
        int.TryParse(Environment.GetEnvironmentVariable(name), out int s) && s > 0 ? s : fallback;

    private static long UnixNow => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static string NewId(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    private static readonly Task<object?> NoResult = Task.FromResult<object?>(null);

    partial void RegisterSessions() {
        IsViewSession = id => { lock (Gate) return _sessions.ContainsKey(id); };
        MayControl = id => { lock (Gate) return _sessions.TryGetValue(id, out LiveSession? s) && s.Host.Granted.Control; };
        PathOf = id => { lock (Gate) return _sessions.TryGetValue(id, out LiveSession? s) ? s.View.Path : "lan"; };

        // Technician side: reaching this computer.
        Register("view.connect", async (from, a) => await ConnectToHost(from, a));
        Register("presence", (_, a) => Task.FromResult<object?>(Presence(a)));
        Register("wake", (_, a) => {
            if (a["id"]?.ToString() == DorbenorId || a["hostKey"]?.ToString() == Host.PublicKey)
                return Task.FromResult<object?>(new { via = Environment.MachineName });
            throw new Fail("No Obletia computer on that network can pass a wake-up on.", "no_waker");
        });
        Register("code.create", (_, _) => Task.FromResult<object?>(CreateCode()));
        Register("code.wait", async (_, a) => {
            SupportCode c = CodeOf(a);
            c.Tech = TechOf(a);
            return await c.Done.Task;
        });
        Register("code.cancel", (_, a) => {
            DropCode(a["codeId"]?.ToString() ?? "", new Fail("cancelled", "cancelled"));
            return NoResult;
        });

        // Customer side: codes, prompts, the always-allowed list.
        Register("host.join", (_, a) => Task.FromResult<object?>(JoinWithCode(a["code"]?.ToString() ?? "")));
        // The answer takes effect just after its reply, as a session set up between two computers
        // does: the caller rebuilds its switches from the host.status that follows its answer.
        Register("prompt.answer", (_, a) => {
            Task.Delay(50).ContinueWith(t => AnswerPrompt(a["id"]?.ToString() ?? "", (bool?)a["accept"] == true,
                a["perms"].Deserialize<Perms>(Json.Options) ?? new(), (bool?)a["always"] == true, "The person at the computer declined."));
            return NoResult;
        });
        Register("host.allowlist", (_, _) => { lock (Gate) return Task.FromResult<object?>(new Dictionary<string, AllowRow>(_alwaysAllowed)); });
        Register("host.forget", (_, a) => { lock (Gate) _alwaysAllowed.Remove(a["key"]?.ToString() ?? ""); return NoResult; });

        // In a session, from the customer.
        Register("host.set_perms", (_, a) => {
            LiveSession s = SessionOf(a);
            Perms p = a["perms"].Deserialize<Perms>(Json.Options) ?? new();
            s.Host.Granted = s.View.Granted = p;
            lock (Gate) foreach (string n in PermNames(p)) if (!s.History.Perms.Contains(n)) s.History.Perms.Add(n);
            Broadcast("view.perms", new { session = s.Host.Id, granted = p });
            if (!p.Blank && (s.Screen || s.Input)) Unblank(s, "The customer turned blanking off.");
            StatusChanged();
            return NoResult;
        });
        Register("host.chat", (_, a) => {
            LiveSession s = SessionOf(a);
            Broadcast("view.chat", new { session = s.Host.Id, text = a["text"]?.ToString() ?? "" });
            return NoResult;
        });
        // Cancel and turn off, on the card of a technician let back in after a restart.
        Register("host.resume_cancel", (_, _) => {
            lock (Gate) Host.Resume = null;
            SetAllow(false);
            return NoResult;
        });
        Register("host.end", (_, a) => {
            EndSession(SessionOf(a).Host.Id, "ended by the customer", "customer");
            return NoResult;
        });

        // In a session, from the technician.
        Register("view.close", (_, a) => {
            EndSession(SessionOf(a).Host.Id, null, "technician");
            return NoResult;
        });
        Register("view.chat", (_, a) => {
            LiveSession s = SessionOf(a);
            Broadcast("host.chat", new { session = s.Host.Id, from = s.Tech.Name, text = a["text"]?.ToString() ?? "" });
            return NoResult;
        });
        Register("view.restart", (_, a) => {
            LiveSession s = SessionOf(a);
            lock (Gate) s.History.Restarts++;
            Task.Run(() => Restart(s));
            return NoResult;
        });
        Register("view.blank", (_, a) => {
            LiveSession s = SessionOf(a);
            bool screen = (bool?)a["screen"] == true, input = (bool?)a["input"] == true;
            if ((screen || input) && !s.Host.Granted.Blank) throw new Fail("The customer hasn't allowed blanking their screen.", "not_allowed");
            if (!screen && !input) { Unblank(s, null); return NoResult; }
            s.Screen = screen;
            s.Input = input;
            Broadcast("view.blank", new { session = s.Host.Id, screen, input });
            Broadcast("host.blank", new { session = s.Host.Id, name = s.Tech.Name, screen });
            return NoResult;
        });
        // A browser viewer's stroke (with -draw): its args are host.draw's payload, handed to the app as they are.
        Register("view.draw", (_, a) => {
            if (!Opt.Draw) throw new Fail("Drawing on the customer's screen is off: the engine was started without -draw.", "draw_off");
            SessionOf(a);
            Broadcast("host.draw", a);
            return NoResult;
        });
        RegisterFiles();
    }

    partial void RegisterFiles();

    /// <summary>view.connect: this computer by its ID, its LAN address, its endpoint or its key; nothing else.
    /// By ID, a computer with a password asks the technician for it instead of asking the customer.</summary>
    private Task<ViewSession> ConnectToHost(Conn from, JsonObject a) {
        string? key = a["hostKey"]?.ToString();
        if (a["id"]?.ToString() is { } id) {
            if (id != DorbenorId) throw new Fail("No computer has that Dorbenor ID.", "not_found");
        } else if (a["direct"]?.ToString() is { } direct) {
            if (Opt.Lan == null || direct.Split(':')[^1] != Opt.Lan.Split(':')[^1]) throw new Fail("Nothing answers at " + direct + ".", "unreachable");
            if (key != Host.PublicKey) throw new Fail("The computer at " + direct + " isn't the one you know: its key doesn't match.", "bad_key");
        } else if (a["endpoint"]?.ToString() is { } endpoint) {
            if (endpoint != Host.EndpointId) throw new Fail("No computer answers at that address.", "not_found");
            if (key != Host.PublicKey) throw new Fail("That computer isn't the one you know: its key doesn't match.", "bad_key");
        } else if (key != null) {
            // No endpoint: the computer is found from its key alone.
            if (key != Host.PublicKey) throw new Fail("No computer with that key answers.", "not_found");
        } else throw new Fail("Say which computer: a Dorbenor ID, an address or an endpoint.", "bad_args");
        if (!Host.AllowIncoming) throw new Fail("That computer isn't taking connections: remote access is off there.", "off");
        if (a["id"] != null && HasPassword) return WithPassword(from, TechOf(a));
        return AskCustomer(TechOf(a), a["direct"] != null ? "lan" : "relay", false);
    }

    private Technician TechOf(JsonObject a) {
        Tech? t = Account.SignedIn ? Account.Tech : null;
        string name = t is { Name.Length: > 0 } ? t.Name : a["name"]?.ToString() is { Length: > 0 } n ? n : "Technician";
        string? company = t != null ? t.Company : a["company"]?.ToString() is { Length: > 0 } c ? c : null;
        string who = t?.Email ?? name + "\n" + company;
        return new Technician {
            Name = name, Company = company, Verified = t?.Verified == true, Guest = t == null,
            Label = a["label"]?.ToString() is { Length: > 0 } l ? l : null,
            Key = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("technician\n" + who))),
            Want = a["want"].Deserialize<Perms>(Json.Options) ?? Perms.All,
        };
    }

    /// <summary>Asks the customer (or not, for an always-allowed technician); the session once they say yes.</summary>
    private async Task<ViewSession> AskCustomer(Technician tech, string path, bool supportCode) {
        int limit = FreeLimit(tech);
        AllowRow? always;
        lock (Gate) _alwaysAllowed.TryGetValue(tech.Key, out always);
        if (always != null) return OpenSession(tech, path, always.Perms);
        PendingPrompt q = new() {
            Tech = tech,
            Prompt = new Prompt {
                Id = NewId("p"), Name = tech.Name, Path = path, Key = tech.Key, Want = tech.Want, Company = tech.Company,
                Verified = tech.Verified, SupportCode = supportCode, Expires = UnixNow + PromptSeconds, Guest = tech.Guest, LimitSeconds = limit,
            },
        };
        lock (Gate) _prompts[q.Prompt.Id] = q;
        Broadcast("prompt", q.Prompt);
        _ = Task.Delay(TimeSpan.FromSeconds(PromptSeconds)).ContinueWith(_ =>
            AnswerPrompt(q.Prompt.Id, false, new(), false, "Nobody answered at that computer in time."));
        return await q.Done.Task;
    }

    private void AnswerPrompt(string id, bool accept, Perms perms, bool always, string declined) {
        PendingPrompt? q;
        lock (Gate) if (!_prompts.Remove(id, out q)) return;
        Broadcast("prompt.closed", new { id });
        if (!accept) { q.Done.TrySetException(new Fail(declined, "declined")); return; }
        if (always) lock (Gate) _alwaysAllowed[q.Tech.Key] = new AllowRow { Key = q.Tech.Key, Name = q.Tech.Name, Added = UnixNow, Perms = perms };
        q.Done.TrySetResult(OpenSession(q.Tech, q.Prompt.Path, perms));
    }

    /// <summary>Hands the customer's answer (the session, or the refusal) to a connect that waits elsewhere.</summary>
    private static void PassOn(Task<ViewSession> answer, TaskCompletionSource<ViewSession> to) =>
        answer.ContinueWith(t => { if (t.IsFaulted) to.TrySetException(t.Exception!.InnerException!); else to.TrySetResult(t.Result); });

    /// <summary>A guest's free seconds left today; none left refuses the connect.</summary>
    private int FreeLimit(Technician tech) {
        int limit = tech.Guest ? FreeLeft() : 0;
        if (tech.Guest && limit <= 0) throw new Fail("Today's free time is used up. Sign in to keep going, or come back tomorrow.", "free_time_used", FreeOffer);
        return limit;
    }

    /// <summary>One session that both sides see: the host side's entry (host.status), the technician's
    /// ViewSession, a history row, and for a guest the clock that ends it.</summary>
    private ViewSession OpenSession(Technician tech, string path, Perms perms, bool password = false) {
        long now = UnixNow;
        int limit = tech.Guest ? Math.Max(1, FreeLeft()) : 0;
        string sid = NewId("s");
        string[] words = [Words[RandomNumberGenerator.GetInt32(Words.Length)], Words[RandomNumberGenerator.GetInt32(Words.Length)]];
        LiveSession s = new() {
            Tech = tech,
            Host = new HostSession {
                Id = sid, Name = tech.Name, Path = path, Granted = perms, SafetyWords = words, Company = tech.Company, Verified = tech.Verified,
                Since = now, Guest = tech.Guest, LimitSeconds = limit, EndsAt = tech.Guest ? now + limit : 0, Password = password,
            },
            View = new ViewSession {
                Id = sid, Label = tech.Label ?? Environment.MachineName, Host = Environment.MachineName, Path = path,
                Os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "darwin" : "linux",
                Granted = perms, Monitors = Monitors.ToList(), SafetyWords = words, Guest = tech.Guest,
                Features = [Feature.Blank, Feature.Monitors, Feature.Wake, Feature.Resolution],
                LimitSeconds = limit, EndsAt = tech.Guest ? now + limit : 0, FreeTime = tech.Guest ? FreeTimeNow(limit) : null,
            },
            History = new HistoryItem {
                Sid = sid, DorbenorId = DorbenorId, Hostname = Environment.MachineName, Path = path, Started = now, Perms = PermNames(perms),
            },
        };
        lock (Gate) {
            _sessions[sid] = s;
            Host.Sessions = [.. Host.Sessions, s.Host];
            History.Add(s.History);
        }
        StatusChanged();
        if (tech.Guest)
            _ = Task.Delay(TimeSpan.FromSeconds(limit)).ContinueWith(_ => EndSession(sid, "the free session's time is up", "free time"));
        return s.View;
    }

    /// <summary>view.restart, played without restarting this computer: the picture stops and the
    /// session leaves the host side while the computer is away, which lets that technician back in
    /// for 20 minutes (Resume, the customer's card); after the pause the same session goes on
    /// marked resumed, and the picture returns.</summary>
    private async Task Restart(LiveSession s) {
        string sid = s.Host.Id;
        ResumeInfo resume = new() { Name = s.Tech.Name, Expires = UnixNow + 20 * 60 };
        PauseMedia(sid, true);
        lock (Gate) {
            Host.Sessions = Host.Sessions.Where(h => h.Id != sid).ToList();
            Host.Resume = s.Resume = resume;
        }
        StatusChanged();
        // Told once the pictures already on their way have landed: a later picture would clear it.
        await Task.Delay(500);
        Broadcast("view.screen", new { session = sid, state = ScreenWait.Waiting, text = "It is restarting. You'll see it again as soon as it is back." });
        await Task.Delay(TimeSpan.FromSeconds(RestartSeconds));
        lock (Gate) {
            if (!_sessions.ContainsKey(sid)) return;
            s.Host.Resumed = true;
            Host.Sessions = [.. Host.Sessions, s.Host];
        }
        PauseMedia(sid, false);
        Broadcast("view.screen", new { session = sid, state = ScreenWait.Live });
        StatusChanged();
        _ = Task.Delay(TimeSpan.FromMinutes(20)).ContinueWith(_ => {
            lock (Gate) if (Host.Resume == resume) Host.Resume = null;
            StatusChanged();
        });
    }

    /// <summary>Ends a session on both sides; reason (when not null) goes to the technician as view.ended.
    /// A session let back in after a restart takes its Resume with it and turns remote access off.</summary>
    private void EndSession(string sid, string? reason, string why) {
        LiveSession? s;
        lock (Gate) {
            if (!_sessions.Remove(sid, out s)) return;
            Host.Sessions = Host.Sessions.Where(h => h.Id != sid).ToList();
            long now = UnixNow;
            s.History.Ended = now;
            s.History.Duration = now - s.History.Started;
            s.History.EndReason = why;
            // FreeLeft first, so a new day starts its count before this session is charged.
            if (s.Tech.Guest) { FreeLeft(); _freeUsed += Math.Min(now - s.Host.Since, s.Host.LimitSeconds); }
            if (s.Resume != null && Host.Resume == s.Resume) Host.Resume = null;
        }
        EndMedia(sid);
        if (s.Screen || s.Input) Broadcast("host.blank.ended", new { session = sid, text = BackText(s) });
        Broadcast("host.session.ended", new { session = sid });
        if (reason != null) Broadcast("view.ended", new { session = sid, reason });
        StatusChanged();
        if (s.Resume != null && Host.AllowIncoming) SetAllow(false);
    }

    /// <summary>Turning access off ends every session and declines every prompt.</summary>
    partial void AccessOff() {
        List<string> prompts, sessions;
        lock (Gate) { prompts = _prompts.Keys.ToList(); sessions = _sessions.Keys.ToList(); }
        foreach (string p in prompts) AnswerPrompt(p, false, new(), false, "Remote access was turned off on that computer.");
        foreach (string s in sessions) EndSession(s, "the customer turned remote access off", "access off");
    }

    private void Unblank(LiveSession s, string? reason) {
        bool was = s.Screen || s.Input;
        s.Screen = s.Input = false;
        Broadcast("view.blank", new { session = s.Host.Id, screen = false, input = false, reason });
        if (was) Broadcast("host.blank.ended", new { session = s.Host.Id, text = BackText(s) });
    }

    private static string BackText(LiveSession s) =>
        s.Tech.Name + " has given your screen back. Your keyboard and mouse work again.";

    /// <summary>The session a call names: session, sessionId, sid or id, as the callers send it.</summary>
    private LiveSession SessionOf(JsonObject a) {
        string id = (a["session"] ?? a["sessionId"] ?? a["sid"] ?? a["id"])?.ToString() ?? "";
        lock (Gate) return _sessions.TryGetValue(id, out LiveSession? s) ? s : throw new Fail("That session has ended.", "no_session");
    }

    private static List<string> PermNames(Perms p) {
        List<string> n = new();
        if (p.Control) n.Add("control");
        if (p.Files) n.Add("files");
        if (p.Clipboard) n.Add("clipboard");
        if (p.Audio) n.Add("audio");
        if (p.Restart) n.Add("restart");
        if (p.Blank) n.Add("blank");
        return n;
    }

    // ——— Free time: an allowance a day for technicians who aren't signed in ———

    /// <summary>Seconds of today's allowance left, counting the guest sessions still running.</summary>
    private int FreeLeft() {
        lock (Gate) {
            if (_freeDay != DateTime.Today) { _freeDay = DateTime.Today; _freeUsed = 0; }
            long running = _sessions.Values.Where(s => s.Tech.Guest).Sum(s => UnixNow - s.Host.Since);
            return (int)Math.Max(0, FreeSeconds - _freeUsed - running);
        }
    }

    private static FreeTime FreeTimeNow(int left) => new() {
        AllowanceSeconds = FreeSeconds, UsedSeconds = FreeSeconds - left, RemainingSeconds = left,
        ResetsAt = new DateTimeOffset(DateTime.Today.AddDays(1)).ToUnixTimeSeconds(), Week = ISOWeek.GetWeekOfYear(DateTime.Today),
    };

    // ——— Support codes ———

    private CodeInfo CreateCode() {
        if (!Account.SignedIn && FreeLeft() <= 0)
            throw new Fail("Today's free time is used up. Sign in to keep going, or come back tomorrow.", "free_time_used", FreeOffer);
        SupportCode c = new() { Info = new CodeInfo { Code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"), Exp = UnixNow + CodeSeconds, CodeId = NewId("c") } };
        lock (Gate) _supportCodes[c.Info.CodeId] = c;
        _ = Task.Delay(TimeSpan.FromSeconds(CodeSeconds)).ContinueWith(_ => DropCode(c.Info.CodeId, new Fail("expired", "expired")));
        return c.Info;
    }

    private SupportCode CodeOf(JsonObject a) {
        lock (Gate) return _supportCodes.TryGetValue(a["codeId"]?.ToString() ?? "", out SupportCode? c) ? c : throw new Fail("That code no longer works.", "cancelled");
    }

    /// <summary>A cancelled or expired code stops working; its wait fails unless a customer already used it.</summary>
    private void DropCode(string codeId, Fail why) {
        SupportCode? c;
        lock (Gate) if (!_supportCodes.Remove(codeId, out c)) return;
        if (!c.Used) c.Done.TrySetException(why);
    }

    /// <summary>host.join: the customer typed a live code. Access turns on for that technician and
    /// the customer is asked; the technician's code.wait gets the answer.</summary>
    private JoinInfo JoinWithCode(string code) {
        if (Host.HostOff != null) throw new Fail(Host.HostOff, "host_off");
        SupportCode c;
        lock (Gate) {
            c = _supportCodes.Values.FirstOrDefault(x => x.Info.Code == code && !x.Used) ?? throw new Fail("That code didn't work.", "bad_code");
            c.Used = true;
        }
        SetAllow(true);
        Technician tech = c.Tech ?? TechOf(new JsonObject());
        PassOn(AskCustomer(tech, "relay", true), c.Done);
        return new JoinInfo { Name = tech.Name, Company = tech.Company, Verified = tech.Verified, Status = Host };
    }

    // ——— Presence ———

    /// <summary>presence: "online"/"offline" for this computer as the entry names it, "unknown" for anything else.</summary>
    private List<object> Presence(JsonObject a) {
        long now = UnixNow;
        List<object> answers = new();
        foreach (JsonNode? e in a["entries"] as JsonArray ?? new JsonArray()) {
            string kind = e?["kind"]?.ToString() ?? "", target = e?["target"]?.ToString() ?? "";
            string? key = e?["hostKey"]?.ToString();
            bool mine = kind switch {
                "id" => target == DorbenorId,
                "lan" => Opt.Lan != null && target.Split(':')[^1] == Opt.Lan.Split(':')[^1] && key == Host.PublicKey,
                "endpoint" => target == Host.EndpointId && key == Host.PublicKey,
                _ => false,
            };
            string state = !mine ? "unknown" : Host.AllowIncoming ? "online" : "offline";
            answers.Add(new { kind, target, state, why = state == "offline" ? "Remote access is off on that computer." : null, @checked = now });
        }
        return answers;
    }
}
