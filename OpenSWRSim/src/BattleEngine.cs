using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>The automatic space battle: both sides' capital ships, death stars and fighter
/// squadrons in a system fire on each other in rounds until one side is gone, has withdrawn, or
/// the rounds run out. The outcome is the <see cref="BattleResult"/> that
/// <see cref="Combat.ApplyBattle"/> applies. The units are staged by <see cref="Units"/>, which
/// the tactical battle uses as well.</summary>
public static class BattleEngine
{
    /// <summary>The most rounds fought; a battle still open after them leaves both sides in the
    /// field.</summary>
    private const int Rounds = 20;

    /// <summary>One combatant: a capital ship (Type 0), a fighter squadron (1) or a death star (2).
    /// Side is 0 for the Alliance and 1 for the Empire. State 2 is fighting, 1 destroyed, 3
    /// withdrawn, and 0 not taking part (a unit of neither side). A squadron's hull is its fighters
    /// left. Crit holds the six critical levels of <see cref="GameObject.Critical"/>.</summary>
    public sealed class Unit
    {
        internal Unit(GameState game, GameObject o, Unit? carrier, Character? admiral)
        {
            var p = game.Params;
            var r = game.Definitions.Resolve(o.Type)!;
            int F(SdField f) => r.GetOrZero(f);
            Object = o;
            Carrier = carrier;
            Side = (int)o.Owner - 1;
            Type = Family.Of(o.Type) switch { >= 28 => 1, >= 24 => 2, _ => 0 };
            TypeIndex = BattleEngine.TypeIndex(game.Definitions, o.Type);
            State = o.Owner is Owner.Alliance or Owner.Empire ? 2 : 0;
            HullMax = Type == 1 ? F(SdField.SquadronSize) : F(SdField.Hull);
            Hull = HullMax - (Type == 1 ? o.SquadSizeDamage : o.HullDamage);
            Levels = p.General(2048);
            for (var k = 0; k < 6; k++) Crit[k] = o.Critical(k);
            ShieldMax = F(SdField.ShieldStrength);
            Shield = ShieldMax * Share(0);
            BaseSrr = F(SdField.ShieldRechargeRate);
            Wrr = F(SdField.WeaponRechargeRate);
            BaseSpeed = F(SdField.Speed);
            Drives = Type == 1 ? [0, 0] : [Combat.HyperdriveMax(game, o, 4), Combat.HyperdriveMax(game, o, 5)];
            Carried = [.. o.Contents.OfType<Character>()];
            // Arcs 0-3 are fore, port, aft and starboard, each with turbolasers, ion cannons and
            // laser cannons.
            SdField[][] arcs =
            [
                [SdField.ForeTurbolaser, SdField.ForeIonCannon, SdField.ForeLaserCannon],
                [SdField.PortTurbolaser, SdField.PortIonCannon, SdField.PortLaserCannon],
                [SdField.AftTurbolaser, SdField.AftIonCannon, SdField.AftLaserCannon],
                [SdField.StarboardTurbolaser, SdField.StarboardIonCannon, SdField.StarboardLaserCannon],
            ];
            for (var a = 0; a < 4; a++)
            {
                _arcs[a] = arcs[a].Sum(F);
                Ion += F(arcs[a][1]) * F(SdField.IonCannonAttackStrength);
                Laser += F(arcs[a][0]) * F(SdField.TurbolaserAttackStrength)
                    + F(arcs[a][2]) * F(SdField.LaserCannonAttackStrength);
            }
            // The fleet's admiral multiplies its fire as in a bombardment: whole multiples of
            // parameter 1537 on top of a base of 1.
            Lead = admiral is not null && admiral.Owner == o.Owner
                ? Missions.Enhanced(game, admiral, 6) / Math.Max(1, p.General(1537)) + 1 : 1;
        }

        public GameObject Object { get; }
        public int Side { get; }
        public int Type { get; }
        public int TypeIndex { get; }
        public int State { get; internal set; }
        public double Hull { get; internal set; }
        public double HullMax { get; }
        public double Shield { get; internal set; }
        public double ShieldMax { get; }
        public Group Group { get; internal set; }
        /// <summary>The ship carrying this squadron, null for one based in the system.</summary>
        public Unit? Carrier { get; }
        /// <summary>The characters aboard.</summary>
        public IReadOnlyList<GameObject> Carried { get; }
        public double BaseSrr { get; }
        public double Wrr { get; }
        public double BaseSpeed { get; }
        public int Hyperdrives => Drives[0] + Drives[1];
        /// <summary>The hyperdrives knocked out.</summary>
        public int HyperCh => Crit[4] + Crit[5];
        /// <summary>The weapons on arc <paramref name="arc"/> (0 fore, 1 port, 2 aft, 3 starboard).</summary>
        public int ArcCapacity(int arc) => _arcs[arc];

        internal int[] Crit { get; } = new int[6];
        internal int Levels { get; }
        /// <summary>Whether the ship has its main and its backup hyperdrive.</summary>
        internal int[] Drives { get; }
        internal int Lead { get; }
        /// <summary>Ion and other fire of one volley at full strength, per fighter for a squadron.</summary>
        internal double Ion { get; }
        internal double Laser { get; }
        internal bool Active => State == 2;

        /// <summary>The share left of system <paramref name="k"/> after its criticals.</summary>
        internal double Share(int k) => Levels == 0 ? 1 : (double)(Levels - Crit[k]) / Levels;

        private readonly int[] _arcs = new int[4];
    }

    /// <summary>Units moving together: a task force, or fighters flying in formation.</summary>
    public sealed class Group(bool formation)
    {
        public bool Formation { get; } = formation;
        public List<Unit> Units { get; } = [];
    }

    /// <summary>The usable capital ships, death stars and fighter squadrons in the system, its
    /// existing fleets and the usable ships' hangars, in that order of search. The ships of one
    /// side in one fleet or in the system form a group, and so do the squadrons of one side
    /// aboard one ship or in the system.</summary>
    public static List<Unit> Units(GameState game, StarSystem s)
    {
        var list = new List<Unit>();
        void Collect(GameObject o, Unit? carrier, Character? admiral)
        {
            var groups = new Dictionary<(bool, Owner), Group>();
            foreach (var c in o.Contents)
            {
                if (c is Fleet f && f.Existing)
                    Collect(f, null, Combat.Commander(f, s, 2));
                if (Family.Of(c.Type) is < 20 or >= 32 || !c.Usable)
                    continue;
                var u = new Unit(game, c, carrier, admiral);
                var key = (u.Type == 1, c.Owner);
                if (!groups.TryGetValue(key, out var g))
                    groups[key] = g = new(u.Type == 1);
                u.Group = g;
                g.Units.Add(u);
                list.Add(u);
                if (Family.IsCapitalShip(c.Type))
                    Collect(c, u, admiral);
            }
        }
        Collect(s, null, Combat.Commander(null, s, 2));
        return list;
    }

    /// <summary>Fights the battle in the system with the game's random source. A side withdraws
    /// once its strength falls below its controller's answer times the enemy's, when it can
    /// retreat at all; so 0 fights to the end and 10000 withdraws at once.</summary>
    public static BattleResult Run(GameState game, StarSystem system)
    {
        double[] retreat = [Retreat(Owner.Alliance), Retreat(Owner.Empire)];
        var units = Units(game, system);
        Fight(game, units, game.Random, retreat);
        return Result(units, true, Score(units, 0));

        double Retreat(Owner side) => RetreatEnabled(game, system, side)
            && game.Controllers.TryGetValue(side, out var c) ? c.BattleFloat(game, system) : 0;
    }

    /// <summary>Fights a staged battle on <paramref name="board"/> to the end with a random source
    /// of its own, so the game's sequence is left untouched.</summary>
    public static BattleResult Predict(GameState game, StarSystem board, int seed)
    {
        var units = Units(game, board);
        Fight(game, units, new GameRandom(seed), [0, 0]);
        return Result(units, true, Score(units, 0));
    }

    /// <summary>A side may retreat when a capital ship of its usable fleets still has a
    /// hyperdrive and no usable enemy ship holds it in a gravity well.</summary>
    public static bool RetreatEnabled(GameState game, StarSystem s, Owner side)
    {
        var ships = s.Contents.OfType<Fleet>().Where(f => f.Usable)
            .SelectMany(f => f.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Usable)).ToList();
        return ships.Any(x => x.Owner == side && x.Critical(4) + x.Critical(5)
                < Combat.HyperdriveMax(game, x, 4) + Combat.HyperdriveMax(game, x, 5))
            && !ships.Any(x => x.Owner == Combat.Opp(side)
                && game.Definitions.Resolve(x.Type)!.GetOrZero(SdField.GravityWell) > 0);
    }

    /// <summary>The position of a type among the capital ships followed by the fighters of the
    /// definitions; any other type gives the count of both.</summary>
    public static int TypeIndex(GameDefinitions defs, uint type)
    {
        var types = defs.CapitalShips.Select(r => r.Common.Ref).Concat(defs.Fighters.Select(r => r.Common.Ref)).ToList();
        var i = types.IndexOf(type);
        return i < 0 ? types.Count : i;
    }

    /// <summary>Shield recharge after shield criticals.</summary>
    public static double ShieldRate(Unit u) => u.BaseSrr * u.Share(0);

    /// <summary>Weapon recharge after weapon criticals, on the scale of 3.75 times the rate.</summary>
    public static double WeaponRate(Unit u) => 3.75 * u.Wrr * u.Share(1);

    /// <summary>The battle's counts. Per side (Alliance at 0, Empire at 2) the units that fought
    /// and those still fighting at the end; S[4] and S[5] count the units withdrawn, and S[6]
    /// marks a battle left <paramref name="unfinished"/>. An unfinished battle counts none still
    /// fighting, so that a manual one stays undecided.</summary>
    internal static int[] Score(IEnumerable<Unit> units, int unfinished)
    {
        var s = new int[7];
        foreach (var u in units.Where(u => u.State != 0))
        {
            s[2 * u.Side]++;
            if (u.Active && unfinished == 0) s[2 * u.Side + 1]++;
            if (u.State == 3) s[4 + u.Side]++;
        }
        s[6] = unfinished;
        return s;
    }

    /// <summary>The battle's outcome: the counts <paramref name="score"/> and each unit's state.</summary>
    internal static BattleResult Result(IEnumerable<Unit> units, bool auto, int[] score)
    {
        // A squadron whose carrier is lost is left without one, so it stays in the system.
        return new(auto, score,
            units.Where(u => u.Type == 1).ToDictionary(u => u.Object,
                u => new FighterResult(Left(u), u.Carrier is { State: not 1 } c ? c.Object : null)),
            units.Where(u => u.Type == 0).ToDictionary(u => u.Object,
                u => new ShipResult(Left(u), u.Crit[3], u.Crit[0], u.Crit[4] + u.Crit[5], u.Crit[2], u.Crit[1])),
            units.Where(u => u.Type == 2).ToDictionary(u => u.Object,
                u => new DeathStarResult(Left(u), u.State != 1)));

        static int Left(Unit u) => u.State == 1 ? 0 : (int)Math.Ceiling(u.Hull);
    }

    /// <summary>The rounds of the battle. In each, a side below its retreat share of the enemy's
    /// strength withdraws, then every fighting unit fires one volley at a random enemy, the
    /// volleys strike together and the shields recharge.</summary>
    private static void Fight(GameState game, List<Unit> units, GameRandom random, double[] retreat)
    {
        for (var round = 0; round < Rounds && Fighting(0).Any() && Fighting(1).Any(); round++)
        {
            for (var side = 0; side < 2; side++)
                if (Strength(side) < retreat[side] * Strength(1 - side))
                    foreach (var u in Fighting(side).ToList()) u.State = 3;
            var ion = new double[units.Count];
            var laser = new double[units.Count];
            foreach (var u in units.Where(u => u.Active))
            {
                var enemies = Fighting(1 - u.Side).ToList();
                if (enemies.Count == 0) continue;
                var t = units.IndexOf(enemies[random.Roll(enemies.Count - 1, "BattleEngine.Target")]);
                ion[t] += Volley(u, u.Ion);
                laser[t] += Volley(u, u.Laser);
            }
            for (var i = 0; i < units.Count; i++)
                if (ion[i] + laser[i] > 0) Strike(game, units[i], ion[i], laser[i], random);
            foreach (var u in units.Where(u => u.Active))
                u.Shield = Math.Min(u.ShieldMax * u.Share(0), u.Shield + ShieldRate(u));
        }

        IEnumerable<Unit> Fighting(int side) => units.Where(u => u.Active && u.Side == side);
        double Strength(int side) => Fighting(side).Sum(u => Volley(u, u.Ion + u.Laser) + u.Shield + u.Hull);
    }

    /// <summary>Fire scaled by weapon criticals, the admiral and, for a squadron, the fighters
    /// left.</summary>
    internal static double Volley(Unit u, double fire) =>
        fire * u.Share(1) * u.Lead * (u.Type == 1 ? u.Hull : 1);

    /// <summary>Ion fire drains only the shields; the other fire goes through the shields into the
    /// hull, as in a bombardment. A capital ship hit in the hull then rolls for a critical.</summary>
    internal static void Strike(GameState game, Unit u, double ion, double laser, GameRandom random)
    {
        var before = u.Hull;
        u.Shield = Math.Max(0, u.Shield - ion);
        var absorbed = Math.Min(u.Shield, laser);
        u.Shield -= absorbed;
        u.Hull = Math.Max(0, u.Hull - (laser - absorbed));
        if (u.Hull == 0) u.State = 1;
        else if (u.Type == 0) Critical(game, u, before - u.Hull, random);
    }

    /// <summary>The critical hit of <see cref="Combat.CriticalHit"/> on a staged ship: a damaged
    /// system, a lost hyperdrive or the ship's destruction.</summary>
    private static void Critical(GameState game, Unit u, double x, GameRandom random)
    {
        var p = game.Params;
        if (x <= 0 || random.Roll(p.General(2049), "BattleEngine.Critical") + 100 * x / (u.Hull + x) < p.General(2050))
            return;
        switch (Missions.Table(game, "CSCRHTTB", random.Roll(p.General(2051), "BattleEngine.CriticalKind")))
        {
            case int k and >= 2 and <= 5:
                if (u.Crit[k - 2] < u.Levels) u.Crit[k - 2]++;
                break;
            case 6:
                // The main hyperdrive is lost first, then the backup.
                if (u.Crit[4] < u.Drives[0]) u.Crit[4]++;
                else if (u.Crit[5] < u.Drives[1]) u.Crit[5]++;
                break;
            case 7:
                u.Hull = 0;
                u.State = 1;
                break;
        }
    }
}
