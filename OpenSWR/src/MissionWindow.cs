/*
 * Lets the player pick a mission type from a one-row drop-down, split a copied team between a team
 * panel and a decoys panel, and then submit a MissionCreate command. Two pages, 151 for the
 * mission and 152 for personnel, share the window: SetPage toggles which controls are visible and
 * _Draw paints the matching background. Move is the one path that transfers agents between the two
 * lists, and it keeps the panel counts in step. The controls are only assigned in _Ready, so
 * SetPage, Move and Demo must not run before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;

/*
Mission selection: pick a mission type and the team (and decoys).

FRONTW.DLL:
  string 34050  BEGIN
  string 34051  CANCEL
  string 34052  the heading over the target image
  string 34053  arrow pointing at the decoys panel
  string 34054  arrow pointing at the team panel
  string 34055  the window title

STRATEGY.DLL:
  bitmaps 11100/11101  the mission and personnel pages
  bitmaps 11117/11118, 11119/11120  the arrow buttons
  bitmaps 10594/10595  BEGIN, 10596/10597  CANCEL
*/

public partial class MissionWindow : GameWindow
{
    public const int WindowId = 12;

    private readonly List<MissionRecord> _types;
    private readonly List<Agent> _team;
    private readonly List<Agent> _decoys;
    private readonly GameObject _target;

    private int _page;
    private DropDownBox _box = null!;
    private FrontButton _typeButton = null!;
    private FrontButton _toDecoys = null!;
    private FrontButton _toAgents = null!;
    private FrontButton _tabMission = null!;
    private FrontButton _tabPersonnel = null!;
    private CellList _agents = null!;
    private CellList _decoyList = null!;

    public MissionWindow(MainScreen screen, List<MissionRecord> types,
                         List<Agent> team, GameObject target)
        : base(screen, WindowAddress.Mission, new Vector2(259f, 355f))
    {
        _types = types;
        // Copied with ToList, so moving members between panels never changes the caller's list.
        _team = team.ToList();
        _decoys = new();
        _target = target;
        var m = screen.MapRect;
        // Centres the window over the map and floors it to whole pixels; for a 640x480 map at the
        // origin, (640-259)/2 = 190.5 becomes 190 and (480-355)/2 = 62.5 becomes 62.
        Position = (m.Position + (m.Size - Size) / 2f).Floor();
    }

    protected override string Title => Assets.Stra(34055);

    private static Texture2D? Bmp(int id, string module = "STRATEGY.DLL") =>
        id is > 0 and <= 0xffff ? Assets.TryBitmap((ushort)id, module) : null;

    private static Vector2 Dim(int id, string module = "STRATEGY.DLL") =>
        Assets.BitmapSize((ushort)id, module);

    private FrontButton Add(int up, int down, int x, int y, int tip, Action command)
    {
        var b = new FrontButton
        {
            Up = Bmp(up), Down = Bmp(down), Command = command,
            TooltipText = Assets.Tip(Assets.Stra(tip))
        };
        // The pressed image doubles as the checked image, so a tab whose Checked is set stays
        // drawn pressed.
        b.CheckedImage = b.Down;
        // The button takes the size of its up bitmap.
        b.Place(x, y, (int)Dim(up).X, (int)Dim(up).Y);
        AddChild(b);
        return b;
    }

    public override void _Ready()
    {
        base._Ready();
        // The two tabs only switch pages: 151 is the mission page and 152 the personnel page.
        _tabMission = Add(A ? 11103 : 11105, A ? 11104 : 11106, 7, 20, 0,
            () => SetPage(151));
        _tabPersonnel = Add(A ? 11107 : 11109, A ? 11108 : 11110, 137, 20, 0,
            () => SetPage(152));

        // Shows one 113-pixel row at a time, so the closed box displays just the selected type's
        // picture from DrawType.
        _box = new DropDownBox
        {
            Position = new Vector2(35f, 62f), Size = new Vector2(200f, 113f),
            Count = _types.Count, DrawItem = DrawType,
            TooltipText = Assets.Tip(Assets.Stra(34080)),
            ItemText = i => (Screen.DisplayName(_types[i].Common), 0f),
            Format = new TextFormat { Center = true, WordBreak = true, NoClip = true },
            Font = 4, Colour = Colors.White,
            RowColours = (Color.Color8(0x80, 0x80, 0x80), Colors.White), RowHeight = 113,
            VisibleRows = 1
        };
        AddChild(_box);
        _typeButton = Add(10606, 10607, 101, 174, 34064,
            () => _box.Open());

        _agents = Members(new Vector2(8f, 93f), _team, true);
        _decoyList = Members(new Vector2(136f, 93f), _decoys, false);
        _toDecoys = Add(11117, 11118, 120, 136, 34053,
            () => Move(_agents, _team, _decoys));
        _toAgents = Add(11119, 11120, 120, 221, 34054,
            () => Move(_decoyList, _decoys, _team));

        // Opens the encyclopedia at the mission type currently selected in the drop-down.
        Add(10592, 10593, 33, 320, 32817,
            () => Screen.OpenEncyclopedia(null, _types[_box.Selected].Common.Ref));
        Add(10594, 10595, 102, 320, 34050, Begin);
        Add(10596, 10597, 170, 320, 34051,
            () => Screen.Windows.Close(this, true));
        // Runs last because it sets the visibility and counts of every control created above.
        SetPage(151);
    }

    /// <summary>A panel of members; activating one moves it to the other panel.</summary>
    private CellList Members(Vector2 at, List<Agent> list, bool agents)
    {
        var l = new CellList(10748)
        {
            Cell = new Vector2(107f, 59f), Position = at,
            Size = new Vector2(108f, 213f)
        };
        // Cells read the captured list by index, so each panel's Count must match its list; Move
        // and SetPage keep them equal.
        l.DrawCell = (c, i, r) => DrawMember(c, list[i], r, c.Selected.Contains(i));
        // The whole window is focused when a panel is clicked.
        l.Pressed = () => Screen.Windows.Focus(this);
        l.Activated = i =>
        {
            // The activated cell joins the selection first, so it moves together with any cells
            // already selected.
            l.Selected.Add(i);
            if (agents) Move(_agents, _team, _decoys); else Move(_decoyList, _decoys, _team);
        };
        AddChild(l);
        return l;
    }

    /// <summary>Transfers the selected members of one panel to the other.</summary>
    private void Move(CellList from, List<Agent> source, List<Agent> into)
    {
        // Indexes at or past the list's end are skipped; with two members and selection {1, 3},
        // only source[1] moves.
        var moving = from.Selected.Where(i => i < source.Count)
                          .Select(i => source[i]).ToList();
        // Agents are gathered before removal, so removing one cannot shift the indexes of the
        // rest.
        foreach (var a in moving) source.Remove(a);
        into.AddRange(moving);
        // The old indexes no longer point at the same agents, so the selection is emptied.
        from.Selected.Clear();
        _agents.Count = _team.Count;
        _decoyList.Count = _decoys.Count;
        _agents.QueueRedraw();
        _decoyList.QueueRedraw();
    }

    private void SetPage(int page)
    {
        _page = page;
        // Closes an open list so it is not left over the personnel page.
        _box.Close();
        bool mission = page == 151;
        _box.Visible = _typeButton.Visible = mission;
        _agents.Visible = _decoyList.Visible = _toDecoys.Visible = _toAgents.Visible = !mission;
        _tabMission.Checked = mission; _tabPersonnel.Checked = !mission;
        _agents.Count = _team.Count;
        _decoyList.Count = _decoys.Count;
        QueueRedraw();
    }

    private void Begin()
    {
        // Each team member goes in as a target paired with 0, decoys go in as they are, the target
        // object is the argument, and the selected type's reference fills the third field.
        var command = new Command(CommandType.MissionCreate, Side)
        {
            Targets = _team.Select(a => ((GameObject)a, 0)).ToList(),
            Decoys = _decoys.Select(a => (GameObject)a).ToList(),
            ArgRef = _target,
            Fields = [0, 0, _types[_box.Selected].Common.Ref]
        };
        // The window is closed before the command is submitted.
        Screen.Windows.Close(this, true);
        Screen.Submit(command);
    }

    public override bool HandleKey(InputEventKey key)
    {
        switch (key.Keycode)
        {
            // Enter begins straight away; Left and Right both just flip between the two pages.
            case Key.Enter or Key.KpEnter: Begin(); return true;
            case Key.Left or Key.Right: SetPage(_page == 151 ? 152 : 151); return true;
        }
        return false;
    }

    /// <summary>Picks a mission type of the given family, optionally moves the
    /// last team member to the decoys, shows a page and may begin.</summary>
    public void Demo(bool personnel, uint family, bool decoy, bool begin)
    {
        // Takes the first type whose family matches; when none does, the current selection stays.
        int i = _types.FindIndex(t => Family.Of(t.Common.Ref) == family);
        if (i >= 0) _box.Select(i);
        // Only when the team has at least two members, so one always remains in the team.
        if (decoy && _team.Count > 1) { _agents.Selected.Add(_team.Count - 1); Move(_agents, _team, _decoys); }
        SetPage(personnel ? 152 : 151);
        if (begin) Begin();
    }

    public void DemoOpenList() => _box.Open();

    private void DrawType(CanvasItem c, int i, Rect2 r)
    {
        var m = _types[i];
        // Selects the picture number offset: 0 in one case, 4096 in the other, added to the number
        // passed below.
        var digital = A ? 0 : 4096;
        // Uses the definitions' picture when there is one, else an installed picture derived from
        // the string id; when neither exists, nothing is drawn.
        if ((ModArt.Picture(Game.Definitions, m.Common.Ref, digital) ??
             ModArt.Install(true, ModArt.PictureNumber(m.Common.StringId) + digital)) is { } picture)
        {
            var (t, sz) = picture;
            CellList.Centred(c, t, sz, r);
        }
    }

    private void DrawLayers(CanvasItem c, GameObject o, Rect2 r, bool small = false)
    {
        var view = ScreenViews.View(Game, o, Side);
        var picture = ScreenViews.Picture(Game, view, Side, small, true);
        // Every layer is centred in the same rectangle, in the order the layers are returned.
        foreach (var (t, sz) in ModArt.Layers(Game, o, picture))
            CellList.Centred(c, t, sz, r);
    }

    private void DrawMember(CanvasItem c, Agent a, Rect2 r, bool selected)
    {
        // The member's art over its name.
        DrawLayers(c, a, new Rect2(r.Position,
            new Vector2(r.Size.X, r.Size.Y - 14f)));
        // The bottom 14 pixels of the cell hold the name.
        Assets.DrawCellText(c, new Rect2(r.Position.X, r.End.Y - 14f, r.Size.X, 14f),
            Screen.ObjectName(a), 9, Colors.White, TextFormat.CentredRow);
        if (selected)
        {
            // A selected cell is outlined one pixel inside its bounds.
            c.DrawRect(r.Grow(-1f), Colors.White, false, -1);
            DrawLog.Frame(c, r.Grow(-1f), Colors.White);
        }
    }

    public override void _Draw()
    {
        bool mission = _page == 151;
        // The background matches the page: 11100 for mission, 11101 for personnel.
        var t = Bmp(mission ? 11100 : 11101)!;
        DrawTextureRect(t, new Rect2(Vector2.Zero, Size), false);
        DrawLog.Bitmap(this, t, new Rect2(Vector2.Zero, Size));
        // The window header.
        var h = Bmp(A ? 10801 : 10802)!;
        DrawTextureRect(h, new Rect2(new Vector2(2, 2), Dim(A ? 10801 : 10802)), false);
        DrawLog.Bitmap(this, h, new Rect2(new Vector2(2, 2), Dim(A ? 10801 : 10802)));
        Assets.DrawText(this, new Rect2(5, 2, 230, 16), Title, 5,
            Colors.Black, TextFormat.Row);

        if (!mission)
            // The panels' art.
            foreach (var (list, x) in new (List<Agent> L, int x)[] { (_team, 8), (_decoys, 136) })
            {
                // The team panel takes the base bitmap and the decoys panel the next id, so a base
                // of 11121 gives 11121 and 11122.
                int n = (A ? 11121 : 11123) + (list == _team ? 0 : 1);
                var p = Bmp(n)!;
                DrawTextureRect(p, new Rect2(x, 65, 108, 27), false);
                DrawLog.Bitmap(this, p, new Rect2(x, 65, 108, 27));
            }

        if (mission)
        {
            Assets.DrawText(this, new Rect2(37, 195, 185, 14), Assets.Stra(34052), 4,
                Colors.White, TextFormat.Row);
            var area = new Rect2(51, 211, 165, 79);
            // A star system is shown by its sector picture, which reflects whether it is
            // destroyed; any other target uses its small layered art.
            if (_target is StarSystem star)
            {
                var entry = ScreenViews.SectorEntry(Game, star, Side);
                var (picture, sz) = ModArt.SystemPicture(Game.Definitions, star, entry.Picture, entry.Destroyed);
                CellList.Centred(this, picture, sz, area);
            }
            else
                DrawLayers(this, _target, area, small: true);
            Assets.DrawText(this, new Rect2(37, 294, 185, 16), Screen.ObjectName(_target),
                5, Colors.White, TextFormat.Row);
        }
    }
}
