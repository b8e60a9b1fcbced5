namespace Obletia.App.Views;

/// <summary>
/// A small picture of a remembered computer, kept with the list of remembered connections.
/// </summary>
public static class RecentThumbs
{
    /// <summary>How long to let the remote desktop settle after its first picture before one is taken.</summary>
    public static TimeSpan Delay { get; set; } = TimeSpan.FromSeconds(4);

    /// <summary>Take one: <b>true</b> only when it was stored against this connection in the list.</summary>
    public static async Task<bool> Capture(RemoteScreen screen, string kind, string target)
    {
        // With quick support on, no picture is ever taken or stored.
        if (QuickSupport.Enabled) return false;
        try
        {
            var png = await screen.SnapshotPngAsync(320);
            // Runs off the UI thread because SetThumb holds the store lock while it reads and
            // writes files.
            return png is not null && await Task.Run(() => RecentStore.SetThumb(kind, target, png));
        }
        catch { return false; }      // no frame — the row keeps its placeholder
    }

    /// <summary>
    /// Take one a little after the remote screen shows its first picture.
    /// </summary>
    public static void Watch(RemoteScreen screen, string kind, string target)
    {
        // Checked once when watching starts; Capture checks again when the timer fires.
        if (QuickSupport.Enabled) return;
        screen.FirstPicture += () =>
            Avalonia.Threading.DispatcherTimer.RunOnce(() => _ = Capture(screen, kind, target), Delay);
    }
}
