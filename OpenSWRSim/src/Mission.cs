/*
 * Holds one mission as a game object: its record, team lists, targets, phase and two status
 * values. Setting either status to a new nonzero value first snapshots the leader, first team
 * member and place, so the report fields keep those as they stood at that change. Each change is
 * pushed to the optional fact sink as a view message.
 */
namespace OpenSWR.Sim;
using OpenSWR.Data.Dat;

/// <summary>Mission phases by name.</summary>
public static class Phase
{
    /// <summary>The task phase (8), where a mission does its work; only here an end order takes it.</summary>
    public const int Complete = 8;
}

public sealed class Mission : GameObject
{
    int _taskStatus, _completionStatus;
    public MissionRecord Record { get; }
    public Mission(MissionRecord record, uint id) : base(record.Common.Ref, Owner.None, id) => Record = record;
    public uint Kind => Family.Of(Type);
    public uint UserId { get; init; }
    /// <summary>
    /// Setting the same value does nothing. The fact is recorded before the field is written, so it
    /// carries both old and new status: 0 to 3 records (96, Ref, 0, 3). Clearing to 0 skips the
    /// snapshot and leaves the earlier report fields in place.
    /// </summary>
    public int TaskStatus { get => _taskStatus; set { if (value == _taskStatus) return; if (value != 0) Snapshot(); FactSink?.Record(96, Ref, _taskStatus, value); _taskStatus = value; FactSink?.ViewMessage(496, this); } }
    internal GameState? FactSink { get; init; }
    public int CompletionStatus { get => _completionStatus; set { if (value == _completionStatus) return; if (value != 0) Snapshot(); _completionStatus = value; FactSink?.ViewMessage(497, this); } }
    public Agent? ReportLeader { get; private set; }
    public Agent? ReportMember { get; private set; }
    public GameObject? ReportPlace { get; private set; }
    /// <summary>
    /// The place comes from members that are not destroyed and not captured characters, taken in
    /// Key order. Each one's container chain is climbed to the first star system or fleet, and the
    /// first member that reaches one wins; the place is null if none does.
    /// </summary>
    void Snapshot()
    {
        var l = Leader; var m = Team.FirstOrDefault(); ReportLeader = l; ReportMember = m;
        ReportPlace = Members.Where(x => !x.Destroyed && x is not Character { Captured: true }).OrderBy(x => x.Key)
            .Select(x => { var p = x.Container; while (p is not null and not StarSystem and not Fleet) p = p.Container; return p; })
            .FirstOrDefault(p => p != null);
    }
    public int Phase { get; set; }
    public int LastPhase { get; set; }
    public bool Ready { get; set; }
    public bool ImpliedTeam { get; init; }
    public bool Mandatory { get; init; }
    public GameObject? Origin { get; set; }
    public GameObject? Objective { get; set; }
    public GameObject? TargetKey { get; set; }
    public GameObject? TargetLocation { get; set; }
    public Agent? Leader { get; set; }
    public List<Agent> Team { get; } = [];
    public List<Agent> Decoys { get; } = [];
    public List<Agent> Captured { get; } = [];
    public IEnumerable<Agent> Members => Team.Concat(Decoys).Concat(Captured);
    public Character? Recruited { get; set; }
    public Character? Teacher { get; set; }
    public int StartDay { get; set; }
    public int Accumulator { get; set; }
    public int LevelsGained { get; set; }
    public EncounterCodes Encounters { get; set; }
}
