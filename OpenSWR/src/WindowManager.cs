using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Sim;

/// The open windows and the carpark of minimised windows: focusing a window brings it
/// to the front, and up to twelve minimised windows stack in the carpark pane.
public sealed class WindowManager
{
    MainScreen screen;
    Control layer;
    /// <summary>
    /// A window stays in this map while minimised or hidden; only Close and Clear remove it.
    /// </summary>
    readonly Dictionary<WindowAddress, GameWindow> _open = new();  // every window, shown or not
    /// <summary>
    /// An empty slot holds the default address, so a default WindowAddress must never name a real
    /// window.
    /// </summary>
    readonly WindowAddress[] _slots = new WindowAddress[12];       // the carpark
    /// <summary>
    /// Index 0 is the window evicted when all twelve slots are full.
    /// </summary>
    readonly List<WindowAddress> _order = new();                   // oldest minimised first
    readonly WindowSlot[] _slotViews = new WindowSlot[12];
    /// <summary>
    /// Close removes windows from this list so ShowHidden never reveals a freed window.
    /// </summary>
    List<GameWindow> _hidden = new();                              // what the last hide-all hid
    public WindowManager(MainScreen screen, Control layer) { this.screen = screen; this.layer = layer; }

    /// The focused window.
    public GameWindow Focused { get; private set; }
    /// True while a saved workspace reopens: its windows rejoin with their saved
    /// positions and no open sounds.
    public bool Loading { get; set; } = false;

    public IEnumerable<GameWindow> Windows => _open.Values;
    public GameWindow Find(WindowAddress id) => _open.GetValueOrDefault(id);
    public bool IsMinimised(GameWindow w) => System.Array.IndexOf(_slots, w.Id) >= 0;

    /// Carpark slot tops for the two sides.
    static readonly int[] TopsA = [61, 83, 105, 127, 149, 171, 193, 214, 236, 258, 279, 301];
    static readonly int[] TopsE = [48, 72, 98, 122, 147, 172, 196, 221, 245, 270, 295, 319];
    /// <summary>
    /// Any side other than Owner.Alliance uses the left-hand column of slots.
    /// </summary>
    Rect2 SlotRect(int i) => screen.Side != Owner.Alliance
        ? new Rect2(21, TopsE[i], 54, 18)
        : new Rect2(544, TopsA[i], 62, 18);

    /// Brings a window to the front, opening it when it is not yet open.
    public T Open<T>(WindowAddress id, Func<T> create, int sound = 0) where T : GameWindow
    {
        if (_open.TryGetValue(id, out var existing))
        {
            // Opening a minimised window restores it from its slot instead of focusing it in
            // place.
            int slot = System.Array.IndexOf(_slots, id);
            if (slot >= 0) Restore(slot);
            else Focus(existing);
            return (T)existing;
        }
        var window = create();
        _open[id] = window;
        layer.AddChild(window);
        if (sound != 0 && !Loading) Assets.PlayStrategy(sound);   // the saved workspace stays quiet
        Focus(window);
        return window;
    }

    /// Closes and discards a window, playing the close sound.
    public void Close(GameWindow w, bool sound = true)
    {
        // A second close of the same window does nothing.
        if (!_open.ContainsKey(w.Id)) return;
        (w as MessageWindow)?.Closing();
        _open.Remove(w.Id);
        if (sound) Assets.PlayStrategy(w.Kind switch
        {
            1 => 605,
            4 or (>= 9 and <= 11) => 607,
            _ => 0,
        });
        int slot = System.Array.IndexOf(_slots, w.Id);
        if (slot >= 0) FreeSlot(slot);
        _hidden.Remove(w);
        w.QueueFree();
        // Focus is cleared before FocusTop so the freed window is never redrawn as focused.
        if (Focused == w) Focused = null;
        FocusTop();
        if (w is MessageWindow) screen.MessageWindowClosed();
    }

    /// Brings a window to the front and focuses it. Minimised windows stay in the carpark.
    public void Focus(GameWindow w)
    {
        // A minimised window is never made visible or focused here; Restore frees the slot first.
        if (IsMinimised(w)) return;
        w.Visible = true;
        w.MoveToFront();
        SetFocus(w);
    }
    void SetFocus(GameWindow w)
    {
        var last = Focused; Focused = w;
        // Both the old and the new window redraw because their shading depends on focus.
        if (last != w) { last?.QueueRedraw(); w?.QueueRedraw(); }  // shade levels change
    }
    void FocusTop() => SetFocus(Stack().LastOrDefault());

    /// The visible, unminimised windows back to front.
    List<GameWindow> Stack() =>
        layer.GetChildren().OfType<GameWindow>().Where(w => _open.ContainsValue(w) && w.Visible && !IsMinimised(w)).ToList();

    /// Minimises a window into the carpark pane.
    public void Minimise(GameWindow w)
    {
        Assets.PlayStrategy(screen.Side == Owner.Alliance ? 611 : 610);
        int slot = System.Array.IndexOf(_slots, w.Id);
        // A window already in a slot keeps that slot; otherwise it takes the lowest free one.
        if (slot < 0) slot = System.Array.IndexOf(_slots, default(WindowAddress));   // first free slot
        if (slot < 0)   // a full carpark: the oldest makes room
        {
            var old = _order[0];
            slot = System.Array.IndexOf(_slots, old);
            // The oldest window is closed silently, which also frees its slot for reuse.
            if (_open.TryGetValue(old, out var ow)) Close(ow, false);
        }
        // Zoom towards the slot, hiding the window when the animation ends.
        var slotRect = SlotRect(slot);
        screen.Zoom(w.GetGlobalRect(), new Rect2(layer.GetGlobalRect().Position + slotRect.Position, slotRect.Size),
            () => { if (GodotObject.IsInstanceValid(w) && IsMinimised(w)) w.Visible = false; });
        // The slot is taken at once, not when the zoom ends, so the window counts as minimised
        // from now.
        PlaceInSlot(w, slot);
    }

    /// Puts a window into a carpark slot, hiding it at once when asked.
    void PlaceInSlot(GameWindow w, int slot, bool hide = false)
    {
        // The window moves to the newest end of the order even if it was already listed.
        _order.Remove(w.Id); _order.Add(w.Id);
        _slots[slot] = w.Id;
        if (hide) w.Visible = false;
        var target = w.System ?? (w.Subject != null && screen.Game != null
            ? Knowledge.Location(screen.Game, w.Subject, screen.Side)
            : null);
        var view = new WindowSlot(this, slot, w.Icon, target == null ? "" : screen.ObjectName(target));
        var slotRect = SlotRect(slot);
        view.Position = slotRect.Position; view.Size = slotRect.Size;
        // Any earlier view in this slot is freed so only one view per slot remains.
        _slotViews[slot]?.QueueFree();
        _slotViews[slot] = view;
        layer.AddChild(view);
        // Slot views sit behind every window in the layer.
        layer.MoveChild(view, 0);
        // If the window being minimised had focus, focus passes to the top remaining window.
        if (Focused == w) FocusTop();
    }

    /// Restores a minimised window in the zoom animation.
    public void Restore(int slot)
    {
        if (!_open.TryGetValue(_slots[slot], out var w)) return;
        Assets.PlayStrategy(screen.Side == Owner.Alliance ? 613 : 612);
        var slotRect = SlotRect(slot);
        // The slot is freed before the zoom, so the window stops counting as minimised at once.
        FreeSlot(slot);
        screen.Zoom(new Rect2(layer.GetGlobalRect().Position + slotRect.Position, slotRect.Size), w.GetGlobalRect(),
            () => { if (GodotObject.IsInstanceValid(w) && !IsMinimised(w)) Focus(w); });
    }

    void FreeSlot(int slot)
    {
        _order.Remove(_slots[slot]);
        _slots[slot] = default;
        _slotViews[slot]?.QueueFree();
        _slotViews[slot] = null;
    }

    /// Closes every unminimised window, minimised ones stay.
    public void CloseUnminimised()
    {
        foreach (var w in _open.Values.Where(w => !IsMinimised(w)).ToList()) Close(w);
    }

    /// Steps the focus through the windows: forward-tab brings the window at the back
    /// to the front, back-tab sends the front window to the back.
    public void Cycle(bool back)
    {
        var stack = Stack();
        if (stack.Count < 2) return;
        // Back-tab sends the front window to the back and focuses the new top; forward-tab focuses
        // the back window, which Focus moves to the front.
        if (back) { layer.MoveChild(stack[^1], 0); FocusTop(); }
        else Focus(stack[0]);
    }

    /// Hides every visible window, minimised ones keep their slots. Showing again
    /// restores what was hidden.
    public void HideAll()
    {
        _hidden = _open.Values.Where(w => w.Visible).ToList();
        foreach (var w in _hidden) w.Visible = false;
    }

    /// Brings back what the last hide-all hid. What opened in between is left alone.
    public void ShowHidden()
    {
        // Windows closed or minimised since the hide are skipped.
        foreach (var w in _hidden.Where(w => _open.ContainsValue(w) && !IsMinimised(w))) w.Visible = true;
        _hidden = new List<GameWindow>();
    }

    /// The workspace to save: the unminimised windows back to front, then the minimised
    /// ones oldest first with their slots.
    public List<SavedWindow> Snapshot()
    {
        var shown = layer.GetChildren().OfType<GameWindow>().Where(w => _open.ContainsValue(w) && !IsMinimised(w));
        var saved = new List<SavedWindow>();
        // A slot of -1 marks a window that was not minimised.
        saved.AddRange(shown.Select(w => new SavedWindow(w.Id.Kind, w.Id.Index, (int)w.Position.X, (int)w.Position.Y, -1)));
        saved.AddRange(_order.Where(_open.ContainsKey).Select(id =>
            new SavedWindow(id.Kind, id.Index, (int)_open[id].Position.X, (int)_open[id].Position.Y, System.Array.IndexOf(_slots, id))));
        return saved;
    }

    /// Reopens a saved workspace in its original places: windows rejoin one by one,
    /// minimised ones straight into the carpark.
    public void Reopen(IEnumerable<SavedWindow> saved, Func<SavedWindow, GameWindow> open)
    {
        Loading = true;
        try
        {
            foreach (var s in saved)
            {
                var id = new WindowAddress(s.Kind, s.Index);
                if (_open.ContainsKey(id)) continue;
                // An opener that returns null or a window with another address skips that entry.
                if (open(s) is not { } w || w.Id != id) continue;
                w.Position = new Vector2(s.X, s.Y);
                // An out-of-range or already-taken slot leaves the window open instead of
                // minimised.
                if (s.Slot is >= 0 and < 12 && _slots[s.Slot] == default) PlaceInSlot(w, s.Slot, true);
            }
            FocusTop();
        }
        finally { Loading = false; }
    }

    /// Closes everything, the carpark included.
    public void Clear()
    {
        // The slot loop below still runs on the emptied map, and FreeSlot works on empty slots
        // too.
        foreach (var w in _open.Values) w.QueueFree();
        _open.Clear();
        for (int i = 0; i < 12; i++) FreeSlot(i);
        _hidden = new List<GameWindow>();
        Focused = null;
    }

    /// The topmost window under a point in global coordinates.
    public GameWindow WindowAt(Vector2 global) => Stack().LastOrDefault(w => w.GetGlobalRect().HasPoint(global));
    /// Re-reads every open window's values.
    public void Refresh()
    {
        foreach (var w in _open.Values) w.Refresh();
    }

    /// Where a sector window opens: the left or the right slot, per side.
    Vector2 SectorSlot(int right) => screen.Side == Owner.Alliance
        ? (right == 0 ? new Vector2(60, 35) : new Vector2(300, 35))
        : (right == 0 ? new Vector2(120, 40) : new Vector2(365, 40));

    /// Brings a sector window to the front, opening one when none is open, at the slot
    /// the layout rule picks; with two open, the one in that slot makes way.
    public SectorWindow OpenSector(Sector sector)
    {
        var id = new WindowAddress(1, (int)sector.Definition.Common.Index);
        // An already open sector window only comes to the front; no layout is redone.
        if (_open.TryGetValue(id, out var existing)) return Open(id, () => (SectorWindow)existing);
        var open = _open.Values.OfType<SectorWindow>().ToList();
        // Any sector window not at the left position counts as being in the right slot.
        var right = open.Select(w => w.Position == SectorSlot(0) ? 0 : 1).ToList();
        int slot = ScreenViews.SectorSlot(sector, right);
        if (open.Count >= 2)   // a third window replaces the one in that slot
        {
            // With two already open, the window at the chosen position closes silently to make
            // room.
            var old = open.FirstOrDefault(w => w.Position == SectorSlot(slot));
            if (old != null) Close(old, false);
        }
        return Open(id, () => new SectorWindow(screen, id, sector) { Position = SectorSlot(slot) }, 604);
    }

    /// Moves a sector window to the other slot, closing the other sector window.
    public void SwapSector(SectorWindow w)
    {
        int other = w.Position == SectorSlot(0) ? 1 : 0;
        // Any other sector window is closed, even if it is not in the target slot.
        var blocker = _open.Values.OfType<SectorWindow>().FirstOrDefault(x => x != w);
        if (blocker != null) Close(blocker, sound: true);
        w.Position = SectorSlot(other);
    }
}
