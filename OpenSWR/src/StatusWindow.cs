using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;

/// <summary>The status window (window 26): an object's status page, or the overview or objectives when there is
/// no object, with its picture, name and rows.</summary>
public partial class StatusWindow : GameWindow
{
    public const int WindowId = 26;
    private readonly GameObject? _object;
    private readonly bool _overview;
    private readonly StatusPage _page;
    private RowList? _rows;
    private CellList? _items;

    public StatusWindow(MainScreen screen, GameObject? o, bool overview)
        : base(screen, (WindowAddress)WindowId, new Vector2(379, 272))
    {
        _object = o;
        _overview = overview;
        var state = screen.Game;
        // An object always gets its own status page. With no object, the overview flag picks the
        // overview page or the objectives page.
        _page = o != null ? StatusPage.Build(state, screen.Side, o, screen.ObjectName, screen.DisplayName)
            : overview ? StatusPage.Overview(state, screen.Side, screen.DisplayName)
            : StatusPage.Objectives(state, screen.Side);
        { var map = screen.MapRect; Position = (map.Position + (map.Size - Size) / 2).Floor(); }
    }

    /// <summary>The status window has no border.</summary>
    protected override bool Framed => false;

    /// <summary>The title line of the objects' status page.</summary>
    protected override string Title => _page.Title == 0 ? "" : Assets.Stra(_page.Title);

    /// <summary>A strategy or Gokres bitmap; null for ids out of range.</summary>
    private static Texture2D? Bmp(int id, string module = "STRATEGY.DLL") =>
        id is >= 1 and <= 65535 ? Assets.TryBitmap((ushort)id, module) : null;

    private static Vector2 Dim(int id, string module = "STRATEGY.DLL") => Assets.BitmapSize((ushort)id, module);

    /// <summary>The encyclopedia and close buttons, and the rows or the item list.</summary>
    public override void _Ready()
    {
        // Encyclopedia: closes this window and opens the object's entry.
        var encyclopedia = new FrontButton
        {
            Up = Bmp(11552), Down = Bmp(11553), DisabledImage = Bmp(11612),
            TooltipText = Assets.Tip(Assets.Stra(5381)), Disabled = _object == null,
            Command = () => { var target = _object!; Screen.Windows.Close(this); Screen.OpenEncyclopedia(target, 0); },
        };
        encyclopedia.Place(258, 218, 32, 31);
        AddChild(encyclopedia);
        // Close (10370/10371).
        var close = new FrontButton
        {
            Up = Bmp(10370), Down = Bmp(10371),
            TooltipText = Assets.Tip(Assets.Stra(6484)), Command = () => Screen.Windows.Close(this),
        };
        // The close button takes the size of its up bitmap, unlike the encyclopedia button's fixed
        // 32 by 31.
        close.Place(324, 218, (int)Dim(10370).X, (int)Dim(10370).Y);
        AddChild(close);

        var box = new Rect2(18, 47, 208, 204);
        if (_object != null)
        {
            _rows = new RowList(_page.Rows) { Position = box.Position, Size = box.Size };
            _rows.Pressed = () => Screen.Windows.Focus(this);
            AddChild(_rows);
        }
        else
        {
            // Item lists are only used when there is no object. Object pages use the label and
            // value rows instead.
            _items = new CellList(10650)
            {
                Cell = new Vector2(208 - (Assets.Skin(10650)?.Thickness ?? 0), 40),
                Position = box.Position, Size = box.Size, Count = _page.Items.Count,
            };
            _items.DrawCell = DrawItem;
            _items.Pressed = () => Screen.Windows.Focus(this);
            // No row can be selected here.
            _items.SelectionChanged = () => _items!.Selected.Clear();
            AddChild(_items);
        }
    }

    /// <summary>One row: the object's picture when it has one, and its text.</summary>
    private void DrawItem(CellList list, int i, Rect2 r)
    {
        var item = _page.Items[i];
        string module = item.Gokres ? "GOKRES.DLL" : "STRATEGY.DLL";
        if (Bmp(item.Picture, module) is { } picture)
        {
            var size = Dim(item.Picture, module);
            // Pictures are only ever scaled down, never up, to fit 36 by 40. For example, a 72 by
            // 40 bitmap gets a factor of 0.5 and is drawn at 36 by 20.
            float factor = MathF.Min(1, MathF.Min(36 / size.X, 40 / size.Y));
            CellList.Centred(list, picture, (size * factor).Floor(), new Rect2(r.Position, new Vector2(36, r.Size.Y)));
        }
        // A string id wins over the item's literal value. An id of 0 means the value text is used.
        string text = item.Text != 0 ? Assets.Stra(item.Text) : item.Value;
        Assets.DrawCellText(list, new Rect2(r.Position.X + 40, r.Position.Y, r.Size.X - 40, r.Size.Y),
            text, 10, Colors.White, TextFormat.Row);
    }

    /// <summary>The background bitmap, chosen by the A flag and by the object's owner as the viewing side sees it.</summary>
    private int Background()
    {
        if (_object == null)
            return A ? 11554 : 11558;
        // The owner as the viewing side sees it; a star system's from what the side knows of it.
        var view = ScreenViews.View(Game, _object, Side);
        var owner = view.Owner;
        // For a star system, the owner comes from what the side knows of it, not from the screen
        // view.
        if (_object is StarSystem s0)
        {
            var seen = Knowledge.See(Game, s0, Side);
            owner = seen.Owner;
        }
        return owner switch
        {
            OpenSWR.Sim.Owner.Alliance => A ? 11554 : 11557,
            OpenSWR.Sim.Owner.Empire => A ? 11555 : 11558,
            _ => A ? 11556 : 11559,
        };
    }

    /// <summary>The name line: the object's name, or the overview's or objectives' caption.</summary>
    private string NameText => _object != null ? Screen.ObjectName(_object) : Assets.Stra(_overview ? 12563 : 12564);

    public override void _Draw()
    {
        var background = Bmp(Background());
        DrawTextureRect(background!, new Rect2(Vector2.Zero, Size), false);
        DrawLog.Bitmap(this, background!, new Rect2(Vector2.Zero, Size));
        // A manufacturing manager's title gets two lines (36 high) and wraps. Other titles stay on
        // one centred line.
        Assets.DrawTextItem(this, new Rect2(15, 18, 211, _object is ManufacturingManager ? 36 : 18), Title, 5, Colors.White,
            _object is ManufacturingManager ? TextFormat.CentredWrap : new TextFormat { Center = true, SingleLine = true }, TextItemSize.Fixed);
        Assets.DrawTextItem(this, new Rect2(242, 137, 130, 44), NameText, 5, Colors.White, TextFormat.CentredWrap, TextItemSize.Fixed);
        // The object's picture.
        foreach (var (picture, size) in Picture())
        {
            // Each layer is centred on (307, 64). Half sizes are truncated, so odd sizes sit one
            // pixel up and left.
            var area = new Rect2(new Vector2(307 - (int)(size.X / 2), 64 - (int)(size.Y / 2)), size);
            DrawTextureRect(picture, area, false);
            DrawLog.Bitmap(this, picture, area);
        }
    }

    /// <summary>The pictures to draw: a single bitmap for no object, a mission or a manager, else the object's
    /// layered picture.</summary>
    private List<(Texture2D, Vector2)> Picture()
    {
        (Texture2D, Vector2)? picture = _object switch
        {
            null => ModArt.Install(false, 11590),
            Mission body => ModArt.Picture(Game.Definitions, body.Record.Common.Ref, ScreenViews.View(Game, body, Side).Owner == OpenSWR.Sim.Owner.Alliance ? 0 : 0x1000)
                            ?? ModArt.Install(true, ModArt.PictureNumber(body.Record.Common.StringId) + (ScreenViews.View(Game, body, Side).Owner == OpenSWR.Sim.Owner.Alliance ? 0 : 0x1000)),
            ManufacturingManager manager => ModArt.Install(true, StatusPage.ManagerPicture(manager)),
            _ => null,
        };
        // No object, a mission or a manager gives at most one bitmap, and an empty list when none
        // was found. Any other object uses its layered picture.
        return (_object is null or Mission or ManufacturingManager) ? picture is { } p ? new() { p } : []
            : ModArt.Layers(Game, _object, ScreenViews.Picture(Game, ScreenViews.View(Game, _object, Side), Side, false, true)!);
    }

    /// <summary>The window's text rows - a label and a value per row - as a scroll list; each row is as tall as
    /// its taller text, and the value column starts at the same point for every row.</summary>
    private partial class RowList : Control
    {
        private readonly List<(string Label, string Text)> _rows;
        private readonly ScrollSkin? _skin = Assets.Skin(10650);
        private const float Step = 14;
        private float _offset;
        private float _height;
        private float? _grab;
        private int _pressed;

        /// <summary>Called on a left press, so the owner can bring its window to the front.</summary>
        public System.Action? Pressed;

        public RowList(List<StatusRow> rows)
        {
            // A colon is added only after the label text, even when the label is empty. A row's
            // value text is its string, if any, followed by its literal value.
            _rows = (from r in rows select ((r.Label == 0 ? "" : Assets.Stra(r.Label)) + (r.Colon ? ":" : ""),
                (r.Text != 0 ? Assets.Stra(r.Text) : "") + r.Value)).ToList();
            MouseFilter = MouseFilterEnum.Stop;
            ClipContents = true;
        }

        /// <summary>The bar's width.</summary>
        private float Bar => _skin?.Thickness ?? 0;

        /// <summary>The height of a row's text item: one line when it's empty, else its lines at the wrap width.</summary>
        private static float TextHeight(string s, float width) =>
            s == "" ? Assets.LineHeight(10) : Assets.Lines(10, s, (int)width).Count * Assets.LineHeight(10);

        public override void _Ready()
        {
            // The total height is measured once, when the list is ready. The widths used here (103
            // for labels, 104 less the bar for values) must match those in _Draw, or scrolling and
            // drawing disagree.
            _height = _rows.Sum(row => MathF.Max(TextHeight(row.Label, 103), TextHeight(row.Text, 104 - Bar)));
        }

        private void Scroll(float d)
        {
            // The upper bound is at least 0, so content shorter than the box can't scroll.
            _offset = Math.Clamp(_offset + d, 0, Math.Max(0, _height - Size.Y));
            QueueRedraw();
        }

        /// <summary>A scroll bar's area.</summary>
        private Rect2 Bounds => new(Vector2.Zero, Size);

        /// <summary>What's showing: the first row, the rows showing, and all the rows.</summary>
        private (int First, int Shown, int Rows) Lines => ((int)(_offset / Step), (int)(Size.Y / Step), (int)Math.Ceiling(_height / Step));

        /// <summary>The bar, or null when it has nothing to show.</summary>
        private ScrollSkin? BarSkin => Lines is var (_, s, r) && r > s ? _skin : null;

        public override void _GuiInput(InputEvent e)
        {
            switch (e)
            {
                case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mouse:
                    Pressed?.Invoke();
                    if (BarSkin is { } skin && ScrollBar.InBar(skin, Bounds, mouse.Position))
                    {
                        var (first, shown, rows) = Lines;
                        // A non-zero step means an arrow button. It is kept in _pressed so the bar
                        // draws it pressed until the button is released.
                        if (ScrollBar.Button(skin, Bounds, mouse.Position) is { } step and not 0)
                        {
                            _pressed = step;
                            Scroll(step * Step);
                        }
                        else
                        {
                            var (top, thumb) = ScrollBar.Thumb(skin, Bounds, first, shown, rows);
                            // A click above or below the thumb pages by one screenful of rows. A
                            // click on the thumb starts a drag, keeping the grab point relative to
                            // the thumb's top.
                            if (mouse.Position.Y < top)
                                Scroll(-shown * Step);
                            else if (mouse.Position.Y >= top + thumb)
                                Scroll(shown * Step);
                            else
                                _grab = mouse.Position.Y - top;
                        }
                    }
                    break;

                case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp }:
                    Scroll(-Step);
                    break;

                case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelDown }:
                    Scroll(Step);
                    break;

                case InputEventMouseMotion mouse when _grab is { } grab && BarSkin is { } bar && Input.IsMouseButtonPressed(MouseButton.Left):
                {
                    var (first, shown, rows) = Lines;
                    // FirstAt gives a row index. Converting it to pixels and subtracting the
                    // current offset turns it into the delta that Scroll expects.
                    Scroll(ScrollBar.FirstAt(bar, Bounds, mouse.Position.Y - grab, shown, rows) * Step - _offset);
                    break;
                }

                // Releasing the button ends both an arrow press and a thumb drag, then redraws the
                // bar unpressed.
                case InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left }:
                    _pressed = 0;
                    _grab = null;
                    QueueRedraw();
                    break;

                default:
                    // Other events return without AcceptEvent, so they still reach other controls.
                    return;
            }
            AcceptEvent();
        }

        public override void _Draw()
        {
            float y = -_offset;
            float width = 104 - Bar;
            foreach (var (label, text) in _rows)
            {
                float height = MathF.Max(TextHeight(label, 103), TextHeight(text, width));
                // Rows outside the box are skipped, but y still advances past them so later rows
                // keep their places.
                if (y + height > 0 && y < Size.Y)
                {
                    Assets.DrawText(this, new Rect2(0, y, 103, height), label, 10, Colors.White, TextFormat.Wrap);
                    Assets.DrawText(this, new Rect2(103, y, width, height), text, 10, Colors.White, TextFormat.Wrap);
                }
                y += height;
            }
            if (_skin is { } skin && Lines is var (f, s, r))
                ScrollBar.Draw(this, skin, Bounds, f, s, r, _pressed);
        }
    }
}
