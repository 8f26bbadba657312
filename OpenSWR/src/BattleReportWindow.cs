/*
 * Builds a battle report window whose texts, picture and music are all chosen once in the
 * constructor, from whether the viewing side won, the other side won, or neither side won. Four
 * tabs follow: a summary, an Alliance unit table on tab 1, an Empire unit table on tab 2, and a
 * page linking to the system and, if there is one, the fleet. Fill rebuilds the table rows
 * whenever the filter changes, or when _Draw sees that a different table tab is shown. DrawCell
 * reads _cells by index, so _list.Count is set from _cells each time Fill runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;
using Faction = OpenSWR.Sim.Owner;

// The battle report screen. A summary page comes first. Two pages list each side's units,
// filterable by kind, in tables. The last page links to the system and the fleet.
public partial class BattleReportWindow : BattleWindow
{
    private readonly GameState _game;
    private readonly BattleReport _report;
    private readonly Func<SdCommon, string> _name;
    private readonly List<GameObject> _units;
    private readonly int _picture;
    private readonly string _title, _second, _body, _textAc, _textB8;
    private readonly FrontButton _system, _fleet;
    private readonly Owner _viewer;
    private readonly CellList _list;
    private int _filter;
    private readonly List<FrontButton> _filters = new();

    // The report's rows, in the order (and count) the table is drawn.
    private readonly List<(GameObject Unit, int Fate)> _cells = new();
    /// <summary>
    /// The tab that was last filled. Starting at -1 makes the first _Draw on a table tab call Fill.
    /// </summary>
    private int _shownTab = -1;

    public BattleReportWindow(GameState game, BattleReport report, Owner side,
        Func<SdCommon, string> name, List<GameObject> units,
        Action<StarSystem> goSystem, Fleet fleet, Action<Fleet> goFleet)
        : base(side == Faction.Alliance)
    {
        _game = game;
        _report = report;
        _name = name;
        _units = units;
        _viewer = side;

        // The list starts hidden, and _Draw shows it only on tabs 1 and 2.
        _list = new CellList(10653)
        {
            Single = true, Position = new Vector2(37, 136), Size = new Vector2(347, 166),
            DrawCell = DrawCell, Visible = false,
        };
        AddChild(_list);

        StarSystem system = report.System;
        // lost is the side that withdrew. viewed is the system's owner as the viewer's knowledge
        // reports it, which can differ from owns, the actual owner.
        Owner lost = system.BattleWithdrew, viewed = Knowledge.See(game, system, side).Owner;
        // Any result other than Empire or Alliance, such as a draw, counts as no winner and leads
        // to the third branch below.
        Owner winner = new [] { Faction.Empire, Faction.Alliance }.Contains(report.Won) ? report.Won : Faction.None;
        Owner owns = system.BattleReady;
        Func<uint, string> sideWord = Assets.Side(A), otherWord = Assets.Side(!A);
        string at = Label(game, name, system);
        // Gives the label of the first other system where one of the viewer's surviving units
        // sits. It is empty when there is no such unit, or when A is false.
        string from = A ? units.Where(o => o.Owner == side && !o.Destroyed && o.System != null && o.System != system)
            .Select(o => Label(game, name, o.System)).FirstOrDefault() ?? "" : "";
        // The viewer sees the system as unowned or neutral, so the prefix text treats the fight as
        // fought on open ground.
        bool yourFight = viewed == Faction.None || viewed == Faction.Neutral;
        string music;

        _title = Assets.Message(28673, at);
        // Viewer won.
        if (winner == side)
        {
            // Picks the opening sentence. For example, if owns, viewed and side are all the same
            // faction, then yourFight is false and the second test gives 28694.
            int prefix = yourFight ? 28679
                       : owns == viewed && viewed == side ? 28694
                       : owns == viewed ? 28693
                       : viewed == side ? 28677 : 28678;
            // Names the other side when the ground was open, or when the viewer believed the
            // system was theirs but someone else actually owned it. In every other case it names
            // the viewer's side.
            var prefixWord = yourFight || (owns != viewed && viewed == side) ? otherWord : sideWord;
            _second = Assets.Message(28674, sideWord);
            _body = Join(Assets.Message(prefix, at, prefixWord), Assets.Message(lost == Faction.None ? 28683 : 28684, otherWord));
            _textAc = Assets.Message(28690, sideWord, at);
            _textB8 = Assets.Message(28691);
            _picture = A
                ? (lost == Faction.Empire ? 10758 : 10759)
                : (lost == Faction.Alliance ? 10757 : 10760);
            music = A ? "MDATA.308" : "MDATA.314";
        }
        else if (winner != Faction.None)
        {
            int prefix = yourFight ? 28682
                       : owns == viewed && viewed == side ? 28693
                       : owns == viewed ? 28694
                       : viewed == side ? 28680 : 28681;
            _second = Assets.Message(28675, sideWord);
            string bodyB8 = lost == Faction.None ? Assets.Message(28683, sideWord)
                          : Assets.Message(28685, sideWord, from);
            _body = Join(Assets.Message(prefix, at, otherWord), bodyB8);
            _textAc = lost == Faction.None ? Assets.Message(28688, sideWord, at) : Assets.Message(28689, sideWord, at, from);
            _textB8 = Assets.Message(lost == Faction.None ? 28692 : 28691);
            // The picture depends on whether the viewer was the side that withdrew.
            _picture = lost == side ? (A ? 10757 : 10758)
                     : (A ? 10760 : 10759);
            music = A ? "MDATA.309" : "MDATA.315";
        }
        else
        {
            _second = Assets.Message(28676, at);
            string bodyB8 = lost == Faction.None ? Assets.Message(28687, sideWord, otherWord)
                          : lost == side ? Join(Assets.Message(28685, sideWord, from), Assets.Message(28683, otherWord))
                          : Join(Assets.Message(28683, sideWord), Assets.Message(28684, otherWord));
            _body = Join(Assets.Message(28686, sideWord, otherWord), bodyB8);
            _textAc = lost == side ? Assets.Message(28689, sideWord, at, from)
                    : Assets.Message(28688, sideWord, at);
            _textB8 = Assets.Message(lost == side ? 28691 : 28692);
            _picture = 11619;
            music = A ? "MDATA.309" : "MDATA.315";
        }

        // The four page tabs down the right edge.
        int[] offsets = A ? new[] { 0, 54, 108, 162 } : new[] { 0, 59, 118, 177 };
        int[][] tabArt = A
            ? new[] { new[] { 10728, 10729 }, new[] { 10730, 10731 }, new[] { 10732, 10733 }, new[] { 10791, 10792 } }
            : new[] { new[] { 10738, 10739 }, new[] { 10740, 10741 }, new[] { 10742, 10743 }, new[] { 10520, 10521 } };
        int[] tabText = { 6434, 6455, 6456, 6457 };
        for (int i = 0; i < 4; i++)
            AddTab(A ? 418 : 426, (A ? 88 : 89) + offsets[i], A ? 41 : 44, 41, tabArt[i][0], tabArt[i][1], tabText[i]);

        // The filters over the unit tables.
        int[][] filterArt = A
            ? new[] { new[] { 10348, 10347 }, new[] { 10354, 10353 }, new[] { 10352, 10351 }, new[] { 10346, 10345 } }
            : new[] { new[] { 10360, 10359 }, new[] { 10364, 10363 }, new[] { 10362, 10361 }, new[] { 10358, 10357 } };
        int[] filterText = { 6440, 6441, 6448, 6449 };
        for (int i = 0; i < 4; i++)
        {
            // Copies i so that each lambda keeps its own index. The loop variable itself is
            // shared, so capturing it directly would make every button call SelectFilter(4).
            int k = i;
            var b = Button(130 + 49 * i, 59, A ? 49 : 44, A ? 42 : 41, filterArt[i][0], filterArt[i][1], 0, filterText[i], () => SelectFilter(k));
            b.CheckedImage = b.Down;
            _filters.Add(b);
        }

        FrontButton back = A
            ? Button(423, 25, 32, 31, 10370, 10371, 0, 0, Close)
            : Button(426, 17, 44, 41, 10376, 10377, 0, 0, Close);
        back.Sound = Assets.Click;
        _system = Button(29, 182, 169, 96, 10764, A ? 10767 : 10768, 0, 0, () => { Close(); goSystem(report.System); });
        // The fleet link appears only when there's a fleet to go to.
        if (fleet != null)
        {
            _fleet = Button(229, 182, 169, 96, A ? 10765 : 10766, A ? 10767 : 10768, 0, 0, () => { Close(); goFleet(fleet); });
        }

        // Opens on the first filter and the summary tab.
        SelectFilter(0);
        Select(0);
        PlayMusic(music);
    }

    /// <summary>
    /// Only the chosen filter button stays checked, and the table is rebuilt at once.
    /// </summary>
    private void SelectFilter(int index)
    {
        _filter = index;
        foreach (var (b, i) in _filters.Select((b, i) => (b, i))) b.Checked = i == index;
        Fill();
    }

    public void DemoFilter(int index) => SelectFilter(index);

    /// <summary>
    /// On tabs 1 and 2, this gathers the shown side's units that pass the filter, splits them into
    /// one list per Fates column, and hands those lists to ReportCells. On every other tab, _cells
    /// stays empty and the count is 0.
    /// </summary>
    private void Fill()
    {
        _cells.Clear();
        if (Tab is 1 or 2)
        {
            Owner side = Tab == 1 ? Faction.Alliance : Faction.Empire;
            var rows = _units.Where(u => u.Owner == side && InFilter(u)).ToList();
            var fates = Fates.Select(f => rows.Where(f.Match).ToList()).ToList();
            // Filter 3 has three columns. The two-column filters pass null for the captured group.
            _cells.AddRange(_filter == 3 ? ScreenViews.ReportCells(fates[0], fates[1], fates[2])
                                       : ScreenViews.ReportCells(fates[0], null, fates[1]));
        }
        // Narrower cells fit three columns. This is the same width that _Draw uses for the
        // headings.
        _list.Cell = _filter == 3 ? new Vector2(110, 50) : new Vector2(165, 70);
        _list.Count = _cells.Count;
        // Returns the list to its top, because the old scroll offset may exceed the new count.
        _list.First = 0;
        QueueRedraw();
    }

    /// <summary>The fate columns: their x, heading and test. Characters add a "captured" column.</summary>
    private (int X, int Id, System.Func<GameObject, bool> Match)[] Fates =>
        _filter == 3
        ? [(37, 6452, u => !u.Destroyed && !(u is Character ch && ch.Captured)),
           (149, 6453, u => u is Character ch && ch.Captured),
           (260, 6454, u => u.Destroyed)]
        : [(37, 6450, u => !u.Destroyed), (204, 6451, u => u.Destroyed)];

    /// <summary>
    /// The final flag marks the two-column layout.
    /// </summary>
    private void DrawCell(CellList c, int i, Rect2 r) =>
        DrawUnitCell(c, r, _game, _name, _viewer, _cells[i].Unit, _cells[i].Fate, _filter != 3);

    /// <summary>
    /// Returns true for every key, so nothing passes beyond this window. Escape closes it, and all
    /// other keys go to the base handler.
    /// </summary>
    public override bool HandleKey(Key key)
    {
        switch (key)
        {
            case Key.Escape: Close(); break;
            default: base.HandleKey(key); break;
        }
        return true;
    }

    /// <summary>
    /// Filter 0 takes families 20 to 27, filter 1 takes 28 to 31, and filter 2 takes troops. Filter
    /// 3, and any other value, takes characters and special forces.
    /// </summary>
    private bool InFilter(GameObject o) => _filter switch
    {
        0 => Family.Of(o.Type) is >= 20 and < 28,
        1 => Family.Of(o.Type) is >= 28 and < 32,
        2 => Family.IsTroop(o.Type),
        _ => o is Character || Family.IsSpecialForce(o.Type),
    };

    /// <summary>
    /// Sets which controls are visible for the tab, refills the table when needed, then draws the
    /// picture, frame and tab strip followed by the tab's text.
    /// </summary>
    public override void _Draw()
    {
        bool tables = Tab is 1 or 2;
        _system.Visible = Tab == 3;
        if (_fleet != null)
            _fleet.Visible = Tab == 3;
        foreach (FrontButton b in _filters)
            b.Visible = tables;
        // Refills only when the list's visibility changes or a different table tab appears, so
        // redraws on the same tab keep the scroll position.
        if (_list.Visible != tables || (tables && _shownTab != Tab))
        {
            _list.Visible = tables;
            _shownTab = Tab;
            Fill();
        }

        float titleHeight = Assets.LineHeight(11);
        float rowHeight = Assets.LineHeight(4);
        // The summary shows the outcome picture chosen in the constructor, and the links page
        // shows 10763. The table pages pick their art by whether the three-column filter is on.
        Blit(Tab == 0 ? _picture : Tab == 3 ? 10763 : _filter == 3 ? 10762 : 10761, 12, 13, 400, 310);
        Blit(A ? 10335 : 10336, 0, 0, 470, 331);
        Blit(A ? 10820 : 10821, 412, 0, 58, 330);

        switch (Tab)
        {
            case 0:
                Assets.DrawText(this, new Rect2(12, 18, 400, titleHeight), _title, 11, Ink, TextFormat.Centred);
                Assets.DrawText(this, new Rect2(12, 225, 400, titleHeight), _second, 11, Ink, TextFormat.Centred);
                Shadowed(new Rect2(24, 255, 352, 70), _body, 6, Ink, TextFormat.Wrap);
                break;
            case 1:
            case 2:
                // The heading is red for the Alliance table and green for the Empire table.
                Assets.DrawText(this, new Rect2(12, 40, 400, Assets.LineHeight(6)), Assets.Stra(Tab == 1 ? 6455 : 6456), 6,
                    Tab == 1 ? new Color(1, 0, 0, 1) : new Color(0, 1, 0, 1), TextFormat.Centred);
                Assets.DrawText(this, new Rect2(86, 70, 300, rowHeight), Assets.Stra(6482), 4, White, TextFormat.Row);
                // Uses the same text ids as the filter buttons, so the heading names the active
                // filter.
                Assets.DrawText(this, new Rect2(37, 99, 347, rowHeight), Assets.Stra(new[] { 6440, 6441, 6448, 6449 }[_filter]), 4, White, TextFormat.Row);
                float width = _filter == 3 ? 110 : 165;
                // Column headings sit at each fate's x, using the same column width as the cells.
                foreach (var (x, id, _) in Fates)
                    Assets.DrawText(this, new Rect2(x, 118, width, rowHeight), Assets.Stra(id), 4, White, TextFormat.Row);
                break;
            default:
                Shadowed(new Rect2(24, 40, 328, 80), _textAc, 6, Ink, TextFormat.Wrap);
                Shadowed(new Rect2(24, 130, 328, 40), _textB8, 7, Ink, TextFormat.Wrap);
                // The label sits over the system button, which _Draw shows only on this tab.
                Assets.DrawText(this, new Rect2(29, 278, 169, rowHeight), Label(_game, _name, _report.System), 4, White, TextFormat.Centred);
                // The fleet caption appears only when the constructor created the fleet button.
                if (_fleet != null)
                    Assets.DrawText(this, new Rect2(229, 278, 169, rowHeight), Assets.Stra(6466), 4, White, TextFormat.Centred);
                break;
        }
    }
}
