using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Sim;
namespace OpenSWR;

// The base for all system windows. This window has a solid background image and the owner's
// strip across the top.
public abstract partial class SystemWindow : GameWindow
{
    protected readonly StarSystem Sys;

    private readonly ushort _background;

    // The list that the window is currently showing.
    protected CellList? Active;

    protected SystemWindow(MainScreen screen, WindowAddress id, StarSystem s, ushort background, Vector2 size) : base(screen, id, size)
    {
        Sys = s;
        _background = background;
    }

    protected override bool SubWindow => true;
    public override StarSystem System => Sys;
    protected override string Title => Screen.DisplayName(Sys.Definition.Common);

    // The side whose strip to draw at the top: the system owner as the viewing side knows it.
    protected virtual Owner SkinOwner => Knowledge.See(Game!, Sys, Side).Owner;

    public override void _Draw()
    {
        var bg = Assets.Strategy(_background);
        DrawTextureRect(bg, new Rect2(Vector2.Zero, Size), false);
        DrawLog.Bitmap(this, bg, new Rect2(Vector2.Zero, Size));
        var focus = Screen.Windows.Focused == this;
        // The strip image depends on both the owner and whether this window has focus, so focus
        // changes need a redraw to swap it.
        var icon = Assets.Strategy((ushort)(SkinOwner switch {
            OpenSWR.Sim.Owner.Alliance => focus ? 10299 : 10200,
            OpenSWR.Sim.Owner.Empire => focus ? 10201 : 10302,
            _ => focus ? 10303 : 10304
        }));
        // The strip sits two pixels inside the window's top-left corner and spans 231 by 16,
        // leaving a two-pixel margin on each side of a 235-wide window.
        DrawTextureRect(icon, new Rect2(2, 2, 231, 16), false);
        DrawLog.Bitmap(this, icon, new Rect2(2, 2, 231, 16));
        // The cover and title are drawn after the background and strip so they appear on top of
        // them.
        DrawCover();
        DrawTitle();
    }

    // Any decoration drawn over the plain background; the default draws nothing.
    protected virtual void DrawCover() {}

    // Adds a pager list with the given cells, wiring the shared press, context-menu and drag handling.
    // item(i) returns the object in cell i.
    protected CellList List(Rect2 r, Vector2 cell, ushort skin, Func<int, GameObject?> item, Action<CellList, int, Rect2> draw, bool draggable = false)
    {
        var list = new CellList(skin) {
            Cell = cell, Position = r.Position, Size = r.Size, Draggable = draggable,
            DrawCell = draw
        };
        // Pressing any list focuses this window and makes that list the source of Selection.
        list.Pressed = () => {
            Screen.Windows.Focus(this);
            Active = list;
        };
        // The menu opens only when something is selected; an empty selection shows nothing.
        list.ContextMenu = at => { if (Selection.Count > 0) Screen.OpenObjectMenu(Selection, at); };
        list.DragStarted = (start, i) => {
            var o = item(i);
            // A cell with no object starts no drag. The drag picture is the object's first picture
            // layer, or none when it has no layers.
            if (o is not null) Screen.BeginDrag(this, start, PictureTexture(o)?.Item1, PictureTexture(o)?.Item2);
        };
        AddChild(list);
        return list;
    }

    protected virtual GameObject? ItemOf(CellList list, int i) => null;

    /// <summary>
    /// Selection reads only the active list; cells whose ItemOf is null are dropped, and each
    /// object is paired with 0.
    /// </summary>
    public override List<(GameObject, int)> Selection => Active is null ? new() :
        Active.Selected.Select(i => ItemOf(Active, i)).Where(o => o is not null).Select(o => (o!, 0)).ToList();

    protected static Texture2D? Bitmap(bool gokres, int id) =>
        Assets.TryBitmap((ushort)id, gokres ? "GOKRES.DLL" : "STRATEGY.DLL");

    // The object's first picture layer and its offset, used as the drag picture.
    private (Texture2D, Vector2)? PictureTexture(GameObject o)
    {
        var layers = ModArt.Layers(Game!, o, ScreenViews.Picture(Game!, ScreenViews.View(Game!, o, Side), Side, false, false));
        return layers.Count > 0 ? layers[0] : null;
    }

    // A cell picture: the object's picture layers, each centred on its own offset.
    protected void DrawPicture(CanvasItem c, ViewObject v, Rect2 r, bool small)
    {
        foreach (var (t, off) in ModArt.Layers(Game!, v.Object, ScreenViews.Picture(Game!, v, Side, small, true)))
            CellList.Centred(c, t, off, r);
    }

    // One object cell: picture, selection frame and the object's name below the picture.
    protected void DrawObjectCell(CellList list, int i, Rect2 r, ViewObject v, bool small, float pictureHeight, int frame = 0, Color? selectedText = null, bool wrap = false)
    {
        var selected = list.Selected.Contains(i);
        var pic = new Rect2(r.Position, new Vector2(r.Size.X, pictureHeight));
        DrawPicture(list, v, pic, small);
        // The frame image is centred on the picture area using a fixed 61 by 25 offset.
        if (selected && frame != 0) CellList.Centred(list, Bitmap(false, frame), new Vector2(61, 25), pic);
        var names = Screen.ObjectName(v.Object);
        var col = selected ? (selectedText ?? Colors.White) : Colors.White;
        if (wrap) {
            // Wrapped names start midway between the picture's bottom and a 25-pixel point, less
            // two; for a 40-pixel picture, (40 + 25) / 2 - 2 = 30.5.
            var textTop = (pictureHeight + 25f) / 2f - 2;
            Assets.DrawCellText(list, new Rect2(r.Position.X, r.Position.Y + textTop, r.Size.X, r.Size.Y - textTop), names, 9, col, TextFormat.CentredWrap, 1.0f);
        } else {
            // A name wider than the cell less a five-pixel margin drops centring so that it starts
            // at the left edge.
            var f = Assets.TextWidth(9, names) > r.Size.X - 5 ? TextFormat.Row : TextFormat.CentredRow;
            Assets.DrawCellText(list, new Rect2(r.Position.X, r.Position.Y + pictureHeight, r.Size.X, r.Size.Y - pictureHeight), names, 9, col, f, 1.0f);
        }
        // The white outline is drawn only when no frame image is given; it is inset by one pixel.
        if (selected && frame == 0)
        {
            list.DrawRect(r.Grow(-1), Colors.White, false, -1);
            DrawLog.Frame(list, r.Grow(-1), Colors.White);
        }
    }

    // A tab button using the system window's image layout.
    protected FrontButton Tab(int x, int y, int w, int h, int up, int down, int tooltip, Action select)
    {
        var b = new FrontButton {
            Up = Bitmap(false, up), Down = Bitmap(false, down), Command = select,
            TooltipText = tooltip == 0 ? "" : Assets.Tip(Assets.Stra(tooltip))
        };
        // The latched button shows its Down image; this is what marks the active tab.
        b.CheckedImage = b.Down;
        b.Place(x, y, w, h);
        AddChild(b);
        return b;
    }

    // The drop target is the object in the cell under the point, else the star system itself;
    // moves always target the star system.
    public override GameObject? DestAt(Vector2 local) =>
        CellAt(local) ?? (GameObject?)Sys;

    public override GameObject? MoveAt(Vector2 local) => Sys;

    // The object in the cell holding this window-local point, or null over the background.
    protected GameObject? CellAt(Vector2 local)
    {
        // Only visible lists are searched, and the first one whose bounds hold the point decides
        // the answer.
        foreach (var l in GetChildren().OfType<CellList>().Where(l => l.Visible))
            if (new Rect2(l.Position, l.Size).HasPoint(local) && l.At(local - l.Position) is {} i and >= 0)
                return ItemOf(l, i);
        return null;
    }
}
