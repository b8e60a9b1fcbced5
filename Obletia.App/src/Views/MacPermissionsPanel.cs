using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>
/// The two switches a Mac Obletia needs before it can be supported: <b>Screen</b>
/// (so the technician sees your screen at all) and <b>Input</b> (so they can use the
/// mouse and keyboard).
///
/// Each row says whether its permission is allowed, opens the matching System Settings
/// pane, and can reset an older copy's entry. The state comes from the engine's
/// host status, polled while the panel is up.
/// </summary>
public sealed class MacPermissionsPanel : StackPanel
{
    public const string ScreenSettingsUrl =
        "x-apple.systempreferences:com.apple.preference.security?Privacy_ScreenCapture";
    public const string AccessibilitySettingsUrl =
        "x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility";

    /// <summary>The CFBundleIdentifier of <c>Dorbenor.app</c>, which is what TCC keys on.</summary>
    public const string BundleId = "au.com.ralsatro.dorbenor";

    readonly EngineClient _engine;
    readonly Row _screen;
    readonly Row _input;
    readonly DispatcherTimer _poll;

    // Replaces opening System Settings or running tccutil, when set.
    public static Action<string>? RunOverride { get; set; }

    public bool ScreenAllowed { get; private set; }
    public bool InputAllowed { get; private set; }

    /// <summary>Both.</summary>
    public bool AllAllowed => ScreenAllowed && InputAllowed;
    public Button AllowScreenButton => _screen.Allow;
    public Button AllowInputButton => _input.Allow;
    public Button ResetInputButton => _input.Reset;

    public Button ResetScreenButton => _screen.Reset;
    public event Action? Changed;   // any change
    /// <summary>
    /// Raised only for the screen row.
    /// </summary>
    public event Action? ScreenAsked;    // that one asked: used to bring this window in front
    public IReadOnlyList<string> ScreenSteps { get; }
    public IReadOnlyList<string> InputSteps { get; }

    public MacPermissionsPanel(EngineClient engine, HostStatus st)
    {
        _engine = engine;
        Spacing = 12;

        ScreenSteps =
        [
            "Click Allow… below. System Settings opens at Privacy & Security › Screen & System Audio Recording.",
            "Find Obletia in the list and switch it on. Type your Mac password or use Touch ID if asked.",
            "If macOS says Obletia must quit and reopen, click Quit & Reopen (or Reopen Obletia here)."
        ];
        InputSteps =
        [
            "Click Allow… below. System Settings opens at Privacy & Security › Accessibility (on newer macOS: Device Control and Data Access).",
            "Find Obletia in the list and switch it on. Not in the list? Click +, open Applications, choose Obletia.",
            "Come back here: Obletia reopens by itself to apply it. Still Not allowed yet? The entry is from an older copy of Obletia: click Reset here (or select Obletia in that list and click −), then Allow… again and switch the new entry on."
        ];

        _screen = MakeRow("Screen sharing", "Lets your technician see your screen. Without it they see a black screen.",
            ScreenSteps, tccService: "ScreenCapture", screen: true);
        _input = MakeRow("Mouse and keyboard", "Lets your technician use your mouse and keyboard, only when you allow it for a session.",
            InputSteps, tccService: "Accessibility", screen: false);

        Update(st);

        // The grant happens in System Settings, not here, so nothing would ever tell us
        // it took. Checking again is the only way the panel notices.
        _poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        // Refresh catches its own exceptions, so an async void tick cannot bring the app down.
        _poll.Tick += async (_, _) => await Refresh();
        _poll.Start();
    }

    Row MakeRow(string title, string what, IReadOnlyList<string> steps, string tccService, bool screen)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var text = new StackPanel { Spacing = 3 };
        text.Children.Add(Ui.Text(title, 14, FontWeight.SemiBold));
        var sub = Ui.Text(what, 12);
        sub.Classes.Add("muted");
        text.Children.Add(sub);
        // What this row means right now: allowed or not allowed yet.
        var state = Ui.Text("", 12, FontWeight.SemiBold);
        text.Children.Add(state);
        grid.Children.Add(text);

        var buttons = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Top, Margin = new global::Avalonia.Thickness(12, 0, 0, 0) };
        Row? row = null;
        // The row is assigned at the end of MakeRow. The lambdas read it only when clicked, by
        // which point it is set.
        var allow = Ui.Btn("Allow…", "primary", () => Allow(row!, screen));
        AutomationProperties.SetName(allow, "Allow " + title.ToLowerInvariant());
        // Clears an older copy's entry, so a fresh allow can take. Only offered once
        // this has been asked: the first attempt needs no reset.
        var clear = Ui.Btn("Reset", "", () => Reset(row!, tccService));
        ToolTip.SetTip(clear, "Removes Obletia's old entry from this list in System Settings, so the new copy can be allowed");
        clear.IsVisible = false;
        buttons.Children.Add(allow);
        buttons.Children.Add(clear);
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);

        // How to take the grant, as numbered steps.
        var step = new StackPanel { Spacing = 4, Margin = new global::Avalonia.Thickness(0, 8, 0, 0) };
        for (int k = 0; k < steps.Count; k++)
        {
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("22,*") };
            var dot = new Border { Width = 18, Height = 18, CornerRadius = new global::Avalonia.CornerRadius(9),
                Background = Ui.Brush("BrandTint"), VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
                Child = new TextBlock { Text = (k + 1).ToString(), FontSize = 11, FontWeight = FontWeight.SemiBold,
                    Foreground = Ui.Brush("BrandRedDark"), HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center } };
            line.Children.Add(dot);
            var said = Ui.Text(steps[k], 12);
            Grid.SetColumn(said, 1);
            line.Children.Add(said);
            step.Children.Add(line);
        }
        var held = new StackPanel();
        held.Children.Add(grid);
        held.Children.Add(step);

        var card = new Border { Classes = { "card" }, Padding = new global::Avalonia.Thickness(12) };
        card.Child = held;
        Children.Add(card);

        row = new Row { Allow = allow, Reset = clear, State = state, Steps = step };
        return row;
    }

    // Pull from host.status rather than holding our own copy, so the daemon's answer is
    // the only one that exists.
    void Update(HostStatus st)
    {
        // Changed fires only on a real change, not on every poll.
        bool fresh = st.ScreenPermission != ScreenAllowed || st.InputPermission != InputAllowed;
        ScreenAllowed = st.ScreenPermission;
        InputAllowed = st.InputPermission;

        Mark(_screen, ScreenAllowed);
        Mark(_input, InputAllowed);
        if (fresh) Changed?.Invoke();
    }

    static void Mark(Row r, bool ok)
    {
        r.State.Text = ok ? "✓ Allowed" : "Not allowed yet";
        r.State.Foreground = Ui.Brush(ok ? "Good" : "BrandRed");
        // An allowed row hides its Allow button, Reset button and steps. Only the state line
        // stays.
        r.Allow.IsVisible = !ok;
        // Afterwards only: the first time needs no reset.
        r.Reset.IsVisible = !ok && r.Asked;
        r.Steps.IsVisible = !ok;
    }

    public async Task Refresh()
    {
        try
        {
            var st = await _engine.CallAsync<HostStatus>("host.status");
            if (st is null) return;
            Update(st);
            // Asked for but still reported not allowed: ask the daemon afresh.
            if ((!st.ScreenPermission && _screen.Asked) || (!st.InputPermission && _input.Asked))
                await CheckFresh(st);
        }
        catch (Exception) { }
    }

    // What the OS answers right now, asked of a new daemon process per check.
    public static Func<(bool screen, bool input)?>? FreshCheckOverride { get; set; }

    static (bool screen, bool input)? FreshCheck()
    {
        try
        {
            // The daemon that ships with this version.
            var path = Path.Combine(AppContext.BaseDirectory, "remotyd");
            // With no daemon binary there is no fresh answer, and the status from host.status
            // stands.
            if (!File.Exists(path)) return null;
            using var p = Process.Start(new ProcessStartInfo(path, "-permissions")
            { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true });
            if (p is null) return null;
            var line = p.StandardOutput.ReadLine();
            // Waits at most 3 s for the process to exit. The line it needed has already been read.
            p.WaitForExit(3000);
            var j = JsonNode.Parse(line ?? "");
            // A missing or non-bool field counts as not allowed. Unparseable output throws and
            // gives null.
            return (j?["screen"]?.GetValue<bool>() ?? false, j?["input"]?.GetValue<bool>() ?? false);
        } catch { return null; }
    }

    public static Action? ReopenOverride { get; set; }

    public bool Reopening { get; private set; }
    public event Action? ReopenNeeded;       // the same, for whoever is behind this modal

    async Task CheckFresh(HostStatus st)
    {
        // Once a reopen has started, later polls do nothing, so there is only ever one relaunch.
        if (Reopening) return;
        // Off the UI thread: the daemon needs a moment to answer.
        var q = FreshCheckOverride is { } fc ? fc() : await Task.Run(FreshCheck);
        // Only continue when both values are known, and when no poll that overlapped this one has
        // started the reopen while the daemon was being asked.
        if (q is not ({ } fs, { } fi) || Reopening) return;
        // Act only when the OS grants something the running daemon does not yet report. That gap
        // is what a relaunch closes.
        if ((fs && !st.ScreenPermission) || (fi && !st.InputPermission))
        {
            // In a session: do not reopen. The grant applies after it.
            if (st.Sessions is { Count: > 0 })
            {
                // Only a row the OS now grants says so; one still denied keeps its state.
                foreach (var (r, granted) in new[] { (_screen, fs), (_input, fi) })
                    if (granted && r.State.Text != "✓ Allowed")
                        r.State.Text = "Allowed: reopen Obletia after this session to apply it";
                ReopenNeeded?.Invoke();
                return;
            }
            // No session: reopen once, and say so first.
            Reopening = true;
            foreach (var (r, granted) in new[] { (_screen, fs), (_input, fi) })
            {
                if (!granted || r.State.Text == "✓ Allowed") continue;
                r.State.Text = "✓ Allowed: reopening Obletia to apply it…";
                r.State.Foreground = Ui.Brush("Good");
            }
            ReopenNeeded?.Invoke();
            // A moment to be read, then go.
            await Task.Delay(1200);
            (ReopenOverride ?? Reopen)();
        }
    }

    async Task Allow(Row row, bool screen)
    {
        // Set before the engine call, so the Reset button and the fresh check both apply from this
        // first attempt on.
        row.Asked = true;
        // Asks the engine to request the permissions, which puts Obletia in the list,
        // then opens the matching settings pane.

            try { await _engine.CallAsync<HostStatus>("host.request_permissions"); }
            catch (Exception) { }

            // The pane opens even if the engine call failed, because its exception is swallowed.
            Run(screen ? ScreenSettingsUrl : AccessibilitySettingsUrl);
            if (screen) ScreenAsked?.Invoke();
            await Refresh();
            // Refresh already marks both rows. This marks again so the Reset button appears now
            // that Asked is set.
            Mark(row, screen ? ScreenAllowed : InputAllowed);
    }

    // Clears the old copy's entry, so a fresh allow can be given: a same-id entry for
    // a different binary neither re-prompts nor lets the new binary in.
    async Task Reset(Row row, string tccService)
    {
        Run($"tccutil reset {tccService} {BundleId}");
        // Treated as not asked again, so the Reset button hides until the next Allow.
        row.Asked = false;
        await Refresh();
        Mark(row, tccService == "ScreenCapture" ? ScreenAllowed : InputAllowed);
    }

    /// <summary>
    /// Opens an <c>x-apple.systempreferences:</c> link, or runs <c>tccutil reset …</c>.
    /// <see cref="RunOverride"/> takes its place when set.
    /// </summary>
    static void Run(string what)
    {
        if (RunOverride is { } run) { run(what); return; }
        try
        {
            if (what.StartsWith("tccutil ", StringComparison.Ordinal))
            {
                var parts = what.Split(' ');
                // The command string is built with fixed words in Reset, so the split always
                // yields exactly four parts.
                using var p = Process.Start(new ProcessStartInfo("/usr/bin/tccutil", [parts[1], parts[2], parts[3]]) { UseShellExecute = false });
                p?.WaitForExit(5000);
            }
            else
            {
                // `open` hands the link to System Settings.
                Process.Start(new ProcessStartInfo("/usr/bin/open", [what]) { UseShellExecute = false });
            }
        }
        catch { }
    }

    public void Stop() => _poll.Stop();

    // Waits for this process to end, then opens the bundle again, and shuts the app down.
    public static void Reopen()
    {
        var exe = Environment.ProcessPath;
        // Environment.ProcessPath points to Contents/MacOS/<exe>, so going up three levels reaches
        // the .app folder. Outside a bundle this does nothing.
        string? bundle = exe is null ? null : Path.GetFullPath(Path.Combine(exe, "..", "..", ".."));
        if (bundle is null || !bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return;
        // The bundle path is passed as $0 instead of being pasted into the script, so spaces or
        // quotes in it are never parsed by the shell. The loop polls every 0.2 s until this
        // process is gone, so the relaunch starts a new instance rather than bringing the running
        // one forward.
        var script = $"while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 0.2; done; /usr/bin/open \"$0\"";
        try { Process.Start(new ProcessStartInfo("/bin/sh", ["-c", script, bundle]) { UseShellExecute = false }); }
        catch { return; }

        if (global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
            life.Shutdown(0);
    }

    sealed class Row
    {
        public required Button Allow;
        public required Button Reset;
        public required TextBlock State;
        public required StackPanel Steps;
        public bool Asked;
    }
}
