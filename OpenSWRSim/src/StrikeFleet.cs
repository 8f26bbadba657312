/*
 * Groups a Fleet with a SideSet and its Ships and Aboard object lists.
 */
using OpenSWR.Data;
using System.Collections.Generic;

namespace OpenSWR.Sim;

public sealed record StrikeFleet(
    Fleet Fleet,
    SideSet Live,
    List<GameObject> Ships,
    List<GameObject> Aboard
);
