using System.Buffers.Binary;
using System.Text;

namespace OpenSWR.Data;

/// STRINGTABLE blocks hold 16 length-prefixed UTF-16 strings each; empty
/// strings are zero-length and skipped.
public static class StringTable
{
    public static List<(int Id, string Text)> Decode(int blockId, ReadOnlySpan<byte> block)
    {
        var result = new List<(int, string)>();
        var at = 0;
        for (var i = 0; i < 16; i++)
        {
            var len = BinaryPrimitives.ReadUInt16LittleEndian(block[at..]) * 2;
            at += 2;
            // Block n holds ids (n-1)*16 to (n-1)*16+15, so block 1 gives 0 to 15.
            if (len > 0) result.Add(((blockId - 1) * 16 + i, Encoding.Unicode.GetString(block.Slice(at, len))));
            // Each length counts UTF-16 units, doubled here to bytes.
            at += len;
        }
        return result;
    }

    /// First definition wins, in the module's resource order.
    public static Dictionary<int, string> All(PeResources module)
    {
        var all = new Dictionary<int, string>();
        foreach (var res in module.OfType(ResId.String))
            foreach (var (id, text) in Decode(res.Name.Id, res.Data.Span))
                all.TryAdd(id, text);
        return all;
    }
}
