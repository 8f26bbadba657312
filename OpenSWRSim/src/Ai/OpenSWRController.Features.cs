/*
 * Adds a nested enumeration of named features to the partial controller class, giving the
 * controller's other parts one shared set of feature identifiers.
 */
using OpenSWR.Data;

namespace OpenSWR.Sim.Ai;

public sealed partial class OpenSWRController : Controller
{
    /// <summary>
    /// Members take implicit integer values from zero in declaration order, so inserting or
    /// reordering entries changes any stored numeric values.
    /// </summary>
    public enum Feature { Experience, LateEconomy, Fighters, Watch, Predict, PredictBattle, DoctrineProduction, DoctrineGather, DoctrineTroops, DoctrineDefence, DoctrineFighterYard, EconomyFirst, Recruit, CovertExperience, Teams, Intel, Agents, Decoys, ExploreTrial, ExplorePrior, PoolUseful, EspionageIdle, TroopFit, Swarm, LandGate, Hold, Holdable, Pacify, Guard, Hunt, Siege, HuntStill, Bombard, Wings, Cascade, RimFirst }
}
