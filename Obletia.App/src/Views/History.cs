/*
 * Loads the user's recent sessions from the engine's "history.list" call into HistoryList,
 * HistorySession and FileMove through snake_case JSON names, and draws them as rows under
 * local-date headings. Refresh skips calls that overlap, replaces the session list, note and
 * status, and turns known engine error codes into readable messages before redrawing. Render
 * rebuilds every row from scratch and records each row's text in RowTexts, so after a redraw
 * RowTexts matches what is drawn. The constructor renders once, so the empty placeholder shows
 * before any refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Obletia.Core;

namespace Obletia.App.Views;

public sealed class HistorySession
{
    [JsonPropertyName("sid")] public string Sid { get; set; } = "";
    [JsonPropertyName("dorbenor_id")] public string? DorbenorId { get; set; }
    [JsonPropertyName("hostname")] public string? Hostname { get; set; }
    [JsonPropertyName("path")] public string? Path { get; set; }
    [JsonPropertyName("started")] public long Started { get; set; }
    /// <summary>
    /// Started is read as Unix seconds; a null Ended makes the row say "still open" whatever
    /// Duration holds.
    /// </summary>
    [JsonPropertyName("ended")] public long? Ended { get; set; }
    [JsonPropertyName("duration")] public long Duration { get; set; }
    [JsonPropertyName("perms")] public List<string> Perms { get; set; } = new();
    [JsonPropertyName("files")] public List<FileMove> Files { get; set; } = new();
    [JsonPropertyName("files_total")] public int FilesTotal { get; set; }
    [JsonPropertyName("bytes_total")] public long BytesTotal { get; set; }
    [JsonPropertyName("restarts")] public int Restarts { get; set; }
    [JsonPropertyName("end_reason")] public string? EndReason { get; set; }
    /// <summary>
    /// Compared with "both" and "computer"; any other value, the empty default included, is shown
    /// as "this app only".
    /// </summary>
    [JsonPropertyName("confirmed")] public string Confirmed { get; set; } = "";
}

public sealed class FileMove
{
    /// <summary>
    /// Only "up" draws an up arrow; every other value, including this default, draws a down arrow.
    /// </summary>
    [JsonPropertyName("dir")] public string Dir { get; set; } = "down";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

public sealed class HistoryList
{
    [JsonPropertyName("sessions")] public List<HistorySession>? Sessions { get; set; }
    /// <summary>False when sessions aren't logged for audit, so the note can say new ones won't show here.</summary>
    [JsonPropertyName("audit")] public bool Audit { get; set; }
    /// <summary>
    /// Count of reports not yet sent; a positive value produces the status line after a refresh.
    /// </summary>
    [JsonPropertyName("pending")] public int Pending { get; set; }
}

/// <summary>The user's recent sessions: the computer reached, how long, permissions and files moved, and whether both sides reported each one.</summary>
public sealed class HistoryView : ScrollViewer
{
    readonly EngineClient _engine;
    readonly TextBlock _status = new() { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _note = new() { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
    readonly StackPanel _rows = new() { Spacing = 2 };

    /// <summary>
    /// Replaced, not changed in place, on each refresh; Sessions exposes this same list.
    /// </summary>
    List<HistorySession> _sessions = new();
    /// <summary>
    /// Set while a refresh awaits the engine, so a second click returns at once instead of starting
    /// a parallel call.
    /// </summary>
    bool _busy;

    public HistoryView(EngineClient engine)
    {
        _engine = engine;
        var page = new StackPanel { Spacing = 14, Margin = Ui.PageMargin, MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Left };

        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var title = new StackPanel { Spacing = 2 };
        title.Children.Add(Ui.PageTitle("History"));
        title.Children.Add(_note);
        head.Children.Add(title);
        // The click starts a refresh without awaiting it.
        var refresh = Ui.IconBtn("IconRestart", "Refresh", "", () => Refresh());
        refresh.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(refresh, 1);
        head.Children.Add(refresh);
        page.Children.Add(head);

        page.Children.Add(_status);
        page.Children.Add(Ui.Card(_rows));
        Content = page;
        // Shows "No sessions yet." because _sessions starts empty.
        Render();
    }

    public IReadOnlyList<HistorySession> Sessions => _sessions;
    public string StatusText => _status.Text ?? "";
    public string NoteText => _note.Text ?? "";
    /// <summary>What the list says, in the order it's drawn.</summary>
    public List<string> RowTexts { get; } = new();

    public async Task Refresh()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // Asks for at most 100 sessions and waits up to 40 seconds.
            var list = await _engine.CallAsync<HistoryList>("history.list", new { limit = 100 },
                TimeSpan.FromSeconds(40));
            // A null reply or a missing sessions array clears the list rather than keeping the old
            // rows.
            _sessions = list?.Sessions ?? new();
            // Comparing with true treats a null reply as not audited.
            _note.Text = list?.Audit == true
                ? "Your recent sessions. They are logged for your company's audit: who, when, how long, files — never the screen."
                : "Your recent sessions. Your company doesn't log sessions, so new ones won't show here.";
            // A successful call clears the status unless reports are pending, which also removes
            // an earlier error message.
            _status.Text = list is not null && list.Pending > 0
                ? $"{list.Pending} session report(s) from this computer are waiting to be sent." : "";
        }
        catch (EngineException ex)
        {
            // On an engine error the previous sessions and note stay and only the status changes.
            _status.Text = ex.Code switch
            {
                "signed_out" => "Sign in to your Obletia account to see your session history.",
                "no_licence_server" => "No licence server is configured, so there's no session history.",
                _ => ex.Message,
            };
        }
        finally { _busy = false; }
        // Placed after finally, so rows redraw after success and after a handled engine error, but
        // not after any other exception.
        Render();
    }

    void Render()
    {
        _rows.Children.Clear();
        RowTexts.Clear();
        // An empty list shows one placeholder and leaves RowTexts empty.
        if (_sessions.Count == 0) { _rows.Children.Add(new TextBlock { Text = "No sessions yet.", Classes = { "muted" } }); return; }
        // Holds the last heading drawn; a new heading is added whenever the date text changes
        // between neighbouring sessions, so grouping follows the order the engine returns.
        string? day = null;
        foreach (var s in _sessions)
        {
            var when = DateTimeOffset.FromUnixTimeSeconds(s.Started).ToLocalTime();
            var d = when.ToString("dddd d MMMM yyyy");
            if (d != day)
            {
                day = d;
                // The first heading gets no top margin and later ones get 12.
                _rows.Children.Add(new TextBlock { Text = d, FontWeight = FontWeight.SemiBold, Foreground = Ui.Brush("Heading"), Margin = new Thickness(0, _rows.Children.Count == 0 ? 0 : 12, 0, 2) });
            }
            _rows.Children.Add(Row(s, when));
        }
    }

    /// <summary>
    /// Picks the unit by size and truncates: 45 gives "45 s", 150 gives "2 min", 3725 gives "1 h 02
    /// min".
    /// </summary>
    public static string Duration(long secs) =>
        secs < 3600 ? secs < 60 ? $"{secs} s" : $"{secs / 60} min" : $"{secs / 3600} h {secs % 3600 / 60:00} min";

    /// <summary>
    /// Binary units with at most one decimal: 512 gives "512 bytes", 1536 gives "1.5 KB", 3145728
    /// gives "3 MB".
    /// </summary>
    public static string Size(long b) =>
        b < 1024 * 1024 ? b < 1024 ? $"{b} bytes" : $"{b / 1024.0:0.#} KB" : $"{b / (1024.0 * 1024):0.#} MB";

    Control Row(HistorySession s, DateTimeOffset when)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("70,*,Auto"), Margin = new Thickness(0, 4) };
        grid.Children.Add(new TextBlock { Text = when.ToString("HH:mm"), Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Top });

        var body = new StackPanel { Spacing = 1 };
        var who = string.IsNullOrEmpty(s.Hostname) ? "(unnamed computer)" : s.Hostname;
        body.Children.Add(Ui.Text(who, 13.5, FontWeight.SemiBold));

        // Nine-digit ids are shown in groups of three.
        var what = new List<string>();
        if (s.DorbenorId is { Length: 9 } id) what.Add("Dorbenor ID " + TechView.Group3(id));
        // An open session shows "still open" instead of a duration.
        what.Add(s.Ended is null ? "still open" : Duration(s.Duration));
        if (!string.IsNullOrEmpty(s.Path)) what.Add(s.Path);
        // A session with no permissions is described as view only.
        what.Add(s.Perms.Count == 0 ? "view only" : string.Join(", ", s.Perms));
        if (s.Restarts > 0) what.Add($"{s.Restarts} restart{(s.Restarts == 1 ? "" : "s")}");
        var line = string.Join(" · ", what);
        body.Children.Add(new TextBlock { Text = line, Classes = { "muted" }, TextWrapping = TextWrapping.Wrap });

        // Files holds only the entries sent; when FilesTotal is larger the rest is summarised, so
        // 3 sent out of 10 adds "and 7 more".
        var moves = s.Files.Select(f => $"{(f.Dir == "up" ? "↑" : "↓")} {f.Name} ({Size(f.Size)})").ToList();
        if (s.FilesTotal > moves.Count) moves.Add($"and {s.FilesTotal - moves.Count} more");
        if (moves.Count > 0)
        {
            var files = new TextBlock { Text = "Files: " + string.Join(", ", moves), Classes = { "muted" }, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
            // The tooltip lists only the sent files, each with its hash.
            ToolTip.SetTip(files, string.Join("\n", s.Files.Select(f => $"{f.Name}  {Size(f.Size)}  SHA-256 {f.Sha256}")));
            body.Children.Add(files);
        }
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);

        var confirmedBy = s.Confirmed == "both" ? "✓ both sides" : s.Confirmed == "computer" ? "computer only" : "this app only";
        var stamp = Ui.Text(confirmedBy, 12, FontWeight.SemiBold, Ui.Brush(s.Confirmed == "both" ? "Good" : "Muted"));
        ToolTip.SetTip(stamp, s.Confirmed == "both"
            ? "Reported by this app and by the computer, each signed with its own key."
            : "Only one side has reported this session so far.");
        stamp.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(stamp, 2);
        grid.Children.Add(stamp);

        // The accessible name and the RowTexts entry reuse the same summary line as the drawn row.
        AutomationProperties.SetName(grid, $"{who}, {when:d MMM HH:mm}, {line}");
        RowTexts.Add($"{when:HH:mm} {who} · {line}" + (moves.Count > 0 ? " · Files: " + string.Join(", ", moves) : ""));
        return grid;
    }
}
