using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>
/// A character (hero, combat leader, dark jedi, force user, bounty hunter);
/// the class id tells which. Flags and fields the random filler never sets
/// are excluded.
/// </summary>
public sealed class Character : Agent
{
    public CharacterRecord Definition { get; }
    public Character(CharacterRecord definition, Owner owner)
        : base(definition.Common.Ref, owner, SdRef.IndexOf(definition.Common.Ref))
        { Definition = definition; State = Prisoners.Free; }
    /// <summary>
    /// Placed has no storage of its own, so clearing Created (for example through ClearFlags) also
    /// clears Placed.
    /// </summary>
    public bool Placed => Created;   // placed-at-start is set via Created

    public int ForceBonus { get; set; }
    /// <summary>
    /// Force is the sum of ForceRank and ForceBonus, so a negative bonus can bring it below the
    /// rank.
    /// </summary>
    public int Force => ForceRank + ForceBonus;
    public bool KnownJedi { get; set; }
    public bool JediPotential { get; set; }
    public int ForceRank { get; set; }
    public bool KnowsHeritage { get; set; }    // doubles the force rank as modifier
    public bool FinalBattleReady { get; set; } // "captured by bounty hunters"
    /// <summary>
    /// Both names share one stored flag; writing either changes the other.
    /// </summary>
    public bool CapturedByBountyHunters { get => FinalBattleReady; set => FinalBattleReady = value; }
    public int State { get; set; }
    public bool Captured { get; set; }
    public bool CanEscape { get; set; }
    public bool EscapeRequest { get; set; }
    public bool CanHeal { get; set; }
    public bool Healing { get; set; }
    public bool FastHeal { get; set; }
    public bool DagobahCompleted { get; set; }
    /// <summary>Unattributed-encounter pass: the key this character was
    /// attributed to (a dark jedi or force user).</summary>
    public Character? EncounterKey { get; set; }
    /// <summary>Last encounter-meter check tried, as year*12 + month.</summary>
    public uint EncounterSerial { get; set; }
    /// <summary>The force user this dark jedi's discovery meter targets.</summary>
    public Character? DiscoveredForceUser { get; set; }
    /// <summary>Keyed filler: agent's field sides flagged by cascades.</summary>
    public bool ForceActive { get; set; }
    /// <summary>
    /// Per-side hyperdrive modifier for the character's mission travel;
    /// null means the character holds no modifiers and the agent grants
    /// none.
    /// </summary>
    public int? MissionHyperdriveModifier { get; set; }
    /// <summary>
    /// Which stat block controls commanded tasks: 0 = standard skills
    /// (navy / leadership tasks), 1 = dark jedi abilities, 2 = force powers.
    /// </summary>
    public int CommandKind { get; set; }
    public GameObject? Captor { get; set; }
    public int Injury { get; set; }             // injury points
}
