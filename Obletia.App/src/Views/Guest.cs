/*
 * Resolves guest-session limits by reading Id, EndsAt, Guest and LimitSeconds properties by
 * reflection from engine objects of any type, and checks fakes registered per id in two locked
 * dictionaries first. It also formats durations and the remaining daily free time as text.
 * GuestCountdown is a Border that starts hidden and holds an icon, a text block and an optional
 * sign-in link, and it re-renders on each one-second DispatcherTimer tick while an end time is
 * set. Setting EndsAt renders at once and starts the timer, while null stops it and hides the
 * control.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>Reads guest-session limits off the engine's objects. Fakes registered here take precedence over what the objects say.</summary>
public static class Guest
{
    /// <summary>
    /// Fifteen minutes; the prompt limit when neither a fake nor the prompt's own LimitSeconds
    /// supplies one, and FakePrompt's default.
    /// </summary>
    public const int DefaultLimitSeconds = 900;

    /// <summary>
    /// Fake end times keyed by session id and fake limits keyed by prompt id; each dictionary
    /// serves as its own lock object.
    /// </summary>
    static readonly Dictionary<string, long> FakeEnds = new();
    static readonly Dictionary<string, int> FakePrompts = new();

    public static void FakeSession(string sessionId, long endsAt)
    {
        // Indexer assignment replaces an earlier fake for the same id instead of throwing on a
        // duplicate.
        lock (FakeEnds) FakeEnds[sessionId] = endsAt;
    }

    public static void FakePrompt(string promptId, int limitSeconds = DefaultLimitSeconds)
    {
        lock (FakePrompts) FakePrompts[promptId] = limitSeconds;
    }

    public static void ClearFakes()
    {
        // The two locks are taken one after the other, never nested.
        lock (FakeEnds) FakeEnds.Clear();
        lock (FakePrompts) FakePrompts.Clear();
    }

    /// <summary>
    /// Matches a public instance property by case-insensitive name, so "id" or "ID" also work;
    /// gives null for a null object or a missing property.
    /// </summary>
    static object? Prop(object? o, string name) =>
        o?.GetType().GetProperty(name, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public)?.GetValue(o);

    /// <summary>
    /// Turns the numeric and date shapes an engine object may expose into Unix seconds: doubles
    /// truncate toward zero, so 1700000000.9 becomes 1700000000, and any other type, including
    /// strings, gives null.
    /// </summary>
    static long? AsLong(object? v) => v switch
    {
        long l => l,
        int i => i,
        double d => (long)d,
        DateTimeOffset dto => dto.ToUnixTimeSeconds(),
        DateTime dt => new DateTimeOffset(dt).ToUnixTimeSeconds(),
        _ => null,
    };

    /// <summary>When the session's guest time runs out, as Unix seconds; null for a session without a limit.</summary>
    public static long? EndsAt(object? session)
    {
        // A fake for the session's id wins even when it is zero or negative; only the real EndsAt
        // value is filtered.
        if (Prop(session, "Id") is string id)
        {
            lock (FakeEnds)
            {
                if (FakeEnds.TryGetValue(id, out var fake)) return fake;
            }
        }
        // Zero, negative or unreadable values mean no limit, so the caller gets null rather than
        // an end time at the Unix epoch.
        return AsLong(Prop(session, "EndsAt")) is { } end && end > 0 ? end : null;
    }

    /// <summary>Whether the prompt asks for a time-limited guest session, and how long that session may last.</summary>
    public static bool IsGuestPrompt(object? prompt, out int limitSeconds)
    {
        // Set before any return so the out value is always defined; a prompt that is not a guest
        // prompt leaves it at 900.
        limitSeconds = DefaultLimitSeconds;
        if (Prop(prompt, "Id") is string id)
        {
            lock (FakePrompts)
            {
                // A registered fake makes the prompt a guest prompt with the fake limit and skips
                // the Guest and LimitSeconds properties.
                if (FakePrompts.TryGetValue(id, out var fake)) { limitSeconds = fake; return true; }
            }
        }
        // The pattern accepts only a boxed true, so null, false or a property of another type all
        // count as not guest.
        var guest = Prop(prompt, "Guest") is true;
        // A positive LimitSeconds marks the prompt as guest on its own, even when Guest is false.
        if (AsLong(Prop(prompt, "LimitSeconds")) is { } limit && limit > 0)
        {
            limitSeconds = (int)limit;
            guest = true;
        }
        return guest;
    }

    public static string Minutes(int seconds)
    {
        // Below a minute the exact seconds are shown; negative input also lands here.
        if (seconds < 60) return $"{seconds} seconds";
        // Rounds up to whole minutes, so 60 gives "1 minute" and 61 gives "2 minutes".
        var minutes = (seconds + 59) / 60;
        return minutes == 1 ? "1 minute" : $"{minutes} minutes";
    }

    /// <summary>The free minutes left today once this session's time is taken off; null when there's no allowance or it has already reset.</summary>
    public static string? LeftToday(FreeTime? ft, long sessionSeconds, long now)
    {
        // No text when there is no allowance record, the allowance is zero, or now has reached the
        // reset time.
        if (ft is null || ft.AllowanceSeconds <= 0 || now >= ft.ResetsAt) return null;
        // Negative session lengths count as zero and the result is floored at zero: 1500 remaining
        // minus a 900-second session leaves 600, shown as "About 10 free minutes left today".
        var left = Math.Max(ft.RemainingSeconds - Math.Max(sessionSeconds, 0L), 0L);
        // Less than a minute left counts as used up; the allowance is printed in whole minutes, so
        // 3600 seconds reads as 60.
        if (left < 60) return $"Today's {ft.AllowanceSeconds / 60} free minutes are used up · they reset at midnight";
        return $"About {left / 60} free {(left / 60 == 1 ? "minute" : "minutes")} left today";
    }

    public static string Clock(TimeSpan left)
    {
        // Negative spans clamp to 0:00; minutes are not folded into hours, so 75 minutes 5 seconds
        // shows as "75:05".
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        return $"{(int)left.TotalMinutes}:{left.Seconds:00}";
    }
}

/// <summary>Shows how much time is left in a guest session.</summary>
public sealed partial class GuestCountdown : Border
{
    readonly TextBlock _text = new() { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold, FontSize = 12.5 };
    readonly TextBlock? _link;
    readonly PathIcon _icon;
    /// <summary>
    /// Ticks once a second on the UI thread, and every tick calls Render.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly bool _compact;
    /// <summary>
    /// Null while no countdown is set; the attach handler reads it to decide whether to restart the
    /// timer.
    /// </summary>
    long? _endsAt;

    /// <summary>Raised once when the time runs out.</summary>
    public event Action? Expired;
    /// <summary>
    /// Cleared whenever EndsAt changes, so a new end time can raise Expired again.
    /// </summary>
    bool _expiredRaised;

    /// <summary>compact = a smaller chip with no sign-in link.</summary>
    public GuestCountdown(Action? signIn = null, bool compact = false)
    {
        _compact = compact;
        CornerRadius = new CornerRadius(compact ? 7 : 9);
        BorderThickness = new Thickness(1);
        Padding = compact ? new Thickness(5, 0) : new Thickness(9, 4);
        VerticalAlignment = VerticalAlignment.Center;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = compact ? 3 : 6 };
        _icon = Ui.Icon("IconTimer", 14, Ui.Brush("BrandRedDark"));
        _icon.Width = _icon.Height = compact ? 11 : 14;
        row.Children.Add(_icon);
        if (compact) _text.FontSize = 11;
        row.Children.Add(_text);
        // The link exists only in the full-size chip and only when a sign-in action was passed.
        if (signIn is not null && !compact)
        {
            _link = new TextBlock { Text = "Sign in for unlimited", FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Brush("BrandRedDark"), TextDecorations = Avalonia.Media.TextDecorations.Underline, Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand) };
            // Marking the press handled stops it from bubbling on to the Border and its ancestors.
            _link.PointerPressed += (_, e) => { e.Handled = true; signIn(); };
            AutomationProperties.SetName(_link, "Sign in for unlimited sessions");
            row.Children.Add(new TextBlock { Text = "·", Foreground = Ui.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(_link);
        }
        Child = row;
        // Stays hidden until EndsAt gets a value.
        IsVisible = false;
        _timer.Tick += (_, _) => Render();
        // A detached chip stops ticking; reattaching resumes only while an end time is still set.
        DetachedFromVisualTree += (_, _) => _timer.Stop();
        AttachedToVisualTree += (_, _) => { if (_endsAt is not null) _timer.Start(); };
    }

    /// <summary>The moment the time runs out, as Unix seconds. Null hides the countdown again.</summary>
    public long? EndsAt
    {
        get => _endsAt;
        set
        {
            // Assigning the current value again does nothing, so an Expired already raised is not
            // re-armed.
            if (_endsAt == value) return;
            _endsAt = value;
            _expiredRaised = false;
            // Null stops and hides the chip but leaves the last text in place.
            if (value is null) { _timer.Stop(); IsVisible = false; return; }
            // Renders straight away so the first value appears without waiting for the first tick.
            Render();
            _timer.Start();
        }
    }

    /// <summary>Time remaining until EndsAt; zero when no end is set.</summary>
    public TimeSpan Left => _endsAt is { } e ? DateTimeOffset.FromUnixTimeSeconds(e) - DateTimeOffset.UtcNow : TimeSpan.Zero;

    public bool IsWarning { get; private set; }

    public string Text => _text.Text ?? "";

    public bool HasSignInLink => _link is not null;
}
