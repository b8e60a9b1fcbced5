// Stand-in for remotyd: session recordings. Recording is a paid add-on that nobody has in the
// stand-in, so nothing is ever recorded and there is no recording format to open; the company key
// (keygen, import, forget) is real and kept in memory.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Remotyd;

/// <summary>rec.*: the policy, the recordings folder and the company recording key.</summary>
sealed class Recordings(Engine e) {
    private const string Reason = "Recording is a paid add-on, and your plan doesn't include it.";
    private const string PrivatePrefix = "R365RK1", PublicPrefix = "R365PK1";

    /// <summary>Where recordings would be kept: beside the default control socket's folder.</summary>
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "obletia-" + Environment.UserName, "recordings");

    // The company key made here (what recordings would be sealed to) and the key imported for playing.
    private string? _keyId, _playKeyId;

    public void Register() {
        e.Register("rec.policy", (_, _) => Task.FromResult<object?>(new {
            available = false, mandatory = false, reason = Reason, canPlay = _playKeyId != null,
            keyId = _keyId, playKeyId = _playKeyId, dir = Dir,
        }));
        e.Register("rec.list", (_, _) => Task.FromResult<object?>(List()));
        e.Register("rec.start", (_, _) => throw new Fail(Reason, "no_addon"));
        e.Register("rec.stop", (_, _) => throw new Fail(Reason, "no_addon"));
        e.Register("rec.keygen", (_, _) => Task.FromResult<object?>(KeyGen()));
        e.Register("rec.import_key", (_, a) => Task.FromResult<object?>(Import(a)));
        e.Register("rec.forget_key", (_, _) => { _playKeyId = null; return Task.FromResult<object?>(null); });
        e.Register("rec.open", (_, a) => Task.FromResult<object?>(Open(a["path"]?.ToString() ?? "")));
        e.Register("rec.read", (_, _) => throw new Fail("That recording isn't open."));
        e.Register("rec.close", (_, _) => Task.FromResult<object?>(null));
    }

    private List<object> List() {
        if (!Directory.Exists(Dir)) return new();
        return new DirectoryInfo(Dir).GetFiles("*.r365").OrderByDescending(f => f.CreationTimeUtc).Select(f => (object)new {
            file = f.FullName, name = f.Name, size = f.Length,
            created = new DateTimeOffset(f.CreationTimeUtc).ToUnixTimeMilliseconds(),
            active = false, canOpen = _playKeyId != null, keyId = "",
        }).ToList();
    }

    /// <summary>The id both halves of a key pair share: the start of the public key's SHA-256.</summary>
    private static string KeyId(ECDiffieHellman k) =>
        Convert.ToHexString(SHA256.HashData(k.ExportSubjectPublicKeyInfo()))[..16].ToLowerInvariant();

    private object KeyGen() {
        using ECDiffieHellman k = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        _keyId = KeyId(k);
        return new {
            keyId = _keyId,
            @public = PublicPrefix + Base64Url.EncodeToString(k.ExportSubjectPublicKeyInfo()),
            @private = PrivatePrefix + Base64Url.EncodeToString(k.ExportPkcs8PrivateKey()),
        };
    }

    /// <summary>Takes the saved key file ({text}: comment lines, then the private key) or a
    /// pasted private key ({key}).</summary>
    private object Import(JsonObject a) {
        string text = a["text"]?.ToString() ?? a["key"]?.ToString() ?? "";
        string? line = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(PrivatePrefix));
        Fail notKey = new("That isn't a company recording key: it starts with " + PrivatePrefix + ".", "bad_key");
        if (line == null) throw notKey;
        try {
            using ECDiffieHellman k = ECDiffieHellman.Create();
            k.ImportPkcs8PrivateKey(Base64Url.DecodeFromChars(line.AsSpan(PrivatePrefix.Length)), out _);
            _playKeyId = KeyId(k);
        } catch (Exception x) when (x is FormatException or CryptographicException) {
            throw notKey;
        }
        return new { keyId = _playKeyId };
    }

    private static object Open(string path) {
        if (!File.Exists(path)) throw new Fail("There's no recording at " + path + ".", "not_found");
        throw new Fail(Path.GetFileName(path) + " isn't an Obletia recording.", "not_recording");
    }
}
