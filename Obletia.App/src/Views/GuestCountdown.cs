using System;
using Avalonia.Automation;

namespace Obletia.App.Views;

public sealed partial class GuestCountdown
{
    /// <summary>Shows the time left, turns to the warning look in the last two minutes, and raises
    /// Expired once when the time is up.</summary>
    public void Render()
    {
        if (_endsAt is null) { IsVisible = false; return; }
        var left = Left < TimeSpan.Zero ? TimeSpan.Zero : Left;
        var up = left == TimeSpan.Zero;
        _text.Text = up ? "Time's up" : _compact ? Guest.Clock(left) : $"Free session · {Guest.Clock(left)} left";
        IsWarning = left <= TimeSpan.FromMinutes(2);
        Background = Ui.Brush(IsWarning ? "WarnBg" : "BrandTint");
        BorderBrush = Ui.Brush(IsWarning ? "WarnLine" : "Line");
        _text.Foreground = _icon.Foreground = Ui.Brush(IsWarning ? "WarnInk" : "BrandRedDark");
        IsVisible = true;
        AutomationProperties.SetName(this, up ? "Free session: time's up" : $"Free session: {Guest.Clock(left)} left");
        if (!up) return;
        _timer.Stop();
        if (_expiredRaised) return;
        _expiredRaised = true;
        Expired?.Invoke();
    }
}
