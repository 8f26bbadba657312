/*
 * Immutable record that pairs a named phase with five numeric production figures, one for each
 * force category.
 */
namespace OpenSWR.Sim.Ai;


public sealed partial class OpenSWRController
{
    internal sealed record ProductionPlan(
        string Phase,
        double Troops,
        double CapitalShips,
        double Fighters,
        double SpecialForces,
        double Defence);
}
