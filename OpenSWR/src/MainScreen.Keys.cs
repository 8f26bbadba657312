using System;
using System.Linq;
using ColorRect = Godot.ColorRect;
using Control = Godot.Control;
using Godot;
using Input = Godot.Input;
using Node2D = Godot.Node2D;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;

public partial class MainScreen : Node2D
{
    /// <summary>Opens the Finder window with the given id, unless no game is loaded or that
    /// window is already open.</summary>
    internal void OpenFinder(int id)
    {
        if (_game == null || Windows.Find((WindowAddress)id) != null) return;
        // Opening closes the menu and every other view first, so the new window starts alone.
        _menu?.Close();
        Only(null);
        Windows.Open((WindowAddress)id, () => new FinderWindow(this, id));
    }

    /// <summary>Whether any Finder window is open.</summary>
    bool FinderOpen => Windows.Windows.Any(w => IsFinder(w.Kind));

    /// <summary>Open the encyclopedia on a game object or a definition; with neither it opens
    /// without an entry.</summary>
    internal void OpenEncyclopedia(GameObject o, uint definition)
    {
        if (_game == null || Windows.Find(WindowAddress.Encyclopedia) != null) return;
        _menu?.Close();
        Only(null);
        // With neither an object nor a nonzero definition there is no entry to look up.
        var entry = o == null && definition == 0
            ? null
            : EncyclopediaWindow.EntryOf(_game, o, definition, DisplayName);
        Windows.Open(WindowAddress.Encyclopedia, () => new EncyclopediaWindow(this, entry));
    }

    /// <summary>The accelerator a key press triggers, looked up in the accelerator table of
    /// TEXTCOMM.DLL, which is loaded on first use.</summary>
    static Accelerator? Accelerator(InputEventKey k)
    {
        // Decoded once and cached for all instances; a missing resource leaves an empty table, so
        // later lookups find nothing instead of failing.
        _accelerators ??= Assets.Module("TEXTCOMM.DLL").Find(new ResId((ushort)9, null), (ResId)(ushort)11) is { } a
                ? OpenSWR.Data.Accelerator.Decode(a.Data.Span)
                : [];
        // Letters and digits use their Godot keycode directly as the virtual-key code; any key not
        // listed maps to 0.
        var key = k.Keycode switch
        {
            >= Key.A and <= Key.Z or >= Key.Key0 and <= Key.Key9 => (ushort)k.Keycode,
            Key.Tab => (ushort)9,            // VK_TAB
            Key.KpAdd => (ushort)107,        // VK_ADD
            Key.KpSubtract => (ushort)109,   // VK_SUBTRACT
            _ => (ushort)0
        };
        // Prefer the typed character; when Unicode is zero or beyond a single UTF-16 unit, fall
        // back to the keycode only if it lies in the ASCII range, else pass NUL.
        char charCode = k.Unicode is > 0 and <= ushort.MaxValue ? (char)k.Unicode :
                        k.Keycode is > 0 and < (Key)128 ? (char)(ushort)k.Keycode : '\0';
        return OpenSWR.Data.Accelerator.Find(_accelerators, key, charCode,
                                k.ShiftPressed, k.CtrlPressed, k.AltPressed);
    }

    /// <summary>Offer a key to the windows: Alt+W closes the unminimised windows, Ctrl+Tab
    /// cycles them, then the focused window gets its own keys, and Esc closes it.</summary>
    bool WindowKey(InputEventKey k)
    {
        // Window-wide shortcuts are checked before the focused window, so that window can never
        // take Alt+W or Ctrl+Tab.
        if (k.AltPressed && k.Keycode == Key.W)
        {
            Windows.CloseUnminimised();
            CloseWait();
            return true;
        }
        if (k.CtrlPressed && k.Keycode == Key.Tab)
        {
            Windows.Cycle(k.ShiftPressed);
            return true;
        }
        var w = Windows.Focused;
        if (w == null) return false;
        if (w.HandleKey(k)) return true;
        // Escape closes the window only after its own handler declined the key.
        if (k.Keycode != Key.Escape) return false;
        Windows.Close(w, true);
        return true;
    }
}
