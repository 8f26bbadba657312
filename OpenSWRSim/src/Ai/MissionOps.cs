/*
 * Manages the AI's mission ops: creation and retirement in the model's registry, team and decoy
 * membership on the AiAgent records, and the Produce state machine for ops not tied to a force.
 * Each Produce call does one step and returns a command or null, plus whether the pass is over.
 * Step results (TeamComplete, DecoysDone, TargetFound, Staging, AtStaging) live on the op and are
 * read by later steps, so the step order matters. Target searches walk ladders of ranked sector
 * and system lists, and marks on sectors and systems keep other ops off an area an op has taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenSWR.Data;

namespace OpenSWR.Sim.Ai;

// Mission ops: agent teams, decoys, targets and staging points, run as a
// resumable state machine that takes one step per command cycle.
public static partial class MissionOps
{
    /// <summary>
    /// DecoyCap is the decoy count for most classes. It is also the number of waiting decoys at
    /// which rescue, abduction and Death Star targets are accepted regardless of enemy units.
    /// </summary>
    private const int DecoyCap = 4;

    // ------------------------------------------------------------------
    // Registry and state
    // ------------------------------------------------------------------

    public static MissionOp Create(WorldModel m, uint family, int subtype)
    {
        // A family and subtype pair without a class returns null and registers nothing.
        OpClass cls = OpClass.Of(family, subtype);
        if (cls == null) return null;
        // Keys come from the model's counter, so each op gets a new key, and state 0 starts its
        // first pass.
        MissionOp op = new(m.NextOpKey++, cls, m.Side) { State = 0 };
        m.Ops[op.Key] = op;
        // Only non-object ops count against the model's per-class total; object ops are counted on
        // their force in Attach.
        if (!cls.Object) m.SystemOps(cls.Index)++;
        m.Dirty = true;
        return op;
    }

    // Retire: the op stops counting against its class and leaves its
    // force; it is cleaned up on its next pass.
    public static void Retire(WorldModel m, MissionOp op)
    {
        // The early return keeps a second call from decrementing the counters twice.
        if (op.Retired) return;
        op.Retired = true;
        if (!op.Class.Object)
        {
            m.SystemOps(op.Class.Index)--;
            return;
        }
        if (op.FleetOp is { } fleet)
        {
            // The force's count drops only if the op was still in its list. Members' priority goes
            // to 0 before the link is cut.
            if (fleet.MissionOps.Remove(op)) fleet.ObjectOps(op.Class.Index)--;
            SetPriority(m, op, 0);
            op.FleetOp = null;
        }
    }

    /// <summary>
    /// True when the pair resolves to this exact class instance.
    /// </summary>
    internal static bool Matches(OpClass c, uint family, int subtype) => OpClass.Of(family, subtype) == c;

    // The op joins the force and takes its theater and priority.
    internal static void Attach(WorldModel m, FleetOp fo, MissionOp op)
    {
        // Attaching answers the force's pending request, so its request fields are reset.
        fo.RequestKind = 0;
        fo.RequestSubtype = 0;
        fo.MissionOps.Add(op);
        fo.ObjectOps(op.Class.Index)++;
        op.FleetOp = fo;
        op.Theater = fo.Theater;
        // The force's Entry becomes the op's priority and is copied to its members.
        SetPriority(m, op, fo.Entry);
    }

    internal static void SetPriority(WorldModel m, MissionOp op, int value)
    {
        if (op.Priority == value) return;
        op.Priority = value;
        // Only members still assigned to this op take the new value; agents reassigned elsewhere
        // keep theirs.
        foreach (var a in op.Team.Concat(op.Decoys).Where(a => a.MissionOpKey == op.Key)) a.Priority = value;
    }

    /// <summary>
    /// Example: a sabotage team with a skill-5 sum of 10 and a skill-1 sum of 7 scores (10 + 7) / 2
    /// = 8. An empty team scores 0, and ScoreZero forces 0.
    /// </summary>
    public static int Score(MissionOp op)
    {
        if (op.ScoreZero) return 0;
        return op.Class.Family switch
        {
            Family.Recruitment or Family.Incite or Family.Subdue => Sum(6),
            Family.ResearchFacility => Sum(op.Class.Subtype + 1),
            Family.Diplomacy => Sum(0),
            Family.Espionage or Family.ReconMission => Sum(1),
            Family.Sabotage or Family.DeathStarSabotage => (Sum(5) + Sum(1)) / 2,
            _ => Sum(5),
        };

        // Sum skill `k` over the op's team.
        int Sum(int k) => op.Team.Sum(b => b.Skill(k));
    }

    // ------------------------------------------------------------------
    // Team membership
    // ------------------------------------------------------------------

    private static void Assign(WorldModel m, MissionOp op, AiAgent a)
    {
        // Assigning clears any CharacterOpKey. Object ops share their priority with members, while
        // other ops give 0.
        a.MissionOpKey = op.Key;
        a.CharacterOpKey = 0;
        a.Priority = op.Class.Object ? op.Priority : 0;
        a.Unassigned = false;
        m.DirtyAgent(a);
    }

    // Only an agent still known and still assigned to this op goes back.
    private static void Release(WorldModel m, MissionOp op, AiAgent a)
    {
        // This check keeps an op from releasing an agent that another op has since taken.
        if (!m.Agents.ContainsKey(a.Agent.Ref) || a.MissionOpKey != op.Key) return;
        a.Unassigned = true;
        a.MissionOpKey = 0;
        a.CharacterOpKey = 0;
        a.Priority = 0;
        m.DirtyAgent(a);
    }

    // An agent standing in a blockaded system is no candidate.
    private static bool Candidate(WorldModel m, AiAgent a)
    {
        var loc = m.Where(a.Agent);
        // Agents with no location, not directly in a star system, or en route pass; otherwise the
        // system's Blockade flag decides.
        return loc is null || m.ViewParent(a.Agent) is not StarSystem || a.Enroute || !m.Systems[loc].Blockade;
    }

    private static bool UsableMember(AiAgent a) => !Busy(a);

    private static bool MovableMember(AiAgent a) => !Moving(a);

    /// <summary>
    /// Busy agents cannot join or stay. Moving also counts being on a mission or en route, which
    /// only keeps an agent from being ordered to move or being sent.
    /// </summary>
    internal static bool Busy(AiAgent a) =>
        a.HasCommandKind || a.MandatoryMission || a.Captured || a.Injured || a.NotCompleted;

    internal static bool Moving(AiAgent a) => Busy(a) || a.OnMission || a.Enroute;

    /// <summary>
    /// OwnAgent means own and unassigned, and OwnForce additionally needs SpecialForce.
    /// </summary>
    private static bool OwnAgent(AiAgent a) => a.Own && a.Unassigned;
    private static bool OwnForce(AiAgent a) => OwnAgent(a) && a.SpecialForce;

    // Ranking keys for the agent lists.
    private static int Diplomacy(AiAgent a) => a.Skill(0);
    private static int Espionage(AiAgent a) => a.Skill(1);
    private static int Combat(AiAgent a) => a.Skill(5);
    private static int Leadership(AiAgent a) => a.Skill(6);

    // ------------------------------------------------------------------
    // The op runs one step per command cycle: review, recheck the team,
    // pick the team, pick the decoys, search the target, search the
    // staging point, move, then send the members on. A failed staging
    // search ends the pass; recall and retirement cut in at step 1.
    // ------------------------------------------------------------------

    public static (Command, bool) Produce(GameState game, WorldModel m, MissionOp op)
    {
        // Object ops run their own step order.
        if (op.Class.Object) return ProduceObject(game, m, op);
        switch (op.State)
        {
            case 0: op.State = 1; return (null, false);
            case 1:
                if (op.Recall || op.Review) return End(op, Recall(m, op));
                if (op.Retired) { CleanUp(m, op); return End(op, null); }
                op.State = 2; return (null, false);
            case 2: Recheck(m, op); op.State = 3; return (null, false);
            case 3: TeamPick(m, op); op.State = 4; return (null, false);
            case 4: DecoyPick(m, op); op.State = 5; return (null, false);
            case 5:
                // The target search runs before the staging search, whose fallback uses the
                // target's sector.
                TargetSearch(game, m, op);
                op.State = 6; return (null, false);
            case 6:
                // A failed staging search ends the pass with no command.
                if (!StagingSearch(m, op)) return End(op, null);
                op.State = 7; return (null, false);
            case 7:
                var move = Moves(m, op);
                // The mission goes out next pass only with a target and a team member at staging;
                // otherwise the pass ends after the move.
                if (op.AtStaging && op.TargetFound) { op.State = 8; return (move, false); }
                return End(op, move);
            // State 8 is reached only through state 7.
            default: return End(op, Mission(m, op));
        }
    }

    /// <summary>
    /// Returning true ends the pass, and the next call starts at state 0 and checks review and
    /// retirement again.
    /// </summary>
    private static (Command, bool) End(MissionOp op, Command c) { op.State = 0; return (c, true); }

    // Final removal: release everyone and take the op out of the registry.
    private static void CleanUp(WorldModel m, MissionOp op)
    {
        foreach (var a in op.Team.Concat(op.Decoys)) Release(m, op, a);
        op.Team.Clear();
        op.Decoys.Clear();
        // This frees the diplomacy mark so that other ops may take the target again.
        if (op.Class.Family == Family.Diplomacy && m.Record(op.Target) is { } r) r.DiplomacyMark = false;
        m.Ops.Remove(op.Key);
        m.Dirty = true;
    }

    // Drop members that are gone, busy, reassigned or no longer fit.
    private static void Recheck(WorldModel m, MissionOp op)
    {
        // KeptMember reports whether any member or decoy survived the check.
        op.KeptMember = false;
        foreach (var list in new[] { op.Team, op.Decoys })
        {
            // The loop iterates a copy because failing agents are removed from the list itself.
            foreach (var a in list.ToList())
            {
                // An agent is dropped when gone from the model, busy, assigned to another op,
                // standing in a blockaded system, or (for diplomacy) outranked.
                if (!m.Agents.ContainsKey(a.Agent.Ref) || !UsableMember(a) || a.MissionOpKey != op.Key ||
                    !Candidate(m, a) || !Accept(m, op, a))
                {
                    Release(m, op, a);
                    list.Remove(a);
                }
                else op.KeptMember = true;
            }
        }
    }

    // A diplomat stays only while no listed candidate outranks it.
    private static bool Accept(WorldModel m, MissionOp op, AiAgent a)
    {
        if (op.Class.Family != Family.Diplomacy) return true;
        // Only the first list counts, and a tie lets the current diplomat stay. Example: if
        // candidate skills top out at 80, a member with 75 leaves and one with 80 stays.
        var list = TeamLists(m, op).First();
        return list.Count == 0 || Diplomacy(a) >= list.Entries.Max(e => e.Item2);
    }

    // The ranked agent lists each op class fills its team from.
    private static RankedList[] TeamLists(WorldModel m, MissionOp op)
    {
        var cls = op.Class;
        if (cls.Object)
        {
            // Object ops draw on unassigned own agents. Espionage and the default class also need
            // SpecialForce, and sabotage excludes victory characters and specialists.
            Func<AiAgent, bool> spy = a => OwnForce(a) && a.Can.Espionage && !Busy(a);
            Func<AiAgent, bool> rec = a => OwnAgent(a) && a.Can.Recon && !Busy(a);
            Func<AiAgent, bool> sab = a => OwnAgent(a) && a.Can.Sabotage && !Busy(a)
                                           && !a.VictoryCharacter && !a.Specialist;
            Func<AiAgent, bool> com = a => OwnForce(a) && op.TeamCapability(a) && !Busy(a)
                                           && !a.VictoryCharacter;
            // Sabotage pushes a combat-ranked list before the espionage-ranked list and its
            // staging list.
            return cls.Family switch
            {
                Family.Espionage => WithStaging(m, op, m.AgentList(spy, Espionage, 51, 10000, 1), spy),
                Family.ReconMission => WithStaging(m, op, m.AgentList(rec, Espionage, 0, 10000, 1), rec),
                Family.Sabotage => new[] { m.AgentList(sab, Combat, 51, 10000, 1) }
                    .Concat(WithStaging(m, op, m.AgentList(sab, Espionage, 51, 10000, 1), sab)).ToArray(),
                _ => WithStaging(m, op, m.AgentList(com, Combat, 51, 10000, 1), com),
            };
        }
        Func<AiAgent, bool> reco = a => OwnAgent(a) && a.Can.Recon && !Busy(a);
        Func<AiAgent, bool> esp = a => OwnForce(a) && a.Can.Espionage && !Busy(a);
        // Most non-object classes accept any own agent with the ability, assigned or not, and pass
        // an extra true to AgentList. Recon and espionage use unassigned agents as object ops do.
        return cls.Family switch
        {
            Family.Recruitment => new[] { m.AgentList(a => a.Own && a.Can.Recruitment && !Busy(a), Leadership, 80, 10000, 1, true) },
            Family.ResearchFacility => new[] { m.AgentList(a => a.Own && Researcher(a, cls.Subtype) && !Busy(a),
                a => a.Skill(cls.Subtype + 1), 10, 10000, 1, true) },
            Family.Diplomacy => new[] { m.AgentList(a => a.Own && a.Can.Diplomacy && !Busy(a) && !a.MissionSent, Diplomacy, 69, 10000, 1, true) },
            Family.Subdue => new[] { m.AgentList(a => a.Own && a.Can.Subdue && !Busy(a), Leadership, 49, 10000, 1, true) },
            Family.Incite => new[] { m.AgentList(a => a.Own && a.Can.Incite && !Busy(a) && !a.VictoryCharacter && !a.Specialist, Leadership, 49, 10000, 1, true) },
            Family.ReconMission => WithStaging(m, op, m.AgentList(reco, Espionage, 0, 10000, 1), reco),
            Family.Espionage => WithStaging(m, op, m.AgentList(esp, Espionage, 51, 10000, 1), esp),
            Family.Rescue => new[] { m.AgentList(a => a.Own && a.Can.Rescue && !Busy(a) && !a.VictoryCharacter
                                                      && !a.Specialist && !a.Can.Commanding, Combat, 51, 10000, 1, true) },
            Family.Abduction => new[] { m.AgentList(a => a.Own && a.Can.Abduction && !Busy(a) && !a.Specialist
                                                         && !a.Can.Commanding, Combat, 51, 10000, 1, true) },
            _ => new[]
            {
                m.AgentList(a => a.Own && a.Can.DeathStarSabotage && !Busy(a) && !a.VictoryCharacter, Combat, 51, 10000, 1, true),
                m.AgentList(a => a.Own && a.Can.DeathStarSabotage && !Busy(a) && !a.VictoryCharacter, Espionage, 51, 10000, 1, true),
            },
        };
    }

    // Researchers by the research subtype.
    private static bool Researcher(AiAgent a, int subtype) => subtype switch
    {
        1 => a.Can.ShipDesign,
        2 => a.Can.TroopTraining,
        _ => a.Can.FacilityDesign,
    };

    // With a staging point, agents near it follow the ranked list.
    private static RankedList[] WithStaging(WorldModel m, MissionOp op, RankedList list, Func<AiAgent, bool> pass) =>
        op.Staging is null ? new[] { list } : new[] { list, m.AgentDistanceList(op.Staging, pass, 2) };

    // Pick characters until the team is full.
    private static void TeamPick(WorldModel m, MissionOp op)
    {
        // TeamComplete is recomputed each pass, and a full team returns at once without building
        // the lists.
        op.TeamComplete = false;
        if (op.Team.Count >= op.Class.TeamSize) { op.TeamComplete = true; return; }
        var stack = new ListStack();
        foreach (var l in TeamLists(m, op)) stack.Push(l);
        // The loop stops when the team is full or the stack runs dry, and an incomplete team keeps
        // TargetSearch and StagingSearch from running for most classes.
        while (op.Team.Count < op.Class.TeamSize && stack.Pick() is AiAgent a)
        {
            uint family = Family.Of(a.Agent.Type);
            // Only agents whose type family is in 48 to 63 and that pass Candidate are taken, and
            // skipped picks are not retried this pass.
            if (family is >= 48 and < 64 && Candidate(m, a))
            {
                Assign(m, op, a);
                Insert(op.Team, a);
                // Each new member resets the failure count.
                op.Failures = 0;
            }
        }
        if (op.Team.Count >= op.Class.TeamSize) op.TeamComplete = true;
    }

    private static void Insert(System.Collections.Generic.List<AiAgent> list, AiAgent a)
    {
        // Keeps the list in ascending Ref order, with equal Refs placed after existing ones.
        // Example: inserting 5 into 3, 7 gives 3, 5, 7.
        int at = list.FindIndex(x => x.Agent.Ref > a.Agent.Ref);
        list.Insert(at < 0 ? list.Count : at, a);
    }

    // Decoys: incite and object ops want half the target's enemy units
    // plus one, the others the cap.
    private static void DecoyPick(WorldModel m, MissionOp op)
    {
        // A null capability means no decoys: object recon ops and non-object classes other than
        // the four listed get none.
        Func<AiAgent, bool>? capability;
        if (op.Class.Object)
            capability = op.Class.Family switch
            {
                Family.Espionage => a => a.Can.Espionage,
                Family.ReconMission => null,
                Family.Sabotage => a => a.Can.Sabotage,
                _ => op.TeamCapability,
            };
        else
            capability = op.Class.Family switch
            {
                Family.Incite => a => a.Can.Incite,
                Family.Rescue => a => a.Can.Rescue,
                Family.Abduction => a => a.Can.Abduction,
                Family.DeathStarSabotage => a => a.Can.DeathStarSabotage,
                _ => null,
            };
        if (capability is null)
        {
            // No decoys for this class; a diplomacy op sheds one leftover
            // decoy per pass.
            if (op.Class.Family == Family.Diplomacy && op.Decoys.Count > 0)
            {
                // Only one leftover decoy is released per pass.
                Release(m, op, op.Decoys[0]);
                op.Decoys.RemoveAt(0);
            }
            op.DecoysDone = true;
            return;
        }
        op.DecoysDone = false;
        // Example: a target with 5 enemy units needs (5 + 2) / 2 = 3 decoys, and 1 when the target
        // has no units or no record. Other classes want DecoyCap, 4.
        int need = (op.Class.Family == Family.Incite || op.Class.Object
            ? ((m.Record(op.Target)?.EnemyUnits ?? 0) + 2) / 2
            : DecoyCap);
        if (op.Decoys.Count < need)
        {
            var stack = new ListStack();
            // Decoys are unassigned special-force own agents with the class's ability, ranked by
            // espionage skill.
            Func<AiAgent, bool> pass = a => OwnForce(a) && capability(a) && !Busy(a);
            foreach (var l in WithStaging(m, op, m.AgentList(pass, Espionage, 51, 10000, 1), pass)) stack.Push(l);
            while (op.Decoys.Count < need && stack.Pick() is AiAgent a)
                if (Candidate(m, a))
                {
                    Assign(m, op, a);
                    Insert(op.Decoys, a);
                }
        }
        // While short of the need, DecoysDone stays false, which keeps ObjectMoves from setting
        // AtStaging.
        if (op.Decoys.Count < need) return;
        op.DecoysDone = true;
        // One surplus decoy, the one with the lowest Ref, is released per pass, so a drop in need
        // is worked off over several passes.
        if (op.Decoys.Count > need)
        {
            Release(m, op, op.Decoys[0]);
            op.Decoys.RemoveAt(0);
        }
    }

    // The first pick over a list stack.
    private static AiSystem Pick(params RankedList[] lists)
    {
        var stack = new ListStack();
        foreach (var l in lists) stack.Push(l);
        // Returns null when the stack yields nothing or yields something that is not a system.
        return stack.Pick() as AiSystem;
    }

    private static AiSector PickSector(params RankedList[] lists)
    {
        var stack = new ListStack();
        foreach (var l in lists) stack.Push(l);
        return stack.Pick() as AiSector;
    }

    // Target search; espionage, recon, rescue, abduction and Death Star
    // ops search before their team is complete.
    private static void TargetSearch(GameState game, WorldModel m, MissionOp op)
    {
        // TargetFound is reset each pass, but Target itself is only overwritten on success.
        op.TargetFound = false;
        // The other classes return here with TargetFound false, so state 7 cannot send them.
        if (!op.TeamComplete && op.Class.Family is not (Family.Espionage or Family.ReconMission
            or Family.Rescue or Family.Abduction or Family.DeathStarSabotage)) return;
        AiSystem r = op.Class.Family switch
        {
            Family.Recruitment => Recruitment(m, op),
            Family.ResearchFacility => op.Class.Subtype switch
            {
                1 => Research(m, op, r => r.ShipProduction,
                    x => x.HasShipProduction, x => x.ShipProduction),
                2 => Research(m, op, r => r.TrainingProduction,
                    x => x.HasTrainingProduction, x => x.TrainingProduction),
                _ => Research(m, op, r => r.ConstructionProduction,
                    x => x.HasConstructionProduction, x => x.ConstructionProduction),
            },
            Family.Subdue => Research(m, op, r => r.UprisingNoFleet, x => x.HasUprisingNoFleet, x => x.UprisingNoFleet),
            Family.Diplomacy => Diplomacy(m, op),
            Family.ReconMission => Recon(game, m, op),
            Family.Espionage => Espionage(m, op),
            Family.Incite => Incite(m, op),
            Family.Rescue or Family.Abduction => RescueOrAbduction(m, op),
            _ => DeathStar(m, op),
        };
        if (r is null) return;
        op.Target = r.System;
        // Rescue, abduction and Death Star searches set their own objective (an agent or a ship),
        // while the rest aim at the system.
        if (op.Class.Family is not (Family.Rescue or Family.Abduction or Family.DeathStarSabotage)) op.Objective = r.System;
        op.TargetFound = true;
    }

    // Keep the current target while it still passes the test.
    private static AiSystem Keep(WorldModel m, MissionOp op, Func<AiSystem, bool> test)
    {
        // Returns null when there is no target, no record for it, or the test fails, which sends
        // the caller to a fresh search.
        var r = m.Record(op.Target);
        return r is not null && test(r) ? r : null;
    }

    private static AiSystem Recruitment(WorldModel m, MissionOp op)
    {
        var site = Keep(m, op, r => r.CharacterSite);
        // The second choice is the first team member's current system, if it is a character site.
        return site ?? (op.Team.Count > 0 && m.Where(op.Team[0].Agent) is { } loc && m.Systems[loc].CharacterSite
            ? m.Systems[loc]
            : null) ?? ByStagingOrValue(m, op, x => x.HasCharacterSite, x => x.CharacterSites, r => r.CharacterSite);
    }

    private static AiSystem Research(WorldModel m, MissionOp op, Func<AiSystem, bool> b, Func<AiSector, bool> s,
        Func<AiSector, int> count) => Keep(m, op, b) ?? ByStagingOrValue(m, op, s, count, b);

    // Near the staging point if there is one, otherwise by sector value,
    // then by support.
    private static AiSystem ByStagingOrValue(WorldModel m, MissionOp op, Func<AiSector, bool> sectorBit,
        Func<AiSector, int> count, Func<AiSystem, bool> systemBit)
    {
        // With staging, the nearest sector with the bit is chosen, then its matching system
        // nearest the staging point.
        if (op.Staging is StarSystem start)
        {
            var pick = PickSector(m.SectorDistanceList(start, sectorBit, 2));
            return pick is null ? null : Pick(m.SystemDistanceList(pick, start, systemBit, 2));
        }
        // Without staging, the sector is ranked by count and its system by Support.
        var sector = PickSector(m.SectorList(sectorBit, count));
        return sector is null ? null : Pick(m.SystemList(sector, systemBit, r => r.Support));
    }

    // Diplomacy target ladder: own low-support sectors, near the staging
    // point, neutral sectors, any sector. The pick is marked so no other
    // op takes it.
    private static AiSystem Diplomacy(WorldModel m, MissionOp op)
    {
        // The current target is kept while it is still a diplomacy target without an enemy fleet.
        var r = Keep(m, op, x => x.DiplomacyTarget && !x.EnemyFleet);
        AiSector sector;
        // The lifted comparison is false for a null sector, so this rung needs an own sector with
        // Support under 70.
        if (r is null && (sector = PickSector(m.SectorList(x => x.HasDiplomacyTarget && x.OpenDiplomacyTarget && x.Own,
            x => x.Support, 2)))?.Support < 70)
            r = Pick(m.SystemRandomList(sector, x => x.DiplomacyTarget && x.Own && !x.DiplomacyMark, 2));
        if (r is null && op.Staging is StarSystem start &&
            (sector = PickSector(m.SectorDistanceList(start, x => x.HasDiplomacyTarget && x.OpenDiplomacyTarget && x.Neutral, 2)))
            is not null)
            r = Pick(m.SystemRandomList(sector, x => x.DiplomacyTarget && x.Neutral && !x.DiplomacyMark, 2));
        // Next comes any unmarked target in the staging system's own sector, by distance.
        if (r is null && op.Staging is StarSystem start2 && m.Record(start2)?.Sector is { } home)
            r = Pick(m.SystemDistanceList(home, start2, x => x.DiplomacyTarget && !x.DiplomacyMark, 2));
        // Then open neutral sectors are ranked by own systems, then by neutral systems, then taken
        // at random.
        if (r is null && (sector = PickSector(
            m.SectorList(x => x.HasDiplomacyTarget && x.OpenDiplomacyTarget && x.Neutral, x => x.OwnSystems),
            m.SectorList(x => x.HasDiplomacyTarget && x.OpenDiplomacyTarget && x.Neutral, x => x.NeutralSystems),
            m.SectorRandomList(x => x.HasDiplomacyTarget && x.OpenDiplomacyTarget && x.Neutral))) is not null)
            r = Pick(m.SystemRandomList(sector, x => x.DiplomacyTarget && x.Neutral && !x.DiplomacyMark));
        // The last rung takes any open sector by own systems, or any sector with a target at
        // random.
        if (r is null && (sector = PickSector(
            m.SectorList(x => x.HasDiplomacyTarget && x.OpenDiplomacyTarget, x => x.OwnSystems),
            m.SectorRandomList(x => x.HasDiplomacyTarget))) is not null)
            r = Pick(m.SystemRandomList(sector, x => x.DiplomacyTarget && !x.DiplomacyMark, 2));
        // The mark keeps other ops off this target until CleanUp clears it or the op picks another
        // target, which unmarks the old one.
        if (r is not null && m.Record(op.Target) is { } old && old != r) old.DiplomacyMark = false;
        if (r is not null) r.DiplomacyMark = true;
        return r;
    }

    private static AiSystem Recon(GameState game, WorldModel m, MissionOp op)
    {
        // A current non-own target is kept; otherwise the sector this op marked last is unmarked
        // before searching.
        var kept = Keep(m, op, r => r.NotOwn); if (kept is not null) return kept;
        var prev = op.Marked; if (prev is not null) prev.ReconMark = false;

        // Once no sector is left without a key, fully explored sectors are
        // searched too.
        bool few = m.SectorsWithoutKey < 1;
        // value is true for sectors to exclude. A sector qualifies when it is not recon-marked,
        // not flagged Theater, and either few is set or it is not all explored.
        Func<AiSector, bool> value = x => !(!x.ReconMark && (few || !x.AllExplored)) || x.Theater;
        var sector = PickSector(op.Staging is StarSystem start
                ? new[] { m.SectorDistanceList(start, x => x.HasNotOwn && !value(x), 2) }
                : new[] { m.SectorRandomList(x => x.HasNotOwn && !value(x), few ? 1 : 2) });
        // Marked is overwritten even on failure, so the mark cleared above is not cleared again
        // later.
        op.Marked = sector;
        if (sector is null) return null;

        // With few set, any non-own system ranked by SystemDaysList is taken; otherwise a random
        // unexplored non-own system is taken.
        AiSystem r = few
            ? Pick(m.SystemDaysList(sector, x => x.NotOwn))
            : Pick(m.SystemRandomList(sector, x => x.NotOwn && !x.Explored, op.Staging is null ? 1 : 2));
        // Only a sector that yielded a target is marked, which keeps other recon ops away from it.
        if (r is not null) sector.ReconMark = true;
        return r;
    }

    private static AiSystem Espionage(WorldModel m, MissionOp op)
    {
        var kept = Keep(m, op, r => r.Enemy && r.Claimed); if (kept is not null) return kept;
        if (op.Marked is { } m0) m0.EspionageMark = false;
        // Open sectors are enemy sectors with claimed systems that are neither espionage-marked
        // nor flagged Theater.
        bool open(AiSector x) => x.HasClaimed && x.Enemy && !x.EspionageMark && !x.Theater;
        var sector = PickSector(op.Staging is StarSystem start
            ? m.SectorDistanceList(start, open, 2)
            : m.SectorRandomList(open));
        op.Marked = sector;
        if (sector is null) return null;
        var r = Pick(m.SystemDaysList(sector, x => x.Claimed && x.Enemy));
        if (r is not null) sector.EspionageMark = true;
        return r;
    }

    private static AiSystem Incite(WorldModel m, MissionOp op)
    {
        // The target is kept while it is still enemy-supported and free of enemy fleets, the same
        // rule Valid applies.
        var kept = Keep(m, op, r => r.EnemySupported && !r.EnemyFleet); if (kept is not null) return kept;
        if (op.Staging is StarSystem start)
        {
            var home = PickSector(m.SectorDistanceList(start, x => x.HasEnemySupported && x.Enemy, 2));
            return home is not null ? Pick(m.SystemDistanceList(home, start, x => x.EnemySupported && x.Enemy, 2)) : null;
        }
        // Without staging, sectors are ranked by enemy systems with a random sector as fallback,
        // and the system is then ranked by Support.
        var sector = PickSector(m.SectorList(x => x.HasEnemySupported && x.Enemy, x => x.EnemySystems),
                                m.SectorRandomList(x => x.HasEnemySupported && x.Enemy));
        return sector is not null ? Pick(m.SystemList(sector, x => x.EnemySupported && x.Enemy, r => r.Support)) : null;
    }

    // Own decoys already waiting at the staging point.
    private static int DecoysAtStaging(WorldModel m, MissionOp op) =>
        op.Decoys.Count(d => m.Agents.ContainsKey(d.Agent.Ref) && MovableMember(d) && d.Location == op.Staging);

    private static AiSystem RescueOrAbduction(WorldModel m, MissionOp op)
    {
        bool rescue = op.Class.Family == Family.Rescue;

        // An abduction keeps its victim while it is free, not moving and
        // still at the target.
        if (!rescue && op.Target is not null && op.Objective is Agent a &&
            m.Agents.TryGetValue(a.Ref, out var ra) && ra.Location is { } rl &&
            m.Where(rl) == op.Target && ra.Major && ra.Enemy && !ra.Captured && !ra.Enroute &&
            m.Record(op.Target) is { } tgt)
            return tgt;
        // Falling through drops the old victim and target before a new search.
        op.Objective = null;
        op.Target = null;

        // Per sector, the best system with victims in the open and the best
        // with victims aboard ships.
        var stack = new ListStack();
        // Sectors are ranked by own captured agents for rescue and by enemy majors for abduction.
        stack.Push(rescue ? m.SectorList(x => x.HasOwnCaptured, x => x.OwnCaptured)
                          : m.SectorList(x => x.HasEnemyMajor, x => x.EnemyMajors));
        // Candidates are ordered by system Ref, so they are tried in Ref order, and a system found
        // twice is kept once.
        var candidates = new System.Collections.Generic.SortedSet<AiSystem>(
            Comparer<AiSystem>.Create((left, right) => left.System.Ref.CompareTo(right.System.Ref)));
        Func<AiSystem, int> value = rescue
            ? t => t.EnemyUnits
            : u => u.EnemyMajors;
        while (stack.Pick() is AiSector sector)
        {
            var standalone = Pick(m.SystemList(sector, v => rescue ? v.OwnCaptured : v.EnemyMajor, value));
            if (standalone is not null) candidates.Add(standalone);
            var aboard = Pick(m.SystemList(sector, v => rescue ? v.OwnCapturedAboard : v.EnemyMajorAboard, value, 2));
            if (aboard is not null) candidates.Add(aboard);
        }

        // The first candidate whose enemy units the waiting decoys cover.
        int atStaging = DecoysAtStaging(m, op);
        // Example: 7 enemy units need 7 / 2 = 3 waiting decoys, while DecoyCap (4) waiting decoys
        // accept any candidate.
        var r = candidates.FirstOrDefault(at => atStaging == DecoyCap || at.EnemyUnits / 2 <= atStaging);
        if (r is null) return null;
        // Target is set here even when no victim is found below.
        op.Target = r.System;

        // A victim must stand directly in the system: both Where and ViewParent must be the
        // system.
        var victims = m.Agents.Values.Where(x => x.Character && m.Where(x.Agent) == r.System &&
                m.ViewParent(x.Agent) == r.System && m.Usable(x.Agent)
                && (rescue ? x.Own && x.Captured : x.Enemy && x.Major)).ToList();
        if (victims.Count == 0) return null;
        int pick = m.Rand(victims.Count);
        if (pick >= victims.Count) return null;
        op.Objective = victims[pick].Agent;
        return r;
    }

    private static AiSystem DeathStar(WorldModel m, MissionOp op)
    {
        // A remembered objective is kept while its type family is 24 to 27, it is still in
        // m.Ships, and its location has a record.
        if (op.Objective is { } remembered && Family.Of(remembered.Type) is >= 24 and < 28 &&
            m.Ships.ContainsKey(remembered.Ref) && m.Record(m.Where(remembered)) is { } kept) return kept;
        op.Objective = null;

        var stack = new ListStack();
        // Non-own Death Star fleets are ranked by Units.
        stack.Push(m.FleetList(f => f.DeathStar && !f.Own, f => f.Units, 2));
        int atStaging = DecoysAtStaging(m, op);
        while (stack.Pick() is AiFleet f)
        {
            var r = m.Record(f.Location);
            // A fleet is skipped when its system has no record, when fewer decoys wait than half
            // its enemy units (unless DecoyCap wait), or when no enemy Death Star is seen there.
            if (r is null || atStaging != DecoyCap && r.EnemyUnits / 2 > atStaging || !r.EnemyDeathStarSeen) continue;
            // The objective is the first Death Star ship among non-own Death Star fleets at that
            // system.
            var target = m.FleetRecords().Where(x => !x.Own && x.DeathStar && x.Location == r.System)
                .SelectMany(m.ShipsOf).FirstOrDefault(s => s.DeathStar);
            if (target is null) continue;
            op.Objective = target.Ship;
            return r;
        }
        return null;
    }

    // ------------------------------------------------------------------
    // Staging search: keep a free own staging system, else the target if
    // it is free, else a free own system in the target's sector or the
    // nearest sector, else where a team member stands. No staging point
    // ends the pass.
    // ------------------------------------------------------------------

    private static bool OwnFree(AiSystem r) => r.Own && !r.Blockade;

    private static bool StagingSearch(WorldModel m, MissionOp op)
    {
        op.StagingFound = false;
        // Without a full team, the staging point is cleared and the pass ends.
        if (!op.TeamComplete) { op.Staging = null; return false; }
        var kept = m.Record(op.Staging);
        if (kept is not null)
        {
            // A kept point must still be own and unblockaded.
            if (OwnFree(kept)) op.StagingFound = true; else op.Staging = null;
        }
        if (!op.StagingFound && m.Record(op.Target) is { } t)
        {
            // The target itself is used if it is own and free. Otherwise a random free own system
            // in its sector is used, then the nearest other sector's own system without an enemy
            // fleet.
            if (OwnFree(t)) op.Staging = t.System;
            else if (t.Sector is { } sector)
            {
                op.Staging = Pick(m.SystemRandomList(sector, r => r.Own && !r.Blockade))?.System;
                op.Staging ??= Nearest(m, sector)?.System;
            }
            else op.Staging = null;
        }
        if (op.Staging is not null) { op.StagingFound = true; return true; }

        // Fall back to where a team member stands.
        var first = op.Team.Select(a => a.Location is { } loc ? m.Record(m.Where(loc)) : null)
            .FirstOrDefault(r => r is not null && OwnFree(r));
        // If no member stands in a free own system, there is no staging point and Produce ends the
        // pass.
        if (first is null) return false;
        op.Staging = first.System;
        op.StagingFound = true;
        return true;
    }

    // The nearest other sector, by squared distance, with a system that
    // passes.
    private static AiSystem Nearest(WorldModel m, AiSector from) =>
        Nearest(m, from, r => r.Own && !r.EnemyFleet);

    internal static AiSystem Nearest(WorldModel m, AiSector from, Func<AiSystem, bool> pass)
    {
        AiSystem best = null;
        long bestDistance = long.MaxValue;
        foreach (var x in m.Sectors.Where(x => !ReferenceEquals(x, from)))
        {
            long dx = x.Sector.Definition.X - from.Sector.Definition.X, dy = x.Sector.Definition.Y - from.Sector.Definition.Y;
            // Distances are compared squared, as long values.
            long d = dx * dx + dy * dy;
            // A sector is queried only when strictly closer than the best so far. Ties keep the
            // earlier sector, and a closer sector with no passing system does not replace the
            // best.
            if (d < bestDistance && Pick(m.SystemRandomList(x, pass)) is { } s) { bestDistance = d; best = s; }
        }
        return best;
    }

    private static Command Moves(WorldModel m, MissionOp op)
    {
        // Not yet at the staging point and not already on a mission.
        var ids = new System.Collections.Generic.List<GameObject>();
        op.AtStaging = false;
        // Any movable team member already at staging sets AtStaging, unlike ObjectMoves, which
        // needs everyone; decoys never set it.
        foreach (var a in op.Team.Where(MovableMember))
            if (a.Location == op.Staging) op.AtStaging = true; else ids.Add(a.Agent);
        foreach (var a in op.Decoys.Where(MovableMember))
            if (a.Location != op.Staging) ids.Add(a.Agent);
        // No command is made when nobody needs to move or no staging point is set.
        return ids.Count == 0 || op.Staging is null ? null : new Command(CommandType.Move, op.Side)
        {
            Targets = ids.Select(g => (g, 0)).ToList(),
            ArgRef = op.Staging,
        };
    }

    private static Command Mission(WorldModel m, MissionOp op)
    {
        // No usable objective, no send-off.
        var target = op.Objective;
        // Type family 0 or 255 counts as no objective.
        if (target is null || Family.Of(target.Type) is 0 or 255) return null;
        var members = op.Team.Where(MovableMember).ToList();
        var decoys = op.Decoys.Where(MovableMember).ToList();
        // Decoys alone are never sent.
        if (members.Count == 0) return null;

        // Only the members and decoys ordered here are marked as sent.
        foreach (var a in members.Concat(decoys)) a.MissionSent = true;
        // Fields carry the op key, a zero and the class's mission type.
        return new Command(CommandType.MissionCreate, op.Side)
        {
            Targets = members.Select(a => ((GameObject)a.Agent, 0)).ToList(),
            Decoys = decoys.Select(a => (GameObject)a.Agent).ToList(),
            ArgRef = target,
            Fields = new uint[] { (uint)op.Key, 0, op.Class.MissionType },
        };
    }

    // A finished mission is aborted when recalled, or when the review
    // finds its target no longer valid.
    private static Command Recall(WorldModel m, MissionOp op)
    {
        Command c = null;
        // Only a mission in Phase.Complete can be ended; otherwise the flags are just cleared.
        if (op.Mission is { Phase: Phase.Complete } done)
        {
            // A review turns into a recall when the target has no record or Valid rejects it.
            if (op.Review && (m.Record(op.Target) is not { } r || !Valid(op, r))) op.Recall = true;
            if (op.Recall)
                c = new Command(CommandType.EndMission, op.Side) { Targets = new() { ((GameObject)done, 0) } };
        }
        // Both flags clear in every case, so each request is handled once.
        op.Recall = op.Review = false;
        return c;
    }

    // Whether the target still suits the op.
    private static bool Valid(MissionOp op, AiSystem r) => op.Class.Family switch
    {
        Family.Recruitment => r.CharacterSite,
        Family.Diplomacy => r.DiplomacyTarget && !r.EnemyFleet,
        Family.Incite => r.EnemySupported && !r.EnemyFleet,
        Family.Subdue => r.UprisingNoFleet,
        _ => true,
    };
}
