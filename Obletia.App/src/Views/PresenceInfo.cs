namespace Obletia.App.Views;

public sealed class PresenceInfo
{
    public string Kind { get; set; } = "";   // "id" for an ID / "lan" for an address / "endpoint" for a relay endpoint
    public string Target { get; set; } = ""; // the ID, endpoint or address we asked about
    /// <summary>
    /// Starts as "unknown" until a check sets one of the other states.
    /// </summary>
    public string State { get; set; } = "unknown"; // on / asleep / unreachable / off / unknown
    public string? Why { get; set; }              // a short, one-line reason to show when off/unreachable
    /// <summary>
    /// Stores the time of the check, in a unit set wherever it is filled in.
    /// </summary>
    public long Checked { get; set; }
}
