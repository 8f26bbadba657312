/*
 * Builds one side's summary of the galaxy for the AI: each star system's ownership, resources,
 * facilities, troops and maintenance costs, rolled up per sector and then across all sectors.
 * Update creates the system and sector records on its first call. On every call it refreshes each
 * sector, which refreshes its own systems before summing them, and then totals the sector values.
 * Ownership, exploration and contents are read through Knowledge and ScreenViews as Side sees
 * them. The helpers at the end turn these records into RankedList candidates, and Pick chooses
 * among them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenSWR.Sim.Ai;

namespace OpenSWR.Sim;

/// <summary>
/// Per-system record whose flags and 22 indexed values are recomputed by AdvisorModel.UpdateSystem
/// on each update.
/// </summary>
public sealed class AdvisorSystem
{
    private readonly int[] _values;
    public AdvisorSystem(StarSystem system)
    {
        System = system;
        // 22 slots indexed by AdvisorValue; UpdateSystem zeroes slots up to 21 on each refresh, so
        // every AdvisorValue used here must be below 22.
        _values = new int[22];
    }

    public StarSystem System { get; }
    public AdvisorSector Sector { get; set; }
    public int Key { get; set; }
    public int Owner { get; set; }
    public bool Uprising { get; set; }
    public bool Blockade { get; set; }
    public bool Own { get; set; }
    public bool Enemy { get; set; }
    public bool Neutral { get; set; }
    public bool FreeEnergy { get; set; }
    public bool FreeRaw { get; set; }
    public bool IdleShipyard { get; set; }
    public bool IdleTraining { get; set; }
    public bool IdleConstruction { get; set; }
    public bool Spare { get; set; }
    public bool ReservedTraining { get; set; }
    public bool ReservedConstruction { get; set; }
    public bool TroopShortfall { get; set; }
    public bool Explored { get; set; }
    public bool Populated { get; set; }
    public bool Headquarters { get; set; }
    public bool Core { get; set; }
    public bool Destroyed { get; set; }
    public bool Coruscant { get; set; }

    /// <summary>
    /// Called first in UpdateSystem so that flags from the previous update do not carry over.
    /// </summary>
    internal void Clear()
    {
        Uprising = false; Blockade = false; Own = false; Enemy = false;
        Neutral = false; FreeEnergy = false; FreeRaw = false;
        IdleShipyard = false; IdleTraining = false; IdleConstruction = false;
        Spare = false; ReservedTraining = false; ReservedConstruction = false;
        TroopShortfall = false; Explored = false; Populated = false; Headquarters = false;
    }

    /// <summary>
    /// Day a blockade was last seen on a system the side does not own; Clear does not reset it, so
    /// it is kept between updates.
    /// </summary>
    public int BlockadeDay { get; set; }
    /// <summary>
    /// Returns a reference into the value array, so callers can assign or increment a slot in
    /// place, as in r[AdvisorValue.Troops]++.
    /// </summary>
    public ref int this[AdvisorValue k] => ref _values[(int)k];
}

/// <summary>
/// Per-sector roll-up of at most ten AdvisorSystem records, filled by AdvisorModel.UpdateSector.
/// </summary>
public sealed class AdvisorSector
{
    private readonly int[] _values;
    public AdvisorSector(Sector sector)
    {
        Sector = sector;
        Systems = new List<AdvisorSystem>();
        // 26 slots indexed by AdvisorSectorValue; the first 20 feed the model-wide totals.
        _values = new int[26];
    }

    public Sector Sector { get; }
    public List<AdvisorSystem> Systems { get; }
    public int Key { get; set; }
    public bool AllExplored { get; set; }
    public bool AllPopulated { get; set; }
    public bool Own { get; set; }
    public bool Enemy { get; set; }
    public bool Neutral { get; set; }
    public bool FreeEnergy { get; set; }
    public bool FreeRaw { get; set; }
    public bool IdleShipyard { get; set; }
    public bool IdleTraining { get; set; }
    public bool IdleConstruction { get; set; }
    public bool Spare { get; set; }
    public bool NoSpare { get; set; }
    public bool NoReservedTraining { get; set; }
    public bool NoReservedConstruction { get; set; }
    public bool TroopShortfall { get; set; }
    public bool Headquarters { get; set; }
    public bool Blockade { get; set; }
    public bool Uprising { get; set; }
    public bool Core { get; set; }
    public bool Coruscant { get; set; }

    /// <summary>
    /// Core is not reset here because Update sets it only once, when the sector record is created.
    /// </summary>
    internal void Clear()
    {
        AllExplored = false; AllPopulated = false; Own = false; Enemy = false;
        Neutral = false; FreeEnergy = false; FreeRaw = false; IdleShipyard = false;
        IdleTraining = false; IdleConstruction = false; Spare = false; NoSpare = false;
        NoReservedTraining = false; NoReservedConstruction = false; TroopShortfall = false;
        Headquarters = false; Blockade = false; Uprising = false;
    }

    public ref int this[AdvisorSectorValue i] => ref _values[(int)i];
}

/// <summary>
/// Holds one side's view; the systems dictionary and sector list are built on the first Update and
/// reused afterwards.
/// </summary>
public sealed class AdvisorModel
{
    /// <summary>
    /// Sum over all sectors of the first 20 sector values, rebuilt at the end of each Update.
    /// </summary>
    private readonly int[] _totals;

    public AdvisorModel(Owner side)
    {
        Side = side;
        // Default random source, which can be replaced because the property is settable; it is
        // passed to every RankedList built here.
        Rand = n => UiRandom.Shared.Rand(n, "");
        Systems = new Dictionary<StarSystem, AdvisorSystem>();
        Sectors = new List<AdvisorSector>();
        _totals = new int[20];
    }

    public Owner Side { get; }
    public Func<int, int> Rand { get; set; }
    public Dictionary<StarSystem, AdvisorSystem> Systems { get; }
    public List<AdvisorSector> Sectors { get; }
    public Catalogue Catalogue { get; private set; }
    public int MaintenanceCapacity { get; set; }
    public int MaintenanceDemand { get; set; }
    /// <summary>
    /// Mines and Refineries are views onto the totals array, so their AdvisorSectorValue indices
    /// must be below 20.
    /// </summary>
    public int Mines { get => Total(AdvisorSectorValue.Mines); set => Total(AdvisorSectorValue.Mines) = value; }
    public int Refineries { get => Total(AdvisorSectorValue.Refineries); set => Total(AdvisorSectorValue.Refineries) = value; }
    public ref int Total(AdvisorSectorValue i) => ref _totals[(int)i];
    public int OwnSupport { get; set; }
    public int NeutralSupport { get; set; }
    public int EnemySupport { get; set; }

    public void Update(GameState game)
    {
        // Catalogue doubles as the first-call marker: the structure is created once, and systems
        // or sectors added to the game later are not picked up.
        if (Catalogue == null)
        {
            Catalogue = new Catalogue(game.Definitions);
            foreach (var s in game.Systems.OrderBy(s => s.Ref)) Systems[s] = new AdvisorSystem(s) { Key = (int)s.Ref };
            foreach (var sector in game.Sectors.OrderBy(x => x.Ref))
            {
                AdvisorSector a = new AdvisorSector(sector) { Key = (int)sector.Ref };
                if (sector.IsCore) { a.Core = true; }
                // Only the first ten systems of a sector, by Ref, are attached. Other systems keep
                // a null Sector and are never refreshed, and the tests against 10 in UpdateSector
                // rely on this cap.
                foreach (var s in game.Systems.Where(s => ReferenceEquals(s.Sector, sector)).OrderBy(s => s.Ref).Take(10))
                {
                    Systems[s].Sector = a; a.Systems.Add(Systems[s]);
                }
                Sectors.Add(a);
            }
        }
        int maintenance = game.Sides[Side].MaintenanceCapacity;
        int demand = game.Sides[Side].Demand;
        MaintenanceCapacity = maintenance;
        MaintenanceDemand = demand;

        // Sectors must be refreshed before summing, because each UpdateSector call also refreshes
        // its systems and rebuilds the sector values read below.
        foreach (var s in Sectors) UpdateSector(game, s);
        // Totals are rebuilt from zero each time because they are accumulated with +=.
        Array.Clear(_totals);
        OwnSupport = NeutralSupport = EnemySupport = 0;
        foreach (var s in Sectors)
        {
            for (int i = 0; i < 20; i++) Total((AdvisorSectorValue)i) += s[(AdvisorSectorValue)i];
            OwnSupport += s[AdvisorSectorValue.Support];
            NeutralSupport += s[AdvisorSectorValue.NeutralSupport];
            EnemySupport += s[AdvisorSectorValue.EnemySupport];
        }
    }

    /// <summary>
    /// Maintenance cost of an object's type, or 0 when the catalogue has no entry for it.
    /// </summary>
    private int Cost(GameObject o) => Catalogue[o.Type]?.MaintenanceCost ?? 0;

    public ManufacturingManager Manager(GameState game, StarSystem s, ManufacturingKind kind)
    {
        var m = s.Managers[(int)kind];
        // Null when the system has no manager of this kind or the side sees that manager as
        // destroyed.
        return m == null || Knowledge.See(game, m, Side).Destroyed ? null : m;
    }

    private void UpdateSystem(GameState game, AdvisorSystem r)
    {
        var s = r.System; var seen = Knowledge.See(game, s, Side); r.Clear();
        // Zeroes the value slots from Support through index 21, the last of the 22 slots, before
        // anything is recounted.
        for (AdvisorValue v = AdvisorValue.Support; (int)v <= 21; v++) r[v] = 0;
        r.Owner = (int)seen.Owner;
        if (seen.Destroyed) r.Destroyed = true;
        // Only an Alliance or Empire owner other than Side counts as enemy; any other owner is
        // treated as neutral.
        bool own = seen.Owner == Side, enemy = !own && seen.Owner is Owner.Alliance or Owner.Empire;
        if (own) r.Own = true; else if (enemy) r.Enemy = true; else r.Neutral = true;
        if (Family.Of(s.Type) is >= 144 and < 146) r.Core = true;
        // Unexplored systems keep only the ownership and destroyed flags; resources, contents and
        // counts stay zero.
        if (!seen.Explored) return;
        r.Explored = true;
        r[AdvisorValue.Energy] = s.Energy; r[AdvisorValue.RawMaterial] = s.RawMaterials;
        r[AdvisorValue.FreeRaw] = s.RawMaterials - s.UsedRaw; r[AdvisorValue.FreeEnergy] = s.Energy - s.UsedEnergy;
        if (r[AdvisorValue.FreeEnergy] > 0) { r.FreeEnergy = true; if (r[AdvisorValue.FreeRaw] > 0) r.FreeRaw = true; }
        // Blockade and, later, Uprising must be set before the Producers calls, which skip the
        // idle and spare checks on blockaded or rising systems.
        if (seen.Blockade) { r.Blockade = true; if (!own) r.BlockadeDay = game.Day; }
        // Default for owned systems that turn out to be unpopulated; a populated system overwrites
        // it below.
        if (own) r[AdvisorValue.Support] = 100;
        var contents = ScreenViews.Existing(game, s, Side);
        bool usableTroops = false;
        // Troops are counted even on unpopulated systems; usableTroops later decides whether a
        // troop surplus makes the system Spare.
        foreach (var x in contents.Where(x => x.In(16, 20)))
        {
            r[AdvisorValue.Troops]++; r[AdvisorValue.TroopMaintenance] += Cost(x.Object);
            if (x.Usable) usableTroops = true;
        }
        if (!seen.Populated) return;
        if (s.Id == 265) r.Coruscant = true;
        if (contents.Any(x => x.In(32, 34) && x.Owner == seen.Owner)) r.Headquarters = true;
        if (seen.Uprising) r.Uprising = true;
        r.Populated = true;
        // seen.Support is used as-is for the Alliance and as 100 minus it for any other side, so a
        // seen value of 30 gives 30 or 70.
        r[AdvisorValue.Support] = Side == Owner.Alliance ? seen.Support : 100 - seen.Support;
        r[AdvisorValue.Mines] = contents.Count(x => x.Family == 44 && x.Owner == seen.Owner);
        r[AdvisorValue.Refineries] = contents.Count(x => x.Family == 45 && x.Owner == seen.Owner);
        Producers(game, r, contents, 40, AdvisorValue.Shipyards, ManufacturingKind.Ship, true);
        Producers(game, r, contents, 41, AdvisorValue.TrainingFacilities, ManufacturingKind.Training, true);
        Producers(game, r, contents, 42, AdvisorValue.ConstructionYards, ManufacturingKind.Construction, false);
        // Defence and fighter counts, and their maintenance, are tallied in one pass over the
        // contents.
        foreach (var x in contents) switch (x.Family)
        {
            case 36: r[AdvisorValue.GenCores]++; r[AdvisorValue.DefenceMaintenance] += Cost(x.Object); break;
            case 37: r[AdvisorValue.DeathStarShields]++; r[AdvisorValue.DefenceMaintenance] += Cost(x.Object); break;
            case 34 or 35: r[AdvisorValue.Batteries]++; r[AdvisorValue.DefenceMaintenance] += Cost(x.Object); break;
            case >= 28 and < 32: r[AdvisorValue.Fighters]++; r[AdvisorValue.FighterMaintenance] += Cost(x.Object); break;
        }
        // A system is Spare when it holds more than one gen core or battery with at least one of
        // them usable, or any usable content for which In(28, 32) holds.
        if (contents.Any(x => x.Family == 36 && x.Usable) && r[AdvisorValue.GenCores] > 1) r.Spare = true;
        if (contents.Any(x => x.Family is >= 34 and <= 35 && x.Usable) && r[AdvisorValue.Batteries] > 1) r.Spare = true;
        if (contents.Any(x => x.In(28, 32) && x.Usable)) r.Spare = true;
        // Troop need, surplus and total maintenance are computed only for systems the side owns.
        if (!own) return;
        int support = r[AdvisorValue.Support];
        // Below 60 support, each ten points of shortfall adds a troop: support 40 gives (69 - 40)
        // / 10 + 1 = 3, support 59 gives 2, and 60 or more needs 1. An uprising doubles the need,
        // so 3 becomes 6.
        int need = support < 60 ? (69 - support) / 10 + 1 : 1;
        if (seen.Uprising) need *= 2;
        if (usableTroops && need < r[AdvisorValue.Troops]) r.Spare = true;
        // Facilities also demand troops: half of mines plus refineries, rounded down, plus one per
        // yard or facility.
        int useful = (r[AdvisorValue.Mines] + r[AdvisorValue.Refineries]) / 2 +
                     r[AdvisorValue.ConstructionYards] + r[AdvisorValue.Shipyards] +
                     r[AdvisorValue.TrainingFacilities];
        // Surplus is troops minus the larger of useful and need. For example, 2 mines, 3
        // refineries and 1 shipyard give useful 3, so with need 2 and 2 troops the surplus is -1
        // and TroopShortfall is set.
        r[AdvisorValue.TroopNeed] = need; r[AdvisorValue.TroopSurplus] = r[AdvisorValue.Troops] - Math.Max(useful, need);
        if (r[AdvisorValue.TroopSurplus] < 0) r.TroopShortfall = true;
        r[AdvisorValue.TotalMaintenance] = r[AdvisorValue.FighterMaintenance] + r[AdvisorValue.ProducerMaintenance] +
                                           r[AdvisorValue.DefenceMaintenance] + r[AdvisorValue.TroopMaintenance];
    }

    /// <summary>
    /// Counts one kind of producer and adds its maintenance. When a machine is usable and the
    /// manager is visible, it also sets the reserved, idle and spare flags; more lets several idle
    /// machines mark the system Spare.
    /// </summary>
    private void Producers(GameState game, AdvisorSystem r,
        List<ViewObject> contents, uint family, AdvisorValue count, ManufacturingKind kind, bool more)
    {
        var machines = contents.Where(x => x.Family == family).ToList(); r[count] = machines.Count;
        r[AdvisorValue.ProducerMaintenance] += machines.Sum(x => Cost(x.Object));
        // Maintenance is counted before this exit, so blockaded or rising systems still report
        // producer costs.
        if (machines.Count <= 0 || !machines.Any(x => x.Usable) || r.Uprising || r.Blockade) return;
        var m = Manager(game, r.System, kind); if (m == null) return;
        // A reserved ship manager marks the system Spare, while reserved training or construction
        // managers set their own flags.
        if (Knowledge.Reserved(m, Side))
        {
            if (kind == ManufacturingKind.Ship) r.Spare = true;
            else if (kind == ManufacturingKind.Training) r.ReservedTraining = true;
            else r.ReservedConstruction = true;
        }
        // Only a manager whose queue the side sees as empty counts as idle.
        if (Knowledge.QueueCount(game, m, Side) != 0) return;
        if (kind == ManufacturingKind.Ship) r.IdleShipyard = true;
        else if (kind == ManufacturingKind.Training) r.IdleTraining = true;
        else r.IdleConstruction = true;
        if (more && machines.Count > 1) r.Spare = true;
    }

    /// <summary>
    /// Refreshes each attached system and folds it into the sector: counts cover all systems,
    /// detailed sums and flags cover only owned ones, and support is split by owner.
    /// </summary>
    private void UpdateSector(GameState game, AdvisorSector r)
    {
        r.Clear();
        // Zeroes slots from Explored through index 25, the last of 26, before accumulating.
        for (AdvisorSectorValue v = AdvisorSectorValue.Explored; (int)v <= 25; v++) r[v] = 0;
        foreach (var a in r.Systems)
        {
            UpdateSystem(game, a);
            if (a.Explored) r[AdvisorSectorValue.Explored]++;
            if (a.Populated) r[AdvisorSectorValue.Populated]++;
            if (a.Destroyed) r[AdvisorSectorValue.Destroyed]++;
            if (a.Coruscant) r.Coruscant = true;
            if (a.Headquarters) r.Headquarters = true;
            if (a.Own)
            {
                r.Own = true; r[AdvisorSectorValue.OwnSystems]++;
                r[AdvisorSectorValue.Mines] += a[AdvisorValue.Mines]; r[AdvisorSectorValue.Refineries] += a[AdvisorValue.Refineries];
                r[AdvisorSectorValue.Shipyards] += a[AdvisorValue.Shipyards]; r[AdvisorSectorValue.TrainingFacilities] += a[AdvisorValue.TrainingFacilities];
                r[AdvisorSectorValue.ConstructionYards] += a[AdvisorValue.ConstructionYards]; r[AdvisorSectorValue.GenCores] += a[AdvisorValue.GenCores];
                r[AdvisorSectorValue.DeathStarShields] += a[AdvisorValue.DeathStarShields]; r[AdvisorSectorValue.Batteries] += a[AdvisorValue.Batteries];
                r[AdvisorSectorValue.Fighters] += a[AdvisorValue.Fighters]; r[AdvisorSectorValue.FreeRaw] += a[AdvisorValue.FreeRaw];
                r[AdvisorSectorValue.FreeEnergy] += a[AdvisorValue.FreeEnergy]; r[AdvisorSectorValue.TroopMaintenance] += a[AdvisorValue.TroopMaintenance];
                r[AdvisorSectorValue.DefenceMaintenance] += a[AdvisorValue.DefenceMaintenance]; r[AdvisorSectorValue.ProducerMaintenance] += a[AdvisorValue.ProducerMaintenance];
                r[AdvisorSectorValue.FighterMaintenance] += a[AdvisorValue.FighterMaintenance];
                r[AdvisorSectorValue.TotalMaintenance] += a[AdvisorValue.TotalMaintenance]; r[AdvisorSectorValue.Support] += a[AdvisorValue.Support];
                if (a.FreeEnergy) r.FreeEnergy = true; if (a.FreeRaw) r.FreeRaw = true;
                if (a.IdleShipyard) r.IdleShipyard = true; if (a.IdleTraining) r.IdleTraining = true;
                if (a.IdleConstruction) r.IdleConstruction = true; if (a.Spare) r.Spare = true;
                if (a.TroopShortfall) r.TroopShortfall = true; if (a.Blockade) r.Blockade = true;
                // NoSpare and the NoReserved flags are set when at least one owned system lacks
                // the matching flag.
                if (!a.Spare) r.NoSpare = true; if (!a.ReservedTraining) r.NoReservedTraining = true;
                if (!a.ReservedConstruction) r.NoReservedConstruction = true;
                // UprisingShortfall grows by the troop deficit of each owned rising system: a
                // surplus of -2 adds 2, while a positive surplus reduces it.
                if (a.Uprising) { r.Uprising = true; r[AdvisorSectorValue.UprisingShortfall] -= a[AdvisorValue.TroopSurplus]; }
            }
            else if (a.Enemy)
            {
                r.Enemy = true; r[AdvisorSectorValue.EnemySystems]++; r[AdvisorSectorValue.EnemySupport] += a[AdvisorValue.Support];
            }
            else
            {
                r.Neutral = true; r[AdvisorSectorValue.NeutralSystems]++; r[AdvisorSectorValue.NeutralSupport] += a[AdvisorValue.Support];
            }
        }
        // 10 matches the cap on systems attached per sector in Update.
        if (r[AdvisorSectorValue.Explored] == 10) r.AllExplored = true;
        if (r[AdvisorSectorValue.Populated] == 10) r.AllPopulated = true;
    }

    /// <summary>
    /// Squared distance is enough for ordering without a square root: offsets 3 and 4 give 25.
    /// </summary>
    private static int Squared(int dx, int dy) => dx * dx + dy * dy;
    /// <summary>
    /// Managers resolve to their system; other objects resolve through the side's known location,
    /// giving null when that is not a star system.
    /// </summary>
    public StarSystem SystemOf(GameState game, GameObject o) => o switch { null => null, StarSystem s => s, ManufacturingManager m => m.System, _ => Knowledge.Location(game, o, Side) as StarSystem };
    /// <summary>
    /// Pairs each sector that passes the filter with its value i and hands the pairs, the direction
    /// and Rand to RankedList.
    /// </summary>
    public RankedList Sectorwise(Func<AdvisorSector, bool> pass, AdvisorSectorValue i, int dir) => new(Sectors.Where(pass).Select(x => ((object)x, x[i])), dir, Rand);
    /// <summary>
    /// Ranks sectors by squared distance between their definition coordinates and the sector of
    /// from's system; returns null when from has no system.
    /// </summary>
    public RankedList SectorsNear(GameState game, GameObject from, Func<AdvisorSector, bool> pass, int dir) { var system = SystemOf(game, from); if (system == null) return null; var center = system.Sector.Definition; return new RankedList(Sectors.Where(pass).Select(x => ((object)x, Squared((x.Sector.Definition.X - center.X), (x.Sector.Definition.Y - center.Y)))), dir, Rand); }
    public RankedList Systemwise(object sector, Func<AdvisorSystem, bool> pass, AdvisorValue k, int dir) => sector is AdvisorSector s ? new RankedList(s.Systems.Where(pass).Select(x => ((object)x, x[k])), dir, Rand) : null;
    /// <summary>
    /// Returns null when sector is not an AdvisorSector or from resolves to no system; otherwise
    /// ranks that sector's systems by squared distance from from's system.
    /// </summary>
    public RankedList SystemsNear(GameState game, object sector, GameObject from, Func<AdvisorSystem, bool> pass, int dir) { var s = sector as AdvisorSector; var center = s != null ? SystemOf(game, from) : null; return center == null ? null : new RankedList(s.Systems.Where(pass).Select(x => ((object)x, Squared((x.System.Definition.X - center.Definition.X), (x.System.Definition.Y - center.Definition.Y)))), dir, Rand); }
    /// <summary>
    /// Null lists are skipped, so the results of the ranking helpers can be passed in directly.
    /// </summary>
    public static object Pick(params RankedList[] lists) { var stack = new ListStack(); foreach (var l in lists) if (l != null) stack.Push(l); return stack.Pick(); }
}
