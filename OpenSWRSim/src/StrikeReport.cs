/*
 * Describes a strike at a StarSystem on one Day: owners, start and end SideSets, fleets, contents
 * and flagged objects.
 */
using OpenSWR.Data;
using System.Collections.Generic;

namespace OpenSWR.Sim;

public sealed record StrikeReport(
    int Day,
    StarSystem System,
    bool Assault,
    Owner Attacker,
    Owner Defender,
    SideSet StartLive,
    SideSet EndLive,
    List<StrikeFleet> Fleets,
    List<GameObject> Contents,
    List<(GameObject Object, SideSet Side, bool Destroyed)> Destroyed
);
