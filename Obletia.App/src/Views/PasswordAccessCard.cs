using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Layout;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>
/// The settings card for access with a password (Mac and Windows). Turning it on
/// stores a <i>verifier</i> with one administrator approval, then restarts Obletia
/// to use the background service. Remote access stays switched ON.
/// </summary>
public sealed class PasswordAccessCard : Border
{
    readonly EngineClient _engine;
    readonly TextBlock _state = new(), _detail = new(), _message = new();
    readonly TextBox _pw, _confirm;
    readonly ProgressBar _meter = new() { Minimum = 0, Maximum = 4 };
    readonly TextBlock _meterLabel = new();
    readonly StackPanel _form;
    readonly Button _enable, _save, _change, _disable, _retry, _repair, _copyDiag;
    readonly StackPanel _waitRow;
    readonly StackPanel _recent;
    readonly StackPanel _trusted;
    bool _busy;
    bool _changing;

    public UnattendedInfo Info { get; private set; } = new();
    public TextBox PasswordBox => _pw;
    public TextBox ConfirmBox => _confirm;
    public Button EnableButton => _enable;
    public Button SaveButton => _save;
    public Button ChangeButton => _change;
    public Button DisableButton => _disable;
    public Button RetryButton => _retry;
    public Button RepairButton => _repair;
    public Button CopyDiagnosticsButton => _copyDiag;

    /// <summary>The diagnostics text captured at the last Copy diagnostics.</summary>
    public string LastDiagnostics { get; private set; } = "";

    /// <summary>Replaces <see cref="ServiceDiag.Collect"/> in tests.</summary>
    public static Func<DiagFacts>? FactsOverride { get; set; }

    /// <summary>Replaces the rule of whether an owner must be recorded, in tests; the
    /// default is "is this computer Windows".</summary>
    public static bool? OwnerRuleOverride { get; set; }

    /// <summary>True when access with a password is on but this computer's owner isn't
    /// recorded (set up with an older build), so Repair is offered.</summary>
    public bool NeedsOwner => Info.Enabled && !Info.Owner
        && (OwnerRuleOverride ?? OperatingSystem.IsWindows());

    public string StateText => _state.Text ?? "";
    public string DetailText => _detail.Text ?? "";
    public string MessageText => _message.Text ?? "";

    /// <summary>The strength meter's label, in words.</summary>
    public string StrengthText => _meterLabel.Text ?? "";

    /// <summary>The recent-attempts lines, top to bottom.</summary>
    public IEnumerable<string> RecentLines => _recent.Children.OfType<TextBlock>().Select(t => t.Text ?? "");

    /// <summary>The trusted-devices list, top to bottom (no password access needed).</summary>
    public IEnumerable<string> TrustedLines =>
        _trusted.Children.OfType<DockPanel>().SelectMany(d => d.Children.OfType<TextBlock>()).Select(t => t.Text ?? "");

    /// <summary>Removes one trusted device, or all of them when <paramref name="key"/> is null.</summary>
    public async Task Untrust(string? key)
    {
        try
        {
            await _engine.CallAsync("unattended.untrust",
                key == null ? new { all = true } : (object?)new { key });
        }
        catch (EngineException ex)
        {
            Say(ex.Message, bad: true);
        }
        await Refresh();
    }

    public static string TrustedLine(TrustedDevice d)
    {
        // An empty name shows as "A device"; LastUsed of zero or less shows "never", but Expires
        // is formatted as given.
        var who = d.Name.Length > 0 ? d.Name : "A device";
        if (d.Verified) who += " (verified)";
        var lastUsed = d.LastUsed <= 0
            ? "never"
            : DateTimeOffset.FromUnixTimeSeconds(d.LastUsed).ToLocalTime().ToString("d MMM HH:mm");
        var until = DateTimeOffset.FromUnixTimeSeconds(d.Expires).ToLocalTime().ToString("d MMM");
        return $"{who} · last used {lastUsed} · until {until}";
    }

    public PasswordAccessCard(EngineClient engine)
    {
        _engine = engine;
        Classes.Add("card");

        var head = Ui.Stack(2, _state, _detail);

        // The password.
        _pw = Ui.Entry(watermark: "Password (at least 10 characters)");
        _pw.PasswordChar = '•';
        _confirm = Ui.Entry(watermark: "Type it again");
        _confirm.PasswordChar = '•';
        _pw.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) Meter(); };
        var meterRow = Ui.StackH(6);
        meterRow.Children.Add(_meter);
        meterRow.Children.Add(_meterLabel);

        _form = Ui.Stack(sectionGap: true);
        _form.Children.Add(Ui.Stack(2, Ui.Lbl("New password", muted: true), _pw));
        _form.Children.Add(meterRow);
        _form.Children.Add(Ui.Stack(2, Ui.Lbl("Again", muted: true), _confirm));
        _form.Children.Add(Ui.Lbl(
            "Only enough for verification is kept, in a form that can't be turned back into the password — and for the background service that is all a stolen copy of it would ever hold."));

        _enable = Ui.Btn("Turn on", "", () => Enable());
        _save = Ui.Btn("Save the new password", "", () => Change());
        _change = Ui.Btn("Change password", "", () => { _changing = true; Render(); });
        _disable = Ui.Btn("Turn off", "", () => Disable());
        _retry = Ui.Btn("Retry", "", () => Retry());
        _repair = Ui.Btn("Make sure it can start", "", () => Repair());
        _copyDiag = Ui.Btn("Copy diagnostics", "", () => CopyDiagnostics());
        _message.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        _message.IsVisible = false;

        _waitRow = Ui.StackH(12);
        _waitRow.Children.Add(_retry);
        _waitRow.Children.Add(_repair);
        _waitRow.Children.Add(_copyDiag);

        // Recent password attempts.
        _recent = Ui.Stack(2);

        // Devices trusted instead of the password.
        _trusted = Ui.Stack(4);

        var panel = Ui.Stack(sectionGap: true);
        panel.Children.Add(head);
        panel.Children.Add(_form);
        panel.Children.Add(Ui.StackH(8, _enable, _save, _change, _disable));
        panel.Children.Add(_trusted);
        panel.Children.Add(_recent);
        panel.Children.Add(_waitRow);
        panel.Children.Add(_message);
        Child = panel;
    }

    /// <summary>Reads the engine's facts, then draws.</summary>
    public async Task Refresh()
    {
        try
        {
            // A null reply or an engine error both reset Info to defaults, which Describe shows as
            // Off or as waiting, depending on the install.
            Info = await _engine.CallAsync<UnattendedInfo>("unattended.status", null) ?? new();
        }
        catch (EngineException)
        {
            Info = new UnattendedInfo();
        }
        // The old diagnosis is dropped before drawing, so a stale reason never shows with fresh
        // status; Diagnose then fills it in if still waiting.
        _reason = null;
        Render();

        // While the background service is being waited for, the page works out why —
        // and says so plainly.
        if (Waiting)
            await Diagnose();
    }

    /// <summary>True while access with a password is set up but the background service
    /// isn't answering: the one situation that needs the diagnosis.</summary>
    bool Waiting => !Info.Enabled && (Info.Elsewhere || PersonalSetup.Installed());

    // The last diagnosis, or null.
    string? _reason;
    async Task<DiagFacts?> Diagnose()
    {
        DiagFacts? facts = null;
        try
        {
            // A thrown collector or override leaves facts null, which clears the reason; the bare
            // catch keeps any diagnostic failure off the page.
            facts = FactsOverride is { } f
                ? f()
                : (await ServiceDiag.Collect(null)).Item1;
        }
        catch
        {
            // Diagnosing must never break the page it diagnoses.
        }
        // An empty reason is treated like no diagnosis, so Describe falls back to its advice text
        // rather than showing a blank detail line.
        _reason = facts != null ? ServiceDiag.Reason(facts) is { Length: > 0 } r ? r : null : null;
        Render();
        return facts;
    }

    /// <summary>What the card's state says, separated from the controls so a test can read it.
    /// <paramref name="reason"/> is the last diagnosis; without it the wait says what to do.</summary>
    public static (string State, string Detail) Describe(UnattendedInfo i, bool installed, string? reason = null)
    {
        if (!i.Enabled)
        {
            return installed || i.Elsewhere
                ? ("Set up, waiting for the background service",
                    reason ??
                    "Obletia reopens to use it. If this stays, use Repair, or Copy diagnostics and send them to your IT support.")
                : ("Off", "Nobody can connect unless someone here switches remote access on and accepts them.");
        }

        var lines = new List<string>
        {
            i.SwitchOn
                ? "Anyone with the password can connect while remote access is ON (it is ON now)."
                : "Remote access is OFF, so the password doesn't work until you switch it back ON.",
            "Set up " + When(i.Created) + (i.Changed > i.Created ? ", password changed " + When(i.Changed) : "") + ".",
        };
        if (i.Locked > 0)
            lines.Add($"Too many wrong passwords: password access is paused for {(i.Locked + 59) / 60} more minutes.");
        return ("On — access with a password", string.Join("\n", lines));
    }

    static string When(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString("d MMM yyyy");

    /// <summary>One recent-attempts line.</summary>
    public static string Line(PasswordEvent e)
    {
        var who = e.Name.Length > 0 ? e.Name : "Someone";
        if (e.Verified) who += " (verified)";
        var when = DateTimeOffset.FromUnixTimeSeconds(e.Time).ToLocalTime().ToString("d MMM HH:mm");
        // Only "ok", "wrong" and "locked" have their own wording; any other result shows as
        // refused, with the detail when there is one.
        return e.Result switch
        {
            "ok" => e.Detail == "trusted device"
                ? $"✓ {who} connected from a trusted device · {when}"
                : $"✓ {who} connected with the password · {when}",
            "wrong" => $"✗ Wrong password from {who} · {when}",
            "locked" => $"⏸ {who} was locked out after wrong passwords · {when}",
            _ => $"✗ {who} was refused{(string.IsNullOrEmpty(e.Detail) ? "" : ": " + e.Detail)} · {when}",
        };
    }

    void Render()
    {
        var installed = PersonalSetup.Installed() || Info.Elsewhere;
        (_state.Text, _detail.Text) = Describe(Info, installed, _reason);

        if (NeedsOwner)
            _detail.Text += "\nThis computer's owner isn't recorded yet (set up with an older " +
                "Obletia). Use Repair to record this account, so you can also switch remote " +
                "access when you use this computer over Remote Desktop.";

        // "enabled" here also covers installed but not answering, so the form and Turn on stay
        // hidden while waiting, and Turn off stays offered to undo it.
        var enabled = Info.Enabled || installed;
        // The wait row also shows when the owner must be recorded, but Retry is hidden then since
        // access is already on.
        _waitRow.IsVisible = (!Info.Enabled && installed) || NeedsOwner;
        _retry.IsVisible = !Info.Enabled;
        _retry.IsEnabled = _repair.IsEnabled = !_busy;
        // The form is shown to set a first password or during a change; Change password sets
        // _changing, and a finished store clears it.
        _form.IsVisible = !enabled || _changing;
        _enable.IsVisible = !enabled;
        _save.IsVisible = enabled && _changing;
        _change.IsVisible = Info.Enabled && !_changing;
        _disable.IsVisible = enabled;
        _disable.IsEnabled = _change.IsEnabled = _enable.IsEnabled = _save.IsEnabled = !_busy;

        // Trusted devices.
        _trusted.Children.Clear();
        if (Info.Enabled && Info.Trusted.Count > 0)
        {
            var head = new DockPanel { Margin = new Avalonia.Thickness(0, 6, 0, 0) };
            var clear = Ui.Btn("Remove all", "", () => Untrust(null));
            DockPanel.SetDock(clear, Dock.Right);
            head.Children.Add(clear);
            head.Children.Add(new TextBlock { Text = "Trusted devices (no password needed)", FontWeight = Avalonia.Media.FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            _trusted.Children.Add(head);
            foreach (var d in Info.Trusted)
            {
                var row = new DockPanel();
                // The lambda captures the loop variable; C# gives each foreach pass its own d, so
                // each Remove targets its own row's key.
                var rm = Ui.Btn("Remove", "", () => Untrust(d.Key));
                Avalonia.Automation.AutomationProperties.SetName(rm, "Remove " + d.Name);
                DockPanel.SetDock(rm, Dock.Right);
                row.Children.Add(rm);
                row.Children.Add(new TextBlock { Text = TrustedLine(d), Classes = { "muted" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
                _trusted.Children.Add(row);
            }
            // This note is only true because storing a new password goes through the helper that
            // clears trust; removing it would mislead.
            _trusted.Children.Add(new TextBlock { Text = "Changing the password removes them all.", Classes = { "muted" }, FontSize = 11.5 });
        }

        // Recent password attempts.
        _recent.Children.Clear();
        if (Info.Recent.Count > 0)
        {
            _recent.Children.Add(new TextBlock
                { Text = "Recent password attempts", FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 6, 0, 0) });
            // Only the first eight attempts are shown, in the engine's order.
            foreach (var e in Info.Recent.Take(8))
                _recent.Children.Add(new TextBlock { Text = Line(e), Classes = { "muted" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        }
    }

    void Say(string text, bool bad = false)
    {
        _message.Text = text;
        _message.Foreground = Ui.Brush(bad ? "Bad" : "Ink");
        // An empty text hides the message line, so Say("") clears it.
        _message.IsVisible = text.Length > 0;
    }

    void Meter()
    {
        var score = PasswordStrength.Score(_pw.Text);
        _meter.Value = score;
        _meter.Foreground = Ui.Brush(score >= 3 ? "Good" : score == 2 ? "Warn" : "Bad");
        // The label is blank for an empty box while the bar still shows the score for empty input.
        _meterLabel.Text = string.IsNullOrEmpty(_pw.Text) ? "" : PasswordStrength.Label(score);
    }

    /// <summary>The rules a password must meet before it is worth approving.</summary>
    string? Checked()
    {
        var pw = _pw.Text ?? "";
        // The engine's minimum only raises the floor; it can never go under 10 characters.
        var need = Math.Max(Info.MinLength, PasswordStrength.MinLength);
        // Length is counted in Unicode scalars, so an emoji or other surrogate pair counts as one
        // character and not two UTF-16 units.
        if (pw.EnumerateRunes().Count() < need)
        {
            Say($"The password needs at least {need} characters.", bad: true);
            return null;
        }
        // Strength below 2 is refused even at full length, matching the meter's red band (scores
        // 0–1 of 0–4).
        if (PasswordStrength.Score(pw) < 2)
        {
            Say("That password is too easy to guess. Make it longer, or mix in words, numbers and symbols.", bad: true);
            return null;
        }
        // The match is checked last so the first message is about length or strength, and an empty
        // confirm field doesn't hide those faults.
        if (pw != (_confirm.Text ?? ""))
        {
            Say("The two passwords don't match.", bad: true);
            return null;
        }
        return pw;
    }

    /// <summary>
    /// The app's current location, for the background service to point at, or null with a
    /// message. On macOS the app must be in the Applications folder; on Windows it must be
    /// installed under Program Files.
    /// </summary>
    string? Location()
    {
        var app = UnattendedSetup.AppLocation();
        if (OperatingSystem.IsMacOS())
        {
            // A trailing slash is trimmed so both bundle path forms pass; the comparison is
            // ordinal and case-sensitive.
            if (!string.Equals(app?.TrimEnd('/'), "/Applications/Obletia.app", StringComparison.Ordinal))
            {
                Say("Move Obletia to your Applications folder first, then open it from there and try again.", bad: true);
                return null;
            }
            return app;
        }
        if (OperatingSystem.IsWindows() && app != null)
        {
            // When the location is overridden for tests, the Program Files check is skipped.
            if (UnattendedSetup.AppLocationOverride == null
                && !UnattendedSetup.WinInstallDirOk(app,
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)))
            {
                Say("Install Obletia in Program Files first (run the Setup), then open it from there and try again.", bad: true);
                return null;
            }
            return app;
        }
        Say("Access with a password can be set up on Mac and Windows.", bad: true);
        return null;
    }

    /// <summary>Stores the password for the background service, then reopens Obletia
    /// to use it. One approval.</summary>
    public Task Enable() => Store(change: false);

    /// <summary>Replaces the password on this machine — one approval.</summary>
    public Task Change() => Store(change: true);

    async Task Store(bool change)
    {
        // Quick support mode blocks every change that needs an approval, as in Repair and Disable,
        // and _busy stops a second prompt while one is open.
        if (_busy || QuickSupport.Enabled) return;
        var pw = Checked();
        if (pw == null) return;

        if (Location() is not { } app) return;

        // The engine computes the verifier from the password; only the verifier is
        // written out for the approved helper.
        JsonNode? verifier;
        string file;
        // Busy while the verifier is derived too, so a second click starts no second store.
        _busy = true;
        try
        {
            // The engine gets up to 30 s to derive the verifier, because a deliberately slow hash
            // can take longer than the default call.
            verifier = await _engine.CallAsync("unattended.verifier", new { password = pw },
                TimeSpan.FromSeconds(30));
        }
        catch (EngineException ex)
        {
            Say(ex.Message, bad: true);
            return;
        }
        finally { _busy = false; }
        if (verifier == null)
        {
            Say("Obletia's engine didn't answer.", bad: true);
            return;
        }
        file = PersonalSetup.WriteVerifierFile(verifier);

        try
        {
            // The verifier file is written before this try so the finally deletes it on every
            // path, including an elevation that throws or a restart that never returns.
            var elevation = OperatingSystem.IsMacOS()
                ? (change
                    ? PersonalSetup.MacChange(file, app)
                    : PersonalSetup.MacEnable(file, app, PersonalSetup.AppHostKey()))
                : (change
                    ? PersonalSetup.WinChange(file, app, null)
                    : PersonalSetup.WinEnable(file, app, null, PersonalSetup.AppHostKey()));
            // The hand-over to the background service is marked before the elevation.
            if (!change) EngineHost.HandingOver = true;
            if (!await RunElevated(elevation, change
                ? "The new password is saved. The old one no longer works."
                : "Access with a password is on. Obletia reopens now to use it; remote access stays ON."))
            {
                EngineHost.HandingOver = false;
                // If the engine is already gone, nothing here can answer any more: reopen.
                if (!change) await ReopenIfEngineGone();
                return;
            }

            // Clear the secrets.
            _pw.Text = _confirm.Text = "";
            _changing = false;
            // A change succeeds in place.
            if (change) { await Refresh(); return; }
            await UnattendedSetup.Restart(showApp: true);
        }
        finally
        {
            PersonalSetup.DeleteVerifierFile(file);
        }
    }

    /// <summary>Checks whether the background service answers, then reopens into it. If it
    /// doesn't, the diagnosis says why, and nothing changes.</summary>
    public async Task Retry()
    {
        if (_busy) return;
        Say("Checking…");
        var f = await Diagnose();
        // Reopening needs all three facts: the pipe connects, it answers password requests, and
        // this app isn't already running in service mode, which would make a restart loop.
        if (f != null && f.PipeError == null && f.PipeAnswersPassword && EngineHost.Mode != EngineMode.Service)
        {
            Say("The background engine answers. Obletia reopens now to use it.");
            await UnattendedSetup.Restart(showApp: true);
            return;
        }
        Say(_reason == null ? "Nothing wrong found." : "Still waiting: " + _reason);
    }

    /// <summary>Sets the background service up again from this copy of the app, with one
    /// approval, then reopens into it.</summary>
    public async Task Repair()
    {
        if (_busy || QuickSupport.Enabled) return;
        var app = Location();
        if (app == null) return;
        Elevation e;
        if (OperatingSystem.IsMacOS()) e = PersonalSetup.MacRepair(app);
        else if (OperatingSystem.IsWindows()) e = PersonalSetup.WinRepair(app, null);
        else { Say("Access with a password runs on Mac and Windows.", bad: true); return; }
        EngineHost.HandingOver = true;
        if (!await RunElevated(e, "The background service is set up again. Obletia reopens now to use it."))
        {
            EngineHost.HandingOver = false;
            await ReopenIfEngineGone();
            return;
        }
        await UnattendedSetup.Restart(showApp: true);
    }

    /// <summary>Collects the diagnostics and copies them to the clipboard.</summary>
    public async Task CopyDiagnostics()
    {
        Say("Collecting diagnostics…");
        try
        {
            var (facts, text) = await ServiceDiag.Collect(_engine);
            LastDiagnostics = text;
            if (Waiting)
            {
                _reason = ServiceDiag.Reason(facts) is { Length: > 0 } r ? r : null;
                Render();
            }
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null)
                await clipboard.SetTextAsync(text);
            Say("Diagnostics copied. Paste them into an email to your IT support — they hold no password, keys or tokens.");
        }
        catch (Exception ex)
        {
            Say("Couldn't collect diagnostics: " + ex.Message, bad: true);
        }
    }

    async Task ReopenIfEngineGone()
    {
        try
        {
            // Any engine error, a timeout or a cancellation counts as the engine being gone; only
            // a normal answer leaves the app as it is.
            await _engine.CallAsync("host.status", null, TimeSpan.FromSeconds(2));
        }
        catch (EngineException)
        {
            await UnattendedSetup.Restart(showApp: false);
        }
        catch (TimeoutException)
        {
            await UnattendedSetup.Restart(showApp: false);
        }
        catch (OperationCanceledException)
        {
            await UnattendedSetup.Restart(showApp: false);
        }
    }

    public async Task Disable()
    {
        if (_busy || QuickSupport.Enabled) return;
        var app = UnattendedSetup.AppLocation();
        Elevation e;
        if (OperatingSystem.IsMacOS()) e = PersonalSetup.MacDisable();
        else if (OperatingSystem.IsWindows() && app != null) e = PersonalSetup.WinDisable(app, null);
        else { Say("Access with a password runs on Mac and Windows.", bad: true); return; }

        if (!await RunElevated(e, "Access with a password is off. Obletia reopens now, with remote access OFF."))
            return;
        // The window is shown after the restart only if the app is still installed the normal way.
        await UnattendedSetup.Restart(showApp: UnattendedSetup.Installed());
    }

    async Task<bool> RunElevated(Elevation e, string done)
    {
        _busy = true;
        Render();
        Say("Waiting for an administrator to approve…");
        ElevationResult r;
        try { r = await UnattendedSetup.Run(e); }
        finally { _busy = false; }

        var ok = false;
        if (r.Cancelled) Say("Cancelled. Nothing was changed.");
        else if (r.Code == PersonalSetup.VerifierRefused)
            // The password store refused the write; nothing was changed.
            Say("The password couldn't be stored" +
                (r.Output.Length > 0 ? ": " + r.Output : ".") + " Nothing was changed.", bad: true);
        else if (r.Code == 5 && OperatingSystem.IsWindows())
            Say("It didn't finish: the Obletia folder in ProgramData wasn't made by an " +
                "administrator. Remove it, then try again.", bad: true);
        else if (r.Code != 0)
            Say($"It didn't finish (code {r.Code})" + (r.Output.Length > 0 ? ": " + r.Output : "."), bad: true);
        else
        {
            Say(done);
            ok = true;
        }
        Render();
        return ok;
    }
}
