using Godot;
using OpenSWR.Data;

/// <summary>The frame the original puts around its panels: eight strategy bitmaps, two pixels
/// thick, around an optional black fill.</summary>
public static class UiFrame
{
    public static readonly Color Disabled = Color.Color8(128, 128, 128);

    public static void Draw(CanvasItem c, Rect2 r, bool fill = true)
    {
        void Piece(ushort id, Rect2 at)
        {
            var texture = Assets.Strategy(id);
            c.DrawTextureRect(texture, at, false);
            DrawLog.Bitmap(c, texture, at);
        }
        if (fill)
        {
            // The fill goes first so the frame pieces draw over its outer two pixels.
            c.DrawRect(r, Colors.Black);
            DrawLog.Fill(c, r, Colors.Black);
        }
        var p = r.Position;
        var e = r.End;
        // Edges stop two pixels short of each end to leave room for the corner pieces; a rectangle
        // under four pixels wide or tall gives them negative sizes.
        Piece(10105, new Rect2(p.X + 2, p.Y, r.Size.X - 4, 2));            // top edge
        Piece(10106, new Rect2(p.X + 2, e.Y - 2, r.Size.X - 4, 2));        // bottom edge
        Piece(10107, new Rect2(p.X, p.Y + 2, 2, r.Size.Y - 4));            // left edge
        Piece(10104, new Rect2(e.X - 2, p.Y + 2, 2, r.Size.Y - 4));        // right edge
        Piece(10101, new Rect2(p, new Vector2(2, 2)));                     // top left
        Piece(10100, new Rect2(e.X - 2, p.Y, 2, 2));                       // top right
        Piece(10103, new Rect2(p.X, e.Y - 2, 2, 2));                       // bottom left
        Piece(10102, new Rect2(e - new Vector2(2, 2), new Vector2(2, 2))); // bottom right
    }

    /// <summary>Which of the two sides, in red for side one and green for the other.</summary>
    public static Color SideColour(bool sideOne) =>
        sideOne ? new Color(1, 0, 0) : new Color(0, 1, 0);

    /// <summary>The body paragraph under the pointer, or -1.</summary>
    public static int Paragraph(RichTextLabel text)
    {
        // Local coordinates, so the check below matches the label's own rectangle.
        var at = ((CanvasItem)text).GetLocalMousePosition();
        if (!new Rect2(Vector2.Zero, text.Size).HasPoint(at)) return -1;
        // Scanning from the last paragraph, the first one starting at or above the pointer is the
        // one it is in.
        for (int i = text.GetParagraphCount() - 1; i >= 0; i--)
            if (text.GetParagraphOffset(i) <= at.Y) return i;
        // Reached when the pointer is above the first paragraph's offset or the label has no
        // paragraphs.
        return -1;
    }

    public static string Label(int id) => TextLayout.Tooltip(Assets.Stra(id));
}
