using OpenSWR.Data;

namespace OpenSWR.Sim;

/// <summary>One ship's fighter hangar, held by its owner.</summary>
internal sealed class Hangar(BattleEngine.Unit owner)
{
    public BattleEngine.Unit Owner { get; } = owner;
    public int Places;
    public double Next;
    /// <summary>On deck and launchable.</summary>
    public readonly List<TacticalUnit> Launchable = [];
    /// <summary>
    /// Fighters move between these three lists; a unit is expected to sit in only one at a time.
    /// </summary>
    public readonly List<TacticalUnit> Landed = [];
    /// <summary>Launched and still in flight.</summary>
    public readonly List<TacticalUnit> InFlight = [];
}
