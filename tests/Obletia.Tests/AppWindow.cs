using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Obletia.App;

namespace Obletia.Tests;

/// <summary>The main window as the program opens it (headless), on an engine of its own: each
/// window gets a fresh temp folder, so the engine's default address is new too.</summary>
public sealed class AppWindow : IAsyncDisposable {
    public MainWindow Window { get; }

    private AppWindow(MainWindow w) => Window = w;

    public static async Task<AppWindow> OpenAsync() {
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(TestApp.Home, "tmp", Guid.NewGuid().ToString("N")[..8])).FullName);
        MainWindow w = new() { Width = 1280, Height = 800 };
        w.Show();
        await w.Started;
        await Until(() => w.Privacy?.IsLoaded == true);
        return new AppWindow(w);
    }

    /// <summary>Waits, letting the UI run, until the condition holds.</summary>
    public static async Task Until(Func<bool> done, double seconds = 15) {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done()) {
            if (DateTime.UtcNow > end) throw new TimeoutException("The window never got there.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(30);
        }
    }

    /// <summary>A left click in the middle of a control, as the pointer gives it.</summary>
    public void Click(Control c) {
        Window.UpdateLayout();
        Point p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), Window) ?? throw new InvalidOperationException("not in the window");
        Window.MouseDown(p, MouseButton.Left);
        Window.MouseUp(p, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    public async ValueTask DisposeAsync() {
        bool closed = false;
        Window.Closed += (_, _) => closed = true;
        Window.Close();
        await Until(() => closed);
    }
}
