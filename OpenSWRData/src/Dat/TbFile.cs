using System.Buffers.Binary;
using System.Text;

namespace OpenSWR.Data.Dat;

/// <summary>One row of a seed family table.</summary>
public sealed record SeedFamilyTableEntry(
    uint Id,
    uint Unk04,
    int Key,
    uint Copies,
    uint Unk10,
    SeedItem[] Items);

/// <summary>
/// Reader for the variable length .TB tables that sit next to the .DAT.
/// </summary>
/// <remarks>
/// Header is <c>1</c>, the entry count and the length of the entry type name,
/// then the name itself; then <c>count</c> back to back entries. The name sits
/// at offset 12, not 8: offset 8 holds its length.
/// </remarks>
public static class TbFile
{
    /// <summary>The entry type name, e.g. <c>GeneralParamTableEntry</c>.</summary>
    public static string EntryType(ReadOnlySpan<byte> file) =>
        file.Length >= 12 && SdFile.U32(file, 8) <= file.Length - 12
            ? Encoding.ASCII.GetString(file.Slice(12, (int)SdFile.U32(file, 8)))
            : throw new InvalidDataException("TB header or entry type name cut short.");

    /// <summary>
    /// Each entry is four little-endian words, so every entry takes exactly 16 bytes.
    /// </summary>
    public static List<TableEntry> ReadTable(ReadOnlySpan<byte> file) =>
        Read<TableEntry>(file, ["IntTableEntry", "SeedTableEntry"], static (b, at, list) =>
        {
            list.Add(new TableEntry(
                SdFile.U32(b, at), SdFile.U32(b, at + 4),
                (int)SdFile.U32(b, at + 8), (int)SdFile.U32(b, at + 12)));
            return 16;
        });

    public static List<ParamTableEntry> ReadParams(ReadOnlySpan<byte> file)
    {
        // Side tables carry 16 values per entry and general tables 8; the count is fixed per file
        // from the type name, not stored per entry.
        int count = EntryType(file) == "SideParamTableEntry" ? 16 : 8;

        return Read<ParamTableEntry>(file, ["GeneralParamTableEntry", "SideParamTableEntry"],
                    (b, at, list) =>
        {
            var values = new int[count];
            for (int i = 0; i < count; i++)
                values[i] = (int)SdFile.U32(b, at + 12 + i * 4);
            list.Add(new ParamTableEntry(
                SdFile.U32(b, at), SdFile.U32(b, at + 4), SdFile.U32(b, at + 8), values));
            // Entry size is the three header words plus the values, so 44 bytes for a general
            // entry and 76 for a side entry.
            return 12 + count * 4;
        });
    }

    public static List<SeedFamilyTableEntry> ReadSeedFamilies(ReadOnlySpan<byte> file) =>
        Read<SeedFamilyTableEntry>(file, ["SeedFamilyTableEntry"], static (b, at, list) =>
        {
            uint count = SdFile.U32(b, at + 20);
            // Rejects an item count larger than the bytes left after the 24 byte entry header
            // could hold at 12 bytes each, before allocating the array.
            if (count > (b.Length - at - 24) / 12)
                throw new InvalidDataException($"Seed entry at {at} claims {count} items.");

            var items = new SeedItem[(int)count];
            for (int i = 0; i < items.Length; i++)
            {
                int p = at + 24 + i * 12;
                items[i] = new SeedItem(
                    SdFile.U32(b, p), SdFile.U32(b, p + 4), new SdRef(SdFile.U32(b, p + 8)));
            }
            list.Add(new SeedFamilyTableEntry(
                SdFile.U32(b, at), SdFile.U32(b, at + 4), (int)SdFile.U32(b, at + 8),
                SdFile.U32(b, at + 12), SdFile.U32(b, at + 16), items));

            // Returns the bytes consumed so the shared reader can advance to the next entry.
            return 24 + items.Length * 12;
        });

    /// <summary>
    /// A parser appends one entry and returns how many bytes it read from the given offset.
    /// </summary>
    private delegate int EntryParser<T>(ReadOnlySpan<byte> file, int at, List<T> into);

    private static List<T> Read<T>(ReadOnlySpan<byte> file, string[] types, EntryParser<T> parse)
    {
        if (SdFile.U32(file, 0) != 1)
            throw new InvalidDataException("TB header must start with 1.");
        string type = EntryType(file);
        if (Array.IndexOf(types, type) < 0)
            throw new InvalidDataException(
                $"Entry type {type}, expected {string.Join(" or ", types)}.");

        int count = (int)SdFile.U32(file, 4);
        // Entries start right after the name, whose length was stored at offset 8; the name
        // carries no padding or terminator.
        int at = 12 + type.Length;
        // Every entry takes at least one byte, so a count above the file length cannot be valid;
        // this also keeps the list capacity bounded.
        if (count < 0 || count > file.Length)
            throw new InvalidDataException($"{count} entries cannot fit in {file.Length} bytes.");

        var entries = new List<T>(count);
        // A table cut short or a count too high makes an entry read past the file's end.
        try { for (int i = 0; i < count; i++) at += parse(file, at, entries); }
        catch (ArgumentOutOfRangeException) { throw new InvalidDataException($"{count} entries run past the end of {file.Length} bytes."); }
        // Requiring the last entry to end exactly at the file end catches a wrong count or a
        // parser reading the wrong entry size.
        if (at != file.Length)
            throw new InvalidDataException($"{count} entries end at {at}, file is {file.Length} bytes.");
        return entries;
    }
}
