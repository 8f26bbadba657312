using OpenSWR.Data;

namespace OpenSWR.Data.Dat;

/// <summary>
/// En SWR-skill med bas och variation (u32 LE parvis). Upprepas 8 gånger som
/// ett sammanhängande block, se <see cref="Skills"/>.
/// </summary>
public readonly record struct Skill(uint Base, uint Variance)
{
    /// <summary>
    /// Base is read at the given offset and Variance 4 bytes after it, so each skill takes 8 bytes
    /// and the next pair starts 8 bytes later.
    /// </summary>
    internal static Skill At(ReadOnlySpan<byte> rest, int recordOffset)
        => new(SdFile.At(rest, recordOffset), SdFile.At(rest, recordOffset + 4));
}

/// <summary>
/// De åtta skillsen (Diplomacy, Espionage, ShipDesign, TroopTraining,
/// FacilityDesign, Combat, Leadership, Loyalty), var och en som ett eget
/// <see cref="Skill"/>-par av Base/Variance.
/// </summary>
public readonly record struct Skills(
    Skill Diplomacy,
    Skill Espionage,
    Skill ShipDesign,
    Skill TroopTraining,
    Skill FacilityDesign,
    Skill Combat,
    Skill Leadership,
    Skill Loyalty)
{
    /// <summary>
    /// The eight pairs step by 8 from 0x30, so Loyalty ends at 0x70. Argument order must follow the
    /// constructor, from Diplomacy through Loyalty, or skills get swapped.
    /// </summary>
    internal static Skills At(ReadOnlySpan<byte> r)
        => new(
            Skill.At(r, 0x30), Skill.At(r, 0x38), Skill.At(r, 0x40), Skill.At(r, 0x48),
            Skill.At(r, 0x50), Skill.At(r, 0x58), Skill.At(r, 0x60), Skill.At(r, 0x68));
}
