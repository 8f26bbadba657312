/*
 * Shows the game's message log in one window that switches between an index mode, listing the
 * current tab's messages in a CellList, and a display mode for a single message. The tab number
 * picks a category mask, and Messages.List rebuilds _list from the game for that mask whenever the
 * tab changes, the index is re-entered or rows are deleted. Nearly every user action changes
 * _mode, _shown or the row selection and then calls Update, which shows and hides controls, swaps
 * button art and enables buttons to match. A message is marked read only when it is left, whether
 * by stepping, returning to the index, answering, going to its subject or closing. Tab 130 has
 * extra screen hooks that change and restore the advice speed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Sim;

/// <summary>The message log: ten category tabs, each with an index mode (the list of the tab's
/// messages with select-all/delete) and a display mode for one message (picture, overlay, title and
/// body, prev/next through the tab's list, yes/no for questions).</summary>
public partial class MessageWindow : GameWindow
{
    /// <summary>
    /// Tab x offsets from the strip's left edge, indexed by tab minus 121, so that 22 + TabX[i]
    /// gives the button's x; for example tab 124 is placed at 22 + 114 = 136.
    /// </summary>
    private static readonly int[] TabX = { 0, 38, 76, 114, 151, 189, 227, 263, 301, 338 };
    private static readonly int[] TabTips =
    {
        32784, 32785, 32791, 32788, 32786, 32787, 32790, 32792, 32789, 32818,
    };
    /// <summary>
    /// Art ids per tab, indexed by tab minus 121: with A the tab uses Up/Down, otherwise UpA/DownA.
    /// </summary>
    private static readonly (int Up, int Down, int UpA, int DownA)[] TabImages =
    {
        (10830, 10831, 10830, 10831),
        (10832, 10833, 10834, 10835),
        (10840, 10841, 10838, 10839),
        (10842, 10843, 10844, 10845),
        (10836, 10837, 10836, 10837),
        (10852, 10853, 10852, 10853),
        (10856, 10857, 10856, 10857),
        (10854, 10855, 10854, 10855),
        (10850, 10851, 10850, 10851),
        (10846, 10847, 10848, 10849),
    };

    int _tab;                      // 121..130
    int _mode;                     // 1 index, 2 display
    List<GameMessage> _list;
    GameMessage _shown;
    readonly List<FrontButton> _tabs = new();
    FrontButton _display, _alert, _goTo, _compose;
    FrontButton _all, _delete, _prev, _next, _yes, _no;
    CellList _rows;
    TextBox _body;

    public MessageWindow(MainScreen screen, int tab) : base(screen, WindowAddress.Messages, new Vector2(470, 331))
    {
        _tab = tab is >= 121 and <= 130 ? tab : 121;
        Position = screen.Side == OpenSWR.Sim.Owner.Alliance ? new Vector2(62, 49) : new Vector2(125, 52);
    }

    protected override bool Framed => false;

    protected override string Title => "";

    int Mask => MessageCategory.OfTab(_tab);

    /// <summary>
    /// Id 0 means no image and gives null; any other id is narrowed to ushort before the lookup.
    /// </summary>
    static Texture2D Bmp(int id, string module = "STRATEGY.DLL") =>
        id == 0 ? null : Assets.TryBitmap((ushort)id, module);

    /// <summary>
    /// Builds a button, places it at the integer rectangle, adds it as a child and returns it; a
    /// tip of 0 leaves the tooltip empty.
    /// </summary>
    FrontButton Btn(Rect2 r, int up, int down, int disabled, int tip, Action command)
    {
        var one = new FrontButton { Up = Bmp(up), Down = Bmp(down), DisabledImage = Bmp(disabled),
            Command = command, TooltipText = tip == 0 ? "" : UiFrame.Label(tip) };
        one.Place((int)r.Position.X, (int)r.Position.Y, (int)r.Size.X, (int)r.Size.Y);
        AddChild(one);
        return one;
    }

    /// <summary>The side strip buttons: 44×41 at the second position, 32×31 at the first with A.</summary>
    Rect2 Strip(int ax, int ay, int ex, int ey) =>
        !A ? new Rect2(ex, ey, 44, 41)
           : new Rect2(ax, ay, 32, 31);

    public override void _Ready()
    {
        // The tab local is declared inside the loop so that each lambda captures its own tab
        // number instead of the loop counter.
        for (int i = 0; i < 10; i++)
        {
            int tab = 121 + i;
            var (up, down, aUp, aDown) = TabImages[i];
            // Each tab is 36 pixels wide except the last, which is 37.
            var tabButton = Btn(new Rect2(22 + TabX[i], 46, i == 9 ? 37 : 36, 41), A ? up : aUp,
                A ? down : aDown, 0, TabTips[i], () => SelectTab(tab));
            tabButton.CheckedImage = tabButton.Down;      // the selected folder art
            _tabs.Add(tabButton);
        }
        var exit = Btn(Strip(423, 25, 426, 21), A ? 10370 : 10376, A ? 10371 : 10377, 0, 6484, () => Screen.Windows.Close(this));
        // Display and alert are created with no art because Update assigns their images and
        // tooltips on every refresh.
        _display = Btn(Strip(423, 93, 426, 89), 0, 0, 0, 0, DisplayOrIndex);
        _alert = Btn(Strip(423, 147, 426, 148), 0, 0, 0, 0, ToggleAlert);
        _goTo = Btn(Strip(423, 201, 426, 207), 0, 0, A ? 10959 : 10960, 0, GoTo);
        _compose = Btn(Strip(423, 255, 426, 266), A ? 10876 : 10879, A ? 10877 : 10880,
            A ? 10878 : 10881, 32802, () => { });
        _compose.Disabled = true;
        foreach (var b in new[] { exit, _display, _alert, _goTo, _compose })
            b.Sound = Assets.Click;
        // Select all adds every row index, then redraws and refreshes so that Display and Go To
        // see the multi-row selection.
        _all = Btn(new Rect2(282, 87, 56, 20), 10900, 10901, 0, 32776, () =>
        {
            for (int i = 0; i < _list.Count; i++)
                _rows.Selected.Add(i);
            _rows.QueueRedraw();
            Update();
        });
        _delete = Btn(new Rect2(340, 87, 56, 20), 10902, 10903, 0, 32777, Delete);
        _prev = Btn(new Rect2(367, 15, 19, 15), 10948, 10949, 10950, 0, () => Step(-1));
        _next = Btn(new Rect2(390, 15, 19, 15), 10919, 10920, 10921, 0, () => Step(1));
        _yes = Btn(new Rect2(355, 244, 51, 35), 10926, 10927, 0, 0, () => Answer(true));
        _no = Btn(new Rect2(355, 281, 51, 35), 10929, 10930, 0, 0, () => Answer(false));
        _rows = new CellList(10653)
        {
            Cell = new Vector2(346, 21),
            Position = new Vector2(25, 108), Size = new Vector2(368, 194),
            DrawCell = DrawRow,
        };
        _rows.Pressed = () => Screen.Windows.Focus(this);
        _rows.SelectionChanged = Update;
        _rows.Activated = _ => DisplayOrIndex();   // a double click opens the message
        AddChild(_rows);
        _body = new TextBox(10)
        {
            Position = new Vector2(17, 234), Size = new Vector2(395, 80),
        };
        AddChild(_body);
        // The first selection passes exit = false, so no tab-exit call is made for a tab that was
        // never entered, but opening straight on tab 130 still calls AdviceSpeed.
        SelectTab(_tab, false);
    }

    /// <summary>
    /// Reselecting the current tab is a no-op. Otherwise the old tab gets its exit call, advice
    /// speed is restored when leaving 130 and set when entering it, and the index is rebuilt for
    /// the new tab.
    /// </summary>
    void SelectTab(int tab, bool exit = true)
    {
        if (exit && tab == _tab)
            return;
        if (exit)
            Screen.MessageTabExit(_tab);
        if (_tab == 130 && tab != 130) Screen.RestoreAdviceSpeed();
        if (tab == 130 && !(exit && _tab == 130)) Screen.AdviceSpeed();
        _tab = tab;
        ShowList();
    }

    /// <summary>
    /// Always returns to index mode with a fresh list, scrolled to the top, with only the first row
    /// selected, or nothing selected when the list is empty.
    /// </summary>
    void ShowList()
    {
        _mode = 1;
        _shown = null;
        _list = Messages.List(Game, Mask);
        _rows.Count = _list.Count;
        _rows.Selected.Clear();
        _rows.First = 0;
        if (_list.Count > 0) _rows.Selected.Add(0);   // the first row is current
        Update();
    }

    /// <summary>The list buttons in the index, the navigation and body in the display; the toggles'
    /// art and tooltips follow the mode, the alert state and the current message.</summary>
    void Update()
    {
        // Tabs, rows, select-all, delete and alert exist only in the index; body and prev/next
        // exist only in the display.
        bool index = _mode == 1;
        foreach (var b in _tabs)
            b.Visible = index;
        for (int i = 0; i < _tabs.Count; i++)
            _tabs[i].Checked = 121 + i == _tab;
        _rows.Visible = index;
        _all.Visible = index;
        _delete.Visible = index;
        _alert.Visible = index;
        _body.Visible = !index;
        _prev.Visible = !index;
        _next.Visible = !index;
        if (index)
        {
            _display.Up = Bmp(A ? 10870 : 10738);
            _display.Down = Bmp(A ? 10871 : 10739);
            _display.DisabledImage = Bmp(A ? 10961 : 10962);
            _display.TooltipText = UiFrame.Label(32800);
            // Display is disabled in the index when the tab holds no messages; in display mode it
            // always works as the return-to-index button.
            _display.Disabled = _list.Count == 0;
        }
        else
        {
            _display.Up = Bmp(A ? 10372 : 10378);
            _display.Down = Bmp(A ? 10373 : 10379);
            _display.TooltipText = UiFrame.Label(32793);
            _display.Disabled = false;
        }
        bool silent = Screen.AlertSilent(Mask);
        _alert.Up = Bmp(silent ? (A ? 10951 : 10953) : (A ? 10872 : 10874));
        _alert.Down = Bmp(A ? 10873 : 10875);
        _alert.TooltipText = UiFrame.Label(silent ? 32774 : 32773);
        GameMessage current = Current;
        bool composeTab = current?.Kind == 4;   // a composed message
        _goTo.Up = Bmp(composeTab ? (A ? 11552 : 11591) : (A ? 10518 : 10520));
        _goTo.Down = Bmp(composeTab ? (A ? 11553 : 11592) : (A ? 10519 : 10521));
        _goTo.TooltipText = UiFrame.Label(composeTab ? 32817 : 32816);
        // Go To is enabled only for kinds 3 to 5; kinds 3 and 5 also need a nonzero Subject, while
        // kind 4 is enabled regardless of it.
        _goTo.Disabled = current is not { Kind: >= 3 and <= 5 } ||
                         current.Kind != 4 && current.Subject == 0;
        // prev/next follow the current message's position: for index 0 of 3, prev is disabled and
        // next enabled; when the message is not in the list (-1), both are disabled.
        int shown = current == null ? -1 : _list.IndexOf(current);
        _prev.Disabled = shown <= 0;
        _next.Disabled = shown < 0 || shown >= _list.Count - 1;
        bool question = !index && current?.Kind == 5;
        _yes.Visible = question;
        _no.Visible = question;
        // With a question the body narrows to 320 so it ends at x 337, before the yes/no buttons
        // at x 355.
        _body.Size = new Vector2(question ? 320 : 395, 80);
        _rows.QueueRedraw();
        QueueRedraw();
    }

    /// <summary>
    /// In the index a current message exists only when exactly one row is selected;
    /// ElementAtOrDefault gives null if that row is past the list's end.
    /// </summary>
    GameMessage Current =>
        _mode == 2 ? _shown :
        _rows.Selected.Count == 1 ? _list.ElementAtOrDefault(_rows.Selected.Min) : null;

    void DisplayOrIndex()
    {
        // Leaving the display marks the message read, and ShowList rebuilds the list so the
        // selection resets to the first row.
        if (_mode == 2) { Leave(); ShowList(); return; }
        if (_rows.Selected.Count == 0) return;
        // With several rows selected, the lowest one is opened.
        Show(_list[_rows.Selected.Min]);
    }

    /// <summary>Messages of type 15 open the strike window instead of the display; closing it
    /// reopens this tab.</summary>
    static bool OpensStrike(GameMessage m) => m.Type == 15;

    void Show(GameMessage m)
    {
        if (OpensStrike(m))
        {
            // Tab and screen are copied to locals before the window closes, so the reopen callback
            // depends on neither this window's fields nor its Screen property.
            var tab = _tab;
            m.Read = true;
            var screen = Screen;
            screen.Windows.Close(this);
            screen.OpenStrike(m, () => screen.OpenMessages(tab));
            return;
        }
        // Showing does not mark the message read; Leave does that when the display is left.
        _mode = 2;
        _shown = m;
        _body.Text = MessageFormat.Body(m);
        Screen.PlayMessage(m);
        Update();
    }

    void Leave()
    {
        if (_shown == null)
            return;
        _shown.Read = true;
    }

    void Step(int dir)
    {
        if (_shown == null)
            return;
        // Stepping past either end does nothing and leaves the current message unread.
        int i = _list.IndexOf(_shown) + dir;
        if (i < 0 || i >= _list.Count)
            return;
        Leave();
        Show(_list[i]);
    }

    void Delete()
    {
        // In the display the deleted message is replaced by the one now at its old index, or by
        // the new last one: deleting index 4 of 5 shows index 3 of the remaining 4. Deleting the
        // only message returns to the empty index.
        if (_mode == 2 && _shown is { } m)
        {
            int i = _list.IndexOf(m);
            Game.Log.Remove(m);
            _list.Remove(m);
            if (_list.Count == 0) { ShowList(); return; }
            Show(_list[Math.Min(i, _list.Count - 1)]);
            return;
        }
        if (_rows.Selected.Count == 0)
            return;
        // For a contiguous selection this is its lowest index: {2,3,4} gives 4 - 3 + 1 = 2.
        int first = _rows.Selected.Max - _rows.Selected.Count + 1;
        // Removes messages from the game log from the highest selected index down; _list itself is
        // not changed until the rebuild below.
        foreach (int i in _rows.Selected.Reverse())
            Game.Log.Remove(_list[i]);
        _list = Messages.List(Game, Mask);
        _rows.Count = _list.Count;
        _rows.Selected.Clear();
        // The row after the deleted block becomes current, clamped to the shorter list: deleting
        // {3,4} of five gives first = 3, clamped to 2.
        if (_list.Count > 0)
            _rows.Selected.Add(Math.Clamp(first, 0, _list.Count - 1));
        Update();
    }

    void ToggleAlert()
    {
        // Alert silence is kept by the screen per category mask; Update then swaps the alert art
        // and tooltip to match.
        Screen.ToggleAlert(Mask);
        Update();
    }

    /// <summary>Goes to the current message's subject on the main screen, or for a composed message
    /// opens the encyclopedia on its entry; the window closes.</summary>
    void GoTo()
    {
        var m = Current;
        if (m == null)
            return;
        Leave();
        // Kind 4 opens the encyclopedia entry; for other kinds an unresolved subject leaves the
        // view unchanged, but the window still closes.
        if (m.Kind == 4)
            Screen.OpenEncyclopedia(Messages.Find(Game, m.Encyclopedia), m.Encyclopedia);
        else if (Messages.Find(Game, m.Subject) is { } obj)
            Screen.GoTo(obj);
        Screen.Windows.Close(this);
    }

    void Answer(bool yes)
    {
        // Only a "no" can issue the command, and only when the message's mission resolves to a
        // mission that is not destroyed; a "yes" just marks the message read and returns to the
        // index.
        if (!yes && _shown is { } m && Messages.Find(Game, m.Mission) is Mission mission && !mission.Destroyed)
            Screen.Dispatch(592, [(mission, 0)]);   // missionCancel
        Leave();
        ShowList();
    }

    /// <summary>
    /// Mirrors SelectTab's exit path: the message on show is marked read, the advice speed is
    /// restored for tab 130 and the screen gets the tab-exit call.
    /// </summary>
    public void Closing()
    {
        Leave();
        if (_tab == 130) Screen.RestoreAdviceSpeed();
        Screen.MessageTabExit(_tab);
    }

    public override bool HandleKey(InputEventKey key)
    {
        switch (key.Keycode)
        {
            case Key.I when key.AltPressed:
                if (_mode == 2) DisplayOrIndex();
                return true;
            case Key.Enter or Key.KpEnter when _mode == 1:
                DisplayOrIndex();
                return true;
            case Key.Up or Key.Down when _mode == 1 && _list.Count > 0:
                // Moves from the lowest selected row and clamps to the list: with no row selected,
                // Down goes to row 1 and Up to row 0.
                _rows.Select(Math.Clamp(
                    (_rows.Selected.Count == 0 ? 0 : _rows.Selected.Min) + (key.Keycode == Key.Down ? 1 : -1), 0,
                    _list.Count - 1));
                return true;
            case Key.Left or Key.Right when _mode == 2:
                Step(key.Keycode == Key.Right ? 1 : -1);
                return true;
        }
        // Any other key is left unhandled for the caller.
        return false;
    }

    /// <summary>The row icon for a message category.</summary>
    int RowIcon(int category) => category switch
    {
        1 => A ? 10906 : 10907,
        64 => 10963,
        8 => A ? 10908 : 10909,
        16 => A ? 10910 : 10911,
        32 => 10916,
        128 => A ? 10964 : 10965,
        4 => 10966,
        256 => 10967,
        512 => A ? 10968 : 10969,
        _ => 0,
    };

    // the icon with its selection bar already blitted, built once per pair
    static readonly Dictionary<(int, int), (Texture2D Texture, Vector2 Origin)?> RowPictures = new();

    /// <summary>
    /// Results are cached per (icon, bar) pair for all windows; a missing icon caches null so its
    /// lookup is not repeated. The second element holds the picture's width and height, which
    /// DrawRow uses as the draw size.
    /// </summary>
    static (Texture2D Texture, Vector2 Origin)? RowPicture(int icon, int bar)
    {
        if (RowPictures.TryGetValue((icon, bar), out var hit))
            return hit;
        var entry = StrategyBitmap(icon);
        if (entry == null)
            return RowPictures[(icon, bar)] = null;
        var built = MessageRowPicture.Build(entry, StrategyBitmap(bar));
        // The indexed pixels are converted to RGBA using the key colour MessageRowPicture.Key
        // picks for the built picture.
        var tx = ImageTexture.CreateFromImage(Image.CreateFromData(
            built.Width, built.Height, false, Image.Format.Rgba8,
            IndexedBitmap.ToRgba(built.Pixels, built.Palette, MessageRowPicture.Key(built))));
        if (DrawLog.On) DrawLog.Tag(tx, $"rowpic:{icon}:{bar}");
        return RowPictures[(icon, bar)] = (tx, new Vector2(built.Width, built.Height));
    }

    /// <summary>
    /// Id 0 and ids without a bitmap resource in the module both give null; any other bitmap is
    /// decoded from its DIB bytes.
    /// </summary>
    internal static IndexedBitmap StrategyBitmap(int id)
    {
        if (id == 0)
            return null;
        var resource = Assets.Module("STRATEGY.DLL").Find(ResId.Bitmap, (ResId)(ushort)id);
        return resource == null ? null : IndexedBitmap.FromDib(resource.Data.Span);
    }

    // the icon, with the selection bar over it when selected, then the title from 32: bold when
    // unread, white when selected, else grey (120,120,120)
    void DrawRow(CellList list, int i, Rect2 r)
    {
        var m = _list[i];
        bool selected = list.Selected.Contains(i);
        // An unselected row passes bar 0, which StrategyBitmap turns into a null bar bitmap;
        // categories without an icon draw no picture.
        var pic = RowPicture(RowIcon(m.Category), selected ? (A ? 10914 : 10915) : 0);
        if (pic is { } p)
        {
            var (tx, size) = p;
            list.DrawTextureRect(tx, new Rect2(r.Position, size), false);
            DrawLog.Bitmap(list, tx, new Rect2(r.Position, size));
        }
        // The title starts 32 pixels right of the icon; font 10 is used for read messages and 13
        // for unread ones.
        Assets.DrawCellText(list, new Rect2(r.Position.X + 32, r.Position.Y + 1, r.Size.X, r.Size.Y),
            MessageFormat.Title(m), m.Read ? 10 : 13, selected ? Colors.White : Color.Color8(120, 120, 120, 255), TextFormat.TopLeft);
    }

    public override void _Draw()
    {
        // Each draw is paired with a DrawLog call carrying the same texture and rectangle.
        if (_mode == 1)
        {
            var idx = Bmp(10823);
            DrawTextureRect(idx, new Rect2(12, 13, 400, 306), false);   // index area
            DrawLog.Bitmap(this, idx, new Rect2(12, 13, 400, 306));
        }
        else
        {
            DrawRect(new Rect2(12, 13, 400, 306), Colors.Black);
            DrawLog.Fill(this, new Rect2(12, 13, 400, 306), Colors.Black);
            var title = Bmp(10933);
            var bodyBox = Bmp(10932);
            DrawTextureRect(title, new Rect2(12, 14, 400, 18), false);   // the title row
            DrawLog.Bitmap(this, title, new Rect2(12, 14, 400, 18));
            DrawTextureRect(bodyBox, new Rect2(12, 232, 400, 87), false);   // the body frame
            DrawLog.Bitmap(this, bodyBox, new Rect2(12, 232, 400, 87));
            if (_shown is { } m)
            {
                // The overlay is centred over the picture and drawn only when the main picture
                // exists.
                if (Assets.ObjectPicture(m.Picture) is { } pic)
                {
                    DrawTextureRect(pic.Item1, new Rect2(12, 33, 400, 200), false);
                    DrawLog.Bitmap(this, pic.Item1, new Rect2(12, 33, 400, 200));
                    if (Assets.ObjectPicture(m.Overlay) is { } over)
                        CellList.Centred(this, over.Item1, over.Item2, new Rect2(12, 33, 400, 200));
                }
                // The title is clipped to 345 pixels so it stops before the prev/next buttons at x
                // 367.
                Assets.DrawText(this, new Rect2(16, 14, 345, 18), MessageFormat.Title(m), 10, Colors.White, TextFormat.Row);
            }
        }
        // the window frame over everything, then the side strip
        var trans = Bmp(A ? 10335 : 10336);
        var side = Bmp(A ? 10820 : 10821);
        DrawTextureRect(trans, new Rect2(0, 0, 470, 331), false);
        DrawLog.Bitmap(this, trans, new Rect2(0, 0, 470, 331));
        DrawTextureRect(side, new Rect2(412, 0, 58, 330), false);
        DrawLog.Bitmap(this, side, new Rect2(412, 0, 58, 330));
    }

    /// <summary>
    /// Opens the first message of the current list; a type 15 message goes through Show like any
    /// other, so this closes the window and opens the strike window.
    /// </summary>
    public void DemoDisplay()
    {
        if (_list.Count > 0)
            Show(_list[0]);
    }
}
