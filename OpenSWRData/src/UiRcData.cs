/*
 * Converts RCDATA UI tables to and from little-endian 16-bit words, decodes menu items, and builds
 * menu rows into a two-level tree. Decode picks a table decoder from the resource id. BuildMenu
 * resolves each id through the caller's lookup and files items with a nonzero Parent under a root
 * row for that parent. GetOrInsert keeps each row list sorted by Key, with at most one row per
 * Key.
 */
using System.Buffers.Binary;

namespace OpenSWR.Data;

/// <summary>
/// Menu item RCDATA: 13 words followed by optional extra words.
/// </summary>
public sealed record MenuItem(ushort Id, ushort Parent, ushort Key, ushort Alternate,
    ushort Group, ushort Label, ushort Unk0C, ushort Image, ushort HotImage,
    ushort DisabledImage, ushort CheckImage, ushort TextModule, ushort ImageModule,
    ushort[] Extra)
{
    public static MenuItem Decode(ReadOnlySpan<byte> data)
    {
        ushort[] w = UiRcData.Words(data);
        if (w.Length < 13) throw new InvalidDataException("Menu item needs 13 words.");
        // Words past the thirteenth become Extra, so a 30-byte table gives 15 words and two
        // extras, and exactly 13 words give an empty array.
        return new MenuItem(w[0], w[1], w[2], w[3], w[4], w[5], w[6], w[7], w[8],
            w[9], w[10], w[11], w[12], w[13..]);
    }

    /// <summary>
    /// Writes the words back in Decode order, so decoding the result gives equal fields.
    /// </summary>
    public byte[] ToBytes() => UiRcData.Bytes([Id, Parent, Key, Alternate, Group, Label,
        Unk0C, Image, HotImage, DisabledImage, CheckImage, TextModule, ImageModule, .. Extra]);
}

public abstract record LegendItem(ushort Type, ushort X, ushort Y)
{
    public abstract LegendItem CloneItem();
}

public sealed record LegendImage(ushort Type, ushort X, ushort Y, ushort Bitmap)
    : LegendItem(Type, X, Y)
{
    public override LegendImage CloneItem() => this with { };
}

public static class UiRcData
{
    /// <summary>
    /// Ids outside every listed range or value throw rather than returning raw bytes.
    /// </summary>
    public static object Decode(int id, ReadOnlySpan<byte> data) => id switch
    {
        >= 32 and <= 41 or >= 256 and <= 624 => MenuItem.Decode(data),
        >= 10183 and <= 10201 or >= 11600 and <= 11607 => LegendPanel.Decode(data),
        10650 or 10652 or 10653 or 10699 or 10700 or 10748 => ScrollSkin.Decode(data),
        _ => throw new InvalidDataException($"RCDATA {id} is not a known UI table.")
    };

    public static ushort[] Words(ReadOnlySpan<byte> data)
    {
        if (data.Length % 2 != 0) throw new InvalidDataException("UI table length must be even.");
        ushort[] w = new ushort[data.Length / 2];
        for (int i = 0; i < w.Length; i++)
            w[i] = BinaryPrimitives.ReadUInt16LittleEndian(data[(i * 2)..]);
        return w;
    }

    /// <summary>
    /// Build a two-level menu tree from a flat list of item ids.
    /// Rows are sorted by Key.
    /// </summary>
    public static List<MenuRow> BuildMenu(IEnumerable<(int Id, bool Enabled, bool Check)> ids,
        Func<int, MenuItem?> entry)
    {
        var roots = new List<MenuRow>();
        foreach ((int id, bool enabled, bool check) in ids)
        {
            var item = entry(id);
            if (item is null) continue;
            var target = roots;
            if (item.Parent != 0)
            {
                var parent = entry(item.Parent);
                if (parent is null) continue;
                // The parent always goes into the root list with Enabled true and Checked false,
                // whatever its own Parent is. If the parent's own id comes later in the list,
                // GetOrInsert returns this row and that id's flags are dropped.
                var prow = GetOrInsert(roots, parent, true, false);
                if (prow is null) continue;
                target = prow.Children;
            }
            GetOrInsert(target, item, enabled, check);
        }
        return roots;
    }

    internal static byte[] Bytes(IEnumerable<ushort> words)
    {
        var w = words.ToList();
        var b = new byte[w.Count * 2];
        for (int i = 0; i < w.Count; i++)
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(i * 2), w[i]);
        return b;
    }

    internal static MenuRow? GetOrInsert(List<MenuRow> list, MenuItem item,
        bool enabled, bool check)
    {
        var existing = list.Find(r => r.Item.Key == item.Key);
        // A different item whose Key is already taken yields null, and the caller skips it.
        if (existing is not null) return existing.Item.Id == item.Id ? existing : null;
        var row = new MenuRow(item, enabled, check, new List<MenuRow>());
        int at = list.FindIndex(r => r.Item.Key > item.Key);
        // Inserting before the first larger Key keeps the list in ascending order, and -1 means
        // append.
        list.Insert(at < 0 ? list.Count : at, row);
        return row;
    }
}

public sealed record MenuRow(MenuItem Item, bool Enabled, bool Checked, List<MenuRow> Children);
