/*
 * Chooses and issues this side's build and carrier orders, and writes the controller's state to
 * JSON. EconomyFirstPick picks a product and a site for a manager. It tries a yard while the yard
 * count is below YardTarget, then a facility of family 44 or 45 at the best-ranked own system,
 * then whatever ProductionFacility affords. Build turns a product into a command sized to the free
 * maintenance budget and lowers that budget once Issue accepts it. Carriers and Launch issue Move
 * orders for fleets not yet in used, and Save writes non-empty state before the per-area Save
 * helpers add theirs.
 */
using System.Collections;
using System.Text.Json.Nodes;
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim.Ai;

public sealed partial class OpenSWRController : Controller
{
    internal (SdRecord? item, StarSystem? at) EconomyFirstPick(
        GameState game, ManufacturingManager m, StarSystem s, int free, int ordered,
        Func<StarSystem, bool>? border = null, Sector? home = null)
    {
        var own = Own(game);
        // Site offers s as the placement only while the manager's current target is not stale
        // relative to s; otherwise it yields null and that branch is skipped.
        StarSystem? Site() => StaleTarget(m, s) ? null : s;
        if (border == null)
        {
            // A border system shares its sector with a system not its own, or lies over a sector from home.
            border = x => own.Contains(x) && game.Systems.Where(y => y != x && y.Sector == x.Sector).Any(y => !own.Contains(y) || SectorDistance(y.Sector, home!) > 1);
        }

        // economy-first: shipyards up front
        var yards = game.Facilities.Count(x => x.Owner == Side && x is { Existing: true, Destroyed: false }) + ordered;
        // The count covers this side's existing, undestroyed facilities plus the caller's ordered
        // count. An order already placed therefore counts toward the target.
        if (yards < YardTarget(own.Count))
        {
            var yard = Pick(game, 42, 42);
            // The yard is chosen only if its upkeep fits in free and Site gives a location;
            // otherwise control falls through to the catchment step.
            if (yard != null && game.MaintenanceCost(yard.Common.Ref) <= free
                && Site() is { } at)
            {
                return (yard, at);
            }
        }

        // catchment: equip the drain before the source
        var family = OwnFacilities(game, 44) <= OwnFacilities(game, 45)
            ? 44u : 45u;
        // Ties go to family 44: with 3 of family 44 and 2 of family 45, 3 <= 2 is false, so 45 is
        // chosen; with 2 and 2, 44 is chosen.
        var item = Pick(game, 42, family);
        if (item != null)
        {
            // Only populated systems with a free energy slot, and raw materials left for a mine,
            // qualify. The site with the fewest free slots comes first, then the weakest
            // protection, then border systems; the key breaks ties.
            var at = own.Where(x => x.Populated && x.Energy > x.UsedEnergy && (family != 44 || x.RawMaterials > x.UsedRaw))
                .OrderBy(x => x.Energy - x.UsedEnergy).ThenBy(x => x.Contents.Count(c => Family.Of(c.Type) is >= 34 and < 40))
                .ThenBy(x => border(x) ? 0 : 1).ThenBy(x => x.Key).FirstOrDefault();
            // When no owned system qualifies, the fallback below is tried instead.
            if (at != null) return (item, at);
        }

        // or keep the yards building whatever the library affords
        var p = ProductionFacility(game, free);
        var loc = p == null ? null : Site();
        // The result is (null, null) when nothing is affordable or the manager's target is stale.
        return loc == null ? (null, null) : (p, loc);
    }

    /// <summary>
    /// The floor of 2 holds for small holdings; if YardRatio were 0.25, 10 owned systems would give
    /// ceil(2.5) = 3.
    /// </summary>
    internal int YardTarget(int owned) => Math.Max(2, (int)Math.Ceiling(YardRatio * owned));

    internal SdRecord? TrainingFacility(GameState game, int free)
    {
        // Offered only when the side's manufacturing wait list is empty and the picked family-41
        // record's upkeep fits in free; otherwise null.
        return game.Sides[Side].ManufacturingWaitList.Count == 0
               && Pick(game, 42, 41) is { } grotto && game.MaintenanceCost(grotto.Common.Ref) <= free
            ? grotto : null;
    }

    /// <summary>
    /// Families 16 and 28 each match a span of four families (16 to 19, 28 to 31), others just one.
    /// The costliest upkeep wins unless cheapest is set, and the lower Ref breaks ties. Null when
    /// nothing is buildable.
    /// </summary>
    private SdRecord? Pick(GameState game, uint manager, uint family, bool cheapest = false)
    {
        var pool = Research.Buildable(game, Side, manager).Where(r => Family.Of(r.Common.Ref) >= family
            && Family.Of(r.Common.Ref) < family + (family is 16 or 28 ? 4 : 1));
        return (cheapest ? pool.OrderBy(r => game.MaintenanceCost(r.Common.Ref))
            : pool.OrderByDescending(r => game.MaintenanceCost(r.Common.Ref))).ThenBy(r => r.Common.Ref).FirstOrDefault();
    }

    private int Build(GameState game, int type, ManufacturingManager m, SdRecord product, int count, ref int free, HashSet<GameObject>? used)
    {
        var upkeep = game.MaintenanceCost(product.Common.Ref);
        // Example: count 10, upkeep 3, free 20 gives min(10, 6) = 6. With zero upkeep, only the
        // cap of 255 limits count.
        var n = Math.Min(Math.Min(count, 255), upkeep == 0 ? count : free / upkeep);
        if (n <= 0) { _buildFail = "gated: maintenance"; return 0; }
        var c = new Command(type, Side) { Targets = new List<(GameObject, int)> { (m, 0) }, Fields = new[] { product.Common.Ref, (uint)n } };
        var e = Economy.ProductionEstimate(game, c);
        // The estimate is checked in addition to the upkeep division, because its maintenance
        // total can differ from upkeep times n.
        if (!e.Valid || e.Maintenance > free)
        {
            _buildFail = "refused: estimate";
            // Diagnostic detail is recorded only when both IdleReasons and RefusedEstimates are
            // set; the refusal itself happens either way.
            if (IdleReasons != null && RefusedEstimates != null)
            {
                var side = game.Sides[Side];
                // The target's location is the system itself, or the system holding the target
                // object.
                var at = m.TargetKey as StarSystem ?? m.TargetKey?.System;
                RefusedEstimates.Add(new RefusedEstimate(game.Day, m, product.Common.Ref, n, Orders.Validate(game, c),
                    c.Targets.Select(t => t.Item1).OfType<ManufacturingManager>()
                        .Any(x => Economy.EstimateDays(game, x, product.Common.Ref, n, false) == null),
                    e.Maintenance > free, free, side.MaintenanceCapacity - side.MaintenanceAllocated, at == m.System,
                    m.TargetKey?.Owner ?? Owner.Neutral, m.Orders.Count > 0));
            }
            return 0;
        }
        // A failed Issue is labelled by Room: with room left it counts as a validation refusal,
        // otherwise as the order budget.
        if (!Issue(game, c, used)) { _buildFail = Room ? "refused: validate" : "budget"; return 0; }
        // The budget shrinks by the estimate's maintenance, so later Build calls in the same pass
        // see less free.
        free -= e.Maintenance;
        return n;
    }

    /// <summary>
    /// Example: a target fleet sitting in s and not en route is not stale; the same fleet en route,
    /// destroyed or in another system is.
    /// </summary>
    private static bool StaleTarget(ManufacturingManager m, StarSystem s) =>
        m.TargetKey is { } t && t != s && (t.Enroute || t.Destroyed || ((t as StarSystem) ?? t.System) != s);

    /// <summary>
    /// Pending orders of families 28 to 31 on ship managers in own systems that target this carrier
    /// are subtracted from its room. The result can be negative when more are ordered than fit.
    /// </summary>
    private int FreeHangar(GameState game, Fleet carrier) => FighterRoom(game, carrier)
        - Own(game).SelectMany(x => ScreenViews.Managers(x, Side)).Where(x => x.Kind == ManufacturingKind.Ship && x.TargetKey == carrier)
            .Sum(x => x.Orders.Count(o => Family.Of(o.Type) is >= 28 and < 32));

    /// <summary>Room a carrier must have free to be worth a fighter order</summary>
    public const int FighterSwarm = WingsMin;

    /// <summary>How far fighters go: one day's travel</summary>
    private static int FighterRange(GameState game) => game.Params.General(5120);

    /// <summary>This side's facilities of one family, built or building</summary>
    private int OwnFacilities(GameState game, uint family) => game.Facilities.Count(x => x.Owner == Side && !x.Destroyed && Family.Of(x.Type) == family);

    /// <summary>
    /// Types missing from the capital ship definitions count as zero room.
    /// </summary>
    private static int CarrierRoom(GameState game, uint type) =>
        (int)(game.Definitions.CapitalShips.FirstOrDefault(r => r.Common.Ref == type)?.FighterCapacity ?? 0u);

    internal void Carriers(GameState game, HashSet<GameObject> used, List<StarSystem> threatened)
    {
        // Only own systems with a ship manager count here, both as places to stay and as
        // destinations.
        var owned = Own(game).Where(s => ScreenViews.Managers(s, Side).Any(m => m.Kind == ManufacturingKind.Ship)).ToList();
        if (owned.Count == 0) return;
        var staging = StagingSystems.ToHashSet();
        // Ordering by key makes the order in which fleets take the remaining order room
        // repeatable.
        foreach (var f in Fleets(game).Where(x => x.Owner == Side && !used.Contains(x) && !x.Enroute
            && x.Existing && x.Contents.Any(c => Family.IsCapitalShip(c.Type) && CarrierRoom(game, c.Type) > 0)).OrderBy(x => x.Key).ToList())
        {
            if (!Room) return;
            var at = (StarSystem)f.Container!;
            // A carrier stays put when it is staging or threatened, or when it sits in an owned
            // system that either has an idle shipyard manager with running yards and no fighter
            // order, or has no other owned system within fighter range while it still has room
            // for a swarm.
            if (staging.Contains(at) || threatened.Contains(at) || (owned.Contains(at) && (ScreenViews.Managers(at, Side).Any(m => m.Kind == ManufacturingKind.Ship && m.TargetKey == null && Economy.Members(m).Count > 0 && !m.Orders.Any(Family.IsFighter))
                || !owned.Any(s => s != at && Orders.Distance(s, at) <= FighterRange(game) && FreeHangar(game, f) >= FighterSwarm))))
            {
                continue;
            }
            // The destination is the nearest such system, with the lower key breaking equal
            // distances.
            var target = owned.OrderBy(s => Orders.Distance(s, at)).ThenBy(s => s.Key).First();
            Issue(game, Move(Side, f, target), used);
        }
    }

    /// <summary>
    /// Room is summed over existing capital ships: each ship's definition capacity minus its
    /// carried craft of families 28 to 31.
    /// </summary>
    private static int FighterRoom(GameState game, Fleet f) => f.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Existing)
        .Sum(ship => (int)(game.Definitions.CapitalShips.FirstOrDefault(r => r.Common.Ref == ship.Type)?.FighterCapacity ?? 0u)
            - ship.Contents.Count(y => Family.Of(y.Type) is >= 28 and < 32));

    private static int TroopRoom(GameState game, GameObject ship) =>
        (int)(game.Definitions.CapitalShips.FirstOrDefault(r => r.Common.Ref == ship.Type)?.TroopCapacity ?? 0u)
        - ship.Contents.Count(y => Family.IsTroop(y.Type));

    /// <summary>
    /// Only usable troops of this side aboard usable capital ships are counted.
    /// </summary>
    private int TroopsAboard(IEnumerable<Fleet> group) =>
        group.SelectMany(f => f.Contents).Where(x => Family.IsCapitalShip(x.Type) && x.Usable)
            .Sum(x => x.Contents.Count(y => OwnTroop(y, Side) && y.Usable));

    private bool Carrying(Fleet f) => f.Contents.Any(x => Family.IsCapitalShip(x.Type) && x.Usable
        && x.Contents.Any(y => OwnTroop(y, Side) && y.Usable));

    internal bool Launch(GameState game, List<Fleet> gathered, StarSystem target, int defence,
        Func<Fleet, int> value, HashSet<GameObject> used, int troops = 1, Known? k = null,
        Func<List<Fleet>, bool>? accept = null)
    {
        bool Ready(List<Fleet> group) => group.Count > 0;

        if (!Ready(gathered) || !Room) return false;
        // All gathered fleets are first sent as one Move command; only if Issue rejects it are
        // fleets moved one by one.
        if (Issue(game, new Command(CommandType.Move, Side) { Targets = gathered.Select(f => (GameObject)f).Select(f => (f, 0)).ToList(), ArgRef = target }, used))
            return true;
        // Only idle own fleets parked in a system with no destination march.
        var march = gathered.Where(f => f.Existing && f.Owner == Side && !f.Enroute && f.Destination == null
            && f.Container is StarSystem).ToList();
        // The separate moves need one order each: with Issued at 7, three fleets fit and four
        // return false.
        if (!Ready(march) || 10 - Issued < march.Count) return false;
        foreach (var f in march) Issue(game, Move(Side, f, target), used);
        // True is returned once the moves are sent, whatever each Issue call returns.
        return true;
    }

    internal JsonObject Save()
    {
        // Each entry is written as a two-element [key, value] array.
        static JsonArray Pairs(IEnumerable<KeyValuePair<uint, int>> entries) =>
            new(entries.Select(e => (JsonNode)new JsonArray(e.Key, e.Value)).ToArray());
        static JsonArray Keys(IEnumerable<uint> keys) =>
            new(keys.Select(r => (JsonNode)r).ToArray());

        var refused = new JsonArray();
        // Each refused entry is written as first, second, third, count, fourth, so a reader must
        // use that order.
        foreach (var ((first, second, third, fourth), count) in _refused)
            refused.Add(new JsonArray(first, second, third, count, fourth));

        // Decided and refused are always written; most other keys are written only when they hold
        // something.
        var o = new JsonObject { ["decided"] = Decided, ["refused"] = refused };
        if (_lastTaunt is { } taunt) o["lastTaunt"] = taunt;
        if (_passed.Count > 0) o["passed"] = Pairs(_passed);
        // Taunts are written only when at least one count is non-zero.
        if (_taunts.Any(n => n != 0)) o["taunts"] = new JsonArray(_taunts.Select(n => (JsonNode)n).ToArray());
        if (_owned != null) o["owned"] = Keys(_owned);
        if (_enemyHeld.Count > 0) o["enemyHeld"] = Keys(_enemyHeld);
        if (_launchedAt is { } launched) o["launchedAt"] = launched;
        if (_seen.Count > 0) o["seen"] = Pairs(_seen);
        if (_foiled.Count > 0)
            o["foiled"] = new JsonArray(_foiled.Select(e => (JsonNode)new JsonArray(e.Key.Item1, e.Key.Item2, e.Value)).ToArray());
        if (_foilMarks.Count > 0)
            o["foilMarks"] = new JsonArray(_foilMarks.Select(e => (JsonNode)new JsonArray(e.Key, e.Value.Item1, e.Value.Item2)).ToArray());
        if (_lowSince.Count > 0) o["lowSince"] = Pairs(_lowSince);

        SaveAttack(o);
        SaveLandings(o);
        SaveWatch(o);
        SaveExperience(o);
        SaveIntel(o);
        SaveAgents(o);
        SaveIdle(o);
        SaveSwarm(o);
        SaveObjectives(o);
        SaveTroopFit(o);
        SaveBombard(o);
        SaveCascade(o);

        if (RecruitTotal is { } total) o["recruitTotal"] = total;
        if (Recruited > 0) o["recruited"] = Recruited;
        if (EconomyOnly) o["economyOnly"] = true;
        SaveGate(o);
        return o;
    }
}
