using System;
using Godot;

/// <summary>The window-manager zoom: a trail of hollow rectangles stepping from <c>from</c>
/// toward <c>to</c>, a quarter of the way per step, each edge inverting the pixels beneath it.
/// After four steps <see cref="Then"/> runs and the overlay frees itself.</summary>
public partial class ZoomOutline : Control
{
    private const double Step = 0.05;  // seconds between steps

    // The four edges invert the pixels beneath them; the middle of a rectangle is left alone.
    private static Shader _invert;
    public static Shader Invert => _invert ??= new Shader
    {
        Code =
            "shader_type canvas_item; " +
            "uniform sampler2D screen : hint_screen_texture, filter_nearest; " +
            "void fragment() { COLOR = vec4(vec3(1.0) - texture(screen, SCREEN_UV).rgb, 1.0); }",
    };

    private readonly ColorRect[] _edges = new ColorRect[4];
    private readonly int _dl;
    private readonly int _dw;
    private readonly int _dh;
    private readonly int _dt;
    private readonly int _toLeft;
    private readonly int _toTop;
    private readonly float _slope;

    private int _left;
    private int _top;
    private int _width;
    private int _height;
    private int _step;    // drawn so far, out of four
    private double _time;

    /// <summary>What runs when the zoom lands.</summary>
    public System.Action Then { get; set; }

    /// <summary>When nonzero, the zoom stops after this many steps until <see cref="Finish"/>
    /// is called. Zero runs the full zoom.</summary>
    public int Hold { get; set; }

    /// <summary>True once the zoom has ended and <see cref="Then"/> has run.</summary>
    public bool Done { get; private set; }

    public ZoomOutline(Rect2I from, Rect2I to)
    {
        _left = from.Position.X;
        _top = from.Position.Y;
        _width = from.Size.X;
        _height = from.Size.Y;
        // Integer division truncates toward zero, so four steps can fall short of the target by up
        // to three pixels per coordinate; a move of 10 advances 2 per step and stops at 8.
        _dl = (to.Position.X - from.Position.X) / 4;
        _dw = (to.Size.X - from.Size.X) / 4;
        _dh = (to.Size.Y - from.Size.Y) / 4;
        _dt = (to.Position.Y - from.Position.Y) / 4;
        _toLeft = to.Position.X;
        _toTop = to.Position.Y;
        // Zero slope stands for a vertical move, and a horizontal one also yields zero; both then
        // step the top by _dt.
        _slope = to.Position.X == from.Position.X
            ? 0
            : (float)(to.Position.Y - from.Position.Y) / (to.Position.X - from.Position.X);

        MouseFilter = MouseFilterEnum.Stop;
        // The overlay covers a fixed 640 by 480 area and stops the mouse while the zoom runs.
        Size = new Vector2(640, 480);
        for (int i = 0; i < 4; i++)
        {
            _edges[i] = new ColorRect
            {
                MouseFilter = MouseFilterEnum.Ignore,
                Material = new ShaderMaterial { Shader = Invert },
            };
            AddChild(_edges[i]);
        }
        // The first step is placed at construction, so one rectangle is already showing before any
        // frame passes.
        Place(Advance());
    }

    /// <summary>Moves one step and yields the rectangle at that step; when the move has a
    /// slope, the top follows the line through the target.</summary>
    private Rect2I Advance()
    {
        _left += _dl;
        _width += _dw;
        _height += _dh;
        // On a sloped move the top is recomputed from the line through the target rather than
        // accumulated, so truncation does not pile up across steps.
        _top = _slope == 0f ? _top + _dt : (int)(_left * _slope) + (_toTop - (int)(_toLeft * _slope));
        _step++;
        return new Rect2I(_left, _top, _width, _height);
    }

    private void Place(Rect2I r)
    {
        // The rectangle is normalised first; the side edges leave out the corners the top and
        // bottom edges already cover.
        var b = new Rect2(r.Position, r.Size).Abs();
        _edges[0].Position = b.Position;
        _edges[0].Size = new Vector2(b.Size.X, 1);
        _edges[1].Position = new Vector2(b.Position.X, b.End.Y - 1);
        _edges[1].Size = new Vector2(b.Size.X, 1);
        _edges[2].Position = new Vector2(b.Position.X, b.Position.Y + 1);
        // Heights under two give the side edges zero height instead of a negative size.
        _edges[2].Size = new Vector2(1, Math.Max(0, b.Size.Y - 2));
        _edges[3].Position = new Vector2(b.End.X - 1, b.Position.Y + 1);
        _edges[3].Size = new Vector2(1, Math.Max(0, b.Size.Y - 2));
    }

    public override void _Process(double delta)
    {
        // Steps at a fixed interval, however the frame time falls; a hold pauses the zoom.
        if (Done || (Hold != 0 && _step >= Hold))
            return;
        _time += delta;
        // A long frame can run several steps at once; the Done check stops the loop once Finish
        // has run.
        while (_time >= Step && !Done)
        {
            _time -= Step;
            // After the fourth rectangle, one more interval passes before the zoom finishes.
            if (_step < 4)
                Place(Advance());
            else
                Finish();
        }
    }

    /// <summary>Ends the zoom now: frees the overlay and runs <see cref="Then"/> once.</summary>
    public void Finish()
    {
        if (Done)
            return;
        Done = true;
        QueueFree();
        // Then is cleared before it is invoked, so a reentrant Finish or a second call cannot run
        // it twice.
        var then = Then;
        Then = null;
        then?.Invoke();
    }
}
