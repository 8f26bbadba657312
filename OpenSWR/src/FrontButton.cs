/*
 * Draws a clickable control whose texture reflects its disabled, held and checked state, and runs
 * Command when a click completes. A left press sets Held, plays Sound and calls OnPress. A release
 * calls OnRelease with whether the pointer ended inside the bounds, and motion while held keeps
 * Inside current. Subclasses override OnPress, OnRelease, UpImage and Current to change behaviour
 * and appearance.
 */
using Godot;
using System;

/// <summary>
/// A pressable panel button with up, down, disabled and checked images.
/// </summary>
public partial class FrontButton : Control
{
    private bool _checked;
    private bool _disabled;
    protected bool Held;
    protected bool Inside;

    public Texture2D Up { get; set; }
    public Texture2D Down { get; set; }
    public Texture2D DisabledImage { get; set; }
    public Texture2D CheckedImage { get; set; }
    public AudioStream Sound { get; set; }
    public bool Toggle { get; set; }
    public Action Command { get; set; }        // the Click handler

    public bool Checked
    {
        get => _checked;
        set { _checked = value; QueueRedraw(); }
    }
    public bool Disabled
    {
        get => _disabled;
        set { _disabled = value; QueueRedraw(); }
    }

    public void Place(int x, int y, int w, int h)
    {
        Position = new Vector2(x, y);
        Size = new Vector2(w, h);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (Disabled) return;
        switch (e)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true }:
                Held = Inside = true;
                Assets.PlaySound(Sound);
                OnPress();
                AcceptEvent();
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false }:
                // A release without a press that began on this control is ignored, so a drag
                // started elsewhere never fires it.
                if (!Held) return;
                Held = false;
                // Releasing outside the local rectangle passes false, which cancels the click.
                OnRelease(new Rect2(Vector2.Zero, Size).HasPoint(((InputEventMouseButton)e).Position));
                break;
            // Motion only updates Inside while held, so the down image follows the pointer leaving
            // and re-entering.
            case InputEventMouseMotion m when Held:
                Inside = new Rect2(Vector2.Zero, Size).HasPoint(m.Position);
                break;
            default:
                return;
        }
        QueueRedraw();
    }

    /// <summary>
    /// Click by key or a faked press: plays the sound and raises the handler.
    /// </summary>
    public void Click()
    {
        if (Disabled) return;
        Assets.PlaySound(Sound);
        OnPress();
        // Click passes true, so Command always runs unless the button is disabled.
        OnRelease(true);
        QueueRedraw();
    }

    protected virtual void OnPress() { }

    protected virtual void OnRelease(bool inside)
    {
        if (!inside) return;
        // Checked flips before Command runs, so the handler sees the new state.
        if (Toggle) Checked = !Checked;
        Command?.Invoke();
    }

    protected virtual Texture2D UpImage => Up;

    protected virtual Texture2D Current()
    {
        // Disabled wins over held, and held-inside wins over checked: a checked button held with
        // the pointer inside shows Down.
        if (Disabled) return DisabledImage ?? UpImage;
        if (Held && Inside) return Down ?? UpImage;
        if (Checked) return CheckedImage ?? UpImage;
        return UpImage;
    }

    public override void _Draw()
    {
        var t = Current();
        if (t != null)
        {
            DrawTextureRect(t, new Rect2(Vector2.Zero, Size), false);
            DrawLog.Bitmap(this, t, new Rect2(Vector2.Zero, Size));
        }
    }
}
