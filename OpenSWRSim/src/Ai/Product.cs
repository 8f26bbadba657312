/*
 * Holds one buildable item's classification flags and numeric attributes, so planners can filter
 * and rank items of any family in the same way. Is answers a ProductFilter from the flags, and
 * Value looks a Criterion up in the Criteria list that applies to this kind of product. Type reads
 * the reference from the record and so needs a non-null Record.
 */
using System;
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim.Ai;

/// <summary>
/// Unified view of any constructible product, used to compare
/// candidates without per-family code.
/// </summary>
public sealed class Product(SdRecord? record)
{
    /// <summary>
    /// Shared instance with no record, standing for no product; all its flags are false and all its
    /// attributes zero unless set.
    /// </summary>
    internal static readonly Product None = new((SdRecord?)null);
    public SdRecord? Record { get; } = record;
    public uint Type => Record!.Common.Ref;

    // Kind classification (mutually combinable).
    public bool Armed { get; set; }
    public bool AntiFighter { get; set; }
    public bool TroopCarrier { get; set; }
    public bool ArmedTroopCarrier { get; set; }
    public bool SmallHull { get; set; }
    public bool MediumHull { get; set; }
    public bool LargeHull { get; set; }
    public bool DeathStar { get; set; }
    public bool HasFighterCapacity { get; set; }
    public bool HasTroopCapacity { get; set; }
    public bool Interdictor { get; set; }
    public bool Bombarder { get; set; }
    public bool AttackTroop { get; set; }
    public bool DefenseTroop { get; set; }
    public bool Shipyard { get; set; }
    public bool TrainingFacility { get; set; }
    public bool ConstructionYard { get; set; }
    public bool GenCore { get; set; }
    public bool DeathStarShield { get; set; }
    public bool Battery { get; set; }
    public bool CapitalShip { get; set; }
    public bool Fighter { get; set; }
    public int SpecialForceKind { get; set; }   // 0 none, else 1..4

    /// <summary>
    /// Plain filters read one flag, while the ship filters combine a flag with CapitalShip: a
    /// Fighter with Armed set matches Armed but not ArmedShip. The special force filters compare
    /// SpecialForceKind with 1 to 4, and a filter value without a case matches nothing.
    /// </summary>
    public bool Is(ProductFilter filter) => filter switch
    {
        ProductFilter.None => true,
        ProductFilter.Shipyard => Shipyard,
        ProductFilter.TrainingFacility => TrainingFacility,
        ProductFilter.ConstructionYard => ConstructionYard,
        ProductFilter.GenCore => GenCore,
        ProductFilter.DeathStarShield => DeathStarShield,
        ProductFilter.Battery => Battery,
        ProductFilter.SpecialForceType1 => SpecialForceKind == 1,
        ProductFilter.SpecialForceType2 => SpecialForceKind == 2,
        ProductFilter.SpecialForceType3 => SpecialForceKind == 3,
        ProductFilter.SpecialForceType4 => SpecialForceKind == 4,
        ProductFilter.AttackTroop => AttackTroop,
        ProductFilter.DefenseTroop => DefenseTroop,
        ProductFilter.Fighter => Fighter,
        ProductFilter.CapitalShip => CapitalShip,
        ProductFilter.Armed => Armed,
        ProductFilter.AntiFighter => AntiFighter,
        ProductFilter.Bombarder => Bombarder,
        ProductFilter.DeathStar => DeathStar,
        ProductFilter.TroopCarrierShip => CapitalShip && TroopCarrier,
        ProductFilter.ArmedShip => CapitalShip && Armed,
        ProductFilter.AntiFighterShip => CapitalShip && AntiFighter,
        ProductFilter.FighterCarrierShip => CapitalShip && HasFighterCapacity,
        ProductFilter.BombarderShip => CapitalShip && Bombarder,
        ProductFilter.InterdictorShip => CapitalShip && Interdictor,
        _ => false,
    };

    // Attributes.
    public int RefinedMaterialCost { get; set; }
    public int MaintenanceCost { get; set; }
    public int ResearchOrder { get; set; }
    public int Side { get; set; }
    public int Firepower { get; set; }
    public int AntiFighterFirepower { get; set; }
    public int Bombardment { get; set; }
    public int Shields { get; set; }
    public int BombardmentDefense { get; set; }
    public int Combat { get; set; }
    public int Leadership { get; set; }
    public int Maneuverability { get; set; }
    public int Detection { get; set; }
    public int Torpedoes { get; set; }
    public int Hull { get; set; }
    public int FighterCapacity { get; set; }
    public int TroopCapacity { get; set; }
    public int SquadronSize { get; set; }
    public int WeaponRechargeRate { get; set; }
    public int ShieldRechargeRate { get; set; }

    // Derived.
    public int StrengthPerMaintenance { get; set; }
    public int StrengthPerCost { get; set; }

    // Criterion aliases.
    public int ProcessingRate => Firepower;
    public int DefenseStrength => AntiFighterFirepower;

    /// <summary>
    /// Criteria that apply to this product's kind. Each entry carries
    /// the criterion and the function that returns its value.
    /// </summary>
    internal (Criterion Criterion, Func<Product, int> Value)[] Criteria { get; set; } = [];

    /// <summary>Criterion value for this product, or 0 if criterion does
    /// not apply to its kind.</summary>
    public int Value(Criterion criterion)
    {
        // A linear scan that applies the first matching entry's function to this product, so if
        // two entries shared a criterion the earlier would win. With the default empty list every
        // criterion gives 0.
        foreach (var (c, f) in Criteria)
            if (c == criterion)
                return f(this);
        return 0;
    }
}
