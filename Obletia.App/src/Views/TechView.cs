using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Obletia.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Obletia.App.Views;

/// <summary>Siderail tech view: the left menu plus the page area (Help someone, account, devices,
/// history, recordings, and the open sessions as tabs). The rail collapses to icons; during a
/// session it can be pinned or revealed over the remote view.</summary>
public sealed class TechView : Grid
{
    private readonly EngineClient _engine;
    private readonly Grid _shell;
    private readonly Border _side;
    private readonly ContentControl _page = new();
    private readonly TabControl _tabs = new();                              // open sessions: one tab each
    private readonly Dictionary<string, SessionView> _sessions = new();
    private readonly Button _navHelp, _navRemote, _navComputer, _navAccount, _navDevices, _navHistory, _navRecordings;
    private readonly TextBlock _navAccountLabel;
    private readonly TextBlock _connStatus = new() { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _ip = new() { Watermark = "10.1.4.23:7365" };
    private readonly TextBox _key = new() { Watermark = "The computer's public key (from its Obletia screen or the console)" };
    private readonly TextBox _label = new() { Watermark = "Name for the tab (optional)" };
    private readonly TextBox _endpoint = new() { Watermark = "Endpoint id (32 hex) — or leave empty to use the key" };
    private readonly TextBox _rkey = new() { Watermark = "The computer's public key" };
    private readonly TextBox _name = new() { Text = Environment.UserName };
    private readonly TextBox _company = new() { Text = "Harbor Lane Support Pty Ltd" };
    private readonly Button _settingsCorner;

    /// <summary>The menu's width when open, and as an icon rail.</summary>
    public const double MenuWidth = 220, RailWidth = 56;
    private readonly Button _menuBtn;
    /// <summary>The Remote button's badge, counting unread session messages (SessionView.Unread).</summary>
    private readonly Badge _remoteBadge;
    /// <summary>Rail item → (button, its text label) for the collapse to hide.</summary>
    private readonly List<(Button B, TextBlock Label, string Name)> _navItems = new();

    /// <summary>The left menu: pin keeps it open during sessions; unpinned it becomes this
    /// edge handle, which reveals it over the remote view.</summary>
    private readonly Button _menuPin;
    private readonly Button _leftHandle;
    private readonly TranslateTransform _sideSlide;
    private bool _menuRevealed;

    private Control? _helpPage, _accountPage;
    private HistoryView? _historyPage;
    private RecordingsView? _recordingsPage;
    private DevicesView? _devicesPage;
    private AccountStatus _account = new();
    private AccountPanel? _helpSignIn;
    private AccountPanel? _accountPanel;
    /// <summary>The signed-in strip on the Help someone header: name, company, verification and plan.</summary>
    private readonly StackPanel _signedInStrip = new() { Orientation = Orientation.Horizontal, Spacing = 8, IsVisible = false };

    /// <summary>The one-line "why". Not RDP: RDP logs the person at the desk out and locks the screen;
    /// Obletia shares it, so they keep seeing and using it, and watch what the tech does.</summary>
    public const string RdpNote =
        "Why it's different from Remote Desktop: Remote Desktop signs the user out of the screen and locks it while you work. " +
        "Obletia shares the live screen instead — the person at the computer keeps seeing and using it, watches what you do, " +
        "and can take control back or end the session at any time.";
    /// <summary>Business edition: finding computers on the local network (lan.list).
    /// No internet needed. The person at the computer still accepts.</summary>
    private BusinessInfo _biz = new();
    private List<LanComputer> _lan = new();
    private BusinessPanel? _bizPanel;                          // the admin page (on the Account page)
    private Border? _lanCard;
    private readonly StackPanel _lanRows = new() { Spacing = 6 };
    private readonly TextBlock _lanStatus = new() { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _bizLine = new() { FontSize = 12.5, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };

    // Connect by Dorbenor ID and support code cards.
    private readonly TextBox _rid = new() { Watermark = "482 913 557", FontSize = 20, MaxLength = 11, FontWeight = FontWeight.SemiBold };
    private readonly Button _ridConnect = Ui.Btn("Connect", "primary", null);
    private readonly TextBlock _ridStatus = new() { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
    private readonly Button _codeCreate = Ui.Btn("Create a support code", "primary", null);
    private readonly Button _codeCancel = Ui.Btn("Cancel", "", null);
    private readonly TextBlock _codeBig = new() { FontSize = 40, FontWeight = FontWeight.Bold, LetterSpacing = 4, IsVisible = false };
    private readonly TextBlock _codeTimer = new() { Classes = { "muted" }, IsVisible = false };
    private readonly TextBlock _codeStatus = new() { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
    private readonly Expander _advanced = new() { Header = "Advanced: connect by address and key", HorizontalAlignment = HorizontalAlignment.Stretch };
    private DispatcherTimer? _codeTick;
    private CodeInfo? _code;
    private int _codeGen;
    private bool _formatting;

    public event Action? ThisComputer;
    /// <summary>The window, also while home is showing instead of this view (MainWindow sets it).</summary>
    public MainWindow? Owner { get; set; }
    public event Action<ViewSession>? SessionOpened;
    /// <summary>A session ended; carries the status line that was shown for it.</summary>
    public event Action<string>? SessionEnded;
    public event Action<AccountStatus>? AccountChanged;
    public event Action<BusinessInfo>? BusinessChanged;
    public string ConnStatus => _connStatus.Text ?? "";        // the failure framing the code-dialog measure reads
    /// <summary>One message from the engine's account event: the badge, card, plan are pure functions of it.</summary>
    public void ApplyAccountStatus(AccountStatus st) => ApplyAccount(st);
    /// <summary>One business status from outside: the admin page and the LAN card follow it.</summary>
    public void ApplyBusinessInfo(BusinessInfo bi) => ApplyBusiness(bi);

    /// <summary>An icon button shortcut to Settings: a section can be named.</summary>
    public static Button SettingsButton(bool dark = true, string? section = null, bool above = false)
    {
        var b = new Button
        {
            Classes = { dark ? "glass" : "tb" },
            Padding = new Thickness(10, 6),
            VerticalAlignment = VerticalAlignment.Center,
        };
        b.Content = Ui.IconText("IconSettings", "Settings", 15);
        AutomationProperties.SetName(b, "Settings");
        ToolTip.SetTip(b, "All settings");
        // The window is found when the button is clicked, not when it is built. A button outside a
        // MainWindow does nothing.
        b.Click += (_, _) => (TopLevel.GetTopLevel(b) as MainWindow)?.OpenSettings(section);
        return b;
    }

    /// <summary>Every open session's client, by id — the shell's one way to find the session the front group is showing.</summary>
    public IReadOnlyDictionary<string, SessionView> Sessions => _sessions;

    /// <summary>The session group: every open session as a tab, shown only while the tab group is the
    /// front group.</summary>
    public TabControl Tabs => _tabs;
    /// <summary>Which group is showing changed: the shell recalls the menu, adopts the selected
    /// session's window and rearranges the title bar.</summary>
    public event Action? PageChanged;
    /// <summary>The session the front group is showing — the tab's client; the title bar
    /// gets its window and actions from it.</summary>
    public SessionView? ShowingSession =>
        _page.Content == _tabs && _tabs.SelectedItem is TabItem t && t.Content is SessionView v ? v : null;
    /// <summary>The title bar's spare item area: the Settings button lives here.</summary>
    public Control TitleItems { get; }
    /// <summary>Whether the left menu is collapsed to icons.</summary>
    public static bool MenuCollapsedPref { get; set; }

    public TechView(EngineClient engine)
    {
        _engine = engine;
        _shell = new Grid { ColumnDefinitions = new ColumnDefinitions($"{MenuWidth},*") };

        // The left menu: ☰ on top, then Home / Help someone / Remote / devices, history, recordings, with the account at the bottom.
        var navPanel = new StackPanel { Spacing = 2, Margin = new Thickness(8, 10) };
        _menuBtn = new Button
        {
            Content = Ui.Icon("IconMenu", 20),
            Classes = { "nav" },
            Width = 40, Height = 36, Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        _menuBtn.Click += (_, _) => ToggleMenu();
        AutomationProperties.SetName(_menuBtn, "Menu");
        // The pin: top right of the opened menu.
        _menuPin = new Button
        {
            Content = Ui.Icon("IconPin", 16), Classes = { "nav" },
            Width = 36, Height = 36, Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            IsVisible = false,                     // only during sessions
        };
        AutomationProperties.SetName(_menuPin, "Keep the menu open during sessions");
        _menuPin.Click += (_, _) => MenuPinned = !MenuPinned;
        var topBar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(_menuBtn, Dock.Left);
        topBar.Children.Add(_menuBtn);
        topBar.Children.Add(_menuPin);
        navPanel.Children.Add(topBar);
        _navHelp = NavBtn("IconHelp", "Help someone", ShowHelp);
        _navRemote = NavBtn("IconRemote", "Remote", ShowRemote, _remoteBadge = new Badge("BadgeBg"));
        _navComputer = NavBtn("IconHome", "Home", () => ThisComputer?.Invoke());
        navPanel.Children.Add(_navComputer);                       // Home first
        navPanel.Children.Add(_navHelp);
        navPanel.Children.Add(_navRemote);
        _navDevices = NavBtn("IconNetwork", "My devices", ShowDevices);
        navPanel.Children.Add(_navDevices);
        _navHistory = NavBtn("IconHistory", "History", ShowHistory);
        navPanel.Children.Add(_navHistory);
        _navRecordings = NavBtn("IconFile", "Recordings", ShowRecordings);
        navPanel.Children.Add(_navRecordings);
        // The account item: its label becomes the signed-in name.
        _navAccount = NavBtn("IconAccount", "Sign in", ShowAccount);
        // The account button was just added last, so its label is the last item in _navItems.
        _navAccountLabel = _navItems[^1].Label;
        _navAccount.Margin = new Thickness(0, 14, 0, 0);
        navPanel.Children.Add(_navAccount);

        _side = new Border { Background = Ui.Brush("BrandNight"), Child = navPanel, ClipToBounds = true,
            BorderBrush = Ui.Brush("ChromeLine"), BorderThickness = new Thickness(0, 0, 1, 0) };
        // Slides in when revealed (inside the reduced-motion gate).
        _side.RenderTransform = _sideSlide = new TranslateTransform();
        // The Settings button for the title bar.
        _settingsCorner = SettingsButton(dark: true);
        _settingsCorner.Classes.Remove("glass");
        _settingsCorner.Classes.Add("chrome");
        _settingsCorner.Padding = new Thickness(8, 5);
        TitleItems = _settingsCorner;

        // The edge handle: clicking the left edge slides the menu over the remote view.
        _leftHandle = new Button
        {
            Classes = { "handle" }, Width = 14, Height = 72,
            CornerRadius = new CornerRadius(0, 8, 8, 0),
            Focusable = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
            Content = Ui.Icon("IconChevronRight", 12),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        _leftHandle.BorderThickness = new Thickness(0, 1, 1, 1);
        AutomationProperties.SetName(_leftHandle, "Show the menu");
        ToolTip.SetTip(_leftHandle, "Show the menu (Ctrl+B)");
        _leftHandle.Click += (_, _) => MenuRevealed = true;
        // The page area: the current page.
        var pageArea = new Border { Background = Ui.Brush("PageBg"), Child = new Grid
            { Children = { _page, _leftHandle } } };
        // A click anywhere else closes the revealed left menu.
        pageArea.AddHandler(InputElement.PointerPressedEvent,
            (_, _) => { if (MenuRevealed) MenuRevealed = false; }, RoutingStrategies.Tunnel);
        Grid.SetColumn(pageArea, 1);
        _shell.Children.Add(pageArea);
        // The side menu is added after the page area, so it draws on top when it spans both
        // columns as an overlay.
        _shell.Children.Add(_side);       // on top of the page
        Children.Add(_shell);

        // Engine events can arrive on any thread. Posting to the UI dispatcher keeps every view
        // update on the UI thread.
        engine.Event += (n, d) => Dispatcher.UIThread.Post(() => OnEvent(n, d));

        // The session group: skinned tabs.
        _tabs.Padding = new Thickness(0);
        _tabs.Classes.Add("sessions");
        _tabs.SelectionChanged += (_, _) => UpdateRemoteBadge();
        // Tab changes can move into or out of the session layout, so the menu layout and the title
        // bar are refreshed on each one.
        _tabs.SelectionChanged += (_, _) => { UpdateMenuLayout(); PageChanged?.Invoke(); };   // the title bar follows the front group
        // Focus the tab's own client: whatever the view sends is that session's.
        _tabs.SelectionChanged += (_, _) =>
        {
            // Every tab selection tells the engine which session the view is now showing. The
            // result is ignored, so a failed focus call raises nothing.
            if (_tabs.SelectedItem is TabItem { Content: SessionView v })
                _engine.CallAsync("view.focus", new { session = v.Info.Id }).ContinueWith(_ => { });
        };

        // The collapse preference is applied before ShowHelp, so the first layout pass already
        // uses the saved rail width.
        MenuCollapsed = MenuCollapsedPref;
        ShowHelp();
        _ = RefreshAccount();
        _ = RefreshBusiness();
    }

    private Button NavBtn(string icon, string text, Action a, Badge? badge = null)
    {
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        // The icon box is wider than the 18-pixel icon, leaving room for the badge's negative
        // margin to sit past the corner.
        var icongrp = new Panel { Width = 24, Height = 22 };              // room for the badge dot past the icon
        var ic = Ui.Icon(icon, 18);
        ic.HorizontalAlignment = HorizontalAlignment.Center;
        icongrp.Children.Add(ic);
        if (badge is not null)
        {
            badge.HorizontalAlignment = HorizontalAlignment.Right;        // the mark on the icon's corner
            badge.VerticalAlignment = VerticalAlignment.Top;
            badge.Margin = new Thickness(0, -6, -10, 0);
            icongrp.Children.Add(badge);
        }
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(icongrp);
        sp.Children.Add(label);
        var b = Ui.Btn("", "nav", a);
        b.Content = sp;
        b.Height = 38;
        b.VerticalContentAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(b, text);
        _navItems.Add((b, label, text));
        return b;
    }

    private void Select(Button on)
    {
        _settingsCorner.IsVisible = true;   // every page carries the Settings button
        foreach (var b in new[] { _navHelp, _navRemote, _navComputer, _navAccount, _navDevices, _navHistory, _navRecordings })
            b.Classes.Set("on", b == on);
        // Clicking any nav item other than Remote closes a revealed menu.
        if (on != _navRemote) MenuRevealed = false;
        // The layout update is posted rather than run at once. The callers set _page.Content after
        // Select returns, and InSessionView must read the new page.
        Dispatcher.UIThread.Post(() => { UpdateMenuLayout(); PageChanged?.Invoke(); });
    }

    /// <summary>Whether the page area shows the session tabs, with at least one session.</summary>
    public bool InSessionView => _page.Content == _tabs && _tabs.ItemCount > 0;

    /// <summary>The left menu stays open during sessions (pin; persisted).</summary>
    public bool MenuPinned
    {
        get => AppPrefs.Current.MenuPinned;
        set
        {
            var p = AppPrefs.Current;
            if (p.MenuPinned != value) { p.MenuPinned = value; p.Save(); }
            // Pinning drops the overlay state. When the menu is unpinned again it starts hidden
            // behind the edge handle.
            if (value) _menuRevealed = false;
            UpdateMenuLayout();
        }
    }

    /// <summary>The rail is hidden and this reveals it over the remote view
    /// with a short opening motion (reduced-motion gate).</summary>
    public bool MenuRevealed
    {
        get => _menuRevealed;
        set
        {
            // An unchanged value returns early, so repeated sets do not restart the slide.
            if (_menuRevealed == value) return;
            _menuRevealed = value;
            UpdateMenuLayout();
            if (value && !Motion.Reduced)
            {
                // Transitions are removed first, so the jump to the start offset is instant and
                // only the return to 0 animates.
                _sideSlide.Transitions = null;          // the snap set X takes no transition
                // The menu starts one third of its width off the edge. For example, with a width
                // of 220 it starts at -73.3 and eases to 0.
                _sideSlide.X = -MenuWidth / 3;          // partly off the left edge, then settle under easing
                _sideSlide.Transitions = new Avalonia.Animation.Transitions
                    { new Avalonia.Animation.DoubleTransition { Property = TranslateTransform.XProperty,
                        Duration = Motion.Short, Easing = new Avalonia.Animation.Easings.CubicEaseOut() } };
                _sideSlide.X = 0;
            }
        }
    }

    /// <summary>Whether the edge handle is on display.</summary>
    public bool MenuHandleVisible => _leftHandle.IsVisible;
    /// <summary>The edge handle that reveals the hidden menu.</summary>
    public Button MenuHandle => _leftHandle;
    public Button MenuPinButton => _menuPin;

    private void UpdateMenuLayout()
    {
        bool session = InSessionView;
        bool full = !session || MenuPinned;      // rail visible
        // Without a session no overlay can exist, so a stale reveal flag is cleared here.
        if (!session) _menuRevealed = false;     // no sessions, no overlay
        // The pin button: shown during sessions only.
        _menuPin.IsVisible = session;
        _menuPin.Content = Ui.Icon(MenuPinned ? "IconPinOff" : "IconPin", 16);
        _menuPin.Classes.Set("on", MenuPinned);
        ToolTip.SetTip(_menuPin, MenuPinned ? "Unpin: hide the menu during sessions" : "Pin: keep the menu open during sessions");

        // The rail either takes its own column, or floats over the page when revealed.
        if (full)
        {
            _shell.ColumnDefinitions[0].Width = new GridLength(MenuCollapsedPref ? RailWidth : MenuWidth);
            Grid.SetColumnSpan(_side, 1);
            _side.HorizontalAlignment = HorizontalAlignment.Stretch;
            _side.Width = double.NaN;
            _side.BoxShadow = default;
            _side.IsVisible = true;
            _leftHandle.IsVisible = false;
        }
        else
        {
            _shell.ColumnDefinitions[0].Width = new GridLength(0);
            Grid.SetColumnSpan(_side, 2);
            _side.HorizontalAlignment = HorizontalAlignment.Left;
            // As an overlay the menu always takes the full width, so its labels show even when the
            // rail is collapsed in flow.
            _side.Width = MenuWidth;             // an overlay is the full width even while the rail is collapsed
            _side.BoxShadow = Ui.Shadow("ShadowFloat");
            // Rest: the edge handle. Revealed: the rail itself, as a floating shadowed surface.
            _side.IsVisible = _menuRevealed;
            _leftHandle.IsVisible = !_menuRevealed;   // the handle hides while open
        }
        // The rail's own items: the collapse only applies in flow; an overlay is always full.
        bool showLabels = full ? !MenuCollapsedPref : true;
        foreach (var (b, label, name) in _navItems)
        {
            label.IsVisible = showLabels;                 // collapsed: icons alone
            ToolTip.SetTip(b, showLabels ? (string?)null : name);
        }
    }

    public bool MenuCollapsed
    {
        get => MenuCollapsedPref;
        set
        {
            MenuCollapsedPref = value;
            ToolTip.SetTip(_menuBtn, value ? "Expand the menu (Ctrl+B)" : "Collapse the menu (Ctrl+B)");
            UpdateMenuLayout();
        }
    }

    public double MenuActualWidth => _shell.ColumnDefinitions[0].Width.Value;

    public void ToggleMenu()
    {
        // In a session with the menu unpinned this reveals or hides it;
        // otherwise it collapses or expands the rail.
        if (InSessionView && !MenuPinned) MenuRevealed = !MenuRevealed;
        else MenuCollapsed = !MenuCollapsed;
    }

    public void ToggleSidePanel()
    {
        if (_tabs.SelectedItem is TabItem { Content: SessionView v })
            v.ToggleSidePanel();
    }

    /// <summary>The Remote nav item's unread badge.</summary>
    public Badge RemoteBadge => _remoteBadge;
    /// <summary>
    /// The badge sums the unread count across all open sessions.
    /// </summary>
    internal void UpdateRemoteBadge() => _remoteBadge.Count = _sessions.Values.Sum(v => v.Unread);

    public void ShowHelp() { Select(_navHelp); _page.Content = _helpPage ??= BuildHelp(); }
    public void ShowAccount() { Select(_navAccount); _page.Content = _accountPage ??= BuildAccount(); }
    public HistoryView HistoryPage => _historyPage ??= new HistoryView(_engine);
    public void ShowHistory() { Select(_navHistory); _page.Content = HistoryPage; HistoryPage.Refresh(); }
    public RecordingsView RecordingsPage => _recordingsPage ??= new RecordingsView(_engine);
    public void ShowRecordings() { Select(_navRecordings); _page.Content = RecordingsPage; RecordingsPage.Refresh(); }
    // Devices have their own nav place. Connecting opens
    // the same session tab as Connect by key.
    public DevicesView DevicesPage => _devicesPage ??= new DevicesView(_engine, ConnectDevice);
    public void ShowDevices() { Select(_navDevices); _page.Content = DevicesPage; DevicesPage.Refresh(); }
    public async Task<ViewSession?> ConnectDevice(ManagedDevice d)
    {
        try
        {
            var vs = await _engine.CallAsync<ViewSession>("devices.connect", WithWant(new { device = d.Id }), TimeSpan.FromSeconds(100));
            // The recents name prefers the session label and falls back to the device's hostname.
            RecentStore.Record("endpoint", d.Endpoint, d.Pub, string.IsNullOrEmpty(vs.Label) == false ? vs.Label : d.Hostname);
            Open(vs, ("endpoint", d.Endpoint));
            return vs;
        }
        catch (EngineException ex)
        {
            // Failures are shown on the Devices page and return null rather than throwing.
            DevicesPage.SetStatus(ex.Message);
            return null;
        }
    }
    /// <summary>Today's account status, from the engine (empty until the first status lands).</summary>
    public AccountStatus Account => _account;

    /// <summary>The sign-in card on Help someone (null until the page is first built).</summary>
    public AccountPanel? HelpSignIn => _helpSignIn;

    /// <summary>The account panel of the Account page, built with the page on first use.</summary>
    public AccountPanel AccountPage
    {
        get
        {
            if (_accountPage is null) _accountPage = BuildAccount();
            // BuildAccount sets _accountPanel, so after the first line it is never null.
            return _accountPanel!;
        }
    }

    // The engine's account status drives the nav label and the signed-in cards.
    private async Task RefreshAccount()
    {
        try
        {
            // A null reply is treated as a signed-out, empty status.
            var st = (await _engine.CallAsync<AccountStatus>("account.status")) ?? new AccountStatus();
            ApplyAccount(st);
        }
        catch (EngineException) { /* the same state arrives as the next event */ }
    }

    private void ApplyAccount(AccountStatus st)
    {
        _account = st;
        _helpSignIn?.Apply(st);
        _accountPanel?.Apply(st);   // the Account page is live too
        // The compact sign-in card shows only while signed out.
        if (_helpSignIn is not null) _helpSignIn.IsVisible = !st.SignedIn;
        // The signed-in strip collapses to nothing when signed out.
        _signedInStrip.IsVisible = st.SignedIn;
        // The strip is rebuilt from scratch on every status, so no earlier signed-in name or plan
        // stays behind.
        _signedInStrip.Children.Clear();
        if (st.Tech is { } t)
        {
            _signedInStrip.Children.Add(new TextBlock { Text = $"Signed in as {t.Name}{(string.IsNullOrEmpty(t.Company) ? "" : " · " + t.Company)}", Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center });
            var verified = AccountPanel.VerifiedLine(t.Verified);
            verified.VerticalAlignment = VerticalAlignment.Center;
            _signedInStrip.Children.Add(verified);
            if (t.Plan is { } pl)
            {
                var l = new TextBlock { Text = $"· {pl.Summary(DateTimeOffset.Now)}", VerticalAlignment = VerticalAlignment.Center, Classes = { "muted" } };
                if (pl.EndingSoon(DateTimeOffset.Now)) l.Foreground = Ui.Brush("WarnInk");
                _signedInStrip.Children.Add(l);
            }
        }
        // When signed in with no tech details, the label falls back to "Account".
        _navAccountLabel.Text = st.SignedIn ? (st.Tech?.Name ?? "Account") : "Sign in";
        UpdateConnectCards();
        AccountChanged?.Invoke(st);
    }

    private Control BuildAccount()
    {
        var stack = new StackPanel { Spacing = 16, Margin = Ui.PageMargin, MaxWidth = 600, HorizontalAlignment = HorizontalAlignment.Left };
        stack.Children.Add(Ui.PageTitle("Account"));
        _accountPanel = new AccountPanel(_engine, ApplyAccount);
        _accountPanel.Apply(_account);
        stack.Children.Add(_accountPanel);
        _bizPanel = new BusinessPanel(_engine, ApplyBusiness);     // the business admin switch
        _bizPanel.Apply(_biz);
        stack.Children.Add(_bizPanel);
        // The software update card, when the update service runs.
        if (UpdateService.Shared is { } upd) stack.Children.Add(upd.Card());
        return new ScrollViewer { Content = stack };
    }

    // Connect on the local network (business version).

    public BusinessInfo Business => _biz;
    /// <summary>Computers found on the local network.</summary>
    public IReadOnlyList<LanComputer> LanComputers => _lan;

    /// <summary>The card listing them (null until Help someone is first built).</summary>
    public Border? LanCard => _lanCard;

    /// <summary>The card's status line (disabled version, none found).</summary>
    public string LanStatus => _lanStatus.Text ?? "";

    /// <summary>The business admin panel on the Account page.
    /// Created with the Account page.</summary>
    public BusinessPanel BusinessPage
    {
        get
        {
            if (_accountPage is null) _accountPage = BuildAccount();   // the page holds it
            return _bizPanel!;
        }
    }

    public async Task RefreshBusiness()
    {
        try
        {
            var b = await _engine.CallAsync<BusinessInfo>("business.status");
            ApplyBusiness(b ?? new BusinessInfo());
        }
        catch (EngineException) { /* the page keeps the last picture */ }
    }

    private void ApplyBusiness(BusinessInfo bi)
    {
        _biz = bi;
        _bizPanel?.Apply(bi);                       // the admin switch page
        // The LAN card shows once the business status is known.
        if (_lanCard is not null) _lanCard.IsVisible = bi.Status is not null;
        _bizLine.Text = bi.Status?.Line ?? "";
        _bizLine.Foreground = Ui.Brush(bi.Status?.Active == true ? "Good" : "Warn");
        if (bi.Status?.Active == true) _ = RefreshLan();
        else ApplyLan(new List<LanComputer>());     // off: no stale rows
        BusinessChanged?.Invoke(bi);
    }

    /// <summary>Look again. Fails quietly: the card shows a status line, not an error wall.</summary>
    private async Task RefreshLan()
    {
        try
        {
            var r = await _engine.CallAsync<List<LanComputer>>("lan.list");
            ApplyLan(r ?? new List<LanComputer>());
        }
        catch (EngineException ex)
        {
            // The old list is dropped on error, so rows and LanComputers never show computers the
            // last look could not confirm.
            _lan = new List<LanComputer>();   // never leave old rows live while showing an error
            RenderLan(ex.Message);
        }
    }

    /// <summary>The list of local computers changed.</summary>
    public event Action? LanChanged;

    private void ApplyLan(List<LanComputer> list) { _lan = list; RenderLan(null); }
    private void RenderLan(string? error)
    {
        RenderLanRows(error);
        // Empty text hides the status line and an empty list hides the rows, so the card never
        // shows blank gaps.
        _lanStatus.IsVisible = !string.IsNullOrEmpty(_lanStatus.Text);
        _lanRows.IsVisible = _lanRows.Children.Count > 0;
        LanChanged?.Invoke();
    }
    private void RenderLanRows(string? error)
    {
        _lanRows.Children.Clear();
        // An inactive business shows only its own message, and any error or empty-list text is set
        // aside.
        if (_biz.Status is { Active: false } off) { _lanStatus.Text = off.Message ?? ""; return; }
        if (error is not null) { _lanStatus.Text = error; return; }
        _lanStatus.Text = _lan.Count == 0
            ? "No computers found yet. On the computer you want to help, remote access must be ON " +
              "— it then shows up here within a few seconds."
            : "";
        foreach (var c in _lan) _lanRows.Children.Add(LanRow(c));
    }

    private Control LanRow(LanComputer c)
    {
        // One row: online dot, name and address, site badge, Connect.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("18,*,Auto,Auto"), Margin = new Thickness(0, 2) };
        row.Children.Add(new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 9, Height = 9, Fill = Ui.Brush(c.Online ? "Good" : "Line"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(Ui.Text(c.Name, 14, FontWeight.SemiBold));
        info.Children.Add(new TextBlock { Text = $"{c.Addr}{(c.Online ? " · online" : " · offline")}", Classes = { "muted" } });
        Grid.SetColumn(info, 1);
        row.Children.Add(info);
        if (c.SameSite)
        {
            // The site badge: a ✓ site mark where the computer carries the company's site policy.
            var sb = new Border { Background = Ui.Brush("GoodBg"), BorderBrush = Ui.Brush("GoodLine"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2), Margin = new Thickness(8, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = Ui.Text("✓ site", 11.5, FontWeight.SemiBold, Ui.Brush("Good")) };
            ToolTip.SetTip(sb, "This computer has your company's site policy.");
            Grid.SetColumn(sb, 2);
            row.Children.Add(sb);
        }
        var btn = Ui.Btn("Connect", "primary", () => ConnectLan(c));
        // Offline computers keep their row, but their Connect button is disabled.
        btn.IsEnabled = c.Online;
        btn.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(btn, $"Connect to {c.Name}");
        Grid.SetColumn(btn, 3);
        row.Children.Add(btn);
        return row;
    }

    /// <summary>The row's Connect button: a direct LAN connect with the computer's key pinned,
    /// its name as the tab's label; the technician's own name comes from the form.</summary>
    public Task<ViewSession?> ConnectLan(LanComputer c) => Connect(new { direct = c.Addr, hostKey = c.Pub, label = c.Name });
    private Control BuildLanCard()
    {
        // "Computers on this network", with the Remote Desktop difference as a tooltip.
        var inner = new StackPanel { Spacing = 8 };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        titleRow.Children.Add(Ui.Icon("IconNetwork", 18, Ui.Brush("BrandRed")));
        titleRow.Children.Add(Ui.Text("Computers on this network", 15, FontWeight.SemiBold, Ui.Brush("Heading")));
        var rdpTip = new TextBlock { Text = "Not like Remote Desktop ⓘ", Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        ToolTip.SetTip(rdpTip, RdpNote);
        titleRow.Children.Add(rdpTip);
        inner.Children.Add(titleRow);
        inner.Children.Add(_bizLine);
        inner.Children.Add(new TextBlock
        {
            Text = "Obletia Business on your own network: no internet needed. The person at the computer still accepts, and keeps their screen while you help.",
            Classes = { "muted" }, TextWrapping = TextWrapping.Wrap,
        });
        inner.Children.Add(_lanRows);
        inner.Children.Add(_lanStatus);
        _lanCard = Ui.Card(inner);
        // This is the same rule ApplyBusiness applies, for a card built after the status arrived.
        _lanCard.IsVisible = _biz.Status is not null;   // hidden until the business status is known
        return _lanCard;
    }

    /// <summary>The live code's plaintext; null with no code.</summary>
    public string? SupportCode => _code?.Code;
    /// <summary>The id of the same code, used to wait for it and to cancel it.</summary>
    public string? SupportCodeId => _code?.CodeId;

    /// <summary>The code card's status text.</summary>
    public string CodeStatus => _codeStatus.Text ?? "";
    /// <summary>Dorbenor ID card status.</summary>
    public string DorbenorIdStatus => _ridStatus.Text ?? "";
    /// <summary>The Dorbenor ID field.</summary>
    public TextBox DorbenorIdBox => _rid;
    public Button DorbenorIdConnect => _ridConnect;
    public Button CodeCreateButton => _codeCreate;
    /// <summary>The code card's cancel button.</summary>
    public Button CodeCancelButton => _codeCancel;

    /// <summary>The last cancel's round trip; await before stopping the engine.</summary>
    public Task? LastCancel { get; private set; }
    /// <summary>The "Advanced: connect by address and key" expander.</summary>
    public Expander Advanced => _advanced;
    /// <summary>The last code wait; await before stopping the engine.</summary>
    public Task<ViewSession?>? CodeWait { get; private set; }

    /// <summary>Digits only.</summary>
    private static string Digits(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());
    /// <summary>Digits in groups of three, separated by spaces.</summary>
    public static string Group3(string digits) =>
        string.Join(" ", Enumerable.Range(0, (digits.Length + 2) / 3).Select(i => digits.Substring(i * 3, Math.Min(3, digits.Length - i * 3))));
    private void UpdateConnectCards()
    {
        bool signed = _account.SignedIn;
        // Connect is enabled only when signed in and the field holds exactly nine digits. Both the
        // typing handler and account changes call this.
        _ridConnect.IsEnabled = signed && Digits(_rid.Text).Length == 9;
        // Both cards need a signed-in account.
        _rid.IsEnabled = signed; _codeCreate.IsEnabled = signed;
        // Signed out, each card says why; signing in clears exactly that prompt.
        if (!signed) { _ridStatus.Text = "Sign in to connect by Dorbenor ID."; if (_code is null) _codeStatus.Text = "Sign in to give a support code."; }
        else { if (_ridStatus.Text == "Sign in to connect by Dorbenor ID.") _ridStatus.Text = ""; if (_codeStatus.Text == "Sign in to give a support code.") _codeStatus.Text = ""; }
    }
    private Control BuildHelp()
    {
        var stack = new StackPanel { Spacing = 16, Margin = Ui.PageMargin, MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left };
        var header = new DockPanel();
        _signedInStrip.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(_signedInStrip, Dock.Right);
        header.Children.Add(_signedInStrip);
        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        title.Children.Add(Ui.PageTitle("Help someone"));
        // Why it is not Remote Desktop: an (i) tooltip on the heading.
        var help = Ui.Icon("IconInfo", 16, Ui.Brush("Muted"));
        ToolTip.SetTip(help, RdpNote);
        AutomationProperties.SetName(help, "Why it's different from Remote Desktop");
        title.Children.Add(help);
        header.Children.Add(title);
        stack.Children.Add(header);
        // Computers on this network — shown above the Dorbenor ID card.
        stack.Children.Add(BuildLanCard());
        _helpSignIn = new AccountPanel(_engine, ApplyAccount, compact: true);   // only shown while signed out
        _helpSignIn.Apply(_account);
        stack.Children.Add(_helpSignIn);
        var recent = new RecentPanel(Reconnect)
        {
            Wake = WakeRecent,
        };
        stack.Children.Add(recent);
        Recent = recent;
        recent.Refresh();

        var byId = new StackPanel { Spacing = 8 };
        byId.Children.Add(CardTitle("IconRemote", "Connect by Dorbenor ID"));
        byId.Children.Add(new TextBlock { Text = "The 9-digit number on the customer's Obletia screen. Their remote-access switch must be ON.", Classes = { "muted" }, TextWrapping = TextWrapping.Wrap });
        _rid.TextChanged += (_, _) => {
            // Setting _rid.Text below raises TextChanged again. The _formatting flag stops that
            // nested call from reformatting a second time.
            if (_formatting) return;
            // Any pasted text is cut to the first nine digits. For example, "482-913-557-12"
            // becomes "482913557".
            _formatting = true; var d = Digits(_rid.Text); if (d.Length > 9) d = d[..9];
            // The field is written back only when it differs, and the caret moves to the end. For
            // example, "482913" is shown as "482 913".
            var f = Group3(d); if (_rid.Text != f) { _rid.Text = f; _rid.CaretIndex = f.Length; }
            _formatting = false; UpdateConnectCards();
        };
        _rid.KeyDown += (_, e) => { if (e.Key == Key.Enter && _ridConnect.IsEnabled) { e.Handled = true; _ = ConnectById(); } };
        _ridConnect.Click += (_, _) => _ = ConnectById();
        _ridConnect.VerticalAlignment = VerticalAlignment.Top;
        var ridRow = new DockPanel();
        DockPanel.SetDock(_ridConnect, Dock.Right);
        _ridConnect.Margin = new Thickness(8, 0, 0, 0);
        ridRow.Children.Add(_ridConnect);
        ridRow.Children.Add(_rid);
        byId.Children.Add(ridRow);
        byId.Children.Add(_ridStatus);

        var byCode = new StackPanel { Spacing = 8 };
        byCode.Children.Add(CardTitle("IconKey", "Give a support code"));
        byCode.Children.Add(new TextBlock { Text = "For someone without a Dorbenor ID at hand: read them the code. They type it on their Obletia screen.", Classes = { "muted" }, TextWrapping = TextWrapping.Wrap });
        _codeBig.Foreground = Ui.Brush("BrandRedDark");
        byCode.Children.Add(_codeBig);
        byCode.Children.Add(_codeTimer);
        _codeCreate.Click += (_, _) => _ = CreateSupportCode();
        _codeCancel.Click += (_, _) => _ = CancelSupportCode();
        _codeCancel.IsVisible = false;
        var codeActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        codeActions.Children.Add(_codeCreate);
        codeActions.Children.Add(_codeCancel);
        byCode.Children.Add(codeActions);
        byCode.Children.Add(_codeStatus);

        // The two entry options side by side.
        var pair = new Grid { ColumnDefinitions = new ColumnDefinitions("*,14,*") };
        var left = Ui.Card(byId); var right = Ui.Card(byCode);
        Grid.SetColumn(right, 2);
        pair.Children.Add(left); pair.Children.Add(right);
        stack.Children.Add(pair);

        // Connect by address and key, collapsed by default, above the status line.
        var section = new StackPanel { Spacing = 14, Margin = new Thickness(0, 8, 0, 0) };
        var you = new StackPanel { Spacing = 6 };
        you.Children.Add(Ui.Text("You (when not signed in)", 15, FontWeight.SemiBold, Ui.Brush("Heading")));
        you.Children.Add(new TextBlock { Text = "Shown on the other computer's prompt as \"Not verified\". Signed in, the prompt shows your verified card instead.", Classes = { "muted" }, TextWrapping = TextWrapping.Wrap });
        you.Children.Add(Row("Name", _name));
        you.Children.Add(Row("Company", _company));
        section.Children.Add(Ui.Card(you));

        var lan = new StackPanel { Spacing = 6 };
        lan.Children.Add(Ui.Text("Connect on the local network", 15, FontWeight.SemiBold, Ui.Brush("Heading")));
        lan.Children.Add(new TextBlock { Text = "Business edition and office networks: the computer's IP address, no internet needed. Its remote-access switch must be ON.", Classes = { "muted" }, TextWrapping = TextWrapping.Wrap });
        lan.Children.Add(Row("Address", _ip));
        lan.Children.Add(Row("Key", _key));
        lan.Children.Add(Row("Tab name", _label));
        lan.Children.Add(Ui.Btn("Connect", "primary", () => Connect(new { direct = _ip.Text?.Trim(), hostKey = _key.Text?.Trim() })));
        section.Children.Add(Ui.Card(lan));

        var byKey = new StackPanel { Spacing = 6 };
        byKey.Children.Add(Ui.Text("Connect by endpoint and key", 15, FontWeight.SemiBold, Ui.Brush("Heading")));
        byKey.Children.Add(new TextBlock { Text = "Through the Harbor Lane relay (Sydney), direct when possible, with the computer's key pinned.", Classes = { "muted" }, TextWrapping = TextWrapping.Wrap });
        byKey.Children.Add(Row("Endpoint", _endpoint));
        byKey.Children.Add(Row("Key", _rkey));
        // A blank endpoint is sent as null. The engine is then left to find the computer from its
        // key.
        byKey.Children.Add(Ui.Btn("Connect", "primary", () => Connect(new { endpoint = NullIfEmpty(_endpoint.Text), hostKey = _rkey.Text?.Trim() })));
        section.Children.Add(Ui.Card(byKey));
        _advanced.Content = section;
        stack.Children.Add(_advanced);

        stack.Children.Add(_connStatus);
        UpdateConnectCards();
        var scroll = new ScrollViewer { Content = stack };
        // Navigating away ends a support code prompt.
        scroll.DetachedFromVisualTree += (_, _) => _ = CancelSupportCode();
        return scroll;
    }

    private static Control CardTitle(string icon, string text)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        sp.Children.Add(Ui.Icon(icon, 18, Ui.Brush("BrandRed")));
        sp.Children.Add(Ui.Text(text, 15, FontWeight.SemiBold, Ui.Brush("Heading")));
        return sp;
    }

    /// <summary>Empty field → absent value.</summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static Control Row(string label, Control field)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("90,*") };
        var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Classes = { "muted" } };
        g.Children.Add(l);
        Grid.SetColumn(field, 1);
        g.Children.Add(field);
        return g;
    }

    public RecentPanel? Recent { get; private set; }

    /// <summary>Connect to a recent entry again, the way it connected before.</summary>
    public Task Reconnect(RecentEntry e) => e.Kind switch
    {
        "id" => ConnectById(e.Target),
        "lan" => Connect(new { direct = e.Target, hostKey = e.HostKey }),
        _ => Connect(new { endpoint = e.Target, hostKey = e.HostKey }),
    };

    // Connect by Dorbenor ID: the ID is the target, the rest is one call.
    private static string Sentence(string s) => s.Length == 0 ? s
        : (char.ToUpperInvariant(s[0]) + s[1..]) + (s.EndsWith('.') ? "" : ".");
    public async Task<ViewSession?> ConnectById(string? id = null)
    {
        if (id is not null) _rid.Text = id;
        var digits = Digits(_rid.Text);
        // An id that is not nine digits is rejected before the button is disabled. The finally
        // block is therefore never reached for it, and the button state stays as it was.
        if (digits.Length != 9) { _ridStatus.Text = "A Dorbenor ID is 9 digits."; return null; }
        _ridConnect.IsEnabled = false;
        LastConnectError = null;
        _ridStatus.Text = "Asking the computer… the person there has to accept.";
        try
        {
            // The nine digits are sent without the display spaces.
            var vs = await _engine.CallAsync<ViewSession>("view.connect", WithWant(new { id = digits }), ConnectTimeout);
            RecentStore.Record("id", digits, null, string.IsNullOrEmpty(vs.Label) == false ? vs.Label : vs.Host);
            _ridStatus.Text = "";
            _rid.Text = "";
            // The free-time start is taken when this reply lands, not from the server.
            // FreeTimeLeftText measures elapsed time from here.
            if (vs.FreeTime is { } ft) { _lastFree = ft; _lastFreeStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); _lastFreeEnds = vs.EndsAt; }
            Open(vs, ("id", digits));
            return vs;
        }
        catch (EngineException ex)
        {
            // Password errors are reworded into sentence form (capitalized, ending in a period).
            // Unknown codes show the engine's message unchanged.
            _ridStatus.Text = ex.Code switch
            {
                "not_found" or "unknown_id" => "No computer has that Dorbenor ID. Check the number with the customer.",
                "locked" => "Too many unknown Dorbenor IDs: try again in 15 minutes.",
                "cancelled" => "Cancelled.",
                "password_wrong" or "password_locked" or "password_timeout" or "password_off" => Sentence(ex.Message),
                _ => ex.Message,
            };
            // This opens the plans screen on top of the status line already set. The status text
            // still records the failure.
            if (ex.Code == "free_time_used") Owner?.ShowUpgrade(ex.Offer);   // the plans screen, in place
            // The failure framing is kept for dialogs that closed before the call finished, and
            // ConnStatus-style readers can query it afterwards.
            LastConnectError = _ridStatus.Text;
            return null;
        }
        finally { UpdateConnectCards(); }
    }

    // Give a support code.
    public async Task CreateSupportCode()
    {
        // A live code is cancelled with a reason, so CancelSupportCode skips its "cancelled"
        // status line and the card moves straight to the new code.
        if (_code is not null) await CancelSupportCode("New code");
        // Bumping the generation before the create call means a wait still running for an older
        // code sees a mismatch and leaves the card alone. Only the wait whose generation still
        // equals _codeGen may clear the card or write its status.
        int gen = ++_codeGen;     // a wait may clear the card only while it is still that code
        _codeCreate.IsEnabled = false;
        _codeStatus.Text = "";
        CodeInfo code;
        try { code = await _engine.CallAsync<CodeInfo>("code.create"); }
        catch (EngineException ex)
        {
            _codeStatus.Text = ex.Message;
            UpdateConnectCards();
            return;
        }
        _code = code;
        _codeBig.Text = Group3(code.Code);
        _codeBig.IsVisible = _codeTimer.IsVisible = true;
        _codeCreate.Content = "New code";
        _codeCreate.Classes.Remove("primary");
        _codeCancel.IsVisible = true;
        _codeStatus.Text = "Waiting for the customer to type it…";
        _codeTick?.Stop();
        _codeTick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _codeTick.Tick += (_, _) => TickTimer();
        TickTimer();
        _codeTick.Start();
        UpdateConnectCards();

        // Wait for the customer to use the code.
        CodeWait = WaitForCode(code, gen);
        // CodeWait is stored before the await, so closing paths can await the same wait before
        // stopping the engine.
        await CodeWait;

        void TickTimer()
        {
            // A code past its expiry shows 0:00 rather than a negative time. For example, 95 s
            // left shows "Expires in 1:35".
            var left = DateTimeOffset.FromUnixTimeSeconds(code.Exp) - DateTimeOffset.UtcNow;
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            _codeTimer.Text = $"Expires in {(int)left.TotalMinutes}:{left.Seconds:00}";
        }
    }

    // The wait runs up to eleven minutes, longer than the code lives.
    private async Task<ViewSession?> WaitForCode(CodeInfo code, int gen)
    {
        try
        {
            // The timeout is eleven minutes, longer than a code lives, so the engine's own expiry
            // ends the wait with "expired" before this cap fires.
            var vs = await _engine.CallAsync<ViewSession>("code.wait", WithWant(new { codeId = code.CodeId }), TimeSpan.FromMinutes(11));
            if (gen == _codeGen)                 // not cancelled meanwhile
            {
                ClearCode();
                _codeStatus.Text = $"{vs.Label} joined with code {Group3(code.Code)} ✓";
            }
            // The wait opens the session even when the generation no longer matches. The customer
            // has already joined, so dropping the session would leave it running with no tab.
            Open(vs);                             // the session is still real after a cancel: open it
            return vs;
        }
        catch (EngineException ex)
        {
            // A cancelled or replaced code already had its status written by CancelSupportCode or
            // by the new code. Overwriting it with this error would show the wrong code's outcome.
            if (gen != _codeGen) return null;     // cancelled or replaced: state already told
            ClearCode();
            _codeStatus.Text = ex.Code == "expired" || ex.Message == "expired"
                ? $"Code {Group3(code.Code)} expired before the customer used it. Make a new one."
                : ex.Message;
            return null;
        }
    }

    /// <summary>Cancel the support code. Effective at once: the state is cleared here and now,
    /// and the engine is told in the background. Returns that call's task so closing paths can
    /// await it; bumping the generation detaches a running wait from this card.</summary>
    public Task CancelSupportCode(string? why = null)
    {
        var c = _code;
        // With no live code this hands back the earlier cancel's task, or a completed one. Callers
        // that close the app can then always await the result, and a second cancel never sends a
        // second code.cancel.
        if (c is null) return LastCancel ?? Task.CompletedTask;   // nothing live: the earlier cancel owns the call
        // The generation is bumped before the state is cleared, so a code.wait that returns or
        // fails afterwards finds gen != _codeGen. It then skips ClearCode and keeps the cancel
        // message.
        _codeGen++;
        ClearCode();
        if (why is null) _codeStatus.Text = $"Code {Group3(c.Code)} cancelled. It no longer works.";
        return LastCancel = Cancel(c.CodeId);
    }
    private async Task Cancel(string codeId)
    {
        // Any failure is swallowed, so the task returned from CancelSupportCode never faults when
        // awaited.
        try { await _engine.CallAsync("code.cancel", new { codeId }, TimeSpan.FromSeconds(40)); }
        catch (Exception) { /* offline: the code lapses on its own */ }
    }

    /// <summary>The card loses every sign of a live support code.</summary>
    private void ClearCode()
    {
        _codeTick?.Stop();
        _code = null;
        _codeCancel.IsVisible = false;
        _codeBig.IsVisible = _codeTimer.IsVisible = false;
        _codeCreate.Content = "Create a support code";
        if (!_codeCreate.Classes.Contains("primary")) _codeCreate.Classes.Add("primary");
        UpdateConnectCards();
    }
    /// <summary>Connect options carry `want` (all permissions), the tech's name and company, and the connect preferences.</summary>
    private System.Text.Json.Nodes.JsonObject WithWant(object target)
    {
        // The target is serialized first, so its own fields take precedence. The ??= assignments
        // below only fill name, company, mode and quality when the target has not set them.
        var o = System.Text.Json.JsonSerializer.SerializeToNode(target, Json.Options)!.AsObject();
        o["want"] = System.Text.Json.JsonSerializer.SerializeToNode(Perms.All, Json.Options);
        o["name"] ??= _name.Text;                                       // form value, unless the target names itself
        o["company"] ??= _company.Text;
        // Connect-mode preference; empty is omitted.
        var prefs = AppPrefs.Current;
        if (!string.IsNullOrEmpty(prefs.ConnectMode)) o["mode"] ??= prefs.ConnectMode;
        var q = prefs.Quality;                                          // empty or auto is the default
        // A null, empty or "auto" quality is left out of the options, so the engine applies its
        // default.
        if (q is not null and not "" and not "auto") o["quality"] ??= q;
        return o;
    }

    /// <summary>The offline badge's action: send a wake-up to the recent computer.</summary>
    public async Task WakeRecent(RecentEntry e)
    {
        var (mac, relay) = RecentPanel.WakeTarget(e);
        _connStatus.Text = $"Waking {(string.IsNullOrWhiteSpace(e.Name) ? e.Display : e.Name)}…";
        try
        {
            var r = await Obletia.Core.FeatureCommands.WakeAsync(_engine, mac, null, relay, null);
            _connStatus.Text = $"Wake-up sent through {r.Via}. Give it a minute to start, then connect.";
        }
        catch (EngineException ex) { _connStatus.Text = ex.Message; }
    }

    /// <summary>The long connect wait's budget: covers the person's decision window, so the
    /// engine's own timeout governs and no outer cap fires first.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromMinutes(11);
    /// <summary>The failure framing of the last connect attempt, for dialogs that closed
    /// before it settled.</summary>
    public string? LastConnectError { get; private set; }

    /// <summary>The remaining free time today, from the last connect's free-time view;
    /// the countdown runs since that view landed and stops at the session's end.</summary>
    public string FreeTimeLeftText()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The countdown stops at the session's end. For example, with start 1000, end 1600 and now
        // 2000, the elapsed time is 600 s rather than 1000 s. With no end recorded (0), it runs up
        // to now.
        long until = _lastFreeEnds > 0 ? Math.Min(now, _lastFreeEnds) : now;
        return Guest.LeftToday(_lastFree, until - _lastFreeStart, now);
    }

    public async Task<ViewSession?> Connect(object target)
    {
        var node = WithWant(target);
        // A non-blank tab label always overwrites any label the target carried.
        if (!string.IsNullOrWhiteSpace(_label.Text)) node["label"] = _label.Text.Trim();
        _connStatus.Text = "Asking the computer… the person there has to accept.";
        LastConnectError = null;
        try
        {
            var vs = await _engine.CallAsync<ViewSession>("view.connect", node, ConnectTimeout);
            // Recents: the target, the way it connected, and the name it was given.
            string? hostKey = node["hostKey"]?.ToString();
            (string, string)? recent = null;
            var lanDirect = node["direct"]?.ToString();
            // A LAN address takes precedence over an endpoint for the recents record. A connect
            // that has neither, such as a plain target with no direct or endpoint field, is not
            // recorded and gets no thumbnail.
            if (lanDirect is { Length: > 0 }) { RecentStore.Record("lan", lanDirect, hostKey, vs.Host); recent = ("lan", lanDirect); }
            else if (node["endpoint"]?.ToString() is { Length: > 0 } ep) { RecentStore.Record("endpoint", ep, hostKey, vs.Host); recent = ("endpoint", ep); }
            _connStatus.Text = "";
            Open(vs, recent);
            return vs;
        }
        catch (EngineException ex)
        {
            _connStatus.Text = ex.Code == "cancelled" ? "Cancelled." :
                ex.Code?.StartsWith("password_") == true ? Sentence(ex.Message) : ex.Message;
            LastConnectError = _connStatus.Text;
            return null;
        }
    }

    /// <summary>The last connect's free-time payload; untouched by refusals.</summary>
    private FreeTime? _lastFree;
    private long _lastFreeStart, _lastFreeEnds;               // when today's free time began counting, and when the session ends regardless

    private void Open(ViewSession vs, (string kind, string value)? recent = null)
    {
        var view = new SessionView(_engine, vs, this);
        // Using the indexer means a repeated session id replaces the map entry, but the earlier
        // tab stays in the tab control.
        _sessions[vs.Id] = view;
        // Only connects with a recents entry get their thumbnail tracked. Code sessions pass no
        // recent, so nothing is watched or captured for them.
        if (recent is { } r) { _recentOf[vs.Id] = r; RecentThumbs.Watch(view.Screen, r.kind, r.value); }   // the recent's thumbnail follows the frames
        var item = new TabItem { Header = vs.Label, Content = view, Tag = vs.Id };
        _tabs.Items.Add(item);
        _tabs.SelectedItem = item;
        ShowRemote();
        SessionOpened?.Invoke(vs);
    }

    private readonly Dictionary<string, (string kind, string value)> _recentOf = new();

    public void ShowRemote()
    {
        Select(_navRemote);
        // With no sessions an empty-state page shows, so the tab control is never shown empty.
        _page.Content = _tabs.ItemCount > 0 ? _tabs : EmptyRemote();
    }

    /// <summary>Switches to a session's tab (click on the session bar).</summary>
    public void ShowSession(SessionView v)
    {
        var item = _tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Content == v);
        // The session may have been closed before this call, so a missing tab is ignored.
        if (item is null) return;       // the session was closed meanwhile
        _tabs.SelectedItem = item;
        ShowRemote();
    }

    private Control EmptyRemote()
    {
        var sp = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, MaxWidth = 380 };
        var glyph = new Border { Width = 64, Height = 64, CornerRadius = new CornerRadius(18),
            Background = Ui.Brush("BrandTint"), HorizontalAlignment = HorizontalAlignment.Center,
            Child = new PathIcon { Data = (Avalonia.Application.Current!.FindResource("IconRemote") as Geometry)!,
                Width = 28, Height = 28, Foreground = Ui.Brush("BrandRed") } };
        sp.Children.Add(glyph);
        sp.Children.Add(new TextBlock { Text = "No open sessions", Classes = { "title" }, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) });
        sp.Children.Add(new TextBlock { Text = "Connect from Help someone, or with + in the title bar. Each session opens as a tab up there, like a browser.",
            Classes = { "muted" }, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        var go = Ui.IconBtn("IconPlus", "Connect to a computer", "primary", ShowHelp);
        go.HorizontalAlignment = HorizontalAlignment.Center;
        go.Margin = new Thickness(0, 8, 0, 0);
        sp.Children.Add(go);
        return sp;
    }

    /// <summary>
    /// Events are posted to the UI thread by the engine handler in the constructor, so this runs on
    /// the UI thread and can touch controls directly.
    /// </summary>
    private void OnEvent(string name, JsonNode? d)
    {
        // Account, business, LAN belong to the view, not to a session.
        if (name == "account") { ApplyAccount(System.Text.Json.JsonSerializer.Deserialize<AccountStatus>(d, Json.Options) ?? new AccountStatus()); return; }
        if (name == "business") { ApplyBusiness(System.Text.Json.JsonSerializer.Deserialize<BusinessInfo>(d, Json.Options) ?? new BusinessInfo()); return; }
        if (name == "lan") { ApplyLan(System.Text.Json.JsonSerializer.Deserialize<List<LanComputer>>(d, Json.Options) ?? new List<LanComputer>()); return; }
        var id = d?["session"]?.ToString();
        // Session events for an id not in _sessions are dropped. This covers events that arrive
        // after Closed has removed the session.
        if (id is null || !_sessions.TryGetValue(id, out var v)) return;
        switch (name)
        {
            case "view.chat":
                v.Chat.Received(v.Info.Host, d?["text"]?.ToString() ?? "");
                break;
            case "view.perms":
                v.SetGranted(System.Text.Json.JsonSerializer.Deserialize<Perms>(d?["granted"], Json.Options) ?? new Perms());
                break;
            case "view.blank":
                // The null-forgiving operator assumes these events always carry a payload. Since
                // the session id was read from d, d is non-null here.
                v.Features.OnBlank(d!);
                break;
            case "view.screen":
                v.ScreenWait.OnScreen(d!);
                break;
            case "view.ended":
                Closed(id, d?["reason"]?.ToString());
                break;
        }
    }

    internal void Closed(string id, string? reason = null)
    {
        // The id is removed first, so a second close of the same session (a view.ended event after
        // a local close, say) returns here. Its screen and features are then never stopped twice,
        // and no second "ended" message appears.
        if (!_sessions.Remove(id, out var v)) return;
        // The closing frame becomes the recent's thumbnail.
        if (_recentOf.Remove(id, out var rec)) RecentThumbs.Capture(v.Screen, rec.kind, rec.value);
        v.Screen.Stop();
        v.Features.Stop();                     // mic, audio player, recorder: never orphan them
        _engine.Event -= v.OnRecording;
        _engine.Event -= v.OnBadge;
        var item = _tabs.Items.OfType<TabItem>().FirstOrDefault(t => (string?)t.Tag == id);
        if (item is not null) _tabs.Items.Remove(item);
        UpdateRemoteBadge();
        UpdateMenuLayout();
        PageChanged?.Invoke();
        // A reason that starts with "ended" is used as the sentence ending. For example, "ended by
        // the customer" gives "Session with X ended by the customer." Any other reason follows
        // "ended: ".
        _connStatus.Text = string.IsNullOrEmpty(reason)
            ? "Session with " + v.Info.Label + " ended."
            : reason.StartsWith("ended", StringComparison.OrdinalIgnoreCase) ? $"Session with {v.Info.Label} {reason}."
            : "Session with " + v.Info.Label + " ended: " + reason;
        // The two seconds of slack count a session that ends up to 2 s before its free-time end as
        // ended by the limit. For example, with an end of 1000 and a close seen at 998, it still
        // shows the free-time message and the plans screen.
        if (Guest.EndsAt(v.Info) is { } gt && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= gt - 2)
        {
            // The session ended at its free-time limit.
            _connStatus.Text = "Your free session with " + v.Info.Label + " has ended: today's free 15 minutes are up.";
            // The plans screen in place of whatever was up.
            Owner?.ShowUpgrade();
        }
        SessionEnded?.Invoke(_connStatus.Text);
        // The last tab closing sends the page back to Help someone, so the page area never rests
        // on an empty tab control.
        if (_tabs.ItemCount == 0) ShowHelp();
    }
}
