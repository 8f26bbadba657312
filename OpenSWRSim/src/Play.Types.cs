using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>Unit types by name.</summary>
public static class BsFamily
{
    /// <summary>The Empire's troop type 0x10000006 (Missions.Stormtroopers counts the same type).</summary>
    public const uint RebelBase = 268435462u;
}

/// <summary>
/// The families an object reference can carry, named by their family byte. The byte is read
/// through <see cref="Of"/>.
/// </summary>
public static class Family
{
    /// <summary>
    /// Fleet is 8 while System and Sector use high bytes; each is compared against the family byte
    /// returned by Of, not against the whole reference.
    /// </summary>
    public const uint Fleet = 8, System = 0x90, Sector = 0x80;

    /// <summary>Defence facilities: the batteries start at Gun (34) and end below Shield (36).</summary>
    public const uint Gun = 34, Shield = 36;

    /// <summary>The tactical models: the types below Shuttle have a three-mesh set, the fighters run from Fighter to below Buoy.</summary>
    public const uint Shuttle = 0x1c, Fighter = 0x1c, Buoy = 0x20;

    /// <summary>Mission families (a mission's Kind).</summary>
    public const uint Diplomacy = 81, Espionage = 82, ResearchFacility = 83, ReconMission = 84, Recruitment = 85,
        Incite = 86, Subdue = 87, Rescue = 97, Abduction = 98, Sabotage = 105, DeathStarSabotage = 106;

    /// <summary>The family byte of a reference, as the data layer reads it.</summary>
    public static uint Of(uint sdRef) => SdRef.FamilyOf(sdRef);

    /// <summary>
    /// Each range is half-open, so troops are families 0x10 to 0x13 and capital ships start exactly
    /// at 0x14; the four ranges do not overlap.
    /// </summary>
    public static bool IsTroop(uint sdRef) => Of(sdRef) is >= 0x10 and < 0x14;
    public static bool IsCapitalShip(uint sdRef) => Of(sdRef) is >= 0x14 and < 0x1c;
    public static bool IsFacility(uint sdRef) => Of(sdRef) is >= 0x20 and < 0x30;
    public static bool IsSpecialForce(uint sdRef) => Of(sdRef) is >= 0x3c and < 0x40;
    public static bool IsFighter(GameObject o) => Of(o.Type) is >= 0x1c and < 0x20;
}
