using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obletia.Core;

/// <summary>One monitor attached to the host. The id is the index the client packs
/// into the top bits of every pointer event (see InputEvent.Mon) and the one we echo
/// on every frame.</summary>
public sealed record Monitor(int Id, string Name, int W, int H, bool Primary);

/// <summary>One remote viewer inside a <see cref="HostStatus"/> - who they are and what they're
/// allowed. <see cref="Name"/> is the label the prompt showed; <see cref="Id"/> the RustDesk peer id.</summary>
public sealed class HostSession
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Absolute path to this viewer's log, for the "view log" action.</summary>
    public string Path { get; set; } = "";
    /// <summary>What's actually in force for this session.</summary>
    public Perms Granted { get; set; } = new();
    /// <summary>The session's safety words, when there are any (business/safety-words.md).</summary>
    public string[] SafetyWords { get; set; } = Array.Empty<string>();
    /// <summary>What the client printed from its vault card, when the client has one. Null
    /// for a vaultless client.</summary>
    public string? Company { get; set; }
    public bool Verified { get; set; }
    /// <summary>End-to-end verified at the HELLO stage itself: the text names the site and
    /// the site signature checked out.</summary>
    public bool OnSite { get; set; }
    /// <summary>Seconds since the epoch. The Swift side formats it.</summary>
    public long Since { get; set; }
    /// <summary>This session came back from another machine of the same install rather than
    /// arriving direct.</summary>
    public bool Resumed { get; set; }
    /// <summary>The viewer connected with a password.</summary>
    public bool Password { get; set; }
    /// <summary>Who recorded this viewer's password: NAMES.md style, "name (device)".
    /// Null for a connection that authenticated another way.</summary>
    public string? RecordedBy { get; set; }
    /// <summary>Who the host says vouched for this session's log - NAMES.md style,
    /// name plus company when both are known. Null means nobody vouched.</summary>
    public string? LoggedBy { get; set; }
    public bool Guest { get; set; }
    public int LimitSeconds { get; set; }
    /// <summary>
    /// Unix seconds. This means something only when Guest is set.
    /// </summary>
    public long EndsAt { get; set; }
}

public sealed class ResumeInfo
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Unix seconds.
    /// </summary>
    public long Expires { get; set; }
}

/// <summary>The host's live status, for the menu-bar app. Sessions and permissions live
/// here in the core because nothing else can reach through RustDesk's boundary to read
/// them - the host process owns the connection list.</summary>
public sealed class HostStatus
{
    /// <summary>
    /// Starts as an empty list, never null, so the menu can enumerate it straight away.
    /// </summary>
    public List<HostSession> Sessions { get; set; } = new();

    public bool AllowIncoming { get; set; }
    public string? HostOff { get; set; }
    public string? Managed { get; set; }
    public bool ScreenPermission { get; set; }
    public bool InputPermission { get; set; }
    public string EndpointId { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string Relay { get; set; } = "";

    /// <summary>The Obletia ID - the random handle shown to people, not the ENDPOINT address.</summary>
    public string? DorbenorId { get; set; }
    public string? Registration { get; set; }
    public bool DorbenorIdsOff { get; set; }
    public string? LanAddr { get; set; }
    public BusinessStatus? Business { get; set; }
    public ResumeInfo? Resume { get; set; }
    public UnattendedInfo? Unattended { get; set; }
}

/// <summary>What the client asks a viewer ONCE, up front: who it is and what it wants.
/// Sent with PROMPT; the host answers with the decision and the granted subset (identity.md).</summary>
public sealed class Prompt
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>What this viewer carries as ITS last session's, so the customer
    /// remark and the name prompt read about the right session.</summary>
    public string Path { get; set; } = "";
    public string Key { get; set; } = "";
    public Perms Want { get; set; } = new();
    /// <summary>The company the client's vault card names, or null when there is no card.</summary>
    public string? Company { get; set; }
    public bool Verified { get; set; }
    /// <summary>Set when a card was PRESENTED and didn't check out: the host's words for why,
    /// shown in the prompt's identity line so the receptionist sees the failure and still
    /// decides (identity.md).</summary>
    public string? CardError { get; set; }
    public string? Licence { get; set; }
    /// <summary>The presented card's own code is live BUSINESS support signal.</summary>
    public bool SupportCode { get; set; }
    public bool OnSite { get; set; }
    /// <summary>The presented receptionist card's expiry (unix seconds) when a card was
    /// presented. 0 when the viewer presented nothing.</summary>
    public long Expires { get; set; }
    /// <summary>Who recorded this viewer's current password: NAMES.md style, "name (device)".
    /// Null when the viewer doesn't say, or has no password.</summary>
    public string? RecordedBy { get; set; }
    /// <summary>Don't start the free-test countdown on this connection (freetest.md).</summary>
    public bool Guest { get; set; }
    /// <summary>The guest countdown, carried so the prompt can SAY the time before anybody
    /// clicks yes (freetest.md).</summary>
    public int LimitSeconds { get; set; }
    public bool GuestTicket { get; set; }
    /// <summary>What that countdown says under the device name.</summary>
    public static string GuestNotice(int seconds)
    {
        // Rounds up to whole minutes, with a floor of one. For example, 61 seconds shows "2
        // minutes", 60 shows "1 minute", and 0 or a negative count still shows "1 minute".
        var minutes = Math.Max((seconds + 59) / 60, 1);
        // The singular is used only when the rounded count is exactly 1.
        return $"⚠ Not verified — free session ({minutes} {(minutes == 1 ? "minute" : "minutes")})";
    }

    /// <summary>The host's words for the receptionist about THIS connection's limitation.
    /// Null means nothing to say.</summary>
    public string? Notice { get; set; }
    /// <summary>A guest connection may not park itself forever: when the
    /// notice is on, no Always allow option is offered. Only means anything with Guest.</summary>
    public bool NoAlwaysAllow { get; set; }
}

/// <summary>What the receptionist can read off under the label: what the computer is running
/// (OS, so they can say "we saw <c>Mac</c>, right?"), and whether what they do is being kept
/// (the badge the mockup puts at the label).</summary>
public sealed class ViewSession
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Host { get; set; } = "";
    public string Path { get; set; } = "";
    public string? Os { get; set; }
    /// <summary>
    /// The codec defaults to "h264" when the host names none.
    /// </summary>
    public string Codec { get; set; } = "h264";
    public bool Recording { get; set; }
    public bool Logged { get; set; }
    public Perms Granted { get; set; } = new();
    public List<Monitor> Monitors { get; set; } = new();
    /// <summary>The safety words in force this session, if any (business/safety-words.md).</summary>
    public string[] SafetyWords { get; set; } = Array.Empty<string>();
    public bool Guest { get; set; }
    /// <summary>The host's ConnectionFeature ids in force. Empty on a host that sent none.</summary>
    public string[] Features { get; set; } = Array.Empty<string>();
    public int LimitSeconds { get; set; }
    /// <summary>Unix seconds when the free allowance ends.</summary>
    public long EndsAt { get; set; }
    /// <summary>The client's free allowance. Null on business or non-client sessions.</summary>
    public FreeTime? FreeTime { get; set; }
}

/// <summary>The weekly free allowance: UsedSeconds is what this week has already been
/// charged; ResetsAt is when the allowance starts over.</summary>
public sealed class FreeTime
{
    public int AllowanceSeconds { get; set; }
    public int UsedSeconds { get; set; }
    /// <summary>
    /// This is sent as-is and is not recalculated here from AllowanceSeconds minus UsedSeconds.
    /// </summary>
    public int RemainingSeconds { get; set; }
    public long ResetsAt { get; set; }
    /// <summary>The ISO-week number the allowance is counted in.</summary>
    public int Week { get; set; }
}

/// <summary>One listed item on a session's side channel. Mod is last-modified.</summary>
public sealed class RemoteEntry
{
    public string Name { get; set; } = "";
    public bool Dir { get; set; }
    public long Size { get; set; }
    public DateTime Mod { get; set; }
}

/// <summary>One input event off the client's pipe. X/Y are ratios (0-1) of the
/// monitor named by Mon.</summary>
public sealed record InputEvent
{
    // Shared C# <-> Rust/Swift fixture contract: unknown evolved keys are ignored
    // rather than making old hosts reject a newer frame.
    public string T { get; init; } = "";
    public double? X { get; init; }
    public double? Y { get; init; }
    /// <summary>Which monitor X/Y are a ratio of (0 = the main monitor).</summary>
    public int? Mon { get; init; }
    public int? Btn { get; init; }
    public bool? Down { get; init; }
    /// <summary>Horizontal scroll in whole lines. JS's deltaX convention, so
    /// POSITIVE pans RIGHT; the host negates it onto RustDesk's wheel_x whose
    /// positive means LEFT.</summary>
    public double? Dx { get; init; }
    /// <summary>Vertical scroll in whole lines. JS's deltaY convention, so POSITIVE scrolls
    /// DOWN. The host negates it onto RustDesk's wheel_y whose positive means UP.</summary>
    public double? Dy { get; init; }
    /// <summary>
    /// Code and Mods are unsigned, so a negative value in a frame fails to deserialize instead of
    /// wrapping around.
    /// </summary>
    public uint? Code { get; init; }
    public uint? Mods { get; init; }
    /// <summary>Platform-neutral text commit.</summary>
    public string? Text { get; init; }
}

public sealed class Tech
{
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string? Company { get; set; }
    public bool Verified { get; set; }
    public string? Licence { get; set; }
    public PlanInfo? Plan { get; set; }
}

public sealed class PlanInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>monthly/annual/pass/trial.</summary>
    public string Kind { get; set; } = "";
    /// <summary>Unix seconds; 0 = never.</summary>
    public long Expires { get; set; }
    /// <summary>
    /// Unix seconds. Summary and EndingSoon read this for every kind except "pass".
    /// </summary>
    public long PaidUntil { get; set; }
    /// <summary>
    /// Seats, Devices and MaxSessions are carried for display. Nothing in this class enforces them.
    /// </summary>
    public int Seats { get; set; }
    public int Devices { get; set; }
    public string? Status { get; set; }
    public int MaxSessions { get; set; }
    /// <summary>Annual renews; false = ends at the paid-until date.</summary>
    public bool Renews { get; set; }
    public bool Verified { get; set; }

    /// <summary>The plan's one-line state: its name plus when it ends or renews.</summary>
    public string Summary(DateTimeOffset now)
    {
        // An empty Name falls back to "Plan", so the summary always has a label.
        var name = Name.Length > 0 ? Name : "Plan";
        // A pass is measured against Expires and every other kind against PaidUntil. Both the
        // summary and EndingSoon must pick the same field.
        var until = Kind == "pass" ? Expires : PaidUntil;
        // Zero or a negative time means no end date, so only the name is shown.
        if (until <= 0) return name;
        // The end time is converted to local time only for display. The remaining time is worked
        // out from the instant, so the offset does not change it.
        var end = DateTimeOffset.FromUnixTimeSeconds(until).ToLocalTime();
        var left = end - now;

        string Left()
        {
            // Whole days are shown from two days up, always rounded down. For example, 2.9 days
            // shows "2 days left".
            if (left.TotalDays >= 2) return $"{(int)Math.Floor(left.TotalDays)} days left";
            // Between two hours and two days the count is in hours, rounded down. For example,
            // 47.5 hours shows "47 hours left".
            if (left.TotalHours >= 2) return $"{(int)Math.Floor(left.TotalHours)} hours left";
            // Under two hours the count is in minutes, rounded up and never below one. For
            // example, 30 seconds left shows "1 minutes left", because this branch never uses the
            // singular.
            return $"{Math.Max(1, (int)Math.Ceiling(left.TotalMinutes))} minutes left";
        }

        // A past end date wins over the kind, so an ended pass or plan shows "ended" with no
        // countdown.
        if (left <= TimeSpan.Zero) return $"{name} · ended {end:d MMM}";
        // Only a pass shows the countdown, and it is the only line that includes the time of day.
        if (Kind == "pass") return $"{name} · {Left()} (ends {end:d MMM, HH:mm})";
        if (Kind == "annual")
            return Renews ? $"{name} · renews {end:d MMM yyyy}" : $"{name} · ends {end:d MMM yyyy}";
        // Monthly, trial and any other kind fall through to "paid until".
        return $"{name} · paid until {end:d MMM yyyy}";
    }

    /// <summary>A pass with under two days left, or a non-renewing plan with under thirty.</summary>
    public bool EndingSoon(DateTimeOffset now)
    {
        var until = Kind == "pass" ? Expires : PaidUntil;
        // "free" never counts as ending soon, and neither does a plan with no end date.
        if (until <= 0 || Kind == "free") return false;
        // This compares UTC instants directly, so the local offset does not matter here.
        var left = DateTimeOffset.FromUnixTimeSeconds(until) - now;
        // A pass that has already ended also counts as ending soon, because its remaining time is
        // negative.
        if (Kind == "pass") return left < TimeSpan.FromDays(2);
        // A renewing plan is never ending soon. A non-renewing plan is ending soon within thirty
        // days of its end, including once it has passed.
        return !Renews && left < TimeSpan.FromDays(30);
    }
}

/// <summary>Where the account stands (AccountClient), refreshed in the background because
/// other PCs also change seats.</summary>
public sealed class AccountStatus
{
    public bool SignedIn { get; set; }
    public Tech? Tech { get; set; }
    /// <summary>Unix seconds when the cached status goes stale and the background refresh retries.</summary>
    public long Exp { get; set; }
    public AddonPolicy? Policy { get; set; }
}

public sealed class AddonPolicy
{
    public bool Recording { get; set; }
    public bool RecordingMandatory { get; set; }
    public string? RecordingKey { get; set; }
    public bool Branding { get; set; }
}

public sealed class Branding
{
    public string Licence { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Accent { get; set; }
    public string? Logo { get; set; }
    /// <summary>
    /// Compare this value to tell whether a cached branding is older than a newly received one.
    /// </summary>
    public long Version { get; set; }
}

/// <summary>What the client learns at LOGIN: the short code to read to the
/// receptionist, when it stops being valid, and the identifier the client puts in the
/// card for the dashboard to find again.</summary>
public sealed class CodeInfo
{
    public string Code { get; set; } = "";
    /// <summary>
    /// Unix seconds.
    /// </summary>
    public long Exp { get; set; }
    public string CodeId { get; set; } = "";
}

/// <summary>One company's connect surface: what the client needs to take a
/// code - whether it's real, what company it stands for, how the client should look
/// while doing it - plus the host's own status, which carries the machine's ENDPOINT id.</summary>
public sealed class JoinInfo
{
    public string? Name { get; set; }
    public string? Company { get; set; }
    public bool Verified { get; set; }
    public string? CardError { get; set; }
    public Branding? Branding { get; set; }
    public HostStatus Status { get; set; } = new();
}

/// <summary>Business edition's licence state (business/licence-flow.md §6): front and
/// centre, one line, never a blocker. State is raw - "licensed"/"grace"/"expired"/"trial"/
/// "trial_ended".</summary>
public sealed class BusinessStatus
{
    public bool Active { get; set; }
    public string State { get; set; } = "";
    public string Edition { get; set; } = "business";
    /// <summary>The company name the licence/trial is for. Shown with the state.</summary>
    public string? Company { get; set; }
    public string? Site { get; set; }
    public string? Licence { get; set; }
    public int Seats { get; set; }
    public int Hosts { get; set; }
    public long Expires { get; set; }
    public long GraceUntil { get; set; }
    /// <summary>The signer's prepared line for this state.</summary>
    public string? Message { get; set; }

    /// <summary>
    /// The date is formatted with the current culture's month names in local time.
    /// </summary>
    private static string Day(long unix)
    {
        var d = DateTimeOffset.FromUnixTimeSeconds(unix);
        return d.ToLocalTime().ToString("d MMM yyyy");
    }

    public string Line
    {
        get
        {
            // The company is added only when it is non-empty, so a missing company leaves
            // "Business edition" on its own.
            var head = "Business edition" + (string.IsNullOrEmpty(Company) ? "" : " — " + Company);
            // An unknown or empty State falls back to the bare head, so a state added later still
            // produces a line rather than throwing.
            return State switch
            {
                "licensed" => head + " — expires " + Day(Expires),
                "grace" => $"{head} — expired {Day(Expires)}, grace until {Day(GraceUntil)}",
                "trial" => head + " — trial, expires " + Day(Expires),
                "expired" => head + " — licence expired " + Day(Expires),
                "trial_ended" => head + " — trial ended " + Day(Expires),
                _ => head,
            };
        }
    }
}

public sealed class SiteCardInfo
{
    public string Name { get; set; } = "";
    public string Company { get; set; } = "";
    public string Site { get; set; } = "";
    /// <summary>
    /// Unix seconds. Expired is sent separately and is not derived from this value here.
    /// </summary>
    public long Exp { get; set; }
    public bool Expired { get; set; }
}

/// <summary>Business edition status: the site's licence line, the device's own copy of the
/// site's card, LAN discovery state and the device key.</summary>
public sealed class BusinessInfo
{
    public BusinessStatus? Status { get; set; }
    public SiteCardInfo? Card { get; set; }
    /// <summary>One-line LAN discovery state for the menu's identity submenu.</summary>
    public string? Discovery { get; set; }
    /// <summary>What the Obletia ID flow decodes for this device's own site +
    /// identity (business/device-ids.md). Empty means no site yet.</summary>
    public string DeviceKey { get; set; } = "";
}

/// <summary>One live computer from the site's signed inventory: Addr is the ENDPOINT
/// code to dial for a static connection.</summary>
public sealed class LanComputer
{
    public string Name { get; set; } = "";
    public string? Site { get; set; }
    public string Addr { get; set; } = "";
    /// <summary>True when the row's site is MY site - whether this computer is mine to
    /// dial on the LAN, or I phone out.</summary>
    public bool SameSite { get; set; }
    /// <summary>The backend's last-seen verdict (business/device-inventory.md).</summary>
    public bool Online { get; set; }
    /// <summary>
    /// Unix seconds.
    /// </summary>
    public long LastSeen { get; set; }
    public string Pub { get; set; } = "";
}

/// <summary>The host's own encoder/sender snapshot on the wire's Stats tick.</summary>
public sealed class HostVideoStats
{
    public int Protocol { get; set; }
    public string? Encoder { get; set; }
    public int Kbps { get; set; }
    public int Fps { get; set; }
    public int MaxWidth { get; set; }
    public int SendKbps { get; set; }
    public double SendFps { get; set; }
    public double SendDelayMs { get; set; }
    public double RttMs { get; set; }
    public double LossPct { get; set; }
    public long Sent { get; set; }
    public long Dropped { get; set; }
    public long Cancelled { get; set; }
    public long Keyframes { get; set; }
    public long KeyRequests { get; set; }
    public string? Reason { get; set; }
}

/// <summary>One row of the view window's performance readout - protocol, codec, and
/// live fps/bitrate. Host comes off the wire's Stats message.</summary>
public sealed class ViewStats
{
    public string Path { get; set; } = "";
    public string Codec { get; set; } = "";
    public int Protocol { get; set; }
    public double FpsIn { get; set; }
    public double FpsOut { get; set; }
    public double KbpsIn { get; set; }
    public double RttMs { get; set; }
    /// <summary>Stream latency: encode to local display, p50...</summary>
    public double LatencyMs { get; set; }
    /// <summary>...and p95 over the same window.</summary>
    public double LatencyP95Ms { get; set; }
    /// <summary>Cumulative frames THE VIEWER received off the wire.</summary>
    public long FramesIn { get; set; }
    /// <summary>Cumulative frames the VIEWER handed to its own window.</summary>
    public long Delivered { get; set; }
    /// <summary>Cumulative frames this client never showed.</summary>
    public long Dropped { get; set; }
    /// <summary>Late deliveries a newer frame replaced while the native layer waited for
    /// the next refresh.</summary>
    public long Cancelled { get; set; }
    /// <summary>Sequence gaps: display frames this receiver never got.</summary>
    public long Gaps { get; set; }
    /// <summary>Cumulative frames that arrived flagged keyframe.</summary>
    public long Keyframes { get; set; }
    /// <summary>Cumulative ask-for-keyframe requests this receiver fired.</summary>
    public long KeyRequests { get; set; }
    /// <summary>A sequence gap was seen and no later keyframe has cleared it.</summary>
    public bool WaitingKey { get; set; }
    /// <summary>Observed gap-to-keyframe recovery: count since open.</summary>
    public long Recoveries { get; set; }
    /// <summary>Worst recovery in that window, ms.</summary>
    public double RecoverMaxMs { get; set; }
    /// <summary>The host's own encoder/sender snapshot on the wire's Stats tick - null
    /// from a host that sends none.</summary>
    public HostVideoStats? Host { get; set; }
    /// <summary>Drops at the client's pipe writer (queue full or closed).</summary>
    public long PipeDropped { get; set; }
}
