/*
 * Decodes a legend panel from a flat run of 16-bit words and writes it back. The layout is four
 * header words, then a list of image and text items ended by a zero word. Any words after that
 * terminator are kept as they are in Trailing, so ToBytes writes the same layout back out.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace OpenSWR.Data;

public sealed record LegendPanel(
    ushort Width, ushort Height, ushort ImageModule, ushort TextModule,
    List<LegendItem> Items, ushort[] Trailing)
{
    /// <summary>Decode a legend panel. Types 1 and 2 are bitmap images (4 words),
    /// 3 is a text entry (8 words).</summary>
    public static LegendPanel Decode(ReadOnlySpan<byte> data)
    {
        var w = UiRcData.Words(data);
        var items = new List<LegendItem>();
        // Items start right after the four header words (Width, Height, ImageModule, TextModule).
        var pos = 4;
        while (w[pos] != 0)
        {
            switch (w[pos])
            {
                case 1 or 2:
                    items.Add(new LegendImage(w[pos], w[pos + 1], w[pos + 2], w[pos + 3]));
                    break;
                case 3:
                    items.Add(new LegendText(w[pos + 1], w[pos + 2], w[pos + 3],
                        w[pos + 4], w[pos + 5], w[pos + 6], w[pos + 7]));
                    break;
                default:
                    throw new InvalidDataException(
                        $"Unknown legend item type {w[pos]}.");
            }
            // Step by the item's size: a text item at word 4 moves pos to 12, and an image item
            // there moves it to 8.
            pos += w[pos] == 3 ? 8 : 4;
        }
        // pos now indexes the zero terminator, so slicing from pos + 1 keeps only the words after
        // it; with one image item the terminator is word 8 and Trailing begins at word 9.
        return new LegendPanel(w[0], w[1], w[2], w[3], items, w[(pos + 1)..]);
    }

    public byte[] ToBytes()
    {
        var w = new List<ushort> { Width, Height, ImageModule, TextModule };
        foreach (var item in Items)
            switch (item)
            {
                // Image items write their stored Type, so a type 2 item stays type 2 when written
                // back.
                case LegendImage b: w.AddRange([b.Type, b.X, b.Y, b.Bitmap]); break;
                case LegendText t:
                    w.AddRange([3, t.X, t.Y, t.String, t.Font, t.R, t.G, t.B]); break;
                default: throw new InvalidOperationException();
            }
        w.Add(0); // terminator
        w.AddRange(Trailing);
        return UiRcData.Bytes(w);
    }
}
