/*
 * Shows one tactical page at a time: `Refresh` rebuilds the child buttons only when the shown page
 * number or the page object changes, then sets their enabled, checked and tooltip state from
 * `TacticalUi` and the battle, and queues a redraw. Page 28 replaces `Ui.Page` while the withdraw
 * question is up. Mission and tactic picks live only in `_mission` and `_tactic` until a confirm
 * button closes the page and hands them to `Ui.AssignMission` or `Ui.AssignTactic`. `_Draw` relies
 * on the `_page` and `_object` values that `Build` sets, drawing a page background and then that
 * page's content, each bitmap mirrored to `DrawLog` when it is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Sim;

/// <summary>The 149x236 tactical info panel, showing one page over the command
/// data. Buttons here only change presentation state; every order is one call
/// into <see cref="TacticalUi"/>.</summary>
public partial class TacticalPanel : Control
{
    /// <summary>
    /// Owning screen; it supplies `Ui`, `Battle`, `Definitions`, labels and the pause and options
    /// hooks.
    /// </summary>
    private readonly TacticalScreen _s;
    /// <summary>
    /// Object the current buttons were built for: a unit, a group or null. `Refresh` compares it by
    /// reference with `Ui.PageObject` to decide on a rebuild.
    /// </summary>
    private object _object;
    /// <summary>
    /// Working copies seeded from the group in `Build`. Radios write `_mission`, and the tactic
    /// toggle flips `_tactic` between 1 and 2.
    /// </summary>
    private int _mission, _tactic;

    private HudButton _tacticToggle, _orders1, _orders2, _withdraw, _immediate, _observe;
    /// <summary>
    /// Starting at -1 makes the first `Refresh` see a page change and build, for any page number
    /// other than -1.
    /// </summary>
    private int _page = -1;
    /// <summary>
    /// Buttons made by `Radio`, each tagged with its value as meta "value". The list is emptied on
    /// every rebuild.
    /// </summary>
    private readonly List<HudButton> _radios = new();

    public TacticalPanel(TacticalScreen screen)
    {
        _s = screen;
        Position = new Vector2(482, 28);
        Size = new Vector2(149, 236);
        // The panel itself takes no clicks; its buttons and tip carriers set their own mouse
        // handling.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    // ------------------------------------------------------------------
    // State plumbing
    // ------------------------------------------------------------------

    private static Texture2D Bmp(int id) => Assets.TryBitmap((ushort)id, "TACTICAL.DLL");
    private TacticalUi Ui => _s.Ui;

    /// <summary>
    /// Up is the normal image and down serves as both the pressed and the checked image; a tooltip
    /// id of 0 gives no tooltip. The button becomes a child, so the next `Build` frees it.
    /// </summary>
    private HudButton Button(int x, int y, int w, int h, int up, int down,
        int tooltip, Action command = null, int? disabled = null)
    {
        Texture2D on = Bmp(up), off = Bmp(down), dim = disabled is int d ? Bmp(d) : null;
        var b = new HudButton
        {
            Up = on, Down = off, CheckedImage = off, DisabledImage = dim, Command = command,
            TooltipText = tooltip == 0 ? "" : Assets.Tip(TacticalScreen.Text(tooltip)),
            FocusMode = FocusModeEnum.None
        };
        b.Place(x, y, w, h);
        AddChild(b);
        return b;
    }

    /// An invisible tooltip carrier (the click still reaches the button below).
    private void Tip(int x, int y, int w, int h, int tooltip)
        => AddChild(new Control
        {
            Position = new Vector2(x, y), Size = new Vector2(w, h),
            TooltipText = Assets.Tip(TacticalScreen.Text(tooltip)),
            MouseFilter = MouseFilterEnum.Pass
        });

    private TacticalUnit Unit => _object as TacticalUnit;
    /// <summary>
    /// A unit page falls back to the unit's `UiGroup`; null when the object is neither a group nor
    /// a unit with one.
    /// </summary>
    private TacticalGroup Group => _object as TacticalGroup ?? Unit?.UiGroup;
    /// <summary>
    /// The withdraw question (page 28) takes priority over `Ui.Page` while it is shown.
    /// </summary>
    private int Shown => Ui.WithdrawShown ? 28 : Ui.Page;

    /// <summary>Side of the open object, or the local side when none is open.</summary>
    private int Side => _object switch
    { TacticalUnit u => u.Side, TacticalGroup g => g.Side, _ => _s.Battle.Local };

    public void Refresh()
    {
        // Rebuilding only on a page or object change lets unconfirmed `_mission` and `_tactic`
        // picks survive ordinary refreshes; a rebuild resets them from the group.
        if (Shown != _page || !ReferenceEquals(Ui.PageObject, _object))
            Build();
        bool orders = Ui.OrdersEnabled(Side);
        if (_orders1 != null) _orders1.Disabled = !orders;
        if (_orders2 != null) _orders2.Disabled = !orders;
        // Withdraw availability is judged for the local side, whatever object is open.
        if (_withdraw != null) _withdraw.Disabled = !_s.Battle.RetreatPossible(_s.Battle.Local);
        if (_immediate != null) _immediate.Disabled = !Ui.ImmediateEnabled;
        if (_observe != null)
        {
            // Observe is usable only while the local side's state is 0, and it shows checked when
            // not in command.
            _observe.Disabled = _s.Battle.SideState(_s.Battle.Local) != 0;
            _observe.Checked = !Ui.InCommand;
            _observe.TooltipText = Assets.Tip(TacticalScreen.Text(
                Ui.InCommand ? 56764 : 56813));
        }
        // At most the radio whose value equals `_mission` is checked; a `_mission` of 0 checks
        // none.
        foreach (var r in _radios)
            r.Checked = (int)r.GetMeta("value") == _mission;
        if (_tacticToggle != null)
        {
            _tacticToggle.Checked = _tactic == 1;
            _tacticToggle.TooltipText = Assets.Tip(TacticalScreen.Text(
                _tactic == 1 ? 56782 : 56783));
        }
        QueueRedraw();
    }

    private void Build()
    {
        // `QueueFree` removes old children later, so the button fields are nulled below and
        // `Refresh` never touches freed buttons.
        foreach (Node child in GetChildren())
            child.QueueFree();
        _radios.Clear();
        _tacticToggle = _orders1 = _orders2 = _withdraw = _immediate = _observe = null;
        _page = Shown;
        _object = Ui.PageObject;
        // Without a group the mission starts at 0 and the tactic at 2.
        _mission = Group?.UiMission ?? 0;
        _tactic = Group?.Tactic ?? 2;

        switch (_page)
        {
            case 22:
            case 24: // ship pages
                // Pages 22 and 24 share one layout; only the cycle tooltips differ.
                bool target = _page == 24;
                Button(7, 10, 11, 53, 1101, 1102, target ? 56705 : 56708,
                    () => Ui.Cycle(false));
                Button(132, 10, 11, 53, 1103, 1104, target ? 56706 : 56709, () => Ui.Cycle(true));
                // These tip areas match the hull and shield bar rectangles drawn in `DrawShip`.
                Tip(34, 81, 37, 10, 56730);
                Tip(103, 81, 37, 10, 56731);
                // The same geometry as the system icons: x = 10 + 27 * i, so i = 4 gives x = 118.
                for (int i = 0; i < 5; i++)
                    Tip(10 + 27 * i, 103, 22, 15, 56789 + i);
                OrderButtons();
                break;

            case 23: // fighter group page
                OrderButtons();
                break;

            case 25: // missions
                // Side 0 and the other side use different button bitmaps.
                bool local = _s.Battle.Local == 0;
                bool hasFighters = Group?.Fighters == true;
                // Mission 5 and mission 4 are always enabled, mission 2 needs fighters, and
                // mission 6 needs side 0, fighters and `AttackPossible`.
                Radio(18, 129, 46, 26, local ? 1179 : 1182, local ? 1180 : 1183, 5,
                    true, null);
                Radio(86, 129, 46, 26, local ? 1170 : 1173,
                    local ? 1171 : 1174, 2, hasFighters,
                    local ? 1172 : 1175);
                Radio(18, 159, 46, 26, local ? 1191 : 1194,
                    local ? 1192 : 1195, 4, true, null);
                Radio(86, 159, 46, 26, 1176, 1177, 6, local && hasFighters && _s.Battle.AttackPossible,
                    1178);
                Button(66, 202, 27, 25, 1113, 1114, 56736, () =>
                {
                    int m = _mission;
                    Ui.ClosePage();
                    Ui.AssignMission(m);
                });
                Button(106, 202, 27, 25, 1115, 1116, 56737, Ui.ClosePage);
                break;

            case 26: // tactics
                // Tactic radios write `_mission` too, with values 7 to 11.
                Radio(13, 159, 28, 28, 1133, 1134, 7, true, null, 56784);
                Radio(43, 159, 28, 28, 1135, 1136, 8, true, null, 56785);
                Radio(13, 129, 28, 28, 1137, 1138, 9, true, null, 56786);
                Radio(43, 129, 28, 28, 1139, 1140, 10, true, null, 56787);
                Radio(75, 144, 28, 28, 1141, 1142, 11, true, null, 56788);
                // Any tactic other than 1 toggles to 1, and 1 toggles to 2.
                _tacticToggle = Button(111, 132, 24, 52, 1117, 1118,
                    56783, () => _tactic = _tactic == 1 ? 2 : 1);
                // The confirm sends only what changed from this snapshot: built with mission 8 and
                // tactic 2, picking 10 and toggling sends both, while picking nothing sends
                // neither.
                int oldMission = _mission, oldTactic = _tactic;
                Button(66, 202, 27, 25, 1113, 1114, 56761, () =>
                {
                    int m = _mission, t = _tactic;
                    Ui.ClosePage();
                    if (m != oldMission) Ui.AssignMission(m);
                    if (t != oldTactic) Ui.AssignTactic(t);
                });
                Button(106, 202, 27, 25, 1115, 1116, 56737, Ui.ClosePage);
                // Runs after the buttons are made: a mission outside the tactic range 7..11 clears
                // to 0 so no radio shows checked and no diagram is drawn; the old mission clears
                // with it, so confirming without picking a tactic sends no mission.
                if (_mission is < 7 or > 11)
                    _mission = oldMission = 0;
                break;

            case 27: // commands
                // `WithdrawPressed` can lead to page 28 through `Ui.WithdrawShown`.
                _withdraw = Button(18, 19, 48, 34, 1149, 1150, 56762, Ui.WithdrawPressed);
                _immediate = Button(14, 93, 44, 25, 1151, 1152, 56763, () => Ui.Command(124));
                _observe = Button(87, 93, 45, 25, 1153,
                    1154, 56764, () => Ui.Command(123));
                Button(23, 184, 52, 33, 1155, 1156, 56765, () =>
                {
                    // Options pause the battle first but never unpause it; the options hook runs
                    // only if something is attached.
                    if (!_s.Battle.Paused)
                        _s.TogglePause();
                    _s.OptionsRequested?.Invoke();
                });
                Button(97, 184, 29, 33, 1157, 1158,
                    56766, () =>
                    {
                        // Page 21 has no case in `Build`, so it gets no buttons and draws only the
                        // side's default background.
                        Ui.ShowPage(21, null, false);
                        Ui.Command(125);
                    });
                break;

            case 28: // withdraw question
                // The yes and no answers both go through `WithdrawAnswer`.
                Button(66, 202, 27, 25, 1113, 1114, 56770,
                    () => Ui.WithdrawAnswer(true));
                Button(106, 202, 27, 25, 1115, 1116, 56737, () => Ui.WithdrawAnswer(false));
                break;
        }
    }

    /// <summary>The tactics and mission buttons under the ship and group pages.</summary>
    private void OrderButtons()
    {
        // Both buttons reopen the same object, on the tactics page (26) and the missions page
        // (25).
        _orders1 = Button(12, 210, 58, 22, 1107, 1108, 56781, () => Ui.ShowPage(26, _object, false));
        _orders2 = Button(80, 210, 58, 22, 1105, 1106, 56716, () => Ui.ShowPage(25, _object, false));
    }

    /// <summary>
    /// A click stores `value` in `_mission`; `disabled` is an optional dimmed bitmap, and `enabled`
    /// decides whether the button can be used at all.
    /// </summary>
    private void Radio(int x, int y, int w, int h, int up, int down, int value, bool enabled, int? disabled, int tooltip = 0)
    {
        var b = Button(x, y, w, h, up, down, tooltip, () => _mission = value, disabled);
        b.Disabled = !enabled;
        b.SetMeta("value", value);
        _radios.Add(b);
    }

    /// <summary>
    /// Text is white and uses font 8 unless a font is given.
    /// </summary>
    private void Text(int x, int y, int w, int h, string text,
                      TextFormat format = default, int font = 8)
        => Assets.DrawTextItem(this, new Rect2(x, y, w, h), text, font, Colors.White, format,
                               new TextItemSize(false, false, true));

    private static string T(int id) => TacticalScreen.Text(id);

    /// <summary>Joins an orders line: string ids become their text, units their label.</summary>
    private string Line(List<object> parts) => string.Join(" ", parts.Select(p => p switch
    {
        int id => T(id),
        TacticalUnit u => _s.Label(u.Object),
        _ => ""
    }));

    /// <summary>
    /// `value` is a percentage clamped to 0..100; with w = 37 and value 50 the fill is 18.5 px
    /// wide.
    /// </summary>
    private void Bar(int x, int y, int w, int h, double value)
    {
        Rect2 fill = new(x, y, (float)(w * Math.Clamp(value, 0, 100) / 100), h);
        DrawRect(fill, new Color(0.2f, 0.85f, 0.2f));
        DrawLog.Fill(this, fill, new Color(0.2f, 0.85f, 0.2f));
    }

    public override void _Draw()
    {
        // Page background; pages without their own use the side's default.
        int back = _page switch
        {
            22 or 24 => 1302,
            23 => 1307,
            25 => 1308,
            26 => 1309,
            27 => 1306,
            28 => 1310,
            _ => _s.Battle.Local == 0 ? 1303 : 1304
        };
        DrawTextureRect(Bmp(back), new Rect2(0, 0, 149, 236), false);
        if (DrawLog.On)
            DrawLog.Bitmap(this, Bmp(back), new Rect2(0, 0, 149, 236));

        switch (_page)
        {
            // Ship pages draw only when the open object is a unit, and the group page only when it
            // is a group.
            case 22 or 24 when Unit is { } u:
                DrawShip(u);
                break;
            case 23 when _object is TacticalGroup g:
                DrawFighters(g);
                break;
            case 25:
                // Mission 6 has its own diagram only for side 0; any unmatched mission shares one
                // fallback diagram.
                int diagram = _s.Battle.Local == 0
                    ? _mission switch
                    {
                        5 => 2151,
                        2 => 2152,
                        4 => 2153,
                        6 => 2154,
                        _ => 2158
                    }
                    : _mission switch
                    {
                        5 => 2155,
                        2 => 2156,
                        4 => 2157,
                        _ => 2158,
                    };
                DrawDiagram(diagram);
                break;
            case 26 when _mission is >= 7 and <= 11:
                // Diagrams are consecutive: mission 7 gives 2101 and mission 11 gives 2105.
                DrawDiagram(2101 + _mission - 7);
                break;
            case 28:
                // Zero-size rectangles with top-left format place the question text at fixed
                // points in font 10.
                Text(20, 28, 0, 0, T(56772), TextFormat.TopLeft, 10);
                Text(14, 92, 0, 0, T(56771), TextFormat.TopLeft, 10);
                break;
        }
    }

    private void DrawDiagram(int id)
    {
        DrawTextureRect(Bmp(id), new Rect2(14, 14, 124, 106), false);
        if (DrawLog.On)
            DrawLog.Bitmap(this, Bmp(id), new Rect2(14, 14, 124, 106));
    }

    /// <summary>Ship page: picture, name, group slot, hull/shield bars, the five
    /// system icons, the officer strip, and the orders lines.</summary>
    private void DrawShip(TacticalUnit u)
    {
        // Only non-fighters show a picture; its bitmap id is offset by `TypeIndex`.
        if (!u.Fighter)
            DrawTextureRect(Bmp(2001 + u.TypeIndex), new Rect2(26, 17, 96, 39), false);
        if (DrawLog.On && !u.Fighter)
            DrawLog.Bitmap(this, Bmp(2001 + u.TypeIndex), new Rect2(26, 17, 96, 39));
        Text(26, 7, 97, 9, _s.Label(u.Object), default, 8);
        // A negative slot means no group slot; otherwise the slot shows one-based, so slot 0 reads
        // as 1.
        int slot = Ui.SlotOf(u.UiGroup);
        Text(26, 52, 97, 9, slot >= 0 ? T(56732) + (slot + 1) : T(56735), default, 8);

        // A zero maximum gives an empty bar; hull 30 of 120 gives 25.
        Bar(34, 81, 37, 10, u.HullMax > 0 ? 100d * u.Hull / u.HullMax : 0);
        Bar(103, 81, 37, 10, u.ShieldMax > 0 ? 100d * u.Shield / u.ShieldMax : 0);
        int[] systemIcons = [1201, 1206, 1211, 1216, 1221];
        // `SystemLevels` must return at least five entries; each icon id is its base plus the
        // level.
        int[] systemLevels = Ui.SystemLevels(u);
        for (int i = 0; i < 5; i++)
            DrawTextureRect(Bmp(systemIcons[i] + systemLevels[i]),
                new Rect2(10 + 27 * i, 103, 22, 15), false);
        if (DrawLog.On)
            for (int i = 0; i < 5; i++)
                DrawLog.Bitmap(this, Bmp(systemIcons[i] + systemLevels[i]),
                    new Rect2(10 + 27 * i, 103, 22, 15));

        OfficerStrip(u);

        Text(15, 182, 121, 9, Line(Ui.OrdersLine(u.Side, u.UiGroup, u.Group, u)), default, 8);
        // The tactic line is shown only for units of the local side.
        if (u.Side == _s.Battle.Local)
            Text(15, 193, 121, 9, T(56794).TrimEnd() + " " +
                 T((u.UiGroup?.Tactic ?? 2) == 1 ? 56796 : 56795), default, 8);
    }

    /// <summary>The scroll frame (up piece, repeated track, down piece) and the
    /// officer portraits in a row above it.</summary>
    private void OfficerStrip(TacticalUnit u)
    {
        Vector2 Dim(ushort id) => (Vector2)Assets.BitmapSize(id, "TACTICAL.DLL");

        // Without this skin resource, neither portraits nor the scroll frame are drawn.
        var resource = Assets.Module("TACTICAL.DLL").Find(ResId.RcData, (ResId)(ushort)1350);
        if (resource == null)
            return;
        var sc = ScrollSkin.Decode(resource.Data.Span);
        // The frame's bottom edge sits at y = 171.
        float top = 171 - sc.Thickness;
        const float x0 = 13, x1 = 137;

        // Portraits run left to right from `x0`. Officers without a definition or icon are
        // skipped, and the row stops before one would pass `x1`. Capping the height at 45 -
        // thickness ends each portrait at 171 - thickness, the frame's top.
        float xs = x0;
        foreach (var o in Ui.Officers(u))
        {
            var def = _s.Definitions.Resolve(o.Type);
            int icon = def == null ? 0 : TacticalUi.OfficerIcon(ModArt.PictureNumber(def.Common.StringId));
            var bmp = icon == 0 ? null : Bmp(icon);
            if (bmp == null)
                continue;
            var bsz = Assets.BitmapSize((ushort)icon, "TACTICAL.DLL");
            if (xs + bsz.X > x1)
                break;
            DrawTextureRect(bmp, new Rect2(xs, 126, bsz.X, Math.Min(bsz.Y, 45 - sc.Thickness)), false);
            DrawLog.Bitmap(this, bmp, new Rect2(xs, 126, bsz.X, Math.Min(bsz.Y, 45 - sc.Thickness)));
            xs += bsz.X;
        }

        // The track is tiled between the end pieces; the last tile is cut to the remaining width,
        // with the source region cut in the same ratio. A 10 px tile with 7 px left draws the
        // first 70% of the texture.
        float upW = Dim(sc.Up).X, downW = Dim(sc.Down).X;
        var track = Bmp(sc.Track);
        for (float x = x0 + upW; x < x1 - downW; x += Dim(sc.Track).X)
        {
            float w = Math.Min(Dim(sc.Track).X, x1 - downW - x);
            DrawTextureRectRegion(track, new Rect2(x, top, w, sc.Thickness),
                new Rect2(0, 0, track.GetWidth() * w / Dim(sc.Track).X, track.GetHeight()));
            if (DrawLog.On)
                DrawLog.Bitmap(this, track, new Rect2(x, top, w, sc.Thickness),
                    new Rect2(0, 0, w, Dim(sc.Track).Y));
        }
        // The end pieces are drawn after the track so they cover its ends.
        DrawTextureRect(Bmp(sc.Up), new Rect2(x0, top, upW, sc.Thickness), false);
        if (DrawLog.On)
            DrawLog.Bitmap(this, Bmp(sc.Up), new Rect2(x0, top, upW, sc.Thickness));
        DrawTextureRect(Bmp(sc.Down), new Rect2(x1 - downW, top, downW, sc.Thickness), false);
        if (DrawLog.On)
            DrawLog.Bitmap(this, Bmp(sc.Down), new Rect2(x1 - downW, top, downW, sc.Thickness));
    }

    /// <summary>Group page: the flight name, the orders lines, the picture of the
    /// first member, and the active count of its kind.</summary>
    private void DrawFighters(TacticalGroup g)
    {
        // A negative colour index is clamped to the first colour name.
        Text(26, 9, 97, 9, T(56712 + Math.Max(0, g.Colour)), TextFormat.Centred, 8);
        // With no members, the name and orders lines still draw, but the picture and count are
        // skipped.
        var first = g.UiMembers.FirstOrDefault();
        Text(20, 20, 102, 9, Line(Ui.OrdersLine(g.Side, g, g, first)), default, 8);
        Text(20, 31, 102, 9, T(56794).TrimEnd() + " " + T(g.Tactic == 1 ? 56796 : 56795), default, 8);
        if (first == null)
            return;
        DrawTextureRect(Bmp(2001 + first.TypeIndex), new Rect2(23, 59, 102, 107), false);
        if (DrawLog.On)
            DrawLog.Bitmap(this, Bmp(2001 + first.TypeIndex), new Rect2(23, 59, 102, 107));
        // Type indices 29 to 36 map to consecutive names, so 31 gives 56775; others use one shared
        // name.
        int name = first.TypeIndex is >= 29 and <= 36
            ? 56773 + first.TypeIndex - 29
            : 56777;
        // Counts active members of the same object type as the first member.
        Text(23, 146, 102, 9, $"{T(name)} {g.UiMembers.Count(u => u.Object.Type == first.Object.Type && u.Active)}", TextFormat.Centred, 8);
    }
}
