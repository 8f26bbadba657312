using System;
using Godot;
using OpenSWR.Data;

/// <summary>
/// A drop down selector: a box showing the current item, opening a list of
/// all items over the game window.
/// </summary>
public partial class DropDownBox : Control
{
	///<summary> The bottom edge the popup list ends on, by default. </summary>
	public const int PopupBottom = 461;

	///<summary> The popup, while open (child of the window). </summary>
	Popup _popup;

	///<summary> The item count, and the selected index. </summary>
	public int Count { get => _count; set { _count = value; Select(Selected); } }
	int _count;
	/// <summary>
	/// Always within 0..Count-1, or 0 when the list is empty; only Select writes it.
	/// </summary>
	public int Selected { get; private set; }

	///<summary> Drawing of one item, in the given control at the given
	/// rectangle: used for the box and for every row of the list. </summary>
	public Action<CanvasItem, int, Rect2> DrawItem { get; set; }

	///<summary> An item's text and its top edge in the box, when the item
	/// shows text; null when it doesn't. </summary>
	public Func<int, (string Text, float Top)> ItemText { get; set; }

	///<summary> The text format of the box and the rows. </summary>
	public TextFormat Format { get; set; } = TextFormat.Row;
	/// <summary>
	/// Row height of the list; zero or less makes Open use the box's own height.
	/// </summary>
	public int RowHeight { get; set; }

	///<summary> How many rows are visible at once. </summary>
	public int VisibleRows { get; set; } = 1;

	///<summary> The text's font height. </summary>
	public int Font { get; set; } = 10;

	///<summary> The box's own text colour, and that of the rows when there
	/// are no row colours. </summary>
	public Color Colour { get; set; } = Colors.White;

	///<summary> The action with the new selection, when it changes. </summary>
	public Action Changed { get; set; }

	/// <summary>
	/// The box lets mouse input pass through; the owner decides when to call Open.
	/// </summary>
	public DropDownBox() => MouseFilter = MouseFilterEnum.Ignore;

	///<summary> Move the selection, clamped - to a valid row. </summary>
	public void Select(int i)
	{
		// Math.Max keeps the upper bound at 0 when Count is 0, so Clamp never gets a max below its
		// min.
		Selected = Math.Clamp(i, 0, Math.Max(0, Count - 1));
		QueueRedraw();
	}

	public bool IsOpen => _popup != null;

	///<summary> Open the list, as a child of the game window's parent. </summary>
	public void Open()
	{
		// Opening twice would stack a second popup; an empty list has no rows to show.
		if (_popup != null || Count == 0) return;

		var g = GetGlobalRect();
		var l = DropDownLayout.Of(g.Position.X, g.Position.Y, Size.X, Size.Y,
				RowHeight > 0 ? RowHeight : (int) Size.Y, VisibleRows, 0, PopupBottom);

		_popup = new Popup(this, l) {Size = new Vector2(l.Width, l.Height)};
		// Climb to the GameWindow so the popup sits beside it and is not clipped by the box's
		// parents; with no GameWindow the search stops at the top node.
		Node root = this;
		while (root is not GameWindow && root.GetParent() is { } parent) root = parent;
		(root.GetParent() ?? root).AddChild(_popup);
		// Set after AddChild, since a global position only means something once the node is in the
		// tree.
		_popup.GlobalPosition = new Vector2(l.X, l.Y);
	}

	public void Close()
	{
		// The popup is cleared at once so IsOpen turns false, even though the node is freed only
		// at the end of the frame.
		_popup?.QueueFree();
		_popup = null;
	}

	/// <summary>
	/// Keeps the popup from lingering over the window once the box is gone.
	/// </summary>
	public override void _ExitTree() => Close();

	///<summary> Take a row picked in the list. </summary>
	void Pick(int i)
	{
		// Close first so that Changed sees the list already shut and may reopen it.
		Close();
		Select(i);
		Changed?.Invoke();
	}

	public override void _Draw()
	{
		if (Count == 0) return;
		DrawItem?.Invoke(this, Selected, new Rect2(Vector2.Zero, Size));

		if (ItemText?.Invoke(Selected) is (var text, var top))
			Assets.DrawText(this, new Rect2(0, top, Size.X, Size.Y), text, Font, Colour, Format);
	}

	///<summary> Draw one row of the list at its place, the selected row's
	/// text in the second of the row colours. </summary>
	void DrawRow(CanvasItem c, int i, Rect2 r, bool selected)
	{
		// Rows are drawn at the box's size, not the cell's, so list rows match the box.
		DrawItem?.Invoke(c, i, new Rect2(r.Position, Size));

		if (ItemText?.Invoke(i) is not (var text, var top)) return;

		var ink = RowColours is var (normal, highlighted) ? (selected ? highlighted : normal) : Colour;
		Assets.DrawCellText(c, new Rect2(r.Position.X, r.Position.Y + top, r.Size.X, r.Size.Y), text,
				Font, ink, Format);
	}

	///<summary> The rows' text colours, resting and selected; the box's own
	/// colour for both when null. </summary>
	public (Color, Color)? RowColours { get; set; }

	/// <summary>
	/// The popup list over the window.
	///</summary>
	private partial class Popup : Control
	{
		///<summary> The box whose list this is. </summary>
		readonly DropDownBox _box;

		///<summary> The popup's position and size. </summary>
		readonly DropDownLayout.Popup _layout;

		public Popup(DropDownBox box, DropDownLayout.Popup layout)
		{
			_box = box;
			_layout = layout;
			MouseFilter = MouseFilterEnum.Stop;
		}

		public override void _Ready()
		{
			var l = _layout;
			var list = new CellList(10650)
			{
				Single = true,
				Cell = new Vector2(l.CellWidth, l.CellHeight),
				Position = new Vector2(l.ListX, l.ListY),
				Size = new Vector2(l.ListWidth, l.ListHeight),
			};
			list.Count = _box.Count;
			list.DrawCell = (c, i, r) =>
			{
				// The selected row gets the highlight behind it.
				if (i == _box.Selected)
					CellList.Centred(c, Assets.Strategy(10598), Assets.BitmapSize(10598, "STRATEGY.DLL"), r);

				_box.DrawRow(c, i, r, i == _box.Selected);
			};
			list.SelectionChanged = () =>
			{
				// Only a single selected row counts as a pick.
				if (list.Selected.Count == 1) _box.Pick(list.Selected.Min);
			};

			AddChild(list);
			// Scrolls the list so the current row is the first one visible.
			list.First = _box.Selected;
		}

		public override void _Draw()
		{
			DrawRect(new Rect2(Vector2.Zero, Size), Colors.Black);
			DrawLog.Fill(this, new Rect2(Vector2.Zero, Size), Colors.Black);
		}

		///<summary> Close the popup when a click lands outside it, or on
		/// Escape. </summary>
		public override void _Input(InputEvent e)
		{
			// Handled here so the outside click doesn't also reach what lies under it.
			if (e is InputEventMouseButton b && b.Pressed && !GetGlobalRect().HasPoint(b.Position))
			{
				GetViewport().SetInputAsHandled();
				_box.Close();
				return;
			}

			if (e is InputEventKey k && k.Pressed && k.Keycode == Key.Escape)
			{
				GetViewport().SetInputAsHandled();
				_box.Close();
			}
		}
	}
}
