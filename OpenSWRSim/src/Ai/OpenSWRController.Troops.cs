/*
 * Records for logging a troop's move on a given day and for summarising troop requirements per
 * star system.
 */
namespace OpenSWR.Sim.Ai;



public sealed partial class OpenSWRController
{
    public sealed record TroopMove(int Day, uint Troop, uint From, string Step);

    internal sealed record TroopNeeds(int Total, Dictionary<StarSystem, int> Defend, Dictionary<StarSystem, int> Attack)
    {
        /// <summary>
        /// Shared empty value with a total of zero and no systems.
        /// </summary>
        public static readonly TroopNeeds None = new(0,
            new Dictionary<StarSystem, int>(),
            new Dictionary<StarSystem, int>());
    }
}
