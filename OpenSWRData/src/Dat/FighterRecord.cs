/*
 * Parses a byte span into a list of fighter records, each a fixed 168-byte entry. The shared
 * SdFile reader walks the entries and supplies a common header object plus each entry's bytes to a
 * parser delegate, which lays the fighter fields out by fixed offsets.
 */
namespace OpenSWR.Data.Dat;

/// <summary>
/// Fighter units.
/// </summary>
public sealed record FighterRecord(
    SdCommon Common,
    uint Alliance,
    uint Empire,
    uint RefinedMaterialCost,
    uint MaintenanceCost,
    uint ResearchOrder,
    uint ResearchDifficulty,
    uint Unk30,
    uint Detection,
    uint ShieldStrength,
    uint Speed,
    uint Maneuverability,
    uint Hyperdrive,
    uint HyperdriveIfDamaged,
    Weapons Fore,
    Weapons Aft,
    Weapons Port,
    Weapons Starboard,
    Weapons Range,
    Weapons AttackStrength,
    uint TotalAttackStrength,
    uint Torpedoes,
    uint TorpedoRange,
    uint SquadronSize,
    uint Bombardment)
{
    /// <summary>
    /// Read the fighters data from a file.
    /// </summary>
    public static List<FighterRecord> Read(ReadOnlySpan<byte> file)
    {
        // Fields are read in declaration order, starting at offset 24. Plain values step by 4
        // bytes and each Weapons value by 12: for example, Fore is at 76, so Aft is at 88. The
        // last value, at 164, ends exactly at 168, the record size passed in. Only Item2 of the
        // result is returned.
        return SdFile.Read(file, 168, new SdRecordParser<FighterRecord>((SdCommon c, ReadOnlySpan<byte> r) =>
            new FighterRecord(
                c,
                SdFile.At(r, 24),
                SdFile.At(r, 28),
                SdFile.At(r, 32),
                SdFile.At(r, 36),
                SdFile.At(r, 40),
                SdFile.At(r, 44),
                SdFile.At(r, 48),
                SdFile.At(r, 52),
                SdFile.At(r, 56),
                SdFile.At(r, 60),
                SdFile.At(r, 64),
                SdFile.At(r, 68),
                SdFile.At(r, 72),
                Weapons.At(r, 76),
                Weapons.At(r, 88),
                Weapons.At(r, 100),
                Weapons.At(r, 112),
                Weapons.At(r, 124),
                Weapons.At(r, 136),
                SdFile.At(r, 148),
                SdFile.At(r, 152),
                SdFile.At(r, 156),
                SdFile.At(r, 160),
                SdFile.At(r, 164)))).Item2;
    }
}
