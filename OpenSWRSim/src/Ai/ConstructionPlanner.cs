/*
 * Plans construction-yard orders for a computer side through a two-phase state machine, running
 * one step per Step call. Phase 0 prunes the systems in List, then finds or claims a system with
 * an idle construction yard. It records that system's manufacturing manager and yard count before
 * handing over to the facility phase. The facility phase takes the turn slot, picks a system with
 * free slots, scraps conflicting facilities and sizes an order from the maintenance budget. It
 * ends with a retarget followed by a build order. Manager, Chosen, Product and Count carry results
 * between calls, so the states must run in sequence.
 */
namespace OpenSWR.Sim.Ai;

/// <summary>The construction manufacturing manager.</summary>
public sealed class ConstructionPlanner : ProductionPlanner
{
    /// <summary>The facility budget share, out of 100.</summary>
    private const int Percent = 4;

    /// <summary>The free-slot count of the chosen system.</summary>
    private int _free;

    /// <summary>The construction-yard count of the idle system.</summary>
    private int _yards;

    /// <summary>The system the orders are placed for.</summary>
    public StarSystem? Chosen { get; private set; }

    /// <summary>The manufacturing manager of the result.</summary>
    public ManufacturingManager? Manager { get; private set; }

    /// <summary>The product the orders are placed for.</summary>
    public uint Product { get; private set; }

    /// <summary>The amount the orders are placed for.</summary>
    public int Count { get; private set; }

    /// <summary>Construction's planning parameters.</summary>
    protected override Clone K { get; } = new(
        SystemRole.Construction,
        ManufacturingKind.Construction,
        ProductionPlanner.YardsOf,
        ProductFilter.ConstructionYard,
        0,
        x => x.ConstructionSlot,
        x => x.ConstructionYards,
        r => r.AnyConstructionRole || r.Unrest,
        ProductionPlanner.YardsOf,
        ProductionPlanner.FreeSlotsOf,
        Percent,
        100,
        r => r.ConstructionMaintenance,
        TurnByDistance: true,
        BothSectorLists: false);

    public ConstructionPlanner() : base(1)
    {
    }

    /// <summary>
    /// Phase 0 runs the site search and phase 1004 runs the facility state machine. Any other phase
    /// is reset to phase 0 with State 0 and returns no command.
    /// </summary>
    public override Command? Step(GameState game, ComputerController controller)
    {
        if (Status != AreaStatus.Active)
        {
            Finish();
            return null;
        }
        var m = controller.Model;

        switch (Phase)
        {
            case 0:
            case 1004:
                break;
            default:
                Phase = 0;
                State = 0;
                return null;
        }

        return Phase == 0
            ? Phase0(m)
            : Construction(m, controller.Side);
    }

    private static void TakeRole(AiSystem r) => r.TakeConstructionRole();

    private Command? Phase0(WorldModel m)
    {
        AiSystem? idle = null;
        // Iterates a copy because entries are removed from List inside the loop. The first owned,
        // calm system with an idle yard wins and ends the scan.
        foreach (var n in List.ToList())
        {
            var r = m.Systems[n];
            if (!Own(r) || !r.ConstructionRole)
            {
                r.SetRole(SystemRole.Construction, false);
                _ = List.Remove(n);
                continue;
            }
            if (r.IdleConstruction && Calm(r))
            {
                idle = r;
                break;
            }
            // A sole remaining entry with no construction yards is dropped, which empties List and
            // triggers the search below.
            if (List.Count == 1 && r.ConstructionYards == 0)
            {
                r.SetRole(SystemRole.Construction, false);
                _ = List.Remove(n);
            }
        }

        // Searches only when nothing idle was found and List is empty. SectorThenSystem ranks
        // sectors first, then ranks candidate systems inside the chosen sector.
        if (idle == null && List.Count == 0)
        {
            var found = SectorThenSystem(
                () =>
                [
                    m.SectorList(x => x.IdleConstruction, x => x.EnemySystems, 2),
                    m.SectorList(x => x.IdleConstruction, x => x.ConstructionYards, 1),
                    m.SectorList(x => x.IdleConstruction, x => x.Energy, 1),
                ],
                x =>
                [
                    m.SystemList(x, r => r.IdleConstruction && r.Own && !r.AnyConstructionRole, r => r.ConstructionYards, 1),
                    m.SystemList(x, r => r.IdleConstruction && r.Own && !r.AnyConstructionRole, r => r.Support, 1),
                    m.SystemList(x, r => r.IdleConstruction && r.Own && !r.AnyConstructionRole, r => r.FreeSlots, 1),
                ]);
            // Fallback is any owned system in a fully held sector, ranked by construction yards,
            // so a role is claimed even without an idle yard.
            found ??= SectorThenSystem(
                () => [m.SectorList(x => x.AllHeld, x => x.RoleConstructionYards, 1)],
                x => [m.SystemList(x, r => r.Own, r => r.ConstructionYards, 1)]);
            if (found == null)
            {
                m.NoConstructionSite = true;
            }
            else
            {
                TakeRole(found);
                List.Add(found.System);
                // A claimed but non-idle system stays in List for later cycles. Only an idle one
                // moves on to the facility phase, with State reset to 0.
                if (found.IdleConstruction)
                {
                    idle = found;
                    State = 0;
                }
            }
        }

        if (idle != null)
        {
            // Manager is the target of the later retarget and build orders, and _yards caps the
            // order size in state 4.
            Manager = ProductionPlanner.ManagerOf(idle.System, ManufacturingKind.Construction);
            _yards = idle.ConstructionYards;
            Phase = FacilityPhase;
            return null;
        }
        // Without an idle system, the turn slot is requested again when the turn is not this
        // slot's or no site exists.
        if (m.Turn != K.TurnSlot || m.NoConstructionSite)
        {
            Chosen = null;
            Request(m);
        }
        Hub(m);
        Done = true;
        return null;
    }

    private Command? Construction(WorldModel m, Owner side)
    {
        switch (State)
        {
            case 0:
                State = 1;
                return null;
            // The turn request is cleared first. If another slot holds the turn, state 10
            // re-requests it and ends the cycle; otherwise the turn advances.
            case 1:
                m.TurnRequests[K.TurnSlot] = false;
                if (m.Turn != K.TurnSlot)
                {
                    State = 10;
                    return null;
                }
                m.AdvanceTurn();
                State = 2;
                return null;
            case 2:
            {
                // Picks the owned, calm, listed system with a free slot and the fewest
                // construction yards. A tie keeps the earlier entry because the comparison is
                // strict, so yards 3, 1, 1 pick the second.
                AiSystem? best = null;
                foreach (var node in List)
                {
                    var r = m.Systems[node];
                    if (Own(r) && Calm(r) && r.FreeSlots > 0 && (best == null
                        || r.ConstructionYards < best.ConstructionYards))
                    {
                        best = r;
                    }
                }
                if (best == null)
                {
                    // With no listed candidate, a new system is claimed that is owned, has no
                    // construction role, no unrest and is not Coruscant. Failing that, the cycle
                    // ends.
                    best = SectorThenSystem(
                        () =>
                        [
                            m.SectorList(x => x.ConstructionSlot, x => x.EnemySystems, 2),
                            m.SectorList(x => x.ConstructionSlot, x => x.ConstructionYards, 1),
                            m.SectorList(x => x.ConstructionSlot, x => x.Energy, 1),
                        ],
                        x =>
                        [
                            m.SystemList(x, r => r.Own && !r.AnyConstructionRole && !r.Unrest
                                && !r.Coruscant, r => r.ConstructionYards, 1),
                            m.SystemList(x, r => r.Own && !r.AnyConstructionRole && !r.Unrest
                                && !r.Coruscant, r => r.Support, 1),
                            m.SystemList(x, r => r.Own && !r.AnyConstructionRole && !r.Unrest
                                && !r.Coruscant, r => r.FreeSlots, 1),
                        ]);
                    if (best == null)
                    {
                        Finish();
                        return null;
                    }
                    TakeRole(best);
                    List.Add(best.System);
                }
                StarSystem? network = best.System;
                int free = best.FreeSlots;
                Chosen = network;
                _free = free;
                State = 3;
                return null;
            }
            case 3:
            {
                var system = m.Systems[Chosen!];
                var parked = new List<GameObject>();
                // Families 40 and 41 are scrapped only where the system lacks the matching role;
                // family 37 is always scrapped.
                if (!system.ShipyardRole)
                {
                    parked.AddRange(Usable(m, Chosen!, [40u]));
                }
                if (!system.TrainingRole)
                {
                    parked.AddRange(Usable(m, Chosen!, [41u]));
                }
                parked.AddRange(Usable(m, Chosen!, [37u]));
                // With nothing found and no free energy, one family-45 object is added when the
                // model has fewer mines than refineries or this system has none; otherwise one
                // family-44 object is added.
                if (parked.Count == 0 && system.FreeEnergy == 0)
                {
                    if (m.Mines < m.Refineries || system.Mines == 0)
                    {
                        parked.AddRange(Usable(m, Chosen!, [45u]).Take(1));
                    }
                    else
                    {
                        parked.AddRange(Usable(m, Chosen!, [44u]).Take(1));
                    }
                }
                // State advances before the scrap, so the next call sizes the order whether or not
                // a scrap is issued.
                State = 4;
                if (parked.Count == 0)
                {
                    return null;
                }
                ++Priority;
                Done = true;
                return Scrap(side, parked);
            }
            case 4:
            {
                var system = m.Record(Chosen!);
                if (system == null)
                {
                    Finish();
                    return null;
                }
                // A negative budget sends the planner to state 5, which removes yards instead of
                // ordering new ones.
                int total = m.FacilityBudget(Percent, 100, r => r.ConstructionMaintenance, List);
                if (total < 0)
                {
                    State = 5;
                    return null;
                }
                int amount = 0;
                // Requires a non-null product and a positive rate, which also keeps the division
                // below from dividing by zero.
                if (total > 0
                    && m.PickProduct(42, ProductFilter.ConstructionYard, Criterion.ProcessingRate, 2)
                        is ({ } p, > 0 and var rate))
                {
                    // Smallest of budget per unit, free slots, free energy and idle yards.
                    // Example: total 30 at rate 10 gives 3, _free 5 and FreeEnergy 2 give 2, and
                    // _yards 4 leaves 2.
                    amount = Math.Min(Math.Min(total / rate, Math.Min(_free, system.FreeEnergy)), _yards);
                    Product = p.Type;
                }
                if (amount > 0)
                {
                    Count = amount;
                    State = 8;
                }
                else
                {
                    State = 6;
                }
                return null;
            }
            case 5:
            {
                // Iterates a copy because entries leave List. Systems without yards are dropped
                // and non-producers are skipped.
                foreach (var node in List.ToList())
                {
                    var r = m.Systems[node];
                    if (r.ConstructionYards == 0)
                    {
                        r.SetRole(SystemRole.Construction, false);
                        _ = List.Remove(node);
                        continue;
                    }
                    if (!r.UsableProducer)
                    {
                        continue;
                    }
                    // A one-yard system is released only while another entry remains; otherwise
                    // the loop stops. The first producer holding a usable family-42 object has it
                    // scrapped, ending the cycle.
                    if (r.ConstructionYards == 1)
                    {
                        if (List.Count <= 1)
                        {
                            break;
                        }
                        r.SetRole(SystemRole.Construction, false);
                        _ = List.Remove(node);
                    }
                    var held = Usable(m, node, [42u]).FirstOrDefault();
                    if (held != null)
                    {
                        Finish();
                        return Scrap(side, [held]);
                    }
                }
                Finish();
                return null;
            }
            case 6:
            {
                // Builds a refinery when refineries are fewer than mines, otherwise a mine.
                bool refinery = m.Refineries < m.Mines;
                Product = refinery ? 0x2D000002u : 0x2C000001u;
                var site = MineOrRefinerySite(m, Manager!, refinery);
                if (site == null)
                {
                    // The scrap still runs for the yard system, but State goes back to 0 after it,
                    // so the next facility pass starts over instead of placing the unsited product.
                    Phase = 0;
                    var command = ScrapAtChosen(m, side);
                    State = 0;
                    return command;
                }
                else
                {
                    // Chosen now points at the mine or refinery site, so the scrap below runs
                    // there and state 8 retargets the manager to it.
                    Chosen = site.System;
                    Count = 1;
                    State = 7;
                }
                return ScrapAtChosen(m, side);
            }
            case 7:
                return ScrapAtChosen(m, side);
            // The retarget must precede the build order of state 9; if Manager or Chosen is
            // missing, the cycle ends.
            case 8:
            {
                if (Manager == null || Chosen == null)
                {
                    Finish();
                    return null;
                }
                ++Priority;
                Done = true;
                State = 9;
                return new Command(CommandType.Retarget, side) { Targets = [(Manager, 0)], ArgRef = Chosen };
            }
            case 9:
            {
                Finish();
                return Manager == null
                    ? null
                    : new Command(CommandType.BuildFacility, side)
                    {
                        Targets = [(Manager, 0)],
                        Fields = [Product, (uint)Count],
                    };
            }
            case 10:
                Chosen = null;
                Request(m);
                Finish();
                return null;
            default:
                Finish();
                return null;
        }
    }

    /// <summary>Scraps the stations, yards and training facilities held at the chosen system.</summary>
    private Command? ScrapAtChosen(WorldModel m, Owner side)
    {
        // Sets State to 8 before the checks, so the retarget follows even when nothing is
        // scrapped. State 6 overrides this on its no-site path.
        State = 8;
        // A system holding any role keeps its facilities.
        if (Chosen == null || m.Systems[Chosen].HasRole)
        {
            return null;
        }
        var scrapped = Usable(m, Chosen, [40u, 41u, 42u]);
        if (scrapped.Count == 0)
        {
            return null;
        }
        ++Priority;
        Done = true;
        return Scrap(side, scrapped);
    }
}
