namespace Obletia.App.Views;

/// <summary>
/// The pointer over the remote picture: where the host says its pointer is, and whether the
/// local pointer is over the picture. While it is, the local pointer is the one seen and the
/// host's is not drawn (<see cref="RemoteScreen.RemotePointerDrawn"/>).
/// </summary>
public sealed class CursorModel
{
    /// <summary>The host pointer's position, as fractions (0..1) of the picture.</summary>
    public double X { get; private set; }
    public double Y { get; private set; }

    /// <summary>The host says its pointer is visible.</summary>
    public bool RemoteVisible { get; private set; }

    /// <summary>The local pointer is over the picture.</summary>
    public bool Inside { get; private set; }

    /// <summary>The model tracks the local pointer: set by a local move, cleared on leaving.</summary>
    public bool FollowsLocal { get; private set; }

    /// <summary>
    /// The host's pointer report. True when what is drawn changes: the drawn pointer moved, or
    /// it appeared or disappeared. <paramref name="ticks"/> is when the report arrived.
    /// </summary>
    public bool Remote(double x, double y, bool visible, long ticks)
    {
        bool drawnBefore = RemoteVisible && !Inside;
        bool moved = x != X || y != Y;
        X = x;
        Y = y;
        RemoteVisible = visible;
        bool drawnAfter = RemoteVisible && !Inside;
        return drawnBefore != drawnAfter || (drawnAfter && moved);
    }

    /// <summary>The local pointer moved over the picture (fractions, as in <see cref="Remote"/>).</summary>
    public void LocalMove(double x, double y, long ticks)
    {
        Inside = true;
        FollowsLocal = true;
    }

    /// <summary>The local pointer left the picture: the host's pointer is drawn again.</summary>
    public void Leave()
    {
        Inside = false;
        FollowsLocal = false;
    }
}
