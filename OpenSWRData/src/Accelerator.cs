using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace OpenSWR.Data;

/// <summary>
/// Win32 ACCEL table record. Without the virtual-key flag (1) the key is matched by
/// character; with it, by virtual-key code and exact Shift state.
/// </summary>
public readonly record struct Accelerator(ushort Flags, ushort Key, ushort Command)
{
    /// <summary>Decode the 8-byte records; bit 7 of Flags terminates the table.</summary>
    public static List<Accelerator> Decode(ReadOnlySpan<byte> data)
    {
        var items = new List<Accelerator>();
        // A trailing partial record under 8 bytes is ignored, as is any data after the end flag.
        for (var i = 0; i + 8 <= data.Length; i += 8)
        {
            var flags = BinaryPrimitives.ReadUInt16LittleEndian(data[i..]);
            // The end bit is masked out of the stored flags, so a terminating record still matches
            // normally.
            items.Add(new Accelerator(
                (ushort)(flags & 0x7f),
                BinaryPrimitives.ReadUInt16LittleEndian(data[(i + 2)..]),
                BinaryPrimitives.ReadUInt16LittleEndian(data[(i + 4)..])));
            // The terminating record is kept before stopping.
            if ((flags & 0x80) != 0) break;
        }
        return items;
    }

    /// <summary>
    /// Whether this record accepts a key press. The Control and Alt flags must match exactly.
    /// </summary>
    public bool Matches(ushort vk, char c, bool shift, bool ctrl, bool alt) =>
        (Flags & 8) != 0 == ctrl
        && (Flags & 16) != 0 == alt
        && ((Flags & 1) != 0 ? Key == vk && (Flags & 4) != 0 == shift : c != 0 && Key == c);

    /// <summary>The first record in a table that accepts this key press, or null.</summary>
    public static Accelerator? Find(IEnumerable<Accelerator> table,
        ushort vk, char c, bool shift, bool ctrl, bool alt)
    {
        // Table order decides ties, so an earlier record shadows later ones with the same key.
        foreach (var x in table)
            if (x.Matches(vk, c, shift, ctrl, alt))
                return x;
        return null;
    }
}
