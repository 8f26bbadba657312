using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;

/// <summary>The encyclopedia: an index page of topic tabs, a name-sorted list of the topic's
/// entries and a type-ahead name field, and an entry page with the entry's picture, its name
/// and its description text.</summary>
public partial class EncyclopediaWindow : GameWindow
{
	/// <summary>Each topic: its id, its title string, the range of families it lists, and its
	/// tab bitmaps for either interface style.</summary>
	private static readonly (int Text, int Id, uint Low, uint High, int Up, int Down, int AltUp, int AltDown)[] Topics = new[]
	{
		(111, 6224, 0u, 0x100u, 10340, 10339, 10340, 10339),
		(112, 6229, 0x90u, 0x98u, 10350, 10349, 10350, 10349),
		(113, 6228, 20u, 32u, 10354, 10353, 10360, 10359),
		(114, 6226, 32u, 48u, 10342, 10341, 10342, 10341),
		(115, 6225, 64u, 128u, 10344, 10343, 10344, 10343),
		(116, 6230, 16u, 20u, 10352, 10351, 10362, 10361),
		(117, 6227, 48u, 64u, 10346, 10345, 10358, 10357),
	};

	private readonly List<Entry> _catalogue;
	private List<Entry> _list;
	private int _topic = 111;
	private int _page; //1 the topics, 2 an entry
	private Entry _entry;

	private readonly List<(int Id, FrontButton B)> _topics = new();
	private FrontButton _display, _index, _prev, _next;
	private CellList _rows;
	private NameField _name;
	private bool _typing;
	private TextBox _text;

	public EncyclopediaWindow(MainScreen screen, Entry start)
		: base(screen, WindowAddress.Encyclopedia, new Vector2(470, 330))
	{
		var ve = screen.MapRect;
		Position = (ve.Position + (ve.Size - Size) / 2).Floor();
		_catalogue = Catalogue(screen);
		// A start entry found in the catalogue is swapped for the catalogue's copy, so stepping
		// finds it by reference; one not found is still shown as given.
		_entry = start == null ? null : _catalogue.FirstOrDefault(e => e.Ref == start.Ref) ?? start;
	}

	protected override bool Framed => false;
	protected override string Title => "";

	/// <summary>Every record that has a text entry or belongs to a mod, one entry per reference,
	/// in the order the definitions list them.</summary>
	private static List<Entry> Catalogue(MainScreen screen)
	{
		var gd = screen.Game.Definitions;
		return gd.Systems.Select(x => x.Common)
			.Concat(gd.CapitalShips.Select(x => x.Common)).Concat(gd.Fighters.Select(x => x.Common))
			.Concat(gd.Troops.Select(x => x.Common)).Concat(gd.Facilities.Select(x => x.Common))
			.Concat(gd.DefenseFacilities.Select(x => x.Common)).Concat(gd.MajorCharacters.Select(x => x.Common))
			.Concat(gd.MinorCharacters.Select(x => x.Common)).Concat(gd.SpecialForces.Select(x => x.Common))
			.Concat(gd.Missions.Select(x => x.Common))
			.Where(c => c.StringId != 0 || c.StringModule == 240)
			.Select(c => Of(c, screen.DisplayName)).GroupBy(e => e.Ref).Select(g => g.First()).ToList();
	}

	/// <summary>The entry an object opens the book at: systems, characters and missions by their
	/// own definition, anything else by its type, and no object by the given definition.</summary>
	public static Entry EntryOf(GameState game, GameObject o, uint definition, System.Func<SdCommon, string> name)
	{
		// Only systems, characters and missions are matched directly; anything else, or one whose
		// definition is null, falls back to resolving its type, or the given definition when there
		// is no object.
		SdCommon? c = o switch
		{
			StarSystem s => s.Definition.Common,
			Character ch => ch.Definition.Common,
			Mission m => m.Record.Common,
			_ => (SdCommon?)null,
		} ?? game.Definitions.Resolve(o is null ? definition : o.Type)?.Common;
		// A definition that does not resolve gives no entry.
		return c is { } x ? Of(x, name) : null;
	}

	private static Entry Of(SdCommon c, System.Func<SdCommon, string> name) => new(c.Ref, (int)c.StringId, name(c), c.StringModule == 240);

	/// <summary>
	/// Only numbers from 1 to 65535 fit a bitmap id, so zero, negatives and larger values draw
	/// nothing.
	/// </summary>
	private static Texture2D Bmp(int id, string module = "STRATEGY.DLL") => id is > 0 and <= 0xffff ? Assets.TryBitmap((ushort)id, module) : null;

	private FrontButton Btn(Rect2 r, int up, int down, int tip, System.Action command)
	{
		var b = new FrontButton
		{
			Up = Bmp(up), Down = Bmp(down), Command = command,
			TooltipText = tip == 0 ? "" : UiFrame.Label(tip),
		};
		// The checked look reuses the pressed bitmap, so a checked tab or page button stays drawn
		// as pressed.
		b.CheckedImage = b.Down;
		b.Place((int)r.Position.X, (int)r.Position.Y, (int)r.Size.X, (int)r.Size.Y);
		AddChild(b);
		return b;
	}

	public override void _Ready()
	{
		var close = Btn(A ? new Rect2(423, 25, 32, 31) : new Rect2(426, 21, 44, 41),
			A ? 10370 : 10376, A ? 10371 : 10377, 6484, () => Screen.Windows.Close(this));
		_display = Btn(A ? new Rect2(423, 93, 32, 31) : new Rect2(426, 89, 44, 41),
			A ? 10374 : 10380, A ? 10375 : 10381, 6240, () => ShowEntry(_entry ?? Selected));
		_index = Btn(A ? new Rect2(423, 147, 32, 31) : new Rect2(426, 143, 44, 41),
			A ? 10372 : 10378, A ? 10373 : 10379, 6233, ShowIndex);
		foreach (var b in new[] { close, _display, _index }) b.Sound = Assets.Click;
		_prev = Btn(new Rect2(28, 14, 21, 17), 10385, 10386, 6232, () => Step(-1));
		_next = Btn(new Rect2(380, 14, 21, 17), 10382, 10383, 6231, () => Step(1));

		for (int i = 0; i < Topics.Length; i++)
		{
			var t = Topics[i];
			int x = 36 + 52 * i;
			// The second interface style has its own up image but shares the down image of the
			// first.
			_topics.Add((t.Item1, Btn(new Rect2(x, 78, 49, 41), A ? t.Item5 : t.Item7, A ? t.Item6 : t.AltDown, t.Item2, () => SetTopic(t.Item1))));
		}

		_rows = new CellList(10653)
		{
			Single = true, Cell = new Vector2(330, 20), Position = new(36, 137), Size = new(350, 160),
			DrawCell = DrawRow,
			Pressed = () => Screen.Windows.Focus(this),
			SelectionChanged = () =>
			{
				//The name field follows the selection unless the change came from typing.
				if (!_typing && Selected is { } e && _name.Text != e.Name) _name.SetText(e.Name);
			},
			Activated = i => ShowEntry(_list[i]),
		};
		AddChild(_rows);

		//The name field: typing selects the first matching row, Enter opens the selection and
		//Escape closes the window.
		_name = new NameField(new(143, 45), new(245, 18), 14, 0)
		{
			TextChanged = TypeAhead,
			Submitted = () => { if (Selected is { } e) ShowEntry(e); },
			OtherKey = k => { if (k.Keycode != Key.Escape) return false; Screen.Windows.Close(this); return true; },
		};
		_name.Clear();
		AddChild(_name);

		_text = new TextBox(10) { Position = new(17, 234), Size = new(395, 85) };
		AddChild(_text);
		Fill();
		// The list is filled before the first page is shown, since the index page and stepping
		// both read it.
		if (_entry != null) ShowEntry(_entry); else ShowIndex();
	}

	/// <summary>
	/// Only a single selected row counts; none, or several, gives no entry, and an index past the
	/// list gives none too.
	/// </summary>
	private Entry Selected => _rows.Selected.Count == 1 ? _list.ElementAtOrDefault(_rows.Selected.Min) : null;

	private void SetTopic(int id)
	{
		_topic = id;
		Fill();
		// Fill cleared the selection, so the typed text has to be searched again to pick a row in
		// the new topic.
		TypeAhead(_name.Text); //the name field's search runs again over the new list.
	}

	/// <summary>Lists the current topic's entries sorted by name and checks its tab.</summary>
	private void Fill()
	{
		var t = Topics.First(x => x.Item1 == _topic);
		// Entries whose family is in [Low, High) for the topic, with High excluded; sorting
		// ignores case, so "alpha" and "Beta" list in that order whatever their capitals.
		_list = _catalogue.Where(e => e.Family >= t.Low && e.Family < t.High).OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
		_rows.Count = _list.Count;
		_rows.Selected.Clear();
		_rows.First = 0;
		foreach (var (id, b) in _topics) b.Checked = id == _topic;
		QueueRedraw();
	}

	/// <summary>Selects the row the typed text finds among the list's names; no match clears
	/// the selection.</summary>
	private void TypeAhead(string typed)
	{
		var rows = new List<FinderRow>();
		rows.AddRange(_list.Select(e => new FinderRow(Screen.Game.Staging, e.Name)));
		int row = Finders.TypeAhead(rows, typed);
		// While this flag is set, the list's selection handler leaves the name field alone, so
		// selecting a row does not overwrite what is being typed.
		_typing = true;
		// A row that is already the only one selected is not selected again, which keeps the
		// selection and its change notice from firing for no change.
		if (row >= 0) { if (!_rows.Selected.Contains(row)) _rows.Select(row); }
		else { _rows.Selected.Clear(); _rows.QueueRedraw(); }
		_typing = false;
	}

	private void ShowIndex()
	{
		_page = 1;
		Update();
		//The name field keeps the caret, so typing can continue. Deferred past the input event
		//that is still dispatching.
		_name.CallDeferred(Control.MethodName.GrabFocus);
	}

	/// <summary>Opens an entry's page; no entry falls back to the index.</summary>
	private void ShowEntry(Entry e)
	{
		if (e == null) { ShowIndex(); return; }
		_entry = e;
		_page = 2;
		//The game data's own description comes first; otherwise the entry's text resource,
		//which mod entries do not have.
		var txt = e.Mod || Game.Definitions.Descriptions.ContainsKey(e.Ref) ? null : Assets.RcData(e.Id, "ENCYTEXT.DLL");
		// Text from the resource is read as Latin-1, cut at trailing nulls, stripped of carriage
		// returns and trimmed of blank lines at either end; no text at all gives an empty page.
		_text.Text = Game.Definitions.Descriptions.GetValueOrDefault(e.Ref) ?? (txt == null ? "" : Encoding.Latin1.GetString(txt).TrimEnd('\0').Replace("\r", "").Trim('\n'));
		Update();
	}

	private void Step(int dir)
	{
		// An entry not in the current list gives -1, so Next opens the first row and Previous does
		// nothing; stepping past either end leaves the page as it is.
		int i = _entry == null ? -1 : _list.FindIndex(x => x.Ref == _entry.Ref);
		if (i + dir >= 0 && i + dir < _list.Count) ShowEntry(_list[i + dir]);
	}

	private void Update()
	{
		bool index = _page == 1;
		foreach (var (_, b) in _topics) b.Visible = index;
		_rows.Visible = index;
		_name.Visible = index;
		_text.Visible = !index;
		_prev.Visible = !index;
		_next.Visible = !index;
		_display.Checked = !index;
		_index.Checked = index;
		QueueRedraw();
	}

	/// <summary>A mod's own art first; otherwise the entry's picture from the data file, whose
	/// number for families 8 to 15 and 64 to 127 is shifted by 8192 in the second interface style.</summary>
	private Texture2D Picture(Entry e, out Vector2 size)
	{
		// Mod art takes precedence over the data file and supplies its own size.
		if (ModArt.Picture(Game.Definitions, e.Ref, 0) is (var p, var s)) { size = s; return p; }
		uint sys = e.Family;
		bool day = sys is >= 8 and < 16 or >= 64 and < 128;
		// In the first interface style the number stays as it is; in the second, for example, an
		// entry numbered 5000 in family 70 loads picture 13192.
		int id = day ? e.Id + (A ? 0 : 8192) : e.Id;
		// Mod entries have no picture in the data file.
		var bmp = e.Mod ? null : Assets.EData(id);
		// No picture gives a zero size, and the draw step skips it.
		size = bmp?.GetSize() ?? Vector2.Zero;
		return bmp;
	}

	public override bool HandleKey(InputEventKey key)
	{
		var k = key.Keycode;
		if (k == Key.I && key.AltPressed && _page == 2)
		{
			ShowIndex();
			return true;
		}
		if (k is Key.Left or Key.Right && _page == 2)
		{
			Step(k == Key.Left ? -1 : 1);
			return true;
		}
		if (k is Key.Enter or Key.KpEnter && _page == 1 && Selected is { } e)
		{
			ShowEntry(e);
			return true;
		}
		return false;
	}

	private void DrawRow(CellList list, int i, Rect2 r) => Assets.DrawCellText(list,
		new Rect2(r.Position.X + 4, r.Position.Y, r.Size.X - 6, r.Size.Y), _list[i].Name, 10,
		list.Selected.Contains(i) ? Colors.White : Color.Color8(120, 120, 120), TextFormat.Row);

	public override void _Draw()
	{
		//Backdrop: one picture for the index page, another for an entry.
		base.DrawTextureRect(Bmp(_page == 1 ? 10338 : 10337), new Rect2(12, _page == 1 ? 13 : 14, 400, 306), false);
		if (DrawLog.On) DrawLog.Bitmap(this, Bmp(_page == 1 ? 10338 : 10337), new Rect2(12, _page == 1 ? 13 : 14, 400, 306));
		if (_page == 2 && _entry is { } e)
		{
			var bmp = Picture(e, out var size);
			if (bmp != null) CellList.Centred(this, bmp, size, new Rect2(12, 31, 400, 200));
			//The entry's name centred across the top.
			Assets.DrawText(this, new Rect2(52, 14, 326, 16), e.Name, 5, Colors.White, TextFormat.CentredRow);
		}
		//The frame and the button strip go over the picture.
		base.DrawTextureRect(Bmp(A ? 10335 : 10336), new Rect2(0, 0, 470, 331), false);
		if (DrawLog.On) DrawLog.Bitmap(this, Bmp(A ? 10335 : 10336), new Rect2(0, 0, 470, 331));
		base.DrawTextureRect(Bmp(A ? 10585 : 10589), new Rect2(412, 0, 58, 330), false);
		if (DrawLog.On) DrawLog.Bitmap(this, Bmp(A ? 10585 : 10589), new Rect2(412, 0, 58, 330));
		// The titles below only belong on the index page.
		if (_page != 1) return;
		Assets.DrawTextItem(this, new(36, 14, 350, 0), Assets.Stra(6210), 5, Colors.White,
			TextFormat.Centred, size: new(true, false));
		Assets.DrawTextItem(this, new(36, 48, 0, 0), Assets.Stra(6211), 4, Colors.White, TextFormat.TopLeft);
		Assets.DrawTextItem(this, new(40, 119, 283, 0),
			Assets.Stra(Topics.First(t => t.Item1 == _topic).Id), 5, Colors.White, TextFormat.TopLeft, size: new(true, false));
	}

	public sealed record Entry(uint Ref, int StringId, string Name, bool Mod = false)
	{
		/// <summary>
		/// The picture number is offset by 4096 from the number the string id maps to.
		/// </summary>
		public int Id => ModArt.PictureNumber(StringId) + 4096;
		public uint Family => OpenSWR.Sim.Family.Of(Ref);
	}
}
