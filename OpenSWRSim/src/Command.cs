namespace OpenSWR.Sim;

/// <summary>
/// A player command with its targets and arguments. Serial and Sequence are set after construction.
/// </summary>
public sealed class Command(int type, Owner side)
{
    public int Type { get; } = type;
    public Owner Side { get; } = side;
    public List<(GameObject Target, int ForceKind)> Targets { get; init; } = [];
    public GameObject ArgRef { get; init; }
    public uint ArgInt { get; init; }
    public uint[] Fields { get; init; } = [];
    public List<GameObject> Decoys { get; init; } = [];
    public uint Serial { get; set; }
    public uint Sequence { get; set; }
    public string Text { get; init; }
}

/// <summary>
/// The command types (<see cref="Command.Type"/>) the simulation and the computer players issue.
/// </summary>
public static class CommandType
{
    public const int Scrap = 512, Move = 513;
    /// <summary>Production orders, one per manufacturing kind: Fields holds the product and the count.</summary>
    public const int BuildFacility = 528, BuildShip = 529, BuildTraining = 530;
    /// <summary>Points a manager at the place it builds for (ArgRef).</summary>
    public const int Retarget = 532;
    public const int Bombard = 544;
    public const int MissionCreate = 576;
    /// <summary>Ends a mission that stands at phase 8.</summary>
    public const int EndMission = 592;
}

public readonly record struct OrderResult(int Category, int Code)
{
    /// <summary>
    /// Success means exact equality with category 1 and code -1.
    /// </summary>
    public static readonly OrderResult Ok = new(1, -1);
    public bool Success => this == Ok;
}
