/*
 * Turns a capital-ship data file into a list of records. SdFile.Read walks the file and calls
 * Parse for each record, passing an already-built SdCommon and that record's bytes. Parse then
 * reads each remaining field at a fixed offset.
 */
namespace OpenSWR.Data.Dat;

/// <summary>
/// The order of the constructor parameters must match the argument order in Parse, because the
/// fields are bound by position, not by name.
/// </summary>
public sealed record CapitalShipRecord(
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
    uint Hull,
    uint TractorBeamPower,
    uint TractorBeamRange,
    uint GravityWell,
    uint InterdictionStrength,
    uint Bombardment,
    uint DamageControl,
    uint WeaponRechargeRate,
    uint ShieldRechargeRate,
    uint FighterCapacity,
    uint TroopCapacity,
    uint UnkC4)
{
    /// <summary>
    /// SdFile.Read returns a tuple, and only its second item (the record list) is kept. 200 is
    /// 0xC8, which is exactly where the last uint read (0xC4 plus 4 bytes) ends.
    /// </summary>
    public static List<CapitalShipRecord> Read(ReadOnlySpan<byte> file) => SdFile.Read<CapitalShipRecord>(
        file,
        200,
        Parse
    ).Item2;

    /// <summary>
    /// Own fields start at 0x18. The six Weapons blocks sit 12 bytes apart (0x4C to 0x88), and
    /// plain uints resume at 0x94.
    /// </summary>
    private static CapitalShipRecord Parse(SdCommon c, ReadOnlySpan<byte> r) =>
        new CapitalShipRecord(
            c,
            SdFile.At(r, 0x18),
            SdFile.At(r, 0x1C),
            SdFile.At(r, 0x20),
            SdFile.At(r, 0x24),
            SdFile.At(r, 0x28),
            SdFile.At(r, 0x2C),
            SdFile.At(r, 0x30),
            SdFile.At(r, 0x34),
            SdFile.At(r, 0x38),
            SdFile.At(r, 0x3C),
            SdFile.At(r, 0x40),
            SdFile.At(r, 0x44),
            SdFile.At(r, 0x48),
            Weapons.At(r, 0x4C),
            Weapons.At(r, 0x58),
            Weapons.At(r, 0x64),
            Weapons.At(r, 0x70),
            Weapons.At(r, 0x7C),
            Weapons.At(r, 0x88),
            SdFile.At(r, 0x94),
            SdFile.At(r, 0x98),
            SdFile.At(r, 0x9C),
            SdFile.At(r, 0xA0),
            SdFile.At(r, 0xA4),
            SdFile.At(r, 0xA8),
            SdFile.At(r, 0xAC),
            SdFile.At(r, 0xB0),
            SdFile.At(r, 0xB4),
            SdFile.At(r, 0xB8),
            SdFile.At(r, 0xBC),
            SdFile.At(r, 0xC0),
            SdFile.At(r, 0xC4)
        );
}
