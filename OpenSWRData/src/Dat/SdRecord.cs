using System.Runtime.CompilerServices;

namespace OpenSWR.Data.Dat;

/// <summary>
/// A fixed-size SD record.
/// </summary>
public sealed record SdRecord(SdCommon Common, uint[] Body)
{
    /// <summary>
    /// Get a uint from the body, from an offset in file units.
    /// </summary>
    public uint U32At(int offset) => Body[(offset - 24) / 4];

    /// <summary>
    /// Splits a fixed-size record file into its header and records whose bodies are read as little
    /// words; record size must be a multiple of 4.
    /// </summary>
    public static (SdHeader Header, List<SdRecord> Records) Read(ReadOnlySpan<byte> file)
    {
        uint recordSize = SdFile.U32(file, 4);
        // A zero word at offset 4 means 24-byte records; otherwise it is a record count, so 16
        // header bytes plus 10 records of 40 gives size 40.
        int size = recordSize == 0 ? 24 : (file.Length - 16) / (int)recordSize;
        if (size % 4 != 0)
            throw new InvalidDataException($"Record size {size} is not a multiple of 4.");
        return SdFile.Read(file, size, (c, r) =>
        {
            var body = new uint[r.Length / 4];
            for (int i = 0; i < body.Length; i++)
                body[i] = SdFile.U32(r, i * 4);
            return new SdRecord(c, body);
        });
    }
}
