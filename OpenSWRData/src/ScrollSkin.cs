/*
 * Maps the scroll-bar skin's fixed block of ten 16-bit words to named fields and back, using the
 * same word order in both directions.
 */
using System;
using System.IO;

namespace OpenSWR.Data;

/// <summary>The UIRC scroll-bar skin.</summary>
public sealed record ScrollSkin(
    ushort Thickness, ushort Track, ushort Up, ushort UpPressed,
    ushort Down, ushort DownPressed, ushort ThumbStart, ushort ThumbMiddle,
    ushort ThumbEnd, ushort Unk12)
{
    public static ScrollSkin Decode(ReadOnlySpan<byte> data)
    {
        var w = UiRcData.Words(data);
        // Any other length is rejected rather than padded or cut short.
        if (w.Length != 10)
            throw new InvalidDataException("Scroll-bar skin has 10 words.");
        return new(w[0], w[1], w[2], w[3], w[4], w[5], w[6], w[7], w[8], w[9]);
    }

    /// <summary>
    /// Lists only the eight image fields, leaving out Thickness and Unk12.
    /// </summary>
    public ushort[] Bitmaps => [
        Track, Up, UpPressed, Down, DownPressed,
        ThumbStart, ThumbMiddle, ThumbEnd];

    /// <summary>
    /// The word order here must match Decode's order so that decoding and writing back give the
    /// same words.
    /// </summary>
    public byte[] ToBytes() => UiRcData.Bytes([
        Thickness, Track, Up, UpPressed, Down, DownPressed,
        ThumbStart, ThumbMiddle, ThumbEnd, Unk12]);
}
