/*
 * Turns player commands into deferred game-state actions. Execute and Validate share one pipeline:
 * Resolve expands a command's coded targets into objects, PreSlot and Check test each one, and
 * BuildEvents or its production, targeting and mission helpers return a list of closures. Execute
 * posts those closures to the clock's FIFO in list order and stamps the command with a serial,
 * while Validate discards them. Commands of type 513 and 514 are first split by Expand into
 * per-system mission commands and one plain move, and each part takes the same path. Placement
 * runs against Fleets.Sandbox instances, so capacity is counted across all targets of one order
 * before anything is applied.
 */
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>The player orders of a turn. Execute resolves a received command's targets against the
/// instance graph, checks them and posts its events to the clock's FIFO in order; a move command
/// first expands into per-system commands.</summary>
public static class Orders
{
    /// <summary>
    /// Shared result returned by every check in this class that has no more specific failure code.
    /// </summary>
    private static readonly OrderResult Fail = new(1, 1);

    /// <summary>Submits a command to the clock; done receives its result.</summary>
    public static void Submit(GameState game, Command command, Action<OrderResult>? done = null) =>
        game.Clock.Submit(command, done);

    /// <summary>Applies a received command: one posts its events; a move command expands into
    /// per-system ones and executes each in order.</summary>
    public static OrderResult Execute(GameState game, Command c)
    {
        // Types 1 and 640 post nothing and need no targets. Types 513 and 514 are split before any
        // target check, so each part is checked and posted on its own.
        switch (c.Type)
        {
            case 1: return OrderResult.Ok;
            case 640:
                // A zero argument leaves the side's speed unchanged. The side is read through the
                // indexer, so the command's side must already be in game.Sides.
                if (c.ArgInt != 0) game.Sides[c.Side].Speed = (int)c.ArgInt;
                return OrderResult.Ok;
            case 513: case 514: return Move(game, c);
        }

        // Nothing is posted unless every target passes; on failure BuildEvents returns an empty
        // list together with the first failure.
        var (actions, result) = BuildEvents(game, c);
        if (!result.Success) return result;
        // The serial is taken only for an accepted order, so rejected commands consume no serial.
        c.Serial = game.Clock.NextSerial();
        // Each closure becomes its own event with first argument 0. Posting in list order keeps
        // the per-target actions ahead of a trailing system-wide action such as an assault or
        // bombardment.
        foreach (var action in actions) game.Clock.PostFifo(new ActionEvent(0, action));
        return OrderResult.Ok;
    }

    /// <summary>
    /// Runs a 513 or 514 command by expanding it and passing each part back through Execute. The
    /// parts carry the resolved objects themselves as targets with mode 0, so they resolve to
    /// exactly those objects.
    /// </summary>
    private static OrderResult Move(GameState game, Command c)
    {
        var (movements, expand) = Expand(c);
        if (!expand.Success) return expand;
        foreach (var m in movements)
        {
            // Parts run one after another and stop at the first failure. Parts executed before the
            // failing one have already posted their events and keep them.
            var result = Execute(game, m);
            if (!result.Success) return result;
        }

        return OrderResult.Ok;
    }

    /// <summary>The commands a move order expands into: completed agents are grouped by their
    /// system into one mission command each; all remaining targets move as one order.</summary>
    internal static (List<Command> Movements, OrderResult Result) Expand(Command c)
    {
        // Targets are sorted by Ref, so the grouping and the order of the generated commands do
        // not depend on the order in which the targets were listed.
        var (targets, check) = Resolve(c);
        if (!check.Success) return ([], check);
        var movements = new List<Command>();
        var remaining = targets.OrderBy(t => t.Ref).ToList();
        // Each pass takes the first ready object left and moves every ready object in the same
        // system into one command. Example: with ready A and C in system S1, ready B in S2 and an
        // incomplete D, the result is a 577 command for A and C, one for B, then a 516 command for
        // D.
        while (remaining.FirstOrDefault(Ready) is { } first)
        {
            var group = remaining.Where(t => Ready(t) && t.System == first.System).ToList();
            remaining.RemoveAll(group.Contains);
            // BuildEvents sends type 577 to MissionEvents, which reads the third field as the
            // mission type, so that field fixes the mission these agents are given. The shared
            // ArgRef stays the objective.
            movements.Add(new Command(577, c.Side)
            {
                Targets = group.Select(t => (t, 0)).ToList(), ArgRef = c.ArgRef,
                Fields = [0, 0, 1090519041],
            });
        }

        // Everything not ready moves as one 516 command: incomplete objects and objects outside
        // families 48 to 63. An empty remainder adds nothing, and an empty target list yields no
        // commands and still succeeds.
        if (remaining.Count > 0)
            movements.Add(new Command(516, c.Side)
            {
                Targets = remaining.Select(t => (t, 0)).ToList(), ArgRef = c.ArgRef,
            });
        return (movements, OrderResult.Ok);

        // An object is ready when its family lies from 48 up to but not including 64 and it is
        // completed.
        static bool Ready(GameObject t) => Family.Of(t.Type) is >= 48 and < 64 && t.Completed;
    }

    /// <summary>Decides whether an order would be accepted without applying it: the same
    /// resolution and checks Execute runs, without posting any event.</summary>
    public static OrderResult Validate(GameState game, Command c)
    {
        // Mirrors Execute's early returns but applies nothing; a 640 command is accepted here
        // without setting the speed.
        if (c.Type is 1 or 640) return OrderResult.Ok;
        if (c.Type is 513 or 514)
        {
            // Each part is checked through BuildEvents alone. No serial is taken, nothing is
            // posted, and the first failing part decides the result.
            var (movements, expand) = Expand(c);
            if (!expand.Success) return expand;
            foreach (var m in movements)
            {
                var result = BuildEvents(game, m).Result;
                if (!result.Success) return result;
            }

            return OrderResult.Ok;
        }

        return BuildEvents(game, c).Result;
    }

    /// <summary>The objects a target command would act on, resolved as Execute resolves them.
    /// Empty when the command does not resolve.</summary>
    public static List<GameObject> Targets(Command c) => Resolve(c).Targets.OrderBy(t => t.Ref).ToList();

    /// <summary>Resolves a command's coded targets against the instance graph.</summary>
    private static (List<GameObject> Targets, OrderResult Result) Resolve(Command c)
    {
        // found keeps first-seen order and drops duplicates, so an object reached through two
        // coded targets is acted on once.
        var found = new List<GameObject>();
        foreach (var (target, mode) in c.Targets)
        {
            // One deleted target rejects the whole command with 1,18 before any later target is
            // examined.
            if (target.Deleted) return (new List<GameObject>(), new OrderResult(1, 18));
            IEnumerable<GameObject> expanded;
            switch (target)
            {
                // The Fleet case is tested first, so a fleet ignores its group mode. It stands for
                // its existing contents owned by the fleet's owner only when the argument is also
                // a fleet; otherwise it stands for itself.
                case Fleet fleet:
                    expanded = c.ArgRef is Fleet
                        ? fleet.Contents.Where(x => x.Existing && x.Owner == fleet.Owner)
                        : [target];
                    break;
                // Mode 0 means the coded object itself, whatever its kind, so a StarSystem reaches
                // the next case only with a non-zero group.
                case GameObject when GroupMode.Group(mode) == 0:
                    expanded = [target];
                    break;
                case StarSystem system:
                    // Only existing objects owned by the command's side are candidates for the
                    // family groups. Families uses half-open ranges: Families(16, 20) takes 16 to
                    // 19.
                    var own = system.Contents.Where(x => x.Owner == c.Side && x.Existing).ToList();
                    IEnumerable<GameObject> Families(uint lo, uint hi) =>
                        own.Where(x => Family.Of(x.Type) >= lo && Family.Of(x.Type) < hi);
                    // The group and the command type together choose the set; any pairing not
                    // listed yields null and fails with 1,18. Example: group 8 with type 576 takes
                    // families 48 to 59, while group 8 with type 515 fails. Group 4 for types 532
                    // and 534 takes system.Managers without the side filter, and Check later
                    // rejects foreign ones.
                    IEnumerable<GameObject>? group = GroupMode.Group(mode) switch
                    {
                        4 => c.Type switch
                        {
                            512 => Families(32, 48),
                            532 or 534 => system.Managers,
                            _ => null,
                        },
                        8 => c.Type switch
                        {
                            512 => Families(16, 20).Concat(Families(28, 32)).Concat(Families(60, 64)),
                            513 or 514 => Families(16, 20).Concat(Families(28, 32)).Concat(Families(48, 60)),
                            576 or 578 => Families(48, 60),
                            _ => null,
                        },
                        16 => Families(8, 16),
                        64 => Families(48, 60).Where(o => o is Character
                            { Mission: { } m } && ScreenViews.Listed(m)),
                        _ => null,
                    };
                    if (group is null) return (new List<GameObject>(), new OrderResult(1, 18));
                    expanded = group;
                    break;
                // Any other non-fleet object with a non-zero group cannot be expanded and rejects
                // the command.
                default:
                    return (new List<GameObject>(), new OrderResult(1, 18));
            }

            foreach (var t in expanded) if (!found.Contains(t)) found.Add(t);
        }

        return ([.. found], OrderResult.Ok);
    }

    /// <summary>Checks one resolved target owned by the command's side.</summary>
    private static OrderResult Check(Command c, GameObject o)
    {
        // Ownership is tested first, so an object outside the two playable sides, or owned by the
        // other side, fails with 1,20 even when it is also destroyed.
        if (o.Owner is not (Owner.Alliance or Owner.Empire) || o.Owner != c.Side)
            return new OrderResult(1, 20);
        // Types 515, 516, 533 and 577 may act on objects still under construction; every other
        // type requires completion.
        if (!o.Completed && c.Type is not (515 or 516 or 533 or 577))
            return new OrderResult(1, 16);
        // When both hold, destroyed is reported before enroute.
        return o.Destroyed ? new OrderResult(1, 18) :
            o.Enroute ? new OrderResult(1, 17) : OrderResult.Ok;
    }

    /// <summary>Checks the resolved targets and builds the command's events; all-or-nothing:
    /// the whole order fails when any target fails a check.</summary>
    private static (List<Action<GameState>> Actions, OrderResult Result) BuildEvents(GameState game,
        Command c)
    {
        // The order of checks decides which code is reported: resolution, mission routing,
        // emptiness, per-target checks, type-specific checks, then placement.
        var (targets, r) = Resolve(c);
        if (!r.Success) return ([], r);
        // Mission commands branch off before the emptiness test because a mission may carry only
        // decoys.
        if (c.Type is 576 or 577) return MissionEvents(game, c, targets);
        if (targets.Count == 0) return ([], new OrderResult(1, 22));
        foreach (var t in targets)
        {
            var pre = PreSlot(game, c, t);
            if (!pre.Success) return ([], pre);
            // All targets must share the first target's owner. This catches targets that PreSlot
            // passes without Check, such as any 517 target and family 48 to 63 targets of 515.
            if (t.Owner != targets[0].Owner) return ([], new OrderResult(1, 20));
        }

        // takes marks the system-wide combat types, 544 to 547 and 564, whose fleet targets act on
        // the system named by ArgRef.
        bool takes = c.Type is >= 544 and <= 547 or 564;
        // Type 515 accepts exactly one target.
        if (c.Type == 515 && targets.Count > 1)
            return ([], new OrderResult(1, 21));
        if (takes)
        {
            // ArgRef must be present and not destroyed (1,18) and must be a star system (Fail)
            // before the combat checks run.
            if (c.ArgRef is not { Destroyed: false }) return ([], new OrderResult(1, 18));
            if (c.ArgRef is not StarSystem) return ([], Fail);
            var hypercheck = Combat.SystemCheck(game, c);
            if (!hypercheck.Success) return ([], hypercheck);
            // Type 564 checks the whole target list for an assault. The other types run the
            // bombardment check, which also receives the game and the command.
            var contextcheck = c.Type == 564 ? Combat.AssaultPreCheck(targets)
                : Combat.BombardCheck(game, c, targets);
            if (!contextcheck.Success) return ([], contextcheck);
        }

        // Production and targeting build their own events and return here, skipping the move
        // checks, the 592 checks and the per-target switch below.
        if (c.Type is >= 528 and <= 530) return ProductionEvents(game, c, targets);
        if (c.Type == 532) return TargetEvents(game, c, targets);
        var nodes = new List<GameObject>();
        if (c.Type is 516 or 624)
        {
            // Only 516 runs MoveCheck, so an invalid destination gives 1,34 for type 516 but the
            // generic Fail for type 624 on the next check.
            var check = c.Type == 516 ? MoveCheck(c, targets) : OrderResult.Ok;
            if (!check.Success) return ([], check);
            if (c.ArgRef is not { Deleted: false }) return ([], Fail);
            // One sandbox is shared by all targets, so each Place call sees what the earlier
            // targets of this order committed. Each target's own type is committed at -1 against
            // its current container first.
            var movebox = new Fleets.Sandbox(3) { Second = targets[0].Owner };
            foreach (var t in targets)
            {
                var container = t.Container;
                if (container is not null) movebox.Commit(container, t.Type, -1);
                var node = Fleets.Place(game, c.ArgRef, t.Type, c.Side, c.Type, out var placed, movebox, t);
                // A null node means no place was found, and placed then carries the failure code.
                if (node is null) return ([], placed);
                nodes.Add(node);
            }

            // nodes is index-aligned with targets, so the second pass checks each target against
            // its own placed node once all placements are known.
            for (int i = 0; i < targets.Count; i++)
            {
                var accepted = MoveEventCheck(game, c, targets[i], nodes[i]);
                if (!accepted.Success) return ([], accepted);
            }
        }

        // Type 592 needs every target to be a Mission in phase 8. Phase 4 gives 64,64 and any
        // other phase gives 64,65. The event tests the phase again when it runs.
        if (c.Type == 592)
            foreach (var o in targets)
                if (o is not Mission mission) return ([], Fail);
                else if (mission.Phase == 4) return ([], new OrderResult(64, 64));
                else if (mission.Phase != 8) return ([], new OrderResult(64, 65));

        // Type 534 toggles the group: if no target is reserved, all become reserved; otherwise all
        // are cleared. The cast relies on PreSlot having rejected non-manager targets for 534.
        bool reserve = c.Type == 534 &&
            !targets.Any(t => ((ManufacturingManager)t).Reserved);
        // Each closure captures its own target and destination from this iteration. The closures
        // run when the clock processes the event, so they act on the state at that time, not on
        // the state checked here.
        var actions = new List<Action<GameState>>();
        for (int i = 0; i < targets.Count; i++)
        {
            var target = targets[i];
            // nodes is filled only for types 516 and 624, so destination is null for every other
            // type.
            var destination = nodes.Count > 0 ? nodes[i] : null;
            actions.Add(c.Type switch
            {
                512 => g => Objects.Destroy(g, target, 20),
                515 => g => g.ViewMessage(1280, target, null, null),
                531 => g =>
                {
                    foreach (var o in ((ManufacturingManager)target).Orders.ToList())
                        Objects.Destroy(g, o, 22);
                },
                534 => _ => ((ManufacturingManager)target).Reserved = reserve,
                517 => g => Objects.Acknowledge(g, target, c.Side),
                516 or 624 => g => Fleets.Move(g, target, destination),
                >= 608 and <= 611 => _ =>
                {
                    // Types 608 to 611 map to command kinds 0 to 3; targets that are not
                    // characters are left unchanged.
                    if (target is Character ch) SetCommandKind(ch, c.Type - 608);
                },
                564 => _ => ((Fleet)target).Assault = true,
                >= 544 and <= 547 => _ => ((Fleet)target).Bombard = true,
                592 => g =>
                {
                    // Tested again at run time, so a mission whose phase has left 8 since
                    // validation is not completed.
                    if (target is Mission { Phase: 8 } mm) Missions.SetCompletion(g, mm, 2);
                },
                _ => _ => { },
            });
        }

        // The system-wide combat action is added last, so it runs after every fleet's Assault or
        // Bombard flag has been set.
        if (takes)
        {
            var system = (StarSystem)c.ArgRef!;
            actions.Add(c.Type == 564 ? g => Combat.Assault(g, system)
                : g => Combat.Bombard(g, system, c.Type));
        }

        return (actions, OrderResult.Ok);
    }

    /// <summary>Checks one target before the order's events are built.</summary>
    private static OrderResult PreSlot(GameState game, Command c, GameObject t)
    {
        // The fleetOnly and facilityOnly gates check the target's kind before any ownership check
        // and return the generic Fail for the wrong kind.
        bool fleetOnly = c.Type is >= 544 and <= 547 or 564;
        bool facilityOnly = c.Type is >= 528 and <= 532 or 534;
        // Type 517 skips every check here, including the destroyed and ownership checks.
        if (c.Type == 517) return OrderResult.Ok;
        if (fleetOnly && t is not Fleet || facilityOnly && t is not ManufacturingManager)
            return Fail;
        if (t.Destroyed) return new OrderResult(1, 18);
        var family = Family.Of(t.Type);
        switch (c.Type)
        {
            case 515:
                // Fleets and capital ships get the full Check. Family 48 to 63 objects pass
                // without it, and anything else fails with 1,23.
                return t is Fleet || Family.IsCapitalShip(t.Type)
                    ? Check(c, t) : family is >= 48 and < 64
                    ? OrderResult.Ok : new OrderResult(1, 23);
            case 516:
            case 624:
            {
                // Families 8 to 32 inclusive must pass Check. Families 48 to 63 skip it here but
                // meet it in MoveEventCheck, and other families fail with 1,23. Every target left
                // then faces the blockade rule.
                if (MovedByGenericCheck(family) && Check(c, t) is { Success: false } general) return general;
                if (!MovedByGenericCheck(family) && family is not (>= 48 and < 64))
                    return new OrderResult(1, 23);
                return HeadquartersBlockade(game, t);
            }

            case >= 528 and <= 530:
            case 534:
            {
                var members = Check(c, t);
                if (!members.Success) return members;
                // A production or reserve order needs at least one member that is not suspended;
                // otherwise it fails with 160,3.
                return Economy.Members((ManufacturingManager)t).Any(x => !x.Suspended) ? OrderResult.Ok
                    : new OrderResult(160, 3);
            }

            case 531:
            {
                var queue = Check(c, t);
                if (!queue.Success) return queue;
                // Clearing an empty queue fails with 160,1.
                return ((ManufacturingManager)t).Orders.Count > 0 ? OrderResult.Ok
                    : new OrderResult(160, 1);
            }

            case >= 544 and <= 547:
            {
                var own = Check(c, t);
                // The combat checks run only after Check passes, so their codes appear only for
                // the side's own usable fleets.
                return !own.Success ? own : Combat.ShipCheck(t);
            }

            case 564:
            {
                var assault = Check(c, t);
                return !assault.Success ? assault : Combat.AssaultFleetCheck(t);
            }

            default:
                return Check(c, t);
        }
    }

    /// <summary>The families whose targets the generic check covers.</summary>
    private static bool MovedByGenericCheck(uint family) =>
        family is >= 8 and <= 32;

    /// <summary>A headquarters cannot leave a blockaded system it cannot withdraw from.</summary>
    internal static OrderResult HeadquartersBlockade(GameState game, GameObject t) =>
        Family.Of(t.Type) is >= 32 and < 34 && Fleets.CanTravel(t) && t.System is { } at &&
        at.Blockade && Combat.Withdraw(game, at) < 31
            ? new OrderResult(144, 4) : OrderResult.Ok;

    /// <summary>The immediate checks of a move order: the destination is a live object, and when
    /// it is not the movers' own, every target is a fleet-class unit or capital ship, or every
    /// target is a troop moving into an unpopulated system.</summary>
    private static OrderResult MoveCheck(Command c, List<GameObject> targets)
    {
        // Only the first target's owner is compared with the destination, because BuildEvents has
        // already required all targets to share it.
        var dest = c.ArgRef;
        if (dest is not { Deleted: false }) return new OrderResult(1, 34);
        if (dest.Owner == targets[0].Owner) return OrderResult.Ok;
        // Both rules apply to the whole list, so a mix of ships and troops moving into a foreign
        // system fails with 1,40.
        bool ships = targets.All(t =>
        { uint f = Family.Of(t.Type); return f is >= 8 and < 16 || Family.IsCapitalShip(t.Type); });
        bool troops = targets.All(t => Family.IsTroop(t.Type)) && dest is StarSystem { Existing: true, Populated: false };
        return ships || troops ? OrderResult.Ok : new OrderResult(1, 40);
    }

    /// <summary>The further checks of one move target against its placed destination.</summary>
    private static OrderResult MoveEventCheck(GameState game, Command c, GameObject t,
        GameObject destination)
    {
        // Repeats PreSlot's destroyed and family rules, then applies Check to every family,
        // including families 48 to 63, which PreSlot let through without it.
        if (t.Destroyed) return new OrderResult(1, 18);
        uint family = Family.Of(t.Type);
        if (!MovedByGenericCheck(family) && family is not (>= 48 and < 64))
            return new OrderResult(1, 23);
        if (Check(c, t) is { Success: false } check) return check;
        // Uses a fresh sandbox per target instead of the shared placement sandbox, so acceptance
        // is judged for this target alone against its placed node.
        var box = new Fleets.Sandbox(3) { Second = t.Owner };
        var container = t.Container;
        if (container is not null) box.Commit(container, t.Type, -1);
        var accepted = Fleets.Accept(game, destination, t.Type, t.Owner, c.Type, box, t);
        if (!accepted.Success) return accepted;
        // The speed and troop rules apply only when the target can travel and its location differs
        // from the destination's; a move within the same location skips them.
        if (Fleets.CanTravel(t) && Missions.Location(t) != Missions.Location(destination))
        {
            if (Speed(game, t) == 0) return new OrderResult(1, 24);
            if (Family.IsTroop(t.Type) && destination.Owner != t.Owner)
                return new OrderResult(1, 40);
        }

        return OrderResult.Ok;
    }

    /// <summary>
    /// Called only for types 528 to 530, so in practice 530 is the type that yields Training.
    /// </summary>
    private static ManufacturingKind KindFor(int type) => type switch
    {
        528 => ManufacturingKind.Construction,
        529 => ManufacturingKind.Ship,
        _ => ManufacturingKind.Training,
    };

    /// <summary>The production events: the amount is shared among the facilities' members, each
    /// unit is placed at its manager's target, and maintenance capacity is checked.</summary>
    private static (List<Action<GameState>> Actions, OrderResult Result) ProductionEvents(
        GameState game, Command c, List<GameObject> targets)
    {
        // Fields[0] is the product type and Fields[1] the total amount, which is split across the
        // members of all targeted facilities.
        uint product = c.Fields[0];
        int amount = (int)c.Fields[1];
        var managers = new List<ManufacturingManager>();
        foreach (ManufacturingManager o in targets)
        {
            // Every facility must match the kind for the command type and point at a live target.
            // A target owned by another side is allowed only for capital-ship products.
            if (o.Kind != KindFor(c.Type)) return ([], Fail);
            if (o.TargetKey.Deleted) return ([], new OrderResult(1, 34));
            if (o.TargetKey.Owner != o.Owner && !Family.IsCapitalShip(product))
                return ([], new OrderResult(1, 40));
            managers.Add(o);
        }

        uint family = Family.Of(product);
        // Products in families 16 to 63 must resolve to a definition.
        if (family is >= 16 and < 64 && game.Definitions.Resolve(product) is null) return ([], Fail);
        // The first capacity check covers the whole amount against the first manager's side, and
        // only when that side is in game.Sides. The check below repeats it per facility.
        if (game.Sides.TryGetValue(managers[0].Owner, out var side) &&
            game.MaintenanceCost(product) * amount > side.MaintenanceCapacity - side.MaintenanceAllocated)
            return ([], new OrderResult(243, 1));
        // Members share the amount evenly, and the remainder goes one unit each to the first
        // members in list order. Example: 7 units over facilities with 2 and 3 members gives per
        // 5, share 1 and extra 2, so the first facility gets 2+2 = 4 and the second 3+0 = 3.
        int per = managers.Sum(m => Economy.Members(m).Count);
        int share = per == 0 ? 0 : amount / per;
        int extra = per == 0 ? 0 : amount % per;
        var actions = new List<Action<GameState>>();
        var batches = new List<int>();
        var quote = new Fleets.Sandbox(3) { Second = targets[0].Owner };
        foreach (var m in managers)
        {
            int count = Economy.Members(m).Count;
            int quantity = count * share + Math.Min(count, extra);
            extra -= Math.Min(count, extra);
            // The facility's queued units are committed at -1 against their containers, in line
            // with Production, which destroys that queue before creating the new batch.
            foreach (var existing in m.Orders)
            {
                var container = existing.Container;
                if (container is not null) quote.Commit(container, existing.Type, -1);
            }

            var parents = new List<GameObject>();
            for (int i = 0; i < quantity; i++)
            {
                // The category test runs inside the loop, so it is never reached for a facility
                // whose quantity is 0.
                if (Fleets.Category(product) < 0)
                    return ([], new OrderResult(1, 25));
                var node = Fleets.Place(game, m.TargetKey, product, c.Side, c.Type, out var management,
                    quote);
                if (node is null) return ([], management);
                parents.Add(node);
            }

            // The closure captures this facility's placed parents; nothing is created until the
            // event runs.
            actions.Add(g => Production(g, m, product, parents));
            batches.Add(quantity);
        }

        // Each batch is checked against its own facility's side. The indexer lookup here requires
        // that side to be present.
        for (int i = 0; i < managers.Count; i++)
        {
            var side2 = game.Sides[managers[i].Owner];
            if (game.MaintenanceCost(product) * batches[i] > side2.MaintenanceCapacity - side2.MaintenanceAllocated)
                return ([], new OrderResult(243, 1));
        }

        return (actions, OrderResult.Ok);
    }

    /// <summary>The target events: each facility is re-targeted as a unit and its orders move
    /// with it.</summary>
    private static (List<Action<GameState>> Actions, OrderResult Result) TargetEvents(GameState game,
        Command c, List<GameObject> targets)
    {
        // The cast relies on PreSlot having rejected any target of type 532 that is not a
        // ManufacturingManager.
        var managers = targets.Cast<ManufacturingManager>().ToList();
        var side = managers[0].Owner;
        var destination = c.ArgRef;
        if (destination is not { Deleted: false }) return ([], new OrderResult(1, 34));
        // A destination owned by another side is refused when any queued unit of any facility is
        // not a capital ship.
        if (destination.Owner != side && managers.Any(m => m.Orders.Any(u => !Family.IsCapitalShip(u.Type))))
            return ([], new OrderResult(1, 40));
        var box = new Fleets.Sandbox(3) { Second = side };
        var actions = new List<Action<GameState>>();
        foreach (var m in managers)
        {
            var nodes = new List<(GameObject Original, GameObject New)>();
            // An empty queue needs only a destination check. A construction facility needs a
            // completed, not-enroute star system owned by the command's side. Other kinds accept a
            // completed, not-enroute star system, fleet or capital ship. Nothing is placed, so
            // nodes stays empty.
            if (m.Orders.Count == 0)
            {
                bool station = destination is StarSystem;
                var check = destination.Destroyed ? new OrderResult(1, 34)
                    : m.Kind == ManufacturingKind.Construction
                        ? destination.Owner != c.Side ? new OrderResult(1, 36)
                        : destination.Owner != side ? new OrderResult(1, 40)
                        : !destination.Completed ? new OrderResult(1, 32)
                        : destination.Enroute ? new OrderResult(1, 33)
                        : !station ? new OrderResult(1, 37) : OrderResult.Ok
                    : !destination.Completed ? new OrderResult(1, 32)
                        : destination.Enroute ? new OrderResult(1, 33)
                        : !(station || destination is Fleet || Family.IsCapitalShip(destination.Type))
                        ? new OrderResult(1, 37) : OrderResult.Ok;
                if (!check.Success) return ([], check);
                actions.Add(g => Target(g, m, destination, nodes));
                continue;
            }

            // All queued units of a facility are committed before any of them is placed. The box
            // is shared across facilities, so later facilities also see the earlier facilities'
            // placements.
            foreach (var o in m.Orders)
            {
                var container = o.Container;
                if (container is not null) box.Commit(container, o.Type, -1);
            }

            foreach (var o in m.Orders)
            {
                // Placement uses type 532 whatever the command type. Each original unit is paired
                // with its new parent for Target.
                var node = Fleets.Place(game, destination, o.Type, c.Side, 532, out var management, box, o);
                if (node is null) return ([], management);
                nodes.Add((o, node));
            }

            actions.Add(g => Target(g, m, destination, nodes));
        }

        return (actions, OrderResult.Ok);
    }

    /// <summary>
    /// Applied when the event runs: it re-targets the facility, then reparents each queued unit
    /// under the node found for it during validation.
    /// </summary>
    private static void Target(GameState game, ManufacturingManager m, GameObject destination,
        List<(GameObject Original, GameObject New)> nodes)
    {
        m.TargetKey = destination;
        foreach (var (original, node) in nodes) Objects.SetParent(game, original, node);
    }

    /// <summary>
    /// Applied when the event runs: the existing queue is destroyed with reason 22 before the new
    /// units are created, so a production order replaces the queue rather than extending it.
    /// </summary>
    private static void Production(GameState game, ManufacturingManager m, uint product,
        List<GameObject> parents)
    {
        foreach (var existing in m.Orders.ToList()) Objects.Destroy(game, existing, 22);
        foreach (var p in parents) Objects.Create(game, product, m.Owner, p, false).BuilderKey = m;
    }

    /// <summary>The days to travel between two systems at the mover's speed percent; at least one
    /// day when the systems are apart.</summary>
    public static int TravelDays(GameState game, StarSystem from, StarSystem to, int speed)
    {
        // Integer arithmetic runs left to right. A distance of 50 with parameter 10 and speed 80
        // gives 50/10 = 5, then 5*80 = 400, then 400/100 = 4 days. A distance of 5 with parameter
        // 10 gives 0, which is raised to 1 because the systems are apart.
        int distance = Distance(from, to);
        int days = distance / game.Params.General(5120) * speed / 100;
        return distance != 0 && days == 0 ? 1 : days;
    }

    /// <summary>The straight-line distance in sectors between two systems.</summary>
    public static int Distance(StarSystem a, StarSystem b)
    {
        int dx = a.Definition.X - b.Definition.X;
        int dy = a.Definition.Y - b.Definition.Y;
        // The squared distance goes through Isqrt; dx 3 and dy 4 give 25 and a distance of 5.
        return Isqrt(dx * dx + dy * dy);
    }

    /// <summary>The integer square root, one less for a power of four.</summary>
    public static int Isqrt(int n)
    {
        // Non-positive input gives 0, and inputs 1 to 3 give 1.
        if (n <= 0) return 0;
        if (n <= 3) return 1;
        // The result of Math.Sqrt is adjusted by the two loops until root is the largest value
        // whose square does not exceed n.
        int root = (int)Math.Sqrt(n);
        while (root * root > n) root--;
        while ((root + 1) * (root + 1) <= n) root++;
        // A power of four is then reduced by one: 16 strips down to 1 and returns 4-1 = 3, and 64
        // returns 7, while 12 strips to 3 and keeps its root of 3.
        int t = n;
        while (t % 4 == 0) t /= 4;
        return t == 1 ? root - 1 : root;
    }

    /// <summary>An object's speed for movement: a capital ship from its definition and critical
    /// damage; a character from its mission's modifier or the general parameter; a fleet the
    /// highest of its completed capital ships, zero when any of them is zero or it has none.</summary>
    public static int Speed(GameState game, GameObject o)
    {
        uint family = Family.Of(o.Type);
        if (family is >= 20 and < 32)
        {
            // Families 28 to 31 ignore critical damage. For the others, a Critical(4) value of 1
            // turns the war speed into zero, which falls back to the repair value scaled the same
            // way by Critical(5). If both end at zero, the speed is 100.
            bool armament = family >= 28;
            if (!o.Existing) return 0;
            var d = game.Definitions.Resolve(o.Type);
            int arm = SdFields.Get(d, SdField.WarSpeed);
            int rep = SdFields.Get(d, SdField.WarRepair);
            int hyper = arm - (armament ? 0 : arm * o.Critical(4));
            if (hyper == 0) hyper = rep - (armament ? 0 : rep * o.Critical(5));
            return hyper == 0 ? 100 : hyper;
        }

        if (o is Character ch)
            return ch.Existing ? ch.MissionHyperdriveModifier ?? game.Params.General(1) : 0;
        if (family is >= 8 and < 16)
        {
            int? slowest = null;
            // Only completed capital ships that are not actively enroute count toward the fleet's
            // speed.
            foreach (var x in o.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Completed && !x.EnrouteActive))
            {
                int s = Speed(game, x);
                // The fastest ship wins, but a zero locks in. Speeds 80 and 120 give 120, while
                // 80, 0 and 120 give 0. A fleet with no counted ship also gives 0.
                if (slowest is null || slowest != 0 && (s > slowest || s == 0)) slowest = s;
            }

            return slowest ?? 0;
        }

        // Every other existing object moves at general parameter 1.
        return o.Existing ? game.Params.General(1) : 0;
    }

    /// <summary>
    /// Kind 0 only clears this character. Any other kind is made unique by clearing it from other
    /// characters with the same owner in the same group.
    /// </summary>
    private static void SetCommandKind(Character ch, int kind)
    {
        if (kind != 0)
        {
            // When the character sits in a capital ship inside a fleet, the group is every
            // character aboard any capital ship of that fleet. Otherwise the group is the contents
            // of the character's own container, or nobody when it has no container.
            var fleet = ch.Container is { } container && Family.IsCapitalShip(container.Type)
                ? container.Container as Fleet : null;
            var field = fleet is not null
                ? fleet.Contents.Where(x => Family.IsCapitalShip(x.Type)).SelectMany(x => x.Contents)
                : ch.Container?.Contents ?? [];
            foreach (var other in field.OfType<Character>()
                .Where(o => o != ch && o.Owner == ch.Owner && o.CommandKind == kind)
                .ToList())
                other.CommandKind = 0;
        }

        ch.CommandKind = kind;
    }

    /// <summary>The event of a mission command: checks the team, the mission type, the owner and
    /// the objective, places the team at the mission's target key, and creates the mission when
    /// it is still eligible as the event runs.</summary>
    private static (List<Action<GameState>> Actions, OrderResult Result) MissionEvents(GameState game,
        Command c, List<GameObject> targets)
    {
        // Checks run in a fixed order and the first failure is returned. The precheck sees the
        // targets and decoys before any emptiness test.
        var context = MissionEligibility.PreCheck(game, c.Side, c.Type, targets, c.Decoys);
        if (context is not null) return ([], context.Value);
        if (targets.Count == 0 && c.Decoys.Count == 0)
            return ([], new OrderResult(1, 22));
        if (targets.Count > 0 && targets[0].Destroyed)
            return ([], new OrderResult(1, 18));
        // Fields[2] carries the mission type. Zero gives 64,146, and a value not found among the
        // mission definitions gives the generic Fail.
        if (c.Fields[2] == 0) return ([], new OrderResult(64, 146));
        if (game.Definitions.Missions.All(m => m.Common.Ref != c.Fields[2])) return ([], Fail);
        // When there is no team, only decoys, the owner falls back to the command's side.
        var owner = targets.Count > 0 ? targets[0].Owner : c.Side;
        if (owner is not (Owner.Alliance or Owner.Empire))
            return ([], new OrderResult(1, 20));
        if (c.ArgRef is not { Deleted: false })
            return ([], new OrderResult(64, 32));
        // TargetKey may return a key to place the team at, a failure, or neither. With no key,
        // both the objective and the target key stay ArgRef.
        var (key, failure) = MissionEligibility.TargetKey(game, c.Fields[2], owner, c.ArgRef);
        if (failure is { } resolution)
            return ([], resolution);
        var objective = c.ArgRef;
        var targetKey = c.ArgRef;
        if (key is not null)
        {
            // For mission families 64 to 79, the owner's known view of the key must show the key
            // as the owner's own.
            if (Family.Of(c.Fields[2]) is >= 64 and < 80 && Knowledge.See(game, key, owner).Owner != owner)
                return ([], new OrderResult(1, 40));
            var box = new Fleets.Sandbox(3) { Second = owner };
            // Team and decoys are placed together in one sandbox. When placement yields a node
            // other than the key, both the objective and the target key become that node;
            // otherwise the objective stays ArgRef and the key becomes the target key.
            var node = Fleets.PlaceGroup(game, key, [.. targets, .. c.Decoys], owner, c.Type, out var placed, box);
            if (node is null) return ([], placed);
            objective = node != key ? node : c.ArgRef!;
            targetKey = node != key ? node : key;
        }

        // At validation, full eligibility runs against ArgRef; the event later runs it again
        // against the resolved objective.
        var eligibility = MissionEligibility.Validate(game, c.Type, c.Side, c.Fields[2], targets,
            c.Decoys, c.ArgRef);
        if (eligibility is not null) return ([], eligibility.Value);
        var team = targets.Cast<Agent>().ToList();
        var decoys = c.Decoys.Cast<Agent>().ToList();
        // The mission type and user id are copied into locals for the closure, but the command's
        // Type and Side are still read from c when the event runs.
        var type = c.Fields[2];
        var userId = c.Fields[0];
        var actions = new List<Action<GameState>>
        {
            g =>
            {
                // Eligibility is checked again when the event runs. If it no longer holds, no
                // mission is created and the order still counts as accepted.
                if (MissionEligibility.Validate(g, c.Type, c.Side, type, team, decoys,
                    objective) is null)
                    Missions.Create(g, type, c.Side, objective, team, decoys, userId,
                        false, null, null, false, targetKey);
            },
        };
        return (actions, OrderResult.Ok);
    }
}
