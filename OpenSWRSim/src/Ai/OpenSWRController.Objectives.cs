/*
 * Chooses and manages one side's objective-driven missions: it counts missing scouts, scores
 * diplomacy-style odds, recalls missions whose odds stay low, keeps the side's key characters
 * guarded, and searches for the enemy headquarters and hunted characters. UpdateHqSearch keeps a
 * candidate set keyed by system Ref, with the day each entry was added; HqSearchOrder ranks those
 * candidates and SpyAt sends an agent to one. TrackHunt reuses HuntSearch to time how long enemy
 * objective characters stay unlocated. _lowSince, _lostSince and the headquarters fields persist
 * between calls, so these methods expect to run once per game day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenSWR.Data;
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim.Ai;

public sealed partial class OpenSWRController : Controller
{
    /// <summary>
    /// Returns a shortfall against a target of two scouts, and only while some system that is
    /// unexplored, not destroyed, and in the power base, on the frontier or within ring 1 remains;
    /// with three scouts it still yields 0.
    /// </summary>
    internal int ScoutUnitsMissing(GameState game, SectorMap map) => game.Systems.Any(s =>
    {
        var v = Knowledge.See(game, s, Side);
        return !v.Explored && !v.Destroyed && (map.PowerBase.Contains(s.Sector) || map.Frontier.Contains(s.Sector) || map.RingOf(s) <= 1);
    }) ? Math.Max(0, 2 - ScoutUnits(game).Count) : 0;
    internal int Chance(GameState game, Known k, uint kind, Agent a, StarSystem s)
    {
        var v = Knowledge.See(game, s, Side);
        // The Alliance scores support as its distance below CascadeDays, while the Empire scores
        // raw support, so each side reads the value from its own end of the scale.
        var t = Side == Owner.Alliance ? CascadeDays - v.Support : v.Support;
        // Each usable Empire-owned rebel-base object known at the system raises the lookup index
        // by one.
        var rebels = k.Contents(s).Count(x => x.Object.Type == BsFamily.RebelBase && x.Owner == Owner.Empire && x.Usable);
        return kind == 81
            ? Missions.Table(game, "DIPLMSTB", Missions.Enhanced(game, a, 0) - t + rebels) ?? 0
            : Missions.Table(game, "SUBDMSTB", Missions.Enhanced(game, a, 6) - t + rebels) ?? 0;
    }
    private void Recall(GameState game, Known k, List<Mission> running, HashSet<GameObject> used)
    {
        var watched = running.Where(m => m.Kind is 81 or 87 && m.Objective is StarSystem).ToList();
        // Drops low-odds timers for missions that are no longer watched, so a stale entry cannot
        // trigger a recall.
        foreach (var r in _lowSince.Keys.Where(r => watched.All(m => m.Ref != r)).ToList()) _lowSince.Remove(r);
        foreach (var m in watched)
        {
            // Uses the best team member's odds; an empty team counts as 0.
            var chance = m.Team.Select(a => Chance(game, k, m.Kind, a, (StarSystem)m.Objective!)).DefaultIfEmpty(0).Max();
            if (chance >= 15) { _lowSince.Remove(m.Ref); continue; }
            // This skip leaves any existing timer in place, so it keeps counting from its first
            // low day.
            if (m.Kind == 81 && m.Objective is StarSystem p && p.Owner == Side && HighValue(p) && p.SupportFor(Side) < 60) continue;
            // The first low-chance day is remembered per mission. A recall needs ten days of
            // continuously low odds and is only issued in the task phase (8), the only phase an end
            // order is taken in.
            if (!_lowSince.TryGetValue(m.Ref, out var since)) _lowSince[m.Ref] = since = game.Day;
            if (game.Day - since >= 10 && m.Phase == 8 && Room)
                Issue(game, new Command(CommandType.EndMission, Side) { Targets = [((GameObject)m, 0)] }, used);
        }
    }

    public List<MissionEstimate>? MissionEstimates { get; set; }
    private void RecordEstimate(GameState game, Known k, uint kind, GameObject target, IReadOnlyList<Agent> team, double chance, double worth)
    {
        // Estimates are recorded only when a caller has set MissionEstimates.
        if (MissionEstimates == null) return;
        // A target that is not itself a system is placed at its last known system; if none is
        // known, all four enemy counts are 0.
        var at = target as StarSystem ?? Knowledge.Location(game, target, Side) as StarSystem;
        var enemy = at == null ? new List<ViewObject>() : k.Contents(at).Where(v => v.Owner == Enemy).ToList();
        MissionEstimates.Add(new MissionEstimate(game.Day, kind, target, [.. team], chance, worth,
            enemy.Count(v => v.In(16, 20)), enemy.Count(v => v.In(60, 64)), enemy.Count(v => v.In(48, 60)), enemy.Count(v => v.Object is Fleet)));
    }

    internal int? RecruitTotal { get; private set; }
    internal int Recruited { get; private set; }
    internal int RecruitLeft(GameState game)
    {
        // The total is counted once, from characters of this side that do not yet exist and are
        // not destroyed, and is reused afterwards unless SetRecruitCounts replaces it.
        RecruitTotal ??= game.Characters.Count(c => Finders.DefinitionSide(c) == Side && !c.Existing && !c.Destroyed);
        return Math.Max(0, RecruitTotal.Value - Recruited);
    }
    internal void SetRecruitCounts(int total, int recruited) => (RecruitTotal, Recruited) = (total, recruited);

    internal static OpenSWR.Data.Dat.MissionRecord? TypeOf(GameState game, uint kind) =>
        game.Definitions.Missions.Where(r => !r.Unlisted && KindOf(r.Common.Ref) == kind).OrderBy(r => r.Common.Ref).FirstOrDefault();

    private bool Guarding => On(Feature.Guard);
    private bool Hunting => On(Feature.Hunt);
    private bool Sieging => On(Feature.Siege);

    private static uint[] ObjectiveRefs(Owner side) => side == Owner.Alliance ? new uint[] { Refs.Luke, MonMothma } : new uint[] { Refs.Vader, Refs.Palpatine };
    private bool OwnObjective(GameObject o) => o is Character c && ObjectiveRefs(Side).Contains(c.Ref);
    private bool EnemyObjective(GameObject o) => o is Character c && ObjectiveRefs(Enemy).Contains(c.Ref);
    /// <summary>
    /// The created object of family 32 or 33 with the lowest Key is taken as the headquarters.
    /// </summary>
    private static GameObject? HqObject(GameState game) => game.Created.Where(o => Family.Of(o.Type) is >= 32 and < 34).MinBy(o => o.Key);

    internal bool GuardRefuses(GameState game, Command c)
    {
        // Only Move and MissionCreate commands that involve one of this side's objective
        // characters, as a target or as a decoy, are checked.
        if (!Guarding || c.Type is not (CommandType.Move or CommandType.MissionCreate)
            || !c.Targets.Select(t => t.Item1).Concat(c.Decoys).Any(OwnObjective)) return false;
        var at = c.ArgRef as StarSystem ?? (c.ArgRef is { } o ? Knowledge.Location(game, o, Side) as StarSystem ?? o.System : null);
        // Refuses when the destination cannot be resolved or is not owned by this side.
        return at == null || at.Owner != Side;
    }
    private StarSystem? GuardHome(GameState game, Character c)
    {
        var home = Side != Owner.Alliance
            ? game.Systems.FirstOrDefault(s => s.Type == Refs.Coruscant)
            : HqObject(game) is { Destroyed: false } hq ? hq.System : null;
        if (home != null && !home.Destroyed && home.Owner == Side) return home;
        var at = Missions.Location(c) as StarSystem;
        // Fallback: the owned system holding the most own troops, ties broken by nearest to the
        // character, then by Key.
        return Own(game).OrderByDescending(s => s.Contents.Count(x => OwnTroop(x, Side)))
            .ThenBy(s => at == null ? 0 : Orders.Distance(at, s))
            .ThenBy(s => s.Key).FirstOrDefault();
    }
    private void GuardIdle(GameState game, List<Character> free, HashSet<GameObject> used)
    {
        // The ToList snapshot lets free be modified inside the loop; a character is removed only
        // when its move is actually issued.
        foreach (var c in free.Where(OwnObjective).ToList())
            if (Room && GuardHome(game, c) is { } home && Missions.Location(c) != home && Issue(game, Move(Side, c, home), used))
                free.Remove(c);
    }

    public int HqCandidatesLeft => _hqCandidates.Count;
    public int? HqFoundDay { get; private set; }
    public int HqRelocationsSeen { get; private set; }
    public int HuntSpiesSent { get; private set; }
    internal IReadOnlyCollection<uint> HqCandidates => _hqCandidates.Keys;
    private static bool Rim(StarSystem s) => Family.Of(s.Type) is >= 146 and < 148;

    internal void UpdateHqSearch(GameState game, Known k)
    {
        // Only the Empire hunts for the headquarters.
        if (Side != Owner.Empire) return;
        var views = game.Systems.ToDictionary(s => s, s => Knowledge.See(game, s, Side));
        if (!_hqInit)
        {
            _hqInit = true;
            // The first call seeds the candidates with unexplored rim systems other than Yavin.
            foreach (var s in game.Systems.Where(s => Rim(s) && s.Type != Refs.Yavin && !views[s].Explored)) _hqCandidates[s.Ref] = game.Day;
        }
        var hq = HqObject(game);
        var at = hq != null && !Knowledge.See(game, hq, Side).Destroyed ? Knowledge.Location(game, hq, Side) as StarSystem : null;
        // A change in the known location, including losing sight of it, counts as a relocation and
        // resets the search to every undestroyed enemy-held or unexplored system.
        if (_hqKnownAt is uint was && at?.Ref != was)
        {
            HqRelocationsSeen++;
            _hqCandidates.Clear();
            foreach (var s in game.Systems.Where(s => !views[s].Destroyed && (views[s].Owner == Enemy || !views[s].Explored))) _hqCandidates[s.Ref] = game.Day;
        }
        if (at == null && _hqCandidates.Count == 0)
            foreach (var s in game.Systems.Where(s => !views[s].Destroyed && (views[s].Owner == Enemy || !views[s].Explored) && s.Type != Refs.Yavin))
                _hqCandidates[s.Ref] = game.Day;
        var mothma = game.Characters.FirstOrDefault(c => c.Ref == MonMothma);
        // Mon Mothma's system is a hint only while she is seen uncaptured at a system this side
        // views as enemy-owned.
        _mothmaAt = mothma != null && Knowledge.See(game, mothma, Side) is { Captured: false, Location: StarSystem loc } && views[loc].Owner == Enemy ? loc : null;
        // A hint is added only if her information is newer than the last hint taken, so one
        // sighting is not re-added after it has been pruned.
        if (at == null && _mothmaAt is { } hint && !_hqCandidates.ContainsKey(hint.Ref) && Knowledge.UpdatedDay(game, mothma!, Side) > _hintDay)
        {
            _hqCandidates[hint.Ref] = game.Day;
            _hintDay = game.Day;
        }
        _hqKnownAt = at?.Ref;
        if (at != null) HqFoundDay ??= game.Day;
        // A candidate is dropped once destroyed, or once it is explored, is not the known site,
        // has been updated on or after the day it was added (day 1 at the earliest), and shows no
        // object in range 32 to 34.
        foreach (var s in game.Systems.Where(s => _hqCandidates.TryGetValue(s.Ref, out var since) && (views[s].Destroyed
            || views[s].Explored && s != at && Knowledge.UpdatedDay(game, s, Side) >= Math.Max(1, since) && !k.Contents(s).Any(v => v.In(32, 34)))).ToList())
            _hqCandidates.Remove(s.Ref);
    }
    private List<StarSystem> HqSearchOrder(GameState game)
    {
        var views = game.Systems.ToDictionary(s => s, s => Knowledge.See(game, s, Side));
        var held = game.Systems.Where(s => Rim(s) && views[s].Owner == Enemy && !views[s].Destroyed).ToList();
        // Ordering: Mothma's system first, then nearest to any enemy-held rim system (all tied
        // when none exist), then highest support, then Key.
        return game.Systems.Where(s => _hqCandidates.ContainsKey(s.Ref))
            .OrderBy(s => s == _mothmaAt ? 0 : 1)
            .ThenBy(s => held.Count == 0 ? 0 : held.Min(h => Orders.Distance(h, s)))
            .ThenByDescending(s => views[s].Support)
            .ThenBy(s => s.Key).ToList();
    }

    internal List<StarSystem> HuntSearch(GameState game, Known k, Character c)
    {
        var seen = Knowledge.See(game, c, Side);
        if (seen.Captured || seen.Destroyed) return [];
        var last = seen.Location as StarSystem;
        // Sightings up to 30 days old stop the search; with an update on day 70, day 100 returns
        // empty and day 101 starts searching.
        if (last != null && game.Day - Knowledge.UpdatedDay(game, c, Side) <= 30) return [];
        var order = new List<StarSystem>();
        if (last != null) order.Add(last);
        var home = c.Ref is Refs.Palpatine or Refs.Vader
            ? game.Systems.FirstOrDefault(s => s.Type == Refs.Coruscant)
            : HqObject(game) is { } hq && !Knowledge.See(game, hq, Side).Destroyed ? Knowledge.Location(game, hq, Side) as StarSystem : null;
        if (home != null) order.Add(home);
        var held = game.Systems.Where(s => Knowledge.See(game, s, Side) is var v && !v.Destroyed && v.Owner == Enemy).ToList();
        order.AddRange(held.Select(s => (s, k.Contents(s).Count(v => v.Owner == Enemy && v.In(48, 60))))
            .Where(x => x.Item2 > 0).OrderByDescending(x => x.Item2).ThenBy(x => x.Item1.Key).Select(x => x.Item1));
        if (last != null) order.AddRange(held.Where(s => s != last).OrderBy(s => Orders.Distance(last, s)).ThenBy(s => s.Key));
        // Distinct keeps the first occurrence, so the last-seen system and home keep their leading
        // places.
        return order.Distinct().ToList();
    }
    private void TrackHunt(GameState game, Known k)
    {
        foreach (var c in game.Characters.Where(EnemyObjective))
        {
            // TryAdd keeps the earliest lost day; when the character is found again uncaptured,
            // the gap is recorded, so a loss on day 40 and a find on day 55 records 15.
            if (HuntSearch(game, k, c).Count > 0) _lostSince.TryAdd(c.Ref, game.Day);
            else if (_lostSince.Remove(c.Ref, out var since) && !Knowledge.See(game, c, Side).Captured) TrackGaps.Add((c.Ref, game.Day - since));
        }
    }

    private bool SpyAt(GameState game, Known k, StarSystem target, List<Character> free, HashSet<GameObject> used)
    {
        var type = TypeOf(game, 82);
        if (type is null) return false;
        // Free special forces are tried before any free character, each group ranked by its
        // enhanced value for index 1 and then by Key.
        var agents = FreeSpecialForces(game, used).OrderByDescending(a => Missions.Enhanced(game, a, 1)).ThenBy(a => a.Key).Cast<Agent>()
            .Concat(free.OrderByDescending(c => Missions.Enhanced(game, c, 1)).ThenBy(c => c.Key));
        foreach (var a in agents)
        {
            if (!Room) return false;
            if (MissionEligibility.Validate(game, CommandType.MissionCreate, Side, type.Common.Ref, [a], [], target) != null) continue;
            var cmd = new Command(CommandType.MissionCreate, Side) { Targets = [(a, 0)], ArgRef = target, Fields = new uint[] { 0, 0, type.Common.Ref } };
            if (!Issue(game, cmd, used)) continue;
            // -1 marks chance and worth as not estimated for spy missions.
            RecordEstimate(game, k, 82, target, [a], -1, -1);
            if (a is Character c) free.Remove(c);
            return true;
        }
        return false;
    }
}
