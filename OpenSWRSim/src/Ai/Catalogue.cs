/*
 * Builds a lookup of products from design records. The constructor passes every record of every SD
 * file through Build, which sorts each record by its type code, drops those outside the ship and
 * facility ranges, and reads or derives stats from the rest. Each result is stored by Type, so a
 * later record with the same Type replaces an earlier one. Each product also gets a Criteria list
 * that pairs a Criterion with a selector over its own stats.
 */
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim.Ai;

public sealed class Catalogue
{
    /// <summary>
    /// Keyed by Product.Type. The indexer returns null for a type with no entry, and Products
    /// yields the values sorted by Type rather than in insertion order.
    /// </summary>
    private readonly Dictionary<uint, Product> _products = [];

    public Product? this[uint type] => _products.GetValueOrDefault(type);
    public IEnumerable<Product> Products => _products.Values.OrderBy(p => p.Type);

    public Catalogue(GameDefinitions definitions)
    {
        foreach (var record in definitions.SdFiles.SelectMany(f => f.Records))
            if (Build(record, definitions.SpecialForces) is { } p)
                _products[p.Type] = p;
    }

    /// <summary>
    /// Method-group selectors shared by the Criteria lists built below.
    /// </summary>
    private static int Maintenance(Product p) => p.MaintenanceCost;
    private static int Refined(Product p) => p.RefinedMaterialCost;

    private static Product? Build(SdRecord r, List<SpecialForceRecord> forces)
    {
        // Shorthand so that every field read in Build goes through SdFields.GetOrZero on this
        // record.
        int OrZero(SdField field) => SdFields.GetOrZero(r, field);

        var type = Family.Of(r.Common.Ref);
        // Accepted ranges are 34–43 for facilities and 16–31 or 60–63 for ships. Any other type,
        // or a body shorter than 6, returns null, and the constructor skips that record.
        bool facility = type is >= 34 and < 44, ship = type is >= 16 and < 32 or >= 60 and < 64;
        if (!(ship || facility) || r.Body.Length < 6) return null;

        var p = new Product(r)
        {
            RefinedMaterialCost = OrZero(DesignField.RefinedMaterialCost),
            MaintenanceCost = OrZero(DesignField.MaintenanceCost),
            ResearchOrder = OrZero(DesignField.ResearchOrder)
        };
        // For ships, an Empire field of 0 gives Side 1; otherwise an Alliance field of 0 gives 2;
        // with both set, Side is 0. For facilities, a nonzero Empire field gives 2 and anything
        // else gives 1.
        p.Side = ship ? (OrZero(DesignField.OwnerA) == 0 ? 1 : OrZero(DesignField.OwnerB) == 0 ? 2 : 0)
                      : (OrZero(DesignField.OwnerA) != 0 ? 2 : 1);

        // The ranges below cover every accepted type except 60–63, so only those types reach
        // default.
        switch (type)
        {
            case >= 40 and < 44:
                p.Firepower = OrZero(DesignField.ActiveStrength);
                p.Shipyard = type == 40;
                p.TrainingFacility = type == 41;
                p.ConstructionYard = type == 42;
                p.Criteria = [
                    (Criterion.ProcessingRate, x => x.Firepower), (Criterion.MaintenanceCost, Maintenance), (Criterion.RefinedMaterialCost, Refined)];
                break;

            case >= 34 and < 40:
                p.Firepower = OrZero(DesignField.ActiveStrength);
                p.AntiFighterFirepower = OrZero(DesignField.AntiFighterDefence);
                p.GenCore = type == 36;
                p.DeathStarShield = type == 37;
                p.Battery = type is 34 or 35;
                p.Criteria = [
                    (Criterion.Shields, x => x.AntiFighterFirepower), (Criterion.DefenceAttack, x => x.Firepower), (Criterion.MaintenanceCost, Maintenance), (Criterion.RefinedMaterialCost, Refined)];
                break;

            case >= 16 and < 20:
                p.Firepower = OrZero(DesignField.TroopAttack);
                p.AntiFighterFirepower = OrZero(DesignField.Bombardment);
                p.BombardmentDefense = OrZero(DesignField.PassiveStrength);
                p.Detection = OrZero(DesignField.Manoeuvrability);
                // When both values are equal, the troop counts as both an attack and a defense
                // troop.
                p.AttackTroop = p.AntiFighterFirepower <= p.Firepower;
                p.DefenseTroop = p.Firepower <= p.AntiFighterFirepower;
                p.Criteria = [
                    (Criterion.TroopAttack, x => x.Firepower), (Criterion.TroopDefense, x => x.AntiFighterFirepower),
                    (Criterion.MaintenanceCost, Maintenance), (Criterion.Detection, x => x.Detection), (Criterion.RefinedMaterialCost, Refined)];
                break;

            case >= 28 and < 32:
            {
                int size = OrZero(DesignField.SquadronSize);
                p.SquadronSize = size;
                // Integer math: a size of 6 gives 25 * 6 / 10 = 15.
                p.Shields = 25 * size / 10;
                p.Maneuverability = OrZero(DesignField.Bombardment);
                p.Bombardment = OrZero(DesignField.InternalDefence);
                p.Detection = OrZero(DesignField.Manoeuvrability);
                // Ordnance and NumActTorpedo both read SdField.Torpedoes, so the same value feeds
                // Torpedoes here and bombPower below.
                p.Torpedoes = OrZero(DesignField.Ordnance) * size;
                int fightPower = OrZero(DesignField.NumActPhasers), bombPower = OrZero(DesignField.NumActTorpedo);
                if (bombPower + fightPower != 0)
                {
                    // A per-weapon average in which a torpedo counts as one sixth of a phaser.
                    // With fightPower 2, bombPower 3 and size 6, this gives (200 + 300 / 6) * 6 /
                    // 5 = 300.
                    var power = (100 * fightPower + 100 * bombPower / 6 /* 16.7's */) * size / (bombPower + fightPower);
                    if (power > 0) p.Firepower = power;
                }
                if (bombPower > 0)
                {
                    // bombPower cancels out, leaving Maneuverability * size * 10, e.g. 3 * 6 * 10
                    // = 180. An AntiFighterDefence of 2 then adds 2 * 180 / 8 = 45, for 225.
                    var anti = bombPower * p.Maneuverability * size * 10 /* 100% */ / bombPower;
                    p.AntiFighterFirepower = anti + OrZero(DesignField.AntiFighterDefence) * anti / 8 /* 12.5% */;
                }
                p.Fighter = true;
                p.Criteria = [
                    (Criterion.Firepower, x => x.Firepower), (Criterion.AntiFighterFirepower, x => x.AntiFighterFirepower),
                    (Criterion.Bombardment, x => x.Bombardment), (Criterion.MaintenanceCost, Maintenance), (Criterion.Detection, x => x.Detection),
                    (Criterion.RefinedMaterialCost, Refined), (Criterion.Shields, x => x.Shields), (Criterion.Torpedoes, x => x.Torpedoes),
                    (Criterion.Maneuverability, x => x.Maneuverability)];
                break;
            }

            case >= 20 and < 28:
            {
                p.Hull = OrZero(DesignField.Hull);
                p.FighterCapacity = OrZero(DesignField.FighterCapacity);
                p.TroopCapacity = OrZero(DesignField.TroopCapacity);
                p.WeaponRechargeRate = OrZero(DesignField.WeaponRechargeRate);
                p.ShieldRechargeRate = OrZero(DesignField.ShieldRechargeRate);
                // Reduced to a 0 or 1 flag, which later sets Bombarder.
                p.Bombardment = OrZero(DesignField.Indigen) == 0 ? 0 : 1;
                p.Shields = 100 * OrZero(DesignField.ShieldRechargeRate);
                var sensed = OrZero(DesignField.Hyperdrive) > 0;

                // Firepower, anti-fighter power and the Armed and AntiFighter flags are derived
                // only for types 20–23. Types 24–27 keep a Firepower of 0, so their strength
                // ratios are 0.
                if (type < 24)
                {
                    // Each tuple is one arc as (turbolaser, ion cannon, laser cannon), following
                    // the DesignField aliases.
                    var arcs = new[] {
                        (OrZero(DesignField.FrontTurbo), OrZero(DesignField.FrontHeavy), OrZero(DesignField.FrontHyper)),
                        (OrZero(DesignField.LeftTurbo), OrZero(DesignField.LeftHeavy), OrZero(DesignField.LeftHyper)),
                        (OrZero(DesignField.RearTurbo), OrZero(DesignField.RearHeavy), OrZero(DesignField.RearHyper)),
                        (OrZero(DesignField.RightTurbo), OrZero(DesignField.RightHeavy), OrZero(DesignField.RightHyper)) };
                    // On ties, MaxBy keeps the first arc, so the front arc wins over an equal
                    // left, rear or right arc.
                    var shot = arcs.MaxBy(Score);
                    var defensive = arcs.MaxBy(DefensivePower);
                    int Score((int turbo, int heavy, int hyper) a) => 100 * a.turbo + 100 * a.heavy + 100 * a.hyper / 6 /* 16.7% */;
                    int DefensivePower((int turbo, int heavy, int hyper) a) => 10 * a.hyper + 10 * a.turbo / 2;

                    // Arc (2,1,3) scores 200 + 100 + 50 = 350, so an ActPt of 40 gives 40 * 350 /
                    // 6 = 2333. With non-negative counts, a positive score means the divisor is
                    // nonzero.
                    if (Score(shot) > 0) p.Firepower = OrZero(DesignField.ActPt) * Score(shot) / (shot.Item1 + shot.Item2 + shot.Item3);
                    // Only turbolasers and laser cannons count here: (2,1,3) gives 30 + 10 = 40,
                    // divided by 2 + 3. The Bombardment alias reads SdField.Maneuverability.
                    if (DefensivePower(defensive) > 0)
                        p.AntiFighterFirepower = OrZero(DesignField.Bombardment) * OrZero(DesignField.ActPt) * DefensivePower(defensive) / (defensive.Item1 + defensive.Item3);

                    // A GravityWell value above 0 suppresses both flags and later marks the ship
                    // as an Interdictor.
                    if (!sensed && arcs.Any(a => 100 * a.Item1 + 100 * a.Item2 > 0)) p.Armed = true;
                    if (!sensed && p.TroopCapacity == 0 && arcs.Any(a => a.Item3 > 0)) p.AntiFighter = true;
                }

                // Both ratios skip a zero cost. For example, a Firepower of 2333 with maintenance
                // 50 gives 466.
                if (p.MaintenanceCost != 0) p.StrengthPerMaintenance = 10 * p.Firepower / p.MaintenanceCost;
                if (p.RefinedMaterialCost != 0) p.StrengthPerCost = 10 * p.Firepower / p.RefinedMaterialCost;

                if (type >= 24) p.DeathStar = true;
                else
                {
                    // Only types 20–23 become capital ships and get a hull class: below 1100 is
                    // small, 1100–1999 is medium, and 2000 or more is large.
                    p.CapitalShip = true;
                    if (sensed) p.Interdictor = true;
                    (p.SmallHull, p.MediumHull, p.LargeHull) = p.Hull < 1100 ? (true, false, false) : p.Hull is >= 1100 and < 2000 ? (false, true, false) : (false, false, true);
                }
                if (p.TroopCapacity != 0)
                {
                    p.HasTroopCapacity = true;
                    // A plain troop carrier must be an unarmed, non-anti-fighter, non-interdictor
                    // capital ship. Armed carriers get the other flag, so the two flags never hold
                    // together.
                    if (p.CapitalShip && !p.Armed && !p.AntiFighter && !p.Interdictor) p.TroopCarrier = true;
                    if (p.Armed) p.ArmedTroopCarrier = true;
                }
                if (p.FighterCapacity != 0) p.HasFighterCapacity = true;
                if (p.Bombardment != 0) p.Bombarder = true;

                p.Criteria = [
                    (Criterion.Firepower, x => x.Firepower), (Criterion.StrengthPerMaintenance, x => x.StrengthPerMaintenance),
                    (Criterion.AntiFighterFirepower, x => x.AntiFighterFirepower), (Criterion.Bombardment, x => x.Bombardment),
                    (Criterion.FighterCapacity, x => x.FighterCapacity), (Criterion.TroopCapacity, x => x.TroopCapacity),
                    (Criterion.MaintenanceCost, Maintenance), (Criterion.Detection, x => x.SquadronSize), (Criterion.RefinedMaterialCost, Refined),
                    (Criterion.Shields, x => x.Shields)];
                break;
            }

            default:
            {
                // Skills come from the first special-force record with the same Ref, or the type's
                // default value when none matches.
                var sf = forces.FirstOrDefault(x => x.Common.Ref == r.Common.Ref)?.Skills ?? default;
                // Firepower and AntiFighterFirepower are reused here to hold Diplomacy and
                // Espionage, and the criteria below read them under those names.
                p.Firepower = (int)sf.Diplomacy.Base;
                p.AntiFighterFirepower = (int)sf.Espionage.Base;
                p.Combat = (int)sf.Combat.Base;
                p.Leadership = (int)sf.Leadership.Base;
                // Cycles through 1–4 by record index: index 1 gives 1, index 5 gives 1 again, and
                // index 6 gives 2.
                p.SpecialForceKind = (int)((r.Common.Index - 1) % 4) + 1;
                p.Criteria = [
                    (Criterion.MaintenanceCost, Maintenance), (Criterion.RefinedMaterialCost, Refined), (Criterion.Diplomacy, x => x.Firepower),
                    (Criterion.Espionage, x => x.AntiFighterFirepower), (Criterion.Combat, x => x.Combat), (Criterion.Leadership, x => x.Leadership)];
                break;
            }
        }

        return p;
    }
}

/// <summary>
/// The design fields the catalogue reads, named as the catalogue sees them; each is the record field
/// of the same use.
/// </summary>
internal static class DesignField
{
    /// <summary>
    /// Some aliases read a differently named field: Bombardment reads Maneuverability,
    /// Manoeuvrability reads Detection, InternalDefence reads FighterBombardment, Indigen reads
    /// Bombardment and Hyperdrive reads GravityWell.
    /// </summary>
    public const SdField RefinedMaterialCost = SdField.RefinedMaterialCost, MaintenanceCost = SdField.MaintenanceCost,
        ResearchOrder = SdField.ResearchOrder, OwnerA = SdField.Empire, OwnerB = SdField.Alliance;
    // Facilities, troops and fighters.
    public const SdField ActiveStrength = SdField.DefenseAttackStrength, AntiFighterDefence = SdField.DefenseShieldStrength,
        TroopAttack = SdField.TroopAttackStrength, PassiveStrength = SdField.TroopBombardmentDefense,
        Bombardment = SdField.Maneuverability, Manoeuvrability = SdField.Detection,
        SquadronSize = SdField.SquadronSize, InternalDefence = SdField.FighterBombardment, Ordnance = SdField.Torpedoes,
        NumActPhasers = SdField.ForeLaserCannon, NumActTorpedo = SdField.Torpedoes;
    // Capital ships: the four arcs' turbolasers, ion cannons and laser cannons.
    public const SdField Hull = SdField.Hull, FighterCapacity = SdField.FighterCapacity, TroopCapacity = SdField.TroopCapacity,
        WeaponRechargeRate = SdField.WeaponRechargeRate, ShieldRechargeRate = SdField.ShieldRechargeRate,
        Indigen = SdField.Bombardment, Hyperdrive = SdField.GravityWell, ActPt = SdField.TotalAttackStrength,
        FrontTurbo = SdField.ForeTurbolaser, FrontHeavy = SdField.ForeIonCannon, FrontHyper = SdField.ForeLaserCannon,
        LeftTurbo = SdField.PortTurbolaser, LeftHeavy = SdField.PortIonCannon, LeftHyper = SdField.PortLaserCannon,
        RearTurbo = SdField.AftTurbolaser, RearHeavy = SdField.AftIonCannon, RearHyper = SdField.AftLaserCannon,
        RightTurbo = SdField.StarboardTurbolaser, RightHeavy = SdField.StarboardIonCannon, RightHyper = SdField.StarboardLaserCannon;
}
