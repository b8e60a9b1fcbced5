using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Obletia.App.Views;

/// <summary>
/// The buy screen (spec 8.1). Quiet, no countdowns: an upgrade message must never look like fear or a system
/// error. Each button sends its own item=, because a bare /signup/ link sells Solo (spec 8.2).
/// </summary>
public sealed class UpgradeSheet : Border
{
    /// <summary>Where Buy sends the user. Exposed and static so the smoke can read exactly which address the
    /// button would have opened.</summary>
    public static string SiteUrl
    {
        get
        {
            // This is read on every access, not cached, so a changed environment value applies to
            // the next Buy.
            var s = System.Environment
                .GetEnvironmentVariable("DORBENOR_SITE_URL");
            // An unset or empty variable falls back to the default site. Trailing slashes are
            // trimmed so "/signup/" appends cleanly: a value ending in "/" still gives a single
            // slash before "signup".
            return (s != null && s.Length > 0
                ? s : "https://obletia.com")
                .TrimEnd('/');
        }
    }

    /// <summary>The launcher. Settable so a test can see which address Buy opens without starting a
    /// browser.</summary>
    public static System.Action<Avalonia.Visual, string> Open { get; set; } =
        (v, url) => UnattendedSetup.OpenUrl(v, url);

    /// <summary>
    /// Both values are URI-escaped. A null or empty offer drops the &amp;offer= part entirely, so
    /// SignupUrl("solo", "a b") gives ".../signup/?item=solo&amp;offer=a%20b" and
    /// SignupUrl("pass7", null) gives ".../signup/?item=pass7".
    /// </summary>
    public static string SignupUrl(string item, string offer) => SiteUrl
        + "/signup/?item=" + System.Uri.EscapeDataString(item)
        + (string.IsNullOrEmpty(offer)
            ? "" : "&offer=" + System.Uri.EscapeDataString(offer));

    public Button PassButton { get; }
    public Button SoloButton { get; }
    public Button NotNowButton { get; }

    public event System.Action? Done;

    public UpgradeSheet(string? offer = null)
    {
        Background = Ui.Brush("Scrim");
        // The large span lets the scrim cover the whole host grid, as long as that grid has no
        // more than 16 rows and columns.
        Grid.SetRowSpan(this, 16); Grid.SetColumnSpan(this, 16);

        var head = new TextBlock { Text = "That's your free 15 minutes for today.", FontSize = 19, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        var match = new TextBlock { Text = "Keep going with no time limit. Free time comes back tomorrow.", Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };

        PassButton = Ui.Btn("7-day pass · US$7", "", ()
            => Go("pass7", null));  /* the pass never carries the offer (spec 8.2) */
        AutomationProperties.SetName(PassButton, "Get a 7-day pass");
        var passBlurb = new TextBlock { Text = "One job. Pay once, no contract.", Classes = { "muted" }, FontSize = 12 };
        SoloButton = Ui.Btn("Choose Solo · US$21.90/mo", "primary", ()
            => Go("solo", offer));   /* the discount travels (spec 8.2) */
        AutomationProperties.SetName(SoloButton, "Choose Solo");
        // The discount line appears under the same empty-offer test that SignupUrl uses, so the
        // text and the link agree.
        var soloBlurb = new TextBlock
        {
            Text = "Billed US$262.80 a year. Your brand and the Verified badge on every connection." + (string.IsNullOrEmpty(offer) ? "" : " 20% off your first year today."),
            Classes = { "muted" }, FontSize = 12, TextWrapping = TextWrapping.Wrap,
        };
        NotNowButton = Ui.Btn("Not now", "flat", Close);

        foreach (var b in new[] { PassButton, SoloButton }) b.HorizontalAlignment = HorizontalAlignment.Stretch;
        NotNowButton.HorizontalAlignment = HorizontalAlignment.Center;

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(head);
        panel.Children.Add(match);
        panel.Children.Add(new Border { Height = 6 });
        panel.Children.Add(SoloButton);
        panel.Children.Add(soloBlurb);
        panel.Children.Add(new Border { Height = 4 });
        panel.Children.Add(PassButton);
        panel.Children.Add(passBlurb);
        panel.Children.Add(NotNowButton);

        var card = new Border
        {
            Classes = { "card" }, MaxWidth = 420, Margin = new Avalonia.Thickness(16),
            Padding = new Avalonia.Thickness(24), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = panel,
        };
        Child = card;
        KeyDown += (_, e) =>
        {
            // Marking it handled keeps Escape from also reaching an outer handler.
            if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        };
        // Borderless startup windows often have no focus; without this Escape and Enter never reach the sheet.
        AttachedToVisualTree += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(
            () => SoloButton.Focus());
    }

    /// <summary>
    /// The sheet closes only after the launcher returns. If Open throws, Done never fires and the
    /// sheet stays up.
    /// </summary>
    private void Go(string item, string? offer)
    {
        Open(this, SignupUrl(item, offer));
        Close();
    }

    /// <summary>
    /// This only raises Done. Taking the sheet off screen is up to the subscriber, and with none it
    /// stays.
    /// </summary>
    public void Close() => Done?.Invoke();
}
