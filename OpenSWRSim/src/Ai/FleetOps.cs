/*
 * Runs one fleet operation as a resumable state machine that yields at most one command per call
 * to Produce. Each pass refreshes membership and peels off damaged ships. It then rebuilds the
 * operation's counters as holdings minus task requirements, and either pulls in ships to cover
 * negative counters or sends one spare ship away. It files mission and character requests next.
 * The task machine then picks a base, loads troops and fighters, and claims one target for one
 * fleet, after which Strike issues per-fleet orders. FleetOp and FleetTask carry all state between
 * calls, and system marks keep fleets from claiming the same target twice.
 */
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim.Ai;

/// <summary>
/// Fleet operation planning: keeps an operation's ships and fleets,
/// tops up shortfalls, releases surplus and produces at most one
/// command per update.
/// </summary>
public static class FleetOps
{
    /// <summary>
    /// Command type numbers issued by this planner. MoveShipsCommand carries listed ships to a
    /// system. TransferCommand carries fleet moves, fleet joins, and troop, fighter and agent
    /// transfers. Strike chooses among the last four.
    /// </summary>
    private const int MoveShipsCommand = 624;
    private const int TransferCommand = 513;
    private const int DeathStarCommand = 547;
    private const int AssaultCommand = 564;
    private const int BombardCommand = 546;
    private const int BombardGarrisonCommand = 544;

    /// <summary>
    /// Task type codes compared with FleetTask.Type. Their order matters: tests such as Type &lt;=
    /// TaskHold and Type &gt;= TaskSite split Raid, Explore and Hold from Site, Expand and Conquer.
    /// </summary>
    private const int TaskRaid = 1;
    private const int TaskExplore = 2;
    private const int TaskHold = 3;
    private const int TaskSite = 4;
    private const int TaskExpand = 5;
    private const int TaskConquer = 6;

    /// <summary>
    /// Character kinds compared with CharacterOp.Type and counted by CharacterOpCount.
    /// CharacterRequests asks for the general first, then the coordinator, then the commander.
    /// </summary>
    private const int CharacterCoordinator = 3;
    private const int CharacterGeneral = 4;
    private const int CharacterCommander = 5;

    // Ships that cannot be moved to another fleet.
    private static bool Unavailable(AiShip s) =>
        s.Enroute || s.DamagedMoving || s.NotCompleted || s.OwnCharacter ||
        s.DamagedStopped;

    /// <summary>
    /// Kinds of target claim a fleet can hold. Each maps to one fleet claim flag in HasClaim and
    /// Claim, and one system mark in Mark.
    /// </summary>
    private enum ClaimKind { Attack, Assault, Bombard, Move }

    /// <summary>
    /// Order in which Machine state 1 looks for a fleet's claim when re-marking its target. A fleet
    /// holding several claim flags marks its system with the first one found here: Move, then
    /// Attack, then Assault, then Bombard.
    /// </summary>
    private static readonly ClaimKind[] MarkPriority =
    {
        ClaimKind.Move, ClaimKind.Attack,
        ClaimKind.Assault, ClaimKind.Bombard,
    };

    /// <summary>
    /// Adds a ship to the operation and folds its values into the counters. After Needs the
    /// counters are holdings minus requirements, so each Join moves a short counter toward zero,
    /// which is how the shortfall loops know when to stop. Example: Firepower at -30 and a ship
    /// with 20 leaves -10.
    /// </summary>
    private static void Join(FleetOp op, AiShip s)
    {
        s.OpKey = op.Key;
        s.OpEntry = op.Entry;
        s.Free = false;
        // Only the list insert is guarded against duplicates; the counters below are added on
        // every call, so joining the same ship twice counts its values twice.
        if (!op.Ships.Contains(s))
            op.Ships.Add(s);
        // Join only raises the Has flags and never lowers them; Needs resets and rebuilds them
        // from totals.
        if (s.Firepower > 0)
        {
            op.Firepower += s.Firepower;
            op.HasFirepower = true;
        }
        if (s.AntiFighterFirepower > 0)
        {
            op.AntiFighterFirepower += s.AntiFighterFirepower;
            op.HasAntiFighterFirepower = true;
        }
        if (s.TroopCapacity > 0)
        {
            op.TroopCapacity += s.TroopCapacity;
            op.HasTroopCapacity = true;
        }
        if (s.FighterCapacity > 0)
        {
            op.FighterCapacity += s.FighterCapacity;
            op.HasFighterCapacity = true;
        }
        if (s.Bombardment > 0)
        {
            op.Bombardment += s.Bombardment;
            op.HasBombardment = true;
        }
        // Troops and fighters are added without a positive test. The three unit counts rise by one
        // per matching ship.
        op.Troops += s.Troops;
        op.Fighters += s.Fighters;
        if (s.DeathStar) op.DeathStars++;
        if (s.Interdictor) op.Interdictors++;
        if (s.AntiFighter) op.AntiFighters++;
    }

    /// <summary>
    /// True when any requirement counter is negative. Troops and Fighters are left out, so a
    /// shortfall of carried troops or fighters alone never starts ship recruitment.
    /// </summary>
    private static bool Short(FleetOp op)
    {
        return op.Firepower < 0 ||
            op.AntiFighterFirepower < 0 ||
            op.TroopCapacity < 0 ||
            op.FighterCapacity < 0 ||
            op.Bombardment < 0 ||
            op.DeathStars < 0 ||
            op.Interdictors < 0 ||
            op.AntiFighters < 0;
    }

    /// <summary>
    /// True when any counter is positive, meaning the operation holds more than the task asks in
    /// that category. Surplus then decides ship by ship whether one can go.
    /// </summary>
    private static bool Surplus(FleetOp op)
    {
        return op.Firepower > 0 ||
            op.AntiFighterFirepower > 0 ||
            op.TroopCapacity > 0 ||
            op.FighterCapacity > 0 ||
            op.Bombardment > 0 ||
            op.DeathStars > 0 ||
            op.Interdictors > 0 ||
            op.AntiFighters > 0;
    }

    /// <summary>
    /// Removes a ship and subtracts everything Join added, with no clamping, so a counter can turn
    /// negative and show up as a shortfall on the next Short test.
    /// </summary>
    private static void Leave(FleetOp op, AiShip s)
    {
        // The ship's own fields are cleared only when it still points at this operation. A ship
        // already taken over by another operation through ShortfallAny keeps that operation's key
        // and entry, while its values are still subtracted here.
        if (s.OpKey == op.Key)
        {
            s.FlagshipMark = false;
            s.FlagshipWanted = false;
            s.Free = true;
            s.OpKey = 0;
            s.OpEntry = 0;
        }
        op.Firepower -= s.Firepower;
        op.AntiFighterFirepower -= s.AntiFighterFirepower;
        op.TroopCapacity -= s.TroopCapacity;
        op.FighterCapacity -= s.FighterCapacity;
        op.Bombardment -= s.Bombardment;
        op.Troops -= s.Troops;
        op.Fighters -= s.Fighters;
        if (s.DeathStar) op.DeathStars--;
        if (s.Interdictor) op.Interdictors--;
        if (s.AntiFighter) op.AntiFighters--;
        // A departing flagship leaves the operation without one until Flagship chooses again in
        // the final state.
        op.Ships.Remove(s);
        if (op.Flagship == s)
            op.Flagship = null;
    }

    /// <summary>
    /// Releases a fleet: marks it free, drops its claims and target, and removes it from the list.
    /// Its ships are not touched, so their membership is handled separately by the ship Leave.
    /// </summary>
    private static void Leave( WorldModel m, FleetOp op, AiFleet f )
    {
        f.Free = true;
        DropClaim(m, f);
        f.OpKey = 0;
        f.OpEntry = 0;
        op.Fleets.Remove(f);
    }

    // Drop members that are gone, reassigned or no longer own; adopt
    // the free fleets of the remaining ships, then sort fleets by
    // reference.
    private static void RefreshMembers( WorldModel m, FleetOp op )
    {
        // Works on a copy because Leave removes from op.Ships during the loop.
        foreach (var ship in op.Ships.OrderBy(s => s.Ship.Ref).ToList())
        {
            AiFleet? parent = ship.Fleet is null ? null
                : m.FleetsById.GetValueOrDefault(ship.Fleet.Ref);
            AiFleet? other;
            // A ship is dropped when the model now maps its ref to a different record, when
            // another operation holds it, or when the side no longer owns it.
            if (m.Ships.GetValueOrDefault(ship.Ship.Ref) != ship ||
                ship.OpKey != op.Key ||
                !ship.Own)
            {
                Leave(op, ship);
            }
            else if (parent is not null &&
                !op.Fleets.Contains(parent))
            {
                // The ship's fleet is adopted only if it is free. A fleet held by another
                // operation stays outside even though this operation's ship sits in it.
                other = parent;
                if (other.Free)
                {
                    other.Free = false;
                    other.OpKey = op.Key;
                    other.OpEntry = op.Entry;
                    op.Fleets.Add(other);
                }
            }
        }
        // Fleets are checked after ships so fleets adopted above are validated too. A fleet is
        // released if its record was replaced, it belongs elsewhere, it is no longer owned, or it
        // has no ships left.
        foreach (var fleet in op.Fleets.ToList())
            if (m.FleetsById.GetValueOrDefault(fleet.Fleet.Ref) !=
                fleet ||
                fleet.OpKey != op.Key || !fleet.Own ||
                !m.ShipsOf(fleet).Any())
                Leave(m, op, fleet);
        // Sorting by fleet ref gives the round-robin of Machine state 5 and the resume index of
        // Strike a stable order between passes.
        op.Fleets.Sort((a, b) =>
            a.Fleet.Ref.CompareTo(b.Fleet.Ref));
    }

    /// <summary>
    /// Sets the operation's entry and copies it to every member ship and fleet still keyed here,
    /// then passes it to each mission through MissionOps.SetPriority. ShortfallAny also ranks
    /// fleets by this entry. Calling with the current entry does nothing.
    /// </summary>
    internal static void PushEntry( WorldModel m, FleetOp op, int entry )
    {
        if (op.Entry == entry)
            return;
        op.Entry = entry;
        foreach (var ship in op.Ships.Where(s =>
            s.OpKey == op.Key))
            ship.OpEntry = entry;
        foreach (AiFleet f in op.Fleets.Where(f =>
            f.OpKey == op.Key))
            f.OpEntry = entry;
        foreach (var mission in op.MissionOps)
            MissionOps.SetPriority(m, mission, entry);
    }

    /// <summary>
    /// Returns the operation to an empty state. It drops the task, releases the theater, frees all
    /// ships and fleets, retires missions in key order, retires character operations, clears the
    /// counters, and clears the base's base flags.
    /// </summary>
    internal static void Reset( WorldModel m, FleetOp op )
    {
        AiSector? sector;
        op.Task = null;
        op.State = 0;
        op.Refresh = false;
        op.FighterNeed = 0;
        sector = op.Theater;
        // The sector is released and marked dirty only if its key names this operation, so a
        // theater already held by another operation keeps its holder.
        if (sector is not null &&
            sector.FleetOpKey == op.Key)
        {
            sector.FleetOpKey = 0;
            m.DirtySector(sector);
        }
        op.Theater = null;
        // ToList copies are needed because Leave and the Retire calls remove entries from the
        // lists being walked.
        foreach (var ship in op.Ships.ToList())
            Leave(op, ship);
        foreach (AiFleet fleet in op.Fleets.ToList())
            Leave(m, op, fleet);
        foreach (var mission in op.MissionOps.OrderBy(x => x.Key)
            .ToList())
            MissionOps.Retire(m, mission);
        foreach (CharacterOp character in op.CharacterOps.ToList())
            CharacterOpPlanner.Retire(m, character);
        // Counters are cleared after the Leave calls, because those subtract ship values and can
        // leave arbitrary leftovers.
        op.ClearCounters();
        m.Record(op.Base)?.ClearBases();
        op.Base = null;
        op.Entry = 0;
    }

    /// <summary>
    /// Produces at most one command per update; advance is true when
    /// there is no task or a full pass has ended.
    /// </summary>
    public static ( Command? command, bool advance ) Produce(
        GameState game, WorldModel m, FleetOp op, Owner side)
    {
        // With no task the operation is idle and reports advance, so the caller can move on.
        if (op.Task is null)
            return ( null, true );
        // Membership is refreshed lazily. The flag is set by state 0 and after every command, so
        // changes a command causes are picked up at the start of the next call, not the same one.
        if (op.Refresh)
        {
            RefreshMembers(m, op);
            op.Refresh = false;
        }
        (Command? command, bool advance ) result =
            Step(game, m, op, side);
        if (result.command is not null)
            op.Refresh = true;
        return result;
    }

    private static ( Command? command, bool advance ) Step(
        GameState game, WorldModel m, FleetOp op, Owner side)
    {
        // One state runs per call, so a full pass takes at least seven calls. States 0 to 4 do
        // bookkeeping, state 5 repeats until the task machine advances, and the final state closes
        // the pass.
        switch (op.State)
        {
        // Asks for a membership refresh and returns without a command, so the refresh runs at the
        // start of the following call.
        case 0:
            op.Refresh = true;
            op.State = 1;
            return ( null, false );

        case 1:
            // Status flags are cleared once per pass here; states 4 and 6 raise them again.
            op.ClearStatus();
            op.State = 2;
            {
                // Takes the first damaged member fleet that is neither claimed nor moving. Its
                // damaged, stationary member ships leave the operation and are ordered, as one
                // MoveShipsCommand, to the fleet's current system.
                var damaged = op.Fleets.FirstOrDefault(f =>
                    ( f.DamagedMoving || f.DamagedStopped ) &&
                    !f.Claimed && !f.EnrouteShip && !f.Enroute);
                // A damaged fleet without a known system yields nothing. Either way the next call
                // goes on to count needs.
                if (damaged is null || damaged.Location is null)
                    return ( null, false );
                IEnumerable<AiShip> ships = m.ShipsOf(damaged)
                    .Where(s => op.Ships.Contains(s) &&
                        ( s.DamagedStopped || s.DamagedMoving ) &&
                        !s.Enroute)
                    .ToList();
                // Leave runs before the command is built, so counters and membership already
                // exclude these ships while they are still in the fleet.
                foreach (AiShip s in ships)
                    Leave(op, s);
                return ( ships.Any()
                    ? new Command(MoveShipsCommand, side)
                        {
                            Targets = ships.Select(s =>
                                ((GameObject)s.Ship, 0)).ToList(),
                            ArgRef = damaged.Location
                        }
                    : null, false );
            }

        case 2:
            // Recomputes every counter from the member fleets, replacing the ship sums that Join
            // and Leave built up.
            Needs(m, op);
            op.State = 3;
            return ( null, false );

        case 3:
            op.State = 4;
            {
                Command? command = null;
                // Nearby free fleets are tried before fleets held by other operations. ShortBits
                // runs after recruitment, so it records only what the Joins did not cover.
                if (Short(op))
                {
                    command = ShortfallNear(m, op, side) ??
                        ShortfallAny( m, op, side);
                    ShortBits(op);
                }
                // Surplus release runs only when no shortfall command was made, so a call never
                // both recruits and releases. It can still run while some counters are short but
                // could not be filled, as long as others are positive.
                if (command is null && Surplus(op))
                    command = Surplus(m, op, side);
                return ( command, false );
            }

        case 4:
            // Mission requests come before Status and character requests after it. A nonzero
            // character request or a retire choice raises CharacterRequested, which nothing here
            // lowers.
            MissionRequests(op, side);
            Status(op);
            CharacterRequests(op);
            if (op.CharacterRequest != 0 || op.RetireRequest != null)
                op.CharacterRequested = true;
            op.State = 5;
            return ( null, false );

        case 5:
        {
            // The task machine may take many calls. Its advance only moves this operation to the
            // final state; the caller still sees advance false.
            var task = op.Task!;
            var result = Machine(game, m, op, task, side);
            if (result.advance)
                op.State = 6;
            return ( result.command, false );
        }

        // The final state picks the flagship, sets or clears the gather point, evaluates the goal,
        // and turns the shortfall flags into outcome flags.
        default:
            Flagship(m, op);
            if (op.CharacterOpAttached)
                Gather(m, op);
            else
                op.Gather = null;
            TaskStatus(m, op, op.Task!);
            // Outcome ladder. With nothing short, the operation is complete and strong. Short with
            // nothing held means empty. Short but not ForceShort counts as strong enough.
            // Otherwise the operation is only not empty.
            if (!op.AnyShort)
                op.NotEmpty = op.StrongEnough = op.Complete =
                    true;
            else if (!op.HasAny)
                op.Empty = true;
            else if (!op.ForceShort)
                op.NotEmpty = op.StrongEnough = true;
            else
                op.NotEmpty = true;
            // Back to state 0 with advance true, which tells the caller a full pass has ended.
            op.State = 0;
            return ( null, true );
        }
    }

    // ---------------------------------------------------------------
    // Needs
    //
    // Counts what the member fleets hold, then subtracts what the
    // task requires; a negative counter is a shortfall, a positive
    // one a surplus.
    // ---------------------------------------------------------------
    private static void Needs( WorldModel m, FleetOp op )
    {
        // Counters restart at zero and are rebuilt from fleet-level figures, not from the ship
        // values Join added.
        op.ClearCounters();
        foreach (AiFleet f in op.Fleets)
        {
            op.Firepower += f.FirepowerAllFighters;
            op.AntiFighterFirepower += f.AntiFighterFirepowerAllFighters;
            op.TroopCapacity += f.TroopCapacity;
            op.FighterCapacity += f.FighterCapacity;
            op.Bombardment += f.Bombardment;
            op.Troops += f.Troops;
            op.Fighters += f.Fighters;
            op.AntiFighters += f.AntiFighter;
            if (f.DeathStar) op.DeathStars++;
            if (f.Interdictor) op.Interdictors++;
        }
        // The capacity sums are saved before the requirement is subtracted. Targets then sets the
        // troop and fighter requirements to these sums, so every empty slot counts as missing.
        op.TroopCapacitySum = op.TroopCapacity;
        op.FighterCapacitySum = op.FighterCapacity;
        // The Has flags are reset and rebuilt from the new totals; death stars have no flag here.
        op.HasFirepower = op.HasAntiFighterFirepower =
            op.HasTroopCapacity = op.HasFighterCapacity =
            op.HasBombardment = op.HasTroops = op.HasFighters =
            op.HasAntiFighters =
            op.HasInterdictors = false;
        if (op.Firepower > 0) op.HasFirepower = true;
        if (op.AntiFighterFirepower > 0) op.HasAntiFighterFirepower = true;
        if (op.TroopCapacity > 0) op.HasTroopCapacity = true;
        if (op.FighterCapacity > 0) op.HasFighterCapacity = true;
        if (op.Bombardment > 0) op.HasBombardment = true;
        if (op.Troops > 0) op.HasTroops = true;
        if (op.Fighters > 0) op.HasFighters = true;
        if (op.AntiFighters > 0) op.HasAntiFighters = true;
        if (op.Interdictors > 0) op.HasInterdictors = true;

        // Targets raises the task's requirements before they are subtracted, so afterwards each
        // counter is holdings minus requirement. Example: fleets with Firepower 40 against a
        // requirement of 60 leave -20, a shortfall of 20.
        FleetTask task = op.Task!;
        Targets(m, op, task);
        op.Firepower -= task.Firepower;
        op.AntiFighterFirepower -= task.AntiFighterFirepower;
        op.TroopCapacity -= task.TroopCapacity;
        op.FighterCapacity -= task.FighterCapacity;
        op.DeathStars -= task.DeathStars;
        op.Bombardment -= task.Bombardment;
        op.Interdictors -= task.Interdictors;
        op.Troops -= task.Troops;
        op.Fighters -= task.Fighters;
        op.AntiFighters -= task.AntiFighters;
    }

    // Requirement margins of 120, 110 and 150 percent.
    private static int X12( int v ) => v * 12 / 10;
    /// <summary>
    /// Integer math truncates: X12(25) is 30, X11(25) is 27 and X15(25) is 37. Negative inputs
    /// truncate toward zero.
    /// </summary>
    private static int X11( int v ) => v * 11 / 10;
    private static int X15( int v ) => v * 3 / 2;

    /// <summary>
    /// Raises the task's requirements to a margin over the theater's enemy strength, often with the
    /// model's best figures as a floor. Most values go through Math.Max against the current one, so
    /// those requirements only grow while the task lasts. With no theater nothing changes.
    /// </summary>
    private static void Targets(
        WorldModel m, FleetOp op, FleetTask task )
    {
        AiSector? s = op.Theater;
        if (s is null)
            return;
        // For site tasks the target system is chosen again first, so the anti-fighter and troop
        // figures below come from the new choice.
        if (task.Type == TaskSite)
            SitePick(m, task, s);
        AiSystem? site = task.Type == TaskSite
            ? m.Record(task.Site) : null;
        switch (task.Type)
        {
        // Raid wants 120 percent of enemy firepower, anti-fighter firepower and fighters, and 110
        // percent of the weakest unguarded gen core strength or the model's best bombardment.
        // Example: EnemyFirepower 50 raises the need to at least 60.
        case TaskRaid:
            task.Firepower = Math.Max(task.Firepower,
                X12(s.EnemyFirepower));
            task.AntiFighterFirepower = Math.Max(
                task.AntiFighterFirepower,
                Math.Max(X12(s.EnemyAntiFighterFirepower),
                    m.BestAntiFighterFirepower));
            task.FighterCapacity = Math.Max(task.FighterCapacity,
                X12(s.MaxEnemyFighters + s.EnemyFleetFighters));
            task.Bombardment = Math.Max(task.Bombardment,
                Math.Max(X11(s.MinUnguardedGenCoreStrength),
                    m.BestBombardment));
            break;
        // Explore uses the 150 percent margin with the model's best figures as floors. It adds the
        // enemy fighters' anti-fighter power on top of the fleets' own.
        case TaskExplore:
            task.Firepower = Math.Max(task.Firepower,
                Math.Max(X15(s.EnemyFirepower), m.BestArmedFirepower));
            task.AntiFighterFirepower = Math.Max(
                task.AntiFighterFirepower,
                Math.Max(X15(s.MaxEnemyFighterAntiFighterFirepower) +
                    X15(s.EnemyAntiFighterFirepower),
                    m.BestAntiFighterFirepower));
            task.FighterCapacity = Math.Max(task.FighterCapacity,
                Math.Max(X15(s.MaxEnemyFighters + s.EnemyFleetFighters),
                    m.BestFighterCapacity));
            break;
        case TaskHold:
            task.Firepower = Math.Max(task.Firepower,
                Math.Max(X12(s.EnemyFirepower), m.BestArmedFirepower));
            task.AntiFighterFirepower = Math.Max(
                task.AntiFighterFirepower,
                Math.Max(X12(s.EnemyAntiFighterFirepower),
                    m.BestAntiFighterFirepower));
            task.FighterCapacity = Math.Max(task.FighterCapacity,
                X12(s.EnemyFleetFighters + s.MaxEnemyFighters));
            break;
        // fighters is both the fighter capacity need and, when no site system is on record, the
        // troop capacity need.
        case TaskSite:
        {
            int fighters = Math.Max(
                X11(s.EnemyFleetFighters + s.MaxEnemyFighters),
                m.BestFighterCapacity);
            task.Firepower = Math.Max(task.Firepower,
                Math.Max(X15(s.EnemyFirepower), m.BestArmedFirepower));
            task.AntiFighterFirepower = Math.Max(
                task.AntiFighterFirepower,
                Math.Max(X15(s.EnemyAntiFighterFirepower) +
                    ( site == null
                        ? 0 : X15(site.FighterAntiFighterFirepower) ),
                    m.BestAntiFighterFirepower));
            task.FighterCapacity = Math.Max( task.FighterCapacity, fighters );
            task.TroopCapacity = Math.Max( task.TroopCapacity,
                site?.TroopsToTake ?? fighters );
            break;
        }
        // Expand uses the model's best anti-fighter figure as a floor only when the enemy has no
        // batteries. It always asks for at least one troop slot.
        case TaskExpand:
            task.Firepower = Math.Max(task.Firepower,
                X15(s.EnemyFirepower));
            task.AntiFighterFirepower = Math.Max(task.AntiFighterFirepower,
                s.EnemyNoBatteries
                    ? Math.Max(X15(s.EnemyAntiFighterFirepower),
                        m.BestAntiFighterFirepower)
                    : X15(s.EnemyAntiFighterFirepower));
            task.FighterCapacity = Math.Max(task.FighterCapacity,
                X12(s.MaxEnemyFighters + s.EnemyFleetFighters));
            task.TroopCapacity = Math.Max(task.TroopCapacity, 1);
            break;
        // Conquer, and any other type, takes the 150 percent margin on every figure plus a troop
        // capacity floor from the theater's troops to take or the model's best.
        default:
            task.Firepower = Math.Max(task.Firepower,
                Math.Max(X15(s.EnemyFirepower), m.BestArmedFirepower));
            task.AntiFighterFirepower = Math.Max(
                task.AntiFighterFirepower,
                Math.Max(X15(s.EnemyAntiFighterFirepower) +
                    X15(s.MaxEnemyFighterAntiFighterFirepower),
                    m.BestAntiFighterFirepower));
            task.FighterCapacity = Math.Max(task.FighterCapacity,
                Math.Max(X15(s.EnemyFleetFighters + s.MaxEnemyFighters),
                    m.BestFighterCapacity));
            task.TroopCapacity = Math.Max(task.TroopCapacity,
                Math.Max(s.MaxEnemyTroopsToTake, m.BestTroopCapacity));
            break;
        }
        // Raid, Explore and Hold carry no troops and use no death star, so those needs are zeroed
        // even if set before. Other types want carried troops equal to current troop capacity, and
        // one death star when one is owned and the theater has victory characters.
        if (task.Type <= TaskHold)
            task.DeathStars = task.TroopCapacity = task.Troops = 0;
        else
        {
            if (m.OwnDeathStar && s.VictoryCharacters > 0)
                task.DeathStars = 1;
            task.Troops = op.TroopCapacitySum;
        }
        // The interdictor need becomes 1 only when the shield is available, otherwise it keeps its
        // old value. Fighters is set to total fighter capacity, so any empty hangar counts as a
        // fighter shortfall.
        if (m.DeathStarShieldAvailable)
            task.Interdictors = 1;
        task.Fighters = op.FighterCapacitySum;
        task.AntiFighters = 1;
    }

    // Picks the task's target system by the theater's facility kind.
    private static void SitePick( WorldModel m, FleetTask task, AiSector s )
    {
        // TheaterArgument selects the facility count that scores a system: 1 shipyards, 2 training
        // facilities, 3 construction yards. Any other value leaves the task without a site.
        Func<AiSystem, int>? score = s.TheaterArgument switch
        {
            1 => r => r.Shipyards,
            2 => r => r.TrainingFacilities,
            3 => r => r.ConstructionYards,
            _ => null
        };
        if (score is null)
        {
            task.Site = null;
            return;
        }
        // Pushes two candidate lists of owned-or-populated systems that are not own and lack many
        // gen cores. One is ranked by the facility score, the other by unrest troops. The first
        // pick scoring at least 1 becomes the site, so an unrest candidate without the facility is
        // passed over.
        var stack = new ListStack();
        stack.Push(m.SystemList(s,
            r => r.OwnedOrPopulated && !r.Own && !r.ManyGenCores,
            score, 2));
        stack.Push(m.SystemList(s,
            r => r.OwnedOrPopulated && !r.Own && !r.ManyGenCores,
            r => r.UnrestTroops, 2));
        task.Site = null;
        while (stack.Pick() is AiSystem r)
        {
            if (score(r) < 1)
                continue;
            task.Site = r.System;
            break;
        }
    }

    /// <summary>
    /// Troops the operation should carry: the base's unrest troops minus its troops, plus what the
    /// target needs. Example: a site task with base UnrestTroops 4 and Troops 6, and a site
    /// TroopsToTake of 5, gives 3. Expand adds 10 minus the theater's Held; Conquer adds the
    /// theater's EnemyTroopsToTake. The result can be negative. A missing base or site, or any
    /// other task type, gives 0.
    /// </summary>
    public static int TroopNeed( WorldModel m, FleetOp op )
    {
        FleetTask? task = op.Task;
        if (task is null || m.Record(op.Base) is not AiSystem b)
            return 0;
        AiSector? s = op.Theater;
        if (task.Type == TaskSite &&
            m.Record(task.Site) is AiSystem r)
            return b.UnrestTroops - b.Troops + r.TroopsToTake;
        if (task.Type == TaskExpand)
            return s is null ? 0 :
                b.UnrestTroops - b.Troops - s.Held + 10;
        if (task.Type == TaskConquer)
            return s is null ? 0 :
                s.EnemyTroopsToTake + b.UnrestTroops - b.Troops;
        return 0;
    }

    // Marks the goal when the theater still offers what the task is after.
    private static void TaskStatus( WorldModel m, FleetOp op,
        FleetTask task )
    {
        // CharacterWaiting is raised here whatever the theater; Status in state 4 rebuilds it from
        // the character operations in the next pass.
        op.CharacterWaiting = true;
        AiSector? s = op.Theater;
        if (s is null)
            return;
        op.TheaterSet = true;
        bool g;
        // g says whether the theater still offers work for the task. Raid wants enemy assets and
        // Explore an enemy fleet or an unvisited system. Hold wants an own theater and Site an
        // unowned site. Expand wants unheld systems or no enemy batteries. The rest want a weak
        // enemy plus EnemyNoCommandKind3 or a general at the ship.
        switch (task.Type)
        {
        case TaskRaid:
            g = s.EnemyAssets;
            break;
        case TaskExplore:
            g = s.EnemyFleet;
            if (!g)
            {
                g = Unvisited(m, task, s) is not null;
                // Remembers on the sector that nothing there is left to visit.
                if (!g) s.NoUnvisited = true;
            }
            break;
        case TaskHold:
            g = s.Own;
            break;
        case TaskSite:
        {
            AiSystem? r = m.Record(task.Site);
            g = r is not null && !r.Own;
            break;
        }
        case TaskExpand:
            g = !s.AllHeld || s.EnemyNoBatteries;
            break;
        default:
            g = s.EnemyNoBatteries && s.EnemyFewGenCores &&
                ( s.EnemyNoCommandKind3 || op.GeneralAtShip );
            break;
        }
        // Goal is only raised here, never lowered.
        if (g)
            op.Goal = true;
    }

    /// <summary>
    /// Returns the first candidate from a days-ranked list that the task has not recorded in
    /// Visited. Candidates exclude own systems, systems with enemy fleets, and systems with attack,
    /// assault or bombard marks.
    /// </summary>
    private static AiSystem? Unvisited(
        WorldModel m, FleetTask task, AiSector s )
    {
        var stack = new ListStack();
        stack.Push(m.SystemDaysList(s,
            r => r.OwnedOrPopulated && !r.Own && !r.EnemyFleet &&
                !r.AttackMark && !r.AssaultMark && !r.BombardMark,
            1));
        while (stack.Pick() is AiSystem c)
            if (!task.Visited.Contains(c.System))
                return c;
        return null;
    }

    // Gather at the base when it is owned and calm, else keep a valid
    // gather point, else pick one in the theater.
    private static void Gather( WorldModel m, FleetOp op )
    {
        // A base that is owned and free of unrest is always the gather point.
        if (m.Record(op.Base) is AiSystem b &&
            b.Own && !b.Unrest)
        {
            op.Gather = op.Base;
            return;
        }
        // An earlier gather point other than the base is dropped once it is unknown, lost or in
        // unrest. A gather point equal to the base is kept even though the base failed the test
        // above.
        if (op.Gather is not null && !ReferenceEquals(op.Gather, op.Base) &&
            ( m.Record(op.Gather) is not AiSystem c || !c.Own ||
                c.Unrest ))
            op.Gather = null;
        if (op.Gather is not null || op.Theater is not AiSector s)
            return;
        // Fallback order, each taken from a random list: an own calm key system, then an own calm
        // system holding all five roles, then any own calm system, and finally the nearest such
        // system from MissionOps.Nearest.
        AiSystem? pick = Pick( m.SystemRandomList( s, r =>
            r.KeySystem && r.Own && !r.Unrest, 1 ) );
        pick ??= Pick( m.SystemRandomList( s, r =>
            r.ShipyardRole && r.TrainingRole && r.ConstructionRole &&
            r.MineRole && r.DefenceRole && r.Own && !r.Unrest, 1 ) )
            ?? Pick( m.SystemRandomList( s, r =>
                r.Own && !r.Unrest, 1 ) ) ?? MissionOps.Nearest( m, s,
                r => r.Own && !r.Unrest );
        op.Gather = pick?.System;
    }

    // A ship matches when it adds to a counter that is short.
    private static bool Matches(FleetOp op, AiShip s)
    {
        // && binds tighter than ||, so each unparenthesised pair is one term. Example: a ship
        // whose only value is bombardment matches only while Bombardment is negative.
        return ( op.Firepower < 0 && s.Armed ) ||
            ( op.AntiFighterFirepower < 0 &&
                ( s.HasFighters || s.AntiFighter ) ) ||
            op.AntiFighters < 0 && s.AntiFighter ||
            ( op.TroopCapacity < 0 &&
                ( s.TroopCarrier || s.ArmedTroopCarrier ) ) ||
            op.FighterCapacity < 0 && s.FighterCapacity > 0 ||
            op.Bombardment < 0 && s.Bombardment > 0 ||
            op.DeathStars < 0 && s.DeathStar ||
            op.Interdictors < 0 && s.Interdictor;
    }

    // Record which counters are short.
    private static void ShortBits(FleetOp op)
    {
        // Flags are only raised here. ShortBits runs only when Short is true, so a troop or
        // fighter shortfall is recorded only alongside some other shortfall.
        if (op.Firepower < 0)
            op.ShortFirepower = true;
        if (op.AntiFighterFirepower < 0)
            op.ShortAntiFighterFirepower = true;
        if (op.TroopCapacity < 0)
            op.ShortTroopCapacity = true;
        if (op.FighterCapacity < 0)
            op.ShortFighterCapacity = true;
        if (op.Bombardment < 0)
            op.ShortBombardment = true;
        if (op.Troops < 0)
            op.ShortTroops = true;
        if (op.Fighters < 0)
            op.ShortFighters = true;
        if (op.AntiFighters < 0)
            op.ShortAntiFighters = true;
        if (op.Interdictors < 0)
            op.ShortInterdictors = true;
    }

    // Fill shortfalls from free fleets nearest the theater.
    private static Command? ShortfallNear(
        WorldModel m, FleetOp op, Owner side )
    {
        // Without a theater there is no point to measure distance from.
        if (op.Theater is not AiSector s)
            return null;
        SectorRecord b = s.Sector.Definition;
        var fleets = new ListStack();
        // Free, undamaged, stationary own fleets are ranked by squared distance from the theater
        // sector's coordinates. Example: a fleet at (3, 4) with the sector at (0, 0) scores 25. A
        // fleet not at a star system scores 0.
        fleets.Push(new RankedList(m.FleetRecords()
                .Where(f => f.Own && f.Free && f.UndamagedShip &&
                    !f.Enroute)
                .Select(f => ( ( object )f, f.Location is StarSystem r
                    ? ( r.Definition.X - b.X) * (
                        r.Definition.X - b.X) +
                        ( r.Definition.Y - b.Y) *
                        ( r.Definition.Y - b.Y)
                    : 0 )),
            2, m.Rand));
        // Fleets are tried one at a time. The first fleet that gives at least one matching ship
        // produces the command, so one call moves ships out of only one fleet.
        while (fleets.Pick() is AiFleet from)
        {
            var ships = new List<AiShip>();
            bool against = false;
            foreach (AiShip t in m.ShipsOf(from)
                .Where(s => s.Free && !Unavailable(s)).ToList())
            {
                // Short is checked again before each ship because every Join shrinks the
                // shortfall. Once nothing is short the search ends, with or without a command.
                if (!Short(op))
                {
                    against = true;
                    break;
                }
                if (!Matches(op, t))
                    continue;
                Join(op, t);
                ships.Add(t);
            }
            // The ships are already joined when Move looks for a destination for their source
            // fleet.
            if (ships.Count > 0)
                return Move(m, op, from, ships, side);
            if (against)
                return null;
        }
        return null;
    }

    /// <summary>
    /// Second source: fleets held by some operation (not free) and not claimed, ranked by
    /// FleetMinList against this operation's entry. Join moves their ships over, and the old
    /// operation's RefreshMembers drops them because their key changed.
    /// </summary>
    private static Command? ShortfallAny(
        WorldModel m, FleetOp op, Owner side )
    {
        var stack = new ListStack();
        stack.Push(m.FleetMinList(op.Entry, f =>
            f.Own && f.UndamagedShip && !f.Claimed && !f.Free &&
            !f.Enroute, 1));
        while (stack.Pick() is AiFleet from)
        {
            var ships = new List<AiShip>();
            bool against = false;
            foreach (AiShip t in m.ShipsOf(from)
                .Where(s => !Unavailable(s) && !s.Free).ToList())
            {
                if (!Short(op))
                {
                    against = true;
                    break;
                }
                if (!Matches(op, t))
                    continue;
                // Another operation's flagship is not taken. FlagshipWanted makes NotFlagship true
                // for it, so that operation's Flagship step unmarks it and picks a replacement,
                // and the ship can be taken on a later pass.
                if (t.FlagshipMark)
                {
                    t.FlagshipWanted = true;
                    continue;
                }
                Join(op, t);
                ships.Add(t);
            }
            if (ships.Count > 0)
                return Move(m, op, from, ships, side);
            if (against)
                return null;
        }
        return null;
    }

    // Send home one ship the operation does not need.
    private static Command? Surplus(
        WorldModel m, FleetOp op, Owner side )
    {
        // Walks member ships in ref order and releases the first one the operation can spare.
        // Ships carrying own characters, unfinished or moving ships, and ships whose fleet is
        // claimed or stands in an enemy system are skipped.
        foreach (AiShip s in op.Ships.OrderBy(s => s.Ship.Ref).ToList())
        {
            AiFleet? from = s.Fleet is null ? null
                : m.FleetsById.GetValueOrDefault(s.Fleet.Ref);
            if (s.OwnCharacter || s.NotCompleted || s.Enroute ||
                from is not null &&
                ( ( m.Record(from.Location)?.Enemy ?? false ) || from.Claimed ))
                continue;
            // A ship is spared only if removing it keeps every counter at zero or above. Example:
            // with surplus Firepower 5, a ship with 8 stays, and a ship with 5 may go, leaving
            // exactly 0. Death star, interdictor and anti-fighter ships need at least one spare
            // unit of their kind.
            if (s.Firepower > op.Firepower ||
                s.AntiFighterFirepower > op.AntiFighterFirepower ||
                ( ( s.TroopCarrier || s.ArmedTroopCarrier ) &&
                    s.TroopCapacity > op.TroopCapacity ) ||
                ( s.FighterCapacity > 0 &&
                    s.FighterCapacity > op.FighterCapacity ) ||
                ( s.Bombardment > 0 &&
                    s.Bombardment > op.Bombardment ) ||
                ( s.DeathStar && op.DeathStars < 1 ) ||
                ( s.Interdictor && op.Interdictors < 1 ) ||
                ( s.AntiFighter && op.AntiFighters < 1 ))
                continue;
            // The flagship of a multi-ship operation is not released directly. FlagshipWanted lets
            // the final state choose another flagship first, and a later pass can release this
            // one.
            if (s == op.Flagship && op.Ships.Count > 1)
            {
                s.FlagshipWanted = true;
                continue;
            }
            Leave(op, s);
            // A ship with no recorded fleet has already left the operation here but gets no move
            // order.
            return from is null ? null
                : Move(m, op, from, new List<AiShip>(1) { s }, side);
        }
        return null;
    }

    /// <summary>
    /// Builds one MoveShipsCommand for the listed ships toward the destination chosen for their
    /// fleet. With no destination there is no command.
    /// </summary>
    private static Command? Move( WorldModel m, FleetOp op,
        AiFleet from, List<AiShip> ships, Owner side )
    {
        AiSystem? r = Destination(m, op, from);
        if (r is null)
            return null;
        return new Command(MoveShipsCommand, side)
        {
            Targets = ships.Select(s =>
                ( (GameObject)s.Ship, 0 )).ToList(),
            ArgRef = r.System
        };
    }

    /// <summary>
    /// Destination order: the base while not blockaded, then an own unblockaded key system ranked
    /// by gen cores, then one ranked by distance from the fleet, then the nearest own unblockaded
    /// system. There is no result without a usable base or a theater to search.
    /// </summary>
    private static AiSystem? Destination(
        WorldModel m, FleetOp op, AiFleet fleet )
    {
        if (m.Record(op.Base) is AiSystem o && !o.Blockade)
            return o;
        if (op.Theater is not AiSector s)
            return null;
        AiSystem? r = Pick(m.SystemList(s, r =>
            r.KeySystem && r.Own && !r.Blockade,
            r => r.GenCores, 2));
        r ??= Pick(m.SystemDistanceList( s, fleet.Fleet,
            r => r.Own && !r.Blockade, 2 )) ??
            MissionOps.Nearest(m, s, r => r.Own && !r.Blockade);
        return r;
    }

    /// <summary>
    /// Takes one system from a single ranked list through ListStack. Gives null when nothing is
    /// picked or the pick is not a system.
    /// </summary>
    private static AiSystem? Pick( RankedList list )
    {
        var stack = new ListStack();
        stack.Push(list);
        return stack.Pick() as AiSystem;
    }

    /// <summary>
    /// Ship counterpart of Pick, used by Flagship to take the best-ranked candidate in a fleet.
    /// </summary>
    internal static AiShip? PickShip( RankedList list )
    {
        var stack = new ListStack();
        stack.Push(list);
        return stack.Pick() as AiShip;
    }

    // ---------------------------------------------------------------
    // Mission requests (state 4)
    //
    // Requests the first mission kind the operation lacks, and asks
    // to retire the lowest-scoring mission of the first kind it holds
    // in excess.
    // ---------------------------------------------------------------
    private static void MissionRequests(
        FleetOp op, Owner side )
    {
        // Request fields are reset every pass, so only this pass's findings survive.
        // MissionRequested, raised below, is not reset here.
        op.RequestKind = 0;
        op.RequestSubtype = 0;
        op.RetireKey = 0;
        AiSector? s = op.Theater;
        if (s is null)
            return;
        // e is an enemy or neutral theater, a an enemy theater, q an enemy theater or enemy fleet.
        // ObjectOps counts attached missions by class index 0 to 3.
        bool e = s.Enemy || s.Neutral;
        bool a = s.Enemy;
        bool q = s.Enemy || s.EnemyFleet;
        int nc = op.ObjectOps(0);
        int rc = op.ObjectOps(1);
        int bc = op.ObjectOps(2);
        int mc = op.ObjectOps(3);
        // Each row gives a mission class and subtype, whether the operation lacks it, and whether
        // it holds too many. Example: in an enemy theater, bc of 1 makes the first row needed and
        // bc of 3 makes it extra. In a theater neither enemy nor neutral, any bc above 0 is extra.
        var classes = new (uint type, int subtype, bool need,
            bool extra)[]
        {
            (84u, 0, bc < 2 && e,
                bc > 2 || ( !e && bc > 0 )),
            (82u, 0, rc == 0,
                rc > 1),
            (105u, 0,
                mc == 0 && a,
                mc > 1 || ( !a && mc > 0 )),
            (side == Owner.Alliance
                ? 98u
                : 99u, 4,
                nc == 0 && q,
                nc > 1 || ( !q && nc > 0 ))
        };
        ( uint type, int subtype ) waste = default;
        bool has = false;
        // The first needed row becomes the request. The first row that is extra and not needed
        // becomes the class to trim.
        foreach (var (type, subtype, need, extra) in
            classes)
            if (need)
            {
                if (op.RequestKind == 0)
                {
                    op.RequestKind = ( int )type;
                    op.RequestSubtype = subtype;
                    op.MissionRequested = true;
                }
            }
            else if (extra && !has)
            {
                waste = (type, subtype);
                has = true;
            }
        // Note whether attached missions are complete and teamed.
        foreach (MissionOp m in op.MissionOps)
        {
            op.HasMissionOps = true;
            if (!m.TeamComplete || !m.DecoysDone)
                op.OpWithoutTeam = true;
            if (m.KeptMember)
                op.OpTeamed = true;
        }
        if (has)
        {
            // Among unretired missions of that class ordered by key, MinBy returns the first with
            // the lowest score, so ties go to the smallest key. Nothing is retired when none
            // match.
            MissionOp? retiree = op.MissionOps.Where(m => !m.Retired &&
                MissionOps.Matches(m.Class,
                    waste.type, waste.subtype))
                .OrderBy(m => m.Key).MinBy(MissionOps.Score);
            if (retiree is not null)
                op.RetireKey = retiree.Key;
        }
    }

    // ---------------------------------------------------------------
    // Status and goals
    // ---------------------------------------------------------------
    private static void Status( FleetOp op )
    {
        // These three flags are rebuilt each pass from the character operations. GeneralAtShip and
        // the team flags are only raised here.
        op.CharacterOpAttached = op.CharacterWaiting =
            op.CharacterAtShip = false;
        if (op.CharacterOps.Count == 0)
            return;
        op.CharacterOpAttached = op.HasCharacterOps = true;
        foreach (CharacterOp character in op.CharacterOps)
        {
            if (character.Waiting)
                op.CharacterWaiting = true;
            // A character at its ship with no kind issued sets CharacterAtShip. An issued general
            // at its ship sets GeneralAtShip instead, which the Conquer goal test in TaskStatus
            // reads.
            if (character.AtShip && !character.KindIssued)
                op.CharacterAtShip = true;
            else if (character.AtShip && character.KindIssued &&
                character.Type ==
                CharacterGeneral)
                op.GeneralAtShip = true;
            if (!character.Assigned)
                op.OpWithoutTeam = true;
            else
                op.OpTeamed = true;
        }
    }

    // ---------------------------------------------------------------
    // Character need (state 4)
    //
    // Requests a general, coordinator or commander the operation
    // lacks, or picks one it holds too many of to retire.
    // ---------------------------------------------------------------
    private static void CharacterRequests( FleetOp op )
    {
        // Counts characters by kind and chooses at most one request, in priority order. A general
        // comes first, for Site or Conquer tasks with troop capacity in an enemy theater.
        // Otherwise a coordinator is requested when the operation has fleets. Otherwise a
        // commander is requested when it has fighter capacity and faces an enemy or an enemy
        // fleet.
        int type = op.TaskKind;
        AiSector? s = op.Theater;
        int coordinator = op.CharacterOpCount(CharacterCoordinator);
        int general = op.CharacterOpCount(CharacterGeneral);
        int commander = op.CharacterOpCount(CharacterCommander);
        bool generalTask = type is TaskSite or TaskConquer;
        op.CharacterRequest = generalTask && general < 1 &&
            op.TroopCapacitySum > 0 && s is not null && s.Enemy
            ? CharacterGeneral
            : coordinator < 1 && op.Fleets.Count > 0
                ? CharacterCoordinator
                : commander < 1 && op.FighterCapacitySum > 0 &&
                    ( s is not null && s.Enemy || s is not null &&
                        s.EnemyFleet )
                    ? CharacterCommander
                    : 0;
        // RetireRequest is the first character whose kind is held in excess. Coordinators are in
        // excess at two, or at one with no fleets. Generals are in excess at more than one on
        // general tasks, or at any number otherwise. Every other kind is judged by the commander
        // count: more than one, or one with no fighter capacity. Example: with two coordinators,
        // the first listed coordinator is chosen.
        op.RetireRequest = op.CharacterOps.FirstOrDefault(c => c.Type switch
        {
            CharacterCoordinator => coordinator >= 2 ||
                op.Fleets.Count == 0 && coordinator >= 1,
            CharacterGeneral => generalTask ? general > 1 : general > 0,
            _ => commander > 1 ||
                op.FighterCapacitySum == 0 && commander > 0
        });
    }

    private static void Flagship(WorldModel m, FleetOp op)
    {
        // A flagship no longer keyed to the operation or listed in it is ignored.
        AiShip? f = op.Flagship;
        if (f is not null &&
            (f.OpKey != op.Key || !op.Ships.Contains(f)))
            f = null;
        // A flagship is kept only while a character operation is attached; otherwise the mark and
        // the flagship are cleared.
        if (!op.CharacterOpAttached)
        {
            if (f is not null)
                f.FlagshipMark = false;
            op.Flagship = null;
            return;
        }
        // A marked flagship that no step asked for is kept, or upgraded within its own fleet to an
        // armed, available ship with higher shield recharge. An unarmed flagship is replaced by
        // any armed candidate.
        if (f is not null && f.FlagshipMark)
        {
            if (!f.FlagshipWanted)
            {
                AiFleet? z = f.Fleet is null ? null
                    : m.FleetsById.GetValueOrDefault(f.Fleet.Ref);
                if (!f.Enroute && z is not null &&
                    op.Fleets.Contains(z))
                {
                    AiShip? b = PickShip(m.ShipList(z,
                        s => s.Own && s.Armed && !NotFlagship(s),
                        s => s.ShieldRecharge, 1));
                    if (b is not null && !ReferenceEquals(b, f) &&
                        (b.ShieldRecharge > f.ShieldRecharge ||
                        !f.Armed))
                    {
                        f.FlagshipMark = false;
                        op.Flagship = f = b;
                    }
                }
                // Wanted flags on all member ships are cleared once a flagship is settled, so
                // requests from Surplus and ShortfallAny last one pass.
                f.FlagshipMark = true;
                foreach (var s in op.Ships) s.FlagshipWanted = false;
                return;
            }
            // Reaching here means the flagship was wanted elsewhere, so it loses its mark and a
            // new one is chosen across all fleets.
            f.FlagshipMark = false;
        }
        // Takes each fleet's best candidate and keeps the one with the highest shield recharge.
        // The comparison starts from 0, so a candidate with zero recharge is never chosen. Ships
        // flagged FlagshipWanted are excluded by NotFlagship, so the old flagship cannot be picked
        // back.
        AiShip? p = null;
        foreach (AiFleet z in op.Fleets)
        {
            AiShip? b = PickShip(m.ShipList(z, s => s.Own && !NotFlagship(s),
                s => s.ShieldRecharge, 1));
            if (b is not null && b.ShieldRecharge > ( p?.ShieldRecharge ?? 0 ))
                p = b;
        }
        op.Flagship = p;
        if (p is not null)
            p.FlagshipMark = true;
        foreach (var s in op.Ships)
            s.FlagshipWanted = false;
    }

    /// <summary>
    /// Ships that cannot serve as flagship: wanted by another step, damaged, unfinished or moving.
    /// </summary>
    private static bool NotFlagship( AiShip s ) =>
        s.FlagshipWanted || s.DamagedStopped || s.NotCompleted ||
        s.DamagedMoving || s.Enroute;

    // ---------------------------------------------------------------
    // State 5: one-command task machine
    // ---------------------------------------------------------------
    static ( Command? command, bool advance ) Machine( GameState game,
        WorldModel m, FleetOp op, FleetTask task, Owner side )
    {
        // task.State drives one step per call. The default case restarts at 1 within the same
        // call, which covers a fresh task at 0 as well as a finished pass.
        switch (task.State)
        {
        case 1: // clear theater marks and re-mark the member fleets' claims
        {
            // Clearing all theater claim marks and re-marking from the fleets' current claims
            // removes marks left by fleets that lost or finished their claims.
            AiSector? reset = op.Theater;
            if (reset is not null)
                foreach (AiSystem system in reset.Systems)
                    system.ClearClaimMarks();
            foreach (AiFleet fleet in op.Fleets)
            {
                if (m.Record(fleet.Target) is AiSystem target &&
                    fleet.Claimed)
                    Mark(target, MarkPriority.First(c =>
                        HasClaim(fleet, c)));
            }
            task.State = 2;
            return ( null, false );
        }
        case 2:
            // Without a base the loading steps are skipped and the machine goes straight to
            // picking a fleet.
            task.State = Base(m, op, task) ? 3 : 5;
            return ( null, false );
        case 3:
            task.State = 4;
            // Raid, Explore and Hold unload troops at own systems; the other tasks load troops at
            // the base.
            return ( task.Type <= TaskHold
                ? TroopUnload(m, op, side)
                : TroopsIntoFleets(m, op, task, side), false );
        case 4:
            task.State = 5;
            return ( FightersIntoFleets(m, op, side), false );
        case 5:
        {
            // Round-robin from the fleet saved in Start: takes the first fleet free to act and
            // saves the one after it for the next pass. Example: with 3 fleets and Start at index
            // 1, choosing index 2 saves index 0. Choosing index 0 would make next equal start, so
            // Start is cleared and the next pass begins at index 0.
            int n = op.Fleets.Count;
            AiFleet? first = task.Start;
            int start = first is not null && op.Fleets.Contains(first)
                ? op.Fleets.IndexOf(first) : 0;
            task.Start = null;
            for (int i = 0; i < n; i++)
            {
                AiFleet f = op.Fleets[( start + i ) % n];
                if (f.Claimed || f.DamagedStopped || f.DamagedMoving ||
                    f.EnrouteShip || f.Enroute)
                    continue;
                task.Fleet = f;
                int next = ( start + i + 1 ) % n;
                if (next != start)
                    task.Start = op.Fleets[next];
                task.State = 6;
                return ( null, false );
            }
            // No member fleet can act, so the machine goes straight to striking.
            task.State = 14;
            return ( null, false );
        }
        case 6:
        {
            bool leader = false;
            Command? waiting = null;
            // Leader handling needs a flagship of ship family 20 to 27 inside the chosen fleet.
            if (op.Flagship is AiShip f &&
                Family.Of(f.Ship.Type) is >= 20u and < 28u &&
                task.Fleet is AiFleet z &&
                m.ShipsOf(z).Contains(f))
            {
                // A character already at the flagship makes this fleet the leader, which skips
                // target choice.
                if (op.CharacterAtShip)
                    leader = true;
                else if (op.CharacterWaiting &&
                    op.Gather is StarSystem s &&
                    m.Record(s) is AiSystem r && !r.Blockade)
                {
                    // A fleet already waiting at the gather point needs no order.
                    if (ReferenceEquals(z.Location, s)) { task.State = 14; return ( null, false ); }
                    // Sends the flagship's fleet to the unblockaded gather point and marks it
                    // leader.
                    waiting = new Command(TransferCommand,
                        side)
                    {
                        Targets = new() { ( z.Fleet, 0 ) },
                        ArgRef = s
                    };
                    leader = true;
                }
            }
            // Otherwise the fleet may drop off characters at its system; this can still be null.
            if (waiting is null)
                waiting = Characters(m, op, task, side);
            // Leaders go straight to striking; other fleets try the target steps.
            task.State = leader ? 14 : 7;
            return ( waiting, false );
        }
        // Target steps try attack, assault, move and bombard in that order. The first claim jumps
        // to 13, and no claim at all ends in regroup. The state numbers are not in step order: 8
        // falls to 10, and 10 falls to 9.
        case 7:
            task.State = Attack(m, op, task) ? 13 : 8;
            return ( null, false );
        case 8:
            task.State = Assault(m, op, task) ? 13 : 10;
            return ( null, false );
        case 10:
            task.State = MoveTarget(m, op, task) ? 13 : 9;
            return ( null, false );
        case 9:
            task.State = Bombard(m, op, task) ? 13 : 12;
            return ( null, false );
        case 12:
            task.State = 14;
            return ( Regroup(m, op, task, side), false );
        case 13:
            task.State = 14;
            // Sends the chosen fleet to the system it has just claimed. A fleet with no target, or
            // already there, yields no command, but the machine still moves on to striking.
            return ( task.Fleet is AiFleet f2 &&
                    f2.Target is StarSystem r2 && !ReferenceEquals(r2, f2.Location)
                    ? new Command(TransferCommand, side)
                    {
                        Targets = new() { ( f2.Fleet, 0 ) },
                        ArgRef = r2
                    }
                : null, false );
        case 14:
        {
            // Strike may take several calls. Only when it advances does the task return to 0,
            // which the default case turns into a new pass at state 1.
            var result = Strike(m, op, task, side);
            if (result.advance)
                task.State = 0;
            return result;
        }
        default:
            task.State = 1;
            return Machine(game, m, op, task, side);
        }
    }

    // ---------------------------------------------------------------
    // Base
    //
    // Keeps an owned, unblockaded base, else picks a key system, any
    // own system, or the nearest own system in the theater, ranked
    // by troop surplus for troop tasks and by fighter balance for
    // the others.
    // ---------------------------------------------------------------
    static bool Base( WorldModel m, FleetOp op, FleetTask task )
    {
        // With no theater no base is chosen and the machine skips loading.
        if (op.Theater is not AiSector b)
            return false;
        // Site, Expand and Conquer rank candidates by troop surplus and set assault or defence
        // base flags. The other tasks rank by fighter balance.
        if (task.Type >= TaskSite)
        {
            if (m.Record(op.Base) is AiSystem r)
            {
                if (r.Own && !r.Blockade)
                {
                    BaseMarks(m, r, task.Type);
                    return true;
                }
                // A lost base has its base flags cleared before a new one is chosen; for site
                // tasks DefenseBase is left as it was.
                if (task.Type == TaskSite)
                    r.AssaultBase = r.Base = false;
                else
                {
                    r.AssaultBase = r.DefenseBase = r.Base = false;
                }
                m.DirtySystem(r);
                op.Base = null;
            }
            // Systems already flagged Base are excluded. Key systems come first, then any own
            // unblockaded system, then the nearest one.
            AiSystem? e = Pick(m.SystemList(b, r =>
                    r.KeySystem && r.Own && !r.Blockade && !r.Base,
                r => r.TroopSurplus, 1)) ??
                Pick(m.SystemList(b, r =>
                    r.Own && !r.Blockade && !r.Base,
                r => r.TroopSurplus, 1)) ??
                MissionOps.Nearest( m, b, r =>
                    r.Own && !r.Blockade && !r.Base );
            op.Base = e?.System;
            if (e is null)
                return false;
            // always forces the marks even if the new base already carries them.
            BaseMarks(m, e, task.Type, true);
            return true;
        }
        // The current base is kept if it is owned and unblockaded and, when the theater sector
        // reports KeySystem, only if the base is a key system too.
        if (m.Record(op.Base) is AiSystem a && a.Own &&
            !a.Blockade &&
            (!b.KeySystem || a.KeySystem))
        {
            a.ClearBaseMarks();
            return true;
        }
        AiSystem? c = Pick(m.SystemList(b, a => a.KeySystem &&
            a.Own && !a.Blockade && !a.Base, a => a.FighterBalance, 1)) ??
            Pick(m.SystemList(b, a => a.Own && !a.Blockade && !a.Base,
                a => a.FighterBalance, 1)) ??
            MissionOps.Nearest(m, b, a => a.Own && !a.Blockade && !a.Base);
        // The old base is unmarked before the new choice replaces it. If nothing is found, the
        // operation is left with no base and loading is skipped.
        m.Record(op.Base)?.MarkBase(false);
        op.Base = c?.System;
        if (c is null)
            return false;
        c.ClearBaseMarks();
        c.MarkBase(true);
        return true;
    }

    private static void BaseMarks(
        WorldModel m, AiSystem b, int type, bool always = false )
    {
        // Without always, a base that already has the flag for this task type is left alone.
        if (!always && ( type == TaskExpand
                ? b.DefenseBase : b.AssaultBase ))
            return;
        // Expand makes a defence base and drops the assault flag, and Conquer does the opposite.
        // Site sets the assault flag and leaves DefenseBase as it is.
        if (type == TaskExpand)
            b.AssaultBase = false;
        if (type == TaskConquer)
            b.DefenseBase = false;
        if (type == TaskExpand)
            b.Base = b.DefenseBase = true;
        else
            b.Base = b.AssaultBase = true;
        m.DirtySystem(b);
    }

    // Returns the base while the member fleets have more fighter room
    // than the base holds fighters.
    internal static StarSystem? FighterNeed( WorldModel m, FleetOp op )
    {
        // Sums the fighter room of every fleet keyed to this operation and subtracts the fighters
        // at the base. Example: rooms 6 and 4 against 7 fighters at the base give 3, so the base
        // is returned. With 10 or more fighters there the result is null.
        op.FighterNeed = 0;
        if (m.Record(op.Base) is not AiSystem b || b.Blockade)
            return null;
        // Members reads the model's fleet records by key, so it can include fleets that are not in
        // op.Fleets.
        op.FighterNeed = Members( m, op, f => f.Own,
            f => f.FighterRoom, 1 ).Entries.Sum(e => e.Item2) - b.Fighters;
        return op.FighterNeed > 0 ? op.Base : null;
    }

    // ---------------------------------------------------------------
    // Loading and unloading at the base
    // ---------------------------------------------------------------
    static RankedList Members( WorldModel m, FleetOp op,
        Func<AiFleet, bool> pass, Func<AiFleet, int> value, int dir ) =>
        new RankedList( m.FleetRecords().Where( f => f.OpKey == op.Key )
            .Where( pass ).Select( f => ( ( object )f, value( f ) ) ),
            dir, m.Rand );

    private static Command? TroopUnload( WorldModel m, FleetOp op,
        Owner side )
    {
        // Fleets holding troops, ranked by usable troops. The first one standing at an own system
        // with troops aboard gets a transfer of those troops to that system; fleets elsewhere are
        // skipped.
        var stack = new ListStack();
        stack.Push( Members( m, op, f => f.Own && f.HasTroops &&
            !f.Claimed && !f.Enroute, f => f.UsableTroops, 1 ) );
        while ( stack.Pick() is AiFleet f )
        {
            if (m.Record(f.Location) is not AiSystem r || !r.Own)
                continue;
            var list = m.TroopsAboard(f,
                s => s.Own && !s.Free && !s.Enroute);
            if (list.Count > 0)
                return new Command( TransferCommand, side )
                    { Targets = list.Select( x => ( x, 0 ) ).ToList(),
                        ArgRef = f.Location };
        }
        return null;
    }

    private static Command? TroopsIntoFleets( WorldModel m,
        FleetOp op, FleetTask task, Owner side )
    {
        // Loading needs a known base with spare troops.
        AiSystem? r = m.Record(op.Base);
        if (r is null || r.TroopSurplus <= 0)
            return null;
        // Catalogue lookups fall back to Product.None for unlisted types, so the sort never reads
        // a null product.
        Product Stats( GameObject t ) => m.Catalogue[t.Type] ?? Product.None;
        var fleets = new ListStack();
        fleets.Push( Members( m, op, f => f.Own && !f.Enroute,
            f => f.TroopRoom, 1 ) );
        while ( fleets.Pick() is AiFleet a )
        {
            // Only fleets standing at the base can load. The first such fleet decides the result,
            // even if nothing fits it.
            if ( !ReferenceEquals( a.Location, op.Base ) )
                continue;
            // Example: a fleet with room 5 at a base with surplus 3 takes the 3 best troops there.
            // Expand ranks troops by anti-fighter firepower first; other tasks rank by firepower.
            int cap = Math.Min( a.TroopRoom, r.TroopSurplus );
            var list = m.Contents( op.Base! )
                .Where( x => Family.IsTroop( x.Type ) && m.Usable( x ) &&
                    m.See( x ).Owner == m.Side );
            list = task.Type != TaskExpand
                ? list.OrderByDescending( t => Stats( t ).Firepower )
                : list.OrderByDescending( t => Stats( t ).AntiFighterFirepower )
                    .ThenByDescending( t => Stats( t ).Firepower );
            var take = list.Take( Math.Max( 0, cap ) ).ToList();
            return take.Count == 0 ? null : new Command( TransferCommand, side )
                { Targets = take.Select( x=> ( x, 0 ) ).ToList(), ArgRef = a.Fleet };
        }
        return null;
    }

    private static Command? FightersIntoFleets( WorldModel m,
        FleetOp op, Owner side )
    {
        AiSystem? r = m.Record(op.Base);
        // Loading fighters needs a known base with usable fighters.
        if (r is null || r.UsableFighters <= 0)
            return null;
        var fleets = new ListStack();
        fleets.Push( Members( m, op, f => f.Own && !f.Enroute,
            f => f.FighterRoom, 1 ) );
        while ( fleets.Pick() is AiFleet a )
        {
            if ( !ReferenceEquals( a.Location, op.Base ) ||
                a.FighterRoom < 1 )
                continue;
            // Fighters here are objects at the base in families 28 to 31 that are usable and seen
            // as this side's. Each fleet's take is capped by both its room and the base's usable
            // fighters.
            var go = m.Contents( op.Base! ).Where( x =>
            {
                uint f = Family.Of( x.Type );
                return f is >= 28u and < 32u &&
                    m.Usable( x ) && m.See( x ).Owner == m.Side;
            } ).Take( Math.Min( a.FighterRoom, r.UsableFighters ) )
                .ToList();
            return go.Count == 0 ? null : new Command( TransferCommand, side )
                { Targets = go.Select( x => ( x, 0 ) ).ToList(), ArgRef = a.Fleet };
        }
        return null;
    }

    private static Command? Characters( WorldModel m, FleetOp op, FleetTask task,
        Owner side )
    {
        // Applies only to a chosen fleet carrying an own character and standing still at an own
        // system.
        if ( task.Fleet is not AiFleet f || !f.OwnCharacter ||
            f.Enroute || m.Record(f.Location) is not AiSystem r ||
            !r.Own )
            return null;
        var targets = new List<GameObject>();
        bool any = false;
        // Collects usable objects of family 48 to 63 aboard ships with own or captured characters,
        // when the model knows them as agents. A transfer to the fleet's system is made only if at
        // least one own agent is not tied to this operation's character operations. In that case
        // every collected agent goes.
        foreach ( AiShip s in m.ShipsOf( f )
            .Where( s => !s.Enroute &&
                ( s.OwnCharacter || s.EnemyCaptured ) ) )
        {
            foreach ( GameObject x in m.Contents( s.Ship ).Where( x =>
            {
                uint w = Family.Of( x.Type );
                return w is >= 48u and < 64u &&
                    m.Usable( x );
            } ) )
            {
                if ( !m.Agents.TryGetValue( x.Ref, out AiAgent? a ) )
                    continue;
                targets.Add( x );
                if ( a.Own && ( a.CharacterOpKey == 0 ||
                    op.CharacterOps.All( c => c.Key !=
                        a.CharacterOpKey ) ) )
                    any = true;
            }
        }
        return any ? new Command( TransferCommand, side )
            { Targets = targets.Select( x => ( x, 0 ) ).ToList(), ArgRef = f.Location } : null;
    }

    // ---------------------------------------------------------------
    // Claims and target choice
    //
    // Each step picks one target system for the current fleet and
    // claims it; marks keep other fleets from claiming it again.
    // ---------------------------------------------------------------
    private static bool HasClaim( AiFleet f, ClaimKind claim )
    {
        switch (claim)
        {
        case ClaimKind.Attack: return f.AttackClaim;
        case ClaimKind.Assault: return f.AssaultClaim;
        case ClaimKind.Bombard: return f.BombardClaim;
        default: return f.MoveClaim;
        }
    }

    private static void Mark( AiSystem s, ClaimKind claim )
    {
        switch (claim)
        {
        case ClaimKind.Attack: s.AttackMark = true; break;
        case ClaimKind.Assault: s.AssaultMark = true; break;
        case ClaimKind.Bombard: s.BombardMark = true; break;
        default: s.MoveMark = true; break;
        }
    }

    /// <summary>
    /// Marks the system, sets the fleet's claim flag, keys the fleet to this operation and sets its
    /// target; Strike acts on all of these later.
    /// </summary>
    private static void Claim( FleetOp op, AiFleet f,
        AiSystem s, ClaimKind claim )
    {
        Mark(s, claim);
        switch (claim)
        {
        case ClaimKind.Attack: f.AttackClaim = true; break;
        case ClaimKind.Assault: f.AssaultClaim = true; break;
        case ClaimKind.Bombard: f.BombardClaim = true; break;
        default: f.MoveClaim = true; break;
        }
        f.OpKey = op.Key;
        f.Target = s.System;
    }

    /// <summary>
    /// Clears every claim flag and the target but leaves system marks, which Machine state 1
    /// rebuilds.
    /// </summary>
    private static void DropClaim( WorldModel m, AiFleet f )
    {
        f.ClearClaims();
        f.Target = null;
    }

    private static AiSystem? FirstPassing( WorldModel m,
        Func<AiSystem, bool> check, params RankedList[] lists )
    {
        // Lists are pushed in argument order and picked through ListStack. The first picked system
        // that passes check is returned.
        var stack = new ListStack();
        foreach (RankedList l in lists)
            stack.Push( l );
        while ( stack.Pick() is AiSystem r )
            if ( check( r ) )
                return r;
        return null;
    }

    private static bool Attack( WorldModel m, FleetOp op, FleetTask task )
    {
        if ( task.Fleet is not AiFleet f || op.Theater is not AiSector s )
            return false;
        AiSystem? r = null;
        // A site task first tries its own site when an enemy fleet is there. Armed fleets then try
        // enemy-fleet systems ranked by enemy firepower. Raid and Explore fleets with anti-fighter
        // power may also take enemy systems with fighters.
        if ( f.Firepower > 0 && task.Type == TaskSite &&
            m.Record( task.Site ) is AiSystem t && t.EnemyFleet &&
            AttackCheck( m, f, t ) )
            r = t;
        r ??= f.Firepower > 0
            ? FirstPassing( m, x => AttackCheck( m, f, x ),
                m.SystemList( s, r => r.EnemyFleet && !r.AttackMark,
                    r => r.EnemyFirepower, 1 ) )
            : null;
        r ??= task.Type <= TaskExplore &&
            f.AntiFighterFirepower > 0
            ? FirstPassing( m, x => AttackCheck( m, f, x ),
                m.SystemList( s, r => r.EnemyFighters && r.Enemy &&
                    !r.AttackMark, r => r.FighterAntiFighterFirepower, 1 ) )
            : null;
        if ( r is null )
            return false;
        // Explore records the attacked system as visited, so Unvisited and Fallback skip it later.
        if (task.Type == TaskExplore)
            task.Visited.Add(r.System);
        Claim( op, f, r, ClaimKind.Attack );
        return true;
    }

    /// <summary>
    /// An enemy fleet counts as a mark, which keeps assault and bombard away from systems holding
    /// enemy ships.
    /// </summary>
    internal static bool Marked( AiSystem r ) =>
        r.AttackMark || r.AssaultMark || r.EnemyFleet;

    internal static bool MarkedAny( AiSystem r ) =>
        r.AttackMark || r.AssaultMark || r.BombardMark || r.EnemyFleet;

    private static bool Assault( WorldModel m, FleetOp op, FleetTask task )
    {
        // Assault needs a chosen fleet, a theater and usable troops; only Site and Conquer look
        // for targets.
        if ( task.Fleet is not AiFleet f || op.Theater is not AiSector s ||
            f.UsableTroops <= 0 )
            return false;
        AiSystem? target = null;
        if ( task.Type == TaskSite )
        {
            if ( m.Record( task.Site ) is AiSystem t &&
                AssaultCheck( m, f, t ) )
                target = t;
        }
        else if ( task.Type == TaskConquer )
        {
            // Conquer prefers systems with victory characters when the theater has any. It then
            // falls back to lists ranked by producer maintenance and by unrest troops.
            if ( s.VictoryCharacters > 0 )
                target = FirstPassing( m, x => AssaultCheck( m, f, x ),
                    m.SystemList( s, r => r.Enemy && !Marked( r ),
                        r => r.VictoryCharacters, 1 ) );
            target ??= FirstPassing( m, x => AssaultCheck( m, f, x ),
                m.SystemList( s, r => r.Enemy && !Marked( r ),
                    r => r.ProducerMaintenance, 1 ),
                m.SystemList( s, r => r.Enemy && r.OwnedOrPopulated &&
                    !Marked( r ), r => r.UnrestTroops, 2 ) );
        }
        if ( target is null )
            return false;
        Claim( op, f, target, ClaimKind.Assault );
        return true;
    }

    private static bool Bombard( WorldModel m, FleetOp op, FleetTask task )
    {
        // Explore and Site never bombard, and the fleet needs bombardment of at least 1.
        if ( task.Fleet is not AiFleet f || op.Theater is not AiSector s ||
            task.Type is TaskExplore or TaskSite || f.Bombardment < 1 )
            return false;
        // open accepts unmarked enemy systems; Expand and Conquer also require the system to be
        // owned or populated.
        bool open( AiSystem r ) => r.Enemy &&
            ( task.Type is not ( TaskExpand or TaskConquer ) ||
                r.OwnedOrPopulated ) &&
            !MarkedAny( r );
        RankedList[] lists = task.Type switch
        {
            TaskRaid => new RankedList[]
            {
                m.SystemList( s, open, r => r.GenCoreStrength, 2 ),
                m.SystemList( s, open, r => r.ProducerMaintenance, 1 ),
                m.SystemList( s, open, r => r.Support, 1 )
            },
            TaskHold => new RankedList[]
            {
                m.SystemList( s, open, r => r.GenCoreStrength, 2 ),
                m.SystemList( s, open, r => r.Troops, 1 )
            },
            _ => new RankedList[]
            {
                m.SystemList( s, open, r => r.GenCoreStrength, 2 ),
                m.SystemList( s, open, r => r.ProducerMaintenance, 1 )
            }
        };
        // A system is taken only when BombardType returns a command for it.
        AiSystem? target = FirstPassing( m, x => BombardType( m, f, x ) != 0,
            lists );
        if ( target is null )
            return false;
        Claim( op, f, target, ClaimKind.Bombard );
        return true;
    }

    private static bool MoveTarget( WorldModel m, FleetOp op, FleetTask task )
    {
        // Only Expand moves into empty neutral systems, ranked by free energy, and only with at
        // least one troop to land.
        if ( task.Type != TaskExpand ||
            task.Fleet is not AiFleet f || op.Theater is not AiSector s ||
            f.UsableTroops < 1 )
            return false;
        AiSystem? r = FirstPassing( m, x => MoveCheck( f, x ),
            m.SystemList( s, r => r.Neutral && !r.Populated &&
                !r.EnemyFleet && !r.AttackMark, r => r.FreeEnergy, 1 ) );
        if ( r is null )
            return false;
        Claim( op, f, r, ClaimKind.Move );
        return true;
    }

    /// <summary>
    /// The target must be empty of owners, population and enemy fleets, and the fleet must still
    /// hold a usable troop; Strike checks this again on arrival.
    /// </summary>
    private static bool MoveCheck( AiFleet f, AiSystem s ) =>
        !s.OwnedOrPopulated && !s.Own && !s.Enemy && !s.EnemyFleet &&
            f.UsableTroops > 0;

    // ---------------------------------------------------------------
    // Regroup
    //
    // A fleet without a target joins the nearest other member fleet
    // that is not facing an enemy fleet; failing that it goes to a
    // fallback system.
    // ---------------------------------------------------------------
    private static Command? Regroup( WorldModel m, FleetOp op,
        FleetTask task, Owner side )
    {
        // Regroup needs a chosen fleet.
        if ( task.Fleet is not AiFleet f )
            return null;
        AiSystem? z;
        // With two or more fleets, member fleets are ranked by squared distance from this fleet.
        // It joins the first other fleet standing in a known system without an enemy fleet.
        if (op.Fleets.Count >= 2)
        {
            StarSystem? at = f.Location;
            var stack = new ListStack();
            stack.Push(new RankedList(
                m.FleetRecords().Where(o => o.OpKey == op.Key &&
                    o.Own && !o.Claimed && !o.Enroute)
                    .Select(o => ((object)o,
                        o.Location is StarSystem r && at is not null
                        ? (r.Definition.X - at.Definition.X) *
                            (r.Definition.X - at.Definition.X) +
                            (r.Definition.Y - at.Definition.Y) *
                            (r.Definition.Y - at.Definition.Y)
                        : 0)), 2, m.Rand));
            while (stack.Pick() is AiFleet go)
                if (!ReferenceEquals(go, f) &&
                    m.Record(go.Location) is AiSystem r && !r.EnemyFleet)
                    return new Command(TransferCommand, side)
                        { Targets = new() { (f.Fleet, 0) }, ArgRef = go.Fleet };
        }
        // With no partner found, or a single fleet, the fleet heads for the fallback system.
        z = Fallback(m, op, task, f);
        // A fleet already standing in its fallback system is left there.
        return z is null || ReferenceEquals(z.System, f.Location) ? null
            : new Command(TransferCommand, side)
            { Targets = new() { ( f.Fleet, 0 ) }, ArgRef = z.System };
    }

    private static AiSystem? Fallback( WorldModel m, FleetOp op,
        FleetTask task, AiFleet f )
    {
        if ( op.Theater is not AiSector s )
            return null;
        int type = task.Type;
        AiSystem? z = null;
        // Roaming is allowed only for a lone fleet on Raid, Explore, Expand or Conquer with no
        // ships under way. Expand and Conquer also need no base. Explore and Conquer need the
        // fleet to match the model's best firepower and anti-fighter firepower.
        bool roam = type is TaskRaid or TaskExplore or TaskExpand or TaskConquer &&
            op.Fleets.Count == 1 && !f.EnrouteShip &&
            !f.AboardEnroute &&
            ( type is not ( TaskExpand or TaskConquer ) ||
                op.Base is null ) &&
            ( type is not ( TaskExplore or TaskConquer ) ||
                m.BestArmedFirepower <= f.Firepower &&
                m.BestAntiFighterFirepower <= f.AntiFighterFirepower );
        if ( roam )
        {
            // Explore roams to the next unvisited system and records it; Raid uses a days list,
            // Expand a random unexplored system, and Conquer a random one.
            if (type == TaskExplore)
            {
                z = Unvisited(m, task, s);
                if (z is not null)
                    task.Visited.Add(z.System);
            }
            else
            {
                z = Pick(type == TaskRaid
                    ? m.SystemDaysList(s, r => !r.Own && !r.EnemyFleet &&
                        !r.AttackMark && !r.AssaultMark &&
                        !r.BombardMark, 1)
                    : type == TaskExpand
                        ? m.SystemRandomList(s, r =>
                            !r.Explored && !r.Own && !r.EnemyFleet &&
                            !r.AttackMark && !r.AssaultMark &&
                            !r.BombardMark, 1)
                        : m.SystemRandomList(s, r =>
                        !r.Own && !r.EnemyFleet && !r.AttackMark &&
                        !r.AssaultMark && !r.BombardMark, 1));
            }
        }
        // Site tasks may fall back into blockaded systems; the others skip them.
        bool blocked( AiSystem r ) => type != TaskSite && r.Blockade;
        // Fallback order after roaming: the base, then an own key system ranked by gen cores, then
        // an own system with all five roles ranked by producer maintenance.
        if ( z is null && m.Record( op.Base ) is AiSystem home &&
            ( type == TaskSite || !home.Blockade ) )
            z = home;
        z ??= Pick( m.SystemList( s, r => r.KeySystem && r.Own && !blocked( r ),
            r => r.GenCores, 2 ) );
        z ??= Pick( m.SystemList( s, r => r.ShipyardRole && r.TrainingRole
            && r.ConstructionRole && r.MineRole && r.DefenceRole
            && r.Own && !blocked( r ), r => r.ProducerMaintenance, 1 ) );
        // Last resort for a fleet standing in an enemy system: the closest system with no enemy
        // and no enemy fleet.
        if ( z is null && m.Record( f.Location ) is AiSystem here && here.Enemy )
            z = Pick( m.SystemDistanceList( s, f.Fleet,
                r => !r.Enemy && !r.EnemyFleet, 2 ) );
        return z;
    }

    // ---------------------------------------------------------------
    // Strike
    //
    // Each member fleet that has reached its claimed target gets its
    // own command, one per update, resuming at the next fleet.
    // ---------------------------------------------------------------
    internal static ( Command? command, bool advance ) Strike(
        WorldModel m, FleetOp op, FleetTask task, Owner side )
    {
        // Resumes at the fleet whose ref was saved in task.Strike. A missing ref gives index -1,
        // and the walk restarts at 0.
        int i = Math.Max( 0,
            op.Fleets.FindIndex( f => f.Fleet.Ref == task.Strike ) );
        while ( i < op.Fleets.Count )
        {
            Command? command = Strike( m, op.Fleets[i], side );
            if ( command is null )
            {
                i++;
                continue;
            }
            // Example: with 3 fleets, a command from index 1 saves fleet 2's ref and returns
            // advance false. A command from index 2 clears the ref and advances.
            bool advance = i + 1 == op.Fleets.Count;
            task.Strike = advance ? null : op.Fleets[i + 1].Fleet.Ref;
            return ( command, advance );
        }
        // No fleet from the resume point onward produced a command, so the strike round ends.
        task.Strike = null;
        return ( null, true );
    }

    private static Command? Strike( WorldModel m, AiFleet f, Owner side )
    {
        // Replaced records, unclaimed fleets and moving fleets get no order and keep their state.
        if ( m.FleetsById.GetValueOrDefault( f.Fleet.Ref ) != f ||
            !f.Claimed || f.Enroute )
            return null;
        // A claimed fleet that is not standing at its target loses the claim.
        if ( f.Target is null || f.Location != f.Target ||
            m.Record( f.Target ) is not AiSystem r )
        {
            DropClaim( m, f );
            return null;
        }
        // A fleet with a death star, at a system with victory characters, uses DeathStarCommand
        // for assault and bombard claims.
        bool useDeathStar = f.DeathStar && r.VictoryCharacters >= 1;
        int t = 0;
        // An attack claim never makes a command here. It is kept while AttackCheck still holds,
        // and dropped when the check fails because t stays 0.
        if ( f.AttackClaim )
        {
            if ( AttackCheck( m, f, r ) )
                return null;
        }
        else if ( f.AssaultClaim )
            t = useDeathStar ? DeathStarCommand
                : AssaultCheck( m, f, r )
                    ? AssaultCommand
                    : BombardType( m, f, r );
        else if ( f.BombardClaim )
            t = useDeathStar
                ? DeathStarCommand
                : BombardType( m, f, r );
        else if ( MoveCheck( f, r ) )
        {
            // A move claim lands the first usable troop found aboard, scanning ships in ref order.
            // With none, nothing is sent and the claim is kept.
            GameObject? z = m.ShipsOf( f ).OrderBy( x => x.Ship.Ref )
                .Where( x => x.UsableTroops > 0 )
                .Select( x => m.Contents( x.Ship ).FirstOrDefault(
                    t => Family.IsTroop( t.Type ) && m.Usable( t ) ) )
                .FirstOrDefault( t => t is not null );
            return z is null ? null : new Command( TransferCommand, side )
                { Targets = new() { ( z, 0 ) }, ArgRef = r.System };
        }
        // No command type could be chosen, so the claim is released.
        if ( t == 0 )
        {
            DropClaim( m, f );
            return null;
        }
        return new Command( t, side )
            { Targets = new() { ( f.Fleet, 0 ) }, ArgRef = r.System };
    }

    private static bool AttackCheck( WorldModel m, AiFleet f, AiSystem s )
    {
        // Adds up what the fleet would face: the enemy fleet's figures when one is present, plus
        // the system's fighter figures when the system is enemy.
        bool fl = s.EnemyFleet;
        bool en = s.Enemy;
        int fp = ( fl ? s.EnemyFirepower : 0 ) +
            ( en ? s.FighterFirepower : 0 );
        int af = ( fl ? s.EnemyAntiFighterFirepower : 0 ) +
            ( en ? s.FighterAntiFighterFirepower : 0 );
        int fc = ( fl ? s.EnemyFleetFighters : 0 ) + (en ? s.Fighters : 0);
        // Fails unless there is something to fight and the fleet has more than 120 percent of it.
        // Example: fp 10 gives 12, so fleet firepower 13 passes and 12 fails. With no enemy
        // fighters that is enough. Otherwise the fleet needs more anti-fighter power than af, plus
        // strictly more fighters when either side has a death star, or else anti-fighter ships or
        // at least as many fighters.
        return fp <= 0 || fp * 12 / 10 >= f.Firepower
            ? false
            : fc <= 0
                ? true
                : f.AntiFighterFirepower <= af
                    ? false
                    : f.DeathStar || s.EnemyDeathStar
                        ? f.UsableFighters > fc
                        : f.AntiFighter > 0 || f.UsableFighters >= fc;
    }

    private static bool AssaultCheck( WorldModel m, AiFleet f, AiSystem s )
    {
        // Own systems, systems with many gen cores, and systems neither owned nor populated are
        // never assaulted.
        if ( s.Own || s.ManyGenCores || !s.OwnedOrPopulated )
            return false;
        // Standing at the system waives the anti-fighter and fighter tests. From afar the fleet
        // must match the greater of the system's fighter anti-fighter power and the model's best.
        bool far = !ReferenceEquals( f.Location, s.System );
        int af = far ? Math.Max( s.FighterAntiFighterFirepower,
            m.BestAntiFighterFirepower ) : 0;
        int fc = far ? s.Fighters : 0;
        return f.AntiFighterFirepower >= af && f.UsableTroops >= s.TroopsToTake &&
            ( f.AntiFighter > 0 || f.UsableFighters >= fc );
    }

    private static int BombardType( WorldModel m, AiFleet f, AiSystem s )
    {
        if ( s.Sector is not AiSector sec || !s.Enemy )
            return 0;
        // As in AssaultCheck, standing at the system waives the anti-fighter test. The fleet also
        // needs bombardment above the gen core strength, and the system must have no batteries.
        int af = ReferenceEquals( f.Location, s.System ) ? 0
            : Math.Max( s.FighterAntiFighterFirepower,
                m.BestAntiFighterFirepower );
        if ( af > f.AntiFighterFirepower ||
            f.Bombardment <= s.GenCoreStrength || s.Batteries != 0 )
            return 0;
        int k = s.GenCores + s.UsableTroops;
        // d is half the theater's lead in held systems over enemy systems, rounded up for odd
        // positive leads. Example: Held 5 and EnemySystems 2 give d 2, so gen cores plus troops
        // above 2 with troops present yield BombardGarrisonCommand. Held 1 and EnemySystems 3 give
        // d 0, so troops or maintenance yield BombardCommand.
        int d = ( sec.Held - sec.EnemySystems + 1 ) / 2;
        return d < 1
            ? s.UsableTroops > 0 || s.ProducerMaintenance > 0
                ? BombardCommand : 0
            : k > d && s.UsableTroops > 0
                ? BombardGarrisonCommand : 0;
    }
}
