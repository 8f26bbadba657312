/*
 * Picks star systems to host one kind of manufacturing facility, keeps them in List, and runs a
 * step-per-call state machine in Facility that issues the construction orders. The FN step chooses
 * a system (NewSystem). The FTurn step takes a construction site (TurnSite) when the model's turn
 * matches. Later steps scrap facilities in the way (ScrapOthers), size the order from the budget
 * (OrderCount), retarget the builder and emit the build command. Build, Builder, _usable, _fCount
 * and _fProduct carry results from one step to the next, so the steps must run in that order. When
 * the turn or site is missing, or the state matches no case, Request and Hub run instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenSWR.Sim.Ai;

public abstract class ProductionPlanner : Planner
{
    /// <summary>
    /// Yard count at the site chosen by TurnSite, less one when it has more than one: 3 yards give
    /// 2, 1 yard gives 1. OrderCount uses it as a cap.
    /// </summary>
    int _usable;
    /// <summary>
    /// Number of facilities to order, written by OrderCount and sent in the FBuild command.
    /// </summary>
    protected int _fCount;
    protected uint _fProduct;
    /// <summary>
    /// System this planner last flagged as Hub; Hub clears its flag before choosing again.
    /// </summary>
    StarSystem _hub;
    /// <summary>
    /// State values for Facility. FRequest has no case of its own, so a call in that state falls
    /// through to Request and Hub.
    /// </summary>
    protected const int FacilityPhase = 1004, FN = 100, FTurn = 101, FScrap = 102, FCount = 103, FScrapOne = 104, FRetarget = 105, FBuild = 106, FRequest = 107;
    /// <summary>
    /// Family codes compared against Family.Of of an object's type.
    /// </summary>
    const uint IndustryFamily = 37, ShipyardFamily = 40, TrainingFamily = 41, ConstructionFamily = 42, MineFamily = 44, RefineryFamily = 45;
    protected abstract Clone K { get; }

    /// <summary>
    /// Ordered by Ref, so loops over List run in a fixed order and List.Min is the system with the
    /// lowest Ref.
    /// </summary>
    public SortedSet<StarSystem> List { get; } = new SortedSet<StarSystem>(
        Comparer<StarSystem>.Create((a, b) => a.Ref.CompareTo(b.Ref)));

    protected ProductionPlanner(int type) : base(type) { }

    public StarSystem Build { get; protected set; }
    public ManufacturingManager Builder { get; protected set; }

    protected static bool OwnFree(AiFleet f) => f.Own && f.Free;
    protected static bool OwnFreeShip(AiShip s) => s.Own && s.Free;
    protected static bool HeldWithRoom(AiFleet f) => f.Own && f.Garrison && f.HasFighterRoom;
    protected static bool FreeWithRoom(AiFleet f) => f.Own && f.Free && f.HasFighterRoom;
    protected static bool Own(AiSystem r) => r.Own;
    protected static bool Calm(AiSystem r) => !r.Unrest;

    /// <summary>
    /// Clears both phase and state, so the next run starts at state 0.
    /// </summary>
    protected void Finish() { Phase = 0; State = 0; Done = true; }

    protected static ManufacturingManager ManagerOf(StarSystem s, ManufacturingKind kind) => s?.Managers[(int)kind];

    /// <summary>
    /// Any kind other than Ship or Training is treated as construction.
    /// </summary>
    protected static bool IsIdle(AiSystem r, ManufacturingKind k) => k switch
    {
        ManufacturingKind.Ship => r.IdleShipyard,
        ManufacturingKind.Training => r.IdleTraining,
        _ => r.IdleConstruction
    };

    protected static bool HasRoleFor(AiSystem r, ManufacturingKind k) => k switch
    {
        ManufacturingKind.Ship => r.ShipyardRole,
        ManufacturingKind.Training => r.TrainingRole,
        _ => r.AnyConstructionRole
    };

    protected static int ShipyardsOf(AiSystem r) => r.Shipyards;
    protected static int TrainingOf(AiSystem r) => r.TrainingFacilities;
    protected static int YardsOf(AiSystem r) => r.ConstructionYards;
    protected static int FreeSlotsOf(AiSystem r) => r.FreeSlots;

    protected static uint FamilyOf(ManufacturingKind k) => k switch
    {
        ManufacturingKind.Ship => ShipyardFamily,
        ManufacturingKind.Training => TrainingFamily,
        _ => ConstructionFamily
    };

    /// <summary>
    /// Keeps objects inside s whose family is among families, which the model reports as usable and
    /// whose seen owner is the model's own side.
    /// </summary>
    protected static List<GameObject> Usable(WorldModel m, GameObject s, params uint[] families) =>
        m.Contents(s).Where(x => families.Contains(Family.Of(x.Type)) && m.Usable(x) && m.See(x).Owner == m.Side).ToList();

    /// <summary>
    /// Two-stage pick: ranked sector lists choose a sector, then system lists are built for that
    /// sector only. Returns null if the first pick is not a sector.
    /// </summary>
    protected static AiSystem SectorThenSystem(Func<IEnumerable<RankedList>> sectors, Func<AiSector, IEnumerable<RankedList>> systems)
    {
        var a = new ListStack();
        foreach (var l in sectors()) a.Push(l);
        if (a.Pick() is not AiSector b) return null;
        var c = new ListStack();
        foreach (var l in systems(b)) c.Push(l);
        return c.Pick() as AiSystem;
    }

    protected static object PickOne(params RankedList[] lists)
    {
        var a = new ListStack();
        foreach (var l in lists) a.Push(l);
        return a.Pick();
    }

    /// <summary>
    /// Each target is paired with 0.
    /// </summary>
    protected static Command Scrap(Owner side, IEnumerable<GameObject> objects) =>
        new Command(CommandType.Scrap, side) { Targets = objects.Select(o => (o, 0)).ToList() };

    /// <summary>
    /// Raises priority and marks the step done, so the command goes out on this call.
    /// </summary>
    protected Command Urgent(Command c)
    {
        Priority++;
        Done = true;
        return c;
    }

    protected int FacilityBudget(WorldModel m) => m.FacilityBudget(K.Percent, K.G, K.Field, List);

    /// <summary>
    /// Each Type claims a primary site slot and may also check other slots. For example, Type 7
    /// claims slot 28 and falls back on systems stored in slots 32 and 36.
    /// </summary>
    protected AiSystem Recheck(WorldModel m)
    {
        var (Slot, extra) = Type switch
        {
            5 => (24, new[] { 20 }),
            6 => (20, new[] { 24 }),
            7 => (28, new[] { 32, 36 }),
            10 => (32, new[] { 28, 36 }),
            11 => (36, new[] { 28 }),
            _ => (0, Array.Empty<int>())
        };
        // The claim is cleared first, so it stays empty when no listed system has work.
        if (Slot != 0) m.SiteSlots[Slot] = null;
        // Iterates a copy because entries are removed inside the loop.
        foreach (var s in List.ToList())
        {
            var r = m.Systems[s];
            if (!Own(r) || !r.HasRoleOf(K.Role)) { r.SetRole(K.Role, false); List.Remove(s); continue; }
            // Only the first system with work gets the slot.
            if (HasWork(r)) { if (Slot != 0) m.SiteSlots[Slot] = s; return r; }
        }
        foreach (var slot in extra)
        {
            var r = m.Record(m.SiteSlots.GetValueOrDefault(slot));
            if (r != null && Own(r) && r.HasRoleOf(K.Role) && HasWork(r)) return r;
        }
        return null;
    }

    /// <summary>
    /// Prefers a listed system that is owned, calm, has free slots and has the smallest K.Count.
    /// The comparison is strict, so ties keep the lower Ref. Otherwise it searches sectors and
    /// systems and adds the result to List.
    /// </summary>
    protected bool NewSystem(WorldModel m)
    {
        AiSystem b = null;
        foreach (var s in List)
        {
            var r = m.Systems[s];
            if (Own(r) && Calm(r) && r.FreeSlots > 0 && (b == null || K.Count(r) < K.Count(b))) b = r;
        }
        if (b == null)
        {
            // With systems already listed, a second ranking is added to each stage: sectors by
            // enemy systems, systems by K.SecondValue.
            var second = List.Count > 0;
            Func<AiSystem, bool> excl = r => K.SystemExclude(r) || r.Coruscant;
            Func<AiSector, bool> need = K.SectorBit;
            b = SectorThenSystem(
                () => second || K.BothSectorLists
                    ? [m.SectorList(x => need(x), K.SectorValue), m.SectorList(x => need(x), x => x.EnemySystems, 2)]
                    : [m.SectorList(x => need(x), K.SectorValue)],
                x => second
                    ? [m.SystemList(x, r => r.Own && !excl(r), K.SystemValue),
                        m.SystemList(x, r => r.Own && !excl(r), K.SecondValue)]
                    : [m.SystemList(x, r => r.Own && !excl(r), K.SystemValue)]);
            if (b == null) return false;
            b.SetRole(K.Role, true);
            List.Add(b.System);
        }
        Build = b.System;
        return true;
    }

    /// <summary>
    /// Chooses an owned, calm system with an idle construction role, ranked by distance to Build or
    /// by role yards. Its construction manager becomes Builder.
    /// </summary>
    protected bool TurnSite(WorldModel m)
    {
        if (Build == null) return false;
        var b = SectorThenSystem(
            () => [K.TurnByDistance
                ? m.SectorDistanceList(Build, x => x.IdleConstructionRole, 2)
                : m.SectorList(x => x.IdleConstructionRole, x => x.RoleConstructionYards)],
            x => [m.SystemList(x, r => r.IdleConstruction && r.ConstructionRole && r.Own && !r.Unrest,
                r => r.ConstructionYards)]);
        if (b == null) return false;
        Builder = ManagerOf(b.System, ManufacturingKind.Construction);
        _usable = b.ConstructionYards > 1 ? b.ConstructionYards - 1 : b.ConstructionYards;
        return true;
    }

    /// <summary>
    /// Collects facilities of the other two kinds that the system has no role for, plus industry
    /// objects.
    /// </summary>
    protected static List<GameObject> ScrapOthers(WorldModel m, StarSystem s, ManufacturingKind kind)
    {
        var r = m.Systems[s];
        var list = new List<GameObject>();
        foreach (var k in new[] { ManufacturingKind.Ship, ManufacturingKind.Training, ManufacturingKind.Construction })
            if (k != kind && !HasRoleFor(r, k)) list.AddRange(Usable(m, s, FamilyOf(k)));
        list.AddRange(Usable(m, s, IndustryFamily));
        // Only when nothing else was found and the system has no free energy, one refinery or one
        // mine is added. A refinery is chosen when the model has fewer mines than refineries or
        // this system has none: 3 mines against 5 refineries removes a refinery.
        if (list.Count == 0 && r.FreeEnergy == 0)
        {
            if (m.Mines < m.Refineries || r.Mines == 0) list.AddRange(Usable(m, s, RefineryFamily).Take(1));
            else list.AddRange(Usable(m, s, MineFamily).Take(1));
        }
        return list;
    }

    /// <summary>
    /// Returns -1 when the budget is negative (Facility then scraps one), 0 when nothing can be
    /// ordered, and 1 when _fCount is positive.
    /// </summary>
    protected int OrderCount(WorldModel m)
    {
        _fCount = 0;
        var free = FacilityBudget(m);
        if (free < 0) return -1;
        if (free == 0) return 0;
        if (m.Record(Build) is not { } rb) return 0;
        (var pr, var ppr) = m.PickProduct(ConstructionFamily, K.Producer, Criterion.ProcessingRate, Strategy.Balanced);
        // A nonpositive rate would divide by zero below.
        if (pr == null || ppr <= 0) return 0;
        // Example: budget 10, rate 3, _usable 2, 4 free slots, 5 free energy gives min(3, 2, 4, 5)
        // = 2.
        _fCount = Math.Min(Math.Min(free / ppr, _usable), Math.Min(rb.FreeSlots, rb.FreeEnergy));
        _fProduct = pr.Type;
        return _fCount > 0 ? 1 : 0;
    }

    /// <summary>
    /// Systems with no facility of the kind are dropped from List. A system holding exactly one is
    /// dropped before its last facility is scrapped, unless it is the only system left.
    /// </summary>
    protected Command ScrapOne(WorldModel m, Owner side)
    {
        foreach (var s in List.ToList())
        {
            var r = m.Systems[s];
            if (K.Count(r) == 0) { r.SetRole(K.Role, false); List.Remove(s); continue; }
            if (!r.UsableProducer) continue;
            if (K.Count(r) == 1)
            {
                if (List.Count <= 1) continue;
                r.SetRole(K.Role, false);
                List.Remove(s);
            }
            var o = Usable(m, s, FamilyOf(K.Kind)).FirstOrDefault();
            if (o != null) return Scrap(side, [o]);
        }
        return null;
    }

    /// <summary>
    /// Clears Build, then tries to add a system that already has facilities and whose K.Field fits
    /// the budget. Type 5 stops at two systems.
    /// </summary>
    protected void Request(WorldModel m)
    {
        Build = null;
        if (Type == 5 && List.Count >= 2) return;
        var free = FacilityBudget(m);
        AiSystem b = null;
        Func<AiSector, bool> need = K.SectorBit;
        if (Type == 3)
        {
            if (free >= 1) m.SectorList(x => need(x), K.SectorValue);
        }
        else if (free >= 1 && PickOne(m.SectorList(x => need(x), K.SectorValue)) is AiSector c && K.SectorValue(c) > 0)
        {
            var e = new ListStack();
            e.Push(m.SystemList(c, r => r.Own && !K.SystemExclude(r) && !r.Coruscant, K.Count));
            while (e.Pick() is AiSystem r)
                if (K.Count(r) > 0 && K.Field(r) <= free) { b = r; break; }
        }
        if (b != null)
        {
            b.SetRole(K.Role, true);
            List.Add(b.System);
            Build = b.System;
            return;
        }
        // With no usable system and at most one listed system without facilities, it raises the
        // turn request, but only if the construction product's rate fits the budget.
        if (List.Count <= 1 && (List.Count == 0 || K.Count(m.Systems[List.Min]) == 0)
            && m.PickProduct(ConstructionFamily, K.Producer, Criterion.ProcessingRate, Strategy.Balanced) is (not null, var p)
            && p <= free) m.TurnRequests[K.TurnSlot] = true;
    }

    /// <summary>
    /// Flags as hub the listed system with the highest count for this Type, provided it has usable
    /// troops. Starting from 0 with a strict comparison, a system with a zero count is never
    /// chosen.
    /// </summary>
    protected void Hub(WorldModel m)
    {
        Func<AiSystem, int> by = Type switch
        {
            <= 3 => YardsOf,
            5 or 6 => TrainingOf,
            _ => ShipyardsOf
        };
        AiSystem b = null;
        var v = 0;
        foreach (var s in List)
        {
            var r = m.Systems[s];
            // A system flagged as hub by someone else is skipped; this planner's own hub can be
            // re-chosen.
            if (by(r) > v && r.UsableTroops > 0 && (!r.Hub || s == _hub)) { var d = r; v = by(r); b = d; }
        }
        // The old flag is cleared before the new one is set, so at most one system carries this
        // planner's flag.
        if (_hub != null) m.Systems[_hub].Hub = false;
        _hub = b?.System;
        if (b != null) b.Hub = true;
    }

    /// <summary>
    /// Ranks sectors and then systems by several lists in order. Refinery sites must be owned, have
    /// no role and no unrest.
    /// </summary>
    protected static AiSystem MineOrRefinerySite(WorldModel m, GameObject manager, bool refinery)
    {
        Func<AiSector, bool> sectorReq;
        Func<AiSector, int>[] sectorBy;
        Func<AiSystem, bool> systemReq, systemExcl;
        Func<AiSystem, int>[] systemBy;
        Func<AiSector, bool> fallbackSector;
        Func<AiSystem, bool> fallbackSystem;
        if (!refinery)
        {
            sectorReq = x => x.MineSite;
            sectorBy = [x => x.Support, x => x.FreeRawMaterial, x => x.FreeEnergy];
            systemReq = r => r.MineSite;
            systemExcl = r => false;
            systemBy = [r => r.FreeRawMaterial, r => r.Support, r => r.FreeEnergy];
            fallbackSector = x => x.HasFreeRawMaterial;
            fallbackSystem = r => r.HasFreeRawMaterial;
        }
        else
        {
            sectorReq = x => x.RefinerySite;
            sectorBy = [x => x.Support, x => x.FreeEnergy];
            systemReq = r => r.RefinerySite && r.Own;
            systemExcl = r => r.HasRole || r.Unrest;
            systemBy = [r => r.FreeEnergy, r => r.Support];
            fallbackSector = x => x.HasFreeEnergy;
            fallbackSystem = r => r.HasFreeEnergy;
        }
        var s = SectorThenSystem(
            () => sectorBy.Select(o => m.SectorList(x => sectorReq(x), o)),
            x => systemBy.Select(o => m.SystemList(x, r => systemReq(r) && !systemExcl(r), o)));
        // The distance-based fallback runs only when the main search fails and a manager is given.
        if (s != null || manager == null) return s;
        return SectorThenSystem(
            () => new[] { m.SectorDistanceList(manager, x => fallbackSector(x), 2) },
            x => new[] { m.SystemDistanceList(x, manager, r => fallbackSystem(r), 2) });
    }

    protected virtual void Exit() => Finish();

    protected virtual Command NewSystemFailed(WorldModel m, Owner side)
    {
        Exit();
        return null;
    }

    /// <summary>
    /// Enters the facility phase at FN.
    /// </summary>
    protected void EnterFacility() { Phase = FacilityPhase; State = FN; }

    protected Command Facility(WorldModel m, Owner side)
    {
        switch (State) {
        case 0: State = FN; return null;
        case FN:
            if (NewSystem(m)) { State = FTurn; return null; }
            return NewSystemFailed(m, side);
        case FTurn:
            // The request is cleared at each pass. If the turn is not this slot's or no site is
            // found, the next call runs Request.
            m.TurnRequests[K.TurnSlot] = false;
            State = FRequest;
            if (m.Turn == K.TurnSlot && TurnSite(m)) { m.AdvanceTurn(); State = FScrap; }
            return null;
        case FScrap:
            State = FCount;
            var o = ScrapOthers(m, Build, K.Kind);
            // Nothing to scrap moves on to FCount on the next call without a command.
            return o is { Count: > 0 } ? Urgent(Scrap(side, o)) : null;
        case FCount:
            switch (OrderCount(m)) {
            case 1: State = FRetarget; return null;
            case -1: State = FScrapOne; return null;
            default: Exit(); return null; }
        case FScrapOne:
            var c = ScrapOne(m, side);
            // Exits after one scrap, whether or not a target was found.
            Exit();
            return c;
        case FRetarget:
            if (Builder == null || Build == null) { Exit(); return null; }
            State = FBuild;
            // Urgent marks the step done and raises priority, so the Produce order in FBuild follows
            // on the next call.
            return Urgent(new Command(CommandType.Retarget, side) { Targets = [(Builder, 0)], ArgRef = Build });
        case FBuild:
            Exit();
            return new Command(CommandType.BuildFacility, side) { Targets = [(Builder, 0)], Fields = [_fProduct, (uint)_fCount] };
        }
        // Reached for FRequest or any state without a case.
        Request(m);
        Hub(m);
        Exit();
        return null;
    }

    /// <summary>
    /// A system has work when it holds facilities of the kind, that manufacturing is idle and it is
    /// calm.
    /// </summary>
    bool HasWork(AiSystem r) => K.Count(r) > 0 && IsIdle(r, K.Kind) && Calm(r);
}
