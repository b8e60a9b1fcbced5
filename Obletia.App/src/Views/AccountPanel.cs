/*
 * Provides a sign-in panel that switches between three steps: the email and password form, a
 * two-step code prompt, and the signed-in identity card with its subscription box. Each call to
 * Render clears the body and rebuilds it for the current step. The text boxes and error block are
 * created once, so typed text and error text survive a rebuild. Submit and SignOut call the engine
 * and pass the returned status to the host's callback. The panel moves to the signed-in step only
 * when Apply later receives a signed-in status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>
/// The account surface shared by the full app (Settings) and the compact assist window:
/// sign in, confirm the two-step code when the account needs it, and the signed-in
/// identity card, and see the subscription and its expiry. Owns the form state, the engine
/// call, and the error text, each host only decides where it sits.
/// </summary>
public sealed class AccountPanel : Border
{
    public enum Step { SignedOut, Code, SignedIn }

    /// <summary>
    /// Engine connection used for the account.signin and account.signout calls.
    /// </summary>
    readonly EngineClient _engine;
    /// <summary>
    /// Receives the status returned by a successful sign-in or sign-out; a null reply is replaced
    /// by a default AccountStatus first.
    /// </summary>
    readonly Action<AccountStatus> _changed;
    /// <summary>
    /// Compact mode shortens the sign-in copy and drops the details block, plan limits and upgrade
    /// button.
    /// </summary>
    readonly bool _compact;
    readonly StackPanel _body = new() { Spacing = 8 };

    /// <summary>
    /// These inputs are public fields and are reused across every rebuild, so their text persists
    /// while the step changes.
    /// </summary>
    public readonly TextBox Email = new() { Watermark = "you@company.com.au" };
    public readonly TextBox Password = new() { PasswordChar = '•', Watermark = "Password" };
    /// <summary>
    /// MaxLength 7 leaves room for a separating space; Submit strips anything that isn't a digit,
    /// so "123 456" becomes "123456".
    /// </summary>
    public readonly TextBox Otp = new() { Watermark = "123 456", FontSize = 18, MaxLength = 7, HorizontalAlignment = HorizontalAlignment.Left, Width = 150 };
    readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
    /// <summary>
    /// Reassigned on every Render, so Submit and its finally block always touch the button
    /// currently on screen.
    /// </summary>
    Button? _submit;
    readonly Control _emailField;
    readonly Control _passwordField;
    /// <summary>
    /// Last status passed to Apply, read by RenderSignedIn for the technician details and the
    /// session expiry.
    /// </summary>
    AccountStatus _st = new();

    public Step Current { get; private set; } = Step.SignedOut;
    /// <summary>
    /// Returns null while the error block is hidden, even if stale text is still assigned to it.
    /// </summary>
    public string? Error => _error.IsVisible ? _error.Text : null;
    public bool Busy { get; private set; }

    public AccountPanel(EngineClient engine, Action<AccountStatus> changed, bool compact = false)
    {
        _engine = engine;
        _changed = changed;
        _compact = compact;
        Background = Ui.Brush("CardBg");
        BorderBrush = Ui.Brush("Line");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(16);
        Child = _body;
        _emailField = Field("Email", Email);
        _passwordField = Field("Password", Password);
        _error.Foreground = Ui.Brush("Bad");
        _error.FontSize = 12.5;
        // Pressing Return in the password or code box submits, and marking the key handled stops
        // it from reaching other handlers.
        Password.KeyDown += (_, e) => { if (e.Key == Key.Return) { e.Handled = true; _ = Submit(); } };
        Otp.KeyDown += (_, e) => { if (e.Key == Key.Return) { e.Handled = true; _ = Submit(); } };
        // Builds the initial signed-out form.
        Render();
    }

    /// <summary>
    /// A signed-in status always selects the signed-in step. A signed-out status resets the form
    /// only when leaving the signed-in step, so a panel waiting on a code stays on the code step.
    /// </summary>
    public void Apply(AccountStatus st)
    {
        _st = st;
        if (st.SignedIn)
            Current = Step.SignedIn;
        else if (Current == Step.SignedIn)
        {
            Current = Step.SignedOut;
            // Clears the secrets so the old password and code are not left in the form after
            // signing out.
            Password.Text = "";
            Otp.Text = "";
        }
        Render();
    }

    void Render()
    {
        _body.Children.Clear();
        switch (Current)
        {
            case Step.Code:
                _body.Children.Add(Ui.Text("Enter your sign-in code", 15, FontWeight.SemiBold, Ui.Brush("Heading")));
                _body.Children.Add(new TextBlock
                {
                    Text = "Your account uses two-step sign-in. Type the 6-digit code from your authenticator app.",
                    Classes = { "muted" },
                    TextWrapping = TextWrapping.Wrap
                });
                _body.Children.Add(Otp);
                break;
            case Step.SignedIn:
                RenderSignedIn();
                // The signed-in step shows a failed sign-out's message too.
                _body.Children.Add(_error);
                // Returns early so the signed-in card gets no submit row below it.
                return;
            default:
                _body.Children.Add(Ui.Text(_compact ? "Sign in to connect by Dorbenor ID" : "Sign in", 15, FontWeight.SemiBold, Ui.Brush("Heading")));
                _body.Children.Add(new TextBlock
                {
                    Text = _compact
                        ? "Your Bluegate Support technician account. Customers then see your verified name and company."
                        : "Your Bluegate Support technician account. Signed in, you can connect by Dorbenor ID and give support codes, and customers see your verified name and company.",
                    Classes = { "muted" },
                    TextWrapping = TextWrapping.Wrap
                });
                _body.Children.Add(_emailField);
                _body.Children.Add(_passwordField);
                break;
        }
        _body.Children.Add(_error);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The label follows the step ("Verify" on the code step), and the button stays disabled
        // while a request is in flight.
        _submit = Ui.Btn(Current == Step.Code ? "Verify" : "Sign in", "primary", () => _ = Submit());
        _submit.IsEnabled = !Busy;
        row.Children.Add(_submit);
        if (Current == Step.Code)
            row.Children.Add(Ui.Btn("Back", "", () => { Current = Step.SignedOut; Otp.Text = ""; ShowError(null); Render(); }));
        _body.Children.Add(row);
    }

    void RenderSignedIn()
    {
        // Falls back to an empty Tech when the status carries none, so the card can still be
        // built.
        var tech = _st.Tech ?? new Tech();
        // A monogram avatar beside the name, company and verification line.
        var who = new DockPanel();
        var signOut = Ui.Btn("Sign out", "", () => _ = SignOut());
        signOut.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(signOut, Dock.Right);
        who.Children.Add(signOut);
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // Takes the first letter of up to two words of the name, upper-cased: "ana maria lopez"
        // gives "AM". Runs of spaces are skipped.
        string initials = string.Concat(tech.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
        left.Children.Add(new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(22),
            Background = Ui.Brush("BrandTint"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = initials,
                FontWeight = FontWeight.Bold,
                FontSize = 16,
                Foreground = Ui.Brush("BrandRedDark"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        labels.Children.Add(Ui.Text(tech.Name, 15, FontWeight.SemiBold, null));
        if (!string.IsNullOrEmpty(tech.Company))
            labels.Children.Add(new TextBlock { Text = tech.Company, Classes = { "muted" } });
        labels.Children.Add(VerifiedLine(tech.Verified));
        left.Children.Add(labels);
        who.Children.Add(left);
        _body.Children.Add(who);
        // The subscription and its expiry, plus the renew entry point.
        if (tech.Plan is { } plan)
            _body.Children.Add(PlanCard(plan, _compact));
        if (!_compact)
        {
            // The left margin of 56 is the avatar's 44 plus the row spacing of 12, which lines the
            // details up under the name.
            var details = new StackPanel { Margin = new Thickness(56, 4, 0, 0), Spacing = 3 };
            details.Children.Add(new TextBlock { Text = tech.Email, Classes = { "muted" } });
            // The licence line appears only when there is no plan card, which already describes
            // the subscription.
            if (!string.IsNullOrEmpty(tech.Licence) && tech.Plan == null)
                details.Children.Add(new TextBlock { Text = "Licence " + tech.Licence, Classes = { "muted" } });
            // Exp is Unix seconds, converted to local time; zero or less means no expiry is shown.
            if (_st.Exp > 0)
                details.Children.Add(new TextBlock
                {
                    Text = "Signed in until " + DateTimeOffset.FromUnixTimeSeconds(_st.Exp).ToLocalTime().ToString("ddd d MMM, h:mm tt"),
                    Classes = { "muted" }
                });
            details.Children.Add(new TextBlock
            {
                Text = tech.Verified
                    ? "Customers see your name and company with the verified badge on their Obletia prompt."
                    : "Customers see your name and company, but without the verified badge: Bluegate Support hasn't verified your company yet.",
                Classes = { "muted" },
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
            _body.Children.Add(details);
        }
    }

    /// The portal root the plan card's upgrade button opens; overridable through the environment.
    public static string PortalUrl
    {
        get
        {
            // An empty or unset variable falls back to the built-in portal root.
            var env = System.Environment.GetEnvironmentVariable("DORBENOR_ACCOUNT_URL");
            var url = string.IsNullOrEmpty(env) ? "https://api.dorbenor.example/account" : env;
            // Trailing slashes are trimmed so that appending "/billing" gives exactly one
            // separator.
            return url.TrimEnd('/');
        }
    }

    /// The subscription box: what's left (or that it's a 24-hour pass), with the upgrade entry
    /// point when there's a portal to upgrade at.
    public static Control PlanCard(PlanInfo p, bool compact)
    {
        var now = DateTimeOffset.Now;
        var inner = new StackPanel { Spacing = 3 };
        // One "ending soon" check drives the warning colour of the summary text, the warning
        // border and background, and the primary style of the upgrade button.
        bool soon = p.EndingSoon(now);
        inner.Children.Add(Ui.Text(p.Summary(now), 13.5, FontWeight.SemiBold,
            soon ? Ui.Brush("WarnInk") : (IBrush?)null));
        if (!compact)
        {
            // Each limit is listed only when it applies. For example, MaxSessions 1, Seats 3 and
            // Devices 0 give "1 session at once · 3 technicians", and a plan with none of these
            // gets no line.
            var limits = new List<string>();
            if (p.MaxSessions > 0)
                limits.Add(p.MaxSessions == 1 ? "1 session at once" : $"{p.MaxSessions} sessions at once");
            if (p.Seats > 1)
                limits.Add($"{p.Seats} technicians");
            if (p.Devices > 0)
                limits.Add($"{p.Devices} unattended computers");
            if (p.Kind == "pass")
                limits.Add("no brand or badge");
            if (limits.Count > 0)
                inner.Children.Add(new TextBlock { Text = string.Join(" · ", limits), Classes = { "muted" }, TextWrapping = TextWrapping.Wrap });
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };
            var upgrade = Ui.Btn(p.Kind == "pass" ? "Get another pass or a plan" : "Manage plan", soon ? "primary" : "", () => { });
            // The billing page is opened through the Click event, with the clicked button passed
            // as the visual that opens the link.
            upgrade.Click += (s, _) => UnattendedSetup.OpenUrl((Visual)s!, PortalUrl + "/billing");
            buttons.Children.Add(upgrade);
            inner.Children.Add(buttons);
        }
        return new Border
        {
            Background = Ui.Brush(soon ? "WarnBg" : "SoftBg"),
            BorderBrush = Ui.Brush(soon ? "WarnLine" : "Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(compact ? 0 : 56, 8, 0, 0),
            Child = inner
        };
    }

    public static Control VerifiedLine(bool verified)
    {
        if (!verified)
            return Ui.Text("⚠ Company not verified", 12, FontWeight.SemiBold, Ui.Brush("Warn"));
        return VerifiedSeal.Line("Verified company", 14, 12);
    }

    /// <summary>
    /// Puts a muted caption above an input; it is built once per field in the constructor and
    /// re-added on each render.
    /// </summary>
    static Control Field(string label, Control field)
    {
        var panel = new StackPanel { Spacing = 3 };
        panel.Children.Add(new TextBlock { Text = label, Classes = { "muted" } });
        panel.Children.Add(field);
        return panel;
    }

    void ShowError(string? text)
    {
        // A null or empty message hides the block, so ShowError(null) clears any error.
        _error.Text = text ?? "";
        _error.IsVisible = !string.IsNullOrEmpty(text);
    }

    public async Task Submit()
    {
        // Ignores a second submit, whether from Return or the button, while a request is out.
        if (Busy)
            return;
        string email = Email.Text?.Trim() ?? "";
        // The password is still required on the code step because the code is sent along with the
        // same email and password.
        if (email == "" || string.IsNullOrEmpty(Password.Text))
        {
            ShowError("Type your email and password.");
            return;
        }
        string code = new((Otp.Text ?? "").Where(char.IsDigit).ToArray());
        // The code is sent only on the code step; on the first attempt it goes out as null,
        // whatever the code box holds.
        if (Current == Step.Code && code.Length != 6)
        {
            ShowError("The code is 6 digits.");
            return;
        }
        // While the round trip is out, the button is disabled and a second submit is ignored.
        Busy = true;
        if (_submit != null)
            _submit.IsEnabled = false;
        ShowError(null);
        try
        {
            var st = await _engine.CallAsync<AccountStatus>("account.signin",
                new { email, password = Password.Text, code = Current == Step.Code ? code : null },
                timeout: TimeSpan.FromSeconds(45));
            // On success both secrets are cleared. The step itself is left as it is until a
            // signed-in status reaches Apply.
            Password.Text = "";
            Otp.Text = "";
            Busy = false;
            _changed(st ?? new AccountStatus());
        }
        catch (EngineException e) when (e.Code == "otp_required")
        {
            Busy = false;
            // The engine's otp_required reply moves to the code step. The password stays in its
            // box, so Verify resends it together with the code.
            Current = Step.Code;
            Render();
        }
        catch (EngineException e) when (e.Code == "bad_otp")
        {
            Busy = false;
            ShowError("That code didn't work. Codes change every 30 seconds: try the current one.");
        }
        catch (EngineException e) when (e.Code == "bad_login")
        {
            Busy = false;
            ShowError("The email or password is wrong.");
        }
        catch (EngineException e)
        {
            Busy = false;
            ShowError(e.Message);
        }
        finally
        {
            // Runs on every outcome, re-enabling whichever submit button the latest Render
            // created.
            Busy = false;
            if (_submit != null)
                _submit.IsEnabled = true;
        }
    }

    /// <summary>
    /// Has no Busy guard, and on failure the message appears under the signed-in card because
    /// Render keeps the error block there.
    /// </summary>
    public async Task SignOut()
    {
        try
        {
            var st = await _engine.CallAsync<AccountStatus>("account.signout", null);
            _changed(st ?? new AccountStatus());
        }
        catch (EngineException e)
        {
            ShowError(e.Message);
        }
    }
}
