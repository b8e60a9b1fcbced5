using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Obletia.App.Views;
using Obletia.Core;

namespace Obletia.Tests;

/// <summary>What the session tests share: this computer switched on, a session opened the way a
/// user opens one, buttons found by what they read and pressed.</summary>
static class SessionHelpers {
    /// <summary>A window whose engine starts with one of the stand-in's settings.</summary>
    public static async Task<AppWindow> OpenWithAsync(string variable, string value) {
        Environment.SetEnvironmentVariable(variable, value);
        try { return await AppWindow.OpenAsync(); } finally { Environment.SetEnvironmentVariable(variable, null); }
    }

    /// <summary>Turns remote access on with the big switch; this computer's Dorbenor ID.</summary>
    public static async Task<string> SwitchOnAsync(this AppWindow app) {
        PrivacyView p = app.Window.Privacy!;
        app.Click(p.Switch);
        await AppWindow.Until(() => p.Status.DorbenorId != null);
        return p.Status.DorbenorId!;
    }

    /// <summary>The prompt on the customer's side, once it shows.</summary>
    public static async Task<Prompt> PromptAsync(this AppWindow app) {
        await AppWindow.Until(() => app.Window.Privacy!.CurrentPrompt != null);
        return app.Window.Privacy!.CurrentPrompt!;
    }

    /// <summary>Types the ID into home's box and presses Connect (also while a session covers it).</summary>
    public static void ConnectFromHome(this AppWindow app, string id) {
        app.Window.ShowHome();
        app.Window.Home!.DorbenorIdBox.Text = id;
        app.Window.Home.ConnectButton.Press();
    }

    /// <summary>The technician's password prompt once it shows; a new one after <paramref name="old"/>.</summary>
    public static async Task<PasswordPromptView> PasswordAsync(this AppWindow app, PasswordPromptView? old = null) {
        PasswordPromptView? p = null;
        await AppWindow.Until(() => (p = app.Window.GetLogicalDescendants().OfType<PasswordPromptView>().FirstOrDefault()) != null && p != old);
        return p!;
    }

    /// <summary>Settings › Unattended access: its password card, once it has read the engine.</summary>
    public static async Task<PasswordAccessCard> PasswordCardAsync(this AppWindow app) {
        app.Window.OpenSettings("Unattended access");
        PasswordAccessCard card = app.Window.Settings!.UnattendedPanel.GetLogicalDescendants().OfType<PasswordAccessCard>().First();
        await AppWindow.Until(() => card.Info.Enabled);
        return card;
    }

    /// <summary>The technician's session tab once the customer accepted: the tab showing.</summary>
    public static async Task<SessionView> SessionAsync(this AppWindow app, int count = 1) {
        TechView tech = app.Window.Tech!;
        await AppWindow.Until(() => tech.Sessions.Count == count && tech.ShowingSession != null);
        return tech.ShowingSession!;
    }

    /// <summary>A session from home: the ID, Connect, and the customer accepts with these permissions.</summary>
    public static async Task<SessionView> OpenSessionAsync(this AppWindow app, string id, Perms perms) {
        app.ConnectFromHome(id);
        await app.PromptAsync();
        await app.Window.Privacy!.Answer(true, perms);
        SessionView v = await app.SessionAsync();
        await AppWindow.Until(() => app.Window.Privacy.InSession);
        return v;
    }

    /// <summary>The technician's End, until both sides are out of the session.</summary>
    public static async Task EndAsync(this AppWindow app, SessionView v) {
        v.Toolbar.ButtonOf("End").Press();
        await AppWindow.Until(() => !app.Window.Tech!.Sessions.ContainsKey(v.Info.Id) && !app.Window.Privacy!.InSession);
    }

    /// <summary>A button's click as its handlers get it (for menus, panes and hidden parts).</summary>
    public static void Press(this Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static void Press(this MenuItem m) => m.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>The first button inside the control that reads this text.</summary>
    public static Button ButtonOf(this Control root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => Text(b) == text);

    /// <summary>What the control reads: its text content, or every text inside it, joined.</summary>
    public static string Text(this Control c) {
        if (c is ContentControl { Content: string s }) return s;
        IEnumerable<TextBlock> texts = c is TextBlock t ? [t] : c.GetLogicalDescendants().OfType<TextBlock>();
        return string.Join(" ", texts.Select(x => x.Text).Where(x => !string.IsNullOrEmpty(x)));
    }

    /// <summary>Types a message into a chat and presses Send.</summary>
    public static void Say(this ChatPanel chat, string text) {
        chat.GetLogicalDescendants().OfType<TextBox>().First(b => b.AcceptsReturn).Text = text;
        chat.ButtonOf("Send").Press();
    }

    /// <summary>Signs the technician in: Ada, a verified account of the stand-in's sign-in service.</summary>
    public static async Task SignInAsync(this AppWindow app) {
        await app.Window.Engine!.CallAsync("account.signin", new { email = "ada@example.com", password = "correct-horse-7" });
        await AppWindow.Until(() => app.Window.Tech!.Account.SignedIn);
    }

    /// <summary>The permission switch in the control whose label reads so.</summary>
    public static ToggleSwitch SwitchOf(this Control root, string label) =>
        root.GetLogicalDescendants().OfType<PermToggle>().First(p => p.Text().StartsWith(label)).Switch;
}

/// <summary>The stand-in engine's log while a test runs: the app passes each line of the engine
/// it started to Trace as "remotyd: …". The stand-in logs the input the host takes.</summary>
sealed class EngineLog : TraceListener {
    private readonly List<string> _lines = new();

    public EngineLog() => Trace.Listeners.Add(this);

    public override void Write(string? message) { }

    public override void WriteLine(string? message) {
        if (message?.StartsWith("remotyd: ") == true) lock (_lines) _lines.Add(message["remotyd: ".Length..]);
    }

    public bool Has(string part) { lock (_lines) return _lines.Any(l => l.Contains(part)); }

    protected override void Dispose(bool disposing) {
        Trace.Listeners.Remove(this);
        base.Dispose(disposing);
    }
}
