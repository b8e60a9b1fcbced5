/*
 * Translates browser physical key names into USB HID usage codes through one dictionary built
 * once, with an optional Command and Control swap at lookup time. Names not in the map give null.
 */
using System;
using System.Collections.Generic;

namespace Obletia.Core;

/// <summary>
/// Browser key names (event.code) to USB HID usages. Keys that travel as Unicode text go over the
/// "text" event instead; this map covers everything else.
/// </summary>
public static class KeyMap {
    private static Dictionary<string, uint> Build() {
        Dictionary<string, uint> m = new(StringComparer.Ordinal);
        // Letters map to consecutive usages from 0x04, so "C" gives 0x04 + 2 = 0x06.
        for (int i = 0; i < 26; i++) m[((char)('A' + i)).ToString()] = (uint)(0x04 + i);
        // Digit1 to Digit9 run 0x1e to 0x26, and Digit0 follows Digit9 at 0x27, so it is set on
        // its own.
        for (int i = 1; i <= 9; i++) m["Digit" + i] = (uint)(0x1d + i);
        m["Digit0"] = 0x27;
        (string, uint)[] fixedKeys = {
            ("Enter", 0x28), ("Escape", 0x29), ("Backspace", 0x2a), ("Tab", 0x2b), ("Space", 0x2c),
            ("Minus", 0x2d), ("Equal", 0x2e), ("BracketLeft", 0x2f), ("BracketRight", 0x30), ("Backslash", 0x31),
            ("Semicolon", 0x33), ("Quote", 0x34), ("Backquote", 0x35), ("Comma", 0x36), ("Period", 0x37), ("Slash", 0x38),
            ("CapsLock", 0x39),
            ("PrintScreen", 0x46), ("ScrollLock", 0x47), ("Pause", 0x48), ("Insert", 0x49), ("Home", 0x4a), ("PageUp", 0x4b),
            ("Delete", 0x4c), ("End", 0x4d), ("PageDown", 0x4e), ("ArrowRight", 0x4f), ("ArrowLeft", 0x50), ("ArrowDown", 0x51),
            ("ArrowUp", 0x52), ("NumLock", 0x53), ("NumPadDivide", 0x54), ("NumPadMultiply", 0x55), ("NumPadSubtract", 0x56),
            ("NumPadAdd", 0x57), ("NumPadEnter", 0x58), ("NumPad0", 0x62), ("NumPadDecimal", 0x63), ("IntlBackslash", 0x64),
            ("ContextMenu", 0x65), ("NumPadEqual", 0x67),
            ("ControlLeft", 0xe0), ("ShiftLeft", 0xe1), ("AltLeft", 0xe2), ("MetaLeft", 0xe3),
            ("ControlRight", 0xe4), ("ShiftRight", 0xe5), ("AltRight", 0xe6), ("MetaRight", 0xe7),
        };
        foreach ((string name, uint code) in fixedKeys) m[name] = code;
        // NumPad1 to NumPad9 run 0x59 to 0x61, just before NumPad0 at 0x62 from the fixed list.
        for (int i = 1; i <= 9; i++) m["NumPad" + i] = (uint)(0x58 + i);
        for (int i = 1; i <= 12; i++) m["F" + i] = (uint)(0x39 + i);
        // F1 to F12 sit at 0x3a to 0x45, while F13 to F24 restart at 0x68 (0x5b + 13).
        for (int i = 13; i <= 24; i++) m["F" + i] = (uint)(0x5b + i);
        return m;
    }

    /// <summary>
    /// Lookups use the ordinal comparer, so they are case-sensitive and "keya" finds nothing.
    /// </summary>
    private static readonly Dictionary<string, uint> Hid = Build();

    // Optionally swaps Command (meta) and Control on both sides.
    public static uint? ToHid(string physicalKey, bool swapCommandControl = false) {
        if (!Hid.TryGetValue(physicalKey, out uint code)) return null;
        // The swap runs both ways, so a swapped Control key reaches the host as meta; shift and
        // alt pass through unchanged.
        if (swapCommandControl) {
            code = code switch {
                0xe3 => 0xe0, // left meta -> left control
                0xe7 => 0xe4, // right meta -> right control
                0xe0 => 0xe3,
                0xe4 => 0xe7,
                _ => code,
            };
        }
        return code;
    }

    public static int Count => Hid.Count;
}
