/*
 * Shows the side's missions in this star system as a picture list and, for the one selected
 * mission, its agents or decoys in a second list. Refresh is the hub: list selection changes and
 * both tabs call it, and it re-queries missions and members. _decoys is the state shared by the
 * tabs, Refresh and the member query. _Draw writes the selected mission's name and objective.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Sim;
using Data = OpenSWR.Data;

/// <summary>Missions window: list of missions with an agents/decoys toggle for the selected mission's members.</summary>
public partial class MissionsWindow : SystemWindow
{
    private List<Mission> _missions = new();
    private List<Agent> _members = new();
    /// <summary>
    /// True shows the selected mission's decoys instead of its agents; only the two tabs set it.
    /// </summary>
    private bool _decoys;

    private CellList _list, _team;
    private FrontButton _agents, _decoyTab;

    public MissionsWindow(MainScreen screen, WindowAddress id, StarSystem s) : base(screen, id, s, 11165, new(235, 304)) { }

    public override ushort Icon => 10777;
    protected override Owner SkinOwner => ScreenViews.MissionSide(Game, Sys, Side);

    public override void _Ready()
    {
        base._Ready();
        _list = List(new Rect2(5, 24, 94, 275), cell: new Vector2(90, 50), skin: 10748,
            item: i => _missions.ElementAtOrDefault(i),
            draw: (l, i, r) =>
            {
                DrawPicture(l, ScreenViews.View(Game, _missions[i], Side), r, false);
                if (l.Selected.Contains(i)) { l.DrawRect(r.Grow(-1), Colors.White, false); DrawLog.Frame(l, r.Grow(-1), Colors.White); }
            });
        _list.SelectionChanged = Refresh;
        _team = List(new Rect2(107, 145, 117, 147), cell: new Vector2(115, 43), skin: 0,
            item: i => _members.ElementAtOrDefault(i),
            draw: (l, i, r) => DrawObjectCell(l, i, r, ScreenViews.View(Game, _members[i], Side), false, pictureHeight: 26));
        // Each tab sets the mode and refreshes, and Refresh then checks exactly one tab to match
        // _decoys.
        _agents = Tab(105, 127, 61, 16, 11560, 11561, 34048, () => { _decoys = false; Refresh(); });
        _decoyTab = Tab(166, 127, 61, 16, 11562, 11563, 34049, () => { _decoys = true; Refresh(); });
        Active = _list;
        Refresh();
        // Refresh has already filled _missions, so the first mission can be selected once there is
        // one.
        if (_missions.Count > 0) _list.Select(0);
    }

    protected override GameObject? ItemOf(CellList list, int i) => list == _list ? _missions.ElementAtOrDefault(i)! : _members.ElementAtOrDefault(i)!;

    /// <summary>
    /// Null unless exactly one mission is selected, so a multi-selection shows no members and no
    /// mission text.
    /// </summary>
    private Mission? Current => _list.Selected.Count == 1 ? _missions.ElementAtOrDefault(_list.Selected.Min) : null;

    public override void Refresh()
    {
        // Until _Ready has created the tabs, Refresh does nothing.
        if (Screen.Game == null || _agents == null) return;
        // The mission is captured before re-querying so that the selection follows it if its index
        // shifts.
        Mission? cur = Current;
        _missions = ScreenViews.Missions(Game, Sys, Side);
        _list.Count = _missions.Count;
        if (cur != null) { int idx = _missions.IndexOf(cur); if (idx >= 0) { _list.Selected.Clear(); _list.Selected.Add(idx); } }
        _members = Current is Mission m ? ScreenViews.MissionMembers(m, _decoys) : new();
        _team.Count = _members.Count;
        _agents.Checked = !_decoys; _decoyTab.Checked = _decoys;
        _list.QueueRedraw(); _team.QueueRedraw();
        QueueRedraw();
    }

    /// <summary>Selects the given mission, or the mission whose members include this object.</summary>
    public override void SelectObject(GameObject o)
    {
        // A non-mission object selects the first mission listing it as a member; with no match the
        // selection stays as it is.
        int idx = o is Mission m ? _missions.IndexOf(m) : _missions.FindIndex(m => m.Members.Contains(o));
        if (idx >= 0) _list.Select(idx);
    }

    public override void _Draw()
    {
        base._Draw();
        if (Current is not Mission m) return;
        // Centred mission name above, objective name below.
        Assets.DrawText(this, new Rect2(109, 25, 113, 16), Screen.ObjectName(m), 5, Colors.White, Data.TextFormat.CentredRow);
        // An objective that is not a game object shows as blank text.
        Assets.DrawText(this, new Rect2(109, 91, 113, 32), m.Objective is GameObject t ? Screen.ObjectName(t) : "", 10, Colors.White, Data.TextFormat.CentredRow);
    }
}
