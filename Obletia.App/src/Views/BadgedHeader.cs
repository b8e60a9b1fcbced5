using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Obletia.App.Views;

/// <summary>A tab or button header: icon, label and a <see cref="Badge"/>. Without a foreground the
/// icon and label follow the tab or button they sit in.</summary>
public sealed class BadgedHeader : StackPanel
{
    public TextBlock Label { get; }

    public Badge Badge { get; }

    public BadgedHeader(string icon, string label, string badgeBrush, IBrush? foreground = null)
    {
        Orientation = Orientation.Horizontal;
        Spacing = 6;
        Label = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        if (foreground != null) Label.Foreground = foreground;
        Badge = new Badge(badgeBrush) { VerticalAlignment = VerticalAlignment.Center };
        Children.Add(Ui.Icon(icon, 14, foreground));
        Children.Add(Label);
        Children.Add(Badge);
    }
}
