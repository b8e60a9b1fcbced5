namespace Obletia.Core;

/// <summary>
/// Why a view that has no picture to show is empty, said in plain words.
/// </summary>
public sealed class ScreenWait
{
    /// <summary>
    /// State values a host sends in its status events; any other value falls to the default branch.
    /// </summary>
    public const string Live = "live";
    public const string Waiting = "waiting";
    public const string Locked = "locked";
    public const string Disconnected = "disconnected";
    public const string NoDisplay = "no_display";
    public const string Permission = "permission";
    public const string Unavailable = "unavailable";

    private readonly string _host;
    private DateTime _since;

    /// <summary>
    /// Static, so a change applies to every instance at once.
    /// </summary>
    public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(20);
    public static TimeSpan Quiet { get; set; } = TimeSpan.FromMilliseconds(1500);

    /// <summary>Empty until the first event, so a host that never speaks the protocol changes nothing.</summary>
    public string State { get; private set; } = "";

    public string Text { get; private set; } = "";
    public string Hint { get; private set; } = "";

    /// <summary><paramref name="now"/> is a parameter because a static DateTime read in a constructor is how the suite learns nothing.</summary>
    public ScreenWait(string host, DateTime now)
    {
        // Blank or null host names read as "the computer" in every title.
        _host = string.IsNullOrWhiteSpace(host) ? "the computer" : host;
        _since = now;
    }

    public bool HasPicture { get; private set; }

    public void OnHost(string state, string text, string hint, DateTime now)
    {
        State = state ?? "";
        Text = text ?? "";
        Hint = hint ?? "";
        // Live changes only the stored words, never the picture flag or the clock.
        if (State == Live)
        {
            return;
        }
        if (HasPicture)
        {
            // A status event after the open is a capture that stopped. The
            // screen goes blank with a reason; time off the hold-off only
            // when the picture actually left, or the next wake waits on a
            // clock that was already stopped.
            HasPicture = false;
            _since = now;
        }
    }

    public void OnPicture()
    {
        HasPicture = true;
        // A picture clears any state but Live, so the reason stops showing once the screen
        // arrives.
        if (State != Live)
        {
            State = "";
        }
    }

    public void Retry(DateTime now)
    {
        // Restarts both the Timeout and the Quiet hold-off from now.
        _since = now;
    }

    /// <summary>
    /// The Timeout message for the states a fact has never got to.
    /// </summary>
    public bool TimedOut(DateTime now) => !HasPicture && now - _since >= Timeout;

    /// <param name="now">Supplied rather than read, so the suite can put it a Timeout in the past and get the message back.</param>
    public ScreenWaitView View(DateTime now)
    {
        // A picture with no state or a live state shows nothing; a picture with a named state
        // still shows the reason over it.
        if (HasPicture && (State == "" || State == Live))
        {
            return ScreenWaitView.None;
        }
        // With the default 20 s Timeout, a view read 20 s or more after _since without a picture
        // offers retry or close.
        var stale = TimedOut(now);
        switch (State)
        {
            case Locked:
                return new(true, _host + " is locked",
                    Or(Text, "This computer is locked or at the sign-in screen. You'll see it as soon as someone signs in."), Hint, stale, false);
            case Disconnected:
                return new(true, _host + " has no screen right now",
                    Or(Text, "The signed-in session is disconnected (Remote Desktop). You'll see it as soon as someone signs in at the computer."), Hint, stale, false);
            case NoDisplay:
                // Busy only until stale, so the spinner gives way to the actions.
                return new(true, _host + "'s display is off",
                    Or(Text, "Its display is off or unplugged. It is being woken up; you'll see it as soon as it is on."), Hint, stale, !stale);
            case Permission:
                return new(true, _host + " hasn't allowed screen sharing yet",
                    Or(Text, "The person at the computer has been asked to allow it; the picture appears by itself once they do."), Hint, stale, false);
            case Unavailable:
                return new(true, "Can't show " + _host + "'s screen yet",
                    Or(Text, "Its screen can't be captured right now. It is being tried again."), Hint, stale, !stale);
            default:
                if (stale)
                {
                    return new(true, "No picture from " + _host + " yet",
                        "The connection is open, but the screen hasn't arrived. The computer may be asleep, or locked at a screen Obletia can't show. Try again, or close the session.",
                        Hint, true, false);
                }
                break;
        }
        if (State == Waiting)
        {
            return new(true, "Waiting for " + _host + "'s screen…",
                Or(Text, "Its display may be asleep; it is being woken up."), Hint, false, true);
        }
        // Plain waiting stays hidden for Quiet after _since, so a picture arriving within 1500 ms
        // by default never flashes the message.
        if (now - _since < Quiet)
        {
            return ScreenWaitView.None;
        }
        return new(true,
            "Waiting for " + _host + "'s screen…", "", "", false, true);
    }

    /// <summary>
    /// Host text wins unless it is null, empty or whitespace.
    /// </summary>
    private static string Or(string a, string b) => string.IsNullOrWhiteSpace(a) ? b : a;
}

/// <summary>
/// What the Viewer draws over an empty stage, in words rather than pixels.
/// </summary>
public sealed record ScreenWaitView(bool Visible, string Title, string Detail, string Hint, bool Actions, bool Busy)
{
    public static readonly ScreenWaitView None = new(false, "", "", "", false, false);
}
