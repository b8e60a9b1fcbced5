using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>
/// The Help-someone screen's list of recently helped computers. Each card has a
/// picture of the computer's screen from the last session and a marker that says
/// whether it is online. It also has buttons to connect to the computer, wake it,
/// or remove it from the list.
/// </summary>
public sealed class RecentComputers : Border
{
    private readonly Dictionary<string, (Avalonia.Controls.Shapes.Ellipse Dot,
        TextBlock Text, Border Container)> _dots = [];
    private readonly List<(RecentEntry Entry, Button Card)> _cards = [];
    private readonly DispatcherTimer _timer;
    private readonly EngineClient _engine;
    // Pictures are kept by path, and each one's decoded form is reused while the
    // file on disk keeps the same time stamp. A refresh can then rebuild the cards
    // without reading the pictures from disk again.
    private static readonly Dictionary<string, (DateTime Stamp, Bitmap Bitmap)> Thumbs = [];
    private readonly Func<RecentEntry, Task> _connect;
    private readonly Func<RecentEntry, Task>? _wake;
    private readonly UniformGrid _grid;
    private readonly TextBlock _count;
    private readonly Dictionary<string, PresenceInfo> _presence = [];

    /// <summary>How many are shown; the rest are still there, which the text below says.</summary>
    public const int Shown = 6;

    /// <summary>How often the markers are refreshed while the screen is open.</summary>
    public static TimeSpan Every { get; set; } = TimeSpan.FromSeconds(30);
    private Task? _inflight;

    /// <summary>
    /// The age limit in seconds that is sent with each presence check, or null for no limit.
    /// </summary>
    public static double? MaxAge { get; set; }

    public RecentComputers(EngineClient engine, Func<RecentEntry, Task> connect,
        Func<RecentEntry, Task>? wake)
    {
        _engine = engine;
        _connect = connect;
        _wake = wake;

        Background = Ui.Brush("CardBg");
        BorderBrush = Ui.Brush("Line");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(16);

        var body = new StackPanel { Spacing = 12 };

        var heading = new DockPanel();
        _count = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        }.Muted();
        DockPanel.SetDock(_count, Dock.Right);
        heading.Children.Add(_count);
        heading.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                Ui.Icon("IconHistory", 18, Ui.Brush("BrandRed")),
                Ui.Text("Recent computers", 15, FontWeight.SemiBold, Ui.Brush("Heading"))
            }
        });
        body.Children.Add(heading);

        // The negative right and bottom margins cancel the 10 that each card adds on those sides,
        // so the outer cards line up with the heading.
        _grid = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, -10, -10) };
        body.Children.Add(_grid);
        // In a narrow window, two columns are too small to use, so the grid drops to one.
        _grid.SizeChanged += (_, e) =>
        {
            // For example, a grid 400 wide gets one column and one 500 wide gets two.
            var want = e.NewSize.Width < 440 ? 1 : 2;
            if (_grid.Columns != want) _grid.Columns = want;
        };

        Child = body;

        // The store may report a change from another thread, so the rebuild is posted to the UI
        // thread.
        RecentStore.Changed += () => Dispatcher.UIThread.Post(Refresh);

        // Re-checked only while shown, so this isn't polling in the background.
        _timer = new DispatcherTimer { Interval = Every };
        // The tick is skipped while the panel is hidden, so no checks are sent for a screen nobody
        // sees.
        _timer.Tick += (_, _) => { if (IsEffectivelyVisible) _ = RefreshPresence(); };
        AttachedToVisualTree += (_, _) =>
        {
            // The interval is read again on each attach, so a change to Every takes effect the
            // next time the panel is shown.
            _timer.Interval = Every;
            _timer.Start();
            // A check runs at once on attach instead of waiting a full interval for the first
            // tick.
            _ = RefreshPresence();
        };
        DetachedFromVisualTree += (_, _) => _timer.Stop();

        Refresh();
    }

    /// <summary>How many card slots are showing, for the screen to test.</summary>
    public int Count => _cards.Count;

    /// <summary>The entries behind the cards, most recent first, for the screen to test.</summary>
    public IReadOnlyList<RecentEntry> Entries => [.. _cards.Select(c => c.Entry)];

    /// <summary>The button behind a card, for the screen to test.</summary>
    public Button OpenButton(int i) => _cards[i].Card;

    /// <summary>The picture file a card points at, or null for one it doesn't have.</summary>
    public string? ShownThumb(int i) => _cards[i].Card.Tag as string;

    /// <summary>What a card's dot said about it: online, offline or unknown.</summary>
    public string State(int i) => _presence.TryGetValue(Key(_cards[i].Entry), out var p)
        ? p.State : "unknown";

    /// <summary>The tip the card's dot carries, for the screen to test.</summary>
    public string DotTip(int i) => ToolTip.GetTip(_dots[Key(_cards[i].Entry)].Container) as string ?? "";

    /// <summary>One place decides what identifies a computer, here and in the refresh below.</summary>
    private static string Key(RecentEntry e) => e.Kind + "\n" + e.Target;

    /// <summary>Rebuilds the cards, most recent first, up to <see cref="Shown"/>.</summary>
    public void Refresh()
    {
        var entries = RecentStore.Load()
            .OrderByDescending(e => e.LastUsed)
            .ToList();

        // The whole panel hides when the list is empty, rather than showing an empty grid.
        IsVisible = entries.Count > 0;
        // For example, 9 entries show "6 of 9 · all on Help someone"; with 6 or fewer the text is
        // empty.
        _count.Text = entries.Count > Shown
            ? $"{Shown} of {entries.Count} · all on Help someone" : "";

        _grid.Children.Clear();
        _cards.Clear();
        // The dots are rebuilt with the cards, but _presence is kept, so a rebuilt card shows the
        // last known state at once instead of "Checking…".
        _dots.Clear();
        foreach (var entry in entries.Take(Shown)) _grid.Children.Add(BuildCard(entry));

        // The dots first show what the last check said about each computer,
        // until a new check gives a fresh answer.
        foreach (var key in _dots.Keys) Apply(key);
    }

    private Control BuildCard(RecentEntry entry)
    {
        var path = RecentStore.ThumbPath(entry);

        var picture = new Grid { Height = 132, ClipToBounds = true };
        var bitmap = path is null ? null : LoadThumb(path);
        if (bitmap is not null)
            picture.Children.Add(new Image { Source = bitmap, Stretch = Stretch.UniformToFill });
        else
            picture.Children.Add(Placeholder(entry));

        // A small marker says whether the computer is online.
        var dot = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 9,
            Height = 9,
            VerticalAlignment = VerticalAlignment.Center
        };
        var dotText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        var tag = new Border
        {
            Background = Ui.Brush("FloatBg"),
            BorderBrush = Ui.Brush("FloatLine"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(7, 3, 9, 3),
            Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Children = { dot, dotText }
            }
        };
        picture.Children.Add(tag);
        // Two entries with the same Kind and Target share one key, and the later card takes over
        // the dot entry.
        _dots[Key(entry)] = (dot, dotText, tag);

        var info = new StackPanel { Spacing = 1, Margin = new Thickness(12, 10, 12, 0) };
        info.Children.Add(new TextBlock
        {
            Text = entry.Title,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = Ui.Brush("Heading"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        info.Children.Add(new TextBlock
        {
            Text = entry.KindText + " · " + entry.Display,
            TextTrimming = TextTrimming.CharacterEllipsis
        }.Muted());

        var inner = new StackPanel();
        inner.Children.Add(new Border
        {
            Child = picture,
            CornerRadius = new CornerRadius(9, 9, 0, 0),
            ClipToBounds = true
        });
        inner.Children.Add(info);

        var card = new Button
        {
            Content = inner,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand),
            Tag = path is not null && picture.Children[0] is Image ? path : null,
            CornerRadius = new CornerRadius(9, 9, 0, 0)
        }.Flat();
        // The returned task is not awaited here, so the click handler returns before the
        // connection finishes.
        card.Click += (_, _) => _connect(entry);
        AutomationProperties.SetName(card, "Connect to " + entry.Title);
        ToolTip.SetTip(card, "Connect to " + entry.Title + " — the person there still decides");

        // A second row of actions under the picture.
        var foot = new DockPanel { Margin = new Thickness(12, 4, 6, 8) };

        // Wake and Forget sit together on the right of the footer.
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        if (_wake is not null)
        {
            var wake = new Button { Content = "Wake" }.Flat();
            wake.Padding = new Thickness(8, 4);
            wake.FontSize = 12;
            wake.Foreground = Ui.Brush("BrandRedDark");
            wake.Click += (_, _) => _wake(entry);
            ToolTip.SetTip(wake,
                "Asleep? Wake it through another Obletia computer on its network");
            AutomationProperties.SetName(wake, "Wake " + entry.Title);
            buttons.Children.Add(wake);
        }
        // Taking one off the list removes its picture as well.
        var forget = new Button { Content = Ui.Icon("IconClose", 10) }.Flat();
        forget.Padding = new Thickness(7);
        forget.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(forget, "Remove from the list (and its picture)");
        AutomationProperties.SetName(forget, "Forget " + entry.Title);
        // Forgetting goes through the store; the cards are rebuilt when the store reports the
        // change.
        forget.Click += (_, _) => RecentStore.Forget(entry);
        buttons.Children.Add(forget);

        DockPanel.SetDock(buttons, Dock.Right);
        foot.Children.Add(buttons);
        foot.Children.Add(new TextBlock
        {
            Text = "Last connected " + RecentPanel.Ago(entry.LastUsed),
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center
        }.Muted());

        _cards.Add((entry, card));

        return new Border
        {
            Background = Ui.Brush("CardBg"),
            BorderBrush = Ui.Brush("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 10, 10),
            ClipToBounds = true,
            Child = new StackPanel
            {
                Children =
                {
                    card,
                    foot
                }
            }
        };
    }

    private static Bitmap? LoadThumb(string path)
    {
        try
        {
            var stamp = File.GetLastWriteTimeUtc(path);
            // A cached picture is reused only while the file's write time is unchanged; a newer
            // file is read and decoded again and replaces the entry.
            if (Thumbs.TryGetValue(path, out var entry) && entry.Stamp == stamp)
                return entry.Bitmap;

            // The stream is disposed when this method ends.
            using var stream = File.OpenRead(path);
            var bitmap = new Bitmap(stream);
            Thumbs[path] = (stamp, bitmap);
            return bitmap;
        }
        catch
        {
            // A truncated or missing file simply shows the placeholder this time.
            return null;
        }
    }

    private static Control Placeholder(RecentEntry entry)
    {
        var root = new Grid();
        root.Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse("#03211E"), 0),
                new GradientStop(Color.Parse("#08463F"), 1)
            }
        };
        var stack = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (Ui.Asset("mark-128.png") is { } mark)
            stack.Children.Add(new Image { Source = mark, Width = 40, Height = 40, Opacity = .95 });
        else
            stack.Children.Add(Ui.Icon("IconRemote", 34, Ui.Brush("OnDark")));
        stack.Children.Add(new TextBlock
        {
            Text = "Picture after the next session",
            FontSize = 11,
            Foreground = Ui.Brush("BrandTint"),
            Opacity = .8,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        root.Children.Add(stack);
        return root;
    }

    /// <summary>
    /// Sets one card's dot colour and text from the last presence check for that entry.
    /// Shows "Checking…" if no check has returned a result for it yet.
    /// </summary>
    private void Apply(string key)
    {
        if (!_dots.TryGetValue(key, out var parts)) return;

        var info = _presence.GetValueOrDefault(key);
        // Keys begin with the kind, so this picks out "lan" entries, which are told apart by their
        // "online" wording.
        var onNetwork = key.StartsWith("lan\n");

        // Any state other than "online" or "offline", including none yet, falls to the warning
        // colour; "Checking…" only shows while no answer has arrived for this key.
        var (dot, text, tip) = info?.State switch
        {
            "online" => ("Good", "Online",
                onNetwork
                    ? "Online: it answers on this network and its remote access is ON. "
                        + "Click to connect; the person there still decides."
                    : "Online: its remote access is ON and it's reachable through the Harborline "
                        + "relay. Click to connect; the person there still decides."),
            "offline" => ("Muted", "Offline",
                "Offline: the computer is off or asleep, has no internet, or its remote-access "
                + "switch is OFF." + (string.IsNullOrEmpty(info!.Why) ? "" : " (" + info.Why + ")")),
            _ => ("Warn",
                info is null ? "Checking…" : "Unknown",
                info is null
                    ? "Checking whether it's online…"
                    : "Can't tell right now"
                        + (string.IsNullOrEmpty(info.Why) ? "." : ": " + info.Why + ".")
                        + " You can still try to connect.")
        };

        parts.Dot.Fill = Ui.Brush(dot switch
        {
            "Good" => "StatGood",
            "Muted" => "ChromeMuted",
            _ => "StatWarn"
        });
        parts.Text.Text = text;
        parts.Text.Foreground = Ui.Brush("OnDark");
        ToolTip.SetTip(parts.Container, tip);
        AutomationProperties.SetName(parts.Container, text);
    }

    /// <summary>
    /// Asks the engine which of the computers on the cards are online.
    /// </summary>
    public async Task RefreshPresence()
    {
        // The loop re-checks after each wait because another caller may have started its own check
        // while this one waited; only when no check is running does this one go ahead.
        while (_inflight is { } running)
        {
            // Only one check runs at a time. Wait for the running check to finish,
            // then start a new one.
            try { await running; } catch { }
        }

        // With no cards there is nothing to ask about, and no check is started.
        if (_cards.Count == 0) return;
        var run = Probe();
        // Recorded before awaiting so that a caller arriving now waits on this check instead of
        // starting a second one.
        _inflight = run;
        try { await run; }
        finally { if (ReferenceEquals(_inflight, run)) _inflight = null; }
    }

    private async Task Probe()
    {
        try
        {
            // The list is copied before the await, so rebuilding the cards during the call cannot
            // change what is sent.
            var list = _cards.Select(c => new {
                c.Entry.Kind, c.Entry.Target, c.Entry.HostKey
            }).ToList();
            var answers = await _engine.CallAsync<List<PresenceInfo>>("presence",
                new { entries = list, maxAgeSeconds = MaxAge }, TimeSpan.FromSeconds(15));
            foreach (var info in answers)
                _presence[info.Kind + "\n" + info.Target] = info;
            // Dots are looked up again after the await, so a refresh that rebuilt the cards
            // meanwhile still gets its markers updated.
            foreach (var key in _dots.Keys) Apply(key);
        }
        catch (Exception)
        {
            // If the check fails, the dots keep showing what they showed before.
        }
    }
}
