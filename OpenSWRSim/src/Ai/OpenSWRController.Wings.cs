using System.Text.Json;
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim.Ai;

public sealed partial class OpenSWRController : Controller
{
    internal Dictionary<ManufacturingManager, (StarSystem, int)> WingYards(GameState game, OpenSWRController.Known k, HashSet<GameObject> used, Dictionary<ManufacturingManager, Fleet>? fighterYards)
    {
        Dictionary<ManufacturingManager, (StarSystem, int)> yards = new Dictionary<ManufacturingManager, (StarSystem, int)>();
        // Only idle shipyard managers with at least one running facility qualify; yards already
        // used this turn or holding a fighter fleet are left out.
        List<(StarSystem, ManufacturingManager)> candidates = Own(game).SelectMany((StarSystem s) => from m in ScreenViews.Managers(s, Side)
        where m.Kind == ManufacturingKind.Ship && m.Orders.Count == 0 && !used.Contains(m) && fighterYards?.ContainsKey(m) != true && Economy.Members(m).Any((Facility f) => !f.Suspended)
        select (s, m)).ToList();
        foreach (var need in WingNeeds(game, k))
        {
            // Nearest free candidate wins; ties on distance go to the lower system key, so the
            // pick never depends on enumeration order. Each yard serves at most one need.
            ManufacturingManager? yard = candidates.Where(x => !yards.ContainsKey(x.Item2)).OrderBy(x => Orders.Distance(x.Item1, need.Item1)).ThenBy(x => x.Item1.Key).Select(x => x.Item2).FirstOrDefault();
            if (yard == null)
            {
                // No candidate left means no later need can be served either, so the loop stops
                // rather than skipping.
                break;
            }
            yards[yard] = need;
        }
        return yards;
    }

    /// <summary>
    /// One shipyard manager pointed at a missing wing's system, then building its
    /// fighters. Deterministic: no dice are drawn.
    /// </summary>
    private bool WingOrder(GameState game, OpenSWRController.Known k, ManufacturingManager m, StarSystem s, (StarSystem, int) wing, SdRecord? ship, ref int free, HashSet<GameObject> used)
    {
        bool flag = wing.Item1 == s;
        // A yard away from the wing's system gets only a doctrine fighter; the local fallback pick
        // is allowed only when the yard sits in that system.
        SdRecord sdRecord = DoctrineFighter(game, k, free, !flag) ?? (flag ? Pick(game, 40u, 28u, cheapest: true) : null);
        if (sdRecord == null) return false;
        // When a ship is also wanted and the wing's upkeep plus the ship's upkeep exceeds the free
        // budget, the wing is dropped only if fighters already number at least twice the capital
        // ships.
        if (ship != null && game.MaintenanceCost(sdRecord.Common.Ref) * wing.Item2 + game.MaintenanceCost(ship.Common.Ref) > free)
        {
            var ships = game.Created.Where(o => o.Owner == this.Side && o.Existing).ToList();
            if (ships.Count(o => Family.Of(o.Type) is >= 28 and < 32) >= 2 * ships.Count(o => Family.IsCapitalShip(o.Type))) return false;
        }
        // Retargeting comes first and ends the turn for this yard; fighters are built on a later
        // turn once the target matches.
        if (m.TargetKey != wing.Item1)
        {
            var ok = Issue(game, new Command(CommandType.Retarget, this.Side) { Targets = [(m, 0)], ArgRef = wing.Item1 }, used);
            // A failed retarget reads as "refused" while room remains, otherwise as "budget".
            Why(m, ok ? "retarget" : Room ? "refused" : "budget");
            return ok;
        }
        int qty = Build(game, 529, m, sdRecord, wing.Item2, ref free, used);
        Why(m, qty > 0 ? "ordered" : _buildFail!);
        return qty > 0;
    }

    // A zero key reads as no system.
    private static StarSystem? FindSystem(GameState game, uint r) => r == 0 ? null : game.Systems.First(s => s.Ref == r);
    private int Enhanced(GameState game, Character actor, int skill) => Missions.Enhanced(game, actor, skill);
    // Table's missing and zero answer the same, so the wrapper takes an int.
    private int Table(GameState game, string table, int key) => Missions.Table(game, table, key) ?? 0;
    private int Seen(GameState game, Character c) => ScreenViews.Sees(c, Side) ? Missions.Enhanced(game, c, 5) : (int)c.Definition.Skills.Combat.Base;

    // --- pure math (no dice, no GameState impact) ---
    internal static double Pressure(double need, double have) => need <= 0 ? 0 : Math.Clamp((need - have) / need, 0, 1);

    internal static int SectorDistance(Sector a, Sector b)
    {
        int dx = a.Definition.X - b.Definition.X;
        int dy = a.Definition.Y - b.Definition.Y;
        // Integer distance: offsets 3 and 4 give 5.
        return Orders.Isqrt(dx * dx + dy * dy);
    }

    private static int Field(GameState game, uint type, SdField field)
    {
        SdRecord? record = game.Definitions.Resolve(type);
        // An unresolved type reads its fields as zero.
        return record != null ? SdFields.GetOrZero(record, field) : 0;
    }

    private bool Owned(GameObject o) => o.Owner == Side && o.Existing;

    /// <summary>The phase-7 and phase-9 detectors observed for a covert attempt.</summary>
    public sealed partial record CovertKnown(IReadOnlyList<Detector> Phase7, IReadOnlyList<Detector> Phase9, double MinFoil = 0.0)
    {
        public int Count => Phase7.Count + Phase9.Count;
    }

    internal sealed record AgentType(OpenSWR.Data.Dat.SpecialForceRecord Record, List<uint> Kinds)
    {
        /// <summary>
        /// Kinds 82 or 84 count double; the weight is 2 even when both are present.
        /// </summary>
        public int Weight => Kinds.Contains(82u)
            || Kinds.Contains(84u) ? 2 : 1;

        public bool Espionage => Kinds.Contains(82u);
    }

    internal sealed record Pivot(uint Kind, uint Target, uint System, int Start, int Team);

    public sealed record PivotEvent(int Day, uint Kind, uint Target, bool Started, string Reason);

    /// <summary>One covert attempt: when, what, at which target, with how many
    /// decoys, and its outcome.</summary>
    public sealed class RetryRecord
    {
        public RetryRecord(int day, uint kind, uint target, int decoys)
        {
            Day = day;
            Kind = kind;
            Target = target;
            Decoys = decoys;
        }

        public int Day { get; }
        public uint Kind { get; }
        public uint Target { get; }
        public int Decoys { get; }
        public bool Succeeded { get; set; }
        public string Outcome { get; set; }
    }

    /// <summary>One attack group: its target, optional staging system, since when
    /// it is held, and its fleet.</summary>
    internal sealed class AttackGroup
    {
        public AttackGroup(StarSystem target) => Target = target;
        public StarSystem Target { get; set; }
        public StarSystem? Staging { get; set; }
        public int? HeldSince { get; set; }
        public uint? Fleet { get; set; }
    }

    /// <summary>A defending detector. Value 0 means that kind is not present.</summary>
    public readonly record struct Detector(int Value, int DefenderEspionage = 0, int DefenderCombat = 0, bool Fleet = false);

}
