/*
 * Opens the whole window headless through AppWindow and checks how it is wired together. The home
 * view lands in the window, and the big switch reaches the engine. Ctrl+B reaches the technician
 * view, closing saves the window width and stops the child engine, and the quick-support self-test
 * runs against the StandIn executable. Most tests dispose AppWindow with await using. The closing
 * test disposes it by hand so it can check what is left afterwards.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Headless;
using Avalonia.Input;
using Obletia.App;
using Obletia.App.Views;
using Obletia.Core;

namespace Obletia.Tests;

public class MainWindowTests {
    [AvaloniaFact]
    public async Task The_window_reaches_home_with_the_status_subscribe_returned() {
        await using AppWindow app = await AppWindow.OpenAsync();
        Assert.Same(app.Window, Avalonia.Controls.TopLevel.GetTopLevel(app.Window.Home));
        // Privacy is ready as soon as OpenAsync returns, already holding the status that subscribe
        // gave it.
        Assert.False(app.Window.Privacy!.Status.AllowIncoming);
        Assert.Equal("OFF", app.Window.Privacy.SwitchLabel);
    }

    [AvaloniaFact]
    public async Task The_big_switch_turns_access_on_through_the_engine() {
        await using AppWindow app = await AppWindow.OpenAsync();
        var privacy = app.Window.Privacy!;
        app.Click(privacy.Switch);
        // The click goes through the engine, so the new status is polled for rather than asserted
        // at once.
        await AppWindow.Until(() => privacy.Status.AllowIncoming);
        // The view shows the ID in three groups of three digits, while the engine keeps it as nine
        // bare digits.
        Assert.Matches("^[0-9]{3} [0-9]{3} [0-9]{3}$", privacy.IdText);
        HostStatus? st = await app.Window.Engine!.CallAsync<HostStatus>("host.status");
        Assert.True(st!.AllowIncoming);
    }

    [AvaloniaFact]
    public async Task Ctrl_B_reaches_the_technician_view_through_the_window() {
        await using AppWindow app = await AppWindow.OpenAsync();
        TechView tech = app.Window.Tech!;
        app.Window.ShowTech();
        // The state is read after ShowTech, so the shortcut is measured from the view as shown.
        bool before = tech.MenuCollapsed;
        app.Window.KeyPressQwerty(PhysicalKey.B, RawInputModifiers.Control);
        Assert.NotEqual(before, tech.MenuCollapsed);
        // Puts the menu back as it was, so the toggle leaves no change behind.
        tech.MenuCollapsed = before;
    }

    [AvaloniaFact]
    public async Task Closing_keeps_the_window_size_and_stops_the_engine_it_started() {
        AppWindow app = await AppWindow.OpenAsync();
        // The engine's handle is taken while the window is still open, so the test can wait for
        // that exact process to exit after disposal.
        using var engine = System.Diagnostics.Process.GetProcessById(EngineHost.ChildPid!.Value);
        app.Window.Width = 1111;
        // The width is only trusted once layout has applied it to ClientSize; the saved value is
        // then checked against 1111.
        await AppWindow.Until(() => app.Window.ClientSize.Width == 1111);
        await app.DisposeAsync();
        Assert.Equal(1111, AppPrefs.Load().WindowWidth);
        // The engine process that the window started must exit within 5000 ms of the window being
        // disposed.
        Assert.True(engine.WaitForExit(5000));
    }

    [Fact]
    public void The_quicksupport_self_test_passes_against_the_stand_in() {
        // Points the engine variable at the StandIn executable before Init, so the self-test
        // launches that engine.
        Environment.SetEnvironmentVariable("DORBENOR_ENGINE", StandIn.Exe);
        QuickSupport.Init(["--quicksupport"]);
        // Enabled is reset in finally, so a quick-support mode left on by Init does not outlast
        // this test, even when the self-test fails.
        try { Assert.Equal(0, QuickSupport.SelfTest()); }
        finally { QuickSupport.Enabled = false; }
    }
}
