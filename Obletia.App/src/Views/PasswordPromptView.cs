/*
 * Shows a full-screen overlay that asks for a computer's unattended-access password, or lets the
 * user ask the person at that computer instead, based on a PasswordRequest. The constructor shows
 * either a lockout message or a password form, and wires the buttons, Enter and Escape to Submit,
 * AskInstead and Cancel. All three go through Answer, where the shared _answered flag lets only
 * the first answer raise Done and reach the engine as a "view.password" call. Closed sets the same
 * flag without sending anything.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Obletia.App.Views;

/// <summary>
/// Unattended-password prompt for connecting by ID: type the computer's password, or skip straight to the
/// lobby to ask the person there. Both answers (and Cancel) reach the engine through "view.password".
/// </summary>
public sealed class PasswordPromptView : Border
{
    readonly Obletia.Core.EngineClient _engine;
    readonly TextBox _pw;
    readonly TextBlock _title, _text, _warn;
    readonly CheckBox _trust;
    readonly Button _connect, _ask, _cancel;
    /// <summary>
    /// Set by the first of Submit, AskInstead, Cancel or Closed. Every later call then does
    /// nothing, so Done fires at most once and the engine gets at most one answer.
    /// </summary>
    bool _answered;

    public Obletia.Core.PasswordRequest Request { get; }
    public TextBox PasswordBox => _pw;
    public string Title => _title.Text ?? "";
    public string Text => _text.Text ?? "";
    public string Warning => _warn.IsVisible ? (_warn.Text ?? "") : "";
    public Button ConnectButton => _connect;
    public Button AskButton => _ask;
    public Button CancelButton => _cancel;
    /// <summary>The "Trust this device" box.</summary>
    public CheckBox TrustBox => _trust;

    /// <summary>Fires once when the prompt is answered or cancelled.</summary>
    public event System.Action? Done;

    public PasswordPromptView(Obletia.Core.EngineClient engine, Obletia.Core.PasswordRequest req)
    {
        _pw = new TextBox { PasswordChar = '•', Watermark = "Password", MinWidth = 300 };
        _title = new TextBlock { FontSize = 17, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        _text = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
        _warn = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false };
        _trust = new CheckBox
        {
            Content = "Trust this device for 30 days (no password next time)",
            IsChecked = AppPrefs.Current.TrustDevices,
        };
        _engine = engine;
        Request = req;
        Background = Ui.Brush("Scrim");
        // Spanning 16 rows and columns lets the scrim cover the cells of a parent Grid of up to
        // that size.
        Grid.SetRowSpan(this, 16);
        Grid.SetColumnSpan(this, 16);

        // A nine-character id is shown in groups of three, so "123456789" becomes "123 456 789". A
        // null id or any other length falls back to "this computer".
        var who = string.IsNullOrWhiteSpace(req.Label)
            ? (req.DorbenorId is { Length: 9 } r ? r[..3] + " " + r[3..6] + " " + r[6..] : "this computer")
            : req.Label;
        _title.Text = "Password for " + who;

        _connect = Ui.Btn("Connect", "primary", () => _ = Submit());
        _ask = Ui.Btn("Ask for access instead", "", () => _ = AskInstead());
        _cancel = Ui.Btn("Cancel", "", () => _ = Cancel());
        AutomationProperties.SetName(_pw, "Computer password");
        _ask.IsVisible = req.CanAsk;

        if (req.Locked > 0)
        {
            // Guessing is paused, so there is no box to fill.
            var mins = (req.Locked + 59) / 60;
            _text.Text = req.LockedAll
                ? $"Too many wrong passwords were tried on this computer, so password access is paused for everyone for {mins} more minutes."
                : $"Too many wrong passwords from this app: try again in {mins} minutes.";
            _text.Text += req.CanAsk ? " Someone is at the computer: you can ask them to accept you instead." : "";
            // With the password box hidden, the focus handler at the end of the constructor
            // focuses Cancel instead.
            _pw.IsVisible = _connect.IsVisible = _trust.IsVisible = false;
        }
        else
        {
            _text.Text = "This computer allows unattended access. Enter the password its owner set for Obletia."
                + (req.CanAsk ? " Or ask the person at the computer to accept you." : "");
            // The warning appears only after a wrong password. A Left of 0 or less drops the
            // countdown, and 1 gets singular wording.
            if (req.Wrong)
            {
                // Recap what guessing costs, so a human retry isn't burnt on a guess.
                _warn.Text = req.Left switch
                {
                    <= 0 => "That password was wrong.",
                    1 => "That password was wrong. One more wrong password locks this app out for 15 minutes.",
                    _ => $"That password was wrong. {req.Left} more wrong passwords lock this app out for 15 minutes.",
                };
                _warn.Foreground = Ui.Brush("Bad");
                _warn.IsVisible = true;
            }
        }
        // Connect starts disabled and then tracks whether the box has text. Because the Enter
        // handler checks IsEnabled, Enter on an empty box also does nothing.
        _connect.IsEnabled = false;
        _pw.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty)
                _connect.IsEnabled = !string.IsNullOrEmpty(_pw.Text);
        };

        _pw.KeyDown += (_, e) =>
        {
            // Escape cancels even when Connect is disabled. Marking the key handled keeps it from
            // reaching other handlers.
            if (e.Key == Key.Enter && _connect.IsEnabled)
            {
                e.Handled = true;
                _ = Submit();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                _ = Cancel();
            }
        };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(_cancel);
        buttons.Children.Add(_ask);
        buttons.Children.Add(_connect);
        var col = new StackPanel { Spacing = 10 };
        col.Children.Add(_title);
        col.Children.Add(_text);
        col.Children.Add(_warn);
        col.Children.Add(_pw);
        ToolTip.SetTip(_trust, "The computer remembers this device and lets it in without the password for 30 days. "
            + "Its owner can remove it any time; changing the password ends it.");
        col.Children.Add(_trust);
        col.Children.Add(buttons);
        Child = new Border
        {
            Classes = { "card" },
            MaxWidth = 460,
            Margin = new Thickness(16),
            Padding = new Thickness(22),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = col,
        };

        // Posting to the UI dispatcher defers the focus call until after the attach event has
        // finished.
        AttachedToVisualTree += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(
            () => (_pw.IsVisible ? _pw : (Avalonia.Input.InputElement)_cancel).Focus());
    }

    Task Answer(object? args)
    {
        // This guard turns repeated clicks, or a click after Closed, into a completed no-op.
        if (_answered) return Task.CompletedTask;
        _answered = true;
        // Done is raised before the engine call starts, so listeners can remove the overlay
        // without waiting for the reply.
        Done?.Invoke();
        return Send(args);
    }

    async Task Send(object? args)
    {
        // The button handlers discard the returned Task, so an EngineException is swallowed here
        // rather than left as an unobserved fault. Any other exception type still faults the Task.
        try { await _engine.CallAsync("view.password", args); }
        catch (Obletia.Core.EngineException) { }
    }

    /// <summary>Submit the typed password.</summary>
    public Task Submit()
    {
        var pass = _pw.Text ?? "";
        // An empty box returns without setting _answered, so the prompt stays open and can still
        // be answered.
        if (pass.Length == 0) return Task.CompletedTask;
        // Clearing the box before sending also disables Connect again through the Text property
        // handler.
        _pw.Text = "";
        var trust = _trust.IsChecked == true;
        // Remember the choice across restarts.
        if (AppPrefs.Current.TrustDevices != trust) { AppPrefs.Current.TrustDevices = trust; AppPrefs.Current.Save(); }
        // Sends the request id, the password and the trust flag. AskInstead and Cancel send the
        // same id with an ask or cancel flag instead.
        return Answer(new { id = Request.Id, pass, trust });
    }

    /// <summary>Give up on the password and ask the person at the computer to accept this app.</summary>
    public Task AskInstead() => Answer(new { id = Request.Id, ask = true });

    /// <summary>Cancel: tells the engine the prompt was cancelled.</summary>
    public Task Cancel() => Answer(new { id = Request.Id, cancel = true });

    /// <summary>The window went away before an answer: mark the prompt as done without sending anything.</summary>
    public void Closed()
    {
        // If an answer was already given, Done has already fired and is not raised again.
        if (_answered) return;
        _answered = true;
        Done?.Invoke();
    }
}
