// Stand-in for the game folder: writes the PE modules (DLL/EXE) of an invented game folder,
// holding only a resource section, as OpenSWR.Data.PeResources reads it. No data of the original game.
using System.Buffers.Binary;
using System.Text;
using OpenSWR.Data;

namespace OpenSWR.Stubs.GameFolder;

/// <summary>A PE32 file with one .rsrc section: a type / name / language resource tree.</summary>
internal sealed class PeWriter
{
    private readonly List<(ResId Type, ResId Name, byte[] Data)> _resources = [];

    public PeWriter Add(ResId type, ResId name, byte[] data)
    {
        _resources.Add((type, name, data));
        return this;
    }

    /// <summary>RT_STRING blocks of 16 length-prefixed UTF-16 strings; block n holds ids (n-1)*16 to (n-1)*16+15.</summary>
    public PeWriter Strings(IReadOnlyDictionary<int, string> strings)
    {
        foreach (var block in strings.GroupBy(s => s.Key / 16).OrderBy(g => g.Key))
        {
            var b = new List<byte>();
            for (int i = 0; i < 16; i++)
            {
                var text = block.FirstOrDefault(s => s.Key % 16 == i).Value ?? "";
                b.AddRange(BitConverter.GetBytes((ushort)text.Length));
                b.AddRange(Encoding.Unicode.GetBytes(text));
            }
            Add(ResId.String, (ushort)(block.Key + 1), [.. b]);
        }
        return this;
    }

    private const int FileAlign = 0x200, SectionRva = 0x1000;

    public void Save(string path) => File.WriteAllBytes(path, ToBytes(path.EndsWith(".EXE", StringComparison.OrdinalIgnoreCase)));

    private byte[] ToBytes(bool exe)
    {
        var rsrc = Tree();
        int raw = (rsrc.Length + FileAlign - 1) / FileAlign * FileAlign;
        var f = new byte[FileAlign + raw];
        void U16(int at, int v) => BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(at), (ushort)v);
        void U32(int at, int v) => BinaryPrimitives.WriteInt32LittleEndian(f.AsSpan(at), v);
        U16(0, 0x5A4D);
        U32(0x3C, 0x40);
        U32(0x40, 0x4550);
        // COFF header: i386, one section, a 224-byte optional header; an executable image, a DLL unless exe.
        U16(0x44, 0x14C); U16(0x46, 1); U16(0x54, 224); U16(0x56, exe ? 0x0102 : 0x2102);
        int opt = 0x58;
        U16(opt, 0x10B);
        U32(opt + 28, 0x400000); U32(opt + 32, SectionRva); U32(opt + 36, FileAlign);
        U16(opt + 40, 4); U16(opt + 48, 4);
        U32(opt + 56, SectionRva + (rsrc.Length + SectionRva - 1) / SectionRva * SectionRva);
        U32(opt + 60, FileAlign); U16(opt + 68, 2); U32(opt + 92, 16);
        // Data directory 2: the resource table.
        U32(opt + 96 + 16, SectionRva); U32(opt + 96 + 20, rsrc.Length);
        int sh = opt + 224;
        Encoding.ASCII.GetBytes(".rsrc").CopyTo(f.AsSpan(sh));
        U32(sh + 8, rsrc.Length); U32(sh + 12, SectionRva); U32(sh + 16, raw); U32(sh + 20, FileAlign);
        U32(sh + 36, 0x40000040);
        rsrc.CopyTo(f.AsSpan(FileAlign));
        return f;
    }

    /// <summary>The resource section: every directory (breadth first, so a child always lies after its
    /// parent), then the data entries, the names and the data. Named entries come before numbered ones.</summary>
    private byte[] Tree()
    {
        static IEnumerable<IGrouping<ResId, T>> Sorted<T>(IEnumerable<T> items, Func<T, ResId> key)
            => items.GroupBy(key).OrderBy(g => g.Key.Name is null).ThenBy(g => g.Key.Name, StringComparer.Ordinal).ThenBy(g => g.Key.Id);
        var types = Sorted(_resources, r => r.Type).Select(t => (t.Key, Names: Sorted(t, r => r.Name).ToList())).ToList();
        int Dir(int n) => 16 + n * 8;
        int nameDirs = Dir(types.Count), langDirs = nameDirs + types.Sum(t => Dir(t.Names.Count));
        int leaves = langDirs + types.Sum(t => t.Names.Count) * Dir(1);
        int strings = leaves + types.Sum(t => t.Names.Count) * 16;
        var labels = types.Select(t => t.Key).Concat(types.SelectMany(t => t.Names.Select(n => n.Key)))
            .Where(k => k.Name is not null).Select(k => k.Name!).Distinct().ToList();
        var labelAt = new Dictionary<string, int>();
        int data = strings;
        foreach (var l in labels) { labelAt[l] = data; data += 2 + l.Length * 2; }
        data = (data + 7) & ~7;
        int size = data + types.Sum(t => t.Names.Sum(n => (n.First().Data.Length + 7) & ~7));

        var b = new byte[size];
        void U16(int at, int v) => BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(at), (ushort)v);
        void U32(int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(at), v);
        void Header(int at, IEnumerable<ResId> keys)
        {
            U16(at + 12, keys.Count(k => k.Name is not null));
            U16(at + 14, keys.Count(k => k.Name is null));
        }
        void Entry(int at, ResId key, uint child)
        {
            U32(at, key.Name is null ? key.Id : 0x8000_0000u | (uint)labelAt[key.Name]);
            U32(at + 4, child);
        }
        foreach (var l in labels) { U16(labelAt[l], l.Length); Encoding.Unicode.GetBytes(l).CopyTo(b.AsSpan(labelAt[l] + 2)); }

        Header(0, types.Select(t => t.Key));
        int nameAt = nameDirs, langAt = langDirs, leafAt = leaves;
        for (int ti = 0; ti < types.Count; ti++)
        {
            Entry(Dir(ti), types[ti].Key, 0x8000_0000u | (uint)nameAt);
            Header(nameAt, types[ti].Names.Select(n => n.Key));
            for (int ni = 0; ni < types[ti].Names.Count; ni++)
            {
                var res = types[ti].Names[ni].First();
                Entry(nameAt + Dir(ni), res.Name, 0x8000_0000u | (uint)langAt);
                // One language per name: 0x409.
                Header(langAt, [(ushort)0x409]);
                Entry(langAt + 16, (ushort)0x409, (uint)leafAt);
                U32(leafAt, (uint)(SectionRva + data));
                U32(leafAt + 4, (uint)res.Data.Length);
                res.Data.CopyTo(b.AsSpan(data));
                data += (res.Data.Length + 7) & ~7;
                langAt += Dir(1);
                leafAt += 16;
            }
            nameAt += Dir(types[ti].Names.Count);
        }
        return b;
    }
}
