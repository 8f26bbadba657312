using OpenSWR.Data;

namespace OpenSWR.Data.Dat;

/// <summary>
/// db_DefFac.dat – Defense/utility facilityrow (fallback 60 B).
/// Håller m_RefGoodCost, m_Maintenance, m_ResearchOrder, m_ResearchDiff,
/// sedan BombardmentDefense och sekundärt (AttackStrength, ShieldStrength).
/// </summary>
public sealed record DefenseFacilityRecord(
    SdCommon Common,
    uint Alliance,
    uint Empire,
    uint RefinedMaterialCost,
    uint MaintenanceCost,
    uint ResearchOrder,
    uint ResearchDifficulty,
    uint BombardmentDefense,
    uint AttackStrength,
    uint ShieldStrength)
{
    /// <summary>
    /// Nine u32 fields sit every 4 bytes from 0x18 to 0x38. The last one ends at 0x3C, which is 60
    /// and matches the row size passed in. Keep the argument order equal to the constructor
    /// parameter order.
    /// </summary>
    public static List<DefenseFacilityRecord> Read(ReadOnlySpan<byte> file)
        => SdFile.Read(file, 60, (c, r) => new DefenseFacilityRecord(c,
            SdFile.At(r, 0x18), SdFile.At(r, 0x1C), SdFile.At(r, 0x20), SdFile.At(r, 0x24),
            SdFile.At(r, 0x28), SdFile.At(r, 0x2C), SdFile.At(r, 0x30), SdFile.At(r, 0x34),
            SdFile.At(r, 0x38))).Records;
}
