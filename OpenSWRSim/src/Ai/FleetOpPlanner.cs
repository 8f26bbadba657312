using System.Linq;
namespace OpenSWR.Sim.Ai;

/// <summary>
/// Drives fleet operations one step per activation. It grows or retires
/// operations according to the theater balance and walks the operations in key
/// order. Each one is assigned a theater, and its commands are produced until
/// it finishes.
/// </summary>
public sealed class FleetOpPlanner : Planner
{
    private int _current;
    private int _next;               // successor key for the current op

    public FleetOpPlanner() : base(8) { }

    public override Command? Step(GameState game, ComputerController controller)
    {
        // Any status other than Active ends the planner at once, whatever its state.
        if (Status != AreaStatus.Active) { Done = true; return null; }
        WorldModel world = controller.Model;
        switch (State)
        {
            case 0:
                State = 1;
                return null;

            case 1:   // read the balance: grow the desperate op, or drop a won one
                int balance = world.TheaterBalance;
                // All() is true on an empty set, so with a negative balance and no ops a first op
                // is opened.
                if (balance < 0 &&
                    world.FleetOps.Values.All(o => o.CharacterWaiting))
                {
                    // Every existing op is waiting on a character: open a new one.
                    var op = new FleetOp(world.NextFleetOpKey++);
                    world.FleetOps[op.Key] = op;
                }
                else if (balance > 0)
                {
                    // Ops without a theater go first, then ops whose theater is won.
                    FleetOp? won =
                        world.FleetOps.Values.FirstOrDefault(o => o.Theater == null)
                        ?? world.FleetOps.Values.FirstOrDefault(o => o.Theater!.TheaterBalance > 0);
                    if (won != null)
                    {
                        // The op is reset before it leaves the dictionary, while the world still
                        // refers to it.
                        FleetOps.Reset(world, won);
                        world.FleetOps.Remove(won.Key);
                    }
                }
                State = 2;
                return null;

            case 2:   // pick the operation (by Key)
                FleetOp? op2 =
                    world.FleetOps.Values.FirstOrDefault(o => _next != 0 && o.Key == _next)
                    ?? world.FleetOps.Values.FirstOrDefault();
                // With no ops left the walk ends, and _next is cleared so the next activation
                // starts from the beginning.
                if (op2 == null) { State = 0; Done = true; _next = 0; return null; }
                _current = op2.Key;
                // Keys are visited in ascending order: after key 3 in {1, 3, 7}, the next key is
                // 7, and after 7 it is 0, so the next pass starts again from the first op.
                _next = world.FleetOps.Keys.Where(k => k > op2.Key)
                    .DefaultIfEmpty(0).Min();
                State = 3;
                return null;

            case 3:   // assign a theater
                if (!world.FleetOps.TryGetValue(_current, out FleetOp? o3) ||
                    !Assign(world, o3))
                { State = 0; Done = true; return null; }
                State = 4;
                return null;

            default:  // 4: drive the bound operation one input at a time
                Command? command;
                bool finished;
                // The op may have been removed meanwhile; finish in that case.
                if (!world.FleetOps.TryGetValue(_current, out var o4))
                { command = null; finished = true; }
                else
                    (command, finished) = FleetOps.Produce(
                        game,
                        world, o4,
                        controller.Side);
                if (finished) { State = 0; Done = true; }
                else if (command != null)
                {
                    // A command was produced: raise the priority and yield.
                    Priority++;
                    Done = true;
                }
                return command;
        }
    }

    /// <summary>
    /// Choose/keep the op's theater. An op that holds its theater with a zero
    /// balance keeps it. Otherwise the op moves to a nearby open theater, or
    /// failing that to a random open one, preferring marked theaters.
    /// </summary>
    private static bool Assign(WorldModel m, FleetOp op)
    {
        AiSector? cur = op.Theater;
        if (cur != null && cur.TheaterBalance == 0 && cur.FleetOpKey == op.Key)
            return Rebind(m, op);
        AiSector? pick = null;

        // An op with a theater moves to a nearby open theater.
        if (cur != null)
        {
            var nearby = new ListStack();
            nearby.Push(m.SectorDistanceFrom(cur, x => x.OpenTheater, 2));
            pick = nearby.Pick() as AiSector;
            // The op is reset after the nearby search, so that search still works from the old
            // theater.
            FleetOps.Reset(m, op);
        }

        if (pick == null)
        {
            // 1) an open theater marked as ours
            var free = new ListStack();
            free.Push(m.SectorRandomList(x => x.OpenTheater && x.TheaterMark, 2));
            pick = free.Pick() as AiSector;
            // 2) any open theater
            if (pick == null)
            {
                var any = new ListStack();
                any.Push(m.SectorRandomList(x => x.OpenTheater, 2));
                pick = any.Pick() as AiSector;
            }
        }
        if (pick == null) return false;
        // The chosen theater is held by another op. This op takes a zero entry and keeps its
        // current theater, which may be null, in which case Rebind resets it and fails.
        if (pick.FleetOpKey != 0) { FleetOps.PushEntry(m, op, 0); return Rebind(m, op); }   // contention, wait
        pick.FleetOpKey = op.Key;
        m.DirtySector(pick);
        op.Theater = pick; FleetOps.PushEntry(m, op, pick.Entry);
        return Rebind(m, op);
    }

    /// <summary>
    /// Ensure the op has a task matching its theater's kind; resets the op when
    /// none applies.
    /// </summary>
    private static bool Rebind(WorldModel m, FleetOp op)
    {
        AiSector? a = op.Theater;
        if (a == null) { FleetOps.Reset(m, op); return false; }   // op lost its theater
        int kind = a.TheaterKind;
        // A task whose type still matches the theater kind is kept, together with its state. A
        // null task never matches, so it gets past this line.
        if (op.Task?.Type != kind) op.Task = null;               // preserve when still valid
        if (op.Task == null)
        {
            op.ClearStatus();
            op.State = 0; op.Refresh = false;
            // Only kinds 1 through 6 get a task. Any other kind leaves the task null, and the op
            // is reset below.
            if (kind is >= 1 and <= 6) op.Task = new FleetTask(kind);
        }
        FleetOps.PushEntry(m, op, a.Entry);
        if (op.Task != null) return true;
        FleetOps.Reset(m, op);
        return false;
    }
}
