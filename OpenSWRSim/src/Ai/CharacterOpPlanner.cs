/*
 * Runs as a resumable state machine that advances one small step per call. It first applies the
 * world model's single retire flag and create request. It then handles at most one fleet
 * operation's character or retire request, sweeps the character operations for one whose agent is
 * free, and runs one step of that operation's own Produce sequence. The cursors `_fleetNext` and
 * `_next` survive between calls, so each sweep resumes after the last key it handled. Type-1
 * operations share system claims (`CharacterClaim`), which Team sets and which KeepCheck and
 * Cleanup release.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenSWR.Sim.Ai;

/// <summary>The character-operation planner: creates show characters for the
/// key systems, claims unique characters, retires them, and builds fleet
/// operations' characters at their ships.</summary>
public sealed class CharacterOpPlanner : Planner
{
    public CharacterOpPlanner() : base(12) { }

    /// <summary>
    /// `_next` is the key the operation sweep resumes from, with 0 meaning start from the first
    /// key; `_current` is the operation run in the default state.
    /// </summary>
    private int _next, _current;
    /// <summary>
    /// `_fleet` is the fleet operation being handled in state 3; `_fleetNext` is the fleet sweep's
    /// resume key, with 0 meaning start from the first key.
    /// </summary>
    private int _fleet, _fleetNext;

    /// <summary>
    /// Only an own agent that is not bound to any operation can be picked as a candidate.
    /// </summary>
    private static bool OwnAgent(AiAgent a) => a.Own && a.Unassigned;
    /// <summary>
    /// Excludes moving agents, victory characters and specialists; FleetTeam's type-4 filter checks
    /// only the first two, so specialists remain eligible there.
    /// </summary>
    private static bool NotFree(AiAgent a) => MissionOps.Moving(a) || a.VictoryCharacter || a.Specialist;
    /// <summary>
    /// Used as the ranking score for the leadership-ordered candidate lists.
    /// </summary>
    private static int Leadership(AiAgent a) => a.Skill(6);

    public override Command? Step(GameState game, ComputerController controller)
    {
        // Any status other than 1 ends the pass at once with no command.
        if (Status != 1)
        {
            Done = true;
            return null;
        }
        WorldModel m = controller.Model;
        switch (State)
        {
            case 0: // Total: request, retire, run.
                State = 1;
                return null;
            case 1: // GetRequest: retire the flag, create a requested type.
                // The flag is cleared even when no operation has that key, so a stale key is
                // dropped rather than retried.
                if (m.CharacterRetireKey != 0 && m.CharacterOps.TryGetValue(m.CharacterRetireKey, out CharacterOp flag))
                    Retire(m, flag);
                m.CharacterRetireKey = 0;
                // Only types 1 and 6 can be created here; any other requested type is discarded
                // when the request is reset to 0.
                if (m.CharacterRequestType is 1 or 6)
                    Create(m, m.CharacterRequestType);
                m.CharacterRequestType = 0;
                State = 2;
                return null;
            case 2: // FleetRetire: fleet-operation requests.
                // Takes the first fleet operation at or after the cursor with a pending request.
                // With keys 3, 7 and 9 and `fo` = 7, the cursor becomes 9. With `fo` = 9,
                // FirstOrDefault yields 0 and the next scan restarts from the first key, where
                // handled operations no longer match because state 3 clears their requests.
                FleetOp? fo = m.FleetOps.Values.FirstOrDefault(o => (_fleetNext == 0 || o.Key >= _fleetNext) && (o.CharacterRequest != 0 || o.RetireRequest != null));
                if (fo == null)
                {
                    State = 4;
                    _fleetNext = 0;
                    return null;
                }
                _fleet = fo.Key;
                _fleetNext = m.FleetOps.Keys.FirstOrDefault(k => k > fo.Key);
                State = 3;
                return null;
            case 3: // FleetRetire body.
                // The fleet operation may have been removed since state 2; in that case nothing is
                // done.
                if (m.FleetOps.TryGetValue(_fleet, out FleetOp f))
                {
                    if (f.RetireRequest is CharacterOp retired) Retire(m, retired);
                    f.RetireRequest = null;
                    // The new operation inherits the fleet's Entry as its priority and is counted
                    // per type on the fleet, which Retire later decrements.
                    if (f.CharacterRequest is 3 or 4 or 5)
                    {
                        var co = new CharacterOp(m.NextCharacterOpKey++, f.CharacterRequest) { Owner = f, Priority = f.Entry };
                        m.CharacterOps[co.Key] = co;
                        f.CharacterOps.Add(co);
                        f.CharacterOpCount(co.Type)++;
                    }
                    f.CharacterRequest = 0;
                }
                // Only one fleet operation is handled per cycle; the next cycle resumes at
                // `_fleetNext`.
                State = 4;
                return null;
            case 4: // Total: the operation sweep.
                // Selectable passes operations that have no agent, so an unstaffed operation can
                // still run its team-up step.
                CharacterOp? op = m.CharacterOps.Values.FirstOrDefault(o => (_next == 0 || o.Key >= _next) && Selectable(m, o));
                if (op == null)
                {
                    State = 0;
                    Done = true;
                    _next = 0;
                    return null;
                }
                _current = op.Key;
                // For the last key this yields 0, which the next sweep reads as "start from the
                // first key".
                _next = m.CharacterOps.Keys.FirstOrDefault(k => k > op.Key);
                State = 5;
                return null;
            default: // Run the current operation's step.
                // The operation may have been cleaned up since it was selected; the cycle restarts
                // from state 0.
                if (!m.CharacterOps.TryGetValue(_current, out CharacterOp cur))
                {
                    State = 0;
                    Done = true;
                    return null;
                }
                (Command? command, bool renew) = Produce(m, cur, controller.Side);
                // When Produce returns neither a command nor renew, Done stays unset and State
                // stays at 5, so the next call advances the same operation's inner state.
                if (command != null && !renew)
                {
                    Priority++;
                    Done = true; // one engine action per pass
                }
                else if (renew)
                {
                    // `_next` is kept, so the following sweep continues after this operation
                    // instead of reselecting it first.
                    State = 0;
                    Done = true;
                }
                return command;
        }
    }

    /// <summary>CharacterPlanner.Selectable.</summary>
    internal static bool Selectable(WorldModel m, CharacterOp op)
    {
        // An operation with no agent counts as selectable so it can go looking for one.
        AiAgent? a = Record(m, op);
        return a == null || (!a.OnMission && !a.Enroute);
    }

    /// <summary>CharacterOp.GetCharacter (own record).</summary>
    private static AiAgent? Record(WorldModel m, CharacterOp op) =>
        op.Character == null ? null : (m.Agents.TryGetValue(op.Character.Agent.Ref, out AiAgent? a) ? a : null);

    /// <summary>
    /// Any type other than 1 is counted as type 6, so callers pass only 1 or 6.
    /// </summary>
    private static void Create(WorldModel m, int type)
    {
        var op = new CharacterOp(m.NextCharacterOpKey++, type);
        m.CharacterOps[op.Key] = op;
        if (type == 1) m.Type1CharacterOps++;
        else m.Type6CharacterOps++;
    }

    /// <summary>CharacterOp.Retire.</summary>
    internal static void Retire(WorldModel m, CharacterOp op)
    {
        // Only fleet-bound operations have an Owner. For those, the fleet's per-type count and
        // list entry are undone, and the agent's priority is zeroed only if the agent still points
        // at this operation. Removal from `m.CharacterOps` happens later, in Cleanup, once Produce
        // reaches state 1.
        if (op.Owner != null)
        {
            op.Owner.CharacterOpCount(op.Type)--;
            op.Owner.CharacterOps.Remove(op);
            op.Owner = null;
            op.Priority = 0;
            AiAgent? a = Record(m, op);
            if (a != null && a.CharacterOpKey == op.Key) a.Priority = 0;
        }
        op.Retired = true;
    }

    /// <summary>CharacterOp.Assign.</summary>
    private static void Assign(WorldModel m, CharacterOp op, AiAgent a)
    {
        // Binding to a character operation detaches the agent from any mission operation. Types 1
        // and 6 give the agent priority 0, while fleet-bound types pass on the fleet's entry
        // priority.
        a.CharacterOpKey = op.Key;
        a.Priority = op.Type is 1 or 6 ? 0 : op.Priority;
        a.MissionOpKey = 0;
        a.Unassigned = false;
        m.DirtyAgent(a);
        op.Character = a;
        op.Assigned = true;
    }

    /// <summary>CharacterOp.KeepCheck.</summary>
    internal static bool KeepCheck(WorldModel m, CharacterOp op)
    {
        // Returns true only when the agent record still exists, still points at this operation,
        // and is neither captured nor injured; a type-6 operation also requires Palpatine. If the
        // record is gone, the operation is unstaffed and a type-1 claim is released.
        if (op.Character == null) return false;
        AiAgent? a = Record(m, op);
        if (a == null)
        {
            op.Assigned = false;
            if (op.Type == 1 && m.Record(op.Target) is { } gone) gone.CharacterClaim = false;
            return false;
        }
        // Replaces the held agent with the current record from the model.
        op.Character = a;
        if (a.CharacterOpKey == op.Key)
        {
            // An unfit agent is freed here, and the operation then falls through to drop its own
            // hold on him.
            if (a.Captured || a.Injured || (op.Type == 6 && !a.Palpatine))
            {
                a.Unassigned = true;
                a.MissionOpKey = a.CharacterOpKey = 0;
                a.Priority = 0;
            }
            else return true;
        }
        // A type-1 operation that loses its agent, to capture, injury or another operation, also
        // releases its system claim so another operation can target it.
        if (op.Type == 1 && m.Record(op.Target) is { } target) target.CharacterClaim = false;
        op.Character = null;
        op.Assigned = false;
        return false;
    }

    /// <summary>CharacterOp.Produce — state 0 request, 1 retired or move on,
    /// 3 target, 2 team-up, 4 hand a command.</summary>
    private static (Command? Command, bool Renew) Produce(WorldModel m, CharacterOp op, Owner side)
    {
        // Fleet-bound types 3, 4 and 5 follow their own step sequence.
        if (op.Type is 3 or 4 or 5)
            return FleetProduce(m, op, side);
        // The inner order is 0, 1, 3, 2, then 4, with one step per call. A failed team-up renews
        // with no command, and a retired operation is removed at step 1.
        switch (op.State)
        {
            case 0:
                op.State = 1; // character operations request nothing
                return (null, false);
            case 1:
                if (op.Retired)
                {
                    op.State = 0;
                    return (Cleanup(m, op, side), true);
                }
                op.State = 3;
                return (null, false);
            case 3:
                Target(m, op);
                op.State = 2;
                return (null, false);
            case 2:
                // On failure the operation returns to step 0, so it retries targeting and team-up
                // on a later cycle.
                if (!Team(m, op))
                {
                    op.State = 0;
                    return (null, true);
                }
                op.State = 4;
                return (null, false);
            default:
                op.State = 0;
                // The command may be null, for example when the agent is moving; either way the
                // operation starts over at step 0.
                return (CommandFor(op, side), true);
        }
    }

    /// <summary>CharacterOp.Cleanup.</summary>
    private static Command? Cleanup(WorldModel m, CharacterOp op, Owner side)
    {
        // The agent is released only if he still points at this operation. A command of kind 608
        // is produced only when he already has a command kind and is neither on a mission nor en
        // route.
        m.CharacterOps.Remove(op.Key);
        if (op.Type == 1) m.Type1CharacterOps--;
        else if (op.Type == 6) m.Type6CharacterOps--;
        m.Dirty = true;
        Command? stop = null;
        AiAgent? a = Record(m, op);
        if (a != null && a.CharacterOpKey == op.Key)
        {
            a.Unassigned = true;
            a.Priority = 0;
            if (a.HasCommandKind && !a.OnMission && !a.Enroute)
                stop = new Command(608, side) { Targets = { (a.Agent, 0) } };
        }
        op.Character = null;
        op.Assigned = false;
        // Only types 1 and 6 carry a system target; fleet-bound operations use Flagship and Gather
        // instead.
        if (op.Type is 1 or 6)
        {
            if (m.Record(op.Target) is { } aiTarget) aiTarget.CharacterClaim = false;
            op.Target = null;
        }
        return stop;
    }

    /// <summary>CharacterOp.Target.</summary>
    private static void Target(WorldModel m, CharacterOp op)
    {
        // Targeting never sets CharacterClaim; the claim is taken only when Team assigns an agent.
        if (op.Type == 6)
        {
            Target6(m, op);
            return;
        }
        if (op.Type != 1) return;
        op.TargetValid = false;
        // A type-1 operation keeps its current target for as long as that system is still a hub.
        if (m.Record(op.Target) is { Hub: true })
        {
            op.TargetValid = true;
            return;
        }
        if (m.Record(op.Target) is { } old) old.CharacterClaim = false;
        op.Target = null;
        // Prefers a key-system hub inside a key-system hub sector, then falls back to any
        // unclaimed hub.
        AiSystem? unclaimed = FindSystem(m, x => x.KeySystem && x.Hub, r => r.KeySystem && r.Hub)
            ?? FindSystem(m, x => x.Hub, r => r.Hub);
        op.Target = unclaimed?.System;
        if (unclaimed != null) op.TargetValid = true;
    }

    /// <summary>CharacterOp.Target6.</summary>
    private static void Target6(WorldModel m, CharacterOp op)
    {
        // A Coruscant target is kept only while it is own. A new pick does not require ownership,
        // and Team6 later drops the target if the system is not own.
        op.TargetValid = false;
        AiSystem? sys = m.Record(op.Target);
        if (sys is { Own: true, Coruscant: true })
        {
            op.TargetValid = true;
            return;
        }
        op.Target = null;
        var sectors = new ListStack();
        sectors.Push(m.SectorRandomList(x => x.KeySystem && x.Coruscant, 1));
        if (sectors.Pick() is not AiSector sector) return;
        var systems = new ListStack();
        systems.Push(m.SystemRandomList(sector, r => r.KeySystem && r.Coruscant, 1));
        if (systems.Pick() is AiSystem s)
        {
            op.Target = s.System;
            op.TargetValid = true;
        }
    }

    /// <summary>
    /// True only for an agent placed directly in a star system, not en route, whose system record
    /// reports a blockade.
    /// </summary>
    private static bool Blocked(WorldModel m, AiAgent a)
        => m.Where(a.Agent) is { } s && m.ViewParent(a.Agent) is StarSystem && !a.Enroute && m.Systems[s].Blockade;

    /// <summary>CharacterOp.Team: find an available general (a leader) near
    /// the target and hand the operation to him.</summary>
    private static bool Team(WorldModel m, CharacterOp op)
    {
        if (op.Type == 6) return Team6(m, op);
        // An operation that keeps a fit agent needs no new team-up.
        if (KeepCheck(m, op)) return true;
        StarSystem? target = op.Target;
        if (target == null) return false;
        AiSystem? t = m.Record(target);
        // The target is dropped when another operation holds its claim, so the next Target step
        // picks a new system.
        if (t == null || t.CharacterClaim)
        {
            op.Target = null;
            return false;
        }
        // Both candidate lists use the same filter, one ranked by leadership and one by distance
        // to the target. Blockaded candidates are skipped, and the first remaining one is assigned
        // and claims the target.
        var stack = new ListStack();
        stack.Push(m.AgentList(a => OwnAgent(a) && a.Can.General && !NotFree(a), Leadership, 50, 10000));
        stack.Push(m.AgentDistanceList(target, a => OwnAgent(a) && a.Can.General && !NotFree(a)));
        while (stack.Pick() is AiAgent c)
        {
            if (Blocked(m, c)) continue; // blockaded agents are skipped
            Assign(m, op, c);
            t.CharacterClaim = true;
            return true;
        }
        return false;
    }

    /// <summary>CharacterOp.Team6: an own, not moving Palpatine takes the
    /// operation unless he is blockaded.</summary>
    private static bool Team6(WorldModel m, CharacterOp op)
    {
        // Only a non-moving own Palpatine is considered, and a blockaded pick fails the team-up
        // outright instead of trying another candidate.
        if (KeepCheck(m, op)) return true;
        if (m.Record(op.Target) is not { Own: true })
        {
            op.Target = null;
            return false;
        }
        var stack = new ListStack();
        stack.Push(m.AgentList(a => a.Own && a.Palpatine && !MissionOps.Moving(a), Leadership, 0, 10000));
        if (stack.Pick() is not AiAgent c || Blocked(m, c)) return false;
        Assign(m, op, c);
        return true;
    }

    /// <summary>CharacterOp.Command.</summary>
    private static Command? CommandFor(CharacterOp op, Owner side)
    {
        // At the target, op.Command is issued unless the agent already has a command kind or
        // op.Command is 0; elsewhere the agent is moved to the target.
        if (op.Character == null || MissionOps.Moving(op.Character) || op.Target == null) return null;
        return op.Character.Location == op.Target
            ? (op.Character.HasCommandKind || op.Command == 0 ? null : new Command(op.Command, side) { Targets = { (op.Character.Agent, 0) } })
            : new Command(CommandType.Move, side) { Targets = { (op.Character.Agent, 0) }, ArgRef = op.Target };
    }

    // -- fleet-bound character operations (the Next_CommandStep overrides)

    private static (Command? Command, bool Renew) FleetProduce(WorldModel m, CharacterOp op, Owner side)
    {
        switch (op.State)
        {
            case 0:
                op.State = 1;
                return (null, false);
            case 1:
                if (op.Retired)
                {
                    op.State = 0;
                    return (Cleanup(m, op, side), true);
                }
                op.State = 3;
                return (null, false);
            case 3:
                // Flagship and Gather are copied from the owning fleet, and the target counts as
                // valid only when both are present.
                op.Flagship = op.Owner?.Flagship;
                op.Gather = op.Owner?.Gather;
                op.TargetValid = op.Flagship != null && op.Gather != null;
                op.State = 2;
                return (null, false);
            case 2:
                if (!FleetTeam(m, op))
                {
                    op.State = 0;
                    return (null, true);
                }
                op.State = 4;
                return (null, false);
            default:
                op.State = 0;
                return (FleetCommand(m, op, side), true);
        }
    }

    private static bool FleetTeam(WorldModel m, CharacterOp op)
    {
        // These flags are recomputed on every team-up, so stale values from an earlier cycle never
        // carry over.
        op.Waiting = op.AtShip = op.KindIssued = op.Assigned = false;
        if (KeepCheck(m, op))
        {
            AiAgent c = op.Character!;
            op.Assigned = true;
            // The agent counts as at the ship only when his location is the flagship's own object.
            if (op.Flagship is { } ship && c.Location == ship.Ship)
            {
                op.AtShip = true;
                if (c.HasCommandKind) op.KindIssued = true;
            }
            return true;
        }
        // Without a gather point, the first system of the owning fleet's theater is used for the
        // distance ranking.
        StarSystem? gather = op.Gather ?? op.Owner?.Theater?.Systems.FirstOrDefault()?.System;
        Func<AiAgent, bool> available = op.Type == 4
            ? a => OwnAgent(a) && op.CanBe(a) && !MissionOps.Moving(a) && !a.VictoryCharacter
            : a => OwnAgent(a) && op.CanBe(a) && !NotFree(a);
        var stack = new ListStack();
        // Unlike Team, no blockade check is made; the first candidate picked is assigned.
        stack.Push(m.AgentList(available, Leadership, 50, 10000));
        if (gather != null) stack.Push(m.AgentDistanceList(gather, available));
        if (stack.Pick() is not AiAgent pick) return false;
        Assign(m, op, pick);
        return true;
    }

    /// <summary>CharacterOp.Next_CommandStep. The fleet's flagship is a
    /// capital ship; the character must be aboard it (or travel with its
    /// fleet) when his command arrives issued to the flagship.</summary>
    private static Command? FleetCommand(WorldModel m, CharacterOp op, Owner side)
    {
        AiAgent? c = op.Character;
        if (c == null || MissionOps.Moving(c)) return null;
        AiShip? ship = op.Flagship;
        // Without a flagship, the agent travels to the gather point and waits there.
        if (ship == null)
        {
            StarSystem? gather = op.Gather;
            if (gather == null) return null;
            if (c.Location == gather)
            {
                op.Waiting = true;
                return null;
            }
            return new Command(CommandType.Move, side)
            {
                Targets = { (c.Agent, 0) },
                ArgRef = gather
            };
        }
        bool enroute = ship.Enroute;
        // Aboard the flagship, op.Command is issued once, unless the agent already has a command
        // kind.
        if (c.Location == ship.Ship)
        {
            if (c.HasCommandKind) return null;
            op.KindIssued = true;
            return new Command(op.Command, side) { Targets = { (c.Agent, 0) } };
        }
        // On another capital ship whose parent is the flagship's fleet, the agent crosses over
        // unless the fleet is en route; otherwise he heads to the gather point.
        if (c.Location is GameObject loc && Family.IsCapitalShip(loc.Type))
        {
            if (ship.Fleet is { } hangar && m.ViewParent(loc) == hangar)
            {
                op.AtShip = true;
                return enroute ? null : new Command(CommandType.Move, side)
                {
                    Targets = { (c.Agent, 0) },
                    ArgRef = ship.Ship
                };
            }
            if (op.Gather is { } g) return new Command(CommandType.Move, side) { Targets = { (c.Agent, 0) }, ArgRef = g };
        }
        else if (c.Location is StarSystem s)
        {
            // In a system other than the flagship's, the agent waits if he is at the gather point,
            // moves there if one exists, and otherwise gets no command.
            if (s != m.Where(ship.Ship))
            {
                if (s == op.Gather)
                {
                    op.Waiting = true;
                    return null;
                }
                return op.Gather != null
                    ? new Command(CommandType.Move, side) { Targets = { (c.Agent, 0) }, ArgRef = op.Gather }
                    : null;
            }
            // In the flagship's system, the agent boards once the fleet is no longer en route.
            if (!enroute)
            {
                op.AtShip = true;
                return new Command(CommandType.Move, side) { Targets = { (c.Agent, 0) }, ArgRef = ship.Ship };
            }
        }
        return null;
    }

    /// <summary>CharacterPlanner.FindSystem.</summary>
    private static AiSystem? FindSystem(WorldModel m, Func<AiSector, bool> sectorReq, Func<AiSystem, bool> systemReq)
    {
        // Only the top-ranked matching sector is tried. If it has no unclaimed matching system,
        // the result is null even when another sector has one.
        var sectors = new ListStack();
        sectors.Push(m.SectorList(x => sectorReq(x), x => x.ProducerMaintenance, 1));
        if (sectors.Pick() is not AiSector sector) return null;
        var systems = new ListStack();
        systems.Push(m.SystemList(sector, r => systemReq(r) && !r.CharacterClaim, r => r.ProducerMaintenance, 1));
        return systems.Pick() as AiSystem;
    }
}
