using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Obletia.Core;

namespace Obletia.App.Views;

/// <summary>
/// Gets the user's attention when a new chat message arrives somewhere they might not be looking:
/// a desktop notification, the window brought forward, and a bubble on the CUSTOMER's side.
/// Any failure is ignored.
/// </summary>
public static class ChatAttention
{
    /// <summary>
    /// A message for the customer arrived. When the window is away (minimized or not active) a desktop
    /// notification goes out and the window comes forward; when the customer is away or the chat is
    /// not in view, a bubble slides in bottom-right and clicking it opens the chat.
    /// </summary>
    public static void Customer(Window w, string from, string text, bool inView, Action openChat)
    {
        // A window counts as away when it is minimized or simply not the active one.
        bool away = w.WindowState == WindowState.Minimized || !w.IsActive;
        if (!away && inView) return;      // the window is right there — the panel's own read-out is enough
        if (away)
        { DesktopNotify.Show(from + " (Obletia)", text); BringForward(w); }
        // A bubble appears whenever the user is away, or the chat panel is out of view inside an
        // active window.
        if (away || !inView)
            // From view inside the window there's no bubble — the panel IS on screen and
            // says it itself.
            ChatBubble.Show(w, from, text, () => { BringForward(w); openChat(); });
    }

    /// <summary>A technician wrote while Obletia's window isn't in front: a real desktop
    /// notification (SPEC §14).</summary>
    public static void Technician(Window? w, string from, string text)
    {
        // No window means no notification. An active, non-minimized window gets none either.
        if (w == null || (w.IsActive && w.WindowState != WindowState.Minimized)) return;
        DesktopNotify.Show(from + " (Obletia)", text);
    }

    /// <summary>Pulls a Obletia window up in front: restores it, shows and activates it, and makes it
    /// topmost for a moment.</summary>
    public static void BringForward(Window w)
    {
        try
        {
            // The window restores to maximized or normal, following the saved preference, not
            // always to normal.
            if (w.WindowState == WindowState.Minimized) w.WindowState = AppPrefs.Current.WindowMaximized ? WindowState.Maximized : WindowState.Normal;
            if (!w.IsVisible) w.Show();
            w.Activate();
            // Topmost is set only briefly (600 ms) to lift the window above others. A window that
            // was already topmost is left as it is.
            if (!w.Topmost)
            { w.Topmost = true; DispatcherTimer.RunOnce(() => w.Topmost = false, TimeSpan.FromMilliseconds(600)); }
        }
        catch { }
    }
}
