using System;
using System.Collections.Generic;
using Godot;
using OpenSWR.Data;
using OpenSWR.Sim;

/// <summary>Generic window handle: a category (Kind; also its stacking layer) plus a per-category
/// index (eg an event's index into GameState.Battles).</summary>
public readonly record struct WindowAddress(int Kind, int Index = 0)
{
    /// <summary>
    /// Lets a bare category be passed where an address is expected, always with index 0.
    /// </summary>
    public static implicit operator WindowAddress(int kind) => new(kind); // Address.Star etc → index 0

    /// <summary>Kinds: the four finders (by their art's resource order), the message window, which
    /// also shows the advice, and the single windows; confirmations are numbered by a serial.</summary>
    public const int SpecInfo = 20, Finder = 21, SocSide = 22, SocInfo = 23,
        Planets = SpecInfo, Ships = Finder, SpecialForces = SocSide, Troops = SocInfo,
        Messages = 13, MessageWindow = Messages, Advice = Messages, Encyclopedia = 25,
        Mission = global::MissionWindow.WindowId, Production = ProductionWindow.WindowId, Confirm = 99;
}

/// <summary>A window in the centre panel. Frames its content with a close button unless Framed is
/// false; sub-windows also get a minimise button and a sector button. Exposes its context for the
/// chrome's right-click tactical menu (Subject/Icon → Assets.Sprites, Selection → the selection pipeline)</summary>
public abstract partial class GameWindow : Control
{
	protected readonly MainScreen Screen;
	protected GameState Game => Screen.Game;
	protected Owner Side => Screen.Side;
	protected bool A => Side == OpenSWR.Sim.Owner.Alliance;

    /// <summary>Register everything needed to draw this window</summary>
    protected GameWindow(MainScreen screen, WindowAddress id, Vector2 size)
	{ (Screen, Id, Size) = (screen, id, size); MouseFilter = MouseFilterEnum.Stop; ClipContents = true; }

    public override void _Ready()
    {
        // Unframed panes get no buttons at all; framed non-sub windows get only close.
        if (!Framed) return;
        // close at a 3px inset from the top-right; sub-windows add minimise to its left and the sector button top-left
        var close = Button(10108, 10109, (int)Size.X - 14 - 3, 3, () => Screen.Windows.Close(this, true));
        if (!SubWindow) return;
        Button(10253, 10254, close - 14, 3, () => Screen.Windows.Minimise(this));
        // open the sector of this window's star system
        Button(10209, 10208, 3, 3, () => { if (System is { } s) Screen.Windows.OpenSector(s.Sector); });
    }

    /// <summary>Add a KC red-up / yellow-down button at pane position (x,y) running command()</summary>
    protected int Button(ushort up, ushort down, int x, int y, Action command, int w = 14, int h = 14, AudioStream sound = null)
    {
        var b = new FrontButton { Up = Assets.Strategy(up), Down = Assets.Strategy(down), Command = command, Sound = sound };
        // Returns x rather than the button so callers can chain positions leftward.
        b.Place(x, y, w, h); AddChild(b); return x;
    }

    /// <summary>Window title:
    ///  sub-window: 5px black, centred over the frame's title bar.
    ///  otherwise: 4px light grey, centred.</summary>
    protected void DrawTitle()
    {
        if (SubWindow)
            Assets.DrawText(this, new Rect2(2, 2, Size.X - 4, 16), Title, 5, Colors.Black, TextFormat.CentredRow);
        else
            Assets.DrawText(this, new Rect2(2, 2, Size.X - 5, 14), Title, 4, new Color(240f / 255, 240 / 255f, 240 / 255f), TextFormat.CentredRow);
    }

    protected abstract string Title { get; }

    /// <summary>window id (kind + index); the kind is its stacking layer</summary>
    public WindowAddress Id { get; }
    public int Kind => Id.Kind;

    /// <summary>Set false on the drawn pane behaviours (SystemPanel) that layer into MainScreen's _Draw</summary>
    protected virtual bool Framed => true;
    protected virtual bool SubWindow => false;
    /// <summary>
    /// Draggability follows SubWindow unless overridden, since only sub-windows draw the top bar
    /// used as the handle.
    /// </summary>
    protected virtual bool Draggable => SubWindow; // the chrome moves it by its top bar
    public virtual StarSystem System => null; // a window's attached star system
    public virtual ushort Icon => 0; // the subject's icon index (resolved through Assets.Sprites for the right-click menu)
    public virtual GameObject Subject => System; // the right-click handler target
    public virtual List<(GameObject o, int idx)> Selection => // its current selection for that handler
        new List<(GameObject o, int idx)>();
    public virtual GameObject DestAt(Vector2 local) => null; // the destination object under a local point, if any
    public virtual GameObject MoveAt(Vector2 local) => null; // the move target under a local point, if any
    public virtual void SelectObject(GameObject o) { } // route a window's own list clicks to a selection
    public virtual void Refresh() => QueueRedraw(); // redraw against the (possibly loaded/changed) game

    /// <summary>Key handling: true = this window consumed the key. By default none are consumed.</summary>
    public virtual bool HandleKey(InputEventKey key) => false;

    /// <summary>Mouse input: any press raises this window; a draggable window is dragged by its top bar,
    /// clamped into the map rect; everything else goes to WindowInput.</summary>
    public override void _GuiInput(InputEvent e)
    {
        // Focus runs on every press, any button, before drag or WindowInput handling, so even a
        // press that starts a drag or hits content raises the window first.
        if (e is InputEventMouseButton b && b.Pressed) { Screen.Windows.Focus(this); // ALL window types raise
            // Only a left press in the top 19px starts a drag; other presses still fall through to
            // WindowInput below.
            if (Draggable && b.ButtonIndex == MouseButton.Left && b.Position.Y < 19) _drag = b.Position; }
        else if (e is InputEventMouseButton u && u.ButtonIndex == MouseButton.Left) _drag = null;
        else if (e is InputEventMouseMotion && _drag is { } d)
        {
            // The offset is the grab point within the window, so the window keeps the same spot
            // under the cursor; clamping keeps it fully inside the map rect, and a window larger
            // than the rect is pinned to the rect's far edge because Clamp's minimum exceeds its
            // maximum.
            var box = Screen.MapRect; var p = GetGlobalMousePosition() - d;
            Position = new Vector2(Mathf.Clamp(p.X, box.Position.X, box.End.X - Size.X), Mathf.Clamp(p.Y, box.Position.Y, box.End.Y - Size.Y));
            AcceptEvent(); return;
        }
        // Presses, releases and any motion outside a drag reach WindowInput, then are accepted so
        // nothing behind the window sees them.
        WindowInput(e); AcceptEvent();
    }

    /// <summary>
    /// Non-null only while a left-button drag from the top bar is active; cleared by the left
    /// release.
    /// </summary>
    Vector2? _drag;
    protected virtual void WindowInput(InputEvent e) { }
}
