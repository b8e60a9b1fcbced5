using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>
/// The Business edition card: the site's licence line, this computer's copy of the site card, LAN
/// discovery and the device key. Check again asks the engine and hands the answer to the owner,
/// which applies it everywhere, this card included.
/// </summary>
public sealed class BusinessPanel : Border
{
    readonly EngineClient _engine;
    readonly Action<BusinessInfo> _changed;
    readonly StackPanel _body = new() { Spacing = 8 };
    readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };

    public BusinessPanel(EngineClient engine, Action<BusinessInfo> changed)
    {
        _engine = engine;
        _changed = changed;
        Classes.Add("card");
        Child = _body;
        _error.Foreground = Ui.Brush("Bad");
        Apply(new BusinessInfo());
    }

    /// <summary>Redraws from one business status; a new status also clears the last error.</summary>
    public void Apply(BusinessInfo bi)
    {
        _body.Children.Clear();
        _body.Children.Add(Ui.Text("Obletia Business", 15, FontWeight.SemiBold, Ui.Brush("Heading")));
        if (bi.Status is { } st)
        {
            _body.Children.Add(Ui.Text(st.Line, 13.5, FontWeight.SemiBold, Ui.Brush(st.Active ? "Good" : "Warn")));
            if (!string.IsNullOrEmpty(st.Message)) _body.Children.Add(Muted(st.Message));
        }
        else _body.Children.Add(Muted("Not in Business mode."));
        if (bi.Card is { } c)
        {
            _body.Children.Add(Ui.Text("This computer's site card", 13.5, FontWeight.SemiBold, Ui.Brush("Heading")));
            _body.Children.Add(KeyValue("Name", c.Name));
            _body.Children.Add(KeyValue("Company", c.Company));
            _body.Children.Add(KeyValue("Site", c.Site));
            // Expired comes from the engine; the date is shown only when there is one.
            if (c.Exp > 0 || c.Expired)
                _body.Children.Add(KeyValue("Card", (c.Expired ? "expired" : "expires")
                    + (c.Exp > 0 ? " " + DateTimeOffset.FromUnixTimeSeconds(c.Exp).ToLocalTime().ToString("d MMM yyyy") : "")));
        }
        if (!string.IsNullOrEmpty(bi.Discovery)) _body.Children.Add(KeyValue("On this network", bi.Discovery));
        _body.Children.Add(KeyValue("Device key", bi.DeviceKey.Length > 0 ? bi.DeviceKey : "No site yet"));
        _error.IsVisible = false;
        _body.Children.Add(_error);
        var check = Ui.Btn("Check again", "", () => _ = Refresh());
        check.HorizontalAlignment = HorizontalAlignment.Left;
        _body.Children.Add(check);
    }

    async Task Refresh()
    {
        try { _changed(await _engine.CallAsync<BusinessInfo>("business.status") ?? new BusinessInfo()); }
        catch (EngineException ex) { _error.Text = ex.Message; _error.IsVisible = true; }
    }

    static TextBlock Muted(string text) => new() { Text = text, Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };

    // A "label: value" row; the value can be selected and copied.
    static Control KeyValue(string k, string v)
    {
        var g = new Grid { ColumnDefinitions = new("130,*") };
        g.Children.Add(new TextBlock { Text = k, Classes = { "muted" } });
        var val = new SelectableTextBlock { Text = v, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(val, 1);
        g.Children.Add(val);
        return g;
    }
}
