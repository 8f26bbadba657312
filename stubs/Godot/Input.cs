// A stand-in of the Godot API for running OpenSWR headless, written from OpenSWR's callers:
// input events, the Input singleton's state and the display server. The host makes the events
// and hands them to Viewport.PushInput.
namespace Godot;

public class InputEvent : Resource
{
	internal InputEvent Copy() => (InputEvent)MemberwiseClone();
}

public class InputEventWithModifiers : InputEvent
{
	public bool AltPressed { get; set; }
	public bool CtrlPressed { get; set; }
	public bool ShiftPressed { get; set; }
}

public class InputEventKey : InputEventWithModifiers
{
	public bool Pressed { get; set; }
	public bool Echo { get; set; }
	public Key Keycode { get; set; }
	public long Unicode { get; set; }
}

public class InputEventMouse : InputEventWithModifiers
{
	public Vector2 Position { get; set; }
	/// <summary>A copy at another position, as the engine hands a control its input in the control's own space.</summary>
	internal InputEventMouse At(Vector2 position)
	{
		var e = (InputEventMouse)Copy();
		e.Position = position;
		return e;
	}
}

public class InputEventMouseButton : InputEventMouse
{
	public MouseButton ButtonIndex { get; set; }
	public bool Pressed { get; set; }
	public bool DoubleClick { get; set; }
}

public class InputEventMouseMotion : InputEventMouse
{
	public Vector2 Relative { get; set; }
}

public enum MouseButton { Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5 }

public enum Key : long
{
	Space = 32, Minus = 45, Equal = 61,
	Key0 = 48, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
	A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
	Escape = 4194305, Tab, Backspace = 4194308, Enter, KpEnter, Insert, Delete,
	Home = 4194317, End, Left, Up, Right, Down, Pageup, Pagedown, Alt = 4194328,
	F1 = 4194332, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
	KpSubtract = 4194435, KpPeriod, KpAdd, Kp1 = 4194439, Kp2, Kp3, Kp4, Kp6 = 4194444, Kp7, Kp8, Kp9,
}

/// <summary>The mouse buttons held, as the pushed inputs left them; cursors and mouse mode are kept only.</summary>
public static class Input
{
	public enum CursorShape { Arrow = 0, Cross = 3 }
	public enum MouseModeEnum { Visible = 0, Hidden = 1 }
	static readonly HashSet<MouseButton> Held = new();

	public static MouseModeEnum MouseMode { get; set; }
	public static bool IsMouseButtonPressed(MouseButton button) => Held.Contains(button);
	public static void SetCustomMouseCursor(Resource image, CursorShape shape = CursorShape.Arrow, Vector2? hotspot = null) { }
	public static void SetDefaultCursorShape(CursorShape shape = CursorShape.Arrow) { }

	internal static bool AnyMouseButtonPressed() => Held.Count > 0;
	internal static void Note(InputEvent e)
	{
		if (e is not InputEventMouseButton { ButtonIndex: not (MouseButton.WheelUp or MouseButton.WheelDown) } b) return;
		if (b.Pressed) Held.Add(b.ButtonIndex); else Held.Remove(b.ButtonIndex);
	}
}

/// <summary>A display that reports no screen: its usable rect is empty; the window size is the root window's.</summary>
public static class DisplayServer
{
	public enum CursorShape { Arrow = 0, Cross = 3 }
	public static void CursorSetShape(CursorShape shape) { }
	public static Rect2I ScreenGetUsableRect(int screen = -1) => default;
	public static Vector2I WindowGetSize(int windowId = 0) => SceneTree.Current?.Root.Size ?? default;
}
