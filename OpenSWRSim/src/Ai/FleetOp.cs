/*
 * Holds the state of one fleet operation identified by an immutable Key. That state is its member
 * ships, fleets, character ops and mission ops, its current FleetTask, base, gather and theater
 * references, 34 status flags and a set of strength counters. ForceShort, AnyShort and HasAny fold
 * the flags into summaries. ClearStatus and ClearCounters reset separate groups and leave
 * membership lists, references and request fields alone.
 */
using System.Collections.Generic;
using OpenSWR.Data;

namespace OpenSWR.Sim.Ai;

public sealed class FleetOp
{
    /// <summary>
    /// The four lists start empty and are get-only, so membership changes are made in place on
    /// these same lists.
    /// </summary>
    public FleetOp(int key)
    {
        Key = key;
        Ships = new List<AiShip>();
        Fleets = new List<AiFleet>();
        CharacterOps = new List<CharacterOp>();
        MissionOps = new List<MissionOp>();
    }

    public int Key { get; }
    public int State { get; set; }

    public AiSector? Theater { get; set; }
    public StarSystem? Base { get; set; }
    public int Entry { get; set; }
    public FleetTask? Task { get; set; }
    /// <summary>
    /// Reads the task's Type, or 0 when no task is set; by this value alone a Type-0 task looks the
    /// same as no task.
    /// </summary>
    public int TaskKind => Task?.Type ?? 0;
    public bool Refresh { get; set; }
    public AiShip? Flagship { get; set; }
    public StarSystem? Gather { get; set; }

    public List<AiShip> Ships { get; }
    public List<AiFleet> Fleets { get; }
    public List<CharacterOp> CharacterOps { get; }
    public List<MissionOp> MissionOps { get; }
    public CharacterOp? RetireRequest { get; set; }

    // Booleans.
    public bool Empty { get; set; }
    public bool Goal { get; set; }
    public bool Complete { get; set; }
    public bool StrongEnough { get; set; }
    public bool NotEmpty { get; set; }
    public bool GeneralAtShip { get; set; }
    public bool CharacterAtShip { get; set; }
    public bool CharacterOpAttached { get; set; }
    public bool CharacterWaiting { get; set; }
    public bool TheaterSet { get; set; }
    public bool ShortFirepower { get; set; }
    public bool ShortAntiFighterFirepower { get; set; }
    public bool ShortTroopCapacity { get; set; }
    public bool ShortFighterCapacity { get; set; }
    public bool ShortBombardment { get; set; }
    public bool ShortTroops { get; set; }
    public bool ShortFighters { get; set; }
    public bool ShortAntiFighters { get; set; }
    public bool ShortInterdictors { get; set; }
    public bool MissionRequested { get; set; }
    public bool CharacterRequested { get; set; }
    public bool OpWithoutTeam { get; set; }
    public bool HasInterdictors { get; set; }
    public bool HasFirepower { get; set; }
    public bool HasAntiFighterFirepower { get; set; }
    public bool HasTroopCapacity { get; set; }
    public bool HasFighterCapacity { get; set; }
    public bool HasBombardment { get; set; }
    public bool HasTroops { get; set; }
    public bool HasFighters { get; set; }
    public bool HasAntiFighters { get; set; }
    public bool HasMissionOps { get; set; }
    public bool HasCharacterOps { get; set; }
    public bool OpTeamed { get; set; }
    /// <summary>
    /// Covers only the five firepower, capacity and bombardment shortfalls; troop, fighter,
    /// anti-fighter and interdictor shortages are not included.
    /// </summary>
    public bool ForceShort
    {
        get { return ShortFirepower || ShortAntiFighterFirepower || ShortTroopCapacity || ShortFighterCapacity || ShortBombardment; }
    }
    /// <summary>
    /// Adds troop, fighter and anti-fighter shortfalls and OpWithoutTeam to ForceShort;
    /// ShortInterdictors still has no effect here.
    /// </summary>
    public bool AnyShort
    {
        get { return ForceShort || ShortTroops || ShortFighters || ShortAntiFighters || OpWithoutTeam; }
    }
    /// <summary>
    /// HasInterdictors, HasMissionOps and HasCharacterOps do not count toward this summary.
    /// </summary>
    public bool HasAny
    {
        get { return HasFirepower || HasAntiFighterFirepower || HasTroopCapacity || HasFighterCapacity || HasBombardment || HasTroops || HasFighters || HasAntiFighters || OpTeamed; }
    }
    /// <summary>
    /// Clears all 34 flags in the Booleans group, so ForceShort, AnyShort and HasAny all read false
    /// afterwards; Refresh is outside that group and keeps its value.
    /// </summary>
    internal void ClearStatus()
    {
        Empty = false;
        Goal = false;
        Complete = false;
        StrongEnough = false;
        NotEmpty = false;
        GeneralAtShip = false;
        CharacterAtShip = false;
        CharacterOpAttached = false;
        CharacterWaiting = false;
        TheaterSet = false;
        ShortFirepower = false;
        ShortAntiFighterFirepower = false;
        ShortTroopCapacity = false;
        ShortFighterCapacity = false;
        ShortBombardment = false;
        ShortTroops = false;
        ShortFighters = false;
        ShortAntiFighters = false;
        ShortInterdictors = false;
        MissionRequested = false;
        CharacterRequested = false;
        OpWithoutTeam = false;
        HasInterdictors = false;
        HasFirepower = false;
        HasAntiFighterFirepower = false;
        HasTroopCapacity = false;
        HasFighterCapacity = false;
        HasBombardment = false;
        HasTroops = false;
        HasFighters = false;
        HasAntiFighters = false;
        HasMissionOps = false;
        HasCharacterOps = false;
        OpTeamed = false;
    }

    // Ints.
    public int Firepower { get; set; }
    public int AntiFighterFirepower { get; set; }
    public int TroopCapacity { get; set; }
    public int FighterCapacity { get; set; }
    public int DeathStars { get; set; }
    public int Bombardment { get; set; }
    public int Interdictors { get; set; }
    public int Troops { get; set; }
    public int Fighters { get; set; }
    public int AntiFighters { get; set; }
    public int TroopCapacitySum { get; set; }
    public int FighterCapacitySum { get; set; }
    public int FighterNeed { get; set; }

    private readonly int[] _objectOps = new int[4];
    /// <summary>
    /// Returns a reference into a four-slot array, so callers can assign through it; valid indices
    /// are 0 to 3.
    /// </summary>
    public ref int ObjectOps(int index) => ref _objectOps[index];
    public int RequestKind { get; set; }
    public int RequestSubtype { get; set; }
    public int RetireKey { get; set; }
    private readonly int[] _characterOps = new int[3];
    /// <summary>
    /// Maps types 3 to 5 onto slots 0 to 2; for example, type 4 reaches _characterOps[1]. Any type
    /// below 3 or above 5 throws IndexOutOfRangeException.
    /// </summary>
    public ref int CharacterOpCount(int type) => ref _characterOps[type - 3];
    public int CharacterRequest { get; set; }
    /// <summary>
    /// Zeroes only the ten counters whose names match FleetTask's strength fields.
    /// TroopCapacitySum, FighterCapacitySum, FighterNeed, the two arrays, the request fields,
    /// RetireKey and CharacterRequest keep their values.
    /// </summary>
    internal void ClearCounters()
    {
        Firepower = 0;
        AntiFighterFirepower = 0;
        TroopCapacity = 0;
        FighterCapacity = 0;
        DeathStars = 0;
        Bombardment = 0;
        Interdictors = 0;
        Troops = 0;
        Fighters = 0;
        AntiFighters = 0;
    }
}
