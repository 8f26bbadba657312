using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Sim;

/// The one menu widget: a vertical stack of levels (the root bar plus every opened
/// submenu), local coordinates over one rect. A provider hands it entries and the command;
/// a layout function places the panels; everything else is this.
public partial class GameMenu : Control
{
    public const int RowFont = 14;       // every menu row is font 14

    private readonly bool _sideOne;
    private readonly System.Action<int> _command;
    private readonly System.Func<List<Entry>, Level> _layout;
    private readonly (ushort Right, ushort Down)? _arrow;
    private readonly bool _clickOpens;
    private readonly Darkened _dark;

    public System.Action? Closed { get; set; }

    // Zero levels can never exist: the root comes in through the constructor and nothing
    // removes it.
    private readonly List<Level> _levels = new();

    /// `clickOpens` switches between opening a submenu on a click and opening it after a
    /// half-second hover.
    public GameMenu(List<Entry> rows, Vector2 at, bool sideOne,
        System.Action<int> command, System.Func<List<Entry>, Level>? layout = null,
        (ushort Right, ushort Down)? arrow = null, bool clickOpens = false)
    {
        _sideOne = sideOne;
        _command = command;
        _layout = layout ?? MenuLayout;
        _arrow = arrow;
        _clickOpens = clickOpens;

        Size = new Vector2(640, 480);
        MouseFilter = MouseFilterEnum.Stop;
        var root = _layout(rows);
        Vector2 size = root.Rect.Size;
        // The root flips above or to the left of `at` when it would overflow. The area is fixed at
        // 640x480, so the sizes are known before layout.
        if (at.Y + size.Y > Size.Y) { at.Y -= size.Y; }
        if (at.X + size.X > Size.X) { at.X -= size.X; }
        root.Rect.Position = at;
        _levels.Add(root);

        // The darkened overlay reads the live level list every time, so it covers whatever levels
        // are open at that moment.
        _dark = new Darkened { Rects = () => _levels.Select(x => x.Rect) };
        AddChild(_dark, false, Node.InternalMode.Disabled);
    }

    public GameMenu(List<MenuRow> rows, Vector2 at, bool sideOne, System.Action<int> command)
        : this(rows.Select(Entry.From).ToList(), at, sideOne, command)
    {
    }

    // --- data -------------------------------------------------------------------

    public sealed class Level
    {
        public readonly List<Entry> Rows;
        // Each row's rects and inset settle at layout time so draw, hit testing and sizing
        // cannot drift apart.
        public readonly List<(Rect2 Rect, float Bullet, float TextX)> Geometry;
        public Rect2 Rect;
        public int Hot = -1;
        public double HoverTime;

        public Level(List<Entry> rows, Vector2 size, List<(Rect2, float, float)> geometry)
        {
            Rows = rows;
            Geometry = geometry;
            Rect = new Rect2(Vector2.Zero, size);
        }

        public Rect2 RowRect(int i) => new(Rect.Position + Geometry[i].Rect.Position, Geometry[i].Rect.Size);
    }

    public sealed record Entry(int Id, string Text, ushort Image, ushort HotImage,
        ushort DisabledImage, ushort CheckImage, bool Enabled, bool Checked, List<Entry> Children)
    {
        public static Entry From(MenuRow r) => new((int)r.Item.Id, Assets.Stra(r.Item.Label), r.Item.Image,
            r.Item.HotImage, r.Item.DisabledImage, r.Item.CheckImage, r.Enabled, r.Checked,
            r.Children.Select(From).ToList());
    }

    // --- layout (local) ---------------------------------------------------------

    private static Vector2 Img(ushort id) => id == 0 ? Vector2.Zero :
        Assets.BitmapSize(id, "STRATEGY.DLL");

    // One column: width is the widest row INCLUDING its images, height is the taller of
    // the tallest row image and the text line, each plus padding.
    public static Level MenuLayout(List<Entry> rows)
    {
        // w0 is the shared image column width, so every row's text starts at the same x.
        float w0 = 0, imageH = 0, width = 0;
        foreach (Entry e in rows)
        {
            w0 = Mathf.Max(w0, Img(e.Image).X);
            if (e.Checked) { w0 = Mathf.Max(w0, Img(e.CheckImage).X); }
            // A parent row reserves at least 20 pixels for the submenu arrow or triangle.
            if (e.Children.Count > 0) { w0 = Mathf.Max(w0, 20); }
            imageH = Mathf.Max(imageH, Img(e.Image).Y);
        }
        foreach (Entry e in rows)
        {
            // Each row is w0 + 12 + its text width. The text starts at w0 + 6, and the 6 pixels of
            // padding on each side make up the 12.
            width = Mathf.Max(width, w0 + 12 + OpenSWR.Data.TextLayout.DrawnWidth(RowFont, e.Text));
        }
        width = Mathf.Ceil(width);
        // For example, 16-pixel images and a 14-pixel line give rows 20 high, and three rows give
        // a panel 62 high once the 2-pixel top pad is added.
        float h = Mathf.Max(imageH + 4, Assets.LineHeight(RowFont) + 4);
        var geom = rows.Select((_, i) => (new Rect2(0, 2 + i * h, width, h), 3f, w0 + 6)).ToList();
        return new Level(rows, new Vector2(width, h * rows.Count + 2), geom);
    }

    // --- behaviour --------------------------------------------------------------

    private void OpenSub(int i)
    {
        Level parent = _levels[^1];
        Level child = _layout(parent.Rows[i].Children);
        // The child opens to the left of its parent, or to the right when that would leave
        // the screen, and rises when it would run off the bottom.
        float x = parent.Rect.Position.X - child.Rect.Size.X + 3;
        // Falling back to the parent's right edge minus 3 gives the 3-pixel overlap on either
        // side. For example, a parent at x 100 with a child 150 wide gives -47, so the child moves
        // to the parent's End.X - 3.
        if (x < 0) { x = parent.Rect.End.X - 3; }
        float y = parent.RowRect(i).Position.Y - 3;
        // When the child would pass the bottom of the 640x480 area, its bottom lines up with the
        // row's bottom (plus 3) instead.
        if (y + child.Rect.Size.Y > Size.Y) { y = parent.RowRect(i).End.Y - child.Rect.Size.Y + 3; }
        child.Rect.Position = new Vector2(x, y);
        _levels.Add(child);
        QueueRedraw();
    }

    /// Demo only: position the menu the way a real hover would have left it, without
    /// waiting for the hover timer.
    public void Demo(int row, bool openSub)
    {
        _levels[^1].Hot = row;
        if (openSub && _levels[^1].Rows[row].Children.Count > 0) { OpenSub(row); }
        QueueRedraw();
    }

    // The 0.5s hover timer that opens a submenu under the cursor.
    public override void _Process(double delta)
    {
        // The darkening follows the open levels, so it redraws every frame.
        _dark.QueueRedraw();

        Level cur = _levels[^1];
        // With click-to-open, or with no hot row, or when the hot row has no children, the timer
        // never advances.
        if (_clickOpens || cur.Hot < 0 || cur.Rows[cur.Hot].Children.Count == 0) { return; }
        cur.HoverTime += delta;
        // HoverTime is not reset after opening, so the level that is now underneath stays at or
        // past 0.5. It has stopped being the last level, though, so _Process no longer checks it.
        if (cur.HoverTime >= 0.5) { OpenSub(cur.Hot); }
    }

    private (int Level, int Row) Hit(Vector2 p)
    {
        // Hit tests from the newest level down, because later levels draw on top and overlap their
        // parents.
        for (int l = _levels.Count - 1; l >= 0; l--)
        {
            Level level = _levels[l];
            if (!level.Rect.HasPoint(p)) { continue; }
            for (int i = 0; i < level.Rows.Count; i++)
            {
                if (level.RowRect(i).HasPoint(p)) { return (l, i); }
            }
            // A point inside a level's frame but between rows, such as the 2-pixel top pad,
            // returns row -1. That clears the hot row and collapses any deeper levels.
            return (l, -1);
        }
        return (-1, -1);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion motion)
        {
            (int l, int i) = Hit(motion.Position);
            if (l >= 0)
            {
                // Moving onto a level drops every deeper level, unless the cursor rests on the row
                // that opened the next one. That keeps the submenu open while the pointer crosses
                // from parent to child.
                while (_levels.Count - 1 > l && (i < 0 || _levels[l].Hot != i)) { _levels.RemoveAt(_levels.Count - 1); }
                // The hover timer restarts only when the hot row changes, so staying on one row
                // keeps counting toward the half-second open.
                if (_levels[l].Hot != i) { _levels[l].Hot = i; _levels[l].HoverTime = 0; }
                QueueRedraw();
            }
        }
        else if (e is InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left or MouseButton.Right } b)
        {
            (int l, int i) = Hit(b.Position);
            // ClickedAway is set before Close so the Closed callback can read it.
            if (l < 0) { ClickedAway = true; Close(); }
            else if (i >= 0) { Choose(l, i); }
        }
        AcceptEvent();
    }

    public void HandleKey(Key key)
    {
        Level cur = _levels[^1];
        switch (key)
        {
            case Key.Escape:
                // Escape closes one submenu at a time. Only at the root does it close the menu.
                // The parent keeps its hot row, but its hover timer stops until the hot row
                // changes, so a resting pointer does not reopen the submenu.
                if (_levels.Count > 1) { _levels.RemoveAt(_levels.Count - 1); _levels[^1].HoverTime = double.NegativeInfinity; break; }
                Close();
                return;
            case Key.Up:
                // With no hot row, Up starts at the last row. Adding Count before the modulo keeps
                // the index from going negative.
                cur.Hot = cur.Hot < 0 ? cur.Rows.Count - 1 : (cur.Hot + cur.Rows.Count - 1) % cur.Rows.Count;
                break;
            // From -1, Down lands on row 0.
            case Key.Down: cur.Hot = (cur.Hot + 1) % cur.Rows.Count; break;
            case Key.Left:
            case Key.Right:
                if (cur.Hot >= 0 && cur.Rows[cur.Hot].Children.Count > 0) { OpenSub(cur.Hot); }
                break;
            case Key.Enter:
            case Key.KpEnter:
                // Choose may free the menu, so this returns without queuing a redraw.
                if (cur.Hot >= 0) { Choose(_levels.Count - 1, cur.Hot); return; }
                break;
        }
        QueueRedraw();
    }

    private void Choose(int level, int index)
    {
        Entry entry = _levels[level].Rows[index];
        if (entry.Children.Count > 0 && _clickOpens && entry.Enabled)
        {
            // Click-to-open: a parent row only opens its child and never handles a click
            // itself. Any level deeper than the one this click landed in closes first.
            while (_levels.Count - 1 > level) { _levels.RemoveAt(_levels.Count - 1); }
            _levels[level].Hot = index;
            OpenSub(index);
            return;
        }
        // A disabled item or a parent row is inert.
        if (!entry.Enabled || entry.Children.Count > 0) { return; }
        // Close runs before the command, so the command sees the menu already gone and Closed
        // already called.
        Close();
        _command(entry.Id);
    }

    // True only when a click outside every level closed the menu. A script's Close() and a
    // row's command both leave it false.
    public bool ClickedAway { get; private set; }

    public void Close()
    {
        QueueFree();
        // Closed is cleared before it is invoked, so a second Close, including one made from
        // inside the callback, never calls it twice.
        System.Action? closed = Closed;
        Closed = null;
        closed?.Invoke();
    }

    public override void _Draw()
    {
        Color rest = UiFrame.SideColour(_sideOne);
        foreach (Level level in _levels)
        {
            UiFrame.Draw(this, level.Rect);
            for (int i = 0; i < level.Rows.Count; i++)
            {
                Entry row = level.Rows[i];
                Rect2 rect = level.RowRect(i);
                (Rect2 _, float bulletX, float textX) = level.Geometry[i];
                bool hot = i == level.Hot;
                // A checked row shows its check image even when disabled. Otherwise a disabled row
                // uses DisabledImage, a hot row uses HotImage, and each falls back to Image when
                // its own id is 0.
                ushort bitmap = row.Checked && row.CheckImage != 0 ? row.CheckImage :
                    !row.Enabled ? (row.DisabledImage != 0 ? row.DisabledImage : row.Image) :
                    hot && row.HotImage != 0 ? row.HotImage : row.Image;
                if (bitmap != 0)
                {
                    Vector2 img = Img(bitmap);
                    DrawTextureRect(Assets.Strategy(bitmap), new Rect2(rect.Position +
                        new Vector2(bulletX, (rect.Size.Y - img.Y) / 2), img), false);
                }
                Color write = !row.Enabled ? UiFrame.Disabled : hot ? Colors.White : rest;
                Assets.DrawText(this, new Rect2(rect.Position.X + textX, rect.Position.Y,
                    rect.Size.X - textX, rect.Size.Y), row.Text, RowFont, write, OpenSWR.Data.TextFormat.Row);
                if (row.Children.Count > 0)
                {
                    if (_arrow is (var right, var down))
                    {
                        // The arrow images: one at rest, one for the row under the cursor.
                        ushort strip = hot ? down : right;
                        Vector2 img = Img(strip);
                        DrawTextureRect(Assets.Strategy(strip), new Rect2(rect.Position +
                            new Vector2(6, (rect.Size.Y - img.Y) / 2), img), false);
                    }
                    else
                    {
                        // Without arrow images: a small left-pointing triangle in the
                        // bullet column, vertically centred, in the row's text colour.
                        Vector2 c = rect.Position + new Vector2(textX / 2, rect.Size.Y / 2);
                        DrawColoredPolygon(new[] { c + new Vector2(3, -4), c + new Vector2(-3, 0),
                            c + new Vector2(3, 4) }, write);
                    }
                }
            }
        }
    }
}
