using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace OpenSWR.Data;

/// <summary>An 8-bit indexed image with a 256-entry RGB palette.</summary>
public sealed record IndexedBitmap(int Width, int Height, byte[] Pixels, byte[] Palette)
{
    /// <summary>
    /// Parse an 8-bit BITMAPINFO: header size at 0, width at 4, height at 8, bit count at 14
    /// and palette entry count at 32, then the RGBQUAD palette and bottom-up rows padded to
    /// 4 bytes. The rows are stored top-down.
    /// </summary>
    public static IndexedBitmap FromDib(ReadOnlySpan<byte> dib)
    {
        if (dib.Length < 36)
            throw new InvalidDataException($"DIB of {dib.Length} bytes is too short for its header.");
        var offset = BinaryPrimitives.ReadInt32LittleEndian(dib);
        var bpp = BinaryPrimitives.ReadUInt16LittleEndian(dib[14..]);
        if (bpp != 8) throw new InvalidDataException($"Expected an 8-bit DIB, got {bpp} bpp.");
        var width = BinaryPrimitives.ReadInt32LittleEndian(dib[4..]);
        var height = BinaryPrimitives.ReadInt32LittleEndian(dib[8..]);
        var colors = BinaryPrimitives.ReadInt32LittleEndian(dib[32..]);
        // The palette starts right after the header, so its size field is used as the palette
        // offset.
        if (offset < 0 || offset > dib.Length)
            throw new InvalidDataException($"DIB header size {offset} is out of range.");
        if (colors < 0 || colors > 256)
            throw new InvalidDataException($"DIB palette entry count {colors} is out of range.");
        if (width < 0 || height < 0)
            throw new InvalidDataException($"DIB size {width}x{height} is out of range.");
        // A palette count of zero means the full 256 entries.
        var palSize = colors != 0 ? colors : 256;
        var needed = (long)offset + palSize * 4L;
        // The last row needs only its width, not its padding, so a file cut after the last pixel
        // still passes. For example, width 5 and height 3 need 8 + 8 + 5 = 21 pixel bytes.
        if (height > 0)
            needed += ((long)width + 3 & ~3L) * (height - 1) + width;
        if (needed > dib.Length)
            throw new InvalidDataException(
                $"DIB of {width}x{height} with {palSize} colors needs {needed} bytes, got {dib.Length}.");
        // Always 256 RGB entries. Entries past palSize stay black.
        var palette = new byte[768];
        for (var i = 0; i < palSize; i++)
        {
            var p = offset + i * 4;
            // RGBQUAD stores blue, green, red, so the order is swapped into RGB.
            palette[i * 3] = dib[p + 2];
            palette[i * 3 + 1] = dib[p + 1];
            palette[i * 3 + 2] = dib[p];
        }
        // Rounds up to a multiple of 4: width 5 gives stride 8.
        var stride = width + 3 & ~3;
        var dataStart = offset + palSize * 4;
        var pixels = new byte[width * height];
        for (var row = 0; row < height; row++)
            dib.Slice(dataStart + (height - 1 - row) * stride, width)
               .CopyTo(pixels.AsSpan(row * width));
        return new IndexedBitmap(width, height, pixels, palette);
    }

    /// <summary>Key index: the first pixel of the last row.</summary>
    public int Key => Pixels[(Height - 1) * Width];

    /// <summary>
    /// Stack layers over a canvas filled with <paramref name="fill"/>: pixels equal to a
    /// layer's key keep what is below, unless the layer is copied whole (StripKey), which
    /// also takes the result's key from the canvas. Returns the merged image and its key.
    /// </summary>
    public static (IndexedBitmap Bitmap, int Key) Compose(
        int width, int height, int fill, byte[] palette,
        IEnumerable<(IndexedBitmap Layer, bool StripKey)> layers)
    {
        var pixels = new byte[width * height];
        Array.Fill(pixels, (byte)fill);
        var key = fill;
        foreach (var (layer, stripKey) in layers)
        {
            var layerKey = layer.Key;
            // Layers are clipped to the canvas at the top-left, and larger layers are cropped.
            var h = Math.Min(height, layer.Height);
            var w = Math.Min(width, layer.Width);
            for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var px = layer.Pixels[y * layer.Width + x];
                if (stripKey || px != layerKey)
                    pixels[y * width + x] = px;
            }
            // The key is read from the merged canvas, so later layers can change it and the last
            // whole layer wins.
            if (stripKey)
                key = pixels[(height - 1) * width];
        }
        return (new IndexedBitmap(width, height, pixels, palette), key);
    }

    /// <summary>Indexed pixels to RGBA with transparent for the key index.</summary>
    public static byte[] ToRgba(ReadOnlySpan<byte> pixels, ReadOnlySpan<byte> palette, int transparent)
    {
        var rgba = new byte[pixels.Length * 4];
        for (var i = 0; i < pixels.Length; i++)
        {
            var idx = pixels[i];
            // The palette must hold 3 entries per index used, or the slice throws.
            palette.Slice(idx * 3, 3).CopyTo(rgba.AsSpan(i * 4));
            // A transparent value outside 0-255 makes every pixel opaque.
            rgba[i * 4 + 3] = idx == transparent ? (byte)0 : (byte)255;
        }
        return rgba;
    }
}
