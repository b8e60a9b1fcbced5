/*
 * Builds the screen a person at this computer uses to allow or refuse remote access, as an
 * Avalonia Grid holding three layers. The privacy page has the big switch, the ID card, the
 * support-code box and the notice banners; the session page shows who is connected, the permission
 * switches and a chat side panel; a modal overlay carries incoming connection prompts. Engine
 * replies and pushed events replace the cached HostStatus, and Apply redraws everything from it,
 * showing either the privacy page or the session page. StartAsync must run after construction to
 * fetch the first status. Prompts are built by ShowPrompt and answered through Answer, which sends
 * the chosen permissions back to the engine.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Obletia.Core;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obletia.App.Views;

public sealed class PrivacyView : Grid
{
    /// <summary>
    /// The only channel to the engine: every call this view makes and the one event subscription
    /// set up in the constructor go through it.
    /// </summary>
    readonly EngineClient _engine;
    /// <summary>
    /// The big switch's Toggled event feeds SetAllow; Apply writes its IsOn back from the status,
    /// so what it shows always follows the engine's answer rather than the click.
    /// </summary>
    readonly BigSwitch _switch = new();
    /// <summary>
    /// These texts start with the OFF wording, but the constructor's final Apply overwrites every
    /// one of them from the default status before the view is shown.
    /// </summary>
    readonly TextBlock _title = Ui.Text("Remote access is OFF", 28, FontWeight.Bold, Ui.Brush("OnDark")),
        _sub = Ui.Text("", 14.5, FontWeight.Normal, Ui.Brush("OnDark")),
        _label = Ui.Text("OFF", 13, FontWeight.Bold, Ui.Brush("OnDark")),
        _lock = Ui.Text("", 12.5, FontWeight.Normal, Ui.Brush("OnDark")),
        _idValue = Ui.Text("", 30, FontWeight.Bold, Ui.Brush("OnDark")),
        _idHint = Ui.Text("", 12, FontWeight.Normal, Ui.Brush("OnDark")),
        _resumeText = Ui.Text("", 13, FontWeight.Normal, Ui.Brush("WarnInk"));
    /// <summary>
    /// The ID card is visible only while access is on; the resume banner is visible only while the
    /// status carries a Resume.
    /// </summary>
    readonly Border _idCard, _resume;
    /// <summary>
    /// Apply shows exactly one of _privacy and _session, which share one cell; _overlay is added
    /// last so it draws over both.
    /// </summary>
    readonly Panel _privacy;
    readonly Grid _session;
    readonly Border _overlay;
    /// <summary>
    /// Emptied and refilled on each ShowPrompt, so a second prompt replaces the first one's
    /// content.
    /// </summary>
    readonly StackPanel _promptBody = new() { Spacing = 6 };
    readonly ChatPanel _chat;
    readonly TextBlock _who;
    readonly VerifiedSeal _whoSeal;
    readonly TextBlock _sessInfo;
    readonly TextBlock _loggedLine;
    readonly StackPanel _perms;
    readonly ToggleSwitch _miniSwitch;
    /// <summary>
    /// The cached engine status, never null: each event or call replaces it whole rather than
    /// merging fields, and Apply reads nothing else for host state.
    /// </summary>
    HostStatus _st = new();
    /// <summary>
    /// Non-null exactly while a prompt is pending; ClosePrompt clears it, and Answer and
    /// RefreshPrompt do nothing without it.
    /// </summary>
    Prompt? _prompt;
    /// <summary>
    /// Built lazily by ShowSession whenever _pControl is null. EndSession and Answer null only
    /// _pControl, which is enough because ShowSession tests only that one and then rebuilds all
    /// four together.
    /// </summary>
    PermToggle? _pControl, _pFiles, _pClip, _pBlank;
    readonly TextBlock _blankLine = new() { IsVisible = false, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _blankBannerText = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    Border? _blankBanner;
    /// <summary>
    /// The "Always allow" box of the current prompt, or null when the prompt did not offer it;
    /// Answer reads it as false when null.
    /// </summary>
    CheckBox? _always;
    /// <summary>
    /// Ticks once a second to update the "Declines in" countdown; each ShowPrompt stops the old
    /// timer before making a new one, and ClosePrompt stops it.
    /// </summary>
    DispatcherTimer? _promptTimer;
    /// <summary>
    /// Set while ShowSession writes the switches from the engine's grant, so their IsCheckedChanged
    /// handlers skip PushPerms instead of sending that same grant back.
    /// </summary>
    bool _updatingPerms;
    readonly TextBlock _recNotice = new() { IsVisible = false, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    readonly Border _sideBorder;
    readonly Button _chatToggle;
    /// <summary>
    /// The centred column of the privacy page; EmbedInHome moves it out of _privacy into a
    /// scrolling left column.
    /// </summary>
    StackPanel _center;
    /// <summary>
    /// Null when the logo asset is missing, so EmbedInHome's hiding step checks it first.
    /// </summary>
    Border? _logo;

    /// <summary>
    /// Read-only views of state, exposed for the window that hosts this view; each reads the live
    /// control or field, so it reflects the last Apply or ShowPrompt.
    /// </summary>
    public bool ConnectedSealShown => _whoSeal.IsVisible;
    public bool PromptHasSeal { get; private set; }
    public TextBlock LoggedLine => _loggedLine;
    public event Action? HelpSomeone;
    public event Action<Branding>? BrandingReceived;
    /// The blank-screen notice while it is shown.
    public string? BlankNotice { get; private set; }
    public Border BrandSlot { get; } = new()
    {
        IsVisible = false,
        HorizontalAlignment = HorizontalAlignment.Center
    };
    public Button? ConnectButton { get; private set; }
    public Button? HelpButton { get; private set; }
    public string? RecordingNotice { get; private set; }
    public HostStatus Status => _st;
    public Prompt? CurrentPrompt => _prompt;
    public bool InSession => _session.IsVisible;
    public BigSwitch Switch => _switch;
    public ChatPanel Chat => _chat;

    public string? PromptBadge { get; private set; }

    /// <summary>
    /// Hidden lines report an empty string, so a caller never sees text left over from an earlier
    /// status.
    /// </summary>
    public string BusinessLine => _bizLine.IsVisible ? _bizLine.Text ?? "" : "";
    public JoinInfo? Expecting => _expecting;
    public string? JoinError => _joinError.IsVisible ? _joinError.Text : null;
    public string WaitingText => _waiting.Text ?? "";

    public string IdText => _idValue.Text ?? "";
    public string LockText => _lock.Text ?? "";
    public string SubText => _sub.Text ?? "";
    public string SwitchLabel => _label.Text ?? "";

    public string IdHint => _idHint.Text ?? "";
    public string IdLanText => _idLan.IsVisible ? _idLan.Text ?? "" : "";
    /// The long detail behind the i icon.
    public string? IdErrorDetail => _idError.IsVisible ? ToolTip.GetTip(_idError) as string : null;
    /// <summary>
    /// Joins the card's visible lines with newlines, skipping null and empty ones; with a
    /// nine-character ID and a LAN address it gives three lines: the hint, the spaced ID and "On
    /// your network: …". The error line counts only while it is visible.
    /// </summary>
    public string IdCardText => string.Join("\n", (new[] { _idHint.Text, _idValue.Text,
        _idError.IsVisible ? _idError.Text : null, IdLanText }).Where(t => !string.IsNullOrEmpty(t)));

    public TextBox CodeBox => _code;

    /// <summary>
    /// Without a company it gives the name alone, or "your technician" when the name is null; with
    /// one it gives "Name, Company", so ("Name", "Co") reads "Name, Co".
    /// </summary>
    static string Who(string name, string? company) => string.IsNullOrEmpty(company) ? name ?? "your technician" : name + ", " + company;

    /// <summary>
    /// Doubles as a clickable details line: Apply sets its text and puts the full reason in its
    /// tooltip only in the registration-failure branch.
    /// </summary>
    readonly TextBlock _idError = new()
    {
        FontSize = 11.5, Opacity = 0.8, TextWrapping = TextWrapping.Wrap, MaxWidth = 420,
        IsVisible = false
    };
    readonly TextBlock _idLan = new() { FontSize = 11.5, Opacity = 0.7 };
    readonly TextBlock _bizLine = new()
    {
        FontSize = 12, Opacity = 0.85, IsVisible = false,
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, TextAlignment = TextAlignment.Center
    };
    readonly TextBlock _waiting = new() { Opacity = 0.85, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// MaxLength 7 matches the formatter in BuildJoin, which keeps at most six digits plus one
    /// separating space.
    /// </summary>
    readonly TextBox _code = new()
    {
        Watermark = "123 456", Width = 140,
        MaxLength = 7,  // 6 digits plus the space the box inserts
        FontSize = 18, FontWeight = FontWeight.SemiBold,
        HorizontalContentAlignment = HorizontalAlignment.Center
    };
    readonly TextBlock _joinError = new()
    {
        IsVisible = false, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Center,
        TextAlignment = TextAlignment.Center
    };
    /// <summary>
    /// A placeholder until BuildJoin replaces it during construction; Apply toggles its visibility
    /// and EmbedInHome rewraps the text blocks inside it.
    /// </summary>
    Border _joinBox = new();
    JoinInfo? _expecting;
    bool _codeFormatting;

    /// <summary>
    /// Builds the support-code card: a heading, a row with the code field and the Connect button, a
    /// hint line and the error line. It stores the card in _joinBox and returns it for the centred
    /// column.
    /// </summary>
    Control BuildJoin()
    {
        // Part of the hero, so the colours that read over its dark gradient.
        foreach (var t in new[] { _idError, _idLan, _waiting, _joinError })
            t.Foreground = Ui.Brush("OnDark");
        var col = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        col.Children.Add(new TextBlock
        {
            Text = "Got a support code from your technician?",
            Foreground = Ui.Brush("OnDark"),
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        // The field's own resources, which are computed from the window background at load and
        // do not follow a theme change. Set in both skins.
        foreach (var k in new[] { "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused" })
            _code.Resources[k] = Ui.Brush("CardBg");
        _code.Foreground = Ui.Brush("Ink");
        _code.TextChanged += (_, _) =>
        {
            if (_codeFormatting) return;
            _codeFormatting = true;
            // Keeps digits only and at most six of them: typing or pasting "12a3456789" leaves
            // "123456", which is then shown as "123 456"; three digits or fewer get no space.
            var digits = new string((_code.Text ?? "").Where(char.IsDigit).Take(6).ToArray());
            // The space is only so they can tell the two halves apart.
            var shown = digits.Length > 3 ? digits[..3] + " " + digits[3..] : digits;
            // Writes only when the text differs, so an already formatted value causes no extra
            // change; a write moves the caret to the end, because the inserted space would
            // otherwise shift it.
            if (_code.Text != shown) { _code.Text = shown; _code.CaretIndex = shown.Length; }
            _codeFormatting = false;
        };
        // Marking Enter handled keeps it from reaching other handlers; the task is discarded
        // because JoinWithCode shows engine errors itself.
        _code.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; _ = JoinWithCode(); } };
        row.Children.Add(_code);
        var border = new Border
        {
            Child = col, Background = Ui.Brush("GlassBg"), BorderBrush = Ui.Brush("GlassLine"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(22, 14),
            Margin = new Thickness(0, 22, 0, 0), HorizontalAlignment = HorizontalAlignment.Center
        };
        // Same path as pressing Enter; ConnectButton exposes the button to the hosting window.
        var connect = Ui.Btn("Connect", "primary", () => { _ = JoinWithCode(); });
        ConnectButton = connect;
        connect.VerticalAlignment = VerticalAlignment.Stretch;
        row.Children.Add(connect);
        col.Children.Add(row);
        col.Children.Add(new TextBlock
        {
            Text = "Typing it turns remote access on for that technician. You still decide when they ask.",
            Foreground = Ui.Brush("OnDark"),
            Opacity = 0.7, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center
        });
        col.Children.Add(_joinError);
        _joinBox = border;
        return _joinBox;
    }

    /// Sends a support code to the engine. Returns what the engine answered, or null if the
    /// code was turned down.
    public async Task<JoinInfo?> JoinWithCode(string? code = null)
    {
        // An explicit code replaces the field's text first, so it goes through the same formatter
        // and check as typed input. Only digits are counted: "123 456" passes, while "12345" fails
        // here without any engine call.
        if (code != null) _code.Text = code;
        var digits = new string((_code.Text ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length != 6) { ShowJoinError("The support code is 6 digits."); return null; }
        ShowJoinError(null);
        try
        {
            // Waits up to 45 seconds for the engine. On success the answer becomes _expecting,
            // which Apply uses to swap the join box for the "Waiting for …" line.
            var info = await _engine.CallAsync<JoinInfo?>("host.join", new { code = digits }, TimeSpan.FromSeconds(45));
            _expecting = info;
            if (info?.Branding is { } b) BrandingReceived?.Invoke(b);
            // Clearing the field runs the formatter with an empty string, which already matches
            // its formatted form, so nothing is rewritten.
            _code.Text = "";
            // The answer may omit a status; the old one is then kept, but Apply still runs so the
            // waiting line appears.
            if (info?.Status is { } s) _st = s;
            Apply();
            return info;
        }
        catch (EngineException e)
        {
            // Known engine error codes get plain sentences; any other code shows the engine's own
            // message unchanged.
            var msg = e.Code switch
            {
                "bad_code" => "That code didn't work. Check it with your technician: codes work once, for 10 minutes.",
                "locked" or "rate_limited" => "Too many wrong codes. Try again in 15 minutes.",
                _ => e.Message
            };
            ShowJoinError(msg);
            return null;
        }
    }

    /// <summary>
    /// Null or empty text hides the error line; any other text shows it.
    /// </summary>
    void ShowJoinError(string? t)
    {
        _joinError.Text = t ?? "";
        _joinError.IsVisible = !string.IsNullOrEmpty(t);
    }

    /// <summary>
    /// Assigned in the constructor from the side panel header's badge; SetUnread keeps it equal to
    /// the toggle button's badge.
    /// </summary>
    public Badge ChatBadge { get; }
    public int Unread => ChatBadge.Count;

    /// The right-hand chat panel.
    public bool SidePanelVisible
    {
        // The getter reads the border's visibility, so the property and the panel cannot disagree.
        get => _sideBorder.IsVisible;
        // Resizes the chat column to 300 or 0 so the session body takes the full width when the
        // panel is hidden, marks the header toggle "on" to match, then clears the unread count if
        // the chat is now on screen.
        set
        {
            _sideBorder.IsVisible = value;
            _session.ColumnDefinitions[1].Width = value ? new GridLength(300) : new GridLength(0);
            _chatToggle.Classes.Set("on", value);
            RefreshUnread();
        }
    }

    public void ToggleSidePanel() => SidePanelVisible = !SidePanelVisible;

    /// True when the chat is actually on screen.
    public bool ChatVisible => SidePanelVisible && _session.IsEffectivelyVisible && _chat.IsEffectivelyVisible
        && TopLevel.GetTopLevel(_chat) != null;

    /// <summary>
    /// Opens the panel if it is hidden, then counts one unread only if the chat is still not on
    /// screen. ChatVisible requires the panel, the session page and the chat to be effectively
    /// visible and attached to a top level: with the session page showing, a message opens the
    /// panel and adds nothing; with the privacy page showing, the count rises by one.
    /// </summary>
    void OnChatArrived()
    {
        if (!SidePanelVisible) SidePanelVisible = true;
        if (!ChatVisible) SetUnread(Unread + 1);
    }

    /// <summary>
    /// Called when the panel is shown or hidden, after each Apply and when the chat joins the
    /// visual tree; it only ever resets the count, never raises it.
    /// </summary>
    void RefreshUnread()
    {
        if (ChatVisible) SetUnread(0);
    }

    /// <summary>
    /// The chat panel's badge and the header toggle's badge always get the same number here.
    /// </summary>
    void SetUnread(int n)
    {
        ChatBadge.Count = n;
        _toggleHeader.Badge.Count = n;
    }

    /// <summary>
    /// The content of the header's chat toggle button; its badge mirrors ChatBadge through
    /// SetUnread.
    /// </summary>
    readonly BadgedHeader _toggleHeader = new("IconChat", "Chat", "BrandRed");
    readonly GuestCountdown _guestTimer = new();
    /// <summary>
    /// End time in Unix seconds of a countdown-limited session, set by ShowSession through
    /// Guest.EndsAt. Apply reads it once the session has gone, shows the ended notice and clears
    /// it, so the notice appears once per session.
    /// </summary>
    long? _guestEndsAt;
    /// <summary>
    /// Written through the out parameter of Guest.IsGuestPrompt in ShowPrompt and shown through
    /// Guest.Minutes in the prompt's badge and warning.
    /// </summary>
    int _guestLimit = 900;
    readonly TextBlock _guestEndedText = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Brush("Ink") };
    Border? _guestEndedBanner;
    public bool InHome { get; private set; }
    public GuestCountdown GuestTimer => _guestTimer;
    /// The guest countdown-limit notice.
    public string? GuestEndedNotice { get; private set; }
    public bool IsGuestPrompt { get; private set; }

    /// <summary>
    /// Records the text for GuestEndedNotice and shows the banner; the banner's OK button hides it
    /// and clears the property again.
    /// </summary>
    void ShowGuestEnded(string text)
    {
        GuestEndedNotice = text;
        _guestEndedText.Text = text;
        if (_guestEndedBanner != null) _guestEndedBanner.IsVisible = true;
    }

    readonly Button _copyId;

    /// Embeds the privacy screen in the home window: the given top bar above it, with the
    /// "this computer" block in a column beside the connect pane.
    public void EmbedInHome(Control topBar, Control connectPane)
    {
        // Runs once: InHome makes later calls return at once. It adds a top row for the bar, puts
        // both pages in the second row and lets the overlay span both, so prompts still cover the
        // bar.
        if (InHome) return;
        InHome = true;
        RowDefinitions = new RowDefinitions("Auto,*");
        Grid.SetRow(topBar, 0);
        // Inserted first so the overlay, added later, draws over it.
        Children.Insert(0, topBar);
        Grid.SetRow(_privacy, 1);
        Grid.SetRow(_session, 1);
        Grid.SetRowSpan(_overlay, 2);
        // The column is taken out of _privacy before the ScrollViewer takes it, because an
        // Avalonia control can have only one parent at a time.
        _privacy.Children.Remove(_center);
        if (_logo != null) _logo.IsVisible = false;
        if (HelpButton != null) HelpButton.IsVisible = false;
        var who = new TextBlock
        {
            Text = "THIS COMPUTER", FontSize = 11.5, FontWeight = FontWeight.Bold,
            LetterSpacing = 1.6, Foreground = Ui.Brush("OnDark"), Opacity = 0.7,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4)
        };
        // The heading goes above BrandSlot, the first child of the column.
        _center.Children.Insert(0, who);
        _center.Margin = new Thickness(28, 26);
        _title.FontSize = 26;
        _sub.MaxWidth = _lock.MaxWidth = 420;
        _sub.HorizontalAlignment = _lock.HorizontalAlignment = HorizontalAlignment.Center;
        // Walks every text block inside the join card, the error line included, so long text wraps
        // within 400 units at the narrower column width.
        foreach (var t in _joinBox.GetLogicalDescendants().OfType<TextBlock>())
        {
            t.TextWrapping = TextWrapping.Wrap; t.TextAlignment = TextAlignment.Center; t.MaxWidth = 400;
        }
        var column = new ScrollViewer { Content = _center, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // Splits the width 5:6 between this computer's column and the connect pane.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("5*,6*") };
        grid.Children.Add(column);
        Grid.SetColumn(connectPane, 1);
        grid.Children.Add(connectPane);
        // Inserted at index 0 so the help button, the resume banner and the bottom banners, added
        // earlier, still draw over the column.
        _privacy.Children.Insert(0, grid);
    }

    /// <summary>
    /// Builds the privacy page, then the session page, then the overlay, adding them in that order
    /// so each draws over the one before. It then subscribes to engine events and runs Apply on the
    /// default status, which shows the OFF screen until StartAsync brings the real one.
    /// </summary>
    public PrivacyView(EngineClient engine)
    {
        _engine = engine;

        _chatToggle = Ui.Btn("", "tb", ToggleSidePanel);
        _chat = new ChatPanel("Message your technician…");
        _who = Ui.Text("", 14, FontWeight.SemiBold, Ui.Brush("Good"));
        _whoSeal = new VerifiedSeal(16) { IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
        _sessInfo = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
        _loggedLine = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap, FontSize = 12, IsVisible = false };
        _perms = new StackPanel { Spacing = 2 };
        _miniSwitch = new ToggleSwitch { OnContent = "Remote access on", OffContent = "Remote access off" };

        // Centred column.
        var center = new StackPanel
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Spacing = 8, MaxWidth = 560
        };
        _center = center;
        // Starts hidden; nothing in this class fills or shows it, and it is public for the hosting
        // window.
        center.Children.Add(BrandSlot);
        // The mark this app shipped with, above the title.
        if (Ui.Asset("logo.png") is { } logo)
            center.Children.Add(_logo = new Border
            {
                Child = new Image { Source = logo, Height = 64, Stretch = Stretch.Uniform },
                ClipToBounds = true, CornerRadius = new CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            });
        _title.TextAlignment = _sub.TextAlignment = _lock.TextAlignment = _idHint.TextAlignment = TextAlignment.Center;
        _title.HorizontalAlignment = _sub.HorizontalAlignment = HorizontalAlignment.Center;
        center.Children.Add(_title);
        center.Children.Add(_sub);
        _switch.HorizontalAlignment = HorizontalAlignment.Center;
        _switch.Margin = new Thickness(0, 22, 0, 6);
        // SetAllow may refuse, for example while the switch is locked; its Apply then sets the
        // switch back to the status.
        _switch.Toggled += on => _ = SetAllow(on);
        center.Children.Add(_switch);
        _label.HorizontalAlignment = HorizontalAlignment.Center;
        center.Children.Add(_label);

        var idBox = new StackPanel { Spacing = 2 };
        idBox.Children.Add(_idHint);
        // Wrapping rather than shrinking.
        _idHint.TextWrapping = _idValue.TextWrapping = TextWrapping.Wrap;
        _idHint.MaxWidth = _idValue.MaxWidth = 460;
        _idValue.TextAlignment = TextAlignment.Center;
        _idHint.HorizontalAlignment = HorizontalAlignment.Center;
        _idValue.HorizontalAlignment = HorizontalAlignment.Center;
        var idRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        idRow.Children.Add(_idValue);
        _copyId = new Button
        {
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Ui.Icon("IconCopy", 14), new TextBlock { Text = "Copy" } } },
            Classes = { "glass" }, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 6),
            [ToolTip.TipProperty] = "Copy your Dorbenor ID to send it to your technician",
            [AutomationProperties.NameProperty] = "Copy Dorbenor ID"
        };
        // The handler awaits CopyId, so the label change and its two-second reset happen inside
        // the click.
        _copyId.Click += async (_, _) => await CopyId();
        idRow.Children.Add(_copyId);
        idBox.Children.Add(idRow);
        // The long reason sits behind a details line that opens the network check.
        _idError.HorizontalAlignment = _idLan.HorizontalAlignment = _waiting.HorizontalAlignment = HorizontalAlignment.Center;
        _idError.TextAlignment = _waiting.TextAlignment = TextAlignment.Center;
        idBox.Children.Add(_idError);
        _idError.Cursor = new Cursor(StandardCursorType.Hand);
        // Marking the press handled keeps it from reaching the card and its parents; the network
        // check then opens with the reason from the tooltip.
        _idError.PointerPressed += (_, e) => { e.Handled = true; OpenDiagnostics(); };
        idBox.Children.Add(_waiting);
        idBox.Children.Add(_idLan);
        _idCard = new Border
        {
            Child = idBox, Background = Ui.Brush("GlassBg"), BorderBrush = Ui.Brush("GlassLine"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(22, 14), Margin = new Thickness(0, 16, 0, 0),
            IsVisible = false
        };
        center.Children.Add(_idCard);

        _lock.Opacity = 0.78; // on the hero's dark background, Muted was faint
        _lock.Margin = new Thickness(0, 18, 0, 0);
        center.Children.Add(_lock);
        _bizLine.Foreground = Ui.Brush("OnDark");
        center.Children.Add(_bizLine);
        center.Children.Add(BuildJoin());
        var helpBtn = Ui.Btn("Help someone →", "glass", () => HelpSomeone?.Invoke());
        helpBtn.HorizontalAlignment = HorizontalAlignment.Right;
        helpBtn.VerticalAlignment = VerticalAlignment.Top;
        helpBtn.Margin = new Thickness(16);
        HelpButton = helpBtn;
        // Hidden when QuickSupport.Enabled is true.
        helpBtn.IsVisible = !QuickSupport.Enabled;

        // Calls the engine directly, and the returned task is not awaited. The banner is hidden
        // only by Apply, once a status without a Resume arrives.
        var cancelBtn = Ui.Btn("Cancel and turn off", "", () => _engine.CallAsync("host.resume_cancel"));
        var resumeRow = new DockPanel();
        DockPanel.SetDock(cancelBtn, Dock.Right);
        resumeRow.Children.Add(cancelBtn);
        resumeRow.Children.Add(_resumeText);
        _resume = new Border
        {
            Background = Ui.Brush("BannerBg"), Padding = new Thickness(14, 8),
            Child = resumeRow, VerticalAlignment = VerticalAlignment.Top,
            IsVisible = false
        };

        // The children draw in order: the column, the help button, the resume banner at the top,
        // then the blank-screen and guest banners at the bottom.
        _privacy = new Panel();
        _privacy.Children.Add(center);
        _privacy.Children.Add(helpBtn);
        _privacy.Children.Add(_resume);
        // The blank-screen notice. OK only hides it; it does NOT turn remote access off.
        var understandBtn = Ui.Btn("OK", "", () => { if (_blankBanner != null) _blankBanner.IsVisible = false; });
        var blankRow = new DockPanel();
        DockPanel.SetDock(understandBtn, Dock.Right);
        blankRow.Children.Add(understandBtn);
        blankRow.Children.Add(_blankBannerText);
        _blankBanner = new Border
        {
            Background = Ui.Brush("BannerBg"), Padding = new Thickness(14, 8), Child = blankRow,
            VerticalAlignment = VerticalAlignment.Bottom, IsVisible = false
        };
        _privacy.Children.Add(_blankBanner);
        // The guest countdown notice. OK only stops showing it.
        var guestOk = Ui.Btn("OK", "", () =>
        {
            if (_guestEndedBanner != null) _guestEndedBanner.IsVisible = false;
            GuestEndedNotice = null;
        });
        var guestRow = new DockPanel();
        DockPanel.SetDock(guestOk, Dock.Right);
        guestRow.Children.Add(guestOk);
        var guestIcon = Ui.Icon("IconTimer", 16, Ui.Brush("BrandRedDark"));
        DockPanel.SetDock(guestIcon, Dock.Left);
        guestIcon.Margin = new Thickness(0, 0, 10, 0);
        guestRow.Children.Add(guestIcon);
        guestRow.Children.Add(_guestEndedText);
        _guestEndedBanner = new Border
        {
            // Tint: this is information being handed to the person at the computer, not a
            // decision they owe it.
            Background = Ui.Brush("BrandTint"), Padding = new Thickness(14, 8), Child = guestRow,
            VerticalAlignment = VerticalAlignment.Bottom, IsVisible = false
        };
        _privacy.Children.Add(_guestEndedBanner);
        Children.Add(_privacy);

        _session = new Grid
        {
            // The second column is the support chat panel, hidden with its own toggle.
            ColumnDefinitions = new ColumnDefinitions("*,300"),
            Background = Ui.Brush("PageBg"),
            IsVisible = false
        };
        var shHead = new DockPanel { Margin = new Thickness(18, 14) };
        var stop = Ui.Btn("End session", "danger", () => _ = EndSession());
        DockPanel.SetDock(stop, Dock.Right);
        shHead.Children.Add(stop);
        _chatToggle.VerticalAlignment = VerticalAlignment.Center;
        _chatToggle.Margin = new Thickness(0, 0, 10, 0);
        _chatToggle.Content = _toggleHeader;
        // Starts marked "on" because the side panel starts visible in its 300-wide column.
        _chatToggle.Classes.Add("on");
        ToolTip.SetTip(_chatToggle, "Show or hide the chat panel (Ctrl+Shift+B)");
        DockPanel.SetDock(_chatToggle, Dock.Right);
        shHead.Children.Add(_chatToggle);

        // Starts checked; Apply writes the real state to it.
        _miniSwitch.IsChecked = true;
        foreach (var k in new[] { "ToggleSwitchFillOn", "ToggleSwitchFillOnPointerOver", "ToggleSwitchFillOnPressed" })
            _miniSwitch.Resources[k] = Ui.Brush("SwitchOnFill");
        _miniSwitch.VerticalAlignment = VerticalAlignment.Center;
        _miniSwitch.Margin = new Thickness(0, 0, 14, 0);
        // Turning access off is one click on a live session.
        _miniSwitch.IsCheckedChanged += (_, _) =>
        {
            // Acts only on a change to unchecked while the status says on. Apply writing false
            // when access is already off therefore calls nothing, and checking the switch here
            // never turns access on.
            if (_miniSwitch.IsChecked == false && _st.AllowIncoming) _ = SetAllow(false);
        };
        DockPanel.SetDock(_miniSwitch, Dock.Right);
        shHead.Children.Add(_miniSwitch);
        var body = new StackPanel();
        var who = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        who.Children.Add(_who);
        who.Children.Add(_whoSeal);
        body.Children.Add(who);
        body.Children.Add(_sessInfo);
        _recNotice.Foreground = Ui.Brush("Bad");
        body.Children.Add(_recNotice);
        body.Children.Add(_loggedLine);
        body.Children.Add(_blankLine);
        shHead.Children.Add(body);

        _guestTimer.Margin = new Thickness(0, 6, 0, 0);
        _guestTimer.HorizontalAlignment = HorizontalAlignment.Left;
        body.Children.Add(_guestTimer);

        DockPanel.SetDock(shHead, Dock.Top);
        var sh = new DockPanel();
        var headBorder = new Border
        {
            Background = Ui.Brush("CardBg"), BorderBrush = Ui.Brush("Line"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = shHead
        };
        DockPanel.SetDock(headBorder, Dock.Top);
        sh.Children.Add(headBorder);
        var shBody = new ScrollViewer
        {
            Content = new Border
            {
                Classes = { "card" }, Margin = new Thickness(18),
                VerticalAlignment = VerticalAlignment.Top, MaxWidth = 560,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        Ui.Text("What your technician may do", 15, FontWeight.SemiBold, Ui.Brush("Heading")),
                        new TextBlock { Text = "Change these at any time — they apply instantly.", Classes = { "muted" } },
                        _perms
                    }
                }
            }
        };
        sh.Children.Add(shBody);
        _session.Children.Add(sh);

        // The support chat panel, with its own title bar.
        _chat.Arrived += OnChatArrived;
        _chat.AttachedToVisualTree += (_, _) => RefreshUnread();
        // Chat goes to the first session only; with no session the message is not sent.
        _chat.Send = async t =>
        {
            var s = _st.Sessions.FirstOrDefault();
            if (s != null) await _engine.CallAsync("host.chat", new { session = s.Id, text = t });
        };
        // Files get the first session only while access is on; otherwise CustomerFiles.Share
        // receives null as the session.
        _chat.SendFiles = paths => CustomerFiles.Share(_engine, _chat, _st.AllowIncoming ? _st.Sessions.FirstOrDefault() : null, paths);
        // Files this side shared produce no notice; any other file gets the one
        // CustomerFiles.Received builds.
        _chat.FileNotice = (_, n) => n.Shared ? null : CustomerFiles.Received(n);

        // The side panel, with its own title bar.
        var sideHead = new DockPanel { Background = Ui.Brush("CardBg") };
        var header = new BadgedHeader("IconChat", "Chat", "BrandRed", Ui.Brush("BrandRedDark"));
        header.Label.FontWeight = FontWeight.SemiBold;
        // The get-only property must be set here, in the constructor; this header's badge is the
        // one Unread counts.
        ChatBadge = header.Badge;
        var sideClose = new Button
        {
            Content = Ui.Icon("IconClose", 12), Classes = { "tb" },
            Padding = new Thickness(5),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        ToolTip.SetTip(sideClose, "Hide the chat panel (Ctrl+Shift+B)");
        sideClose.Click += (_, _) => SidePanelVisible = false; // keeps the toggle button in step
        var sideHeadRow = new DockPanel();
        DockPanel.SetDock(sideClose, Dock.Right);
        sideHeadRow.Children.Add(sideClose);
        sideHeadRow.Children.Add(header);
        var sideHeadBorder = new Border
        {
            BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 8),
            Child = sideHeadRow
        };
        DockPanel.SetDock(sideHeadBorder, Dock.Top);
        sideHead.Children.Add(sideHeadBorder);
        sideHead.Children.Add(_chat);
        _sideBorder = new Border { Child = sideHead, BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(1, 0, 0, 0) };
        Grid.SetColumn(_sideBorder, 1);
        _session.Children.Add(_sideBorder);
        Children.Add(_session);

        // A scrim over the whole view, with a 460-wide centred card whose content is _promptBody.
        _overlay = new Border
        {
            Background = Ui.Brush("Scrim"),
            IsVisible = false,
            Child = new Border { Classes = { "card", "modal" }, Width = 460, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = _promptBody }
        };
        Children.Add(_overlay);

        // Engine events may come in on another thread, so each is posted to the UI thread, and
        // OnEvent handles them there in the order posted.
        engine.Event += (name, data) => Dispatcher.UIThread.Post(() => OnEvent(name, data));
        // Draws the OFF screen from the default HostStatus before any engine answer.
        Apply();
    }

    /// <summary>
    /// The subscribe call returns the current status; a null answer is replaced by a default
    /// status, so _st is never null. Status changes after this arrive as events through OnEvent.
    /// </summary>
    public async Task StartAsync()
    {
        _st = await _engine.CallAsync<HostStatus?>("subscribe") ?? new HostStatus();
        Apply();
    }

    /// True while policy keeps remote access off on this computer: the engine refuses it
    /// anyway, and the reason should read "your organisation says no".
    public bool SwitchLocked => !string.IsNullOrEmpty(_st.HostOff);

    /// <summary>
    /// Turning access on while locked never reaches the engine: Apply just sets the switch back to
    /// OFF with the lock reason. Otherwise a null answer keeps the old status, and Apply redraws
    /// from whichever status stands.
    /// </summary>
    public async Task SetAllow(bool on)
    {
        if (on && SwitchLocked) { Apply(); return; }
        try
        {
            _st = await _engine.CallAsync<HostStatus?>("host.set_allow", new { on }) ?? _st;
        }
        catch (EngineException e)
        {
            // The switch goes back to the status it had, and the engine's reason stays under it.
            Apply();
            // Set after Apply, because Apply writes _sub itself and would overwrite the engine's
            // reason.
            _sub.Text = e.Message;
            return;
        }
        Apply();
    }

    /// <summary>
    /// Runs on the UI thread for each posted engine event; names not listed here are ignored.
    /// </summary>
    void OnEvent(string name, JsonNode? data)
    {
        switch (name)
        {
            case "host.status":
                // A payload that deserializes to null leaves the cached status as it was.
                _st = data.Deserialize<HostStatus>(Json.Options) ?? _st;
                Apply();
                break;
            case "prompt":
                if (data.Deserialize<Prompt>(Json.Options) is { } p) ShowPrompt(p);
                break;
            // Closes the prompt only when the ids match. A close for some other prompt is ignored;
            // when both ids are missing ClosePrompt still runs, but raises no PromptClosed because
            // nothing was pending.
            case "prompt.closed" when _prompt?.Id == (data?["id"]?.ToString()):
                ClosePrompt();
                break;
            case "host.chat":
                // The sender may be null; missing text becomes an empty message.
                _chat.Received(data?["from"]?.ToString(), data?["text"]?.ToString() ?? "");
                break;
            case "host.blank":
                // The sentence is built from the payload: with name "N" and screen true it reads
                // "N has blanked your screen while they work."; a false or missing screen flag
                // gives the keyboard and mouse wording.
                ShowBlankNotice($"{data?["name"]} has " + ((bool?)data?["screen"] == true
                    ? "blanked your screen" : "paused your keyboard and mouse") + " while they work.");
                break;
            // A payload that does not deserialize to a BlankNotice fails the guard, so the event
            // is ignored.
            case "host.blank.ended" when data.Deserialize<BlankNotice>(Json.Options) is { } b:
                ShowBlankNotice(b.Text);
                break;
        }
    }

    /// <summary>
    /// The single redraw of the whole view from _st and _expecting, safe to call repeatedly. In
    /// order it sets the switch and texts, the ID card, the join box or waiting line, the resume
    /// banner, then which page shows; after a session ends it shows the guest notice.
    /// </summary>
    void Apply()
    {
        var on = _st.AllowIncoming;
        _switch.IsOn = on;
        var unattended = _st.Unattended?.Enabled == true;
        // On with unattended access set up reads "ON · unattended"; off reads "OFF" whether or not
        // unattended access is set up.
        _label.Text = on ? (unattended ? "ON · unattended" : "ON") : "OFF";
        _privacy.Background = Ui.Brush(on ? "OnBg" : "OffBg");

        _title.Text = on ? "Remote access is ON" : "Remote access is OFF";
        // Chosen in order: on with unattended, on, locked, off; the locked wording appears only
        // while access is off.
        _sub.Text = on && unattended
            ? "Anyone with your unattended-access password can connect. Others ask, and you decide."
            : on ? "Your technician can now ask to connect. You'll see who it is and decide."
            : SwitchLocked ? "This window can't switch remote access on this computer. Connecting to other computers works as usual."
            : "Nobody can connect to this computer. Not even a request can reach it.";
        // The lock reason goes to the switch only while it is locked and off; otherwise null
        // clears it.
        _switch.SetLocked(SwitchLocked && !on ? _st.HostOff : null);
        // ON stays clickable while locked: clicking it is what reports WHY it cannot.
        _miniSwitch.IsEnabled = !SwitchLocked || on;
        // Precedence: the policy reason for keeping access off, then the managed line, then the
        // unattended and on/off wordings.
        _lock.Text = !string.IsNullOrEmpty(_st.HostOff) ? _st.HostOff
            // This window cannot switch it on, by design.
            : (_st.Managed != null ? _st.Managed + " — remote access is kept on by your organisation's policy."
            : unattended && on ? "Access with a password is set up: anyone with the password can connect, even when nobody is here. Turn it off to refuse them — it stays OFF until you turn it back on."
            : unattended ? "Access with a password is set up, but refused while this is OFF. It stays OFF until you turn it back on."
            : on ? "Turn it off any time — that ends any session at once."
            : "Turn this on only when your IT support asks you to. It is OFF every time Obletia starts, unless you set up access with a password.");
        _idCard.IsVisible = on;
        _idHint.Text = "Your Dorbenor ID — read it to your technician";
        // Branches in order: an ID of nine characters, a business with no registration error and a
        // LAN address, IDs switched off, a registration error, and otherwise still fetching. For
        // example "123456789" shows as "123 456 789" at size 30.
        if (_st.DorbenorId is { Length: 9 } id)
        {
            _idValue.Text = $"{id[..3]} {id[3..6]} {id[6..]}";
            _idValue.FontSize = 30;
            _idError.IsVisible = false;
        }
        else if (_st.Business != null && string.IsNullOrEmpty(_st.Registration) && _st.LanAddr is { } lan)
        {
            // No Dorbenor ID to wait for: the network address is the way in.
            _idHint.Text = "This computer on your network";
            _idValue.Text = LanDisplay(lan);
            _idValue.FontSize = 22;
            _idError.IsVisible = false;
        }
        else if (_st.DorbenorIdsOff)
        {
            _idHint.Text = _st.LanAddr == null
                ? "Dorbenor IDs are off on this computer"
                : "Dorbenor IDs are off on this computer — your technician can connect on your network:";
            _idValue.Text = _st.LanAddr is { } addr ? LanDisplay(addr) : "";
            _idValue.FontSize = 22;
            _idError.IsVisible = false;
        }
        else if (_st.Registration is { Length: > 0 } reason)
        {
            _idHint.Text = "Your Dorbenor ID";
            _idValue.Text = "Can't reach Lumen Support right now — retrying.";
            _idValue.FontSize = 16;
            _idError.Text = "ⓘ Details — run a network check";
            ToolTip.SetTip(_idError, reason);
            _idError.IsVisible = true;
        }
        else
        {
            _idValue.Text = "Getting your Dorbenor ID…";
            _idValue.FontSize = 18;
            _idError.IsVisible = false;
        }
        // Every other branch leaves the reason out, so the tooltip does not keep a stale one.
        if (!_idError.IsVisible) ToolTip.SetTip(_idError, null);
        // The Copy button shows exactly when CopyText has something to copy.
        _copyId.IsVisible = CopyText() != null;
        // The trailing full stop is added only when there is no ID and a registration error
        // stands.
        _idLan.Text = _st.LanAddr is { } lanAddr ? "On your network: " + LanDisplay(lanAddr)
            + (_st.DorbenorId == null && !string.IsNullOrEmpty(_st.Registration) ? "." : "") : "";
        _bizLine.Text = _st.Business?.Line ?? "";
        _bizLine.IsVisible = _st.Business != null;  // centred
        // Hidden when the main value already shows the LAN address: in the business branch
        // (checked through the hint text) and when IDs are off with no ID.
        _idLan.IsVisible = _st.LanAddr != null && _idHint.Text != "This computer on your network"
            && (!_st.DorbenorIdsOff || _st.DorbenorId != null);

        // An expected technician is forgotten once access is off or a session exists, so a later
        // session or restart starts from the join box.
        if (!on || _st.Sessions.Count > 0) _expecting = null;
        _waiting.Text = _expecting is { } ex ? "Waiting for " + Who(ex.Name, ex.Company) + (ex.Verified ? " ✓" : "")
            : "Waiting for your technician…";
        // The join box shows only with no sessions and nobody expected; otherwise the ID card's
        // waiting line stands in for it.
        _joinBox.IsVisible = _st.Sessions.Count == 0 && _expecting == null;
        _resume.IsVisible = _st.Resume != null;
        if (_st.Resume is { } rs)
        {
            // The minutes are truncated and never negative: an expiry 10 min 30 s ahead reads "10
            // min left", and a passed one reads "0 min left".
            var left = DateTimeOffset.FromUnixTimeSeconds(rs.Expires) - DateTimeOffset.UtcNow;
            _resumeText.Text = $"↻ Reconnecting {rs.Name} after the restart they started. Remote access turned on by itself for them only, and turns off when they're done. {Math.Max(0, (int)left.TotalMinutes)} min left.";
        }

        // The session page needs both access on and a session; sessions listed while access is off
        // leave the privacy page showing.
        var s = on ? _st.Sessions.FirstOrDefault() : null;
        _session.IsVisible = s != null;
        _privacy.IsVisible = s == null;
        RefreshUnread();
        // on always equals AllowIncoming here, so the switch's handler never calls SetAllow
        // because of this write.
        _miniSwitch.IsChecked = on; // reflects the CURRENT state
        if (s != null)
        {
            ShowSession(s);
            return;
        }

        // The session has ended: a countdown-limited guest is told why.
        if (_guestEndsAt is { } gEnd)
        {
            _guestEndsAt = null;
            // A stale bar on a finished session reads as still running.
            _guestTimer.EndsAt = null;
            // Within two seconds of the end counts as expired: with an end at 1000 and the time
            // now at 998, the "time is up" wording is shown.
            var expired = DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= gEnd - 2;
            ShowGuestEnded((expired
                ? "The free session's time is up. Thanks for using Obletia."
                : "The free session has ended.")
                + (on ? " Remote access is still ON — turn it off when you're done." : ""));
        }
    }

    /// What the copy button puts on the clipboard: the same id the screen shows, spaced into
    /// its three groups. Null while there is nothing to copy, which hides the button.
    public string? CopyText()
    {
        // Without a nine-character ID, the LAN address is offered only while access is on and
        // either IDs are off or a business is set; in every other case the result is null.
        if (_st.DorbenorId is not { Length: 9 } id)
            return _st.AllowIncoming && _st.LanAddr is { } lan && (_st.DorbenorIdsOff || _st.Business != null)
                ? LanDisplay(lan) : null;
        return $"{id[..3]} {id[3..6]} {id[6..]}";
    }

    /// <summary>
    /// Does nothing when CopyText is null. Copied is recorded even when there is no clipboard, and
    /// the button reads "Copied ✓" for two seconds.
    /// </summary>
    public async Task CopyId()
    {
        if (CopyText() is not { } text) return;
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } cb) await cb.SetTextAsync(text);
        Copied = text;
        // Children[1] is the "Copy" text block the constructor put after the icon.
        if (_copyId.Content is StackPanel sp && sp.Children[1] is TextBlock t)
        {
            t.Text = "Copied ✓";
            await Task.Delay(2000);
            t.Text = "Copy";
        }
    }

    /// <summary>
    /// The text of the last copy, exposed for the hosting window.
    /// </summary>
    public string? Copied { get; private set; }

    /// Opens the network check in its own window, with the reason this computer has no
    /// Dorbenor ID.
    public DiagWindow OpenDiagnostics()
    {
        // IdErrorDetail is null unless the error line is visible. The window is owned by the host
        // window when this view sits in one, and stands alone otherwise.
        var diag = new DiagWindow(_engine, IdErrorDetail);
        if (TopLevel.GetTopLevel(this) is Window w) diag.Show(w);
        else diag.Show();
        return diag;
    }

    static string LanDisplay(string lan) // the engine gives a wildcard bind address and its port
    {
        var port = lan[(lan.LastIndexOf(':') + 1)..];
        var ip = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        return ip is null ? lan : $"{ip}:{port}";
    }

    /// The connection path in plain words, not wire output. One table so the
    /// screens cannot drift.
    public static string PlainPath(string path) => (path ?? "").ToLowerInvariant() switch
    {
        var p when p.Contains("lan") || p.Contains("direct") && p.Contains("local") => "Connecting on your network",
        var p when p.Contains("relay") => "Connecting over the internet, through the Lumen Support relay",
        var p when p.Contains("direct") => "Connecting directly over the internet",
        "" => "Connecting",
        var p => "Connecting via " + p
    };

    /// <summary>
    /// The shorter wording used in the session line; PlainPath above serves the prompt. Unlike
    /// PlainPath it has no local rule, so a path such as "direct-local" reads "directly over the
    /// internet", and an unknown path is returned lowercased as it came.
    /// </summary>
    static string ShortPath(string path)
    {
        var p = (path ?? "").ToLowerInvariant();
        return p.Contains("lan") ? "on your network"
            : p.Contains("relay") ? "over the internet (relay)"
            : p.Contains("direct") ? "directly over the internet"
            : p;
    }

    /// <summary>
    /// Called by Apply for the first session while access is on, and by PushPerms to restore the
    /// switches when the engine refuses a change.
    /// </summary>
    void ShowSession(HostSession s)
    {
        // One decision about whether this connection has a clock on it.
        _guestEndsAt = Guest.EndsAt(s);
        _guestTimer.EndsAt = _guestEndsAt;
        if (_guestEndsAt.HasValue) _guestTimer.Render();
        // A resumed session's wording wins over a password connection's.
        _who.Text = s.Resumed ? "● " + s.Name + " reconnected after the restart"
            : s.Password ? "● " + s.Name + " is connected with your password" : "● " + s.Name + " is connected";
        _whoSeal.IsVisible = s.Verified;
        // With company "Co", on-site, path "relay" and safety words "a", "b" this reads "Co
        // (on-site) · over the internet (relay) · end-to-end encrypted · safety words: a b".
        _sessInfo.Text = (s.Company == null ? "" : s.Company + (s.OnSite ? " (on-site)" : "") + " · ")
            + ShortPath(s.Path) + " · end-to-end encrypted · safety words: " + string.Join(" ", s.SafetyWords);
        RecordingNotice = string.IsNullOrEmpty(s.RecordedBy) ? null : "● This session is being recorded by " + s.RecordedBy + ".";
        _recNotice.Text = RecordingNotice ?? "";
        _recNotice.IsVisible = RecordingNotice != null;
        _loggedLine.Text = string.IsNullOrEmpty(s.LoggedBy) ? ""
            : "This session is logged by " + s.LoggedBy + " (who, when, how long, files — never your screen).";
        _loggedLine.IsVisible = !string.IsNullOrEmpty(s.LoggedBy);

        // Builds the rows once per session: a fixed "See your screen" row with both flags true,
        // then the four switches, each wired to PushPerms.
        if (_pControl == null)
        {
            _perms.Children.Clear();
            _perms.Children.Add(new PermToggle("See your screen", "Always, while connected", true, true));
            _pControl = new PermToggle("Use mouse and keyboard", null, s.Granted.Control);
            _pFiles = new PermToggle("Files", null, s.Granted.Files);
            _pClip = new PermToggle("Clipboard", null, s.Granted.Clipboard);
            _pBlank = new PermToggle("Blank my screen while they work", "Black screen, keyboard and mouse paused; you're told afterwards", s.Granted.Blank);
            foreach (var t in new[] { _pControl, _pFiles, _pClip, _pBlank })
            {
                _perms.Children.Add(t);
                t.Switch.IsCheckedChanged += (_, _) => _ = PushPerms();
            }
        }
        // The guard stays up while all four values are written, so none of their handlers sends
        // anything to the engine.
        _updatingPerms = true;
        _pControl.Switch.IsChecked = s.Granted.Control;
        _pFiles!.Switch.IsChecked = s.Granted.Files;
        _pClip!.Switch.IsChecked = s.Granted.Clipboard;
        _pBlank!.Switch.IsChecked = s.Granted.Blank;
        _updatingPerms = false;
    }

    /// <summary>
    /// Shows the text in the session header and in the banner over the privacy page; the banner's
    /// OK hides only the banner, and BlankNotice keeps the text.
    /// </summary>
    void ShowBlankNotice(string text)
    {
        BlankNotice = text;
        _blankLine.Text = _blankBannerText.Text = text;
        _blankLine.IsVisible = true;
        // The same notice, over the screen.
        if (_blankBanner != null) _blankBanner.IsVisible = true;
    }

    /// <summary>
    /// Does nothing while ShowSession is writing the switches or when no session exists. It sends
    /// all four switch states for the first session; the with expression keeps any other fields of
    /// the current grant.
    /// </summary>
    async Task PushPerms()
    {
        if (_updatingPerms || _st.Sessions.FirstOrDefault() is not { } s) return;
        var p = s.Granted with { Control = _pControl!.On, Files = _pFiles!.On, Clipboard = _pClip!.On, Blank = _pBlank?.On ?? false };
        // The cached grant is updated only after the engine accepts it; a rejected change puts
        // the switches back to the grant that stands.
        try { await _engine.CallAsync("host.set_perms", new { session = s.Id, perms = p }); s.Granted = p; }
        catch (EngineException) { ShowSession(s); }
    }

    /// <summary>
    /// Ends every session in a copy of the list, because events handled between the awaits can
    /// replace _st. A failure on one session is ignored so the rest are still ended.
    /// </summary>
    async Task EndSession()
    {
        foreach (var s in _st.Sessions.ToList())
        {
            try { await _engine.CallAsync("host.end", new { session = s.Id }); }
            catch (EngineException) { }
        }

        // Drop the cached toggles: otherwise the next session receives the PREVIOUS
        // one's granted permissions onto a panel built once and never rebuilt.
        _pControl = null;
    }

    /// Shows the pending prompt again.
    public void RefreshPrompt()
    {
        // Rebuilds the whole card from the stored prompt, so the switches go back to the prompt's
        // defaults and the countdown timer restarts.
        if (_prompt is { } p) ShowPrompt(p);
    }

    /// Re-applies the current status to the screen.
    public void RefreshSession() => Apply();

    /// <summary>
    /// Replaces any pending prompt: it records the prompt, rebuilds the card, opens the overlay,
    /// raises PromptShown, restarts the countdown and puts focus on Accept or Decline as
    /// PromptDefaults says.
    /// </summary>
    void ShowPrompt(Prompt p)
    {
        _prompt = p;
        _promptBody.Children.Clear();
        _promptBody.Children.Add(new TextBlock { Text = "INCOMING CONNECTION", Classes = { "muted" }, FontSize = 11.5 });
        var box = new StackPanel { Spacing = 2 };
        var named = !string.IsNullOrEmpty(p.Company);
        // The seal belongs to the line that makes the claim.
        if (p.Verified)
        {
            var who = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            who.Children.Add(Ui.Text(p.Name, 16, FontWeight.Bold));
            who.Children.Add(new VerifiedSeal(18) { VerticalAlignment = VerticalAlignment.Center });
            box.Children.Add(who);
        }
        else box.Children.Add(Ui.Text(p.Name, 16, FontWeight.Bold));
        if (named) box.Children.Add(new TextBlock { Text = p.Company, Classes = { "muted" } });
        // Verified prompts never count as guest ones; the check also writes _guestLimit through
        // its out parameter.
        var isGuest = !p.Verified && Guest.IsGuestPrompt(p, out _guestLimit);
        // Chosen in order: verified on-site, verified, guest, named company, anonymous.
        PromptBadge = p.Verified && p.OnSite ? "✓ Verified — " + p.Company + " (on-site)"
            : p.Verified ? "✓ Verified company"
            : isGuest ? "⚠ Not verified — free session (" + Guest.Minutes(_guestLimit) + ")"
            : named ? "⚠ Company not verified by Lumen Support"
            : "⚠ Not verified: this person isn't signed in with Lumen Support";
        IsGuestPrompt = isGuest;
        PromptHasSeal = p.Verified;
        // Text before ": " becomes the badge and the rest becomes a muted line below it: "⚠ Not
        // verified: this person …" gives the badge "⚠ Not verified" and a capitalised sentence
        // ending in a full stop.
        var b = PromptBadge.IndexOf(": ", StringComparison.Ordinal);
        // Verified prompts get the seal line, with the leading tick and spaces removed since the
        // seal replaces them.
        Control badge = p.Verified
            ? VerifiedSeal.Line(PromptBadge.TrimStart('✓', ' '), 15, 12.5)
            : Ui.Text(b > 0 ? PromptBadge[..b] : PromptBadge, 12.5, FontWeight.SemiBold, Ui.Brush("Warn"));
        badge.Margin = new Thickness(0, 3, 0, 1);
        box.Children.Add(badge);
        if (b > 0)
            box.Children.Add(new TextBlock { Text = char.ToUpperInvariant(PromptBadge[b + 2]) + PromptBadge[(b + 3)..] + ".", Classes = { "muted" }, TextWrapping = TextWrapping.Wrap });
        if (p.OnSite)
            box.Children.Add(new TextBlock { Text = "Your company's own IT team, checked against this computer's site policy.", Classes = { "muted" }, TextWrapping = TextWrapping.Wrap });
        // The identity card was asked for but did not open.
        if (!string.IsNullOrEmpty(p.CardError))
            box.Children.Add(new TextBlock { Text = "Identity card: " + p.CardError, Classes = { "muted" }, FontSize = 11, TextWrapping = TextWrapping.Wrap });
        if (p.SupportCode)
        {
            var code = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
            code.Children.Add(Ui.Icon("IconKey", 14, Ui.Brush("BrandRed")));
            code.Children.Add(Ui.Text("You entered their support code", 12.5, FontWeight.SemiBold));
            box.Children.Add(code);
        }
        box.Children.Add(new TextBlock
        {
            Text = PlainPath(p.Path) + (string.IsNullOrEmpty(p.Licence) ? "" : " · licence " + p.Licence),
            Classes = { "muted" }, FontSize = 11.5
        });
        var boxBorder = new Border
        {
            Background = Ui.Brush(p.Verified ? "GoodBg" : "SoftBg"),
            BorderBrush = Ui.Brush(p.Verified ? "GoodLine" : "Line"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            Child = box
        };
        // The guest warning sentence goes right after the badge, ahead of the path line added
        // earlier.
        if (isGuest)
        {
            // The limit applies, so a warning card says it outright.
            boxBorder.Background = Ui.Brush("WarnBg");
            boxBorder.BorderBrush = Ui.Brush("WarnLine");
            if (badge is TextBlock tb) tb.Foreground = Ui.Brush("WarnInk");
            box.Children.Insert(box.Children.IndexOf(badge) + 1, new TextBlock
            {
                Text = "This person isn't signed in with Lumen Support. If you accept, the session ends by itself after " + Guest.Minutes(_guestLimit) + ".", Foreground = Ui.Brush("WarnInk"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap
            });
        }
        _promptBody.Children.Add(boxBorder);

        // The prompt's notice replaces any earlier RecordingNotice; ShowSession writes its own
        // wording once the session starts.
        RecordingNotice = string.IsNullOrEmpty(p.RecordedBy) ? null : "This session will be recorded by " + p.RecordedBy + ".";
        if (RecordingNotice != null) _promptBody.Children.Add(RecordingsView.Notice(RecordingNotice));

        // Only the first word of the name is used.
        _promptBody.Children.Add(Ui.Text(p.Name.Split(' ')[0] + " is asking to:", 13, FontWeight.SemiBold));
        // "See your screen" is not optional: a technician cannot work blind.
        _promptBody.Children.Add(new PermToggle("See your screen", null, true, true));
        // Starts at what was asked for; the fourth argument is true when control was not asked
        // for.
        var tControl = new PermToggle("Use your mouse and keyboard", "You can take control back any time", p.Want.Control, !p.Want.Control);
        // The files default and the focus follow verification; see PromptDefaults.
        var (filesOn, offerAlways, focusAccept) = PromptDefaults(p, isGuest);
        var tFiles = new PermToggle("Send and receive files", null, filesOn, !p.Want.Files);
        var tClip = new PermToggle("Share the clipboard", null, false, !p.Want.Clipboard);  // always off until asked
        var tBlank = new PermToggle("Blank your screen while they work", "Your screen goes black and your keyboard and mouse pause; you're told when and by whom", false, !p.Want.Blank);
        _promptBody.Children.Add(tControl);
        _promptBody.Children.Add(tFiles);
        _promptBody.Children.Add(tClip);
        // The blank switch is shown only when asked for, but Accept still reads it; when hidden it
        // keeps its initial false.
        if (p.Want.Blank) _promptBody.Children.Add(tBlank);

        _promptBody.Children.Add(new Border
        {
            Background = Ui.Brush("WarnBg"), BorderBrush = Ui.Brush("WarnLine"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(10),
            Child = Ui.Text("⚠\uFE0F Only accept if you contacted this company yourself. Real support never calls you out of the blue about viruses, refunds or your bank.",
                12.5, FontWeight.Normal, Ui.Brush("WarnInk"))
        });

        // Cleared first so Answer cannot read the box of an earlier prompt.
        _always = null;
        if (offerAlways) _promptBody.Children.Add(_always = new CheckBox { Content = "Always allow " + p.Name + " on this computer" });
        AlwaysAllowOffered = offerAlways;

        var left = new TextBlock { Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center };
        // Decline sends an empty Perms.
        var decline = Ui.Btn("Decline", "", () => _ = Answer(false, new Perms()));
        var accept = Ui.Btn("Accept", "primary", () => _ = Answer(true, new Perms
        {
            Control = tControl.On, Files = tFiles.On, Clipboard = tClip.On, Blank = tBlank.On
        }));
        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        btns.Children.Add(decline);
        btns.Children.Add(accept);
        DockPanel.SetDock(btns, Dock.Right);
        row.Children.Add(btns);
        row.Children.Add(left);
        _promptBody.Children.Add(row);

        _overlay.IsVisible = true;
        PromptShown?.Invoke(p);

        // The first tick comes after one second, so the countdown text is blank until then.
        _promptTimer?.Stop();
        _promptTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _promptTimer.Tick += (_, _) =>
        {
            // Seconds are truncated and never shown below zero: an expiry 30.6 s ahead reads
            // "Declines in 30 s".
            var remaining = (int)(DateTimeOffset.FromUnixTimeSeconds(p.Expires) - DateTimeOffset.UtcNow).TotalSeconds;
            left.Text = $"Declines in {Math.Max(0, remaining)} s";
        };
        _promptTimer.Start();
        // Enter must not accept an unverified request: focus follows PromptDefaults.
        if (focusAccept) accept.Focus(); else decline.Focus();
    }

    /// Whether the last prompt offered the "Always allow" box.
    public bool AlwaysAllowOffered { get; private set; }

    /// What the prompt offers by default: files pre-ticked, the "Always allow" box, and
    /// whether Accept takes the focus.
    public static (bool filesOn, bool offerAlways, bool focusAccept) PromptDefaults(Prompt p, bool guest)
    {
        // A verified request for files gets files pre-ticked and Accept focused. A guest over
        // "relay" is not offered "Always allow", while a guest on "lan" is; NoAlwaysAllow removes
        // the box in every case.
        var verified = p.Verified;
        return (
            filesOn: p.Want.Files && verified,
            offerAlways: !p.NoAlwaysAllow && (!guest || p.Path == "lan"),
            focusAccept: verified);
    }

    /// <summary>
    /// Does nothing with no pending prompt. "Always" is false when the box was not offered. An
    /// engine error is ignored, and the prompt closes either way.
    /// </summary>
    public async Task Answer(bool accept, Perms perms)
    {
        if (_prompt is not { } p) return;
        var always = _always?.IsChecked == true;
        try { await _engine.CallAsync("prompt.answer", new { id = p.Id, accept, perms, always }); }
        catch (EngineException) { }
        ClosePrompt();
        _pControl = null; // rebuilt for the next session
    }

    /// <summary>
    /// PromptClosed is raised only when a prompt was actually pending, so repeated closes raise it
    /// once.
    /// </summary>
    void ClosePrompt()
    {
        _promptTimer?.Stop();
        _overlay.IsVisible = false;
        var was = _prompt != null;
        _prompt = null;
        if (was) PromptClosed?.Invoke();
    }

    /// <summary>
    /// Raised by ShowPrompt with the prompt it shows, and by ClosePrompt when a pending prompt goes
    /// away.
    /// </summary>
    public event Action<Prompt>? PromptShown;
    public event Action? PromptClosed;
}
