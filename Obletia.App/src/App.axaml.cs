using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace Obletia.App;

/// <summary>The application: Fluent, the palette and class styles (App.axaml), the theme and the
/// saved preferences applied before any window is built, then the main window.</summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Views read brushes once, when they are built, so the variant is settled first.
        AppTheme.ApplyAtStart();
        AppPrefs.Current.Apply();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            desktop.MainWindow = new MainWindow();
            // A restart that shouldn't bring the app up (UnattendedSetup.Restart with showApp false).
            if (desktop.Args?.Contains(Views.UnattendedSetup.BackgroundFlag) == true)
                desktop.MainWindow.WindowState = WindowState.Minimized;
            // Only an engine this app started is stopped (and a QuickSupport state folder removed).
            desktop.Exit += (_, _) => EngineHost.StopChild();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
