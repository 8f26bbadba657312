using OpenSWR.Data;

namespace OpenSWR.Sim.Ai;

/// <summary>
/// A playing agent's own mission operation: what he is for, who is
/// helping him, and how far it has gone.
/// </summary>
public sealed class MissionOp
{
    /// <summary>
    /// Team, Decoys and Finished are created once here and have no setters, so callers change them
    /// in place and never replace them. A reference held elsewhere always sees the current members.
    /// </summary>
    public MissionOp(int key, OpClass @class, Owner side)
    {
        // Key, Class and Side are fixed at construction. Changing an op's kind or side means
        // creating a new MissionOp.
        Key = key;
        Class = @class;
        Side = side;
        Team = new List<AiAgent>();
        Decoys = new List<AiAgent>();
        Finished = new HashSet<GameObject>();
    }

    public int Key { get; }
    public OpClass Class { get; }
    public Owner Side { get; }

    /// <summary>Step state: 0 initial, 1 need target, 2 targeted, 3 scored.</summary>
    public int State { get; set; }
    /// <summary>Team filled (sticky).</summary>
    public bool TeamComplete { get; set; }
    /// <summary>Decoys sent (sticky).</summary>
    public bool DecoysDone { get; set; }
    /// <summary>An origin system was found for the target (sticky).</summary>
    public bool StagingFound { get; set; }
    /// <summary>The agent has reached the origin system (sticky).</summary>
    public bool AtStaging { get; set; }
    /// <summary>A better target was found (sticky).</summary>
    public bool TargetFound { get; set; }
    /// <summary>The intended target turned out worthless.</summary>
    public bool ScoreZero { get; set; }
    /// <summary>The system yielded no intended target and left his attack area.</summary>
    public bool OutsideTheater { get; set; }
    /// <summary>Sticky retry failure.</summary>
    public bool GaveUp { get; set; }
    /// <summary>A "keep" was recorded, so the retire is skipped.</summary>
    public bool KeptMember { get; set; }
    /// <summary>Retire latch.</summary>
    public bool Retired { get; set; }
    /// <summary>Recall latch: the mission was called off.</summary>
    public bool Recall { get; set; }
    /// <summary>The per-frame review latch.</summary>
    public bool Review { get; set; }
    /// <summary>True while this entry is being evaluated. Rows that are running are unselectable.</summary>
    public bool Running { get; set; }
    /// <summary>The game's assignment.</summary>
    public Mission? Mission { get; set; }
    /// <summary>The op's target object.</summary>
    public GameObject? Objective { get; set; }
    /// <summary>System holding the next intended target.</summary>
    public StarSystem? Target { get; set; }
    /// <summary>System the agents must be in to run the op.</summary>
    public StarSystem? Staging { get; set; }
    /// <summary>The team.</summary>
    public List<AiAgent> Team { get; }
    /// <summary>Decoys.</summary>
    public List<AiAgent> Decoys { get; }
    /// <summary>Finished targets.</summary>
    public HashSet<GameObject> Finished { get; }
    /// <summary>Per-op failure count.</summary>
    public int Failures { get; set; }
    /// <summary>The sector marked for this op.</summary>
    public AiSector? Marked { get; set; }
    /// <summary>The op's temporary fleet-operation handle.</summary>
    public FleetOp? FleetOp { get; set; }
    /// <summary>The theater sector the op was raised in.</summary>
    public AiSector? Theater { get; set; }
    /// <summary>Dispatch order; not a table field.</summary>
    public int Priority { get; set; }
    /// <summary>Can a member fill one of this op's slots: assassination ops need assassination, all others abduction.</summary>
    public bool TeamCapability(AiAgent a)
        => Class.Family == 99u ? a.Can.Assassination : a.Can.Abduction;

    /// <summary>
    /// This depends only on Running. Sticky flags such as GaveUp, Retired or Recall do not make an
    /// entry unselectable, so a row stays pickable whenever it is not being evaluated.
    /// </summary>
    public bool Selectable => !Running;
}
