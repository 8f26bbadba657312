using System.Text.Json;
using System.Text.Json.Nodes;
using OpenSWR.Data;
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim.Ai;

public sealed partial class OpenSWRController : Controller
{
    /// <summary>
    /// Restore what carries between days from the saved state. With nothing saved, only the day the orders
    /// were issued is set.
    /// </summary>
    internal void Load(GameState game, int issued, JsonObject? j)
    {
        Issued = issued;
        // With no saved state, everything except Issued keeps the value it already had.
        if (j == null) return;
        // Once a saved object is given, "decided" must be present, or the cast throws. The keys
        // read further down with nullable casts or "is JsonArray" checks may be absent.
        Decided = (int)j["decided"]!;
        LoadAttack(game, j);
        LoadLandings(j);
        LoadWatch(j);
        LoadExperience(j);
        LoadIntel(j);
        LoadAgents(j);
        LoadIdle(j);
        LoadSwarm(j);
        LoadObjectives(j);
        LoadTroopFit(j);
        LoadBombard(j);
        LoadCascade(j);
        RecruitTotal = (int?)j["recruitTotal"];
        Recruited = (int?)j["recruited"] ?? 0;
        EconomyOnly = (bool?)j["economyOnly"] ?? false;
        LoadGate(j);
        // Each refused entry holds four or five numbers. Items 0, 1, 2 and, when present, 4 form
        // the key, with a missing fifth item read as 0. Item 3 is the stored value.
        foreach (JsonNode? n in j["refused"]!.AsArray()) _refused[(((int)n![0]!, (uint)n[1]!, (uint)n[2]!, n!.AsArray().Count > 4 ? (uint)n[4]! : 0))] = (int)n[3]!;
        _lastTaunt = (int?)j["lastTaunt"];
        if (j["passed"] is JsonArray pd) foreach (JsonNode? n in pd) _passed[(uint)n![0]!] = (int)n[1]!;
        if (j["taunts"] is JsonArray ta)
            for (int t = 0; t < Math.Min(ta.Count, _taunts.Length); t++) _taunts[t] = (int)ta[t]!;
        if (j["owned"] is JsonArray oa) _owned = [.. oa.Select(r => (uint)r!)];
        if (j["enemyHeld"] is JsonArray ea) _enemyHeld = [.. ea.Select(r => (uint)r!)];
        _launchedAt = (uint?)j["launchedAt"];
        if (j["seen"] is JsonArray sd) foreach (JsonNode? n in sd) _seen[(uint)n![0]!] = (int)n[1]!;
        if (j["foiled"] is JsonArray fd) foreach (JsonNode? n in fd) _foiled[((uint)n![0]!, (uint)n[1]!)] = (int)n[2]!;
        if (j["foilMarks"] is JsonArray ffd) foreach (JsonNode? n in ffd) _foilMarks[(uint)n![0]!] = ((int)n[1]!, (int)n[2]!);
        if (j["lowSince"] is JsonArray lsd) foreach (JsonNode? n in lsd) _lowSince[(uint)n![0]!] = (int)n[1]!;
    }

    /// <summary>How many teams led by a character went with fewer decoys than they wanted.</summary>
    public int FewerDecoys { get; private set; }

    /// <summary>The special forces held back for a pivot, and the target each is kept for.</summary>
    internal IReadOnlyDictionary<Agent, uint> Reserved => _reserved;

    /// <summary>
    /// With nothing known of what watches an enemy system, assume what the median system's pools show,
    /// or failing that the cheapest troops the enemy can field.
    /// </summary>
    internal CovertKnown Assume(GameState game, Known k, StarSystem at, CovertKnown known, StarSystem? median)
    {
        // Any existing knowledge of the system, or a system not seen as enemy-held, is returned
        // unchanged.
        if (!On(Feature.Decoys) || known.Count >= 1 || Knowledge.See(game, at, Side).Owner != Enemy) return known;
        if (median != null && median != at && Pools(game, k, median, true) is { Count: > 0 } pooled)
            return pooled with { MinFoil = known.MinFoil };
        TroopRecord? cheapest = game.Definitions.Troops
            .Where(t => (Enemy == Owner.Alliance ? t.Alliance : t.Empire) != 0)
            .OrderBy(t => t.MaintenanceCost)
            .ThenBy(t => t.Common.Ref)
            .FirstOrDefault();
        return cheapest == null
            ? known
            : new CovertKnown([], [new Detector(Detection(game, cheapest.Common.Ref), 0, 0, false)], known.MinFoil);
    }

    /// <summary>
    /// Add decoys to a team up to what the target calls for. Null when the team stays short of the decoys a
    /// target that foiled us before demands; <paramref name="shortBy"/> then says by how many.
    /// </summary>
    internal (List<Agent>, List<Agent>)? StepDecoys(GameState game, uint kind, GameObject target, CovertKnown known, List<Agent> team, List<Agent> decoys, IEnumerable<Agent> pool, Func<List<Agent>, List<Agent>, bool> valid, out int shortBy, Known k, int value, double? successCap)
    {
        shortBy = 0;
        int room = TeamCap(kind, target) - team.Count;
        bool led = team.Any(a => a is Character);
        // Without a character leading, mission kind 82 takes one decoy only when more than a
        // quarter of the force is idle.
        int want = led ? CharacterTarget(kind, target) : kind == 82 && IdleShare(game) > 0.25 ? 1 : 0;
        // A target that foiled us before demands at least one decoy, or one per known detector.
        int need = _foiledTargets.Contains(target.Ref) ? Math.Max(1, known.Count) : 0;
        // Want never drops below need, and both are capped by the room left in the team.
        want = Math.Min(Math.Max(want, need), room);
        need = Math.Min(need, room);
        var chosen = new List<Agent>(decoys);
        if (chosen.Count < want)
        {
            IEnumerable<Agent> candidates = pool.Where(a => Family.IsSpecialForce(a.Type) && !team.Contains(a) && !chosen.Contains(a)
                && (!_reserved.TryGetValue(a, out uint kept) || kept == target.Ref));
            candidates = k != null && kind != 82
                ? candidates.OrderBy(a => Worth(game, kind, [a], Attempt(game, k, kind, a, target), value, known, null, null)).ThenBy(a => a.Key)
                : candidates.OrderBy(a => Missions.Enhanced(game, a, 1)).ThenBy(a => a.Key);
            foreach (Agent agent in candidates.ToList())
            {
                if (chosen.Count >= want) break;
                // Validity is checked with the candidate added, so a rejected agent does not block
                // later ones.
                if (!valid(team, [.. chosen, agent])) continue;
                if (led && k != null && kind != 82
                    && TeamSuccess(game, k, kind, target, team, [.. chosen, agent], known, successCap) < TeamSuccess(game, k, kind, target, team, chosen, known, successCap) - 1e-9)
                    Probe?.SuccessSkipped.Add(agent);   // a decoy that would lower the team's chances stays behind
                else chosen.Add(agent);
            }
        }
        // When room is zero or less, need is capped to match, so this never fails for lack of
        // room.
        if (chosen.Count < need)
        {
            shortBy = need - chosen.Count;
            return null;
        }
        return (team, chosen);
    }

    /// <summary>How many decoys a team led by a character wants: three for the major missions against a major target, otherwise two.</summary>
    private static int CharacterTarget(uint kind, GameObject target)
        => Major(target) && kind is >= 97 and <= 99 ? 3 : 2;

    /// <summary>Count a team led by a character that goes with fewer decoys than it would want.</summary>
    private void CountFewer(uint kind, GameObject target, IReadOnlyList<Agent> team, int decoys)
    {
        if (On(Feature.Decoys) && team.Any(a => a is Character)
            && decoys < Math.Min(CharacterTarget(kind, target), TeamCap(kind, target) - team.Count))
            FewerDecoys++;
    }

    /// <summary>The share of the force that is to hand.</summary>
    private double IdleShare(GameState game)
    {
        List<Agent> pool = SpecialForces(game);
        // An empty pool gives 0 rather than a division by zero.
        return pool.Count == 0 ? 0 : (double)pool.Count(a => !a.OnMission && a.Completed) / pool.Count;
    }

    /// <summary>The sector of the empire's capital, or of the alliance's headquarters while it holds it - failing that, of its first world.</summary>
    public static Sector? HomeSector(GameState game, Owner side)
    {
        if (side == Owner.Empire) return game.Systems.FirstOrDefault(s => s.Type == Refs.Coruscant)?.Sector;
        StarSystem? hq = game.HeadquartersSystem;
        if (hq?.Owner == side) return hq.Sector;
        // Taking the lowest Key fixes which world counts as the first one.
        return game.Systems.Where(s => s.Owner == side && !s.Destroyed).OrderBy(s => s.Key).FirstOrDefault()?.Sector;
    }

    /// <summary>What a system is worth to its holder.</summary>
    /// <param name="see">How each other system in the sector is seen: its owner and whether it is populated.</param>
    public static int SystemValue(GameState game, Owner side, StarSystem s, Sector? home, Func<StarSystem, (Owner Owner, bool Populated)> see)
    {
        int value = 0;
        var own = s.Contents.Where(x => x.Owner == side && x.Existing).ToList();
        if (side == Owner.Empire ? s.Type == Refs.Coruscant   // the capital itself
            : own.Any(x => Family.Of(x.Type) is 32 or 33))    // the alliance's headquarters
            value += CascadeDays;
        // What stands in the system adds to its worth, by its family.
        foreach (GameObject x in own)
            value += Family.Of(x.Type) switch
            {
                >= 34 and <= 39 or 44 or 45 => 5,
                >= 40 and <= 42 => MaxHuntDays,
                _ => 0,
            };
        // Spare energy and raw materials, up to ten.
        value += Math.Min(10, Math.Max(0, s.Energy - s.UsedEnergy) + Math.Max(0, s.RawMaterials - s.UsedRaw));
        if (s.Sector == home) value += 10;
        // A populated world that gives its holder the sector's majority is worth more to hold.
        var sector = game.Systems.Where(x => x.Sector == s.Sector)
            .Select(x => x == s ? (side, s.Populated) : see(x))
            .Where(x => x.Item2).ToList();
        int mine = sector.Count(x => x.Item1 == side);
        // The count of mine includes this world itself. The bonus applies only when this world is
        // what tips the majority. For example, with 5 populated worlds and 3 mine, 6 > 5 and 4 <=
        // 5, so the bonus applies. With 4 mine, 6 > 5 fails the second test, so it does not.
        if (s.Populated && 2 * mine > sector.Count && 2 * (mine - 1) <= sector.Count) value += CascadeDays / 10;
        return value;
    }

    internal int Value(GameState game, StarSystem s, Sector? home)
        => SystemValue(game, Side, s, home, x =>
        {
            Seen seen = Knowledge.See(game, x, Side);
            return (seen.Owner, seen.Populated);
        });
    internal void RefreshValues(GameState game)
    {
        Sector? home = HomeSector(game, Side);
        _previousValues.Clear();
        // The old values must be copied before _values is cleared below, or the previous values
        // would be lost.
        foreach ((uint r, int v) in _values) _previousValues[r] = v; // what each system was worth before this refresh
        _values.Clear();
        _high.Clear();
        List<StarSystem> own = Own(game);
        foreach (StarSystem s in own) _values[s.Ref] = Value(game, s, home);
        // This marks the top third of owned systems, rounded up: 4 owned gives 2, 1 gives 1, none
        // gives none. Ties go to the lower Key, so the choice does not depend on enumeration
        // order.
        foreach (StarSystem s in own.OrderByDescending(s => _values[s.Ref]).ThenBy(s => s.Key).Take((own.Count + 2) / 3)) _high.Add(s.Ref);
    }
    internal bool HighValue(StarSystem s) => _high.Contains(s.Ref);

    /// <summary>The enemy's fleets and troops reachable to <paramref name="s"/> within sixty days, weighted by how soon he could be there.</summary>
    internal double Threat(GameState game, Known k, StarSystem s, List<StarSystem> enemyPlaces)
    {
        double threat = 0;
        foreach (StarSystem e in enemyPlaces)
        {
            int d = Orders.TravelDays(game, e, s, CascadeDays);
            if (d > 60) continue;
            // The weight falls linearly from 1 at distance 0 to 0 at sixty days. For example, 15
            // days gives 0.75, and 60 days adds nothing.
            double weight = 1 - d / 60.0;
            threat += EnemyTroops(k, e) * weight;
            foreach (GameObject fleet in k.Fleets(e, Enemy))
            {
                List<ViewObject> ships = k.Contents(fleet).Where(v => Family.IsCapitalShip(v.Object.Type)).ToList();
                int troops = ships.Sum(v => (int)(game.Definitions.CapitalShips.FirstOrDefault(r => r.Common.Ref == v.Object.Type)?.TroopCapacity ?? 0));
                bool unloaded = ships.Any(v => k.Contents(v.Object).Any(x => x.In(16, 20)));
                // Troops already unloaded from a ship count in full whatever the distance, while
                // troops still aboard are weighted by travel time.
                threat += troops * (unloaded ? 1 : weight);
            }
        }
        return threat;
    }
    private List<StarSystem> EnemyPlaces(GameState game, Known k)
        => game.Systems.Where(s => Knowledge.See(game, s, Side) is { Destroyed: false, Owner: var o } && o == Enemy || k.Fleets(s, Enemy).Count > 0).ToList();
    /// <summary>
    /// The troops each threatened world calls for, and those of them that can be met from the troops not
    /// already holding a world at risk.
    /// </summary>
    internal (Dictionary<StarSystem, int> Allocated, Dictionary<StarSystem, int> Assigned) Defence(GameState game, Known k)
    {
        List<StarSystem> places = EnemyPlaces(game, k);                  // where he holds or has fleets: where he could come from
        List<StarSystem> enemies = game.Systems.Where(s => Knowledge.See(game, s, Side) is { Destroyed: false, Owner: var o } && o == Enemy).ToList();
        var allocated = new Dictionary<StarSystem, int>();
        foreach (Incoming x in Incomings.Values
                     .Where(x => x.Hold && x.System.Populated)
                     .OrderByDescending(x => _values.GetValueOrDefault(x.System.Ref))
                     .ThenBy(x => x.System.Key)) allocated[x.System] = x.Troops + 1;
        foreach ((StarSystem s, double threat, bool arrives) in Own(game)
                     .Where(s => s.Populated && HighValue(s) && !Incomings.ContainsKey(s))
                     .Select(s => (s, Threat(game, k, s, places), enemies.Any(e => Orders.TravelDays(game, s, e, CascadeDays) <= 60)))
                     .Where(x => x.Item2 > 0 || (x.Item3 && On(Feature.Experience)))
                     .OrderByDescending(x => _values.GetValueOrDefault(x.Item1.Ref) * (1 + x.Item2)) // richer and more exposed first
                     .ThenBy(x => x.Item1.Key))
        {
            // With HoldFactor applied, one troop is added before rounding up. A world with no
            // fleet or troop threat starts from 0 and is kept only through the landing floor
            // below.
            int troops = threat > 0 ? (int)Math.Ceiling(threat * HoldFactor + 1) : 0;
            // A world within reach of the enemy is held against at least what his landings have brought of late.
            allocated[s] = arrives && On(Feature.Experience) ? Math.Max(troops, ExpectedLanding + 1) : troops;
        }
        // This can be negative when garrisons at risk exceed own troops, and then no world is
        // assigned.
        int uncommitted = OwnTroops(game) - Own(game).Where(AtRisk).Sum(Garrison);
        var assigned = new Dictionary<StarSystem, int>();
        // The allocation is greedy. A world whose need exceeds what is left is skipped, but a
        // smaller need after it can still be met.
        foreach ((StarSystem s, int t) in allocated) if (uncommitted >= t) { assigned[s] = t; uncommitted -= t; }
        return (allocated, assigned);
    }

    /// <summary>The troops recent landings brought, most recent last.</summary>
    internal IReadOnlyList<int> Landings => _landings;
    /// <summary>The troops the next landing is likely to bring: the average of recent ones, or four with none seen.</summary>
    internal int ExpectedLanding => _landings.Count == 0 ? 4 : (int)Math.Ceiling(_landings.Average());
    /// <summary>
    /// Only the last ten landings are kept, the oldest dropped first.
    /// </summary>
    internal void RecordLanding(int troops) { _landings.Add(troops); if (_landings.Count > 10) _landings.RemoveAt(0); }

    private void SaveCascade(JsonObject j)
    {
        if (_supportGains.Count > 0) j["supportGains"] = new JsonArray(_supportGains.Select(e => (JsonNode)new JsonArray(e.Key, e.Value)).ToArray());
    }

    private void LoadCascade(JsonObject j)
    {
        if (j["supportGains"] is JsonArray g) foreach (JsonNode? n in g) _supportGains[(uint)n![0]!] = (int)n[1]!;
    }

    private void SaveLandings(JsonObject j)
    {
        // An empty list is not written, and a missing key loads as no landings.
        if (_landings.Count > 0) j["landings"] = new JsonArray(_landings.Select(x => (JsonNode)x).ToArray());
    }

    private void LoadLandings(JsonObject j)
    {
        // Loading goes through RecordLanding, so a saved list longer than ten is cut to its last
        // ten.
        if (j["landings"] is JsonArray la) foreach (JsonNode? n in la) RecordLanding((int)n!);
    }
}
