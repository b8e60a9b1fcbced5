namespace Obletia.App.Views;

/// <summary>
/// ⌘ from a Mac on a Windows host. ⌘ held with another key is Ctrl there (⌘C copies); ⌘ tapped
/// alone is the Windows key. Which one it is shows only at the next key, so a ⌘ down is held
/// back until then, or until the ⌘ comes up again. Codes are HID usages; other keys pass as
/// they are.
/// </summary>
public sealed class CommandKeys
{
    const uint LeftCtrl = 0xe0, LeftGui = 0xe3, RightCtrl = 0xe4, RightGui = 0xe7;

    /// <summary>What became of each ⌘ key (left, right) that is down.</summary>
    enum Held { None, Waiting, Ctrl }
    readonly Held[] _held = new Held[2];

    /// <summary>Off: every key passes as it is.</summary>
    public bool Enabled { get; set; }

    /// <summary>The key events to send for one local key event.</summary>
    public IEnumerable<(uint Code, bool Down)> Map(uint code, bool down)
    {
        var events = new List<(uint Code, bool Down)>();
        if (!Enabled)
        {
            events.Add((code, down));
            return events;
        }
        if (code is LeftGui or RightGui)
        {
            int i = code == LeftGui ? 0 : 1;
            if (down)
            {
                // A repeat of a ⌘ already down changes nothing.
                if (_held[i] == Held.None) _held[i] = Held.Waiting;
                return events;
            }
            switch (_held[i])
            {
                case Held.Waiting:      // tapped alone: the Windows key, down and up
                    events.Add((code, true));
                    events.Add((code, false));
                    break;
                case Held.Ctrl:
                    events.Add((code == LeftGui ? LeftCtrl : RightCtrl, false));
                    break;
                default:                // its down came before this mapping knew of it
                    events.Add((code, false));
                    break;
            }
            _held[i] = Held.None;
            return events;
        }
        // Another key goes down while ⌘ waits: the ⌘ was Ctrl.
        if (down)
        {
            for (int i = 0; i < _held.Length; i++)
            {
                if (_held[i] != Held.Waiting) continue;
                events.Add((i == 0 ? LeftCtrl : RightCtrl, true));
                _held[i] = Held.Ctrl;
            }
        }
        events.Add((code, down));
        return events;
    }

    /// <summary>Forgets what is held; the caller sends the key-ups itself.</summary>
    public void Release() => Array.Clear(_held);
}
