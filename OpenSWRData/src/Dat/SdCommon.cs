namespace OpenSWR.Data.Dat;

/// <summary>
/// An .SD file's header.
/// </summary>
public readonly record struct SdHeader(uint Unk00, int Count, uint FamilyMin, uint FamilyMax);

/// <summary>
/// The fields common to the start of each .SD record.
/// </summary>
public readonly record struct SdCommon(
    uint Index,
    uint Unk04,
    uint ProducerFamilyMin,
    uint ProducerFamilyMax,
    uint Family,
    ushort StringId,
    ushort StringModule)
{
    /// <summary>
    /// What other records reference this record by.
    /// </summary>
    public uint Ref => SdRef.Make(Family, Index);

    /// <summary>
    /// The low 12 bits of <see cref="StringId"/>.
    /// </summary>
    public int StringNumber => StringId & 0xFFF;
}
