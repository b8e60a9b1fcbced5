/*
 * Adds optional tools to a remote-session toolbar: a button that swaps the screen area between the
 * single screen and a combined view of every monitor, and a button that toggles blanking. Each
 * button is created only when the session info lists its feature, and the combined view also needs
 * more than one monitor; otherwise the button stays null and ToolbarItems skips it. Blanked
 * changes only in OnBlank, from engine events, and in SetGranted, never in the toggle itself.
 * Engine errors and blank changes reach the host as text through Status.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Obletia.Core;

namespace Obletia.App.Views;

// The extra tools a remote-control window offers on top of its own screen: every monitor
// side by side, and blanking the customer's screen and input, as far as they are granted.
public sealed class SessionFeatures
{
    private readonly SessionView _view;
    private readonly EngineClient _engine;
    private readonly ViewSession _info;

    public readonly Button AllButton;
    public readonly Button BlankButton;
    private readonly TextBlock _blankLabel;

    /// <summary>
    /// Raised with text for the host to show, both on engine failures and on every blank event.
    /// </summary>
    public event Action<string>? Status;

    public MonitorsView? All { get; private set; }
    /// <summary>
    /// True while a combined view's Start is being awaited.
    /// </summary>
    private bool _starting;

    public bool Blanked { get; private set; }

    public string? BlankReason { get; private set; }

    public SessionFeatures(SessionView view, EngineClient engine, ViewSession info)
    {
        _view = view;
        _engine = engine;
        _info = info;
        if (info.Monitors.Count > 1 && info.Features.Contains(Feature.Monitors))
        {
            AllButton = Ui.Btn("All monitors", "tb", () => { _ = ToggleAll(); });
            ToolTip.SetTip(AllButton, "Show every monitor side by side");
        }
        if (info.Features.Contains(Feature.Blank))
        {
            BlankButton = Ui.Btn("Blank screen", "tb", () => { _ = ToggleBlank(); });
            _blankLabel = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            var content = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
            content.Children.Add(Ui.Icon("IconEyeOff", 13));
            content.Children.Add(_blankLabel);
            BlankButton.Content = content;
            UpdateBlank();
        }
    }

    public IEnumerable<Control> ToolbarItems()
    {
        if (AllButton != null) yield return AllButton;
        if (BlankButton != null) yield return BlankButton;
    }

    public bool AllShown => All != null;

    private async Task ToggleAll()
    {
        if (AllShown) await ShowOne();
        else await ShowAll();
    }

    public async Task ShowAll()
    {
        // A combined view still starting counts as shown, so a second click starts no other.
        if (All != null || _starting) return;
        _starting = true;
        var all = new MonitorsView(_engine, _info) { ControlAllowed = _info.Granted.Control };
        // If Start throws an EngineException, the half-started view is stopped, the message goes
        // to Status and the screen host is left unchanged; finally clears _starting on every path.
        try { await all.Start(); }
        catch (EngineException ex)
        {
            await all.Stop();
            Status?.Invoke(ex.Message);
            return;
        }
        finally { _starting = false; }
        All = all;
        // The single screen is taken out of the host, not hidden; ShowOne puts it back.
        _view.ScreenHost.Children.Remove(_view.Screen);
        _view.ScreenHost.Children.Add(all);
        AllButton?.Classes.Set("on", true);
    }

    public async Task ShowOne()
    {
        var all = All;
        if (all == null) return;
        // All is cleared and the single screen restored before the awaited Stop, so the swap back
        // shows at once.
        All = null;
        _view.ScreenHost.Children.Remove(all);
        // The Contains check keeps the screen from being added twice.
        if (!_view.ScreenHost.Children.Contains(_view.Screen)) _view.ScreenHost.Children.Add(_view.Screen);
        AllButton?.Classes.Set("on", false);
        await all.Stop();
    }

    private async Task ToggleBlank()
    {
        // Screen and input are requested together; Blanked waits for the engine to report back
        // through OnBlank.
        bool on = !Blanked;
        try { await FeatureCommands.SetBlankAsync(_engine, _info.Id, on, on); }
        catch (EngineException ex) { Status?.Invoke(ex.Message); }
    }

    public void OnBlank(JsonNode d)
    {
        // A missing field counts as false. For example, screen false and input true gives "Their
        // keyboard and mouse are blocked.", with the reason appended when it is not empty.
        bool screen = d["screen"]?.GetValue<bool>() ?? false;
        bool input = d["input"]?.GetValue<bool>() ?? false;
        Blanked = screen || input;
        BlankReason = d["reason"]?.ToString();
        UpdateBlank();
        string what = screen && input ? "Their screen is blank and their keyboard and mouse are blocked."
            : screen ? "Their screen is blank."
            : input ? "Their keyboard and mouse are blocked."
            : "Their screen is back.";
        Status?.Invoke(string.IsNullOrEmpty(BlankReason) ? what : what + " " + BlankReason);
    }

    // The member changed what this customer has allowed, mid-viewing.
    public void SetGranted(Perms p)
    {
        _info.Granted = p;
        if (All is { } all) all.ControlAllowed = p.Control;
        // Withdrawing the grant clears Blanked locally, but a new grant never sets it.
        if (!p.Blank) Blanked = false;
        UpdateBlank();
    }

    private void UpdateBlank()
    {
        if (BlankButton == null) return;
        // Without the grant the button is disabled, yet its label and "on" class still follow
        // Blanked.
        BlankButton.IsEnabled = _info.Granted.Blank;
        if (_blankLabel != null) _blankLabel.Text = Blanked ? "Unblank screen" : "Blank screen";
        BlankButton.Classes.Set("on", Blanked);
        ToolTip.SetTip(BlankButton, _info.Granted.Blank
            ? "Hide the customer's screen and block their keyboard and mouse while you work. They're told afterwards."
            : "The customer hasn't allowed blanking their screen.");
    }

    public void Stop()
    {
        var all = All;
        // Only the combined view's screens are stopped; All and the screen host are left as they
        // are.
        if (all != null) foreach (var s in all.Screens) s.Stop();
    }
}
