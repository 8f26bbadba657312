/*
 * Names the byte offsets of scalar record fields, one group per record kind, and declares the
 * delegate that typed record parsers implement: it receives the common header already read, plus
 * the bytes that follow it. Groups reuse the same offsets, and aliases restate existing members,
 * so many SdField members share one value. Two members with equal values are the same SdField and
 * compare equal. A switch cannot use both as case labels, and ToString on such a value may return
 * any of the names that share it.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace OpenSWR.Data.Dat;

// ---------------------------------------------------------------------------
// Record field tables, one group per C++ class. The values are the byte
// offsets of the fields within a record.
// ---------------------------------------------------------------------------

/// <summary>A scalar field within a record, named after the C++ GetData accessor.</summary>
public enum SdField
{
    /// <summary>
    /// Sector and system records also use 0x18 and 0x1C, so Alliance equals SectorGroup and
    /// SystemSector, and Empire equals SectorGalaxySize and SystemPicture.
    /// </summary>
    Alliance = 0x18,
    Empire = 0x1C,

    // ShipDesign (Templates[4])
    RefinedMaterialCost = 0x20,
    /// <summary>
    /// Ship design offsets rise by 4 from 0x20 to 0xC4, so each field occupies at most four bytes.
    /// </summary>
    MaintenanceCost = 0x24,
    ResearchOrder = 0x28,
    ResearchDifficulty = 0x2C,
    CombatValue = 0x30,
    Detection = 0x34,

    ShieldStrength = 0x38,
    Speed = 0x3C,
    Maneuverability = 0x40,
    Hyperdrive = 0x44,
    HyperdriveIfDamaged = 0x48,
    ForeTurbolaser = 0x4C,
    ForeIonCannon = 0x50,
    ForeLaserCannon = 0x54,
    AftTurbolaser = 0x58,
    AftIonCannon = 0x5C,
    AftLaserCannon = 0x60,
    PortTurbolaser = 0x64,
    PortIonCannon = 0x68,
    PortLaserCannon = 0x6C,
    StarboardTurbolaser = 0x70,
    StarboardIonCannon = 0x74,
    StarboardLaserCannon = 0x78,
    TurbolaserRange = 0x7C,
    IonCannonRange = 0x80,
    LaserCannonRange = 0x84,
    TurbolaserAttackStrength = 0x88,
    IonCannonAttackStrength = 0x8C,
    LaserCannonAttackStrength = 0x90,
    TotalAttackStrength = 0x94,
    /// <summary>
    /// The fighter group reuses offsets from 0x98 on, so Hull equals Torpedoes, TractorBeamPower
    /// equals TorpedoRange, and so on.
    /// </summary>
    Hull = 0x98,
    TractorBeamPower = 0x9C,
    TractorBeamRange = 0xA0,
    GravityWell = 0xA4,
    InterdictionStrength = 0xA8,
    Bombardment = 0xAC,
    DamageControl = 0xB0,
    WeaponRechargeRate = 0xB4,
    ShieldRechargeRate = 0xB8,
    FighterCapacity = 0xBC,
    TroopCapacity = 0xC0,
    CapitalShipUnkC4 = 0xC4,

    // FighterSquadronTemplate (Templates[5])
    Torpedoes = 0x98,
    /// <summary>
    /// Because TorpedoRange is the same value as TractorBeamPower, which record kind is being read
    /// decides which meaning applies.
    /// </summary>
    TorpedoRange = 0x9C,
    SquadronSize = 0xA0,
    FighterBombardment = 0xA4,

    // TroopTemplate (Templates[6])
    TroopBombardmentDefense = 0x38,
    /// <summary>
    /// The troop offsets 0x38 to 0x40 coincide with ShieldStrength, Speed and Maneuverability.
    /// </summary>
    TroopAttackStrength = 0x3C,
    TroopDefenseStrength = 0x40,

    // FacilityTemplate (Templates[8])
    FacilityBombardmentDefense = 0x30,
    /// <summary>
    /// ProcessingRate (0x34) has the same value as Detection and DefenseAttackStrength.
    /// </summary>
    ProcessingRate = 0x34,

    // DefenseTemplate (Templates[11])
    DefenseAttackStrength = 0x34,
    DefenseShieldStrength = 0x38,

    // ConOpsPlayerSector (Templates[0])
    SectorGroup = 0x18,
    /// <summary>
    /// SectorX at 0x20 and SectorY at 0x22 are only two bytes apart, so SectorX spans at most two
    /// bytes. SystemX and SystemY below are likewise two bytes apart.
    /// </summary>
    SectorGalaxySize = 0x1C,
    SectorX = 0x20,
    SectorY = 0x22,

    // System (Templates[1])
    SystemSector = 0x18,
    SystemPicture = 0x1C,
    SystemUnk20 = 0x20,
    SystemX = 0x24,
    SystemY = 0x26,
    SystemUnk28 = 0x28,

    // ConOpsOfficial (Templates[3])
    DiplomacyBase = 0x30,
    /// <summary>
    /// Eight Base and Variance pairs alternate every 4 bytes, from 0x30 up to LoyaltyVariance at
    /// 0x6C. The next offset, 0x70, is where the Jedi fields begin.
    /// </summary>
    DiplomacyVariance = 0x34,
    EspionageBase = 0x38,
    EspionageVariance = 0x3C,
    ShipDesignBase = 0x40,
    ShipDesignVariance = 0x44,
    TroopTrainingBase = 0x48,
    TroopTrainingVariance = 0x4C,
    FacilityDesignBase = 0x50,
    FacilityDesignVariance = 0x54,
    CombatBase = 0x58,
    CombatVariance = 0x5C,
    LeadershipBase = 0x60,
    LeadershipVariance = 0x64,
    LoyaltyBase = 0x68,
    LoyaltyVariance = 0x6C,

    // Character (Templates[2])
    CharacterUnk20 = 0x20,
    CharacterUnk24 = 0x24,
    CharacterUnk28 = 0x28,
    CharacterUnk2C = 0x2C,
    JediProbability = 0x70,
    IsKnownJedi = 0x74,
    JediLevelBase = 0x78,
    JediLevelVariance = 0x7C,
    CanBeAdmiral = 0x80,
    CanBeCommander = 0x84,
    CanBeGeneral = 0x88,
    IsUnableToBetray = 0x8C,
    IsJediTrainer = 0x90,

    // Mission
    SpecialForceMissionMask = 0x70,
    /// <summary>
    /// This name differs from SpecialForceMissionMask only in word order, yet the values differ:
    /// 0x20 here against 0x70. SpecialForceMissionMask shares its value with JediProbability.
    /// </summary>
    MissionSpecialForceMask = 0x20,

    // Other names the simulation uses for the same fields.
    AvailableAlliance = Alliance, AvailableForSideA = Alliance,
    /// <summary>
    /// Aliases are the existing values under other names. Parsing an alias name gives the same
    /// value as its target, so one offset is read under several names.
    /// </summary>
    AvailableEmpire = Empire, AvailableForSideE = Empire,
    ResearchRequiredLevel = ResearchOrder, Order = ResearchOrder,
    ResearchCost = ResearchDifficulty,
    BattleValue = CombatValue,
    Detector = Detection,
    Shield = ShieldStrength, ShieldPoints = ShieldStrength,
    MovementPoints = Speed,
    /// <summary>
    /// The three aliases and Hyperdrive all refer to the single field at 0x44.
    /// </summary>
    HyperspacePoints = Hyperdrive, WarSpeed = Hyperdrive, RateOrCapacity = Hyperdrive,
    BackupHyperdrive = HyperdriveIfDamaged, WarRepair = HyperdriveIfDamaged,
    WeaponTurboLaserAttackModifierEnergy = ForeTurbolaser, WeaponIonCannonAttackModifierEnergy = ForeIonCannon,
    WeaponAssaultGunAttackModifierEnergy = ForeLaserCannon,
    DefensiveTurboLaserAttackModifierEnergy = AftTurbolaser, DefensiveIonCannonAttackModifierEnergy = AftIonCannon,
    DefensiveAssaultGunAttackModifierEnergy = AftLaserCannon,
    WeaponTurboLaserAttackModifierAtmosphere = PortTurbolaser, WeaponIonCannonAttackModifierAtmosphere = PortIonCannon,
    WeaponAssaultGunAttackModifierAtmosphere = PortLaserCannon,
    DefensiveTurboLaserAttackModifierAtmosphere = StarboardTurbolaser, DefensiveIonCannonAttackModifierAtmosphere = StarboardIonCannon,
    DefensiveAssaultGunAttackModifierAtmosphere = StarboardLaserCannon,
    AttackStrength = TotalAttackStrength,
    StructurePoints = Hull,
    GroundAttackStrength = Bombardment, BombardmentRating = Bombardment,
    /// <summary>
    /// RepairHullRate and RepairCritChance both name the one field at 0xB0, so they cannot hold
    /// separate values.
    /// </summary>
    RepairHullRate = DamageControl, RepairCritChance = DamageControl,
    Squadrons = FighterCapacity, SystemSpace = FighterCapacity,
    GroundForceCapacity = TroopCapacity, GarrisonSpace = TroopCapacity,
    HullBonus = CapitalShipUnkC4,
    SquadSize = SquadronSize, MinimumGroupSize = SquadronSize,
    BombardmentStrength = FighterBombardment,
    TroopAttack = TroopAttackStrength, Attack = TroopAttackStrength,
    TroopDefense = TroopDefenseStrength, Defence = TroopDefenseStrength,
    Firepower = DefenseAttackStrength, AttackStrengthSpace = DefenseAttackStrength,
    /// <summary>
    /// AttackStrengthGround takes 0x30, the facility offset, which is also DiplomacyBase.
    /// Firepower, on the previous line, takes 0x34 instead.
    /// </summary>
    AttackStrengthGround = FacilityBombardmentDefense,
}

/// <summary>Reads a common header and hands the rest to a typed parser.</summary>
public delegate T SdRecordParser<T>(SdCommon common, ReadOnlySpan<byte> rest);
