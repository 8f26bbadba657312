/*
 * Plans, over successive calls of Run, troop training for an own system that lacks troops. Machine
 * steps through TARGET (2), SOURCE (1), ORDER (3), BUILD (4) and a last order step (5), one state
 * per call, returning null until a command is due. Target, Producer, Product and Count carry the
 * choices from one call to the next, and any failed check ends the plan through Fail.
 */
namespace OpenSWR.Sim;

using OpenSWR.Sim.Ai;

/// <summary>Trains troops to garrison an own system that is short of them, preferring a system in
/// uprising.</summary>
public sealed class GarrisonDelegate : DelegatedPlanner
{
    public GarrisonDelegate() : base(Advisor.Garrisons) { }

    protected override Command? Run(GameState game, AdvisorModel m)
    {
        Owner side = m.Side;
        switch (Machine)
        {
            case 2: // TARGET
                // The sector picked here becomes the scope for the system search on the next
                // statement, so Target briefly holds a sector before being narrowed to a system.
                Target = AdvisorModel.Pick([
                    m.Sectorwise(x => x.Uprising && x.TroopShortfall,
                        AdvisorSectorValue.UprisingShortfall,
                        1)]);
                Target = AdvisorModel.Pick([
                    m.Systemwise(Target, r => r.TroopShortfall && r.Own && r.Uprising && !r.Blockade,
                        AdvisorValue.TroopSurplus,
                        1)]);
                // When no uprising system qualifies, the search widens to any sector with a troop
                // shortfall, ranked by own systems instead of by uprising shortfall.
                if (Target is not AdvisorSystem)
                {
                    Target = AdvisorModel.Pick([
                        m.Sectorwise(x => x.TroopShortfall,
                            AdvisorSectorValue.OwnSystems,
                            2)]);
                    Target = AdvisorModel.Pick([
                        m.Systemwise(Target, r => r.TroopShortfall && r.Own && !r.Blockade,
                            AdvisorValue.TroopSurplus,
                            2)]);
                }
                if (Target is not AdvisorSystem) return Fail();
                Machine = 1;
                return null; // stay
            case 1: // SOURCE
            {
                // The trainer is searched for around the chosen target, so this state depends on
                // TARGET having run first.
                StarSystem? targetSystem = System(Target);
                Producer = AdvisorModel.Pick([
                    m.SectorsNear(game, targetSystem,
                        x => x.IdleTraining && x.NoReservedTraining,
                        2)]);
                Producer = AdvisorModel.Pick([
                    m.SystemsNear(game, Producer, targetSystem,
                        r => r.IdleTraining && r.Own && !r.ReservedTraining,
                        2)]);
                StarSystem? src = System(Producer);
                if (src == null) return Fail();
                ManufacturingManager? tr = m.Manager(game, src, ManufacturingKind.Training);
                if (tr == null) return Fail();
                // Producer is replaced by the training manager itself, which the BUILD and final
                // order states cast back to ManufacturingManager.
                Producer = tr;
                Machine = 3;
                return null; // stay
            }
            case 3: // ORDER
            {
                Count = 0;
                // Free upkeep room, e.g. capacity 10 and demand 7 give 3; zero or negative room
                // fails before any product is chosen.
                int space = m.MaintenanceCapacity - m.MaintenanceDemand;
                if (space <= 0) return Fail();
                // Target may hold either an AdvisorSystem or a StarSystem, so a StarSystem is
                // looked up in m.Systems; if it is absent, the criterion stays None.
                AdvisorSystem? arSys = Target as AdvisorSystem
                    ?? (Target is StarSystem s ? m.Systems.GetValueOrDefault(s) : null);
                Criterion crit = Criterion.None;
                int critGrade = 0;
                if (arSys is AdvisorSystem arTgt)
                {
                    // A calm system gets troops chosen for defense (grade 1); a system in uprising
                    // gets troops chosen for maintenance cost (grade 2).
                    if (!arTgt.Uprising) { crit = Criterion.TroopDefense; critGrade = 1; }
                    else { crit = Criterion.MaintenanceCost; critGrade = 2; }
                }
                Count = 1;
                (Product? pr, int cont) = WorldModel.PickProduct(
                    game, side, m.Catalogue, m.Rand, 41,
                    ProductFilter.DefenseTroop, crit, critGrade);
                Product = pr?.Type ?? 0;
                // Count stays 1 unless one unit costs more than the space allows; then it is space
                // / cont, so cont 5 with space 3 gives 0 and the plan fails, as it does when no
                // product is found.
                if (pr != null && cont != 0 && cont > space)
                    Count = space / cont;
                if (pr == null || Count <= 0) return Fail();
                Machine = 4;
                return null; // stay
            }
            case 4: // BUILD
            {
                StarSystem? tgt = System(Target);
                var src = Producer as ManufacturingManager;
                // State persists between calls, so target and trainer are checked again before the
                // retarget is issued.
                if (tgt == null || src == null || src.Kind != ManufacturingKind.Training) return Fail();
                Machine = 5;
                Done = true;
                Priority++;
                // The first of two commands: it aims the training manager at the target system,
                // and the next call sends the build order.
                return new Command(CommandType.Retarget, side)
                {
                    Targets = [(src, 0)],
                    ArgRef = tgt
                };
            }
            case 5: // ORDER
                Machine = 0;
                Done = true;
                {
                    var src = Producer as ManufacturingManager;
                    // Unlike earlier states, a lost producer here just yields no command, because
                    // Machine and Done are already set.
                    if (src == null || src.Kind != ManufacturingKind.Training) return null;
                    return new Command(CommandType.BuildTraining, side)
                    {
                        Targets = [(src, 0)],
                        Fields = [Product, (uint)Count]
                    };
                }
            default:
                // Any other value, including 0 after a finished plan, restarts at TARGET.
                Machine = 2;
                return null;
        }
    }
}
