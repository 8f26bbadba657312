using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>Group I — mission fields shared by characters and tasks.</summary>
public class Agent : GameObject
{
    /// <summary>
    /// The array is fixed at eight entries; Skills cannot be swapped for a new array, only its
    /// entries changed.
    /// </summary>
    public int[] Skills { get; } = new int[8];   // player / dark jedi skills

    public Agent(uint type, Owner owner, uint id) : base(type, owner, id) { }

    public Mission Mission { get; set; }
    public bool OnMission { get; set; }
    public bool ResignRequest { get; set; }
    public bool ResignOnInjury { get; set; }
    public bool RemoveRequest { get; set; }
    /// <summary>
    /// Removed becomes true if either a resignation or a removal request is set, so clearing only
    /// one of them does not undo it.
    /// </summary>
    public bool Removed => ResignRequest || RemoveRequest;
    public bool Adrift { get; set; }
    public bool IsDecoying { get; set; }
    public GameObject? ParentAtMission { get; set; }   // fleet or facility
    public StarSystem? LocationAtMission { get; set; }
}
