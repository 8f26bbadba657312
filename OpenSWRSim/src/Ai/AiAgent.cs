/*
 * Wraps a game Agent with AI-side state: capability flags in an AgentCapabilities instance,
 * identity and op keys, status flags, and eight skill slots plus Force and Maintenance. Two reset
 * methods act independently. ClearUnkept resets only the transient status flags and Dirty.
 * ClearSkills zeroes the numeric skill data. Neither method touches the capability flags.
 */
using OpenSWR.Data;

namespace OpenSWR.Sim.Ai;

/// <summary>
/// Plain flags with no reset method, so whatever is set here stays until code assigns it again.
/// </summary>
public sealed class AgentCapabilities
{
    public bool Diplomacy { get; set; }
    public bool Rescue { get; set; }
    public bool Sabotage { get; set; }
    public bool Espionage { get; set; }
    public bool Abduction { get; set; }
    public bool Subdue { get; set; }
    public bool Assassination { get; set; }
    public bool DeathStarSabotage { get; set; }
    public bool Incite { get; set; }
    public bool Recon { get; set; }
    public bool Recruitment { get; set; }
    public bool ShipDesign { get; set; }
    public bool TroopTraining { get; set; }
    public bool FacilityDesign { get; set; }
    public bool Unused { get; set; }
    public bool Admiral { get; set; }
    public bool Commander { get; set; }
    public bool General { get; set; }
    public int SpecialForceKind { get; set; }
    /// <summary>
    /// Computed on every read, so it never goes out of step with the three command flags.
    /// </summary>
    public bool Commanding => Admiral || Commander || General;
}

public sealed class AiAgent
{
    public AiAgent(Agent agent)
    {
        Agent = agent;
        // Created once and exposed get-only, so capability changes are made in place on this same
        // instance.
        Can = new AgentCapabilities();
    }
    public Agent Agent { get; }
    public GameObject? Location { get; set; }
    public bool Dirty { get; set; }
    public int Key { get; set; }
    public int Side { get; set; }
    public int Owner { get; set; }
    public int MissionOpKey { get; set; }
    public int CharacterOpKey { get; set; }
    public int Priority { get; set; }
    public bool Own { get; set; }
    public bool Enemy { get; set; }
    public bool Major { get; set; }
    public bool Palpatine { get; set; }
    public bool MissionSent { get; set; }
    public bool Unassigned { get; set; }
    public bool SpecialForce { get; set; }
    public bool Character { get; set; }
    public bool VictoryCharacter { get; set; }
    public bool NotCompleted { get; set; }
    public bool Injured { get; set; }
    public bool Enroute { get; set; }
    public bool Captured { get; set; }
    public bool OnMission { get; set; }
    public bool ForceTrainee { get; set; }
    public bool ForceMaster { get; set; }
    public bool Disbandable { get; set; }
    public bool MandatoryMission { get; set; }
    public bool CommandKind1 { get; set; }
    public bool CommandKind2 { get; set; }
    public bool CommandKind3 { get; set; }
    public bool Specialist { get; set; }
    /// <summary>
    /// Because ClearUnkept clears all three command kinds, this reads false right after that reset.
    /// </summary>
    public bool HasCommandKind => CommandKind1 || CommandKind2 || CommandKind3;

    public AgentCapabilities Can { get; }

    /// <summary>
    /// Leaves Key, Side, Owner, both op keys, Priority, Location, Can and the
    /// Own/Enemy/Major/Palpatine/MissionSent/Unassigned/SpecialForce/Character/VictoryCharacter
    /// flags untouched.
    /// </summary>
    internal void ClearUnkept()
    {
        NotCompleted = false;
        Injured = false;
        Enroute = false;
        Captured = false;
        OnMission = false;
        ForceTrainee = false;
        ForceMaster = false;
        Disbandable = false;
        MandatoryMission = false;
        CommandKind1 = false;
        CommandKind2 = false;
        CommandKind3 = false;
        Specialist = false;
        Dirty = false;
    }

    /// <summary>
    /// Returns a reference, so `Skill(2) = 5` writes straight into the array; index must be 0 to 7
    /// or an IndexOutOfRangeException is thrown.
    /// </summary>
    public ref int Skill(int index) => ref _skills[index];

    public int Force { get; set; }
    public int Maintenance { get; set; }

    private readonly int[] _skills = new int[8];
    /// <summary>
    /// Writes through the Skill reference for each of the eight slots before zeroing Force and
    /// Maintenance.
    /// </summary>
    internal void ClearSkills()
    {
        for (var i = 0; i < 8; i++) Skill(i) = 0;
        Force = 0;
        Maintenance = 0;
    }
}
