using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>
/// What a user just watched their technician fix should be able to show itself: the frame rate, the link, the
/// loss, the codec, and why the host slowed down. Sampling runs only while the panel is on screen.
/// </summary>
public sealed class VideoStatsPanel : StackPanel
{
    private readonly VideoStatsSource _source;
    private readonly RemoteScreen _screen;

    // Monospaced so the labelled columns line up.
    private readonly TextBlock _text = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontFamily = new FontFamily("Menlo, Consolas, monospace"),
        FontSize = 11.5,
    };

    public VideoStatsPanel(EngineClient engine, string session, RemoteScreen screen)
    {
        _screen = screen;
        _source = new VideoStatsSource(engine, session, screen);
        // Each sample replaces the whole text; no history is kept.
        _source.Sampled += s => _text.Text = Format(s);

        Spacing = 4;
        Margin = new Avalonia.Thickness(0, 8, 0, 0);
        Children.Add(new TextBlock { Text = "Video", Classes = { "h2" } });
        Children.Add(_text);
        _text.Text = "Waiting for video…";
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Sampling restarts on every attach and stops on every detach, so it costs nothing while
        // the panel is hidden.
        _source.Start();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        _source.Stop();
    }

    /// <summary>
    /// Host kbit/s are shown as Mbit/s, so a target of 2500 reads "2.5 Mbit/s". A MaxWidth of 0 or
    /// less means no width cap is shown.
    /// </summary>
    private string Format(StatsSample sample)
    {
        var s = sample.Stats;
        // With no host figures h is null, and every host part below is left out rather than shown
        // as zeros.
        var h = s.Host;

        // Both the arrival rate and the decoded rate: frames the link lost never reached the decoder, so the gap
        // between the two is what a user calls a bad connection.
        var lines = new List<string>
        {
            $"Frames      {s.FpsIn:0} fps in · {sample.FpsDecoded:0} fps decoded",
            $"Bitrate     {s.KbpsIn / 1000:0.0} Mbit/s" + (h == null ? "" : $" (target {h.Kbps / 1000.0:0.0} Mbit/s, {h.Fps} fps cap{(h.MaxWidth > 0 ? $", width ≤ {h.MaxWidth}" : "")})"),

            // Latency only with the capable side: an older computer sends no time base, and computing one from its
            // zeros would report an absurd figure for a reason the user could not act on.
            $"RTT         {s.RttMs:0} ms" + (s.LatencyMs > 0 ? $" · latency {s.LatencyMs:0} ms (p95 {s.LatencyP95Ms:0})" : "") + $" · decode {sample.DecodeMs:0.0} ms",
            $"Dropped     {sample.Drops} frames" + (h == null ? "" : $" (host {h.Dropped}, cancelled {h.Cancelled})") + $" · gaps {s.Gaps}",
            $"Keyframes   {s.Keyframes} received · {s.KeyRequests} asked" + (s.Recoveries > 0 ? $" · longest recovery {s.RecoverMaxMs:0} ms" : ""),
            $"Codec       {s.Codec.ToUpperInvariant()}" + (string.IsNullOrEmpty(h?.Encoder) ? "" : " · " + h!.Encoder),

            // The path and the protocol number; an older computer sends its video as datagrams.
            $"Path        {s.Path} · protocol v{s.Protocol}" + (s.Protocol < 2 ? " (older computer: datagram video)" : ""),
        };
        if (!string.IsNullOrEmpty(h?.Reason))
            lines.Add("Rate        " + h!.Reason);   // why the host cut the rate, in the host's own words
        // Either flag, from the stats or from the screen itself, is enough to show the wait line.
        if (s.WaitingKey || _screen.WaitingKey)
            lines.Add("Waiting for a keyframe…");

        // Each fixed 12-character label is followed by its values, and the monospaced font keeps
        // those columns aligned.
        return string.Join("\n", lines);
    }
}
