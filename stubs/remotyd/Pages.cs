// Stand-in for remotyd: the technician's pages and settings. The sign-in service's stand-in reads
// its accounts from a small JSON file (accounts.json beside the engine, or -accounts FILE); no plan
// is ever paid, and the licence server's stand-in refuses every Business licence. Recordings are
// in Recordings.cs, updates in Updates.cs.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obletia.Core;

namespace Remotyd;

sealed partial class Engine {
    partial void RegisterPages() {
        new Pages(this).Register();
        new Recordings(this).Register();
        new Updates(this).Register();
    }
}

/// <summary>Account, devices, history, business and LAN, unattended access and the network check.</summary>
sealed class Pages(Engine e) {
    private const string NoLicence = "No Business licence: the licence server turned this computer down.";

    /// <summary>One account of the sign-in service's stand-in.</summary>
    private sealed class SignInAccount {
        public string Email { get; set; } = "";
        public string Password { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Company { get; set; }
        public bool Verified { get; set; }
        /// <summary>The one-time code this account must give; null signs in with the password alone.</summary>
        public string? Code { get; set; }
    }

    public void Register() {
        e.Register("account.status", (_, _) => Task.FromResult<object?>(e.Account));
        e.Register("account.signin", (_, a) => Task.FromResult<object?>(SignIn(a)));
        e.Register("account.signout", (_, _) => Task.FromResult<object?>(SetAccount(new AccountStatus())));
        e.Register("devices.list", (_, _) => Task.FromResult<object?>(Devices()));
        e.Register("devices.connect", ConnectDevice);
        e.Register("history.list", (_, a) => Task.FromResult<object?>(History((int?)a["limit"] ?? 100)));
        e.Register("business.status", (_, _) => Task.FromResult<object?>(new BusinessInfo {
            Status = new BusinessStatus { Active = false, State = "", Message = NoLicence },
            Discovery = "Off: no Business licence",
        }));
        e.Register("lan.list", (_, _) => throw new Fail(NoLicence, "no_licence"));
        e.Register("unattended.status", (_, _) => {
            e.Unattended.SwitchOn = e.Host.AllowIncoming;
            return Task.FromResult<object?>(e.Unattended);
        });
        e.Register("unattended.untrust", (_, a) => {
            // A new list, never a changed one: host.status may be writing the old one out.
            lock (e.Gate) e.Unattended.Trusted = (bool?)a["all"] == true ? new() : e.Unattended.Trusted.Where(t => t.Key != a["key"]?.ToString()).ToList();
            return Task.FromResult<object?>(null);
        });
        e.Register("unattended.verifier", (_, a) => Task.FromResult<object?>(Verifier(a["password"]?.ToString() ?? "")));
        e.Register("diag", (_, _) => Task.Run<object?>(Diag));
    }

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private AccountStatus SetAccount(AccountStatus st) {
        lock (e.Gate) e.Account = st;
        e.Broadcast("account", st);
        return st;
    }

    private AccountStatus SignIn(JsonObject a) {
        string file = e.Opt.Accounts ?? Path.Combine(AppContext.BaseDirectory, "accounts.json");
        List<SignInAccount> accounts;
        try { accounts = JsonSerializer.Deserialize<List<SignInAccount>>(File.ReadAllText(file), Json.Options) ?? new(); }
        catch (Exception x) when (x is IOException or JsonException or UnauthorizedAccessException) {
            throw new Fail("The sign-in service can't be reached: " + x.Message, "no_service");
        }
        string email = a["email"]?.ToString().Trim() ?? "", code = a["code"]?.ToString().Trim() ?? "";
        SignInAccount? acc = accounts.Find(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
        if (acc == null || acc.Password != a["password"]?.ToString()) throw new Fail("The email or password is wrong.", "bad_login");
        if (!string.IsNullOrEmpty(acc.Code)) {
            if (code == "") throw new Fail("This account needs its sign-in code.", "otp_required");
            if (code != acc.Code) throw new Fail("That sign-in code didn't work.", "bad_otp");
        }
        return SetAccount(new AccountStatus {
            SignedIn = true,
            Tech = new Tech { Name = acc.Name, Email = acc.Email, Company = acc.Company, Verified = acc.Verified },
            Exp = Now + 12 * 3600,
            Policy = new AddonPolicy(),
        });
    }

    private void SignedIn() {
        if (!e.Account.SignedIn) throw new Fail("Sign in to your Obletia account first.", "signed_out");
    }

    /// <summary>This computer's id on the device list; it stays the same for the engine's life.</summary>
    private string DeviceId => "dev-" + e.Host.EndpointId[..12];

    private DeviceList Devices() {
        SignedIn();
        bool on = e.Host.AllowIncoming;
        return new DeviceList {
            Company = e.Account.Tech?.Company ?? "",
            Groups = { "Office" },
            Devices = {
                new ManagedDevice {
                    Id = DeviceId, DorbenorId = on ? e.DorbenorId : "", Hostname = Environment.MachineName,
                    Group = "Office", Os = "linux", Version = Updates.Current, Endpoint = e.Host.EndpointId,
                    Pub = e.Host.PublicKey, LastUser = Environment.UserName, Online = on, LastSeen = Now,
                },
            },
        };
    }

    /// <summary>Opens a session with a listed device the way Connect by ID does.</summary>
    private Task<object?> ConnectDevice(Conn from, JsonObject a) {
        SignedIn();
        if (a["device"]?.ToString() != DeviceId) throw new Fail("That device isn't on your company's list.", "not_found");
        JsonObject args = (JsonObject)a.DeepClone();
        args.Remove("device");
        args["id"] = e.DorbenorId;
        return e.Run(from, "view.connect", args);
    }

    private object History(int limit) {
        SignedIn();
        List<HistoryItem> items;
        lock (e.Gate) items = e.History.OrderByDescending(h => h.Started).Take(Math.Max(0, limit)).ToList();
        return new { sessions = items, audit = true, pending = 0 };
    }

    /// <summary>What the background service keeps instead of the password: a PBKDF2 hash and its salt.</summary>
    public static object Verifier(string password) {
        const int iterations = 210_000;
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
        return new { alg = "pbkdf2-sha256", iterations, salt = Convert.ToBase64String(salt), hash = Convert.ToBase64String(hash) };
    }

    /// <summary>Quick checks of this machine, each on its own so one failure doesn't hide the rest.</summary>
    private async Task<object?> Diag() {
        List<object> checks = new();
        async Task Check(string name, Func<Task<(bool ok, string detail)>> run) {
            (bool ok, string detail) r;
            try { r = await run(); } catch (Exception x) { r = (false, x.Message); }
            checks.Add(new { check = name, ok = r.ok, detail = r.detail });
        }
        await Check("Engine control socket", async () => {
            using Socket s = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            await s.ConnectAsync(new UnixDomainSocketEndPoint(e.Opt.Socket!)).WaitAsync(TimeSpan.FromSeconds(3));
            return (true, "answers at " + e.Opt.Socket);
        });
        await Check("Shared folder", () => {
            if (e.Opt.Files is not { } dir) return Task.FromResult((false, "none was prepared, so received files can't be kept"));
            string probe = Path.Combine(dir, ".obletia-check-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return Task.FromResult((true, dir + " is writable"));
        });
        await Check("Video encoder (ffmpeg)", async () => {
            ProcessStartInfo psi = new("ffmpeg", "-hide_banner -version") { RedirectStandardOutput = true, RedirectStandardError = true };
            Process? p = null;
            try {
                p = Process.Start(psi)!;
                string first = (await p.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5))) ?? "";
                return (first.StartsWith("ffmpeg"), first);
            } catch (System.ComponentModel.Win32Exception) {
                return (false, "ffmpeg isn't installed: the stand-in can't make pictures");
            } finally {
                try { p?.Kill(); } catch { }
                p?.Dispose();
            }
        });
        await Check("Name lookup (localhost)", async () => {
            IPAddress[] a = await Dns.GetHostAddressesAsync("localhost").WaitAsync(TimeSpan.FromSeconds(5));
            return (a.Length > 0 && a.All(IPAddress.IsLoopback), "localhost is " + string.Join(", ", a.Select(x => x.ToString())));
        });
        await Check("Disk space", () => {
            string dir = e.Opt.Files ?? Path.GetTempPath();
            long free = new DriveInfo(Path.GetFullPath(dir)).AvailableFreeSpace;
            return Task.FromResult((free > 500L << 20, $"{free / (1024.0 * 1024 * 1024):0.0} GB free for {dir}"));
        });
        return checks;
    }
}
