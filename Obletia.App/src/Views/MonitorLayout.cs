namespace Obletia.App.Views;

/// <summary>Where one monitor's picture goes in the panel, in panel coordinates.</summary>
public sealed record MonitorTile(int Id, double X, double Y, double W, double H);

/// <summary>
/// The host's monitors side by side: one row at one common scale, as large as fits, centred.
/// A monitor carries no position, so the row is in monitor order.
/// </summary>
public static class MonitorLayout
{
    /// <summary>One tile per monitor, in the order given. A monitor with no size counts as
    /// 1920×1080 (16:9).</summary>
    public static List<MonitorTile> Tiles(IReadOnlyList<Monitor> monitors, double width, double height, double gap)
    {
        var tiles = new List<MonitorTile>();
        int n = monitors.Count;
        if (n == 0) return tiles;
        var sizes = monitors.Select(m => m.W > 0 && m.H > 0 ? (W: (double)m.W, H: (double)m.H) : (W: 1920.0, H: 1080.0)).ToList();
        double sumW = sizes.Sum(s => s.W), maxH = sizes.Max(s => s.H);
        double scale = Math.Max(0, Math.Min((width - gap * (n - 1)) / sumW, height / maxH));
        double x = (width - (scale * sumW + gap * (n - 1))) / 2;
        for (int i = 0; i < n; i++)
        {
            double w = scale * sizes[i].W, h = scale * sizes[i].H;
            tiles.Add(new MonitorTile(monitors[i].Id, x, (height - h) / 2, w, h));
            x += w + gap;
        }
        return tiles;
    }
}
