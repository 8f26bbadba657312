/*
 * Decides where this side's AI holds systems with troops, which systems it pacifies or gathers
 * intel on, and when it tries, trusts or pauses covert mission kinds. Receive turns game events
 * into state: last-seen days, per-kind success counts, foils and pauses, and a recruit count.
 * TrialOpen, PriorCap, Useful and Paused read that state back when choosing missions. Sectors
 * builds the SectorMap of rings, power base and frontier that IntelReach and UnexploredInReach
 * filter systems by. Each Save method writes only non-empty or non-zero values to a JsonObject,
 * and its Load pair reads them back.
 */
using OpenSWR.Data.Dat;
using System.Collections.Immutable;
using System.Text.Json.Nodes;

namespace OpenSWR.Sim.Ai;

public sealed partial class OpenSWRController : Controller
{
    /// <summary>
    /// When this feature is off, HoldReload returns null, SwarmFloor is a flat 2 and HoldUprisings
    /// does nothing.
    /// </summary>
    private bool Holding => On(OpenSWRController.Feature.Hold);

    /// <summary>
    /// One troop per 10 points of support missing below 60, rounded up; support 35 gives ceil(2.5)
    /// = 3, and support of 60 or more clamps to 0.
    /// </summary>
    internal int HoldRequirement(GameState game, StarSystem s) => Math.Max(0, (int)Math.Ceiling((60 - s.SupportFor(Side)) / 10.0));

    internal int KeepOf(StarSystem s) => Keep(s);

    /// <summary>The nearest own system, other than the one a squad is standing in, that still has troops to spare</summary>
    internal StarSystem? HoldReload(GameState game, StarSystem from, HashSet<GameObject> used) =>
        !Holding ? null
        : Own(game).Where(x => !ReferenceEquals(x, from)
            && SwarmSpare(game, x, used).Count > 0)
            .OrderBy(x => Orders.Distance(from, x)).ThenBy(x => x.Key).FirstOrDefault();

    /// <summary>
    /// A floor of at least 2; with holding on, support 20 raises it to ceil(40 / 10) = 4.
    /// </summary>
    private int SwarmFloor(GameState game, StarSystem s) =>
        Holding ? Math.Max(2, HoldRequirement(game, s)) : 2;

    /// <summary>A group standing in an own system with an uprising lands troops until the system reaches its floor</summary>
    private void HoldUprisings(GameState game, List<Fleet> fleets, HashSet<GameObject> used)
    {
        if (!Holding)
        {
            return;
        }

        foreach (AttackGroup g in _groups)
        {
            // Skips a group whose fleet is absent from the list, still en route, outside a system,
            // or in a system that is not owned by the side or not known to have an uprising.
            if (fleets.FirstOrDefault(x => x.Ref == g.Fleet) is not { Enroute: false } f
                || f.Container is not StarSystem s || s.Owner != Side || !Knowledge.See(game, s, Side).Uprising)
            {
                continue;
            }

            // Counts only own troops already in the system; a zero or negative result makes the
            // loop below stop at once.
            int missing = SwarmFloor(game, s) - s.Contents.Count(x => OwnTroop(x, Side));
            // Candidates are usable, not yet used troops carried inside the fleet's capital ships,
            // taken in key order so the same troops are chosen each run.
            foreach (GameObject x in f.Contents.Where(x => Family.IsCapitalShip(x.Type))
                .SelectMany(x => x.Contents).Where(x => OwnTroop(x, Side) && x.Usable && !used.Contains(x)).OrderBy(x => x.Key).ToList())
            {
                if (missing <= 0 || !Room)
                {
                    break;
                }

                // The shortfall drops only when Issue reports success, so a refused order leaves
                // the next troop to try.
                if (Issue(game, Move(Side, x, s), used))
                {
                    missing--;
                }
            }
        }
    }

    private bool Holdable => On(OpenSWRController.Feature.Holdable);

    private bool Pacifying => On(OpenSWRController.Feature.Pacify);

    /// <summary>Every populated system the side owns whose known share is below 60, lowest share first and then lowest key</summary>
    internal List<StarSystem> PacifyTargets(GameState game) => game.Systems
        .Where(s =>
        {
            // Everything here, ownership included, comes from the side's known view; systems with
            // an uprising are left out.
            Seen v = Knowledge.See(game, s, Side);
            return v.Populated && !v.Uprising && !v.Destroyed && v.Owner == Side && KnownShare(game, s) < 60;
        }).OrderBy(s => KnownShare(game, s)).ThenBy(s => s.Key).ToList();

    /// <summary>The support for this side in a system as far as the side knows it</summary>
    private int KnownShare(GameState game, StarSystem s)
    {
        Seen v = Knowledge.See(game, s, Side);
        // Support is read from the Alliance's side, so any other side takes the complement: known
        // support 40 is a share of 60.
        return Side == Owner.Alliance ? v.Support : 100 - v.Support;
    }

    /// <summary>Whether a fleet can carry the troops a target needs to be held</summary>
    internal bool HoldableTarget(GameState game, Known k, Fleet f, StarSystem target)
    {
        int share = KnownShare(game, target);
        // A share of 30 or more is treated as holdable whatever the fleet carries.
        if (share >= 30)
        {
            return true;
        }

        // The same rounding as HoldRequirement on the known share: share 12 needs ceil(4.8) = 5
        // troops, and the fleet needs room for those plus the attack troops.
        int required = Math.Max(0, (int)Math.Ceiling((60 - share) / 10.0));
        return FleetRoom(game, f) >= required + AttackTroopsFor(k, target);
    }

    internal bool TrialOpen(uint kind, int day)
    {
        // Open only for a tracked kind with fewer than 5 ended missions, and then once every 90
        // days from the last trial recorded by TrialSent.
        return On(OpenSWRController.Feature.ExploreTrial) && ExperienceKinds.Contains(kind)
            && Experience(kind).Item2 < 5
            && (!_lastTrial.TryGetValue(kind, out int t) || day - t >= 90);
    }

    private void TrialSent(uint kind, int day) => _lastTrial[kind] = day;

    /// <summary>The base estimate weighted as five prior trials against what a kind has shown so far</summary>
    internal double PriorCap(uint kind, double baseEstimate)
    {
        (int seen, int cost) = Experience(kind);
        // Blends the base estimate as if it were five earlier missions; with no history the result
        // is the base itself, and 2 successes out of 4 ended with base 0.8 give (2 + 4) / 9 ≈
        // 0.67.
        return (seen + baseEstimate * 5) / (cost + 5);
    }

    /// <summary>
    /// The day stored here lets Useful count the kind as useful for the next 90 days.
    /// </summary>
    private void Passed(uint kind, int day) => _passDay[kind] = day;

    /// <summary>What a kind has shown so far: missions that succeeded, and missions ended</summary>
    private (int, int) Experience(uint kind) => _experience.GetValueOrDefault(kind);

    /// <summary>Count an ended mission of a tracked kind once, as a success when its task was done</summary>
    private void ObserveMission(Mission m)
    {
        if (!ExperienceKinds.Contains(m.Kind)) return;
        // A task status of 3 marks the mission as succeeding until it ends; the mark is kept
        // across events.
        if (m.TaskStatus == 3) _succeeding.Add(m.Ref);
        // A mission is counted only once it has a non-zero completion status, and only once, since
        // both event types passed in by Receive reach here.
        if (m.CompletionStatus == 0 || !_counted.Add(m.Ref)) return;
        var (won, seen) = Experience(m.Kind);
        // Removing the success mark as the mission is counted means it adds at most one success.
        _experience[m.Kind] = (won + (_succeeding.Remove(m.Ref) ? 1 : 0), seen + 1);
    }

    /// <summary>A foil of a covert kind; <see cref="PauseFoils"/> of them within the gate's window pause the kind for <see cref="PauseDays"/></summary>
    private void KindFoiled(uint kind, int day)
    {
        // Each foil day is appended; once the list reaches PauseFoils entries, every further foil
        // moves the pause end to that day plus PauseDays.
        if (!_kindFoils.TryGetValue(kind, out var days)) _kindFoils[kind] = days = new();
        days.Add(day);
        if (days.Count >= PauseFoils) _paused[kind] = day + PauseDays;
    }

    /// <summary>Whether a gated kind is paused after repeated foils</summary>
    private bool Paused(uint kind) => GatedKinds.Contains(kind) && _paused.ContainsKey(kind);

    /// <summary>
    /// Collections left empty are not written, so LoadExperience must leave them untouched when
    /// keys are missing.
    /// </summary>
    private void SaveExperience(JsonObject j)
    {
        // Each kind is written as [kind, succeeded, ended]; open missions carry their refs.
        if (_experience.Count > 0) j["experience"] = new JsonArray(_experience.Select(e => (JsonNode)new JsonArray(e.Key, e.Value.Item1, e.Value.Item2)).ToArray());
        if (_succeeding.Count > 0) j["succeeding"] = new JsonArray(_succeeding.Select(r => (JsonNode)r).ToArray());
        if (_counted.Count > 0) j["counted"] = new JsonArray(_counted.Select(r => (JsonNode)r).ToArray());
    }

    private void LoadExperience(JsonObject j)
    {
        // Loaded entries are added to or overwrite what the collections already hold; they are not
        // cleared first.
        if (j["experience"] is JsonArray x) foreach (var e in x) _experience[(uint)e![0]!] = ((int)e[1]!, (int)e[2]!);
        if (j["succeeding"] is JsonArray s) foreach (var r in s) _succeeding.Add((uint)r!);
        if (j["counted"] is JsonArray c) foreach (var r in c) _counted.Add((uint)r!);
    }

    /// <summary>
    /// A type able to do kind 82 is always useful, kind 84 only while something is unexplored, and
    /// any other kind only within 90 days of its last Passed day.
    /// </summary>
    internal bool Useful(AgentType t, int day, bool unexplored) =>
        t.Kinds.Contains(82) || (t.Kinds.Contains(84) && unexplored)
        || t.Kinds.Any(k => k is not (82 or 84) && _passDay.TryGetValue(k, out int d) && day - d <= 90);

    private bool UnexploredInReach(GameState game, SectorMap map) => game.Systems.Any(s =>
    {
        Seen v = Knowledge.See(game, s, Side);
        // Counts a system that is known to be unexplored and not destroyed, and that lies in the
        // power base, in the frontier or at ring 1 or less.
        return !v.Explored && !v.Destroyed
            && (map.PowerBase.Contains(s.Sector) || map.Frontier.Contains(s.Sector) || map.RingOf(s) <= 1);
    });

    /// <summary>More than a quarter of the side's espionage units are completed and off mission</summary>
    internal bool EspionageIdleOn(GameState game)
    {
        if (!On(OpenSWRController.Feature.EspionageIdle))
        {
            return false;
        }

        Dictionary<uint, List<uint>> types = AgentKindsByType(game);
        // Only special forces whose type can do kind 82 count as spies here.
        List<Agent> spies = SpecialForces(game)
            .Where(a => types.TryGetValue(a.Type, out List<uint>? kinds) && kinds.Contains(82))
            .ToList();
        // Strictly more than a quarter: with 8 spies, 3 idle and completed gives 3 > 2 and returns
        // true, while 2 does not.
        return spies.Count > 0 && spies.Count(a => !a.OnMission && a.Completed) > 0.25 * spies.Count;
    }

    /// <summary>
    /// ToDictionary throws if two definitions share a Ref.
    /// </summary>
    private Dictionary<uint, List<uint>> AgentKindsByType(GameState game) =>
        game.Definitions.SpecialForces.ToDictionary(f => f.Common.Ref, f => KindsFor(game, Side, f));

    private void SaveIdle(JsonObject j)
    {
        if (_lastTrial.Count > 0)
        {
            j["trials"] = new JsonArray(_lastTrial.Select(e => (JsonNode)new JsonArray(e.Key, e.Value)).ToArray());
        }

        if (_passDay.Count > 0)
        {
            j["passDays"] = new JsonArray(_passDay.Select(e => (JsonNode)new JsonArray(e.Key, e.Value)).ToArray());
        }
    }

    private void LoadIdle(JsonObject j)
    {
        if (j["trials"] is JsonArray a)
        {
            foreach (JsonNode? e in a)
            {
                _lastTrial[(uint)e![0]!] = (int)e[1]!;
            }
        }

        if (j["passDays"] is JsonArray b)
        {
            foreach (JsonNode? e in b)
            {
                _passDay[(uint)e![0]!] = (int)e[1]!;
            }
        }
    }

    /// <summary>Days since this side last heard about a system</summary>
    internal int ViewAge(GameState game, StarSystem s) => game.Day - Knowledge.UpdatedDay(game, s, Side);
    /// <summary>
    /// A system with no live view whose last update is on day 1 or earlier counts as never scouted.
    /// </summary>
    internal bool Unscouted(GameState game, StarSystem s) => !Knowledge.IsLive(s, Side) && Knowledge.UpdatedDay(game, s, Side) <= 1;

    /// <summary>
    /// A system last updated on day 0 is not fresh even at age 20, because it still counts as
    /// unscouted.
    /// </summary>
    internal bool Fresh(GameState game, StarSystem s) => ViewAge(game, s) <= 30 && !Unscouted(game, s);

    /// <summary>Special forces the covert teams wanted and found none for</summary>
    internal int SpecialForceDemand { get; private set; }

    internal int IntelDemand
    {
        get;
        private set;
    }

    /// <summary>
    /// Each demand counts only while its feature is on.
    /// </summary>
    private int ForceNeed => (On(OpenSWRController.Feature.Teams) ? SpecialForceDemand : 0)
        + (On(OpenSWRController.Feature.Intel) ? IntelDemand : 0);

    /// <summary>
    /// Ages are recorded only while this list is set; a null list turns RecordAge into a no-op.
    /// </summary>
    public List<IntelDecision> IntelAges { get; set; }

    private void RecordAge(GameState game, string decision, StarSystem s)
    {
        if (IntelAges != null && s != null)
        {
            IntelAges.Add(new IntelDecision(game.Day, decision, ViewAge(game, s)));
        }
    }

    /// <summary>Every enemy system in the side's power base or frontier, or within 60 travel days of an own system</summary>
    internal List<StarSystem> IntelReach(GameState game, SectorMap map)
    {
        // Own systems are listed once, outside the per-system filter.
        List<StarSystem> own = Own(game);
        return game.Systems
            .Where(s =>
            {
                Seen v = Knowledge.See(game, s, Side);
                return !v.Destroyed
                    && v.Owner == Enemy
                    && (map.PowerBase.Contains(s.Sector) || map.Frontier.Contains(s.Sector)
                        || own.Any(b => Orders.TravelDays(game, b, s, CascadeDays) <= 60));
            })
            .OrderBy(s => s.Key)
            .ToList();
    }

    /// <summary>The share of reachable enemy systems whose news is fresh</summary>
    public static (int Fresh, int Total) FreshShare(GameState game, Owner side)
    {
        // Builds a new controller for the side, so the answer depends only on the game and that
        // side's knowledge.
        OpenSWRController c = new (side);
        List<StarSystem> all = c.IntelReach(game, c.Sectors(game));
        return (all.Count(s => c.Fresh(game, s)), all.Count);
    }

    /// <summary>The stale systems asked for first, then the reachable ones unheard from longest</summary>
    internal List<StarSystem> IntelTargets(GameState game, SectorMap map)
    {
        // Stale systems from _lookFirst come first, then stale ones from Targets; Distinct keeps
        // each system at its first position.
        List<StarSystem> first = _lookFirst.Concat(Targets()).Where(s => !Fresh(game, s)).Distinct().ToList();
        // Reachable systems are added only when older than 60 days, so those 31 to 60 days old
        // appear only if they were asked for first.
        IOrderedEnumerable<StarSystem> rest = IntelReach(game, map)
            .Where(s => ViewAge(game, s) > 60 && !first.Contains(s))
            .OrderByDescending(s => ViewAge(game, s)).ThenBy(s => s.Key);
        return first.Concat(rest).ToList();
    }

    private void SaveIntel(JsonObject j)
    {
        if (IntelDemand > 0)
        {
            j["intelDemand"] = IntelDemand;
        }

        if (SpecialForceDemand > 0)
        {
            j["forceDemand"] = SpecialForceDemand;
        }
    }

    private void LoadIntel(JsonObject j)
    {
        // Missing keys reset both demands to zero.
        IntelDemand = (int?)j["intelDemand"] ?? 0;
        SpecialForceDemand = (int?)j["forceDemand"] ?? 0;
    }

    private void RecordSeen(GameState game)
    {
        foreach (StarSystem s in game.Systems.Where(s => Knowledge.IsLive(s, Side)))
        {
            _seen[s.Ref] = game.Day;
        }
    }

    internal override void Receive(GameState game, int type, GameObject? o, GameObject? a, GameObject? b)
    {
        // A type-496 event for this side's kind 82 or 84 mission with task status 3 stamps its
        // objective system as seen today.
        if (type == 496
            && o is Mission m
            && m.Kind is 82 or 84
            && m.TaskStatus == 3
            && m.Objective is StarSystem s
            && m.Owner == Side)
        {
            _seen[s.Ref] = game.Day;
        }

        // Both event types feed ObserveMission, which counts each mission once whichever event
        // comes first.
        if (type is 496 or 497
            && o is Mission d
            && d.Owner == Side)
        {
            ObserveMission(d);
        }

        if (type is 496 or 497
            && o is Mission r
            && r.Owner == Side)
        {
            ObserveRetry(r);
        }

        if (type == 496
            && o is Mission w
            && w.Kind == 85
            && w.TaskStatus == 3
            && w.Owner == Side)
        {
            // Counts kind-85 missions of this side with task status 3.
            Recruited++;
        }

        // A type-880 event stamps the system passed as the first extra object as seen today.
        if (type == 880
            && o is Mission p
            && p.Owner == Side
            && a is StarSystem found)
        {
            _seen[found.Ref] = game.Day;
        }

        // With the Agents feature on, targets of this side's missions ending with completion
        // status 3 or 4 are remembered as foiled.
        if (On(OpenSWRController.Feature.Agents)
            && type == 497
            && o is Mission t
            && t.CompletionStatus is 3 or 4
            && t.Objective is GameObject target
            && t.Owner == Side)
        {
            _foiledTargets.Add(target.Ref);
        }

        // For covert kinds, the foil is stored by kind and target, marked on the mission's target
        // location or else the target's known location, and counted towards pausing the kind.
        if (type == 497
            && o is Mission f
            && f.CompletionStatus is 3 or 4
            && f.Objective is GameObject et
            && f.Owner == Side
            && CovertKinds.Contains(f.Kind))
        {
            _foiled[(f.Kind, et.Ref)] = game.Day;
            if ((f.TargetLocation ?? Knowledge.Location(game, et, Side)) is StarSystem fs)
            {
                MarkFoil(fs, game.Day);
            }

            KindFoiled(f.Kind, game.Day);
        }

        // The base controller still receives every event after the updates above.
        base.Receive(game, type, o, a, b);
    }

    /// <summary>
    /// Rings of sectors around the headquarters sector, the sectors the side mostly owns, and the sectors
    /// that border them.
    /// </summary>
    internal SectorMap Sectors(GameState game)
    {
        // Sectors are sorted by Ref so ring numbers and tie-breaks come out the same each run.
        IReadOnlyList<Sector> all = game.Systems.Select(s => s.Sector).Distinct().OrderBy(s => s.Ref).ToList();
        // An Empire side is centred on the Coruscant-type system's sector; any other side uses the
        // headquarters when it owns it, else its first own system, and the centre can be null.
        Sector? hq = Side != Owner.Empire
            ? game.HeadquartersSystem is { Owner: var o } h && o == Side ? h.Sector : Own(game).FirstOrDefault()?.Sector
            : game.Systems.FirstOrDefault(s => s.Type == Refs.Coruscant)?.Sector;
        Dictionary<Sector, int> ring = new ();
        // Each sector's distance to its closest other sector; an edge to a sector counts only when
        // it is at that minimum, so rings follow nearest-neighbour links. A lone sector reads 0.
        Dictionary<Sector, int> near = all.ToDictionary(a => a, a => all
            .Where(b => !Equals(a, b))
            .Select(b => SectorDistance(a, b)).DefaultIfEmpty(0).Min());
        if (hq != null)
        {
            ring[hq] = 0;
            // Breadth-first search outward from the headquarters sector.
            Queue<Sector> q = new (new[] { hq });
            while (true)
            {
                while (q.Count > 0)
                {
                    Sector from = q.Dequeue();
                    // A sector joins the next ring only through a neighbour at exactly its own
                    // nearest distance, so the first ring to reach it sets its number.
                    foreach (Sector n in all.Where(a => !ring.ContainsKey(a) && SectorDistance(from, a) == near[a]))
                    {
                        ring[n] = ring[from] + 1;
                        q.Enqueue(n);
                    }
                }

                // sectors the search never reached are tied to the nearest ringed sector
                List<Sector> rest = all.Where(a => !ring.ContainsKey(a)).ToList();
                if (rest.Count == 0)
                {
                    break;
                }

                (Sector From, Sector To) pair = rest
                    .SelectMany(a => ring.Keys.Select(k => (k, a)))
                    .OrderBy(p => SectorDistance(p.k, p.a)).ThenBy(p => p.k.Ref).ThenBy(p => p.a.Ref)
                    .First();
                // The attached sector seeds the queue, and the outer loop runs the search again
                // from it.
                ring[pair.To] = ring[pair.From] + 1;
                q.Enqueue(pair.To);
            }
        }

        HashSet<Sector> power = new ();
        if (hq != null)
        {
            // The headquarters sector is in the power base even when the side holds few systems
            // there.
            power.Add(hq);
        }

        foreach (Sector sector in all)
        {
            List<Seen> here = game.Systems
                .Where(s => s.Sector == sector)
                .Select(s => Knowledge.See(game, s, Side))
                .Where(v => v.Populated && !v.Destroyed)
                .ToList();
            // A strict majority of the known populated, undestroyed systems: 3 of 5 qualifies, 2
            // of 4 does not.
            if (here.Count > 0 && 2 * here.Count(v => v.Owner == Side) > here.Count)
            {
                power.Add(sector);
            }
        }

        // A frontier sector lies outside the power base but within its own nearest-neighbour
        // distance of some power sector.
        HashSet<Sector> frontier = all.Where(a => !power.Contains(a) && power.Any(p => SectorDistance(a, p) <= near[a])).ToHashSet();
        return new SectorMap(hq, ring, power, frontier);
    }

    private static uint KindOf(uint missionType) => Family.Of(missionType);

    private static int SkillFor(uint kind) => kind switch
    {
        81 => 0,
        82 or 84 => 1,
        _ => 6,
    };

    /// <summary>Idle and seated away from a system</summary>
    private bool Free(Character c, HashSet<GameObject> used)
    {
        // A free character is this side's, existing, completed, idle, unhurt, free and without a
        // command, not yet used, and located in a star system.
        if (!(c.Owner == Side && c.Existing && c.Completed && !c.Enroute && !c.OnMission
            && !c.Captured && c.Injury == 0 && c.CommandKind == 0 && !used.Contains(c))
            || Missions.Location(c) is not StarSystem)
        {
            return false;
        }

        // nothing the character sits in, up to its system, may already be taken
        for (GameObject? p = c.Container; p != null && p is not StarSystem; p = p.Container)
        {
            if (used.Contains(p))
            {
                return false;
            }
        }

        return true;
    }

    private static HashSet<uint> ReconTypes(GameState game, Owner side)
    {
        // Without a kind-84 mission record no type counts as recon.
        MissionRecord? recon = TypeOf(game, 84);
        if (recon is null)
        {
            return new ();
        }

        // A type counts if its flag for this side is non-zero and the recon record allows its
        // mission mask.
        return game.Definitions.SpecialForces.Where(f => (side == Owner.Alliance ? f.Alliance : f.Empire) != 0u && recon.AllowsSpecialForce(f.MissionMask))
            .Select(f => f.Common.Ref).ToHashSet();
    }

    private List<Agent> ScoutUnits(GameState game)
    {
        HashSet<uint> types = ReconTypes(game, Side);
        return game.Created.OfType<Agent>()
            .Where(a => a.Owner == Side && a.Existing && types.Contains(a.Type))
            .OrderBy(a => a.Key).ToList();
    }

    /// <summary>This side's special forces, in key order</summary>
    private List<Agent> SpecialForces(GameState game) =>
        game.Created.OfType<Agent>().Where(a => a.Owner == Side && a.Existing && Family.IsSpecialForce(a.Type)).OrderBy(a => a.Key).ToList();

    /// <summary>The special forces free for a mission today</summary>
    private List<Agent> FreeSpecialForces(GameState game, HashSet<GameObject> used) =>
        SpecialForces(game).Where(a => FreeUnit(a, used)).ToList();

    private bool FreeUnit(Agent a, HashSet<GameObject> used)
    {
        // Unlike Free, this checks neither owner, injury, capture nor command; SpecialForces has
        // already filtered owner and existence.
        if (!(a.Completed && !a.Enroute && !a.OnMission && !used.Contains(a))
            || Missions.Location(a) is not StarSystem)
        {
            return false;
        }

        for (GameObject? p = a.Container; p != null && p is not StarSystem; p = p.Container)
        {
            if (used.Contains(p))
            {
                return false;
            }
        }

        return true;
    }
}
