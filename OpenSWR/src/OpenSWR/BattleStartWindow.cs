/*
 * Builds the window one side sees before a battle, choosing each picture and message by whether
 * that side is the Alliance. The constructor writes the title and a description picked from who
 * owns the system and who is battle-ready. It then adds four tabs, three buttons that answer
 * through the given callbacks, and a hidden cell list. Each _Draw shows the title and description
 * on tab 0; any other tab shows the list, whose rows are rebuilt from BattleStartRows when the tab
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;
using static OpenSWR.Sim.ScreenViews;

namespace OpenSWR;

/// <summary>The window shown before a battle: retreat, fight, or take command.</summary>
public partial class BattleStartWindow : BattleWindow
{
    private readonly GameState _game;
    private readonly StarSystem _system;
    private readonly Owner _side;
    /// <summary>
    /// Turns an object into its display name; DrawRow uses it to label objects and fleets.
    /// </summary>
    private readonly Func<SdCommon, string> _name;
    private readonly string _title;
    private readonly string _description;
    private readonly CellList _list;
    private List<BattleStartRow> _rows = new();
    // The tab whose rows the list currently holds.
    private int _shownTab = -1;

    public BattleStartWindow(GameState game, StarSystem s, Owner side, Func<SdCommon, string> name,
                             bool retreat, Action<double> answer, Action takeCommand)
        : base(side == OpenSWR.Sim.Owner.Alliance)
    {
        _game = game;
        _system = s;
        _side = side;
        _name = name;
        string attack = Label(game, name, s);
        var mine = Assets.Side(A);
        var theirs = Assets.Side(!A);
        Owner own = s.Owner;
        Owner ready = s.BattleReady;
        _title = Assets.Message(28704, attack);
        // A side that owns the system gets 28706 if it is also battle-ready, else 28705. Systems
        // owned by None or Neutral get 28709. Otherwise it is 28708 when the owner is ready, else
        // 28707.
        _description = own == side
            ? ready == side
                ? Assets.Message(28706, mine, attack, theirs)
                : Assets.Message(28705, theirs, attack, mine)
            : (own == OpenSWR.Sim.Owner.None || own == OpenSWR.Sim.Owner.Neutral)
                ? Assets.Message(28709, mine, theirs, attack)
                : ready == own
                    ? Assets.Message(28708, theirs, mine, attack)
                    : Assets.Message(28707, mine, attack, theirs);

        // Tab x offsets are added to a per-side base x, so the Alliance's second tab sits at 21 +
        // 60 = 81.
        int[] tabx = A
            ? new[] { 0, 60, 122, 184 }
            : new[] { 0, 63, 126, 189 };
        int[][] tabArt = A
            ? new[] { new[] { 10728, 10729 }, new[] { 10730, 10731 }, new[] { 10732, 10733 }, new[] { 10734, 10735 } }
            : new[] { new[] { 10738, 10739 }, new[] { 10740, 10741 }, new[] { 10742, 10743 }, new[] { 10744, 10745 } };
        for (int i = 0; i < 4; i++)
            AddTab(A ? 418 : 426, (A ? 21 : 17) + tabx[i], A ? 41 : 44, A ? 41 : 45, tabArt[i][0], tabArt[i][1], 6434 + i);

        // Every reply passes its value to the caller and closes the window, so a button is
        // answered at most once.
        void Reply(double value)
        {
            answer(value);
            Close();
        }

        (int retreatOut, int retreatOver, int retreatDis) =
            A ? (10974, 10975, 10976) : (10971, 10972, 10973);
        // Retreat answers 10000 and fight answers 0; the retreat button is greyed out when the
        // caller says retreat is not allowed.
        Button(12, 296, 134, 27, retreatOut, retreatOver, retreatDis, 6474, () => Reply(10000)).Disabled = !retreat;
        (int battleOut, int battleOver, int battleDis) =
            A ? (10722, 10723, 10724) : (10716, 10717, 10718);
        Button(146, 296, 134, 27, battleOut, battleOver, battleDis, 6438, () => Reply(0));
        (int commandOut, int commandOver, int commandDis) =
            A ? (10725, 10726, 10727) : (10719, 10720, 10721);
        // Taking command calls only takeCommand, not answer, before closing.
        Button(280, 296, 134, 27, commandOut, commandOver, commandDis, 6439, () => { takeCommand(); Close(); });

        _list = new CellList(10748)
        {
            Position = new Vector2(83, 40),
            Size = new Vector2(256, 234),
            Cell = new Vector2(240, 40),
            DrawCell = DrawRow,
            Visible = false
        };
        AddChild(_list);

        // Opening on tab 0 shows the title and description page, which is why the list starts
        // hidden.
        Select(0);
        PlayMusic(A ? "MDATA.307" : "MDATA.313");
    }

    /// <summary>Shows the given tab.</summary>
    public void Demo(int tab) => Select(tab);

    /// <summary>Presses the retreat or the fight button.</summary>
    public void Press(bool retreat)
    {
        // Buttons are found by position among FrontButton children, so this needs the retreat,
        // fight and command buttons to stay the fifth, sixth and seventh, in the order the
        // constructor adds them.
        GetChildren().OfType<FrontButton>().ElementAt(4 + (retreat ? 0 : 1)).Click();
    }

    /// <summary>Presses the button that hands the battle to the player.</summary>
    public void TakeCommand() => GetChildren().OfType<FrontButton>().ElementAt(6).Click();

    /// <summary>One row: the object's picture, if it has one, then its text.</summary>
    private void DrawRow(CellList c, int i, Rect2 r)
    {
        BattleStartRow row = _rows[i];
        // A negative PictureX or a null object means the row has no picture and only text is
        // drawn.
        if (row.PictureX >= 0 && row.Object is { } g)
        {
            List<(Texture2D, Vector2)> layers = ModArt.Layers(_game, g,
                ScreenViews.Picture(_game, ScreenViews.View(_game, g, _side), _side, false, true));
            if (layers.Count > 0)
            {
                // The picture area takes the size of the first layer, and every layer is centred
                // in it.
                var area = new Rect2(r.Position + new Vector2(row.PictureX, 0), layers[0].Item2);
                foreach ((Texture2D a, Vector2 at) in layers) CellList.Centred(c, a, at, area);
            }
        }
        // A StringId of 0 means the text comes from the object itself; fleets also get their Id in
        // hex, so Id 26 reads "1A".
        string text = row.StringId == 0
            ? row.Object is Fleet f ? $"{Label(_game, _name, f)} {f.Id:X}" : Label(_game, _name, row.Object!)
            : Assets.Stra(row.StringId);
        Assets.DrawCellText(c, new Rect2(r.Position + new Vector2(row.TextX, 0), r.Size), text,
            row.Font, White,
            row.Centred ? TextFormat.Centred : new TextFormat { VCenter = true });
    }

    public override void _Draw()
    {
        bool objects = Tab == 0;
        // The list shows on every tab but the first; its rows are read again when the tab changes.
        if (_list.Visible == objects || (!objects && _shownTab != Tab))
        {
            _list.Visible = !objects;
            _shownTab = Tab;
            _rows = objects ? new List<BattleStartRow>() : BattleStartRows(_system, Tab);
            _list.Count = _rows.Count;
            _list.First = 0;
        }
        Blit(objects
            ? A ? 10712 : 10713
            : A ? 10714 : 10715, 12, 13, 400, 310);
        // The frame is blitted after the page background so that it is drawn over it.
        Blit(A ? 10710 : 10711, 0, 0, 470, 331);
        if (objects)
        {
            Assets.DrawText(this, new Rect2(0, 16, 400, Assets.LineHeight(11)),
                _title, 11, Ink, TextFormat.Centred);
            Shadowed(new Rect2(36, 216, 328, 80), _description, 6, Ink, TextFormat.Wrap);
        }
    }

    /// <summary>
    /// Every key is reported as handled, so no key press passes beyond this window.
    /// </summary>
    public override bool HandleKey(Key key) => true;
}
