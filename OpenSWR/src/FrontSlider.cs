/*
 * A horizontal slider drawn from a track texture and a thumb texture, holding an integer from 0 to
 * 100. A left click or a left-button drag sets the value from the pointer's X, redraws the
 * control, and calls Changed only when the clamped value differs.
 */
using System;
using Godot;

[GlobalClass]
public partial class FrontSlider : Control
{
	public Texture2D Track { get; set; }
	public Texture2D Thumb { get; set; }
	public Vector2 ThumbSize { get; set; }
	public int Value
	{
		get => _value;
		set
		{
			_value = Math.Clamp(value, 0, 100);
			QueueRedraw();
		}
	}
	private int _value;
	public Action<int> Changed { get; set; }

	public override void _GuiInput(InputEvent e)
	{
		float x;

		switch (e)
		{
			case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } mouseButton:
				x = mouseButton.Position.X;
				break;
			case InputEventMouseMotion mouseMotion when Input.IsMouseButtonPressed(MouseButton.Left):
				x = mouseMotion.Position.X;
				break;
			default:
				return;
		}

		// Puts the thumb's centre under the pointer: with width 200, thumb width 20 and x = 100,
		// (100 - 10) / 180 * 100 = 50.
		var newValue = (int)Math.Round((x - ThumbSize.X / 2) / (Size.X - ThumbSize.X) * 100);

		AcceptEvent();

		// Compares the clamped value, so dragging past either end does not fire Changed again.
		if (Math.Clamp(newValue, 0, 100) == Value)
			return;

		Value = newValue;
		Changed?.Invoke(Value);
	}

	public override void _Draw()
	{
		if (Track != null)
		{
			DrawTextureRect(Track, new Rect2(Vector2.Zero, Size), false);
			DrawLog.Bitmap(this, Track, new Rect2(Vector2.Zero, Size));
		}

		// Reverses the mapping used for input; Y centres the thumb, truncated to a whole pixel.
		var thumbPosition = new Vector2(Value / 100f * (Size.X - ThumbSize.X), (int)((Size.Y - ThumbSize.Y) / 2));

		if (Thumb != null)
		{
			DrawTextureRect(Thumb, new Rect2(thumbPosition, ThumbSize), false);
			DrawLog.Bitmap(this, Thumb, new Rect2(thumbPosition, ThumbSize));
		}
	}
}
