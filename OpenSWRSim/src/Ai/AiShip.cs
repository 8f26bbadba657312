/*
 * Wraps a ship GameObject with AI flags and 20 integer counters. It also holds a link to a game
 * Fleet and an op key/entry pair. A new wrapper starts Dirty. ClearUnkept resets status flags, and
 * ClearCounters zeroes all counters. Both leave hull class, armament flags, flagship flags and op
 * assignment untouched.
 */
using OpenSWR.Data;

namespace OpenSWR.Sim.Ai;

public sealed class AiShip
{
    public AiShip(GameObject ship)
    {
        Ship = ship;
        // Starts dirty, unlike AiAgent whose Dirty defaults to false; no clear method here resets
        // Dirty, so only outside code can set it false.
        Dirty = true;
    }
    public GameObject Ship { get; }
    /// <summary>
    /// This is the game-data Fleet, not an AiFleet wrapper, and it may be null.
    /// </summary>
    public Fleet? Fleet { get; set; }
    public bool Dirty { get; set; }

    // Kept flags.
    public int Key { get; set; }
    public int Side { get; set; }
    public bool Armed { get; set; }
    public bool AntiFighter { get; set; }
    public bool TroopCarrier { get; set; }
    public bool ArmedTroopCarrier { get; set; }
    /// <summary>
    /// Three separate hull-size flags; nothing here forces exactly one of them to be set.
    /// </summary>
    public bool SmallHull { get; set; }
    public bool MediumHull { get; set; }
    public bool LargeHull { get; set; }
    public bool DeathStar { get; set; }
    public bool Interdictor { get; set; }
    public bool HasFighters { get; set; }
    public bool HasTroops { get; set; }
    public bool Enroute { get; set; }
    public bool DamagedMoving { get; set; }
    public bool NotCompleted { get; set; }
    public bool Own { get; set; }
    public bool AboardNotReady { get; set; }
    public bool AboardEnroute { get; set; }
    public bool Free { get; set; }
    public bool EnemyMajor { get; set; }
    public bool OwnCaptured { get; set; }
    public bool EnemyMinor { get; set; }
    public bool EnemyCaptured { get; set; }
    public bool OwnCharacter { get; set; }
    public bool DamagedStopped { get; set; }
    /// <summary>
    /// FlagshipMark and FlagshipWanted are not reset by ClearUnkept and keep their values across
    /// resets.
    /// </summary>
    public bool FlagshipMark { get; set; }
    public bool FlagshipWanted { get; set; }
    public bool EnemyCommander { get; set; }
    public bool Named { get; set; }
    public bool Garrison { get; set; }
    public bool CommandKind3 { get; set; }

    /// <summary>
    /// Derived on each read, so clearing both damage flags in ClearUnkept makes this false.
    /// </summary>
    public bool Damaged => DamagedStopped || DamagedMoving;
    public int OpKey { get; set; }
    public int OpEntry { get; set; }

    // Counters.
    public int Hull { get; set; }
    public int Bombardment { get; set; }
    public int TroopAttack { get; set; }
    public int ShieldRecharge { get; set; }
    public int Fighters { get; set; }
    public int UsableFighters { get; set; }
    public int FighterCapacity { get; set; }
    public int Troops { get; set; }
    public int UsableTroops { get; set; }
    public int TroopCapacity { get; set; }
    public int Maintenance { get; set; }
    public int TroopMaintenance { get; set; }
    public int FighterMaintenance { get; set; }
    public int Firepower { get; set; }
    public int AntiFighterFirepower { get; set; }
    public int FighterShields { get; set; }
    public int Units { get; set; }
    public int VictoryCharacters { get; set; }
    public int FirepowerAllFighters { get; set; }
    public int AntiFighterFirepowerAllFighters { get; set; }

    /// <summary>
    /// Key, Side, Armed, AntiFighter, both troop-carrier flags, hull sizes, DeathStar, Interdictor,
    /// Free, flagship flags, Named, Garrison, OpKey, OpEntry and Fleet survive this reset.
    /// </summary>
    internal void ClearUnkept()
    {
        HasFighters = false;
        HasTroops = false;
        Enroute = false;
        DamagedMoving = false;
        NotCompleted = false;
        Own = false;
        AboardNotReady = false;
        AboardEnroute = false;
        EnemyMajor = false;
        OwnCaptured = false;
        EnemyMinor = false;
        EnemyCaptured = false;
        OwnCharacter = false;
        DamagedStopped = false;
        EnemyCommander = false;
        CommandKind3 = false;
    }
    /// <summary>
    /// Zeroes all 20 counters declared above, which share names with AiFleet's counters; AiFleet
    /// also has eight more of its own.
    /// </summary>
    internal void ClearCounters()
    {
        Hull = 0;
        Bombardment = 0;
        TroopAttack = 0;
        ShieldRecharge = 0;
        Fighters = 0;
        UsableFighters = 0;
        FighterCapacity = 0;
        Troops = 0;
        UsableTroops = 0;
        TroopCapacity = 0;
        Maintenance = 0;
        TroopMaintenance = 0;
        FighterMaintenance = 0;
        Firepower = 0;
        AntiFighterFirepower = 0;
        FighterShields = 0;
        Units = 0;
        VictoryCharacters = 0;
        FirepowerAllFighters = 0;
        AntiFighterFirepowerAllFighters = 0;
    }
}
