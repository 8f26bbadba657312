/*
 * Describes one fleet task with a fixed Type, a mutable State and the fleets involved. It also
 * holds an optional strike value and site, a set of visited systems, and ten strength figures
 * named like FleetOp's counters. FleetOp reports this Type through TaskKind.
 */
using System.Collections.Generic;
using OpenSWR.Data;

namespace OpenSWR.Sim.Ai;

public sealed class FleetTask
{
    public FleetTask(int type)
    {
        Type = type;
        // Created empty once; as a HashSet it holds each system at most once, however often it is
        // added.
        Visited = new HashSet<StarSystem>();
    }
    public int Type { get; }
    public int State { get; set; }
    public AiFleet? Fleet { get; set; }
    public AiFleet? Start { get; set; }
    public uint? Strike { get; set; }
    public StarSystem? Site { get; set; }
    public HashSet<StarSystem> Visited { get; }
    public int Firepower { get; set; }
    public int AntiFighterFirepower { get; set; }
    public int TroopCapacity { get; set; }
    public int FighterCapacity { get; set; }
    public int DeathStars { get; set; }
    public int Bombardment { get; set; }
    public int Interdictors { get; set; }
    public int Troops { get; set; }
    public int Fighters { get; set; }
    public int AntiFighters { get; set; }
}
