using Godot;
using OpenSWR.Data;

/// <summary>
/// A strategy's Legend panel: images and lines of text explaining what the map shows.
///
/// It takes every click inside its bounds, so nothing beneath it answers them.
/// </summary>
public partial class LegendWindow : Control
{
    /// <summary>The largest the panel grows.</summary>
    const int MaxWidth = 180, MaxHeight = 240;

    readonly LegendPanel _data;
    readonly FrontButton _close;

    public LegendWindow(int entry, Vector2 at, System.Action close)
    {
        // Full size unless a legend with a smaller size of its own is found.
        Size = new Vector2(MaxWidth, MaxHeight);
        // Entry 0 means no legend; then the panel keeps its full size and draws only its frame.
        if (entry != 0 && Assets.Legend(entry) is { } data)
        {
            _data = data;
            // Never larger than the maximum size.
            Size = new Vector2(Mathf.Min(MaxWidth, (int)data.Width), Mathf.Min(MaxHeight, (int)data.Height));
        }
        Position = at;
        MouseFilter = MouseFilterEnum.Stop;     // swallow clicks so nothing under the map sees them
        ClipContents = true;

        // The close button at the panel's top-right.
        var cross = (Vector2)Assets.BitmapSize(10108);
        _close = new FrontButton
        {
            Up = Assets.Strategy(10108), Down = Assets.Strategy(10109),
            Command = close,
        };
        // The cross sits 3 pixels in from the top and the right edge, so it follows the width
        // worked out above.
        _close.Place((int)(Size.X - cross.X - 3), 3, (int)cross.X, (int)cross.Y);
        AddChild(_close);

        // Added last so it is drawn above the close button.
        AddChild(new Darkened());
    }

    /// <summary>Take them, so the map under it does not answer them.</summary>
    public override void _GuiInput(InputEvent e) => AcceptEvent();

    public override void _Draw()
    {
        UiFrame.Draw(this, new Rect2(Vector2.Zero, Size), false);    // the backdrop it is cut from
        if (_data is null) return;
        foreach (var item in _data.Items)
        {
            if (item is LegendImage image)
            {
                var tile = Assets.Strategy(image.Bitmap);
                var rect = new Rect2(image.X, image.Y, (Vector2)Assets.BitmapSize(image.Bitmap));
                DrawTextureRect(tile, rect, false);
                DrawLog.Bitmap(this, tile, rect, null, null);
            }
            else if (item is LegendText text)
            {
                var colour = Color.Color8((byte)text.R, (byte)text.G, (byte)text.B);
                int height = Assets.LineHeight(text.Font);
                // A Y of 1 marks a centred title row, and its X is ignored.
                if (text.Y == 1)                    // a row at the top, centred
                    Assets.DrawText(this, new Rect2(0, 1, Size.X, height),
                        Assets.Stra(text.String), text.Font, colour, TextFormat.CentredRow);
                else                                // a row from X to the right edge
                    Assets.DrawText(this, new Rect2(text.X, text.Y, Size.X - text.X, height),
                        Assets.Stra(text.String), text.Font, colour, TextFormat.Row);
            }
        }
    }
}
