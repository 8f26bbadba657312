/*
 * Parses a PE image held in memory and collects every resource it contains. The constructor checks
 * the MZ and PE signatures, reads the section table and the resource data-directory entry, then
 * walks the type, name and language directory levels. Each leaf becomes a PeResource whose data is
 * a slice of the file buffer. RVAs become file offsets through the section table, and lookups scan
 * the entries gathered at construction.
 */
using System.Buffers.Binary;

namespace OpenSWR.Data;

/// PE resource directory: type, name and language levels down to the leaves.
///
/// Identifiers are either a 16-bit value or a NAME; named entries are read
/// as well so that they are not silently skipped.
public readonly record struct ResId(ushort Id, string? Name = null)
{
    public override string ToString() => Name ?? Id.ToString();

    public static implicit operator ResId(ushort id) => new(id);
    public static implicit operator ResId(string name) => new(0, name);

    public static readonly ResId Bitmap   = new(2);
    public static readonly ResId String   = new(6);
    public static readonly ResId RcData   = new(10);
    public static readonly ResId Wave     = new(0, "WAVE");
}

public sealed record PeResource(ResId Type, ResId Name, ushort Language, ReadOnlyMemory<byte> Data);

public sealed class PeResources
{
    private readonly byte[] _file;
    private readonly (uint va, uint size, uint rawPtr)[] _sections;
    private readonly List<PeResource> _entries = [];
    public IReadOnlyList<PeResource> Entries => _entries;

    public static PeResources Load(string path) => new(File.ReadAllBytes(path));

    public PeResources(byte[] file)
    {
        _file = file;
        if (U16(0) != 0x5A4D) throw new InvalidDataException("No MZ header.");

        var pe = (int)U32(0x3C);
        if (U32(pe) != 0x4550) throw new InvalidDataException("No PE header.");

        var sectionCount = U16(pe + 6);
        var opt = pe + 24;
        var magic = U16(opt);
        // The data directory starts 112 bytes into a PE32+ optional header (magic 0x20B) and 96
        // bytes into others; at 8 bytes per entry, +16 selects the third entry, the resource
        // table.
        var dirTable = opt + (magic == 0x20B ? 112 : 96);

        var rsrcRva = U32(dirTable + 16);
        // Section headers follow the optional header, whose size is at pe+20. The larger of
        // virtual size and raw size is kept, so an RVA in either range resolves.
        var sectionHeaders = opt + U16(pe + 20);

        _sections = new (uint, uint, uint)[sectionCount];
        for (var i = 0; i < sectionCount; i++, sectionHeaders += 40)
            _sections[i] = (U32(sectionHeaders + 12), Math.Max(U32(sectionHeaders + 8), U32(sectionHeaders + 16)), U32(sectionHeaders + 20));

        if (rsrcRva == 0) return;   // no resources; not an error
        var root = Offset(rsrcRva);

        foreach (var (type, typeDir) in Directory(root, root))
        foreach (var (name, nameDir) in Directory(root, typeDir))
        foreach (var (lang, leaf) in Directory(root, nameDir))
        {
            var rva = U32(leaf);
            var size = (int)U32(leaf + 4);

            // Slice over the whole file; the caller copies if they need to.
            var data = new ReadOnlyMemory<byte>(_file, Offset(rva), size);
            // Only the language's numeric id is kept; a named language entry records 0.
            _entries.Add(new(type, name, lang.Id, data));
        }
    }

    public IEnumerable<PeResource> OfType(ResId type) => _entries.Where(e => e.Type == type);
    /// <summary>
    /// Returns the first match in directory order, whatever its language.
    /// </summary>
    public PeResource? Find(ResId type, ResId name) => _entries.FirstOrDefault(e => e.Type == type && e.Name == name);

    private IEnumerable<(ResId Key, int Child)> Directory(int root, int dir)
    {
        // Named entries and id entries are counted together, and the 8-byte entries follow the
        // 16-byte directory header.
        var total = U16(dir + 12) + U16(dir + 14);
        for (var i = 0; i < total; i++)
        {
            var e = dir + 16 + i * 8;
            var name = U32(e);
            var key = (name & 0x8000_0000) == 0
                ? new ResId((ushort)name)
                : new ResId(0, ReadName(root + (int)(name & 0x7FFF_FFFF)));
            var child = root + (int)(U32(e + 4) & 0x7FFF_FFFF);
            // Each child must lie past its parent, so a self-referencing or looping directory
            // stops the walk instead of recursing forever.
            if (child <= dir) throw new InvalidDataException($"Resource directory at {dir} points back to {child}.");
            yield return (key, child);
        }
    }

    /// <summary>
    /// A name is a 16-bit character count followed by that many UTF-16 characters, with no
    /// terminator.
    /// </summary>
    private string ReadName(int at) => System.Text.Encoding.Unicode.GetString(_file, at + 2, U16(at) * 2);

    private int Offset(uint rva)
    {
        foreach (var (va, size, rawPtr) in _sections)
            if (rva >= va && rva < va + size) return (int)(rva - va + rawPtr);
        throw new InvalidDataException($"RVA 0x{rva:X} outside all sections.");
    }

    private ushort U16(int at) => BinaryPrimitives.ReadUInt16LittleEndian(_file.AsSpan(at));
    private uint U32(int at) => BinaryPrimitives.ReadUInt32LittleEndian(_file.AsSpan(at));
}
