/*
 * The window starts empty and, once opened, runs StartAsync: it shows a waiting line, reaches the
 * engine through EngineHost, and builds the privacy view. In QuickSupport that view alone fills
 * the page host; otherwise the technician and home views are built and home is shown. Overlays
 * (settings, upgrade, password, Mac setup) are added to _root over both rows and removed by their
 * own close events, with a field tracking the live one of each. Closing is cancelled once so the
 * async cleanup can run, then the window closes itself again.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Obletia.App.Views;
using Obletia.Core;

namespace Obletia.App;

/// <summary>
/// The one window: the title bar with the session tabs above a page host that shows home (this
/// computer and Connect) or the technician's view; Settings, the upgrade sheet and the password
/// prompt come over both as overlays. QuickSupport shows the privacy view alone.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Row 0 is the title bar and row 1 the page host; overlays span both rows so they cover the
    /// whole window.
    /// </summary>
    private readonly Grid _root = new() { RowDefinitions = new RowDefinitions("Auto,*") };
    private readonly TitleBar _titleBar;
    private readonly ContentControl _page = new();
    private EngineClient? _engine;
    private PrivacyView? _privacy;
    private TechView? _tech;
    private HomeView? _home;
    private DrawOverlay? _draw;
    private SettingsView? _settings;
    private UpgradeSheet? _upgrade;
    private PasswordPromptView? _password;
    /// <summary>
    /// The size from the last time the window was Normal, saved on close in place of the maximized
    /// size; null until one is saved or seen.
    /// </summary>
    private double? _normalWidth, _normalHeight;
    /// <summary>
    /// _closing keeps a second close request from running the cleanup twice; _closed lets the final
    /// Close() through.
    /// </summary>
    private bool _closing, _closed;

    public EngineClient? Engine => _engine;
    public PrivacyView? Privacy => _privacy;
    public TechView? Tech => _tech;
    public HomeView? Home => _home;
    public SettingsView? Settings => _settings;
    public DrawOverlay? Draw => _draw;

    /// <summary>The start: the engine reached and the views built (or the failure shown).</summary>
    public Task Started { get; private set; } = Task.CompletedTask;

    public MainWindow()
    {
        Title = "Obletia";
        Background = Ui.Brush("PageBg");
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaTitleBarHeightHint = TitleBar.BarHeight;
        // Windows: TitleBar draws its own caption buttons; macOS keeps the traffic lights.
        if (OperatingSystem.IsWindows()) ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.NoChrome;

        var prefs = AppPrefs.Current;
        // Both saved sizes must be present, or the default size stays.
        if (prefs.WindowWidth is { } w && prefs.WindowHeight is { } h) { Width = w; Height = h; }
        if (prefs.WindowMaximized) WindowState = WindowState.Maximized;
        _normalWidth = prefs.WindowWidth;
        _normalHeight = prefs.WindowHeight;
        PropertyChanged += (_, e) =>
        {
            // Only Normal-state sizes are kept, so maximizing doesn't overwrite the size to
            // restore.
            if (e.Property == ClientSizeProperty && WindowState == WindowState.Normal)
            { _normalWidth = ClientSize.Width; _normalHeight = ClientSize.Height; }
        };

        _titleBar = new TitleBar(this, tabs: !QuickSupport.Enabled, title: QuickSupport.Enabled ? "QuickSupport" : null);
        _titleBar.HomeRequested += ShowHome;
        _titleBar.NewTabRequested += () => { ShowTech(); _tech?.ShowHelp(); };
        Grid.SetRow(_page, 1);
        _root.Children.Add(_titleBar);
        _root.Children.Add(_page);
        Content = _root;

        // Tunnel, and handled keys too: the remote picture marks every key handled.
        AddHandler(KeyDownEvent, OnShortcut, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Started is replaced at each start, including each Try again.
        Opened += (_, _) => Started = StartAsync();
    }

    /// <summary>
    /// Without the null check, the empty page before start would match the null _home. The privacy
    /// view counts as home because in QuickSupport it is the page itself.
    /// </summary>
    private bool HomeShowing => _page.Content is not null && (_page.Content == _home || _page.Content == _privacy);
    private bool TechShowing => _tech is not null && _page.Content == _tech;

    /// <summary>Reach the engine and build the views; a failure is shown with a way to try again.</summary>
    private async Task StartAsync()
    {
        ShowMessage("Starting Obletia…", retry: false);
        EngineClient engine;
        // Only an EngineException is shown with Try again; _engine stays null, so ShowHome,
        // OpenSettings and the password prompt do nothing until a start succeeds.
        try { engine = await EngineHost.ConnectAsync(); }
        catch (EngineException e) { ShowMessage(e.Message, retry: true); return; }
        _engine = engine;
        if (!QuickSupport.Enabled) UpdateService.Start(engine);

        var privacy = _privacy = new PrivacyView(engine);
        privacy.HelpSomeone += () => { ShowTech(); _tech?.ShowHelp(); };
        // HomeShowing is read when each prompt arrives, so the attention reflects whether home is
        // in view at that moment.
        privacy.PromptShown += p => IncomingAttention.Show(this, p, inView: HomeShowing,
            show: () => { CloseOverlays(); ShowHome(); privacy.RefreshPrompt(); },
            decline: () => _ = privacy.Answer(false, new Perms()));
        privacy.PromptClosed += () => IncomingAttention.Done(this);
        privacy.Chat.Arrived += () =>
        {
            var (from, text) = privacy.Chat.LastReceived;
            // A message with no sender name is attributed to "Your technician".
            ChatAttention.Customer(this, from ?? "Your technician", text, inView: HomeShowing && privacy.ChatVisible,
                openChat: () => { ShowHome(); privacy.SidePanelVisible = true; });
        };

        if (QuickSupport.Enabled)
        {
            // With no home or technician view, ShowHome and ShowTech return at once and the title
            // bar gets no tabs.
            _page.Content = privacy;
            // After the view is in the window: Apply titles the window through it.
            if (QuickSupport.Baked is { } b) QuickSupport.Apply(privacy, b);
            privacy.BrandingReceived += branding => QuickSupport.Apply(privacy, branding);
        }
        else
        {
            var tech = _tech = new TechView(engine) { Owner = this };
            _home = new HomeView(engine, privacy, tech, ShowTech);
            tech.ThisComputer += ShowHome;
            tech.SessionOpened += _ => { ShowTech(); RefreshTabs(); };
            tech.PageChanged += RefreshTabs;
            ShowHome();
        }

        // Screens is passed as a function, so the overlay reads the screens when it needs them,
        // not now.
        _draw = new DrawOverlay(engine, () => Screens);
        engine.Event += (name, data) =>
        {
            // ShowPassword changes window children, so it is posted to the UI thread rather than
            // run in the event handler.
            if (name == "view.password" && data?.Deserialize<PasswordRequest>(Json.Options) is { } req)
                Dispatcher.UIThread.Post(() => ShowPassword(req));
        };

        try { await privacy.StartAsync(); }
        catch (EngineException e) { ShowMessage(e.Message, retry: true); return; }
        // The Mac setup sheet is added only after the privacy view has its first status to check.
        if (MacSetupView.Needed(privacy.Status))
        {
            var setup = new MacSetupView(engine, privacy.Status);
            Grid.SetRowSpan(setup, 2);
            setup.CloseRequested += () => _root.Children.Remove(setup);
            setup.Panel.ScreenAsked += () => ChatAttention.BringForward(this);
            _root.Children.Add(setup);
        }
    }

    /// <summary>The start's state in the page host: a line, and Try again after a failure.</summary>
    private void ShowMessage(string text, bool retry)
    {
        var sp = new StackPanel { Spacing = 14, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(Ui.Text(text, 15));
        // Try again runs the whole start again, building the views anew.
        if (retry) sp.Children.Add(Ui.Btn("Try again", "primary", () => Started = StartAsync()));
        _page.Content = sp;
    }

    public void ShowHome()
    {
        if (_home is null) return;
        _page.Content = _home;
        _titleBar.SetTrailing(_home.TitleItems);
        RefreshTabs();
    }

    public void ShowTech()
    {
        if (_tech is null) return;
        _page.Content = _tech;
        _titleBar.SetTrailing(_tech.TitleItems);
        RefreshTabs();
    }

    /// <summary>The title bar's tabs: every session in the technician view's order.</summary>
    private void RefreshTabs()
    {
        if (_tech is null) return;
        // Only tabs holding a SessionView become title-bar tabs, each shown by its session's
        // TabHeader, in the technician view's order.
        var tabs = _tech.Tabs.Items.OfType<TabItem>().Select(t => t.Content).OfType<SessionView>().Select(v => (Control)v.TabHeader).ToList();
        // A tab is marked selected only while the technician view shows; otherwise the home flag
        // marks home.
        _titleBar.SetTabs(tabs, TechShowing ? _tech.ShowingSession?.TabHeader : null, HomeShowing);
    }

    public void OpenSettings(string? section = null)
    {
        if (_engine is null) return;
        if (_settings is null)
        {
            var s = _settings = new SettingsView(_engine, _privacy, _tech);
            Grid.SetRowSpan(s, 2);
            s.CloseRequested += () => { _root.Children.Remove(s); _settings = null; };
            _root.Children.Add(s);
        }
        // An open Settings is reused and only moved to the section; with no section it opens on
        // Account.
        _settings.Show(section ?? "Account");
    }

    public void ShowUpgrade(string? offer = null)
    {
        // While the sheet is up, another request is ignored, including its offer.
        if (_upgrade is not null) return;
        var sheet = _upgrade = new UpgradeSheet(offer);
        sheet.Done += () => { _root.Children.Remove(sheet); _upgrade = null; };
        _root.Children.Add(sheet);
    }

    private void ShowPassword(PasswordRequest req)
    {
        if (_engine is null) return;
        // A newer request replaces the open prompt, which is told it was closed first.
        if (_password is { } old) { old.Closed(); _root.Children.Remove(old); }
        var p = _password = new PasswordPromptView(_engine, req);
        // _password is cleared only if it still holds this prompt, so a replaced prompt's Done
        // can't drop its successor.
        p.Done += () => { _root.Children.Remove(p); if (_password == p) _password = null; };
        _root.Children.Add(p);
    }

    /// <summary>
    /// The password prompt is left open here.
    /// </summary>
    private void CloseOverlays()
    {
        if (_settings is { } s) { _root.Children.Remove(s); _settings = null; }
        if (_upgrade is { } u) { _root.Children.Remove(u); _upgrade = null; }
    }

    /// <summary>The shortcuts the tooltips promise.</summary>
    private void OnShortcut(object? sender, KeyEventArgs e)
    {
        // Modifiers are compared exactly, so "all" means Ctrl+Alt+Shift with nothing else held.
        const KeyModifiers all = KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Shift;
        var session = TechShowing ? _tech!.ShowingSession : null;
        if (e.Key == Key.B && e.KeyModifiers == KeyModifiers.Control && TechShowing)
            _tech!.ToggleMenu();
        else if (e.Key == Key.B && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift))
        {
            // Ctrl+Shift+B toggles the technician side panel, or the privacy side panel when home
            // shows a live session; otherwise the key is left alone.
            if (TechShowing) _tech!.ToggleSidePanel();
            else if (HomeShowing && _privacy is { InSession: true } p) p.ToggleSidePanel();
            else return;
        }
        else if (e.Key == Key.M && e.KeyModifiers == all && session is not null)
        {
            session.ToggleToolbar();
            // After the toolbar appears, focus goes to its first visible button, for keyboard use.
            if (session.ToolbarShown)
                session.Toolbar.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.IsEffectivelyVisible)?.Focus();
        }
        else if (e.Key == Key.S && e.KeyModifiers == all && session is not null)
            session.StatsShown = !session.StatsShown;
        else return;
        // Only a shortcut that acted is marked handled, so every other key still goes on to the
        // view below.
        e.Handled = true;
    }

    /// <summary>An orderly close: the window's size kept, a live support code cancelled, then the
    /// engine this window started stopped.</summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // A close that is the final one, or already cancelled elsewhere, is left as it is.
        if (_closed || e.Cancel) return;
        // Every other close is cancelled so the awaits below can finish before the window goes.
        e.Cancel = true;
        if (_closing) return;
        _closing = true;
        var prefs = AppPrefs.Current;
        prefs.WindowMaximized = WindowState == WindowState.Maximized;
        // The last Normal size is saved, so a maximized window reopens maximized over that size.
        if (_normalWidth is { } w && _normalHeight is { } h) { prefs.WindowWidth = w; prefs.WindowHeight = h; }
        prefs.Save();
        if (_tech is { } tech)
        {
            await tech.CancelSupportCode();
            // The code wait gets at most 2 seconds, so closing can't hang on it.
            if (tech.CodeWait is { } wait) await Task.WhenAny(wait, Task.Delay(2000));
        }
        _password?.Closed();
        if (_engine is { } engine) await engine.DisposeAsync();
        EngineHost.StopChild();
        _closed = true;
        // Close again: _closed now lets it through the check above.
        Close();
    }
}
