/*
 * Nested controller types for covert operations: a shared empty CovertKnown and a value record
 * describing one planned operation.
 */
namespace OpenSWR.Sim.Ai;


public sealed partial class OpenSWRController
{
    public sealed partial record CovertKnown
    {
        public static readonly CovertKnown None = new([ ], [ ], 0);
    }

    /// <summary>
    /// When omitted, Success defaults to -1, Decoys to null and Trial to false.
    /// </summary>
    internal readonly record struct Covert
    (
        uint Kind,
        GameObject Target,
        List<Agent> Team,
        double Worth, 
        double Success = -1, 
        List<Agent> Decoys = null,
        bool Trial = false
    )
    {
        /// <summary>The band of its success chance</summary>
        public int Band => OpenSWRController.Band(Success);
    }
}
