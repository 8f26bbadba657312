/*
 * Keeps one side's AI picture of the game: records for each star system, sector, capital ship,
 * fleet and agent, built only from what that side can see (live objects or the frozen views it
 * kept), plus side-wide tallies summed from those records. Init, or AfterLoad after a load, must
 * run first, because it stores the game and builds the catalogue that most methods dereference.
 * Notifications (Changed, ParentChanged, Named, Detach) and Observe, which diffs a snapshot of
 * tracked fields, only mark records dirty. Update then rebuilds dirty agents, every ship, every
 * fleet and the dirty sectors, in that order, because fleets sum ship records and systems read
 * fleet records. It finishes by recomputing the tallies for each category that changed, and the
 * remaining methods rank records into RankedList choices, pick products, size budgets and rotate
 * turn slots.
 */
using System.Collections;
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim.Ai;

/// The AI's view of the game.  Each game object the AI's side can see has an
/// AI record; the game reports changes, the records are rebuilt at the next
/// update pass, and the AI reads the records and the side-wide tallies.
public sealed partial class WorldModel(Owner side)
{
    /// TurnManager.InYourTurn recognises turns whose slot is set in the
    /// turn-request mask.
    public const int TurnSlots = 8;

    /// <summary>
    /// Set to the numeric value of Side by Init and not changed anywhere else here.
    /// </summary>
    public int SideNumber { get; set; }
    /// <summary>
    /// Turned on by Init when the game's victory flag is 1; nothing here turns it off again.
    /// </summary>
    public bool HeadquartersMode { get; set; }

    /// <summary>
    /// Raised when Snapshot sees a system change owner or ParentChanged moves an object of family
    /// 32–33; nothing in this class clears it.
    /// </summary>
    public bool TheatersDue { get; set; }

    /// <summary>
    /// Both recomputed from scratch by FleetAggregates and true if any own fleet holds such a ship,
    /// whether or not the fleet is free.
    /// </summary>
    public bool OwnDeathStar { get; set; }
    public bool OwnInterdictor { get; set; }
    /// <summary>
    /// Recomputed by SectorAggregates: true if any own sector reports an assault or defense base.
    /// </summary>
    public bool AssaultBase { get; set; }
    public bool DefenseBase { get; set; }

    public bool NoConstructionSite { get; set; }

    public bool Dominant { get; set; }
    public bool Outgunned { get; set; }

    /// <summary>
    /// OwnCoruscant and OwnLowSupport come from SectorAggregates; OwnCaptured comes from
    /// AgentAggregates.
    /// </summary>
    public bool OwnCoruscant { get; set; }
    public bool OwnLowSupport { get; set; }
    public bool OwnCaptured { get; set; }

    /// <summary>
    /// True after SectorAggregates when any sector, own or not, holds a seen headquarters.
    /// </summary>
    public bool Headquarters { get; set; }

    /// <summary>
    /// Set by ResearchLevel when facility research reaches the order of one particular candidate
    /// product. Populated reads it to ask for a Death Star shield at Coruscant.
    /// </summary>
    public bool DeathStarShieldAvailable { get; set; }
    /// <summary>
    /// Each line is marked done once its research level equals the highest research order found for
    /// it by Summary. Nothing here unmarks it.
    /// </summary>
    public bool ShipLineDone { get; set; }
    public bool TroopLineDone { get; set; }
    public bool FacilityLineDone { get; set; }

    /// <summary>
    /// One flag per turn slot. AdvanceTurn moves to the first raised flag from Turn onward and
    /// lowers it.
    /// </summary>
    public bool[] TurnRequests { get; } = new bool[TurnSlots];
    public int Turn { get; set; }
    public int NextTurn { get; set; }

    /// <summary>
    /// Per-category change flags. Update raises them while rebuilding and lowers all of them after
    /// recomputing the aggregates.
    /// </summary>
    public bool AgentsChanged { get; set; }
    public bool SectorsChanged { get; set; }
    public bool FleetsChanged { get; set; }
    /// <summary>
    /// Starts at MinorCharacters in Init and drops by one for each own minor character record
    /// created, so characters already placed at the start count as arrived. For example, 10 minor
    /// characters with 2 placed leaves 8. It can fall below zero; Populated only tests for a value
    /// above zero.
    /// </summary>
    public int MinorCharactersToCome { get; set; }
    /// <summary>
    /// Highest research order among this side's ship and fighter products (families 20–31) and
    /// troop products. For facilities, products of families 34–43 from either side are counted.
    /// Each is 0 when none match.
    /// </summary>
    public int MaxShipOrder { get; set; }
    public int MaxTroopOrder { get; set; }
    public int MaxFacilityOrder { get; set; }
    /// <summary>
    /// Count of minor-character definitions flagged for this side's faction.
    /// </summary>
    public int MinorCharacters { get; set; }
    /// <summary>
    /// Research levels reached. Summary sets them from its argument (zero in Init), and
    /// ResearchLevel updates them on change.
    /// </summary>
    public int ShipLevel { get; set; }
    public int TroopLevel { get; set; }
    public int FacilityLevel { get; set; }
    /// <summary>
    /// Each Best value is the criterion value of the product that Best picks from this side's
    /// catalogue at the current research level, or 0 when nothing qualifies.
    /// </summary>
    public int BestTroopDefense { get; set; }
    public int BestFighterAntiFighterFirepower { get; set; }
    public int BestArmedFirepower { get; set; }
    public int BestAntiFighterFirepower { get; set; }
    public int BestFighterCapacity { get; set; }
    public int BestTroopCapacity { get; set; }
    public int BestBombardment { get; set; }

    /// <summary>
    /// Copied from the side state by Budget and refreshed by Observe. Clamp compares their
    /// difference with a requested budget.
    /// </summary>
    public int MaintenanceCapacity { get; set; }
    public int MaintenanceDemand { get; set; }
    /// <summary>
    /// Grows by ten for every sector in Init, however many systems the sector really has.
    /// </summary>
    public int SystemSlots { get; set; }
    /// <summary>
    /// Side-wide sector tallies. SectorAggregates zeroes and re-sums all of them whenever a sector
    /// record was rebuilt.
    /// </summary>
    public int OwnSystems { get; set; }
    public int EnemySystems { get; set; }
    public int NeutralSystems { get; set; }
    public int OwnSectors { get; set; }
    public int EnemySectors { get; set; }
    public int NeutralSectors { get; set; }
    public int SectorsWithoutKey { get; set; }
    public int SectorsNotHeld { get; set; }
    public int TroopSurplus { get; set; }
    public int Mines { get; set; }
    public int Refineries { get; set; }
    public int TroopMaintenance { get; set; }
    public int DefenceMaintenance { get; set; }
    public int FighterMaintenance { get; set; }
    public int FreeEnergy { get; set; }
    public int FreeRawMaterial { get; set; }
    public int EnemyUsedEnergy { get; set; }
    public int ProducerMaintenance { get; set; }
    public int EnemyProducerMaintenance { get; set; }
    public int GarrisonTarget { get; set; }
    public int Troops { get; set; }
    public int TheaterBalance { get; set; }
    public int MaxEnemyFighters { get; set; }
    public int MaxEnemyTroopsToTake { get; set; }
    public int MinEnemyTroopsToTake { get; set; }
    public int DiplomacyTargets { get; set; }
    public int EnemySupported { get; set; }
    public int UprisingNoFleet { get; set; }
    public int LowSupportHubs { get; set; }
    public int UnblockadedKeySystems { get; set; }

    /// <summary>
    /// Side-wide fleet tallies. FleetAggregates zeroes them and then sums own fleets into these
    /// fields, free own fleets into the Free fields and every non-empty foreign fleet into the
    /// Other fields.
    /// </summary>
    public int ShipMaintenance { get; set; }
    public int FleetTroopMaintenance { get; set; }
    public int FleetFighterMaintenance { get; set; }
    public int FleetFirepower { get; set; }
    public int FleetTroops { get; set; }
    public int CarrierTroopCapacity { get; set; }
    public int UnnamedShips { get; set; }
    public int FreeArmed { get; set; }
    public int FreeAntiFighter { get; set; }
    public int FreeTroopCarriers { get; set; }
    public int FreeFirepower { get; set; }
    public int FreeAntiFighterFirepower { get; set; }
    public int FreeFighterCapacity { get; set; }
    public int FreeBombardment { get; set; }
    public int OtherFleets { get; set; }
    public int OtherFirepower { get; set; }
    public int OtherFighterCapacity { get; set; }
    public int OtherAntiFighterFirepower { get; set; }
    /// <summary>
    /// Taken from the single foreign fleet with the highest FirepowerAllFighters; all three are 0
    /// when no foreign fleet has ships.
    /// </summary>
    public int StrongestFirepower { get; set; }
    public int StrongestAntiFighterFirepower { get; set; }
    public int StrongestFighterCapacity { get; set; }

    /// <summary>
    /// Agent tallies. AgentAggregates zeroes them and counts only this side's own records.
    /// </summary>
    public int SpecialForceMaintenance { get; set; }
    public int FacilityDesigners { get; set; }
    public int ShipDesigners { get; set; }
    public int TroopTrainers { get; set; }

    /// <summary>
    /// Index k, from 0 to 3, counts own special forces of kind k + 1. Returning a ref lets
    /// AgentAggregates increment the array slot in place.
    /// </summary>
    public ref int SpecialForces(int k) => ref _specialForces[k];
    public ref int MarkedSpecialForces(int k) => ref _markedSpecialForces[k];
    public int MaxEnemyUnits { get; set; }

    public int MissionRetireKey { get; set; }
    public int MissionRequestKind { get; set; }
    public int MissionRequestSubtype { get; set; }

    /// <summary>
    /// Ref into a 13-slot array, so valid indices are 0 to 12.
    /// </summary>
    public ref int SystemOps(int index) => ref _systemOps[index];

    public int CharacterRetireKey { get; set; }
    public int CharacterRequestType { get; set; }
    public int Type1CharacterOps { get; set; }
    public int Type6CharacterOps { get; set; }

    /// The model constants, set by Init to
    /// 3, 3, 2, 1, 1, 0, 0, 3, 9, 0, 6, 12.
    public ref int Constant(ModelConstant k) => ref _constants[(int)k];

    /// <summary>
    /// Fixed-size backing stores for the ref accessors above. An index outside their length throws.
    /// </summary>
    private readonly int[] _specialForces = new int[4];
    private readonly int[] _markedSpecialForces = new int[4];
    private readonly int[] _systemOps = new int[13];
    private readonly int[] _constants = new int[12];

    /// <summary>
    /// The side this model is built for. Visibility checks, ownership tests and product filters all
    /// compare against it.
    /// </summary>
    public Owner Side { get; } = side;
    /// <summary>
    /// Alliance for any side other than Alliance, and Empire for Alliance.
    /// </summary>
    private Owner Enemy => Side == Owner.Alliance ? Owner.Empire : Owner.Alliance;

    /// <summary>
    /// Filled by Init with one record per game system. Sector and ownership data is filled in only
    /// when UpdateSystem runs for a dirty record.
    /// </summary>
    public Dictionary<StarSystem, AiSystem> Systems { get; } = [];
    /// <summary>
    /// Built in sector Ref order by Init. Each sector holds at most ten system records.
    /// </summary>
    public List<AiSector> Sectors { get; } = [];
    /// <summary>
    /// Keyed by game Ref and sorted, so enumerating agents or ships follows Ref order.
    /// </summary>
    public SortedDictionary<uint, AiAgent> Agents { get; } = [];
    public SortedDictionary<uint, AiShip> Ships { get; } = [];
    /// The product catalogue.  Null until Init or AfterLoad supplies it.
    public Catalogue? Catalogue { get; private set; }
    /// <summary>
    /// Used for every RankedList tie-break and for uniform picks in PickProduct and the random
    /// lists. It can be replaced, as CatalogueLists and the static PickProduct do.
    /// </summary>
    public Func<int, int> Rand { get; set; } = n => UiRandom.Shared.Rand(n);
    /// <summary>
    /// World-level flag. Update recomputes aggregates only while it is set, and clears it
    /// afterwards.
    /// </summary>
    public bool Dirty { get; set; }

    /// <summary>
    /// Every public entry point stores the game again before reading it. The null-forgiving uses
    /// below rely on Init, AfterLoad or one of those entry points having run first.
    /// </summary>
    private GameState? _game;      // the world is rebuilt from the game each pass
    /// <summary>
    /// Built lazily by Contents and dropped by Update and AfterLoad, so it holds one pass's view of
    /// frozen objects grouped by their last seen parent.
    /// </summary>
    private Dictionary<GameObject, List<GameObject>>? _frozenContents;
    /// <summary>
    /// Last observed tracked fields of each live system, for Snapshot to diff against.
    /// </summary>
    private readonly Dictionary<GameObject, (Owner Owner, int Support, int Energy,
        int RawMaterials, bool Populated, bool Explored, bool Uprising)> _systemFields = [];
    /// <summary>
    /// Last observed order count of each manufacturing manager.
    /// </summary>
    private readonly Dictionary<GameObject, int> _queues = [];
    /// <summary>
    /// Last observed per-unit fields of each live created object or character, for Snapshot to diff
    /// against.
    /// </summary>
    private readonly Dictionary<GameObject, (int HullDamage, int SquadSize, int ForceSet,
        int CommandKindSet, (bool Battle, bool Bombard, bool Assault) FleetBits,
        uint MissionKey, bool OnMission,
        (int Injury, bool Captured, bool Damaged, CriticalHitCounts OldDamage) TroopBits)> _unitFields = [];

    /// Reads the newly generated world and snapshots everything read here.
    public void Init(GameState game)
    {
        // Stored first, because Summary, CreateAgent and the visibility helpers all read the game
        // through this field.
        _game = game;
        SideNumber = (int)Side;
        if (game.Settings.VictoryFlag == 1)
            HeadquartersMode = true;
        // The catalogue must exist before Summary runs, since Summary and Best dereference it.
        Catalogue = new Catalogue(game.Definitions);
        Budget(game);
        // Default levels mean the Best values are computed for research level 0.
        Summary(game, default);
        MinorCharactersToCome = MinorCharacters;            // i.e. all to come
        Turn = 0;
        NextTurn = 1;
        // The constants are stored in ModelConstant order. RaiseConstant can raise them later.
        int[] constants = [3, 3, 2, 1, 1, 0, 0, 3, 9, 0, 6, 12];
        for (int k = 0; k < constants.Length; k++)
            Constant((ModelConstant)k) = constants[k];

        // Every game system gets a record tied to its Ref and this side, whether or not the side
        // can see it yet.
        foreach (StarSystem sys in game.Systems)
            Systems[sys] = new AiSystem(sys, this) { Key = (int)sys.Ref, Side = (int)Side };

        // Sectors are taken in Ref order and their systems in Ref order. Only the first ten
        // systems of a sector are linked to it, so any later system keeps no sector and is never
        // rebuilt through UpdateSector.
        foreach (Sector sector in game.Sectors.OrderBy(x => x.Ref))
        {
            var rec = new AiSector(sector) { Key = (int)sector.Ref };
            foreach (StarSystem s in game.Systems.Where(s => s.Sector == sector).OrderBy(s => s.Ref).Take(10))
            {
                AiSystem r = Systems[s];
                r.Sector = rec;
                rec.Systems.Add(r);
            }
            Sectors.Add(rec);
            SystemSlots += 10;
        }

        // Only capital ships the side sees, live or frozen, and not seen as destroyed get records.
        foreach (GameObject o in game.Created.Where(o => Family.IsCapitalShip(o.Type)))
            if (HasView(o) && !See(o).Destroyed)
                Ships[o.Ref] = NewShip(o);

        // Placed characters plus every created agent. Each goes through CreateAgent, which also
        // marks it dirty for the Update below.
        foreach (Agent a in game.Characters.Where(c => c.Placed).Cast<Agent>().Concat(game.Created.OfType<Agent>()))
            CreateAgent(a);
        // Forces the first Update to recompute aggregates. The snapshot that follows records a
        // baseline without reporting any change.
        Dirty = true;
        Update(game);
        Snapshot(game, record: true);
    }

    // The world holds only what the AI's side can see
    internal Seen See(GameObject o) => Knowledge.See(_game!, o, Side);
    /// <summary>
    /// Liveness is judged for this side only.
    /// </summary>
    internal bool Live(GameObject o) => Knowledge.IsLive(o, Side);
    /// <summary>
    /// The frozen view this side kept of the object, looked up by the object-and-side pair; null
    /// when none was kept.
    /// </summary>
    private View? Frozen(GameObject o) => _game!.Views.GetValueOrDefault((o, Side));
    /// <summary>
    /// An object is in view when it is live for this side or has a frozen copy.
    /// </summary>
    private bool HasView(GameObject o) => Live(o) || Frozen(o) != null;

    /// The parent as the viewer knows it: a manufacturing manager's system,
    /// a live object's container, or the parent of the viewer's frozen copy.
    internal GameObject? ViewParent(GameObject o)
    {
        // A manufacturing manager always maps to its system, so changes to a production queue
        // climb to the system record.
        if (o is ManufacturingManager mm)
            return mm.System;
        // Live objects use their real container; otherwise the parent recorded in the frozen copy
        // is used, and null ends any parent walk.
        return Live(o) ? o.Container : Frozen(o)?.Parent;
    }

    /// A live object's own usability, or a frozen copy that was completed,
    /// not en route and not destroyed.
    internal bool Usable(GameObject o) => Live(o)
        ? o.Usable
        : Frozen(o) is { Completed: true, Enroute: false, Destroyed: false };

    /// The object's live children plus the frozen copies last seen inside
    /// it, without destroyed ones, ordered by key.
    internal List<GameObject> Contents(GameObject s)
    {
        // Built once per pass. It collects this side's frozen views of objects that are no longer
        // live, grouped by the parent each view recorded.
        _frozenContents ??= _game!.Views
            .Where(e => e.Key.Side == Side && e.Value.Parent != null && !Live(e.Key.Object))
            .GroupBy(e => e.Value.Parent!)
            .ToDictionary(g => g.Key, g => g.Select(e => e.Key.Object).ToList());
        // Live children and frozen copies are merged, destroyed ones are dropped and the result is
        // sorted by Key, so every loop over contents visits objects in a stable order.
        return s.Contents.Where(Live)
            .Concat(_frozenContents.GetValueOrDefault(s) ?? [])
            .Where(x => !See(x).Destroyed)
            .OrderBy(x => x.Key)
            .ToList();
    }

    /// An object reports a change; the world learns of it the next time the
    /// model is updated.
    public void Changed(GameState game, GameObject o)
    {
        // Walks from the object up its parent chain, as this side knows it, until a family that
        // owns a record handles the change. For example, a fighter squadron (family 28) aboard a
        // capital ship falls through to the ship, which is marked dirty. The walk also ends when
        // no parent remains.
        _game = game;
        for (GameObject? cursor = o; cursor != null; cursor = ViewParent(cursor))
        {
            switch (Family.Of(cursor.Type))
            {
                // A system marks itself, its sector and the world dirty. A system with no record
                // is ignored, and the walk stops either way.
                case >= 144 and < 152:  // a star system
                    if (cursor is StarSystem sys && Systems.TryGetValue(sys, out AiSystem? sr))
                        DirtySystem(sr);
                    return;
                case >= 48 and < 64:    // an agent, captured character included
                    // An agent without a record gets one here if the side can see it and it is not
                    // destroyed.
                    if (cursor is Agent ag)
                    {
                        if (Agents.TryGetValue(ag.Ref, out AiAgent? ra))
                            DirtyAgent(ra);
                        else if (HasView(ag) && !See(ag).Destroyed)
                            CreateAgent(ag);
                    }
                    return;
                // A ship without a record gets one when visible. The world is flagged even when
                // nothing was found.
                case >= 20 and < 28:    // a capital ship
                    if (Ships.TryGetValue(cursor.Ref, out AiShip? rs))
                        rs.Dirty = true;
                    else if (HasView(cursor) && !See(cursor).Destroyed)
                        Ships[cursor.Ref] = NewShip(cursor);
                    Dirty = true;
                    return;
                case >= 64 and < 128:   // a mission
                    // A mission of kind 80 or above, not mandatory, whose user id names a known
                    // operation that has not finished it, becomes that operation's running
                    // mission. Other missions stop the walk with no effect.
                    if (cursor is Mission mis && mis.Kind >= 80 && !mis.Mandatory
                        && mis.UserId > 0 && Ops.TryGetValue((int)mis.UserId, out MissionOp? op)
                        && !op.Finished.Contains(mis) && !See(mis).Destroyed)
                    {
                        op.Mission = mis;
                        op.Running = true;
                    }
                    return;
                // These families stop the walk with no change. Changes reaching a fleet need
                // nothing more, because Update rebuilds every fleet record on every pass.
                case >= 8 and < 16 or >= 152 and < 160 or 241 or 242 or 248:
                    return;
                default:                // anything else passes the change to its parent
                    continue;
            }
        }
    }

    /// A capital ship received its name.
    public void Named(GameState game, GameObject o)
    {
        // Changed runs first so that a ship seen for the first time gets a record before it is
        // flagged as named.
        _game = game;
        if (!Family.IsCapitalShip(o.Type)) return;
        Changed(game, o);
        if (Ships.TryGetValue(o.Ref, out AiShip? r))
            r.Named = true;
    }

    /// <summary>
    /// The sector flag matters: Update rebuilds only dirty sectors, and a system is rebuilt only
    /// from inside its sector's update.
    /// </summary>
    internal void DirtySystem(AiSystem r)
    {
        r.Dirty = true;
        if (r.Sector is { } sector)
            sector.Dirty = true;
        Dirty = true;
    }

    /// <summary>
    /// The agent's last known location is also reported, so the system or ship holding the agent is
    /// rebuilt with its new counts.
    /// </summary>
    internal void DirtyAgent(AiAgent r)
    {
        r.Dirty = true;
        Dirty = true;
        if (r.Location is { } location)     // the carrier's location changes too
            Changed(_game!, location);
    }

    /// Rebuilds every dirty record, then the side-wide tallies of whatever
    /// changed.
    public void Update(GameState game)
    {
        // Order matters: ships before fleets, because fleet sums read ship records, and fleets
        // before sectors, because UpdateSystem reads enemy fleet strength from FleetsById.
        _game = game;
        _frozenContents = null;     // the frozen collections are rebuilt too
        // Only dirty agents are rebuilt. Each one raises both the world flag and the agent flag so
        // AgentAggregates runs.
        foreach (AiAgent r in Agents.Values.Where(r => r.Dirty).ToList())
        {
            UpdateAgent(r);
            Dirty = AgentsChanged = true;
        }

        // Every ship record is rebuilt on each pass, dirty or not. Any fleet newly found around a
        // ship gets a record marked free, with its owner fixed at that moment.
        foreach (AiShip r in Ships.Values)
        {
            UpdateShip(r);
            // A fleet record for any fleet a ship record refers to.
            if (ViewParent(r.Ship) is Fleet f && !FleetsById.ContainsKey(f.Ref))
                FleetsById[f.Ref] = new AiFleet(f) { Key = (int)f.Ref, Owner = (int)See(f).Owner, Free = true };
        }
        // Every fleet record is re-summed from its ship records, whatever was reported.
        foreach (AiFleet r in FleetsById.Values)
            UpdateFleet(r);
        // Any fleet record at all forces FleetAggregates on every pass.
        if (FleetsById.Count > 0)
        {
            Dirty = FleetsChanged = true;
        }

        // Each dirty sector rebuilds its dirty systems and then re-sums all of them.
        foreach (AiSector r in Sectors.Where(r => r.Dirty))
        {
            UpdateSector(r);
            Dirty = SectorsChanged = true;
        }

        // Only the categories touched this pass are re-aggregated. A world flag raised without any
        // category flag, as Observe or Detach can leave it, recomputes nothing but is still
        // cleared.
        if (Dirty)
        {
            if (SectorsChanged)
                SectorAggregates();
            if (FleetsChanged)
                FleetAggregates();
            if (AgentsChanged)
                AgentAggregates();
            Dirty = FleetsChanged = SectorsChanged = AgentsChanged = false;
        }
    }

    /// <summary>
    /// Copies the side's maintenance capacity and demand; Observe keeps them current after that.
    /// </summary>
    private void Budget(GameState game)
    {
        SideState side = game.Sides[Side];
        int capacity = side.MaintenanceCapacity;
        int demand = side.Demand;
        MaintenanceCapacity = capacity;
        MaintenanceDemand = demand;
    }

    /// <summary>
    /// Copies the product's fixed role and hull attributes once, at creation. The ship starts as
    /// free.
    /// </summary>
    private AiShip NewShip(GameObject o)
    {
        Product p = P(o.Type);
        return new AiShip(o)
        {
            Key = (int)o.Ref, Side = (int)Side, Free = true,
            Armed = p.Armed, AntiFighter = p.AntiFighter,
            TroopCarrier = p.TroopCarrier, ArmedTroopCarrier = p.ArmedTroopCarrier,
            SmallHull = p.SmallHull, MediumHull = p.MediumHull,
            LargeHull = p.LargeHull, DeathStar = p.DeathStar, Interdictor = p.Interdictor,
        };
    }

    /// A ship's record: its own state and strength, plus the fighters, troops
    /// and characters aboard.
    private void UpdateShip(AiShip r)
    {
        // Flags and counters are cleared first, so a ship out of view or destroyed keeps an empty
        // record.
        r.Dirty = false;
        r.ClearUnkept();
        r.ClearCounters();
        if (!HasView(r.Ship)) return;           // out of the viewer's sight
        Seen ship = See(r.Ship);
        if (ship.Destroyed) return;

        if (ship.Owner == Side) r.Own = true;
        if (ship.Enroute) r.Enroute = true;
        // An unfinished ship is never treated as named.
        if (!ship.Completed) { r.Named = false; r.NotCompleted = true; }

        r.Fleet = ViewParent(r.Ship) as Fleet;
        (bool damaged, int lost) = Knowledge.Damage(_game!, r.Ship, Side);
        if (damaged && lost != 0) r.DamagedMoving = true;
        else if (damaged) r.DamagedStopped = true;

        Product p = P(r.Ship.Type);
        // Both rates come from the same product as the divisors, so each scaled value equals the
        // product's own value. For example, firepower 40 at rate 5 gives 40 × 5 / 5 = 40. A zero
        // rate skips the assignment and leaves the value ClearCounters left.
        int recharge = p.WeaponRechargeRate, shieldRecharge = p.ShieldRechargeRate;
        r.Hull = p.Hull;
        r.Bombardment = r.DamagedMoving ? 0 : p.Bombardment;
        if (p.ShieldRechargeRate != 0)
            r.ShieldRecharge = p.Shields * shieldRecharge / p.ShieldRechargeRate;
        r.FighterCapacity = p.FighterCapacity;
        r.TroopCapacity = p.TroopCapacity;
        r.Maintenance = p.MaintenanceCost;
        if (p.WeaponRechargeRate != 0)
        {
            // Firepower and FirepowerAllFighters start equal. AllFighters then adds every
            // completed squadron, while Firepower adds only usable ones.
            r.Firepower = r.FirepowerAllFighters = p.Firepower * recharge / p.WeaponRechargeRate;
            if (r.AntiFighter)
                r.AntiFighterFirepower = r.AntiFighterFirepowerAllFighters =
                    p.AntiFighterFirepower * recharge / p.WeaponRechargeRate;
        }

        // Units counts the ship itself; each usable squadron and troop unit aboard adds one.
        r.Units = 1;
        foreach (GameObject u in Contents(r.Ship))
        {
            Seen c = See(u);
            // An object aboard is usable only when it is completed and not actively en route.
            bool usable = c.Completed && !c.EnrouteActive;
            if (c.EnrouteActive) r.AboardEnroute = true;
            uint family = Family.Of(u.Type);
            // Families 28–31 are fighter squadrons. They add maintenance and counts whether usable
            // or not.
            if (family >= 28 && family < 32)                    // fighter squadron
            {
                Product fp = P(u.Type);
                r.HasFighters = true;
                r.Fighters++;
                r.FighterMaintenance += fp.MaintenanceCost;
                if (!c.Completed) r.AboardNotReady = true;
                var squad = fp.SquadronSize;
                // Strength scales by the craft left. For example, firepower 30, squadron 12, 4
                // lost: left 8, and 30 × 8 / 12 = 20.
                var left = squad - u.SquadSizeDamage;
                if (c.Completed)
                {
                    r.FirepowerAllFighters += Strength(fp.Firepower, squad, left);
                    r.AntiFighterFirepowerAllFighters += Strength(fp.AntiFighterFirepower, squad, left);
                }
                // Unusable squadrons stop here, so they add nothing to Units, bombardment, usable
                // firepower or shields.
                if (!usable) continue;
                r.UsableFighters++;
                r.Units++;
                r.Bombardment += fp.Bombardment;
                r.Firepower += Strength(fp.Firepower, squad, left);
                r.AntiFighterFirepower += Strength(fp.AntiFighterFirepower, squad, left);
                r.FighterShields += Strength(fp.Shields, squad, left);
            }
            else if (Family.IsTroop(u.Type))                    // troop unit
            {
                r.HasTroops = true;
                r.Troops++;
                r.TroopMaintenance += P(u.Type).MaintenanceCost;
                // A troop unit that is unfinished or actively en route marks the ship's cargo as
                // not ready.
                if (!c.Completed || c.EnrouteActive) r.AboardNotReady = true;
                if (!usable) continue;
                r.UsableTroops++;
                r.Units++;
                r.TroopAttack += P(u.Type).Firepower;
            }
            else if (family >= 48 && family < 60 && Agents.TryGetValue(u.Ref, out AiAgent? ar))   // character aboard
            {
                // Own here is the agent record's Own, which CreateAgent sets for a free character
                // of this side or a captured character of another side. Enemy free characters
                // count only when not en route.
                bool own = ar.Own, captured = ar.Captured;
                if (own && captured) r.OwnCaptured = true;
                else if (own) r.OwnCharacter = true;
                else if (captured) r.EnemyCaptured = true;
                else if (!c.Enroute)
                {
                    if (ar.Major) r.EnemyMajor = true; else r.EnemyMinor = true;
                    // Victory characters are counted only when the game's victory flag is not 1.
                    if (ar.VictoryCharacter && _game!.Settings.VictoryFlag != 1)
                        r.VictoryCharacters++;
                }
                // The command flags are taken from any matching character aboard, whichever side
                // it is on.
                if (!own && ar.HasCommandKind) r.EnemyCommander = true;
                if (ar.CommandKind3) r.CommandKind3 = true;
            }
        }
    }

    /// A squadron's strength scaled by the share of its craft left.
    private static int Strength(int strength, int squad, int left) => squad > 0 ? strength * left / squad : 0;

    /// A fleet's record: the sums and flags of its ships' records.
    private void UpdateFleet(AiFleet r)
    {
        // A fleet out of view or destroyed is left with cleared sums.
        r.ClearUnkept();
        r.ClearSums();
        if (!HasView(r.Fleet) || See(r.Fleet).Destroyed) return;
        // Owner was fixed when the fleet record was created and is not re-read here.
        if (r.Owner == (int)Side) r.Own = true;
        if (See(r.Fleet).Enroute) r.Enroute = true;
        r.Location = Where(r.Fleet);
        foreach (AiShip s in ShipsOf(r))
        {
            AiShip sd = s;
            // okay means completed; soundy means completed and not en route; undamaged means
            // neither damage flag is set.
            bool okay = !sd.NotCompleted;
            bool soundy = !sd.NotCompleted && !sd.Enroute;
            bool undamaged = !sd.DamagedStopped && !sd.DamagedMoving;

            r.Ships++;
            // Strength and cargo come only from completed ships. Maintenance below comes from
            // every ship.
            if (okay)
            {
                r.Hull += s.Hull;
                r.Firepower += s.Firepower;
                r.AntiFighterFirepower += s.AntiFighterFirepower;
                r.ShieldRecharge += s.ShieldRecharge;
                r.FighterShields += s.FighterShields;
                r.Bombardment += s.Bombardment;
                r.TroopAttack += s.TroopAttack;
                r.Fighters += s.Fighters;
                r.UsableFighters += s.UsableFighters;
                r.FighterCapacity += s.FighterCapacity;
                r.Troops += s.Troops;
                r.UsableTroops += s.UsableTroops;
                r.TroopCapacity += s.TroopCapacity;
                r.Units += s.Units;
                r.FirepowerAllFighters += s.FirepowerAllFighters;
                r.AntiFighterFirepowerAllFighters += s.AntiFighterFirepowerAllFighters;
            }
            r.Maintenance += s.Maintenance;
            r.TroopMaintenance += s.TroopMaintenance;
            r.FighterMaintenance += s.FighterMaintenance;
            if (!sd.Named) r.Unnamed++;
            // Role counts come only from undamaged ships.
            if (undamaged)
            {
                if (sd.Armed) r.Armed++;
                if (sd.AntiFighter) r.AntiFighter++;
                if (sd.TroopCarrier) r.TroopCarriers++;
            }

            if (sd.EnemyMajor) r.VictoryCharacters += s.VictoryCharacters;
            // Carrier troop capacity counts every troop-carrier ship, finished or not.
            if (sd.TroopCarrier) r.CarrierTroopCapacity += s.TroopCapacity;
            // Room is capacity minus load, for ready ships only. For example, troop capacity 6
            // with 4 aboard adds 2. An overfilled ship adds a negative amount.
            if (soundy)
            {
                r.TroopRoom += s.TroopCapacity - s.Troops;
                r.FighterRoom += s.FighterCapacity - s.Fighters;
            }
            if (sd.DeathStar) r.DeathStar = true;
            if (sd.Interdictor) r.Interdictor = true;
            if (sd.AboardNotReady) r.AboardNotReady = true;
            if (sd.AboardEnroute) r.AboardEnroute = true;
            if (sd.NotCompleted) r.NotCompletedShip = true;
            if (sd.Enroute) r.EnrouteShip = true;
            if (sd.DamagedMoving) r.DamagedMoving = true;
            if (sd.DamagedStopped) r.DamagedStopped = true;
            if (sd.HasFighters) r.HasFighters = true;
            if (sd.HasTroops) r.HasTroops = true;
            if (sd.EnemyMajor) r.EnemyMajor = true;
            if (sd.EnemyMinor) r.EnemyMinor = true;
            if (sd.EnemyCaptured) r.EnemyCaptured = true;
            if (sd.OwnCaptured) r.OwnCaptured = true;
            if (sd.EnemyCommander) r.EnemyCommander = true;
            if (sd.OwnCharacter) r.OwnCharacter = true;
            if (sd.CommandKind3) r.CommandKind3 = true;
            if (soundy) r.ReadyShip = true;
            if (undamaged) r.UndamagedShip = true;
        }
        // The room flags are decided on the net totals, so one ship's overfill can cancel
        // another's free room.
        if (r.TroopRoom > 0) r.HasTroopRoom = true;
        if (r.FighterRoom > 0) r.HasFighterRoom = true;
    }

    /// <summary>
    /// Only ships in the fleet's visible contents that have records are returned, in Key order.
    /// </summary>
    public IEnumerable<AiShip> ShipsOf(AiFleet f) =>
        Contents(f.Fleet).Where(x => Ships.ContainsKey(x.Ref)).Select(x => Ships[x.Ref]);

    /// The fleet records, one per fleet holding a seen ship.
    public SortedDictionary<uint, AiFleet> FleetsById { get; } = [];

    /// <summary>
    /// Returns a copy, so callers may change FleetsById while going through the list.
    /// </summary>
    public List<AiFleet> FleetRecords() => FleetsById.Values.ToList();

    /// <summary>
    /// All totals are zeroed first. Own fleets add to them even when empty, while foreign fleets
    /// count only when they hold ships.
    /// </summary>
    private void FleetAggregates()
    {
        ShipMaintenance = FleetTroopMaintenance = FleetFighterMaintenance = FleetFirepower = 0;
        FleetTroops = CarrierTroopCapacity = UnnamedShips = 0;
        FreeArmed = FreeAntiFighter = FreeTroopCarriers = FreeFirepower =
            FreeAntiFighterFirepower = FreeFighterCapacity = FreeBombardment = 0;
        OtherFleets = OtherFirepower = OtherFighterCapacity = OtherAntiFighterFirepower = 0;
        StrongestFirepower = StrongestAntiFighterFirepower = StrongestFighterCapacity = 0;
        OwnDeathStar = OwnInterdictor = false;

        AiFleet? strongest = null;
        foreach (AiFleet fleet in FleetsById.Values)
        {
            if (fleet.Own)
            {
                ShipMaintenance += fleet.Maintenance;
                FleetTroopMaintenance += fleet.TroopMaintenance;
                FleetFighterMaintenance += fleet.FighterMaintenance;
                FleetFirepower += fleet.FirepowerAllFighters;
                FleetTroops += fleet.Troops;
                CarrierTroopCapacity += fleet.CarrierTroopCapacity;
                UnnamedShips += fleet.Unnamed;
                if (fleet.DeathStar) OwnDeathStar = true;
                if (fleet.Interdictor) OwnInterdictor = true;
                if (fleet.Free)
                {
                    FreeArmed += fleet.Armed;
                    FreeAntiFighter += fleet.AntiFighter;
                    FreeTroopCarriers += fleet.TroopCarriers;
                    FreeFirepower += fleet.FirepowerAllFighters;
                    FreeAntiFighterFirepower += fleet.AntiFighterFirepowerAllFighters;
                    FreeFighterCapacity += fleet.FighterCapacity;
                    FreeBombardment += fleet.Bombardment;
                }
            }
            else if (fleet.Ships > 0)
            {
                OtherFleets++;
                OtherFirepower += fleet.FirepowerAllFighters;
                OtherFighterCapacity += fleet.FighterCapacity;
                OtherAntiFighterFirepower += fleet.AntiFighterFirepowerAllFighters;
                // A strict comparison keeps the first fleet found among equals, so ties go to the
                // lowest fleet Ref.
                if (strongest == null || fleet.FirepowerAllFighters > strongest.FirepowerAllFighters)
                    strongest = fleet;
            }
        }
        if (strongest != null)
        {
            StrongestFirepower = strongest.FirepowerAllFighters;
            StrongestAntiFighterFirepower = strongest.AntiFighterFirepowerAllFighters;
            StrongestFighterCapacity = strongest.FighterCapacity;
        }
    }

    /// <summary>
    /// Only own records count. Characters add to the designer and trainer counts, and other agents
    /// add to the special-force counts.
    /// </summary>
    private void AgentAggregates()
    {
        SpecialForceMaintenance = FacilityDesigners = ShipDesigners = TroopTrainers = 0;
        for (int k = 0; k < 4; k++)
            SpecialForces(k) = MarkedSpecialForces(k) = 0;
        OwnCaptured = false;
        foreach (AiAgent a in Agents.Values)
        {
            if (!a.Own) continue;
            SpecialForceMaintenance += a.Maintenance;
            if (a.Character)
            {
                if (a.Captured) OwnCaptured = true;
                if (a.Can.FacilityDesign) FacilityDesigners++;
                if (a.Can.ShipDesign) ShipDesigners++;
                if (a.Can.TroopTraining) TroopTrainers++;
            }
            else
                for (int k = 0; k < 4; k++)
                    if (a.Can.SpecialForceKind == k + 1)
                    {
                        SpecialForces(k)++;
                        if (a.Can.Unused) MarkedSpecialForces(k)++;
                    }
        }
    }

    private void CreateAgent(Agent a)
    {
        // The record starts unassigned. Own, Enemy and the capability flags are fixed here, at
        // creation.
        var r = new AiAgent(a) { Key = (int)a.Ref, Side = (int)Side };
        Seen agent = See(a);
        r.Unassigned = true;
        if (a is Character ch)
        {
            r.Character = true;
            // Own means a free character of this side or a captured character of another side;
            // every other character is Enemy.
            if (agent.Owner == Side && !agent.Captured || agent.Owner != Side && agent.Captured)
                r.Own = true;
            else
                r.Enemy = true;
            if (agent.Captured) r.Captured = true;
            // A fixed set of character Refs marks victory characters and a wider fixed set marks
            // major characters. All other characters are minor and take their command options from
            // their definition.
            if (ch.Ref is 805306944u or 838861378u or 872415872u or 889193089u)
                r.VictoryCharacter = true;
            if (ch.Ref == Refs.Palpatine) r.Palpatine = true;
            if (ch.Ref is 805306944u or 822084161u or 838861378u or 855638595u or 872415872u or 889193089u)
                r.Major = true;
            else
            {
                // A minor character's command options.
                if (ch.Definition.CanBeAdmiral != 0) r.Can.Admiral = true;
                if (ch.Definition.CanBeCommander != 0) r.Can.Commander = true;
                if (ch.Definition.CanBeGeneral != 0) r.Can.General = true;
            }
        }
        else if (Family.IsSpecialForce(a.Type))
        {
            r.SpecialForce = true;
            if (agent.Owner == Side) r.Own = true; else r.Enemy = true;
            // The kind comes from the definition index as ((index − 1) mod 4) + 1, computed
            // unsigned. Index 1 gives 1, index 5 gives 1, and index 0 or a missing record gives
            // (2^32 − 1) mod 4 + 1 = 4.
            SdRecord? record = _game!.Definitions.Resolve(a.Type);
            int index = record == null ? 0 : (int)record.Common.Index;
            r.Can.SpecialForceKind = (int)((uint)(index - 1) % 4) + 1;
        }
        // The mission types the agent may take grant its capabilities.
        foreach (MissionRecord type in MissionEligibility.TypesForTeam(_game!, Side, [a], []))
            foreach ((uint missionKind, Action<AgentCapabilities> grant) in Capabilities)
                if (type.Common.Ref == missionKind)
                    grant(r.Can);
        // A record with the same Ref is replaced.
        Agents[a.Ref] = r;
        // Only own minor characters count as arrived.
        if (r.Character && !r.Major && r.Own)
            MinorCharactersToCome--;
        // Marks the record dirty so the next Update fills in owner, skills and location.
        DirtyAgent(r);
    }

    // The mission types that grant each capability.
    private static readonly (uint Ref, Action<AgentCapabilities> Grant)[] Capabilities =
    [
        (1358954512, c => c.Diplomacy = true),
        (1627389969, c => c.Rescue = true),
        (1761607698, c => c.Sabotage = true),
        (1375731731, c => c.Espionage = true),
        (1644167191, c => c.Abduction = true),
        (1459617920, c => c.Subdue = true),
        (1660944513, c => c.Assassination = true),
        (1778384961, c => c.DeathStarSabotage = true),
        (1442840640, c => c.Incite = true),
        (1409286165, c => c.Recon = true),
        (1426063382, c => c.Recruitment = true),
        (1392508960, c => c.ShipDesign = true),
        (1392508962, c => c.TroopTraining = true),
        (1392508961, c => c.FacilityDesign = true),
    ];

    /// Re-reads everything on an agent's record not marked as kept.
    private void UpdateAgent(AiAgent r)
    {
        // Called only by Update for dirty records. Everything not kept is re-read from the game
        // and from this side's view.
        Agent a = r.Agent;
        r.ClearUnkept();
        r.ClearSkills();
        if (!HasView(a)) return;
        Seen agent = See(a);
        if (agent.Destroyed) return;
        // The owner is refreshed on every rebuild, whereas Own and Enemy stay as CreateAgent set
        // them.
        r.Owner = (int)agent.Owner;
        if (a.OnMission) r.OnMission = true;
        if (a.Mission is { Mandatory: true }) r.MandatoryMission = true;
        // Only special forces carry maintenance on their record.
        if (Family.IsSpecialForce(a.Type))
            r.Maintenance = P(a.Type).MaintenanceCost;
        if (agent.Enroute) r.Enroute = true;
        if (!agent.Completed) r.NotCompleted = true;

        if (a is Character ch)
        {
            if (agent.Captured) r.Captured = true;
            if (ch.Injury != 0) r.Injured = true;
            var specialist = r.Can;
            // A character with a design or training capability whose research line is unfinished
            // counts as a specialist.
            if (specialist.ShipDesign && !ShipLineDone
                || specialist.TroopTraining && !TroopLineDone
                || specialist.FacilityDesign && !FacilityLineDone)
                r.Specialist = true;
            if (ch.CommandKind == 1) r.CommandKind1 = true;
            else if (ch.CommandKind == 2) r.CommandKind2 = true;
            else if (ch.CommandKind == 3) r.CommandKind3 = true;
        }
        // Eight skill slots, each filled with the mission skill as Missions.Enhanced computes it
        // for this agent.
        for (byte k = 0; k < 8; k++)
            r.Skill(k) = Missions.Enhanced(_game!, a, k);

        if (a is Character forceUser)
        {
            r.Force = forceUser.Force;
            // The two master Refs count as masters only at force 100 or more. Any other character
            // with force 1 to 99 is a trainee.
            bool master = forceUser.Ref is Refs.Luke or Refs.Vader;
            if (forceUser.Force is >= 1 and <= 99 && !master) r.ForceTrainee = true;
            if (forceUser.Force >= 100 && master) r.ForceMaster = true;
        }
        // A diplomacy-capable agent with skill slot 0 above 79 is also a specialist; for example,
        // 80 qualifies and 79 does not.
        if (r.Can.Diplomacy && r.Skill(0) > 79) r.Specialist = true;

        // Location is filled only when empty. Later moves reach it through ParentChanged.
        if (r.Location == null && ViewParent(a) is { } location)
            r.Location = location;
    }

    /// <summary>
    /// A type missing from the catalogue reads as Product.None, so its values enter the sums
    /// instead of throwing.
    /// </summary>
    private Product P(uint type) => Catalogue![type] ?? Product.None;

    /// A system's record, rebuilt when it is dirty.
    private void UpdateSystem(AiSystem r)
    {
        // UpdateSector calls this for each of its systems; non-dirty ones return at once and keep
        // their previous values.
        if (!r.Dirty) return;
        r.Dirty = false;
        StarSystem s = r.System;
        r.ClearForUpdate();
        r.ClearCounters();

        Seen sys = See(s);
        r.Owner = (int)sys.Owner;
        if (sys.Destroyed) r.Destroyed = true;

        // Families 146–147 mark a rim system.
        if (Family.Of(s.Type) is >= 146 and < 148) r.Rim = true;
        bool own = sys.Owner == Side;
        bool enemy = sys.Owner == Enemy;
        if (own) { r.OwnedOrPopulated = r.Own = true; }
        else if (enemy) { r.OwnedOrPopulated = r.Enemy = true; }
        else r.Neutral = true;

        // An unexplored system is only marked NotOwn; the rest of its record stays as cleared.
        if (!sys.Explored)
        {
            r.NotOwn = true;
        }
        else
        {
            // Energy minus the owner's facilities; raw materials minus the
            // owner's mines, each capped at the system's value.
            int srcEnergy = s.Energy;
            // Counted from the real contents against the game owner, not from this side's view.
            // For example, energy 5 with 3 owner facilities leaves free energy 2. The caps keep
            // both free values from going negative.
            int srcFacilities = Math.Min(s.Contents.Count(x => Family.IsFacility(x.Type) && x.Existing && x.Owner == s.Owner), srcEnergy);
            int srcMines = Math.Min(s.Contents.Count(x => Family.Of(x.Type) == 44 && x.Existing && x.Owner == s.Owner), s.RawMaterials);

            r.Explored = true;
            r.Energy = srcEnergy;
            r.FreeEnergy = srcEnergy - srcFacilities;
            r.FreeRawMaterial = s.RawMaterials - srcMines;

            // The blockade day is recorded only for systems not owned by this side. SystemDaysList
            // and SectorStalenessList count days since it.
            if (sys.Blockade)
            {
                r.Blockade = true;
                if (!own) r.BlockadeDay = _game!.Day;
            }

            List<GameObject> contents = Contents(s);
            // A headquarters object (family 32–33) that this side sees with the same owner as the
            // system makes it a key system.
            bool hq = contents.Any(x => { uint fam = Family.Of(x.Type);
                return fam >= 32 && fam < 34 && See(x).Owner == sys.Owner; });
            // System id 265 is always a key system flagged as Coruscant, and id 289 is flagged as
            // Yavin.
            if (s.Id == 265) { r.KeySystem = r.Coruscant = true; }
            if (s.Id == 289) r.Yavin = true;
            if (hq) { r.KeySystem = r.Headquarters = true; r.HeadquartersSeen = true; }
            // Own systems read 100 support until Populated replaces it with the side-relative
            // value.
            if (own) r.Support = 100;

            bool role = r.HasRole;
            bool roleOrKey = r.HasRole || r.KeySystem;

            // Every visible troop unit counts toward the totals, but only own systems sort troops
            // into garrison or mobile groups.
            foreach (GameObject x in contents.Where(x => Family.IsTroop(x.Type)))
            {
                r.Troops++;
                r.TroopMaintenance += P(x.Type).MaintenanceCost;
                if (Usable(x)) r.UsableTroops++;
                if (!own) continue;
                bool att = P(x.Type).AttackTroop, def = P(x.Type).DefenseTroop;
                // In a system with no role and no key, attack troops are mobile (and
                // defense-capable attack troops also mark DefenseTroops). Every other troop is
                // garrison.
                if (!roleOrKey)
                {
                    if (att) { r.AttackTroops = true; if (def) r.DefenseTroops = true; }
                    else { r.GarrisonTroops++; r.DefenseGarrison = true; }
                }
                else if (P(x.Type).AntiFighterFirepower < BestTroopDefense)
                {
                    // In role or key systems, troops weaker in anti-fighter firepower than
                    // BestTroopDefense stay mobile; stronger ones join the garrison below.
                    if (att) r.AttackTroops = true;
                    if (def) r.DefenseTroops = true;
                }
                else
                {
                    r.GarrisonTroops++;
                    if (att) r.AttackGarrison = true;
                    if (def) r.DefenseGarrison = true;
                }
            }

            // Fleets (families 8–15) are read from their fleet records, so fleets not yet recorded
            // are skipped.
            foreach (GameObject x in contents.Where(x => { uint fam = Family.Of(x.Type);
                return fam >= 8 && fam < 16; }))            // ship fleet
            {
                if (!FleetsById.TryGetValue(x.Ref, out AiFleet? fr)) continue;

                // Enemy strength comes from any foreign fleet, neutral included, with at least one
                // ready ship.
                if (!fr.Own && fr.ReadyShip)
                {
                    r.EnemyFirepower += fr.FirepowerAllFighters;
                    r.EnemyAntiFighterFirepower += fr.AntiFighterFirepowerAllFighters;
                    r.EnemyShieldRecharge += fr.ShieldRecharge;
                    r.EnemyFleetFighters += fr.Fighters;
                    r.EnemyUnits += fr.Units;
                    r.EnemyFleet = r.EnemyFleetSeen = true;
                    if (fr.DeathStar)
                    {
                        r.EnemyDeathStar = true;
                        if (Side == Owner.Alliance)         // only for the alliance
                            r.EnemyDeathStarSeen = true;
                    }
                }
                // Character flags count whether or not the fleet has a ready ship.
                if (fr.EnemyMajor) r.EnemyCharacterAboard = r.EnemyMajorAboard = true;
                if (fr.EnemyMinor) r.EnemyCharacterAboard = true;
                if (fr.EnemyCommander) r.EnemyCommander = true;
                if (fr.OwnCaptured) r.OwnCapturedAboard = true;
            }
            foreach (GameObject x in contents.Where(x => { uint fam = Family.Of(x.Type);
                return fam >= 48 && fam < 64; }))
            {
                if (!Agents.TryGetValue(x.Ref, out AiAgent? ar) || !ar.Character) continue;
                bool captured = ar.Captured;
                bool major = ar.Major;
                // Records not marked Enemy, captured ones included, are counted as own.
                if (!ar.Enemy)
                {                                           // own character
                    if (captured) { r.OwnCaptured = true; r.Captured++; }
                    else if (major) r.OwnMajors++; else r.OwnMinors++;
                }
                else if (captured)
                { r.EnemyCaptured = true; r.Captured++; }
                else
                {
                    if (!ar.Enroute) r.EnemyCharacter = true;
                    if (ar.HasCommandKind) r.EnemyCommander = true;
                    if (ar.CommandKind3) r.CommandKind3 = true;
                    if (major)
                    {
                        r.EnemyMajor = true;
                        r.EnemyMajors++;
                        if (ar.VictoryCharacter) r.VictoryCharacters++;
                    }
                    else r.EnemyMinors++;
                }
            }

            // Free-energy flags are set only for own systems. Free raw material counts only when
            // free energy exists too.
            if (own && r.FreeEnergy > 0)
            {
                r.HasFreeEnergy = true;
                if (r.FreeRawMaterial > 0) r.HasFreeRawMaterial = true;
            }

            // Mines and refineries are counted from this side's view against the system's seen
            // owner. This can differ from the real-world count used for the free values above.
            r.Mines = contents.Count(x => Family.Of(x.Type) == 44 && See(x).Owner == sys.Owner);
            r.Refineries = contents.Count(x => Family.Of(x.Type) == 45 && See(x).Owner == sys.Owner);

            // Shipyards are counted whoever owns them. A system has an idle shipyard only when one
            // is usable, the system is calm and its ship manager exists with no orders.
            var shipyards = contents.Where(x => Family.Of(x.Type) == 40).ToList();
            foreach (GameObject x in shipyards) { r.Shipyards++;
                r.ProducerMaintenance += P(x.Type).MaintenanceCost;
                r.ShipyardMaintenance += P(x.Type).MaintenanceCost; }
            if (shipyards.Any(Usable))
            {
                r.UsableProducer = true;
                if (r.Shipyards > 0 && !r.Unrest && IdleManager(s, ManufacturingKind.Ship))
                    r.IdleShipyard = true;
            }

            // Training facilities (family 41) follow the same rule as shipyards.
            var training = contents.Where(x => Family.Of(x.Type) == 41).ToList();
            foreach (GameObject x in training) { r.TrainingFacilities++;
                r.ProducerMaintenance += P(x.Type).MaintenanceCost;
                r.TrainingMaintenance += P(x.Type).MaintenanceCost; }
            if (training.Any(Usable))
            {
                r.UsableProducer = true;
                if (r.TrainingFacilities > 0 && !r.Unrest && IdleManager(s, ManufacturingKind.Training))
                    r.IdleTraining = true;
            }

            // Construction yards (family 42) follow the same rule as shipyards.
            var builders = contents.Where(x => Family.Of(x.Type) == 42).ToList();
            foreach (GameObject x in builders) { r.ConstructionYards++;
                r.ProducerMaintenance += P(x.Type).MaintenanceCost;
                r.ConstructionMaintenance += P(x.Type).MaintenanceCost; }
            if (builders.Any(Usable))
            {
                r.UsableProducer = true;
                if (r.ConstructionYards > 0 && !r.Unrest && IdleManager(s, ManufacturingKind.Construction))
                    r.IdleConstruction = true;
            }

            // Defences add count and maintenance whether usable or not; only usable ones add
            // strength or set the usable-shield flag.
            bool usableShield = false;
            foreach (GameObject x in contents)
                switch (Family.Of(x.Type))
                {
                    case 36:
                        r.GenCores++;
                        r.DefenceMaintenance += P(x.Type).MaintenanceCost;
                        if (Usable(x)) r.GenCoreStrength += P(x.Type).AntiFighterFirepower;
                        break;
                    case 37:
                        r.DeathStarShields++;
                        r.DefenceMaintenance += P(x.Type).MaintenanceCost;
                        if (Usable(x)) { r.UsableDeathStarShield = true; usableShield = true; }
                        break;
                    case 34 or 35:
                        r.Batteries++;
                        r.DefenceMaintenance += P(x.Type).MaintenanceCost;
                        if (Usable(x)) r.BatteryStrength += P(x.Type).Firepower;
                        break;
                }
            if (r.GenCores > 1) r.ManyGenCores = true;

            // An unpopulated system is a refinery site when it has free energy. Since that flag
            // needs an own system, only own systems qualify.
            if (!sys.Populated)
            {
                if (r.HasFreeEnergy)
                {
                    r.RefinerySite = true;
                    if (r.HasFreeRawMaterial) r.MineSite = true;
                }
            }
            else
                Populated(r, sys, own, enemy, s.Energy, hq, role, roleOrKey, contents, usableShield);

            // Explored systems held by another side are NotOwn, and enemy ones are also Claimed.
            if (own)
            {
                r.Claimed = r.OwnExplored = true;
            }
            else
            {
                r.NotOwn = true;
                if (enemy) r.Claimed = true;
            }
        }
    }

    /// <summary>
    /// The manager is found by its kind index. A missing manager reads as not idle, and an existing
    /// one is idle only with zero orders.
    /// </summary>
    private static bool IdleManager(StarSystem s, ManufacturingKind kind)
    {
        ManufacturingManager? body = s.Managers[(int)kind];
        return body is { Orders.Count: 0 };
    }

    private void Populated(AiSystem r, Seen sys, bool own, bool enemy, int energy,
        bool hq, bool role, bool special, List<GameObject> contents, bool shieldUsable)
    {
        // special is the caller's role-or-key flag; shieldUsable says whether any Death Star
        // shield here is usable.
        StarSystem s = r.System;
        bool coruscant = s.Id == 265;
        bool enemyFleet = r.EnemyFleet;
        if (sys.Uprising)
        {
            r.Uprising = true;
        }
        r.OwnedOrPopulated = r.Populated = true;
        // Support is made side-relative: the Alliance reads it as stored and any other side reads
        // 100 minus it. For example, stored 30 is 30 for the Alliance (low, under 70) and 70 for
        // the Empire (not low).
        int support = Side == Owner.Alliance ? sys.Support : 100 - sys.Support;
        r.Support = support;
        if (support < 70) r.LowSupport = true;

        foreach (GameObject x in contents.Where(x => { uint fam = Family.Of(x.Type);
            return fam >= 28 && fam < 32; }))               // fighter squadron
        {
            r.Fighters++;
            r.FighterMaintenance += P(x.Type).MaintenanceCost;
            // In plain systems every own squadron is strong. In role or key systems a squadron is
            // strong only when it matches BestFighterAntiFighterFirepower.
            if (own && (!special || BestFighterAntiFighterFirepower <= P(x.Type).AntiFighterFirepower))
                r.StrongFighters++;
            if (!Usable(x)) continue;
            var squad = P(x.Type).SquadronSize;
            if (squad > 0)
            {
                int left = squad - x.SquadSizeDamage;
                // Same craft-left scaling as Strength. A squadron size of 0 contributes no
                // strength.
                r.FighterFirepower += P(x.Type).Firepower * left / squad;
                r.FighterAntiFighterFirepower += P(x.Type).AntiFighterFirepower * left / squad;
                r.FighterShields += P(x.Type).Shields * left / squad;
            }
            r.UsableFighters++;
            if (own) r.OwnFighters = true;
        }

        // A calm own system with no role may have refineries and mines built
        if (own && !r.Unrest && !role)
        {
            r.CalmWithoutRole = true;
            // Existing defences, mines, refineries and the headquarters fill energy slots. For
            // example, energy 6 with 2 batteries, 1 core and a headquarters uses 4, so a refinery
            // can be built, and a mine too if raw material is free.
            int producers = r.Batteries + r.DeathStarShields + r.Refineries + r.Mines + r.GenCores + (hq ? 1 : 0);
            if (producers < energy)
            {
                r.RefinerySite = true;
                if (producers < energy && r.FreeRawMaterial > 0) r.MineSite = true;
            }
        }

        bool victoryNeutral = !own && !enemy;
        if (victoryNeutral)
        {
            // Neutral systems below 90 support add (99 − support) / 10 unrest troops, capped at 6.
            // For example, support 45 adds 5.
            if (support < 90) r.UnrestTroops = Math.Min(6, r.UnrestTroops + (99 - support) / 10);
            r.TroopsToTake = r.Batteries + r.UnrestTroops;
            // A neutral system is a diplomacy target unless an enemy fleet is present.
            if (!enemyFleet) r.DiplomacyTarget = true;
            if (coruscant) r.VictoryCharacters++;
        }
        else if (enemy)
        {
            // Enemy systems below 80 add (89 − support) / 10 unrest troops; for example, support
            // 60 adds 2. Troops to take then include the garrison and batteries.
            if (support < 80) r.UnrestTroops = Math.Min(6, r.UnrestTroops + (89 - support) / 10);
            r.TroopsToTake = r.Troops + r.UnrestTroops + r.Batteries;
            // Support here is this side's share, so above 50 means the enemy-held system leans to
            // this side.
            if (support > 50) r.EnemySupported = true;
            r.EnemyUnits += r.UsableTroops + r.UsableFighters;
            if (coruscant) r.VictoryCharacters++;
            if (r.GenCoreStrength > 0) r.EnemyGenCores = true;
            if (shieldUsable) r.EnemyDeathStarShield = true;
            if (r.BatteryStrength > 0) r.EnemyBatteries = true;
            if (r.UsableTroops > 0) r.EnemyTroops = true;
            if (r.UsableFighters > 0) r.EnemyFighters = true;
            // Any producer, mine, shield or core without a battery.
            if ((r.Mines > 0 || r.Refineries > 0 || r.Shipyards > 0 || r.TrainingFacilities > 0
                 || r.ConstructionYards > 0 || r.DeathStarShields > 0 || r.GenCores > 0) && r.Batteries == 0)
                r.NoBatteries = true;
            if (r.Shipyards > 0 || r.TrainingFacilities > 0 || r.ConstructionYards > 0)
                r.EnemyProducers = true;
            if (r.Mines > 0 || r.Refineries > 0)
                r.EnemyMines = true;
        }
        else                                               // own
        {
            // Own systems below 70 add (79 − support) / 10 unrest troops; for example, support 55
            // adds 2.
            if (support < 70) r.UnrestTroops = Math.Min(6, r.UnrestTroops + (79 - support) / 10);
            // On Coruscant the Empire keeps one energy slot out of the defence count.
            int coreBase = Side == Owner.Empire ? 1 : 0;

            int gc, bat;
            if (coruscant)
            {
                // When Coruscant has little energy, all of it beyond the reserved slot goes to
                // cores. For example, the Empire with energy 2 targets 1 core and 0 batteries.
                if (energy < coreBase + 2)
                { gc = energy - coreBase; bat = 0; }
                else
                {
                    // Otherwise the Coruscant constants are the targets. The battery target
                    // shrinks to whatever energy is left after the cores and the reserved slot.
                    gc = Constant(ModelConstant.CoruscantGenCores);
                    bat = Constant(ModelConstant.CoruscantBatteries);
                    if (energy < coreBase + Constant(ModelConstant.CoruscantBatteries) + Constant(ModelConstant.CoruscantGenCores))
                        bat = energy - Constant(ModelConstant.CoruscantGenCores) - coreBase;
                }
                // Empire alone: ask for the Death Star shield at Coruscant
                // once the Death Star is ours
                if (Side == Owner.Empire && DeathStarShieldAvailable && OwnDeathStar && r.DeathStarShields == 0)
                    r.DeathStarShieldWanted = true;
            }
            else if (role)
            {
                // A role system wants both kinds only when their sum is below its energy;
                // otherwise it wants cores alone if they fit, and else nothing.
                if (Constant(ModelConstant.RoleBatteries) + Constant(ModelConstant.RoleGenCores) < energy)
                { gc = Constant(ModelConstant.RoleGenCores); bat = Constant(ModelConstant.RoleBatteries); }
                else if (Constant(ModelConstant.GenCores) < energy) { gc = Constant(ModelConstant.GenCores); bat = 0; }
                else { gc = 0; bat = 0; }
            }
            else if (r.UnrestTroops <= 0 || Constant(ModelConstant.Batteries) + Constant(ModelConstant.GenCores) >= energy)
            { gc = 0; bat = 0; }
            else
            {
                // A plain system wants defences only when it has unrest troops and its energy
                // exceeds batteries plus cores.
                gc = Constant(ModelConstant.GenCores);
                bat = Constant(ModelConstant.Batteries);
            }
            r.GenCoreTarget = gc;
            r.BatteryTarget = bat;

            // Each balance is what exists minus the target. When neither kind has a surplus, the
            // sum is used and a negative sum marks a shortfall. When one kind has a surplus, that
            // surplus is reported and the other kind's shortfall is not added. For example, cores
            // −1 and batteries +2 give a balance of 2.
            int coreBal = r.GenCores - gc;
            int batBal = r.Batteries - bat;
            if (coreBal < 0) r.GenCoreShort = true;
            if (coreBal <= 0 && batBal <= 0)
            {
                r.DefenceBalance = coreBal + batBal;
                if (r.DefenceBalance < 0) r.DefenceShort = true;
            }
            else
                r.DefenceBalance = coreBal <= 0 ? batBal : batBal <= 0 ? coreBal : coreBal + batBal;
            // An uprising doubles unrest troops after the defence choice but before the garrison
            // target uses them.
            if (sys.Uprising) r.UnrestTroops *= 2;

            bool key = r.KeySystem;
            // The garrison target is the key, role or plain constant, raised to the unrest troops
            // when those are higher.
            r.GarrisonTarget = key ? Constant(ModelConstant.KeyGarrison)
                : role ? Constant(ModelConstant.RoleGarrison) : Constant(ModelConstant.Garrison);
            if (r.GarrisonTarget < r.UnrestTroops) r.GarrisonTarget = r.UnrestTroops;
            // The garrison check is skipped only for a blockaded system that is an assault or
            // defense base.
            if (!r.Blockade || !r.AssaultBase && !r.DefenseBase)
            {
                if (r.UsableTroops < r.GarrisonTarget)
                { r.GarrisonShort = true; r.TroopShortfall = r.GarrisonTarget - r.UsableTroops; }
                else
                {
                    // For example, a target of 3 with 5 usable troops but only 2 garrison troops
                    // gives surplus 2 and also a garrison-troop shortfall of 1.
                    if (r.UsableTroops > r.GarrisonTarget)
                    { r.GarrisonSurplus = true; r.TroopSurplus = r.UsableTroops - r.GarrisonTarget; }
                    if (r.GarrisonTroops < r.GarrisonTarget)
                    { r.GarrisonTroopsShort = true; r.TroopShortfall = r.GarrisonTarget - r.GarrisonTroops; }
                }
            }

            // The fighter margin is the key, role or plain constant, depending on the system.
            int fighterMargin = key ? Constant(ModelConstant.KeyFighterMargin)
                : role ? Constant(ModelConstant.RoleFighterMargin) : Constant(ModelConstant.FighterMargin);
            // A plain system with no garrison troops keeps no fighters, so all of its fighters
            // count as surplus.
            if (!key && !role && r.GarrisonTroops < 1)
                r.FighterBalance = r.UsableFighterBalance = r.Fighters;
            else
            {
                r.FighterBalance = r.StrongFighters - fighterMargin;
                r.UsableFighterBalance = r.UsableFighters - fighterMargin;
            }
            if (r.FighterBalance < 0) r.FighterShort = true;
            if (r.UsableFighterBalance < 0) r.UsableFighterShort = true;

            // free producer slots
            int roleProducers = (r.AnyConstructionRole ? r.ConstructionYards : 0) + (r.ShipyardRole ? r.Shipyards : 0)
                              + (r.TrainingRole ? r.TrainingFacilities : 0);
            // Free slots are energy minus producers with a matching role, the larger of held and
            // target defences of each kind, and the headquarters. For example, energy 8, one role
            // shipyard, cores max(1, 2), batteries max(2, 1) and a headquarters leave 2.
            r.FreeSlots = energy - (roleProducers
                                    + Math.Max(r.GenCores, r.GenCoreTarget)
                                    + Math.Max(r.Batteries, r.BatteryTarget)
                                    + (hq ? 1 : 0));


            if (!r.Unrest)
            {
                // Character and production sites need a calm system. A production flag also needs
                // its role, an unfinished research line, a usable producer of that family and
                // usable troops.
                if (MinorCharactersToCome > 0 && s.Id != 289) r.CharacterSite = true;
                if (r.ShipyardRole && !ShipLineDone && Present(40) && r.UsableTroops > 0)
                    r.ShipProduction = true;
                if (r.TrainingRole && !TroopLineDone && Present(41) && r.UsableTroops > 0)
                    r.TrainingProduction = true;
                if (r.AnyConstructionRole && !FacilityLineDone && Present(42) && r.UsableTroops > 0)
                    r.ConstructionProduction = true;
            }
            // An own system in uprising or with low support and no enemy fleet present is flagged
            // for a response; low support without an uprising makes it a diplomacy target.
            if (r.Uprising && !enemyFleet) r.UprisingNoFleet = true;
            if (r.LowSupport && !enemyFleet && !r.Uprising)
                r.DiplomacyTarget = true;
        }

        // True when a usable object of the family is among this system's visible contents.
        bool Present(uint family) => contents.Any(x => Family.Of(x.Type) == family && Usable(x));
    }

    private void UpdateSector(AiSector x)
    {
        // Everything is cleared and re-summed from all member systems, including those that were
        // not dirty and keep their older values.
        x.Dirty = false;
        x.ClearForUpdate();
        x.ClearSums();
        // Starts high so the Math.Min in AddSystem finds the weakest unguarded enemy gen-core
        // strength. It drops back to 0 when no enemy system lacks batteries.
        x.MinUnguardedGenCoreStrength = 100000;

        foreach (AiSystem s in x.Systems)
        {
            UpdateSystem(s);
            AddSystem(x, s);
        }
        if (!x.EnemyNoBatteries) x.MinUnguardedGenCoreStrength = 0;

        // support averages over own systems
        if (x.OwnSystems > 0) x.Support /= x.OwnSystems;

        // The All flags need exactly ten systems, the number of slots Init gives each sector.
        if (x.Explored == 10) x.AllExplored = true;
        if (x.Populated == 10) x.AllPopulated = true;
        if (x.Held == 10) x.AllHeld = true;
        if (x.VictoryCharacters > 0) x.HasVictoryCharacters = true;
        // A fleet operation without a theater gives a balance of +1, and a theater without a fleet
        // operation gives −1 and is open.
        if (x.TheaterKind == 0 && x.FleetOpKey != 0) x.TheaterBalance = 1;
        if (x.TheaterKind != 0)
        {
            x.Theater = true;
            if (x.FleetOpKey == 0)
            {
                x.TheaterBalance = -1;
                x.OpenTheater = true;
            }
        }
    }

    /// Adds one system's record into its sector's record.
    private static void AddSystem(AiSector x, AiSystem y)
    {
        // Victory characters are summed from every system, whoever owns it.
        x.VictoryCharacters += y.VictoryCharacters;

        if (y.Explored) x.Explored++;
        if (y.Populated) x.Populated++;
        // Held counts systems that are own, enemy or populated.
        if (y.OwnedOrPopulated) x.Held++;
        if (y.Destroyed) x.Destroyed++;
        if (y.Rim) x.Rim = true;
        if (y.Coruscant) x.Coruscant = true;
        if (y.Headquarters) x.Headquarters = true;
        if (y.EnemyFleet) x.EnemyFleet = true;
        if (y.OwnExplored) x.OwnExploredSystems++;
        if (y.CharacterSite) { x.CharacterSites++; x.HasCharacterSite = true; }
        if (y.ShipProduction) { x.ShipProduction++; x.HasShipProduction = true; }
        if (y.TrainingProduction) { x.TrainingProduction++; x.HasTrainingProduction = true; }
        if (y.ConstructionProduction) { x.ConstructionProduction++; x.HasConstructionProduction = true; }
        if (y.UprisingNoFleet) { x.UprisingNoFleet++; x.HasUprisingNoFleet = true; }
        if (y.DiplomacyTarget)
        {
            x.DiplomacyTargets++;
            x.HasDiplomacyTarget = true;
            // A diplomacy target not yet marked leaves the sector with an open target.
            if (!y.DiplomacyMark) x.OpenDiplomacyTarget = true;
        }
        if (y.NotOwn) { x.NotOwn++; x.HasNotOwn = true; }
        if (y.EnemyCharacter || y.EnemyCharacterAboard) { x.EnemyCharacters++; x.HasEnemyCharacter = true; }
        if (y.EnemyMajor || y.EnemyMajorAboard) { x.EnemyMajors++; x.HasEnemyMajor = true; }
        if (y.EnemySupported) { x.EnemySupported++; x.HasEnemySupported = true; }
        if (y.Claimed) { x.Claimed++; x.HasClaimed = true; }
        if (y.OwnCaptured || y.OwnCapturedAboard) { x.OwnCaptured++; x.HasOwnCaptured = true; }
        if (y.EnemyDeathStarSeen) { x.EnemyDeathStars++; x.HasEnemyDeathStar = true; }
        if (y.EnemyMines) x.HasEnemyMines = true;
        if (y.EnemyProducers) x.HasEnemyProducers = true;
        if (y.EnemyFleetSeen) x.EnemyFleetSeen = true;

        bool role = y.HasRole;

        // Own systems add their economy, defences, garrison and the enemy fleet strength parked at
        // them.
        if (y.Own)
        {
            x.Own = true;
            x.OwnSystems++;
            x.Support += y.Support;
            x.Energy += y.Energy;
            x.Mines += y.Mines;
            x.Refineries += y.Refineries;
            x.GenCores += y.GenCores;
            x.DeathStarShields += y.DeathStarShields;
            x.Batteries += y.Batteries;
            x.Fighters += y.Fighters;
            x.FreeRawMaterial += y.FreeRawMaterial;
            x.FreeEnergy += y.FreeEnergy;
            x.GarrisonTarget += y.GarrisonTarget;
            x.Troops += y.Troops;
            x.TroopMaintenance += y.TroopMaintenance;
            x.DefenceMaintenance += y.DefenceMaintenance;
            x.FighterMaintenance += y.FighterMaintenance;
            x.ProducerMaintenance += y.ProducerMaintenance;
            x.FighterFirepower += y.FighterFirepower;
            x.EnemyFirepower += y.EnemyFirepower;
            x.EnemyAntiFighterFirepower += y.EnemyAntiFighterFirepower;
            x.EnemyFleetFighters += y.EnemyFleetFighters;

            // Producers in systems with the matching role are summed apart from the others.
            if (y.ShipyardRole) x.RoleShipyards += y.Shipyards; else x.Shipyards += y.Shipyards;
            if (y.TrainingRole) x.RoleTrainingFacilities += y.TrainingFacilities; else x.TrainingFacilities += y.TrainingFacilities;
            if (y.AnyConstructionRole) x.RoleConstructionYards += y.ConstructionYards; else x.ConstructionYards += y.ConstructionYards;

            bool noUnrest = !y.Unrest;
            bool holderUnblocked = !y.Blockade;
            if (holderUnblocked) x.OwnUnblockaded = true;
            // A calm own system other than Yavin that has free slots offers a slot for each
            // producer kind it has no role for.
            if (noUnrest && !y.Yavin)
            {
                if (y.FreeSlots > 0)
                {
                    if (!y.ShipyardRole) x.ShipyardSlot = true;
                    if (!y.TrainingRole) x.TrainingSlot = true;
                    if (!y.AnyConstructionRole) x.ConstructionSlot = true;
                }
            }
            // Build sites and free resources count only from calm systems.
            if (noUnrest)
            {
                if (y.MineSite) x.MineSite = true;
                if (y.RefinerySite) x.RefinerySite = true;
                if (y.HasFreeEnergy) x.HasFreeEnergy = true;
                if (y.HasFreeRawMaterial) x.HasFreeRawMaterial = true;
            }
            if (noUnrest && y.ConstructionRole && y.IdleConstruction)
                x.IdleConstructionRole = true;
            if (y.IdleConstruction && !y.AnyConstructionRole)
                x.IdleConstruction = true;

            if (role)
            {
                x.HasRoleSystem = true;
                // The sector takes the shipyard role only from an unblockaded system.
                if (y.ShipyardRole && holderUnblocked) x.ShipyardRole = true;
            }

            if (y.Base)
            {
                x.Base = true;
                if (y.AssaultBase) x.AssaultBase = true;
                else if (y.DefenseBase) x.DefenseBase = true;
            }

            if (y.Hub)
            {
                x.LowSupportHubs++;
                if (!y.CharacterClaim) x.Hub = true;
            }

            // Defence balances of each own system decide the sector's shortfall and surplus
            // counts.
            if (y.DefenceBalance < 0)
            {
                x.DefenceShort = true;
                x.DefenceShortSystems++;
                if (role) x.RoleDefenceShort = true;
            }
            if (y.DefenceBalance > 0) { x.DefenceSurplus = true; x.DefenceSurplusSystems++; }

            if (!y.KeySystem && y.Batteries > 0 && y.GenCores > 0)
                x.DefendedNonKey = true;

            if (y.GarrisonSurplus)
            {
                x.GarrisonSurplus = true;
                x.TroopSurplus += y.TroopSurplus;
                if (y.AttackGarrison) x.AttackGarrisonSurplus = true;
                if (y.DefenseGarrison) x.DefenseGarrisonSurplus = true;
                if (y.AttackTroops) x.AttackTroopSurplus = true;
                if (y.DefenseTroops) x.DefenseTroopSurplus = true;
            }
            if (y.GarrisonShort)
            {
                x.GarrisonShort = true;
                x.TroopShortfall += y.TroopShortfall;
                if (role) x.RoleGarrisonShort = true;
            }
            if (y.GarrisonTroopsShort) x.GarrisonTroopsShort = true;

            // Usable fighter surplus counts only from unblockaded systems that are not bases.
            if (y.UsableFighterBalance > 0 && !y.Base && holderUnblocked)
            {
                x.HasUsableFighterSurplus = true;
                x.UsableFighterSurplus += y.UsableFighterBalance;
            }
            if (y.FighterBalance < 0)
            {
                x.FighterShort = true;
                x.FighterShortSystems++;
                if (role) x.RoleFighterShort = true;
                if (y.UsableFighterShort) x.UsableFighterShort = true;
            }
            if (y.OwnFighters) x.OwnFighters = true;

            if (y.Uprising) x.OwnUprising = true;
            if (y.KeySystem)
            {
                x.KeySystem = true;
                if (y.Coruscant) x.OwnCoruscant = true;
                if (holderUnblocked) x.UnblockadedKeySystems++;
            }
            if (y.LowSupport) x.OwnLowSupport = true;
        }
        else if (y.Enemy)
        {
            x.Enemy = true;
            x.EnemySystems++;
            x.EnemyMines += y.Mines;
            x.EnemyRefineries += y.Refineries;
            x.EnemyGenCores += y.GenCores;
            x.EnemyDeathStarShields += y.DeathStarShields;
            x.EnemyProducerMaintenance += y.ProducerMaintenance;
            x.OtherShipyards += y.Shipyards;
            x.OtherTrainingFacilities += y.TrainingFacilities;
            x.OtherConstructionYards += y.ConstructionYards;
            x.EnemyFirepower += y.EnemyFirepower;
            x.EnemyAntiFighterFirepower += y.EnemyAntiFighterFirepower;
            x.EnemyFleetFighters += y.EnemyFleetFighters;
            // Energy in use is total minus free; for example, energy 7 with 3 free adds 4.
            x.EnemyUsedEnergy += y.Energy - y.FreeEnergy;
            x.EnemyTroopsToTake += y.TroopsToTake;
            x.MaxEnemyTroopsToTake = Math.Max(x.MaxEnemyTroopsToTake, y.TroopsToTake);
            x.MaxEnemyFighters = Math.Max(x.MaxEnemyFighters, y.Fighters);
            x.MaxEnemyFighterAntiFighterFirepower = Math.Max(x.MaxEnemyFighterAntiFighterFirepower, y.FighterAntiFighterFirepower);
            x.MaxEnemyUnits = Math.Max(x.MaxEnemyUnits, y.EnemyUnits);
            if (y.KeySystem) x.EnemyKeySystem = true;
            // Only enemy systems lacking batteries lower the minimum gen-core strength.
            if (y.NoBatteries)
            {
                x.EnemyNoBatteries = true;
                x.MinUnguardedGenCoreStrength = Math.Min(x.MinUnguardedGenCoreStrength, y.GenCoreStrength);
            }
            // Each of these flags is set if any enemy system in the sector lacks the quality.
            if (!y.ManyGenCores) x.EnemyFewGenCores = true;
            if (!y.CommandKind3) x.EnemyNoCommandKind3 = true;
            // The double negation means any enemy asset flag at all, or a seen headquarters, marks
            // the sector as holding enemy assets.
            if (!(!y.EnemyMines && !y.EnemyProducers && !y.EnemyGenCores && !y.EnemyBatteries && !y.EnemyTroops && !y.EnemyFighters && !y.EnemyFleetSeen) || y.HeadquartersSeen)
                x.EnemyAssets = true;
        }
        else if (y.Neutral)
        {
            // Neutral systems add their producers and the enemy strength present; populated ones
            // mark the sector.
            x.Neutral = true;
            x.NeutralSystems++;
            x.OtherShipyards += y.Shipyards;
            x.OtherTrainingFacilities += y.TrainingFacilities;
            x.OtherConstructionYards += y.ConstructionYards;
            x.EnemyFirepower += y.EnemyFirepower;
            x.EnemyAntiFighterFirepower += y.EnemyAntiFighterFirepower;
            x.EnemyFleetFighters += y.EnemyFleetFighters;
            if (y.KeySystem) x.KeySystem = true;
            if (y.OwnedOrPopulated) x.NeutralPopulated = true;
        }
    }

    /// The catalogue's maxima, the minor-character count, the research levels
    /// and the best products at those levels.
    private void Summary(GameState game, (int Ship, int Troop, int Facility) levels = default)
    {
        // A product is this side's when its side field matches Side.
        bool mine(Product p) => p.Side == (int)Side;

        // The catalogue's products are copied once so the queries below can run over them.
        List<Product> products = [.. Catalogue!.Products];
        // DefaultIfEmpty makes each maximum 0 when no product matches, instead of throwing.
        MaxShipOrder = products.Where(p => mine(p) && Family.Of(p.Type) is >= 20 and < 32).Select(p => p.ResearchOrder).DefaultIfEmpty(0).Max();
        MaxTroopOrder = products.Where(p => mine(p) && Family.IsTroop(p.Type)).Select(p => p.ResearchOrder).DefaultIfEmpty(0).Max();
        MaxFacilityOrder = products.Where(p => Family.Of(p.Type) is >= 34 and < 44).Select(p => p.ResearchOrder).DefaultIfEmpty(0).Max();
        // Counts only minor-character definitions flagged for this side's faction.
        MinorCharacters = game.Definitions.MinorCharacters.Count(c => (Side == Owner.Alliance ? c.Alliance : c.Empire) != 0);

        (int ship, int troop, int facility) = levels;
        // Levels come from the argument, zero from Init and the saved levels from AfterLoad, and
        // the Best values are recomputed for them.
        ShipLevel = ship;
        TroopLevel = troop;
        FacilityLevel = facility;
        ShipBests();
        TroopBest();
    }

    /// <summary>
    /// Builds a temporary model for the side with its own catalogue and random function and runs
    /// Summary on it. The model is not kept or returned.
    /// </summary>
    public static void CatalogueLists(GameState game, Owner side, Func<int, int> rand)
    {
        var tool = new WorldModel(side) { Rand = rand, Catalogue = new Catalogue(game.Definitions) };
        tool.Summary(game, default);
    }

    /// <summary>
    /// Ranks this side's products that pass the filter and are researched up to the level by the
    /// criterion, in direction 1. It returns the criterion value of the product ListStack picks, or
    /// 0 when the list gives nothing.
    /// </summary>
    private int Best(int level, ProductFilter filter, Criterion criterion)
    {
        var list = new ListStack();
        list.Push(new RankedList(Catalogue!.Products
            .Where(p => p.Side == (int)Side && p.Is(filter) && p.ResearchOrder <= level)
            .Select(p => ((object)p, p.Value(criterion))), 1, Rand));
        return list.Pick() is Product p ? p.Value(criterion) : 0;
    }

    /// <summary>
    /// All six ship and fighter values use the ship research level.
    /// </summary>
    private void ShipBests()
    {
        int level = ShipLevel;
        BestFighterAntiFighterFirepower = Best(level, ProductFilter.Fighter, Criterion.AntiFighterFirepower);
        BestArmedFirepower = Best(level, ProductFilter.Armed, Criterion.Firepower);
        BestAntiFighterFirepower = Best(level, ProductFilter.AntiFighter, Criterion.AntiFighterFirepower);
        BestFighterCapacity = Best(level, ProductFilter.CapitalShip, Criterion.FighterCapacity);
        BestTroopCapacity = Best(level, ProductFilter.CapitalShip, Criterion.TroopCapacity);
        BestBombardment = Best(level, ProductFilter.Bombarder, Criterion.Bombardment);
    }

    /// <summary>
    /// Uses the troop research level.
    /// </summary>
    private void TroopBest()
        => BestTroopDefense = Best(TroopLevel, ProductFilter.DefenseTroop, Criterion.TroopDefense);

    /// A freshly deserialized world references no game: the catalogue is
    /// rebuilt, every record is marked dirty and the world is refreshed from
    /// the game at the next update pass.
    internal void AfterLoad(GameState game)
    {
        // Caches tied to the old game are dropped and the catalogue rebuilt before Summary reads
        // it.
        _game = game;
        _frozenContents = null;
        Catalogue = new Catalogue(game.Definitions);
        // The saved research levels are kept, so the Best values match them.
        Summary(game, (ShipLevel, TroopLevel, FacilityLevel));
        foreach (AiSystem r in Systems.Values) r.Dirty = true;
        foreach (AiSector r in Sectors) r.Dirty = true;
        foreach (AiShip r in Ships.Values) r.Dirty = true;
        // Takes a copy first, because DirtyAgent calls Changed, which can add agent records.
        foreach (AiAgent r in Agents.Values.ToList()) DirtyAgent(r);
        Dirty = true;
        // Each next key is one past the highest stored key, or 1 when none exist; for example,
        // keys 3 and 7 give 8.
        NextOpKey = Ops.Count == 0 ? 1 : Ops.Keys.Max() + 1;
        NextCharacterOpKey = CharacterOps.Count == 0 ? 1 : CharacterOps.Keys.Max() + 1;
        NextFleetOpKey = FleetOps.Count == 0 ? 1 : FleetOps.Keys.Max() + 1;
        NextTaskKey = Tasks.Count == 0 ? 1 : Tasks.Max(t => t.Key) + 1;
        // Snapshot the world as it stands, so the first observation does not
        // flag the whole world changed.
        _systemFields.Clear();
        _queues.Clear();
        _unitFields.Clear();
        Snapshot(game, record: true);
    }

    /// Picks up changes to the side's budget and research levels, then
    /// reports every object whose tracked state changed since the last pass.
    public void Observe(GameState game)
    {
        _game = game;
        SideState side = game.Sides[Side];
        // A budget change only raises the world flag; the new values are what Clamp reads.
        if (side.MaintenanceCapacity != MaintenanceCapacity)
        {
            MaintenanceCapacity = side.MaintenanceCapacity;
            Dirty = true;
        }
        if (side.Demand != MaintenanceDemand)
        {
            MaintenanceDemand = side.Demand;
            Dirty = true;
        }
        // Research order slots are 0 for ships, 2 for troops and 1 for facilities.
        ResearchLevel(0, ShipLevel);
        ResearchLevel(2, TroopLevel);
        ResearchLevel(1, FacilityLevel);
        // This pass reports every tracked difference through Changed.
        Snapshot(game, false);
    }

    private void ResearchLevel(int k, int old)
    {
        int level = _game!.Sides[Side].ResearchOrder[k];
        // An unchanged level does nothing, so the Best values are recomputed only when research
        // advances.
        if (level == old)
        {
            return;
        }
        switch (k)
        {
            case 0:                 // ships
                ShipLevel = level;
                // Reaching the highest order marks the line done; a later change does not unmark
                // it.
                if (level == MaxShipOrder) ShipLineDone = true;
                ShipBests();
                break;
            case 2:                 // troops
                TroopLevel = level;
                if (level == MaxTroopOrder) TroopLineDone = true;
                TroopBest();
                break;
            default:                // facilities
                FacilityLevel = level;
                if (level == MaxFacilityOrder) FacilityLineDone = true;
                // When a particular producer-42 candidate sits exactly at the new facility order,
                // the Death Star shield becomes available.
                if (Research.Candidates(_game, Side, 42).Any(r => r.Common.Ref == 620756996
                    && SdFields.Get(r, SdField.Order) == level))
                    DeathStarShieldAvailable = true;
                break;
        }
    }

    private void Snapshot(GameState game, bool record)
    {
        // A change is reported only for an object seen before whose value now differs, and never
        // while recording. The new value is always stored, so an object seen for the first time is
        // not reported.
        void Track<T>(Dictionary<GameObject, T> seen, GameObject o, T now, Action<T> changed)
        {
            if (seen.TryGetValue(o, out T was) && !EqualityComparer<T>.Default.Equals(was, now) && !record)
                changed(was);
            seen[o] = now;
        }

        // Only live systems are tracked. An owner change also asks for theaters to be redone.
        foreach (StarSystem s in game.Systems.Where(Live))
        {
            Track(_systemFields, s, (s.Owner, s.Support, s.Energy, s.RawMaterials,
                s.Populated, s.Explored, s.Uprising), was =>
            {
                if (was.Owner != s.Owner) TheatersDue = true;
                Changed(game, s);
            });
            // Each existing manager's order count is tracked. A change reaches the system through
            // Changed, because ViewParent maps a manager to its system.
            foreach (ManufacturingManager mm in s.Managers.Where(x => x != null)!)
                Track(_queues, mm, mm.Orders.Count, _ => Changed(game, mm));
        }
        // Created objects and characters are tracked while live. Fleets add their battle, bombard
        // and assault flags.
        foreach (GameObject o in game.Created.Concat(game.Characters).Where(Live))
        {
            (bool battle, bool bombard, bool assault) bits = o is Fleet f
                ? (f.Battle, f.Bombard, f.Assault) : default;
            Character? c = o as Character;
            Agent? agent = o as Agent;
            // The stored tuple includes hull, squad, force and command values. The callback
            // reports only when fleet flags, mission, on-mission state or the troop fields differ,
            // so a change to the first four alone is stored without being reported.
            Track(_unitFields, o, (o.HullDamage, o.SquadSizeDamage, c?.Force ?? 0,
                c?.CommandKind ?? 0, FleetBits: bits, MissionKey: agent?.Mission?.Ref ?? 0,
                OnMission: agent?.OnMission ?? false,
                TroopBits: (c?.Injury ?? 0, c?.Captured ?? false, o.Damaged, o.CriticalHits)), was =>
            {
                if (was.FleetBits != bits || was.MissionKey != (agent?.Mission?.Ref ?? 0)
                    || was.OnMission != (agent?.OnMission ?? false)
                    || was.TroopBits != (c?.Injury ?? 0, c?.Captured ?? false, o.Damaged, o.CriticalHits))
                    Changed(game, o);
            });
        }
    }

    /// A ship, character or fleet is gone from the world.
    public void Detach(GameObject o)
    {
        // The Ref is removed from the agent, ship and fleet records, whichever holds it.
        Agents.Remove(o.Ref);
        Ships.Remove(o.Ref);
        FleetsById.Remove(o.Ref);
        Dirty = true;
    }

    /// An object moved from one parent to another.
    public void ParentChanged(GameState game, GameObject o, GameObject? parent, GameObject? old)
    {
        // A system is marked dirty and a headquarters move asks for theaters. An agent with a
        // record gets its new location, and fleets, ships and other objects of family 48–127 are
        // reported as changed.
        _game = game;
        uint family = Family.Of(o.Type);
        if (o is StarSystem sys && Systems.TryGetValue(sys, out AiSystem? sr))
            DirtySystem(sr);
        else if (family >= 32 && family < 34)               // either HQ
            TheatersDue = true;
        else if (family >= 48 && family < 64 && Agents.TryGetValue(o.Ref, out AiAgent? ar))
        {
            ar.Location = parent;
            DirtyAgent(ar);
        }
        else if (family is >= 8 and < 16 or >= 20 and < 28 or >= 48 and < 128)
            Changed(game, o);
        // Both the new and the old parent are reported, so both containers rebuild their counts.
        if (parent != null) Changed(game, parent);
        if (old != null) Changed(game, old);
    }

    // ---------------------------------------------------------------- queries
    public RankedList SectorList(Func<AiSector, bool> pass, Func<AiSector, int> value, int dir = 1)
        => new(Sectors.Where(pass).Select(x => ((object)x, value(x))), dir, Rand);

    /// <summary>
    /// The caller's value function ranks the passing systems of one sector.
    /// </summary>
    public RankedList SystemList(AiSector sector, Func<AiSystem, bool> pass, Func<AiSystem, int> value, int dir = 1)
        => new(sector.Systems.Where(pass).Select(x => ((object)x, value(x))), dir, Rand);

    public RankedList SectorDistanceList(GameObject reference, Func<AiSector, bool> pass, int dir)
    {
        // Distances are squared map distances between sector positions, and every sector ranks 0
        // when the reference lies in no system. For example, dx 3 and dy 4 give 25.
        Sector? rc = LocationOf(reference)?.Sector;
        return new RankedList(Sectors.Where(pass).Select(x => (
            (object)x,
            rc == null ? 0 : Squared(x.Sector.Definition.X - rc.Definition.X, x.Sector.Definition.Y - rc.Definition.Y))),
            dir, Rand);
    }

    public RankedList SystemDistanceList(AiSector sector, GameObject reference,
        Func<AiSystem, bool> pass, int dir)
    {
        // Same as above, between system positions within one sector.
        StarSystem? rs = LocationOf(reference);
        return new RankedList(sector.Systems.Where(pass).Select(x => (
            (object)x,
            rs == null ? 0 : Squared(x.System.Definition.X - rs.Definition.X, x.System.Definition.Y - rs.Definition.Y))),
            dir, Rand);
    }

    /// <summary>
    /// The squared distance is compared directly without taking a root; ordering is unchanged by
    /// squaring.
    /// </summary>
    private static int Squared(int dx, int dy) => dx * dx + dy * dy;

    /// <summary>
    /// A sector with entry 0 ranks as 100.
    /// </summary>
    public RankedList SectorDefaultList(Func<AiSector, bool> pass, int dir)
        => new(Sectors.Where(pass).Select(x => ((object)x, x.Entry == 0 ? 100 : x.Entry)), dir, Rand);

    public RankedList FleetList(Func<AiFleet, bool> pass, Func<AiFleet, int> value, int dir)
        => new(FleetRecords().Where(pass).Select(f => ((object)f, value(f))), dir, Rand);

    public RankedList FleetDistanceList(GameObject reference, Func<AiFleet, bool> pass, int dir)
    {
        // A fleet whose location is unknown, or any fleet when the reference has none, ranks 0.
        StarSystem? rs = LocationOf(reference);
        return new RankedList(FleetRecords().Where(pass)
            .Select(f => ((object)f, rs == null || LocationOf(f.Fleet)
                is not { } fs ? 0
                : Squared(fs.Definition.X - rs.Definition.X,
                          fs.Definition.Y - rs.Definition.Y))), dir, Rand);
    }

    /// <summary>
    /// Ranks sectors by squared distance from the given sector, which is included when it passes.
    /// </summary>
    public RankedList SectorDistanceFrom(AiSector at, Func<AiSector, bool> pass, int dir)
        => new(Sectors.Where(pass).Select(x => (
            (object)x, Squared(x.Sector.Definition.X - at.Sector.Definition.X,
                               x.Sector.Definition.Y - at.Sector.Definition.Y))),
            dir, Rand);

    public RankedList SectorStalenessList(Func<AiSector, bool> pass, int dir)
        => new(Sectors.Where(pass).Select(x =>
        {
            // Sums the days since the blockade day over systems held by others in the sector and
            // divides by the count of neutral and enemy systems. For example, two such systems at
            // 10 and 30 days with 2 unheld give 40 / 2 = 20.
            int stale = x.Systems.Where(r => r.OwnedOrPopulated && !r.Own)
                .Sum(r => _game!.Day - r.BlockadeDay);
            int unheld = x.NeutralSystems + x.EnemySystems;
            return ((object)x, unheld == 0 ? stale : stale / unheld);
        }), dir, Rand);

    /// <summary>
    /// Only the sector is flagged, so its systems are re-summed from their existing records without
    /// being rebuilt.
    /// </summary>
    public void DirtySector(AiSector s)
    {
        s.Dirty = true;
        Dirty = true;
    }

    /// <summary>
    /// Only fleets whose operation entry is above the minimum are ranked, by that entry.
    /// </summary>
    public RankedList FleetMinList(int min, Func<AiFleet, bool> pass, int dir)
        => new(FleetRecords().Where(f => pass(f) && f.OpEntry > min)
            .Select(f => ((object)f, f.OpEntry)), dir, Rand);
    // -------------------------------------------------------------- helpers
    /// The usable own troops aboard the fleet's ships, taken ship by ship.
    public List<GameObject> TroopsAboard(AiFleet fleet, Func<AiShip, bool> pass)
    {
        // Ships are ranked by usable troops and picked until the stack gives no ship. Usable own
        // troops are gathered from each picked ship in Key order.
        var stack = new ListStack();
        stack.Push(ShipList(fleet, pass, s => s.UsableTroops, 1));
        var result = new List<GameObject>();
        while (stack.Pick() is AiShip ship)
            result.AddRange(Contents(ship.Ship).Where(x => Family.IsTroop(x.Type) && Usable(x) && See(x).Owner == Side));
        return result;
    }

    /// <summary>
    /// Ranks the recorded ships in the fleet's visible contents that pass the filter.
    /// </summary>
    public RankedList ShipList(AiFleet fleet, Func<AiShip, bool> pass, Func<AiShip, int> value, int dir)
        => new(Contents(fleet.Fleet).Where(x => Ships.ContainsKey(x.Ref))
            .Select(x => Ships[x.Ref]).Where(pass)
            .Select(s => ((object)s, value(s))), dir, Rand);

    /// <summary>
    /// Agents must have a value from lo to hi inclusive. With minPri they must also have a positive
    /// priority or be unassigned.
    /// </summary>
    public RankedList AgentList(Func<AiAgent, bool> pass, Func<AiAgent, int> value,
        int lo, int hi, int dir = 1, bool minPri = false)
        => new(Agents.Values.Where(a => pass(a) && value(a) >= lo && value(a) <= hi && (!minPri || a.Priority > 0 || a.Unassigned))
            .Select(a => ((object)a, value(a))), dir, Rand);

    /// Agents ranked by the squared distance of their star system from the
    /// reference; an agent with no known system counts as zero.
    public RankedList AgentDistanceList(StarSystem reference, Func<AiAgent, bool> pass, int dir = 2)
        => new(Agents.Values.Where(pass).Select(a =>
        {
            // An agent in no known system ranks 0.
            StarSystem? s = LocationOf(a.Agent);
            if (s == null) return ((object)a, 0);
            return ((object)a, Squared(s.Definition.X - reference.Definition.X,
                                       s.Definition.Y - reference.Definition.Y));
        }), dir, Rand);

    /// <summary>
    /// A fresh Rand(20) draw per sector, so the order changes with every call.
    /// </summary>
    public RankedList SectorRandomList(Func<AiSector, bool> pass, int dir = 1)
        => new(Sectors.Where(pass).Select(x => ((object)x, Rand(20))), dir, Rand);

    /// <summary>
    /// A fresh Rand(10) draw per system.
    /// </summary>
    public RankedList SystemRandomList(AiSector sector, Func<AiSystem, bool> pass, int dir = 1)
        => new(sector.Systems.Where(pass).Select(x => ((object)x, Rand(10))), dir, Rand);

    /// <summary>
    /// Own systems rank 0; others rank by days since their recorded blockade day.
    /// </summary>
    public RankedList SystemDaysList(AiSector sector, Func<AiSystem, bool> pass, int dir = 1)
        => new(sector.Systems.Where(pass).Select(x => ((object)x,
            x.Own ? 0 : _game!.Day - x.BlockadeDay)), dir, Rand);

    /// <summary>
    /// Total attack strength times squadron size from the fighter definition matching the type, or
    /// 0 when none matches. For example, 5 × 12 gives 60.
    /// </summary>
    public int FighterKey(GameObject o)
    {
        FighterRecord? f = _game!.Definitions.Fighters.FirstOrDefault(f => f.Common.Ref == o.Type);
        return f != null ? (int)(f.TotalAttackStrength * f.SquadronSize) : 0;
    }
    /// <summary>
    /// The star system the object sits in as this side knows it, or null.
    /// </summary>
    public StarSystem? Where(GameObject o) => LocationOf(o);
    /// <summary>
    /// Operation stores keyed by integer. Their next-key counters are rebuilt by AfterLoad from the
    /// highest key present.
    /// </summary>
    public SortedDictionary<int, MissionOp> Ops { get; } = [];
    internal int NextOpKey { get; set; } = 1;
    public List<GarrisonTask> Tasks { get; } = [];
    internal int NextTaskKey { get; set; } = 1;
    public SortedDictionary<int, FleetOp> FleetOps { get; } = [];
    public Dictionary<int, StarSystem> SiteSlots { get; } = [];
    internal int NextFleetOpKey { get; set; } = 1;

    public int FleetOperationCount => FleetOps.Count;
    public SortedDictionary<int, CharacterOp> CharacterOps { get; } = [];
    internal int NextCharacterOpKey { get; set; } = 1;

    /// The star system the given object is in, climbing the viewer's parent
    /// chain; null where the object is in none.
    private StarSystem? LocationOf(GameObject o)
    {
        // Climbs this side's parent chain and returns the first star system met.
        for (GameObject? cursor = o; cursor != null; cursor = ViewParent(cursor))
            if (cursor is StarSystem sys) return sys;
        return null;
    }

    /// Picks a product the producer can build that passes the filter: at
    /// random when there is no criterion, otherwise from the list ranked by
    /// the criterion.
    public (Product? Product, int Maintenance) PickProduct(uint producer, ProductFilter filter, Criterion criterion, int dir)
    {
        // Buildable records are mapped through the catalogue, and those missing from it or failing
        // the filter are dropped.
        List<Product> buildable = Research.Buildable(_game!, Side, producer).Select(r => Catalogue![r.Common.Ref])
            .Where(p => p != null && p.Is(filter))
            .Cast<Product>()
            .ToList();
        Product? found;
        // Without a criterion the pick is uniform; the bound check covers a random function that
        // returns an out-of-range value.
        if (criterion == Criterion.None)
        {
            if (buildable.Count == 0) return (null, 0);
            int pick = Rand(buildable.Count);
            found = pick < buildable.Count ? buildable[pick] : null;
        }
        else
        {
            // With a criterion the product comes from a list ranked in the given direction;
            // maintenance is 0 when nothing is found.
            var pool = new ListStack();
            pool.Push(new RankedList(buildable.Select(p => ((object)p, p.Value(criterion))), dir, Rand));
            found = pool.Pick() as Product;
        }
        return (found, found?.MaintenanceCost ?? 0);
    }

    /// The same pick for a side without a world of its own.
    internal static (Product? Product, int Maintenance) PickProduct(GameState game, Owner side,
        Catalogue catalogue, Func<int, int> rand, uint producer, ProductFilter filter, Criterion criterion, int dir)
        => new WorldModel(side) { _game = game, Catalogue = catalogue, Rand = rand }
            .PickProduct(producer, filter, criterion, dir);

    /// The budget, or zero when capacity minus demand does not cover it.
    private int Clamp(int budget) => MaintenanceCapacity - MaintenanceDemand >= budget ? budget : 0;

    /// A facility program's maintenance budget: the given percentage of the
    /// side's capacity shared in the given number of parts, less what the
    /// listed systems consume.
    public int FacilityBudget(int p, int g, Func<AiSystem, int> field, IEnumerable<StarSystem> systems)
        => Clamp(GameMath.Pct(MaintenanceCapacity, p) * g / 100 - systems.Sum(s => field(Systems[s])));

    /// A percentage of the capacity for one unit subtype.
    public int UnitBudget(int p, int f, int used) => Clamp(p * MaintenanceCapacity / 100 * f / 100 - used);
    // ---------------------------------------------------------- turn control
    /// With no turn requests the turn moves to the next slot; otherwise it
    /// moves to the first requested slot from the current one and clears it.
    public void AdvanceTurn()
    {
        // Without requests the turn advances in order: NextTurn 7 makes Turn 7 and NextTurn 0.
        if (!TurnRequests.Contains(true))
        {
            Turn = NextTurn;
            NextTurn = (NextTurn + 1) % TurnSlots;
            return;
        }
        // Scans from the current turn onward, wrapping around; the loop ends because at least one
        // slot is set. For example, Turn 6 with slot 2 requested checks 6, 7, 0, 1 and 2, sets
        // Turn 2 and clears that slot, leaving NextTurn unchanged.
        int slot = Turn;
        while (!TurnRequests[slot]) slot = (slot + 1) % TurnSlots;
        Turn = slot;
        TurnRequests[slot] = false;
    }

    /// Raises a model constant by one and marks every system dirty.
    public void RaiseConstant(ModelConstant k)
    {
        // Through the ref the increment writes the stored constant. Every system is then rebuilt,
        // since defence and garrison targets read these constants.
        ref int slot = ref Constant(k);
        slot++;
        foreach (AiSystem r in Systems.Values)
            DirtySystem(r);
    }

    /// The system's record, or null for anything else.
    public AiSystem? Record(GameObject o) => o is StarSystem s ? Systems.GetValueOrDefault(s) : null;

    // --------------------------------------------------------- aggregates
    private void SectorAggregates()
    {
        // All tallies are zeroed, then re-summed over every sector record.
        OwnSystems = EnemySystems = NeutralSystems = 0;
        OwnSectors = EnemySectors = NeutralSectors = 0;
        SectorsWithoutKey = SectorsNotHeld = 0;
        TroopSurplus = Mines = Refineries = 0;
        TroopMaintenance = DefenceMaintenance = FighterMaintenance = 0;
        FreeEnergy = FreeRawMaterial = EnemyUsedEnergy = ProducerMaintenance = EnemyProducerMaintenance = 0;
        GarrisonTarget = Troops = TheaterBalance = 0;
        MaxEnemyFighters = MaxEnemyTroopsToTake = MinEnemyTroopsToTake = MaxEnemyUnits = 0;
        DiplomacyTargets = EnemySupported = UprisingNoFleet = LowSupportHubs = UnblockadedKeySystems = 0;
        AssaultBase = DefenseBase = OwnCoruscant = OwnLowSupport = Headquarters = false;
        // Zero means no enemy sector with troops to take has been found yet.
        int minEnemyTroops = 0;

        foreach (AiSector x in Sectors)
        {
            OwnSystems += x.OwnSystems;
            EnemySystems += x.EnemySystems;
            NeutralSystems += x.NeutralSystems;
            Mines += x.Mines;
            Refineries += x.Refineries;
            TroopMaintenance += x.TroopMaintenance;
            DefenceMaintenance += x.DefenceMaintenance;
            FighterMaintenance += x.FighterMaintenance;
            FreeEnergy += x.FreeEnergy;
            FreeRawMaterial += x.FreeRawMaterial;
            EnemyUsedEnergy += x.EnemyUsedEnergy;
            ProducerMaintenance += x.ProducerMaintenance;
            EnemyProducerMaintenance += x.EnemyProducerMaintenance;
            TroopSurplus += x.TroopSurplus;
            GarrisonTarget += x.GarrisonTarget;
            Troops += x.Troops;
            TheaterBalance += x.TheaterBalance;
            UprisingNoFleet += x.UprisingNoFleet;
            LowSupportHubs += x.LowSupportHubs;
            UnblockadedKeySystems += x.UnblockadedKeySystems;
            DiplomacyTargets += x.DiplomacyTargets;
            EnemySupported += x.EnemySupported;
            MaxEnemyTroopsToTake = Math.Max(MaxEnemyTroopsToTake, x.MaxEnemyTroopsToTake);
            MaxEnemyFighters = Math.Max(MaxEnemyFighters, x.MaxEnemyFighters);
            // MaxEnemyUnits is reset with the other tallies above, so it reflects only the
            // current sector records.
            MaxEnemyUnits = Math.Max(MaxEnemyUnits, x.MaxEnemyUnits);

            if (x.Own)
            {
                OwnSectors++;
                if (x.AssaultBase) AssaultBase = true;
                if (x.DefenseBase) DefenseBase = true;
                if (x.OwnCoruscant) OwnCoruscant = true;
                if (x.OwnLowSupport) OwnLowSupport = true;
            }
            if (x.Enemy)
            {
                EnemySectors++;
                // Keeps the smallest nonzero troop count among enemy sectors; sectors needing none
                // are ignored.
                if (x.EnemyTroopsToTake != 0 && (minEnemyTroops == 0 || x.EnemyTroopsToTake < minEnemyTroops))
                    minEnemyTroops = x.EnemyTroopsToTake;
            }
            if (x.Neutral) NeutralSectors++;
            // Counts sectors with no key system, whoever owns it, and sectors not fully held.
            if (!x.KeySystem) SectorsWithoutKey++;
            if (!x.AllHeld) SectorsNotHeld++;
            if (x.Headquarters) Headquarters = true;
        }
        MinEnemyTroopsToTake = minEnemyTroops;
        // Raw counts are scaled down: 0 stays 0, otherwise count / 5 + 1, so 12 targets give 3 and
        // 5 give 2.
        if (DiplomacyTargets > 0) DiplomacyTargets = DiplomacyTargets / 5 + 1;
        // Enemy-supported systems scale the same way by six, so 7 give 2.
        if (EnemySupported > 0) EnemySupported = EnemySupported / 6 + 1;
    }
}
