using System.Buffers.Binary;

namespace OpenSWR.Data.Dat;

/// <summary>
/// A mutable view of one stock mission-data file (<c>seModelDatas.dat</c>,
/// <c>seSpawnDatas.dat</c>, …). Rows can be added, removed and edited without changing
/// the file type, and a fresh empty record of exactly the right shape is one call away.
/// </summary>
public sealed class SdTable
{
    /// <summary>The file's 16-byte header, preserved verbatim on write.</summary>
    public required SdHeader Header { get; init; }

    /// <summary>Bytes per record in this file. Fixed once read.</summary>
    public required int Size { get; init; }

    /// <summary>Decoded records, in file order.</summary>
    public required List<SdEditRecord> Records { get; init; }

    /// <summary>
    /// Highest index read from this file, unless set otherwise.
    /// </summary>
    public uint Peak { get; set; }

    public static SdTable Read(ReadOnlySpan<byte> file)
    {
        var (header, typed) = SdRecord.Read(file);
        // With no records there is nothing to divide by, so the size falls back to 24, the prefix
        // alone; otherwise 16 + 3 × 112 bytes gives (352 − 16) / 3 = 112.
        int size = header.Count == 0 ? 24 : (file.Length - 16) / header.Count;
        return new SdTable
        {
            Header = header,
            Size = size,
            Peak = typed.Count == 0 ? 0 : typed.Max(r => r.Common.Index),
            Records = typed.Select(r =>
            {
                // Reassemble the full record: the prefix SdCommon stripped, then the body.
                var words = new List<uint> { r.Common.Index, r.Common.Unk04,
                    r.Common.ProducerFamilyMin, r.Common.ProducerFamilyMax,
                    r.Common.Family, r.Common.StringId | (uint)r.Common.StringModule << 16 };
                // The six prefix words come first so that word index times four matches the byte
                // offset used by SdField keys.
                words.AddRange(r.Body);
                return new SdEditRecord(words.ToArray());
            }).ToList(),
        };
    }
    /// <summary>
    /// A fresh, zeroed record of exactly the right shape for this file.
    /// </summary>
    public SdEditRecord NewRecord() => new(new uint[Size / 4]);

    /// <summary>
    /// Returns the first match, so a duplicate index hides later rows; null when none match.
    /// </summary>
    public SdEditRecord? Find(uint index) => Records.FirstOrDefault(r => r.Index == index);

    /// <summary>The file as bytes: header, then records, in order. Lossless round trip.</summary>
    public byte[] ToBytes()
    {
        // Every record is written at Size bytes, so each Words array needs at least Size / 4
        // entries or the inner loop throws.
        var outBytes = new byte[16 + (Records.Count * Size)];
        var dest = outBytes.AsSpan();
        // The count is taken from Records, not from the stored header, so adding or removing rows
        // keeps the header consistent.
        uint[] h = [Header.Unk00, (uint)Records.Count, Header.FamilyMin, Header.FamilyMax];
        for (int i = 0; i < 4; i++) BinaryPrimitives.WriteUInt32LittleEndian(dest[(i * 4)..], h[i]);
        for (int r = 0; r < Records.Count; r++)
            for (int i = 0; i < Size / 4; i++)
                BinaryPrimitives.WriteUInt32LittleEndian(dest[(16 + (r * Size) + (i * 4))..], Records[r].Words[i]);
        return outBytes;
    }
}
