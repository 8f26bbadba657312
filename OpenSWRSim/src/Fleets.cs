/*
 * Moves units between containers, starts and restarts hyperdrive legs, and reacts when an object's
 * hyperdrive, autorouting or container state changes. It also reacts to changed system contents by
 * updating garrison, economy, repair, battle and blockade state. Where a unit may go is decided by
 * a placement solver. Accept checks one container against a Sandbox of planned commits, Solve
 * compares the destination with the side's fleets and capital ships there, and Place or PlaceGroup
 * commit the winner into the sandbox so later checks on the same sandbox count it. Search ranks
 * fallback destinations with per-system distance lists that are cached after the first call.
 */
using OpenSWR.Data;
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>Fleet movement, hyperdrive travel, system content changes and the placement solver.</summary>
public static class Fleets
{
    /// <summary>
    /// Type code given to the reserve and new fleets that Upkeep creates.
    /// </summary>
    private const uint FleetType = 0x08000004;

    // ===== the fleet mutator group. =====
    // A fleet can travel while it holds a completed, existing capital ship of its owner that is not already under way.
    internal static bool HasReadyShip(Fleet f) => f.Contents.Any(x =>
        Family.IsCapitalShip(x.Type) && x.Owner == f.Owner && x.Existing && x.Completed && !x.EnrouteActive);

    /// <summary>
    /// A fleet needs a ready capital ship to travel; any other object only needs to be constructed.
    /// </summary>
    internal static bool CanTravel(GameObject o) => o is Fleet f ? HasReadyShip(f) : o.Constructed;

    public static void Move(GameState game, GameObject o, GameObject destination)
    {
        // An object that cannot travel is simply re-parented, with no en-route marking.
        if (!CanTravel(o)) { SetParent(game, o, destination); return; }
        // En-route is set only when the two locations differ, and is left alone while a hyperdrive
        // leg is already running.
        if (!o.HyperdriveActive) Objects.SetEnrouteActive(game, o, Missions.Location(o) != Missions.Location(destination));
        // Setting en-route may destroy the object, so the move is checked again before
        // re-parenting.
        if (!o.Destroyed) SetParent(game, o, destination);
    }

    public static void SetParent(GameState game, GameObject o, GameObject destination)
    {
        // A fleet joining another fleet hands over its contents.
        if (o is not Fleet f || destination is StarSystem) { Objects.SetParent(game, o, destination); return; }
        // A fleet sent into anything other than a system or a fleet is left where it is.
        if (destination is not Fleet df) return;
        // The contents are copied first because each re-parent changes f.Contents during the loop.
        foreach (GameObject inner in f.Contents.Where(x => x.Existing && x.Completed).ToList())
            Objects.SetParent(game, inner, df);
    }

    public static void Travel(GameState game, GameObject o, GameObject? from, GameObject? to)
    {
        // An object already in hyperdrive keeps its current leg; this call does not replace it.
        if (!CanTravel(o) || o.HyperdriveActive) return;
        GameObject? a = from == null ? null : Missions.Location(from);
        GameObject? b = to == null ? null : Missions.Location(to);
        // A missing end, or two ends at the same location, starts no leg.
        if (a == null || b == null || a == b) return;
        // Only a trip between two star systems uses the speed-based day count; every other pair
        // takes one day.
        int days = a is StarSystem s1 && b is StarSystem s2 ? Orders.TravelDays(game, s1, s2, Orders.Speed(game, o)) : 1;
        Objects.SetEnrouteActive(game, o, true);
        // Timer slot 903 for this object is set to the trip length, and the ETA follows it: day 40
        // plus 6 days gives Eta 46.
        TimerCatalogue.Slot(game, 903, o.Ref, o).SetBase(game, days);
        o.Destination = b;
        Objects.SetHyperdriveActive(game, o, true);
        o.Eta = game.Day + days;
    }

    internal static void OnHyperdriveChanged(GameState game, GameObject o, bool value)
    {
        if (o.Destroyed) return;
        uint f = Family.Of(o.Type);
        // Families 0x30-0x3F only check mission arrival, and only when hyperdrive switches off;
        // all other objects try a new leg.
        if (f >= 0x30 && f < 0x40)
        { if (!value && o is Agent a && a.Mission is Mission m) Missions.ArrivalCheck(game, m); }
        else if (NewLeg(game, o)) Objects.SetEnrouteActive(game, o, false);
    }

    /// <summary>NewLeg: restart travel towards the destination or stop.</summary>
    internal static bool NewLeg(GameState game, GameObject o)
    {
        GameObject? destination = o.Destination;
        // A leg is restarted only while a destination is set and the object is not yet at it.
        if (destination != null && Missions.Location(o) != destination) Travel(game, o, destination, o);
        // True when no hyperdrive leg is running after the attempt; the caller then clears
        // en-route.
        return !o.HyperdriveActive;
    }

    /// <summary>A moved object, or one whose container is now destroyed, answers at its new place:
    /// a wrong owner's system is taken, overflow is pushed out, and a blockaded system is left.</summary>
    internal static void DeploymentCheck(GameState game, GameObject o)
    {
        // A unit inside a destroyed container is handled first, as a direct (non-cascade) loss of
        // its parent.
        if (!o.Destroyed && o.Container is { Destroyed: true })
            ParentDestroyed(game, o, false);
        // Capture, overflow and autorouting can each move or destroy the unit, so the state is
        // checked again after each step.
        if (o.Autorouting || o.Destroyed || o.Container is not { } b) return;
        // Any owner mismatch captures the container, except for a troop inside an unpopulated star
        // system.
        if (o.Owner != b.Owner && (b is not StarSystem st || st.Populated || !Family.IsTroop(o.Type)))
            Systems.Capture(game, o, b.Owner);
        if (o.Autorouting || o.Destroyed) return;
        // Mode 1 counts usable units, so a usable unit would count itself; the -1 commit removes
        // it before asking whether it fits.
        var box = new Sandbox(1);
        if (o.Usable) box.Commit(b, o.Type, -1);
        if (!CanPlace(game, b, o.Type, o.Owner, 1008, box, o)) Systems.Overflow(game, o);
        if (o.Autorouting || o.Destroyed) return;
        // Precedence is (unfinished and away from its builder's system) or en route. Such a unit
        // in a system blockaded by another side is pushed out unless it is a fleet or a capital
        // ship.
        if ((!o.Completed && o.System != o.BuilderKey?.System || o.Enroute)
            && o.System is { Blockade: true } bs && Combat.BlockadingSide(bs) != o.Owner
            && o is not Fleet && !Family.IsCapitalShip(o.Type))
            Systems.Overflow(game, o);
    }

    internal static void ParentDestroyed(GameState game, GameObject o, bool cascade)
    {
        if (o is Character ch) { Prisoners.ParentDestroyed(game, ch); return; }
        // Fleets are left alone here.
        if (o is Fleet) return;
        if (Family.IsSpecialForce(o.Type))
        {
            // With cascade, a special force is destroyed along with its parent unless it is en
            // route. Without cascade, only an agent not on a mission is autorouted.
            if (cascade) { if (!o.EnrouteActive && !o.Destroyed) DestroyedWithParent(game, o); }
            else if (o is Agent { OnMission: false } && !o.Destroyed) Objects.SetAutorouting(game, o);
        }
        else if (!o.Completed || o.EnrouteActive) { if (!o.Destroyed) Objects.SetAutorouting(game, o); }
        else DestroyedWithParent(game, o);
    }

    private static void DestroyedWithParent(GameState game, GameObject o)
    {
        // Destruction happens only if the container really is destroyed, and it reuses that
        // container's reason.
        if (o.Container is { Destroyed: true } p) Objects.Destroy(game, o, p.DestroyedReason);
    }

    internal static void OnAutorouting(GameState game, GameObject o)
    {
        if (o.Destroyed) return;
        bool c = o.Completed;
        uint f = Family.Of(o.Type);
        // Completed units of families 0x30-0x3F are not placed by the solver: agents go through
        // prisoner autorouting, then the story is notified.
        if (f >= 0x30 && f < 0x40 && c) { if (o is Agent a) Prisoners.Autoroute(game, a); Story.Notified(game, o); return; }
        GameObject? seed = null;
        // The seed is tried before the distance search. An unfinished unit outside its builder's
        // system is seeded with the builder's system; a completed unit en route elsewhere is
        // seeded with its destination.
        if (!c && o.System is { } os && o.BuilderKey?.System is { } bsys && os != bsys) seed = bsys;
        else if (c && o.EnrouteActive && o.Destination != o.Container) seed = o.Destination;
        if (o.System is not { } from) return;
        GameObject? target = Search(game, o, from, seed, false, true);
        // A unit with nowhere to go is destroyed with reason 2.
        if (target == null) { Objects.Destroy(game, o, 2); return; }
        // A completed unit that would have to change system but has speed 0 is destroyed with
        // reason 5, and the move below is then skipped.
        if (c && target.System != o.System && Orders.Speed(game, o) == 0) Objects.Destroy(game, o, 5);
        if (!o.Destroyed) Move(game, o, target);
    }

    /// <summary>The priority scan: the unit's own container chain, then the seed's, then by distance
    /// the owner's open systems, the owner's fleets, the owner's blockaded systems, the neutral systems
    /// and the opponent's systems.</summary>
    internal static GameObject? Search(GameState game, GameObject o, StarSystem from, GameObject? seed, bool flag, bool stay)
    {
        // Command type 577 is used for families 0x30-0x3F and 516 for everything else; it selects
        // the exemptions in Accept.
        int type = Family.Of(o.Type) is >= 0x30 and < 0x40 ? 577 : 516;
        GameObject? Try(GameObject candidate, bool f)
        {
            // Each candidate gets a fresh sandbox, so commits from earlier attempts never carry
            // over.
            var box = new Sandbox(3);
            // Unless f is set, the unit's current container is closed, so Accept refuses it with
            // (1,41) and the unit cannot be placed back where it is.
            if (!f && o.Container is { } c) box.Close(c);
            // Place may return a reserve fleet or capital ship inside the candidate rather than
            // the candidate itself.
            return Fleets.Place(game, candidate, o.Type, o.Owner, type, box, o);
        }
        // Only this first pass honours flag; the seed and distance passes always close the current
        // container.
        if (stay && o.Container is { } cur) foreach (GameObject c in Contained(cur)) if (Try(c, flag) is { } x1) return x1;
        // The seed is skipped when it is the current container, since that was already covered or
        // is closed.
        if (seed != null && seed != o.Container) foreach (GameObject c in Contained(seed)) if (Try(c, false) is { } x1) return x1;
        var dist = Distances(game, from);
        Owner own = o.Owner;
        // Fleets are listed system by system in distance order. Opponent systems are tried only
        // for a non-neutral owner.
        var candidates = dist.Where(x => x.Owner == own && !x.Blockade).Cast<GameObject>()
            .Concat(dist.SelectMany(x => x.Contents.OfType<Fleet>().Where(f => f.Owner == own && f.Existing)))
            .Concat(dist.Where(x => x.Owner == own && x.Blockade))
            .Concat(dist.Where(x => x.Owner == Owner.Neutral))
            .Concat(own == Owner.Neutral ? Enumerable.Empty<StarSystem>() : dist.Where(x => x.Owner == Systems.Opp(own)));
        foreach (GameObject c in candidates) if (Try(c, false) is { } x1) return x1;
        return null;
    }

    /// <summary>The object itself when it can hold units, then its container and, for a capital
    /// ship, the container's container.</summary>
    internal static IEnumerable<GameObject> Contained(GameObject p)
    {
        // For example, a capital ship in a fleet in a system yields ship, fleet and system. A
        // fleet yields itself and its system, a system yields only itself, and any other object
        // yields nothing.
        bool ship = Family.IsCapitalShip(p.Type), fleet = p is Fleet;
        if (ship || fleet || p is StarSystem) yield return p;
        if (!(ship || fleet) || p.Container is not { } parent) yield break;
        yield return parent;
        if (ship && parent.Container is { } outer) yield return outer;
    }

    internal static IReadOnlyList<StarSystem> Distances(GameState game, StarSystem a)
    {
        // Lists are cached per source system in the game state and never rebuilt here.
        if (game.DistanceLists.TryGetValue(a, out var cached)) return cached;
        // Slots are indexed by Id - 100, so star system Ids must lie in 100..299; system 105 lands
        // in slot 5.
        var d = new (StarSystem? S, int D)[200];
        foreach (StarSystem s in game.Systems) d[(int)s.Id - 100] = (s, Orders.Distance(a, s));
        // Empty slots sort after every filled one, and filled slots sort by ascending distance;
        // ties end in whatever order the quicksort leaves them.
        Qsort(d, (x, y) => x.S == null ? (y.S == null ? 0 : 1) : y.S == null ? -1 : x.D.CompareTo(y.D));
        IReadOnlyList<StarSystem> list = [.. d.Where(e => e.S != null).Select(e => e.S!)];
        game.DistanceLists[a] = list;
        return list;
    }

    /// <summary>An iterative quicksort that finishes ranges of at most eight with a selection sort.</summary>
    public static void Qsort<T>(T[] a, Comparison<T> cmp)
    {
        if (a.Length < 2) return;
        // The stack holds ranges still waiting to be sorted.
        var stack = new Stack<(int Low, int High)>();
        int lo = 0, hi = a.Length - 1;
        while (true)
        {
            // Ranges longer than eight elements are partitioned; shorter ones go to the selection
            // sort below.
            if (hi - lo + 1 > 8)
            {
                // The middle element becomes the pivot and is parked at lo while scanning.
                int pivot = lo + (hi - lo + 1) / 2;
                (a[lo], a[pivot]) = (a[pivot], a[lo]);
                int i = lo, j = hi + 1;
                while (true) { do i++; while (i <= hi && cmp(a[i], a[lo]) <= 0);
                    do j--; while (j > lo && cmp(a[j], a[lo]) >= 0);
                    if (j < i) break; (a[i], a[j]) = (a[j], a[i]); }
                (a[lo], a[j]) = (a[j], a[lo]);
                // The larger side is pushed and the smaller one is continued, which keeps the
                // stack shallow. A side of one element or none is dropped.
                if (j - 1 - lo >= hi - i) { if (lo + 1 < j) stack.Push((lo, j - 1)); if (i < hi) { lo = i; continue; } }
                else { if (i < hi) stack.Push((i, hi)); if (lo + 1 < j) { hi = j - 1; continue; } }
            }
            else
            {
                // For each end position from hi downwards, the largest element of lo..i is swapped
                // into place; equal maxima keep the first one found.
                for (int i = hi; i > lo; i--)
                {
                    int big = lo;
                    for (int j = lo + 1; j <= i; j++) if (cmp(a[j], a[big]) > 0) big = j;
                    (a[i], a[big]) = (a[big], a[i]);
                }
            }
            // Sorting ends once no range is pending.
            if (stack.Count == 0) break;
            (lo, hi) = stack.Pop();
        }
    }

    // ===== the content-changed dispatch, after a facility or garrison changes. =====
    internal static void SystemContentUsableChanged(GameState game, StarSystem s, GameObject o)
    {
        // A facility change in a destroyed system that is still marked populated clears the flag
        // and re-evaluates battle.
        if (Family.IsFacility(o.Type) && s is { Destroyed: true, Populated: true }) { s.Populated = false; PulseBattle(game, s); }
        if (Family.IsTroop(o.Type)) Systems.StoreControl(game, s, Systems.Control(game, s));
        Economy.UpdateGarrison(game, s);
        if (Family.IsTroop(o.Type))
        {
            Systems.UpdateSurplus(game, s);
            // A usable troop takes on the system's withdraw percent.
            if (o.Usable) o.WithdrawPercent = s.WithdrawPercent;
        }
        if (o is Facility f)
        {
            // The cycle is recomputed only when the mine or refinery's modifier actually differs
            // from the system's.
            if (f.IsMineOrRefinery && f.Usable && f.Modifier != s.ProductionModifier)
            { f.Modifier = s.ProductionModifier; Economy.RecomputeCycle(game, f); }
            if (Family.Of(f.Type) == 0x28) Repair.SetCombatUnitFastRepair(game, s, Repair.ShipyardActive(s));
            // Managers may contain nulls; only one whose kind matches the facility is rebalanced.
            if (Family.Of(f.Type) is >= 0x28 and < 0x2B && s.Managers.FirstOrDefault(m => m?.Kind == Economy.KindOf(f)) is { } m)
                Economy.Balance(game, m);
        }
        // A unit counts as usable here only when it sits directly in the system, not inside a
        // fleet.
        bool usable = o.Usable && o.Container == s;
        if (Family.Of(o.Type) is >= 0x1C and < 0x20 && usable) s.BattleReady = o.Owner;
        // This records the first side to withdraw from a pending battle. (uint)Owner - 1 <= 1
        // admits only owner values 1 and 2, because value 0 wraps to 0xFFFFFFFF.
        if ((o is Fleet || Family.Of(o.Type) is >= 0x1C and < 0x20)
            && !o.Usable && s.BattlePending && o.Enroute && o.Existing && o.Owner != s.BattleWon
            && s.BattleWithdrew == Owner.None && (uint)o.Owner - 1 <= 1) s.BattleWithdrew = o.Owner;
        if (Family.Of(o.Type) is >= 0x1C and < 0x20) PulseBattle(game, s);
        if (o is Fleet)
        {
            // Fleet changes also refresh knowledge, keep the reserve and new fleets, and re-apply
            // the fleet blockade before re-evaluating battle.
            Knowledge.RecomputeSystem(game, s);
            Upkeep(game, s);
            if (usable) s.BattleReady = o.Owner;
            Combat.SetFleetBlockade(s, s.Blockade);
            PulseBattle(game, s);
        }
    }

    /// <summary>Queues a battle evaluation of the system for the notifier.</summary>
    internal static void PulseBattle(GameState game, StarSystem s) =>
        Objects.Notify(game, g => EvaluateBattle(g, s), 1024);

    private static void EvaluateBattle(GameState game, StarSystem s)
    {
        bool Has(Owner side) => s.Contents.Any(x =>
        {
            // A side is present if it has a usable fleet or a usable unit of families 0x1C-0x1F in
            // the system.
            if (x.Owner != side || !x.Usable) return false;
            if (x is not Fleet) { uint f = Family.Of(x.Type); return f >= 0x1C && f < 0x20; }
            return true;
        });
        Combat.SetBattlePending(game, s, Has(Owner.Alliance) && Has(Owner.Empire));
        // A blockade needs no pending battle, a populated or owned system, and a usable fleet not
        // owned by the system's owner.
        Combat.SetBlockade(game, s, !s.BattlePending
            && (s.Populated || s.Owner != Owner.Neutral)
            && s.Contents.OfType<Fleet>().Any(f => f.Usable && f.Owner != s.Owner));
    }

    internal static void Upkeep(GameState game, StarSystem s)
    {
        // For each of Alliance and Empire, one fleet per system is kept flagged Reserve (or
        // NewFleet). Flags are cleared on fleets that no longer qualify, and a fresh flagged fleet
        // is created for any side left without one.
        void Ensure(bool reserve, Func<Fleet, bool> keeps)
        {
            var present = new HashSet<Owner>();
            foreach (Fleet f in s.Contents.OfType<Fleet>().Where(f => reserve ? f.Reserve : f.NewFleet).ToList())
            {
                if (keeps(f)) present.Add(f.Owner);
                else if (reserve) f.Reserve = false; else f.NewFleet = false;
            }
            foreach (Owner side in new[] { Owner.Alliance, Owner.Empire })
                if (!present.Contains(side))
                {
                    var fleet = Objects.Create(game, new Fleet(FleetType, Owner.Neutral, game.NextId()), side, s, false, false);
                    if (reserve) fleet.Reserve = true; else fleet.NewFleet = true;
                }
        }
        Ensure(true, f => !f.Destroyed);
        // A new fleet stops qualifying once it holds anything; for example, an Empire new fleet
        // that receives a ship loses the flag, and an empty replacement is created.
        Ensure(false, f => !f.Destroyed && f.Contents.Count == 0);
    }

    internal static void ShipsChanged(GameState game, Fleet f)
    {
        // A fleet holding an existing capital ship of its own owner becomes real. A real fleet
        // with none left is destroyed with reason 20, while a never-real fleet such as an empty
        // reserve survives.
        if (f.Contents.Any(x => Family.IsCapitalShip(x.Type) && x.Owner == f.Owner && x.Existing))
        {
            f.Real = true;
            Objects.SetCreated(game, f);
            Objects.SetCompleted(game, f);
        }
        else if (f.Real) Objects.Destroy(game, f, 20);
    }

    // ===== the placement solver: PlaceUnit. =====
    public static GameObject? Place(GameState game, GameObject destination, uint type, Owner side, int commandType,
                                      Sandbox? sandbox = null, GameObject? unit = null)
        => Place(game, destination, type, side, commandType, out _, sandbox, unit);

    public static GameObject? Place(GameState game, GameObject destination, uint type, Owner side, int commandType,
                                      out OrderResult error, Sandbox? sandbox = null, GameObject? unit = null)
    {
        GameObject? winner = Solve(destination, side, commandType, c =>
        {
            OrderResult error = Accept(game, c, type, side, commandType, sandbox, unit);
            // Room left is computed only for accepted candidates and decides between successes.
            return (error, error.Success ? Remaining(game, c, type, sandbox) : 0);
        }, out error);
        // Committing the winner lets later checks on the same sandbox count this placement.
        if (winner != null) sandbox?.Commit(winner, type, +1);
        return winner;
    }

    /// <summary>
    /// Only systems, fleets, capital ships and family 0x98 can receive placements.
    /// </summary>
    private static bool Supported(GameObject destination) =>
        destination is StarSystem or Fleet || Family.IsCapitalShip(destination.Type) || Family.Of(destination.Type) == 0x98;

    /// <summary>The solver loop: the destination first, then in a system the side's reserve (or new)
    /// fleet and, failing that, the usable capital ships of the side's usable fleets, and in a fleet
    /// its usable capital ships; the best candidate wins.</summary>
    private static GameObject? Solve(GameObject destination, Owner side, int commandType,
        Func<GameObject, (OrderResult Error, int Left)> evaluate, out OrderResult error)
    {
        // (1,1) is the result when the destination cannot receive placements.
        error = new OrderResult(1, 1);
        if (!Supported(destination)) return null;
        // The destination stays the answer unless a candidate beats it under Better.
        GameObject best = destination;
        (OrderResult bestError, int bestLeft) = evaluate(destination);
        void Try(GameObject c)
        {
            (OrderResult e, int left) = evaluate(c);
            if (Better(e, left, bestError, bestLeft)) (best, bestError, bestLeft) = (c, e, left);
        }
        if (destination is StarSystem s)
        {
            // Command type 624 looks for the side's new fleet; every other command type looks for
            // its reserve fleet.
            bool newFleet = commandType == 624;
            var fleets = s.Contents.OfType<Fleet>().Where(f => f.Owner == side).ToList();
            if (fleets.FirstOrDefault(f => (newFleet ? f.NewFleet : f.Reserve) && !f.Destroyed) is { } reserve) Try(reserve);
            // Capital ships in the side's usable fleets are tried only while nothing has succeeded
            // yet.
            if (!bestError.Success)
                foreach (GameObject cargo in fleets.Where(f => f.Usable).SelectMany(f => f.Contents)
                    .Where(x => Family.IsCapitalShip(x.Type) && x.Owner == side && x.Usable).ToList())
                    Try(cargo);
        }
        else if (destination is Fleet f)
            foreach (GameObject cargo in f.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Owner == side && x.Usable).ToList())
                Try(cargo);
        error = bestError;
        return bestError.Success ? best : null;
    }

    /// <summary>Whether the new candidate replaces the best: a failure other than a room failure never
    /// does; anything else replaces such a failure; another failure does not replace; a success
    /// replaces a failure or a success with less room left.</summary>
    private static bool Better(OrderResult e, int left, OrderResult best, int bestLeft)
    {
        // Example: a system failing with blockade (144,4) is replaced by a reserve fleet that
        // succeeds. A fleet's success reports unlimited room, so a capital ship with 3 left never
        // replaces it.
        if (!e.Success && !IsCapacityError(e)) return false;
        if (!best.Success && !IsCapacityError(best)) return true;
        if (!e.Success) return false;
        return !best.Success || left > bestLeft;
    }

    /// <summary>The room a capital ship has left for the type: its system space for families
    /// 0x1C-0x1F, its garrison space for troops; any other container or type is unlimited.</summary>
    private static int Remaining(GameState game, GameObject container, uint type, Sandbox? sandbox)
    {
        if (!Family.IsCapitalShip(container.Type)) return int.MaxValue;
        // Mode 3 counts existing units, so without a sandbox only the ship's real contents are
        // subtracted.
        sandbox ??= new Sandbox(3);   // an empty mode-3 sandbox, never mutated.
        SdRecord rec = game.Definitions.Resolve(container.Type);
        uint f = Family.Of(type);
        // For example, SystemSpace 4 with two existing units of families 0x1C-0x1F and one
        // committed leaves 1.
        return f is >= 0x1C and < 0x20
            ? SdFields.Get(rec, SdField.SystemSpace) - sandbox.Count(container, 0x1C, 0x20)
            : Family.IsTroop(type) ? SdFields.Get(rec, SdField.GarrisonSpace) - sandbox.Count(container, 0x10, 0x14)
            : int.MaxValue;
    }

    /// <summary>The placement group of a type's family; -1 for a family that cannot be placed.</summary>
    internal static int Category(uint type)
    {
        uint f = Family.Of(type);
        // Ranges are tested in order, so 0x2C is caught before the f < 0x30 test: 0x12 gives 6,
        // 0x29 gives 3, 0x2C gives 4, and 0x50 gives 8.
        return f < 0x08 ? -1 : f < 0x10 ? 7 : f < 0x14 ? 6 : f < 0x18 ? 0 : f < 0x1C ? 1 : f < 0x20 ? 2
            : f == 0x2C ? 4 : f < 0x30 ? 3 : f < 0x40 ? 5 : f < 0x80 ? 8 : -1;
    }

    /// <summary>The room failures: a system short of energy, raw materials or room, or a ship short
    /// of space.</summary>
    private static bool IsCapacityError(OrderResult e) =>
        e.Category == 144 && e.Code is 1 or 2 or 3 || e.Category == 20;

    /// <summary>Places several units together: each unit is first taken out of its container in the
    /// sandbox, then every category group is checked at a candidate with its other existing members
    /// committed there.</summary>
    public static GameObject? PlaceGroup(GameState game, GameObject destination, IReadOnlyList<GameObject> units,
        Owner side, int commandType, out OrderResult error, Sandbox sandbox)
    {
        error = OrderResult.Ok;
        foreach (GameObject u in units)
        {
            // The first unit with no category, already destroyed, or not yet created stops the
            // whole group with (1,25), (1,18) or (1,26).
            error = Category(u.Type) < 0 ? new OrderResult(1, 25) :
                u.Destroyed ? new OrderResult(1, 18) :
                !u.Created ? new OrderResult(1, 26) : OrderResult.Ok;
            if (!error.Success) return null;
        }
        if (!Supported(destination)) { error = new OrderResult(1, 1); return null; }
        // Units are taken out of their current containers so that a move within the same container
        // does not count them twice. This changes the caller's sandbox even when no winner is
        // found.
        foreach (GameObject u in units) if (u.Container is { } c) sandbox.Commit(c, u.Type, -1);
        var groups = units.GroupBy(u => Category(u.Type)).OrderBy(g => g.Key).ToList();
        GameObject? winner = Solve(destination, side, commandType, c =>
        {
            var results = groups.Select(g =>
            {
                // Each group checks a copy, so its extra commits do not leak into other groups or
                // candidates.
                var box = sandbox.Copy();
                var existing = g.Where(u => u.Existing).ToList();
                // The first existing member is the probe and the other existing members are
                // committed; a group with no existing member uses its first unit and commits
                // nothing.
                GameObject probe = existing.FirstOrDefault() ?? g.First();
                foreach (GameObject u in existing.Skip(1)) box.Commit(c, u.Type, 1);
                return Accept(game, c, probe.Type, side, commandType, box, probe);
            }).Where(e => !e.Success).ToList();
            // A non-room failure is reported before a room failure. Room is always unlimited, so
            // among successes the earliest candidate stays.
            return (results.FirstOrDefault(e => !IsCapacityError(e), results.FirstOrDefault(OrderResult.Ok)), int.MaxValue);
        }, out error);
        // Every unit, existing or not, is committed to the winner.
        if (winner != null) foreach (GameObject u in units) sandbox.Commit(winner, u.Type, 1);
        return winner;
    }

    /// <summary>Whether the type may be placed in the container, without changing anything.</summary>
    public static bool CanPlace(GameState game, GameObject container, uint type, Owner side, int commandType,
                                  Sandbox? sandbox = null, GameObject? unit = null)
        => Accept(game, container, type, side, commandType, sandbox, unit).Success;

    internal static OrderResult Accept(GameState game, GameObject container, uint type, Owner side, int commandType,
                                         Sandbox? sandbox = null, GameObject? unit = null)
    {
        // Without a sandbox, an empty mode-3 one is used, so only real existing contents count.
        sandbox ??= new Sandbox(3);
        if (sandbox.Closed(container)) return new OrderResult(1, 41);
        uint tf = Family.Of(type);
        bool troop = tf is >= 0x08 and < 0x10, agent = tf is >= 0x30 and < 0x40, fleet = Family.IsTroop(type);
        OrderResult ok = OrderResult.Ok;
        OrderResult conflict = new(1, 39);
        // A family 0x98 container takes only agents. Command 576 skips its ownership checks;
        // otherwise the owner must match both side (1,36) and Second (1,40).
        if (Family.Of(container.Type) == 0x98)
            return agent ? ((container.Owner != side || container.Owner != (sandbox.Second ?? side)) && commandType != 576
                    ? container.Owner != side ? new OrderResult(1, 36) : new OrderResult(1, 40)
                    : ok)
                : conflict;
        if (container is StarSystem s)
        {
            // A destroyed system refuses everything except troops on command 516 and agents on
            // command 576.
            if (s.Destroyed && !(troop && commandType == 516) && !(agent && commandType == 576)) return new OrderResult(1, 34);
            // Carriers skip the ownership checks. With Second unset, the second check compares
            // against side again.
            bool carrier = troop && commandType == 516
                || agent && commandType == 576 || fleet && commandType == 516 && s.Explored && s.Owner == Owner.Neutral && !s.Populated;
            if (!carrier) { if (s.Owner != side) return new OrderResult(1, 36); if (s.Owner != (sandbox.Second ?? side)) return new OrderResult(1, 40); }
            // A blockade refuses with (144,4), except for the exemptions listed here and for
            // command 1008, which ignores it.
            if ((s.Blockade && !(troop && commandType == 516)
                && !(agent && commandType is 576 or 577)) && commandType != 1008)
                return new OrderResult(144, 4);
            if (Family.IsCapitalShip(type)) return conflict;
            // For example, Energy 5 with five counted units of families 0x20-0x2F gives 5 - 5 - 1
            // = -1, so the placement is refused with (144,1).
            if (Family.IsFacility(type) && s.Energy - sandbox.Count(s, 0x20, 0x30) - 1 < 0) return new OrderResult(144, 1);
            if (tf == 0x2C && s.RawMaterials - sandbox.Count(s, 0x2C, 0x2D) - 1 < 0) return new OrderResult(144, 2);
            return DeathStar.Room(s, sandbox, unit, type) ? ok : new OrderResult(144, 3);
        }
        // Reserve and new fleets are exempt from the completion check below.
        bool empireFleet = container is Fleet gin && (gin.Reserve || gin.NewFleet);
        if (container is Fleet || Family.IsCapitalShip(container.Type))
        {
            if (container.Owner != side) return new OrderResult(1, 36);
            if (container.Owner != (sandbox.Second ?? side)) return new OrderResult(1, 40);
            if (!empireFleet && !container.Completed) return new OrderResult(1, 32);
            if (container.Destroyed) return new OrderResult(1, 34);
            if (container.Enroute) return new OrderResult(1, 33);
        }
        // A fleet accepts only capital ships; the room checks below apply to capital ship
        // containers.
        if (container is Fleet) return Family.IsCapitalShip(type) ? ok : conflict;
        if (!Family.IsCapitalShip(container.Type)) return conflict;
        SdRecord def = game.Definitions.Resolve(container.Type);
        if (tf is >= 0x1C and < 0x20) return SdFields.Get(def, SdField.SystemSpace) - sandbox.Count(container, 0x1C, 0x20) >= 1 ? ok : new OrderResult(20, 1);
        // This check counts families 0x10-0x13 against GarrisonSpace and fails with (20,2) when
        // fewer than one slot is left.
        if (fleet) return SdFields.Get(def, SdField.GarrisonSpace) - sandbox.Count(container, 0x10, 0x14) >= 1 ? ok : new OrderResult(20, 2);
        return agent ? ok : conflict;
    }

    /// <summary>Planned placements over the real contents: commits add or take units, closed
    /// containers refuse; mode 1 counts usable units, any other mode existing ones.</summary>
    public sealed class Sandbox
    {
        private readonly int _mode;
        /// <summary>
        /// Commits are only ever appended; their signed adds are summed per container.
        /// </summary>
        private readonly List<(GameObject Container, uint Type, int Add)> _commits;
        private readonly HashSet<GameObject> _closed;
        public Sandbox(int mode = 3) { _mode = mode; _commits = []; _closed = []; }
        /// <summary>
        /// A second owner that containers must also match; when unset, the side itself is used.
        /// </summary>
        public Owner? Second { get; init; }
        public void Commit(GameObject container, uint type, int add) => _commits.Add((container, type, add));
        internal void Close(GameObject container) => _closed.Add(container);
        internal bool Closed(GameObject container) => _closed.Contains(container);

        /// <summary>
        /// The copy has its own lists but shares the same game objects.
        /// </summary>
        internal Sandbox Copy()
        {
            var copy = new Sandbox(_mode) { Second = Second };
            copy._commits.AddRange(_commits);
            copy._closed.UnionWith(_closed);
            return copy;
        }

        /// <summary>
        /// Ranges are half-open [lo, hi). For example, two existing units plus commits of +1 and -1
        /// count as 2.
        /// </summary>
        internal int Count(GameObject container, uint lo, uint hi) =>
            container.Contents.Count(x => (_mode == 1 ? x.Usable : x.Existing) && Family.Of(x.Type) >= lo && Family.Of(x.Type) < hi)
            + _commits.Where(c => c.Container == container && Family.Of(c.Type) >= lo && Family.Of(c.Type) < hi).Sum(c => c.Add);
    }
}
