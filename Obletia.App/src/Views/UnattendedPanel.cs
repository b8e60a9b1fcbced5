using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>
/// Settings › Unattended access: whether a company manages this computer, access with a
/// password, and how many people are always allowed (the list itself is on This computer).
/// </summary>
public sealed class UnattendedPanel : StackPanel
{
    readonly EngineClient _engine;
    readonly Func<Task<IReadOnlyList<AllowEntry>>> _allowList;
    readonly PasswordAccessCard _password;
    readonly TextBlock _managed = new() { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _managedDetail = new() { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _allowed = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

    public UnattendedPanel(EngineClient engine, Func<Task<IReadOnlyList<AllowEntry>>> allowList, Action showAllowList)
    {
        _engine = engine;
        _allowList = allowList;
        Spacing = 14;
        var managed = new StackPanel { Spacing = 8 };
        managed.Children.Add(Ui.Text("Company-managed", 14.5, FontWeight.SemiBold, Ui.Brush("Heading")));
        managed.Children.Add(_managed);
        managed.Children.Add(_managedDetail);
        Children.Add(Ui.Card(managed));

        Children.Add(Ui.Text("Access with a password", 14.5, FontWeight.SemiBold, Ui.Brush("Heading")));
        _password = new PasswordAccessCard(engine);
        Children.Add(_password);

        var row = new DockPanel();
        var who = Ui.Btn("See who", "", showAllowList);
        DockPanel.SetDock(who, Dock.Right);
        row.Children.Add(who);
        row.Children.Add(_allowed);
        Children.Add(Ui.Card(row));
    }

    /// <summary>The password card may wait for a service diagnosis, so the three parts load side by side.</summary>
    public Task Refresh() => Task.WhenAll(_password.Refresh(), RefreshManaged(), RefreshAllowed());

    async Task RefreshManaged()
    {
        // The company policy on disk, and the organisation the engine names as keeping remote
        // access on.
        var s = new UnattendedStatus { Enrolled = UnattendedSetup.Installed() };
        try
        {
            if ((await _engine.CallAsync<HostStatus>("host.status"))?.Managed is { Length: > 0 } org)
            {
                s.Enrolled = true;
                s.Company = org;
            }
        }
        catch (EngineException ex) { s.Error = ex.Message; }
        _managed.Text = !s.Enrolled ? "Not managed by a company"
            : "Managed by " + (string.IsNullOrEmpty(s.Company) ? "your organisation" : s.Company);
        _managedDetail.Text = s.Error ?? (s.Enrolled
            ? "Remote access is kept on by your organisation's policy, so its technicians can connect without anyone here accepting."
            : "Only the person at this computer turns remote access on.");
    }

    async Task RefreshAllowed()
    {
        var n = (await _allowList()).Count;
        _allowed.Text = $"Always allowed: {n} {(n == 1 ? "person" : "people")}";
    }
}
