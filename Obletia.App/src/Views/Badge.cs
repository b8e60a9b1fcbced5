using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Obletia.App.Views;

/// <summary>
/// The small count pill on a tab or nav item: the number of unread messages, or a mark when a
/// transfer finished out of sight. Hidden while there is nothing to show.
/// </summary>
public sealed class Badge : Border
{
    private readonly TextBlock _text = new()
    {
        FontSize = 10.5, FontWeight = FontWeight.Bold, Foreground = Ui.Brush("OnDark"),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    };
    private int _count;
    private bool _done;

    public Badge(string brushKey)
    {
        Background = Ui.Brush(brushKey);
        MinWidth = 16;
        Height = 16;
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(4, 0);
        IsHitTestVisible = false;
        Child = _text;
        Apply();
    }

    /// <summary>Unread count.</summary>
    public int Count
    {
        get => _count;
        set { _count = value; Apply(); }
    }

    /// <summary>A transfer finished while its tab wasn't showing.</summary>
    public bool Done
    {
        get => _done;
        set { _done = value; Apply(); }
    }

    private void Apply()
    {
        // A count wins over the done mark; more than 99 reads "99+".
        _text.Text = _count > 0 ? (_count > 99 ? "99+" : _count.ToString()) : "✓";
        IsVisible = _count > 0 || _done;
        AutomationProperties.SetName(this, _count > 0 ? $"{_count} unread" : _done ? "Done" : "");
    }
}
