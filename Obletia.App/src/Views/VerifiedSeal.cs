using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Shapes;

namespace Obletia.App.Views;

/// <summary>
/// The notary seal: a round-scalloped rosette with a crisp check. Vector, so it stays sharp at any size and costs
/// no asset files.
/// </summary>
public sealed class VerifiedSeal : Viewbox
{
    public const string Tip = "Verified by Harbor Support Services: this technician's identity and company have been checked.";

    /// <summary>The seal's brand blue, taken from the theme so it moves with it. Read at the call site rather than
    /// cached.</summary>
    public static IBrush BlueBrush => Find("VerifiedBlue", "#1A6BC9");
    public static IBrush BlueOnDarkBrush => Find("VerifiedBlueOnDark", "#5AA9F5");

    private static IBrush Find(string key, string fallback)
    {
        var app = Avalonia.Application.Current;
        // A missing brush must fall back to the fixed colour, never fail a caller that is drawing.
        if (app != null && app.TryFindResource(key, app.ActualThemeVariant, out var r) && r is IBrush b) return b;
        // A new brush is parsed on every call. Color.Parse throws on bad text, so the fallbacks
        // must stay valid colour literals.
        return new SolidColorBrush(Color.Parse(fallback));
    }

    public VerifiedSeal(double size = 16, bool onDark = false)
    {
        Width = size; Height = size; Stretch = Stretch.Uniform;
        // The seal is drawn in a 24×24 space, and the Viewbox scales it uniformly. At size 16
        // every coordinate is scaled by 2/3.
        var canvas = new Canvas { Width = 24, Height = 24 };
        // on a dark chip the brand blue loses against the backdrop, so it wears the lighter tone there
        canvas.Children.Add(new Avalonia.Controls.Shapes.Path { Data = Rosette(), Fill = onDark ? BlueOnDarkBrush : BlueBrush });
        canvas.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M7.2 12.4 L10.4 15.6 L16.9 9.1"),
            Stroke = Brushes.White, StrokeThickness = 2.4, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
        });
        Child = canvas;
        ToolTip.SetTip(this, Tip);
        AutomationProperties.SetName(this, "Verified");
    }

    // 24 alternating-radius points, eased into quadratic curves at each midpoint: the notary-seal scallop.
    // The last point lands on the first, so there is no seam at the start.
    private static Geometry Rosette()
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            for (var i = 0; i <= 24; i++)
            {
                // The angle steps 15° at a time, starting at the top (−90°). i = 24 lands on the
                // same point as i = 0.
                var a = System.Math.PI * i / 12 - System.Math.PI / 2;
                // Even points sit on the outer radius and odd points on the inner one. That gives
                // 12 outer tips.
                var r = i % 2 == 0 ? 11.6 : 9.6;
                var p = new Avalonia.Point(12 + r * System.Math.Cos(a), 12 + r * System.Math.Sin(a));
                if (i == 0) c.BeginFigure(p, true);
                else
                {
                    // The control point sits halfway in angle between the previous point and this
                    // one. Its radius is 10.2 when the curve ends on an outer tip and 12.2 when it
                    // ends on an inner one.
                    var am = System.Math.PI * (i - 0.5) / 12 - System.Math.PI / 2;
                    var rm = i % 2 == 0 ? 10.2 : 12.2;
                    c.QuadraticBezierTo(new Avalonia.Point(12 + rm * System.Math.Cos(am), 12 + rm * System.Math.Sin(am)), p);
                }
            }
            c.EndFigure(true);
        }
        return g;
    }

    /// <summary>The seal with its words beside it.</summary>
    public static StackPanel Line(string text, double size = 15, double fontSize = 12.5, bool onDark = false)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        row.Children.Add(new VerifiedSeal(size, onDark) { VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock
        {
            Text = text, FontSize = fontSize, FontWeight = FontWeight.SemiBold,
            Foreground = onDark ? BlueOnDarkBrush : BlueBrush, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
        });
        // The tooltip is set on the whole row as well, so hovering the words shows it, not only
        // the seal.
        ToolTip.SetTip(row, Tip);
        return row;
    }
}
