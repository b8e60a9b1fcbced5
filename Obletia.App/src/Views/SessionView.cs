using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>One remote session: the screen, the floating toolbar, and the chat.</summary>
public sealed class SessionView : Grid
{
    public readonly ViewSession Info;
    public readonly RemoteScreen Screen;
    public readonly SessionFeatures Features;
    public readonly ScreenWaitOverlay ScreenWait;
    /// <summary>The recording chip's and the Record badge's engine handlers; TechView takes them
    /// off when the session closes.</summary>
    internal readonly Action<string, JsonNode?> OnRecording, OnBadge;
    public readonly ChatPanel Chat = new("Message the customer…");
    public readonly Avalonia.Controls.Panel ScreenHost = new();
    private readonly EngineClient _engine;
    private string _dir = "";
    private readonly TechView _owner;

    public GuestCountdown GuestTimer { get; }

    public GuestCountdown TabTimer { get; } = new(null, true);

    /// <summary>
    /// Restart pushes the guest's end time out again; both clocks have to follow.
    /// </summary>
    public void RefreshGuest()
    {
        // The tab clock and the in-view clock both read the same end time. Updating just one would
        // let them disagree.
        GuestTimer.EndsAt = TabTimer.EndsAt = Guest.EndsAt(Info);
    }

    public SessionTab TabHeader { get; }
    public Badge TabBadge => _tabBadge;
    public Badge ChatBadge => _chatHeader.Badge;
    public Badge FilesBadge => _filesHeader.Badge;
    public Badge HandleBadge => _handleBadge;

    // ——— The session picture: black, and nothing over it. Everything lives above it ———
    private readonly TabControl _side = new();
    private readonly TabItem _chatTab, _filesTab, _infoTab;
    private readonly BadgedHeader _chatHeader, _filesHeader;
    private readonly Badge _tabBadge = new("BrandAccent"), _handleBadge = new("BrandAccent");
    private readonly Button _panelBtn, _statsBtn, _pinBtn, _barPill, _sideHandle, _sidePin;
    public Button SideHandle => _sideHandle;

    /// <summary>Whether the handle is on screen — only when the panel is hidden.</summary>
    public bool SideHandleVisible => _sideHandleBox.IsVisible;
    private readonly Panel _sideHandleBox;
    private readonly Border _sidePanel, _toolbar, _barDock, _toast;
    private readonly Panel _overlay = new(), _barFloat;
    private readonly StackPanel _chips;
    private readonly Border _recChip;
    private readonly TextBlock _toastText, _statusLine;
    private readonly ListBox _files = new() { Height = 300 };
    private readonly TextBlock _filesStatus = new() { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
    private readonly StatsOverlay _stats;
    public DisplayMenu Display { get; }
    private DispatcherTimer? _toastTimer;

    public SessionView(EngineClient engine, ViewSession info, TechView owner)
    {
        _engine = engine;
        Info = info;
        _owner = owner;
        Background = Ui.Brush("StageBg");
        RowDefinitions = new RowDefinitions("Auto,*");
        ColumnDefinitions = new ColumnDefinitions("*,Auto");

        // The primary monitor is preferred, then the first one. With no monitors listed, 0 is
        // passed.
        var mon = info.Monitors.FirstOrDefault(m => m.Primary) ?? info.Monitors.FirstOrDefault();
        Screen = new RemoteScreen(engine, info.Id, info.Codec, mon?.Id ?? 0)
        {
            ControlAllowed = info.Granted.Control,
            RemoteIsWindows = info.Os?.Contains("windows", StringComparison.OrdinalIgnoreCase) == true,
        };
        Screen.Status += SetStatus;
        if (mon is not null) Screen.ShowBlank(mon.W, mon.H);

        // Light switched off: the canvas keeps its last frame but says what's really going on.
        ScreenWait = new ScreenWaitOverlay(new ScreenWait(info.Label, DateTime.UtcNow), () => Screen.Frames, () => _engine.CallAsync("view.keyframe", new { session = info.Id }), End);
        AdornerLayer.SetAdorner(Screen, new Panel { Children = { ScreenWait } });

        ScreenHost.Children.Add(Screen);
        SetRow(ScreenHost, 1);
        Children.Add(ScreenHost);

        _statusLine = new TextBlock { Text = $"● {info.Path} · {info.Codec.ToUpperInvariant()} · end-to-end encrypted", VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };

        // ——— Floating toolbar: glass pill, blue active buttons, no red band ———
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        Features = new SessionFeatures(this, engine, info);
        Features.Status += SetStatus;
        void Add(Control c) { Float(c); bar.Children.Add(c); }

        Add(MonitorPicker());
        Display = new DisplayMenu(this, engine, info);
        Add(Display.Button);

        foreach (var b in Features.ToolbarItems())
            Add(b);
        if (Features.BlankButton is { } bb)
            bb.Tag = "IconEyeOff";
        Add(Ui.IconBtn("IconKeyboard", "Ctrl+Alt+Del", "float", Screen.SendCtrlAltDel));

        // Recording is wired up by the owner; this returns a badge to add to the bar.
        Add(RecordingsView.SessionBadge(engine, info, out OnBadge, floating: true));
        Add(Ui.IconBtn("IconRestart", "Restart & reconnect", "float", () => _ = Restart()));
        Space(bar);

        _panelBtn = Ui.IconBtn("IconPanelRight", "Side panel", "float", ToggleSidePanel);
        ToolTip.SetTip(_panelBtn, "Show or hide Chat / Files / Info (Ctrl+Shift+B)");
        Add(_panelBtn);
        _statsBtn = Ui.IconBtn("IconChart", "Stats", "float", () => StatsShown = !StatsShown);
        ToolTip.SetTip(_statsBtn, "Live connection and video numbers over the picture (Ctrl+Alt+Shift+S)");
        Add(_statsBtn);
        // The settings button wears the bar's float style, not its own glass one.
        var settingsBtn = TechView.SettingsButton(above: true);
        settingsBtn.Classes.Remove("glass");
        Add(settingsBtn);
        Space(bar);

        // Pinning is the other control in the bar, so the two stay together.
        _pinBtn = new Button { Content = Ui.Icon("IconPin", 15), Width = 32, Height = 30, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(_pinBtn, "Pin the session menu");
        _pinBtn.Click += (_, _) => ToolbarPinned = !ToolbarPinned;
        Add(_pinBtn);

        var hideBtn = new Button { Content = Ui.Icon("IconChevronUp", 16), Width = 32, Height = 30, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(hideBtn, "Hide the session menu");
        ToolTip.SetTip(hideBtn, "Hide the session menu (Ctrl+Alt+Shift+M)");
        hideBtn.Click += (_, _) =>
        {
            if (ToolbarPinned) ToolbarPinned = false;
            ToolbarShown = false;
        };
        Add(hideBtn);
        var end = Ui.IconBtn("IconPower", "End", "float", () => _ = End());
        end.Classes.Add("danger");
        end.Margin = new Thickness(4, 0, 0, 0);
        ToolTip.SetTip(end, "End this session");
        Add(end);

        _toolbar = new Border
        {
            Background = Ui.Brush("FloatBg"),
            BorderBrush = Ui.Brush("FloatLine"), BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 5), CornerRadius = new CornerRadius(12),
            Child = new ScrollViewer { Content = bar, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto },
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(12, 8, 12, 0),
        };
        // A click in the menu hands the keys back to the picture if it had them.
        _toolbar.AddHandler(Button.ClickEvent, (_, _) =>
        {
            // The refocus is posted so it runs after the button's own click handling. Otherwise
            // the button would take focus back.
            if (_screenWasFocused)
                Dispatcher.UIThread.Post(() =>
                {
                    // The picture can be hidden by then (for example, the session was switched),
                    // and focusing a hidden control would be lost.
                    if (Screen.IsEffectivelyVisible) Screen.Focus();
                });
        });

        // Docked above the picture, in the band the picture can never use.
        _barDock = new Border { Background = Ui.Brush("StageBg"), Padding = new Thickness(0, 0, 0, 8), IsVisible = false };
        Grid.SetColumnSpan(_barDock, 2);
        Children.Add(_barDock);

        // With the menu hidden, this small tab at the top centre brings it back.
        _barPill = new Button
        {
            Classes = { "handle" }, Width = 64, Height = 18, CornerRadius = new CornerRadius(0, 0, 10, 10),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            BorderThickness = new Thickness(1, 0, 1, 1), Content = Ui.Icon("IconChevronDown", 14), Focusable = false,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(_barPill, "Show the session menu");
        ToolTip.SetTip(_barPill, "Session menu: monitors, Blank screen, Ctrl+Alt+Del, Restart, Stats, End (Ctrl+Alt+Shift+M)");
        _barPill.Click += (_, _) => ToolbarShown = true;

        GuestTimer = new GuestCountdown(() => (TopLevel.GetTopLevel(this) as MainWindow)?.OpenSettings("Account")) { EndsAt = Guest.EndsAt(info) };
        _chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(12, 10), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        _chips.Children.Add(GuestTimer);
        _recChip = new Border { Background = Ui.Brush("FloatBg"), BorderBrush = Ui.Brush("FloatLine"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 3), Child = new TextBlock { Text = "● Recording", Foreground = Ui.Brush("StatBad"), FontSize = 12, FontWeight = FontWeight.SemiBold }, IsVisible = info.Recording };
        ToolTip.SetTip(_recChip, "This session is being recorded, encrypted for your company.");
        _chips.Children.Add(_recChip);
        engine.Event += OnRecording = (n, d) =>
        {
            // Every open session's view receives every engine event. Only recording changes for
            // this session id are acted on, and a missing "on" value counts as off.
            if (n != "view.recording" || d?["session"]?.ToString() != info.Id) return;
            var on = d["on"]?.GetValue<bool>() ?? false;
            // Engine events can arrive off the UI thread, so the chip change is posted to the
            // dispatcher.
            Dispatcher.UIThread.Post(() =>
            {
                _recChip.IsVisible = on;
            });
        };

        _toastText = new TextBlock { Foreground = Brushes.White, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };
        _toast = new Border { Background = Ui.Brush("FloatBg"), BorderBrush = Ui.Brush("FloatLine"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 7), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 18), IsVisible = false, IsHitTestVisible = false, Child = _toastText };

        _barFloat = new Panel { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center };
        _stats = new StatsOverlay(engine, info, Screen) { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 10, 12, 0), IsVisible = false };

        // Chat sits next to Files and Info as a tab; its unread count sits on the tab.
        Chat.Send = text => _engine.CallAsync("view.chat", new { session = info.Id, text });
        Chat.SendFiles = SendFiles;
        Chat.FileNotice = (_, n) => n.Shared ? OfferDownload(n) : null;
        _chatTab = new TabItem { Header = _chatHeader = new BadgedHeader("IconChat", "Chat", "BrandRed"), Content = Chat };
        _filesTab = new TabItem { Header = _filesHeader = new BadgedHeader("IconFiles", "Files", "Good"), Content = FilesPane() };
        _infoTab = new TabItem { Header = new BadgedHeader("IconInfo", "Info", "BrandRed"), Content = InfoPane() };
        _side.Items.Add(_chatTab);
        _side.Items.Add(_filesTab);
        _side.Items.Add(_infoTab);
        _side.SelectionChanged += (_, _) =>
        {
            // Looking at Files clears its "done" mark, the one FileDone sets when a transfer
            // finishes out of sight.
            if (_side.SelectedItem == _filesTab) _filesHeader.Badge.Done = false;
            RefreshUnread();
        };
        var panelPin = new Button { Classes = { "flat" }, Content = Ui.Icon("IconPin", 14), Width = 28, Height = 28, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        panelPin.Click += (_, _) => SidePanelPinned = !SidePanelPinned;
        _sidePin = panelPin;
        var panelClose = new Button { Classes = { "flat" }, Content = Ui.Icon("IconClose", 12), Width = 28, Height = 28, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(panelClose, "Hide the side panel");
        ToolTip.SetTip(panelClose, "Hide (Ctrl+Shift+B)");
        panelClose.Click += (_, _) => SidePanelVisible = false;
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 6, 0), Children = { panelPin, panelClose } };
        // Pinned, the panel holds its own column beside the picture; unpinned, it floats over it.
        _sidePanel = new Border { Width = 320, Background = Ui.Brush("CardBg"), BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(1, 0, 0, 0), Child = new Grid { Children = { _side, tools } }, ClipToBounds = true };
        Grid.SetRow(_sidePanel, 1);
        Grid.SetColumn(_sidePanel, 1);
        _sidePanel.ZIndex = 5;
        Children.Add(_sidePanel);

        // There has to be a way back in that isn't the panel itself, or hiding the panel
        // makes the Files tab unreachable for the rest of the connection.
        _sideHandle = new Button
        {
            Classes = { "handle" },
            Width = 14, Height = 72, CornerRadius = new CornerRadius(8, 0, 0, 8),
            BorderThickness = new Thickness(1, 1, 0, 1), Content = Ui.Icon("IconChevronLeft", 12), Focusable = false,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(_sideHandle, "Show Chat, Files and Info");
        ToolTip.SetTip(_sideHandle, "Chat · Files · Info (Ctrl+Shift+B)");
        _sideHandle.Click += (_, _) => SidePanelVisible = true;
        // The little «2» the browser draws on a collapsed tab.
        _handleBadge.HorizontalAlignment = HorizontalAlignment.Right;
        _handleBadge.VerticalAlignment = VerticalAlignment.Top;
        _handleBadge.Margin = new Thickness(0, -8, 4, 0);
        _sideHandleBox = new Panel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Children = { _sideHandle, _handleBadge } };

        _overlay.Children.Add(_chips);
        _overlay.Children.Add(_stats);
        _overlay.Children.Add(_toast);
        _overlay.Children.Add(_barFloat);
        _overlay.Children.Add(_barPill);
        _overlay.Children.Add(_sideHandleBox);
        Grid.SetRow(_overlay, 1);
        _overlay.ZIndex = 4;
        Children.Add(_overlay);

        // Clicking the picture hides the unpinned menu and the unpinned panel.
        ScreenHost.AddHandler(InputElement.PointerPressedEvent, (_, _) =>
        {
            if (ToolbarShown && !ToolbarPinned) ToolbarShown = false;
            // An unpinned panel stays open while the technician is typing in the chat, so a click
            // on the picture doesn't take the conversation away mid-message.
            if (SidePanelVisible && !SidePanelPinned && !Chat.IsKeyboardFocusWithin)
                SidePanelVisible = false;
        }, RoutingStrategies.Tunnel);

        // Remember whether the picture had the keys, so the menu can give them back.
        AddHandler(InputElement.GotFocusEvent, (_, e) =>
        {
            if (e.Source is RemoteScreen) { _screenWasFocused = true; return; }
            // Focus moving into the toolbar, or onto the toolbar itself, keeps the flag. Anything
            // else outside the picture clears it, so the menu only hands focus back when the
            // picture really had it.
            if (e.Source is Visual v && !_toolbar.IsVisualAncestorOf(v)
                && !ReferenceEquals(v, _toolbar))
                _screenWasFocused = false;
        });

        // Unread in this session comes back when it opens again.
        Chat.Arrived += OnChatArrived;
        // Reattaching the chat, for example when this session is shown again, clears the unread
        // count if Chat is on screen.
        Chat.AttachedToVisualTree += (_, _) => RefreshUnread();

        // Files dropped anywhere on the session are sent to the customer.
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            e.DragEffects = ChatPanel.HasFiles(e) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        });
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            var files = ChatPanel.DroppedPaths(e);
            // The drop is marked handled only when files were found. Any other drop passes
            // through.
            if (files is { Count: > 0 }) { e.Handled = true; _ = SendFiles(files); }
        });

        // The tab clock starts from the same end time as the in-view clock.
        TabTimer.EndsAt = GuestTimer.EndsAt;
        TabHeader = new SessionTab(info.Label, info.Path, TabTimer, _tabBadge,
            () =>
            {
                // Clicking the session's tab brings up the technician view on this session.
                if (TopLevel.GetTopLevel(TabHeader) is MainWindow mw) mw.ShowTech();
                _owner.ShowSession(this);
            },
            () => _ = End());
        UpdateTabState();
        // The saved pin choice also decides whether the panel starts open. A pinned panel opens
        // with the session, and an unpinned one starts behind its handle.
        _sidePinned = AppPrefs.Current.SidePanelPinned;
        _sidePanel.IsVisible = _sidePinned;
        // The toolbar comes back the way it was left, so a session begins in the
        // same shape as the last one ended in.
        SetToolbar(AppPrefs.Current.ToolbarPinned);
        UpdateSideLayout();
    }

    /// <summary>A bar button wears the pill's colour directly; nothing names them separately.</summary>
    private void Float(Control c)
    {
        if (c is not Button b) return;
        b.Classes.Remove("tb");
        if (!b.Classes.Contains("float")) b.Classes.Add("float");
    }

    private Control MonitorPicker()
    {
        var first = Info.Monitors.FirstOrDefault(m => m.Id == Screen.Monitor)
            ?? Info.Monitors.FirstOrDefault();
        var label = new TextBlock { Text = MonitorName(first), VerticalAlignment = VerticalAlignment.Center };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        head.Children.Add(Ui.Icon("IconRemote", 13));
        head.Children.Add(label);
        if (Info.Monitors.Count > 1) head.Children.Add(Ui.Icon("IconChevronDown", 12));
        var btn = new Button
        {
            Classes = { "float" },
            Content = head,
        };
        AutomationProperties.SetName(btn, "Monitor");
        ToolTip.SetTip(btn, Info.Monitors.Count > 1 ? "Pick the monitor to show" : "The remote computer's monitor");
        // With a single monitor there is nothing to choose, so the button is disabled and gets no
        // flyout.
        btn.IsEnabled = Info.Monitors.Count > 1;

        var flyout = new MenuFlyout();
        foreach (var m in Info.Monitors)
        {
            var item = new MenuItem { Header = $"{MonitorName(m)}  ·  {m.W}×{m.H}" + (m.Primary ? "  ·  main" : "") };
            item.Click += (_, _) =>
            {
                // Another monitor replaces the one being watched: only it is captured and sent.
                Features.ShowOne();
                Screen.Monitor = m.Id;
                label.Text = MonitorName(m);
                _engine.CallAsync("view.monitor", new { session = Info.Id, monitor = m.Id });
                // Give the keys back to the picture if it had them.
                if (_screenWasFocused)
                    Dispatcher.UIThread.Post(() => Screen.Focus());
            };
            flyout.Items.Add(item);
        }
        if (Info.Monitors.Count > 1) btn.Flyout = flyout;
        return btn;
    }

    public static string MonitorName(Obletia.Core.Monitor? m)
    {
        if (m is null) return "Monitor";
        var n = m.Name ?? "";
        // Windows device names look like «\\.\DISPLAY2». The prefix is 11 characters, so n[11..]
        // keeps only the number and this returns "Display 2".
        if (n.StartsWith(@"\\.\DISPLAY", StringComparison.OrdinalIgnoreCase)) return "Display " + n[11..];
        // Monitor ids start at 0 and the label starts at 1, so an unnamed monitor with Id 0 reads
        // "Monitor 1".
        return n.Length > 0 ? n : $"Monitor {m.Id + 1}";
    }

    /// <summary>Whether the session menu is shown over the picture.</summary>
    public bool ToolbarShown
    {
        get => _toolbarShown;
        set => SetToolbar(value);
    }

    private bool _toolbarShown;

    /// <summary>Pinned: the session menu stays shown, and the choice is saved.</summary>
    public bool ToolbarPinned
    {
        get => AppPrefs.Current.ToolbarPinned;
        set
        {
            var p = AppPrefs.Current;
            // The preference is saved only on a real change, so repeated toggles to the same value
            // don't rewrite the file.
            if (p.ToolbarPinned != value)
            {
                p.ToolbarPinned = value;
                p.Save();
            }
            // Pinning shows the bar. Unpinning keeps whatever state it was in, so unpinning alone
            // doesn't hide it.
            SetToolbar(value || _toolbarShown);
        }
    }

    /// <summary>Keyboard shortcut: how a session asks for the controls over a full screen.</summary>
    public void ToggleToolbar() => ToolbarShown = !ToolbarShown;

    /// <summary>Where the menu is, so focus can be put in it: its first button, or hand back to the screen.</summary>
    public Border Toolbar => _toolbar;
    public Button ToolbarToggle => _barPill;

    private bool _screenWasFocused;

    /// <summary>
    /// Shown: the menu floats over the top of the picture.
    /// Hidden: only the small pill at the top centre is left to bring it back.
    /// </summary>
    private void SetToolbar(bool shown)
    {
        // A pinned toolbar never goes.
        if (!shown && AppPrefs.Current.ToolbarPinned) shown = true;
        // The bar animates only when it goes from hidden to shown. Calling this again while it is
        // already shown, for example from a pin change, doesn't replay the slide.
        var slideIn = shown && !_toolbarShown;
        _toolbarShown = shown;

        // Detach first, whichever way it's going: a Control has one Parent at a time.
        if (_toolbar.Parent is Decorator deco) deco.Child = null;
        else if (_toolbar.Parent is Avalonia.Controls.Panel p) p.Children.Remove(_toolbar);
        _barDock.IsVisible = false;

        if (shown)
        {
            _toolbar.BoxShadow = Ui.Shadow("ShadowFloat");
            _barFloat.Children.Add(_toolbar);

            // The bar rides down into place; the icons underneath don't move.
            if (slideIn && !Motion.Reduced)
            {
                var slide = new TranslateTransform(0, -12);
                _toolbar.RenderTransform = slide;
                _toolbar.Opacity = 0;
                slide.Transitions =
                [
                    new DoubleTransition { Property = TranslateTransform.YProperty, Duration = Motion.Short, Easing = new CubicEaseOut() },
                ];
                _toolbar.Transitions = [new DoubleTransition { Property = OpacityProperty, Duration = Motion.Short }];
                // The start values (Y = -12, opacity 0) must be laid out before the end values are
                // set. Posting at Render priority lets the transitions see a change and run.
                // Setting the end values in the same pass would just jump.
                Dispatcher.UIThread.Post(() =>
                {
                    slide.Y = 0;
                    _toolbar.Opacity = 1;
                }, DispatcherPriority.Render);
            }
            else
            {
                _toolbar.RenderTransform = null;
                _toolbar.Opacity = 1;
            }
        }
        _barPill.IsVisible = !shown;
        _pinBtn.Content = Ui.Icon(AppPrefs.Current.ToolbarPinned ? "IconPinOff" : "IconPin", 15);
        _pinBtn.Classes.Set("on", AppPrefs.Current.ToolbarPinned);
        ToolTip.SetTip(_pinBtn, AppPrefs.Current.ToolbarPinned ? "Unpin: hide the menu behind its toggle" : "Pin: keep this menu shown over the picture");
        // Under the menu the chips stay readable; with the menu hidden they hug the corner.
        _chips.Margin = new Thickness(12, shown ? 58 : 10, 12, 10);
        _stats.Margin = new Thickness(0, shown ? 58 : 10, 12, 0);
    }

    public bool StatsShown
    {
        get => _stats.IsVisible;
        set { _stats.IsVisible = value; _statsBtn.Classes.Set("on", value); }
    }

    public StatsOverlay Stats => _stats;

    public void SetStatus(string s)
    {
        _statusLine.Text = s;
        UpdateTabState();
        _toastText.Text = s.TrimStart('●', ' ');
        _toast.IsVisible = true;
        _toastTimer?.Stop();
        // Every new status starts a fresh 6-second timer and stops the old one. The latest message
        // always gets its full time, and an older timer can't hide it early.
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        _toastTimer.Tick += (_, _) => { _toastTimer?.Stop(); _toast.IsVisible = false; };
        _toastTimer.Start();
    }

    /// <summary>The status line, with its state mark: «● path · codec · control allowed».</summary>
    public string StatusText => _statusLine.Text ?? "";

    private void UpdateTabState()
    {
        var line = $"{Info.Label}\n{PrivacyView.PlainPath(Info.Path)} · {Info.Codec.ToUpperInvariant()} · end-to-end encrypted";
        var s = _statusLine.Text;
        // The default line starts with «● path · CODEC». In that case the tab shows no extra note.
        // Any other status, such as "control allowed" or a restart message, is shown on the tab
        // without its leading mark.
        var note = s is null || s.StartsWith($"● {Info.Path} · {Info.Codec.ToUpperInvariant()}", StringComparison.Ordinal)
            ? null
            : s.TrimStart('●', ' ');
        TabHeader?.SetState(line, note, Info.Granted.Control);
    }

    private void Space(StackPanel p)
    {
        p.Children.Add(new Border { Width = 1, Height = 22, Margin = new Thickness(6, 0), Background = Ui.Brush("FloatLine"), VerticalAlignment = VerticalAlignment.Center });
    }

    private async Task Restart()
    {
        try
        {
            await _engine.CallAsync("view.restart", new { session = Info.Id });
            SetStatus("↻ Restarting — you'll be let back in automatically for 20 minutes.");
        }
        catch (EngineException e) { SetStatus(e.Message); }
    }

    public async Task End()
    {
        try { await _engine.CallAsync("view.close", new { session = Info.Id }); }
        catch (EngineException) { }
        _owner.Closed(Info.Id);
    }

    // ——— Side panel: Chat / Files / Info, over the picture ———
    public enum Pane { Chat, Files, Info }

    /// <summary>Which pane of the side panel is showing.</summary>
    public Pane SidePane
    {
        get => _side.SelectedItem == _filesTab ? Pane.Files
            : _side.SelectedItem == _infoTab ? Pane.Info
            : Pane.Chat;
        set => _side.SelectedItem = value switch
        {
            Pane.Files => _filesTab,
            Pane.Info => _infoTab,
            _ => _chatTab,
        };
    }

    public bool SidePanelVisible
    {
        get => _sidePanel.IsVisible;
        set
        {
            // The slide runs only when the panel actually opens from hidden. Setting true on an
            // already open panel doesn't animate it again.
            var wasHidden = !_sidePanel.IsVisible;
            _sidePanel.IsVisible = value;
            UpdateSideLayout();
            if (value && wasHidden && !SidePanelPinned && !Motion.Reduced)
            {
                // It comes in from its right edge — the side it's anchored to.
                var slide = new TranslateTransform(40, 0);
                _sidePanel.RenderTransform = slide;
                slide.Transitions =
                [
                    new DoubleTransition { Property = TranslateTransform.XProperty, Duration = Motion.Short, Easing = new CubicEaseOut() },
                ];
                Dispatcher.UIThread.Post(() => slide.X = 0, DispatcherPriority.Render);
            }
            RefreshUnread();
        }
    }

    /// <summary>Pinned: the panel sits beside the picture and starts open; the choice is saved.</summary>
    public bool SidePanelPinned
    {
        get => _sidePinned;
        set
        {
            _sidePinned = value;
            var p = AppPrefs.Current;
            if (p.SidePanelPinned != value) { p.SidePanelPinned = value; p.Save(); }
            UpdateSideLayout();
        }
    }

    private bool _sidePinned;

    /// <summary>
    /// Pinned: the picture keeps to its own column, and what sits over it — captions, the
    /// menu pill, the toast, the toolbar — keeps to that same column, or the side panel's
    /// own buttons sit on top of the ones it is meant to replace.
    /// Unpinned: the panel is a drawer over the whole window, and only the handle is left.
    /// </summary>
    private void UpdateSideLayout()
    {
        // The panel takes its own column only when it is both visible and pinned. A hidden pinned
        // panel, or an unpinned one, gives the full width back to the picture and the overlay.
        var docked = _sidePanel.IsVisible && _sidePinned;
        Grid.SetColumnSpan(ScreenHost, docked ? 1 : 2);
        Grid.SetColumnSpan(_overlay, docked ? 1 : 2);
        // A drawer comes back from wherever it left off; a docked panel takes no animation with it.
        if (docked)
        {
            // A pinned panel must not keep a leftover slide offset from an earlier drawer opening,
            // or it would sit shifted beside the picture.
            _sidePanel.RenderTransform = null;
        }
        _sidePanel.BoxShadow = docked ? default : Ui.Shadow("ShadowFloat");
        _sideHandleBox.IsVisible = !_sidePanel.IsVisible;
        _panelBtn.Classes.Set("on", _sidePanel.IsVisible);
        _sidePin.Content = Ui.Icon(_sidePinned ? "IconPinOff" : "IconPin", 14);
        _sidePin.Classes.Set("on", _sidePinned);
        AutomationProperties.SetName(_sidePin, _sidePinned ? "Unpin the side panel" : "Pin the side panel");
        ToolTip.SetTip(_sidePin, _sidePinned ? "Unpin: hide it during sessions, behind the handle on the right edge" : "Pin: keep it open beside the picture");
        // While the panel is open its tabs carry the count, so the handle badge reads 0. It shows
        // the unread count only when the handle is the way back in.
        _handleBadge.Count = _sidePanel.IsVisible ? 0 : Unread;
    }

    public void ToggleSidePanel() => SidePanelVisible = !SidePanelVisible;

    /// <summary>The Chat tab is open and on screen.</summary>
    public bool ChatVisible => SidePanelVisible && _side.SelectedItem == _chatTab
        && Chat.IsEffectivelyVisible && TopLevel.GetTopLevel(Chat) is not null;

    private void OnChatArrived()
    {
        // The view counts as on screen only when it is effectively visible and attached to a
        // window.
        var focused = IsEffectivelyVisible && TopLevel.GetTopLevel(this) is not null;
        // They turned «Open Chat on a new message» on: that is the whole point of the setting.
        var pop = AppPrefs.Current.OpenChatOnMessage;
        // The chat is forced open when the setting asks for it, when the panel is pinned, or when
        // this session isn't on screen. Otherwise an already open panel just switches to Chat, and
        // a closed one stays closed.
        if (pop || SidePanelPinned || !focused)
        {
            if (!SidePanelVisible) SidePanelVisible = true;
            if (_side.SelectedItem != _chatTab) _side.SelectedItem = _chatTab;
        }
        else if (SidePanelVisible && _side.SelectedItem != _chatTab)
            _side.SelectedItem = _chatTab;

        // A message counts as unread only when the Chat tab isn't actually showing. This check
        // runs after the tab switch above, so a message that opened the chat isn't counted.
        if (!ChatVisible) SetUnread(Unread + 1);
        // Let the technician know the customer wrote.
        var (from, text) = Chat.LastReceived;
        ChatAttention.Technician(TopLevel.GetTopLevel(this) as Window,
            from ?? Info.Label, text);
    }

    /// <summary>Opening the Chat spot catches the technician up.</summary>
    private void RefreshUnread()
    {
        // Only a visible Chat tab clears the count. Switching to Files or Info leaves it as it is.
        if (ChatVisible && Unread > 0) SetUnread(0);
    }

    /// <summary>Unread per session, on the Chat tab itself.</summary>
    private void SetUnread(int n)
    {
        _chatHeader.Badge.Count = n;
        _tabBadge.Count = n;
        // This follows the same rule as UpdateSideLayout: the handle carries the count only while
        // the panel is hidden.
        _handleBadge.Count = SidePanelVisible ? 0 : n;
        _owner.UpdateRemoteBadge();
    }

    public int Unread => ChatBadge.Count;

    // ——— Files ———
    public static string DownloadsDir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    // ——— Send / get files, shown in the chat as they move ———

    /// <summary>Sends dropped or picked files to the customer, shown in the chat as they move.</summary>
    public async Task SendFiles(IReadOnlyList<string> paths)
    {
        // An empty list does nothing: the panel doesn't open and no note is written.
        if (paths.Count == 0) return;
        if (!SidePanelVisible) SidePanelVisible = true;
        SidePane = Pane.Chat;
        // The panel opens on Chat before the permission check, so the technician sees why nothing
        // was sent.
        if (!Info.Granted.Files)
        {
            Chat.Note("Not sent: the customer hasn't allowed file transfer in this session. Ask them to turn on “Files”.");
            return;
        }
        foreach (var path in paths)
        {
            // Trailing slashes are trimmed first. Otherwise a dropped folder path such as «docs/»
            // would yield an empty name.
            var name = Path.GetFileName(path.TrimEnd('/', '\\'));
            if (Directory.Exists(path))
            {
                Chat.Note($"{name}: folders can't be sent. Zip it first, then send the .zip.");
                continue;
            }
            if (!File.Exists(path))
            {
                Chat.Note($"{name}: that file isn't there any more.");
                continue;
            }
            // The size is read before sending so the chat item and the notice line show the same
            // number.
            var size = new FileInfo(path).Length;
            var item = Chat.AddFile(name, size, mine: true);
            item.Progress(null, "Sending…");
            try
            {
                // Large files get a two-hour timeout instead of the default call timeout.
                await _engine.CallAsync("view.files.put", new { session = Info.Id, src = path, dst = name }, TimeSpan.FromHours(2));
                item.Done("Sent ✓ — in their Obletia shared folder");
                FileDone();
                // The guest sees the name too, so both sides read the same conversation.
                try
                {
                    await _engine.CallAsync("view.chat", new { session = Info.Id, text = FileNotice.Sent(name, size) });
                }
                catch (EngineException)
                {
                    // The file itself arrived; only the chat line is lost.
                }
            }
            catch (EngineException e)
            {
                item.Failed("Not sent: " + e.Message);
            }
        }
    }

    private ChatFileItem OfferDownload(FileNotice.Info n)
    {
        var item = new ChatFileItem(n.Name, n.Size, mine: false);
        item.Offer("Shared with you", "Download", () => DownloadFile(item, n.Name));
        return item;
    }

    private async Task DownloadFile(ChatFileItem item, string remoteName)
    {
        // The grant is checked again when Download is clicked, because the customer can turn files
        // off after the offer appeared.
        if (!Info.Granted.Files) { item.Failed("The customer has turned file transfer off."); return; }
        // A remote name that can't be turned into a target path under Downloads is refused before
        // anything is requested.
        var dst = SafeFiles.DownloadTarget(DownloadsDir, remoteName);
        if (dst is null) { item.Failed("That file's name can't be saved here."); return; }
        item.Progress(null, "Downloading…");
        try
        {
            // No sender path: the client resolves it against the folder the guest shared.
            await _engine.CallAsync("view.files.get", new { session = Info.Id, src = remoteName, dst }, TimeSpan.FromHours(2));
            item.Done("Saved to Downloads ✓", dst);
            FileDone();
        }
        catch (EngineException e) { item.Offer("Not downloaded: " + e.Message, "Try again", () => DownloadFile(item, remoteName)); }
    }

    private Control FilesPane()
    {
        var p = new StackPanel { Margin = new Thickness(10), Spacing = 6 };
        var bar = new WrapPanel();
        bar.Children.Add(Ui.Btn("Refresh", "tb", () => ListDir(_dir)));
        // «Up» from the shared folder root stays at the root. A null parent becomes "", the root.
        bar.Children.Add(Ui.Btn("Up", "tb", () => ListDir(Path.GetDirectoryName(_dir) ?? "")));
        bar.Children.Add(Ui.Btn("Download", "tb", () => Download()));
        bar.Children.Add(Ui.Btn("Upload…", "tb", () => Upload()));
        p.Children.Add(bar);
        p.Children.Add(_files);
        p.Children.Add(_filesStatus);
        _files.DoubleTapped += (_, _) =>
        {
            if (_files.SelectedItem is ListBoxItem it && it.Tag is RemoteEntry re && re.Dir)
                ListDir(Path.Combine(_dir, re.Name));
        };
        // The listing starts at the root of the shared folder, written as "".
        ListDir("");
        return p;
    }

    private async Task ListDir(string dir)
    {
        if (!Info.Granted.Files)
        {
            _filesStatus.Text = "File transfer isn't allowed in this session.";
            return;
        }
        try
        {
            // A null reply is treated as an empty folder.
            var list = await _engine.CallAsync<List<RemoteEntry>>("view.files.list", new { session = Info.Id, dir }) ?? [];
            // _dir changes only after a successful listing, so a failed Refresh or Up leaves the
            // current folder in place.
            _dir = dir;
            _files.Items.Clear();
            // Folders come first, then everything is sorted by name.
            foreach (var e in list.OrderByDescending(e => e.Dir).ThenBy(e => e.Name))
                _files.Items.Add(new ListBoxItem
                {
                    Content = Ui.IconText(e.Dir ? "IconFiles" : "IconFile", e.Name + (e.Dir ? "" : $"  ({e.Size / 1024.0:0.#} KB)"), 14),
                    Tag = e,
                });
            _filesStatus.Text = dir == "" ? "Shared folder" : dir;
        }
        catch (EngineException e) { _filesStatus.Text = e.Message; }
    }

    private async Task Download()
    {
        if (_files.SelectedItem is not ListBoxItem { Tag: RemoteEntry re } || re.Dir)
        {
            _filesStatus.Text = "Pick a file first.";
            return;
        }
        var dst = SafeFiles.DownloadTarget(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), re.Name);
        if (dst is null) { _filesStatus.Text = "That file's name can't be saved here."; return; }
        _filesStatus.Text = "Downloading " + Path.GetFileName(dst) + "…";
        try
        {
            // No sender path: the client resolves it against the folder the guest shared.
            var r = await _engine.CallAsync("view.files.get", new { session = Info.Id, src = Path.Combine(_dir, re.Name), dst }, TimeSpan.FromHours(2));
            // Only the first 12 characters of the returned SHA-256 are shown, as a short check
            // value.
            _filesStatus.Text = "Saved to Downloads ✓ (SHA-256 " + r?["sha256"]?.ToString()?[..12] + "…)";
            FileDone();
        }
        catch (EngineException e) { _filesStatus.Text = e.Message; }
    }

    /// <summary>When the bytes land while the technician is looking away, Files gets the mark.</summary>
    private void FileDone()
    {
        // The Files tab is marked only when it isn't the pane in view.
        if (!SidePanelVisible || _side.SelectedItem != _filesTab) _filesHeader.Badge.Done = true;
    }

    private async Task Upload()
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false, Title = "Send a file" });
        if (files.FirstOrDefault()?.TryGetLocalPath() is not { } src) return;
        _filesStatus.Text = "Sending " + Path.GetFileName(src) + "…";
        try
        {
            // The file lands in the folder currently being browsed, under its local file name.
            await _engine.CallAsync("view.files.put", new { session = Info.Id, src, dst = Path.Combine(_dir, Path.GetFileName(src)) }, TimeSpan.FromHours(2));
            _filesStatus.Text = "Sent ✓";
            FileDone();
            // The listing is reloaded so the new file appears.
            await ListDir(_dir);
        }
        catch (EngineException e) { _filesStatus.Text = e.Message; }
    }

    public void SetGranted(Perms p)
    {
        // The grant is stored on Info first, because file actions check Info.Granted when they
        // run.
        Info.Granted = p;
        Screen.ControlAllowed = p.Control;
        Features.SetGranted(p);
        // This status doesn't start with the codec prefix, so it also appears as the note on the
        // session's tab.
        SetStatus(p.Control ? "● " + Info.Path + " · control allowed" : "● " + Info.Path + " · view only (the customer turned control off)");
    }

    /// <summary>The audit notice in the Info pane, when the session is logged.</summary>
    public TextBlock? AuditNote { get; private set; }

    private Control InfoPane()
    {
        var sp = new StackPanel { Margin = new Thickness(12), Spacing = 6 };
        void Line(string k, string v) => sp.Children.Add(new TextBlock { Text = $"{k}: {v}", TextWrapping = TextWrapping.Wrap });
        Line("Computer", Info.Host);
        Line("System", Info.Os ?? "");
        Line("Path", Info.Path);
        Line("Codec", Info.Codec);
        Line("Encryption", "QUIC TLS 1.3, keys pinned");
        Line("Safety words", string.Join(" ", Info.SafetyWords));
        Line("Allowed", $"control {(Info.Granted.Control ? "yes" : "no")}, files {(Info.Granted.Files ? "yes" : "no")}, clipboard {(Info.Granted.Clipboard ? "yes" : "no")}");

        // The audit notice is shown only for logged sessions. For other sessions AuditNote stays
        // null.
        if (Info.Logged)
            sp.Children.Add(AuditNote = new TextBlock { Text = AuditLine, Classes = { "muted" }, TextWrapping = TextWrapping.Wrap });

        // The numbers that say whether a ragged screen is the network or the machine.
        sp.Children.Add(new VideoStatsPanel(_engine, Info.Id, Screen));

        return new ScrollViewer { Content = sp };
    }

    /// <summary>Says the connection is audited — for both sides, identically.</summary>
    public const string AuditLine =
        "This session is logged for your company's audit (who, when, how long, files — never the screen).";
}
