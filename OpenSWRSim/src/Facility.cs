/*
 * Holds one facility's processing state: the constructor fixes the processing rate from its record
 * and starts the facility idle at a 100 percent modifier, while the capacity, cycle, point and
 * wait fields are plain settable state.
 */
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>Facility tuning from the facility record (captured at creation).</summary>
public sealed class Facility : GameObject
{
    public Facility(uint type, Owner owner, uint id, int processingRate) : base(type, owner, id)
    {
        ProcessingRate = processingRate;
        Modifier = 100;
        State = FacilityState.Idle;
    }

    public int ProcessingRate { get; }
    /// <summary>
    /// True when the family part of the class id is 44 or 45; any other family gives false.
    /// </summary>
    public bool IsMineOrRefinery => Family.Of(Type) is 44 or 45;

    public int Capacity { get; set; }
    public int Allocated { get; set; }
    public int Modifier { get; set; }        // in percent
    public int CycleLength { get; set; }
    public FacilityState State { get; set; }
    public bool Suspended { get; set; }
    public bool PointPresent { get; set; }
    public bool PointProcessed { get; set; }
    public bool Processing { get; set; }
    public bool OnStartupCycle { get; set; }
    /// <summary>Week-boundary count at the last completion check.</summary>
    public int CompletionDay { get; set; }
    public int WaitCounter { get; set; }
}
