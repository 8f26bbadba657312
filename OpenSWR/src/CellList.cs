using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data;

/// <summary>The skinned scrollbar drawn beside a list, from the scroll pictures in STRATEGY.DLL.</summary>
public static class ScrollBar
{
	static Vector2 Dim(ushort id) => Assets.BitmapSize(id);

	/// <summary>Draw one of the scroll parts, centred on the bar's given x.</summary>
	static void Part(CanvasItem c, ushort id, float cx, float y, float h)
	{
		if (Assets.TryBitmap(id) is not { } t) return;
		var r = new Rect2(cx - Dim(id).X / 2, y, Dim(id).X, h);
		c.DrawTextureRect(t, r, false);
		DrawLog.Bitmap(c, t, r);
	}

	/// <summary>The skinned scrollbar beside <paramref name="list"/>: buttons, track and thumb.</summary>
	public static void Draw(CanvasItem c, ScrollSkin k, Rect2 list, int first, int visible, int total, int pressed)
	{
		// Nothing is drawn when every row already fits, which matches the press handling that
		// ignores the bar in that case.
		if (total <= visible) return;
		// The bar is centred on a line half its thickness in from the list's right edge, so every
		// part is placed on that x.
		float x = list.End.X - k.Thickness / 2f, top = list.Position.Y;
		var (ty, ey) = Track(k, list);

		Part(c, pressed < 0 ? k.UpPressed : k.Up, x, top, Dim(k.Up).Y);
		Part(c, pressed > 0 ? k.DownPressed : k.Down, x, ey, Dim(k.Down).Y);

		float tile = Dim(k.Track).Y;
		var track = Assets.Strategy(k.Track);
		// The track picture is tiled down from the up button to the down button; the last tile is
		// cut short to the height left.
		for (float y = ty; y < ey; y += tile)
		{
			float h = Math.Min(tile, ey - y);
			var tr = new Rect2(x - Dim(k.Track).X / 2, y, Dim(k.Track).X, h);
			// The source region shrinks with the destination so a short last tile shows the top of
			// the picture rather than a squashed whole one.
			c.DrawTextureRectRegion(track, tr,
				new Rect2(0, 0, track.GetWidth(), track.GetHeight() * h / tile));
			DrawLog.Bitmap(c, track, tr, new Rect2(0, 0, Dim(k.Track).X, h));
		}

		var (y0, len) = Thumb(k, list, first, visible, total);
		float end = Dim(k.ThumbStart).Y + Dim(k.ThumbEnd).Y;
		Part(c, k.ThumbStart, x, y0, Dim(k.ThumbStart).Y);
		// The middle part stretches to fill what the two end parts leave; the thumb is never
		// shorter than MinThumb, so this length is at least the middle's own height.
		Part(c, k.ThumbMiddle, x, y0 + Dim(k.ThumbStart).Y, len - end);
		Part(c, k.ThumbEnd, x, y0 + len - Dim(k.ThumbEnd).Y, Dim(k.ThumbEnd).Y);
	}

	/// <summary>The ends of the track: the button heights trimmed off the list's height.</summary>
	static (float, float) Track(ScrollSkin k, Rect2 list) =>
		(list.Position.Y + Dim(k.Up).Y, list.End.Y - Dim(k.Down).Y);

	/// <summary>The thumb's top and length along the track.</summary>
	public static (float, float) Thumb(ScrollSkin k, Rect2 list, int first, int visible, int total)
	{
		var (ty, ey) = Track(k, list);
		return UiMath.Thumb(ty, ey, MinThumb(k), first, visible, total);
	}

	/// <summary>The shortest thumb: its end parts plus the middle at its own height.</summary>
	static float MinThumb(ScrollSkin k) =>
		Dim(k.ThumbStart).Y + Dim(k.ThumbEnd).Y + Dim(k.ThumbMiddle).Y;

	/// <summary>The first of <paramref name="total"/> shown when the thumb's top is at <paramref name="y"/>.</summary>
	public static int FirstAt(ScrollSkin k, Rect2 list, float y, int visible, int total)
	{
		var (ty, ey) = Track(k, list);
		return UiMath.FirstAt(ty, ey, MinThumb(k), y, visible, total);
	}

	/// <summary>Whether a point lies in the bar — its button parts and track — rather than the rows beside it.</summary>
	public static bool InBar(ScrollSkin k, Rect2 list, Vector2 p) =>
		p.X >= list.End.X - k.Thickness && p.X < list.End.X
		&& p.Y >= list.Position.Y && p.Y < list.End.Y;

	/// <summary>Its width, across the track and the buttons it wears.</summary>
	public static float Width(ScrollSkin k) =>
		new[] { (float)k.Thickness, Dim(k.Track).X, Dim(k.Up).X, Dim(k.Down).X }.Max();

	/// <summary>Which scroll button a point is over: -1 up, 1 down, 0 neither.</summary>
	public static int Button(ScrollSkin k, Rect2 list, Vector2 p)
	{
		if (p.X < list.End.X - k.Thickness || p.X >= list.End.X) return 0;
		if (p.Y >= list.Position.Y && p.Y < list.Position.Y + Dim(k.Up).Y) return -1;
		if (p.Y >= list.End.Y - Dim(k.Down).Y && p.Y < list.End.Y) return 1;
		return 0;
	}
}

/// <summary>A selectable grid of cells, scrolling by rows: each is drawn by the owner into its
/// rect, the mouse selects, double-click goes to <see cref="Activated"/> and a right click on a
/// cell to <see cref="ContextMenu"/>. When <see cref="Draggable"/> is set a press on a selected cell
/// followed by a move hands it to <see cref="DragStarted"/>.</summary>
public partial class CellList : Control
{
	readonly ScrollSkin _skin;
	int _count, _first, _pressed;
	Vector2? _press;
	float? _grab;

	public Vector2 Cell { get; set; }
	public bool Single { get; init; }
	/// <summary>A press on a selected cell followed by a move starts a drag.</summary>
	public bool Draggable { get; init; }
	public readonly SortedSet<int> Selected = [];

	public int Count
	{
		get => _count;
		// Selected indexes past the new count are dropped, so the selection never names a cell
		// that no longer exists, and First is clamped again, so a shorter list never scrolls past
		// its last row.
		set { _count = value; Selected.RemoveWhere(i => i >= value); First = _first; QueueRedraw(); }
	}

	public Action<CellList, int, Rect2>? DrawCell { get; set; }
	public Action? Pressed { get; set; }
	public Action? SelectionChanged { get; set; }
	public Action<int>? Activated { get; set; }
	public Action<Vector2>? ContextMenu { get; set; }
	public Action<Vector2, int>? DragStarted { get; set; }

	/// <summary>Built with the scroll file's picture, or with <paramref name="skin"/> 0 and none.</summary>
	public CellList(ushort skin)
	{
		_skin = skin == 0 ? null : Assets.Skin(skin);
		MouseFilter = MouseFilterEnum.Stop;
		ClipContents = true;
	}

	float BarWidth => _skin is { } k ? ScrollBar.Width(k) : 0;

	/// <summary>
	/// At least one column and one visible row, so a control smaller than a cell still lays out and
	/// divides safely.
	/// </summary>
	int Columns => Math.Max(1, (int)(Size.X / Cell.X));
	int VisibleRows => Math.Max(1, (int)(Size.Y / Cell.Y));
	/// <summary>
	/// Rows rounded up: 10 cells in 3 columns make 4 rows.
	/// </summary>
	int Rows => (_count + Columns - 1) / Columns;

	/// <summary>The first shown row; the mouse wheel over the grid scrolls it.</summary>
	public int First
	{
		get => _first;
		// Clamped so the last page is full: with 10 rows and 4 visible, First runs from 0 to 6;
		// when all rows fit it stays 0.
		set { _first = Math.Clamp(value, 0, Math.Max(0, Rows - VisibleRows)); QueueRedraw(); }
	}

	Rect2 CellRect(int i) =>
		new(i % Columns * Cell.X, (i / Columns - _first) * Cell.Y,
			Math.Min(Cell.X, Size.X - BarWidth), Cell.Y);

	public int At(Vector2 p)
	{
		if (p.X >= Size.X - BarWidth || p.X < 0 || p.Y < 0) return -1;
		// The row under the point is offset by the first shown row before it becomes an index.
		int col = (int)(p.X / Cell.X), i = ((int)(p.Y / Cell.Y) + _first) * Columns + col;
		return col < Columns && i < _count ? i : -1;
	}

	public void Select(int i)
	{
		Selected.Clear();
		if (i >= 0 && i < _count)
		{
			Selected.Add(i);
			int row = i / Columns;
			// Scrolls just far enough to bring the selected row into view, at the top or the
			// bottom.
			if (row < _first) First = row;
			else if (row >= _first + VisibleRows) First = row - VisibleRows + 1;
		}
		QueueRedraw();
		SelectionChanged?.Invoke();
	}

	public override void _GuiInput(InputEvent e)
	{
		switch (e)
		{
		case InputEventMouseButton { Pressed: true } b:
			switch (b.ButtonIndex)
			{
			case MouseButton.WheelUp: First--; break;
			case MouseButton.WheelDown: First++; break;
			case MouseButton.Left:
			case MouseButton.Right:
				Pressed?.Invoke();
				if (_skin is { } k && Rows > VisibleRows && ScrollBar.InBar(k, Bounds, b.Position))
				{
					// The buttons step a row at a time and the track beside the thumb a page;
					// a press on the thumb lifts it for the drag that follows.
					int dir = ScrollButton(k, b.Position);
					// The pressed direction is kept so the button draws pressed until the left
					// release clears it.
					if (dir != 0) { _pressed = dir; First += dir; break; }
					// Only the left button pages the track or grabs the thumb.
					if (b.ButtonIndex != MouseButton.Left) break;
					var (top, len) = ScrollBar.Thumb(k, Bounds, _first, VisibleRows, Rows);
					if (b.Position.Y < top) First -= VisibleRows;
					else if (b.Position.Y >= top + len) First += VisibleRows;
					else _grab = b.Position.Y - top;
					break;
				}
				int i = At(b.Position);
				// A left press is kept for a drag or for a ctrl click on release.
				if (b.ButtonIndex == MouseButton.Left) _press = b.Position;
				if (i < 0) break;
				// A double click activates instead of selecting and drops the press so no drag
				// follows.
				if (b.DoubleClick && b.ButtonIndex == MouseButton.Left) { Activated?.Invoke(i); _press = null; }
				else if (!(b.CtrlPressed && !Single && b.ButtonIndex == MouseButton.Left) && (!Selected.Contains(i) || Single))
				{
					Selected.Clear();
					Selected.Add(i);
					SelectionChanged?.Invoke();
				}
				QueueRedraw();
				break;
			default:
				return;
			}
			break;
		case InputEventMouseMotion d:
			if (_grab is { } g && _skin is { } k2 && Input.IsMouseButtonPressed(MouseButton.Left))
			{
				First = ScrollBar.FirstAt(k2, Bounds, d.Position.Y - g, VisibleRows, Rows);
				break;
			}
			// Any move with the left button held ends the press, whether or not a drag starts.
			if (_press is not { } p || !Draggable || !Input.IsMouseButtonPressed(MouseButton.Left)) return;
			int at = At(p);
			// A drag from a selected cell, or with ctrl from any, joins it to the selection and hands it to the owner.
			if (at >= 0 && (Selected.Contains(at) || d.CtrlPressed))
			{
				if (Selected.Add(at)) SelectionChanged?.Invoke();
				// The owner gets the press point in global coordinates, not the current pointer.
				DragStarted?.Invoke(p + GetGlobalRect().Position, at);
			}
			_press = null;
			break;
		case InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left } b:
			_pressed = 0;
			_grab = null;
			// A ctrl click that did not become a drag toggles the cell under the release.
			if (_press is not null && b.CtrlPressed && !Single && At(b.Position) is int hit && hit >= 0)
			{ if (!Selected.Remove(hit)) Selected.Add(hit); SelectionChanged?.Invoke(); }
			_press = null;
			QueueRedraw();
			break;
		case InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Right } b:
			// A right release over empty space opens no menu and leaves the event unhandled.
			if (At(b.Position) < 0) return;
			ContextMenu?.Invoke(GetGlobalMousePosition());
			break;
		default:
			return;
		}
		AcceptEvent();
	}

	Rect2 Bounds => new(Vector2.Zero, Size);

	int ScrollButton(ScrollSkin k, Vector2 p) => ScrollBar.Button(k, Bounds, p);

	public override void _Draw()
	{
		// One row past the visible ones is drawn so a partly shown last row is filled; clipping
		// hides the overflow.
		for (int i = _first * Columns; i < _count && i < (_first + VisibleRows + 1) * Columns; i++)
			DrawCell?.Invoke(this, i, CellRect(i));
		if (_skin is { } k) ScrollBar.Draw(this, k, new Rect2(Vector2.Zero, Size), _first, VisibleRows, Rows, _pressed);
	}

	/// <summary>A texture of the given size, centred in the rect.</summary>
	public static void Centred(CanvasItem c, Texture2D? t, Vector2 size, Rect2 r)
	{
		if (t is null) return;
		// The offset is floored so the texture lands on whole pixels.
		var rect = new Rect2(r.Position + ((r.Size - size) / 2).Floor(), size);
		c.DrawTextureRect(t, rect, false);
		DrawLog.Bitmap(c, t, rect);
	}
}
