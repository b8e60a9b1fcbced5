using Avalonia.Platform;
using Avalonia.Styling;

namespace Obletia.App;

/// <summary>Light, dark or follow the desktop (0.7.9). The palette lives in Styles/Theme.axaml as resources, so
/// one variant switch re-themes every window.</summary>
public static class AppTheme
{
    /// <summary>
    /// These strings must match the cases handled in ApplyAtStart; anything else falls through to
    /// following the desktop.
    /// </summary>
    public static readonly string[] Choices = ["system", "light", "dark"];

    /// <summary>Apply the preference once at start-up, from the desktop setting when it is set to follow it.</summary>
    public static void ApplyAtStart()
    {
        var app = Avalonia.Application.Current;
        if (app == null) return;
        // The desktop setting is sampled only here, so a later change to it is not followed until
        // the next start.
        app.RequestedThemeVariant = AppPrefs.Current.Theme switch
        {
            "dark" => ThemeVariant.Dark,
            "light" => ThemeVariant.Light,
            _ => SystemIsDark() ? ThemeVariant.Dark : ThemeVariant.Light,
        };
    }

    /// <summary>Whether the resolved variant is dark — the remote screen's canvas cannot see the app's
    /// resources, so it asks whether the page behind it is dark and picks its own matching shade.</summary>
    public static bool IsDark => Avalonia.Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    private static bool SystemIsDark()
    {
        // A missing application or missing platform settings compares unequal to Dark, and any
        // exception also gives light.
        try { return Avalonia.Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Dark; }
        catch { return false; }
    }
}
