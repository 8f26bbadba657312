/*
 * Shows a star system's manufacturing in two modes: an overview of manager rows (tab 103) that is
 * drawn by hand, and five facility tabs that fill a shared CellList. Refresh rebuilds the manager
 * rows and, outside the overview, the facility items and deposit placeholders, then queues redraws
 * that _Draw and the list callback consume. In the overview, WindowInput keeps a selection of
 * managers that supports ctrl-toggling, dragging, reopening the current order and a context menu.
 * SelectObject finds the tab that holds a given object and switches to it before selecting. Each
 * manager row is 81 pixels high, and Row, Panel and Product derive their rectangles from the row
 * index.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using Godot;
using OpenSWR.Sim;
using TextFormat = OpenSWR.Data.TextFormat;
using static Assets;

public partial class ManufacturingWindow : SystemWindow {
    /// <summary>
    /// Current tab id; 103 is the overview mode, and any other value must match the first item of
    /// some Tabs entry, because Refresh looks it up with First.
    /// </summary>
    int _tab = 103;
    /// <summary>
    /// Count of extra placeholder cells after the real facilities; it is nonzero only on tab 108.
    /// </summary>
    int _deposits = 0;
    CellList _list = null!;
    FrontButton _manufacturing = null!;
    /// <summary>
    /// Set once a drag has begun for the current left press, so motion events start at most one
    /// drag and the release does not also toggle.
    /// </summary>
    bool _dragging;
    List<ManufacturingManager> _managers = new();
    /// <summary>
    /// Managers picked in the overview; Refresh drops any that are no longer in _managers.
    /// </summary>
    readonly List<ManufacturingManager> _selected = new();
    /// <summary>
    /// Position of the last left press on a manager row, or null when no press is pending.
    /// </summary>
    Vector2? _press;
    List<ViewObject> _items = new();
    readonly List<FrontButton> _tabs = new();

    /// <summary>
    /// Each entry is (tab id, button x, caption text, low and high bounds passed to Facilities,
    /// bitmap when the tab has facilities, bitmap when it has none, pressed bitmap).
    /// </summary>
    static readonly (int, int, int, uint, uint, int, int, int)[] Tabs = {
        (104, 39, 6184, 40u, 41u, 10327, 10328, 10326),
        (105, 77, 6192, 41u, 42u, 10330, 10331, 10329),
        (106, 115, 6194, 42u, 43u, 10333, 10334, 10332),
        (107, 152, 6183, 45u, 46u, 10324, 10325, 10323),
        (108, 190, 6182, 44u, 45u, 10321, 10322, 10320),
    };

    public ManufacturingWindow(MainScreen screen, WindowAddress id, StarSystem s)
        : base(screen, id, s, 10297, new Vector2(226, 304)) {
    }

    public override ushort Icon => 10771;

    public override void _Ready() {
        base._Ready();
        // The list reads the object under a cell from _items, and its draw callback paints each
        // cell with the facility picture, plus the skin's selection overlay when the cell is
        // selected.
        _list = List(new Rect2(8, 77, 218, 225), new Vector2(69, 40), 0,
            i => _items.ElementAtOrDefault(i).Object,
            delegate(CellList l, int i, Rect2 r) {
                // Indices at or past _items.Count are the deposit placeholders; with 2 facilities
                // and 5 raw materials on tab 108, cells 2 to 4 get the fixed bitmap.
                if (i >= _items.Count) {
                    CellList.Centred(l, Bitmap(false, 9005), new Vector2(67, 35), r);
                    return;
                }
                int picture = ScreenViews.FacilityPicture(_items[i]);
                CellList.Centred(l, Bitmap(false, picture), new Vector2(67, 35), r);
                if (l.Selected.Contains(i)) {
                    CellList.Centred(l, Bitmap(false, SkinOwner switch {
                        OpenSWR.Sim.Owner.Alliance => 10262, OpenSWR.Sim.Owner.Empire => 10263, _ => 10264
                    }), new Vector2(67, 35), r);
                }
            }, false);
        // The overview button gets its bitmaps in Refresh, because they depend on the system
        // owner.
        _manufacturing = Tab(0, 20, 36, 33, 0, 0, 6197, () => SelectTab(103));
        foreach ((int tab, int x, int text, uint low, uint high, int up, int empty, int down) in Tabs) {
            _tabs.Add(Tab(x, 20, 36, 33, up, down, text, () => SelectTab(tab)));
        }
        // Starts in the overview, which also runs the first Refresh after the tabs exist.
        SelectTab(103);
    }

    protected override GameObject? ItemOf(CellList list, int i) => _items.ElementAtOrDefault(i).Object;

    void SelectTab(int tab) {
        _tab = tab;
        // Switching tabs hides the list in the overview, clears its selection and scroll position,
        // and makes it the active list only for facility tabs.
        _list.Visible = tab != 103;
        _list.Selected.Clear();
        _list.First = 0;
        Active = tab == 103 ? null : _list;
        Refresh();
    }

    public override void Refresh() {
        // Refresh can run before _Ready has built the tabs or while there is no game; it does
        // nothing then.
        if (Screen.Game == null || _tabs.Count == 0) return;
        _managers = ScreenViews.ManagerRows(Sys);
        _selected.RemoveAll(m => !_managers.Contains(m));
        int normal = Knowledge.See(Game, Sys, Side).Owner switch {
            OpenSWR.Sim.Owner.Alliance => 10312, OpenSWR.Sim.Owner.Empire => 10315, _ => 10318
        };
        // The pressed bitmap is the id just below the normal one.
        int pressed = normal - 1;
        _manufacturing.Up = Bitmap(false, normal);
        _manufacturing.Down = Bitmap(false, pressed);
        _manufacturing.CheckedImage = Bitmap(false, pressed);
        _manufacturing.Checked = _tab == 103;
        for (int i = 0; i < Tabs.Length; i++) {
            (int tab, int x, int text, uint low, uint high, int up, int empty, int down) = Tabs[i];
            // A tab whose id range has no facilities shows its empty bitmap instead of its normal
            // one.
            bool any = ScreenViews.Facilities(Game, Sys, low, high, Side).Count > 0;
            _tabs[i].Up = Bitmap(false, any ? up : empty);
            _tabs[i].Checked = tab == _tab;
        }
        if (_tab != 103) {
            (int _, int _, int text, uint low, uint high, int _, int _, int _) =
                Tabs.First(x => x.Item1 == _tab);
            _items = ScreenViews.Facilities(Game, Sys, low, high, Side);
            // Raw materials not yet covered by facilities become placeholder cells, clamped at
            // zero; with 5 raw materials and 7 facilities there are none.
            _deposits = _tab == 108 ? Math.Max(0, Sys.RawMaterials - _items.Count) : 0;
            _list.Count = _items.Count + _deposits;
        }
        _list.QueueRedraw();
        QueueRedraw();
    }

    /// <summary>
    /// Row 1, for example, spans y 138 to 219 at x 8 with width 222.
    /// </summary>
    static Rect2 Row(int k) => new Rect2(8, 57 + 81 * k, 222, 81);

    static Vector2 Panel(int k) => new Vector2(55, 56 + 81 * k);
    /// <summary>
    /// The product box sits at offset (95, 28) in a panel; for row 1 the panel is at (55, 137), so
    /// the box is at (150, 165) with size 61 by 25.
    /// </summary>
    static Rect2 Product(int k) => new Rect2(Panel(k) + new Vector2(95, 28), new Vector2(61, 25));

    /// <summary>
    /// In the overview the selection is the chosen managers, each paired with 0; elsewhere it comes
    /// from the base class.
    /// </summary>
    public override List<(GameObject, int)> Selection =>
        _tab == 103 ? _selected.Select(m => ((GameObject, int))(m, 0)).ToList() : base.Selection;

    public override void SelectObject(GameObject o) {
        if (o is ManufacturingManager manager) {
            SelectTab(103);
            _selected.Clear();
            _selected.Add(manager);
            QueueRedraw();
            return;
        }
        // Takes the first tab whose facility list contains the object, switches to it and selects
        // that row; an object on no tab leaves the window unchanged.
        foreach ((int tab, int _, int _, uint low, uint high, int _, int _, int _) in Tabs) {
            int row = ScreenViews.Facilities(Game, Sys, low, high, Side).FindIndex(v => v.Object == o);
            if (row >= 0) {
                SelectTab(tab);
                _list.Select(row);
                return;
            }
        }
    }

    /// <summary>
    /// Hit-tests the manager rows in order and returns null when the point is on no row.
    /// </summary>
    ManufacturingManager? RowAt(Vector2 p) {
        for (int i = 0; i < _managers.Count; i++) {
            if (Row(i).HasPoint(p)) return _managers[i];
        }
        return null;
    }

    protected override void WindowInput(InputEvent e) {
        // Mouse handling applies only to the overview; facility tabs go through the list.
        if (_tab != 103) return;
        if (e is InputEventMouseButton button && button.Pressed && button.ButtonIndex is MouseButton.Left or MouseButton.Right) {
            ManufacturingManager? manager = RowAt(button.Position);
            if (manager == null) return;
            if (button.ButtonIndex == MouseButton.Left) {
                // A left press records where a drag may start and clears any previous drag state.
                _press = button.Position;
                _dragging = false;
            }
            // Only a second plain left click on the product of the single selected, live
            // ship manager with orders reopens the order; the first click only selects it.
            if (button.ButtonIndex == MouseButton.Left && !button.CtrlPressed && _selected is { Count: 1 }
                && _selected[0] == manager && manager.Kind == ManufacturingKind.Ship
                && Knowledge.IsLive(manager, Side) && manager.Orders.Count > 0
                && Product(_managers.IndexOf(manager)).HasPoint(button.Position)) {
                Screen.Dispatch(533, new List<(GameObject, int)> { (manager, 0) }, null, true);
                return;
            }
            // A plain click on an unselected row replaces the selection, and a plain click on a
            // row that is already selected keeps it so the whole set can be dragged. A ctrl press
            // changes nothing here; the toggle happens on release.
            if (!button.CtrlPressed && !_selected.Contains(manager)) {
                _selected.Clear();
                _selected.Add(manager);
            }
            QueueRedraw();
        } else if (e is InputEventMouseMotion && _press is { } p && !_dragging
            && Input.IsMouseButtonPressed(MouseButton.Left) && new Rect2(8, 57, 222, 225).HasPoint(p)
            && RowAt(p) is { } start && _selected.Contains(start)) {
            // A drag starts on the first motion with the left button held, when the press lay in
            // the row area on a selected manager.
            _dragging = true;
            int icon = SkinOwner switch {
                OpenSWR.Sim.Owner.Alliance => 10305, OpenSWR.Sim.Owner.Empire => 10308, _ => 0
            };
            // The drag icon counts the selection up to three: one manager uses the base icon and
            // five use base plus 2. The neutral skin has no icon.
            Screen.BeginDrag(this, p + GetGlobalRect().Position, icon == 0 ? null : Bitmap(false, icon + Math.Min(_selected.Count, 3) - 1), new Vector2(36, 36));
        } else if (e is InputEventMouseButton up && up.ButtonIndex == MouseButton.Left) {
            // A ctrl release without a drag toggles the row under the pointer, because Remove
            // returns false when the row was not selected.
            if (!_dragging && _press != null && up.CtrlPressed && RowAt(up.Position) is { } row) {
                if (!_selected.Remove(row)) _selected.Add(row);
                QueueRedraw();
            }
            _press = null;
            _dragging = false;
        } else if (e is InputEventMouseButton right && right.ButtonIndex == MouseButton.Right
            && RowAt(right.Position) != null && _selected.Count > 0) {
            // Right presses are consumed by the first branch, so the menu opens on the
            // right-button release over a row while anything is selected.
            Screen.OpenObjectMenu(Selection, GetGlobalMousePosition());
        }
    }

    public override void _Draw() {
        base._Draw();
        if (_tab != 103) return;
        (int, int, int)[] visuals = {
            (6185, 6198, 6209),
            (6193, 6199, 6208),
            (6195, 6200, 6209),
        };
        // The left strip shows the frame and, for each of the three facility ranges, the usable
        // count over the non-destroyed count, such as "2:3".
        Vector2 o = new Vector2(6, 72);
        Texture2D? frame = Bitmap(false, 10298);
        if (frame != null) {
            DrawTextureRect(frame, new Rect2(o, new Vector2(46, 226)), false);
            DrawLog.Bitmap(this, frame, new Rect2(o, new Vector2(46, 226)), null, null, null);
        }
        for (int y = 0; y < 3; y++) {
            List<ViewObject> visible = ScreenViews.Facilities(Game, Sys, (uint)(40 + y), (uint)(41 + y), Side)
                .Where(f => !f.Destroyed).ToList();
            DrawText(this, new Rect2(o + new Vector2(0, new[] { 0, 81, 161 }[y] + 48), new Vector2(46, 16)),
                $"{visible.Count(f => f.Usable)}:{visible.Count}", 10, Colors.White, TextFormat.CentredRow);
        }
        for (int k = 0; k < _managers.Count; k++) {
            ManufacturingManager manager = _managers[k];
            Vector2 p = Panel(k);
            int visual = manager.Kind switch {
                ManufacturingKind.Ship => 0,
                ManufacturingKind.Construction => 1,
                _ => 2,
            };
            (int title, int idle, int queued) = visuals[visual];
            DrawRect(new Rect2(p + new Vector2(163, 3), new Vector2(3, 76)), Colors.Black);
            DrawLog.Fill(this, new Rect2(p + new Vector2(163, 3), new Vector2(3, 76)), Colors.Black, null);
            DrawRect(new Rect2(p + new Vector2(3, 76), new Vector2(163, 3)), Colors.Black);
            DrawLog.Fill(this, new Rect2(p + new Vector2(3, 76), new Vector2(163, 3)), Colors.Black, null);
            Vector2[] border = { p + new Vector2(.5f, .5f), p + new Vector2(156.5f, .5f), p + new Vector2(161.5f, 5.5f), p + new Vector2(161.5f, 75.5f), p + new Vector2(.5f, 75.5f), p + new Vector2(.5f, .5f) };
            DrawPolyline(border, Colors.White);
            DrawLog.Polyline(this, border, Colors.White, null);
            DrawLine(p + new Vector2(0, 13.5f), p + new Vector2(162, 13.5f), Colors.White);
            DrawLog.Segment(this, p + new Vector2(0, 13.5f), p + new Vector2(162, 13.5f), Colors.White, null);
            int frameId = SkinOwner switch {
                OpenSWR.Sim.Owner.Alliance => 10291, OpenSWR.Sim.Owner.Empire => 10293, _ => 10295
            };
            // The header bitmap id is one higher for managers that are not selected.
            frameId += _selected.Contains(manager) ? 0 : 1;
            Texture2D? header = Bitmap(false, frameId);
            if (header != null) {
                DrawTextureRect(header, new Rect2(p, new Vector2(162, 13)), false);
                DrawLog.Bitmap(this, header, new Rect2(p, new Vector2(162, 13)), null, null, null);
            }
            DrawText(this, new Rect2(p + new Vector2(5, 1), new Vector2(155, 14)), Stra(title), 10, Colors.White, TextFormat.Row);
            bool live = Knowledge.IsLive(manager, Side);
            int queue = Knowledge.QueueCount(Game, manager, Side);
            // With an empty queue the row shows the idle text. When the manager is not live, only
            // the known queue count appears. Otherwise the row shows the first order's name, the
            // order count and its picture.
            if (queue == 0) {
                DrawText(this, new Rect2(p + new Vector2(5, 20), new Vector2(155, 14)), Stra(idle), 10, Colors.White, TextFormat.Row);
            } else if (!live) {
                DrawText(this, new Rect2(p + new Vector2(5, 49), new Vector2(90, 14)), Stra(queued) + queue, 10, Colors.White, TextFormat.Row);
            } else {
                // The picture is drawn from a copy of the view marked completed.
                ViewObject order = ScreenViews.View(Game, manager.Orders[0], Side) with { Completed = true };
                DrawText(this, new Rect2(p + new Vector2(5, 20), new Vector2(155, 14)), Screen.ObjectName(manager.Orders[0]), 10, Colors.White, TextFormat.Row);
                DrawText(this, new Rect2(p + new Vector2(5, 49), new Vector2(90, 14)), Stra(queued) + manager.Orders.Count, 10, Colors.White, TextFormat.Row);
                DrawPicture(this, order, Product(k), false);
            }
            GameObject? target = Knowledge.TargetKey(manager, Side);
            DrawText(this, new Rect2(p + new Vector2(5, 59), new Vector2(155, 14)), Stra(6201) + (target != null ? Screen.ObjectName(target) : ""), 10, Colors.White, TextFormat.Row);
            Rect2 track = new Rect2(56, 127 + 81 * k, 160, 4);
            DrawRect(track, Colors.Black);
            DrawLog.Fill(this, track, Colors.Black, null);
            // Progress appears only for a live manager with orders and a positive requirement,
            // which also guards the division below.
            int required = live && manager.Orders.Count > 0 ? Economy.Required(Game, manager) : 0;
            if (required > 0) {
                // Completed points are clamped to the requirement; with 30 of 120 points the
                // 160-pixel track fills 40 pixels.
                Rect2 progress = new Rect2(track.Position, new Vector2(track.Size.X * Math.Clamp(manager.CompletedPoints, 0, required) / required, 4));
                DrawRect(progress, Color.Color8(255, 255, 110));
                DrawLog.Fill(this, progress, Color.Color8(255, 255, 110), null);
            }
        }
    }
}
