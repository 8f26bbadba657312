using System;
using System.IO;
using Godot;
using OpenSWR.Data;

/// <summary>The original game's selection arrow (1001) and combat crosshair (1002), taken from
/// REBEXE.EXE and drawn nearest-neighbour at the game's 640x480 scale factor. The cursors are loaded
/// once; after that the scale follows the window's size.</summary>
public static class GameCursors
{
    /// <summary>
    /// Both stay null if loading failed; Set then skips them and the system cursors remain.
    /// </summary>
    static CursorImage _arrow, _cross;
    static bool _loaded;
    static int _scale;

    public static void Install(Node node)
    {
        if (!_loaded)
        {
            // Set before the attempt, so a failed load is not retried on every Install.
            _loaded = true;
            try
            {
                var exe = PeResources.Load(Path.Combine(Assets.GameDir, "REBEXE.EXE"));
                var arrow = Cursors.Load(exe, 1001);
                var cross = Cursors.Load(exe, 1002);
                _arrow = arrow;
                _cross = cross;
            }
            catch (Exception e) { GD.PushWarning("Game cursors not loaded: " + e.Message); return; }
            // Subscribed only after a successful load, so a later resize never rebuilds cursors
            // that were never read.
            node.GetTree().Root.SizeChanged += Apply;
        }
        Apply();
    }

    static void Apply()
    {
        var size = DisplayServer.WindowGetSize();
        // Whole multiples only, at least 1: a 1920x1080 window gives min(3, 2.25) = 2.
        int scale = Math.Max(1, (int)Math.Min(size.X / 640f,
                                              size.Y / 480f));
        // Skips rebuilding both images when a resize leaves the factor unchanged.
        if (scale == _scale) return;
        _scale = scale;
        Set(_arrow, Input.CursorShape.Arrow, scale);
        Set(_cross, Input.CursorShape.Cross, scale);
    }

    static void Set(CursorImage c, Input.CursorShape shape, int k)
    {
        if (c == null) return;
        var image = Image.CreateFromData(c.Width, c.Height, false, Image.Format.Rgba8, c.Rgba);
        image.Resize(c.Width * k, c.Height * k, Image.Interpolation.Nearest);
        // The hotspot scales with the image so the click point stays on the same source pixel.
        Input.SetCustomMouseCursor(image, shape, new Vector2(c.HotX * k, c.HotY * k));
    }
}
