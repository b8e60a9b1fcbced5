/*
 * Shows the remembered connections from RecentStore as a card, with one row per entry carrying
 * Connect, optional Wake and a remove button. Rows are rebuilt from disk on every Refresh, which
 * runs at construction and again whenever the store raises Changed. Removing a row calls
 * RecentStore.Forget, whose Changed event brings the rebuild that drops it.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Obletia.App.Views;

/// <summary>
/// The connections screen's list — exactly what the person ticked, nothing more.
/// </summary>
public sealed class RecentPanel : Border
{
    readonly Func<RecentEntry, Task> _connect;
    readonly StackPanel _rows = new() { Spacing = 2 };

    public RecentPanel(Func<RecentEntry, Task> connect)
    {
        _connect = connect;
        Classes.Add("card");
        var stack = new StackPanel { Spacing = 8 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(Ui.Icon("IconRestart", 18, Ui.Brush("BrandRed")));
        head.Children.Add(Ui.Text("Recent connections", 15, FontWeight.SemiBold, Ui.Brush("Heading")));
        stack.Children.Add(head);
        stack.Children.Add(_rows);
        Child = stack;
        // Changed can be raised off the UI thread (SetThumb runs inside Task.Run), so the rebuild
        // is posted to the dispatcher rather than run in place.
        RecentStore.Changed += () => Dispatcher.UIThread.Post(Refresh);
        Refresh();
    }

    /// <summary>
    /// The number of entries found at the last Refresh, one grid per entry.
    /// </summary>
    public int Count => _rows.Children.Count;

    /// <summary>What a "wake" does for a row. Null means no wake button is shown.</summary>
    public Func<RecentEntry, Task>? Wake { get; set; }

    /// <summary>
    /// What to wake: the ID for an ID entry, otherwise the entry's host key as the address.
    /// </summary>
    public static (string? Target, string? Address) WakeTarget(RecentEntry e) =>
        e.Kind == "id" ? (e.Target, null) : (null, e.HostKey);

    public void Refresh()
    {
        var all = RecentStore.Load();
        // An empty or unreadable list hides the whole card, header included.
        IsVisible = all.Count > 0;
        _rows.Children.Clear();
        foreach (var e in all)
        {
            // Column 1 holds Connect, 2 holds Wake and 3 holds the remove button; without Wake the
            // Auto column 2 simply takes no width.
            var line = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                Margin = new Avalonia.Thickness(0, 2),
            };
            var what = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            what.Children.Add(Ui.Text(string.IsNullOrWhiteSpace(e.Name) ? e.Display : e.Name, 13.5, FontWeight.SemiBold));
            var sub = new TextBlock { Text = $"{e.KindText} {e.Display} · {Ago(e.LastUsed)}" };
            sub.Classes.Add("muted");
            what.Children.Add(sub);
            line.Children.Add(what);

            // The connect task is started and not awaited, so the click returns at once.
            var connect = Ui.Btn("Connect", "primary", () => _ = _connect(e));
            connect.Margin = new Avalonia.Thickness(8, 0, 4, 0);
            Grid.SetColumn(connect, 1);
            line.Children.Add(connect);

            var forget = new Button { Content = Ui.Icon("IconClose", 10), Classes = { "flat" }, Padding = new Avalonia.Thickness(6), VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(forget, "Remove from the list");
            forget.Click += (_, _) => RecentStore.Forget(e);
            Grid.SetColumn(forget, 3);
            line.Children.Add(forget);

            // Wake is read on each rebuild, so setting it after construction adds buttons only
            // from the next Refresh.
            var wake = Wake;
            if (wake is not null)
            {
                var wakeBtn = Ui.Btn("Wake", "", () => _ = wake(e));
                ToolTip.SetTip(wakeBtn, "Asleep? Wake it through another Obletia computer on its network");
                Grid.SetColumn(wakeBtn, 2);
                line.Children.Add(wakeBtn);
            }
            _rows.Children.Add(line);
        }
    }

    /// <summary>
    /// Whole units are truncated: 90 minutes gives TotalHours 1.5 and so "1 h ago"; 45 days falls
    /// through to a local date.
    /// </summary>
    internal static string Ago(DateTime utc)
    {
        var d = DateTime.UtcNow - utc;
        if (d.TotalMinutes < 1) return "just now";
        if (d.TotalHours < 1) return $"{(int)d.TotalMinutes} min ago";
        if (d.TotalDays < 1) return $"{(int)d.TotalHours} h ago";
        if (d.TotalDays < 30) return $"{(int)d.TotalDays} d ago";
        return utc.ToLocalTime().ToString("d MMM yyyy");
    }
}
