namespace Obletia.App;

/// <summary>Where the engine (remotyd) is for a given app executable.</summary>
public static class EngineLauncher
{
    /// <summary>
    /// <c>DORBENOR_ENGINE</c> when set, otherwise remotyd(.exe) in the folder of
    /// <paramref name="arg0"/> (the app's own executable; inside a Mac bundle that is
    /// Contents/MacOS) — the same place <see cref="EngineHost"/> starts it from.
    /// </summary>
    public static string EnginePath(string arg0)
    {
        var remotyd = Environment.GetEnvironmentVariable("DORBENOR_ENGINE");
        if (!string.IsNullOrEmpty(remotyd))
            return remotyd;
        var dir = Path.GetDirectoryName(Path.GetFullPath(arg0)) ?? AppContext.BaseDirectory;
        return Path.Combine(dir, OperatingSystem.IsWindows() ? "remotyd.exe" : "remotyd");
    }
}
