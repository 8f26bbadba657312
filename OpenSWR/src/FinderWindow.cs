using System;
using System.Collections.Generic;
using System.Linq;
using OpenSWR.Data;
using OpenSWR.Sim;

/// <summary>The finder window, in all four flavours. The catalogue comes from <see cref="Finders"/>; the picture, the buttons,
/// the name field and the containing list are drawn here.
/// <para>The <see cref="CellList"/> is a <see cref="GameWindow"/> child here rather than the window's own root control, so
/// that it can sit inside the picture with its own position and size.</para></summary>
public partial class FinderWindow : GameWindow
{
	private int _filter, _mode, _category;
	private List<FinderRow> _rows;
	private GameObject _current;
	private readonly List<(int id, FrontButton box, int caption)> _filters = [];
	private readonly List<(int id, FrontButton box)> _modes = [];
	private CellList _list;
	private NameField _name;
	private bool _typing;

	public FinderWindow(MainScreen screen, int id) : base(screen, (WindowAddress)id, new(470, 330))
	{
		var area = screen.MapRect;
		Position = (area.Position + (area.Size - Size) / 2).Floor();
		// On the troop and special-force pages the first filter is the player's own side: 1 for
		// the Alliance and 2 otherwise. Every other page starts on filter 1.
		_filter = id is WindowAddress.SocInfo or WindowAddress.SocSide
			? screen.Side == OpenSWR.Sim.Owner.Alliance ? 1 : 2 : 1;
	}

	protected override bool Framed => false;
	protected override string Title => "";

	private bool Wide => Kind is WindowAddress.Finder or WindowAddress.SocSide;
	private bool Locations => Kind == WindowAddress.SocInfo || Kind == WindowAddress.SocSide && _category == 2;

	private static Godot.Texture2D Bmp(int id) => id == 0 ? null : Assets.TryBitmap((ushort)id, "STRATEGY.DLL");

	private FrontButton Btn(Godot.Rect2 r, int up, int down, int tip, System.Action command)
	{
		var b = new FrontButton { Up = Bmp(up), Down = Bmp(down), Command = command, TooltipText = tip == 0 ? "" : UiFrame.Label(tip) };
		b.CheckedImage = b.Down;                 // the filter and the category buttons stay down
		b.Place((int)r.Position.X, (int)r.Position.Y, (int)r.Size.X, (int)r.Size.Y);
		AddChild(b);
		return b;
	}

	public override void _Ready()
	{
		// The button column sits a few pixels to the left on the wide pages when A is set.
		var bx = A ? (Wide ? 423 : 427) : 426;
		Btn(A ? new((float)bx, 25, 32, 31) : new(426, 21, 44, 41), A ? 10514 : 10516, A ? 10515 : 10517, 6484, () => Screen.Windows.Close(this, true))
			.Sound = Assets.Click;
		Btn(A ? new((float)bx, 93, 32, 31) : new(426, 89, 44, 41), A ? 10518 : 10520, A ? 10519 : 10521, 6483, Display)
			.Sound = Assets.Click;
		var filters = Kind switch
		{
			WindowAddress.SpecInfo =>
				new (int id, int up, int down, int tip)[] { (1, 10500, 10501, 6247), (2, 10502, 10503, 6248), (3, 10505, 10506, 6249), (4, 10508, 10509, 6256), (5, 10511, 10512, 6257) },
			WindowAddress.Finder =>
				new (int id, int up, int down, int tip)[] { (1, 10500, 10501, 0), (2, 10502, 10503, 0), (3, 10505, 10506, 0) },
			WindowAddress.SocInfo => new (int id, int up, int down, int tip)[] { (1, 10502, 10503, 6480), (2, 10505, 10506, 6481) },
			_ => new (int id, int up, int down, int tip)[] { (1, 10502, 10503, 6291), (2, 10505, 10506, 6292) }
		};
		var rowY = Kind is WindowAddress.Finder or WindowAddress.SpecInfo ? 78 : 72;
		for (var i = 0; i < filters.Length; i++)
		{
			var f = filters[i];
			_filters.Add((f.id, Btn(new(36 + 52 * i, rowY, 49, 42), f.up, f.down, f.tip, () => SetFilter(f.id)), f.tip));
			if (Kind == WindowAddress.SocInfo) _filters[^1].box.Sound = Assets.Click;
		}
		var modes = Kind switch
		{
			WindowAddress.Finder => new (int id, int upv, int dnv, int upl, int dnl, int tip)[]
				{ (2, 10530, 10531, 10534, 10535, 6277), (1, 10528, 10529, 10532, 10533, 6272) },
			WindowAddress.SocSide => new (int id, int upv, int dnv, int upl, int dnl, int tip)[]
				{ (3, 10542, 10543, 10544, 10545, 6297), (2, 10546, 10547, 10548, 10549, 6296) },
			_ => Array.Empty<(int id, int upv, int dnv, int upl, int dnl, int tip)>()
		};
		for (var i = 0; i < modes.Length; i++)
		{
			var m = modes[i];
			_modes.Add((m.id, Btn(A ? new(423, (float)(147 + 54 * i), 32, 31) : new((float)bx, 143 + 54 * i, Kind == WindowAddress.Finder ? 44 : 42, 41), A ? m.upv : m.upl, A ? m.dnv : m.dnl, m.tip, () => SetMode(m.id))));
			if (Kind == WindowAddress.Finder) _modes[^1].box.Sound = Assets.Click;
		}
		var listRect = Kind switch
		{
			WindowAddress.SocInfo => new Godot.Rect2(37, 144, 349, 159),
			WindowAddress.SocSide => new Godot.Rect2(37, 143, 349, 161),
			_ => new Godot.Rect2(36, 138, 350, 165)
		};
		// The list is a child placed within the picture rather than the root control; single
		// selection means Selected.Min is the only row.
		_list = new CellList(10653)
		{
			Single = true, Cell = new(330, Kind == WindowAddress.SocInfo ? 25 : 20),
			Position = listRect.Position, Size = listRect.Size,
			DrawCell = DrawRow, Pressed = () => Screen.Windows.Focus(this), SelectionChanged = Selected,
			Activated = i => GoTo(_rows[i].Key), ContextMenu = RowMenu
		};
		AddChild(_list);
		_name = new NameField(new(143, 45), new(250, Kind == WindowAddress.Finder ? 16 : 18), 14)
		{
			TextChanged = TypeAhead, Submitted = () => { if (_current is { }) GoTo(_current); },
			OtherKey = NameKey
		};
		AddChild(_name);
		Fill();
		// Focus is grabbed deferred, once the field is in the tree, so typing goes straight to the
		// name.
		_name.CallDeferred(Godot.Control.MethodName.GrabFocus);
	}

	private void SetFilter(int id)
	{
		// Pressing the filter that is already down rebuilds the list but keeps the selection and
		// scroll position.
		if (id == _filter) { Fill(true); return; }
		_filter = id;
		Fill();
		// The new catalogue is filled first and the typed text is then matched against it; the
		// reverse order would index rows of the old class.
		TypeAhead(_name.Text);                    // the same text against the new class
	}

	private void SetMode(int id)
	{
		if (Kind == WindowAddress.Finder) { if (_mode == id) { Fill(true); return; } _mode = id; }
		else { if (_category == id) { Fill(true); return; } _category = id; }
		// Unlike a filter change, a mode or category change drops both the typed text and the
		// current entry, because the keys of the old catalogue do not occur in the new one.
		_name.Clear();                            // both clear the entry; a new catalogue first
		_current = null;
		Fill();
	}

	private void Fill(bool keep = false)
	{
		string N(GameObject o) => Screen.ObjectName(o);
		var owner = Side;                          // the window's side, not the desk's
		// Filter 1 maps to Alliance and any other value maps to Empire; the Locations and
		// Characters calls take this owner, while Systems and Fleets take the raw filter number.
		var filter = _filter == 1 ? OpenSWR.Sim.Owner.Alliance : OpenSWR.Sim.Owner.Empire;
		_rows = Kind switch
		{
			WindowAddress.SpecInfo => Finders.Systems(Game, owner, _filter, N),
			WindowAddress.Finder => Finders.Fleets(Game, owner, _mode == 2, _filter, N),
			WindowAddress.SocInfo => Finders.Locations(Game, owner, filter, 16, 20, Finders.TroopTypes[_filter - 1], N),
			_ => _category == 2
				? Finders.Locations(Game, owner, filter, 60, 64, Finders.SpecialForceTypes[_filter - 1], N)
				: Finders.Characters(Game, owner, filter, N, Assets.Stra)
		};
		_list.Count = _rows.Count;
		// Selection and scroll position survive only a refresh of the same catalogue; any other
		// fill resets them to the top.
		if (!keep) { _list.Selected.Clear(); _list.First = 0; }
		foreach (var f in _filters) f.box.Checked = f.id == _filter;
		// On the fleet finder the mode buttons reflect _mode, and elsewhere they reflect
		// _category.
		foreach (var m in _modes) m.box.Checked = m.id == (Kind == WindowAddress.Finder ? _mode : _category);
		QueueRedraw();
	}

	private void TypeAhead(string text)
	{
		// The match is re-run against the whole current catalogue, so deleting characters can move
		// the selection back to an earlier row.
		var hit = Finders.TypeAhead(_rows, text);             // no progressive narrowing here: each edit starts from the full catalogue
		_current = hit < 0 ? null : _rows[hit].Key;
		_typing = true;                                       // the selection must not write back over the text
		if (hit < 0) { _list.Selected.Clear(); _list.QueueRedraw(); }
		else if (!_list.Selected.Contains(hit)) _list.Select(hit);
		_typing = false;
	}

	private void Selected()
	{
		// The _typing guard makes selections raised by TypeAhead leave the name field alone, so a
		// partial entry is never overwritten by the full name of the row it matched.
		if (_list.Selected.Count == 0 || _typing) return;     // typing selections never replace the text
		var row = _rows[_list.Selected.Min];
		_current = row.Key;
		// On the side page a row whose object no longer exists still becomes current, so Display
		// and Enter can jump to it, but its name is not copied into the field.
		if (Kind == WindowAddress.SocSide && !ScreenViews.View(Game, row.Key, Side).Existing) return;   // an entry that no longer exists is listed but not named
		var name = Screen.ObjectName(row.Key);
		if (_name.Text != name) _name.SetText(name);
	}

	private void Display()
	{
		if (_current is { } o) GoTo(o);
		else if (Kind == WindowAddress.Finder) Screen.Windows.Close(this, true);
	}

	private void GoTo(GameObject o)
	{
		// Location rows jump to their first unit in the matching type range where there is one,
		// and to the location itself otherwise.
		if (Locations)
			o = Finders.FirstUnit(Game, o, Side, Kind == WindowAddress.SocInfo ? 16u : 60u, Kind == WindowAddress.SocInfo ? 20u : 64u) ?? o;
		// The window is closed before the map moves.
		Screen.Windows.Close(this, true);
		Screen.GoTo(o);
	}

	private void RowMenu(Godot.Vector2 at)
	{
		if (_list.Selected.Count == 0) return;
		var o = _rows[_list.Selected.Min].Key;
		var rows = UiRcData.BuildMenu([(256, true, false), (259, o is not StarSystem, false)], Assets.Menu);
		Screen.OpenMenuAt(rows, at, id => Screen.Dispatch(id, [(o, 0)]));
	}

	private bool NameKey(Godot.InputEventKey k)
	{
		// Down leaves the name field only if there is a row to land on; the first row is selected
		// if none is.
		if (k.Keycode == Godot.Key.Down && _rows.Count > 0)
		{
			_list.GrabFocus();
			if (_list.Selected.Count == 0) _list.Select(0);
			return true;
		}
		if (k.Keycode == Godot.Key.Escape) { Screen.Windows.Close(this, true); return true; }
		return false;
	}

	public override bool HandleKey(Godot.InputEventKey key)
	{
		// If no button matches the current filter, at is -1, so Right selects the first filter and
		// Left the one at index 0.
		var at = _filters.FindIndex(f => f.id == _filter);
		switch (key.Keycode)
		{
			// Tab is consumed so focus stays where it is.
			case Godot.Key.Tab:
				return true;
			case Godot.Key.Right:
				// Right wraps from the last filter back to the first, while Left stops at the
				// first.
				SetFilter(_filters[(at + 1) % _filters.Count].id);
				return true;
			case Godot.Key.Left:
				SetFilter(_filters[Math.Max(0, at - 1)].id);
				return true;
			case Godot.Key.Up or Godot.Key.Down:
				// Up on the top row, or with nothing selected, hands focus back to the name field
				// rather than clamping.
				if (key.Keycode == Godot.Key.Up && (_list.Selected.Count == 0 || _list.Selected.Min == 0)) { _name.GrabFocus(); return true; }
				if (_rows.Count <= 0) return false;
				// With nothing selected the start index is taken as -1, so Down lands on row 0.
				_list.Select(Math.Clamp((_list.Selected.Count == 0 ? -1 : _list.Selected.Min) + (key.Keycode == Godot.Key.Up ? -1 : 1), 0, _rows.Count - 1));
				return true;
			case Godot.Key.Enter or Godot.Key.KpEnter:
				if (_current is { } o) { GoTo(o); return true; }
				return false;
			default:
				return false;
		}
	}

	/// <summary>Opens the window in the state a screenshot wants. Has no menu entry.</summary>
	public void Demo(string mode)
	{
		if (mode == "ships") SetMode(2);
		if (mode == "specforces") SetMode(2);
		if (_rows.Count > 0) _list.Select(0);
	}

	/// <summary>Takes the entry the way typing it would, so the list shows the matching selection.</summary>
	public void DemoType(string text)
	{
		_name.Clear();
		foreach (var c in text) _name.Type(c);
		TypeAhead(_name.Text);
	}

	/// <summary>Which page this is. The picture and both captions come from it: a mode that changes the list changes all
	/// three.</summary>
	private (int id, int title, int list) Page => Kind switch
	{
		WindowAddress.SpecInfo => (10522, 6245, 6246),
		WindowAddress.Finder => _mode == 2 ? (A ? 10524 : 10525, 6277, 6278) : (A ? 10526 : 10527, 6272, 6273),
		WindowAddress.SocInfo => (_filter == 1 ? 10540 : 10541, 6400, 6401),
		_ => (_category != 2 ? _filter == 1 ? 10536 : 10537 : _filter == 1 ? 10538 : 10539, 6288, 6289),
	};

	/// <summary>
	/// The fleet captions are consecutive strings, one per filter: with filter 2 in ship mode the
	/// caption is 6279 + 2 - 1 = 6280.
	/// </summary>
	private string Caption => Kind == WindowAddress.Finder
		? Assets.Stra((_mode == 2 ? 6279 : 6274) + _filter - 1)
		: Assets.Stra(_filters.FirstOrDefault(f => f.id == _filter).caption);

	public override void _Draw()
	{
		var (bitmap, title, list) = Page;
		if (Bmp(bitmap) is { } b)
		{
			DrawTextureRect(b, new(12, 13, 400, 306), false);   // the picture at 12,13
			DrawLog.Bitmap(this, b, new Godot.Rect2(12, 13, 400, 306));
		}
		var frame = Bmp(A ? 10335 : 10336);
		DrawTextureRect(frame, new(0, 0, 470, 331), false);
		DrawLog.Bitmap(this, frame, new Godot.Rect2(0, 0, 470, 331));
		var strip = Bmp(Wide ? A ? 10586 : 10590 : A ? 10584 : 10588);
		DrawTextureRect(strip, new(412, 0, 58, 330), false);   // the button strip at 412,0
		DrawLog.Bitmap(this, strip, new Godot.Rect2(412, 0, 58, 330));
		Assets.DrawTextItem(this, new Godot.Rect2(36, 14, 350, 0), Assets.Stra(title), 5, Godot.Colors.White, TextFormat.Centred, new TextItemSize(true, false, false));
		Assets.DrawTextItem(this, new Godot.Rect2(36, 48, 0, 0), Assets.Stra(list), 4, Godot.Colors.White, TextFormat.TopLeft, default);
		Assets.DrawText(this, new Godot.Rect2(40, 119, 283, 16), Caption, 0, Godot.Colors.White, TextFormat.Row);
	}

	private void DrawRow(CellList list, int i, Godot.Rect2 r)
	{
		var row = _rows[i];
		var selected = list.Selected.Contains(i);
		// Rows with counts narrow the name to end at the first count column, 4 px before x = 194
		// on the troop page or x = 222 elsewhere.
		Assets.DrawCellText(list, new Godot.Rect2(r.Position.X + 2, r.Position.Y,
			row.Counts == null ? r.Size.X - 4 : (Kind == WindowAddress.SocInfo ? 194 : 222) - 4, r.Size.Y),
			row.Text, 10, selected ? Godot.Colors.White : Godot.Color.FromHtml("787878"), TextFormat.Row, 1f);
		if (row.Counts == null) return;
		var x = Kind == WindowAddress.SocInfo ? 194 : 222;
		var v1 = _filter == 1;                                // red shades for the first class, green for the other
		for (var v = 0; v < row.Counts.Length; v++)
		{
			// Count boxes are 21 px wide on a 28 px pitch, so with x = 222 the third box starts at
			// 222 + 56 = 278.
			var box = new Godot.Rect2(r.Position.X + x + 28 * v, r.Position.Y + 2, 21, 16);
			if (row.Counts[v] == 0) Assets.DrawText(list, box, "-", 10, Godot.Colors.White, TextFormat.CentredRow);
			else
			{
				var usable = row.Usable[v];
				// Bright shades mark usable counts and dark shades the others; green boxes take
				// black text so the digits stay readable.
				var fill = v1 ? usable ? Godot.Color.FromHtml("FF0000") : Godot.Color.FromHtml("800000")
					:            usable ? Godot.Color.FromHtml("00FF00") : Godot.Color.FromHtml("008000");
				list.DrawRect(box, fill);
				DrawLog.Fill(list, box, fill);
				Assets.DrawText(list, box, row.Counts[v].ToString(), 10, v1 ? Godot.Colors.White : Godot.Colors.Black, TextFormat.CentredRow);
			}
		}
	}
}
