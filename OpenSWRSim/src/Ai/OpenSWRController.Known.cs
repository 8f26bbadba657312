using System.Collections.Immutable;

namespace OpenSWR.Sim.Ai;

/// <summary>
/// An opponent built from what one side is entitled to know, without reading the off-screen simulation.
/// </summary>
public sealed partial class OpenSWRController : Controller
{
    /// <summary>
    /// One build order the controller refused, with the figures it held when refusing.
    /// </summary>
    public sealed record RefusedEstimate(
        int Day, ManufacturingManager Manager, uint Product, int Count, OrderResult Validation,
        bool EstimateNull, bool MaintenanceOver, int AiFree, int RealFree, bool SameSystem, Owner TargetOwner, bool QueueNonEmpty);
    /// <summary>One intelligence assimilation as the record shows it.</summary>
    public sealed record IntelDecision(int Day, string Decision, int Age);

    /// <summary>The sectors around one side's home, by ring.</summary>
    internal sealed record SectorMap(Sector Home, Dictionary<Sector, int> Ring, HashSet<Sector> PowerBase, HashSet<Sector> Frontier)
    {
        /// <summary>
        /// A system outside the mapped sectors ranks at int.MaxValue, beyond every ring.
        /// </summary>
        public int RingOf(StarSystem s) => Ring.GetValueOrDefault(s.Sector, int.MaxValue);
    }

    /// <summary>
    /// What one side can be presumed to know: what it sees now, plus the last views it holds of objects it no longer sees.
    /// </summary>
    internal sealed class Known
    {
        private readonly GameState _game;
        private readonly Owner _side;
        private readonly ILookup<GameObject, GameObject> _frozen;
        private readonly Dictionary<uint, int> _values = new();

        public Known(GameState game, Owner side)
        {
            _game = game;
            _side = side;
            // Only views whose object this side no longer sees are frozen, so a seen object is
            // never taken from both lists; each frozen view is filed under the parent it had when
            // last seen.
            _frozen = game.Views
                .Where(e => e.Key.Item2 == side && e.Value.Parent is not null && !ScreenViews.Sees(e.Key.Item1, side))
                .ToLookup(e => e.Value.Parent!, e => e.Key.Item1);
        }

        public GameState Game => _game;

        /// <summary>What the side sees of an object</summary>
        public Seen See(GameObject o) => Knowledge.See(_game, o, _side);

        /// <summary>The production facilities known in a system that are not <paramref name="side"/>'s</summary>
        public int Production(StarSystem s, Owner side) => Contents(s).Count(v => v.Owner != side && v.In(40u, 44u));

        /// <summary>The support the side last saw it hold in a system, null when it never saw the system peopled</summary>
        public int? Support(StarSystem s) => See(s) is { Populated: true } v ? (_side == Owner.Alliance ? v.Support : 100 - v.Support) : null;

        /// <summary>
        /// An object both seen in the container and frozen there is kept once; destroyed or
        /// non-existing views are dropped, and sorting by key keeps the order the same from call to
        /// call.
        /// </summary>
        public List<ViewObject> Contents(GameObject container) =>
            container.Contents.Where(o => ScreenViews.Sees(o, _side)).Concat(_frozen[container]).Distinct()
                .Select(o => ScreenViews.View(_game, o, _side)).Where(v => v.Existing && !v.Destroyed).OrderBy(v => v.Object.Key).ToList();

        public List<GameObject> Fleets(StarSystem s, Owner owner) =>
            Contents(s).Where(v => v.Object is Fleet && v.Owner == owner).Select(v => v.Object).ToList();

        /// <summary>The strength a side holds in a container, as it knows it, counting what fleets and capital ships carry.  It uses the unit
        /// tables' attack and defence figures, not the combat rules.</summary>
        public int Strength(GameObject container, Owner owner)
        {
            var force = 0;
            foreach (var v in Contents(container).Where(v => v.Owner == owner))
            {
                force += Value(v.Object.Type);
                // Fleets and capital ships add their own value and then what they carry, so a
                // fighter inside a carrier inside a fleet counts once at each level it sits.
                if (v.Object is Fleet || Family.IsCapitalShip(v.Object.Type))
                    force += Strength(v.Object, owner);
            }
            return force;
        }

        /// <summary>
        /// A type's value is cached on first lookup, including 0 for types in no table, so the
        /// tables are read once per type.
        /// </summary>
        public int Value(uint type)
        {
            if (_values.TryGetValue(type, out var v)) return v;
            var defs = _game.Definitions;
            // Families outside these four ranges are worth 0; fractional strengths are cut toward
            // zero by the int cast.
            var n = Family.Of(type) switch
            {
                >= 16u and <= 19u => defs.Troops.FirstOrDefault(r => r.Common.Ref == type) is { } g ? (int)(g.AttackStrength + g.DefenseStrength) : 0,
                >= 20u and <= 27u => defs.CapitalShips.FirstOrDefault(r => r.Common.Ref == type) is { } c ? (int)(c.TotalAttackStrength + c.ShieldStrength + c.Hull) : 0,
                >= 28u and <= 31u => defs.Fighters.FirstOrDefault(r => r.Common.Ref == type) is { } f ? (int)(f.TotalAttackStrength + f.ShieldStrength) : 0,
                >= 34u and <= 39u => defs.DefenseFacilities.FirstOrDefault(r => r.Common.Ref == type) is { } d ? (int)(d.AttackStrength + d.ShieldStrength) : 0,
                _ => 0,
            };
            _values[type] = n;
            return n;
        }
    }

    /// <summary>
    /// A mission and what the side that benefits from it would know of it.
    /// </summary>
    public sealed record MissionEstimate(int Day, uint Kind, GameObject Target, IReadOnlyList<Agent> Team, double Chance,
        double Worth, int Troops, int SpecialForces, int Characters, int Fleets);
}
