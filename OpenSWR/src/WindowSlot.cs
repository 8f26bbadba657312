using Godot;
using OpenSWR.Data;

/// <summary>A window manager's taskbar tile: the client icon and its caption,
/// double-clicked to restore. Built by <see cref="WindowManager"/>.</summary>
public partial class WindowSlot : Control
{
    private readonly WindowManager _manager;
    private readonly int _slot;
    private readonly ushort _icon;
    private readonly string _name;

    public WindowSlot(WindowManager manager, int slot, ushort icon, string name)
    {
        _manager = manager;
        _slot = slot;
        _icon = icon;
        _name = name;
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;
        TooltipText = Assets.Tip(_name);
    }

    public override void _GuiInput(InputEvent e)
    {
        // A double click restores the window.
        if (e is InputEventMouseButton m && m.ButtonIndex == MouseButton.Left && m.DoubleClick)
            _manager.Restore(_slot);
        // The event is accepted whether or not it restored, so no click on the tile passes through
        // to controls beneath.
        AcceptEvent();
    }

    public override void _Draw()
    {
        float labelX = 0;
        // Icon zero means no icon; the caption then starts at the left edge.
        if (_icon != 0)
        {
            // The icon's native size, straight off the bitmap.
            Vector2 size = Assets.BitmapSize(_icon, "STRATEGY.DLL");
            var tex = Assets.Strategy(_icon);
            DrawTextureRect(tex, new Rect2(Vector2.Zero, size), false);
            DrawLog.Bitmap(this, tex, new Rect2(Vector2.Zero, size));
            // The caption starts right after the icon, so a 16-wide icon leaves Size.X - 16 for
            // text.
            labelX = size.X;
        }

        // The caption takes whatever room the icon leaves.
        Assets.DrawText(this,
            new Rect2(labelX, 0, Size.X - labelX, Size.Y),
            _name, 10, Color.Color8(240, 240, 0), TextFormat.Row);
    }
}
