using Avalonia.Headless.XUnit;
using Obletia.App;
using Obletia.Core;

namespace Obletia.Tests;

public class MainWindowTests {
    [AvaloniaFact]
    public async Task The_window_reaches_home_with_the_status_subscribe_returned() {
        await using AppWindow app = await AppWindow.OpenAsync();
        Assert.Same(app.Window, Avalonia.Controls.TopLevel.GetTopLevel(app.Window.Home));
        Assert.False(app.Window.Privacy!.Status.AllowIncoming);
        Assert.Equal("OFF", app.Window.Privacy.SwitchLabel);
    }

    [AvaloniaFact]
    public async Task The_big_switch_turns_access_on_through_the_engine() {
        await using AppWindow app = await AppWindow.OpenAsync();
        var privacy = app.Window.Privacy!;
        app.Click(privacy.Switch);
        await AppWindow.Until(() => privacy.Status.AllowIncoming);
        Assert.Matches("^[0-9]{3} [0-9]{3} [0-9]{3}$", privacy.IdText);
        HostStatus? st = await app.Window.Engine!.CallAsync<HostStatus>("host.status");
        Assert.True(st!.AllowIncoming);
    }

    [Fact]
    public void The_quicksupport_self_test_passes_against_the_stand_in() {
        Environment.SetEnvironmentVariable("DORBENOR_ENGINE", StandIn.Exe);
        QuickSupport.Init(["--quicksupport"]);
        try { Assert.Equal(0, QuickSupport.SelfTest()); }
        finally { QuickSupport.Enabled = false; }
    }
}
