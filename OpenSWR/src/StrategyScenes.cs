/*
 * Shows the outcome of a strike on a star system in a four-tab window, and a centred "Battle in
 * Progress" panel. The strike window's constructor builds tabs, six unit-filter buttons, a
 * scrolling CellList and two jump buttons, then opens on tab 0. On each redraw, _Draw shows or
 * hides controls for the current tab and calls Fill when the list needs rebuilding. Fill flattens
 * the message's Strike lists into _cells, and DrawCell reads them back by index.
 */
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;

public partial class StrikeResultWindow : BattleWindow
{
    private readonly GameState _game;
    private readonly Func<SdCommon, string> _name;
    private readonly GameMessage _m;
    private readonly Owner _viewer;

    private readonly List<FrontButton> _filters = [];
    private readonly FrontButton _system;
    private readonly FrontButton _fleets;
    private readonly CellList _list;
    /// <summary>
    /// One entry per list cell in row-major order: a unit, or null with a marker id (0 for a plain
    /// blank).
    /// </summary>
    private readonly List<(GameObject? Object, int Marker)> _cells = [];
    private int _filter;
    /// <summary>
    /// Starts at -1 so the first visit to tab 1 or 2 always triggers a Fill.
    /// </summary>
    private int _shownTab = -1;

    // The unit family range each filter counts.
    private static readonly (uint Lo, uint Hi)[] Ranges =
    [
        (20, 28), (28, 32), (40, 48), (34, 40), (16, 20), (48, 64)
    ];

    public StrikeResultWindow(GameState game, Func<SdCommon, string> name,
        Owner viewer, GameMessage m, Action<StarSystem, bool> goTo)
        : base(viewer == OpenSWR.Sim.Owner.Alliance)
    {
        _game = game; _name = name; _m = m; _viewer = viewer;
        var attacker = m.Attacker == OpenSWR.Sim.Owner.Alliance;

        // Horizontal offsets of the four tabs, one set per layout picked by A.
        int[] tabs = A ? [0, 53, 108, 162] : [0, 59, 118, 177];
        var grow = A
            ? (attacker ? (10730, 10731) : (10732, 10733))
            : (attacker ? (10740, 10741) : (10742, 10743));
        // Tab 2's art follows the defender, with a third pair when the defender is neither
        // Alliance nor Empire.
        var grown = m.Defender == OpenSWR.Sim.Owner.Alliance ? (A ? 10730 : 10740, A ? 10731 : 10741)
                  : m.Defender == OpenSWR.Sim.Owner.Empire ? (A ? 10732 : 10742, A ? 10733 : 10743)
                  : (A ? 10736 : 10746, A ? 10737 : 10747);
        var tabArt = new[] { A ? (10728, 10729) : (10738, 10739), grow, grown,
                             A ? (10791, 10792) : (10520, 10521) };
        var furnished = new[] { 6468, 0, 6467, 6457 };
        // Only the second tab's last AddTab argument depends on which side attacked.
        furnished[1] = attacker ? 6455 : 6456;

        _list = new CellList(10653)
        {
            Single = true, Position = new Vector2(37, 136), Size = new Vector2(347, 166),
            DrawCell = DrawCell, Visible = false,
        };
        AddChild(_list);

        for (int j = 0; j < 4; j++)
            AddTab(A ? 418 : 426, (A ? 88 : 89) + tabs[j], A ? 41 : 44, 41,
                   tabArt[j].Item1, tabArt[j].Item2, furnished[j]);

        (A ? Button(423, 25, 32, 31, 10370, 10371, 0, 0, Ok)
           : Button(426, 21, 44, 41, 10376, 10377, 0, 0, Ok)).Sound = Assets.Click;

        var s = Messages.Find(game, m.Subject) as StarSystem;

        // Unlike Ok, this path drops the Reopen callback and hands control to goTo; with no
        // resolved system it only closes.
        void GoTo(bool fleets)
        {
            Reopen = null;
            Close();
            if (s is not null) goTo(s, fleets);
        }

        _system = Button(29, 182, 169, 96, 10764, A ? 10767 : 10768, 0, 0, () => GoTo(false));
        _fleets = Button(226, 182, 169, 96, A ? 10765 : 10766, A ? 10767 : 10768, 0, 0, () => GoTo(true));
        // The system button shows the system's label only if the viewer has live knowledge of it
        // or a stored view; otherwise it shows a fixed string.
        bool live = s is not null &&
                    (Knowledge.IsLive(s, viewer) || game.Views.ContainsKey((s, viewer)));
        foreach (var (b, label) in new[] { (_system, live ? Label(game, name, s) : Assets.Stra(6469)),
                                           (_fleets, Assets.Stra(6466)) })
        {
            var text = new Control { Size = b.Size, MouseFilter = MouseFilterEnum.Ignore };
            text.Draw += () => Assets.DrawText(text, new Rect2(Vector2.Zero, text.Size), label, 4, White,
                new TextFormat { Center = true, VCenter = true, SingleLine = true, NoClip = true });
            b.AddChild(text);
        }

        // The six unit filters.
        foreach (var (x, on, off, count) in new (int, int[], int[], int)[]
        {
            (0, [10348, 10347], [10360, 10359], 6440), (62, [10354, 10353], [10364, 10363], 6441),
            (124, [10344, 10343], [10356, 10355], 6197), (186, [10342, 10341], [10342, 10341], 6470),
            (248, [10352, 10351], [10362, 10361], 6448), (312, [10346, 10345], [10358, 10357], 6449),
        })
        {
            // Copied into a local so each button's lambda keeps its own index rather than the
            // list's final count.
            int index = _filters.Count;
            var b = Button(36 + x, 59, 49, 41, A ? on[0] : off[0], A ? on[1] : off[1], 0, count,
                () => SelectFilter(index));
            // A checked filter reuses its pressed image.
            b.CheckedImage = b.Down;
            _filters.Add(b);
        }

        // Assault strikes open on filter 4, others on filter 0.
        SelectFilter(m.Assault ? 4 : 0);
        Select(0);
    }

    public Action? Reopen { get; set; }

    private void Ok()
    {
        // Reopen is read before Close so the callback still runs after the window shuts.
        var r = Reopen; Close(); r?.Invoke();
    }

    private void SelectFilter(int index)
    {
        _filter = index;
        for (int i = 0; i < _filters.Count; i++) _filters[i].Checked = i == index;
        Fill();
    }

    private void Fill()
    {
        _cells.Clear();
        // Only tabs 1 and 2 list units; otherwise, or with no Strike data, the list is emptied.
        if (_m.Strike is { } all && Tab is 1 or 2)
        {
            var (lo, hi) = Ranges[_filter];
            Func<List<GameObject>, List<GameObject>> keep = x =>
                x.Where(o => Family.Of(o.Type) >= lo && Family.Of(o.Type) < hi).ToList();
            // Tab 1 takes Strike lists 1, 3 and 4; tab 2 takes lists 0, 2 and 5.
            var (first, lost, up) = Tab == 1
                ? (keep(all[1]), keep(all[3]), keep(all[4]))
                : (keep(all[0]), keep(all[2]), keep(all[5]));
            // Filter 5 adds a middle column from the third list; every other filter shows two
            // columns.
            var columns = _filter == 5
                ? new (List<GameObject> List, int Mark)[] { (first, 34086), (up, 34086), (lost, 6465) }
                : new (List<GameObject> List, int Mark)[] { (first, 34086), (lost, 6465) };
            // At least one row, so an empty column can still show its marker.
            var rows = Math.Max(1, columns.Max(c => c.List.Count));
            // Cells alternate across columns per row. E.g. two columns with 3 first and 0 lost
            // units give 6 cells: (f0,0),(null,6465),(f1,0),(null,0),(f2,0),(null,0).
            for (int i = 0; i < rows; i++)
                foreach (var (list, mark) in columns)
                    _cells.Add(i < list.Count ? (list[i], 0) :
                               i == 0 && list.Count == 0 ? (null, mark) : (null, 0));
        }
        // Cell sizes match the column header widths drawn in _Draw (110 for three columns, 165 for
        // two).
        _list.Cell = _filter == 5 ? new Vector2(110, 50) : new Vector2(165, 70);
        _list.Count = _cells.Count;
        // Each refill resets the scroll to the top.
        _list.First = 0;
        QueueRedraw();
    }

    private void DrawCell(CellList c, int i, Rect2 r) =>
        DrawUnitCell(c, r, _game, _name, _viewer, _cells[i].Object, _cells[i].Marker, _filter != 5);

    public override bool HandleKey(Key key)
    {
        // Every key is reported as handled; Escape and both Enter keys act like the OK button.
        if (key is Key.Escape or Key.Enter or Key.KpEnter) Ok(); else base.HandleKey(key);
        return true;
    }

    public override void _Draw()
    {
        foreach (var b in _filters) b.Visible = Tab is 1 or 2;
        _system.Visible = Tab == 3; _fleets.Visible = Tab == 3;
        // Refills when the list's visibility must change or when switching between tabs 1 and 2.
        if (_list.Visible != (Tab is 1 or 2) || ((Tab is 1 or 2) && _shownTab != Tab))
        {
            _list.Visible = Tab is 1 or 2; _shownTab = Tab; Fill();
        }
        if (Tab == 0)
        {
            var pic = Pic(_m.Picture);
            DrawRect(new Rect2(12, 13, 400, 310), Black);
            DrawLog.Fill(this, new Rect2(12, 13, 400, 310), Black);
            // A picture exactly 200 pixels high is drawn 200 high; anything else, or no picture,
            // uses the full 310.
            Blit(_m.Picture, 12, 13, 400, pic is not null && pic.GetHeight() == 200 ? 200 : 310);
        }
        else
        {
            Blit(Tab == 3 ? 10763 : 10761, 12, 13, 400, 310);
        }
        Blit(A ? 10335 : 10336, 0, 0, 470, 331);
        Blit(A ? 10820 : 10821, A ? 412 : 415, 0, 58, 330);
        if (Tab == 0)
        {
            Assets.DrawText(this, new Rect2(12, 13, 400, Assets.LineHeight(11)), MessageFormat.Title(_m), 11, Ink, TextFormat.Centred);
            Shadowed(new Rect2(25, 225, 350, 90), MessageFormat.Body(_m), 6, Ink, TextFormat.Wrap);
        }
        else if (Tab != 3)
        {
            var lh = Assets.LineHeight(4);
            var labels = _filter == 5 ? new[] { 6452, 6453, 6454 } : new[] { 6450, 6451 };
            var width = _filter == 5 ? 110 : 165;
            for (int i = 0; i < labels.Length; i++)
                Assets.DrawText(this, new Rect2(37 + i * width, 117, width, lh),
                    Assets.Stra(labels[i]), 4, White, TextFormat.CentredRow);
        }
    }
}

public partial class BattleWaitWindow : Control
{
    private readonly bool _a;      // whose battle it is
    private const string Text = "Battle in Progress...";

    public BattleWaitWindow(Rect2 map, bool alliance)
    {
        _a = alliance;
        Size = new Vector2(380, 200);
        // Centres the panel on the map rectangle and floors it to whole pixels.
        Position = (map.Position + (map.Size - Size) / 2f).Floor();
        // Stops mouse input from reaching controls beneath the panel.
        MouseFilter = MouseFilterEnum.Stop;
    }

    public override void _Draw()
    {
        var art = Assets.Strategy(10769);
        DrawTextureRect(art, new Rect2(Vector2.Zero, Size), false);
        DrawLog.Bitmap(this, art, new Rect2(Vector2.Zero, Size));
        // Red text when alliance is true, green otherwise.
        Assets.DrawText(this, new Rect2(0, 14, Size.X, Assets.LineHeight(11)), Text, 11,
            _a ? new Color(1, 0, 0, 1) : new Color(0, 1, 0, 1), TextFormat.Centred);
    }
}
