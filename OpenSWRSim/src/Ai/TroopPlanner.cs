/*
 * Decides, across repeated calls to Step, which troops a computer side moves, trains or scraps,
 * and returns at most one Command per call. A call first walks four move steps (defense base,
 * assault base, uprisings, general garrison shortfall), each shifting surplus troops from the
 * nearest source sector into a short system. It then picks a training facility and a target system
 * from a rotating preference row. It sizes a training order against the troop budget, retargets
 * the facility and issues the build. When the budget is negative it instead scraps the weakest
 * surplus troop. The fields carry the chosen manager, target, product and count from one state to
 * the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenSWR.Data;

namespace OpenSWR.Sim.Ai;

/// <summary>Trp - train and dispatch troops (SYSTEM.CPP:2655).</summary>
public sealed class TroopPlanner : ProductionPlanner
{
    // K block (SYSTEM.CPP:2671): role-gated.
    protected override Clone K { get; } = new(SystemRole.Training, ManufacturingKind.Training,
        TrainingOf, ProductFilter.TrainingFacility, 2,
        x => x.TrainingSlot, x => x.TrainingFacilities,
        r => r.TrainingRole || r.Unrest, TrainingOf, FreeSlotsOf, 22, 20, r => r.TrainingMaintenance,
        true, false);

    /// <summary>
    /// 1-based index of the Orders row used by the next Target call; Target advances it through 1,
    /// 2, 3, 4 and back to 1, so successive training rounds try the target kinds in a different
    /// order.
    /// </summary>
    private int _rotation = 1;
    /// <summary>
    /// Preference rows of target kinds; Target runs a row's selectors in order and stops at the
    /// first that yields a system.
    /// </summary>
    private static readonly TroopTarget[][] Orders =
    [
        [TroopTarget.RoleGarrison, TroopTarget.GarrisonTroops, TroopTarget.Garrison, TroopTarget.Facility, TroopTarget.KeyGarrison],
        [TroopTarget.GarrisonTroops, TroopTarget.Garrison, TroopTarget.Garrison, TroopTarget.Facility, TroopTarget.KeyGarrison, TroopTarget.RoleGarrison],
        [TroopTarget.Facility, TroopTarget.KeyGarrison, TroopTarget.RoleGarrison, TroopTarget.GarrisonTroops, TroopTarget.Garrison],
        [TroopTarget.KeyGarrison, TroopTarget.RoleGarrison, TroopTarget.GarrisonTroops, TroopTarget.Garrison, TroopTarget.Facility],
    ];
    /// <summary>
    /// Garrison target kinds that found no system during the current Target call; Facility is never
    /// added, so a count of 4 means every garrison kind came up empty.
    /// </summary>
    private readonly HashSet<TroopTarget> _failed = [];
    /// <summary>
    /// Training-side manager of the facility chosen in state 5; it is the distance origin for
    /// target searches and the target of the Retarget and BuildTraining commands.
    /// </summary>
    private ManufacturingManager? _manager;
    private StarSystem? _target;
    /// <summary>
    /// _facilities is the chosen facility's training facility count and caps the order size; _want
    /// is the troop count the selected target asks for.
    /// </summary>
    private int _facilities, _want;
    /// <summary>
    /// Troops to order, set in state 7 and sent as the second field of the BuildTraining command.
    /// </summary>
    private int _count;
    private ProductFilter _filter;
    private Criterion _criterion;
    /// <summary>
    /// Catalogue type of the product picked in state 7, sent as the first field of the build
    /// command.
    /// </summary>
    private uint _product;
    /// <summary>
    /// Direction value handed to PickProduct along with _criterion; the selectors pair 1 with
    /// TroopDefense or TroopAttack and 2 with MaintenanceCost.
    /// </summary>
    private int _dir;

    /// <summary>
    /// Passes 6 to the base planner constructor.
    /// </summary>
    public TroopPlanner() : base(6) { }

    internal override void AfterLoad()
    {
        // Drops the product chosen before the load so that a stale type is not reused.
        _product = 0;
        _fProduct = 0;
    }

    // Budget on troop maintenance, capped at 80 at the maintenance base (XFACT.CPP:397).
    private int Budget(WorldModel m) => m.UnitBudget(22, 80, m.FleetTroopMaintenance + m.TroopMaintenance);

    /// <summary>
    /// Ends this run with the move phase queued at step 1, so the next run starts by moving troops
    /// again.
    /// </summary>
    protected override void Exit()
    {
        Phase = 1007;
        State = 1;
        Done = true;
    }

    /// <summary>
    /// Marks the run done and hands the next run to the facility phase at state 100 instead of
    /// training here.
    /// </summary>
    private void EndProduction()
    {
        Phase = FacilityPhase;
        State = 100;
        Done = true;
    }

    public override Command? Step(GameState game, ComputerController controller)
    {
        // Any status other than 1 stops the planner at once without issuing a command.
        if (Status != 1) { Done = true; return null; }
        var m = controller.Model;
        var side = controller.Side;
        // Phase 0 is a fresh start and falls straight through into the move phase below in the
        // same call.
        if (Phase == 0)
        {
            // Garrison troops then move them (SYSTEM.CPP:2687).
            Phase = 1007;
            State = 1;
        }
        // The facility phase is handled entirely by the base planner's Facility logic.
        if (Phase == FacilityPhase) return Facility(m, side);
        if (Phase == 1007)
        {
            // A move command returns without touching State, so the same step runs again on the
            // next call until it has nothing left to move.
            var nav = Move(m, side, State);
            if (nav != null) return nav;
            // Post-increment compares the old value: steps 1 to 3 advance and return null, and
            // once step 4 finds nothing, State becomes 5 in phase 1008, which is where training
            // starts.
            if (State++ >= 4) { Phase = 1008; State = 5; Done = true; }
            return null;
        }
        switch (State)
        {
            case 5:
                // Pick the training facility, then a target to train for (SYSTEM.CPP:2702).
                if (Recheck(m) is { } training)
                {
                    // Keeps the manager of the selected facility's system for the later target
                    // search and commands.
                    _manager = ProductionPlanner.ManagerOf(training.System, ManufacturingKind.Training);
                    _facilities = training.TrainingFacilities;
                    State = 6;
                }
                else EnterFacility();
                return null;
            case 6:
                // A failed target search drops into the facility phase through the base planner
                // rather than ending the run.
                if (Target(m)) State = 7; else EnterFacility();
                return null;
            case 7:
            {
                // Budget(m) is positive when troop maintenance leaves room, zero when it is
                // exhausted and negative when it is exceeded.
                var p = Budget(m);
                // A dominant player without budget lowers the garrison floors (SYSTEM.CPP:2717).
                if (m.Dominant && p <= 0)
                    foreach (var (key, floor) in new (ModelConstant, int)[] {
                        (ModelConstant.KeyGarrison, 9),
                        (ModelConstant.RoleGarrison, 3),
                        (ModelConstant.Garrison, 0) })
                        if (m.Constant(key) > floor) m.Constant(key)--;
                // A negative budget switches to scrapping in state 8, after any floor lowering
                // above has already been applied.
                if (p < 0) { State = 8; return null; }
                // A zero budget skips the product search and is treated like finding no product.
                var (product, cost) = p == 0 ? (null, 0) : m.PickProduct(41, _filter, _criterion, _dir);
                if (product == null) { EndProduction(); return null; }
                // When the full order would overrun the budget, the count drops to what the budget
                // buys. With p 50, cost 20 and _want 4, the order costs 80, so 50 / 20 = 2 troops,
                // then min(2, _facilities). A zero cost always takes _want.
                _count = Math.Min(cost * _want > p && cost > 0 ? p / cost : _want, _facilities);
                // A budget smaller than one troop's cost gives a count of 0 and ends production.
                if (_count <= 0) { EndProduction(); return null; }
                _product = product.Type;
                State = 12;
                return null;
            }
            case 8:
            {
                // The phase is set first, so the run ends whether or not a troop is scrapped.
                EndProduction();
                var source = ProductionPlanner.SectorThenSystem(
                    () =>
                    [
                        m.SectorList(x => x.GarrisonSurplus,
                            x => x.TroopSurplus, 2)
                    ],
                    x => new[]
                    {
                        m.SystemList(x,
                            r => r.GarrisonSurplus && r.Own,
                            r => r.TroopSurplus, 2),
                    });
                // TroopsUsed sorts by ascending defense strength, so the single troop scrapped is
                // the weakest one in the surplus system.
                return source != null && TroopsUsed(m, source.System, ProductFilter.None).FirstOrDefault() is { } excess
                    ? ProductionPlanner.Scrap(side, new[] { excess })
                    : null;
            }
            case 12:
                // Without a manager there is nothing to retarget or build on, so production ends.
                if (_manager == null) { EndProduction(); return null; }
                State = 13;
                // Points the facility at the target system before the build command goes out on
                // the next call from state 13.
                return Urgent(new Command(CommandType.Retarget, side) { Targets = [(_manager, 0)], ArgRef = _target });
        }
        // Reached from state 13 and from any unhandled state; the build uses the product and count
        // stored in state 7.
        EndProduction();
        return new Command(CommandType.BuildTraining, side) { Targets = [(_manager!, 0)], Fields = [_product, (uint)_count] };
    }

    // Usable troops, weakest defense first.
    private static IEnumerable<GameObject> TroopsUsed(WorldModel m, StarSystem s, ProductFilter filter) =>
        ProductionPlanner.Usable(m, s, new uint[] { 16, 17, 18, 19 })
            .Where(t => filter == ProductFilter.None || m.Catalogue[t.Type] is { } product && product.Is(filter))
            .OrderBy(t => m.Catalogue[t.Type]?.DefenseStrength ?? 0);

    /// <summary>
    /// Blockaded systems and systems holding an assault or defense base are never used as troop
    /// sources.
    /// </summary>
    private static bool MoveExclude(AiSystem r) => r.Blockade || r.AssaultBase || r.DefenseBase;

    // Move troops from a source sector to a target, or stay put (SYSTEM.CPP:2759).
    // Steps 1-4 = defense base, assault base, uprisings, garrisons.
    private Command? Move(WorldModel m, Owner side, int step)
    {
        // The base steps only run while the model has such a base (SYSTEM.CPP:2766).
        if (step == 1 && !m.DefenseBase || step == 2 && !m.AssaultBase) return null;
        (AiSystem?, Func<AiSector, bool>, int, Func<AiSystem, bool>, Func<AiSystem, bool>,
            Func<AiSector, bool>?, Func<AiSystem, bool>?) route =
            step switch
            {
                1 => (ProductionPlanner.SectorThenSystem(
                    () =>
                    [
                        m.SectorDefaultList(
                            x => x.DefenseBase,
                            1)
                    ],
                    x => new[]
                    {
                        m.SystemList(x, r => r.Own && r.DefenseBase && !r.Blockade,
                            r => r.Troops, 2),
                    }), x => x.GarrisonSurplus && x.DefenseTroopSurplus, 1,
                    r => r.GarrisonSurplus && r.DefenseTroops && r.Own, MoveExclude,
                    x => x.DefenseGarrisonSurplus && x.GarrisonSurplus,
                    r => r.GarrisonSurplus && r.GenCoreShort && r.Own),
                2 => (ProductionPlanner.SectorThenSystem(
                    () =>
                    [
                        m.SectorDefaultList(
                            x => x.AssaultBase,
                            1)
                    ],
                    x => new[]
                    {
                        m.SystemList(x, r => r.Own && r.AssaultBase && !r.Blockade,
                            r => r.Troops, 2),
                    }), x => x.GarrisonSurplus && x.AttackTroopSurplus, 1,
                    r => r.GarrisonSurplus && r.AttackTroops && r.Own, MoveExclude,
                    x => x.AttackGarrisonSurplus && x.GarrisonSurplus,
                    r => r.AttackGarrison && r.GarrisonSurplus && r.Own),
                // Uprisings short of a garrison (SYSTEM.CPP:2803).
                3 => (ProductionPlanner.SectorThenSystem(
                    () =>
                    [
                        m.SectorList(x => x.OwnUprising && x.GarrisonShort,
                            x => x.TroopShortfall, 2)
                    ],
                    x => new[]
                    {
                        m.SystemList(x, r => r.Uprising && r.GarrisonShort && r.Own && !r.Blockade,
                            r => r.TroopShortfall, 2),
                    }), x => x.GarrisonSurplus, 1, r => r.GarrisonSurplus && r.Own, MoveExclude,
                    null, null),
                _ => (ProductionPlanner.SectorThenSystem(
                    () =>
                    [
                        m.SectorList(x => x.GarrisonShort,
                            x => x.TroopShortfall, 2)
                    ],
                    x => new[]
                    {
                        m.SystemList(x, r => r.GarrisonShort && r.Own && !r.Blockade,
                            r => r.TroopShortfall, 2),
                    }), x => x.GarrisonSurplus && x.DefenseTroopSurplus, 1,
                    r => r.GarrisonSurplus && r.DefenseTroops && r.Own, MoveExclude,
                    x => x.DefenseGarrisonSurplus && x.GarrisonSurplus,
                    r => r.DefenseGarrison && r.GarrisonSurplus && r.Own),
            };
        // Unpacks the destination and the selectors for the source search: sector predicate,
        // direction value, system predicate, exclusion, and optional fallback sector and system
        // predicates.
        var (dest, sector, dir, system, systemExcl, fallbackSector, fallbackSystem) = route;
        // No destination means this step has nothing to do, and Step moves on to the next one.
        if (dest == null) return null;
        // The base steps send what the fleet op based there needs (SYSTEM.CPP:2797), later ones
        // the troop shortfall (SYSTEM.CPP:2840).
        var need = step > 2 ? dest.TroopShortfall :
            (m.FleetOps.Values.FirstOrDefault(o => o.Base == dest.System) is { } force ? FleetOps.TroopNeed(m, force) : 0);
        // A destination without any shortfall, or a base with no fleet op that needs troops, moves
        // nothing.
        if (need <= 0) return null;
        // Source nearest the destination, else from the fallback selectors (SYSTEM.CPP:2848).
        var source = ProductionPlanner.SectorThenSystem(
                () =>
                [
                    m.SectorDistanceList(dest.System, sector, dir)
                ],
                x => new[]
                {
                    m.SystemList(x, r => system(r) && !systemExcl(r), r => r.TroopSurplus,
                        2),
                });
        // Only step 3 has no fallback; the other steps retry with the looser fallback predicates
        // when the first search finds no source.
        if (source == null && fallbackSector != null) source = ProductionPlanner.SectorThenSystem(
                () =>
                [
                    m.SectorDistanceList(dest.System, fallbackSector, dir)
                ],
                x => new[]
                {
                    m.SystemList(x, r => fallbackSystem!(r) && !systemExcl(r), r => r.TroopSurplus,
                        2),
                });
        if (source == null) return null;
        // Assault-base moves take attack troops, uprising moves take any troop type, and the other
        // steps take defense troops.
        var filter = step == 2 ? ProductFilter.AttackTroop : step == 3 ? ProductFilter.None : ProductFilter.DefenseTroop;
        // Sends the weakest troops first, limited by both need and the source's surplus; with need
        // 5 and surplus 3, three troops move.
        var movers = TroopsUsed(m, source.System, filter)
            .Take(Math.Min(need, source.TroopSurplus)).ToList();
        // The move command lists each troop as a target with the destination system as its
        // argument.
        return movers.Count == 0 ? null : new Command(CommandType.Move, side)
        {
            Targets = [.. movers.Select(t => (t, 0))], ArgRef = dest.System,
        };
    }

    // Select the next target per the preference list; when every garrison kind fails while
    // outgunned, raise the garrison floors (SYSTEM.CPP:2874).
    private bool Target(WorldModel m)
    {
        // Clears every result of the previous search so that a failed search leaves no stale
        // target or product settings behind.
        _target = null;
        _failed.Clear();
        _want = 0;
        _filter = ProductFilter.None;
        _criterion = Criterion.None;
        _dir = 0;
        // Once a selector sets _target, the remaining selectors in the row are skipped and cannot
        // add to _failed.
        foreach (var selector in Orders[_rotation - 1])
            if (_target == null) Select(m, selector);
        // The rotation advances even when no target is found.
        _rotation = _rotation % 4 + 1;
        // Raising the floors needs all four garrison kinds to have failed, the side to be
        // outgunned and some budget to be left; each floor is raised only while it is below 12, 6
        // or 4.
        if (_failed.Count == 4 && m.Outgunned && Budget(m) > 0)
            foreach (var (key, floor) in new (ModelConstant, int)[] {
                (ModelConstant.KeyGarrison, 12),
                (ModelConstant.RoleGarrison, 6),
                (ModelConstant.Garrison, 4) })
                if (m.Constant(key) < floor) m.RaiseConstant(key);
        // True sends Step on to sizing the order in state 7.
        return _target != null;
    }

    /// <summary>
    /// Tries one target kind; on success it sets _target and the troop count, product filter,
    /// criterion and direction used by state 7.
    /// </summary>
    private void Select(WorldModel m, TroopTarget selector)
    {
        // Without a chosen facility, no selector applies and nothing is recorded as failed.
        if (_manager == null) return;
        var record = selector switch
        {
            // Troop-short systems, sectors nearest the training facility first (SYSTEM.CPP:2898).
            TroopTarget.GarrisonTroops => ProductionPlanner.SectorThenSystem(
                () =>
                [
                    m.SectorDistanceList(_manager,
                        x => x.GarrisonTroopsShort,
                        2)
                ],
                x => new[]
                {
                    m.SystemList(x, r => r.GarrisonTroopsShort && r.Own && !r.Unrest,
                        r => r.TroopShortfall, 2),
                }),
            TroopTarget.RoleGarrison => ProductionPlanner.SectorThenSystem(
                () =>
                [
                    m.SectorDistanceList(_manager,
                        x => x.RoleGarrisonShort,
                        2)
                ],
                x => new[]
                {
                    m.SystemList(x, r => r.GarrisonShort && r.Own && !r.Unrest && !r.CalmWithoutRole,
                        r => r.TroopShortfall, 2),
                }),
            TroopTarget.KeyGarrison => ProductionPlanner.SectorThenSystem(
                () =>
                [
                    m.SectorList(
                        x => x.KeySystem,
                        x => x.TroopShortfall, 2)
                ],
                x => new[]
                {
                    m.SystemList(x, r => r.GarrisonShort && r.Own && !r.Unrest,
                        r => r.TroopShortfall, 2),
                }),
            TroopTarget.Garrison => ProductionPlanner.SectorThenSystem(
                () =>
                [
                    m.SectorDistanceList(_manager,
                        x => x.GarrisonShort,
                        2)
                ],
                x => new[]
                {
                    m.SystemList(x, r => r.GarrisonShort && r.Own && !r.Unrest,
                        r => r.TroopShortfall, 2),
                }),
            _ => m.Record(_manager.System),
        };
        // A garrison kind that finds nothing is recorded for the floor-raising check in Target.
        if (record == null) { if (selector != TroopTarget.Facility) _failed.Add(selector); return; }
        // The facility target falls through to the last arm below: it orders one attack troop per
        // training facility, preferring attack strength.
        _target = record.System;
        (_want, _filter, _criterion, _dir) = selector switch
        {
            // A system with a role or a key system gets the strongest defenders, others the
            // cheapest (SYSTEM.CPP:2933).
            TroopTarget.GarrisonTroops => record.HasRole || record.KeySystem
                ? (record.TroopShortfall, ProductFilter.DefenseTroop, Criterion.TroopDefense, 1)
                : (record.TroopShortfall, ProductFilter.DefenseTroop, Criterion.MaintenanceCost, 2),
            TroopTarget.RoleGarrison or TroopTarget.KeyGarrison => (record.TroopShortfall,
                ProductFilter.DefenseTroop, Criterion.TroopDefense, 1),
            TroopTarget.Garrison => (record.TroopShortfall,
                ProductFilter.DefenseTroop, Criterion.MaintenanceCost, 2),
            _ => (_facilities, ProductFilter.AttackTroop, Criterion.TroopAttack, 1),
        };
    }

    /// <summary>
    /// Target kinds used in the Orders rows; Facility trains attack troops for the facility's own
    /// system, and the others train defense troops for garrison shortfalls.
    /// </summary>
    private enum TroopTarget
    {
        Facility = 0,
        RoleGarrison = 1,
        KeyGarrison = 2,
        Garrison = 3,
        GarrisonTroops = 4,
    }
}
