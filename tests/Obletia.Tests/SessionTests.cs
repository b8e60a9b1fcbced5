/*
 * Runs remote sessions end to end in a headless AppWindow against the StandIn engine, with this
 * computer both the technician who connects and the customer who answers. SwitchOnAsync turns
 * remote access on and returns this computer's ID. Connects start from Home, Help, addresses or
 * support codes, and PromptAsync and SessionAsync wait for the customer's prompt and the
 * technician's SessionView. Some tests open the window with one environment variable through
 * SessionHelpers.OpenWithAsync, to shorten a timer or set a password. EngineLog lets a test wait
 * for engine log lines showing that input reached the host.
 */
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Obletia.App.Views;
using Obletia.Core;

namespace Obletia.Tests;

/// <summary>Remote sessions from both sides, driven through the main window's views against the
/// stand-in engine, where this computer is the one being helped: one test a job, then the
/// branches the jobs rest on.</summary>
public class SessionTests {
    /// <summary>
    /// Grants only mouse and keyboard control; used wherever a test just needs a session open.
    /// </summary>
    private static readonly Perms ControlOnly = new() { Control = true };
    /// <summary>
    /// The unattended password the engine is started with through -password in the password tests.
    /// </summary>
    private const string Password = "correct-staple-8";

    // ——— Technician side ———

    [AvaloniaFact]
    public async Task Connecting_by_ID_from_home_and_from_Help_someone_asks_the_customer_and_opens_the_picture() {
        await using AppWindow app = await AppWindow.OpenAsync();
        PrivacyView privacy = app.Window.Privacy!;
        // The returned ID is this computer's own, so every connect below reaches back to it.
        string id = await app.SwitchOnAsync();

        app.Window.Home!.DorbenorIdBox.Text = id;
        app.Click(app.Window.Home.ConnectButton);
        Prompt p = await app.PromptAsync();
        // Before any sign-in, the request from Home arrives unverified, as a guest, wanting
        // control.
        Assert.True(p is { Verified: false, Guest: true, Want.Control: true });
        Assert.StartsWith("⚠ Not verified", privacy.PromptBadge);
        app.Click(privacy.ButtonOf("Accept"));
        // The picture is awaited at the StandIn primary monitor's 1280×720.
        SessionView v = await app.SessionAsync();
        await AppWindow.Until(() => v.Screen.PictureSize == new PixelSize(1280, 720));
        Assert.True(privacy.InSession);

        // Signed in, the Help someone card connects as a verified technician.
        await app.SignInAsync();
        TechView tech = app.Window.Tech!;
        tech.ShowHelp();
        tech.DorbenorIdBox.Text = id;
        // The Help card's Connect button only enables once the box holds a usable ID, so it is
        // awaited before the press.
        await AppWindow.Until(() => tech.DorbenorIdConnect.IsEnabled);
        tech.DorbenorIdConnect.Press();
        p = await app.PromptAsync();
        Assert.True(p is { Verified: true, Name: "Ada Palmer" });
        Assert.True(privacy.PromptHasSeal);
        // Answer is called directly here, with ControlOnly, instead of clicking Accept.
        await privacy.Answer(true, ControlOnly);
        // SessionAsync(2) waits for a second session view while the first stays open.
        await app.SessionAsync(2);
    }

    [AvaloniaFact]
    public async Task Address_and_endpoint_connects_are_remembered_with_picture_and_presence_reconnect_and_wake() {
        await using AppWindow app = await AppWindow.OpenAsync();
        await app.SwitchOnAsync();
        TechView tech = app.Window.Tech!;
        HomeView home = app.Window.Home!;
        // The address as this computer's screen shows it, and its key as the console does.
        string lan = app.Window.Privacy!.IdLanText["On your network: ".Length..];
        // host.status supplies the public key and endpoint id that the boxes below need.
        HostStatus st = (await app.Window.Engine!.CallAsync<HostStatus>("host.status"))!;

        app.Click(home.ButtonOf("More ways to connect…"));
        Assert.True(tech.Advanced.IsExpanded);
        // Box finds a text box in the Advanced section by its exact watermark. The first Connect
        // button goes with the address boxes and the second with the endpoint boxes.
        TextBox Box(string watermark) => tech.Advanced.GetLogicalDescendants().OfType<TextBox>().First(b => b.Watermark == watermark);
        Button[] connects = tech.Advanced.GetLogicalDescendants().OfType<Button>().Where(b => b.Text() == "Connect").ToArray();
        Box("10.1.4.23:7365").Text = lan;
        Box("The computer's public key (from its Obletia screen or the console)").Text = st.PublicKey;
        connects[0].Press();
        // The prompt's Path tells which way the request came: lan for the address connect, relay
        // for the endpoint one.
        Assert.Equal("lan", (await app.PromptAsync()).Path);
        await app.Window.Privacy.Answer(true, ControlOnly);
        SessionView v = await app.SessionAsync();
        // Frames above zero shows the picture arrived before the session is ended.
        await AppWindow.Until(() => v.Screen.Frames > 0);
        await app.EndAsync(v);

        // The endpoint's key box has a shorter watermark than the address one, which is how Box
        // tells them apart.
        Box("Endpoint id (32 hex) — or leave empty to use the key").Text = st.EndpointId;
        Box("The computer's public key").Text = st.PublicKey;
        connects[1].Press();
        Assert.Equal("relay", (await app.PromptAsync()).Path);
        await app.Window.Privacy.Answer(true, ControlOnly);
        v = await app.SessionAsync();
        await AppWindow.Until(() => v.Screen.Frames > 0);
        await app.EndAsync(v);

        // Home's recent computers: both, with the closing picture and this computer's presence.
        int Card(string target) => home.Recent.Entries.ToList().FindIndex(e => e.Target == target);
        // Both entries must have their closing thumbnail before presence is refreshed.
        await AppWindow.Until(() => Card(lan) >= 0 && home.Recent.ShownThumb(Card(lan)) != null
            && Card(st.EndpointId) >= 0 && home.Recent.ShownThumb(Card(st.EndpointId)) != null);
        // RefreshPresence is awaited so State reads fresh answers, and both targets are this
        // running computer.
        await home.Recent.RefreshPresence();
        Assert.Equal("online", home.Recent.State(Card(lan)));
        Assert.Equal("online", home.Recent.State(Card(st.EndpointId)));

        // Reopening the LAN entry connects by the same lan route.
        home.Recent.OpenButton(Card(lan)).Press();
        Assert.Equal("lan", (await app.PromptAsync()).Path);
        await app.Window.Privacy.Answer(true, ControlOnly);
        await app.EndAsync(await app.SessionAsync());

        // The Wake buttons come in entry order, so Card(lan) picks the LAN entry's button.
        home.Recent.GetLogicalDescendants().OfType<Button>().Where(b => b.Text() == "Wake").ElementAt(Card(lan)).Press();
        await AppWindow.Until(() => tech.ConnStatus.StartsWith("Wake-up sent through"));
    }

    [AvaloniaFact]
    public async Task A_support_code_typed_by_the_customer_opens_the_technicians_session() {
        await using AppWindow app = await AppWindow.OpenAsync();
        await app.SignInAsync();
        TechView tech = app.Window.Tech!;
        PrivacyView privacy = app.Window.Privacy!;
        // Access starts off, and joining with the code is what turns it on.
        Assert.False(privacy.Status.AllowIncoming);

        app.Click(app.Window.Home!.SupportCodeButton);
        // The code is issued after the click, so it is awaited.
        await AppWindow.Until(() => tech.SupportCode != null);
        privacy.CodeBox.Text = tech.SupportCode;
        privacy.ConnectButton!.Press();
        Prompt p = await app.PromptAsync();
        // A code join arrives as a support-code prompt from the signed-in technician. It turns
        // incoming access on, and Expecting names whose code it was.
        Assert.True(p is { SupportCode: true, Name: "Ada Palmer" });
        Assert.True(privacy.Status.AllowIncoming);
        Assert.Equal("Ada Palmer", privacy.Expecting?.Name);
        await privacy.Answer(true, ControlOnly);
        await app.SessionAsync();
        Assert.Contains("joined with code", tech.CodeStatus);
    }

    [AvaloniaFact]
    public async Task In_a_session_each_monitor_the_input_the_display_menu_stats_a_fresh_picture_and_restart_reach_the_host() {
        using EngineLog log = new();
        await using AppWindow app = await AppWindow.OpenAsync();
        string id = await app.SwitchOnAsync();
        SessionView v = await app.OpenSessionAsync(id, ControlOnly);
        RemoteScreen screen = v.Screen;
        // The toolbar is shown so that its buttons and flyouts can be found.
        v.ToolbarShown = true;
        await AppWindow.Until(() => screen.PictureSize == new PixelSize(1280, 720));

        // The monitor picker shows the second monitor; All monitors shows both at once.
        v.Toolbar.GetLogicalDescendants().OfType<Button>().Select(b => b.Flyout).OfType<MenuFlyout>()
            .SelectMany(f => f.Items.OfType<MenuItem>()).First(m => (m.Header as string)?.StartsWith("Display 2") == true).Press();
        await AppWindow.Until(() => screen.PictureSize == new PixelSize(1024, 768));
        // A second start while the combined view starts starts no other, and one click takes it away.
        v.Features.AllButton.Press();
        _ = v.Features.ShowAll();
        // Two screens, each with frames, show that both monitors stream before the second press
        // removes the view from ScreenHost.
        await AppWindow.Until(() => v.Features.All is { Screens.Count: 2 } all && all.Screens.All(s => s.Frames > 0));
        v.Features.AllButton.Press();
        await AppWindow.Until(() => !v.Features.AllShown);
        Assert.DoesNotContain(v.ScreenHost.Children, c => c is MonitorsView);

        // The pointer comes back as the host's cursor; keys and Ctrl+Alt+Del reach the host.
        app.Window.CaptureRenderedFrame();
        app.Window.MouseMove(screen.TranslatePoint(new Point(screen.Bounds.Width / 2, screen.Bounds.Height / 2), app.Window)!.Value);
        // The middle of the screen maps to 0.5, 0.5 in remote coordinates; 0.01 allows for
        // rounding.
        await AppWindow.Until(() => screen.Pointer is { RemoteVisible: true } c && Math.Abs(c.X - 0.5) < 0.01 && Math.Abs(c.Y - 0.5) < 0.01);
        screen.Focus();
        app.Window.KeyPressQwerty(PhysicalKey.A, RawInputModifiers.None);
        app.Window.KeyReleaseQwerty(PhysicalKey.A, RawInputModifiers.None);
        v.Toolbar.ButtonOf("Ctrl+Alt+Del").Press();
        // Both log lines are awaited together, for the key and for Ctrl+Alt+Del.
        await AppWindow.Until(() => log.Has($"input {v.Info.Id}: key down=1 btn=0 code=4") && log.Has($"input {v.Info.Id}: sas"));

        // The display menu lists the monitor's modes and changes it.
        MenuFlyout display = (MenuFlyout)v.Display.Button.Flyout!;
        // The menu is opened so its items can be found; the Current resolution line appears once
        // the host's modes have loaded.
        display.ShowAt(v.Display.Button);
        MenuItem? Item(string start) => display.Items.OfType<MenuItem>().FirstOrDefault(m => (m.Header as string)?.StartsWith(start) == true);
        await AppWindow.Until(() => Item("Current resolution: 1024×768") != null);
        // Lowering to 800×600 is confirmed through the session's status text.
        Item("Lower resolution (800×600)")!.Press();
        await AppWindow.Until(() => v.StatusText == "Remote screen: 800×600");
        // The window's size is asked for again after a step away from it.
        Item("Set resolution to this window's size")!.Press();
        await AppWindow.Until(() => v.StatusText != "Remote screen: 800×600");
        // The status text the window-size item produced is kept, so it can be matched after a
        // lower step and a second press.
        string windowSize = v.StatusText;
        Item("Lower resolution")!.Press();
        await AppWindow.Until(() => v.StatusText != windowSize);
        Item("Set resolution to this window's size")!.Press();
        await AppWindow.Until(() => v.StatusText == windowSize);
        display.Hide();

        // The stats overlay reads the session's numbers.
        v.Toolbar.ButtonOf("Stats").Press();
        // Stats rows are keyed by name, and the Codec row is polled until it names the encoder.
        await AppWindow.Until(() => v.Stats.Rows.TryGetValue("Codec", out var c) && c.value.Contains("libx264"));

        // A fresh picture, and Restart & reconnect.
        v.ScreenWait.RetryButton.Press();
        // Retry asks the host for a fresh picture, which shows as a keyframe line for this session
        // in the log.
        await AppWindow.Until(() => log.Has("keyframe " + v.Info.Id));
        v.Toolbar.ButtonOf("Restart & reconnect").Press();
        await AppWindow.Until(() => v.StatusText.StartsWith("↻ Restarting"));
    }

    [AvaloniaFact]
    public async Task A_computer_with_a_password_asks_the_technician_again_after_a_wrong_one_and_lets_them_in_unprompted() {
        // Starting the engine with a password puts the switch in unattended mode from the outset.
        AppWindow app = await SessionHelpers.OpenWithAsync("DORBENOR_ENGINE_ARGS", "-password " + Password);
        await using (app) {
            PrivacyView privacy = app.Window.Privacy!;
            int prompts = 0;
            // Counts customer prompts, which the password route must not raise; the count is
            // checked as 0 below.
            privacy.PromptShown += _ => prompts++;
            await AppWindow.Until(() => privacy.Status.DorbenorId != null);
            Assert.Equal("ON · unattended", privacy.SwitchLabel);
            string id = privacy.Status.DorbenorId!;

            app.ConnectFromHome(id);
            PasswordPromptView ask = await app.PasswordAsync();
            // Cancelling the password ask ends the attempt with Cancelled. on Home.
            await ask.Cancel();
            await AppWindow.Until(() => app.Window.Home!.Status == "Cancelled.");

            app.ConnectFromHome(id);
            ask = await app.PasswordAsync();
            // A fresh ask has no warning. PasswordAsync(ask) waits for an ask newer than the one
            // it is given.
            Assert.Equal("", ask.Warning);
            ask.PasswordBox.Text = "not-the-password";
            await ask.Submit();
            ask = await app.PasswordAsync(ask);
            // After one wrong password the warning counts down from five, so it says 4 more.
            Assert.Equal("That password was wrong. 4 more wrong passwords lock this app out for 15 minutes.", ask.Warning);
            ask.PasswordBox.Text = Password;
            await ask.Submit();
            await app.SessionAsync();
            await AppWindow.Until(() => privacy.InSession);
            // The customer's screen names the connected technician and says the password was used.
            Assert.Contains("● " + Environment.UserName + " is connected with your password", privacy.Text());
            Assert.Equal(0, prompts);

            PasswordAccessCard card = await app.PasswordCardAsync();
            // Three lines are awaited, newest first: the success at index 1 and the earlier wrong
            // password at index 2.
            await AppWindow.Until(() => card.RecentLines.Count() == 3);
            Assert.StartsWith("✓ " + Environment.UserName + " connected with the password", card.RecentLines.ElementAt(1));
            Assert.StartsWith("✗ Wrong password from " + Environment.UserName, card.RecentLines.ElementAt(2));
        }
    }

    [AvaloniaFact]
    public async Task Restart_and_reconnect_lets_the_technician_back_in_with_the_customers_card_and_cancel_turns_access_off() {
        // A restart of 1 second keeps the reconnect quick.
        AppWindow app = await SessionHelpers.OpenWithAsync("DORBENOR_RESTART_SECONDS", "1");
        await using (app) {
            string id = await app.SwitchOnAsync();
            PrivacyView privacy = app.Window.Privacy!;
            SessionView v = await app.OpenSessionAsync(id, ControlOnly);
            await AppWindow.Until(() => v.Screen.Frames > 0);

            // Away, the picture waits and the customer sees the card; back, the same session goes on.
            Button card = privacy.ButtonOf("Cancel and turn off");
            v.Toolbar.ButtonOf("Restart & reconnect").Press();
            // While the technician is away, the card shows on the customer's side and the picture
            // waits.
            await AppWindow.Until(() => card.IsEffectivelyVisible && v.ScreenWait.Model.State == ScreenWait.Waiting);
            Assert.Contains("↻ Reconnecting " + Environment.UserName + " after the restart they started.", privacy.Text());
            await AppWindow.Until(() => privacy.InSession && v.ScreenWait.Model.State == ScreenWait.Live);
            // Frames must grow after going live again, showing that the same view picks up the new
            // picture.
            int frames = v.Screen.Frames;
            await AppWindow.Until(() => v.Screen.Frames > frames);
            Assert.Contains("● " + Environment.UserName + " reconnected after the restart", privacy.Text());
            // The reconnect keeps the very SessionView that was showing.
            Assert.Same(v, app.Window.Tech!.ShowingSession);

            v.Toolbar.ButtonOf("Restart & reconnect").Press();
            await AppWindow.Until(() => card.IsEffectivelyVisible);
            app.Window.ShowHome();
            app.Click(card);
            // Cancelling ends the session, turns access off and leaves no Resume pending.
            await AppWindow.Until(() => app.Window.Tech!.Sessions.Count == 0 && !privacy.Status.AllowIncoming);
            Assert.Null(privacy.Status.Resume);
        }
    }

    [AvaloniaFact]
    public async Task In_a_session_blank_chat_and_files_go_across_and_End_closes_it() {
        await using AppWindow app = await AppWindow.OpenAsync();
        string id = await app.SwitchOnAsync();
        PrivacyView privacy = app.Window.Privacy!;
        // Blank and Files are granted when the session opens, so both features are available.
        SessionView v = await app.OpenSessionAsync(id, new Perms { Control = true, Files = true, Blank = true });

        // Blank screen and back: the button follows, and the customer is told each time.
        v.Features.BlankButton.Press();
        // Each press flips Blanked and sends the customer a notice naming the technician, who here
        // is the current OS user.
        await AppWindow.Until(() => v.Features.Blanked && privacy.BlankNotice == Environment.UserName + " has blanked your screen while they work.");
        v.Features.BlankButton.Press();
        await AppWindow.Until(() => !v.Features.Blanked && privacy.BlankNotice?.StartsWith(Environment.UserName + " has given your screen back") == true);

        v.Chat.Say("Can you see my pointer?");
        // LastReceived is a (name, text) pair.
        await AppWindow.Until(() => privacy.Chat.LastReceived == (Environment.UserName, "Can you see my pointer?"));

        // A file sent from the chat lands in the customer's shared folder, with a card in their chat.
        string name = "notes-" + Guid.NewGuid().ToString("N")[..8] + ".txt", path = Path.Combine(TestApp.Home, name);
        File.WriteAllText(path, "from the technician");
        // SendFiles is awaited, so the file is already in the shared folder when it is read.
        await v.SendFiles([path]);
        Assert.Equal("from the technician", File.ReadAllText(Path.Combine(SharedFolder.Default, name)));
        await AppWindow.Until(() => privacy.Chat.LastReceived.Text.StartsWith("📎 Sent you a file: " + name));

        // The Files pane lists the shared folder and downloads a file with its SHA-256.
        ListBox list = v.GetLogicalDescendants().OfType<ListBox>().First();
        // The Files pane is the list's parent, and its buttons are found from there.
        Control pane = (Control)list.Parent!;
        pane.ButtonOf("Refresh").Press();
        // Items carry their RemoteEntry in Tag, and the list is polled until the new file shows.
        await AppWindow.Until(() => list.Items.OfType<ListBoxItem>().Any(i => (i.Tag as RemoteEntry)?.Name == name));
        list.SelectedItem = list.Items.OfType<ListBoxItem>().First(i => (i.Tag as RemoteEntry)?.Name == name);
        pane.ButtonOf("Download").Press();
        // The status is expected to show the first 12 lower-case hex digits of the SHA-256, here
        // taken from the source file.
        string sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
        await AppWindow.Until(() => pane.Text().Contains("Saved to Downloads ✓ (SHA-256 " + sha[..12] + "…)"));

        await app.EndAsync(v);
    }

    [AvaloniaFact]
    public async Task A_guest_session_ends_with_its_free_time_and_the_next_connect_is_refused_with_the_plans() {
        // Guest sessions here last 3 seconds.
        AppWindow app = await SessionHelpers.OpenWithAsync("DORBENOR_GUEST_SECONDS", "3");
        await using (app) {
            string id = await app.SwitchOnAsync();
            SessionView v = await app.OpenSessionAsync(id, ControlOnly);
            // The guest session reports its 3-second limit, a set end time and the allowance, and
            // the timer counts to the same EndsAt.
            Assert.True(v.Info is { Guest: true, LimitSeconds: 3, EndsAt: > 0, FreeTime.AllowanceSeconds: 3 });
            Assert.Equal(v.Info.EndsAt, v.GuestTimer.EndsAt);

            // The countdown ends it (view.ended) and the plans open.
            await AppWindow.Until(() => app.Window.Tech!.Sessions.Count == 0);
            Assert.Contains("free session", app.Window.Home!.Status);
            UpgradeSheet sheet = Plans(app)!;
            // The sheet is closed so the next Plans lookup can only find a newly opened one.
            sheet.Close();

            app.ConnectFromHome(id);
            // The next connect is refused with the plans and never reaches the customer as a
            // prompt.
            await AppWindow.Until(() => Plans(app) != null);
            Assert.StartsWith("Today's free time is used up.", app.Window.Home.Status);
            Assert.Null(app.Window.Privacy!.CurrentPrompt);
        }

        // Plans returns the first UpgradeSheet among the window's logical descendants, or null if
        // there is none.
        static UpgradeSheet? Plans(AppWindow app) => app.Window.GetLogicalDescendants().OfType<UpgradeSheet>().FirstOrDefault();
    }

    // ——— Customer side ———

    [AvaloniaFact]
    public async Task An_always_allowed_technician_comes_in_unasked_until_forgotten_and_an_unanswered_prompt_declines_itself() {
        // Unanswered prompts decline after 2 seconds here.
        AppWindow app = await SessionHelpers.OpenWithAsync("DORBENOR_PROMPT_SECONDS", "2");
        await using (app) {
            string id = await app.SwitchOnAsync();
            await app.SignInAsync();
            PrivacyView privacy = app.Window.Privacy!;
            TechView tech = app.Window.Tech!;

            app.ConnectFromHome(id);
            await app.PromptAsync();
            Assert.True(privacy.AlwaysAllowOffered);
            // The always-allow box is found by its label, which names the signed-in technician.
            privacy.GetLogicalDescendants().OfType<CheckBox>().First(c => c.Content as string == "Always allow Ada Palmer on this computer").IsChecked = true;
            app.Click(privacy.ButtonOf("Accept"));
            await app.EndAsync(await app.SessionAsync());

            app.ConnectFromHome(id);
            // The second connect opens a session with no prompt.
            SessionView v = await app.SessionAsync();
            Assert.Null(privacy.CurrentPrompt);
            await app.EndAsync(v);

            // Settings › This computer lists them; Remove forgets them.
            app.Window.OpenSettings("This computer");
            SettingsView settings = app.Window.Settings!;
            // The list is polled because it loads after the section opens.
            await AppWindow.Until(() => settings.AllowList.Count == 1);
            Assert.Equal("Ada Palmer", settings.AllowList[0].Name);
            // Remove on the single entry forgets the technician.
            settings.ButtonOf("Remove").Press();
            await AppWindow.Until(() => settings.AllowList.Count == 0);
            settings.GetLogicalDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == "Close settings").Press();

            // Asked again; nobody answers, and the prompt declines by itself.
            app.ConnectFromHome(id);
            await app.PromptAsync();
            // After 2 s with no answer, the prompt is gone and Home reports that nobody answered.
            await AppWindow.Until(() => privacy.CurrentPrompt == null && app.Window.Home!.Status == "Nobody answered at that computer in time.");
            Assert.Empty(tech.Sessions);
        }
    }

    [AvaloniaFact]
    public async Task During_a_session_the_customer_sets_permissions_chats_shares_a_file_ends_it_and_turning_off_ends_them_all() {
        using EngineLog log = new();
        await using AppWindow app = await AppWindow.OpenAsync();
        string id = await app.SwitchOnAsync();
        PrivacyView privacy = app.Window.Privacy!;
        TechView tech = app.Window.Tech!;
        // No permissions are granted at the start, so control and files come only from the
        // customer's switches.
        SessionView v = await app.OpenSessionAsync(id, new Perms());

        // The switches reach the technician (view.perms); the stream was opened without control,
        // so keys now go as view.input.
        privacy.SwitchOf("Use mouse and keyboard").IsChecked = true;
        privacy.SwitchOf("Files").IsChecked = true;
        // Both the granted permissions and ControlAllowed are awaited before a key is sent.
        await AppWindow.Until(() => v.Info.Granted is { Control: true, Files: true } && v.Screen.ControlAllowed);
        Assert.False(v.Screen.FastInput);
        v.Screen.Focus();
        app.Window.KeyPressQwerty(PhysicalKey.B, RawInputModifiers.None);
        await AppWindow.Until(() => log.Has($"input {v.Info.Id}: key down=1 btn=0 code=5"));

        privacy.Chat.Say("It's the printer again");
        await AppWindow.Until(() => v.Chat.LastReceived.Text == "It's the printer again");

        // A file the customer shares goes to the shared folder and is offered to the technician.
        string name = "scan-" + Guid.NewGuid().ToString("N")[..8] + ".txt", path = Path.Combine(TestApp.Home, name);
        File.WriteAllText(path, "from the customer");
        await privacy.Chat.SendFiles!([path]);
        ChatFileItem offer = null!;
        // The assignment inside the condition keeps the found item for use after the wait.
        await AppWindow.Until(() => (offer = v.Chat.GetLogicalDescendants().OfType<ChatFileItem>().FirstOrDefault(f => f.FileName == name)!) != null);
        offer.Actions.First(b => b.Text() == "Download").Press();
        // Download ends in Done, with LocalPath set to the saved copy.
        await AppWindow.Until(() => offer.Now == ChatFileItem.State.Done);
        Assert.Equal("from the customer", File.ReadAllText(offer.LocalPath!));

        // End session ends it on the technician's side too.
        privacy.ButtonOf("End session").Press();
        await AppWindow.Until(() => tech.Sessions.Count == 0 && !privacy.InSession);
        Assert.EndsWith("ended by the customer.", app.Window.Home!.Status);

        // Two sessions; turning remote access off ends both.
        await app.OpenSessionAsync(id, ControlOnly);
        app.ConnectFromHome(id);
        await app.PromptAsync();
        await privacy.Answer(true, ControlOnly);
        await app.SessionAsync(2);
        // The remote access switch is found by its on text.
        privacy.GetLogicalDescendants().OfType<ToggleSwitch>().First(s => s.OnContent as string == "Remote access on").IsChecked = false;
        await AppWindow.Until(() => tech.Sessions.Count == 0 && !privacy.Status.AllowIncoming);
        Assert.Contains("turned remote access off", app.Window.Home.Status);
    }

    [AvaloniaFact]
    public async Task A_browser_viewers_ink_is_held_on_the_customers_screen_until_cleared_or_the_session_ends() {
        await using AppWindow app = await AppWindow.OpenAsync();
        string id = await app.SwitchOnAsync();
        SessionView v = await app.OpenSessionAsync(id, ControlOnly);
        DrawMarks marks = app.Window.Draw!.Marks;
        // A second EngineClient on the same engine address sends the draw calls, separate from the
        // window's own client.
        await using EngineClient viewer = await EngineClient.ConnectAsync(app.Window.Engine!.Address);
        // Pen builds a two-point pen stroke on monitor 1 with the given id.
        object Pen(uint n) => new { session = v.Info.Id, id = n, op = "stroke", tool = "pen", mon = 1, color = 2, pts = new[] { new[] { 0.2, 0.3 }, new[] { 0.6, 0.5 } }, end = false };

        await viewer.CallAsync("view.draw", Pen(1));
        await AppWindow.Until(() => marks.All.Any(m => m is { Id: 1, Tool: "pen", Monitor: 1, Points.Count: 2 }));
        // A clear for stroke 1 empties the marks.
        await viewer.CallAsync("view.draw", new { session = v.Info.Id, id = 1, op = "clear" });
        await AppWindow.Until(() => marks.Count == 0);
        await viewer.CallAsync("view.draw", Pen(2));
        await AppWindow.Until(() => marks.Count == 1);
        // Ending the session wipes the marks left by stroke 2.
        await app.EndAsync(v);
        await AppWindow.Until(() => marks.Count == 0);

        // Once the session has ended, the engine refuses further draws with no_session.
        EngineException ended = await Assert.ThrowsAsync<EngineException>(() => viewer.CallAsync("view.draw", Pen(3)));
        Assert.Equal("no_session", ended.Code);
    }

    // ——— Where it can break ———

    [AvaloniaFact]
    public async Task Five_wrong_passwords_lock_the_technician_out_and_a_trusted_device_needs_none_until_forgotten() {
        AppWindow app = await SessionHelpers.OpenWithAsync("DORBENOR_ENGINE_ARGS", "-password " + Password);
        await using (app) {
            PrivacyView privacy = app.Window.Privacy!;
            HomeView home = app.Window.Home!;
            await AppWindow.Until(() => privacy.Status.DorbenorId != null);
            string id = privacy.Status.DorbenorId!;

            // Signed in, Ada trusts this device; her next connect needs no password.
            await app.SignInAsync();
            app.ConnectFromHome(id);
            PasswordPromptView ask = await app.PasswordAsync();
            ask.TrustBox.IsChecked = true;
            ask.PasswordBox.Text = Password;
            await ask.Submit();
            await app.EndAsync(await app.SessionAsync());
            app.ConnectFromHome(id);
            await app.EndAsync(await app.SessionAsync());
            // No password ask was ever left in the window after the trusted connect.
            Assert.Empty(app.Window.GetLogicalDescendants().OfType<PasswordPromptView>());

            PasswordAccessCard card = await app.PasswordCardAsync();
            await AppWindow.Until(() => card.TrustedLines.Any(l => l.StartsWith("Ada Palmer (verified) · last used")));
            Assert.StartsWith("✓ Ada Palmer (verified) connected from a trusted device", card.RecentLines.ElementAt(1));
            // Remove all clears the trusted devices; Settings is then closed by its automation
            // name.
            card.ButtonOf("Remove all").Press();
            await AppWindow.Until(() => !card.TrustedLines.Any());
            app.Window.Settings!.GetLogicalDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == "Close settings").Press();

            // Forgotten, she is asked again; five wrong passwords lock her out.
            app.ConnectFromHome(id);
            // ask starts as null so the first PasswordAsync takes any ask; each later pass waits
            // for one newer than the last.
            ask = null!;
            // Five wrong guesses: after the first the warning counts 4 more, and the fifth locks
            // the app out for 15 minutes.
            for (int i = 0; i < 5; i++) {
                ask = await app.PasswordAsync(ask);
                ask.PasswordBox.Text = "guess-" + i;
                await ask.Submit();
            }
            await AppWindow.Until(() => home.Status == "Too many wrong passwords: this app is locked out for 15 minutes.");
            Assert.Empty(app.Window.Tech!.Sessions);

            // Locked out, there is no password box; the person at the computer can still let her in.
            app.ConnectFromHome(id);
            ask = await app.PasswordAsync(ask);
            // Once locked out, the ask hides the password box and offers asking the person at the
            // computer instead.
            Assert.False(ask.PasswordBox.IsVisible);
            Assert.StartsWith("Too many wrong passwords from this app: try again in 15 minutes.", ask.Text);
            Assert.True(ask.AskButton.IsVisible);
            // AskInstead falls back to the ordinary prompt, which the customer accepts.
            await ask.AskInstead();
            await app.PromptAsync();
            await privacy.Answer(true, ControlOnly);
            await app.SessionAsync();

            card = await app.PasswordCardAsync();
            // The lockout is logged in the card's recent lines, at index 1.
            await AppWindow.Until(() => card.RecentLines.ElementAtOrDefault(1)?.StartsWith("⏸ Ada Palmer (verified) was locked out after wrong passwords") == true);
        }
    }

    [AvaloniaFact]
    public async Task A_short_or_unknown_ID_or_a_declined_prompt_ends_the_attempt_with_a_message() {
        await using AppWindow app = await AppWindow.OpenAsync();
        HomeView home = app.Window.Home!;
        string id = await app.SwitchOnAsync();

        // Eight digits are too short: the button is disabled, and ConnectById returns null with a
        // length message and no prompt.
        home.DorbenorIdBox.Text = id[..8];
        Assert.False(home.ConnectButton.IsEnabled);
        Assert.Null(await home.ConnectById());
        Assert.Equal("A Dorbenor ID is 9 digits.", home.Status);
        Assert.Null(app.Window.Privacy!.CurrentPrompt);

        // Picks a nine-digit ID different from this computer's own.
        Assert.Null(await home.ConnectById(id == "123456789" ? "987654321" : "123456789"));
        Assert.Equal("No computer has that Dorbenor ID. Check the number with the customer.", home.Status);

        // The attempt is started but not awaited, so the prompt can be declined while it waits.
        Task<ViewSession?> attempt = home.ConnectById(id);
        await app.PromptAsync();
        app.Click(app.Window.Privacy.ButtonOf("Decline"));
        Assert.Null(await attempt);
        Assert.Equal("The person at the computer declined.", home.Status);
        Assert.Empty(app.Window.Tech!.Sessions);
    }

    [AvaloniaFact]
    public async Task Files_stay_closed_while_the_customer_has_not_allowed_them() {
        await using AppWindow app = await AppWindow.OpenAsync();
        string id = await app.SwitchOnAsync();
        PrivacyView privacy = app.Window.Privacy!;
        SessionView v = await app.OpenSessionAsync(id, ControlOnly);
        string name = "blocked-" + Guid.NewGuid().ToString("N")[..8] + ".txt", path = Path.Combine(TestApp.Home, name);
        File.WriteAllText(path, "not to be sent");

        // Only control was granted, so the technician's send is refused in chat and nothing
        // reaches the shared folder.
        await v.SendFiles([path]);
        Assert.Contains("Not sent: the customer hasn't allowed file transfer", v.Chat.Text());
        Assert.False(File.Exists(Path.Combine(SharedFolder.Default, name)));
        ListBox list = v.GetLogicalDescendants().OfType<ListBox>().First();
        ((Control)list.Parent!).ButtonOf("Refresh").Press();
        Assert.Contains("File transfer isn't allowed in this session.", ((Control)list.Parent!).Text());

        // The customer's own share is refused with its own message.
        await privacy.Chat.SendFiles!([path]);
        Assert.Contains("Not shared: file transfer is off for this session.", privacy.Chat.Text());
        Assert.False(File.Exists(Path.Combine(SharedFolder.Default, name)));
    }

    [AvaloniaFact]
    public async Task A_wrong_or_cancelled_support_code_lets_nobody_in() {
        await using AppWindow app = await AppWindow.OpenAsync();
        await app.SignInAsync();
        TechView tech = app.Window.Tech!;
        PrivacyView privacy = app.Window.Privacy!;
        app.Window.ShowTech();
        tech.ShowHelp();
        tech.CodeCreateButton.Press();
        await AppWindow.Until(() => tech.SupportCode != null);
        string code = tech.SupportCode!;

        // Adds one modulo a million and pads to six digits, so a code of 999999 would become
        // 000000 and the wrong code keeps its six-digit form.
        Assert.Null(await privacy.JoinWithCode(((int.Parse(code) + 1) % 1_000_000).ToString("D6")));
        Assert.StartsWith("That code didn't work.", privacy.JoinError);

        tech.CodeCancelButton.Press();
        // LastCancel is the task of the cancel just pressed; awaiting it settles CodeStatus before
        // it is read.
        await tech.LastCancel!;
        // The cancelled code is shown grouped in threes.
        Assert.Equal($"Code {TechView.Group3(code)} cancelled. It no longer works.", tech.CodeStatus);
        Assert.Null(await privacy.JoinWithCode(code));
        Assert.StartsWith("That code didn't work.", privacy.JoinError);
        Assert.False(privacy.Status.AllowIncoming);
        Assert.Null(privacy.CurrentPrompt);
    }
}
