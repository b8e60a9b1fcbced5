using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>
/// A file card in the chat (SPEC §7.2): name, size, and live status under the name —
/// "Sending…", an offer to take the file, "Done", or what went wrong.
/// </summary>
public sealed class ChatFileItem : Border
{
    private readonly TextBlock _status;
    private readonly ProgressBar _bar;
    private readonly WrapPanel _actions;

    public string FileName { get; }
    public string SizeText { get; }
    public bool Mine { get; }

    /// <summary>Where the offer stands, as the USER would read it — tests find a card by this, not by
    /// words.</summary>
    public enum State { Sending, Offered, Done, Failed }

    /// <summary>
    /// Each card starts as Sending, with the bar hidden until Progress is first called.
    /// </summary>
    public State Now { get; private set; } = State.Sending;
    /// <summary>Filled in when the file lands, so it can be opened or shown again later.</summary>
    public string? LocalPath { get; private set; }

    /// <summary>
    /// This is an empty string when no status has been set yet.
    /// </summary>
    public string StatusText => _status.Text ?? "";

    public IEnumerable<Button> Actions => _actions.Children.OfType<Button>();

    public ChatFileItem(string name, string size, bool mine)
    {
        FileName = name;
        SizeText = size;
        Mine = mine;

        // The foreground follows the bubble colour chosen below, so own cards use OnDark on
        // BubbleMine.
        var fg = mine ? Ui.Brush("OnDark") : Ui.Brush("Ink");
        _status = new TextBlock { FontSize = 11.5, Foreground = fg, TextWrapping = TextWrapping.Wrap };
        _bar = new ProgressBar { Height = 4, MinHeight = 4, Minimum = 0, Maximum = 1, IsVisible = false,
            Margin = new Thickness(0, 4, 0, 0) };
        _actions = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };

        // A StackPanel hosts the row, progress, status and actions; the DockPanel holds the icon and
        // the name/size pair.
        var row = new DockPanel();
        var icon = Ui.Icon("IconFile", 22, fg);
        icon.Margin = new Thickness(0, 0, 8, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);

        var info = new StackPanel();
        info.Children.Add(new TextBlock { Text = name, FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap, Foreground = fg });
        info.Children.Add(new TextBlock { Text = size, FontSize = 11, Opacity = 0.75, Foreground = fg });
        row.Children.Add(info);

        var stack = new StackPanel();
        stack.Children.Add(row);
        stack.Children.Add(_bar);
        stack.Children.Add(_status);
        stack.Children.Add(_actions);
        Child = stack;
        Padding = new Thickness(10, 8);
        CornerRadius = new CornerRadius(10);
        // Cards are capped at 260 wide. The name and status wrap inside that width.
        MaxWidth = 260;
        Background = Ui.Brush(mine ? "BubbleMine" : "BubbleTheirs");
        HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        // This gives screen readers "File report.pdf" for a file named report.pdf.
        AutomationProperties.SetName(this, "File " + name);
    }

    /// <summary>
    /// A null fraction shows an indeterminate bar. A value is clamped to 0..1, so 1.3 shows as
    /// full. Calling this always returns the card to Sending and removes any buttons, whatever
    /// state it was in.
    /// </summary>
    public void Progress(double? fraction, string status)
    { Now = State.Sending; _bar.IsVisible = true; _bar.IsIndeterminate = fraction is null;
      if (fraction is { } f) _bar.Value = Math.Clamp(f, 0, 1); _status.Text = status; _actions.Children.Clear(); }

    /// <summary>
    /// This replaces any existing buttons with exactly one, and hides the bar.
    /// </summary>
    public void Offer(string status, string action, Func<System.Threading.Tasks.Task> act)
    {
        Now = State.Offered; _bar.IsVisible = false; _status.Text = status;
        _actions.Children.Clear();
        _actions.Children.Add(Small(action, () => act()));
    }

    /// <summary>
    /// LocalPath is overwritten here, so a null local clears it. With null, the card shows no
    /// buttons.
    /// </summary>
    public void Done(string status, string? local = null)
    {
        Now = State.Done; LocalPath = local;
        _bar.IsVisible = false; _status.Text = status;
        _actions.Children.Clear();
        if (local is null) return;
        _actions.Children.Add(Small("Open", () => FileReveal.Open(local)));
        // The label follows the OS. The action is the same on every platform.
        _actions.Children.Add(Small(OperatingSystem.IsMacOS() ? "Show in Finder" : "Show in folder",
            () => FileReveal.Show(local)));
    }

    /// <summary>
    /// Own cards keep the OnDark text so it stays readable on BubbleMine. Only the other side's
    /// cards switch to the Bad brush.
    /// </summary>
    public void Failed(string why)
    { Now = State.Failed; _bar.IsVisible = false; _status.Text = why;
      _status.Foreground = Mine ? Ui.Brush("OnDark") : Ui.Brush("Bad"); _actions.Children.Clear(); }

    private Button Small(string text, Action a)
    {
        var b = Ui.Btn(text, "tb", a);
        b.FontSize = 11.5;
        b.Padding = new Thickness(8, 3);
        b.Margin = new Thickness(0, 0, 6, 0);
        return b;
    }
}
