using OpenSWR.Data.Dat;
using System.Text.Json.Nodes;

namespace OpenSWR.Sim.Ai;

public sealed partial class OpenSWRController
{
    /// <summary>
    /// Each idle entry is written as [key, day]. Each strength entry is written as one flat array
    /// with the key first, so key 7 with values [3, 5] becomes [7, 3, 5]. An empty dictionary adds
    /// no property at all.
    /// </summary>
    private void SaveSwarm(JsonObject j)
    {
        if (_idleSince.Count > 0)
            j["idleSince"] = new JsonArray(_idleSince.Select(e => (JsonNode)new JsonArray(e.Key, e.Value)).ToArray());
        if (_enemyStrengths.Count > 0)
            j["enemyStrengths"] = new JsonArray(_enemyStrengths.Select(e =>
            {
                var items = new List<JsonNode> { e.Key };
                items.AddRange(e.Value.Select(v => (JsonNode)v));
                return (JsonNode)new JsonArray(items.ToArray());
            }).ToArray());
    }

    /// <summary>
    /// Entries are merged into the existing dictionaries, which are not cleared, so keys absent
    /// from the JSON keep their current values. Skip(1) drops the leading key to rebuild the
    /// strength list.
    /// </summary>
    private void LoadSwarm(JsonObject j)
    {
        if (j["idleSince"] is JsonArray idle)
        {
            foreach (var e in idle) _idleSince[(uint)e[0]] = (int)e[1];
        }
        if (j["enemyStrengths"] is JsonArray strengths)
        {
            foreach (var h in strengths)
                _enemyStrengths[(int)h[0]] = h.AsArray().Skip(1).Select(v => (int)v).ToList();
        }
    }

    private bool FittingTroops => On(Feature.TroopFit);

    private bool GatingLandings => On(Feature.LandGate);

    /// <summary>
    /// Compares the troops the target needs with the capacity of the fleet's existing capital
    /// ships; for example, a need of 6 against room for 4 gives false.
    /// </summary>
    internal bool FitsRoom(GameState game, Known k, Fleet f, StarSystem target) =>
        AttackTroopsFor(k, target) <= FleetRoom(game, f);

    /// <summary>
    /// Returns null when there is no staging system, when staging still has spare troops, or when
    /// the fleet already carries enough. Otherwise it picks the nearest other owned system whose
    /// spare count covers the shortfall, with ties broken by key. For example, a need of 8 with 5
    /// aboard gives a lack of 3, so the nearest system with at least 3 spare is chosen.
    /// </summary>
    internal StarSystem ReloadBase(GameState game, Known k, AttackGroup g, Fleet f, HashSet<GameObject> used)
    {
        var staging = g.Staging;
        if (staging == null || SwarmSpare(game, staging, used).Count > 0) return null;

        var lack = SwarmTroopsFor(game, k, f, g.Target) - TroopsAboard([f]);
        if (lack <= 0) return null;

        return Own(game)
            .Where(x => x != staging && SwarmSpare(game, x, used).Count >= lack)
            .OrderBy(x => Orders.Distance(staging, x))
            .ThenBy(x => x.Key)
            .FirstOrDefault();
    }

    /// <summary>
    /// With gating off, every landing passes. With gating on, all fleets present together must
    /// carry at least the attack troop requirement.
    /// </summary>
    internal bool LandAllowed(Known k, IEnumerable<Fleet> there, StarSystem target) =>
        !GatingLandings || TroopsAboard(there) >= AttackTroopsFor(k, target);

    private void HoldLanding(GameState game, StarSystem target, StarSystem staging, List<Fleet> there, HashSet<GameObject> used)
    {
        // The first call for a target stores today as the start of its wait, keyed by the target's
        // ref.
        if (!_orbitWait.TryGetValue(target.Ref, out var since)) _orbitWait[target.Ref] = since = game.Day;
        // For the first 10 days of waiting nothing happens; after that the fleets are sent back to
        // staging.
        if (game.Day - since < 10) return;

        foreach (var fleet in there)
        {
            // A failed order only stops the loop when Room is also exhausted; otherwise the
            // remaining fleets are still tried.
            if (!Issue(game, Move(Side, fleet, staging), used) && !Room) break;
        }
        // The wait entry is dropped even if some fleets were not moved, so the next wait at this
        // target starts again from zero.
        _orbitWait.Remove(target.Ref);
    }

    private void SaveTroopFit(JsonObject j)
    {
        if (_orbitWait.Count > 0)
            j["orbitWait"] = new JsonArray(_orbitWait.Select(e => (JsonNode)new JsonArray(e.Key, e.Value)).ToArray());
    }

    private void LoadTroopFit(JsonObject j)
    {
        if (j["orbitWait"] is JsonArray waits)
        {
            // Merges into _orbitWait without clearing it, reading the [key, day] pairs written by
            // SaveTroopFit.
            foreach (var d in waits) _orbitWait[(uint)d[0]] = (int)d[1];
        }
    }

    /// <summary>
    /// Null turns off the decision logging in RecordSwarmTroops and RecordOwnLanding; assigning a
    /// list turns it on.
    /// </summary>
    public List<SwarmTroopDecision> TroopRoomLog { get; set; }

    /// <summary>
    /// Capacity is looked up by ship type in the definitions, and a type with no definition counts
    /// as 0. For example, two ships with capacities 3 and 4 give 7.
    /// </summary>
    private int FleetRoom(GameState game, Fleet f) =>
        f.Contents
            .Where(x => Family.IsCapitalShip(x.Type) && x.Existing)
            .Sum(x => (int)(game.Definitions.CapitalShips.FirstOrDefault(r => r.Common.Ref == x.Type)?.TroopCapacity ?? 0u));

    private void RecordSwarmTroops(GameState game, AttackGroup g, Fleet f, StarSystem staging, int need, bool shortOfTroops, HashSet<GameObject> used)
    {
        if (TroopRoomLog == null) return;

        var room = FleetRoom(game, f);
        var ships = f.Contents.Count(x => Family.IsCapitalShip(x.Type) && x.Existing);
        // 'a' means the fleet's room is below the need. 'b' means staging has no spare troops. 'c'
        // covers any other shortage, and the room check is tested first.
        char? shortage = shortOfTroops
            ? (room < need ? 'a' : SwarmSpare(game, staging, used).Count == 0 ? 'b' : 'c')
            : null;

        TroopRoomLog.Add(new SwarmTroopDecision(game.Day, f.Ref, g.Target.Ref, ships, room, need, shortage));
    }

    private void RecordOwnLanding(GameState game, StarSystem target, int landed, int need)
    {
        // TroopRoomLog only serves as the on/off switch here; the record itself goes into
        // OwnLandings.
        if (TroopRoomLog != null) OwnLandings.Add(new AssaultLanding(game.Day, target.Ref, landed, need));
    }

    internal void RefreshIncoming(GameState game, Known k)
    {
        // Only owned systems with enemy fleets en route get an entry, and the finished map
        // replaces Incomings as a whole.
        var incomings = new Dictionary<StarSystem, Incoming>();
        var enemies = game.Systems.Where(system =>
        {
            var seen = Knowledge.See(game, system, Side);
            return !seen.Destroyed && seen.Owner == Enemy;
        }).ToList();
        // A fresh empty set is passed to Idle here, not the turn's shared set.
        var used = new HashSet<GameObject>();

        foreach (var s in Own(game))
        {
            var attackers = k.Contents(s)
                .Where(v => v.Object is Fleet && v.Owner == Enemy && v.Enroute)
                .Select(v => v.Object)
                .ToList();
            if (attackers.Count == 0) continue;

            var troops = attackers.Sum(f => k.Contents(f)
                .Where(v => Family.IsCapitalShip(v.Object.Type))
                .Sum(v => (int)(game.Definitions.CapitalShips.FirstOrDefault(r => r.Common.Ref == v.Object.Type)?.TroopCapacity ?? 0u)));
            var force = attackers.Sum(f => k.Strength(f, Enemy)) + troops;
            // This is the shortest cascade travel time from any visible enemy system, and at least
            // 1; with enemies at 12 and 30 days it gives 12, and with no enemies it gives 1.
            var days = Math.Max(1, enemies.Select(e => Orders.TravelDays(game, e, s, CascadeDays)).DefaultIfEmpty(1).Min());

            // Defence counts only idle fleets from other systems that arrive strictly before the
            // attack. The defenders list also includes every own fleet already at s, whether idle
            // or not.
            var defence = k.Strength(s, Side) + this.Fleets(game)
                .Where(f => f.Container is StarSystem origin && origin != s && Idle(game, f, used)
                    && Orders.TravelDays(game, origin, s, Orders.Speed(game, f)) < days)
                .Sum(f => k.Strength(f, Side));
            var defenders = this.Fleets(game)
                .Where(f => f.Container is StarSystem origin && (origin == s || Idle(game, f, used)
                    && Orders.TravelDays(game, origin, s, Orders.Speed(game, f)) < days))
                .ToList();

            if (!On(Feature.Predict))
            {
                // Without prediction, a high-value system is held when its defence is at least
                // HoldFactor times the attacking force.
                incomings[s] = new Incoming(s, attackers, force, troops, days, defence, HighValue(s) && defence >= HoldFactor * force);
            }
            else
            {
                var spaceWin = PredictSpace(game, k, s, defenders, attackers).Win;
                var garrison = s.Contents.Where(t => OwnTroop(t, Side) && t.Usable).Select(t => t.Type).ToList();
                var defences = s.Contents.Where(f =>
                {
                    if (f.Owner != Side || !f.Usable) return false;
                    var family = Family.Of(f.Type);
                    // Counts own usable objects in families 34 through 39 as fixed defences.
                    return family >= 34u && family < 40u;
                }).Select(f => f.Type).ToList();
                // With no enemy troops the ground side counts as won (1); otherwise it is 1 minus
                // PredictGround's value for that many copies of EnemyArmy.
                var groundWin = troops != 0
                    ? 1d - PredictGround(game, s, [.. Enumerable.Repeat(EnemyArmy, troops)], garrison, defences)
                    : 1d;
                // With prediction, a high-value system is held if either the space or the ground
                // chance reaches 0.6.
                incomings[s] = new Incoming(s, attackers, force, troops, days, defence, HighValue(s) && (spaceWin >= 0.6 || groundWin >= 0.6));
            }
        }
        Incomings = incomings;
    }

    internal void HoldOrEvacuate(GameState game, Known k, HashSet<GameObject> used)
    {
        var own = Own(game);
        // Threatened systems are handled in order of descending stored value, then by key, and the
        // loop ends when Room runs out.
        var ordered = Incomings.Values
            .OrderByDescending(i => _values.GetValueOrDefault(i.System.Ref))
            .ThenBy(i => i.System.Key);

        foreach (var incoming in ordered)
        {
            if (!Room) return;
            var s = incoming.System;

            if (incoming.Hold)
            {
                var strength = this.Fleets(game).Where(f => f.Container == s).Sum(f => k.Strength(f, Side));
                // Helpers are idle fleets outside any threatened system that reach s before the
                // attack, nearest first.
                var helpers = this.Fleets(game)
                    .Where(f => f.Container is StarSystem origin && origin != s && !Incomings.ContainsKey(origin)
                        && Idle(game, f, used) && Orders.TravelDays(game, origin, s, Orders.Speed(game, f)) < incoming.Days)
                    .OrderBy(f => Orders.TravelDays(game, (StarSystem)f.Container, s, Orders.Speed(game, f)))
                    .ThenBy(f => f.Key)
                    .ToList();
                foreach (var helper in helpers)
                {
                    // Reinforcement stops once the system's strength plus the counted fleets
                    // reaches HoldFactor times the force.
                    if (k.Strength(s, Side) + strength >= HoldFactor * incoming.Force || !Room) break;
                    if (Issue(game, Move(Side, helper, s), used)) strength += k.Strength(helper, Side);
                }
                // Every fleet at a held system is claimed in `used` so that later steps leave it
                // in place.
                foreach (var fleet in this.Fleets(game).Where(f => f.Container == s)) used.Add(fleet);
            }
            else
            {
                // The refuge is the nearest owned system that is neither threatened nor holding
                // known enemy fleets. If there is none, the system is left untouched.
                var refuge = own
                    .Where(o => o != s && !Incomings.ContainsKey(o) && k.Fleets(o, Enemy).Count == 0)
                    .OrderBy(o => Orders.Distance(o, s))
                    .ThenBy(o => o.Key)
                    .FirstOrDefault();
                if (refuge == null) continue;

                foreach (var fleet in this.Fleets(game).Where(f => f.Container == s && Idle(game, f, used)).OrderBy(f => f.Key).ToList())
                {
                    if (!Room || !Issue(game, Move(Side, fleet, refuge), used)) break;
                }
                foreach (var character in s.Contents.OfType<Character>().Where(c => Free(c, used)).OrderBy(c => c.Key).ToList())
                {
                    if (!Room || !Issue(game, Move(Side, character, refuge), used)) break;
                }
                // Skip(1) keeps the lowest-key usable troop behind as a garrison and moves the
                // rest out.
                var troops = s.Contents
                    .Where(t => OwnTroop(t, Side) && t.Usable && !t.Enroute && !used.Contains(t))
                    .OrderBy(t => t.Key)
                    .Skip(1)
                    .ToList();
                foreach (var troop in troops)
                {
                    if (!Room || !Issue(game, Move(Side, troop, refuge), used)) break;
                }
            }
        }
    }

    internal List<StarSystem> WatchTargets(GameState game, Known k)
    {
        var enemies = game.Systems.Where(system =>
        {
            var seen = Knowledge.See(game, system, Side);
            return !seen.Destroyed && seen.Owner == Enemy;
        }).ToList();
        var places = EnemyPlaces(game, k);

        // The list keeps high-value systems within 60 cascade days of an enemy system and weights
        // each as value × (1 + threat); for example, value 10 with threat 0.5 gives 15. The 15-day
        // cooldown is applied after Take(5), so fewer than five may come back.
        return Own(game)
            .Where(s => HighValue(s) && enemies.Any(e => Orders.TravelDays(game, s, e, CascadeDays) <= 60))
            .Select(s => (Place: s, Weight: _values.GetValueOrDefault(s.Ref) * (1d + Threat(game, k, s, places))))
            .OrderByDescending(x => x.Weight)
            .ThenBy(x => x.Place.Key)
            .Take(5)
            .Select(x => x.Place)
            .Where(s => !_watched.TryGetValue(s.Ref, out var day) || game.Day - day >= 15)
            .ToList();
    }

    internal void MarkWatched(StarSystem s, int day) => _watched[s.Ref] = day;

    private void SaveWatch(JsonObject j)
    {
        if (_watched.Count > 0)
            j["watched"] = new JsonArray(_watched.Select(e => (JsonNode)new JsonArray(e.Key, e.Value)).ToArray());
    }

    private void LoadWatch(JsonObject j)
    {
        if (j["watched"] is JsonArray watched)
        {
            foreach (var d in watched) _watched[(uint)d[0]] = (int)d[1];
        }
    }

    /// <summary>
    /// Gives a quarter of the enemy count rounded up, clamped to 2..8: 1 gives 2, 13 gives 4, 40
    /// gives 8.
    /// </summary>
    internal static int WingTarget(int enemy) => Math.Clamp((enemy + 3) / 4, 2, 8);

    internal List<(StarSystem, int)> WingNeeds(GameState game, Known k)
    {
        var threats = EnemyPlaces(game, k).Where(e => k.Fleets(e, Enemy).Count > 0).ToList();
        var needs = new List<(StarSystem Place, int Missing, int Hostile)>();

        foreach (var s in Own(game).Where(o => !o.Blockade))
        {
            var seen = threats
                .Where(e => Orders.TravelDays(game, e, s, CascadeDays) <= 60)
                .SelectMany(e => k.Fleets(e, Enemy))
                .SelectMany(f => k.Contents(f))
                .ToList();
            // Counts capital ships and objects with In(28, 32) in nearby enemy fleets, plus In(28,
            // 32) objects carried one level inside them.
            var hostile = seen.Count(v => Family.IsCapitalShip(v.Object.Type) || v.In(28u, 32u))
                + seen.Sum(v => k.Contents(v.Object).Count(c => c.In(28u, 32u)));
            if (hostile == 0) continue;

            // Only own objects directly in the system count as wings, and blockaded systems are
            // skipped entirely.
            var wings = s.Contents.Count(x =>
            {
                if (x.Owner != Side) return false;
                var family = Family.Of(x.Type);
                return family >= 28u && family < 32u;
            });
            if (WingTarget(hostile) > wings) needs.Add((s, WingTarget(hostile) - wings, hostile));
        }

        // Needs are ranked by value × (1 + hostile), then by key, and each entry returns the place
        // with its missing count.
        return needs
            .OrderByDescending(x => _values.GetValueOrDefault(x.Place.Ref) * (1 + x.Hostile))
            .ThenBy(x => x.Place.Key)
            .Select(x => (x.Place, x.Missing))
            .ToList();
    }
}
