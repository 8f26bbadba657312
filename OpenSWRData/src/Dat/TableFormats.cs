namespace OpenSWR.Data.Dat;

/// <summary>
/// A universal cross-reference: the SD record family in the high 8 bits, the
/// index within that family's file in the low 24.
/// </summary>
public readonly record struct SdRef(uint Value)
{
    /// <summary>
    /// Family is the top 8 bits and Index the low 24, so 0x0300002A is family 3, index 0x2A.
    /// </summary>
    public uint Family => Value >> 24;
    public uint Index => Value & 0x00FF_FFFF;

    /// <summary>
    /// Index is not masked, so a value over 24 bits spills into the family bits.
    /// </summary>
    public static uint Make(uint family, uint index) => (family << 24) | index;
    public static uint FamilyOf(uint sdRef) => sdRef >> 24;
    public static uint IndexOf(uint sdRef) => sdRef & 0xFF_FFFF;

    public override string ToString() => $"{Family:x2}:{Index:x}";
}

/// <summary>
/// A table entry: Id, an unknown word, and a key/value pair.
/// </summary>
public readonly record struct TableEntry(uint Id, uint Unk04, int Key, int Value);

/// <summary>
/// An InitTableUpdateSWFile record: a parameter and the values assigned to it.
/// </summary>
public sealed record ParamTableEntry(uint Id, uint Unk04, uint ParamId, int[] Values);

/// <summary>
/// A SeedBlocksRaw record: a reference into another SD record family.
/// </summary>
public readonly record struct SeedItem(uint Unk00, uint Unk04, SdRef Ref);
