// Temporary signatures of BattleEngine and TacticalBattle, written elsewhere (branches battle and
// tactical). This file goes when their classes land.
namespace OpenSWR.Sim;

public static class BattleEngine
{
    public sealed class Unit
    {
        public GameObject Object => throw null!;
        public int Side => throw null!;
        public int Type => throw null!;
        public int TypeIndex => throw null!;
        public int State => throw null!;
        public double Hull => throw null!;
        public double HullMax => throw null!;
        public double Shield => throw null!;
        public double ShieldMax => throw null!;
        public Group Group => throw null!;
        public Unit? Carrier => throw null!;
        public IReadOnlyList<GameObject> Carried => throw null!;
        public double BaseSrr => throw null!;
        public double Wrr => throw null!;
        public double BaseSpeed => throw null!;
        public int ArcCapacity(int arc) => throw null!;
    }
    public sealed class Group
    {
        public bool Formation => throw null!;
        public List<Unit> Units => throw null!;
    }
    public static BattleResult Run(GameState game, StarSystem system) => throw null!;
    public static BattleResult Predict(GameState game, StarSystem board, int seed) => throw null!;
    public static double ShieldRate(Unit u) => throw null!;
    public static double WeaponRate(Unit u) => throw null!;
}

public sealed class TacticalBattle
{
    public TacticalBattle(GameState game, StarSystem system, Owner side) => throw null!;
    public bool Done => throw null!;
    public BattleResult Result() => throw null!;
}
