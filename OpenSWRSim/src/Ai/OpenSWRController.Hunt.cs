/*
 * Plans hunts on the enemy's objective characters and headquarters, and picks and presses a siege
 * target, for one side's AI controller. Hunt launches at most two abductions, then spy missions on
 * systems where objective characters may be, then (Empire only) scouting or spying of headquarters
 * candidates. The caps count missions already running, and the shared targeted and used sets let
 * each later step skip targets and units claimed earlier in the same pass. SiegeTargetFor sets
 * _siege, which SiegeReach and FollowSiege then read. Hunt and siege progress round-trips through
 * a JsonObject, and RunSeed hashes the game seed with its inputs into a positive int.
 */
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using System.Text.Json.Nodes;

namespace OpenSWR.Sim.Ai;

public sealed partial class OpenSWRController : Controller
{
    // Siege groups formed so far.
    public int SiegeGroupsFormed => _siegeJoined.Count;
    public int SiegeDays { get; private set; }

    // Bombardments started against the siege target, and those that were issued.
    public int SiegeBombardTries { get; private set; }
    public int SiegeBombards { get; private set; }

    /// <summary>
    /// The order of the three steps matters: abductions claim targets and agents first, so spying
    /// and the headquarters hunt only get what is left in targeted and used.
    /// </summary>
    private void Hunt(GameState game, Known k, SectorMap map, List<Character> free,
        List<Agent> scoutUnits, List<Mission> running, ISet<GameObject> targeted,
        HashSet<GameObject> used, Action<IEnumerable<Covert>> sendCovert)
    {
        // Abductions, at most 2 at once.
        int liveAbduct = running.Count(m => m.Kind == Family.Abduction
            && m.Objective is GameObject o && EnemyObjective(o));
        if (liveAbduct < 2)
        {
            // Combat and visibility are captured before sendCovert runs. Only hunts whose target
            // is in targeted afterwards get an entry in HuntEstimates, so hunts that sendCovert
            // did not take are not recorded.
            var hunts = HuntAbductions(game, k, free, targeted, used).Take(2 - liveAbduct).ToList();
            var log = hunts.ToDictionary(x => x.Target, x =>
                (TargetCombat(game, (Character)x.Target),
                 ScreenViews.Sees(x.Target, Side)));
            sendCovert(hunts);
            foreach (Covert x in hunts.Where(x => targeted.Contains(x.Target)))
                HuntEstimates.Add((game.Day, x.Target.Ref, x.Success,
                    log[x.Target].Item1, log[x.Target].Item2));
        }

        // Spies, at most 3 at once.
        foreach (uint s in _huntSpies.Where(e => game.Day - e.Value >= 60).Select(e =>
            e.Key).ToList()) _huntSpies.Remove(s);
        // Stale entries (60 or more days old) were just removed, so espionage on those systems no
        // longer counts toward the cap of three and the systems can be picked again.
        int liveSpy = running.Count(m => m.Kind == Family.Espionage
            && m.Objective is StarSystem x && _huntSpies.ContainsKey(x.Ref));
        // Characters are taken in key order, and each gets at most one new spy: the first system
        // from HuntSearch that a spy can be sent to.
        foreach (Character c in game.Characters.Where(EnemyObjective)
            .OrderBy(c => c.Key))
            foreach (StarSystem s in HuntSearch(game, k, c))
            {
                // This break only leaves the inner loop. Once the cap is reached, each later
                // character breaks again at once.
                if (liveSpy >= 3 || !Room) break;
                if (targeted.Contains(s)) continue;
                // When SpyAt fails, the next system in this character's search order is tried.
                if (!SpyAt(game, k, s, free, used)) continue;
                targeted.Add(s);
                // The day recorded here is what the 60-day expiry above measures from.
                _huntSpies[s.Ref] = game.Day;
                HuntSpiesSent++;
                liveSpy++;
                break;
            }
        if (Side != Owner.Empire) return;
        // Headquarters hunt: scout or spy on the candidates in search order.
        int liveHq = running.Count(m => m.Kind is Family.Espionage or Family.ReconMission
            && m.Objective is StarSystem x && _hqCandidates.ContainsKey(x.Ref));
        // When no recon mission type exists, unexplored candidates can never be queued, and only
        // explored ones are spied on.
        MissionRecord? recon = TypeOf(game, Family.ReconMission);
        foreach (StarSystem s in HqSearchOrder(game))
        {
            if (liveHq >= 3 || !Room) break;
            if (targeted.Contains(s)) continue;
            bool queued = false;
            if (!Knowledge.See(game, s, Side).Explored)
            {
                // An unexplored system can only be scouted.
                if (recon != null && scoutUnits.FirstOrDefault(a => !used.Contains(a) &&
                    MissionEligibility.Validate(game, CommandType.MissionCreate, Side,
                        recon.Common.Ref, [a], Array.Empty<GameObject>(), s) == null)
                    is { } scout && Issue(game,
                        new Command(CommandType.MissionCreate, Side)
                        { Targets = [(scout, 0)], ArgRef = s,
                          Fields = [0, 0, recon.Common.Ref] }, used))
                {
                    // The scout is dropped from the shared list, so later candidates in this loop
                    // cannot pick the same unit.
                    scoutUnits.Remove(scout);
                    queued = true;
                }
            }
            else
                queued = SpyAt(game, k, s, free, used);
            if (!queued) continue;
            targeted.Add(s);
            liveHq++;
        }
    }

    /// <summary>
    /// The party's travel time is its slowest member's. An agent with no location, or already at
    /// the target, counts 0 days, and one not at a star system counts 1. Max on an empty team
    /// throws.
    /// </summary>
    internal static int HuntDays(GameState game, IEnumerable<Agent> team, StarSystem to) =>
        team.Max(a =>
        {
            GameObject? at = Missions.Location(a);
            if (at == null || at == to) return 0;
            return at is StarSystem from
                ? Orders.TravelDays(game, from, to, Orders.Speed(game, a))
                : 1;
        });

    /// <summary>
    /// Chance that the party is not foiled, times the table value clamped to 0..CascadeDays and
    /// read as a percentage. A missing table value counts as 0. Example: foil chance 0.2 and table
    /// value 70 (within the clamp) give 0.8 × 0.70 = 0.56.
    /// </summary>
    internal double HuntEstimate(GameState game, Known k, List<Agent> team, List<Agent> decoys,
        Character target, CovertKnown known) =>
        (1d - FoilChance(game, team, known, decoys))
        * Math.Clamp(Missions.Table(game, "ABDCMSTB",
            team.Max(a => Missions.Enhanced(game, a, 5)) - TargetCombat(game, target))
            .GetValueOrDefault(), 0, CascadeDays) / 100d;

    /// <summary>
    /// Abductions of the enemy's objective characters where this side knows them to be: for each, the free agent
    /// whose party, decoys added, estimates best, kept only when the estimate reaches <see cref="HuntGate"/> and the
    /// party gets there within <see cref="MaxHuntDays"/>. An agent goes on one party only.
    /// </summary>
    private List<Covert> HuntAbductions(GameState game, Known k, List<Character> free, ISet<GameObject> targeted, HashSet<GameObject> used)
    {
        var result = new List<Covert>();
        // Without this mission type there is nothing to launch, so the result is empty.
        MissionRecord? type = TypeOf(game, 98u);
        if (type is null) return result;
        // An agent is unavailable once it sits in any party already chosen in this call, as a
        // member or as a decoy.
        bool available(Agent a) => !used.Contains(a) && result.All(x => !x.Team.Contains(a) && !(x.Decoys ?? []).Contains(a));
        foreach (Character c in game.Characters.Where(EnemyObjective).OrderBy(c => c.Key))
        {
            // Characters already targeted, or whose location this side does not know as a star
            // system, are skipped.
            if (targeted.Contains(c) || Knowledge.Location(game, c, Side) is not StarSystem at) continue;
            bool valid(List<Agent> team, List<Agent> decoys) => MissionEligibility.Validate(game, CommandType.MissionCreate, Side, type.Common.Ref, team, [.. decoys], c) is null;
            CovertKnown known = KnownAt(game, k, at, true, MedianSystem(game, k));
            // Free special forces come first, then free characters, with agents already committed
            // removed.
            List<Agent> pool = FreeSpecialForces(game, used).Concat(free).Where(available).ToList();
            // With the agents feature on, decoys are looked up from the pool without the agent;
            // when none are found, or with the feature off, the agent goes alone.
            (List<Agent>, List<Agent>) party(Agent a) =>
                On(Feature.Agents) && AgentDecoys(game, 98u, c, known, [a], [], pool.Where(x => x != a), valid, out _, k, 0) is { } d ? d : ([a], []);
            // Candidates pass validity, the HuntGate estimate and MaxHuntDays, in that order.
            // Among the survivors, the highest estimate wins, then fewer travel days, then the
            // lower key.
            var best = pool.Where(a => valid([a], [])).OrderByDescending(a => Missions.Enhanced(game, a, 5))
                .Select(a => (Party: party(a), a.Key))
                .Select(x => (x.Party, x.Key, Estimate: HuntEstimate(game, k, x.Party.Item1, x.Party.Item2, c, known)))
                .Where(x => x.Estimate >= HuntGate)
                .Select(x => (x.Party, x.Key, x.Estimate, Days: HuntDays(game, x.Party.Item1, at)))
                .Where(x => x.Days <= MaxHuntDays)
                .OrderByDescending(x => x.Estimate).ThenBy(x => x.Days).ThenBy(x => x.Key).FirstOrDefault();
            // FirstOrDefault yields a default tuple when no candidate survives, so a null team
            // means no abduction for this character.
            if (best.Party.Item1 is null) continue;
            result.Add(new Covert(98u, c, best.Party.Item1, best.Estimate, best.Estimate, best.Party.Item2));
        }
        return result;
    }

    internal int TargetCombat(GameState game, Character c)
    {
        // A character this side sees on screen is judged by its real enhanced value. Otherwise the
        // definition is used: base plus half the variance, with integer division.
        if (ScreenViews.Sees(c, Side)) return Missions.Enhanced(game, c, 5);
        CharacterRecord def = c.Definition;
        int combat = (int)(def.Skills.Combat.Base + def.Skills.Combat.Variance / 2u);
        // For a known Jedi, GameMath.Pct of the combat value at the midpoint Jedi level is added.
        // Example: combat base 60 with variance 21 gives 60 + 10 = 70 before this step.
        return def.IsKnownJedi != 0u
            ? combat + GameMath.Pct(combat, (int)(def.JediLevel.Base + def.JediLevel.Variance / 2u))
            : combat;
    }

    /// <summary>
    /// OrderBy is stable, so the incoming ranking is kept within each group, and abductions of
    /// enemy objectives move to the front.
    /// </summary>
    internal List<Covert> HuntFirst(IEnumerable<Covert> ranked) =>
        ranked.OrderBy(x => x.Kind == Family.Abduction && EnemyObjective(x.Target) ? 0 : 1).ToList();

    internal StarSystem? SiegeTarget(GameState game)
    {
        StarSystem? target;
        // Any side other than the Empire aims at the first system of Coruscant's type. The Empire
        // aims at its enemy's headquarters, but only while that is not seen as destroyed and its
        // location is known as a star system.
        if (Side != Owner.Empire)
            target = game.Systems.FirstOrDefault(x => x.Type == Refs.Coruscant);
        else
        {
            GameObject? hq = HqObject(game);
            target = hq != null && !Knowledge.See(game, hq, Side).Destroyed
                ? Knowledge.Location(game, hq, Side) as StarSystem
                : null;
        }
        if (target == null) return null;
        Seen seen = Knowledge.See(game, target, Side);
        if (seen.Destroyed || seen.Owner != Enemy) return null;
        // The Alliance also needs more systems of its own than it sees the enemy holding. With 10
        // against 10 there is no siege.
        if (Side == Owner.Alliance && Own(game).Count <= game.Systems.Count(x =>
            {
                Seen s = Knowledge.See(game, x, Side);
                return !s.Destroyed && s.Owner == Enemy;
            }))
            return null;
        return target;
    }

    internal int SiegeTroopsFor(GameState game, Known k, StarSystem target)
    {
        int support = Knowledge.See(game, target, Side).Support;
        // The Alliance sizes the extra troops from the target's support. Other sides use
        // CascadeDays minus that support.
        int cascade = Side == Owner.Alliance ? support : CascadeDays - support;
        return AttackTroopsFor(k, target) + Systems.BaseRequirement(game, cascade);
    }

    private void FollowSiege(IEnumerable<AttackGroup> groups)
    {
        // When the siege target changes, groups still aimed at the old one are moved to the new
        // one, which may be null. The current target is then remembered for the next call.
        if (_lastSiege is uint old && old != _siege?.Ref)
            foreach (AttackGroup g in groups.Where(g => g.Target?.Ref == old))
                g.Target = _siege;
        _lastSiege = _siege?.Ref;
    }

    internal StarSystem? SiegeTargetFor(GameState game, StarSystem from)
    {
        // _siege is recomputed on every call, and SiegeReach reads it, so this assignment must
        // come first.
        _siege = Sieging ? SiegeTarget(game) : null;
        return SiegeReach(game, from) ? _siege : null;
    }

    private bool SiegeReach(GameState game, StarSystem from)
    {
        StarSystem hold = _siege;
        // The reach test uses CascadeDays as the travel speed and allows up to 60 days.
        return hold != null &&
            Orders.TravelDays(game, from, hold, CascadeDays) <= 60;
    }

    private bool SiegeBombard(GameState game, Known k, StarSystem target, HashSet<GameObject> used)
    {
        // All usable fleets at the target bombard together.
        List<Fleet> fleets = Fleets(game)
            .Where(f => f.Container == target && f.Usable && !f.Enroute && !used.Contains(f))
            .OrderBy(f => f.Key).ToList();
        // Only without enemy fleets present and with a known enemy garrison.
        if (fleets.Count > 0 && k.Fleets(target, Enemy).Count <= 0
            && EnemyGarrisonSeen(k, target)
            && IssueBombard(game, target, fleets, used, CommandType.Bombard) is var done
        ) {
            // The pattern `is var done` always matches, so IssueBombard runs only when the earlier
            // conditions hold. Each such call counts as a try, and only successful ones count as
            // bombards.
            SiegeBombardTries++;
            if (done) SiegeBombards++;
            return done;
        }
        return false;
    }

    // Headquarters hunt, spy and siege progress.
    private void SaveObjectives(JsonObject j)
    {
        // Empty or unset state is left out, and LoadObjectives treats a missing key as "leave as
        // is".
        if (_hqInit) j["hqInit"] = true;
        if (_hqCandidates.Count > 0)
            j["hqCandidates"] = new JsonArray(_hqCandidates.Select(e =>
                (JsonNode)new JsonArray(e.Key, e.Value)).ToArray());
        if (_hqKnownAt is uint kna) j["hqKnownAt"] = kna;
        if (_huntSpies.Count > 0)
            j["huntSpies"] = new JsonArray(_huntSpies.Select(e =>
                (JsonNode)new JsonArray(e.Key, e.Value)).ToArray());
        if (_huntWait.Count > 0)
            j["huntWait"] = new JsonArray(_huntWait.Select(e =>
                (JsonNode)new JsonArray(e.Key, e.Value)).ToArray());
        if (_lastSiege is uint ls) j["lastSiege"] = ls;
    }

    private void LoadObjectives(JsonObject j)
    {
        // Entries are added on top of what the dictionaries already hold; nothing is cleared
        // first. Candidate and spy values load as ints, wait values as uints.
        _hqInit = j["hqInit"] != null;
        if (j["hqCandidates"] is JsonArray hc)
            foreach (var el in hc) _hqCandidates[(uint)el![0]!] = (int)el[1]!;
        if (j["hqKnownAt"] is { } h) _hqKnownAt = (uint)h;
        if (j["huntSpies"] is JsonArray hs)
            foreach (var el in hs) _huntSpies[(uint)el![0]!] = (int)el[1]!;
        if (j["huntWait"] is JsonArray hw)
            foreach (var el in hw) _huntWait[(uint)el![0]!] = (uint)el[1]!;
        if (j["lastSiege"] is { } ls) _lastSiege = (uint)ls;
    }

    public int Predictions { get; private set; }

    /// <summary>
    /// Folds the seed, day, system, forces and run into a polynomial hash modulo 2147483645. Adding
    /// 1 keeps the result in 1..2147483645, which fits in an int. The first step from a seed of 0
    /// and day 5 gives h = 5.
    /// </summary>
    private static int RunSeed(GameState game, int day, uint system, int forces, int run)
    {
        long h = unchecked((uint)game.Settings.Seed);
        foreach (long p in new long[] { day, system, (uint)forces, run })
        {
            h = (h * 1000003 + p) % 2147483645L;
        }
        return (int)h + 1;
    }

    private void ClearCaches(int day)
    {
        // The space and ground caches live for one day. Repeated calls on the same day keep them,
        // and the first call on a new day empties both.
        if (day == _cacheDay) return;
        _cacheDay = day;
        _spaceCache.Clear();
        _groundCache.Clear();
    }
}
