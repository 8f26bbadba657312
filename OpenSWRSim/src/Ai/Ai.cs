/*
 * Declares the enums the AI uses to classify things: system roles, unit kinds and roles, product
 * filters and ranking criteria. Every member takes an implicit value counted up from zero in
 * declaration order, so inserting or reordering members changes the numbers of those that follow.
 */
namespace OpenSWR.Sim.Ai
{
    public enum SystemRole
    {
        Shipyard, Training, Construction, Mine, Defence,
    }

    public enum UnitKind
    {
        CapitalShip, Fighter, Troop, Defence,
    }

    public enum UnitRole
    {
        Line, Screen, Durability, Carrier, Transport, Bombard, Speed, Interceptor, Bomber,
        Superiority, Garrison, Assault, Gun, Shield, BombardDefence,
    }

    public enum ProductFilter
    {
        /// <summary>
        /// None is declared first, so it is 0 and an unset ProductFilter reads as None.
        /// </summary>
        None, Shipyard, TrainingFacility, ConstructionYard, GenCore, DeathStarShield, Battery,
        SpecialForceType1, SpecialForceType2, SpecialForceType3, SpecialForceType4,
        AttackTroop, DefenseTroop, Fighter, CapitalShip, Armed, AntiFighter, Bombarder, DeathStar,
        TroopCarrierShip, ArmedShip, AntiFighterShip, FighterCarrierShip, BombarderShip, InterdictorShip,
    }

    public enum Criterion
    {
        None, MaintenanceCost, Detection, RefinedMaterialCost, FighterCapacity, TroopCapacity,
        Firepower, AntiFighterFirepower, Bombardment, TroopAttack, TroopDefense, ProcessingRate,
        Torpedoes, Shields, Maneuverability, DefenceAttack, StrengthPerMaintenance,
        Diplomacy, Espionage, Combat, Leadership,
    }
}
