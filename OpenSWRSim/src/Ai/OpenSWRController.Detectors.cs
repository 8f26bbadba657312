using System.Text.Json.Nodes;
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim.Ai;

public sealed partial class OpenSWRController : Controller
{
    // Foil days and pause ends are carried as day numbers across a save.
    private void SaveGate(JsonObject j)
    {
        // Each entry is written as a flat array: the kind key first, then its foil days; kinds
        // with no days are left out.
        if (_kindFoils.Any(e => e.Value.Count > 0)) j["kindFoils"] = new JsonArray(_kindFoils.Where(e => e.Value.Count > 0).Select(e => { var a = new List<JsonNode> { (JsonNode)e.Key }; a.AddRange(e.Value.Select(d => (JsonNode)d)); return (JsonNode)new JsonArray(a.ToArray()); }).ToArray());
        if (_paused.Count > 0) j["paused"] = new JsonArray(_paused.Select(e => (JsonNode)new JsonArray((JsonNode)e.Key, (JsonNode)e.Value)).ToArray());
    }
    private void LoadGate(JsonObject j)
    {
        // Reads back the layout written by SaveGate, key at index 0 and days after it.
        if (j["kindFoils"] is JsonArray k) foreach (var e in k) _kindFoils[(uint)e![0]!] = [.. e.AsArray().Skip(1).Select(d => (int)d!)];
        if (j["paused"] is JsonArray b) foreach (var e in b) _paused[(uint)e![0]!] = (int)e[1]!;
    }
    private void PruneGate(int day)
    {
        // Drop the pauses that have run out and the foils 90 or more days old.
        foreach (var k in _paused.Where(e => e.Value <= day).Select(e => e.Key).ToList()) _paused.Remove(k);
        // Removes foils aged 90 days or more, then drops kinds left with no days so saves stay
        // free of empty lists.
        foreach (var l in _kindFoils.Values) l.RemoveAll(d => day - d >= 90);
        foreach (var k in _kindFoils.Where(e => e.Value.Count == 0).Select(e => e.Key).ToList()) _kindFoils.Remove(k);
    }

    private static int Detection(GameState game, uint type)
    {
        var d = game.Definitions.Resolve(type);
        return d is null ? 0 : SdFields.GetOrZero(d, SdField.Detection);
    }

    // A system not seen live whose last sighting is sixty days old or more, or that was never seen.
    private bool Stale(GameState game, StarSystem s) =>
        !Knowledge.IsLive(s, Side) && (!_seen.TryGetValue(s.Ref, out var d) || game.Day - d >= 60);

    internal CovertKnown KnownAt(GameState game, Known k, StarSystem s,
        bool objectiveInSystem, StarSystem? median) =>
        (Stale(game, s) ? median is null || median == s ? CovertKnown.None : Pools(game, k, median, objectiveInSystem) : Pools(game, k, s, objectiveInSystem))
        with
    { MinFoil = FoilMark(s, game.Day) };

    private CovertKnown Pools(GameState game, Known k, StarSystem s, bool objectiveInSystem)
    {
        var contents = k.Contents(s);
        var owned = Knowledge.See(game, s, Side).Owner == Enemy;
        var detectors = new List<Detector>();
        foreach (var lst in contents.Where(v => v.Completed && v.Usable && v.Object is Fleet && v.Owner == Enemy))
        {
            var fleet = k.Contents(lst.Object).Where(v => Family.IsCapitalShip(v.Object.Type) && v.Usable).ToList();
            var aboard = fleet.SelectMany(v => k.Contents(v.Object)).Concat(k.Contents(lst.Object))
                .Where(v => v.In(48u, 60u))
                .Select(v => (Character)v.Object).ToList();
            foreach (var ship in fleet)
            {
                // Each capital ship counts as a detector of its own, carrying the characters aboard
                // the whole fleet, not just that ship.
                detectors.Add(new(Detection(game, ship.Object.Type), aboard.Select(c => Enhanced(game, c, 1)).DefaultIfEmpty(0).Max(),
                    aboard.Select(c => Seen(game, c)).DefaultIfEmpty(0).Max()) { Fleet = true });
                detectors.AddRange(k.Contents(ship.Object).Where(v => v.In(28, 32) && v.Usable)
                    .Select(v => new Detector(Detection(game, v.Object.Type)) { Fleet = true }));
            }
        }
        // With the objective in the system, only the enemy's own units standing in the system
        // count, and only when the enemy owns the system.
        var objectivePool = objectiveInSystem
            ? (owned ? contents.Where(v => v.Owner == Enemy && v.Usable && v.Object is not Fleet && Detection(game, v.Object.Type) > 0)
                .Select(v => new Detector(Detection(game, v.Object.Type))).ToList() : [])
            : detectors;
        return new(detectors, objectivePool, 0);
    }

    // The enemy system in the middle of the ranking by detector count.
    internal StarSystem? MedianSystem(GameState game, Known k)
    {
        var ranked = game.Systems.Where(s => { var p = Knowledge.See(game, s, Side); return !p.Destroyed && p.Owner == Enemy && !Stale(game, s); })
            .Select(s => (System: s, Count: Pools(game, k, s, objectiveInSystem: true).Count))
            .OrderBy(x => x.Count).ThenBy(x => x.System.Key).ToList();
        if (ranked.Count == 0) return null;
        // Sorted ascending by count with key as tie-break, so the pick is repeatable; with an even
        // count this takes the upper of the two middle entries, e.g. four systems give index 2.
        return ranked[ranked.Count / 2].System;
    }

    internal void MarkFoil(StarSystem s, int day) =>
        _foilMarks[s.Ref] = _foilMarks.TryGetValue(s.Ref, out var m) && day - m.Item1 < 60
            ? (day, m.Item2 + 1) : (day, 1);
    internal double FoilMark(StarSystem s, int day) =>
        _foilMarks.TryGetValue(s.Ref, out var m) && day - m.Item1 < 60
            ? Math.Min(0.9, 0.5 + 0.15 * (m.Item2 - 1)) : 0;
    internal void MarkSeen(StarSystem s, int day) => _seen[s.Ref] = day;

    private static int CovertSkill(GameState game, uint kind, Agent a) => kind switch
    {
        86 => Missions.Enhanced(game, a, 6),
        105 => (Missions.Enhanced(game, a, 1) + Missions.Enhanced(game, a, 5)) / 2,
        _ => Missions.Enhanced(game, a, 5),
    };

    // A trainer paired with a weaker Force user at the same system; the first pair worth anything wins.
    internal Covert? JediTraining(GameState game, List<Character> free)
    {
        var type = TypeOf(game, 88);
        if (type is null) return null;
        // The strongest trainers are tried first, so the returned pair favours the highest Force
        // teacher.
        foreach (var teacher in free.Where(c => c.Definition.IsJediTrainer != 0).OrderByDescending(c => c.Force).ThenBy(c => c.Key))
        {
            foreach (var student in free.Where(c => c != teacher && c.Force > 0 && c.Force < teacher.Force && Missions.Location(c) == Missions.Location(teacher)).OrderBy(c => c.Key))
            {
                // A teacher not at a star system can pair with no one, so the student loop stops.
                if (Missions.Location(teacher) is not StarSystem s) break;
                List<Agent> team = [teacher, student];
                if (MissionEligibility.Validate(game, 576, Side, type.Common.Ref, team, Array.Empty<GameObject>(), s) is not null) continue;
                var worth = Worth(game, 88, team, teacher.Force - student.Force, 40, CovertKnown.None, null, null);
                if (worth > 0) return new Covert(88, s, team, worth, -1, null, false);
            }
        }
        return null;
    }
}
