using OpenSWR.Data;

namespace OpenSWR.Sim;

/// <summary>One nav point: its key, the set it came from, its position and layer.</summary>
public sealed class TacticalNavPoint
{
    internal TacticalNavPoint(int key, int set, V3 position, int layer) => (Key, Set, Position, Layer) = (key, set, position, layer);
    public int Key { get; }
    /// <summary>Which set this point came from.</summary>
    public int Set { get; }
    public V3 Position { get; }
    public int Layer { get; }
    /// <summary>
    /// Each point starts hidden until internal code clears the flag.
    /// </summary>
    public bool Hidden { get; internal set; } = true;
}
