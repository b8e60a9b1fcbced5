/*
 * Shows a searchable, filterable list of managed devices fetched through the engine's
 * "devices.list" call, and lets the viewer start a session on one. Refresh fetches the list, Load
 * stores it and rebuilds the group and client dropdowns, and Render filters and sorts the stored
 * devices into Shown and rebuilds the rows under one header per section. The search box and both
 * dropdowns call Render directly, so changing a filter never refetches. Only Refresh, run from the
 * button or the timer, goes back to the engine. Opening a session is handed to the callback passed
 * in, and this view only updates its status line around it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>Devices: the company's managed computers. Search, client and group filters, devices grouped under
/// section headers, an online/offline dot per row, last seen, Connect. Refreshes every 30 seconds while shown.</summary>
public sealed class DevicesView : ScrollViewer
{
    /// <summary>
    /// These sentinel entries go only at the front of each dropdown's items and are never added to
    /// _groups or _clients. Selecting one turns that filter off.
    /// </summary>
    public const string AllGroups = "All groups";
    public const string AllClients = "All clients";
    /// <summary>
    /// This is both the section label and the client-filter entry for devices without a client.
    /// ClientOf maps an empty client to it, so the filter and the headers agree.
    /// </summary>
    public const string NoClient = "No client";

    private readonly EngineClient _engine;
    /// <summary>
    /// This callback opens the session, and a null result means no session was made. Connect leaves
    /// the status text in place in that case.
    /// </summary>
    private readonly Func<ManagedDevice, Task<ViewSession?>> _connect;
    private readonly TextBox _search;
    private readonly ComboBox _group;
    private readonly ComboBox _client;
    private readonly TextBlock _company;
    private readonly TextBlock _status;
    private readonly StackPanel _rows;
    private readonly DispatcherTimer _timer;
    private List<ManagedDevice> _devices = [];
    /// <summary>
    /// These lists hold distinct non-empty names without the sentinel. A non-empty _clients
    /// switches on the client filter, the client sort and the client-prefixed section names.
    /// </summary>
    private List<string> _groups = [];
    private List<string> _clients = [];
    /// <summary>
    /// This is set for the length of one Refresh, so a timer tick or button press that arrives
    /// meanwhile returns at once instead of starting a second fetch.
    /// </summary>
    private bool _busy;

    /// <summary>The "Add a computer for unattended access" card.</summary>
    public Border HelpCard { get; private set; }

    public TextBox Search => _search;
    public ComboBox GroupFilter => _group;
    public ComboBox ClientFilter => _client;
    public IReadOnlyList<string> Clients => _clients;
    /// <summary>
    /// Holds the header texts written by the last Render, in display order. It is replaced with a
    /// new list on every Render.
    /// </summary>
    public List<string> Headers { get; private set; } = [];
    public IReadOnlyList<ManagedDevice> Devices => _devices;
    public IReadOnlyList<string> Groups => _groups;
    public string StatusText => _status.Text ?? "";
    public string Company => _company.Text ?? "";
    /// <summary>The devices the filters currently let through, in the order they are shown.</summary>
    public List<ManagedDevice> Shown { get; private set; } = [];

    public DevicesView(EngineClient engine, Func<ManagedDevice, Task<ViewSession?>> connect)
    {
        _engine = engine;
        _connect = connect;
        Background = Ui.Brush("PageBg");
        var wrap = new StackPanel { MaxWidth = 920, Margin = new Thickness(0, 22, 0, 10), HorizontalAlignment = HorizontalAlignment.Stretch };
        wrap.Children.Add(Ui.Title("Devices"));

        // Column 0 stretches to hold the company line. The six Auto columns after it take the
        // search box, client label, client box, group label, group box and refresh button, in that
        // order, counted by col.
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto,Auto,Auto"), Margin = new Thickness(0, 12, 0, 6) };
        _company = Ui.Text("", 12.5, foreground: Ui.Brush("Muted"), valign: VerticalAlignment.Center);
        Grid.SetColumn(_company, 0);
        top.Children.Add(_company);

        int col = 1;
        _search = new TextBox { Width = 240, Watermark = "Search hostname, user, ID or client" };
        _search.TextChanged += (_, _) => Render();
        AutomationProperties.SetName(_search, "Search devices");
        Grid.SetColumn(_search, col++);
        top.Children.Add(_search);

        var clientLbl = Ui.Text("Client:", 12.5, foreground: Ui.Brush("Muted"), valign: VerticalAlignment.Center);
        clientLbl.Margin = new Thickness(14, 0, 6, 0);
        Grid.SetColumn(clientLbl, col++);
        top.Children.Add(clientLbl);
        _client = new ComboBox { Width = 180 };
        _client.SelectionChanged += (_, _) => Render();
        AutomationProperties.SetName(_client, "Client");
        // Hidden until the licence lists clients; a flat list never has one.
        _client.IsVisible = false;
        Grid.SetColumn(_client, col++);
        top.Children.Add(_client);

        var groupLbl = Ui.Text("Group:", 12.5, foreground: Ui.Brush("Muted"), valign: VerticalAlignment.Center);
        groupLbl.Margin = new Thickness(14, 0, 6, 0);
        Grid.SetColumn(groupLbl, col++);
        top.Children.Add(groupLbl);
        _group = new ComboBox { Width = 180 };
        _group.SelectionChanged += (_, _) => Render();
        AutomationProperties.SetName(_group, "Group");
        Grid.SetColumn(_group, col++);
        top.Children.Add(_group);
        // The returned task is not awaited. Refresh reports EngineException failures through the
        // status line itself.
        var refresh = Ui.IconBtn("IconRefresh", "Refresh", onClick: () => Refresh());
        AutomationProperties.SetName(refresh, "Refresh the device list");
        Grid.SetColumn(refresh, col);
        top.Children.Add(refresh);
        wrap.Children.Add(top);

        _status = Ui.Text("", 12.5, foreground: Ui.Brush("Muted"));
        wrap.Children.Add(_status);

        _rows = new StackPanel { Spacing = 0, Margin = new Thickness(0, 4, 0, 12) };
        wrap.Children.Add(_rows);
        wrap.Children.Add(HelpCard = AddComputerHelp());
        Content = new Border { Padding = new Thickness(28, 0), Child = wrap };

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // IsEffectivelyVisible is also false when a parent hides the view, so a view that stays in
        // the tree but isn't shown doesn't poll.
        _timer.Tick += (_, _) => { if (IsEffectivelyVisible) Refresh(); };
        // Starting and stopping on attach and detach keeps the timer running only while the view
        // is in the visual tree.
        AttachedToVisualTree += (_, _) => _timer.Start();
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    public async Task Refresh()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // Waits up to 40 seconds for the engine. On success, Load stores the list and renders
            // it, and the status line is cleared.
            Load(await _engine.CallAsync<DeviceList>("devices.list", null, TimeSpan.FromSeconds(40)));
            _status.Text = "";
        }
        catch (EngineException ee)
        {
            // Known codes get a readable sentence, and any other engine error shows its own
            // message. Devices from the last good load stay in _devices.
            _status.Text = ee.Code switch
            {
                "signed_out" => "Sign in to your Obletia account to see your company's devices.",
                "no_licence_server" => "No licence server is configured, so there's no device list.",
                _ => ee.Message
            };
        }
        finally { _busy = false; }
        // Runs after both success and failure, so the rows match the current filters even when the
        // fetch failed.
        Render();
    }

    public void Load(DeviceList l)
    {
        // Missing lists in the reply count as empty, so a reply without Devices renders the
        // empty-state text.
        _devices = l.Devices ?? [];
        _company.Text = string.IsNullOrEmpty(l.Company) ? "" : "Managed computers of " + l.Company;
        // The licence's own list plus anything a device reports that it doesn't yet.
        SetGroups(l.Groups ?? []);
        SetClients((l.Clients ?? []).Select(c => c.Name).ToList());
        Render();
    }

    // Keep the selection across refreshes; add a group a device turned up under.
    private void SetGroups(List<string> groups)
    {
        // Merges the licence's groups with the groups devices report, drops empty names and
        // duplicates, then sorts. For example, licence [Office] plus devices in Lab and Office
        // gives [Lab, Office].
        var all = groups.Concat(_devices.Select(d => d.Group)).Where(g => !string.IsNullOrEmpty(g)).Distinct().OrderBy(g => g).ToList();
        // Refreshed every half minute, so rebuilding the dropdowns on every tick would flash the page and close an
        // open list mid-click. Only touch them when the lists actually changed.
        if (all.SequenceEqual(_groups) && _group.ItemCount > 0) return;
        // The ItemCount check in the early return forces the first fill. On a first load with no
        // groups, both all and _groups are empty, yet the dropdown still needs its All groups
        // entry.
        var keep = _group.SelectedItem as string;
        _groups = all;
        _group.ItemsSource = new[] { AllGroups }.Concat(all).ToList();
        // A selection that still exists is kept. If its group vanished, the selection falls back
        // to All groups, which turns that filter off.
        _group.SelectedItem = keep is not null && all.Contains(keep) ? keep : AllGroups;
    }

    private void SetClients(List<string> clients)
    {
        // Case-insensitive order.
        var all = clients.Concat(_devices.Select(d => d.Client)).Where(c => !string.IsNullOrEmpty(c))
            .Distinct().OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
        // No client is appended after sorting, so it stays last. It is added only when at least
        // one named client exists and some device lacks one. With no named clients the list stays
        // empty and the box stays hidden.
        bool unassigned = all.Count > 0 && _devices.Any(d => string.IsNullOrEmpty(d.Client));
        if (unassigned) all.Add(NoClient);
        // Hidden when there are no clients at all.
        _client.IsVisible = all.Count > 0;
        // Refreshed every half minute, so rebuilding on every tick would flash the page and close an open list.
        if (all.SequenceEqual(_clients) && _client.ItemCount > 0) return;
        // Visibility is set before the early return, so it still follows the list even when the
        // items are left alone.
        var keep = _client.SelectedItem as string;
        _clients = all;
        _client.ItemsSource = new[] { AllClients }.Concat(all).ToList();
        // Uses the same keep-or-reset rule as the group box, with All clients as the fallback.
        _client.SelectedItem = keep is not null && all.Contains(keep) ? keep : AllClients;
    }

    /// <summary>A device's client, or the placeholder its section is filed under.</summary>
    private static string ClientOf(ManagedDevice d) => !string.IsNullOrEmpty(d.Client) ? d.Client : NoClient;

    /// <summary>The section a device is filed under: its client and group when there are clients, else just its group.</summary>
    private string Section(ManagedDevice d) =>
        _clients.Count > 0 ? ClientOf(d) + " › " + d.Group : d.Group;

    // Just the digits a viewer typed, so "178 620 653" still finds the device whose ID is 9 digits.
    private static string Digits(string s) => new(s.Where(char.IsDigit).ToArray());

    /// <summary>
    /// A device must pass the group filter, the client filter and the search, checked in that
    /// order.
    /// </summary>
    private bool Matches(ManagedDevice d)
    {
        if (_group.SelectedItem is string g && g != AllGroups && d.Group != g) return false;
        // The client filter only applies once the licence has clients at all.
        if (_clients.Count > 0 && _client.SelectedItem is string c && c != AllClients && ClientOf(d) != c) return false;
        // If the trimmed search text is null or empty, every device passes the search step.
        var q = _search.Text?.Trim();
        if (string.IsNullOrEmpty(q)) return true;
        // The Obletia ID is how a viewer reads a computer out over the phone, so the search finds by it as well as
        // by name. Matching only once three digits are typed keeps a stray digit from matching every ID.
        var digits = Digits(q);
        // Text fields match case-insensitively on substrings. The ID check uses only the digits of
        // the query, so "62 0" becomes "620" and matches any ID containing it, while "a1" has a
        // single digit and can only match by text.
        return d.Hostname.Contains(q, StringComparison.OrdinalIgnoreCase) ||
               d.LastUser.Contains(q, StringComparison.OrdinalIgnoreCase) ||
               d.Group.Contains(q, StringComparison.OrdinalIgnoreCase) ||
               d.Client.Contains(q, StringComparison.OrdinalIgnoreCase) ||
               (digits.Length >= 3 && d.DorbenorId.Contains(digits));
    }

    private void Render()
    {
        // By client and group, online first within each, then by name. Sorted on every refresh so a machine coming online moves up.
        Shown = _devices.Where(Matches)
            .OrderBy(d => _clients.Count > 0 && string.IsNullOrEmpty(d.Client))  // devices without a client last
            .ThenBy(d => d.Client, StringComparer.OrdinalIgnoreCase).ThenBy(d => d.Group)
            .ThenByDescending(d => d.Online).ThenBy(d => d.Hostname, StringComparer.OrdinalIgnoreCase).ToList();
        // The ordering above keeps devices of the same client and group together. The loop below
        // starts a new header whenever Section differs from the previous device's.
        _rows.Children.Clear();
        Headers = [];
        // An empty fetch and an over-tight filter get different messages. Both return before any
        // header is made, which leaves Headers empty.
        if (_devices.Count == 0)
        {
            _rows.Children.Add(new TextBlock { Text = "No managed devices yet. See \"Add a computer for unattended access\" below.", Classes = { "muted" } });
            return;
        }
        if (Shown.Count == 0)
        {
            _rows.Children.Add(new TextBlock { Text = "No device matches.", Classes = { "muted" } });
            return;
        }
        string? section = null;
        foreach (var d in Shown)
        {
            if (Section(d) != section)
            {
                section = Section(d);
                // Counts come from Shown, so a header reports only devices that pass the filters.
                // For example, five filtered devices in that section with two online give "North ›
                // Office  ·  2 of 5 online".
                int online = Shown.Count(x => Section(x) == section && x.Online);
                int count = Shown.Count(x => Section(x) == section);
                string header = $"{section}  ·  {online} of {count} online";
                Headers.Add(header);
                // Only the first child gets no top gap, so every later header sits 12 below the
                // rows above it.
                _rows.Children.Add(new TextBlock
                {
                    Text = header,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Ui.Brush("Heading"),
                    Margin = new Thickness(0, _rows.Children.Count == 0 ? 0 : 12, 0, 2)
                });
            }
            _rows.Children.Add(Row(d));
        }
    }

    private Control Row(ManagedDevice d)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 3) };
        // The dot uses the Good brush when the device is online and Muted otherwise, with a
        // tooltip saying which.
        var dot = new Ellipse { Width = 10, Height = 10, Fill = Ui.Brush(d.Online ? "Good" : "Muted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 12, 0) };
        ToolTip.SetTip(dot, d.Online ? "Online" : "Offline");
        g.Children.Add(dot);
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(Ui.Text(string.IsNullOrEmpty(d.Hostname) ? "(no name)" : d.Hostname, 13.5, FontWeight.SemiBold));
        var bits = new List<string>();
        // The ID is shown only when it has exactly 9 characters, formatted by TechView.Group3. The
        // parts join with " · " in this order: ID, OS, presence, last user.
        if (d.DorbenorId.Length == 9) bits.Add("Dorbenor ID " + TechView.Group3(d.DorbenorId));
        if (!string.IsNullOrEmpty(d.Os)) bits.Add(OsName(d.Os));
        // Offline devices show Ago's relative time in place of "online".
        bits.Add(d.Online ? "online" : "last seen " + Ago(d.LastSeen));
        if (!string.IsNullOrEmpty(d.LastUser)) bits.Add("last: " + d.LastUser);
        info.Children.Add(new TextBlock { Text = string.Join(" · ", bits), Classes = { "muted" } });
        Grid.SetColumn(info, 1);
        g.Children.Add(info);
        // Each button's closure captures its own device, so a click always targets the device of
        // the row it sits in.
        var connect = Ui.Btn("Connect", "primary", () => Connect(d));
        connect.Margin = new Thickness(8, 0, 0, 0);
        AutomationProperties.SetName(connect, "Connect to " + d.Hostname);
        Grid.SetColumn(connect, 2);
        g.Children.Add(connect);
        return g;
    }

    public async Task<ViewSession?> Connect(ManagedDevice d)
    {
        // The status line shows progress while the callback runs. It is cleared only when a
        // session comes back, and SetStatus lets the caller replace it otherwise.
        _status.Text = "Connecting to " + d.Hostname + "…";
        var session = await _connect(d);
        if (session is not null) _status.Text = "";
        return session;
    }

    public void SetStatus(string text) => _status.Text = text;

    /// <summary>
    /// Builds a fixed card of headings, wrapped muted paragraphs, a block of deploy commands and
    /// two buttons that open console pages through UnattendedSetup.OpenUrl.
    /// </summary>
    private Border AddComputerHelp()
    {
        // Plain paragraphs rather than a numbered list that can't say anything in between.
        TextBlock Line(string s) => new() { Text = s, TextWrapping = TextWrapping.Wrap, Classes = { "muted" } };
        var inner = new StackPanel { Spacing = 8 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(Ui.Icon("IconKey", 18, Ui.Brush("BrandRed")));
        head.Children.Add(Ui.Text("Add a computer for unattended access", 15, FontWeight.SemiBold, Ui.Brush("Heading")));
        inner.Children.Add(head);
        inner.Children.Add(Line("Unattended computers show here and you connect without anyone accepting, even at the sign-in screen."));

        inner.Children.Add(Ui.Text("1. Get an enrol code (RMTE-…)", 13, FontWeight.SemiBold));
        inner.Children.Add(Line("Your company admins make it in the company console (Enrol codes: pick the client and site, how long it works, one computer or many), or Bluegate Services makes one for you. A code works until it expires (72 hours unless chosen otherwise)."));

        inner.Children.Add(Ui.Text("2. On the computer", 13, FontWeight.SemiBold));
        inner.Children.Add(Line("Open Obletia there, go to ⚙ Settings › Unattended access, paste the code and click Set up. An administrator of that computer approves it with their name and password (Mac) or the Windows \"Yes\" prompt."));

        inner.Children.Add(Ui.Text("Many computers at once", 13, FontWeight.SemiBold));
        // Made selectable so the command lines can be copied.
        inner.Children.Add(new SelectableTextBlock
        {
            Text = "Windows:  Obletia-Setup.exe /S /ENROL=RMTE-…\nMac (MDM):  deploy /Library/Application Support/Obletia/managed.json with {\"enrolToken\":\"RMTE-…\"}, then install the Obletia package",
            TextWrapping = TextWrapping.Wrap, FontSize = 12.5
        });

        inner.Children.Add(Ui.Text("3. Approve it", 13, FontWeight.SemiBold));
        inner.Children.Add(Line("The computer waits for approval in the company console's Devices (unless the code was made to auto-approve), then shows up here under its client."));

        var consoleBtn = Ui.IconBtn("IconNetwork", "Open the company console", "primary", onClick: () =>
            UnattendedSetup.OpenUrl(this, "https://api.dorbenor.example/company/devices"));
        var adminBtn = Ui.Btn("Obletia console (Bluegate Services)", onClick: () =>
            UnattendedSetup.OpenUrl(this, "https://api.dorbenor.example/admin/dorbenor"));
        AutomationProperties.SetName(consoleBtn, "Open the company console");
        AutomationProperties.SetName(adminBtn, "Open the Obletia console");
        inner.Children.Add(new WrapPanel { Children = { consoleBtn, adminBtn }, ItemSpacing = 8, LineSpacing = 8 });
        return Ui.Card(inner);
    }

    /// <summary>
    /// Maps the platform strings the engine reports to display names. Any other value is shown as
    /// received.
    /// </summary>
    private static string OsName(string os) => os switch
    {
        "windows" => "Windows",
        "darwin" => "Mac",
        "linux" => "Linux",
        _ => os
    };

    /// <summary>
    /// Turns Unix seconds into a relative phrase, truncating each unit. For example, 90 minutes ago
    /// has TotalHours 1.5 and gives "1 h ago", and 29.9 days gives "29 d ago". At 30 days or more
    /// it prints the local date as d MMM yyyy. A time in the future gives a negative span and reads
    /// "just now".
    /// </summary>
    public static string Ago(long unix)
    {
        // Zero or a negative value is taken to mean the device never reported, so no date
        // arithmetic is done.
        if (unix <= 0) return "never";
        var span = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(unix);
        if (span.TotalMinutes < 1) return "just now";
        if (span.TotalHours < 1) return $"{(int)span.TotalMinutes} min ago";
        if (span.TotalDays < 1) return $"{(int)span.TotalHours} h ago";
        if (span.TotalDays < 30) return $"{(int)span.TotalDays} d ago";
        return DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString("d MMM yyyy");
    }
}
