using Godot;
using System;

/// <summary>
/// A button whose up image cycles through a strip of frames.
/// </summary>
public partial class AnimatedButton : FrontButton
{
    public Texture2D[] Frames { get; set; } = Array.Empty<Texture2D>();

    private int _frame;

    /// <summary>Advances to the next frame.</summary>
    public void Step()
    {
        if (Frames.Length == 0) return;
        // Wraps to the first frame; with 3 frames, frame 2 steps to 0.
        _frame = (_frame + 1) % Frames.Length;
        QueueRedraw();
    }

    /// <summary>
    /// Frames only replace the up image; disabled, down and checked images still take priority.
    /// </summary>
    protected override Texture2D UpImage =>
        Frames.Length == 0 ? Up : Frames[_frame];
}
