using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>
/// A read-only wait-list entry as the UI sees it: the facility and its
/// wait counter. The wall-clock ETA is computed from the counter by the
/// UI layer.
/// </summary>
public readonly record struct WaitEntry(Facility Facility, int Counter);

/// <summary>
/// Per-side resources and policy: sixty holders outside the staggered walk,
/// the active side's first twenty carrying policy and scheduler state.
/// </summary>
public sealed class SideState
{
    public SideState(uint sdRef)
    {
        Ref = sdRef;
        // Speed starts at 1 rather than 0, and both wait lists start empty rather than null.
        Speed = 1;
        RefineryWaitList = new();
        ManufacturingWaitList = new();
    }

    public uint Ref { get; }
    public int MaintenanceCapacity { get; set; }
    public int MaintenanceAllocated { get; set; }
    // unit building parameters
    public int Demand { get; set; }
    public bool Exceeded { get; set; }
    public int Speed { get; set; }

    // economy / PRM balancing
    public int RawStock { get; set; }
    public int RefinedStock { get; set; }
    // wait lists (refinery and manufacturing queues out of stock)
    public List<WaitEntry> RefineryWaitList { get; }
    public List<WaitEntry> ManufacturingWaitList { get; }

    // research (points accumulate in float in the original; integer here)
    public Owner Owner => SdRef.IndexOf(Ref) == 15 ? Owner.Alliance : Owner.Empire;
    /// <summary>
    /// The three research arrays run in parallel, so index k means the same research line in each
    /// one.
    /// </summary>
    public int[] ResearchPoints { get; } = new int[3];
    public int[] ResearchOrder { get; } = new int[3];
    public bool[] ResearchExhausted { get; } = new bool[3];
    /// <summary>The victory-percentage differential table's design scale.</summary>
    public int CostScale { get; set; } = 100;
    /// <summary>
    /// Whether this side's recruitment has run (or cannot run) and will not
    /// run again — secret kinds, lock at any condition, kinds absent from
    /// the configuration, and emperor kinds once the emperor is dead.
    /// </summary>
    public bool RecruitmentDone { get; set; }
}
