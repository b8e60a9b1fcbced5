/*
 * Creates one RemoteScreen per monitor in the view session and lays them out as tiles from
 * MonitorLayout, with a gap of 8. Each screen starts blank at its monitor's size. Start sends the
 * host the list of monitor ids once. Stop halts every screen, then sends an empty selection if
 * Start had run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>One RemoteScreen per monitor, each arranged in its own tile on a shared panel.
/// Start tells the host which monitors to send; Stop tells it none.</summary>
public sealed class MonitorsView : Panel
{
    private readonly EngineClient _engine;
    private readonly string _session;
    private readonly List<RemoteScreen> _screens = new();
    private readonly List<Monitor> _monitors;
    /// <summary>
    /// Guards Start against repeats and lets Stop skip the host call when nothing was selected.
    /// </summary>
    private bool _started;

    public MonitorsView(EngineClient engine, ViewSession info)
    {
        _engine = engine;
        _session = info.Id;
        // Copied once; index i of _monitors, _screens and the tiles all refer to the same monitor.
        _monitors = info.Monitors.ToList();
        foreach (var m in _monitors)
        {
            var screen = new RemoteScreen(engine, info.Id, info.Codec, m.Id, only: true)
            {
                ControlAllowed = info.Granted.Control,
                RemoteIsWindows = info.Os?.Contains("windows", StringComparison.OrdinalIgnoreCase) ?? false,
            };
            // Sized placeholder until frames arrive.
            screen.ShowBlank(m.W, m.H);
            _screens.Add(screen);
            Children.Add(screen);
        }
    }

    public IReadOnlyList<RemoteScreen> Screens => _screens;

    /// <summary>The tiles MonitorLayout computes for the current size.</summary>
    public List<MonitorTile> Tiles => MonitorLayout.Tiles(_monitors, Bounds.Width, Bounds.Height, 8);

    public bool ControlAllowed
    {
        // Write-only; the value is pushed to every screen.
        set { foreach (var s in _screens) s.ControlAllowed = value; }
    }

    public async Task Start()
    {
        if (_started) return;
        // Set before the await so a second Start during the call returns early.
        _started = true;
        await FeatureCommands.SelectMonitorsAsync(_engine, _session, _monitors.Select(m => m.Id));
    }

    public async Task Stop()
    {
        // Screens are stopped even when Start never ran.
        foreach (var s in _screens) s.Stop();
        if (!_started) return;
        _started = false;
        // An EngineException is swallowed so teardown still completes when the engine call fails.
        try { await FeatureCommands.SelectMonitorsAsync(_engine, _session, Array.Empty<int>()); }
        catch (EngineException) { }
    }

    protected override Size MeasureOverride(Size available)
    {
        foreach (var s in _screens) s.Measure(available);
        // An unbounded dimension falls back to 800 by 450; otherwise the panel takes all the space
        // offered.
        return new Size(double.IsInfinity(available.Width) ? 800 : available.Width,
                        double.IsInfinity(available.Height) ? 450 : available.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var tiles = MonitorLayout.Tiles(_monitors, final.Width, final.Height, 8);
        // Bounded by both counts in case fewer tiles than screens come back.
        for (int i = 0; i < _screens.Count && i < tiles.Count; i++)
            _screens[i].Arrange(new Rect(tiles[i].X, tiles[i].Y, tiles[i].W, tiles[i].H));
        return final;
    }
}
