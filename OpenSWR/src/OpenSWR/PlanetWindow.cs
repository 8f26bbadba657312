/*
 * Lists a star system's objects under one of five tabs, in a draggable pager of 70 by 70 cells.
 * _Ready builds the list and the tab buttons, then SelectTab(1) sets the tab, clears the
 * selection, rewinds the pager and calls Refresh. Refresh rebuilds _items from ScreenViews.Planet
 * for the current tab and viewing side, and restyles every tab. The cell drawer, ItemOf and _Draw
 * all read _items, so they show whatever Refresh last stored.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Sim;
namespace OpenSWR;

// A star system's planet window: five object tabs over a pager of object cells, with the
// selected tab's name and its item count.
public partial class PlanetWindow : SystemWindow
{
    private CellList _list = null!;
    /// <summary>
    /// The current tab, from 1 to 5; the code indexes its arrays with _tab - 1.
    /// </summary>
    private int _tab = 1;
    private List<ViewObject> _items = new();
    private readonly List<FrontButton> _tabs = new();

    public PlanetWindow(MainScreen screen, WindowAddress id, StarSystem s) : base(screen, id, s, 10577, new Vector2(235, 304)) {}

    public override ushort Icon => 10773;

    public override void _Ready()
    {
        base._Ready();
        _list = List(new Rect2(7, 81, 222, 210), new Vector2(70, 70), 10700,
            i => _items.ElementAtOrDefault(i)!.Object,
            (l, i, r) => { var v = _items[i];
                // The selection frame image depends on the skin owner.
                var sel = SkinOwner == OpenSWR.Sim.Owner.Alliance ? 10578 : 10579;
                var col = SkinOwner switch { OpenSWR.Sim.Owner.Alliance => new Color(1, 0, 0, 1), OpenSWR.Sim.Owner.Empire => new Color(0, 1, 0, 1), _ => new Color(0, 1, 1, 1) };
                DrawObjectCell(l, i, r, v, false, 40f, sel, col, true);
            }, draggable: true);
        Active = _list;
        var x = new[] {28, 64, 100, 136, 172};
        var tips = new[] {5956, 5955, 5954, 5953, 5952};
        for (var t = 1; t <= 5; t++)
        {
            var tab = t;
            _tabs.Add(Tab(x[t - 1], 20, 36, 33, 0, 0, tips[t - 1], () => SelectTab(tab)));
        }
        SelectTab(1);
    }

    protected override GameObject? ItemOf(CellList list, int i) => _items.ElementAtOrDefault(i)!.Object;

    private void SelectTab(int tab)
    {
        _tab = tab;
        _list.Selected.Clear();
        _list.First = 0;
        Refresh();
    }

    public override void Refresh()
    {
        // Tabs are only added in _Ready, so this guard skips refreshes that come before the list
        // and tabs exist.
        if (Screen.Game is null || _tabs.Count == 0) return;
        _items = ScreenViews.Planet(Game!, Sys, _tab, Side);
        _list.Count = _items.Count;
        // Each tab's images show whether it holds anything; the selected tab is latched.
        for (var t = 1; t <= 5; t++)
        {
            // Each tab's image needs its own query, so one Refresh runs six Planet queries.
            bool any = ScreenViews.Planet(Game!, Sys, t, Side).Count > 0;
            // For example, tab 2 with an Alliance skin and items gives TabImages(10569) = (10563,
            // 10564).
            var (up, pressed) = t switch {
                4 => (any ? 10553 : 10555, 10554),
                5 => (any ? 10550 : 10552, 10551),
                _ => TabImages(new[] {10576, 10569, 10562}[t - 1], any)
            };
            var b = _tabs[t - 1];
            b.Up = Bitmap(false, up)!; b.Down = Bitmap(false, pressed)!; b.CheckedImage = Bitmap(false, pressed)!;
            // Only the current tab is latched, so it shows its pressed image.
            b.Checked = t == _tab;
        }
        _list.QueueRedraw();
        QueueRedraw();
    }

    // The Up and Down images of a planets tab, chosen by the skin owner and whether the tab
    // holds anything.
    private (int, int) TabImages(int id, bool any) => SkinOwner switch {
        OpenSWR.Sim.Owner.Alliance => (any ? id - 6 : id - 4, id - 5),
        OpenSWR.Sim.Owner.Empire => (any ? id - 3 : id - 1, id - 2),
        _ => (id, id)
    };

    public override void SelectObject(GameObject o)
    {
        for (var t = 1; t <= 5; t++)
        {
            var i = ScreenViews.Planet(Game!, Sys, t, Side).FindIndex(v => v.Object == o);
            // The index matches the list SelectTab loads, because Refresh runs the same query for
            // that tab.
            if (i >= 0) { SelectTab(t); _list.Select(i); return; }
        }
    }

    public override void _Draw()
    {
        base._Draw();
        // The heading reuses the tabs' tooltip strings, in the same order.
        Assets.DrawText(this, new Rect2(2, 51, 231, 12), Assets.Stra(new[] {5956, 5955, 5954, 5953, 5952}[_tab - 1]), 4, Colors.White, TextFormat.CentredRow);
        Assets.DrawText(this, new Rect2(2, 63, 228, 14), _items.Count.ToString(), 4, Colors.White, TextFormat.CentredRow);
    }
}
