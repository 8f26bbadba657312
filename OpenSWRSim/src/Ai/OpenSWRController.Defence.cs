/*
 * Moves troops and fleets to defend the side's own systems, then sets the production plan and
 * picks a facility to build. Garrisons and Defence share one `used` set with the helpers here:
 * anything already in it is skipped when spare troops or free fleets are chosen. That set is also
 * passed to every Issue call, so orders made in one step shape the choices of later steps. Plan
 * turns strength, carrier capacity and map control into a phase and a set of pressures.
 * ProductionFacility picks a facility only for a manufacturing kind that has no idle manager.
 */
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim.Ai;

public sealed partial class OpenSWRController
{
    /// <summary>
    /// Own troops in a system that are usable, idle and not yet taken, beyond what
    /// the system itself keeps.
    /// </summary>
    private List<GameObject> Spare(StarSystem s, HashSet<GameObject> used) =>
        s.Contents
         .Where(x => OwnTroop(x, Side) && x.Usable && !x.Enroute && !used.Contains(x))
         .OrderBy(x => x.Key)
         .ToList()
         .Take(Math.Clamp(s.Contents.Count(x => OwnTroop(x, Side) && x.Usable && !x.Enroute && !used.Contains(x))
                          - Keep(s), 0, int.MaxValue)
         ).ToList();

    /// <summary>
    /// The own troops carried aboard a fleet's existing capital ships that are free
    /// to be ordered.
    /// </summary>
    private List<GameObject> FleetTroops(Fleet f, HashSet<GameObject> used) =>
        f.Contents
         .Where(x => Family.IsCapitalShip(x.Type) && x.Existing)
         .SelectMany(x => x.Contents)
         .Where(x => OwnTroop(x, Side) && x.Usable && !x.Enroute && !used.Contains(x))
         .OrderBy(x => x.Key)
         .ToList();

    /// <summary>
    /// Fills own systems with troops in two passes and returns the troop shortfall left after the
    /// first pass only; the second pass changes orders but not the result.
    /// </summary>
    private int Garrisons(GameState game, Known k, HashSet<GameObject> used)
    {
        var own = Own(game);
        var filled = 0;
        foreach (var s in own.Where(AtRisk))
        {
            var count = s.Contents.Count(x => OwnTroop(x, Side));
            // Keep(s) is the number of troops the system should hold, the same bound that Spare
            // leaves behind at each donor.
            var want = Keep(s);
            var places = EnemyPlaces(game, k);
            // Donor systems are ranked by ascending Threat against the enemy places, so the least
            // threatened systems give up troops first, with Key breaking ties.
            foreach (var t in own.Where(x => x != s).OrderBy(x => Threat(game, k, x, places))
                                 .ThenBy(x => x.Key))
            {
                foreach (var m in Spare(t, used))
                {
                    // This break leaves only the inner loop; later donors are still visited, but
                    // each stops at once once the target is met or Room is false.
                    if (count >= want || !Room) break;
                    // The count rises only when Issue accepts the move, so a refused order leaves
                    // the shortfall open for the next troop.
                    if (Issue(game, Move(Side, m, s), used)) count++;
                }
            }
            // For example, if Keep is 4 and only one troop is present after all moves, 3 is added;
            // a system already over its target adds 0 rather than a negative amount.
            filled += Math.Max(0, want - count);
        }

        // The second pass covers defence needs at systems still owned by this side where enemy
        // troops are known to be present.
        foreach (var s in Need.Defend.Keys.Where(x => x.Owner == Side && EnemyTroops(k, x) > 0))
        {
            var have = s.Contents.Count(x => OwnTroop(x, Side));
            var staging = StagingSystems.ToHashSet();

            // With Experience on, sources are own systems not recently regained, plus troops
            // carried by major fleets, added only when the defended system is itself a staging
            // system; systems owned like the target come first. Without it, staging posts are
            // excluded and the nearest systems come first.
            List<(StarSystem System, List<GameObject> Troops)> sources = On(Feature.Experience)
                ? own.Where(x => x != s && !Regain(x))
                     .Select(x => (x, Spare(x, used)))
                     .Concat(Fleets(game).Where(f => MajorFleet(f) && !f.Enroute && staging.Contains(s))
                                         .Select(f => (f.System!, FleetTroops(f, used))))
                     .OrderBy(d => d.Item1.Owner == s.Owner ? 0 : 1)
                     .ThenBy(d => d.Item1.Key)
                     .ToList()
                : own.Where(x => x != s && !Post(x, Side))
                     .OrderBy(x => TravelDays(game, x, s))
                     .ThenBy(x => x.Key)
                     .Select(x => (x, Spare(x, used)))
                     .ToList();
            foreach (var (_, m) in sources)
            {
                foreach (var x in m)
                {
                    // Keep(s) is re-read for every troop, and the `have` count stops the loop once
                    // the target is reached.
                    if (have >= Keep(s) || !Room) break;
                    if (Issue(game, Move(Side, x, s), used)) have++;
                }
            }
        }
        // Only the first pass's shortfall is reported.
        return filled;
    }

    /// <summary>
    /// Sends help to the systems we hold that are at risk and returns them.
    /// </summary>
    internal List<StarSystem> Defence(GameState game, Known k, HashSet<GameObject> used)
    {
        var own = Own(game);
        var threatened = own.Where(AtRisk).ToList();

        // Without the Predict feature, strength comparisons replace battle prediction.
        if (!On(Feature.Predict))
            return DefenceWithoutPrediction(game, k, used, own, threatened);

        // Fleets carrying a Death Star are marked used first, so nothing below can send them away.
        foreach (var f in Fleets(game).Where(MajorFleet).ToList())
            used.Add(f);

        foreach (var s in threatened)
        {
            if (!Room) break;
            // Systems with at least an even chance of holding with their present fleets get no
            // help.
            if (Prospect(game, k, s, null) >= 0.5) continue;

            // Of the six nearest free fleets, the one that makes the system hold
            // for the shortest journey.
            var fleet = Fleets(game)
                .Where(f => !used.Contains(f))
                .OrderBy(f => TravelDays(game, f.System ?? s, s))
                .ThenBy(f => f.Key)
                .Take(6)
                .Select(f => (f, Prospect(game, k, s, f), TravelDays(game, f.System ?? s, s)))
                .Where(x => x.Item2 >= 0.5)
                .OrderByDescending(x => x.Item2 / x.Item3)
                .ThenBy(x => x.f.Key).Select(x => x.f).FirstOrDefault();
            // If a fleet was sent, the system is covered; otherwise the code falls back to pulling
            // weak fleets back.
            if (fleet != null && Issue(game, Move(Side, fleet, s), used)) continue;

            // The retreat point is the nearest own system that is not itself at risk.
            var help = own.Where(x => x != s && !AtRisk(x)).OrderBy(x => TravelDays(game, x, s))
                          .ThenBy(x => x.Key).FirstOrDefault();
            if (help == null) continue;
            // Every minor fleet with strength whose system is not at risk is ordered to the
            // retreat point, not only the fleets near the threatened system.
            foreach (var f in Fleets(game).Where(x => !MajorFleet(x) && k.Strength(x, Side) > 0
                                                      && !AtRisk(x.System!))
                                         .OrderBy(f => f.Key).ToList())
                Issue(game, Move(Side, f, help), used);
        }

        // Minor fleets already standing guard at a threatened system are marked used, so later
        // steps leave them in place; a fleet with no system is tested against the first threatened
        // system.
        foreach (var f in Fleets(game).Where(f => !MajorFleet(f)
            && Defends(f, f.System ?? threatened.First())))
            used.Add(f);

        return threatened;
    }

    private List<StarSystem> DefenceWithoutPrediction(GameState game, Known k, HashSet<GameObject> used,
                                       List<StarSystem> own, List<StarSystem> threatened)
    {
        // Minor fleets already guarding the first threatened system are reserved before any orders
        // are made.
        foreach (var f in Fleets(game).Where(f => !MajorFleet(f)
            && Defends(f, threatened.First())).ToList())
            used.Add(f);

        foreach (var s in threatened)
        {
            if (!Room) break;
            var enemy = k.Strength(s, Enemy);
            var mine = k.Strength(s, Side);
            // A system gets help only when the known enemy strength there exceeds the own
            // strength; a tie counts as holding.
            if (mine >= enemy) continue;

            // The nearest fleet is taken, leaving out fleets gathered at a staging system for the
            // current Target.
            var fleet = Fleets(game).Where(f => !Focus.TryGetValue(f, out var t) || t != Target)
                                    .OrderBy(f => TravelDays(game, f.System ?? s, s))
                                    .ThenBy(f => f.Key).FirstOrDefault();
            if (fleet != null && Issue(game, Move(Side, fleet, s), used)) continue;

            // Unlike the predicting path, this retreat point may itself be at risk.
            var help = own.Where(x => x != s).OrderBy(x => TravelDays(game, x, s))
                          .ThenBy(x => x.Key).FirstOrDefault();
            if (help == null) continue;
            // Fleets at systems with own strength and no known enemy fall back if they are in the
            // same sector as the threatened system or can reach it within CascadeDays.
            foreach (var f in Fleets(game).Where(f => k.Strength(f.System!, Side) > 0 && k.Strength(f.System!, Enemy) == 0
                                                      && (Near(s, f.System!) || TravelDays(game, f, s) <= CascadeDays))
                                         .OrderBy(f => f.Key).ToList())
                Issue(game, Move(Side, f, help), used);
        }

        foreach (var f in Fleets(game).Where(f => !MajorFleet(f)
            && Defends(f, f.System ?? threatened.First())))
            used.Add(f);

        return threatened;
    }

    /// <summary>A fleet carrying a Death Star, which the other steps leave alone</summary>
    private static bool MajorFleet(Fleet f) => f.Contents.Any(x => DeathStar.IsDeathStar(x.Type) && x.Existing);

    /// <summary>The target each fleet at a group's staging system is gathered for</summary>
    private Dictionary<Fleet, StarSystem> Focus => _groups.Where(g => g.Staging is not null)
        .SelectMany(g => g.Staging!.Contents.OfType<Fleet>().Where(f => f.Owner == Side).Select(f => (f, g.Target)))
        .DistinctBy(x => x.f).ToDictionary(x => x.f, x => x.Target);

    /// <summary>A fleet standing guard: parked at <paramref name="s"/>, an own system at risk</summary>
    private bool Defends(Fleet f, StarSystem s) => !f.Enroute && f.System == s && s.Owner == Side && AtRisk(s);

    /// <summary>Two systems in one sector</summary>
    private static bool Near(StarSystem a, StarSystem b) => a.Sector == b.Sector;

    /// <summary>Days between two systems at the plain speed</summary>
    private static int TravelDays(GameState game, StarSystem from, StarSystem to) => Orders.TravelDays(game, from, to, CascadeDays);

    /// <summary>Days a fleet needs to reach <paramref name="to"/> at its own speed</summary>
    private static int TravelDays(GameState game, Fleet f, StarSystem to) =>
        f.System is { } from ? Orders.TravelDays(game, from, to, Orders.Speed(game, f)) : 0;

    /// <summary>A system lost and taken back lately, which keeps what it holds</summary>
    private bool Regain(StarSystem s) => _lost.ContainsKey(s.Ref);

    /// <summary>A staging post of <paramref name="side"/>'s attack groups</summary>
    private bool Post(StarSystem s, Owner side) => side == Side && StagingSystems.Contains(s);

    /// <summary>The chance <paramref name="s"/> holds against the enemy fleets known at or bound for it, with the own
    /// fleets there and <paramref name="help"/></summary>
    private double Prospect(GameState game, Known k, StarSystem s, Fleet? help) =>
        PredictSpace(game, k, s, s.Contents.OfType<Fleet>().Where(f => f.Owner == Side && f.Usable).Append(help).OfType<Fleet>(),
            k.Fleets(s, Enemy).Concat(Incomings.TryGetValue(s, out var i) ? i.Fleets : [])).Win;

    /// <summary>
    /// What the war wants built, scaled by the phase it is in.
    /// </summary>
    internal ProductionPlan Plan(GameState game, Known k, SectorMap map)
    {
        var fleets = Fleets(game).ToList();
        var mine = fleets.Sum(f => k.Strength(f, Side));
        var power = Own(game).Where(s => map.PowerBase.Contains(s.Sector)).ToList();
        // Here, near is the total enemy fleet strength within 60 days, at the plain speed, of any
        // own system in a power-base sector.
        var near = game.Systems.Where(s => power.Any(b => Orders.TravelDays(game, b, s, CascadeDays) <= 60))
                       .Sum(s => k.Fleets(s, Enemy).Sum(f => k.Strength(f, Enemy)));
        var theirs = game.Systems.Sum(s => k.Fleets(s, Enemy).Sum(f => k.Strength(f, Enemy)));
        // The strength target is the larger of HoldFactor times that nearby enemy strength and one
        // and a half times the enemy strength at every group's target.
        var target = Math.Max(HoldFactor * near,
                              _groups.Sum(g => 1.5 * k.Strength(g.Target, Enemy)));
        var yards = fleets.SelectMany(f => f.Contents)
                          .Where(x => Family.IsCapitalShip(x.Type) && x.Existing).ToList();
        // Slots are the summed fighter capacity of every existing capital ship; a type with no
        // capital-ship record adds 0.
        var slots = yards.Sum(x => (int)(game.Definitions.CapitalShips
                                   .FirstOrDefault(r => r.Common.Ref == x.Type)?.FighterCapacity ?? 0));
        var carried = yards.Sum(x => x.Contents.Count(y => Family.Of(y.Type) is >= 28 and < 32));
        var scouts = ScoutUnitsMissing(game, map) > 0 ? 2 : 0;
        var view = game.Systems.Select(s => Knowledge.See(game, s, Side)).Where(v => v.Populated && !v.Destroyed).ToList();

        // Since && binds tighter than ||, expansion holds before day 150, or when some systems are
        // visible and the side owns fewer than MinMajorRescueSuccess of them. With 20 visible and
        // 5 owned, that is any factor above 0.25.
        var expansion = game.Day < 150 || view.Count > 0
                                       && view.Count(v => v.Owner == Side) < MinMajorRescueSuccess * view.Count;
        var buildUp = !expansion && mine < theirs;
        var phase = expansion ? "expansion" : buildUp ? "build-up" : "hold";

        // Each pressure compares a wanted amount with what is held; the troop pressure is raised
        // by half in hold, the fleet pressure in build-up, and the special-force pressure in
        // expansion.
        return new(phase,
            Pressure(Need.Total, OwnTroops(game)) * (phase == "hold" ? 1.5 : 1),
            Pressure(target, mine) * (buildUp ? 1.5 : 1),
            Pressure(slots, carried),
            (On(Feature.Agents) ? Pressure(AgentPool * game.Sides[Side].MaintenanceCapacity, SpecialForces(game).Sum(a => game.MaintenanceCost(a.Type)))
               : On(Feature.Teams) || On(Feature.Intel) ? Pressure(scouts + ForceNeed, SpecialForces(game).Count)
               : Pressure(scouts, ScoutUnits(game).Count)) * (expansion ? 1.5 : 1),
            (DefenceSites(game, k).Count > 0 ? 1 : 0) * (phase == "hold" ? HoldFactor : 1));
    }

    internal bool EconomyOnly { get; private set; }

    /// <summary>
    /// A facility to build this tick, or null to leave production alone.
    /// </summary>
    internal SdRecord? ProductionFacility(GameState game, int free)
    {
        // A manager counts as running when at least one of its facilities is not suspended.
        var running = Own(game).SelectMany(s => ScreenViews.Managers(s, Side))
                               .Where(m => Economy.Members(m).Any(f => !f.Suspended)).ToList();

        (ManufacturingKind Kind, uint Family)[] ranked =
        [
            (ManufacturingKind.Ship, 40u),
            (ManufacturingKind.Training, 41u),
            (ManufacturingKind.Construction, 42u)
        ];
        foreach (var (kind, family) in ranked)
        {
            // If a running manager of this kind has no orders, that kind already has spare
            // capacity, so a new facility for it is skipped.
            if (running.Any(m => m.Kind == kind && m.Orders.Count == 0)) continue;
            var pick = Pick(game, 42u, family, false);
            // A pick whose maintenance cost exceeds the free budget is passed over for the next
            // kind rather than ending the search.
            if (pick == null || game.MaintenanceCost(pick.Common.Ref) > free) continue;
            return pick;
        }

        return null;
    }

    /// <summary>
    /// Why each manager of our side is, or is not, building something — set by
    /// the caller only when it asks.
    /// </summary>
    public Dictionary<ManufacturingManager, string>? IdleReasons { get; set; }
    /// <summary>
    /// Reasons are stored only when the caller has set IdleReasons, and a later reason for the same
    /// manager overwrites an earlier one.
    /// </summary>
    private void Why(ManufacturingManager m, string reason) { if (IdleReasons != null) IdleReasons[m] = reason; }

    public List<RefusedEstimate>? RefusedEstimates { get; set; }
}
