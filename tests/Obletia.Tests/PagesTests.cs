/*
 * Works the technician pages and Settings of a headless AppWindow against the StandIn engine,
 * reading results from view properties and shown texts. Many tests first sign in with
 * app.SignInAsync and call Pages.AcceptRequestsAsync. Those let a session be opened to this same
 * computer by its own Dorbenor ID. Results that rest on engine replies or pushed events are polled
 * for with AppWindow.Until, not asserted at once. Prefs and environment variables changed here are
 * restored, and written files go to temp folders.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Obletia.App;
using Obletia.App.Views;
using Obletia.Core;

namespace Obletia.Tests;

/// <summary>The technician's pages and Settings, through the views the main window joins, against
/// the stand-in engine: one test a job, then the branches they rest on.</summary>
public class PagesTests {
    [AvaloniaFact]
    public async Task Signing_in_names_the_technician_in_the_rail_the_home_chip_and_the_help_card() {
        await using AppWindow app = await AppWindow.OpenAsync();
        MainWindow w = app.Window;
        // Opens Settings on its Account section so the AccountPanel exists to be filled in.
        w.OpenSettings("Account");
        AccountPanel panel = w.Settings!.AccountPanel;
        panel.Email.Text = "ada@example.com";
        panel.Password.Text = "correct-horse-7";
        // Submit is awaited, so Current can be read straight after without polling.
        await panel.Submit();
        Assert.Equal(AccountPanel.Step.SignedIn, panel.Current);
        Assert.Equal("Ada Palmer", Pages.RailAccount(app));
        // AccountText joins every text on the home account chip with spaces, so the initials,
        // name, company and badge appear as one string.
        Assert.Equal("AP Ada Palmer Example Support Co Verified", w.Home!.AccountText);
        Assert.Contains("Unlimited sessions", w.Home.ModeText);
        Assert.False(w.Tech!.HelpSignIn!.IsVisible);

        // Signing out elsewhere reaches every view through the account event.
        await w.Engine!.CallAsync("account.signout");
        await AppWindow.Until(() => Pages.RailAccount(app) == "Sign in");
        Assert.Equal("Not signed in Sign in", w.Home.AccountText);
        Assert.Contains("Free sessions", w.Home.ModeText);
        Assert.True(w.Tech.HelpSignIn.IsVisible);
        // The panel that did the sign-in also falls back to SignedOut.
        Assert.Equal(AccountPanel.Step.SignedOut, panel.Current);
    }

    [AvaloniaFact]
    public async Task My_devices_lists_this_computer_grouped_and_searchable_and_connect_opens_a_session() {
        await using AppWindow app = await AppWindow.OpenAsync();
        await app.SignInAsync();
        // This computer has to take incoming requests for the Connect below to open a session to
        // it.
        await Pages.AcceptRequestsAsync(app);
        TechView tech = app.Window.Tech!;
        tech.ShowDevices();
        DevicesView page = tech.DevicesPage;
        // The devices list loads after ShowDevices, and this computer is expected to be its only
        // entry.
        await AppWindow.Until(() => page.Devices.Count == 1);
        Assert.Equal("Managed computers of Example Support Co", page.Company);
        // Headers hold one line per group, with the group's online count.
        Assert.Equal(["Office  ·  1 of 1 online"], page.Headers);
        // A search matching nothing empties Shown but leaves Devices as loaded.
        page.Search.Text = "no such computer";
        await AppWindow.Until(() => page.Shown.Count == 0);
        // The ID is searched in the form TechView.Group3 gives it, so the filter has to match the
        // spaced ID text.
        page.Search.Text = TechView.Group3(app.Window.Privacy!.Status.DorbenorId!);
        await AppWindow.Until(() => page.Shown.Count == 1);

        ViewSession? vs = await page.Connect(page.Shown[0]);
        Assert.NotNull(vs);
        // The new session is kept in Sessions under its Id and is also the one shown. StatusText
        // is cleared on success.
        Assert.Same(tech.Sessions[vs.Id], tech.ShowingSession);
        Assert.Equal("", page.StatusText);
    }

    [AvaloniaFact]
    public async Task History_shows_the_runs_sessions_with_time_permissions_and_files() {
        await using AppWindow app = await AppWindow.OpenAsync();
        await app.SignInAsync();
        await Pages.AcceptRequestsAsync(app);
        TechView tech = app.Window.Tech!;
        EngineClient engine = app.Window.Engine!;
        // Connects to this computer's own ID, which AcceptRequestsAsync has set up to be accepted.
        ViewSession vs = (await tech.ConnectById(app.Window.Privacy!.Status.DorbenorId))!;
        string file = Path.Combine(Path.GetTempPath(), "notes.txt");
        // The text is 12 bytes long, the size the history row is expected to report.
        File.WriteAllText(file, "twelve bytes");
        await engine.CallAsync("view.files.put", new { session = vs.Id, src = file });
        // Ending the session removes it from Sessions before History is opened.
        await tech.Sessions[vs.Id].End();
        Assert.Empty(tech.Sessions);

        tech.ShowHistory();
        await AppWindow.Until(() => tech.HistoryPage.RowTexts.Count == 1);
        string row = tech.HistoryPage.RowTexts[0];
        // The row is expected as time, machine name, grouped Dorbenor ID, duration in seconds,
        // route, permissions and files. The braces in \d{{3}} are doubled because the pattern is
        // an interpolated string.
        Assert.Matches($@"^\d\d:\d\d {Environment.MachineName} · Dorbenor ID \d{{3}} \d{{3}} \d{{3}} · \d+ s · relay · control, files", row);
        // The ↑ marks the file put into the session with view.files.put, shown with its 12-byte
        // size.
        Assert.EndsWith("Files: ↑ notes.txt (12 bytes)", row);
    }

    [AvaloniaFact]
    public async Task Recordings_are_refused_while_the_company_key_is_made_imported_and_forgotten() {
        await using AppWindow app = await AppWindow.OpenAsync();
        TechView tech = app.Window.Tech!;
        EngineClient engine = app.Window.Engine!;
        app.Window.ShowTech();
        tech.ShowRecordings();
        RecordingsView page = tech.RecordingsPage;
        // The reason shows once the list has come too, after the policy.
        await AppWindow.Until(() => page.Policy.Reason != null && Pages.Texts(page).Contains(page.Policy.Reason));
        // Before any key is imported, the policy reports recordings unavailable.
        Assert.False(page.Policy.Available);

        // rec.keygen returns keyId, public and private. The import text puts the public key on a #
        // line before the private one, and ImportKey is expected to accept that layout.
        JsonNode key = (await engine.CallAsync("rec.keygen"))!;
        Assert.True(await page.ImportKey($"# public {key["public"]}\n{key["private"]}\n"));
        Assert.Equal($"Imported the company recording key {key["keyId"]}.", page.Status);
        // Importing turns CanPlay on; Remove the key below turns it off again.
        Assert.True(page.Policy.CanPlay);
        app.Click(Pages.Button(page, "Remove the key"));
        await AppWindow.Until(() => !page.Policy.CanPlay);
        Assert.Equal("The company recording key was removed from this computer.", page.Status);

        // The session's Record badge stays hidden, and a start is refused.
        var badge = (Button)RecordingsView.SessionBadge(engine, new ViewSession { Id = "s-1" }, out _);
        // A fixed 300 ms is waited out through Until, so a late update to the badge has run before
        // its visibility is read; otherwise IsVisible false could pass too early.
        DateTime settled = DateTime.UtcNow.AddMilliseconds(300);
        await AppWindow.Until(() => DateTime.UtcNow > settled);
        Assert.False(badge.IsVisible);
        // The click is raised directly on the hidden badge, and the refusal is expected as the
        // badge's tooltip, carrying the policy's Reason.
        badge.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await AppWindow.Until(() => ToolTip.GetTip(badge) as string == page.Policy.Reason);
    }

    [AvaloniaFact]
    public async Task The_business_panel_and_the_network_card_show_the_refused_licence() {
        await using AppWindow app = await AppWindow.OpenAsync();
        TechView tech = app.Window.Tech!;
        // The business status arrives from the engine after the window opens, so it is awaited
        // before being read.
        await AppWindow.Until(() => tech.Business.Status != null);
        BusinessStatus st = tech.Business.Status!;
        Assert.False(st.Active);
        // The refused licence's message doubles as the network status, the card stays visible and
        // no LAN computers are listed.
        Assert.Equal(st.Message, tech.LanStatus);
        Assert.True(tech.LanCard!.IsVisible);
        Assert.Empty(tech.LanComputers);
        Assert.Contains(st.Message, Pages.Texts(tech.BusinessPage));
    }

    [AvaloniaFact]
    public async Task Settings_saves_the_preferences_and_runs_every_section_on_the_engine() {
        await using AppWindow app = await AppWindow.OpenAsync();
        MainWindow w = app.Window;
        w.OpenSettings("Video and input");
        SettingsView s = w.Settings!;
        // The Dark radio is found by its automation name. Checking it must save prefs at once,
        // since the file is read next with no other call.
        s.GetLogicalDescendants().OfType<RadioButton>().First(r => AutomationProperties.GetName(r) == "Dark").IsChecked = true;
        try {
            Assert.Contains("\"theme\":\"dark\"", File.ReadAllText(AppPrefs.FilePath));
            // ApplyAtStart rereads the saved theme, so IsDark confirms the saved value takes
            // effect.
            AppTheme.ApplyAtStart();
            Assert.True(AppTheme.IsDark);
        } finally {
            AppPrefs.Current.Theme = "system";
            AppPrefs.Current.Save();
            AppTheme.ApplyAtStart();
        }

        // This computer: someone always allowed, then removed.
        await app.SignInAsync();
        // always: true accepts with always-allow, which puts the signed-in technician on the allow
        // list read below.
        await Pages.AcceptRequestsAsync(app, always: true);
        ViewSession vs = (await w.Tech!.ConnectById(w.Privacy!.Status.DorbenorId))!;
        await w.Tech.Sessions[vs.Id].End();
        w.OpenSettings("This computer");
        // RefreshAllowList is awaited, so AllowList holds the entry the session above added.
        await s.RefreshAllowList();
        AllowEntry allowed = Assert.Single(s.AllowList);
        Assert.Equal("Ada Palmer", allowed.Name);
        // Forget takes the entry's Key, not its name.
        await s.Forget(allowed.Key);
        Assert.Empty(s.AllowList);

        w.OpenSettings("Unattended access");
        await s.UnattendedPanel.Refresh();
        // Superset only needs these texts to be among those shown. After Forget above, the
        // always-allowed count reads 0.
        Assert.Superset(new HashSet<string> { "Not managed by a company", "Off", "Always allowed: 0 people" }, Pages.Texts(s).ToHashSet());

        w.OpenSettings("Recordings");
        JsonNode key = (await w.Engine.CallAsync("rec.keygen"))!;
        // The key box is found by a watermark beginning with Paste. Only the private part is
        // pasted, unlike the # public line used on the recordings page.
        s.GetLogicalDescendants().OfType<TextBox>().First(t => t.Watermark?.ToString()?.StartsWith("Paste") == true).Text = key["private"]!.ToString();
        app.Click(Pages.Button(s, "Import key"));
        await AppWindow.Until(() => Pages.Texts(s).Contains($"Imported the company recording key {key["keyId"]}."));

        w.OpenSettings("About");
        // About shows the engine's name and API version as one text once the engine has answered.
        await AppWindow.Until(() => Pages.Texts(s).Contains("remotyd, API 1"));

        w.OpenSettings("Updates");
        app.Click(Pages.Button(s, "Check now"));
        // With no -feed argument given to the engine, Check now reports that automatic updates are
        // not set up.
        await AppWindow.Until(() => Pages.Texts(s).Contains("Automatic updates aren't set up in this build."));
    }

    [AvaloniaFact]
    public async Task The_network_check_shows_each_check_and_copies_the_report() {
        await using AppWindow app = await AppWindow.OpenAsync();
        app.Window.OpenSettings("Network check");
        // OpenDiagnostics returns the DiagWindow it opened, which the test closes at the end.
        DiagWindow diag = app.Window.Settings!.OpenDiagnostics();
        // The report fills in while the checks run, so it is polled, with 30 passed to Until,
        // until it contains Disk space.
        await AppWindow.Until(() => diag.Report.Contains("Disk space"), 30);
        Assert.Contains("✓ Engine control socket: answers at ", diag.Report);
        Assert.Contains("✓ Shared folder: ", diag.Report);
        Button copy = Pages.Button(diag, "Copy");
        // The button's label turns to Copied ✓ once the copy has run, and the clipboard then holds
        // the whole report.
        copy.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await AppWindow.Until(() => copy.Content as string == "Copied ✓");
        Assert.Equal(diag.Report, await diag.Clipboard!.GetTextAsync());
        diag.Close();
    }

    // ——— The branches the jobs rest on ———

    [AvaloniaFact]
    public async Task Signed_out_the_pages_say_so() {
        await using AppWindow app = await AppWindow.OpenAsync();
        TechView tech = app.Window.Tech!;
        tech.ShowDevices();
        // Each page's status is polled until it is no longer empty, since the sign-in check
        // answers later.
        await AppWindow.Until(() => tech.DevicesPage.StatusText != "");
        Assert.Equal("Sign in to your Obletia account to see your company's devices.", tech.DevicesPage.StatusText);
        Assert.Empty(tech.DevicesPage.Devices);
        tech.ShowHistory();
        await AppWindow.Until(() => tech.HistoryPage.StatusText != "");
        Assert.Equal("Sign in to your Obletia account to see your session history.", tech.HistoryPage.StatusText);
        Assert.Empty(tech.HistoryPage.RowTexts);
        // The Help card's connect-by-ID status also asks for a sign-in.
        Assert.Equal("Sign in to connect by Dorbenor ID.", tech.DorbenorIdStatus);
        Assert.True(tech.HelpSignIn!.IsVisible);
    }

    [AvaloniaFact]
    public async Task The_one_time_code_is_asked_for_and_a_wrong_password_or_code_told_apart() {
        await using AppWindow app = await AppWindow.OpenAsync();
        AccountPanel panel = app.Window.Tech!.AccountPage;
        panel.Email.Text = "sam@example.com";
        panel.Password.Text = "staple-battery-9";
        // The first password is refused outright: Current stays SignedOut, with the wrong-password
        // message.
        await panel.Submit();
        Assert.Equal((AccountPanel.Step.SignedOut, "The email or password is wrong."), (panel.Current, panel.Error));
        panel.Password.Text = "battery-staple-9";
        // The second password is right but needs a one-time code, so the panel moves to Code with
        // Error cleared to null.
        await panel.Submit();
        Assert.Equal((AccountPanel.Step.Code, (string?)null), (panel.Current, panel.Error));
        // 123 456 is refused and leaves the panel on Code, so the code can be tried again.
        panel.Otp.Text = "123 456";
        await panel.Submit();
        Assert.Equal(AccountPanel.Step.Code, panel.Current);
        Assert.StartsWith("That code didn't work.", panel.Error);
        // 246 810 is accepted and completes the sign-in.
        panel.Otp.Text = "246 810";
        await panel.Submit();
        Assert.Equal(AccountPanel.Step.SignedIn, panel.Current);
        Assert.Equal("Sam Ortiz", Pages.RailAccount(app));
    }

    [AvaloniaFact]
    public async Task The_refused_licence_stays_refused_everywhere_and_lists_nothing() {
        await using AppWindow app = await AppWindow.OpenAsync();
        MainWindow w = app.Window;
        TechView tech = w.Tech!;
        await AppWindow.Until(() => tech.Business.Status != null);
        string message = tech.Business.Status!.Message!;
        w.ShowTech();
        tech.ShowAccount();
        int changed = 0;
        // Counting BusinessChanged shows that Check again brings exactly one new status, and that
        // status is still inactive.
        tech.BusinessChanged += _ => changed++;
        app.Click(Pages.Button(tech.BusinessPage, "Check again"));
        await AppWindow.Until(() => changed == 1);
        Assert.False(tech.Business.Status!.Active);
        Assert.Empty(tech.LanComputers);
        // The home view's LAN card carries the same refusal message.
        Assert.True(w.Home!.LanCard.IsVisible);
        Assert.Contains(message, Pages.Texts(w.Home.LanCard));
        // The engine itself refuses lan.list with no_licence, not just the views.
        EngineException refused = await Assert.ThrowsAsync<EngineException>(() => w.Engine!.CallAsync("lan.list"));
        Assert.Equal("no_licence", refused.Code);
        w.OpenSettings("Business");
        Assert.Contains(message, Pages.Texts(w.Settings!));
    }

    [AvaloniaFact]
    public async Task A_file_that_is_not_a_recording_says_so() {
        await using AppWindow app = await AppWindow.OpenAsync();
        RecordingsView page = app.Window.Tech!.RecordingsPage;
        // Although named .r365, the file holds plain text. Open returns false, names the file in
        // Status and leaves the player with nothing opened.
        string fake = Path.Combine(Path.GetTempPath(), "call.r365");
        File.WriteAllText(fake, "not a recording");
        Assert.False(await page.Open(fake));
        Assert.Equal("call.r365 isn't an Obletia recording.", page.Status);
        Assert.Null(page.Player.Opened);
        // A path with .gone added does not exist, and it gets a different message.
        Assert.False(await page.Open(fake + ".gone"));
        Assert.StartsWith("There's no recording at ", page.Status);
    }

    [AvaloniaFact]
    public async Task A_feed_offers_and_verifies_an_update_and_a_checksum_that_does_not_match_is_refused() {
        // A temporary feed folder holds a package and its manifest. The manifest's size of 9
        // matches the nine-byte word installer written into the package.
        string feed = Directory.CreateTempSubdirectory("obletia-feed-").FullName, pkg = Path.Combine(feed, "Obletia-99.0.0.pkg");
        File.WriteAllText(pkg, "installer");
        // Convert.ToHexString gives the package's SHA-256 in upper-case hex, and the manifest
        // carries it as is.
        string sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(pkg)));
        // Manifest rewrites manifest.json with a given sha256, so the same feed can later
        // advertise a different or empty checksum.
        void Manifest(string sha256) => File.WriteAllText(Path.Combine(feed, "manifest.json"),
            JsonSerializer.Serialize(new { version = "99.0.0", file = "Obletia-99.0.0.pkg", sha256, size = 9 }));
        Manifest(sha);
        // The engine is pointed at the feed through DORBENOR_ENGINE_ARGS. The variable is cleared
        // in finally once the window has opened, so engines started later run without it.
        Environment.SetEnvironmentVariable("DORBENOR_ENGINE_ARGS", "-feed " + feed);
        AppWindow app;
        try { app = await AppWindow.OpenAsync(); }
        finally { Environment.SetEnvironmentVariable("DORBENOR_ENGINE_ARGS", null); }
        // await using on the already opened window disposes it when the block ends, even if an
        // assertion fails.
        await using (app) {
            UpdateService updates = UpdateService.Shared!;
            // The feed offers 99.0.0, and the check reports it as available.
            Assert.True((await updates.CheckAsync()).Available);
            app.Window.OpenSettings("Updates");
            Assert.Contains(Pages.Texts(app.Window.Settings!), t => t.StartsWith("Update available: Obletia 99.0.0 (you have "));
            // DownloadAsync returns the downloaded file's path.
            string file = (await updates.DownloadAsync())!;
            // LockAndVerify must accept the downloaded file against the manifest's hash. The
            // disposable it returns is released at once.
            UpdateService.LockAndVerify(file, sha).Dispose();

            // Installing from the card, asked and said yes to: the installer can't start on this
            // computer, and the card says so (once the check's own repaint has run).
            Dispatcher.UIThread.RunJobs();
            Pages.Button(app.Window.Settings!, "Install update…").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Install update… first asks in a window owned by the main one, and the test answers
            // that window with Install.
            await AppWindow.Until(() => app.Window.OwnedWindows.Count == 1);
            Pages.Button(app.Window.OwnedWindows[0], "Install").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The card's texts are polled until the failed installer start is reported there.
            await AppWindow.Until(() => Pages.Texts(app.Window.Settings!).Any(t => t.Contains("/usr/bin/open")));

            // A checksum that differs from the one the download was verified with makes
            // InstallAsync refuse the file as changed.
            Manifest(new string('0', 64));
            EngineException changed = await Assert.ThrowsAsync<EngineException>(() => updates.InstallAsync(null));
            Assert.Equal("The downloaded update changed after it was checked: not installing it.", changed.Message);
            // An empty checksum gets its own refusal.
            Manifest("");
            EngineException none = await Assert.ThrowsAsync<EngineException>(() => updates.InstallAsync(null));
            Assert.Equal("The update has no checksum: not installing it.", none.Message);
        }
    }
}
