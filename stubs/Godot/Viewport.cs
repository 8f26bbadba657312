// A stand-in of the Godot API for running OpenSWR headless, written from OpenSWR's callers:
// viewports, windows and dialogs, and the routing of input through them.
namespace Godot;

public class Viewport : Node
{
	public enum Msaa { Msaa4X = 2 }
	bool _handled;
	Vector2 _mouse;
	Control _mouseFocus;

	public event Action SizeChanged;
	internal void RaiseSizeChanged() => SizeChanged?.Invoke();
	internal Control Focused { get; private set; }
	/// <summary>The size in pixels: a window's or a sub-viewport's.</summary>
	internal Vector2I PixelSize => this switch { SubViewport s => s.Size, Window w => w.Size, _ => default };

	public Msaa Msaa3D { get; set; }
	public bool OwnWorld3D { get; set; }
	public bool TransparentBg { get; set; }

	public Vector2 GetMousePosition() => _mouse;
	/// <summary>The picture this viewport renders: as big as the viewport, empty.</summary>
	public ViewportTexture GetTexture() => new(this);
	public void SetInputAsHandled() => _handled = true;
	internal bool IsInputHandled() => _handled;

	internal void Focus(Control c)
	{
		if (Focused == c) return;
		Control was = Focused;
		Focused = c;
		was?.RaiseFocus(false);
		c?.RaiseFocus(true);
	}

	/// <summary>The nodes that take this viewport's input, in tree order: not those inside another viewport.</summary>
	IEnumerable<Node> Own()
	{
		IEnumerable<Node> Walk(Node n)
		{
			yield return n;
			if (n != this && n is Viewport) yield break;
			foreach (Node c in n.GetChildren()) foreach (Node d in Walk(c)) yield return d;
		}
		return Walk(this);
	}

	/// <summary>Routes an input as the engine does: to a shown sub-window if there is one; else
	/// each node's _Input, last node first; then the control under the mouse (mouse events) or the
	/// focused control (keys) and its parent controls; then _UnhandledKeyInput and _UnhandledInput,
	/// last node first. Each stage stops once the input is handled.</summary>
	public void PushInput(InputEvent @event, bool inLocalCoords = false)
	{
		if (this == GetTree()?.Root) Input.Note(@event);
		if (Own().Skip(1).LastOrDefault(n => n is Window { Visible: true }) is Window popup)
		{
			popup.PushInput(@event is InputEventMouse m ? m.At(m.Position - (Vector2)popup.Position) : @event);
			return;
		}
		_handled = false;
		if (@event is InputEventMouse mouse) _mouse = mouse.Position;
		var nodes = Own().ToList();
		nodes.Reverse();
		foreach (Node n in nodes) { if (n.IsInsideTree()) n._Input(@event); if (_handled) return; }
		Gui(@event);
		if (_handled) return;
		if (@event is InputEventKey)
			foreach (Node n in nodes) { if (n.IsInsideTree()) n._UnhandledKeyInput(@event); if (_handled) return; }
		foreach (Node n in nodes) { if (n.IsInsideTree()) n._UnhandledInput(@event); if (_handled) return; }
		foreach (Node n in nodes) { if (n.IsInsideTree()) n.NativeUnhandledInput(@event); if (_handled) return; }
	}

	void Gui(InputEvent e)
	{
		if (e is InputEventMouse m)
		{
			// While a button is held its input goes to the control it was pressed on; a release
			// with no such control goes to no control.
			Control focus = _mouseFocus != null && _mouseFocus.IsInsideTree() ? _mouseFocus : null;
			Control target = focus ?? (e is InputEventMouseButton { Pressed: false } ? null : ControlAt(m.Position));
			if (e is InputEventMouseButton b)
			{
				if (b.Pressed && target != null)
				{
					_mouseFocus = target;
					if (b.ButtonIndex == MouseButton.Left && target.FocusMode != Control.FocusModeEnum.None) target.GrabFocus();
				}
				else if (!b.Pressed && !Input.AnyMouseButtonPressed()) _mouseFocus = null;
			}
			if (target == null) return;
			for (Node n = target; n is CanvasItem && !_handled; n = n.GetParent())
			{
				if (n is not Control c) continue;
				if (c.MouseFilter != Control.MouseFilterEnum.Ignore)
					c.CallGuiInput(m.At(c.GetGlobalTransformWithCanvas().AffineInverse() * m.Position), this);
				if (c.MouseFilter == Control.MouseFilterEnum.Stop) break;
			}
			_handled = true;
		}
		else if (Focused != null && Focused.IsVisibleInTree())
			for (Node n = Focused; n is CanvasItem && !_handled; n = n.GetParent())
				(n as Control)?.CallGuiInput(e, this);
	}

	/// <summary>The topmost visible control under the point that takes the mouse: the last in
	/// tree order, canvas layers ordered by Layer, inside every clipping parent.</summary>
	Control ControlAt(Vector2 at)
	{
		var items = Own().OfType<Control>().Select((c, i) => (c, i, Layer: LayerOf(c))).OrderBy(x => x.Layer).ThenBy(x => x.i).Reverse();
		foreach (var (c, _, _) in items)
		{
			if (c.MouseFilter == Control.MouseFilterEnum.Ignore || !c.IsVisibleInTree() || !c.GetGlobalRect().HasPoint(at)) continue;
			bool clipped = false;
			for (Node n = c.GetParent(); n is CanvasItem; n = n.GetParent())
				if (n is Control { ClipContents: true } p && !p.GetGlobalRect().HasPoint(at)) clipped = true;
			if (!clipped) return c;
		}
		return null;
	}

	static int LayerOf(Node n)
	{
		for (; n != null && n is not Viewport; n = n.GetParent()) if (n is CanvasLayer l) return l.Layer;
		return 0;
	}
}

public class ViewportTexture(Viewport viewport) : Texture2D
{
	public override int GetWidth() => viewport.PixelSize.X;
	public override int GetHeight() => viewport.PixelSize.Y;
}

/// <summary>Renders nothing; keeps its size.</summary>
public class SubViewport : Viewport
{
	public Vector2I Size { get; set; } = new(512, 512);
}

public class Window : Viewport
{
	public enum ModeEnum { Windowed = 0, Fullscreen = 3 }
	public enum ContentScaleAspectEnum { Keep = 1 }
	bool _visible = true;
	Vector2I _size = new(640, 480);

	public event Action VisibilityChanged;

	public string Title { get; set; } = "";
	public ModeEnum Mode { get; set; }
	public ContentScaleAspectEnum ContentScaleAspect { get; set; }
	public int CurrentScreen { get; set; }
	public bool Exclusive { get; set; }
	public Vector2I Position { get; set; }
	public Vector2I Size
	{
		get => _size;
		set { if (_size == value) return; _size = value; RaiseSizeChanged(); }
	}
	public bool Visible
	{
		get => _visible;
		set { if (_visible == value) return; _visible = value; VisibilityChanged?.Invoke(); }
	}

	public void Hide() => Visible = false;
	public void MoveToCenter()
	{
		Vector2I screen = DisplayServer.ScreenGetUsableRect(CurrentScreen).Size;
		Position = new Vector2I((screen.X - Size.X) / 2, (screen.Y - Size.Y) / 2);
	}
	/// <summary>Shows the window in the middle of the viewport it is in, at least <paramref name="minsize"/> big.</summary>
	public void PopupCentered(Vector2I? minsize = null)
	{
		if (minsize is { } m) Size = new Vector2I(Math.Max(Size.X, m.X), Math.Max(Size.Y, m.Y));
		Vector2I parent = GetParent()?.GetWindow()?.Size ?? Size;
		Position = new Vector2I((parent.X - Size.X) / 2, (parent.Y - Size.Y) / 2);
		Visible = true;
	}
}

/// <summary>Enter confirms and Escape cancels while the dialog is shown; either hides it.</summary>
public class AcceptDialog : Window
{
	public event Action Confirmed, Canceled;
	public AcceptDialog() { Hide(); Size = new Vector2I(200, 100); }
	public string DialogText { get; set; } = "";
	public string OkButtonText { get; set; } = "OK";

	internal override void NativeUnhandledInput(InputEvent e)
	{
		if (!Visible || e is not InputEventKey { Pressed: true, Echo: false } k) return;
		if (k.Keycode is Key.Enter or Key.KpEnter) { SetInputAsHandled(); Hide(); Confirm(); }
		else if (k.Keycode == Key.Escape) { SetInputAsHandled(); Hide(); Canceled?.Invoke(); }
	}
	internal virtual void Confirm() => Confirmed?.Invoke();
}

public class ConfirmationDialog : AcceptDialog
{
	public string CancelButtonText { get; set; } = "Cancel";
}

/// <summary>Confirming selects <see cref="CurrentDir"/>.</summary>
public class FileDialog : ConfirmationDialog
{
	public enum FileModeEnum { OpenDir = 2 }
	public enum AccessEnum { Filesystem = 2 }
	public delegate void DirSelectedEventHandler(string dir);
	public event DirSelectedEventHandler DirSelected;
	public FileModeEnum FileMode { get; set; }
	public AccessEnum Access { get; set; }
	public string CurrentDir { get; set; } = Directory.GetCurrentDirectory();
	internal override void Confirm()
	{
		base.Confirm();
		if (FileMode == FileModeEnum.OpenDir) DirSelected?.Invoke(CurrentDir);
	}
}
