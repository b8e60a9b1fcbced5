namespace Obletia.App.Views;

/// <summary>Scores a password by an entropy estimate — length times the variety of
/// characters, discounted for repeats, runs and common words.</summary>
public static class PasswordStrength
{
    /// <summary>Minimum length in code points.</summary>
    public const int MinLength = 10;

    /// <summary>0 too short, 1 weak, 2 fair, 3 good, 4 strong.</summary>
    public static int Score(string pw)
    {
        // A null password scores like an empty one, which is 0.
        pw ??= "";
        // Length counts runes, so a surrogate pair counts once. The checks below walk UTF-16
        // chars.
        int length = pw.EnumerateRunes().Count();
        if (length < MinLength) return 0;

        // The pool adds the size of each character class present. For example, lowercase plus
        // digits gives 36, and ten such characters give 10 × log2(36) ≈ 51.7 bits, which is fair.
        int pool = 0;
        if (pw.Any(char.IsUpper)) pool += 26;
        if (pw.Any(char.IsLower)) pool += 26;
        if (pw.Any(char.IsDigit)) pool += 10;
        if (pw.Any(ch => !char.IsLetterOrDigit(ch))) pool += 33;
        if (pw.Any(ch => ch > 0x7f)) pool += 50;

        // The floor of 2 keeps log2 positive, so bits never collapse to zero.
        double bits = length * Math.Log2(Math.Max(pool, 2));

        // Repeated and sequential characters make a password far easier to guess.
        int distinct = pw.Distinct().Count();
        // Fewer distinct characters than half the length halves the estimate.
        if (distinct * 2 < length) bits /= 2;
        int sequential = 0;
        for (int i = 1; i < pw.Length; i++)
            if (Math.Abs(pw[i] - pw[i - 1]) == 1) sequential++;
        // Counts neighbours one code unit apart. For "abcdefghij" that is 9 steps against a length
        // of 10, so 10 × log2(26) ≈ 47 bits halves to about 23.5, which is weak.
        if (sequential * 2 >= length) bits /= 2;
        // Three or fewer distinct characters cap the estimate at 20 bits, whatever the length.
        if (distinct <= 3) bits = Math.Min(bits, 20);

        string folded = pw.ToLowerInvariant();
        // Any common substring caps the estimate at 35 bits, below the 40 that fair needs. The
        // match is case-insensitive.
        if (Common.Any(folded.Contains)) bits = Math.Min(bits, 35);

        // Thresholds: under 40 bits is weak, under 60 fair, under 80 good, otherwise strong.
        return bits < 40 ? 1 : bits < 60 ? 2 : bits < 80 ? 3 : 4;
    }

    public static string Label(int score) => score switch
    {
        0 => $"Too short: at least {MinLength} characters",
        1 => "Weak: too easy to guess",
        2 => "Fair",
        3 => "Good",
        _ => "Strong",
    };

    /// <summary>Substrings that cap a password's score as weak.</summary>
    private static readonly string[] Common =
        { "password", "passwort", "dorbenor", "qwerty", "asdf", "123456", "letmein", "admin",
          "welcome", "iloveyou", "abc123", "monkey", "dragon" };
}
