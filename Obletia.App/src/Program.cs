using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Obletia.App.Views;
using Obletia.Core;

namespace Obletia.App;

static class Program
{
    /// <summary>Entry point.</summary>
    /// <remarks><c>--selftest</c> runs the headless QuickSupport probe and exits;
    /// <c>--quicksupport</c> or <c>DORBENOR_QUICKSUPPORT=1</c> turns on
    /// QuickSupport mode.</remarks>
    [STAThread]
    public static void Main(string[] args)
    {
        QuickSupport.Init(args);
        if (args.Contains("--selftest"))
        {
            // Exit ends the process before any window is built; the return is never reached.
            Environment.Exit(QuickSupport.SelfTest());
            return;
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();
}

/// <summary>QuickSupport mode: the customer edition.</summary>
/// <remarks>
/// The engine comes up under a per-session state dir that is deleted again at
/// exit, and the view is branded from an embedded resource when there is one.
/// </remarks>
public static class QuickSupport
{
    private const string Resource = "quicksupport-branding.json";
    private static Process? _engine;
    private static string? _stateDir;

    /// <summary>Whether QuickSupport mode is on.</summary>
    public static bool Enabled { get; set; }

    /// <summary>Baked-in branding, or null when this build has none.</summary>
    public static Branding? Baked { get; private set; }

    /// <summary>The engine's per-session state directory.</summary>
    public static string? StateDir => _stateDir;

    public static void Init(string[] args)
    {
        using var stream = typeof(QuickSupport).Assembly.GetManifestResourceStream(Resource);
        if (stream is not null)
        {
            // Any embedded branding resource turns on QuickSupport, even when its contents are
            // unreadable or have no name.
            Enabled = true;
            // A foreign stream is not ours to make fatal: quietly bake nothing.
            try
            {
                // Branding without a non-blank Name is ignored, since the name is what titles the
                // window.
                if (JsonSerializer.Deserialize<Branding>(stream, Obletia.Core.Json.Options) is { } b
                    && !string.IsNullOrWhiteSpace(b.Name))
                    Baked = b;
            }
            catch (JsonException) { /* not ours: no branding */ }
        }
        if (args.Contains("--quicksupport")
            || Environment.GetEnvironmentVariable("DORBENOR_QUICKSUPPORT") == "1")
            Enabled = true;
    }

    /// <summary>Start an own engine in a private state directory and
    /// connect to it. The caller owns the client and must call
    /// <see cref="Stop"/> on the way out.</summary>
    public static async Task<EngineClient> StartEngineAsync()
    {
        // Eight hex characters of a fresh GUID keep each session's folder apart; the folder itself
        // is created by the engine, not here.
        _stateDir = Path.Combine(Path.GetTempPath(), "dorbenor-qs-" + Guid.NewGuid().ToString("N")[..8]);
        var arg0 = Environment.ProcessPath!;
        var enginePath = EngineLauncher.EnginePath(arg0);
        var psi = new ProcessStartInfo(enginePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // The state dir reaches the engine only through this variable, so the endpoint and token
        // files below are looked for in the same place.
        psi.Environment[TokenFile.StateDirEnv] = _stateDir;
        psi.RedirectStandardError = true;
        psi.RedirectStandardOutput = true;
        _engine = Process.Start(psi) ?? throw new EngineException("The support engine couldn't start.");
        // Relay the child's errors; its output is drained and dropped.
        _engine.ErrorDataReceived += (_, e)
            => { if (e.Data is not null) System.Diagnostics.Trace.WriteLine("remotyd: " + e.Data); };
        // Both streams are redirected, so both must be read: an unread stdout pipe can fill and
        // stall the child.
        _engine.OutputDataReceived += (_, _) => { };
        _engine.BeginErrorReadLine();
        _engine.BeginOutputReadLine();

        var path = Path.Combine(_stateDir, TokenFile.EndpointFile);
        var deadline = DateTime.UtcNow.AddSeconds(15);
        // The engine signals readiness by writing the endpoint file; polling every 50 ms gives up
        // after 15 seconds or as soon as the child exits.
        while (!File.Exists(path))
        {
            // The engine may not have written its files yet: wait, and look again.
            if (_engine.HasExited || DateTime.UtcNow >= deadline)
            {
                // Stop runs before the throw so a half-started engine and its folder don't outlive
                // the failed start.
                Stop();
                throw new EngineException("The support engine didn't come up in time.");
            }
            await Task.Delay(TimeSpan.FromMilliseconds(50));
        }
        var endpoint = File.ReadAllText(path).Trim();
        // The token file is read only after the endpoint file exists, so the engine is expected to
        // write the token first.
        var token = File.ReadAllText(Path.Combine(_stateDir, TokenFile.FileName)).Trim();
        return await EngineClient.ConnectAsync(TransportFactory.Connect(endpoint), token);
    }

    /// <summary>Shut the engine down and remove its state.</summary>
    public static void Stop()
    {
        try
        {
            // Killing the whole tree also takes down anything the engine spawned; the 3-second
            // wait lets it release file handles before the folder is deleted.
            if (_engine is { HasExited: false } e) { e.Kill(entireProcessTree: true); e.WaitForExit(3000); }
        }
        catch { /* already gone */ }
        _engine = null;
        if (_stateDir is { } dir)
        {
            // The engine releases its own files as it exits; a lingering
            // handle only costs us the folder, not the session.
            for (var i = 0; Directory.Exists(dir) && i < 10; i++)
            {
                // Up to 10 attempts 100 ms apart, about one second in all; a folder still locked
                // after that is left behind without an error.
                try { Directory.Delete(dir, recursive: true); }
                catch (IOException) { Thread.Sleep(100); }
                catch (UnauthorizedAccessException) { Thread.Sleep(100); }
            }
            // Cleared even when deletion failed, so a second Stop doesn't retry an old folder.
            _stateDir = null;
        }
    }

    /// <summary>Headless, non-interactive probe: start the engine, make sure
    /// incoming connections are switched off at start, verify the state dir is
    /// removed afterwards. Prints one JSON object.</summary>
    public static int SelfTest()
    {
        var info = new Dictionary<string, object?>
        {
            ["quicksupport"] = Enabled,
            ["branding"] = Baked?.Name,
        };
        try
        {
            // A QuickSupport asset is a remote control: the self-test must
            // prove incoming connections start switched off.
            var client = StartEngineAsync().GetAwaiter().GetResult();
            // Captured before Stop, which nulls the field, so the deletion check can still name
            // the folder.
            var state = _stateDir!;
            var h = client.CallAsync<HostStatus>("subscribe").GetAwaiter().GetResult();
            info["engine"] = client.CallAsync("version").GetAwaiter().GetResult()?["api"]?.ToString();
            // Any reply other than a status with AllowIncoming false, including null, counts as
            // not switched off.
            info["switchOffAtStart"] = h is { AllowIncoming: false };
            info["stateCreated"] = Directory.Exists(Path.Combine(state, "state"));
            client.DisposeAsync().AsTask().GetAwaiter().GetResult();
            Stop();
            info["stateDeleted"] = !Directory.Exists(state);
            // ok needs QuickSupport mode on, incoming switched off and the folder gone;
            // stateCreated is reported but not required.
            info["ok"] = Enabled && h is { AllowIncoming: false } && (bool)info["stateDeleted"]!;
        }
        catch (Exception e)
        {
            info["ok"] = false;
            info["error"] = e.Message;
            Stop();
        }
        Console.WriteLine(JsonSerializer.Serialize(info));
        // Exit code 0 only when ok is exactly true; any failure or exception gives 1.
        return info["ok"] is true ? 0 : 1;
    }

    /// <summary>The baked accent, or null when there is none / it doesn't parse.</summary>
    public static Color? Accent(Branding b) =>
        b.Accent is { Length: 7 } hex && Color.TryParse(hex, out var c) ? c : null;

    /// <summary>The baked logo, or null: a bitmap that won't decode just means
    /// no logo — the product line always stays.</summary>
    public static Avalonia.Media.Imaging.Bitmap? Logo(Branding b)
    {
        if (string.IsNullOrEmpty(b.Logo)) return null;
        try
        {
            var bytes = Convert.FromBase64String(b.Logo);
            // Logos over 256 KiB after decoding are dropped rather than handed to the decoder.
            if (bytes.Length > 256 * 1024) return null;
            using var ms = new MemoryStream(bytes);
            return new Avalonia.Media.Imaging.Bitmap(ms);
        }
        catch (Exception) { return null; }
    }

    public static string? AppliedName { get; private set; }

    /// <summary>Restyle the privacy view from the baked branding: a brand strip
    /// with the logo and name, an accent on the strip and the connect button,
    /// and the window title.</summary>
    public static void Apply(PrivacyView view, Branding b)
    {
        var accent = Accent(b);
        var logo = Logo(b);
        // Brand strip in the view's brand slot.
        var sp = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        if (logo is not null)
            sp.Children.Add(new Image
            {
                Source = logo, Height = 56, MaxWidth = 200,
                Stretch = Avalonia.Media.Stretch.Uniform,
            });
        var txt = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        txt.Children.Add(Ui.Text(b.Name, 20, Avalonia.Media.FontWeight.Bold, Ui.Brush("OnDark")));
        txt.Children.Add(Ui.Text("Remote support · powered by Obletia", 12, Avalonia.Media.FontWeight.Normal, Ui.Brush("OnDark")));
        sp.Children.Add(txt);
        // Replaces whatever the brand slot held, so applying twice leaves one strip.
        view.BrandSlot.Child = new Border
        {
            Child = sp,
            Padding = new Thickness(18, 10), CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 0, 12), Background = Ui.Brush("GlassBg"),
            BorderThickness = new Thickness(0, 0, 0, 4),
            BorderBrush = accent is { } a ? new Avalonia.Media.SolidColorBrush(a) : Ui.Brush("GlassLine"),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        view.BrandSlot.IsVisible = true;
        if (accent is { } connectBg)
            if (view.ConnectButton is { } cb)
                cb.Background = new Avalonia.Media.SolidColorBrush(connectBg);
        AppliedName = b.Name;
        // The window title too, so the window carries the baked name.
        if (Avalonia.Controls.TopLevel.GetTopLevel(view) is Avalonia.Controls.Window w)
            w.Title = b.Name + " — QuickSupport";
    }
}
