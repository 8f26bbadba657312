/*
 * Shows a string wrapped into lines of a bitmap font, scrolled a whole line at a time, and handles
 * mouse wheel, scroll-bar arrow buttons, track clicks and thumb dragging. Each input event and
 * each redraw rebuilds the layout from the text, size, font and skin thickness at the current top,
 * so no layout is kept between calls. Scrolling down pushes the old top onto a stack and scrolling
 * up pops it, while ScrollTo lets TextLayout move the top and the stack together. Setting Text
 * resets both.
 */
using System.Collections.Generic;
using Godot;
using OpenSWR.Data;

/// <summary>Scrolling text field drawn in the game's bitmap font, with a skinned
/// scroll bar when the text does not fit.</summary>
public partial class TextBox : Control
{
    /// <summary>
    /// Position the layout begins at, taken from a layout's Starts; 0 shows the text from its
    /// beginning.
    /// </summary>
    private int _top;
    private readonly int _font;
    /// <summary>
    /// Null when no drag is in progress; set only by a left press on the thumb and cleared on any
    /// left release.
    /// </summary>
    private float? _grab; // offset of the pointer within the thumb while dragging

    public string Text
    {
        get => _text;
        set
        {
            _text = value;
            // Old tops belong to the previous text, so both the position and its history are
            // dropped.
            _top = 0;
            _tops.Clear();
            QueueRedraw();
        }
    }

    private readonly ScrollSkin _skin = Assets.Skin(10653, "STRATEGY.DLL");
    private string _text = "";
    private readonly Stack<int> _tops = new(); // earlier tops, to step back up

    public TextBox(int font = 10)
    {
        _font = font;
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Stop;
    }

    private TextLayout.ScrollLayout Layout(int top) =>
        TextLayout.ScrollField(_font, _text, (int)Size.X, (int)Size.Y, _skin?.Thickness ?? 0, top);

    private Rect2 Bounds => new(Vector2.Zero, Size);

    /// <summary>
    /// Inputs for the scroll bar: first is the thumb position for the current top, page is the box
    /// height, and total is the second item of the scroll range, all measured at the layout's
    /// width.
    /// </summary>
    private (int first, int page, int total) Bar(TextLayout.ScrollLayout layout) =>
        (TextLayout.ThumbPosition(_font, _text, layout.Width, (int)Size.Y, _top),
         (int)Size.Y,
         TextLayout.ScrollRange(_font, _text, layout.Width, _top).Item2);

    /// <summary>
    /// Moves one line: up restores the last pushed top, down pushes the current top and jumps to
    /// the start of the second line, but only while more lines exist than fit. Returns false when
    /// nothing moved, for example at the top with an empty stack.
    /// </summary>
    private bool Step(int dir)
    {
        if (dir < 0 && _tops.Count > 0)
        {
            _top = _tops.Pop();
            return true;
        }
        if (dir > 0)
        {
            TextLayout.ScrollLayout layout = Layout(_top);
            if (layout.Lines.Count > layout.Visible && layout.Starts.Count > 1)
            {
                _tops.Push(_top);
                _top = layout.Starts[1];
                return true;
            }
        }
        return false;
    }

    private void ScrollTo(int first) =>
        TextLayout.ScrollTo(_font, _text, (int)Size.X, (int)Size.Y, _skin?.Thickness ?? 0, first, ref _top, _tops);

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left })
        {
            _grab = null;
            return;
        }

        TextLayout.ScrollLayout layout = Layout(_top);
        var (first, page, total) = Bar(layout);
        // The bar responds only when the text overflows, the range exceeds one page and a skin
        // loaded.
        bool bar = layout.Scrolls && total > page && _skin is not null;

        if (e is InputEventMouseMotion motion && _grab is float grab && bar
            && Input.IsMouseButtonPressed(MouseButton.Left))
        {
            // Subtracting the grab offset keeps the same point of the thumb under the pointer
            // while it moves.
            ScrollTo(ScrollBar.FirstAt(_skin, Bounds, motion.Position.Y - grab, page, total));
            QueueRedraw();
            AcceptEvent();
            return;
        }

        if (e is not InputEventMouseButton { Pressed: true } click || !layout.Scrolls) return;

        int dir = click.ButtonIndex switch
        {
            MouseButton.WheelUp => -1,
            MouseButton.WheelDown => 1,
            MouseButton.Left when bar => ScrollBar.Button(_skin, Bounds, click.Position),
            _ => 0,
        };

        if (dir != 0)
        {
            Step(dir);
        }
        else if (click.ButtonIndex == MouseButton.Left && bar && ScrollBar.InBar(_skin, Bounds, click.Position))
        {
            var (thumbTop, thumbHeight) = ScrollBar.Thumb(_skin, Bounds, first, page, total);
            // Clicks above the thumb page up, below it page down, and on it start a drag with the
            // offset kept in _grab.
            if (click.Position.Y < thumbTop) ScrollTo(first - page);
            else if (click.Position.Y >= thumbTop + thumbHeight) ScrollTo(first + page);
            else _grab = click.Position.Y - thumbTop;
        }
        else
        {
            // Presses that hit nothing are left unaccepted for other controls.
            return;
        }

        QueueRedraw();
        AcceptEvent();
    }

    public override void _Draw()
    {
        TextLayout.ScrollLayout layout = Layout(_top);
        int lineHeight = Assets.LineHeight(_font);
        // Stops at whichever is fewer, visible rows or laid-out lines, so a short text draws no
        // empty rows.
        for (int line = 0; line < layout.Visible && line < layout.Lines.Count; line++)
        {
            foreach ((int x, string word) in layout.Lines[line])
            {
                Assets.DrawText(this, new Rect2(x, line * lineHeight, Assets.TextWidth(_font, word), lineHeight),
                    word, _font, Colors.White, new TextFormat { SingleLine = true, NoClip = true, NoPrefix = true });
            }
        }

        if (layout.Scrolls && _skin is not null)
        {
            var (first, page, total) = Bar(layout);
            ScrollBar.Draw(this, _skin, Bounds, first, page, total, 0);
        }
    }
}
