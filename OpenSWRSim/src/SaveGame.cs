/*
 * Saves a whole GameState as camel-cased JSON and reads it back, with every cross-object link
 * written as the linked object's reference number. Save builds the root object through ToDto,
 * whose Ref helper gives each object it reaches a place in a table in first-reach order; the
 * bodies of all table entries then become the Objects list. When compaction leaves out some
 * destroyed staging objects and a kept object still points at one, Save drops that object from the
 * omit set and rebuilds the whole root. Load sniffs for gzip, checks the format, version and mod
 * list on the raw JSON, then FromDto constructs a game from the saved settings. FromDto creates
 * every object before it fills in any fields or links, and then restores sides, views, timers,
 * events, commands, controllers, clock and random state in a fixed order.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

using OpenSWR.Data.Dat;

using OpenSWR.Sim.Ai;

namespace OpenSWR.Sim;

/// <summary>Writes a game as JSON and reads it back.</summary>
public static class SaveGame
{
    /// <summary>A saved game's root object.</summary>
    private sealed class SaveDto
    {
        /// <summary>
        /// Load reads this from the raw JSON node before deserializing and refuses any save where
        /// it is missing, is not a string, or differs from the Format constant.
        /// </summary>
        public string Format { get; set; } = "";
        /// <summary>
        /// Load refuses 1 with its own message and refuses any value other than the Version
        /// constant; a missing or non-numeric value is read as 0 and refused too.
        /// </summary>
        public int Version { get; set; }
        public SettingsDto Settings { get; set; } = new();
        /// <summary>
        /// Random generator state and draw count, handed back to game.Random.Restore only after the
        /// clock has been restored.
        /// </summary>
        public int RngState { get; set; }
        public long RngDraws { get; set; }
        /// <summary>
        /// Clock position; FromDto passes Tick, Day, TicksPerDay, SubTick, DayDue and Serial
        /// together to Clock.Restore, after timers, events and commands are back in place.
        /// </summary>
        public int Tick { get; set; }
        public int Day { get; set; }
        public int TicksPerDay { get; set; }
        public int SubTick { get; set; }
        public bool DayDue { get; set; }
        public uint Serial { get; set; }
        /// <summary>
        /// Copied from game.IdCounter and written straight back to it on load.
        /// </summary>
        public uint NextId { get; set; }
        public bool Ready { get; set; }
        public bool BattleRequired { get; set; }
        public VictoryStatus VictoryState { get; set; }
        /// <summary>
        /// Nullable; Load uses a fresh StoryFlags object when the save has none.
        /// </summary>
        public StoryFlags? StoryFlags { get; set; }
        public int WaveTick { get; set; }
        /// <summary>
        /// Each entry is a pair [owner as an int, count]; Load casts the first element back to
        /// Owner and uses it as the WaveCounts key.
        /// </summary>
        public List<int[]> WaveCounts { get; set; } = new();
        /// <summary>
        /// Sector definition indices in the game's sector order; Load finds each definition by
        /// Common.Index, so an index missing from the game data makes First throw, and Load reports
        /// that as a save that does not fit.
        /// </summary>
        public List<uint> Sectors { get; set; } = new();
        /// <summary>
        /// Systems, Characters and Abodes list every object; Created, Fleets, Facilities and
        /// Missions skip the ones compaction omits.
        /// </summary>
        public List<uint> Systems { get; set; } = new();
        public List<uint> Characters { get; set; } = new();
        public List<uint> Created { get; set; } = new();
        public List<uint> Fleets { get; set; } = new();
        public List<uint> Facilities { get; set; } = new();
        public List<uint> Missions { get; set; } = new();
        public List<uint> Abodes { get; set; } = new();
        /// <summary>
        /// Null when the game has no headquarters system.
        /// </summary>
        public uint? Headquarters { get; set; }
        public List<SideDto> Sides { get; set; } = new();
        public List<ViewDto> Views { get; set; } = new();
        public List<TimerDto> Timers { get; set; } = new();
        public List<EventDto> Events { get; set; } = new();
        public List<CommandDto> Commands { get; set; } = new();
        /// <summary>
        /// One body for each entry of the reference table, in first-reference order; Staging and
        /// the MissionManager always come first.
        /// </summary>
        public List<ObjectDto> Objects { get; set; } = new();
        /// <summary>
        /// The nullable members from here on are set to null when their source is empty or at its
        /// default, so WhenWritingDefault leaves them out of the JSON.
        /// </summary>
        public List<GameMessage>? Log { get; set; }
        public List<ControllerDto>? Controllers { get; set; }
        public int? UiRngState { get; set; }
        public List<ModDto>? Mods { get; set; }
        public int? FilterMode { get; set; }
        public List<SavedWindow>? Windows { get; set; }
    }

    /// <summary>One enabled data mod. Load refuses a save whose mods differ from the active set
    /// in id, version or order.</summary>
    private sealed class ModDto
    {
        /// <summary>
        /// Load compares the ordered (Id, Version) pairs with the active mods, so a change of id,
        /// version or position makes it refuse the save.
        /// </summary>
        public string Id { get; set; } = "";
        public string Version { get; set; } = "";
    }

    /// <summary>One side's controller: its kind, its queued commands and its own state.</summary>
    private sealed class ControllerDto
    {
        public Owner Side { get; set; }
        /// <summary>
        /// Load builds a HumanController for 1, a ComputerController for 3 and an OpenSWRController
        /// for 4, and throws for any other value.
        /// </summary>
        public int Kind { get; set; }
        /// <summary>
        /// Restored before the outbox is refilled, and Append runs on each outbox command after
        /// that.
        /// </summary>
        public uint NextSequence { get; set; }
        /// <summary>
        /// Commands the controller has queued but not yet submitted, written with the same Cmd
        /// conversion as the clock's pending commands.
        /// </summary>
        public List<CommandDto> Outbox { get; set; } = new();

        /// <summary>The computer's pacing: when its last command was issued, and the days since
        /// the last reset.</summary>
        public int Issued { get; set; }
        /// <summary>
        /// Only a ComputerController has this; for other kinds it is 0.
        /// </summary>
        public int DaysSinceReset { get; set; }

        /// <summary>The human side's advisor.</summary>
        public Advisor.State? Advisor { get; set; }

        /// <summary>The computer controller's state, written only once it has started.</summary>
        public JsonObject? Computer { get; set; }

        /// <summary>The OpenSWR controller's policy state.</summary>
        public JsonObject? OpenSWR { get; set; }
    }

    /// <summary>Everything the player chose on the new-game form.</summary>
    private sealed class SettingsDto
    {
        /// <summary>
        /// These seven values go to the GameState constructor in this order; the load rebuilds the
        /// game from them before it restores any saved state.
        /// </summary>
        public Owner PlayerSide { get; set; }
        public int GalaxySize { get; set; }
        public int Difficulty { get; set; }
        public int VictoryFlag { get; set; }
        public int Seed { get; set; }
        public bool HeadToHead { get; set; }
        public ComputerOpponent Opponent { get; set; }
    }

    /// <summary>A side's recorded economy, meters and queued production.</summary>
    private sealed class SideDto
    {
        public Owner Side { get; set; }
        /// <summary>
        /// Maintenance and stock values are copied one to one into the existing side.
        /// </summary>
        public int MaintenanceCapacity { get; set; }
        public int MaintenanceAllocated { get; set; }
        public int Demand { get; set; }
        public bool Exceeded { get; set; }
        public int Speed { get; set; }
        public int RawStock { get; set; }
        public int RefinedStock { get; set; }
        /// <summary>
        /// Each entry is [facility reference, counter], stored as longs so that one array can hold
        /// both the uint reference and the int counter; Load casts them back with (uint) and (int).
        /// </summary>
        public List<long[]> RefineryWaitList { get; set; } = new();
        public List<long[]> ManufacturingWaitList { get; set; } = new();

        /// <summary>The research ledger, the cost scale, and whether recruitment has run.</summary>
        public int[] ResearchPoints { get; set; } = Array.Empty<int>();
        /// <summary>
        /// Load copies these arrays into the side's existing arrays with CopyTo, so a saved array
        /// longer than the side's throws and is reported as a save that does not fit, while a
        /// shorter one leaves the rest of the entries as they were.
        /// </summary>
        public int[] ResearchOrder { get; set; } = Array.Empty<int>();
        public bool[] ResearchExhausted { get; set; } = Array.Empty<bool>();
        public int CostScale { get; set; }
        public bool RecruitmentDone { get; set; }
    }

    /// <summary>A side's what-it-knows record for one object.</summary>
    private sealed class ViewDto
    {
        /// <summary>
        /// Object and Side together form the key of game.Views; they are written sorted by object
        /// reference, then side.
        /// </summary>
        public uint Object { get; set; }
        public Owner Side { get; set; }
        public Owner Owner { get; set; }
        /// <summary>
        /// Parent and the other nullable uints are references into the object table, or null for no
        /// object.
        /// </summary>
        public uint? Parent { get; set; }
        public bool Destroyed { get; set; }
        public bool Enroute { get; set; }
        public bool Uprising { get; set; }
        public bool Populated { get; set; }
        public bool Explored { get; set; }
        public bool Captured { get; set; }
        public int Support { get; set; }
        public bool Completed { get; set; }
        public bool Created { get; set; }
        public bool Usable { get; set; }
        /// <summary>
        /// Resolved on load as a ManufacturingManager, so a reference to an object of any other
        /// class throws an invalid cast.
        /// </summary>
        public uint? BuilderKey { get; set; }
        public bool EnrouteActive { get; set; }
        /// <summary>
        /// Resolved on load as a Mission.
        /// </summary>
        public uint? RoleMission { get; set; }
        public bool Blockade { get; set; }
        public bool Battle { get; set; }
        public bool Damaged { get; set; }
        public int Speed { get; set; }
        public SystemControl Control { get; set; }
        public int QueueCount { get; set; }
        public int TaskStatus { get; set; }
        public int CompletionStatus { get; set; }
        public bool NeverBeenControlled { get; set; }
        public int Updated { get; set; }
    }

    /// <summary>A timer slot. Subject is null when the slot has no object subject; SubjectSide
    /// names the side when the subject is a side rather than a game object.</summary>
    private sealed class TimerDto
    {
        /// <summary>
        /// Type and Target key the slot in game.Timers; an EventDto names its slot by the same
        /// pair.
        /// </summary>
        public int Type { get; set; }
        public uint Target { get; set; }
        /// <summary>
        /// Set only when the subject is a game object; a side subject or no subject gives null.
        /// </summary>
        public uint? Subject { get; set; }
        /// <summary>
        /// Left at its default unless the subject is a side; Load reads a default value here as no
        /// subject.
        /// </summary>
        public Owner SubjectSide { get; set; }
        /// <summary>
        /// These four values are passed, with Active, to the slot's Restore on load.
        /// </summary>
        public uint Serial { get; set; }
        public int Base { get; set; }
        public int Variance { get; set; }
        public bool Active { get; set; }
    }

    /// <summary>A scheduled timer event, resolved back to its slot on load.</summary>
    private sealed class EventDto
    {
        /// <summary>
        /// Resolved on load as g.Timers[(Type, Target)], so the slot must already exist; FromDto
        /// restores timers before events for that reason.
        /// </summary>
        public int Type { get; set; }
        public uint Target { get; set; }
        /// <summary>
        /// The day the event fires; it is set on the rebuilt TimerEvent.
        /// </summary>
        public int FireDay { get; set; }
        /// <summary>
        /// Serial, Base and Variance come from the event's own copy, t.Copy, not from the slot, so
        /// they can differ from the slot's current values.
        /// </summary>
        public uint Serial { get; set; }
        public int Base { get; set; }
        public int Variance { get; set; }
    }

    /// <summary>One queued command.</summary>
    private sealed class CommandDto
    {
        /// <summary>
        /// Type and Side are the constructor arguments of the rebuilt Command.
        /// </summary>
        public int Type { get; set; }
        public Owner Side { get; set; }
        /// <summary>
        /// Targets and Modes are parallel lists: entry i of each comes from the same (object, mode)
        /// pair, and Load pairs them back by index, so a Modes list shorter than Targets throws.
        /// </summary>
        public List<uint> Targets { get; set; } = new();
        public List<int> Modes { get; set; } = new();
        /// <summary>
        /// Null when the command has no object argument.
        /// </summary>
        public uint? ArgRef { get; set; }
        public uint ArgInt { get; set; }
        /// <summary>
        /// Copied out of the command as an array on save and assigned back directly on load.
        /// </summary>
        public uint[] Fields { get; set; } = Array.Empty<uint>();
        public List<uint> Decoys { get; set; } = new();
        public uint Serial { get; set; }
        /// <summary>
        /// Kept with Serial so that the command keeps its place and identity when it is submitted
        /// again.
        /// </summary>
        public uint Sequence { get; set; }
        public string? Text { get; set; }
    }

    /// <summary>
    /// A game object, by kind, type and id. Its relations to other objects are saved as object
    /// references.
    /// </summary>
    private sealed class ObjectDto
    {
        /// <summary>
        /// Names the class to construct on load: one of "fixed", "mission", "system", "manager",
        /// "facility", "character", "agent", "fleet" or "object"; any other value throws.
        /// </summary>
        public string Kind { get; set; } = "";
        /// <summary>
        /// Type and Id together give the key that Load files the object under and that every
        /// reference to it is resolved through.
        /// </summary>
        public uint Type { get; set; }
        public uint Id { get; set; }
        public Owner Owner { get; set; }
        public bool Usable { get; set; }
        public bool Created { get; set; }
        public bool Completed { get; set; }
        public bool Destroyed { get; set; }
        public bool Enroute { get; set; }
        public bool EnrouteActive { get; set; }
        public bool Existing { get; set; }
        public bool Damaged { get; set; }
        public bool HyperdriveActive { get; set; }
        public bool Autorouting { get; set; }
        public bool Locked { get; set; }
        public bool ReadyForDelete { get; set; }
        public bool Constructed { get; set; }
        public bool AutoscrapRequested { get; set; }
        public int DestroyedReason { get; set; }
        public SideSet Observed { get; set; }
        /// <summary>
        /// Nullable, and copied to and from the object as is.
        /// </summary>
        public SideSet? LiveSides { get; set; }
        public int LockCount { get; set; }
        public bool AckedReal { get; set; }
        public SideSet AckedViews { get; set; }
        /// <summary>
        /// Contents references in order, skipping omitted objects; Load adds them back with Add in
        /// the same order.
        /// </summary>
        public List<uint> Contents { get; set; } = new();
        /// <summary>
        /// Resolved on load as a ManufacturingManager.
        /// </summary>
        public uint? BuilderKey { get; set; }
        public uint? Destination { get; set; }
        public int Eta { get; set; }
        public bool DestroyedRunningBlockade { get; set; }
        public int WithdrawPercent { get; set; }
        public bool DetectorIsDecoyed { get; set; }
        public int HullDamage { get; set; }
        public int SquadSizeDamage { get; set; }
        /// <summary>
        /// Written and read back whole, as one value.
        /// </summary>
        public CriticalHitCounts CriticalHits { get; set; }
        public bool RepairActive { get; set; }
        public bool FastRepair { get; set; }
        public int IonAccumulator { get; set; }
        public int LaserAccumulator { get; set; }
        public int ShieldsAbsorbed { get; set; }
        /// <summary>
        /// Each sub-body is set only when the object is of that class; the checks are independent,
        /// so an object of several of these classes gets every sub-body that applies.
        /// </summary>
        public FleetDto? Fleet { get; set; }
        public AgentDto? Agent { get; set; }
        public CharacterDto? Character { get; set; }
        public FacilityDto? Facility { get; set; }
        public ManagerDto? Manager { get; set; }
        public SystemDto? System { get; set; }
        public MissionDto? Mission { get; set; }
    }

    /// <summary>
    /// Fleet flags, copied one to one.
    /// </summary>
    private sealed class FleetDto
    {
        public bool Real { get; set; }
        public bool Reserve { get; set; }
        public bool NewFleet { get; set; }
        public bool Battle { get; set; }
        public bool Blockade { get; set; }
        public bool Bombard { get; set; }
        public bool Assault { get; set; }
    }

    /// <summary>
    /// Agent state; an object that is also a Character gets a CharacterDto as well.
    /// </summary>
    private sealed class AgentDto
    {
        /// <summary>
        /// Copied into the agent's existing Skills array on load, so a longer saved array throws.
        /// </summary>
        public int[] Skills { get; set; } = Array.Empty<int>();
        /// <summary>
        /// Resolved on load as a Mission.
        /// </summary>
        public uint? Mission { get; set; }
        public bool OnMission { get; set; }
        public bool ResignRequest { get; set; }
        public bool ResignOnInjury { get; set; }
        public bool RemoveRequest { get; set; }
        public bool Adrift { get; set; }
        public bool IsDecoying { get; set; }
        /// <summary>
        /// ParentAtMission may be any object, while LocationAtMission is resolved on load as a
        /// StarSystem.
        /// </summary>
        public uint? ParentAtMission { get; set; }
        public uint? LocationAtMission { get; set; }
    }

    /// <summary>
    /// Character state; its references resolve to Character except Captor, which may be any object.
    /// </summary>
    private sealed class CharacterDto
    {
        public int ForceBonus { get; set; }
        public int State { get; set; }
        public bool Captured { get; set; }
        public bool CanEscape { get; set; }
        public bool EscapeRequest { get; set; }
        public bool CanHeal { get; set; }
        public bool Healing { get; set; }
        public bool FastHeal { get; set; }
        /// <summary>
        /// Null when the character has no captor.
        /// </summary>
        public uint? Captor { get; set; }
        public int Injury { get; set; }
        public bool KnownJedi { get; set; }
        public bool JediPotential { get; set; }
        public int ForceRank { get; set; }
        public bool KnowsHeritage { get; set; }
        public bool FinalBattleReady { get; set; }
        public bool DagobahCompleted { get; set; }
        /// <summary>
        /// Resolved on load as a Character; EncounterSerial goes with it.
        /// </summary>
        public uint? EncounterKey { get; set; }
        public uint EncounterSerial { get; set; }
        /// <summary>
        /// On load, the character named here, if any, has its DiscoveredForceUser set to the
        /// character that carries this body.
        /// </summary>
        public uint? DiscoveredBy { get; set; }
        /// <summary>
        /// Assigned on load only when present, so a missing value leaves whatever the constructor
        /// set.
        /// </summary>
        public uint? DiscoveredForceUser { get; set; }
        public bool ForceActive { get; set; }
        /// <summary>
        /// Nullable, so that no modifier stays distinct from a modifier of zero.
        /// </summary>
        public int? MissionHyperdriveModifier { get; set; }
        public int CommandKind { get; set; }
    }

    /// <summary>
    /// Facility state; ProcessingRate is a constructor argument on load, and the rest is set after
    /// construction.
    /// </summary>
    private sealed class FacilityDto
    {
        /// <summary>
        /// Passed to the Facility constructor instead of being assigned later.
        /// </summary>
        public int ProcessingRate { get; set; }
        public int Capacity { get; set; }
        public int Allocated { get; set; }
        public int Modifier { get; set; }
        public int CycleLength { get; set; }
        /// <summary>
        /// Written and read back whole, as one value.
        /// </summary>
        public FacilityState State { get; set; }
        public bool Suspended { get; set; }
        public bool PointPresent { get; set; }
        public bool PointProcessed { get; set; }
        public bool Processing { get; set; }
        public bool OnStartupCycle { get; set; }
        public int CompletionDay { get; set; }
        public int WaitCounter { get; set; }
    }

    /// <summary>
    /// Manufacturing manager state; a manager is constructed only after all non-manager objects
    /// exist, because its constructor needs its system.
    /// </summary>
    private sealed class ManagerDto
    {
        /// <summary>
        /// Always a reference, written with R; Load resolves it and casts it to StarSystem for the
        /// constructor.
        /// </summary>
        public uint System { get; set; }
        public ManufacturingKind Kind { get; set; }
        /// <summary>
        /// Order references in queue order, appended back on load.
        /// </summary>
        public List<uint> Orders { get; set; } = new();
        public int CompletedPoints { get; set; }
        public int Overflow { get; set; }
        /// <summary>
        /// Always a reference, not nullable, so the manager must have a target key when it is
        /// saved.
        /// </summary>
        public uint TargetKey { get; set; }
        /// <summary>
        /// Null when every entry is null; otherwise one entry per slot, each a reference or null,
        /// written back by index into the manager's existing array.
        /// </summary>
        public uint?[]? ViewTargetKey { get; set; }
        /// <summary>
        /// Written only as true, with null otherwise, and read back as false when absent.
        /// </summary>
        public bool? Reserved { get; set; }
    }

    /// <summary>
    /// Star system state beyond what its definition supplies.
    /// </summary>
    private sealed class SystemDto
    {
        /// <summary>
        /// Set in the StarSystem object initializer on load, before the fields pass.
        /// </summary>
        public int InitIndex { get; set; }
        public bool Disloyal { get; set; }
        public bool Populated { get; set; }
        public int Support { get; set; }
        public int Energy { get; set; }
        public int RawMaterials { get; set; }
        public int UsedEnergy { get; set; }
        public int UsedRaw { get; set; }
        public int ProductionModifier { get; set; }
        public int SmugglingPercent { get; set; }
        public bool Garrisoned { get; set; }
        public SystemControl Control { get; set; }
        public bool NeverBeenControlled { get; set; }
        public bool Uprising { get; set; }
        public bool Suppressing { get; set; }
        public bool DeathStarNearby { get; set; }
        public bool CombatUnitFastRepair { get; set; }
        public int InciteTotal { get; set; }
        public int SubdueTotal { get; set; }
        public int IncidentSupportDelta { get; set; }
        public int GarrisonRequirement { get; set; }
        public int GarrisonSurplus { get; set; }
        public bool BattlePending { get; set; }
        public bool BattleToHost { get; set; }
        public Owner BattleReady { get; set; }
        public Owner BattleWon { get; set; }
        public Owner ControlBattleWon { get; set; }
        /// <summary>
        /// The three loss arrays are copied into the system's existing arrays, so longer saved
        /// arrays throw.
        /// </summary>
        public int[] BattleLoss { get; set; } = Array.Empty<int>();
        public int[] AssaultLoss { get; set; } = Array.Empty<int>();
        public int[] BombardLoss { get; set; } = Array.Empty<int>();
        public Owner BattleWithdrew { get; set; }
        public Owner Blockader { get; set; }
        /// <summary>
        /// Manager references in slot order; Load assigns them by index into the system's existing
        /// Managers, so a longer list throws.
        /// </summary>
        public List<uint> Managers { get; set; } = new();
        public bool Blockade { get; set; }
        public bool Battle { get; set; }
        public bool Explored { get; set; }
    }

    /// <summary>
    /// Mission state; UserId, ImpliedTeam and Mandatory are set when the mission is constructed,
    /// and the rest in the later fields pass.
    /// </summary>
    private sealed class MissionDto
    {
        /// <summary>
        /// Set in the Mission object initializer together with ImpliedTeam and Mandatory.
        /// </summary>
        public uint UserId { get; set; }
        public int TaskStatus { get; set; }
        public int CompletionStatus { get; set; }
        public int Phase { get; set; }
        public int LastPhase { get; set; }
        public bool Ready { get; set; }
        public bool ImpliedTeam { get; set; }
        public bool Mandatory { get; set; }
        public uint? Origin { get; set; }
        public uint? Objective { get; set; }
        /// <summary>
        /// Team, Decoys and Captured are agent references, cast to Agent on load.
        /// </summary>
        public List<uint> Team { get; set; } = new();
        public List<uint> Decoys { get; set; } = new();
        public List<uint> Captured { get; set; } = new();
        public uint? TargetKey { get; set; }
        public uint? TargetLocation { get; set; }
        public uint? Leader { get; set; }
        public uint? Recruited { get; set; }
        public uint? Teacher { get; set; }
        public int StartDay { get; set; }
        public int Accumulator { get; set; }
        public int LevelsGained { get; set; }
        /// <summary>
        /// Written and read back whole, as one value.
        /// </summary>
        public EncounterCodes Encounters { get; set; }
    }

    /// <summary>Camel-cased names; default values are left out.</summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
    };

    /// <summary>
    /// Writes the game as JSON. With compact, destroyed staging objects that nothing refers to
    /// and neither side still knows of are left out.
    /// </summary>
    public static void Save(GameState game, Stream stream, bool compact = true)
    {
        // Without compaction the omit set starts and stays empty, so the loop runs exactly once.
        var omit = compact ? Compactable(game) : new HashSet<GameObject>();
        // Each round builds a fresh root and table, so nothing from a rejected round reaches the
        // stream.
        while (true)
        {
            // Throws before anything is written when a battle request or queued notifications are
            // open, which leaves the stream untouched.
            var (root, table) = ToDto(game, omit);
            // The table holds every object Ref reached, so an omitted object found in it is one
            // that some kept object still points at.
            var stale = table.Where(omit.Contains).ToList();
            // Only a round that reached no omitted object is serialized; the loop ends because
            // each retry shrinks the omit set, and an empty set always passes.
            if (stale.Count == 0)
            {
                // Uses the shared Options, so names are camel-cased and default values are left
                // out.
                JsonSerializer.Serialize(stream, root, Options);
                break;
            }

            // An omitted object turned out to be referenced by a kept one; keep it after all.
            omit.ExceptWith(stale);
        }
    }

    /// <summary>The destroyed staging objects that may be left out of a save.</summary>
    private static HashSet<GameObject> Compactable(GameState game)
    {
        // Objects that a timed event targets or a logged message mentions stay.
        var timed = game.Clock.TimedEvents.OfType<TimerEvent>().Select(e => e.Slot.Target).ToHashSet();
        // Each message contributes its Subject, Mission and Encyclopedia values, and any of these
        // keeps the object it names.
        var logged = game.Log.SelectMany(m => new[] { m.Subject, m.Mission, m.Encyclopedia }).ToHashSet();

        // Whether the side's view of the object no longer matters.
        bool Forgotten(GameObject x, Owner side)
        {
            // A view parent that is some object other than Staging, or views the side still holds
            // of the object's contents, means the side's view still matters.
            var parent = Knowledge.ViewParent(game, x, side);
            if (parent is not null && !ReferenceEquals(parent, game.Staging) || Knowledge.HasContentViews(game, x, side))
                return false;

            // Otherwise the view is forgotten when the side never saw the object created, or when
            // the side's view shows it destroyed (an unknown state counts as not destroyed) and
            // the side has acknowledged its views.
            return !Knowledge.ViewCreated(game, x, side)
                || Knowledge.ViewDestroyed(game, x, side).GetValueOrDefault() && x.AckedViews[side];
        }

        // Holds the objects that will be omitted; Save may later remove entries from it.
        var omit = new HashSet<GameObject>();

        // Only direct contents of Staging are candidates: destroyed, deletable, empty, unlocked,
        // not yet deleted, not the target of a timed event, not named in the log, and forgotten by
        // both the Alliance and the Empire.
        foreach (var o in game.Staging.Contents.Where(x =>
            x.Destroyed
            && Objects.Deletable(x)
            && x.Contents.Count == 0
            && !x.Locked
            && !x.Deleted
            && !timed.Contains(x.Ref)
            && !logged.Contains(x.Ref)
            && Forgotten(x, Owner.Alliance)
            && Forgotten(x, Owner.Empire)))
            omit.Add(o);

        // Only a first guess; references found while the save is built can put objects back.
        return omit;
    }

    /// <summary>
    /// Builds the save's root object, and the table of every object it references, in the order
    /// each was first referenced.
    /// </summary>
    private static (SaveDto Root, List<GameObject> Table) ToDto(
        GameState game, HashSet<GameObject> omit)
    {
        // A pending hosted battle is not part of the saved state, so saving then is refused.
        if (game.HostedBattle is not null)
            throw new InvalidOperationException("A battle request is open: answer it first.");

        // Queued notifications are not saved either, so a save is allowed only between host-loop
        // ticks.
        if (game.Clock.HasQueuedNotifications)
            throw new InvalidOperationException(
                "Notifications are queued: save between host-loop ticks.");

        // Maps each reference value to the object first seen with it, which is how a second object
        // with the same reference is caught.
        var index = new Dictionary<uint, GameObject>();
        // Every object the root reaches, in first-reach order; its bodies become Objects, and Save
        // checks it against the omit set.
        var table = new List<GameObject>();
        // Registers the object on first sight, so writing a reference also adds the object's body
        // to the save.
        uint Ref(GameObject o)
        {
            // A new reference goes into both the index and the table.
            if (!index.TryGetValue(o.Ref, out var other)) { index[o.Ref] = o; table.Add(o); }

            // Two objects sharing a type and id would serialize the same reference twice.
            else if (!ReferenceEquals(other, o))
                throw new InvalidOperationException($"Two objects share the reference {o.Ref:X8}.");

            // The value written into the JSON is the object's own Ref.
            return o.Ref;
        }
        // A null object gives a null reference and registers nothing.
        uint? Opt(GameObject? o) => o is null ? null : Ref(o);
        // Registers every object in order and returns their references.
        List<uint> List(IEnumerable<GameObject> list) => list.Select(Ref).ToList();
        // Removes omitted objects from a list; only the lists that compaction may shrink pass
        // through it.
        IEnumerable<GameObject> Live(IEnumerable<GameObject> list) => list.Where(o => !omit.Contains(o));
        // Splits each (target, mode) pair into the two parallel lists Targets and Modes.
        CommandDto Cmd(Command c) => new()
        {
            Type = c.Type, Side = c.Side, Targets = c.Targets.Select(t => Ref(t.Item1)).ToList(), Modes = c.Targets.Select(t => t.Item2).ToList(),
            ArgRef = Opt(c.ArgRef), ArgInt = c.ArgInt, Fields = c.Fields.ToArray(), Decoys = List(c.Decoys),
            Serial = c.Serial, Sequence = c.Sequence, Text = c.Text,
        };

        // The clock supplies the time fields here and, further down, the timed events and pending
        // commands.
        var clock = game.Clock;
        // The root's scalar fields go in first; none of them calls Ref, so the table is still
        // empty when Staging is registered below.
        var root = new SaveDto
        {
            Format = Format, Version = Version,

            Settings = new SettingsDto
            {
                PlayerSide = game.Settings.PlayerSide,
                GalaxySize = game.Settings.GalaxySize, Difficulty = game.Settings.Difficulty,
                VictoryFlag = game.Settings.VictoryFlag, Seed = game.Settings.Seed,
                HeadToHead = game.Settings.HeadToHead, Opponent = game.Settings.Opponent,
            },
            RngState = game.Random.State, RngDraws = game.Random.Draws,

            // Clock
            Tick = clock.Tick, Day = clock.Day, TicksPerDay = clock.TicksPerDay, SubTick = clock.SubTick,
            DayDue = clock.DayDue, Serial = clock.Serial,
            NextId = game.IdCounter,
            Ready = game.Ready, BattleRequired = game.BattleRequired,
            VictoryState = game.VictoryState,
            StoryFlags = game.StoryFlags,

            WaveTick = game.WaveTick,
            WaveCounts = game.WaveCounts.Select(e => new[] { (int)e.Key, e.Value }).ToList(),
            Sectors = game.Sectors.Select(s => s.Definition.Common.Index).ToList(),
        };

        // Registering these two first makes them table entries 0 and 1, so their bodies lead
        // Objects; Load matches them as the "fixed" kind by type and id.
        Ref(game.Staging);
        Ref(game.MissionManager);
        // Null when the game has no headquarters system.
        root.Headquarters = Opt(game.HeadquartersSystem);
        // Systems and characters are written in full, including any that compaction marked for
        // omission.
        root.Systems = List(game.Systems);
        root.Characters = List(game.Characters);

        // Only these four lists pass through Live and lose omitted objects.
        root.Created = List(Live(game.Created));
        root.Fleets = List(Live(game.Fleets));
        root.Facilities = List(Live(game.Facilities));
        root.Missions = List(Live(game.Missions));

        // Only the abode objects are written; Load rebuilds the keys from each object's Type.
        root.Abodes = List(game.Abodes.Values);

        // One entry per side; each wait-list entry registers its facility through Ref.
        foreach (var (owner, s) in game.Sides)
            root.Sides.Add(new SideDto
            {
                Side = owner,
                MaintenanceCapacity = s.MaintenanceCapacity, MaintenanceAllocated = s.MaintenanceAllocated,
                Demand = s.Demand, Exceeded = s.Exceeded, Speed = s.Speed,
                RawStock = s.RawStock, RefinedStock = s.RefinedStock,
                RefineryWaitList = s.RefineryWaitList.Select(w => new long[] { Ref(w.Facility), w.Counter }).ToList(),
                ManufacturingWaitList = s.ManufacturingWaitList.Select(w => new long[] { Ref(w.Facility), w.Counter }).ToList(),
                ResearchPoints = [.. s.ResearchPoints],
                ResearchOrder = [.. s.ResearchOrder],
                ResearchExhausted = [.. s.ResearchExhausted],
                CostScale = s.CostScale,
                RecruitmentDone = s.RecruitmentDone,
            });

        // Views are keyed by object and side. Views of omitted objects are dropped here, but a
        // view's parent or role mission may still reference an omitted object, which the retry
        // then keeps. They are written by key, as the timers are.
        foreach (var ((view, side), v) in game.Views.Where(e => !omit.Contains(e.Key.Item1)).OrderBy(e => (e.Key.Object.Ref, e.Key.Side)))
            root.Views.Add(new ViewDto
            {
                Object = Ref(view), Side = side,
                Owner = v.Owner, Parent = Opt(v.Parent), Destroyed = v.Destroyed, Enroute = v.Enroute,
                Uprising = v.Uprising, Populated = v.Populated, Explored = v.Explored, Captured = v.Captured, Support = v.Support,
                Completed = v.Completed, Created = v.Created, Usable = v.Usable,
                BuilderKey = Opt(v.BuilderKey), EnrouteActive = v.EnrouteActive, RoleMission = Opt(v.RoleMission),
                Blockade = v.Blockade, Battle = v.Battle, Damaged = v.Damaged, Speed = v.Speed,
                Control = v.Control, QueueCount = v.QueueCount, TaskStatus = v.TaskStatus,
                CompletionStatus = v.CompletionStatus, NeverBeenControlled = v.NeverBeenControlled, Updated = v.Updated,
            });

        // An inactive timer that no event names is dropped when its target is in staging or its
        // subject was deleted; timers of omitted objects go too. They are written by key, since the
        // table's own order depends on which slots earlier removals freed.
        var named = clock.TimedEvents.OfType<TimerEvent>().Select(e => e.Slot).ToHashSet();
        // References of all objects directly in staging, used below to drop inactive timers whose
        // target sits there.
        var staged = game.Staging.Contents.Select(o => o.Ref).ToHashSet();
        // Compared by reference value, because timers hold their target as a reference and not as
        // an object.
        var omitted = omit.Select(o => o.Ref).ToHashSet();
        // Sorted by (Type, Target) before filtering. A timer is kept when it is active, or an
        // event names it, or its target is outside staging and its subject is not a deleted
        // object; it is never kept when its target is omitted. For example, an inactive, unnamed
        // timer targeting a staged object is dropped.
        foreach (var t in game.Timers.Values.OrderBy(t => (t.Type, t.Target)).Where(t =>
            (t.Active || named.Contains(t) || !staged.Contains(t.Target) && t.Subject is not GameObject { Deleted: true })
            && !omitted.Contains(t.Target)))
            root.Timers.Add(new TimerDto
            {
                Type = t.Type, Target = t.Target,
                Subject = t.Subject switch { null or SideState => null, GameObject o => Ref(o), var other => throw new InvalidOperationException(
                    $"Timer {t.Type:X} subject {other} cannot be saved.") }, SubjectSide = t.Subject is SideState side ? side.Owner : default,
                Serial = t.Serial, Base = t.Base, Variance = t.Variance, Active = t.Active,
            });

        // Written in the clock's own order; any timed event that is not a TimerEvent makes the
        // save throw.
        foreach (var ev in clock.TimedEvents)
        {
            if (ev is not TimerEvent t) throw new InvalidOperationException(
                $"Timed event {ev} cannot be saved.");

            // The event's own serial, base and variance, which Load passes to the rebuilt
            // TimerEvent.
            var (serial, b, v) = t.Copy;
            root.Events.Add(new EventDto
            {
                Type = t.Slot.Type, Target = t.Slot.Target, FireDay = t.FireDay,
                Serial = serial, Base = b, Variance = v,
            });
        }

        // Pending commands are submitted again on load, in this order.
        foreach (var c in clock.PendingCommands)
            root.Commands.Add(Cmd(c));

        // Controllers, and the shared UI random state with them, are written only when the game
        // has controllers.
        if (game.Controllers.Count > 0)
        {
            // Issued comes from a ComputerController or OpenSWRController and is 0 otherwise. A
            // computer's state is saved only once it has started, and it gets Ref so that objects
            // it mentions join the table.
            root.Controllers = game.Controllers.Values.Select(k => new ControllerDto
            {
                Side = k.Side, Kind = k.Kind, NextSequence = k.NextSequence,
                Outbox = k.Outbox.Select(Cmd).ToList(),
                Issued = k is ComputerController computer ? computer.Issued : k is OpenSWRController openSwr ? openSwr.Issued : 0,
                DaysSinceReset = (k as ComputerController)?.DaysSinceReset ?? 0,
                Advisor = (k as HumanController)?.Advisor?.Save(),
                Computer = k is ComputerController started && k.Started ? started.Save(Ref) : null,
                OpenSWR = (k as OpenSWRController)?.Save(),
            }).ToList();
            // Saved here, but restored by Load as the very last step.
            root.UiRngState = UiRandom.Shared.State;
        }

        // The table grows while its bodies are written, so it is walked by index.
        for (var i = 0; i < table.Count; i++)
            root.Objects.Add(ToDto(game, table[i], Ref, Opt, List, omit));

        // An empty log is written as null and left out of the JSON.
        root.Log = game.Log.Count == 0 ? null : game.Log.ToList();
        // An empty mod set is left out; Load treats a missing list as no mods.
        root.Mods = game.Definitions.Mods.Count == 0 ? null
            : game.Definitions.Mods.Select(m => new ModDto { Id = m.Item1, Version = m.Item2 }).ToList();
        // 128 is treated as the default filter mode: it is written as null, and Load turns a
        // missing value back into 128.
        root.FilterMode = game.FilterMode == 128 ? null : game.FilterMode;
        // An empty window list is left out, and Load then adds nothing.
        root.Windows = game.Windows.Count == 0 ? null : game.Windows.ToList();

        // The table goes back to Save, which checks it against the omit set.
        return (root, table);
    }

    /// <summary>One object's serialized body.</summary>
    private static ObjectDto ToDto(
        GameState game, GameObject o, Func<GameObject, uint> R,
        Func<GameObject, uint?> N, Func<IEnumerable<GameObject>, List<uint>> L,
        HashSet<GameObject> omit)
    {
        // The kind is the first test that matches, in the order shown, so an object that passes
        // several tests gets the earlier kind and is rebuilt as that class. Contents skip omitted
        // objects, and every reference goes through R or N, so the objects they point at join the
        // table too.
        var d = new ObjectDto
        {
            Kind = o == game.Staging || o == game.MissionManager ? "fixed"
                : o is Mission ? "mission"
                : o is StarSystem ? "system"
                : o is ManufacturingManager ? "manager"
                : o is Facility ? "facility"
                : o is Character ? "character"
                : o is Agent ? "agent"
                : o is Fleet ? "fleet"
                : "object",
            Type = o.Type, Id = o.Id, Owner = o.Owner,
            Usable = o.Usable, Created = o.Created, Completed = o.Completed,
            Destroyed = o.Destroyed, Enroute = o.Enroute,
            EnrouteActive = o.EnrouteActive, Existing = o.Existing, Damaged = o.Damaged,
            HyperdriveActive = o.HyperdriveActive, Autorouting = o.Autorouting,
            Locked = o.Locked, ReadyForDelete = o.ReadyForDelete, Constructed = o.Constructed,
            AutoscrapRequested = o.AutoscrapRequested, DestroyedReason = o.DestroyedReason,
            Observed = o.Observed, LiveSides = o.LiveSides, LockCount = o.LockCount,
            AckedReal = o.AckedReal, AckedViews = o.AckedViews,
            BuilderKey = N(o.BuilderKey), Destination = N(o.Destination), Eta = o.Eta,
            DestroyedRunningBlockade = o.DestroyedRunningBlockade,
            WithdrawPercent = o.WithdrawPercent,
            DetectorIsDecoyed = o.DetectorIsDecoyed,
            HullDamage = o.HullDamage, SquadSizeDamage = o.SquadSizeDamage, CriticalHits = o.CriticalHits, RepairActive = o.RepairActive,
            FastRepair = o.FastRepair, IonAccumulator = o.IonAccumulator, LaserAccumulator = o.LaserAccumulator,
            ShieldsAbsorbed = o.ShieldsAbsorbed,
            Contents = L(o.Contents.Where(x => !omit.Contains(x))),
        };

        // The fleet flags go in a separate sub-body that is set only for fleets.
        if (o is Fleet fleet) d.Fleet = new()
        {
            Real = fleet.Real, Reserve = fleet.Reserve, NewFleet = fleet.NewFleet,
            Battle = fleet.Battle, Blockade = fleet.Blockade,
            Bombard = fleet.Bombard, Assault = fleet.Assault,
        };

        // Skills are copied into a fresh array.
        if (o is Agent agent) d.Agent = new()
        {
            Skills = agent.Skills.ToArray(),
            Mission = N(agent.Mission), OnMission = agent.OnMission,
            ResignRequest = agent.ResignRequest, ResignOnInjury = agent.ResignOnInjury, RemoveRequest = agent.RemoveRequest,
            Adrift = agent.Adrift, IsDecoying = agent.IsDecoying,
            ParentAtMission = N(agent.ParentAtMission), LocationAtMission = N(agent.LocationAtMission),
        };

        // Only DiscoveredForceUser is written from the character's discovery links; Load also
        // accepts DiscoveredBy.
        if (o is Character character) d.Character = new()
        {
            ForceBonus = character.ForceBonus,
            State = character.State, Captured = character.Captured,
            CanEscape = character.CanEscape, EscapeRequest = character.EscapeRequest,
            CanHeal = character.CanHeal, Healing = character.Healing, FastHeal = character.FastHeal, Captor = N(character.Captor), Injury = character.Injury,
            KnownJedi = character.KnownJedi, JediPotential = character.JediPotential, ForceRank = character.ForceRank,
            KnowsHeritage = character.KnowsHeritage, FinalBattleReady = character.FinalBattleReady, DagobahCompleted = character.DagobahCompleted,
            EncounterKey = N(character.EncounterKey), EncounterSerial = character.EncounterSerial, DiscoveredForceUser = N(character.DiscoveredForceUser),
            ForceActive = character.ForceActive, MissionHyperdriveModifier = character.MissionHyperdriveModifier,
            CommandKind = character.CommandKind,
        };

        // Every facility field is written here, ProcessingRate included, even though Load passes
        // it to the constructor.
        if (o is Facility facility) d.Facility = new()
        {
            ProcessingRate = facility.ProcessingRate,
            Capacity = facility.Capacity, Allocated = facility.Allocated, Modifier = facility.Modifier, CycleLength = facility.CycleLength,
            State = facility.State, Suspended = facility.Suspended, PointPresent = facility.PointPresent, PointProcessed = facility.PointProcessed,
            Processing = facility.Processing, OnStartupCycle = facility.OnStartupCycle, CompletionDay = facility.CompletionDay, WaitCounter = facility.WaitCounter,
        };

        // ViewTargetKey is written only when at least one entry is set, and Reserved only when it
        // is true; both keep the JSON small for the common case.
        if (o is ManufacturingManager m) d.Manager = new()
        {
            System = R(m.System), Kind = m.Kind, Orders = L(m.Orders),
            CompletedPoints = m.CompletedPoints, Overflow = m.Overflow, TargetKey = R(m.TargetKey),
            ViewTargetKey = m.ViewTargetKey.Any(x => x is not null) ? m.ViewTargetKey.Select(N).ToArray() : null,
            Reserved = m.Reserved ? true : null,
        };

        // Written only for star systems; the loss arrays are copied into fresh arrays.
        if (o is StarSystem system) d.System = new()
        {
            InitIndex = system.InitIndex,
            Disloyal = system.Disloyal,
            Populated = system.Populated, Support = system.Support, Energy = system.Energy, RawMaterials = system.RawMaterials,
            UsedEnergy = system.UsedEnergy, UsedRaw = system.UsedRaw,
            ProductionModifier = system.ProductionModifier, SmugglingPercent = system.SmugglingPercent,
            Garrisoned = system.Garrisoned, Control = system.Control,
            NeverBeenControlled = system.NeverBeenControlled, Uprising = system.Uprising, Suppressing = system.Suppressing,
            DeathStarNearby = system.DeathStarNearby, CombatUnitFastRepair = system.CombatUnitFastRepair,
            InciteTotal = system.InciteTotal, SubdueTotal = system.SubdueTotal,
            IncidentSupportDelta = system.IncidentSupportDelta,
            GarrisonRequirement = system.GarrisonRequirement, GarrisonSurplus = system.GarrisonSurplus,
            BattlePending = system.BattlePending, BattleToHost = system.BattleToHost, BattleReady = system.BattleReady, BattleWon = system.BattleWon,
            ControlBattleWon = system.ControlBattleWon,
            BattleLoss = system.BattleLoss.ToArray(), AssaultLoss = system.AssaultLoss.ToArray(), BombardLoss = system.BombardLoss.ToArray(),
            BattleWithdrew = system.BattleWithdrew, Blockader = system.Blockader,
            Managers = L(system.Managers),
            Blockade = system.Blockade, Battle = system.Battle, Explored = system.Explored,
        };

        // Written only for missions; every object link goes through N or L, so the objects behind
        // it are saved too.
        if (o is Mission mission) d.Mission = new()
        {
            UserId = mission.UserId, TaskStatus = mission.TaskStatus,
            CompletionStatus = mission.CompletionStatus, Phase = mission.Phase, LastPhase = mission.LastPhase, Ready = mission.Ready,
            ImpliedTeam = mission.ImpliedTeam, Mandatory = mission.Mandatory,
            Origin = N(mission.Origin), Objective = N(mission.Objective),
            Team = L(mission.Team), Decoys = L(mission.Decoys), Captured = L(mission.Captured),
            TargetKey = N(mission.TargetKey),
            TargetLocation = N(mission.TargetLocation),
            Leader = N(mission.Leader), Recruited = N(mission.Recruited), Teacher = N(mission.Teacher),
            StartDay = mission.StartDay, Accumulator = mission.Accumulator, LevelsGained = mission.LevelsGained,
            Encounters = mission.Encounters,
        };

        // The caller adds this body to Objects while the table is still being walked.
        return d;
    }
    /// <summary>
    /// Written as the root's format and required by Load before it reads anything else.
    /// </summary>
    public const string Format = "openswr-save";

    /// <summary>Save format version. A version 1 save is refused.</summary>
    public const int Version = 2;

    /// <summary>Reads a game written by Save.</summary>
    /// <exception cref="InvalidDataException">
    /// The stream isn't a save game, isn't this version's, or doesn't fit the game data.
    /// </exception>
    public static GameState Load(Stream stream, GameDefinitions definitions) => Load(stream, definitions, null);

    /// <summary>
    /// Reads a game written by Save; when rand is given, the human and computer controllers it
    /// restores draw from the generator it gives for their side.
    /// </summary>
    public static GameState Load(Stream stream, GameDefinitions definitions,
        Func<Owner, Func<int, int>>? rand)
    {
        // The gzip check reads ahead and rewinds, so a stream that can't seek is buffered first.
        if (!stream.CanSeek)
        {
            // Buffers the whole stream into memory so that the read position can be reset.
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            buffer.Position = 0;
            // The rest of Load reads the buffer in place of the caller's stream.
            stream = buffer;
        }

        // A save need not begin at position zero, so the sniff rewinds to wherever the stream
        // stood.
        var start = stream.Position;
        // 0x1F 0x8B is the gzip header; when the first byte differs, the second is never read.
        var gzip = stream.ReadByte() == 0x1F && stream.ReadByte() == 0x8B;
        // Rewinds so that either the gzip reader or the JSON parser sees the stream from its
        // start.
        stream.Position = start;
        // leaveOpen keeps the caller's stream open when the gzip reader is disposed.
        using var gz = gzip ? new GZipStream(stream, CompressionMode.Decompress, leaveOpen: true) : null;

        // The whole document is parsed into a node first, so that format and version can be
        // checked before deserializing.
        JsonNode? node;
        // Malformed JSON, or a stream that is neither JSON nor gzip-wrapped JSON, becomes
        // InvalidDataException.
        try { node = JsonNode.Parse(gz ?? stream); }
        catch (JsonException e) { throw new InvalidDataException("Not a save game: " + e.Message, e); }

        // Every failure from here on that is not already an InvalidDataException is wrapped as a
        // save that does not fit.
        try
        {
            // Reads the format only when it is a JSON string; any other kind, or no node at all,
            // leaves it null, so the check below refuses it.
            var format = node is not null && node["format"]?.GetValueKind() == JsonValueKind.String
                ? (string)node["format"]!
                : null;

            // Compared by exact string against the Format constant.
            if (format != Format) throw new InvalidDataException("Not an Open-SWR save game.");

            // A version that is missing or not a number reads as 0, which the check below refuses
            // as unsupported.
            var version = node is not null && node["version"]?.GetValueKind() == JsonValueKind.Number
                ? (int)node["version"]!
                : 0;
            // Version 1 is refused with its own message before the general check.
            if (version == 1) throw new InvalidDataException(
                "This save was made by an older version and can't be loaded.");
            // Any version other than the current one is refused; for example, 3 reports "version 3
            // is not supported (expected 2)".
            if (version != Version)
                throw new InvalidDataException($"Save game version {version} is not supported (expected {Version}).");

            // Uses the same Options as Save, so the camel-cased names map back onto the DTOs.
            var d = JsonSerializer.Deserialize<SaveDto>(node, Options)!;
            // Older saves carry no mod record: they could only contain the core game.
            var mods = (d.Mods ?? []).Select(m => (m.Id, m.Version)).ToList();
            // The order of mods matters: a save made with (a, 1), (b, 2) is refused while (b, 2),
            // (a, 1) is active.
            if (!mods.SequenceEqual(definitions.Mods))
                throw new InvalidDataException(
                    $"Save game was played with mods: {Describe(mods)}; active mods: {Describe(definitions.Mods)}. "
                    + "Enable the same mods in the same order.");

            // Constructs and fills the game; any failure in there is caught below.
            return FromDto(d, definitions, rand);
        }
        catch (Exception e) when (e is not InvalidDataException)
        {
            // A missing reference, a wrong cast, an over-long array or a missing definition
            // reaches here and is reported with the original message.
            throw new InvalidDataException("Save game does not fit the game data: " + e.Message, e);
        }
    }

    /// <summary>
    /// Writes each mod as "id version", joined with commas, or "none" for an empty list; for
    /// example "a 1, b 2".
    /// </summary>
    internal static string Describe(IEnumerable<(string Id, string Version)> mods) =>
        mods.Any() ? string.Join(", ", mods.Select(m => $"{m.Id} {m.Version}")) : "none";

    /// <summary>
    /// Rebuilds the game in passes: it creates all objects, then fills their fields and links, then
    /// restores the game-level state. Each pass needs every object it refers to to exist already.
    /// </summary>
    private static GameState FromDto(SaveDto d, GameDefinitions defs, Func<Owner, Func<int, int>>? rand)
    {
        // Construct at the saved settings, then restore the captured state over the result.
        var g = new GameState(new(
                           d.Settings.PlayerSide, d.Settings.GalaxySize, d.Settings.Difficulty,
                           d.Settings.VictoryFlag, d.Settings.Seed, d.Settings.HeadToHead,
                           d.Settings.Opponent), defs);
        // Sectors are added in saved order; an index missing from the definitions makes First
        // throw.
        foreach (var i in d.Sectors)
            g.Sectors.Add(new(defs.Sectors.First(r => r.Common.Index == i)));

        // Looks up sectors by definition index for the system constructor; two sectors with the
        // same index would make ToDictionary throw.
        var sector = g.Sectors.ToDictionary(s => s.Definition.Common.Index);

        // The key of each object is built from its type's family and its id, and every saved
        // reference is looked up under that key.
        var map = new Dictionary<uint, GameObject>();
        // First pass: creates every non-manager object, with only the fields its constructor or
        // initializer needs.
        foreach (var o in d.Objects.Where(o => o.Kind != "manager"))  // managers are created after their systems below
        {
            // The same key is rebuilt in the later passes to find this object again.
            var key = SdRef.Make(Family.Of(o.Type), o.Id);
            // "fixed" matches Staging or the MissionManager by type and id and must match exactly
            // one. Systems, characters and managers get their id from their definition or
            // constructor, so Check compares it with the saved id. Typed makes sure the type
            // exists for classes built from a bare type.
            GameObject r = o.Kind switch
            {
                "fixed" => new GameObject[] { g.Staging, g.MissionManager }
                    .Single(x => x.Type == o.Type && x.Id == o.Id),
                "mission" => new Mission(defs.Missions.First(r => r.Common.Ref == o.Type), o.Id)
                {
                    FactSink = g,
                    UserId = o.Mission!.UserId, ImpliedTeam = o.Mission.ImpliedTeam,
                    Mandatory = o.Mission.Mandatory,
                },
                "system" => Check(new StarSystem(
                    defs.Systems.First(r => r.Common.Ref == o.Type), sector[defs.Systems.First(r => r.Common.Ref == o.Type).SectorIndex])
                        { InitIndex = o.System!.InitIndex },
                    o),
                "facility" => new Facility(Typed(o, defs), o.Owner, o.Id, o.Facility!.ProcessingRate),
                "character" => Check(new Character(defs.MajorCharacters.Concat(defs.MinorCharacters)
                    .First(r => r.Common.Ref == o.Type), o.Owner), o),
                "agent" => new Agent(Typed(o, defs), o.Owner, o.Id),
                "fleet" => new Fleet(Typed(o, defs), o.Owner, o.Id),
                "object" => new GameObject(Typed(o, defs), o.Owner, o.Id),
                _ => throw new InvalidDataException($"Unknown object kind {o.Kind}.")
            };

            // A second body under the same key replaces the first.
            map[key] = r;
        }

        // Second pass: managers, which need their StarSystem from the map, so every system has to
        // exist first.
        foreach (var o in d.Objects.Where(o => o.Kind == "manager"))
            map[SdRef.Make(Family.Of(o.Type), o.Id)] = Check(new ManufacturingManager(
                (StarSystem)R(o.Manager!.System), o.Manager.Kind, o.Id), o);

        // A reference with no object behind it throws, and Load reports that as a save that does
        // not fit.
        GameObject R(uint r) => map[r];
        // The cast makes a reference to an object of the wrong class throw.
        T? Opt<T>(uint? r) where T : GameObject => r is null ? null : (T)map[r.Value];
        // Pairs each target with the mode at the same index, and resolves the argument and decoys
        // through the map.
        Command ToCommand(CommandDto dto) => new Command(dto.Type, dto.Side)
        {
            Targets = dto.Targets.Select((t, i) => (R(t), dto.Modes[i])).ToList(),
            ArgRef = Opt<GameObject>(dto.ArgRef), ArgInt = dto.ArgInt, Fields = dto.Fields,
            Decoys = dto.Decoys.Select(R).ToList(), Serial = dto.Serial, Sequence = dto.Sequence, Text = dto.Text,
        };

        // Third pass: sets each object's fields and links; every object already exists, so the
        // order of bodies does not matter here.
        foreach (var o in d.Objects)
        {
            // Every body was filed under this key in one of the creation passes, so the lookup
            // always finds it.
            var e = map[SdRef.Make(Family.Of(o.Type), o.Id)];
            // Owner is set again even for classes whose constructor took it.
            e.Owner = o.Owner;
            e.Usable = o.Usable; e.Created = o.Created; e.Completed = o.Completed;
            e.Destroyed = o.Destroyed; e.Enroute = o.Enroute;
            e.EnrouteActive = o.EnrouteActive; e.Existing = o.Existing; e.Damaged = o.Damaged;
            e.HyperdriveActive = o.HyperdriveActive; e.Autorouting = o.Autorouting;
            e.Locked = o.Locked; e.ReadyForDelete = o.ReadyForDelete; e.Constructed = o.Constructed;
            e.AutoscrapRequested = o.AutoscrapRequested; e.DestroyedReason = o.DestroyedReason;
            e.Observed = o.Observed; e.LiveSides = o.LiveSides; e.LockCount = o.LockCount;
            e.AckedReal = o.AckedReal; e.AckedViews = o.AckedViews;
            e.BuilderKey = Opt<ManufacturingManager>(o.BuilderKey);
            e.Destination = Opt<GameObject>(o.Destination);
            e.Eta = o.Eta;
            e.DestroyedRunningBlockade = o.DestroyedRunningBlockade;
            e.WithdrawPercent = o.WithdrawPercent;
            e.DetectorIsDecoyed = o.DetectorIsDecoyed;
            e.HullDamage = o.HullDamage; e.SquadSizeDamage = o.SquadSizeDamage; e.CriticalHits = o.CriticalHits;
            e.RepairActive = o.RepairActive; e.FastRepair = o.FastRepair;
            e.IonAccumulator = o.IonAccumulator; e.LaserAccumulator = o.LaserAccumulator;
            e.ShieldsAbsorbed = o.ShieldsAbsorbed;
            // Contents are added back one by one in saved order.
            foreach (var it in o.Contents) e.Add(R(it));

            // A sub-body is applied only when both the object's class and the saved body match.
            if (e is Fleet fleet && o.Fleet is { } fl)
            {
                fleet.Real = fl.Real; fleet.Reserve = fl.Reserve; fleet.NewFleet = fl.NewFleet;
                fleet.Battle = fl.Battle; fleet.Blockade = fl.Blockade; fleet.Bombard = fl.Bombard;
                fleet.Assault = fl.Assault;
            }

            // Copies the skills into the agent's existing array.
            if (e is Agent agent && o.Agent is { } ag)
            {
                ag.Skills.CopyTo(agent.Skills, 0);
                agent.Mission = Opt<Mission>(ag.Mission);
                agent.OnMission = ag.OnMission; agent.ResignRequest = ag.ResignRequest;
                agent.ResignOnInjury = ag.ResignOnInjury; agent.RemoveRequest = ag.RemoveRequest;
                agent.Adrift = ag.Adrift; agent.IsDecoying = ag.IsDecoying;
                agent.ParentAtMission = Opt<GameObject>(ag.ParentAtMission);
                agent.LocationAtMission = Opt<StarSystem>(ag.LocationAtMission);
            }

            // Restores the character's flags, state and links.
            if (e is Character ch && o.Character is { } c)
            {
                ch.ForceBonus = c.ForceBonus;
                ch.State = c.State;
                ch.Captured = c.Captured;
                ch.CanEscape = c.CanEscape; ch.EscapeRequest = c.EscapeRequest;
                ch.CanHeal = c.CanHeal; ch.Healing = c.Healing; ch.FastHeal = c.FastHeal; ch.Captor = Opt<GameObject>(c.Captor); ch.Injury = c.Injury;
                ch.KnownJedi = c.KnownJedi; ch.JediPotential = c.JediPotential; ch.ForceRank = c.ForceRank;
                ch.KnowsHeritage = c.KnowsHeritage; ch.FinalBattleReady = c.FinalBattleReady; ch.DagobahCompleted = c.DagobahCompleted;
                ch.EncounterKey = Opt<Character>(c.EncounterKey); ch.EncounterSerial = c.EncounterSerial;
                // Assigned only when present, so the value the constructor gave stays otherwise.
                if (c.DiscoveredForceUser is { } du) ch.DiscoveredForceUser = Opt<Character>(du);
                // Sets the link on the other character, the one that discovered this one.
                if (Opt<Character>(c.DiscoveredBy) is { } b) b.DiscoveredForceUser = ch;
                ch.ForceActive = c.ForceActive;
                ch.MissionHyperdriveModifier = c.MissionHyperdriveModifier;
                ch.CommandKind = c.CommandKind;
            }

            // ProcessingRate is skipped here because the constructor already received it.
            if (e is Facility f && o.Facility is { } fa)
            {
                f.Capacity = fa.Capacity; f.Allocated = fa.Allocated; f.Modifier = fa.Modifier; f.CycleLength = fa.CycleLength;
                f.State = fa.State; f.Suspended = fa.Suspended; f.PointPresent = fa.PointPresent; f.PointProcessed = fa.PointProcessed;
                f.Processing = fa.Processing; f.OnStartupCycle = fa.OnStartupCycle; f.CompletionDay = fa.CompletionDay; f.WaitCounter = fa.WaitCounter;
            }

            // Orders are appended to the manager's existing list.
            if (e is ManufacturingManager mgr && o.Manager is { } ma)
            {
                mgr.Orders.AddRange(ma.Orders.Select(R));
                mgr.CompletedPoints = ma.CompletedPoints; mgr.Overflow = ma.Overflow; mgr.TargetKey = R(ma.TargetKey);
                // Walks only as many slots as were saved; for example, with a saved [5, null],
                // slot 0 gets object 5 and slot 1 becomes null.
                for (var i = 0; i < (ma.ViewTargetKey?.Length ?? 0); i++) mgr.ViewTargetKey[i] = ma.ViewTargetKey![i] is { } v ? R(v) : null;
                // A missing Reserved reads as false.
                mgr.Reserved = ma.Reserved ?? false;
            }

            // Restores the system's flags, counters and battle state.
            if (e is StarSystem sys && o.System is { } sy)
            {
                sys.Disloyal = sy.Disloyal;
                sys.Populated = sy.Populated; sys.Support = sy.Support; sys.Energy = sy.Energy; sys.RawMaterials = sy.RawMaterials;
                sys.UsedEnergy = sy.UsedEnergy; sys.UsedRaw = sy.UsedRaw;
                sys.ProductionModifier = sy.ProductionModifier; sys.SmugglingPercent = sy.SmugglingPercent;
                sys.Garrisoned = sy.Garrisoned; sys.Control = sy.Control;
                sys.NeverBeenControlled = sy.NeverBeenControlled; sys.Uprising = sy.Uprising; sys.Suppressing = sy.Suppressing;
                sys.DeathStarNearby = sy.DeathStarNearby; sys.CombatUnitFastRepair = sy.CombatUnitFastRepair;
                sys.InciteTotal = sy.InciteTotal; sys.SubdueTotal = sy.SubdueTotal;
                sys.IncidentSupportDelta = sy.IncidentSupportDelta;
                sys.GarrisonRequirement = sy.GarrisonRequirement; sys.GarrisonSurplus = sy.GarrisonSurplus;
                sys.BattlePending = sy.BattlePending; sys.BattleToHost = sy.BattleToHost;
                sys.Blockade = sy.Blockade; sys.Battle = sy.Battle; sys.Explored = sy.Explored;
                sys.BattleReady = sy.BattleReady; sys.BattleWon = sy.BattleWon; sys.BattleWithdrew = sy.BattleWithdrew;
                sys.Blockader = sy.Blockader; sys.ControlBattleWon = sy.ControlBattleWon;
                // Copied into the system's existing arrays, so longer saved arrays throw.
                sy.BattleLoss.CopyTo(sys.BattleLoss, 0); sy.AssaultLoss.CopyTo(sys.AssaultLoss, 0); sy.BombardLoss.CopyTo(sys.BombardLoss, 0);

                // Replaces managers slot by slot from index 0 up to the saved count.
                for (var i = 0; i < sy.Managers.Count; i++) sys.Managers[i] = (ManufacturingManager)R(sy.Managers[i]);
            }

            // Restores the mission's state and links.
            if (e is Mission mi && o.Mission is { } m)
            {
                mi.TaskStatus = m.TaskStatus; mi.CompletionStatus = m.CompletionStatus; mi.Phase = m.Phase; mi.LastPhase = m.LastPhase; mi.Ready = m.Ready;
                mi.Origin = Opt<GameObject>(m.Origin); mi.Objective = Opt<GameObject>(m.Objective);
                mi.TargetKey = Opt<GameObject>(m.TargetKey);
                mi.TargetLocation = Opt<GameObject>(m.TargetLocation);
                mi.Leader = Opt<Agent>(m.Leader);
                // Team, decoys and captured agents are appended in saved order; a non-agent
                // reference throws.
                mi.Team.AddRange(m.Team.Select(r => (Agent)R(r)));
                mi.Decoys.AddRange(m.Decoys.Select(r => (Agent)R(r)));
                mi.Captured.AddRange(m.Captured.Select(r => (Agent)R(r)));
                mi.Recruited = Opt<Character>(m.Recruited); mi.Teacher = Opt<Character>(m.Teacher);
                mi.StartDay = m.StartDay; mi.Accumulator = m.Accumulator; mi.LevelsGained = m.LevelsGained;
                mi.Encounters = m.Encounters;
            }
        }

        // Null when the save has no headquarters system.
        g.HeadquartersSystem = Opt<StarSystem>(d.Headquarters);
        // Cast throws when a listed object is not of the list's class.
        g.Systems.AddRange(d.Systems.Select(R).Cast<StarSystem>());
        g.Characters.AddRange(d.Characters.Select(R).Cast<Character>());

        // Created holds objects of any class, so it is not cast.
        g.Created.AddRange(d.Created.Select(R));
        g.Fleets.AddRange(d.Fleets.Select(R).Cast<Fleet>());
        g.Facilities.AddRange(d.Facilities.Select(R).Cast<Facility>());
        g.Missions.AddRange(d.Missions.Select(R).Cast<Mission>());
        // Abodes are keyed by each object's Type, so a later abode of the same type replaces an
        // earlier one.
        foreach (var r in d.Abodes)
        {
            var o = R(r);
            g.Abodes[o.Type] = o;
        }

        // Deleted is not saved but derived: an object is deleted when it is ready for delete and
        // sits in no container. This runs after all contents have been added back above.
        foreach (var o in map.Values)
            o.Deleted = o.ReadyForDelete && o.Container is null;

        // Restores the id counter, so new objects get ids after the saved ones.
        g.IdCounter = d.NextId;
        g.Ready = d.Ready;
        // Once the game is ready, both sides observe the mission manager and see it live.
        if (g.Ready)
        {
            g.MissionManager.LiveSides = g.MissionManager.Observed = SideSet.Both;
        }
        g.BattleRequired = d.BattleRequired;
        g.VictoryState = d.VictoryState;
        // Uses a fresh StoryFlags object when the save has none.
        g.StoryFlags = d.StoryFlags ?? new();
        g.WaveTick = d.WaveTick;
        // Each pair's first element is cast back to Owner for the key.
        foreach (var e in d.WaveCounts) g.WaveCounts[(Owner)e[0]] = e[1];

        // Each saved side must already exist in g.Sides, or the lookup throws.
        foreach (var ds in d.Sides)
        {
            var s = g.Sides[ds.Side];
            s.MaintenanceCapacity = ds.MaintenanceCapacity; s.MaintenanceAllocated = ds.MaintenanceAllocated;
            s.Demand = ds.Demand; s.Exceeded = ds.Exceeded; s.Speed = ds.Speed;
            s.RawStock = ds.RawStock; s.RefinedStock = ds.RefinedStock;
            // Rebuilds wait entries from the [reference, counter] pairs; a reference to a
            // non-facility throws.
            s.RefineryWaitList.AddRange(ds.RefineryWaitList.Select(w => new WaitEntry((Facility)R((uint)w[0]), (int)w[1])));
            s.ManufacturingWaitList.AddRange(ds.ManufacturingWaitList.Select(w => new WaitEntry((Facility)R((uint)w[0]), (int)w[1])));
            // Copied into the side's existing arrays.
            ds.ResearchPoints.CopyTo(s.ResearchPoints, 0);
            ds.ResearchOrder.CopyTo(s.ResearchOrder, 0);
            ds.ResearchExhausted.CopyTo(s.ResearchExhausted, 0);
            s.CostScale = ds.CostScale;
            s.RecruitmentDone = ds.RecruitmentDone;
        }

        // Each view is stored under the (object, side) key.
        foreach (var dv in d.Views)
            g.Views[(R(dv.Object), dv.Side)] = new()
            {
                Owner = dv.Owner, Parent = Opt<GameObject>(dv.Parent), Destroyed = dv.Destroyed,
                Enroute = dv.Enroute, Uprising = dv.Uprising, Populated = dv.Populated, Explored = dv.Explored, Captured = dv.Captured, Support = dv.Support,
                Completed = dv.Completed, Created = dv.Created,
                Usable = dv.Usable, BuilderKey = Opt<ManufacturingManager>(dv.BuilderKey), EnrouteActive = dv.EnrouteActive,
                RoleMission = Opt<Mission>(dv.RoleMission), Blockade = dv.Blockade, Battle = dv.Battle, Damaged = dv.Damaged,
                Speed = dv.Speed, Control = dv.Control, QueueCount = dv.QueueCount, TaskStatus = dv.TaskStatus,
                CompletionStatus = dv.CompletionStatus, NeverBeenControlled = dv.NeverBeenControlled, Updated = dv.Updated,
            };

        // Each timer's subject is an object, a side, or nothing.
        foreach (var dt in d.Timers)
        {
            // An object reference takes precedence; without one, a non-default SubjectSide selects
            // that side's state and the default means no subject.
            object? subject = dt.Subject is { } x ? R(x) : dt.SubjectSide == default ? null : g.Sides[dt.SubjectSide];
            // The catalogue supplies the slot for this type, target and subject, and Restore puts
            // back its serial, base, variance and active flag.
            TimerCatalogue.Slot(g, dt.Type, dt.Target, subject).Restore(dt.Serial, dt.Base, dt.Variance, dt.Active);
        }

        // Each event finds its slot by (Type, Target) in the timers restored just above; with no
        // such slot the lookup throws.
        foreach (var dc in d.Events)
            g.Clock.RestoreTimed(new TimerEvent(g.Timers[(dc.Type, dc.Target)], dc.Serial, dc.Base, dc.Variance) { FireDay = dc.FireDay });

        // Pending commands go back to the clock in saved order.
        foreach (var dx in d.Commands)
            g.Clock.Submit(ToCommand(dx), null);

        // Null when the save has no controllers, and then none are created.
        if (d.Controllers is not null)
            foreach (var dk in d.Controllers)
            {
                // When rand is given, human and computer controllers draw from the generator it
                // returns for their side; OpenSWR controllers never take it.
                Controller k = dk.Kind switch
                {
                    1 => rand is null ? new HumanController(dk.Side) : new HumanController(dk.Side) { Rand = rand(dk.Side) },
                    3 => rand is null ? new ComputerController(dk.Side) : new ComputerController(dk.Side) { Rand = rand(dk.Side) },
                    4 => new OpenSWRController(dk.Side),
                    var x => throw new InvalidDataException($"Controller of side {dk.Side} has the unknown kind {x}."),
                };

                // Restored before the outbox commands are appended.
                k.NextSequence = dk.NextSequence;
                // Outbox commands are appended in saved order.
                foreach (var dc in dk.Outbox)
                    k.Append(ToCommand(dc));
                // Pacing is restored for computer controllers only; their saved state comes back
                // later, once the rest of the game exists.
                var computer = k as ComputerController;
                computer?.Restore(dk.Issued, dk.DaysSinceReset);
                (k as OpenSWRController)?.Load(g, dk.Issued, dk.OpenSWR);
                // The advisor is rebuilt only for a human controller with saved advisor state; it
                // reads the current tick from the clock.
                if (k is HumanController h && dk.Advisor is { } adv)
                    h.Advisor = Advisor.Load(g, dk.Side, adv, () => g.Clock.Tick);
                // Replaces any controller the game already had for that side.
                g.Controllers[dk.Side] = k;
            }

        // The clock is restored only after timers, events and commands have gone back through it.
        g.Clock.Restore(d.Tick, d.Day, d.TicksPerDay, d.SubTick,
            d.DayDue, d.Serial);
        // Restores the generator to its saved state and draw count.
        g.Random.Restore(d.RngState, d.RngDraws);
        // A missing log adds nothing.
        if (d.Log is not null) g.Log.AddRange(d.Log);
        // A missing filter mode becomes 128, the value Save leaves out.
        g.FilterMode = d.FilterMode ?? 128;
        // A missing window list adds nothing.
        if (d.Windows is not null) g.Windows.AddRange(d.Windows);

        // Runs after the log has been restored.
        Messages.Migrate(g);

        // Started computer controllers get their state back once everything else is restored.
        if (d.Controllers?.Any(k => k.Computer is not null || k.OpenSWR is not null) == true)
        {
            // Only a computer controller that had saved state is loaded here, with R so it can
            // resolve references.
            foreach (var dk in d.Controllers)
                if (dk.Computer is { } c && g.Controllers[dk.Side] is ComputerController k)
                    k.Load(c, g, R);
            // Runs only when at least one controller had computer or OpenSWR state.
            Controller.AfterLoad(g);
        }
        // Taken up last, so the draws the rebuilds above make do not shift what follows.
        if (d.UiRngState is { } ui) UiRandom.Shared.Restore(ui);

        // The game is returned fully restored, with the UI random state put back last.
        return g;
    }

    /// <summary>
    /// Used for classes built from a bare type: the type must resolve in the game data, and it is
    /// returned as is.
    /// </summary>
    private static uint Typed(ObjectDto d, GameDefinitions defs)
    {
        if (defs.Resolve(d.Type) is null)
            throw new InvalidDataException($"Object {d.Id:X} has type {d.Type:X8}, not in the game data.");

        return d.Type;
    }

    /// <summary>
    /// For classes whose constructor assigns the id: for example, a saved id 5 against a
    /// constructed id 7 throws "has id 7, saved 5" (written in hex).
    /// </summary>
    private static T Check<T>(T o, ObjectDto d) where T : GameObject
    {
        // A mismatch would file the object under one key while its own id said another, so it is
        // refused.
        if (o.Id != d.Id) throw new InvalidDataException($"Object {d.Type:X8} has id {o.Id:X}, saved {d.Id:X}.");
        return o;
    }
}
