/*
 * Wraps a game Fleet with AI bookkeeping. The bookkeeping covers identity and op assignment,
 * position and target systems, status flags, four claim flags and 28 integer counters. Three reset
 * methods cover separate groups. ClearUnkept resets status flags, ClearClaims resets claims, and
 * ClearSums zeroes the counters. Claimed and Damaged are derived from flags rather than stored.
 */
using OpenSWR.Data;

namespace OpenSWR.Sim.Ai;

public sealed class AiFleet
{
    /// <summary>
    /// The wrapped Fleet is fixed for the wrapper's life; Location and Target start null until
    /// assigned.
    /// </summary>
    public AiFleet(Fleet fleet) { Fleet = fleet; }
    public Fleet Fleet { get; }
    public StarSystem? Location { get; set; }
    public StarSystem? Target { get; set; }

    // Kept.
    public int Key { get; set; }
    public int Owner { get; set; }
    /// <summary>
    /// Neither OpKey nor OpEntry is reset by any method here, so the op link survives all three
    /// clears.
    /// </summary>
    public int OpKey { get; set; }
    public int OpEntry { get; set; }
    public bool Own { get; set; }
    public bool Enroute { get; set; }
    public bool Free { get; set; }
    public bool Garrison { get; set; }
    public bool DeathStar { get; set; }
    public bool Interdictor { get; set; }
    public bool AboardNotReady { get; set; }
    public bool AboardEnroute { get; set; }
    public bool NotCompletedShip { get; set; }
    public bool EnrouteShip { get; set; }
    public bool DamagedMoving { get; set; }
    public bool DamagedStopped { get; set; }
    public bool ReadyShip { get; set; }
    public bool UndamagedShip { get; set; }
    public bool HasFighters { get; set; }
    public bool HasTroops { get; set; }
    public bool HasTroopRoom { get; set; }
    public bool HasFighterRoom { get; set; }
    public bool EnemyMajor { get; set; }
    public bool EnemyMinor { get; set; }
    public bool EnemyCaptured { get; set; }
    public bool OwnCaptured { get; set; }
    public bool EnemyCommander { get; set; }
    public bool OwnCharacter { get; set; }
    public bool CommandKind3 { get; set; }
    public bool AttackClaim { get; set; }
    public bool AssaultClaim { get; set; }
    public bool BombardClaim { get; set; }
    public bool MoveClaim { get; set; }

    /// <summary>
    /// ClearClaims is the only method here that resets these four flags; ClearUnkept leaves them
    /// set, so a fleet stays Claimed across that reset.
    /// </summary>
    public bool Claimed
    {
        get => AttackClaim || AssaultClaim || BombardClaim || MoveClaim;
    }
    /// <summary>
    /// True when either damage flag is set; ClearUnkept clears both, so it reads false afterwards.
    /// </summary>
    public bool Damaged
    {
        get { return DamagedMoving || DamagedStopped; }
    }
    internal void ClearClaims()
    {
        AttackClaim = false;
        AssaultClaim = false;
        BombardClaim = false;
        MoveClaim = false;
    }
    /// <summary>
    /// Key, Owner, OpKey, OpEntry, Free, Garrison, the claim flags, Location and Target survive
    /// this reset; Own is cleared here, unlike in AiAgent.
    /// </summary>
    internal void ClearUnkept()
    {
        Own = false;
        Enroute = false;
        DeathStar = false;
        Interdictor = false;
        AboardNotReady = false;
        AboardEnroute = false;
        NotCompletedShip = false;
        EnrouteShip = false;
        DamagedMoving = false;
        DamagedStopped = false;
        ReadyShip = false;
        UndamagedShip = false;
        HasFighters = false;
        HasTroops = false;
        HasTroopRoom = false;
        HasFighterRoom = false;
        EnemyMajor = false;
        EnemyMinor = false;
        EnemyCaptured = false;
        OwnCaptured = false;
        EnemyCommander = false;
        OwnCharacter = false;
        CommandKind3 = false;
    }

    // Counters.
    public int Ships { get; set; }
    public int Hull { get; set; }
    public int Firepower { get; set; }
    public int AntiFighterFirepower { get; set; }
    public int ShieldRecharge { get; set; }
    public int FighterShields { get; set; }
    public int Bombardment { get; set; }
    public int TroopAttack { get; set; }
    public int Fighters { get; set; }
    public int UsableFighters { get; set; }
    public int FighterCapacity { get; set; }
    public int Troops { get; set; }
    public int UsableTroops { get; set; }
    public int TroopCapacity { get; set; }
    public int Maintenance { get; set; }
    public int TroopMaintenance { get; set; }
    public int FighterMaintenance { get; set; }
    public int Unnamed { get; set; }
    public int Armed { get; set; }
    public int AntiFighter { get; set; }
    public int TroopCarriers { get; set; }
    public int Units { get; set; }
    public int TroopRoom { get; set; }
    public int FighterRoom { get; set; }
    public int VictoryCharacters { get; set; }
    public int FirepowerAllFighters { get; set; }
    public int AntiFighterFirepowerAllFighters { get; set; }
    public int CarrierTroopCapacity { get; set; }
    /// <summary>
    /// Zeroes every one of the 28 counters declared above, including Unnamed, Armed and
    /// AntiFighter. Any totals built afterwards therefore start from nothing. Without this reset,
    /// repeated additions would pile onto the previous values.
    /// </summary>
    internal void ClearSums()
    {
        Ships = 0;
        Hull = 0;
        Firepower = 0;
        AntiFighterFirepower = 0;
        ShieldRecharge = 0;
        FighterShields = 0;
        Bombardment = 0;
        TroopAttack = 0;
        Fighters = 0;
        UsableFighters = 0;
        FighterCapacity = 0;
        Troops = 0;
        UsableTroops = 0;
        TroopCapacity = 0;
        Maintenance = 0;
        TroopMaintenance = 0;
        FighterMaintenance = 0;
        Unnamed = 0;
        Armed = 0;
        AntiFighter = 0;
        TroopCarriers = 0;
        Units = 0;
        TroopRoom = 0;
        FighterRoom = 0;
        VictoryCharacters = 0;
        FirepowerAllFighters = 0;
        AntiFighterFirepowerAllFighters = 0;
        CarrierTroopCapacity = 0;
    }
}
