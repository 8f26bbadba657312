/*
 * Shows a star system's fleets in a left-hand list, with a tabbed contents list and a cover panel
 * on the right. Expanded fleets have their ships listed just below them. Refresh rebuilds _rows
 * and _contents from ScreenViews and restores the selection by object rather than by index. It
 * also fills the presence masks that run in parallel with both lists and restyles the four tabs.
 * DrawRow and DrawContents paint the cells from those lists, while DrawCover and _Draw paint the
 * right-hand panel. Refresh does nothing until _Ready has created the tabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Sim;

public partial class FleetWindow : SystemWindow
{
    /// <summary>
    /// Left list of fleet and ship rows; _list below is the right-hand contents list. Both are
    /// assigned in _Ready.
    /// </summary>
    private CellList _fleets = null!;
    private CellList _list = null!;
    /// <summary>
    /// Fleets whose ships are shown in _rows; keyed by object so the state survives each rebuild of
    /// _rows.
    /// </summary>
    private readonly HashSet<GameObject> _expanded = new HashSet<GameObject>();
    /// <summary>
    /// Display order of the left list; Ship is false for a fleet row and true for a ship row
    /// beneath an expanded fleet.
    /// </summary>
    private List<(ViewObject Object, bool Ship)> _rows = new List<(ViewObject, bool)>();
    private List<ViewObject> _contents = new List<ViewObject>();
    /// <summary>
    /// Indexed in parallel with _rows; _contentMasks below is indexed in parallel with _contents.
    /// </summary>
    private Presence[] _masks = Array.Empty<Presence>();
    private Presence[] _contentMasks = Array.Empty<Presence>();

    /// <summary>
    /// Presence a selection needs for tabs 1 to 3 (read as TabPresence[i - 1]); tab 0 is never
    /// disabled.
    /// </summary>
    private static readonly Presence[] TabPresence = new[]
    {
        new Presence(true, false, false, false),
        new Presence(false, true, false, false),
        new Presence(false, false, true, false),
    };

    /// <summary>
    /// Static cache of cover panels by bitmap id, shared by every window; a failed load is stored
    /// as null and not retried.
    /// </summary>
    private static readonly Dictionary<int, Texture2D?> Panels = new Dictionary<int, Texture2D?>();

    public FleetWindow(MainScreen screen, WindowAddress id, StarSystem s)
        : base(screen, id, s, 10770, new Vector2(235, 304))
    {
    }

    public override ushort Icon => 10775;

    /// <summary>
    /// Tab ids 102 to 105 match tab indexes 0 to 3; Refresh sorts the 102 contents by name.
    /// </summary>
    private int _tab = 102;
    private readonly List<FrontButton> _tabs = new List<FrontButton>();

    public override void _Ready()
    {
        base._Ready();
        _fleets = List(new Rect2(4, 29, 91, 266), new Vector2(91, 50), 10699,
            i => _rows.ElementAtOrDefault(i).Object.Object, DrawRow, true);
        // Activating a fleet row toggles its expansion: if Remove returns false the fleet was
        // collapsed, so it is added. Ship rows ignore activation.
        _fleets.Activated = i =>
        {
            if (!_rows[i].Ship)
            {
                if (!_expanded.Remove(_rows[i].Object.Object))
                    _expanded.Add(_rows[i].Object.Object);
                Refresh();
            }
        };
        // A new fleet selection drops enemy rows where needed, then clears and rescrolls the
        // contents list before rebuilding it.
        _fleets.SelectionChanged = () =>
        {
            KeepPlayerSide();
            _list.Selected.Clear();
            _list.First = 0;
            Refresh();
        };
        _list = List(new Rect2(101, 127, 133, 164), new Vector2(125, 50), 10699,
            i => _contents.ElementAtOrDefault(i).Object, DrawContents, true);

        int[] bitmaps = { 14371, 14368, 14369, 14370 };
        for (int i = 0; i < 4; i++)
        {
            // The loop variable is copied so that each tab's callback keeps its own id. Capturing
            // i directly would give every callback 106 after the loop.
            int tab = 102 + i;
            _tabs.Add(Tab(100 + 32 * i, 96, 31, 28, 0, 0, bitmaps[i],
                () => { _tab = tab; _list.Selected.Clear(); _list.First = 0; Refresh(); }));
        }
        Active = _fleets;
        Refresh();
        if (_rows.Count > 0)
            _fleets.Select(0);
    }

    /// <summary>
    /// FleetList::GetRegionalView → FleetDescRec::GetDrawElement / FleetMemberList::GetDrawElementAt:
    /// each cell's GameObject, in display order (rows, then the selected fleet's members).
    /// </summary>
    protected override GameObject? ItemOf(CellList list, int i) =>
        list == _fleets ? _rows.ElementAtOrDefault(i).Object.Object : _contents.ElementAtOrDefault(i).Object;

    /// <summary>FleetList::SetUpdateVariables: with fleet rows but none of our own, the opposite skin.</summary>
    protected override Owner SkinOwner =>
        _rows.Any(r => !r.Ship)
            ? (_rows.Any(r => !r.Ship && r.Object.Owner == Side) ? Side : (Side != OpenSWR.Sim.Owner.Alliance ? OpenSWR.Sim.Owner.Alliance : OpenSWR.Sim.Owner.Empire))
            : base.SkinOwner;

    /// <summary>
    /// Only Fleet objects among the selected rows; ElementAtOrDefault tolerates an index past the
    /// end of _rows.
    /// </summary>
    private List<GameObject> SelectedFleets =>
        _fleets.Selected.Select(i => _rows.ElementAtOrDefault(i)).Where(r => r.Object.Object is Fleet).Select(r => r.Object.Object).ToList();

    /// <summary>
    /// Unlike SelectedFleets, this keeps selected ship rows too.
    /// </summary>
    private List<GameObject> SelectedRows =>
        _fleets.Selected.Where(i => i < _rows.Count).Select(i => _rows[i].Object.Object).ToList();

    /// <summary>FleetList::CheckPlayerSideSelection: enemy rows cannot join the selection.</summary>
    private void KeepPlayerSide()
    {
        // Enemy and stale rows are removed only when at least one own-side row is selected, so a
        // selection of enemy rows alone stays as it is.
        if (_fleets.Selected.Any(i => i < _rows.Count && _rows[i].Object.Owner == Side))
            _fleets.Selected.RemoveWhere(i => i >= _rows.Count || _rows[i].Object.Owner != Side);
    }

    public override void Refresh()
    {
        if (Screen.Game == null || _tabs.Count == 0)
            return;
        // Captured before _rows is replaced, because indexes change when fleets appear or
        // expansion changes.
        var selectedObjects = SelectedRows;
        _rows = new List<(ViewObject, bool)>();
        foreach (ViewObject f in ScreenViews.Fleets(Game!, Sys, Side))
        {
            _rows.Add((f, false));
            if (_expanded.Contains(f.Object))
                _rows.AddRange(ScreenViews.Ships(Game!, f.Object, Side).Select(s => (s, true)));
        }
        _fleets.Count = _rows.Count;
        _masks = _rows.Select(r => ScreenViews.PresenceMask(Game!, r.Object.Object, Side)).ToArray();
        // Selection is rebuilt by finding each previously selected object in the new rows; objects
        // that are gone are dropped.
        _fleets.Selected.Clear();
        foreach (GameObject o in selectedObjects)
        {
            int i = _rows.FindIndex(r => r.Object.Object == o);
            if (i >= 0)
                _fleets.Selected.Add(i);
        }
        // If everything selected has vanished, the first fleet row is selected instead and the
        // contents list starts from the top again.
        if (selectedObjects.Count > 0 && _fleets.Selected.Count == 0)
        {
            int first = _rows.FindIndex(r => !r.Ship);
            if (first >= 0)
            {
                _fleets.Selected.Add(first);
                _list.Selected.Clear();
                _list.First = 0;
            }
        }
        // Combined presence of all selected rows, or Presence.None when nothing is selected; it
        // decides which tabs are disabled.
        var union = _fleets.Selected.Where(i => i < _masks.Length).Aggregate(Presence.None, (m, i) => m.Or(_masks[i]));
        // A single selected ship row cannot use tab 102, so the window moves to tab 103.
        if (_tab == 102 && _fleets.Selected.Count == 1 && _rows[_fleets.Selected.Min].Ship)
            _tab = 103;
        _contents = ScreenViews.FleetContents(Game!, SelectedRows, _tab, Side);
        if (_tab == 102)
            _contents = _contents.OrderBy(v => Screen.ObjectName(v.Object), StringComparer.OrdinalIgnoreCase).ToList();
        // Only capital ships get a presence mask; every other entry draws no presence icons.
        _contentMasks = _contents.Select(v => Family.IsCapitalShip(v.Object.Type)
            ? ScreenViews.PresenceMask(Game!, v.Object, Side)
            : Presence.None).ToArray();
        _list.Count = _contents.Count;
        var panelSide = PanelSide;
        bool player = panelSide == OpenSWR.Sim.Owner.Alliance;
        for (int i = 0; i < 4; i++)
        {
            var tab = _tabs[i];
            bool disabled = i > 0 && !union.Includes(TabPresence[i - 1]);
            // Example: on the player skin, tab 2 disabled gives 10409 + 2 + 3 = 10414. Pressed and
            // checked images share 10416 + 2 = 10418.
            int released = (player ? 10409 : 10459) + i + (disabled ? 3 : 0);
            int pressed = (player ? 10416 : 10466) + i;
            (tab.Up, tab.Down, tab.CheckedImage) = (Bitmap(false, released), Bitmap(false, pressed), Bitmap(false, pressed));
            tab.Disabled = disabled;
            tab.Checked = 102 + i == _tab;
            // Tabs and the contents list are hidden whenever no row is selected.
            tab.Visible = _fleets.Selected.Count > 0;
        }
        _list.Visible = _fleets.Selected.Count > 0;
        _fleets.QueueRedraw();
        _list.QueueRedraw();
        QueueRedraw();
    }

    public override void SelectObject(GameObject o)
    {
        // The fleet is the object itself, its container, or its container's container, whichever
        // is the first Fleet.
        GameObject? fleet = o is Fleet ? o : o.Container as Fleet ?? o.Container?.Container as Fleet;
        if (fleet == null)
            return;
        // A member's fleet is expanded first so its rows exist when Refresh runs and the row
        // search happens.
        if (o != fleet)
            _expanded.Add(fleet);
        Refresh();
        _fleets.Select(_rows.FindIndex(r => r.Object.Object == fleet));
        Active = _fleets;
        if (o != fleet)
        {
            // Tab chosen by member type: capital ships use 102, family 28 up to 31 uses 103,
            // troops use 104, and everything else uses 105.
            _tab = Family.IsCapitalShip(o.Type) ? 102
                 : Family.Of(o.Type) is >= 28u and < 32 ? 103
                 : Family.IsTroop(o.Type) ? 104
                 : 105;
            Refresh();
            _list.Select(_contents.FindIndex(v => v.Object == o));
            Active = _list;
        }
    }

    public override GameObject? DestAt(Vector2 local) => CellAt(local) ?? Sys;

    /// <summary>
    /// Drop target in order of priority: a fleet or ship row, a member cell on tab 102, or the
    /// single selected fleet when the point is over the contents area. Otherwise it is the system.
    /// </summary>
    public override GameObject MoveAt(Vector2 local)
    {
        if (new Rect2(_fleets.Position, _fleets.Size).HasPoint(local))
        {
            int row = _fleets.At(local - _fleets.Position);
            if (row >= 0)
                return _rows[row].Object.Object;
        }
        if (_tab == 102 && new Rect2(_list.Position, _list.Size).HasPoint(local))
        {
            int member = _list.At(local - _list.Position);
            if (member >= 0)
                return _contents[member].Object;
        }
        if (new Rect2(_list.Position, _list.Size).HasPoint(local) && SelectedFleets is { Count: 1 } fleets)
            return fleets[0];
        return Sys;
    }

    /// <summary>
    /// FleetDescRec::StartRendering/StartNormalFleetRow: icons and 5,15 (ship) or 5,5
    /// (fleet); expand handle at 2,6; dotted lines; presence icons; the shared name band.
    /// </summary>
    private void DrawRow(CellList l, int i, Rect2 r)
    {
        // Ship pictures sit 10 pixels lower than fleet pictures, leaving room for the name band
        // above them.
        var (v, ship) = _rows[i];
        Vector2 p = r.Position;
        void Dots(int x0, int y0, int x1, int y1) => Dotted(l, p + new Vector2(x0, y0), p + new Vector2(x1, y1));
        DrawLayers(l, v, p + (ship ? new Vector2(5, 15) : new Vector2(5, 5)));
        // Connector lines: a fleet row draws a stub at y 6, plus a vertical line down the cell
        // when expanded. A ship row followed by another ship continues the vertical line, and the
        // last ship ends it with an L shape.
        if (!ship)
        {
            bool x = _expanded.Contains(v.Object);
            Dots(2, 6, x ? 6 : 5, 6);
            if (x)
                Dots(2, 6, 2, 50);
        }
        else if (i + 1 < _rows.Count && _rows[i + 1].Ship)
        {
            Dots(2, 0, 2, 50);
        }
        else
        {
            Dots(2, 0, 2, 6);
            Dots(2, 6, 5, 6);
        }
        // Name band (FleetListBase::DrawRowNames).
        string name = Screen.ObjectName(v.Object);
        // Ship names sit in a 15-pixel band at the top of the cell, and fleet names in a 20-pixel
        // band from y 30 to 50.
        var nr = ship ? new Rect2(p.X, p.Y, r.Size.X, 15f) : new Rect2(p.X, p.Y + 30f, r.Size.X, 20f);
        // Names wider than the cell minus 5 pixels are drawn as TextFormat.Row rather than
        // centred.
        Assets.DrawCellText(l, nr, name, 10, Colors.White,
            Assets.TextWidth(10, name) > r.Size.X - 5 ? TextFormat.Row : TextFormat.CentredRow, 1f);
        DrawPresence(l, p, _masks.ElementAtOrDefault(i), v.Owner, 33);
        // The selection frame is chosen by the row's owner; DrawContents chooses by PanelSide
        // instead.
        if (l.Selected.Contains(i))
            DrawBitmap(l, v.Owner == OpenSWR.Sim.Owner.Alliance ? 10401 : 10451, p);
    }

    /// <summary>FleetMemberList::StartMemberRendering: unit picture, name, presence, frame.</summary>
    private void DrawContents(CellList l, int i, Rect2 r)
    {
        var v = _contents[i];
        Vector2 p = r.Position;
        DrawLayers(l, v, p + new Vector2(28, 4));
        string name = Screen.ObjectName(v.Object);
        Assets.DrawCellText(l, new Rect2(p.X, p.Y + 34, r.Size.X, 16),
            name, 9, Colors.White, Assets.TextWidth(9, name) > r.Size.X - 5 ? TextFormat.Row : TextFormat.CentredRow, 1f);
        DrawPresence(l, p, _contentMasks.ElementAtOrDefault(i), v.Owner, 23);
        if (l.Selected.Contains(i))
            DrawBitmap(l, PanelSide == OpenSWR.Sim.Owner.Alliance ? 10420 : 10470, p + new Vector2(1, 1));
    }

    /// <summary>FleetWindow::DrawFleetListFronts keyed by the cover skin.</summary>
    private Owner PanelSide =>
        _fleets.Selected.Any(i => i < _rows.Count && _rows[i].Object.Owner == Side)
            ? Side
            : (Side != OpenSWR.Sim.Owner.Alliance ? OpenSWR.Sim.Owner.Alliance : OpenSWR.Sim.Owner.Empire);

    /// <summary>Draws each art layer of the object's picture at <paramref name="at"/>, each at its own size.</summary>
    private void DrawLayers(CanvasItem c, ViewObject v, Vector2 at)
    {
        foreach (var (texture, size) in ModArt.Layers(Game!, v.Object, ScreenViews.Picture(Game!, v, Side, false, true)))
        {
            var rect = new Rect2(at, size);
            c.DrawTextureRect(texture, rect, false);
            DrawLog.Bitmap(c, texture, rect);
        }
    }

    /// <summary>FleetWindow::DrawPlayerPresenceIcons/DrawEnemyPresenceIcons: each window paints
    /// every present suit, one cell wide, at the same heights.</summary>
    private static void DrawPresence(CanvasItem c, Vector2 cell, Presence mask, Owner owner, int y)
    {
        foreach (var (bitmap, x) in ScreenViews.PresenceIcons(mask, owner))
            DrawBitmap(c, bitmap, cell + new Vector2(x, y));
    }

    private static void DrawBitmap(CanvasItem c, int id, Vector2 at)
    {
        var texture = Bitmap(false, id);
        if (texture == null)
            return;
        // The rectangle size comes from Assets.BitmapSize for the id, not from the texture.
        var rect = new Rect2(at, Assets.BitmapSize((ushort)id, "STRATEGY.DLL"));
        c.DrawTextureRect(texture, rect, false);
        DrawLog.Bitmap(c, texture, rect);
    }

    /// <summary>
    /// A one-pixel white dotted line from <paramref name="a"/>, stopping one pixel short of
    /// <paramref name="b"/>.
    /// </summary>
    private static void Dotted(CanvasItem c, Vector2 a, Vector2 b)
    {
        Vector2 half = new Vector2(0.5f, 0.5f);
        // The half-pixel offset places the 1-pixel line on pixel centres; DrawLog records the full
        // segment to b.
        c.DrawDashedLine(a + half, b + half - (b - a).Normalized(), Colors.White, 1f, 1f);
        DrawLog.Segment(c, a, b, Colors.White);
    }

    /// <summary>FleetWindow::DrawFleetListFronts + DrawFleetActivityLayers, keyed by the skin.</summary>
    protected override void DrawCover()
    {
        // _fleets is null until _Ready runs; with no selection there is no panel to draw.
        if (_fleets == null || _fleets.Selected.Count == 0)
            return;
        bool player = PanelSide == OpenSWR.Sim.Owner.Alliance;
        int panel = player ? 10407 : 10457;
        // The lookup result is stored even when null, so a missing panel is looked up only once.
        var bg = Panels.TryGetValue(panel, out var cached) ? cached : Panels[panel] = Assets.Indexed((ushort)panel, "STRATEGY.DLL") is { } b ? Assets.Texture(b, Assets.ColourKey) : null;
        if (bg != null)
        {
            DrawTextureRect(bg, new Rect2(97, 29, 132, 266), false);
            DrawLog.Bitmap(this, bg, new Rect2(97, 29, 132, 266));
        }
        // With exactly one ship row selected, the panel shows only that ship's picture and skips
        // the fleet stamps.
        if (_fleets.Selected.Count == 1 && _fleets.Selected.Min < _rows.Count && _rows[_fleets.Selected.Min] is var only && only.Ship)
        {
            // ShipListDescRec::DrawFrontLayers: owner-tinted ship picture at (100, 42).
            foreach (var (texture, size) in ModArt.Layers(Game!, only.Object.Object, ScreenViews.Picture(Game!, only.Object, Side, true, true)))
            {
                DrawTextureRect(texture, new Rect2(100, 42, size), false);
                DrawLog.Bitmap(this, texture, new Rect2(100, 42, size));
            }
            return;
        }
        var selected = SelectedFleets;
        if (selected.Count == 0)
            return;
        // FleetDescRec::DrawGameCondsFrontLayers: moving/damage/morale stamps for the last
        // selected fleet, centred over the fleet picture.
        var view = ScreenViews.View(Game!, selected[^1], Side);
        // The first two stamps depend on view.Enroute and view.Damaged; the third is always drawn.
        foreach (var (bitmap, on) in new[]
        {
            (player ? 10426 : 10476, view.Enroute),
            (player ? 10427 : 10477, view.Damaged),
            (player ? 10425 : 10475, true),
        })
            if (on)
                DrawBitmap(this, bitmap, new Vector2(100 + (125 - Assets.BitmapSize((ushort)bitmap, "STRATEGY.DLL").X) / 2, 42));
    }

    /// <summary>FleetDescRec::DrawDescText + FleetWindow::DrawSelectedFleetName.</summary>
    public override void _Draw()
    {
        base._Draw();
        // The name heading appears only with exactly one selected row whose index is still in
        // range.
        if (_fleets.Selected.Count != 1 || _fleets.Selected.Min >= _rows.Count)
            return;
        Assets.DrawTextItem(this, new Rect2(100, 29, 128, 25),
            Screen.ObjectName(_rows[_fleets.Selected.Min].Object.Object), 5, Colors.White, TextFormat.TopLeft, TextItemSize.FixedClipped);
    }
}
