using System;
using System.Buffers.Binary;
using System.IO;

namespace OpenSWR.Data;

/// <summary>
/// A run-length encoded image: an 8-byte header of little-endian Width and Height int32s,
/// then <c>count value</c> byte pairs, a zero count reading as 256. Returns a row-major
/// index grid.
/// </summary>
public sealed record RleImage(int Width, int Height, byte[] Pixels)
{
    /// <summary>
    /// Caps the allocation at 64 Mi pixels before any run is read.
    /// </summary>
    const int MaxPixels = 1 << 26;

    /// <summary>Decode the runs and require they exactly cover the image.</summary>
    public static RleImage Decode(ReadOnlySpan<byte> data)
    {
        // Data under 8 bytes throws ArgumentOutOfRangeException here, not InvalidDataException.
        var width = BinaryPrimitives.ReadInt32LittleEndian(data);
        var height = BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
        // The product is taken as long so a large width times height cannot wrap past the cap.
        if (width <= 0 || height <= 0 || (long)width * height > MaxPixels)
            throw new InvalidDataException($"RLE image size {width}x{height} is out of range.");
        var pixels = new byte[width * height];
        var offset = 8;
        var at = 0;
        // A lone trailing count byte ends the loop, and the end check then rejects it.
        while (at < pixels.Length && offset + 1 < data.Length)
        {
            // Count byte 0 stands for 256, so one pair can fill 1 to 256 pixels.
            var count = data[offset] == 0 ? 256 : data[offset];
            // An overflowing run is not clipped. The loop stops and the check below reports the
            // data as bad.
            if (at + count > pixels.Length)
                break;
            pixels.AsSpan(at, count).Fill(data[offset + 1]);
            at += count;
            offset += 2;
        }
        // Both ends must match, so short runs and extra trailing bytes are errors.
        if (at != pixels.Length || offset != data.Length)
            throw new InvalidDataException(
                $"RLE runs cover {at} of {width}x{height} pixels and end at {offset} of {data.Length} bytes.");
        return new RleImage(width, height, pixels);
    }

    /// <summary>True when the data is a raw 256-entry RGB palette.</summary>
    public static bool IsPalette(ReadOnlySpan<byte> data) => data.Length == 256 * 3;
}
