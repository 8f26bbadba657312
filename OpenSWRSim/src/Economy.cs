/*
 * Runs each facility's production cycle and the side economy built on it. Facilities move through
 * Idle, Waiting, Processing and Done, and SetState and RecomputeState cascade through the
 * PointPresent and PointProcessed flags, a per-facility timer and deferred notifications.
 * OnStateChanged then moves points into a side's raw or refined stock, or into the system's
 * manufacturing manager. When a stock is empty, waiting facilities join per-side wait lists, and a
 * RefillEvent serves them once stock returns. Balance starts or idles manufacturing facilities to
 * match the points still owed. RecomputeSide spreads maintenance demand over the capacity of the
 * 0x2C and 0x2D facilities.
 */
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

public static class Economy
{
    /// <summary>
    /// Clock priorities for RefillEvent, chosen by whether raw or refined stock is being handed
    /// out.
    /// </summary>
    private const int RawRefillPriority = 32;
    private const int RefinedRefillPriority = 33;

    // --- Refinery and manufacturing ------------------------------
    public static void SetPointPresent(GameState game, Facility f, bool value)
    {
        // The setters return early on no change, so repeated calls do not re-run the cascade of
        // state changes.
        if (f.PointPresent == value) return;
        f.PointPresent = value;
        // Removing a point also clears its processed flag, so a stale flag cannot push the next
        // point straight to Done.
        if (!value) SetPointProcessed(game, f, false);
        RecomputeState(game, f);
    }

    public static void SetPointProcessed(GameState game, Facility f, bool value)
    {
        if (f.PointProcessed == value) return;
        f.PointProcessed = value;
        RecomputeState(game, f);
    }

    public static void SetSuspended(GameState game, Facility f, bool value)
    {
        if (f.Suspended == value) return;
        f.Suspended = value;
        // Suspending forces Idle. Unsuspending changes no state here; for 0x2C and 0x2D
        // facilities, ActivityTail decides whether the facility wakes.
        if (value) SetState(game, f, FacilityState.Idle);
        if (f.IsMineOrRefinery) ActivityTail(game, f);
    }

    private static void SetOnStartupCycle(GameState game, Facility f, bool value)
    {
        if (f.OnStartupCycle == value) return;
        f.OnStartupCycle = value;
        // The cycle length depends on the startup flag, so it is recomputed whenever that flag
        // changes.
        if (f.IsMineOrRefinery) RecomputeCycle(game, f);
    }

    private static void SetProcessing(GameState game, Facility f, bool value)
    {
        if (f.Processing == value) return;
        f.Processing = value;
        ProcessingChanged(game, f, value);
    }

    private static void RecomputeState(GameState game, Facility f)
    {
        var chosen = f.State;
        // Advances at most one step from the current flags, and a neutral owner always yields
        // Idle. Because SetState calls back into this method, a whole chain resolves in one call.
        // For example, Done with its point removed becomes Waiting, which may then start a startup
        // cycle.
        var state = f.Owner == Owner.Neutral ? FacilityState.Idle
                  : chosen == FacilityState.Waiting && f.PointPresent ? FacilityState.Processing
                  : chosen == FacilityState.Processing && f.PointProcessed ? FacilityState.Done
                  : chosen == FacilityState.Done && !f.PointPresent ? FacilityState.Waiting
                  : chosen;
        SetState(game, f, state);
    }

    public static void SetState(GameState game, Facility f, FacilityState next)
    {
        FacilityState previous = f.State;
        if (previous == next) return;
        f.State = next;
        // WaitCounter changes on every entry to or exit from Waiting. A wait-list entry records
        // the counter, and RefillEvent drops entries whose counter no longer matches.
        if (previous == FacilityState.Waiting || next == FacilityState.Waiting)
            f.WaitCounter++;
        // Only a Waiting reached directly from Idle counts as a startup cycle, and going Idle
        // clears the flag.
        if (next == FacilityState.Waiting)
            SetOnStartupCycle(game, f, previous == FacilityState.Idle);
        else if (next == FacilityState.Idle)
            SetOnStartupCycle(game, f, false);
        SetProcessing(game, f, next == FacilityState.Processing);
        // Re-evaluates the new state so flags that are already satisfied carry it on to the next
        // step.
        RecomputeState(game, f);
        // OnStateChanged runs later through Objects.Notify. By then f.State may have moved past
        // the captured next, and OnStateChanged checks for this.
        Objects.Notify(game, g => OnStateChanged(g, f, next), 16);
    }

    private static void ProcessingChanged(GameState game, Facility f, bool on)
    {
        // Timer slot 916 is keyed by the facility. CompletionDay holds the day the running cycle
        // ends, and 0 means no cycle is running, which EstimateDays relies on.
        var timer = TimerCatalogue.Slot(game, 916, f.Ref, f);
        if (on)
        {
            timer.Start(game, f.CycleLength, 0);
            f.CompletionDay = game.Day + f.CycleLength;
        }
        else
        {
            timer.SetActive(game, false);
            f.CompletionDay = 0;
        }
    }

    internal static void FacilityTimer(GameState game, Facility f)
    {
        // A timer that fires after the facility has left Processing is ignored.
        if (f.State == FacilityState.Processing) SetPointProcessed(game, f, true);
    }

    public static void RecomputeCycle(GameState game, Facility f)
    {
        int divisor = GameMath.Pct(f.Capacity, game.Params.General(0x1000));
        // Guards the CeilDiv below against division by zero when the percentage rounds to 0.
        if (divisor == 0) divisor = 1;
        // Cycle length is ProcessingRate plus the allocation divided (rounded up) by the divisor,
        // all scaled by Modifier percent.
        int cycle = GameMath.Pct(f.ProcessingRate + GameMath.CeilDiv(f.Allocated, divisor), f.Modifier);
        // A startup cycle is randomised: a roll over the computed length, plus half of it. For a
        // cycle of 10, that is the roll plus 5.
        if (f.OnStartupCycle) cycle = game.Random.Roll(cycle, "0x55e2b0") + cycle / 2;
        f.CycleLength = cycle;
    }

    private static void SetAllocated(GameState game, Facility f, int allocated)
    {
        if (f.Allocated == allocated) return;
        f.Allocated = allocated;
        RecomputeCycle(game, f);
    }

    internal static void FacilityUsableChanged(GameState game, Facility f)
    {
        if (!f.Usable) SetState(game, f, FacilityState.Idle);
        if (f.IsMineOrRefinery) ActivityTail(game, f);
    }

    private static void ActivityTail(GameState game, Facility f)
    {
        ActivityCheck(game, f);
        // A facility that is not active gives up its maintenance allocation, which also recomputes
        // its cycle.
        if (!(f.Usable && !f.Suspended && f.Owner != Owner.Neutral)) SetAllocated(game, f, 0);
    }

    private static void ActivityCheck(GameState game, Facility f)
    {
        bool active = f.Usable && !f.Suspended && f.Owner != Owner.Neutral;
        if (active && f.State == FacilityState.Idle) SetState(game, f, FacilityState.Waiting);
        else if (!active && f.State != FacilityState.Idle) SetState(game, f, FacilityState.Idle);
    }

    internal static void FacilityOwnerChanged(GameState game, Facility f)
    {
        SetState(game, f, FacilityState.Idle);
        if (!f.IsMineOrRefinery) return;
        int capacity = f.Capacity, allocated = f.Allocated;
        // A new owner resets these facilities to capacity 50 and no allocation, and only
        // recomputes the cycle when something actually changed.
        if (capacity != 50 || allocated != 0) { f.Capacity = 50; f.Allocated = 0; RecomputeCycle(game, f); }
        ActivityCheck(game, f);
    }

    public static void OnStateChanged(GameState game, Facility f, FacilityState state)
    {
        // Only Alliance and Empire facilities that are not destroyed produce or consume points.
        if (f.Owner is not (Owner.Alliance or Owner.Empire) || f.Destroyed) return;
        var side = game.Sides[f.Owner];
        uint family = Family.Of(f.Type);
        if (state == FacilityState.Waiting)
        {
            if (f.PointPresent) return;
            // Family 0x2C needs no input, so its point appears for free.
            if (family == 0x2C) SetPointPresent(game, f, true);
            else if (f.State != FacilityState.Waiting) return;
            else if (family == 0x2D)
            {
                // Before the game is Ready, 0x2D facilities get points without drawing raw stock.
                // Afterwards they take one raw unit or join the wait list with their current
                // WaitCounter.
                if (!game.Ready) SetPointPresent(game, f, true);
                else if (side.RawStock > 0) { SetRaw(game, side, side.RawStock - 1); SetPointPresent(game, f, true); }
                else side.RefineryWaitList.Add(new WaitEntry(f, f.WaitCounter));
            }
            else if (side.RefinedStock > 0) { SetRefined(game, side, side.RefinedStock - 1); SetPointPresent(game, f, true); }
            else side.ManufacturingWaitList.Add(new WaitEntry(f, f.WaitCounter));
        }
        else if (state == FacilityState.Done)
        {
            // The smuggling draw happens before the PointProcessed check, so it is taken even when
            // no point is delivered. The absolute value is used because SmugglingPercent is
            // negative for the Empire.
            bool smuggled = f.IsMineOrRefinery && f.Container is StarSystem system && system.SmugglingPercent != 0
                && game.Random.Chance(Math.Abs(system.SmugglingPercent), "0x5166a0");
            if (!f.PointProcessed) return;
            SetPointPresent(game, f, false);
            // Smuggled output goes to the opposing side's stock instead of the owner's.
            var target = smuggled ? game.Sides[Systems.Opp(f.Owner)] : side;
            if (family == 0x2C) SetRaw(game, target, target.RawStock + 1);
            else if (family == 0x2D) SetRefined(game, target, target.RefinedStock + 1);
            else DeliverPoint(game, f);
        }
    }

    private static void SetRaw(GameState game, SideState side, int value)
    {
        // An event is posted only when stock goes from zero to positive while facilities are
        // waiting. While stock stays positive, the RefillEvent that is already posted handles the
        // queue.
        bool wake = side.RawStock == 0 && value > 0 && side.RefineryWaitList.Count > 0;
        side.RawStock = value;
        if (wake) game.Clock.Post(new RefillEvent(side, raw: true));
    }

    internal static void SetRefined(GameState game, SideState side, int value)
    {
        bool wake = side.RefinedStock == 0 && value > 0 && side.ManufacturingWaitList.Count > 0;
        side.RefinedStock = value;
        if (wake) game.Clock.Post(new RefillEvent(side, raw: false));
    }

    public static void UpdateGarrison(GameState game, StarSystem system)
    {
        // The garrison state is any usable troop in the system. Only a change from the stored
        // value goes on to the support and timer work.
        bool garrisoned = system.Contents.Any(o => Family.IsTroop(o.Type) && o.Usable);
        if (garrisoned == system.Garrisoned) return;
        system.Garrisoned = garrisoned;
        bool change = garrisoned && game.Ready && system.Populated
            && system.Owner is Owner.Alliance or Owner.Empire;
        // Support changes only when a garrison appears in a ready, populated, side-owned system.
        // The amount is 0 if the owner's support already reaches the 0x1E0A parameter, otherwise
        // the 0x1E09 parameter.
        if (change) Systems.ChangeSupport(game, system, system.Owner,
            system.SupportFor(system.Owner) >= game.Params.General(0x1E0A) ? 0 : game.Params.General(0x1E09));
        // Timer slot 901 runs for the 0x1E0C parameter while the system is garrisoned, and is
        // switched off when it is not.
        var timer = TimerCatalogue.Slot(game, 901, system.Ref, system);
        if (garrisoned) timer.Start(game, game.Params.General(0x1E0C), 0);
        else timer.SetActive(game, false);
    }

    public static void UpdateSmuggling(GameState game, StarSystem system)
        => system.SmugglingPercent = SmugglingPercent(game, system);

    public static int SmugglingPercent(GameState game, StarSystem system)
    {
        var owner = system.Owner;
        if (owner is not (Owner.Alliance or Owner.Empire)) return 0;
        var p = game.Params;
        int support = system.SupportFor(owner);
        IEnumerable<GameObject> owned(GameObject container)
            => container.Contents.Where(x => x.Usable && x.Owner == owner);
        // Looks one level inside owned, usable objects of families 0x08–0x0F and collects their
        // owned, usable contents.
        var aboard = owned(system).Where(x => Family.Of(x.Type) is >= 0x08 and < 0x10)
            .SelectMany(owned)
            .ToList();
        // Harvesters (0x18–0x1B) are a subset of harvesting (0x14–0x1B). Any harvester disables
        // smuggling entirely, while the wider count only reduces it.
        int harvesters = aboard.Count(x => Family.Of(x.Type) is >= 0x18 and < 0x1C);
        int harvesting = aboard.Count(x => Family.Of(x.Type) is >= 0x14 and < 0x1C);
        int converters = owned(system).Count(x => Family.Of(x.Type) is >= 0x1C and < 0x20);
        int troops = owned(system).Count(x => Family.IsTroop(x.Type));
        // Troops count with a multiplier for the Empire when DeathStarNearby is set.
        int troopCount = owner == Owner.Empire && system.DeathStarNearby
            ? troops * p.General(0x1E00) : troops;
        int raw = 0;
        if (support <= p.General(0x1E34) && harvesters == 0)
        {
            // Thresholds are checked from the lowest support tier upwards, and the first match
            // picks the base value.
            int baseValue = support <= p.General(0x1E38) ? p.General(0x1E39)
                          : support <= p.General(0x1E36) ? p.General(0x1E37)
                          : p.General(0x1E35);
            // Example: base 30, one harvesting unit at weight 5 and two troops at weight 10 gives
            // 30 − 5 − 20 = 5, then clamped to 0–100.
            raw = GameMath.Clamp(baseValue - harvesting * p.General(0x1E06)
                - converters * p.General(0x1E07) - troopCount * p.General(0x1E08), 0, 100);
        }
        // The sign encodes the side: negative for the Empire, positive for the Alliance.
        return owner == Owner.Empire ? -raw : raw;
    }

    // --- Manufacturing shop queues and production points ---------
    public static ManufacturingKind KindOf(Facility f) => Family.Of(f.Type) switch
    {
        0x28 => ManufacturingKind.Ship,
        0x29 => ManufacturingKind.Training,
        0x2A => ManufacturingKind.Construction,
        var family => throw new InvalidOperationException($"Family {family:X2} has no manufacturing manager."),
    };

    /// <summary>
    /// Only the head order's cost counts, and it is 0 for an empty queue. TotalRequired sums over
    /// the whole queue.
    /// </summary>
    public static int Required(GameState game, ManufacturingManager m)
        => m.Orders.Count > 0 ? game.RefinedMaterialCost(m.Orders[0].Type) : 0;

    public static int TotalRequired(GameState game, ManufacturingManager m)
        => m.Orders.Sum(o => game.RefinedMaterialCost(o.Type));

    public static List<Facility> Members(ManufacturingManager m)
        => m.System.Contents.OfType<Facility>()
            .Where(f => f.Usable && Family.Of(f.Type) is >= 0x28 and < 0x2C
                && KindOf(f) == m.Kind && f.Owner == m.Owner)
            .ToList();

    public static int? EstimateDays(GameState game, ManufacturingManager m, uint type,
        int n, bool withProgress)
    {
        // Treats ProcessingRate as days per point. Returns null when no unsuspended facility can
        // produce.
        var fs = Members(m).Where(f => !f.Suspended && f.ProcessingRate > 0).ToList();
        if (fs.Count == 0) return null;
        int need = game.RefinedMaterialCost(type) * n;
        // With progress, points already banked as overflow or completed reduce the need, and the
        // result never goes below zero.
        if (withProgress) need -= m.Overflow + m.CompletedPoints;
        need = Math.Max(0, need);
        // Integer points per 100 days summed over all facilities, used only for the first guess
        // d0.
        int rate = fs.Sum(f => 100 / f.ProcessingRate);
        // Counts points finished by day d. With progress, a running cycle is credited by shifting
        // d by the days already spent on it.
        int scaled(int d) => fs.Sum(f => ((withProgress && f.CompletionDay != 0
            ? d + f.ProcessingRate - (f.CompletionDay - game.Day) : d) / f.ProcessingRate));
        int d0 = rate == 0 ? 0 : GameMath.CeilDiv(need * 100, rate);
        // If the guess is short, the search steps forward at most one maximum cycle. Otherwise it
        // steps back to the first day that still meets the need.
        if (scaled(d0) < need)
        {
            int horizon = d0 + fs.Max(f => f.ProcessingRate);
            for (int d = d0; d <= horizon; d++) if (scaled(d) >= need) return d;
            return horizon;
        }
        // Example: one facility at rate 10 and a need of 3 gives d0 = 30. scaled(30) is 3 and
        // scaled(29) is 2, so the result is 30.
        for (int d = d0; d >= 0; d--) if (scaled(d) < need) return d + 1;
        return 0;
    }

    public static ProductionEstimate ProductionEstimate(GameState game, Command c)
    {
        // Field 0 is the unit type and field 1 the count; missing fields become 0.
        uint type = c.Fields.ElementAtOrDefault(0);
        int n = (int)c.Fields.ElementAtOrDefault(1);
        bool endorsed = Orders.Validate(game, c).Success;
        int days = 0, distance = 0;
        var def = game.Definitions.Resolve(type);
        // For families 0x14–0x1F, the definition's RateOrCapacity scales travel time when it is
        // nonzero; otherwise the scale is 100.
        int scale = def != null && Family.Of(type) is >= 0x14 and < 0x20
            && SdFields.Get(def, SdField.RateOrCapacity) != 0
            ? SdFields.Get(def, SdField.RateOrCapacity) : 100;
        foreach (var m in c.Targets.Select(t => t.Item1).OfType<ManufacturingManager>())
        {
            // Days is the slowest manager's estimate. A manager with no producing facility clears
            // endorsement.
            if (EstimateDays(game, m, type, n, withProgress: false) is int d) days = Math.Max(days, d);
            else endorsed = false;
            // A manager targets either a system or an object whose System is used, and distance is
            // the longest travel time.
            var target = m.TargetKey as StarSystem ?? m.TargetKey.System;
            if (target != null) distance = Math.Max(distance, Orders.TravelDays(game, m.System, target, scale));
        }
        return new ProductionEstimate(
            def == null ? 0 : game.MaintenanceCost(type) * n,
            def == null ? 0 : game.RefinedMaterialCost(type) * n,
            days, distance, endorsed);
    }

    private static void DeliverPoint(GameState game, Facility f)
    {
        var m = ((StarSystem)f.Container!).Managers[(int)KindOf(f)];
        // Points beyond what the head order needs are banked as Overflow for the following orders.
        if (m.CompletedPoints < Required(game, m)) SetCompleted(game, m, m.CompletedPoints + 1);
        else m.Overflow++;
        Balance(game, m);
    }

    private static void SetCompleted(GameState game, ManufacturingManager m, int value)
    {
        if (m.CompletedPoints == value) return;
        m.CompletedPoints = value;
        // Completion fires once the head order's cost is reached. Setting 0, or any value on an
        // empty queue, only stores the count.
        if (value == 0 || m.Orders.Count == 0 || value < Required(game, m)) return;
        var order = m.Orders[0];
        order.Constructed = true;
        // A completed order whose destination differs from the manager's system is set en route
        // there.
        if (order.System != null && !ReferenceEquals(order.System, m.System))
            Objects.SetEnrouteActive(game, order, true);
        Objects.SetCompleted(game, order);
    }

    public static void UpdateQueue(GameState game, ManufacturingManager m, GameObject unit)
    {
        // A unit belongs in the queue while it is created, not completed, destroyed or en route,
        // and its builder is this manager.
        bool member = unit.Created && !unit.Completed && !unit.Destroyed && !unit.Enroute
            && ReferenceEquals(unit.BuilderKey, m);
        var head = m.Orders.Count > 0 ? m.Orders[0] : null;
        if (member != m.Orders.Contains(unit))
        {
            // Inserting after the last order with a Key at or below the unit's keeps Orders sorted
            // by Key, with ties in arrival order.
            if (member) m.Orders.Insert(m.Orders.FindLastIndex(o => o.Key <= unit.Key) + 1, unit);
            else m.Orders.Remove(unit);
            // An emptied queue resets the target to the home system and discards all progress.
            if (m.Orders.Count == 0) { m.TargetKey = m.System; SetCompleted(game, m, 0); m.Overflow = 0; }
        }
        if (!ReferenceEquals(head, m.Orders.Count > 0 ? m.Orders[0] : null))
        {
            // When the head order changes, banked overflow moves onto the new head up to its cost.
            // For example, overflow 5 and cost 3 leave completed 3 and overflow 2. This may
            // complete the new head at once.
            int carried = Math.Min(Required(game, m), m.Overflow);
            SetCompleted(game, m, carried); m.Overflow -= carried;
        }
        Balance(game, m);
    }

    internal static void ResetTargets(GameState game, GameObject o)
    {
        foreach (var system in game.Systems) foreach (var mgr in system.Managers)
            if (mgr is { Orders.Count: 0 } && ReferenceEquals(mgr.TargetKey, o)) mgr.TargetKey = system;
    }

    public static void Balance(GameState game, ManufacturingManager m)
    {
        var all = Members(m);
        // With no usable member facilities, every queued order is destroyed.
        if (all.Count == 0) { foreach (var o in m.Orders.ToList()) Objects.Destroy(game, o, 22); return; }
        var members = all.Where(f => !f.Suspended).ToList();
        // Needed counts points still owed across the whole queue, after subtracting banked
        // overflow and completed points.
        int needed = TotalRequired(game, m) - m.Overflow - m.CompletedPoints;
        int active = members.Count(f => f.State != FacilityState.Idle);
        if (active < needed)
        {
            // Starts idle facilities with the lowest ProcessingRate first, never more than are
            // idle or needed.
            for (int i = Math.Min(needed - active, members.Count(f => f.State == FacilityState.Idle)); i > 0; i--)
            {
                var f = members.Where(f => f.State == FacilityState.Idle).MinBy(f => f.ProcessingRate);
                if (f == null) break;
                if (f.Usable) SetState(game, f, FacilityState.Waiting);
            }
        }
        else
        {
            int excess = active - needed;
            // Surplus facilities are idled in stage order (Waiting first, then Processing, then
            // Done), highest ProcessingRate first. For example, 3 active with 1 needed idles two.
            foreach (var state in new[] { FacilityState.Waiting, FacilityState.Processing, FacilityState.Done })
                while (excess > 0 && members.Where(f => f.State == state).MaxBy(f => f.ProcessingRate) is { } f)
                { SetState(game, f, FacilityState.Idle); excess--; }
        }
    }

    // --- Maintenance ---------------------------------------------
    public static void RecomputeSideTotals(GameState game)
    {
        RecomputeSide(game, Owner.Alliance);
        RecomputeSide(game, Owner.Empire);
    }

    public static void RecomputeSide(GameState game, Owner owner)
    {
        if (owner is not (Owner.Alliance or Owner.Empire)) return;
        // Demand sums the maintenance cost of existing objects of families 0x10–0x3F anywhere
        // inside a system.
        int demand = Placed(game)
            .Where(o => o.Existing && o.Owner == owner && Family.Of(o.Type) is >= 0x10 and < 0x40)
            .Sum(o => game.MaintenanceCost(o.Type));
        var (capMining, allocMining) = Reallocate(game, owner, 0x2C, demand);
        var (capRefining, allocRefining) = Reallocate(game, owner, 0x2D, demand);
        var side = game.Sides[owner];
        side.Demand = demand;
        // Usable capacity is limited by whichever of the two families has less. Allocation is
        // reported as the larger family's allocation, capped at that capacity.
        side.MaintenanceCapacity = Math.Min(capMining, capRefining);
        side.MaintenanceAllocated = Math.Min(Math.Max(allocMining, allocRefining),
            side.MaintenanceCapacity);
        UpdateExceeded(game, side);
    }

    private static (int Capacity, int Allocated) Reallocate(GameState game, Owner side,
        uint family, int demand)
    {
        // Sorting by Key makes the distribution order deterministic.
        var mgs = game.Facilities.Where(f => f.Owner == side
            && Family.Of(f.Type) == family && f.Usable && !f.Suspended).OrderBy(f => f.Key).ToList();
        int capacity = mgs.Sum(f => f.Capacity), allocated = mgs.Sum(f => f.Allocated);
        // Moves total allocation toward min(demand, capacity) in passes, adjusting each facility
        // toward its proportional share.
        int delta = Math.Min(demand, capacity) - allocated;
        bool growing = delta > 0;
        delta = Math.Abs(delta);
        while (delta > 0 && mgs.Any(f => growing ? f.Allocated != f.Capacity : f.Allocated != 0))
            foreach (var f in mgs)
            {
                if (delta == 0) break;
                // When growing, each facility gets its proportional share plus one, minus what it
                // holds, bounded by its free room and the remaining delta. For example, two
                // facilities of capacity 50 with 30 demanded rise mostly one unit per pass, ending
                // at 15 each.
                int weight = capacity == 0 ? 0 : growing
                    ? allocated * f.Capacity / capacity - f.Allocated + 1
                    : f.Allocated - (allocated - 1) * f.Capacity / capacity;
                weight = GameMath.Clamp(weight, 0, growing ? Math.Min(delta, f.Capacity - f.Allocated) : delta);
                if (weight > 0) { SetAllocated(game, f, f.Allocated + (growing ? weight : -weight));
                    allocated += growing ? weight : -weight; delta -= weight; }
            }
        return (capacity, allocated);
    }

    private static void UpdateExceeded(GameState game, SideState side)
    {
        bool over = side.Demand > side.MaintenanceCapacity;
        if (over == side.Exceeded) return;
        side.Exceeded = over;
        var timer = TimerCatalogue.Slot(game, 898, side.Ref, side);
        // Timer slot 898 starts for the 0x1C00 parameter when demand first exceeds capacity, and
        // stops when it no longer does.
        if (over) timer.Start(game, game.Params.General(0x1C00), 0);
        else timer.SetActive(game, false);
    }

    internal static void Autoscrap(GameState game, SideState side)
    {
        // Finds the owner key of this SideState by reference in game.Sides.
        var owner = game.Sides.First(s => ReferenceEquals(s.Value, side)).Key;
        var candidates = Placed(game).Where(o => o.Existing && o.Completed && o.Owner == owner
                && Family.Of(o.Type) is >= 0x10 and < 0x40 && game.MaintenanceCost(o.Type) != 0)
            .OrderBy(o => o.Key).ToList();
        // Candidates are sorted by Key so the random index picks the same object for the same
        // roll. Only the AutoscrapRequested flag is set here.
        if (candidates.Count > 0) candidates[game.Random.Roll(candidates.Count - 1, "0x530350")].AutoscrapRequested = true;
    }

    /// <summary>
    /// Yields every object nested at any depth below each system, parent before its contents,
    /// excluding the systems themselves.
    /// </summary>
    private static IEnumerable<GameObject> Placed(GameState game) => game.Systems.SelectMany(Descendants);

    private static IEnumerable<GameObject> Descendants(GameObject o)
        => o.Contents.SelectMany(c => Descendants(c).Prepend(c));

    private sealed class RefillEvent : GameEvent
    {
        /// <summary>
        /// Stock owner whose wait list this event serves.
        /// </summary>
        private readonly SideState side;
        /// <summary>
        /// Selects raw stock and the refinery list when true, refined stock and the manufacturing
        /// list when false.
        /// </summary>
        private readonly bool raw;

        public RefillEvent(SideState side, bool raw)
        {
            this.side = side;
            this.raw = raw;
        }

        public override int Priority => raw ? RawRefillPriority : RefinedRefillPriority;

        public override bool Run(GameState game)
        {
            // Each run serves at most one entry from the front of the list.
            var wait = raw ? side.RefineryWaitList : side.ManufacturingWaitList;
            if (wait.Count > 0 && Stock() > 0)
            {
                var (facility, counter) = wait[0];
                wait.RemoveAt(0);
                // Stale entries are dropped without using stock: the facility was destroyed, left
                // Waiting, or re-entered Waiting since queuing.
                if (!facility.Destroyed && facility.State == FacilityState.Waiting
                    && facility.WaitCounter == counter)
                {
                    if (raw) Economy.SetRaw(game, side, side.RawStock - 1);
                    else Economy.SetRefined(game, side, side.RefinedStock - 1);
                    Economy.SetPointPresent(game, facility, true);
                }
            }
            // Reports whether waiters and stock both remain, so another entry could be served.
            return wait.Count > 0 && Stock() > 0;
        }

        private int Stock() => raw ? side.RawStock : side.RefinedStock;
    }
}
