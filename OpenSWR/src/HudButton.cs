using Godot;
using OpenSWR.Data;

/// A soft key: the frame button with a centred caption.
public partial class HudButton : FrontButton
{
    /// Called when the key is pressed and released.
    public System.Action Pressed { get; set; }
    public System.Action Released { get; set; }
    /// The key's caption.
    public string Caption { get; set; } = "";

    protected override void OnPress() => Pressed?.Invoke();
    protected override void OnRelease(bool inside)
    {
        Released?.Invoke();
        // Released runs before the base handling, so the handler sees the key before the frame's
        // release logic.
        base.OnRelease(inside);
    }

    public override void _Draw()
    {
        base._Draw();
        // An empty caption draws only the frame; a disabled key draws its caption grey.
        if (Caption != "")
        {
            Assets.DrawText(this, new Rect2(Vector2.Zero, Size), Caption,
                3, Disabled ? new Color(0.5f, 0.5f, 0.5f) : Colors.White,
                new TextFormat { Center = true, VCenter = true, SingleLine = true, NoClip = true });
        }
    }
}
