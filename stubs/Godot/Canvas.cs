// A stand-in of the Godot API for running OpenSWR headless, written from OpenSWR's callers:
// canvas items and controls. Draw calls keep nothing and render nothing; _Draw and the Draw
// event run at the end of a frame in which QueueRedraw was called.
namespace Godot;

public class CanvasItem : Node
{
	bool _visible = true, _redraw = true;

	public event Action Draw;
	public virtual void _Draw() { }

	public bool Visible
	{
		get => _visible;
		set { if (_visible != value) { _visible = value; QueueRedraw(); } }
	}
	public Color Modulate { get; set; } = Colors.White;
	public Color SelfModulate { get; set; } = Colors.White;
	public bool ShowBehindParent { get; set; }
	public int ZIndex { get; set; }
	public Material Material { get; set; }

	public void QueueRedraw() => _redraw = true;
	public void MoveToFront() => GetParent()?.MoveChild(this, -1);

	/// <summary>Visible, with every canvas item above it up to its viewport visible too.</summary>
	public bool IsVisibleInTree()
	{
		for (Node n = this; n != null && n is not Viewport; n = n.GetParent())
			if (n is CanvasItem { Visible: false }) return false;
		return IsInsideTree();
	}

	internal override void EnteredTree() => _redraw = true;
	internal void RedrawIfQueued()
	{
		if (!_redraw || !IsVisibleInTree()) return;
		_redraw = false;
		_Draw();
		Draw?.Invoke();
	}

	internal virtual Transform2D LocalTransform => Transform2D.Identity;
	/// <summary>From this item's space to the canvas: the transforms of it and of the canvas items above it.</summary>
	public Transform2D GetGlobalTransformWithCanvas()
	{
		Transform2D t = LocalTransform;
		for (Node n = GetParent(); n is CanvasItem c; n = n.GetParent()) t = c.LocalTransform * t;
		return t;
	}
	public Vector2 GetGlobalMousePosition() => GetViewport()?.GetMousePosition() ?? Vector2.Zero;
	public Vector2 GetLocalMousePosition() => GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalMousePosition();

	public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
	public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
	public void DrawDashedLine(Vector2 from, Vector2 to, Color color, float width = -1f, float dash = 2f, bool aligned = true, bool antialiased = false) { }
	public void DrawPolyline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) { }
	public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
	public void DrawCircle(Vector2 position, float radius, Color color) { }
	public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
	public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
	public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true) { }
	public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16,
		Color? modulate = null) { }
	public void DrawChar(Font font, Vector2 pos, string @char, int fontSize = 16, Color? modulate = null) { }
	public void DrawSetTransform(Vector2 position, float rotation = 0f, Vector2? scale = null) { }
}

public class Node2D : CanvasItem
{
	public Vector2 Position { get; set; }
	public Vector2 Scale { get; set; } = Vector2.One;
	internal override Transform2D LocalTransform => new(new Vector2(Scale.X, 0), new Vector2(0, Scale.Y), Position);
}

public class Sprite2D : Node2D
{
	Texture2D _texture;
	public Texture2D Texture { get => _texture; set { _texture = value; QueueRedraw(); } }
	public bool Centered { get; set; } = true;
	public Vector2 Offset { get; set; }
}

/// <summary>Keeps its zoom; the canvas is not moved by it.</summary>
public class Camera2D : Node2D
{
	public Vector2 Zoom { get; set; } = Vector2.One;
}

public class CanvasLayer : Node
{
	public int Layer { get; set; } = 1;
}

public class Control : CanvasItem
{
	public class MethodName
	{
		public static readonly StringName GrabFocus = "GrabFocus";
	}
	public enum MouseFilterEnum { Stop = 0, Pass = 1, Ignore = 2 }
	public enum FocusModeEnum { None = 0, All = 2 }
	public enum CursorShape { Arrow = 0, Cross = 3 }
	[Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3 }

	Vector2 _position, _size;
	readonly Dictionary<string, object> _theme = new();

	public event Action FocusEntered, FocusExited;
	public virtual void _GuiInput(InputEvent @event) { }
	public virtual string _GetTooltip(Vector2 atPosition) => TooltipText;
	/// <summary>What the engine's own control does with an input its script left unaccepted.</summary>
	internal virtual void NativeGuiInput(InputEvent e) { }

	public Vector2 Position { get => _position; set { _position = value; QueueRedraw(); } }
	/// <summary>Never smaller than CustomMinimumSize or than its content needs.</summary>
	public Vector2 Size
	{
		get { Vector2 min = CombinedMinimumSize(); return new(Math.Max(_size.X, min.X), Math.Max(_size.Y, min.Y)); }
		set { _size = value; QueueRedraw(); }
	}
	/// <summary>The size set, before the minimum is applied.</summary>
	internal Vector2 SetSize => _size;
	/// <summary>The least size the control's own content needs.</summary>
	internal virtual Vector2 ContentMinimumSize() => Vector2.Zero;
	internal Vector2 CombinedMinimumSize()
	{
		Vector2 c = ContentMinimumSize();
		return new(Math.Max(c.X, CustomMinimumSize.X), Math.Max(c.Y, CustomMinimumSize.Y));
	}
	internal int ThemeInt(string key, int fallback) => _theme.TryGetValue(key, out object v) ? (int)v : fallback;
	internal int FontSize => ThemeInt("s:font_size", 16);
	/// <summary>The size of lines of text in the default font.</summary>
	internal static Vector2 TextSize(string text, int size)
	{
		string[] lines = text.Split('\n');
		return new(lines.Max(l => ThemeDB.FallbackFont.GetStringSize(l, HorizontalAlignment.Left, -1, size).X), lines.Length * ThemeDB.FallbackFont.GetHeight(size));
	}

	/// <summary>Anchored at 1 on the right or bottom, the control reaches its parent's edge.</summary>
	internal override void NativeProcess(double delta)
	{
		if (AnchorRight == 0 && AnchorBottom == 0) return;
		Vector2 parent = GetParent() is Control p ? p.Size : GetViewport()?.PixelSize ?? new Vector2I(640, 480);
		Size = new Vector2(AnchorRight != 0 ? parent.X * AnchorRight - Position.X : _size.X, AnchorBottom != 0 ? parent.Y * AnchorBottom - Position.Y : _size.Y);
	}
	public Vector2 GlobalPosition
	{
		get => GetGlobalTransformWithCanvas().Origin;
		set => Position += value - GlobalPosition;
	}
	public Vector2 CustomMinimumSize { get; set; }
	public float AnchorRight { get; set; }
	public float AnchorBottom { get; set; }
	public bool ClipContents { get; set; }
	public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
	public FocusModeEnum FocusMode { get; set; }
	public CursorShape MouseDefaultCursorShape { get; set; }
	public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
	public string TooltipText { get; set; } = "";

	internal override Transform2D LocalTransform => new(new Vector2(1, 0), new Vector2(0, 1), Position);
	public Rect2 GetGlobalRect() => new(GetGlobalTransformWithCanvas().Origin, Size);

	public void AcceptEvent() => GetViewport()?.SetInputAsHandled();
	/// <summary>
	/// Focus is given whatever FocusMode is set, where Godot refuses focus to a control whose
	/// FocusMode is None.
	/// </summary>
	public void GrabFocus() => GetViewport()?.Focus(this);
	public void ReleaseFocus() { if (HasFocus()) GetViewport().Focus(null); }
	public bool HasFocus() => GetViewport()?.Focused == this;
	internal void RaiseFocus(bool entered) { if (entered) FocusEntered?.Invoke(); else FocusExited?.Invoke(); }
	internal override void ExitingTree() => ReleaseFocus();

	public void AddThemeColorOverride(StringName name, Color color) => _theme["c:" + name] = color;
	public void AddThemeConstantOverride(StringName name, int constant) => _theme["k:" + name] = constant;
	public void AddThemeFontOverride(StringName name, Font font) => _theme["f:" + name] = font;
	public void AddThemeFontSizeOverride(StringName name, int fontSize) => _theme["s:" + name] = fontSize;
	public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _theme["b:" + name] = stylebox;
	/// <summary>The override, else the default theme's colour: white, or light grey for the text
	/// of buttons and line edits.</summary>
	public Color GetThemeColor(StringName name, StringName themeType = null) =>
		_theme.TryGetValue("c:" + name, out object c) ? (Color)c
		: this is BaseButton or LineEdit && name == "font_color" ? new Color(0.875f, 0.875f, 0.875f) : Colors.White;

	/// <summary>The engine's order: the script's _GuiInput, then, unless accepted, the control's own handling.</summary>
	internal void CallGuiInput(InputEvent e, Viewport v)
	{
		_GuiInput(e);
		if (!v.IsInputHandled()) NativeGuiInput(e);
	}
}

public class Container : Control
{
	public Container() { MouseFilter = MouseFilterEnum.Pass; }
}

/// <summary>Lays its visible children in a row (HBox) or a column (VBox), each at its minimum
/// size, "separation" pixels apart (4 unless overridden); across, they fill the box; along a row,
/// those that expand share the room left.</summary>
public class BoxContainer : Container
{
	internal bool Vertical;
	List<Control> Items() => GetChildren().OfType<Control>().Where(c => c.Visible).ToList();
	internal override Vector2 ContentMinimumSize()
	{
		var items = Items();
		float along = items.Sum(c => Vertical ? c.CombinedMinimumSize().Y : c.CombinedMinimumSize().X) + Math.Max(0, items.Count - 1) * ThemeInt("k:separation", 4);
		float across = items.Count == 0 ? 0 : items.Max(c => Vertical ? c.CombinedMinimumSize().X : c.CombinedMinimumSize().Y);
		return Vertical ? new Vector2(across, along) : new Vector2(along, across);
	}
	internal override void NativeProcess(double delta)
	{
		base.NativeProcess(delta);
		var items = Items();
		int separation = ThemeInt("k:separation", 4);
		// Only children in a row share the room left; a column gives each child just its minimum
		// height, where Godot also shares room among children that expand vertically.
		var expanding = items.Where(c => !Vertical && c.SizeFlagsHorizontal.HasFlag(SizeFlags.Expand)).ToList();
		float room = Size.X - ContentMinimumSize().X, at = 0;
		foreach (Control c in items)
		{
			Vector2 min = c.CombinedMinimumSize();
			if (Vertical)
			{
				c.Position = new Vector2(0, at);
				c.Size = new Vector2(c.SizeFlagsHorizontal.HasFlag(SizeFlags.Fill) ? Size.X : min.X, min.Y);
				at += min.Y + separation;
			}
			else
			{
				float width = min.X + (expanding.Contains(c) ? Math.Max(0, room) / expanding.Count : 0);
				c.Position = new Vector2(at, 0);
				c.Size = new Vector2(width, Size.Y);
				at += width + separation;
			}
		}
	}
}
public class HBoxContainer : BoxContainer { }
public class VBoxContainer : BoxContainer { public VBoxContainer() { Vertical = true; } }
/// <summary>
/// This stub neither places nor sizes its children and does not scroll, unlike Godot's
/// ScrollContainer, which fits its children and scrolls whatever does not fit.
/// </summary>
public class ScrollContainer : Container { }

public class ColorRect : Control
{
	Color _color = Colors.White;
	public Color Color { get => _color; set { _color = value; QueueRedraw(); } }
}

public class TextureRect : Control
{
	public enum ExpandModeEnum { IgnoreSize = 1 }
	public enum StretchModeEnum { Scale = 0 }
	Texture2D _texture;
	public TextureRect() { MouseFilter = MouseFilterEnum.Pass; }
	public Texture2D Texture { get => _texture; set { _texture = value; QueueRedraw(); } }
	public ExpandModeEnum ExpandMode { get; set; }
	public StretchModeEnum StretchMode { get; set; }
}

public class Label : Control
{
	string _text = "";
	public Label() { MouseFilter = MouseFilterEnum.Ignore; }
	public string Text { get => _text; set { _text = value ?? ""; QueueRedraw(); } }
	public TextServer.AutowrapMode AutowrapMode { get; set; }
	public HorizontalAlignment HorizontalAlignment { get; set; }
	public LabelSettings LabelSettings { get; set; }
	/// <summary>The text's size; wrapped, its lines at the width set.</summary>
	internal override Vector2 ContentMinimumSize()
	{
		int size = LabelSettings?.FontSize ?? FontSize;
		if (AutowrapMode == TextServer.AutowrapMode.Off) return TextSize(_text, size);
		float width = Math.Max(SetSize.X, CustomMinimumSize.X);
		int lines = width <= 0 ? 1 : _text.Split('\n').Sum(l => Math.Max(1, (int)MathF.Ceiling(TextSize(l, size).X / width)));
		return new Vector2(0, lines * ThemeDB.FallbackFont.GetHeight(size));
	}
}

public class RichTextLabel : Control
{
	/// <summary>
	/// This text is never set in this stub, so the parsed text is always empty and
	/// GetParagraphCount always gives 1, where Godot works from the label's actual text.
	/// </summary>
	readonly string _text = "";
	/// <summary>The text without its [tags].</summary>
	public string GetParsedText() => System.Text.RegularExpressions.Regex.Replace(_text, @"\[/?[a-z_]+[^\]]*\]", "");
	public int GetParagraphCount() => GetParsedText().Split('\n').Length;
	/// <summary>The top of a paragraph, one line of the default font per paragraph above it.</summary>
	public float GetParagraphOffset(int paragraph) => paragraph * ThemeDB.FallbackFont.GetHeight();
}

public class BaseButton : Control
{
	bool _pressed;
	public delegate void ToggledEventHandler(bool toggledOn);
	public event Action Pressed;
	public event ToggledEventHandler Toggled;

	public BaseButton() { FocusMode = FocusModeEnum.All; }
	public bool Disabled { get; set; }
	public bool ToggleMode { get; set; }
	public bool ButtonPressed
	{
		get => _pressed;
		set { if (_pressed == value) return; _pressed = value; QueueRedraw(); if (ToggleMode) Toggled?.Invoke(value); }
	}

	/// <summary>A left click released over the button, or Enter or Space while it has focus, presses it.</summary>
	internal override void NativeGuiInput(InputEvent e)
	{
		if (Disabled) return;
		// Any release of the left button over the button counts as a click, even one that was not
		// pressed down on it, where Godot presses the button only after a press that started on
		// it.
		bool click = e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } m && new Rect2(Vector2.Zero, Size).HasPoint(m.Position);
		bool key = e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Enter or Key.KpEnter or Key.Space };
		if (!click && !key) return;
		if (ToggleMode) ButtonPressed = !ButtonPressed;
		Pressed?.Invoke();
		AcceptEvent();
	}
}

public class Button : BaseButton
{
	string _text = "";
	public string Text { get => _text; set { _text = value ?? ""; QueueRedraw(); } }
	internal override Vector2 ContentMinimumSize() => TextSize(_text, FontSize) + new Vector2(8, 8);
}

public class CheckBox : Button
{
	public CheckBox() { ToggleMode = true; }
}

public class OptionButton : Button
{
	readonly List<(string Label, int Id)> _items = new();
	int _selected = -1;
	public delegate void ItemSelectedEventHandler(long index);
	public event ItemSelectedEventHandler ItemSelected;

	public int Selected { get => _selected; set => Select(value); }
	public void AddItem(string label, int id = -1)
	{
		_items.Add((label, id < 0 ? _items.Count : id));
		if (_selected < 0) Select(0);
	}
	public void Select(int idx)
	{
		_selected = idx >= 0 && idx < _items.Count ? idx : -1;
		Text = _selected >= 0 ? _items[_selected].Label : "";
	}

	/// <summary>With no list to pop up, a press picks the next item, as a pick from the list would.</summary>
	internal override void NativeGuiInput(InputEvent e)
	{
		bool was = Disabled;
		base.NativeGuiInput(e);
		if (was || !GetViewport().IsInputHandled() || _items.Count == 0) return;
		Select((_selected + 1) % _items.Count);
		ItemSelected?.Invoke(_selected);
	}
}

/// <summary>A one-line text field: typed characters, Backspace and Delete at the end, Enter submits.</summary>
public class LineEdit : Control
{
	string _text = "";
	public delegate void TextChangedEventHandler(string newText);
	public delegate void TextSubmittedEventHandler(string newText);
	public event TextChangedEventHandler TextChanged;
	public event TextSubmittedEventHandler TextSubmitted;

	public LineEdit() { FocusMode = FocusModeEnum.All; }
	public string Text { get => _text; set { _text = value ?? ""; QueueRedraw(); } }
	public bool Editable { get; set; } = true;
	public int MaxLength { get; set; }
	public string PlaceholderText { get; set; } = "";
	internal override Vector2 ContentMinimumSize() => TextSize("    ", FontSize) + new Vector2(8, 8);

	internal override void NativeGuiInput(InputEvent e)
	{
		if (e is not InputEventKey { Pressed: true } k || !Editable) return;
		string was = _text;
		if (k.Keycode is Key.Enter or Key.KpEnter) { TextSubmitted?.Invoke(_text); AcceptEvent(); return; }
		if (k.Keycode == Key.Backspace && _text.Length > 0) Text = _text[..^1];
		else if (k.Unicode >= 32 && (MaxLength <= 0 || _text.Length < MaxLength)) Text = _text + char.ConvertFromUtf32((int)k.Unicode);
		else return;
		AcceptEvent();
		if (_text != was) TextChanged?.Invoke(_text);
	}
}
