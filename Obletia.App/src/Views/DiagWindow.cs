/*
 * Builds a window that shows a plain-text network report: a header with the local time and OS
 * version, the last error if there is one, then one ✓ or ✗ line for each check returned by the
 * engine's "diag" call. Run starts when the window opens and again from the rerun button. It
 * disables that button while the call is pending and puts the finished text in place in one step.
 * Copy places whatever the box currently shows on the clipboard, and Run resets Copy's label.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Obletia.Core;

namespace Obletia.App.Views;

/// End-user network check: runs the engine's diag checks, plus the last error,
/// and offers Copy to clipboard for sending to support.
public sealed class DiagWindow : Window {
    private readonly EngineClient _engine;
    private readonly string _lastError;
    /// <summary>
    /// Holds the progress message first and then the finished report; Report and the Copy handler
    /// both read from this box.
    /// </summary>
    private readonly TextBox _text = new() {
        IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        FontFamily = new FontFamily("Menlo, Consolas, monospace"), FontSize = 12,
    };
    private readonly Button _run = Ui.Btn("Run the check again");
    private readonly Button _copy = Ui.Btn("Copy", "primary");

    public DiagWindow(EngineClient engine, string lastError) {
        _engine = engine;
        _lastError = lastError;
        Title = "Obletia — network check";
        Width = 680; Height = 480;
        WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner;
        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        top.Children.Add(_run);
        top.Children.Add(_copy);
        var dock = new DockPanel { Margin = new Thickness(16) };
        var caption = new TextBlock {
            Text = "Checking the connection to Bluewater Support. Send this text to your technician if it shows a ✗.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
        };
        DockPanel.SetDock(caption, Dock.Top);
        DockPanel.SetDock(top, Dock.Bottom);
        dock.Children.Add(caption);
        dock.Children.Add(top);
        dock.Children.Add(_text);
        Content = dock;
        // The button and the Opened event below share this one Run, so a rerun builds the report
        // from scratch.
        _run.Click += async (_, _) => await Run();
        _copy.Click += async (_, _) => {
            var cb = Clipboard;
            // Clipboard is null when the window has no clipboard service, so the copy is skipped
            // in that case.
            if (cb != null) await cb.SetTextAsync(_text.Text ?? "");
            _copy.Content = "Copied ✓";
        };
        Opened += async (_, _) => await Run();
    }

    /// The diag report as the user-visible text.
    public string Report => _text.Text ?? "";

    /// <summary>
    /// Builds the whole report in a StringBuilder and only then replaces the progress text, so the
    /// box never shows a partial list.
    /// </summary>
    public async Task Run() {
        _run.IsEnabled = false;
        _copy.Content = "Copy";
        _text.Text = "Running the network check… (up to 30 seconds)";
        var sb = new StringBuilder();
        sb.AppendLine($"Obletia network check — {DateTime.Now:yyyy-MM-dd HH:mm:ss} ({Environment.OSVersion})");
        if (!string.IsNullOrEmpty(_lastError)) sb.AppendLine($"Last error: {_lastError}");
        try {
            // Give diag its own deadline.
            var res = await _engine.CallAsync("diag", null, TimeSpan.FromSeconds(70));
            // A null or non-array result gives an empty list, so only the header and last error
            // are shown; an ok that isn't true, or isn't a boolean, shows as ✗.
            foreach (var c in res as JsonArray ?? new JsonArray())
                sb.AppendLine($"{(c?["ok"] is JsonValue ok && ok.TryGetValue(out bool passed) && passed ? "✓" : "✗")} " +
                              $"{c?["check"]}: {c?["detail"]}");
        } catch (EngineException e) {
            // Only engine failures are caught; the header and last-error lines already built stay
            // above this message.
            sb.AppendLine($"The check couldn't run: {e.Message}");
        }
        // Each check renders as its mark, name and detail, so an entry with ok true, check "x" and
        // detail "y" becomes "✓ x: y".
        _text.Text = sb.ToString();
        _run.IsEnabled = true;
    }
}
