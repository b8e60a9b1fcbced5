using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Obletia.Core;

namespace Obletia.Tests;

/// <summary>What the pages tests share: a signed-in technician, this computer's side accepting
/// requests, and the words a view shows.</summary>
static class Pages {
    /// <summary>Remote access ON, and every request accepted (Always allow ticked when asked).</summary>
    public static async Task AcceptRequestsAsync(AppWindow app, bool always = false) {
        var privacy = app.Window.Privacy!;
        privacy.PromptShown += p => {
            if (always) privacy.GetLogicalDescendants().OfType<CheckBox>().First(c => $"{c.Content}".StartsWith("Always allow")).IsChecked = true;
            _ = privacy.Answer(true, Perms.All);
        };
        await privacy.SetAllow(true);
        await AppWindow.Until(() => privacy.Status.DorbenorId != null);
    }

    public static List<string> Texts(Control c) =>
        c.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").Where(t => t != "").ToList();

    public static Button Button(Control c, string text) =>
        c.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text || Texts(b).Contains(text));

    /// <summary>The rail's account item reads the signed-in name, or Sign in.</summary>
    public static string RailAccount(AppWindow app) =>
        Texts(app.Window.Tech!.GetLogicalDescendants().OfType<Button>().First(b => b.Classes.Contains("nav") && AutomationProperties.GetName(b) == "Sign in"))[^1];
}
