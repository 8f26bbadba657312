/*
 * Wraps battle-engine units and groups with the tactical layer's own state. TacticalUnit forwards
 * side, type, state, hull and shield reads to its BattleEngine.Unit and adds position, facing,
 * tractor and timer fields. TacticalGroup wraps a BattleEngine.Group with its member list,
 * navigation points and separate UI-facing lists. A group can point at a TacticalMission, whose
 * Status is derived from two flags.
 */
namespace OpenSWR.Sim;

public class TacticalMission
{
    internal int Scratch;
    internal bool Done;
    internal bool Started;
    internal bool Hooked;

    internal TacticalMission(int number) => Number = number;

    public int Number { get; }
    /// <summary>
    /// Started is checked first, so a mission with both Started and Done set reports 1. Done alone
    /// gives 2, and neither flag gives 0.
    /// </summary>
    public int Status => Started ? 1 : Done ? 2 : 0;
}

public sealed class TacticalUnit
{
    internal TacticalGroup UiGroupKey;
    internal double SavedHull;
    internal double SavedShield;
    internal double TractorRange;
    internal TacticalUnit Held;
    internal bool TractorPending;
    internal double RepairTimer;
    internal double DamageControl;
    internal bool InWorld;
    internal double TractorPower;
    internal double Floor;
    internal double Ceiling;
    internal bool Blocked;
    internal double SideTimer;
    internal int OverrideIndex;
    internal double JumpTimer;

    public int Recovery { get; internal set; }

    /// <summary>
    /// Backs the read-only HeldBy view, so callers see later changes to this list. Held likewise
    /// backs Holding.
    /// </summary>
    internal List<TacticalUnit> Holders { get; } = [];

    internal TacticalUnit(BattleEngine.Unit u) => U = u;

    internal BattleEngine.Unit U { get; }
    public GameObject Object => U.Object;
    public int Side => U.Side;
    public bool Fighter => U.Type == 1;
    public int TypeIndex => U.TypeIndex;
    public int State => U.State;
    public double Hull => U.Hull;
    public double HullMax => U.HullMax;
    public double Shield => U.Shield;
    public double ShieldMax => U.ShieldMax;
    public V3 Position { get; set; }
    public V3 Previous { get; internal set; }

    /// <summary>
    /// Only the horizontal components are exposed. Setting (0.6, 0.8) stores Facing as (0.6, 0,
    /// 0.8), discarding any earlier Y.
    /// </summary>
    public (double X, double Z) Heading
    {
        get => (Facing.X, Facing.Z);
        set => Facing = new V3(value.X, 0, value.Z);
    }

    public TacticalGroup Group { get; internal set; }

    public TacticalGroup UiGroup
    {
        // A null key falls through the ?? to true and yields null, as does a group marked Deleted.
        // Callers therefore get null rather than a deleted group.
        get => !(UiGroupKey?.Deleted ?? true) ? UiGroupKey : null;
        internal set => UiGroupKey = value;
    }

    /// <summary>
    /// Checks the four arcs 0 through 3, and one arc with positive capacity is enough.
    /// </summary>
    public bool Armed => Enumerable.Range(0, 4).Any(a => U.ArcCapacity(a) > 0);

    public bool Active => U.State is 2 or 4 or 6;

    public bool Hidden { get; internal set; }
    public GameObject Carrier => U.Carrier?.Object;
    public TacticalUnit Holding => Held;
    public IReadOnlyList<TacticalUnit> HeldBy => Holders;
    public int CritTotal { get; internal set; }
    public int Key { get; internal set; }
    public V3 Facing { get; set; }
    public double HalfHeight { get; internal set; }
    public double Size { get; internal set; }
    public V3 Box { get; internal set; }
    public double TurnRate { get; internal set; }
    public V3 DesiredFacing { get; internal set; }
    public V3 Desired { get; internal set; }
    public V3 Velocity { get; internal set; }
}

public sealed class TacticalGroup
{
    internal Navigator Nav;
    internal bool Hold;
    internal bool Notified;
    internal double Orbit;

    public TacticalMission Object { get; internal set; }

    internal TacticalGroup(BattleEngine.Group g, int side, int colour) => (G, Side, Colour) = (g, side, colour);

    internal BattleEngine.Group G { get; }
    public IReadOnlyList<TacticalUnit> Units => Members;

    internal List<TacticalUnit> Members { get; } = [];
    internal List<TacticalUnit> More { get; } = [];
    internal List<TacticalNavPoint> NavPoints { get; } = [];
    public IReadOnlyList<TacticalNavPoint> Waypoints => NavPoints;
    /// <summary>
    /// Without a Navigator, the group reports V3.Zero and formation 0 instead of failing on null.
    /// </summary>
    public V3 NavPoint => Nav?.Point ?? V3.Zero;
    public int Formation => Nav?.Kind ?? 0;
    public int Side { get; }

    public int Colour { get; }
    public bool Fighters => G.Formation;
    public int Mission { get; internal set; }
    public TacticalUnit SimLeader { get; internal set; }
    public TacticalUnit UiLeader { get; internal set; }
    public bool Deleted { get; internal set; }
    /// <summary>
    /// Both modes start at 2. Tactic reports RequestedMode, not AppliedMode.
    /// </summary>
    internal int RequestedMode = 2;
    internal int AppliedMode = 2;
    internal RangeBand Range = new(2);
    internal readonly List<TacticalUnit> UiMemberList = [];
    internal readonly List<TacticalUnit> UiTargetList = [];
    internal readonly List<TacticalNavPoint> UiNavList = [];
    public IReadOnlyList<TacticalUnit> UiMembers => UiMemberList;
    public IReadOnlyList<TacticalUnit> UiTargets => UiTargetList;
    /// <summary>
    /// Exposes NearestList, which is declared just below.
    /// </summary>
    public IReadOnlyList<TacticalUnit> NearestEnemy => NearestList;
    internal readonly List<TacticalUnit> NearestList = [];
    public IReadOnlyList<TacticalNavPoint> UiNav => UiNavList;
    public int UiMission { get; internal set; }
    public int Tactic => RequestedMode;
}
