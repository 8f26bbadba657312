/*
 * Parses a flat buffer of actions laid out back to back after a leading action count. Each action
 * is a 16-byte header (id, enabled, step count at offset 8, cursor) followed by 14-byte steps (a
 * 16-bit id, then three 32-bit words). Counts are checked against the bytes left, and the last
 * action must end exactly at the buffer's end.
 */
using System.IO.Compression;

namespace OpenSWR.Data.Dat;

/// <summary>
/// One step within an SpT action.
/// </summary>
public readonly record struct SptStep(ushort RcId, uint Flags, uint Param1,
    uint Param2)
{
    /// <summary>
    /// Bits 0 and 1 of Flags are tested independently, so one step can be both.
    /// </summary>
    public bool Commentary => (Flags & 1) != 0;
    public bool Briefing => (Flags & 2) != 0;
}

/// <summary>
/// An action from SpT: an identified sequence of steps.
/// </summary>
public sealed record SptAction(uint Id, uint Enabled, uint Cursor, SptStep[] Steps);

public static class SptFile
{
    /// <summary>
    /// Read a list of SpT actions from an uncompressed buffer.
    /// </summary>
    public static List<SptAction> Read(ReadOnlySpan<byte> file)
    {
        int count = (int)SdFile.U32(file, 0);
        int pos = 4;
        // A count above 2^31 turns negative in the int cast, and checking against the length also
        // bounds the list capacity below.
        if (count < 0 || count > file.Length)
            throw new InvalidDataException($"{count} actions cannot fit in {file.Length} bytes.");
        var result = new List<SptAction>(count);
        for (int i = 0; i < count; i++)
        {
            uint stepCount = SdFile.U32(file, pos + 8);
            // This caps steps to what fits after the header; at pos 0 in a 100-byte buffer, (100 -
            // 16) / 14 allows 6.
            if (stepCount > (file.Length - pos - 16) / 14)
                throw new InvalidDataException($"Action at {pos} claims {stepCount} steps.");
            var steps = new SptStep[(int)stepCount];
            for (int s = 0; s < steps.Length; s++)
            {
                int o = pos + 16 + s * 14;
                steps[s] = new SptStep(SdFile.U16(file, o), SdFile.U32(file, o + 2),
                    SdFile.U32(file, o + 6), SdFile.U32(file, o + 10));
            }
            result.Add(new SptAction(
                SdFile.U32(file, pos), SdFile.U32(file, pos + 4),
                SdFile.U32(file, pos + 12), steps));
            // An action with 2 steps advances pos by 16 + 28 = 44 bytes.
            pos += 16 + steps.Length * 14;
        }
        // Leftover bytes after the last action are rejected rather than ignored.
        if (pos != file.Length)
            throw new InvalidDataException(
                $"{count} actions end at {pos}, file is {file.Length} bytes.");
        return result;
    }

}
