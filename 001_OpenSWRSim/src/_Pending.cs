// Temporary signatures of BattleEngine and TacticalBattle, written elsewhere (branches battle and
// tactical). This file goes when their classes land.
namespace OpenSWR.Sim;

public sealed class TacticalBattle
{
    public TacticalBattle(GameState game, StarSystem system, Owner side) => throw null!;
    public bool Done => throw null!;
    public BattleResult Result() => throw null!;
}
