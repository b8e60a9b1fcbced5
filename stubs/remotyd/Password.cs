// Stand-in for remotyd: access with a password. Started with -password TEXT, this computer is one
// that a technician reaches with its password; the engine keeps only the verifier that its own
// unattended.verifier makes, never the text. What the app's texts leave open is settled so:
// - remote access is ON from the start (the switch's text: OFF at every start "unless you set up
//   access with a password"), and the password works only while it is ON (Settings says so);
// - only a connect by Dorbenor ID asks for it, as the event view.password to the connecting window;
// - five wrong passwords in a row lock that technician out for 15 minutes and fail the connect; the
//   right one starts the count again;
// - someone is at the computer (canAsk) while a window on it shows its host side (has subscribed);
//   asking for access instead shows them the usual prompt;
// - a trusted device comes in without the password for 30 days, until forgotten.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obletia.Core;

namespace Remotyd;

/// <summary>A connect waiting for the technician's answer to view.password.</summary>
sealed class PasswordAsk {
    public required Technician Tech;
    public required Conn From;
    public readonly TaskCompletionSource<ViewSession> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

sealed partial class Engine {
    private const int PasswordTries = 5;
    private const int LockSeconds = 15 * 60;

    /// <summary>What unattended.status answers (Pages.cs); host.status carries it while a password is set up.</summary>
    public UnattendedInfo Unattended { get; } = new();

    private JsonNode? _verifier;
    private readonly Dictionary<string, PasswordAsk> _passwordAsks = new();
    /// <summary>Wrong passwords in a row, and the end of the lockout (unix seconds, 0 for none), per technician key.</summary>
    private readonly Dictionary<string, (int Wrong, long Until)> _passwordTries = new();

    private bool HasPassword => _verifier != null;

    partial void RegisterPassword() {
        if (Opt.Password is { } password) {
            _verifier = JsonSerializer.SerializeToNode(Pages.Verifier(password), Json.Options);
            Opt.Password = null;
            Unattended.Enabled = Unattended.Owner = true;
            Unattended.Created = Unattended.Changed = UnixNow;
            Host.Unattended = Unattended;
            if (Host.HostOff == null) SetAllow(true);
        }
        Register("view.password", (_, a) => { AnswerPassword(a); return NoResult; });
    }

    /// <summary>A trusted device comes straight in; anyone else is asked for the password in their own window.</summary>
    private Task<ViewSession> WithPassword(Conn from, Technician tech) {
        FreeLimit(tech);
        TrustedDevice? trusted;
        lock (Gate) trusted = Unattended.Trusted.Find(t => t.Key == tech.Key && t.Expires > UnixNow);
        if (trusted != null) {
            trusted.LastUsed = UnixNow;
            Attempt(tech, "ok", "trusted device");
            return Task.FromResult(OpenSession(tech, "relay", tech.Want, password: true));
        }
        PasswordAsk q = new() { Tech = tech, From = from };
        AskPassword(q, false);
        return q.Done.Task;
    }

    private void AskPassword(PasswordAsk q, bool wrong) {
        string id = NewId("w");
        (int left, int locked) = TriesOf(q.Tech.Key);
        lock (Gate) _passwordAsks[id] = q;
        _ = q.From.Event("view.password", new PasswordRequest {
            Id = id, Label = q.Tech.Label, DorbenorId = DorbenorId, Left = left, Wrong = wrong, Locked = locked, CanAsk = SomeoneHere,
        });
    }

    /// <summary>Tries left and seconds of lockout left; a lockout that is over starts the count again.</summary>
    private (int Left, int Locked) TriesOf(string key) {
        lock (Gate) {
            (int wrong, long until) = _passwordTries.GetValueOrDefault(key);
            if (until != 0 && until <= UnixNow) { _passwordTries.Remove(key); (wrong, until) = (0, 0); }
            return (PasswordTries - wrong, (int)Math.Max(0, until - UnixNow));
        }
    }

    /// <summary>view.password: the password (and trust), ask for access instead, or cancel.</summary>
    private void AnswerPassword(JsonObject a) {
        PasswordAsk? q;
        lock (Gate) if (!_passwordAsks.Remove(a["id"]?.ToString() ?? "", out q)) throw new Fail("That password request is over.", "not_found");
        Technician tech = q.Tech;
        if ((bool?)a["cancel"] == true) { q.Done.TrySetException(new Fail("cancelled", "cancelled")); return; }
        if ((bool?)a["ask"] == true) {
            if (!SomeoneHere) { q.Done.TrySetException(new Fail("Nobody is at that computer to accept you.", "declined")); return; }
            PassOn(AskCustomer(tech, "relay", false), q.Done);
            return;
        }
        (int left, int locked) = TriesOf(tech.Key);
        if (locked > 0) { q.Done.TrySetException(LockedOut()); return; }
        if (PasswordMatches(a["pass"]?.ToString() ?? "")) {
            lock (Gate) {
                _passwordTries.Remove(tech.Key);
                if ((bool?)a["trust"] == true) {
                    TrustedDevice d = new() { Key = tech.Key, Name = tech.Name, Verified = tech.Verified, Added = UnixNow, Expires = UnixNow + 30 * 24 * 3600, LastUsed = UnixNow };
                    Unattended.Trusted = [.. Unattended.Trusted.Where(t => t.Key != tech.Key), d];
                }
            }
            Attempt(tech, "ok", null);
            q.Done.TrySetResult(OpenSession(tech, "relay", tech.Want, password: true));
            return;
        }
        Attempt(tech, "wrong", null);
        if (left > 1) {
            lock (Gate) _passwordTries[tech.Key] = (PasswordTries - left + 1, 0);
            AskPassword(q, true);
            return;
        }
        lock (Gate) _passwordTries[tech.Key] = (PasswordTries, UnixNow + LockSeconds);
        Attempt(tech, "locked", null);
        q.Done.TrySetException(LockedOut());
    }

    private static Fail LockedOut() => new("too many wrong passwords: this app is locked out for 15 minutes", "password_locked");

    private bool PasswordMatches(string pass) {
        JsonNode v = _verifier!;
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(pass, Convert.FromBase64String((string)v["salt"]!), (int)v["iterations"]!, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String((string)v["hash"]!));
    }

    /// <summary>Lists an attempt first among the recent ones (a new list: host.status may be writing the old one).</summary>
    private void Attempt(Technician tech, string result, string? detail) {
        PasswordEvent e = new() { Time = UnixNow, Result = result, Name = tech.Name, Key = tech.Key, Path = "relay", Verified = tech.Verified, Detail = detail };
        lock (Gate) Unattended.Recent = [e, .. Unattended.Recent.Take(19)];
        StatusChanged();
    }
}
