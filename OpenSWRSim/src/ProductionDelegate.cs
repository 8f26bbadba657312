/*
 * Plans, across calls to Run, one facility build by an idle construction yard: SOURCE (1) finds
 * the yard, TARGET (2) chooses the facility and a nearby own system, BUILD (3) retargets the yard,
 * and the last step (4) orders the build. Producer, Target and Product carry these choices between
 * calls, and a null return means the plan is still in progress.
 */
namespace OpenSWR.Sim;

using OpenSWR.Sim.Ai;

/// <summary>Has an idle construction yard build a mine (when mines lag behind refineries) or a refinery
/// in a nearby own system with free energy.</summary>
public sealed class ProductionDelegate : DelegatedPlanner
{
    public ProductionDelegate() : base(Advisor.Production) { }

    protected override Command? Run(GameState game, AdvisorModel m)
    {
        Owner side = m.Side;
        switch (Machine)
        {
            case 1: // SOURCE
                var srcList = m.Sectorwise(
                    x => x.IdleConstruction && x.NoReservedConstruction,
                    AdvisorSectorValue.ConstructionYards,
                    2);
                // The first pick selects a sector, which then scopes the system search on the next
                // statement.
                Producer = AdvisorModel.Pick([srcList]);
                Producer = AdvisorModel.Pick([
                    m.Systemwise(Producer,
                        r => r.IdleConstruction && r.Own && !r.ReservedConstruction,
                        AdvisorValue.ConstructionYards,
                        2)]);
                {
                    StarSystem? s = System(Producer);
                    if (s == null) return Fail();
                    ManufacturingManager? src = m.Manager(game, s, ManufacturingKind.Construction);
                    if (src == null) return Fail();
                    // Producer now holds the construction manager, which later states require
                    // through their Kind checks.
                    Producer = src;
                    Machine = 2;
                    return null; // stay
                }
            case 2: // TARGET
                // With 3 mines and 4 refineries this is true and a mine is chosen; with equal
                // counts a refinery is chosen.
                bool mine = m.Mines < m.Refineries;
                Product = mine ? 0x2C000001u : 0x2D000002u;
                GameObject? near = Producer as GameObject;
                // A mine site also needs free raw material, while a refinery site only needs free
                // energy.
                var tgtList = m.SectorsNear(game, near,
                    x => x.FreeEnergy && (!mine || x.FreeRaw),
                    2);
                Target = AdvisorModel.Pick([tgtList]);
                // Several candidate lists are offered: systems near the yard, then systems ranked
                // by shipyards, by training facilities and by construction yards, all under the
                // same filter.
                Target = AdvisorModel.Pick([
                    m.SystemsNear(game, Target, near,
                        r => r.FreeEnergy && (!mine || r.FreeRaw) && r.Own && !r.Blockade,
                        2),
                    m.Systemwise(Target,
                        r => r.FreeEnergy && (!mine || r.FreeRaw) && r.Own && !r.Blockade,
                        AdvisorValue.Shipyards,
                        2),
                    m.Systemwise(Target,
                        r => r.FreeEnergy && (!mine || r.FreeRaw) && r.Own && !r.Blockade,
                        AdvisorValue.TrainingFacilities,
                        2),
                    m.Systemwise(Target,
                        r => r.FreeEnergy && (!mine || r.FreeRaw) && r.Own && !r.Blockade,
                        AdvisorValue.ConstructionYards,
                        2)]);
                if (Target is not AdvisorSystem) return Fail();
                Machine = 3;
                return null; // stay
            case 3: // BUILD
            {
                StarSystem? tgt = System(Target);
                var src = Producer as ManufacturingManager;
                // Checks are repeated because Target and Producer are stored across calls and may
                // no longer resolve.
                if (tgt == null || src == null || src.Kind != ManufacturingKind.Construction) return Fail();
                Machine = 4;
                Done = true;
                Priority++;
                return new Command(CommandType.Retarget, side)
                {
                    Targets = [(src, 0)],
                    ArgRef = tgt
                };
            }
            case 4: // ORDER
                Machine = 0;
                Done = true;
                {
                    var src = Producer as ManufacturingManager;
                    if (src == null || src.Kind != ManufacturingKind.Construction) return null;
                    // The build order asks for exactly one facility of the product chosen in
                    // TARGET.
                    return new Command(CommandType.BuildFacility, side)
                    {
                        Targets = [(src, 0)],
                        Fields = [Product, 1]
                    };
                }
            default:
                // Any other value, including 0 after a completed plan, restarts at SOURCE.
                Machine = 1;
                return null;
        }
    }
}
