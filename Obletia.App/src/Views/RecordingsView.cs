/*
 * Builds the Recordings screen on top of the engine connection. Refresh asks the engine for the
 * recording policy and the file list, and fills the text lines and the list from them. Choosing an
 * openable row, or a file picked from disk, goes to the RecordingPlayer, and its error text goes
 * to the status line. The key buttons call rec.import_key, rec.forget_key or rec.keygen; import
 * and remove then run Refresh again so the key line is updated. The static SessionBadge builds a
 * per-session Record button that listens to engine notifications, and Notice builds a warning
 * banner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Obletia.Core;

namespace Obletia.App.Views;

// The management console's Recordings screen: play THIS company's recordings, see
// the policy, and handle the company key.

public sealed class RecPolicy
{
    public bool Available { get; set; }
    public bool Mandatory { get; set; }
    public string? Company { get; set; }
    public string? KeyId { get; set; }
    public string? Reason { get; set; }
    public bool CanPlay { get; set; }
    public string? PlayKeyId { get; set; }
    public string Dir { get; set; } = "";
}
public sealed class RecFile
{
    public string File { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public long Created { get; set; }
    public bool Active { get; set; }
    public bool CanOpen { get; set; }
    public string KeyId { get; set; } = "";
    /// <summary>
    /// The list shows each row through this text. Created is read as Unix milliseconds in local
    /// time, and Size is divided by 1024 twice; for example, 5242880 bytes shows as "5.0 MB".
    /// Active takes priority over CanOpen, so a file being recorded never shows " · another key".
    /// </summary>
    public override string ToString()
        => $"{System.DateTimeOffset.FromUnixTimeMilliseconds(Created).ToLocalTime():d MMM yyyy HH:mm} · {Size / 1024.0 / 1024.0:0.0} MB"
           + (Active ? " · recording now" : CanOpen ? "" : " · another key");
}
public sealed class RecMeta { public string? Company { get; set; } public string? Tech { get; set; } public string? TechEmail { get; set; } public string? Label { get; set; } public long Started { get; set; } }
public sealed class RecSessionInfo { public string? Host { get; set; } public string? Os { get; set; } public string? Path { get; set; } public string Codec { get; set; } = "h264"; }
public sealed class RecChunkInfo { public long T0 { get; set; } public long T1 { get; set; } public bool Key { get; set; } }
public sealed class RecEvent { public long T { get; set; } public string Kind { get; set; } = ""; public JsonObject? Data { get; set; } }
public sealed class RecIndex
{
    public RecSessionInfo Session { get; set; } = new();
    public List<RecChunkInfo> Chunks { get; set; } = new();
    public long Duration { get; set; }
    public List<RecEvent> Events { get; set; } = new();
    public int Frames { get; set; }
}
public sealed class RecOpened
{
    public string Handle { get; set; } = "";
    public RecMeta Meta { get; set; } = new();
    public RecIndex Index { get; set; } = new();
    public bool Recovered { get; set; }
}
public sealed class RecRecord
{
    public string Type { get; set; } = "";
    public bool Key { get; set; }
    public int Mon { get; set; }
    public long T { get; set; }
    /// <summary>
    /// Starts as an empty array, so Data is not null unless a caller sets it to null.
    /// </summary>
    public byte[] Data { get; set; } = System.Array.Empty<byte>();
}
public sealed class RecChunk { public int Chunk { get; set; } public List<RecRecord> Records { get; set; } = new(); }

public sealed class RecordingsView : DockPanel
{
    private readonly EngineClient _engine;
    private readonly TextBlock _policy, _keyLine, _status;
    private readonly ListBox _list;
    private readonly TextBox _pubBox;

    public RecordingPlayer Player { get; }
    public RecPolicy Policy { get; private set; } = new();
    public IReadOnlyList<RecFile> Files { get; private set; } = Array.Empty<RecFile>();
    /// <summary>The screen's current status line (the same one the buttons report into).</summary>
    public string Status => _status.Text ?? "";

    /// <summary>
    /// The policy and key lines and the buttons on top, this company's recordings on the left and
    /// the player in the rest. A row opens when it is selected, if this computer's key can open it.
    /// </summary>
    public RecordingsView(EngineClient engine)
    {
        _engine = engine;
        Margin = Ui.PageMargin;
        _policy = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "Checking…" };
        _keyLine = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
        _status = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
        _pubBox = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        _list = new ListBox { Width = 320, Margin = new Avalonia.Thickness(0, 0, 16, 0) };
        // Only rows whose CanOpen is true are opened; choosing another row leaves the player as it
        // is. The task is not awaited, and Open reports its outcome in the status line.
        _list.SelectionChanged += (_, _) => { if (_list.SelectedItem is RecFile { CanOpen: true } f) _ = Open(f.File); };
        // Player.View is added as the last child without a dock, so the DockPanel gives it the
        // space left after the top panel and the list.
        Player = new RecordingPlayer(engine);

        var buttons = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
        buttons.Children.Add(Ui.Btn("Open a recording…", "primary", () => _ = PickFile()));
        buttons.Children.Add(Ui.Btn("Import the company key…", "", () => _ = PickKey()));
        buttons.Children.Add(Ui.Btn("Create a company key…", "", () => _ = CreateKey()));
        buttons.Children.Add(Ui.Btn("Remove the key", "", () => _ = ForgetKey()));
        var top = new StackPanel { Spacing = 8, Margin = new Avalonia.Thickness(0, 0, 0, 16) };
        top.Children.Add(Ui.PageTitle("Recordings"));
        top.Children.Add(_policy);
        top.Children.Add(_keyLine);
        top.Children.Add(buttons);
        top.Children.Add(_pubBox);
        top.Children.Add(_status);
        SetDock(top, Dock.Top);
        Children.Add(top);
        SetDock(_list, Dock.Left);
        Children.Add(_list);
        Children.Add(Player.View);
    }

    /// <summary>
    /// Both engine calls share one try. If either throws, the message goes to the status line and
    /// the method returns before any text is redrawn. This means a policy fetched before a failing
    /// list call is stored in Policy but not yet shown. A null reply is replaced by an empty policy
    /// or an empty list.
    /// </summary>
    public async Task Refresh()
    {
        try
        {
            var p = await _engine.CallAsync<RecPolicy>("rec.policy");
            Policy = p ?? new RecPolicy();
            var files = await _engine.CallAsync<List<RecFile>>("rec.list");
            Files = files ?? new List<RecFile>();
        }
        catch (EngineException ex) { _status.Text = ex.Message; return; }
        // Mandatory is checked before Available. Reason is used only when recording is neither
        // mandatory nor available, and the fixed text is used when Reason is null too.
        _policy.Text = Policy.Mandatory
            ? $"● {Policy.Company} records every session (mandatory)."
            : Policy.Available
                ? $"Session recording is available for {Policy.Company}: use ● Record in a session."
                : Policy.Reason ?? "Session recording is off.";
        // Mandatory recording is drawn in the "Bad" brush; everything else uses "Ink".
        _policy.Foreground = Ui.Brush(Policy.Mandatory ? "Bad" : "Ink");
        _keyLine.Text = Policy.CanPlay
            ? "The company recording key " + Policy.PlayKeyId + " is imported here: recordings made for it can be played."
            : "Recordings are encrypted for your company. To play them here, import the company recording key (your administrator keeps it).";
        // A new Files list is assigned on every refresh, which replaces the list's items and its
        // selection.
        _list.ItemsSource = Files;
    }

    /// <summary>
    /// Used by the key picker and open to other callers. It returns true once the engine accepts
    /// the key, even if the Refresh that follows shows an error, because Refresh handles its own
    /// errors. On failure the engine's message is shown and it returns false.
    /// </summary>
    public async Task<bool> ImportKey(string text)
    {
        try
        {
            var j = await _engine.CallAsync("rec.import_key", new { text });
            _status.Text = $"Imported the company recording key {j?["keyId"]}.";
            await Refresh();
            return true;
        }
        catch (EngineException ex) { _status.Text = ex.Message; return false; }
    }

    /// <summary>
    /// Returns without a message when the view has no top level or the picker is cancelled.
    /// </summary>
    private async Task PickKey()
    {
        var sp = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (sp is null) return;
        var files = await sp.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Company recording key", AllowMultiple = false });
        if (files.Count == 0) return;
        // The whole chosen file is read as text and passed to the engine as it is.
        await using var s = await files[0].OpenReadAsync();
        using var r = new StreamReader(s);
        await ImportKey(await r.ReadToEndAsync());
    }

    private async Task ForgetKey()
    {
        try { await _engine.CallAsync("rec.forget_key"); _status.Text = "The company recording key was removed from this computer."; }
        catch (EngineException ex) { _status.Text = ex.Message; }
        // Refresh runs whether the removal succeeded or failed.
        await Refresh();
    }

    private async Task CreateKey()
    {
        var sp = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (sp is null) return;
        JsonNode? k;
        // The key is generated before the save dialog opens. If the dialog is cancelled, nothing
        // is written and the public key is not shown.
        try { k = await _engine.CallAsync("rec.keygen"); }
        catch (EngineException ex) { _status.Text = ex.Message; return; }
        var file = await sp.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the company recording key",
            SuggestedFileName = "company-recording.key",
        });
        if (file is null) return;
        await using (var s = await file.OpenWriteAsync())
        await using (var w = new StreamWriter(s))
            await w.WriteAsync($"# Obletia company recording key ({k?["keyId"]}). Keep it safe: it opens every recording.\n# public {k?["public"]}\n{k?["private"]}\n");
        var local = file.TryGetLocalPath();
        // Outside Windows, a file with a local path is limited to owner read and write; any error
        // doing so is ignored.
        if (local is not null && !OperatingSystem.IsWindows())
            try { File.SetUnixFileMode(local, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch { }
        // Shows the public key in the read-only box so it can be copied.
        _pubBox.Text = k?["public"]?.ToString();
        _pubBox.IsVisible = true;
        _status.Text = "Saved. Send the public key above to Example Support Co (console → Add-ons) so technicians' recordings are sealed to it.";
    }

    private async Task PickFile()
    {
        var sp = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (sp is null) return;
        var files = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open a recording",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Obletia recording") { Patterns = new[] { "*.r365" } } },
        });
        // Only a picked file with a local path is opened; otherwise nothing happens and no message
        // appears.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
            await Open(path);
    }

    /// <summary>
    /// The player returns null on success or an error text. The status is cleared on success and
    /// shows the error otherwise.
    /// </summary>
    public async Task<bool> Open(string file)
    {
        var e = await Player.OpenAsync(file);
        _status.Text = e ?? "";
        return e is null;
    }

    // The Record badge inside a session window: reflects the SESSION's state and
    // starts/stops through the engine. Its engine handler is handed back, for the
    // session's close to take off.
    public static Control SessionBadge(EngineClient engine, ViewSession info, out Action<string, JsonNode?> handler, bool floating = false)
    {
        var btn = new Button { Classes = { floating ? "float" : "tb" }, VerticalAlignment = VerticalAlignment.Center };
        // The state starts from the session's current flag. mandatory stays false until the policy
        // reply arrives.
        bool on = info.Recording, mandatory = false;
        void Draw()
        {
            var t = new TextBlock { Text = on ? (mandatory ? "● Recording" : "● Recording — Stop") : "● Record", VerticalAlignment = VerticalAlignment.Center };
            if (on) t.Foreground = Ui.Brush(floating ? "StatBad" : "Bad");
            else if (!floating) t.Foreground = Ui.Brush("Ink");
            btn.Content = t;
            ToolTip.SetTip(btn, on ? (mandatory ? "Your company records every session." : "Stop recording this session")
                : "Record this session (encrypted for your company; the customer is told)");
            // Recording that is both on and mandatory cannot be stopped, so the button is
            // disabled.
            btn.IsEnabled = !(on && mandatory);
        }
        btn.Click += async (_, _) =>
        {
            // The command is chosen from the current on value, but the click never changes on
            // itself. The badge only updates when the engine's view.recording notification
            // arrives. A failure is shown in the tooltip until the next Draw replaces it.
            try { await engine.CallAsync(on ? "rec.stop" : "rec.start", new { session = info.Id }); }
            catch (EngineException ex) { ToolTip.SetTip(btn, ex.Message); }
        };
        engine.Event += handler = (notif, d) =>
        {
            // Every open session's badge sees every engine notification, so only events for this
            // session's id are handled.
            if (notif != "view.recording" || d?["session"]?.ToString() != info.Id) return;
            // A missing "on" or "mandatory" field counts as false.
            bool o = d["on"]?.GetValue<bool>() ?? false, m = d["mandatory"]?.GetValue<bool>() ?? false;
            // The handler may run off the UI thread, so the state change and the redraw are posted
            // to the UI thread together.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => { on = o; mandatory = m; Draw(); });
        };
        // The policy is fetched in the background so the badge can be returned at once. Only
        // EngineException is caught; after such a failure the button keeps the visibility set
        // below.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                var p = await engine.CallAsync<RecPolicy>("rec.policy");
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    mandatory = p?.Mandatory ?? false;
                    // The button is shown when recording is available, or when this session is
                    // already recording even if it is not available.
                    btn.IsVisible = p?.Available == true || on;
                    Draw();
                });
            }
            catch (EngineException) { }
        });
        // Until the policy reply arrives, the button is visible only if the session is already
        // recording.
        btn.IsVisible = on;
        Draw();
        return btn;
    }

    /// <summary>A small red banner a technician/admin sees when a session is being recorded.</summary>
    public static Control Notice(string text) => new Border
    {
        Background = Ui.Brush("WarnBg"), BorderBrush = Ui.Brush("Bad"), BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(10),
        Padding = new Avalonia.Thickness(10, 8), Child = Ui.Text("● " + text, 13, Avalonia.Media.FontWeight.SemiBold, Ui.Brush("BadDark")),
    };
}
