/*
 * Pins the Core rules down through their outputs alone: key names to USB HID usages, the byte
 * layout of an input record, when a screen wait speaks, and how plan, business and guest texts
 * read. Every test builds a value, feeds it a fixed clock where time matters, and checks the
 * result, so each stays deterministic.
 */
using System.Buffers.Binary;
using Obletia.Core;

namespace Obletia.Tests;

/// <summary>The Core rules the jobs rest on.</summary>
public class CoreRulesTests {
    [Theory]
    [InlineData("A", 0x04u)]
    [InlineData("Digit1", 0x1eu)]
    [InlineData("Digit0", 0x27u)]
    [InlineData("F12", 0x45u)]
    [InlineData("F13", 0x68u)]
    [InlineData("NumPad1", 0x59u)]
    [InlineData("NumPad0", 0x62u)]
    public void KeyMap_gives_the_usb_usage(string key, uint usage) => Assert.Equal(usage, KeyMap.ToHid(key));

    /// <summary>
    /// With the swap on, each side's Command and Control trade usages, while ordinary keys pass
    /// through unchanged.
    /// </summary>
    [Fact]
    public void KeyMap_swaps_command_and_control_both_ways_and_knows_no_other_names() {
        // 0xe0 is the HID Left Control usage, so MetaLeft lands on Control.
        Assert.Equal(0xe0u, KeyMap.ToHid("MetaLeft", swapCommandControl: true));
        Assert.Equal(0xe7u, KeyMap.ToHid("ControlRight", swapCommandControl: true));
        Assert.Equal(0x04u, KeyMap.ToHid("A", swapCommandControl: true));
        // An unmapped name yields null rather than a guessed code.
        Assert.Null(KeyMap.ToHid("Fn"));
    }

    /// <summary>
    /// Fields are read back at fixed offsets, so any change to the layout shows here.
    /// </summary>
    [Fact]
    public void An_input_record_is_32_big_endian_bytes_and_its_text() {
        byte[] m = MediaClient.EncodeInput(new InputEvent { T = "button", Down = true, Btn = 1, Mon = 2, X = 0.5, Y = 0.25, Dy = -40, Code = 0x2c, Text = "é" });
        // The two bytes past the 32-byte record are "é" encoded in UTF-8.
        Assert.Equal(32 + 2, m.Length);
        // Byte 1 is the event kind, and bytes 2 and 3 carry Down and Btn.
        Assert.Equal(new byte[] { (byte)'I', 2, 1, 1 }, m[..4]);
        Assert.Equal(2, BinaryPrimitives.ReadUInt16BigEndian(m.AsSpan(4)));
        Assert.Equal(2, BinaryPrimitives.ReadUInt16BigEndian(m.AsSpan(6)));
        Assert.Equal(0.5f, BinaryPrimitives.ReadSingleBigEndian(m.AsSpan(8)));
        Assert.Equal(0.25f, BinaryPrimitives.ReadSingleBigEndian(m.AsSpan(12)));
        // Offset 20 holds Dy, so offset 16 is skipped here.
        Assert.Equal(-40f, BinaryPrimitives.ReadSingleBigEndian(m.AsSpan(20)));
        Assert.Equal(0x2cu, BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(24)));
        // An unknown kind encodes as kind 0 instead of failing.
        Assert.Equal(0, MediaClient.EncodeInput(new InputEvent { T = "wiggle" })[1]);
    }

    /// <summary>
    /// The wait stays blank for the first moments, then names the wait, and later offers actions.
    /// </summary>
    [Fact]
    public void A_screen_wait_stays_quiet_then_explains_then_offers_retry_and_clears_with_a_picture() {
        DateTime t0 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        ScreenWait w = new(" ", t0);
        Assert.Same(ScreenWaitView.None, w.View(t0.AddMilliseconds(500)));
        ScreenWaitView waiting = w.View(t0.AddSeconds(2));
        Assert.Equal(("Waiting for the computer's screen…", true, false), (waiting.Title, waiting.Busy, waiting.Actions));
        // By 21 seconds, Actions turns true.
        Assert.True(w.View(t0.AddSeconds(21)).Actions);

        // A host report replaces the generic title with its reason.
        w.OnHost(ScreenWait.Locked, "", "", t0);
        Assert.Equal("the computer is locked", w.View(t0.AddSeconds(1)).Title);
        w.OnPicture();
        // A picture clears the wait even long after the retry point.
        Assert.Same(ScreenWaitView.None, w.View(t0.AddSeconds(30)));
    }

    [Fact]
    public void A_plan_summary_counts_down_a_pass_and_tells_an_annual_plan_apart() {
        DateTimeOffset now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
        long In(TimeSpan d) => (now + d).ToUnixTimeSeconds();
        // 71 hours reads as 2 days, so days are counted down whole.
        Assert.Contains("2 days left", new PlanInfo { Name = "Pass", Kind = "pass", Expires = In(TimeSpan.FromHours(71)) }.Summary(now));
        // Even 30 seconds still reads 1 minute.
        Assert.Contains("1 minutes left", new PlanInfo { Name = "Pass", Kind = "pass", Expires = In(TimeSpan.FromSeconds(30)) }.Summary(now));
        Assert.Contains("ended", new PlanInfo { Name = "Pass", Kind = "pass", Expires = In(-TimeSpan.FromDays(1)) }.Summary(now));
        Assert.Contains("· renews", new PlanInfo { Name = "Pro", Kind = "annual", Renews = true, PaidUntil = In(TimeSpan.FromDays(90)) }.Summary(now));
        // A monthly plan with no name or dates falls back to the bare word.
        Assert.Equal("Plan", new PlanInfo { Kind = "monthly" }.Summary(now));
    }

    [Fact]
    public void A_plan_ends_soon_only_as_a_short_pass_or_a_plan_that_does_not_renew() {
        DateTimeOffset now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
        long In(double days) => (now + TimeSpan.FromDays(days)).ToUnixTimeSeconds();
        // A pass ends soon at 1 day out, but not at 3.
        Assert.True(new PlanInfo { Kind = "pass", Expires = In(1) }.EndingSoon(now));
        Assert.False(new PlanInfo { Kind = "pass", Expires = In(3) }.EndingSoon(now));
        // A non-renewing monthly plan counts at 10 days out, while a renewing annual one never
        // does.
        Assert.True(new PlanInfo { Kind = "monthly", PaidUntil = In(10) }.EndingSoon(now));
        Assert.False(new PlanInfo { Kind = "annual", Renews = true, PaidUntil = In(10) }.EndingSoon(now));
        // A free plan is never ending soon.
        Assert.False(new PlanInfo { Kind = "free", PaidUntil = In(1) }.EndingSoon(now));
    }

    [Fact]
    public void The_business_line_names_the_company_and_the_state() {
        long exp = new DateTimeOffset(2026, 3, 15, 12, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        Assert.StartsWith("Business edition — Acme — expires ", new BusinessStatus { State = "licensed", Company = "Acme", Expires = exp }.Line);
        Assert.Contains("grace until", new BusinessStatus { State = "grace", Expires = exp, GraceUntil = exp }.Line);
        // An empty state drops the company and expiry parts.
        Assert.Equal("Business edition", new BusinessStatus { State = "" }.Line);
    }

    /// <summary>
    /// 61 seconds rounds up to 2 minutes, and even 0 reads 1 minute.
    /// </summary>
    [Theory]
    [InlineData(61, "2 minutes")]
    [InlineData(60, "1 minute")]
    [InlineData(0, "1 minute")]
    public void The_guest_notice_rounds_up_to_whole_minutes(int seconds, string said) =>
        Assert.EndsWith($"free session ({said})", Prompt.GuestNotice(seconds));
}
