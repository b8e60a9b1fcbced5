/*
 * Builds a modal settings screen in Avalonia: a scrim-backed grid holding a card, with a column of
 * section buttons on the left and a close button over a scrolling page on the right. A section
 * button calls Show, which normalizes the name, runs and clears the pending cleanup actions,
 * restyles the buttons and builds a fresh page from the matching section method. Pages are put
 * together from the static Page, Group, KeyValue, Muted and Choice helpers. Preference controls
 * write to AppPrefs.Current and save on each change, while engine-backed values come from
 * EngineClient.CallAsync and fill their controls after the page is already shown. Sections that
 * subscribe to technician-view events or start a permissions watcher push an undo action onto the
 * cleanup list, which runs on the next Show and when the view leaves the visual tree. The view
 * never closes itself; it raises CloseRequested from the close button, a press on the scrim,
 * Escape, or Goto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Obletia.Core;

namespace Obletia.App.Views;

public sealed class SettingsView : Grid
{
    /// <summary>
    /// Index-aligned with SectionIcons: the constructor pairs entry i of both arrays, so adding or
    /// reordering a section must change both. Show checks membership against this array and then
    /// matches these exact strings in its switch.
    /// </summary>
    public static readonly string[] SectionNames =
    [
        "Account", "This computer", "Unattended access", "Permissions", "Connections",
        "Video and input", "Recordings", "Business", "Updates", "Network check", "About"
    ];
    /// <summary>
    /// Read with the same index as SectionNames; if this array were shorter, the constructor loop
    /// would throw IndexOutOfRangeException.
    /// </summary>
    static readonly string[] SectionIcons =
    [
        "IconAccount", "IconLock", "IconKey", "IconBadge", "IconRemote",
        "IconPanelRight", "IconFile", "IconBadge", "IconRestart", "IconNetwork", "IconInfo"
    ];

    readonly EngineClient _engine;
    readonly PrivacyView _privacy;
    readonly TechView _tech;
    readonly ContentControl _content;
    readonly ScrollViewer _scroll;
    readonly List<Button> _navButtons = [];
    /// <summary>
    /// Undo actions registered by the page now shown: event unsubscriptions and the macOS
    /// permissions watcher's Stop. Cleanup runs and empties the list, so each action runs once.
    /// </summary>
    readonly List<Action> _cleanup = [];
    readonly Border _card;
    /// <summary>
    /// The section after Show's fallbacks, so it can differ from the name passed in. It reads
    /// "Account" until Show is first called, because the constructor builds no page.
    /// </summary>
    public string Current { get; private set; } = "Account";
    /// <summary>
    /// Replaced with new instances each time ComputerSection runs, and RefreshAllowList writes into
    /// whichever instances are current. A refresh started from another page therefore fills
    /// controls that are not on screen.
    /// </summary>
    StackPanel _allowRows = new();
    TextBlock _allowStatus = new();
    /// <summary>
    /// Sorted by Name, with each entry's Key copied from the engine's dictionary key. Set to empty
    /// when the engine call fails.
    /// </summary>
    public IReadOnlyList<AllowEntry> AllowList { get; private set; } = [];
    /// <summary>
    /// Assigned only when the Account page is built; until then it holds null despite the
    /// non-nullable type.
    /// </summary>
    public AccountPanel AccountPanel { get; private set; } = null!;
    public Control CurrentContent => (Control)_content.Content!;
    public Border Card => _card;
    public event Action? CloseRequested;

    /// <summary>
    /// The settings card on a scrim: the section list on the left, the close button and the
    /// scrolling page on the right. Without the technician view (QuickSupport) tech is null.
    /// </summary>
    public SettingsView(EngineClient engine, PrivacyView? privacy, TechView? tech)
    {
        _engine = engine;
        // privacy and tech may be null. Code that reads _privacy uses null-conditional access with
        // an empty HostStatus fallback, and Show keeps the tech-only pages from being built when
        // _tech is null.
        _privacy = privacy;
        _tech = tech;
        Background = Ui.Brush("Scrim");
        // Focusable so the Escape handler receives key presses; Show calls Focus() after building
        // each page.
        Focusable = true;

        var nav = new StackPanel { Spacing = 2, Width = 210, Margin = new(0, 0, 16, 0) };
        nav.Children.Add(Ui.Text("Settings", 18, FontWeight.SemiBold, Ui.Brush("Heading")));
        for (int i = 0; i < SectionNames.Length; i++)
        {
            var name = SectionNames[i];
            // Copying into name matters because the for loop's i is a single shared variable. A
            // lambda capturing i would see its final value, 11, and call Show with an index past
            // the array.
            var b = Ui.Btn("", "", () => Show(name));
            b.Content = Ui.IconText(SectionIcons[i], name, 15);
            // Show compares this Tag to the chosen section to decide which button gets the
            // highlighted styling.
            b.Tag = name;
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetName(b, name);
            _navButtons.Add(b);
            nav.Children.Add(b);
        }

        var close = new Button { Content = Ui.Icon("IconClose", 14), Classes = { "flat" }, HorizontalAlignment = HorizontalAlignment.Right };
        AutomationProperties.SetName(close, "Close settings");
        close.Click += OnCloseClick;
        _content = new ContentControl();
        // With horizontal scrolling disabled, pages are measured to the available width, so
        // wrapped text wraps instead of growing sideways.
        _scroll = new ScrollViewer { Content = _content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        var right = new DockPanel();
        // The close button docks to the top. The scroll viewer, added last, fills the remaining
        // space because DockPanel's last child fills by default.
        DockPanel.SetDock(close, Dock.Top);
        right.Children.Add(close);
        right.Children.Add(_scroll);
        // The Auto column fits the 210-wide navigation plus its 16 right margin; the right side
        // takes everything left.
        var body = new Grid { ColumnDefinitions = new("Auto,*") };
        body.Children.Add(nav);
        Grid.SetColumn(right, 1);
        body.Children.Add(right);
        _card = new Border { Classes = { "card", "modal" }, MaxWidth = 920, MaxHeight = 680, Margin = new(24), Child = body };
        Children.Add(_card);

        AutomationProperties.SetName(this, "Settings");
        // PointerPressed bubbles up from the card's children too, so the handler checks the source
        // before closing.
        PointerPressed += OnBackdropPressed;
        KeyDown += OnKeyDown;
        // Running the cleanup on detach stops the technician-view subscriptions and the
        // permissions watcher from outliving this view.
        DetachedFromVisualTree += OnDetached;
    }

    /// <summary>
    /// Runs the actions in the order they were registered, then empties the list so a second call
    /// does nothing.
    /// </summary>
    void Cleanup()
    {
        foreach (var a in _cleanup) a();
        _cleanup.Clear();
    }

    void OnCloseClick(object? sender, RoutedEventArgs e) => CloseRequested?.Invoke();

    void OnBackdropPressed(object? sender, PointerPressedEventArgs e)
    {
        // The source equals this only when the press lands on the scrim itself. Presses anywhere
        // inside the card have a deeper source and do not close the view.
        if (e.Source == this) CloseRequested?.Invoke();
    }

    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marked handled before raising the event, so ancestors do not also react to the same
            // Escape.
            e.Handled = true;
            CloseRequested?.Invoke();
        }
    }

    void OnDetached(object? sender, VisualTreeAttachmentEventArgs e) => Cleanup();

    public void Show(string section)
    {
        // Unknown names fall back to Account. For example, Show("Foo") becomes "Account", and with
        // no technician view the next check turns that into "This computer".
        if (Array.IndexOf(SectionNames, section) < 0) section = "Account";
        // Without the technician view, its sections fall back to This computer.
        if (_tech == null && section is "Account" or "Recordings" or "Business")
            section = "This computer";
        Current = section;
        // The previous page's subscriptions and watcher must stop before the next page registers
        // its own; otherwise the old page's handlers would keep firing.
        Cleanup();
        foreach (var b in _navButtons)
        {
            // Exactly one button matches, because section is now guaranteed to be an entry of
            // SectionNames.
            var on = (string?)b.Tag == section;
            b.Background = on ? Ui.Brush("BrandTint") : Brushes.Transparent;
            b.Foreground = Ui.Brush(on ? "BrandRedDark" : "Ink");
            b.FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal;
        }
        // The default arm is reached only for "About", since every other valid name has its own
        // arm.
        _content.Content = section switch
        {
            "Account" => AccountSection(),
            "This computer" => ComputerSection(),
            "Unattended access" => UnattendedSection(),
            "Permissions" => PermissionsSection(),
            "Connections" => ConnectionsSection(),
            "Video and input" => VideoSection(),
            "Recordings" => RecordingsSection(),
            "Business" => BusinessSection(),
            "Updates" => UpdatesSection(),
            "Network check" => NetworkSection(),
            _ => AboutSection(),
        };
        // A new page starts at the top rather than at the previous page's scroll position, and
        // focus returns to the view so Escape keeps working.
        _scroll.Offset = default;
        Focus();
    }

    // ---- pages -----------------------------------------------------------------

    static StackPanel Page(string title, string? intro = null)
    {
        // Pages stay at most 640 wide and left-aligned. The intro's -8 top margin pulls it closer
        // to the title than the panel's spacing of 14.
        var p = new StackPanel { Spacing = 14, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        p.Children.Add(Ui.Text(title, 20, FontWeight.Bold, Ui.Brush("Heading")));
        if (intro != null)
            p.Children.Add(new TextBlock { Text = intro, Classes = { "muted" }, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new(0, -8, 0, 0) });
        return p;
    }

    /// <summary>
    /// Wraps an optional heading and the given controls, in order, into a Ui.Card. Callers can pass
    /// a spread list because items is a params array.
    /// </summary>
    static Border Group(string? heading, params Control[] items)
    {
        var col = new StackPanel { Spacing = 8 };
        if (heading != null) col.Children.Add(Ui.Text(heading, 14.5, FontWeight.SemiBold, Ui.Brush("Heading")));
        foreach (var c in items) col.Children.Add(c);
        return Ui.Card(col);
    }

    static TextBlock Muted(string text) => new() { Text = text, Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };

    // A "label: value" row for the info groups.
    static Control KeyValue(string k, string v)
    {
        // The label column is fixed at 150, so the values on every row of a group line up.
        var g = new Grid { ColumnDefinitions = new("150,*") };
        g.Children.Add(new TextBlock { Text = k, Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Top });
        // Selectable so values such as the ID can be copied. FillEngine finds this block as the
        // grid's child at index 1, so the child order here must stay label first, value second.
        var val = new SelectableTextBlock { Text = v, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(val, 1);
        g.Children.Add(val);
        return g;
    }

    static RadioButton Choice(string group, string title, string? hint, bool on, Action pick)
    {
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold });
        if (hint != null) body.Children.Add(Muted(hint));
        // IsChecked is set in the initializer before the handler below is attached, so building
        // the page does not call pick.
        var r = new RadioButton { GroupName = group, Content = body, IsChecked = on, Margin = new(0, 2) };
        AutomationProperties.SetName(r, title);
        // pick runs only when this radio becomes checked. The matching uncheck of the previously
        // selected radio in the same GroupName calls nothing.
        r.IsCheckedChanged += (_, _) => { if (r.IsChecked == true) pick(); };
        return r;
    }

    /// <summary>
    /// Closes the settings first, then runs show, so the target view appears with the overlay
    /// already dismissed.
    /// </summary>
    void Goto(Action show) { CloseRequested?.Invoke(); show(); }

    // ---- sections --------------------------------------------------------------

    Control AccountSection()
    {
        var panel = Page("Account",
            "Your Harbourline technician account. Signed in, every connection is unlimited and customers see your verified name and company. Not signed in, connections are free sessions shown as not verified, with 15 free minutes a day. For more, get a pass (one job, no contract) or a plan with your own name, logo and Verified badge.");
        // Show builds this page only when a technician view exists. Status changes made in the
        // panel are handed to that view through the callback.
        AccountPanel = new AccountPanel(_engine, st => _tech.ApplyAccountStatus(st), false);
        panel.Children.Add(AccountPanel);
        // The panel mirrors the technician view's account and follows its changes.
        AccountPanel.Apply(_tech.Account);
        // A named local function so the exact same delegate can be removed by the cleanup action;
        // an inline lambda could not be unsubscribed.
        void onAccountChanged(AccountStatus st) => AccountPanel.Apply(st);
        _tech.AccountChanged += onAccountChanged;
        _cleanup.Add(() => _tech.AccountChanged -= onAccountChanged);
        panel.Children.Add(Group("Two-step sign-in",
            Muted("When your account uses two-step sign-in, Obletia asks for the 6-digit code from your authenticator app after your password. Your company administrator sets it up for your account.")));
        return panel;
    }

    Control ComputerSection()
    {
        var panel = Page("This computer");
        // New containers for each build of this page; RefreshAllowList fills them after the engine
        // replies.
        _allowRows = new StackPanel { Spacing = 6 };
        _allowStatus = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
        // Without a privacy view every field shows its default, so the rows read as off, not
        // managed and not in Business mode.
        var d = _privacy?.Status ?? new HostStatus();
        // The Remote access row reads ON when incoming is allowed, OFF when there is no HostOff
        // message, and otherwise says it can't be switched here, with the message in the warning
        // line below. The ID is passed through TechView.Group3 only when it is exactly 9
        // characters long.
        panel.Children.Add(Group("Remote access and your privacy",
            Muted(d.Unattended?.Enabled == true
                ? "Access with a password is set up (Unattended access), so remote access keeps the position you leave it in, also after a restart. While it's off, nobody can connect — not even with the password."
                : "Remote access is OFF every time Obletia starts (unless you set up access with a password in Unattended access). While it's off, nobody can connect to this computer — a request can't even reach it."),
            Muted("Turn it on from Home only when you want help. You see who is asking and decide; turning it off ends any session at once."),
            KeyValue("Remote access", d.AllowIncoming ? "ON" : string.IsNullOrEmpty(d.HostOff) ? "OFF" : "Can't be switched from this window"),
            new TextBlock { Text = d.HostOff ?? "", IsVisible = !string.IsNullOrEmpty(d.HostOff), TextWrapping = TextWrapping.Wrap, Foreground = Ui.Brush("Warn") },
            KeyValue("Dorbenor ID", d.DorbenorId is { Length: 9 } id ? TechView.Group3(id) : d.AllowIncoming ? "Getting it…" : "Shown when remote access is on"),
            KeyValue("Managed", d.Managed ?? "No — only the person at this computer turns remote access on"),
            KeyValue("Business", d.Business?.Line ?? "Not in Business mode")));
        panel.Children.Add(Group("Always allowed on this computer",
            Muted("People you ticked \"Always allow\" for. They still need remote access to be ON, but they don't need you to accept each time."),
            _allowRows, _allowStatus));
        // Started without awaiting, so the page is returned at once and the rows appear when the
        // engine replies.
        _ = RefreshAllowList();
        return panel;
    }

    /// <summary>
    /// Reloads the allow list from the engine and rebuilds the rows for it. Only EngineException is
    /// caught, and the status line shows either its message or a hint when nobody is listed.
    /// </summary>
    public async Task RefreshAllowList()
    {
        try
        {
            var list = await _engine.CallAsync<Dictionary<string, AllowEntry>>("host.allowlist") ?? [];
            // Mutates each entry by copying the dictionary key into its Key, which the Remove
            // button later passes to Forget.
            AllowList = list.Select(kv => { kv.Value.Key = kv.Key; return kv.Value; }).OrderBy(e => e.Name).ToList();
            _allowStatus.Text = AllowList.Count == 0 ? "Nobody is always allowed. Tick \"Always allow …\" on a request to add someone." : "";
        }
        catch (EngineException ex)
        {
            AllowList = [];
            _allowStatus.Text = ex.Message;
        }
        // Hidden when empty, so a successful load with entries takes no space.
        _allowStatus.IsVisible = !string.IsNullOrEmpty(_allowStatus.Text);
        // Rows are rebuilt from scratch on each refresh rather than diffed.
        _allowRows.Children.Clear();
        foreach (var e in AllowList)
        {
            var row = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(0, 2) };
            var who = new StackPanel();
            who.Children.Add(Ui.Text(e.Name, 13.5, FontWeight.SemiBold));
            // "see the screen" is always listed. For example, Control and Files set with Clipboard
            // clear gives "May see the screen, control, files".
            var may = new List<string> { "see the screen" };
            if (e.Perms.Control) may.Add("control");
            if (e.Perms.Files) may.Add("files");
            if (e.Perms.Clipboard) may.Add("clipboard");
            // Added is in Unix seconds and shown in local time. A value of 0 or less leaves the
            // date suffix off.
            var added = e.Added > 0 ? " · added " + DateTimeOffset.FromUnixTimeSeconds(e.Added).ToLocalTime().ToString("d MMM yyyy") : "";
            who.Children.Add(Muted("May " + string.Join(", ", may) + added));
            row.Children.Add(who);
            // The foreach variable is fresh on each iteration, so each button forgets its own
            // entry's key.
            var forget = Ui.Btn("Remove", "", () => _ = Forget(e.Key));
            forget.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetName(forget, "Remove " + e.Name);
            ToolTip.SetTip(forget, e.Name + " will have to be accepted again next time");
            Grid.SetColumn(forget, 1);
            row.Children.Add(forget);
            _allowRows.Children.Add(row);
        }
        // Hidden when no entries exist, for example after an error, so only the status line shows.
        _allowRows.IsVisible = _allowRows.Children.Count > 0;
    }

    public async Task Forget(string key)
    {
        // Whether forgetting succeeds or fails, the list is reloaded so the rows match the engine;
        // a failure's message is shown after the reload, which would otherwise overwrite it.
        try { await _engine.CallAsync("host.forget", new { key }); }
        catch (EngineException ex)
        {
            await RefreshAllowList();
            _allowStatus.Text = ex.Message;
            _allowStatus.IsVisible = true;
            return;
        }
        await RefreshAllowList();
    }

    /// <summary>
    /// Assigned only when the Unattended access page is built.
    /// </summary>
    public UnattendedPanel UnattendedPanel { get; private set; } = null!;

    Control UnattendedSection()
    {
        var panel = Page("Unattended access",
            "How a technician can reach this computer when nobody is here to accept. Remote access is OFF every time Obletia starts; only a company-managed computer, or one with access with a password, keeps it on.");
        // The panel receives a loader that refreshes this view's allow list and returns it, plus a
        // callback that switches this view to This computer.
        UnattendedPanel = new UnattendedPanel(_engine,
            async () => { await RefreshAllowList(); return AllowList; },
            () => Show("This computer"));
        panel.Children.Add(UnattendedPanel);
        UnattendedPanel.Refresh();
        return panel;
    }

    Control ConnectionsSection()
    {
        var panel = Page("Connections", "How your sessions reach the other computer. Every path is end-to-end encrypted with the computer's key pinned.");
        // Each choice writes ConnectMode and saves at once. An empty string means direct first, so
        // that choice is checked when nothing has been chosen.
        var a = AppPrefs.Current;
        panel.Children.Add(Group("Preferred path",
            Choice("path", "Direct first (recommended)", "Straight to the other computer when the networks allow it, through the relay when they don't.", a.ConnectMode == "", () => { a.ConnectMode = ""; a.Save(); }),
            Choice("path", "Always through the relay", "Never connect directly, even on the same network.", a.ConnectMode == "relay", () => { a.ConnectMode = "relay"; a.Save(); }),
            Choice("path", "Relay over TCP 443", "For strict firewalls that block everything but web traffic. Slower.", a.ConnectMode == "tcp", () => { a.ConnectMode = "tcp"; a.Save(); })));
        // Shows the relay reported by the privacy view when it is non-empty, otherwise the
        // explanatory text.
        panel.Children.Add(Group("Harbourline relay",
            Muted("When a direct path isn't possible, sessions go through the Harbourline Cloud Relay in Sydney. The relay only passes encrypted traffic along: it can't see the screen, the keys or the files."),
            KeyValue("This computer", _privacy?.Status.Relay is { Length: > 0 } relay ? relay : "off while remote access is off")));
        return panel;
    }

    Control VideoSection()
    {
        var panel = Page("Video and input", "How the other computer's screen looks to you, and how your keyboard reaches it.");
        var a = AppPrefs.Current;

        // Both "" and "auto" check Auto, but picking Auto stores "auto".
        panel.Children.Add(Group("Picture quality",
            Choice("quality", "Auto (recommended)", "Adjusts to the connection as it changes.", a.Quality is "" or "auto", () => { a.Quality = "auto"; a.Save(); }),
            Choice("quality", "Smooth", "Frame rate first: best for moving windows and video on slow connections.", a.Quality == "smooth", () => { a.Quality = "smooth"; a.Save(); }),
            Choice("quality", "Sharp", "Detail first: best for reading small text and spreadsheets.", a.Quality == "sharp", () => { a.Quality = "sharp"; a.Save(); }),
            Muted("Applies to sessions you start from now on.")));

        // The switch starts from RemoteScreen.CommandIsCtrl and writes changes to a.CommandIsCtrl
        // before saving.
        var cmd = new PermToggle("Command acts as Ctrl", "On a Mac: ⌘C and ⌘V copy and paste on Windows.", RemoteScreen.CommandIsCtrl, false);
        AutomationProperties.SetName(cmd.Switch, "Command acts as Ctrl");
        cmd.Switch.IsCheckedChanged += (_, _) => { a.CommandIsCtrl = cmd.On; a.Save(); };
        var inputRows = new List<Control> { cmd };
        // The cursor choice is offered only where the setting exists (found by reflection).
        var cursor = AppPrefs.CursorSetting;
        if (cursor != null)
        {
            // Starts from the saved LocalCursor if set, else the setting's static value when it is
            // a bool, else false.
            var current = a.LocalCursor ?? cursor.GetValue(null) as bool? ?? false;
            var t = new PermToggle("Draw the mouse pointer here", "Your own pointer moves instantly; the remote one follows.", current, false);
            AutomationProperties.SetName(t.Switch, "Cursor setting");
            t.Switch.IsCheckedChanged += (_, _) => { a.LocalCursor = t.On; a.Save(); };
            inputRows.Add(t);
        }
        // The spread copies inputRows into the params array, so it holds one or two toggles
        // depending on the check above.
        panel.Children.Add(Group("Keyboard and mouse", [.. inputRows]));

        // As with quality, both "" and "system" check the first choice, and picking it stores
        // "system".
        panel.Children.Add(Group("Appearance",
            Choice("theme", "Match this computer", "Light or dark, as your computer is set when Obletia starts.", a.Theme is "" or "system", () => { a.Theme = "system"; a.Save(); }),
            Choice("theme", "Light", null, a.Theme == "light", () => { a.Theme = "light"; a.Save(); }),
            Choice("theme", "Dark", null, a.Theme == "dark", () => { a.Theme = "dark"; a.Save(); }),
            Muted("Takes effect the next time Obletia starts.")));

        var motion = new PermToggle("Reduce motion", "No sliding panels or fades. Off: follows your computer's accessibility setting.", Motion.Reduced, false);
        AutomationProperties.SetName(motion.Switch, "Reduce motion");
        // Off stores null rather than false, so no override is saved and the hint's system
        // accessibility setting applies.
        motion.Switch.IsCheckedChanged += (_, _) => { a.ReduceMotion = motion.On ? true : null; a.Save(); };

        // Each pin toggle starts from its saved AppPrefs value and writes back and saves on every
        // change.
        var pinBar = new PermToggle("Keep the session menu shown",
            "Pinned above the remote picture. Off: it hides behind the small tab at the top (Ctrl+Alt+Shift+M).", a.ToolbarPinned, false);
        AutomationProperties.SetName(pinBar.Switch, "Pin the session menu");
        pinBar.Switch.IsCheckedChanged += (_, _) => { a.ToolbarPinned = pinBar.On; a.Save(); };
        var pinMenu = new PermToggle("Keep the left menu open in sessions", "Off: it slides in from the handle on the left edge (Ctrl+B).", a.MenuPinned, false);
        AutomationProperties.SetName(pinMenu.Switch, "Pin the left menu");
        pinMenu.Switch.IsCheckedChanged += (_, _) => { a.MenuPinned = pinMenu.On; a.Save(); };
        var pinSide = new PermToggle("Keep Chat, Files and Info open in sessions", "Off: it slides in from the handle on the right edge (Ctrl+Shift+B).", a.SidePanelPinned, false);
        AutomationProperties.SetName(pinSide.Switch, "Pin the side panel");
        pinSide.Switch.IsCheckedChanged += (_, _) => { a.SidePanelPinned = pinSide.On; a.Save(); };
        var openChat = new PermToggle("Open chat when a message arrives", "Chat slides open over the picture; your keyboard stays with the remote computer. Off: new messages only show a count on the right edge handle.", a.OpenChatOnMessage, false);
        AutomationProperties.SetName(openChat.Switch, "Open chat when a message arrives");
        openChat.Switch.IsCheckedChanged += (_, _) => { a.OpenChatOnMessage = openChat.On; a.Save(); };
        panel.Children.Add(Group("Session window", pinBar, pinMenu, pinSide, openChat, motion,
            Muted("The pins apply to sessions you open from now on; each session's own 📌 buttons change them too.")));
        return panel;
    }

    Control RecordingsSection()
    {
        var panel = Page("Recordings", "Session recordings are encrypted for your company. Playing them back needs the company recording key.");
        var policy = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "Checking…" };
        var keyText = Muted("");
        var paste = new TextBox { Watermark = "Paste the company recording key (R365RK1…)", AcceptsReturn = false, TextWrapping = TextWrapping.Wrap };
        var importStatus = Muted("");

        // Three policy texts: mandatory recording, unavailable (the engine's reason or a default),
        // or available. If the call fails, only the policy line shows the error and the key line
        // keeps its previous text.
        async Task Refresh()
        {
            try
            {
                var p = await _engine.CallAsync<RecPolicy>("rec.policy") ?? new();
                policy.Text = p.Mandatory ? $"● {p.Company} records every session (mandatory)."
                    : !p.Available ? p.Reason ?? "Session recording is off."
                    : $"Session recording is available for {p.Company}: use ● Record in a session.";
                keyText.Text = p.CanPlay ? $"The company recording key {p.PlayKeyId} is on this computer: its recordings can be played here."
                    : "No company recording key on this computer: recordings can be made, not played.";
            }
            catch (EngineException ex) { policy.Text = ex.Message; }
        }

        // Trims the pasted key and treats null as "". On success it shows the key id from the
        // reply, clears the box and rerun Refresh, so the key line reports the new key.
        var import = Ui.Btn("Import key", "primary", async () =>
        {
            try
            {
                var r = await _engine.CallAsync("rec.import_key", new { key = paste.Text?.Trim() ?? "" });
                importStatus.Text = $"Imported the company recording key {r?["keyId"]}.";
                paste.Text = "";
                await Refresh();
            }
            catch (EngineException ex) { importStatus.Text = ex.Message; }
        });
        // Goto closes the settings, brings the main window to the technician view when that is the
        // top level, then opens its recordings.
        var playback = Ui.IconBtn("IconFile", "Open Recordings", "", () => Goto(() =>
        {
            (TopLevel.GetTopLevel(_tech) as MainWindow)?.ShowTech();
            _tech.ShowRecordings();
        }));
        var keyRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        keyRow.Children.Add(import);
        keyRow.Children.Add(playback);

        panel.Children.Add(Group("Recording policy", policy, keyText));
        panel.Children.Add(Group("Company recording key",
            Muted("Your administrator keeps it. Import it on the computers that play recordings back."),
            paste, keyRow, importStatus));
        // Fire-and-forget: "Checking…" stays until the engine answers.
        _ = Refresh();
        return panel;
    }

    Control BusinessSection()
    {
        var panel = Page("Business", "Obletia Business on your own network: site cards for your IT team, no internet needed.");
        // Same pattern as the Account page: edits go to the technician view, its changes come back
        // through BusinessChanged, and the subscription is undone on cleanup.
        var bizPanel = new BusinessPanel(_engine, bi => _tech.ApplyBusinessInfo(bi));
        panel.Children.Add(bizPanel);
        bizPanel.Apply(_tech.Business);
        void onBizChanged(BusinessInfo bi) => bizPanel.Apply(bi);
        _tech.BusinessChanged += onBizChanged;
        _cleanup.Add(() => _tech.BusinessChanged -= onBizChanged);
        return panel;
    }

    Control UpdatesSection()
    {
        var panel = Page("Updates", "Obletia checks for signed updates once a day. Nothing installs without you.");
        // With no shared update service, a fixed note is shown instead of the update card.
        panel.Children.Add(UpdateService.Shared is { } us ? us.Card() : Group(null, Muted("Automatic updates aren't set up in this build.")));
        return panel;
    }

    Control NetworkSection()
    {
        var panel = Page("Network check", "Checks the path from this computer to Harbourline: the internet, the licence server and the relay.");

        var run = Ui.IconBtn("IconNetwork", "Run a network check", "primary", () => OpenDiagnostics());
        run.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(Group(null,
            Muted("It opens in its own window with a report you can copy and send to your technician if something shows ✗."),
            run));
        return panel;
    }

    /// <summary>Runs the diagnostics in their own window, on this engine.</summary>
    public DiagWindow OpenDiagnostics()
    {
        // With a privacy view the diagnostics window is opened by that view. Otherwise a new
        // window is created on this engine, owned by this view's window when the top level is a
        // Window and shown unowned when it is not.
        if (_privacy != null) return _privacy.OpenDiagnostics();
        var w = new DiagWindow(_engine, null);
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner != null) w.Show(owner); else w.Show();
        return w;
    }

    /// <summary>The display version, e.g. "0.5.4-dev".</summary>
    public static string AppVersion
    {
        get
        {
            // Prefer InformationalVersion; fall back to the assembly version.
            var asm = typeof(SettingsView).Assembly;
            var info = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            var v = info ?? asm.GetName().Version?.ToString() ?? "";
            var plus = v.IndexOf('+');             // drop "+abc1234" build metadata
            // Example: "0.5.4-dev+abc1234" gives "0.5.4-dev". Because the test is plus > 0, a
            // string that begins with '+' is returned unchanged.
            return plus > 0 ? v[..plus] : v;
        }
    }

    Control PermissionsSection()
    {
        var panel = Page("Permissions",
            "What this computer lets Obletia do when you accept a technician. Remote access still stays off until you switch it on.");
        // On other systems the page is a single note, and no watcher or cleanup is registered.
        if (!OperatingSystem.IsMacOS())
        {
            panel.Children.Add(Group(null,
                Ui.Text("Nothing to allow on Windows: Obletia can share the screen and take mouse and keyboard input as soon as you accept a technician. Each session still asks you first.", 13)));
            return panel;
        }
        // Kept until leaving the settings so the switches track System Settings.
        var perms = new MacPermissionsPanel(_engine, _privacy?.Status ?? new());
        PermissionsPanel = perms;
        // Stop runs on the next Show or on detach, whichever comes first.
        _cleanup.Add(perms.Stop);
        panel.Children.Add(perms);
        var reopen = Ui.Btn("Reopen Obletia", "", MacPermissionsPanel.Reopen);
        reopen.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(Group(null,
            Ui.Text("macOS sometimes gives screen sharing only to a freshly opened app. Allowed it but the technician still sees black?", 12.5), reopen));
        return panel;
    }

    public MacPermissionsPanel? PermissionsPanel { get; private set; }

    Control AboutSection()
    {
        var panel = Page("About");
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // The mark image is added only when the asset loads; otherwise the heading starts with the
        // wordmark text.
        if (Ui.Asset("mark-128.png") is { } mark) head.Children.Add(new Image { Source = mark, Width = 56, Height = 56 });
        var word = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var logo = new TextBlock { FontSize = 24, FontWeight = FontWeight.SemiBold, LetterSpacing = -0.6 };
        logo.Inlines!.Add(new Avalonia.Controls.Documents.Run("Dorbenor") { Foreground = Ui.Brush("BrandNight") });
        logo.Inlines!.Add(new Avalonia.Controls.Documents.Run("365") { Foreground = Ui.Brush("BrandPrimary"), FontWeight = FontWeight.Medium });
        word.Children.Add(logo);
        word.Children.Add(new TextBlock { Text = "by Harbourline", FontSize = 12, FontWeight = FontWeight.Medium, Foreground = Ui.Brush("Muted") });
        head.Children.Add(word);
        panel.Children.Add(head);
        // The licence line takes the first of these: the technician licence, the Business licence
        // with a "(Business)" suffix, or the sign-in state. With no technician view every check
        // fails, giving "Free (not signed in)".
        var tierLicence = (_tech?.Account.Tech?.Licence is { Length: > 0 } tk ? tk : null)
            ?? (_tech?.Business.Status?.Licence is { Length: > 0 } bl ? bl + " (Business)" : null)
            ?? (_tech?.Account.SignedIn == true ? "Signed in" : "Free (not signed in)");
        // The "…" placeholder stays until FillEngine replaces it.
        var engine = KeyValue("Engine", "…");
        panel.Children.Add(Group(null, KeyValue("Version", AppVersion), engine, KeyValue("Licence", tierLicence)));
        panel.Children.Add(Group("Legal",
            Muted("Obletia is a product of Harbourline Pty Ltd."),
            Muted("Icons: Material Design Icons (pictogrammers.com), Apache License 2.0. Text: Inter, SIL Open Font License 1.1.")));
        _ = FillEngine(engine);
        return panel;
    }

    /// <summary>
    /// Asks the engine for "version" and writes its api field into the value cell, found as child 1
    /// of the KeyValue grid. Any exception is swallowed, so on failure the row keeps "…".
    /// </summary>
    async Task FillEngine(Control line)
    {
        try
        {
            var v = await _engine.CallAsync("version");
            if (line is Grid g && g.Children[1] is SelectableTextBlock t)
                t.Text = $"remotyd, API {v?["api"]}";
        }
        catch { }
    }
}
