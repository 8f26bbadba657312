using System.Buffers.Binary;
using System.IO;

namespace OpenSWR.Data.Dat;

/// <summary>Binary reading for the *.sd galaxy tables (currently SECTOR.SD + SYSTEM.SD).</summary>
public static class SdFile
{
    public const int HeaderSize = 16;
    public const int CommonSize = 24;

    /// <summary>Reads the 16-byte header, then <c>Count</c> fixed-size records, calling
    /// <paramref name="parse"/> with each common prefix and the rest of the record.</summary>
    public static (SdHeader Header, List<T> Records) Read<T>(ReadOnlySpan<byte> file, int recordSize,
        SdRecordParser<T> parse)
    {
        var header = new SdHeader(U32(file, 0), (int)U32(file, 4), U32(file, 8), U32(file, 12));
        // The long multiply keeps a huge Count from overflowing before the compare, and a negative
        // Count is rejected because the uint was cast to int. Trailing or missing bytes also
        // throw, so a truncated table is never half-read.
        if (header.Count < 0 || file.Length != HeaderSize + (long)header.Count * recordSize)
            throw new InvalidDataException(
                $"Expected {header.Count} records of {recordSize} bytes, file is {file.Length} bytes.");

        // A zero Count yields an empty list for a 16-byte file.
        var records = new List<T>(header.Count);
        for (var i = 0; i < header.Count; i++)
        {
            // Record i begins right after the 16-byte header; with 36-byte records, record 2
            // starts at 16 + 2*36 = 88. The size check above keeps every slice in range, and the
            // multiply stays in int for any file a span can hold.
            var rec = file.Slice(HeaderSize + i * recordSize, recordSize);
            // Offset 16 is the fifth common word, written with HeaderSize; it sits at 16 and is
            // not tied to the file header.
            var common = new SdCommon(U32(rec, 0), U32(rec, 4), U32(rec, 8), U32(rec, 12),
                U32(rec, HeaderSize), U16(rec, 20), U16(rec, 22));
            // The parser sees only bytes from offset 24 on, so its offsets are 24 lower than
            // record offsets.
            records.Add(parse(common, rec.Slice(CommonSize)));
        }
        return (header, records);
    }

    internal static uint U32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b[at..]);
    internal static ushort U16(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b[at..]);
    /// <summary>Absolute-offset read for a record's <c>rest</c> slice (record offsets in the formats are absolute).</summary>
    internal static uint At(ReadOnlySpan<byte> rest, int recordOffset) => U32(rest, recordOffset - CommonSize);
}

/// <summary>One SECTOR.SD record (36 bytes).</summary>
public sealed record SectorRecord(SdCommon Common, uint Group, uint GalaxySize, ushort X, ushort Y)
{
    public static List<SectorRecord> Read(ReadOnlySpan<byte> file) =>
        SdFile.Read(file, 36, (c, r) => new SectorRecord(c,
            SdFile.U32(r, 0), SdFile.U32(r, 4), SdFile.U16(r, 8), SdFile.U16(r, 10))).Item2;
}

/// <summary>One SYSTEM.SD record (44 bytes). +0x1C is the system picture.</summary>
public sealed record SystemRecord(SdCommon Common, uint SectorIndex, uint Picture, uint Unk20,
    ushort X, ushort Y, uint Unk28)
{
    public static List<SystemRecord> Read(ReadOnlySpan<byte> file) =>
        SdFile.Read(file, 44, (c, r) => new SystemRecord(c,
            SdFile.U32(r, 0), SdFile.U32(r, 4), SdFile.U32(r, 8),
            SdFile.U16(r, 12), SdFile.U16(r, 14), SdFile.U32(r, 16))).Item2;
}

/// <summary>Base weapon batteries (three consecutive words at a record offset): turbolaser / ion cannon /
/// laser cannon.</summary>
public readonly record struct Weapons(uint Turbolaser, uint IonCannon, uint LaserCannon)
{
    internal static Weapons At(ReadOnlySpan<byte> rest, int recordOffset) =>
        new(SdFile.At(rest, recordOffset), SdFile.At(rest, recordOffset + 4), SdFile.At(rest, recordOffset + 8));
}
