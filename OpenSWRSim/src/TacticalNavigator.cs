namespace OpenSWR.Sim;

/// <summary>One formation's state. Heading starts ahead (+Z) for a founder key below 1,000,000 and astern (-Z) otherwise.</summary>
internal sealed class Navigator(int kind, int founderKey)
{
    public int Kind = kind;
    /// <summary>
    /// The starting heading depends only on the founder key: below 1,000,000 faces +Z, anything
    /// else faces -Z.
    /// </summary>
    public V3 Heading = founderKey < 1_000_000 ? new V3(0, 0, 1) : new V3(0, 0, -1);
    public V3 Desired, Point, Previous, Velocity, LastMove, TurnRate;
    public TacticalUnit? Leader;
    public double GroupSpeed;
    /// <summary>Each unit's slot in the formation's frame.</summary>
    public readonly Dictionary<TacticalUnit, V3> Slots = [];
    public readonly Dictionary<TacticalUnit, V3> Overrides = [];
    /// <summary>Slot spacing.</summary>
    public double Spacing = 12;
    public int Count, MaxCount;
    public int Stuck;

    public V3 Slot(TacticalUnit u) => Slots.TryGetValue(u, out var s) ? s : V3.Zero;

    /// <summary>Rotate every slot and override about the Y axis.</summary>
    public void Rotate(double theta)
    {
        // Keys are copied with ToList first because assigning through the indexer while
        // enumerating the live key collection would throw.
        foreach (var u in Slots.Keys.ToList()) Slots[u] = Slots[u].RotateY(theta);
        foreach (var u in Overrides.Keys.ToList()) Overrides[u] = Overrides[u].RotateY(theta);
    }
}

/// <summary>One distance band and the value it yields.</summary>
internal sealed class RangeBand(int mode)
{
    public int Mode { get; } = mode;
    public double Distance = 5;
    public double Lo = 0, Hi = 5, Value;
}
