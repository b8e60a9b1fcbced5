using Obletia.Core;

namespace Obletia.App;

// One remembered arrangement: who it is for and what it permits.
public sealed class AllowEntry
{
    /// <summary>
    /// Empty until set, so a new entry matches no one by default.
    /// </summary>
    public string Key { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>
    /// Stored as a plain number; the code here does not fix its unit.
    /// </summary>
    public long Added { get; set; }

    public Perms Perms { get; set; } = new Perms();
}
