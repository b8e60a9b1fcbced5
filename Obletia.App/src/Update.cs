using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Obletia.App.Views;
using Obletia.Core;

namespace Obletia.App;

/// <summary>What the engine last said about updates.</summary>
public sealed class UpdateInfo
{
    public bool Configured { get; set; }
    public bool Available { get; set; }
    public string? Version { get; set; }
    public string? Notes { get; set; }
    public long Size { get; set; }
    public string? Kind { get; set; }
    public long Checked { get; set; }
    public string? Error { get; set; }
    /// <summary>Where a manual download landed.</summary>
    public string? Downloaded { get; set; }
    /// <summary>The installed version.</summary>
    public string Current { get; set; } = "";
}

/// <summary>Checks for updates and installs them. The engine checks and
/// downloads and answers with the verdict. The one thing done here: the
/// SHA-256 of the installer is re-checked at install time, by locking the
/// downloaded file against writers and verifying it right before it runs, so
/// the digest that was verified is the file that is executed.</summary>
public sealed class UpdateService
{
    /// <summary>Background check cadence.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromDays(1);

    public UpdateInfo? Last { get; private set; }
    public string? UpdateLine { get; private set; }
    public event Action<UpdateInfo>? Changed;

    private readonly EngineClient _engine;
    private DispatcherTimer? _timer;

    public UpdateService(EngineClient engine) { _engine = engine; }

    /// <summary>The one running instance: one cadence, one check no matter
    /// how many views are open.</summary>
    public static UpdateService? Shared { get; private set; }

    public static UpdateService Start(EngineClient engine)
    {
        // Stopping the old timer first keeps one background cadence when Start is called again,
        // e.g. for a new engine.
        Shared?._timer?.Stop();
        Shared = new UpdateService(engine);
        Shared.Schedule();
        return Shared;
    }

    private void Schedule()
    {
        // Update checks can be turned off from the environment.
        if (Environment.GetEnvironmentVariable("DORBENOR_NO_UPDATE_CHECK") == "1") return;
        // The first check runs at once; the timer only covers the checks after that, one day
        // apart.
        _ = CheckAsync();
        _timer = new DispatcherTimer { Interval = Interval };
        _timer.Tick += (_, _) => _ = CheckAsync();
        _timer.Start();
    }

    public async Task<UpdateInfo> CheckAsync(string? url = null)
    {
        UpdateInfo info;
        try
        {
            info = (await _engine.CallAsync<UpdateInfo>("update.check",
                url is null ? null : new { url }, TimeSpan.FromSeconds(90))) ?? new UpdateInfo();
        }
        catch (EngineException e)
        {
            // Matching this exact engine message is the only way an unconfigured build is told
            // apart from a failed check.
            info = new UpdateInfo { Error = e.Message, Configured = e.Message != "updates aren't set up in this build" };
            // The engine answered: take its status for what is configured and installed.
            try
            {
                // A failed check can still come with a known installed version, so the status call
                // fills Current for the card.
                if (await _engine.CallAsync<UpdateInfo>("update.status") is { } st)
                {
                    info.Configured = st.Configured;
                    info.Current = st.Current;
                }
            }
            catch (EngineException) { /* keep what the check said */ }
        }
        Last = info;
        // Posted to the UI thread because handlers repaint controls and checks may finish
        // elsewhere.
        Dispatcher.UIThread.Post(() => Changed?.Invoke(info));
        return info;
    }

    /// <summary>Download by hand.</summary>
    public async Task<string?> DownloadAsync() => (await DownloadVerifiedAsync()).file;

    /// <summary>The installer and its verdict together, so they can't drift.</summary>
    private async Task<(string file, string sha256)> DownloadVerifiedAsync()
    {
        // The engine hands back the file and the digest it expects; the
        // transfer may take a while, so wait up to 31 minutes.
        var node = await _engine.CallAsync("update.download", null, TimeSpan.FromMinutes(31));
        if (node?["file"]?.ToString() is { } file)
            return (file, node["sha256"]?.ToString() ?? "");
        throw new EngineException("The update didn't download.");
    }

    /// <summary>Opens <paramref name="file"/> for read, shared for reading only:
    /// nothing can write to it for as long as the returned lock is held, so the
    /// digest that is about to be checked is still the bytes that are about to run.
    /// A file another writer still holds is refused, and so is a mismatch.</summary>
    public static FileStream LockAndVerify(string file, string sha256)
    {
        // 64 hex characters is the length of a SHA-256 digest; anything else means no usable
        // checksum.
        if (sha256.Length != 64)
            throw new EngineException("The update has no checksum: not installing it.");
        // FileShare.Read refuses the open if another writer still holds the file, and blocks new
        // writers while this stream is open.
        var lck = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // Hashing reads the stream to its end; only the digest matters, the position is not
            // reused.
            var actual = Convert.ToHexString(SHA256.HashData(lck));
            if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
                throw new EngineException("The downloaded update changed after it was checked: not installing it.");
            return lck;
        }
        catch
        {
            // The lock is released only on failure; on success the caller owns it and must dispose
            // it.
            lck.Dispose();
            throw;
        }
    }

    /// <summary>The command that runs the installer: silent and elevated on
    /// Windows, through <c>open</c> elsewhere.</summary>
    public static ProcessStartInfo InstallerCommand(string file) => OperatingSystem.IsWindows()
        ? new ProcessStartInfo(file, "/S") { UseShellExecute = true, Verb = "runas" }
        : new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false, ArgumentList = { file } };

    /// <summary>Install the offered update, after asking. Returns false when
    /// there is nothing to install or the user said no.</summary>
    public async Task<bool> InstallAsync(Window? owner)
    {
        var info = Last;
        if (info is not { Available: true }) return false;
        if (owner is not null && !await Ask(owner, info)) return false;
        var (file, sha256) = await DownloadVerifiedAsync();
        // The lock stays held until this method returns, past the installer's start and the
        // 5-second wait.
        using var locked = LockAndVerify(file, sha256);
        Process.Start(InstallerCommand(file));
        // The installer closes this app; give it the head start.
        await Task.Delay(TimeSpan.FromSeconds(5));
        return true;
    }

    private static async Task<bool> Ask(Window owner, UpdateInfo info)
    {
        var tcs = new TaskCompletionSource<bool>();
        var dlg = new Window
        {
            Title = "Update Obletia", Width = 440, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 10 };
        panel.Children.Add(Ui.Text($"Install Obletia {info.Version}?", 16, Avalonia.Media.FontWeight.Bold, null));
        panel.Children.Add(new TextBlock
        {
            Text = $"You have {info.Current}. Any open sessions end while it installs."
                + (string.IsNullOrEmpty(info.Notes) ? "" : "\n\n" + info.Notes),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        buttons.Children.Add(Ui.Btn("Not now", "", () => { tcs.TrySetResult(false); dlg.Close(); }));
        buttons.Children.Add(Ui.Btn("Install", "primary", () => { tcs.TrySetResult(true); dlg.Close(); }));
        panel.Children.Add(buttons);
        dlg.Content = panel;
        // Closing the window any other way counts as a no; TrySetResult keeps the first answer
        // when a button already set it.
        dlg.Closed += (_, _) => tcs.TrySetResult(false);
        await dlg.ShowDialog(owner);
        return await tcs.Task;
    }

    /// <summary>A card showing the update status, with install and check buttons.</summary>
    public Control Card()
    {
        var heading = Ui.Text("Updates", 15, Avalonia.Media.FontWeight.SemiBold, Ui.Brush("Heading"));
        var line = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap }; line.Classes.Add("muted");
        var install = Ui.Btn("Install update…", "primary", null);
        var check = Ui.Btn("Check now", "", null);
        install.IsVisible = false;
        install.Click += async (_, _) =>
        {
            // A refused elevation or an installer another writer still holds fails the install in
            // the card, as an engine error does.
            try { await InstallAsync(TopLevel.GetTopLevel(install) as Window); }
            catch (Exception e) when (e is EngineException or IOException or System.ComponentModel.Win32Exception) { line.Text = e.Message; }
        };
        check.Click += async (_, _) => { line.Text = "Checking…"; Paint(await CheckAsync()); };

        void Paint(UpdateInfo i)
        {
            // Order matters: unconfigured wins over everything, and an available update is shown
            // even when an error was also reported.
            line.Text = !i.Configured ? "Automatic updates aren't set up in this build."
                : i.Available ? $"Update available: Obletia {i.Version} (you have {i.Current})."
                : !string.IsNullOrEmpty(i.Error) ? $"Couldn't check for updates: {i.Error}"
                : $"Obletia {i.Current} is up to date.";
            install.IsVisible = i.Available;
            UpdateLine = line.Text;
        }

        if (Last is not null) Paint(Last); else line.Text = "Checking for updates…";
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { install, check } };
        var card = Ui.Card(new StackPanel { Spacing = 8, Children = { heading, line, buttons } });
        // The card follows the service only while it is on screen, and catches up with the last
        // check when it comes back.
        card.AttachedToVisualTree += (_, _) => { Changed += Paint; if (Last is not null) Paint(Last); };
        card.DetachedFromVisualTree += (_, _) => Changed -= Paint;
        return card;
    }
}
