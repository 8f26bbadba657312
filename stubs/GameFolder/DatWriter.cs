// Stand-in for the game folder: writes the GData formats (.DAT SD records and TB tables, .SPT scripts) of an
// invented game folder for tests and local runs. It holds no data of the original game.
using System.Buffers.Binary;
using System.Text;

namespace OpenSWR.Stubs.GameFolder;

/// <summary>Writes SD record files, TB tables and SPT scripts in the layouts OpenSWR.Data reads.</summary>
internal static class DatWriter
{
    /// <summary>An SD file: the 16-byte header, then every record (whole records, all one size).</summary>
    public static byte[] Sd(uint familyMin, uint familyMax, IReadOnlyList<uint[]> records)
    {
        var words = new List<uint> { 0, (uint)records.Count, familyMin, familyMax };
        foreach (var r in records) words.AddRange(r);
        return Bytes(words);
    }

    /// <summary>A TB file: 1, the entry count, the entry type name's length and the name, then the entries.</summary>
    private static byte[] Tb(string type, int count, IEnumerable<uint> entries)
    {
        var head = Bytes([1, (uint)count, (uint)type.Length]);
        return [.. head, .. Encoding.ASCII.GetBytes(type), .. Bytes(entries)];
    }

    /// <summary>An IntTableEntry table of (key, value) pairs.</summary>
    public static byte[] Table((int Key, int Value)[] rows)
        => Tb("IntTableEntry", rows.Length, rows.SelectMany((r, i) => new[] { (uint)i + 1, 0u, (uint)r.Key, (uint)r.Value }));

    /// <summary>A seed family table: per entry its key, copies and item references.</summary>
    public static byte[] SeedFamilies((int Key, uint Copies, uint[] Refs)[] rows)
        => Tb("SeedFamilyTableEntry", rows.Length, rows.SelectMany((r, i) =>
            new[] { (uint)i + 1, 0u, (uint)r.Key, r.Copies, 0u, (uint)r.Refs.Length }
                .Concat(r.Refs.SelectMany(x => new[] { 0u, 0u, x }))));

    /// <summary>A general (8 values) or side (16 values) parameter file, each value the same in every column.</summary>
    public static byte[] Params(bool side, IReadOnlyList<(uint Id, int Value)> rows)
        => Tb(side ? "SideParamTableEntry" : "GeneralParamTableEntry", rows.Count, rows.SelectMany((r, i) =>
            new[] { (uint)i + 1, 0u, r.Id }.Concat(Enumerable.Repeat((uint)r.Value, side ? 16 : 8))));

    /// <summary>An SPT action script: the action count, then per action its id, enabled flag, step count and
    /// cursor, and its 14-byte steps (u16 RcId, u32 Flags, Param1, Param2).</summary>
    public static byte[] Spt(IReadOnlyList<(uint Id, (ushort RcId, uint Flags)[] Steps)> actions)
    {
        var b = new List<byte>(BitConverter.GetBytes(actions.Count));
        foreach (var (id, steps) in actions)
        {
            b.AddRange(Bytes([id, 1, (uint)steps.Length, 0]));
            foreach (var (rc, flags) in steps) b.AddRange([.. BitConverter.GetBytes(rc), .. BitConverter.GetBytes(flags), .. new byte[8]]);
        }
        return [.. b];
    }

    private static byte[] Bytes(IEnumerable<uint> words)
    {
        var list = words.ToList();
        var b = new byte[list.Count * 4];
        for (int i = 0; i < list.Count; i++) BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(i * 4), list[i]);
        return b;
    }
}
