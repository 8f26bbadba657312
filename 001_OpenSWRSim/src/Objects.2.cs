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

public readonly record struct OrderResult(int Category, int Code)
{
    /// <summary>
    /// Success means exact equality with category 1 and code -1.
    /// </summary>
    public static readonly OrderResult Ok = new(1, -1);
    public bool Success => this == Ok;
}
