using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Obletia.Tests.TestApp))]
// One engine, one window, one set of app statics at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obletia.Tests;

/// <summary>The program's own App, headless; its folders (prefs, Downloads, the engine's socket)
/// kept inside a scratch folder for the run.</summary>
public static class TestApp {
    public static readonly string Home = Directory.CreateTempSubdirectory("obletia-home-").FullName;

    public static AppBuilder BuildAvaloniaApp() {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("DORBENOR_APPDATA", Path.Combine(Home, "appdata"));
        Environment.SetEnvironmentVariable("DORBENOR_ENGINE", StandIn.Exe);
        Environment.SetEnvironmentVariable("DORBENOR_MEDIA_DIR", AppContext.BaseDirectory);
        Environment.SetEnvironmentVariable("DORBENOR_NO_UPDATE_CHECK", "1");
        return AppBuilder.Configure<Obletia.App.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).WithInterFont();
    }
}
