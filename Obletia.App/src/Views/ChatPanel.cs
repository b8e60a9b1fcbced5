using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>
/// The chat on both sides of a session: the conversation, newest at the bottom, and a box to
/// write in. Enter sends, Shift+Enter starts a new line. Files come in through the attach button,
/// a paste or a drop, and go to <see cref="SendFiles"/>; the owner shows them as cards.
/// </summary>
public sealed class ChatPanel : DockPanel
{
    private readonly StackPanel _list = new() { Spacing = 6, Margin = new Thickness(10) };
    private readonly ScrollViewer _scroll;
    private readonly TextBox _box;

    /// <summary>Delivers one message. Own messages are shown here at once, since the engine doesn't
    /// echo them back.</summary>
    public Func<string, Task>? Send { get; set; }

    public Func<IReadOnlyList<string>, Task>? SendFiles { get; set; }

    /// <summary>Builds the card for a file notice from the other side (the sender, the notice); a
    /// null card shows the notice as text.</summary>
    public Func<string?, FileNotice.Info, Control?>? FileNotice { get; set; }

    /// <summary>Raised after a message from the other side was added.</summary>
    public event Action? Arrived;

    public (string? From, string Text) LastReceived { get; private set; } = (null, "");

    public ChatPanel(string watermark)
    {
        _box = new TextBox
        {
            Watermark = watermark, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MaxHeight = 120, VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(_box, watermark);
        // Tunnel, so Enter is taken before the box turns it into a new line.
        _box.AddHandler(KeyDownEvent, OnBoxKeyDown, RoutingStrategies.Tunnel);

        var attach = new Button { Classes = { "flat" }, Content = Ui.Icon("IconFile", 16), Padding = new Thickness(6), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(attach, "Send a file");
        ToolTip.SetTip(attach, "Send a file");
        attach.Click += (_, _) => _ = Attach();
        var send = Ui.Btn("Send", "primary", () => _ = SendText());
        send.VerticalAlignment = VerticalAlignment.Center;

        var input = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(attach, Dock.Left);
        DockPanel.SetDock(send, Dock.Right);
        input.Children.Add(attach);
        input.Children.Add(send);
        _box.Margin = new Thickness(4, 0, 6, 0);
        input.Children.Add(_box);
        var inputRow = new Border { BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 1, 0, 0), Child = input };
        DockPanel.SetDock(inputRow, Dock.Bottom);
        Children.Add(inputRow);

        _scroll = new ScrollViewer { Content = _list, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Children.Add(_scroll);

        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            e.DragEffects = HasFiles(e) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        });
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (DroppedPaths(e) is not { Count: > 0 } files) return;
            e.Handled = true;
            _ = Files(files);
        });
    }

    /// <summary>A message from the other side, or the card its file notice stands for.</summary>
    public void Received(string? from, string text)
    {
        LastReceived = (from, text);
        // The property of the same name hides the type here.
        var card = Views.FileNotice.Parse(text) is { } n ? FileNotice?.Invoke(from, n) : null;
        Append(card ?? Bubble(from, text, mine: false));
        Arrived?.Invoke();
    }

    /// <summary>A line from Obletia itself, not from either person.</summary>
    public void Note(string text) =>
        Append(new TextBlock { Text = text, Classes = { "muted" }, FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(8, 2) });

    /// <summary>A file card in the conversation; the caller keeps it up to date.</summary>
    public ChatFileItem AddFile(string name, long size, bool mine)
    {
        var item = new ChatFileItem(name, HistoryView.Size(size), mine);
        Append(item);
        return item;
    }

    public static bool HasFiles(DragEventArgs e) => e.DataTransfer.Contains(DataFormat.File);

    /// <summary>Local paths of the dropped items; null when the drop holds no files.</summary>
    public static IReadOnlyList<string>? DroppedPaths(DragEventArgs e) =>
        e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();

    private async Task SendText()
    {
        var text = _box.Text?.Trim();
        if (string.IsNullOrEmpty(text)) return;
        _box.Text = "";
        Append(Bubble(null, text, mine: true));
        try { if (Send != null) await Send(text); }
        catch (EngineException e) { Note("Not sent: " + e.Message); }
    }

    private async Task Files(IReadOnlyList<string> paths)
    {
        if (SendFiles != null) await SendFiles(paths);
    }

    private async Task Attach()
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = true, Title = "Send files" });
        var paths = picked.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count > 0) await Files(paths);
    }

    private async void OnBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            await SendText();
            return;
        }
        // Ctrl+V, or Cmd+V on a Mac: files and pictures on the clipboard are sent as files, text
        // pastes as usual.
        var paste = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        if (e.Key != Key.V || e.KeyModifiers != paste || TopLevel.GetTopLevel(this)?.Clipboard is not { } cb) return;
        // The key is taken now: the clipboard can only be read after this handler returns.
        e.Handled = true;
        var files = await ChatClipboard.FilesAsync(cb);
        if (files.Count > 0) await Files(files);
        else _box.Paste();
    }

    private Control Bubble(string? from, string text, bool mine)
    {
        var body = new StackPanel { Spacing = 2 };
        if (!mine && !string.IsNullOrEmpty(from))
            body.Children.Add(new TextBlock { Text = from, FontSize = 11.5, FontWeight = FontWeight.SemiBold, Foreground = Ui.Brush("Ink"), Opacity = 0.75 });
        body.Children.Add(new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Brush(mine ? "OnDark" : "Ink") });
        return new Border
        {
            Child = body,
            Background = Ui.Brush(mine ? "BubbleMine" : "BubbleTheirs"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 6),
            MaxWidth = 260,
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        };
    }

    private void Append(Control c)
    {
        _list.Children.Add(c);
        // After layout, so the new height is known.
        Dispatcher.UIThread.Post(() => _scroll.ScrollToEnd(), DispatcherPriority.Background);
    }
}
