/*
 * An immutable record holding a unit type's role scores, main role, maintenance and flags.
 */
using OpenSWR.Data;

namespace OpenSWR.Sim.Ai;

public sealed record UnitRoles(uint Type, UnitKind Kind, int Maintenance, IReadOnlyDictionary<UnitRole, double> Scores, UnitRole Main, bool Interdictor, bool NeedsCarrier, bool Dominated)
{
    /// <summary>
    /// A role with no score reads as 0.0 instead of throwing.
    /// </summary>
    public double this[UnitRole r] => Scores.TryGetValue(r, out double s) ? s : 0.0;
}
