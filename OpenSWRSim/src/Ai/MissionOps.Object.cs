/*
 * Runs missions for ops attached to a force (Class.Object set). ProduceObject takes one step per
 * call: target search, staging search, team recheck, team and decoy picks, then moves, and it
 * sends the mission only once every member waits at the staging point. SabotageTarget and
 * CharacterTarget walk ladders of system filters over the force's theater and pick a random
 * matching object in the first system found. The mission callbacks Completion, TaskStatus and
 * MissionEnded serve every op class. They set the op's Running, Failures, Review, Recall and
 * GaveUp fields, which the next pass reads at state 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenSWR.Data;

namespace OpenSWR.Sim.Ai;

public static partial class MissionOps
{
    // ------------------------------------------------------------------
    // Object missions: ops attached to a force, searching their target
    // and staging point inside its theater.
    // ------------------------------------------------------------------

    private enum SabotageKind
    {
        /// <summary>
        /// Each value names one rung of the sabotage ladder, and SabotageObject maps it to the
        /// object families to hit in the chosen system.
        /// </summary>
        Headquarters,
        GenCores,
        DeathStarShield,
        Batteries,
        Troops,
        Fighters,
        Fleet,
        Producers,
        Mines,
    }

    // Target and staging first, then the team; the order goes out once
    // everyone stands at the staging point.
    private static (Command, bool) ProduceObject(GameState game, WorldModel m, MissionOp op)
    {
        // Each call advances one state and returns (null, false) until a step ends the pass
        // through End, which resets State to 0 and returns true.
        switch (op.State)
        {
            case 0: op.State = 1; return (null, false);
            case 1:
                // A pending recall or review takes the whole pass, and Recall may return an
                // EndMission command.
                if (op.Recall || op.Review) return End(op, Recall(m, op));
                // A retired op is removed here, so no later state runs for it.
                if (op.Retired) { CleanUp(m, op); return End(op, null); }
                op.State = 2; return (null, false);
            case 2:
                // A failed search jumps to state 9, the release branch under default.
                op.State = ObjectTarget(game, m, op) ? 3 : 9;
                return (null, false);
            case 3:
                op.State = ObjectStaging(m, op) ? 4 : 9;
                return (null, false);
            case 4:
                Recheck(m, op);
                op.State = 5; return (null, false);
            case 5:
                // The staging point is known by now, so TeamLists adds the distance list around it
                // to the ranked candidates.
                TeamPick(m, op);
                op.State = 6; return (null, false);
            case 6:
                DecoyPick(m, op);
                op.State = 7; return (null, false);
            case 7:
                // The move goes out either way. Only when ObjectMoves sets AtStaging does the next
                // call send the mission; otherwise the pass ends and restarts at state 0.
                var move = ObjectMoves(m, op);
                if (op.AtStaging) { op.State = 8; return (move, false); }
                return End(op, move);
            // Mission returns null when there is no usable objective or movable member, which ends
            // the pass with no command.
            case 8: return End(op, Mission(m, op));
            default:
                // No target or staging point: release the team unless a
                // mission still runs or awaits review.
                if (!op.Recall && !op.Review && !op.Running)
                {
                    foreach (var a in op.Team.Concat(op.Decoys)) Release(m, op, a);
                    op.Team.Clear();
                    op.Decoys.Clear();
                }
                return End(op, null);
        }
    }

    // Target search in the force's theater by the op's mission type. False
    // finishes the pass with no command.
    private static bool ObjectTarget(GameState game, WorldModel m, MissionOp op)
    {
        // These are cleared first so that a failed search leaves no stale target or objective.
        op.Target = null;
        op.Objective = null;
        op.TargetFound = false;
        // A target search needs an attached force that has both a task and a theater.
        if (op.FleetOp is not { Task: { } task, Theater: { } theater }) return false;

        AiSystem sys;
        GameObject obj;
        // The MissionType codes choose the search, and every other type falls through to
        // CharacterTarget.
        switch (op.Class.MissionType)
        {
            // Sabotage.
            case 0x69000012: (sys, obj) = SabotageTarget(m, task, theater); break;
            // Espionage.
            case 0x52000013:
                // Claimed enemy systems ranked by SystemDaysList come first. For task types 3 and
                // up, a random claimed system is the fallback. The system itself is the objective.
                var spyAt = Pick(m.SystemDaysList(theater, r => r.Claimed && r.Enemy))
                            ?? (task.Type >= 3 ? Pick(m.SystemRandomList(theater, r => r.Claimed)) : null);
                (sys, obj) = spyAt is not null ? (spyAt, spyAt.System) : default;
                break;
            // Reconnaissance.
            case 0x54000015:
                // Unexplored non-own systems come first, then any non-own system.
                var scoutAt = Pick(m.SystemDaysList(theater, r => r.NotOwn && !r.Explored))
                              ?? Pick(m.SystemDaysList(theater, r => r.NotOwn));
                (sys, obj) = scoutAt is not null ? (scoutAt, scoutAt.System) : default;
                break;
            default: (sys, obj) = CharacterTarget(m, task, theater); break;
        }
        op.Target = sys?.System;
        op.Objective = obj;
        // A target counts only when there is a system and the objective's type family lies in 1 to
        // 254.
        if (obj is not null && Family.Of(obj.Type) is >= 1 and <= 254 && sys is not null)
            op.TargetFound = true;
        return op.TargetFound;
    }

    // Character targets: at a special task's site first, then commanders
    // for task types from 3 on, then any enemy character, in the open
    // before aboard ships.
    private static (AiSystem, GameObject) CharacterTarget(WorldModel m, FleetTask task, AiSector s)
    {
        // Task type 4 with a special site holding enemy characters takes that site and skips the
        // ladder, even when Characters then finds nobody there.
        if (task.Type == 4 && m.Record(task.Site) is { } special &&
            (special.EnemyCharacter || special.EnemyCharacterAboard))
            return (special, Characters(m, special, true, a => a.Enemy));

        // Each rung holds a system picker, whether to search the open contents as well as fleets
        // (true) or only fleets, and a filter on agents.
        var order = new System.Collections.Generic.List<(Func<AiSystem>, bool, Func<AiAgent, bool>)>();
        if (task.Type >= 3)
        {
            // Type 3 takes a random commander system, while higher types rank systems by
            // EnemyUnits. Type 4 accepts only agents with HasCommandKind.
            order.Add((() => task.Type == 3
                    ? Pick(m.SystemRandomList(s, r => r.EnemyCharacter && r.EnemyCommander))
                    : Pick(m.SystemList(s, r => r.EnemyCharacter && r.EnemyCommander, r => r.EnemyUnits, 2)),
                true, task.Type == 4 ? a => a.HasCommandKind : (Func<AiAgent, bool>)(a => a.Enemy)));
            // This rung looks for commanders aboard ships, in systems ranked by enemy units.
            order.Add((() => Pick(m.SystemList(s, r => r.EnemyCharacterAboard && r.EnemyCommander, r => r.EnemyUnits, 2)),
                false, a => a.HasCommandKind));
        }
        // Any enemy character, first in the open and then aboard, closes the ladder for every task
        // type.
        order.Add((() => Pick(m.SystemList(s, r => r.EnemyCharacter, r => r.EnemyUnits, 2)), true, a => a.Enemy));
        order.Add((() => Pick(m.SystemList(s, r => r.EnemyCharacterAboard, r => r.EnemyUnits, 2)), false, a => a.Enemy));

        // The first rung whose picker yields a system wins, even if Characters returns null for
        // it; later rungs are not tried.
        foreach (var (pick, standalone, kind) in order)
            if (pick() is { } r) return (r, Characters(m, r, standalone, kind));
        return default;
    }

    // Uniform over the system's enemy characters, in the open and aboard
    // enemy fleets.
    private static GameObject Characters(WorldModel m, AiSystem r, bool here, Func<AiAgent, bool> kind)
    {
        // Candidates must be in m.Agents flagged Character and Enemy, must pass kind, must not be
        // en route, and must have a type family in 48 to 63.
        var list = new System.Collections.Generic.List<GameObject>();
        // When here is false, the open contents are skipped and only fleets are searched.
        if (here)
            list.AddRange(m.Contents(r.System).Where(x => Family.Of(x.Type) is >= 48 and < 64
                && m.Agents.TryGetValue(x.Ref, out var a) && a.Character && a.Enemy && kind(a) && !a.Enroute));
        if (r.EnemyCharacterAboard)
            foreach (var f in m.Contents(r.System).Where(x => x is Fleet && m.Usable(x)))
            {
                // Fleets missing from FleetsById, own fleets, and fleets with both EnemyMajor and
                // EnemyMinor false are skipped. Agents are searched inside each ship of the fleet.
                var fleet = m.FleetsById.GetValueOrDefault(f.Ref);
                if (fleet is not { Own: false } ||
                    (fleet.EnemyMajor == false && fleet.EnemyMinor == false)) continue;
                foreach (var ship in m.Contents(f))
                    list.AddRange(m.Contents(ship).Where(x =>
                        Family.Of(x.Type) is >= 48 and < 64
                        && m.Agents.TryGetValue(x.Ref, out var a) && a.Character && a.Enemy && kind(a) && !a.Enroute));
            }
        if (list.Count == 0) return null;
        // The bound check returns null if Rand gives an index outside the list.
        int pick = m.Rand(list.Count);
        return pick < list.Count ? list[pick] : null;
    }

    // The sabotage ladder per task type over the theater's systems; a
    // victory site with many generator cores only yields to the first rung.
    private static (AiSystem, GameObject) SabotageTarget(WorldModel m, FleetTask task, AiSector s)
    {
        // The headquarters rung exists only when the model plays the Empire; otherwise it is an
        // empty array and drops out of every ladder.
        var headquarters = m.Side == Owner.Empire
            ? new (SabotageKind, Func<AiSystem, bool>)[] { (SabotageKind.Headquarters, r => r.HeadquartersSeen && r.Headquarters) }
            : Array.Empty<(SabotageKind, Func<AiSystem, bool>)>();
        (SabotageKind, Func<AiSystem, bool>) manyCores = (SabotageKind.GenCores, r => r.EnemyGenCores && r.ManyGenCores);
        (SabotageKind, Func<AiSystem, bool>) fleet = (SabotageKind.Fleet, r => r.EnemyFleetSeen && r.EnemyFleet);
        (SabotageKind, Func<AiSystem, bool>) shield = (SabotageKind.DeathStarShield, r => r.EnemyDeathStarShield);
        (SabotageKind, Func<AiSystem, bool>) batteries = (SabotageKind.Batteries, r => r.EnemyBatteries);
        (SabotageKind, Func<AiSystem, bool>) cores = (SabotageKind.GenCores, r => r.EnemyGenCores);
        (SabotageKind, Func<AiSystem, bool>) troops = (SabotageKind.Troops, r => r.EnemyTroops);
        (SabotageKind, Func<AiSystem, bool>) fighters = (SabotageKind.Fighters, r => r.EnemyFighters);
        (SabotageKind, Func<AiSystem, bool>) producers = (SabotageKind.Producers, r => r.EnemyProducers);
        (SabotageKind, Func<AiSystem, bool>) mines = (SabotageKind.Mines, r => r.EnemyMines);
        // For example, task type 2 tries systems with enemy fighters, then seen enemy fleets, then
        // producers. Unlisted types start with many generator cores.
        var order = task.Type switch
        {
            1 => headquarters.Concat(new[] { producers, mines, troops, fleet, fighters }).ToArray(),
            2 => new[] { fighters, fleet, producers },
            3 => new[] { manyCores, shield, batteries, cores, troops, producers, fighters, fleet },
            4 or 5 => new[] { manyCores, shield, batteries, cores, troops, fighters, fleet },
            _ => new[] { manyCores }.Concat(headquarters)
                .Concat(new[] { shield, batteries, cores, troops, fighters, fleet }).ToArray(),
        };
        // site is set only for task type 4 whose site record is not own and has many generator
        // cores.
        var site = task.Type == 4 && m.Record(task.Site) is { Own: false, ManyGenCores: true } v ? v : null;
        for (int i = 0; i < order.Length; i++)
        {
            // With such a site, only rung 0 (many cores) is tried, and if it finds nothing the
            // site becomes both target and objective.
            if (site is not null && i > 0) break;
            var (kind, wanted) = order[i];
            // Each rung ranks matching theater systems by EnemyUnits. The first hit returns, even
            // with a null object.
            if (Pick(m.SystemList(s, wanted, r => r.EnemyUnits, 2)) is AiSystem hit)
                return (hit, SabotageObject(m, hit, kind));
        }
        return site is not null ? (site, site.System) : default;
    }

    /// <summary>
    /// Returns one random object of the rung's kind in the system, or null when none matches.
    /// </summary>
    private static GameObject SabotageObject(WorldModel m, AiSystem r, SabotageKind kind)
    {
        // The system's foreign contents, filtered by family in the order
        // given.
        var contents = m.Contents(r.System).Where(x => m.Usable(x) && m.See(x).Owner != m.Side).ToList();
        // Families are concatenated in the given order, so all 35s come before all 34s, for
        // example; the pick is still uniform over the whole list.
        IEnumerable<GameObject> of(params uint[] families) =>
            families.SelectMany(f => contents.Where(x => Family.Of(x.Type) == f));
        // Fleet collects capital ships inside non-own fleets, and the default (Mines) takes every
        // family-44 object plus at most one of family 45.
        var matches = kind switch
        {
            SabotageKind.Headquarters => of(32, 33).ToList(),
            SabotageKind.GenCores => of(36).ToList(),
            SabotageKind.DeathStarShield => of(37).ToList(),
            SabotageKind.Batteries => of(35, 34).ToList(),
            SabotageKind.Troops => contents.Where(x => Family.IsTroop(x.Type)).ToList(),
            SabotageKind.Fighters => contents.Where(x => Family.Of(x.Type) is >= 28 and < 32).ToList(),
            SabotageKind.Fleet => contents.Where(x => x is Fleet && m.FleetsById.GetValueOrDefault(x.Ref) is { Own: false })
                .SelectMany(m.Contents).Where(x => Family.IsCapitalShip(x.Type) && m.Usable(x)).ToList(),
            SabotageKind.Producers => of(41, 40, 42).ToList(),
            _ => of(44).Concat(of(45).Take(1)).ToList(),
        };
        if (matches.Count == 0) return null;
        int pick = m.Rand(matches.Count);
        return pick < matches.Count ? matches[pick] : null;
    }

    // Own systems without unrest can host the staging point.
    private static bool OwnCalm(AiSystem r) => r.Own && !r.Unrest;

    /// <summary>
    /// Keeps the current staging point while it is valid. Otherwise it tries a calm own theater
    /// system where a team member stands, then a random unblockaded own theater system, then the
    /// nearest other sector. OutsideTheater records that the chosen point lies outside the theater.
    /// </summary>
    private static bool ObjectStaging(WorldModel m, MissionOp op)
    {
        op.StagingFound = false;
        if (op.Theater is not { } theater) return false;
        if (m.Record(op.Staging) is { } kept)
        {
            // A kept point inside the theater must be own and calm. One outside the theater stays
            // only while OutsideTheater is already set.
            if (kept.Sector == theater ? OwnCalm(kept) : op.OutsideTheater && OwnCalm(kept))
            { op.StagingFound = true; if (kept.Sector == theater) op.OutsideTheater = false; return true; }
            // An invalid kept point is dropped and the search starts over.
            op.Staging = null;
        }
        foreach (var a in op.Team)
            if (m.Record(m.Where(a.Agent)) is { } r && r.Sector == theater && OwnCalm(r))
            {
                op.Staging = r.System;
                op.StagingFound = true;
                op.OutsideTheater = false;
                return true;
            }
        op.OutsideTheater = false;
        // This rung tests for blockade instead of unrest.
        if (Pick(m.SystemRandomList(theater, r => r.Own && !r.Blockade)) is { } ok)
        {
            op.Staging = ok.System;
            op.StagingFound = true;
            return true;
        }
        // As a last resort, the nearest other sector's own system without an enemy fleet is used,
        // and the flag lets the next pass keep it.
        if (Nearest(m, theater, r => r.Own && !r.EnemyFleet) is { } near)
        {
            op.Staging = near.System;
            op.StagingFound = op.OutsideTheater = true;
            return true;
        }
        return false;
    }

    private static Command ObjectMoves(WorldModel m, MissionOp op)
    {
        op.AtStaging = false;
        // Each member is looked up in m.Agents by Ref, and those missing from the model are left
        // out of both the order and the check.
        var live = op.Team.Concat(op.Decoys).Select(a => m.Agents.GetValueOrDefault(a.Agent.Ref)).OfType<AiAgent>().ToList();
        var ids = live.Where(a => MovableMember(a) && a.Location != op.Staging).Select(a => (GameObject)a.Agent).ToList();
        // AtStaging needs a complete team, finished decoys, and every live member and decoy
        // movable and at the staging point, so one busy or moving member holds the mission back.
        if (op.Team.Count > 0 && op.TeamComplete && op.DecoysDone && live.All(a => MovableMember(a) && a.Location == op.Staging))
            op.AtStaging = true;
        // No command is made when nobody needs to move or no staging point is set.
        return ids.Count == 0 || op.Staging is null ? null : new Command(CommandType.Move, op.Side)
        {
            Targets = ids.Select(g => (g, 0)).ToList(),
            ArgRef = op.Staging,
        };
    }

    // The op that owns a mission.
    public static MissionOp Of(WorldModel m, GameObject mission) =>
        m.Ops.Values.FirstOrDefault(o => o.Mission == mission);

    public static void Completion(WorldModel m, Mission mission)
    {
        var op = Of(m, mission);
        // Statuses 3 through 10 mark the mission finished, and other statuses leave the op
        // running.
        if (op is not null && mission.CompletionStatus is >= 3 and <= 10)
            Done(op);
    }

    // The op stops running and notes the finished mission.
    private static void Done(MissionOp op)
    {
        op.Running = false;
        if (op.Mission is { } m) op.Finished.Add(m);
    }

    // One more failure; true once the class's limit is passed, the op
    // then gives up.
    private static bool FailureCount(MissionOp op)
    {
        // Example: with MaxFailures 2, the first two failures return false. The third returns
        // true, sets GaveUp and restarts the count at 0.
        if (++op.Failures <= op.Class.MaxFailures) return false;
        op.GaveUp = true;
        op.Failures = 0;
        return true;
    }

    // When the mission is gone, members lose the sent mark; injured or
    // captured ones, or the whole team after giving up, are released.
    public static void MissionEnded(WorldModel m, GameObject mission)
    {
        // The mission leaves every op's Finished list, not only its owner's.
        foreach (var o in m.Ops.Values) o.Finished.Remove(mission);
        var op = Of(m, mission);
        if (op is null) return;
        // All mission flags are cleared so that the next pass runs normally from state 1.
        op.Review = op.Running = op.Recall = false;
        bool gaveUp = op.GaveUp;
        // After giving up, every team member is released; decoys are released only when injured or
        // captured. Every member loses MissionSent and is marked dirty either way.
        foreach (var (members, forceReset) in new[] { (op.Team, gaveUp), (op.Decoys, false) })
            foreach (var a in members.ToList())
            {
                a.MissionSent = false;
                m.DirtyAgent(a);
                if (!forceReset && !a.Injured && !a.Captured) continue;
                Release(m, op, a);
                members.Remove(a);
            }
        // Giving up forces a new staging search on the next pass.
        if (gaveUp) op.Staging = null;
        op.GaveUp = false;
    }

    // Reacts to the status a mission reports.
    public static void TaskStatus(GameState game, WorldModel m, Mission mission)
    {
        var op = Of(m, mission);
        if (op is null) return;
        // Statuses 0, 2 and 3 are handled, and other values change nothing.
        int status = mission.TaskStatus;
        if (op.Class.Object)
        {
            if (status == 0) op.Running = true;
            else if (status == 2)
            {
                // For object espionage, a failure goes through FailureCount, which can set GaveUp
                // for MissionEnded. Other object families except recon just add to Failures, and
                // recon failures are not counted.
                if (op.Class.Family == Family.Espionage) FailureCount(op);
                Done(op);
                if (op.Class.Family is not (Family.Espionage or Family.ReconMission)) op.Failures++;
            }
            else if (status == 3)
            {
                // A successful espionage or recon mission writes today's Day into the target's
                // BlockadeDay.
                if (op.Class.Family is Family.Espionage or Family.ReconMission && m.Record(op.Target) is { } site)
                    site.BlockadeDay = game.Day;
                op.Failures = 0;
                Done(op);
            }
        }
        else switch (op.Class.Family)
        {
            case Family.Espionage:
            case Family.ReconMission:
                // Espionage drops its staging point after either outcome, while recon keeps it.
                if (op.Class.Family == Family.Espionage && status is 2 or 3) op.Staging = null;
                if (status == 2)
                {
                    // Clearing Target makes the next TargetSearch choose anew instead of keeping
                    // the old target.
                    op.Target = null;
                    Done(op);
                }
                else if (status == 3)
                {
                    if (m.Record(op.Target) is { } site) site.BlockadeDay = game.Day;
                    op.Target = null;
                    op.Failures = 0;
                    Done(op);
                }
                break;
            case Family.Recruitment:
            case Family.Rescue:
            case Family.Abduction:
            case Family.DeathStarSabotage:
                // These families count failures but never set Review or Recall here.
                if (status == 0) op.Running = true;
                else if (status == 2)
                {
                    Done(op);
                    op.Failures++;
                }
                else if (status == 3)
                {
                    Done(op);
                    op.Failures = 0;
                }
                break;
            default:
                if (status == 0) op.Running = true;
                else if (status == 2)
                {
                    Done(op);
                    // Past the failure limit, the finished mission is recalled. Otherwise it is
                    // reviewed, and Recall ends it only if Valid rejects the target.
                    if (FailureCount(op)) op.Recall = true; else op.Review = true;
                }
                else if (status == 3)
                {
                    Done(op);
                    op.Failures = 0;
                    // Success also triggers a review, so a mission whose target no longer fits is
                    // still ended.
                    op.Review = true;
                }
                break;
        }
    }
}
