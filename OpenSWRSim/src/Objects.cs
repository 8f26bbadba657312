/*
 * Keeps each game object's lifecycle flags (created, completed, existing, usable, enroute,
 * destroyed, locked, deleted) consistent and spreads their changes to other modules. Each setter
 * changes a flag at most once, sends a view message and recomputes the flags derived from it.
 * Slower reactions are queued through Notify as clock events, where they run later with the values
 * captured at the time of the change. A destroyed object is moved to staging once it is unlocked
 * and empty. It is deleted only after both sides' views see it destroyed and acknowledge it.
 * Create sets owner and parent before the created and completed flags, so the recomputes already
 * see the container.
 */
namespace OpenSWR.Sim;

public static class Objects
{
    public const int NotificationPriority = 16;
    public const int PhasePriority = 342;
    public const int ReadyPriority = 780;
    public const int SystemPulsePriority = 1024;

    /// <summary>
    /// Handlers run later through the clock at the given priority. While game.Ready is false the
    /// handler is dropped rather than run, so reactions to changes made before readiness never
    /// happen.
    /// </summary>
    internal static void Notify(GameState game, Action<GameState> handler, int priority = NotificationPriority)
    {
        if (game.Ready) game.Clock.Post(new ActionEvent(priority, handler));
    }

    /* ========================= flag setters ========================= */

    public static void SetCreated(GameState game, GameObject o)
    {
        // The early return stops repeat calls from resending the view message or recomputing.
        if (o.Created) return;
        o.Created = true;
        game.ViewMessage(258, o, null, null);
        if (o is Facility f && f.IsMineOrRefinery) f.Capacity = 50;
        RecomputeExisting(game, o);
    }

    public static void SetCompleted(GameState game, GameObject o)
    {
        if (o.Completed) return;
        o.Completed = true;
        game.ViewMessage(259, o, null, null);
        // Completion also marks the object Constructed, which RecomputeEnroute and RecomputeTravel
        // require. Nothing here clears it again.
        o.Constructed = true;
        RecomputeUsable(game, o);
        Notify(game, g =>
        {
            g.Record(776, o.Ref, 0, 1);
            OnCompleted(g, o);
        });
    }

    public static void Destroy(GameState game, GameObject o, int reason)
    {
        // The reason is stored before the guards, so a repeat call or a call with reason 0 still
        // overwrites it. Reason 0 never destroys anything.
        o.DestroyedReason = reason;
        if (reason == 0 || o.Destroyed) return;
        o.Destroyed = true;
        game.StrikeDestroys?.Add((o, Combat.LiveSides(o), o.Completed));
        var parent = o.Container;
        if (parent != null) game.ViewMessage(770, o, parent, null);
        RecomputeExisting(game, o);
        // The contents are copied to a list first, so the loop is unaffected if the calls change
        // Contents.
        foreach (var item in o.Contents.Where(x => x.Existing).ToList()) Fleets.ParentDestroyed(game, item, true);
        SetEnrouteActive(game, o, false);
        SetHyperdriveActive(game, o, false);
        ClearAutorouting(game, o);
        RecomputeTravel(game, o);
        if (o is Fleet fleet) { fleet.Battle = false; fleet.Bombard = false; fleet.Assault = false; }
        if (o is StarSystem s)
        {
            // Destroying a system destroys each of its live managers with the same reason. Both
            // sides' knowledge of the system is then refreshed later, at priority 2049.
            foreach (var pod in s.Managers.Where(x => x != null && x.Existing && !x.Destroyed).ToList()) Destroy(game, pod, reason);
            Notify(game, g => { foreach (var instance in new[] { Owner.Alliance, Owner.Empire })
            {
                Knowledge.Update(g, s, 11, instance);
            } }, 2049);
        }
        // Only reasons 1 through 16 on a capital ship trigger injury checks, and only for
        // contained characters that are not themselves moving.
        if (Family.IsCapitalShip(o.Type) && reason >= 1 && reason <= 16)
        {
            foreach (var item in o.Contents.ToList()) if (item is Character c && c.Existing && !c.EnrouteActive) Missions.InjuryCheck(game, c, true);
        }
        if (o is Mission m) Missions.SetObjective(game, m, null);
        if (o is Agent a)
        {
            if (a.Mission != null) Prisoners.SetRemoveRequest(game, a);
            Prisoners.SetAdrift(game, a, false);
        }
        if (o is Character child) Prisoners.Destroyed(game, child);
        // This runs last so the deletion test sees every flag this method changed.
        ReadyTest(game, o);
    }

    internal static bool Deletable(GameObject o)
    {
        var f = Family.Of(o.Type);
        // Deletable means the family is below 128 other than 32 and 48–59, or is 248–250. For
        // example, family 50 gives false, 30 gives true and 249 gives true.
        return f is < 128u and not 32u and not (>= 48u and < 60u) or (>= 248u and <= 250u);
    }

    /// <summary>
    /// Alliance and Empire each keep their own acknowledgement flag, and any other owner uses the
    /// single real flag.
    /// </summary>
    internal static bool Acked(GameObject o, Owner instance) => instance is Owner.Alliance or Owner.Empire ? o.AckedViews[instance] : o.AckedReal;

    internal static void Acknowledge(GameState game, GameObject o, Owner instance)
    {
        bool exact = instance is not (Owner.Alliance or Owner.Empire);
        if (o.Deleted || Acked(o, instance)) return;
        // Acknowledging for the real state needs the object to be actually destroyed.
        // Acknowledging for a side needs that side's view to report destroyed as true; a null
        // result does not count.
        if (exact ? !o.Destroyed : Knowledge.ViewDestroyed(game, o, instance) != true) return;
        if (exact) o.AckedReal = true; else o.AckedViews = o.AckedViews.With(instance, true);
        ReadyTest(game, o);
    }

    internal static void ReadyTest(GameState game, GameObject o)
    {
        // Deletion needs all of the following: the object is destroyed, deletable, empty and
        // parked in Staging. Each side sees it destroyed and holds no views of its contents. A
        // created object needs the real acknowledgement. A side that saw it created needs that
        // side's acknowledgement.
        if (o == null || o.Deleted || o.ReadyForDelete) return;
        if (!o.Destroyed || !Deletable(o) || o.Contents.Count != 0 || o.Container != game.Staging) return;
        foreach (var instance in new[] { Owner.Alliance, Owner.Empire })
            if (Knowledge.ViewDestroyed(game, o, instance) != true || Knowledge.HasContentViews(game, o, instance)) return;
        if (o.Created && !o.AckedReal) return;
        foreach (var instance in new[] { Owner.Alliance, Owner.Empire })
            if (Knowledge.ViewCreated(game, o, instance) && !o.AckedViews[instance]) return;
        // The flag is set right away, so later calls return early and only one Delete is posted.
        o.ReadyForDelete = true;
        Notify(game, g => Delete(g, o), 2457);
    }

    private static void Delete(GameState game, GameObject o)
    {
        // This check guards against a second posted Delete for an object that is already gone.
        if (!o.ReadyForDelete || o.Deleted) return;
        game.Created.Remove(o);
        if (o is Fleet fleet) game.Fleets.Remove(fleet);
        if (o is Facility facility) game.Facilities.Remove(facility);
        if (o is Mission m) game.Missions.Remove(m);
        o.Remove();
        game.Views.Remove((o, Owner.Alliance));
        game.Views.Remove((o, Owner.Empire));
        o.LiveSides = SideSet.None;
        o.Deleted = true;
        // Timers keyed to this object are dropped unless their slot belongs to a TimerEvent still
        // pending on the clock.
        var named = game.Clock.TimedEvents.OfType<TimerEvent>().Select(e => e.Slot).ToHashSet();
        foreach (var key in game.Timers.Where(e => e.Key.Item2 == o.Ref && !named.Contains(e.Value)).Select(e => e.Key).ToList()) game.Timers.Remove(key);
    }

    private static void FinalMoveTest(GameState game, GameObject o)
    {
        // The family test is wider than Deletable, because families 32 and 48–59 are still moved
        // to staging. The posted handler checks the container again, so an object that has already
        // reached staging is not moved twice.
        bool final = o.Destroyed && !o.Locked && o.Contents.Count == 0 &&
            Family.Of(o.Type) is < 128u or (>= 248u and <= 250u);
        if (final) Notify(game, g => { if (o.Container != g.Staging) SetParent(g, o, g.Staging); }, 2456);
    }

    internal static void Lock(GameState game, GameObject o, int delta)
    {
        if (o == null || o.Deleted) return;
        // If a negative delta would take the count below zero, the LockFloor hook is called when
        // it is set, and the count is clamped. For example, a count of 1 with a delta of -3 calls
        // the hook and leaves 0.
        if (o.LockCount + delta < 0) game.LockFloor?.Invoke(o);
        o.LockCount = Math.Max(0, o.LockCount + delta);
        bool locked = o.LockCount > 0;
        if (o.Locked == locked) return;
        o.Locked = locked;
        // Only the change to unlocked schedules a move to staging.
        if (!locked) Notify(game, g => FinalMoveTest(g, o));
    }

    private static void RecomputeExisting(GameState game, GameObject o)
    {
        bool v = o.Created && !o.Destroyed;
        if (o.Existing == v) return;
        o.Existing = v;
        // When a manager stops existing, its pending orders are destroyed with reason 22, its
        // reservation is cleared and knowledge is told the system owner.
        if (o is ManufacturingManager pod && !o.Existing)
        {
            foreach (var order in pod.Orders.ToList()) Destroy(game, order, 22);
            pod.Reserved = false;
            Knowledge.ManagerOwnerChanged(game, pod, pod.System.Owner);
        }
        RecomputeUsable(game, o);
        // Container and system are captured now, so the deferred handler sees where the object was
        // when the change happened, even if it moves before the event runs.
        var p = o.Container;
        var system = o.System;
        Notify(game, g =>
        {
            // The last two arguments are the old and new values as 0 and 1.
            g.Record(768, o.Ref, v ? 0 : 1, v ? 1 : 0);
            OnExistingChanged(g, o, p, system, v);
        });
    }

    internal static void RecomputeUsable(GameState game, GameObject o)
    {
        // A fleet also needs a ready ship, so a fleet with no ready ships is never usable.
        bool v = o.Existing && o.Completed && !o.Enroute &&
            (o is not Fleet fleet || Fleets.HasReadyShip(fleet));
        if (o.Usable == v) return;
        o.Usable = v;
        game.ViewMessage(257, o, null, null);
        Knowledge.RecomputeLive(game, o);
        var p = o.Container;
        var system = o.System;
        Notify(game, g =>
        {
            g.Record(769, o.Ref, v ? 0 : 1, v ? 1 : 0);
            OnUsableChanged(g, o, p, system, v);
        });
        if (o is Facility f) Economy.FacilityUsableChanged(game, f);
        Repair.UpdateRepairActive(game, o);
        if (o is Character c) { TimerCatalogue.RecomputeForceActive(game, c); Prisoners.EscapeGate(game, c); }
    }

    public static void SetEnrouteActive(GameState game, GameObject o, bool value)
    {
        if (o.EnrouteActive == value) return;
        o.EnrouteActive = value;
        if (value && o is Agent carried && carried.Mission is { } carrying && carrying.Kind == 100u)
            game.StoryPost(512, o, 0, 1, carrying, null);
        Knowledge.RecomputeObserved(game, o);
        RecomputeTravel(game, o);
        // A troop unit that starts moving must pass a chance roll on WithdrawPercent. If the roll
        // fails, the unit is flagged as having run a blockade and destroyed with reason 13.
        if (value && Family.IsTroop(o.Type) && !game.Random.Chance(o.WithdrawPercent, "0x504990"))
        {
            o.DestroyedRunningBlockade = true;
            Destroy(game, o, 13);
        }
    }

    private static void RecomputeTravel(GameState game, GameObject o)
    {
        RecomputeEnroute(game, o);
        // Objects that are not constructed or are destroyed lose any destination. Objects carried
        // by a container copy its ETA and destination. Objects that travel themselves keep their
        // own values.
        if (!o.Constructed || o.Destroyed) { o.Eta = 0; o.Destination = null; }
        else if (!o.EnrouteActive) { o.Eta = o.Container?.Eta ?? 0; o.Destination = o.Container?.Destination; }
    }

    private static void RecomputeEnroute(GameState game, GameObject o)
    {
        // An object is enroute when it travels itself or its container is enroute. The recursion
        // below pushes the change down, so ships in a departing fleet become enroute and therefore
        // not usable.
        bool v = o.Constructed && !o.Destroyed && (o.EnrouteActive || o.Container is { Enroute: true });
        if (o.Enroute == v) return;
        o.Enroute = v;
        game.ViewMessage(260, o, null, null);
        RecomputeUsable(game, o);
        if (o is Character c) Prisoners.RecomputeHealing(game, c);
        foreach (var child in o.Contents.ToList()) RecomputeEnroute(game, child);
    }

    public static void SetHyperdriveActive(GameState game, GameObject o, bool value)
    {
        if (o.HyperdriveActive == value) return;
        o.HyperdriveActive = value;
        // Timer slot 903 for this object is switched on and off together with the hyperdrive flag.
        TimerCatalogue.Slot(game, 903, o.Ref, o).SetActive(game, value);
        Notify(game, g =>
        {
            g.Record(774, o.Ref, value ? 0 : 1, value ? 1 : 0);
            Fleets.OnHyperdriveChanged(g, o, value);
        });
    }

    public static void SetAutorouting(GameState game, GameObject o)
    {
        if (o.Autorouting) return;
        o.Autorouting = true;
        Notify(game, g => Fleets.OnAutorouting(g, o), 768);
        // When a fleet starts autorouting, completed capital ships aboard that do not travel
        // themselves and have speed 0 are destroyed with reason 5.
        if (o is Fleet fleet) foreach (var item in fleet.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Completed && !x.EnrouteActive).ToList())
            if (Orders.Speed(game, item) == 0) Destroy(game, item, 5);
    }

    internal static void ClearAutorouting(GameState game, GameObject o)
    {
        if (!o.Autorouting) return;
        o.Autorouting = false;
        Notify(game, g => Story.Notified(g, o), 768);
    }

    internal static void NotifyOwner(GameState game, GameObject o, Owner old)
    {
        var now = o.Owner;
        Notify(game, g =>
        {
            g.Record(770, o.Ref, (int)old, (int)now);
            OnOwnerChanged(g, o, old);
        });
    }

    public static void SetOwner(GameState game, GameObject o, Owner owner)
    {
        var old = o.Owner;
        if (old == owner) return;
        o.Owner = owner;
        game.ViewMessage(256, o, null, null);
        Knowledge.RecomputeLive(game, o);
        NotifyOwner(game, o, old);
        if (o is Agent a) Notify(game, g => Knowledge.OwnerFollowUp(g, a, old), 2048);
        if (o is Facility f) Economy.FacilityOwnerChanged(game, f);
    }

    public static void SetParent(GameState game, GameObject o, GameObject parent)
    {
        var old = o.Container;
        if (old == parent) return;
        // The new parent must not be null. The old parent may be null on first placement; the
        // record below then logs Staging as the old parent.
        parent.Add(o);
        game.ViewMessage(768, o, parent, old);
        Knowledge.ParentCopy(game, o, parent);
        ClearAutorouting(game, o);
        Knowledge.RecomputeObserved(game, o);
        RecomputeTravel(game, o);
        // Only a destroyed object arriving at Staging tells knowledge about it.
        if (o.Destroyed && parent == game.Staging) Knowledge.AtStaging(game, o);
        Notify(game, g =>
        {
            g.Record(800, o.Ref, (old ?? g.Staging).Ref, parent.Ref);
            OnParentChanged(g, o, old, parent);
        });
        if (o is Fleet f) { f.Reserve = false; f.NewFleet = false; }
        if (o is Character c) Prisoners.RecomputeCanHeal(game, c);
        // Both ends are tested, because the object may now sit in Staging and the old container
        // may now be empty.
        ReadyTest(game, o);
        ReadyTest(game, old);
    }

    public static T Create<T>(GameState game, T o, Owner owner, GameObject parent, bool created, bool completed) where T : GameObject
    {
        // The owner and parent are set before the created flag, so SetCreated's existence
        // recompute and its deferred reactions see a real container and owner.
        o.ClearFlags();
        game.Register(o);
        SetOwner(game, o, owner);
        SetParent(game, o, parent);
        if (created) SetCreated(game, o);
        if (completed) SetCompleted(game, o);
        return o;
    }

    /// <summary>
    /// This overload always marks the new object as created; only completion is optional.
    /// </summary>
    public static GameObject Create(GameState game, uint type, Owner owner, GameObject parent, bool completed) =>
        Create(game, NewGame.Instantiate(game, type), owner, parent, true, completed);

    /* ======================== cross-module reactions ======================== */

    private static void ContentExistingChanged(GameState game, GameObject container, GameObject o, bool added)
    {
        // Facility changes in a system rerun the facility check. Family 44 also reruns the mines
        // check, and an added facility of family 40 or higher suspends facilities.
        if (container is StarSystem system1 && Family.IsFacility(o.Type))
        {
            Systems.FacilitiesCheck(game, system1);
            if (Family.Of(o.Type) == 44u) Systems.MinesCheck(game, system1);
            if (added && Family.Of(o.Type) >= 40u) Systems.SuspendFacilities(game, system1);
        }

        if (container is StarSystem system && o is Fleet)
        {
            Fleets.Upkeep(game, system);
            Combat.SetFleetBlockade(system, system.Blockade);
        }
        else if (container is Fleet fleet && Family.IsCapitalShip(o.Type)) Fleets.ShipsChanged(game, fleet);
    }

    private static void ContentUsableChanged(GameState game, GameObject container, GameObject o)
    {
        if (container is StarSystem system) Fleets.SystemContentUsableChanged(game, system, o);
        else if (container is Fleet f && Family.IsCapitalShip(o.Type)) RecomputeUsable(game, f);
    }

    /// <summary>
    /// Only families 8 through 31 affect smuggling and repair.
    /// </summary>
    private static void SystemReevaluate(GameState game, StarSystem system, GameObject o, bool usable)
    {
        if (system == null) return;
        var f = Family.Of(o.Type);
        if (f is < 8u or >= 32u) return;
        Economy.UpdateSmuggling(game, system);
        if (usable) Repair.ContentUsable(game, system, o);
    }

    private static bool IsUnitFamily(GameObject o)
    {
        var f = Family.Of(o.Type);
        // Families 16 through 63 count as units for side totals, owner missions and completion
        // handling.
        return f is >= 16u and < 64u;
    }

    private static void OnExistingChanged(GameState game, GameObject o, GameObject parent, StarSystem location, bool value)
    {
        Story.Notified(game, o);

        if (o.Destroyed) Economy.ResetTargets(game, o);
        if (!o.Completed && o.BuilderKey is { } builder) Economy.UpdateQueue(game, builder, o);
        ContentExistingChanged(game, parent, o, value);
        if (location != null && !value) Combat.RecordLoss(game, location, o);
        if (!value) Victory.ExistingLost(game, o, location);

        if (IsUnitFamily(o))
        {
            Economy.RecomputeSide(game, o.Owner);

            // A completed unit destroyed with reason 20–22 refunds half its refined material cost
            // to its owner's side, using integer division. For example, a cost of 7 refunds 3.
            // Reason 22 is also the reason used when a vanished manager's orders are destroyed.
            if (o.Destroyed && game.Sides.TryGetValue(o.Owner, out var side) &&
                o.DestroyedReason is >= 20 and <= 22 &&
                o.Completed)
                Economy.SetRefined(game, side, side.RefinedStock + game.RefinedMaterialCost(o.Type) / 2);
        }

        FinalMoveTest(game, o);
    }

    private static void OnUsableChanged(GameState game, GameObject o, GameObject parent, StarSystem location, bool usable)
    {
        Story.Notified(game, o);
        ContentUsableChanged(game, parent, o);
        DeathStar.UsableChanged(game, o);
        SystemReevaluate(game, location, o, usable);
        if (IsUnitFamily(o)) Economy.RecomputeSide(game, o.Owner);
    }

    private static void OnOwnerChanged(GameState game, GameObject o, Owner old)
    {
        if (o is StarSystem || IsUnitFamily(o)) Missions.OwnerChanged(game, o);
        Economy.ResetTargets(game, o);
        if (!IsUnitFamily(o)) return;
        Economy.RecomputeSide(game, old);
        Economy.RecomputeSide(game, o.Owner);
    }

    private static void OnCompleted(GameState game, GameObject o)
    {
        if (!IsUnitFamily(o)) return;

        var pod = o.BuilderKey;
        if (pod != null)
            Economy.UpdateQueue(game, pod, o);

        // Units of family 48 or higher move to their builder through a mission only when they are
        // agents. Lower families travel from the builder as fleets or ships.
        if (Family.Of(o.Type) >= 48u)
        {
            if (pod != null && o is Agent agent)
                Missions.CreateMove(game, agent, pod);
        }
        else if (pod != null)
            Fleets.Travel(game, o, pod, o);

        if (!o.EnrouteActive)
            Fleets.DeploymentCheck(game, o);
    }

    private static void CommandKinds(GameObject o, GameObject old, GameObject now)
    {
        // Families 20–27 are command posts. A character of family 48–59 that moves loses its
        // CommandKind, unless it moves between two command posts inside the same container. When a
        // command post itself moves, every existing character of that range inside it loses its
        // CommandKind.
        static bool IsCommandPost(GameObject x) => x != null && Family.Of(x.Type) is >= 20u and < 28u;
        if (!IsCommandPost(o))
        {
            if (o is Character c && Family.Of(c.Type) is >= 48u and < 60u &&
                c.CommandKind != 0 && !(IsCommandPost(old) && IsCommandPost(now) && old.Container == now.Container))
                c.CommandKind = 0;
            return;
        }
        foreach (var c in o.Contents.OfType<Character>())
        {
            var cf = Family.Of(c.Type);
            if (cf is >= 48u and < 60u && c.Existing && c.CommandKind != 0) c.CommandKind = 0;
        }
    }

    private static void OnParentChanged(GameState game, GameObject o, GameObject old, GameObject now)
    {
        Story.Notified(game, o);
        CommandKinds(o, old, now);
        DeathStar.ParentChanged(game, o, old, now);
        Fleets.Travel(game, o, old, now);
        // A move counts as removal from the old container plus addition to the new one for
        // existence and usability reactions. System re-evaluation runs only when the system
        // actually changes.
        if (o.Existing)
        {
            ContentExistingChanged(game, old, o, false);
            ContentExistingChanged(game, now, o, true);
        }

        if (o.Usable)
        {
            ContentUsableChanged(game, old, o);
            ContentUsableChanged(game, now, o);
        }

        var oldSystem = old?.System;
        var newSystem = now.System;
        if (oldSystem != newSystem && o.Usable)
        {
            SystemReevaluate(game, oldSystem, o, true);
            SystemReevaluate(game, newSystem, o, true);
        }

        // The old container may now be empty, so it gets the move-to-staging test again.
        if (old != null) FinalMoveTest(game, old);
        // A destroyed, deletable object that moves is acknowledged for the real state, which can
        // let ReadyTest delete it later.
        if (o.Destroyed && Deletable(o)) Acknowledge(game, o, Owner.None);
    }
}
