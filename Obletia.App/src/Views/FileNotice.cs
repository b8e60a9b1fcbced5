using System.Text.RegularExpressions;

namespace Obletia.App.Views;

/// <summary>
/// The chat line that goes with a file, so both peers read the same conversation and the other
/// side can show a card for it: "Sent" when the technician put a file on the customer's computer,
/// "Shared" when the customer put one in the shared folder for the technician to download.
/// </summary>
public static class FileNotice
{
    /// <summary>Size is the text the sender wrote, e.g. "12.5 KB".</summary>
    public sealed record Info(string Name, string Size, bool Shared);

    private const string SentLine = "📎 Sent you a file: ";
    private const string SharedLine = "📎 Shared a file for you to download: ";

    // The size is the last bracket, so a name with brackets of its own still parses.
    private static readonly Regex Line = new(@"^📎 (Sent you a file|Shared a file for you to download): (.+) \(([^()]+)\)$");

    public static string Sent(string name, long size) => $"{SentLine}{name} ({HistoryView.Size(size)})";

    public static string Shared(string name, long size) => $"{SharedLine}{name} ({HistoryView.Size(size)})";

    /// <summary>Null when the text is an ordinary message.</summary>
    public static Info? Parse(string text)
    {
        var m = Line.Match(text);
        return m.Success ? new Info(m.Groups[2].Value, m.Groups[3].Value, m.Groups[1].Value.StartsWith("Shared")) : null;
    }
}
