using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>
/// The screen you see on launch: the Dorbenor ID box with Connect, your account along the
/// top, and recent computers and computers on this network below. Connect stays quiet
/// until the Dorbenor ID is complete.
/// </summary>
public sealed class HomeView : Grid
{
    /// <summary>
    /// Exposes the parts that other code and tests drive directly. Each returns the same control
    /// instance for the life of the view.
    /// </summary>
    public PrivacyView Privacy => _privacy;
    public TextBox DorbenorIdBox => _rid;
    public Button ConnectButton => _connect;
    public Button SupportCodeButton => _codeBtn;
    public RecentComputers Recent => _recent;
    public Border LanCard => _lanCard;

    /// <summary>The text in the status line, empty when there's nothing to say.</summary>
    public string Status => _status.IsVisible ? _status.Text ?? "" : "";
    /// <summary>The mode line's text, joined.</summary>
    public string ModeText => string.Concat(_modeLine.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
    /// <summary>The account chip's text, joined.</summary>
    public string AccountText => string.Join(" ", _accountChip.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).Where(t => !string.IsNullOrEmpty(t)));
    /// <summary>Opens Settings (the gear next to the account chip).</summary>
    public Button SettingsButton { get; }

    private readonly EngineClient _engine;
    private readonly PrivacyView _privacy;
    private readonly TechView _tech;
    private readonly Action _showTech;   // the Help & connect page (the app shell switches to it)
    private readonly TextBox _rid;       // the Dorbenor ID to connect to (or give a code with)
    private readonly Button _connect;    // Connect — enabled once there are 9 digits and nothing running
    private readonly TextBlock _status;  // connection progress and errors, shown beneath Connect
    private readonly Panel _modeLine;    // lit/free line and, signed in, your verified identity
    private readonly StackPanel _accountChip;   // who's signed in and which company, or Sign in
    private readonly Button _codeBtn;    // "Give a support code" in the main column (signed-in tools)
    private readonly RecentComputers _recent; // recent computers and best access, below the Connect card
    private readonly Border _lanCard;           // the computers-on-this-network card
    private readonly StackPanel _lanRows;
    private readonly TextBlock _lanStatus;
    private bool _formatting;   // re-entrancy guard for the ID box's digit formatting
    private bool _busy;         // a connect attempt is in flight

    public HomeView(EngineClient engine, PrivacyView privacy, TechView tech, Action showTech)
    {
        _engine = engine; _privacy = privacy; _tech = tech; _showTech = showTech;

        // MaxLength 11 fits nine digits plus the two group spaces ("482 913 557"), so the box can
        // hold a full grouped ID.
        _rid = new TextBox { Watermark = "482 913 557", FontSize = 25, MaxLength = 11,
            FontWeight = FontWeight.SemiBold, LetterSpacing = 1, MinHeight = 54,
            VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(14, 6) };
        _connect = new Button { Classes = { "primary" }, Padding = new Thickness(22, 0), FontSize = 16, MinHeight = 54 };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, IsVisible = false };
        _modeLine = new Panel();
        _accountChip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        _lanRows = new StackPanel { Spacing = 6 };
        _lanStatus = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
        _codeBtn = Ui.IconBtn("IconKey", "Give a support code", "", GiveCode);
        _recent = new RecentComputers(engine, Reconnect, Wake);
        _lanCard = BuildLanCard();
        SettingsButton = TechView.SettingsButton();
        privacy.EmbedInHome(BuildTopBar(), BuildConnectPane());
        Children.Add(privacy);

        // A sign-in clears any leftover status, such as a "Couldn't connect" from while signed
        // out. Every account change then rebuilds the chip and the mode line.
        tech.AccountChanged += st => { if (st.SignedIn) SetStatus(null, false); ApplyAccount(); };
        tech.BusinessChanged += _ => RenderLan();
        tech.LanChanged += RenderLan;
        // When a session ends, its message is shown as a normal status and the account is re-read.
        // Signed out, this also refreshes the free-time line.
        tech.SessionEnded += msg => { SetStatus(msg, false); ApplyAccount(); };
        // Both views are built once before any events arrive, so the chip and the network card
        // match the current state from the start.
        ApplyAccount();
        RenderLan();
    }

    /// <summary>The account chip plus the settings gear, for the title row at the window's top right.</summary>
    public Control TitleItems { get; private set; } = null!;

    /// <summary>The window's title row on this page: account chip and Settings gear.</summary>
    private Control BuildTopBar()
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center };
        bar.Children.Add(_accountChip);
        bar.Children.Add(new Border { Width = 1, Height = 20, Background = Ui.Brush("GlassLine"), Margin = new Thickness(6, 0) });
        var menu = new Button { Classes = { "chrome" },
            Content = Ui.IconText("IconMenu", "All tools", 15) };
        // Everything else lives behind this: help someone, work in their machine, the
        // other machines of yours, past sessions, recordings, the account.
        menu.Click += (_, _) => { _showTech(); _tech.ShowHelp(); };
        ToolTip.SetTip(menu, "Help someone, Remote, My devices, History, Recordings, Account");
        AutomationProperties.SetName(menu, "All tools");
        bar.Children.Add(menu);
        // The settings cog in chrome style, to the right of All tools.
        SettingsButton.Classes.Remove("glass");
        SettingsButton.Classes.Add("chrome");
        SettingsButton.Padding = new Thickness(8, 5);
        bar.Children.Add(SettingsButton);
        TitleItems = bar;
        // The bar goes out through TitleItems for the window's own title row. The empty Panel
        // returned here stands in the privacy view's top slot so nothing shows twice.
        return new Panel();
    }

    /// <summary>Who's signed in (and as what), or — signed out — an honest free-session line.</summary>
    private void ApplyAccount()
    {
        var st = _tech.Account;
        // The chip: avatar circle, then name and company.
        _accountChip.Children.Clear();
        if (st.SignedIn && st.Tech is { } me)
        {
            // Initials come from the first two space-separated words of the name, upper-cased:
            // "ana maria lopez" gives "AM". Repeated spaces are skipped, and an empty name gives
            // no letters.
            var letters = string.Concat(me.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Take(2).Select(w => char.ToUpperInvariant(w[0])));
            _accountChip.Children.Add(new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = Ui.Brush("BrandPrimary"), Child = new TextBlock { Text = letters, FontWeight = FontWeight.Bold, FontSize = 12.5,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Ui.Brush("OnDark") } });
            // Liquid-glass color on the dark nav: near-white name, soft company, a tiny
            // check chip instead of solid green-on-dark.
            var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            who.Children.Add(new TextBlock { Text = me.Name, FontWeight = FontWeight.SemiBold, FontSize = 12.5, Foreground = Ui.Brush("OnDark") });
            var sub = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            if (!string.IsNullOrEmpty(me.Company))
                sub.Children.Add(new TextBlock { Text = me.Company, FontSize = 11,
                    Foreground = Ui.Brush("NavFg") });
            if (me.Verified)
                sub.Children.Add(VerifiedSeal.Line("Verified", 13, 11.5, onDark: false));
            else
                sub.Children.Add(new TextBlock { Text = "· not verified", FontSize = 11.5, FontWeight = FontWeight.Bold,
                    Foreground = Ui.Brush("WarnOnDark") });
            who.Children.Add(sub);
            _accountChip.Children.Add(who);
            ToolTip.SetTip(_accountChip, me.Verified
                ? "Signed in — customers see your verified name and company"
                : "Signed in — your company isn't verified by RalsaTro yet");
        }
        else
        {
            // A ghost button on the dark nav: glass edge over a lit surface.
            var signIn = new Button { Classes = { "glass" }, Padding = new Thickness(10, 4),
                FontSize = 12.5, Content = Ui.IconText("IconAccount", "Sign in", 14) };
            signIn.Click += (_, _) => OpenSettings("Account");
            AutomationProperties.SetName(signIn, "Sign in");
            _accountChip.Children.Add(new TextBlock { Text = "Not signed in", FontSize = 12,
                Foreground = Ui.Brush("NavSubFg"), VerticalAlignment = VerticalAlignment.Center });
            _accountChip.Children.Add(signIn);
            ToolTip.SetTip(_accountChip, null);
        }
        // The mode line: signed in, what customers get to see of you; signed out, the
        // free-session allowance and a way to sign in.
        _modeLine.Children.Clear();
        if (st.SignedIn)
        {
            var line = new DockPanel();
            // A verified technician gets the seal; otherwise a plain green check. The Verified
            // test uses == true so a null Tech counts as not verified.
            var dot = st.Tech?.Verified == true
                ? (Control)new VerifiedSeal(14, onDark: false) { Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center }
                : new TextBlock { Text = "✓ ", Foreground = Ui.Brush("Good"), FontWeight = FontWeight.Bold, FontSize = 12.5 };
            DockPanel.SetDock(dot, Dock.Left);
            if (st.Tech?.Verified == true)
                ToolTip.SetTip(dot, "Verified by RalsaTro: this technician's identity and company have been checked.");
            line.Children.Add(dot);
            line.Children.Add(new TextBlock { Text = st.Tech?.Verified == true
                ? "Unlimited sessions · they see your verified name and company"
                : "Unlimited sessions · signed in", Classes = { "muted" }, TextWrapping = TextWrapping.Wrap });
            _modeLine.Children.Add(line);
        }
        else
        {
            var line = new WrapPanel();
            _modeLine.Children.Add(line);
            // FreeTimeLeftText may return null, and then the default allowance text is shown
            // instead.
            var left = _tech.FreeTimeLeftText();
            line.Children.Add(new TextBlock { Text = (left ?? "Free sessions: 15 minutes a day to start") +
                " · they'll see you as not verified · ", Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center });
            var link = new TextBlock { Text = "Sign in for unlimited", FontSize = 12.5, FontWeight = FontWeight.SemiBold,
                Foreground = Ui.Brush("BrandRedDark"), TextDecorations = TextDecorations.Underline,
                Cursor = new Cursor(StandardCursorType.Hand), VerticalAlignment = VerticalAlignment.Center };
            // Marked handled so the press doesn't also reach controls underneath the link.
            link.PointerPressed += (_, e) => { e.Handled = true; OpenSettings("Account"); };
            AutomationProperties.SetName(link, "Sign in for unlimited");
            line.Children.Add(link);
        }
        // The code button stays clickable when signed out. GiveCode then sends you to sign in, so
        // only the tooltip changes here.
        ToolTip.SetTip(_codeBtn, st.SignedIn ? "Make a 6-digit code to read to someone without a Dorbenor ID at hand"
            : "Sign in to give support codes");
        UpdateConnect();
    }

    private void OpenSettings(string section)
    {
        (TopLevel.GetTopLevel(this) as MainWindow)?.OpenSettings(section);
    }

    /// <summary>The connect pane under the privacy/confidentiality banner — a plain local page.</summary>
    private Control BuildConnectPane()
    {
        var page = new StackPanel { Spacing = 14, Margin = new Thickness(34, 26), MaxWidth = 640,
            HorizontalAlignment = HorizontalAlignment.Stretch };
        page.SizeChanged += (_, _) =>
        {
            // The margin is chosen from the whole view's width, not the page's, and is only
            // reassigned when it changes. Setting it every time would trigger another layout and
            // resize.
            var m = Bounds.Width < 1000 ? 22 : 34;
            if (page.Margin.Left != m) page.Margin = new Thickness(m, 26, m, 26);
        };
        page.Children.Add(new TextBlock { Text = "CONNECT TO ANOTHER COMPUTER", FontSize = 11.5, FontWeight = FontWeight.Bold,
            LetterSpacing = 1.6, Foreground = Ui.Brush("BrandRedDark") });
        page.Children.Add(Ui.Text("Help someone with their computer", 24, FontWeight.Bold, Ui.Brush("Heading")));
        page.Children.Add(new TextBlock { Text = "Type the 9-digit Dorbenor ID shown on their Obletia screen. " +
            "Their remote-access switch must be ON, and they decide when you ask.", Classes = { "muted" }, FontSize = 13,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, -6, 0, 2) });

        var box = new StackPanel { Spacing = 10 };
        box.Children.Add(new TextBlock { Text = "Dorbenor ID", FontWeight = FontWeight.SemiBold, FontSize = 12.5,
            Foreground = Ui.Brush("Muted") });
        // Typing into the box fires TextChanged, and so does the rewrite below it, so the handler
        // runs again on its own output. The _formatting flag makes that inner pass return at once.
        // Without it the rewrite would re-enter before the caret is moved and UpdateConnect would
        // run twice.
        _rid.TextChanged += (_, _) =>
        {
            if (_formatting) return;
            _formatting = true;
            // Keeps only the digits, at most nine, so a pasted ID with spaces or dashes still
            // works. "482-913-557x1" becomes "482913557", and the extra digit is dropped. Null
            // text counts as empty.
            var digits = new string((_rid.Text ?? "").Where(char.IsDigit).Take(9).ToArray());
            var grouped = TechView.Group3(digits);
            // Text is only assigned when the grouped form differs, which ends the loop. The caret
            // goes to the end because regrouping shifts positions: typing the fourth digit turns
            // "482" plus "9" into "482 9".
            if (_rid.Text != grouped) { _rid.Text = grouped; _rid.CaretIndex = grouped.Length; }
            _formatting = false;
            UpdateConnect();
        };
        // Enter follows the same rule as the button: it does nothing until Connect is enabled. The
        // returned task is discarded, and ConnectById reports its own outcome in the status line.
        _rid.KeyDown += (_, e) => { if (e.Key == Key.Enter && _connect.IsEnabled) { e.Handled = true; _ = ConnectById(); } };
        AutomationProperties.SetName(_rid, "Dorbenor ID to connect to");

        _connect.Content = Ui.IconText("IconRemote", "Connect", 18);
        _connect.VerticalContentAlignment = VerticalAlignment.Center;
        _connect.Click += (_, _) => ConnectById();
        _connect.Margin = new Thickness(10, 0, 0, 0);
        _connect.VerticalAlignment = VerticalAlignment.Top;
        var row = new DockPanel();
        DockPanel.SetDock(_connect, Dock.Right);
        row.Children.Add(_connect);
        row.Children.Add(_rid);
        box.Children.Add(row);
        box.Children.Add(_modeLine);
        box.Children.Add(_status);
        page.Children.Add(new Border { Classes = { "card" }, Child = box, Padding = new Thickness(20, 18),
            BoxShadow = Ui.Shadow("ShadowRaised") });

        // The other ways in — network address and key, relay endpoint — sit behind one
        // calm action; the page stays sparse, viewing an existing machine stays a click.
        var more = Ui.IconBtn("IconHelp", "More ways to connect…");
        ToolTip.SetTip(more, "By network address and key, by relay endpoint, and the name shown when you're not signed in");
        more.Click += (_, _) => { _showTech(); _tech.ShowHelp(); _tech.Advanced.IsExpanded = true; };
        var gap = new Thickness(0, 0, 8, 0);
        more.Margin = gap;
        _codeBtn.Margin = gap;
        page.Children.Add(new WrapPanel { Children = {
            _codeBtn, more,
        } });
        page.Children.Add(_recent);
        page.Children.Add(_lanCard);
        return new Border { Background = Ui.Brush("PageBg"),
            Child = new ScrollViewer { Content = page, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } };
    }

    /// <summary>
    /// Connect is only enabled with exactly nine digits and no attempt in flight. It counts digits
    /// rather than text length, so spaces and other characters don't matter. Null text counts as
    /// zero digits.
    /// </summary>
    private void UpdateConnect() =>
        _connect.IsEnabled = new string(_rid.Text?.Where(char.IsDigit).ToArray()
            ?? []).Length == 9 && !_busy;

    private void SetStatus(string? text, bool bad)
    {
        _status.Text = text ?? "";
        _status.IsVisible = !string.IsNullOrEmpty(text);
        _status.Foreground = Ui.Brush(bad ? "Bad" : "Muted");
    }

    /// <summary>
    /// Types the Dorbenor ID into the Connect box; if nothing then says otherwise, asks the
    /// engine to connect, and lets the session surface report any failure in the status
    /// line. Returns the opened session (tests run their checks on it) or null.
    /// </summary>
    public async Task<ViewSession?> ConnectById(string? id = null)
    {
        if (id != null) _rid.Text = id;
        // Checks the digits again here because this method is public and can be called with an id
        // argument that skips the enabled state of the button. It also covers a Click that arrives
        // while the button is being disabled.
        var digits = new string(_rid.Text?.Where(char.IsDigit).ToArray() ?? []);
        if (digits.Length != 9) { SetStatus("A Dorbenor ID is 9 digits.", true); return null; }
        // The _busy flag goes up before the await, so Enter and Connect stay disabled while the
        // engine is being asked. The finally below always clears it, even if _tech.ConnectById
        // throws.
        _busy = true; UpdateConnect();
        SetStatus("Asking the computer… the person there has to accept.", false);
        try
        {
            var s = await _tech.ConnectById(digits);
            if (s == null) SetStatus(_tech.LastConnectError ?? "Couldn't connect.", true);
            else { SetStatus(null, false); _rid.Text = ""; }
            return s;
        }
        finally { _busy = false; UpdateConnect(); }
    }

    /// <summary>Connect to a computer from the recents list — its Dorbenor ID.</summary>
    private async Task Reconnect(RecentEntry e)
    {
        SetStatus($"Asking {(string.IsNullOrWhiteSpace(e.Name) ? e.Display : e.Name)}… the person there has to accept.", false);
        // Success is judged by whether the session count grew across the reconnect, since
        // _tech.Reconnect returns nothing here. If another session opened or closed during the
        // await, the result can be misread.
        var before = _tech.Sessions.Count;
        await _tech.Reconnect(e);
        if (_tech.Sessions.Count > before) SetStatus(null, false);
        else SetStatus(_tech.LastConnectError ?? "Couldn't connect.", true);
    }

    /// <summary>Wake a power-managed recent computer and try when it's reachable.</summary>
    private async Task Wake(RecentEntry e)
    {
        SetStatus($"Waking {(string.IsNullOrWhiteSpace(e.Name) ? e.Display : e.Name)}…", false);
        await _tech.WakeRecent(e);
        // After waking, the status line shows whatever connection status the tech view holds. It
        // is always styled as normal text, never as an error.
        SetStatus(_tech.ConnStatus, false);
    }

    private void GiveCode()
    {
        // Support codes need an account. Signed out, this opens Account settings instead of making
        // a code.
        if (!_tech.Account.SignedIn) { OpenSettings("Account"); return; }
        _showTech(); _tech.ShowHelp(); _tech.CreateSupportCode();
    }

    // ---------------------- Computers on this network ----------------------

    private Border BuildLanCard()
    {
        var page = new StackPanel { Spacing = 8 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(Ui.Icon("IconNetwork", 18, Ui.Brush("BrandRed")));
        head.Children.Add(Ui.Text("Computers on this network", 15, FontWeight.SemiBold, Ui.Brush("Heading")));
        page.Children.Add(head);
        page.Children.Add(_lanRows);
        page.Children.Add(_lanStatus);
        return new Border { Classes = { "card" }, Child = page, IsVisible = false };
    }

    /// <summary>Shows the computers Obletia can see on this network, each with a Connect button.</summary>
    private void RenderLan()
    {
        var biz = _tech.Business;
        // The card only shows once the business state has a status. Until then nothing below is
        // visible, even if computers were found.
        _lanCard.IsVisible = biz.Status != null;
        _lanRows.Children.Clear();

        var st = biz.Status;
        // An inactive business status replaces the empty-list hint with its own message, or with
        // nothing if the message is null.
        if (st != null && !st.Active) _lanStatus.Text = st.Message ?? "";
        else if (_tech.LanComputers.Count == 0)
            _lanStatus.Text = "No computers found yet. On the computer you want to help, remote access must be ON.";
        else
            _lanStatus.Text = "";
        // The status text only takes space when there is something to say.
        _lanStatus.IsVisible = !string.IsNullOrEmpty(_lanStatus.Text);

        foreach (var c in _tech.LanComputers)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("18,*,Auto") };
            row.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = 9, Height = 9, Fill = Ui.Brush(c.Online ? "Good" : "Line"),
                VerticalAlignment = VerticalAlignment.Center });
            var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            words.Children.Add(Ui.Text(c.Name + (c.SameSite ? "  ✓ site" : ""), 13.5, FontWeight.SemiBold));
            words.Children.Add(new TextBlock { Text = c.Addr + (c.Online ? " · online" : " · offline"), Classes = { "muted" } });
            Grid.SetColumn(words, 1); row.Children.Add(words);
            var connect = Ui.Btn("Connect", "primary", () => _tech.ConnectLan(c));
            // An offline computer still gets a row but its Connect button is disabled.
            connect.IsEnabled = c.Online;
            AutomationProperties.SetName(connect, $"Connect to {c.Name}");
            Grid.SetColumn(connect, 2); row.Children.Add(connect);
            _lanRows.Children.Add(row);
        }
        // The row list is hidden when empty so the card's spacing doesn't leave a gap above the
        // status text.
        _lanRows.IsVisible = _lanRows.Children.Count > 0;
    }
}
