/*
 * Holds one character assignment. Its Type code decides which agent capability CanBe checks and
 * which order number Command returns. The mutable flags and the Target, Character, Flagship,
 * Gather and Owner links carry state that other code sets.
 */
namespace OpenSWR.Sim.Ai;

public sealed class CharacterOp(int key, int type)
{
    private const int C_SOA_DEFENDER = 1;
    private const int C_SOA_ADMIRAL = 3;
    private const int C_SOA_ATTACKER = 4;
    private const int C_SOA_COMMANDER = 5;

    private const int C_ORD_NULL = 0;
    private const int C_ORD_ADD_COMMANDER = 609;
    private const int C_ORD_ADD_ADMIRAL = 610;
    private const int C_ORD_PATROL = 611;

    public int Key { get; } = key;
    public int Type { get; } = type;
    public int State { get; set; }
    public bool Assigned { get; set; }
    public bool TargetValid { get; set; }
    public bool KindIssued { get; set; }
    public bool AtShip { get; set; }
    public bool Waiting { get; set; }
    public bool Retired { get; set; }
    public StarSystem? Target { get; set; }
    public AiAgent? Character { get; set; }
    public AiShip? Flagship { get; set; }
    public StarSystem? Gather { get; set; }
    public int Priority { get; set; }

    /// <summary>
    /// Any Type other than admiral or commander, including defender and attacker, is checked
    /// against the General capability.
    /// </summary>
    public bool CanBe(AiAgent a) => Type switch
    {
        C_SOA_ADMIRAL => a.Can.Admiral,
        C_SOA_COMMANDER => a.Can.Commander,
        _ => a.Can.General,
    };

    public FleetOp? Owner { get; set; }
    /// <summary>
    /// Defender and attacker both issue the patrol order, and any unlisted Type gives order 0.
    /// </summary>
    public int Command => Type switch
    {
        C_SOA_DEFENDER or C_SOA_ATTACKER => C_ORD_PATROL,
        C_SOA_ADMIRAL => C_ORD_ADD_ADMIRAL,
        C_SOA_COMMANDER => C_ORD_ADD_COMMANDER,
        _ => C_ORD_NULL,
    };
}
