/*
 * Declares a nested record grouping a star system, its fleets and numeric counts.
 */
using System.Collections.Generic;

namespace OpenSWR.Sim.Ai;
public sealed partial class OpenSWRController : Controller
{
    /// <summary>
    /// Record equality compares Fleets by list reference, not by the listed objects.
    /// </summary>
    internal sealed record Incoming(StarSystem System, List<GameObject> Fleets, int Force, int Troops, int Days, int Defence, bool Hold);
}
