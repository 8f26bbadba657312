/*
 * Orders a single mine or refinery for a computer side, choosing which from the model's mine and
 * refinery counts, and otherwise runs the shared facility phase. Each Step call performs one
 * state. The states run a maintenance check that may pick an owned, role-free system to scrap, a
 * site search, scraps of facilities the site has no role for, a retarget of the construction
 * manager and a build order. _manager, _mine, _refinery and _scrap carry choices between calls.
 */
namespace OpenSWR.Sim.Ai;

/// <summary>The mine and refinery manufacturing manager.</summary>
public sealed class MinePlanner : ProductionPlanner
{
    /// <summary>The status-check step of this area.</summary>
    private const int Check = 1;

    /// <summary>The card-collection step of Check.</summary>
    private const int CheckScrap = 2;

    /// <summary>The same steps for the facility phase.</summary>
    private const int FacilityCheck = 50;
    /// <summary>
    /// Facility-phase counterparts of Check and CheckScrap, whose next state is 100, after which
    /// Facility continues the phase.
    /// </summary>
    private const int FacilityCheckScrap = 51;

    private ManufacturingManager? _manager;
    /// <summary>
    /// _mine and _refinery persist across cycles so RoomCheck can reuse them. _scrap is set only by
    /// MaintenanceCheck and read by ScrapAll.
    /// </summary>
    private StarSystem? _mine, _refinery, _scrap;

    public MinePlanner() : base(2)
    {
    }

    protected override Clone K { get; } = new(
        SystemRole.Mine,
        ManufacturingKind.Construction,
        ProductionPlanner.YardsOf,
        ProductFilter.ConstructionYard,
        1,
        x => x.ConstructionSlot,
        x => x.ConstructionYards,
        r => r.AnyConstructionRole || r.Unrest,
        ProductionPlanner.YardsOf,
        ProductionPlanner.FreeSlotsOf,
        3,
        100,
        r => r.ConstructionMaintenance,
        TurnByDistance: true,
        BothSectorLists: true);

    public override Command? Step(GameState game, ComputerController controller)
    {
        if (Status != AreaStatus.Active)
        {
            Done = true;
            return null;
        }
        var m = controller.Model;
        var side = controller.Side;

        if (Phase == 0)
        {
            var site = Recheck(m);
            if (site != null)
            {
                _manager = ProductionPlanner.ManagerOf(site.System, ManufacturingKind.Construction);
                // A refinery phase is chosen when refineries do not outnumber mines, so 2
                // refineries and 3 mines give 1003.
                Phase = m.Refineries <= m.Mines ? 1003 : 1002;
                State = Check;
            }
            else
            {
                Phase = FacilityPhase;
                State = FacilityCheck;
            }
            return null;
        }
        if (Phase == FacilityPhase)
        {
            return State switch
            {
                FacilityCheck => MaintenanceCheck(m, FacilityCheckScrap, 100),
                FacilityCheckScrap => ScrapAll(m, side, 100),
                _ => Facility(m, side),
            };
        }

        // Any phase other than 1003 is handled as the mine phase.
        bool refinery = Phase == 1003;
        // After state 8, any other state, including 9, issues the build order and finishes.
        return State switch
        {
            Check => MaintenanceCheck(m, CheckScrap, 3),
            CheckScrap => ScrapAll(m, side, 3),
            3 => RoomCheck(m, side),
            4 => Role(m, side),
            8 => Place(side),
            _ => Order(side),
        };

        Command? RoomCheck(WorldModel m, Owner side)
        {
            // Keeps the current site while it is still a calm site of the wanted kind. Otherwise
            // it takes the nearest flagged site, then the nearest system with free energy for a
            // refinery or free raw material for a mine.
            var site = m.Record(refinery ? _refinery : _mine) is { } current
                && (refinery ? current.RefinerySite : current.MineSite)
                && Calm(current)
                    ? current
                    : Near(m, x => refinery ? x.RefinerySite : x.MineSite,
                        r => refinery ? r.RefinerySite : r.MineSite)
                    ?? Near(m, x => refinery ? x.HasFreeEnergy : x.HasFreeRawMaterial,
                        r => refinery ? r.HasFreeEnergy : r.HasFreeRawMaterial);
            if (site == null)
            {
                Finish();
                return null;
            }
            if (refinery)
            {
                _refinery = site.System;
            }
            else
            {
                _mine = site.System;
            }
            State = 4;
            return null;
        }

        Command? Role(WorldModel m, Owner side)
        {
            // State moves to 8 first, so the retarget follows whether or not anything is scrapped.
            State = 8;
            var node = refinery ? _refinery : _mine;
            var system = m.Systems[node!];
            var scrapped = new List<GameObject>();
            // Each kind the site holds no role for has its facility family scrapped there.
            foreach (var kind in new[] { ManufacturingKind.Ship, ManufacturingKind.Training, ManufacturingKind.Construction })
            {
                if (!ProductionPlanner.HasRoleFor(system, kind))
                {
                    scrapped.AddRange(Usable(m, node!, [ProductionPlanner.FamilyOf(kind)]));
                }
            }
            return scrapped.Count > 0
                ? Urgent(Scrap(side, scrapped))
                : null;
        }

        Command? Place(Owner side)
        {
            if (_manager == null)
            {
                Finish();
                return null;
            }
            State = 9;
            return Urgent(new Command(CommandType.Retarget, side)
            {
                Targets = [(_manager, 0)],
                ArgRef = refinery ? _refinery : _mine,
            });
        }

        Command? Order(Owner side)
        {
            // Uses the same product ids as ConstructionPlanner's state 6, always with a count of
            // one.
            Finish();
            return new Command(CommandType.BuildFacility, side)
            {
                Targets = [(_manager!, 0)],
                Fields = [refinery ? 0x2D000002u : 0x2C000001u, 1u],
            };
        }
    }

    /// <summary>The nearest site, by sector first and then by system.</summary>
    private AiSystem? Near(WorldModel m, Func<AiSector, bool> sectorBit, Func<AiSystem, bool> systemBit)
        => _manager == null
            ? null
            : SectorThenSystem(
                () => [m.SectorDistanceList(_manager, sectorBit, 2)],
                x => [m.SystemDistanceList(x, _manager,
                    r => systemBit(r) && !r.Unrest, 2)]);

    /// <summary>
    /// When maintenance demand outruns capacity, picks a held system without a role whose
    /// facilities are to be scrapped.
    /// </summary>
    private Command? MaintenanceCheck(WorldModel m, int found, int next)
    {
        // A scrap target is sought only while demand exceeds capacity. Sectors with all three slot
        // types are ranked by yards, shipyards and training facilities, then owned role-free
        // systems are ranked the same way.
        _scrap = m.MaintenanceCapacity < m.MaintenanceDemand
            ? SectorThenSystem(
                () =>
                [
                    m.SectorList(x => x.ShipyardSlot && x.TrainingSlot && x.ConstructionSlot,
                        x => x.ConstructionYards, 1),
                    m.SectorList(x => x.ShipyardSlot && x.TrainingSlot && x.ConstructionSlot,
                        x => x.Shipyards, 1),
                    m.SectorList(x => x.ShipyardSlot && x.TrainingSlot && x.ConstructionSlot,
                        x => x.TrainingFacilities, 1),
                ],
                x =>
                [
                    m.SystemList(x, r => r.Own && !r.HasRole, r => r.ConstructionYards, 1),
                    m.SystemList(x, r => r.Own && !r.HasRole, r => r.Shipyards, 1),
                    m.SystemList(x, r => r.Own && !r.HasRole, r => r.TrainingFacilities, 1),
                ])?.System
            : null;
        // A found system routes to the scrap state; otherwise the chain skips straight to next.
        State = _scrap == null
            ? next
            : found;
        return null;
    }

    private Command? ScrapAll(WorldModel m, Owner side, int next)
    {
        State = next;
        // MaintenanceCheck routes here only after setting _scrap.
        var scrapped = Usable(m, _scrap!, [40, 41, 42]);
        return scrapped.Count > 0
            ? Urgent(Scrap(side, scrapped))
            : null;
    }
}
