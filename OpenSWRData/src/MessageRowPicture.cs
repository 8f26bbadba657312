namespace OpenSWR.Data;

/// With no bar the bitmap is icon.Width x icon.Height.
public static class MessageRowPicture
{
    /// Key colour is the bitmap's bottom-left pixel.
    public static int Key(IndexedBitmap b) =>
        b.Pixels[(b.Height - 1) * b.Width];

    /// The icon is shifted by (+1,+1) rather than written at 0,0, so that
    /// the picture's bottom-left pixel is background and becomes the key.
    public static IndexedBitmap Build(IndexedBitmap icon, IndexedBitmap? bar)
    {
        // The bar, when given, sets the picture size and the icon is clipped to it.
        var w = bar?.Width ?? icon.Width;
        var h = bar?.Height ?? icon.Height;
        var pixels = new byte[w * h];

        // Non-key bar pixels are copied; key pixels stay zero.
        if (bar is not null)
        {
            var barKey = Key(bar);
            // This assumes the bar's pixel count equals w*h, which holds because both come from
            // the bar.
            for (var i = 0; i < pixels.Length; i++)
                if (bar.Pixels[i] != barKey) pixels[i] = bar.Pixels[i];
        }

        // The 1+y and 1+x bounds clip the shifted icon, so its last row and column drop when sizes
        // match.
        for (var y = 0; y < icon.Height && 1 + y < h; y++)
        for (var x = 0; x < icon.Width && 1 + x < w; x++)
            pixels[(1 + y) * w + 1 + x] = icon.Pixels[y * icon.Width + x];

        // Only the icon's palette is kept, so bar indices must mean the same colours in it.
        return new(w, h, pixels, icon.Palette);
    }
}
