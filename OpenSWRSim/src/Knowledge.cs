using System;
using System.Collections.Generic;
using System.Linq;
using OpenSWR.Data;

namespace OpenSWR.Sim;

/// <summary>
/// The per-player partial information layer: a side presents an object live
/// while it owns it or observes it (completed and not en route); otherwise the
/// side presents the View copied at its last observation. This class computes
/// what each side currently knows, copies values at transition times, and
/// updates the copies when something the side can see changes. Copies are
/// Views owned by GameState.Views.
/// </summary>
public static class Knowledge
{
    private static readonly Owner[] Sides = { Owner.Alliance, Owner.Empire };

    private static bool IsAbode(GameObject o) => Family.Of(o.Type) == 152;

    /// <summary>
    /// ManufacturingManager is never cached in LiveSides and always presents live only to its
    /// owner; other objects lazily default to owner-only on first ask.
    /// </summary>
    private static SideSet Live(GameObject o) =>
        o is ManufacturingManager ? SideSet.Only(o.Owner) : (o.LiveSides ??= SideSet.Only(o.Owner));

    public static bool IsLive(GameObject o, Owner side) => Live(o)[side];

    internal static void RecomputeLive(GameState game, GameObject o)
    {
        // Managers are skipped because their live set is fixed to the owner; deleted objects keep
        // whatever presentation they had.
        if (!game.Ready || o is ManufacturingManager || o.Deleted) return;
        var old = Live(o);
        var set = SideSet.None;
        foreach (var side in Sides)
            if (o.Owner == side || (o.Observed[side] && o.Completed && !o.Enroute)) set = set.With(side, true);
        // No change in the live set means no snapshot and no role posting, so repeated recomputes
        // are cheap and silent.
        if (set == old) return;
        o.LiveSides = set;
        foreach (var side in Sides)
            if (old[side] && !set[side]) Snapshot(game, o, side, true);
            else if (!old[side] && set[side])
            {
                // The held role mission is read before the view is refreshed so PostRole can
                // compare it against the live mission.
                var stale = Role(game, o, side);
                game.ViewRefreshed(o, side);
                if (o is StarSystem s) CopyNeverControlled(game, s, side);
                PostRole(game, o, stale);
                // Once live, the held copy's parent and role no longer apply; clearing them keeps
                // ContentViews and Role from reporting stale links.
                if (game.Views.TryGetValue((o, side), out var v)) { v.Parent = null; v.RoleMission = null; }
                // Held copies still recorded under this object but not actually inside it are
                // staged, ordered by key so messages come out in a stable order. ToList is needed
                // because Drop mutates the views being enumerated.
                foreach (var e in game.Views.Where(e => e.Key.Side == side && e.Value.Parent == o && !IsLive(e.Key.Object, side)).OrderBy(e => e.Key.Object.Key).ToList())
                    if (e.Key.Object.Container != o) { Drop(game, e.Key.Object, side, e.Value); Pass(game, e.Key.Object, side); }
                Objects.ReadyTest(game, o);
            }
    }

    // Stage one view: its parent moves to staging and the side's controller
    // is told about the move.
    private static void Drop(GameState game, GameObject x, Owner side, View v)
    {
        // Already staged: no repeat message and no ready tests.
        if (v.Parent == game.Staging) return;
        var old = v.Parent;
        v.Parent = game.Staging;
        // Message 768 carries the object, the new parent and the old one; sides without a
        // controller, or a game not yet ready, get no message.
        if (game.Controllers.ContainsKey(side) && game.Ready) game.Messages.Add((side, 768, x, game.Staging, old));
        Objects.ReadyTest(game, x);
        // Both the moved object and its former parent may change readiness, so both are retested.
        Objects.ReadyTest(game, old);
    }

    // The day a side's knowledge of an object was last brought up to date:
    // today while presenting it live.
    public static int UpdatedDay(GameState game, GameObject o, Owner side) =>
        IsLive(o, side) ? game.Day : game.Views.TryGetValue((o, side), out var v) ? v.Updated : 0;

    /// <summary>
    /// Null means the side has neither a live presentation nor a held copy, which callers can tell
    /// apart from a known false.
    /// </summary>
    internal static bool? ViewDestroyed(GameState game, GameObject o, Owner side) =>
        IsLive(o, side) ? o.Destroyed : game.Views.TryGetValue((o, side), out var v) ? v.Destroyed : (bool?)null;

    internal static bool ViewCreated(GameState game, GameObject o, Owner side) =>
        IsLive(o, side) ? o.Created : game.Views.TryGetValue((o, side), out var v) && v.Created;

    internal static bool HasContentViews(GameState game, GameObject o, Owner side) =>
        o.Contents.Any(x => IsLive(x, side)) || game.Views.Any(e => e.Key.Side == side && e.Value.Parent == o && !IsLive(e.Key.Object, side));

    // An object got a new live parent: live presentations run the staging
    // pass; a held copy recorded under another parent the side sees live is
    // staged.
    internal static void ParentCopy(GameState game, GameObject o, GameObject parent)
    {
        if (!game.Ready) return;
        foreach (var side in Sides)
            if (IsLive(o, side)) Pass(game, o, side);
            else if (game.Views.TryGetValue((o, side), out var v) && v.Parent is { } p && p != parent && IsLive(p, side))
            {
                Drop(game, o, side, v);
                Pass(game, o, side);
            }
    }

    // Current view parent under a side's ownership: live face's container,
    // else the view's recorded parent.
    public static GameObject ViewParent(GameState game, GameObject x, Owner side) =>
        IsLive(x, side) ? x.Container : (game.Views.TryGetValue((x, side), out var cv) ? cv.Parent : null);

    // A side's children of a container: live contents plus held views
    // recorded under it.
    private static List<GameObject> ContentViews(GameState game, GameObject o, Owner side) =>
        o.Contents.Where(x => IsLive(x, side))
            .Concat(game.Views.Where(e => e.Key.Side == side && e.Value.Parent == o && !IsLive(e.Key.Object, side)).Select(e => e.Key.Object))
            .Distinct().OrderBy(x => x.Key).ToList();

    // The staging pass for one side: children first, then - when the object
    // is destroyed, unlocked and staged - its children's views are staged,
    // its view is marked destroyed and staged too.
    private static void Pass(GameState game, GameObject x, Owner side)
    {
        // Nothing happens unless the side's chain of parents reaches staging or breaks off at an
        // unlocated held copy.
        if (!InStaging(game, x, side)) return;
        // Children are passed first so a destroyed child is marked before its parent stages the
        // rest.
        foreach (var y in ContentViews(game, x, side)) Pass(game, y, side);
        if (x.Destroyed && !x.Locked && x.Container == game.Staging)
        {
            foreach (var y in ContentViews(game, x, side))
                if (game.Views.TryGetValue((y, side), out var vy)) Drop(game, y, side, vy);
            var live = IsLive(x, side);
            View v = null;
            // A side with no located copy of a destroyed, non-live object gets a neutral copy
            // placed directly in staging so the destruction can be recorded.
            if (!live && (!game.Views.TryGetValue((x, side), out v) || v.Parent == null))
                (v ??= game.Views[(x, side)] = new View { Owner = Owner.Neutral }).Parent = game.Staging;
            // The created flag decides whether the side is told; a side that never knew the object
            // existed gets no 770 message and no strike.
            var flag = live ? x.Created : v.Created;
            if (x is Agent ag) RoleClear(game, ag, side, flag, v);
            // A live object has no copy to mark, so the pass ends after clearing its role.
            if (v == null) return;
            // Destroyed is set only once, so the 770 message and the strike fire at most once per
            // side.
            if (!v.Destroyed)
            {
                v.Destroyed = true;
                if (flag && game.Controllers.ContainsKey(side) && game.Ready) game.Messages.Add((side, 770, x, game.Staging, null));
                if (flag) Combat.StrikeStaged(game, x, side, v.Completed);
                Objects.ReadyTest(game, x);
            }
            Drop(game, x, side, v);
        }
    }

    private static bool InStaging(GameState game, GameObject x, Owner side)
    {
        for (var c = x; c != null; c = ViewParent(game, c, side))
        {
            if (c == game.Staging) return true;
            // A held copy with no recorded parent, for an object that has a real container, counts
            // as lost, which is treated like being in staging.
            if (!IsLive(c, side) && c.Container != null && (!game.Views.TryGetValue((c, side), out var v) || v.Parent == null)) return true;
        }
        return false;
    }

    private static View Snapshot(GameState game, GameObject o, Owner side, bool fromLive = false)
    {
        // A missing copy is created on demand, so a snapshot always leaves a view in
        // GameState.Views.
        if (!game.Views.TryGetValue((o, side), out var v)) game.Views[(o, side)] = v = new View();
        var oldParent = v.Parent; var oldDestroyed = v.Destroyed;
        v.Owner = o.Owner; v.Parent = o.Container; v.Destroyed = o.Destroyed;
        v.Enroute = o.Enroute; v.EnrouteActive = o.EnrouteActive; v.Completed = o.Completed; v.Created = o.Created;
        v.BuilderKey = o.BuilderKey;
        if (o is Agent ag) v.RoleMission = ag.Mission;
        if (o is StarSystem s) { v.Uprising = s.Uprising; v.Populated = s.Populated; v.Support = s.Support; v.Explored = s.Explored; v.Blockade = s.Blockade; v.Battle = s.Battle; v.Control = s.Control; }
        // The live→private conversion keeps the copy's never-been-controlled flag.
        if (o is StarSystem ns && !fromLive) v.NeverBeenControlled = ns.NeverBeenControlled;
        // The manager's target is remembered on the manager itself, indexed by side, rather than
        // on the View.
        if (o is ManufacturingManager m) { m.ViewTargetKey[(int)side] = m.TargetKey; v.QueueCount = m.Orders.Count; }
        if (o is Mission mm) { v.TaskStatus = mm.TaskStatus; v.CompletionStatus = mm.CompletionStatus; }
        if (o is Character ch) v.Captured = ch.Captured;
        v.Damaged = o.Damaged; v.Usable = o.Usable;
        // Speed is stored only for capital ships; other objects keep whatever speed the copy had.
        if (Family.IsCapitalShip(o.Type)) v.Speed = Orders.Speed(game, o);
        v.Updated = game.Day;
        // A refresh that changed the copy's destroyed flag or parent re-runs
        // the ready tests; skipped for the live→private conversion.
        if (!fromLive && (v.Destroyed != oldDestroyed || v.Parent != oldParent))
        {
            Objects.ReadyTest(game, o);
            if (v.Parent != oldParent) Objects.ReadyTest(game, oldParent);
        }
        return v;
    }

    // Folds the system's current support onto every side's held copy.
    internal static void CopySupport(GameState game, StarSystem s)
    {
        // Only sides holding a copy are updated; a live side already sees the current support.
        foreach (var side in Sides.Where(side => !IsLive(s, side)))
        {
            if (!game.Views.TryGetValue((s, side), out var v)) game.Views[(s, side)] = v = new View { Owner = Owner.Neutral };
            Changed(game, side, 320, s, v.Support != s.Support);
            v.Support = s.Support;
        }
    }

    // Folds the system's current uprising flag onto every side's held copy.
    internal static void CopyUprising(GameState game, StarSystem s)
    {
        foreach (var side in Sides.Where(side => !IsLive(s, side)))
        {
            if (!game.Views.TryGetValue((s, side), out var v)) game.Views[(s, side)] = v = new View { Owner = Owner.Neutral };
            Changed(game, side, 331, s, v.Uprising != s.Uprising);
            v.Uprising = s.Uprising;
        }
    }

    private static void CopyNeverControlled(GameState game, StarSystem s, Owner side)
    {
        if (game.Views.TryGetValue((s, side), out var v)) v.NeverBeenControlled = s.NeverBeenControlled;
        else if (s.NeverBeenControlled)
            game.Views[(s, side)] = new View { Owner = Owner.Neutral, NeverBeenControlled = true };
    }

    // A live presentation keeps that side's held copy of the
    // never-been-controlled flag aligned with the live value.
    internal static void NeverControlledChanged(GameState game, StarSystem s)
    {
        foreach (var side in Sides.Where(side => IsLive(s, side)))
        {
            // Only a mismatch between the held flag and the live flag triggers a copy and message
            // 332; the fourth field is the system when the flag is set, else null.
            if (NeverControlled(game, s, side) == s.NeverBeenControlled) continue;
            CopyNeverControlled(game, s, side);
            if (game.Controllers.ContainsKey(side) && game.Ready) game.Messages.Add((side, 332, s, s.NeverBeenControlled ? s : (GameObject)null, null));
        }
    }

    public static bool NeverControlled(GameState game, StarSystem s, Owner side) =>
        game.Views.TryGetValue((s, side), out var v) && v.NeverBeenControlled;

    private static void Changed(GameState game, Owner side, int type, GameObject o, bool changed)
    {
        // All change notices share this gate: a real change, a controller for the side, and a
        // ready game.
        if (changed && game.Controllers.ContainsKey(side) && game.Ready) game.Messages.Add((side, type, o, null, null));
    }

    /// <summary>Make side's as-known View of o current.</summary>
    internal static void Refresh(GameState game, GameObject o, Owner side)
    {
        // A live side needs no copy; Refresh only maintains held views.
        if (IsLive(o, side)) return;
        var old = Role(game, o, side);
        game.ViewRefreshed(o, side);
        Snapshot(game, o, side);
        PostRole(game, o, old);
    }

    private static Mission Role(GameState game, GameObject o, Owner side) =>
        game.Views.TryGetValue((o, side), out var v) ? v.RoleMission : null;

    private static void PostRole(GameState game, GameObject o, Mission stale)
    {
        if (o is Agent a && stale != a.Mission) Missions.PostRole(game, a, stale, a.Mission);
    }

    internal static void AtStaging(GameState game, GameObject o)
    {
        foreach (var side in Sides) Pass(game, o, side);
    }

    /// <summary>
    /// Clears a staged agent's mission role: the live mission link and every
    /// side's held role pointer, posting the role change for each cleared one.
    /// </summary>
    private static void RoleClear(GameState game, Agent a, Owner side, bool flag, View pv)
    {
        var m = a.Mission;
        if (m == null)
        {
            if (pv?.RoleMission is { } held)
            {
                pv.RoleMission = null;
                Missions.PostRole(game, a, held, null);
            }
            return;
        }
        // The live mission link is cut first; every side is then checked for a role pointer to
        // post as removed.
        a.Mission = null;
        var passed = false;
        foreach (var other in Sides)
        {
            var me = passed ? null : m;
            // After the first side that posts the live mission, passed makes later live sides post
            // nothing, so it is reported at most once. The staged side only posts when it knew the
            // object was created.
            if (IsLive(a, other)) passed = passed || other != side || flag;
            else if (game.Views.TryGetValue((a, other), out var v)) { me = v.RoleMission; v.RoleMission = null; }
            else continue;
            if (me != null && (other != side || flag)) Missions.PostRole(game, a, me, null);
        }
    }

    /// <summary>
    /// The looker's partial information: live objects answer directly; held
    /// views answer as they were seen. A held object other than a system or
    /// abode is located through its recorded parent.
    /// </summary>
    public static Seen See(GameState game, GameObject o, Owner side)
    {
        if ((side is Owner.Alliance or Owner.Empire) && !IsLive(o, side))
        {
            game.Views.TryGetValue((o, side), out var v);
            // A held non-system, non-abode object is located through its recorded parent: a system
            // or abode parent is the location itself; a loose top-level parent resolves to its
            // System; anything else recurses.
            var subject = o is not StarSystem && !IsAbode(o) ? (v?.Parent is GameObject p ? (p is not StarSystem && !IsAbode(p) ? (p.Container == null && p.System != null ? p.System : See(game, p, side).Location) : p) : null) : o;
            // Without a copy every field falls back to neutral, false or zero and the location is
            // null.
            return new(v?.Owner ?? Owner.Neutral, v?.Destroyed ?? false, v?.Enroute ?? false, subject, v?.Uprising ?? false, v?.Populated ?? false, v?.Captured ?? false, v?.Support ?? 0, v?.Completed ?? false, v?.BuilderKey, v?.Explored ?? false, v?.EnrouteActive ?? false, v?.Blockade ?? false, v?.Battle ?? false);
        }
        var s = o as StarSystem; return new(o.Owner, o.Destroyed, o.Enroute, Missions.Location(o), s?.Uprising ?? false, s?.Populated ?? false, (o as Character)?.Captured ?? false, s?.Support ?? 0, o.Completed, o.BuilderKey, s?.Explored ?? false, o.EnrouteActive, s?.Blockade ?? false, s?.Battle ?? false);
    }

    // What a side knows of a fleet's damage and speed: the live values
    // while presenting the live fleet, else the held view's recorded pair,
    // else default.
    public static (bool damaged, int speed) Damage(GameState game, GameObject o, Owner side) =>
        IsLive(o, side) ? (o.Damaged, Orders.Speed(game, o)) : (game.Views.TryGetValue((o, side), out var v) ? (v.Damaged, v.Speed) : (false, 0));

    public static GameObject Location(GameState game, GameObject o, Owner side) => See(game, o, side).Location;

    // A target the side can't locate fails as destroyed or undefined.
    public static OrderResult? TargetCheck(GameState game, GameObject o, Owner side)
    {
        var v = See(game, o, side);
        // An incomplete object is located by its builder, so an unfinished target still resolves
        // while its builder can be found.
        var loc = v.Completed ? v.Location : v.BuilderKey is { } c ? Missions.Location(c) : null;
        // Result 64/33 means the target is known destroyed; 64/32 means it can't be located for
        // any other reason.
        return loc != null ? null : v.Destroyed ? new(64, 33) : new(64, 32);
    }

    private static bool Inherits(GameObject o)
    {
        var f = Family.Of(o.Type); return f >= 8 && f < 48;
    }

    // An object inherits its container's observation unless it is in transit.
    internal static void RecomputeObserved(GameState game, GameObject o)
    {
        if (!game.Ready) return;
        if (o is StarSystem || !Inherits(o)) return;
        // In transit an object is observed by no side, whatever its container sees.
        var set = o.Container is GameObject c && !o.EnrouteActive ? c.Observed : SideSet.None;
        Set(game, o, set);
    }

    // A system is observed by its owner and by every side with a usable
    // fleet in it.
    internal static void RecomputeSystem(GameState game, StarSystem s)
    {
        if (!game.Ready) return;
        var set = SideSet.None;
        foreach (var side in Sides)
            if (s.Owner == side || s.Contents.Any(f => f is Fleet && f.Usable && f.Owner == side)) set = set.With(side, true);
        Set(game, s, set);
    }

    private static void Set(GameState game, GameObject o, SideSet observed)
    {
        // Stopping on no change keeps the recursion through contents from revisiting unchanged
        // subtrees.
        if (o.Observed == observed) return;
        o.Observed = observed;
        RecomputeLive(game, o);
        // Contents are copied to a list because recomputing them can change live sets and views
        // while iterating.
        foreach (var c in o.Contents.ToList()) RecomputeObserved(game, c);
    }

    private static bool In(GameObject o, uint lo, uint hi) => Family.Of(o.Type) >= lo && Family.Of(o.Type) < hi;

    /// <summary>
    /// Refreshes a side's knowledge of a system and the part of its contents
    /// the mode selects; held copies no longer in the refreshed container are
    /// staged.
    /// </summary>
    public static void Update(GameState game, StarSystem s, int mode, Owner side)
    {
        // Only the two playing sides and modes 1 through 12 do anything.
        if ((side != Owner.Alliance && side != Owner.Empire) || mode is < 1 or > 12) return;
        void Refresh2(GameObject container, Func<GameObject, bool> range)
        {
            foreach (var o in container.Contents.Where(range).ToList()) Refresh(game, o, side);
            // Held copies within the range that are no longer in this container are staged, so the
            // side learns they left.
            foreach (var o in ContentViews(game, container, side).Where(x => range(x) && x.Container != container).ToList())
            {
                Drop(game, o, side, game.Views[(o, side)]);
                Pass(game, o, side);
            }
        }
        // Modes 8, 10 and 11 refresh the whole system; the others update only ownership,
        // population and exploration, adding support and control in modes 1 and 6 and the uprising
        // flag in mode 6.
        if (mode is 8 or 10 or 11) Refresh(game, s, side);
        else if (!IsLive(s, side))
        {
            if (!game.Views.TryGetValue((s, side), out var v)) game.Views[(s, side)] = v = new View();
            Changed(game, side, 256, s, v.Owner != s.Owner);
            Changed(game, side, 329, s, v.Populated != s.Populated);
            Changed(game, side, 330, s, v.Explored != s.Explored);
            v.Owner = s.Owner; v.Populated = s.Populated; v.Explored = s.Explored;
            v.Updated = game.Day;
            if (mode is 1 or 6)
            {
                Changed(game, side, 320, s, v.Support != s.Support);
                v.Support = s.Support; v.Control = s.Control;
            }
            if (mode == 6)
            {
                Changed(game, side, 331, s, v.Uprising != s.Uprising);
                v.Uprising = s.Uprising;
            }
        }
        if (mode == 6)
            foreach (var container in new GameObject[] { s }.Concat(s.Contents.OfType<Fleet>().SelectMany(f => f.Contents.Where(x => Family.IsCapitalShip(x.Type)))).ToList())
            {
                // Mode 6 also refreshes command-holding characters in the system and in its
                // fleets' capital ships, and stages held commanders that have left.
                foreach (var c in container.Contents.OfType<Character>().Where(x => Family.Of(x.Type) < 60 && x.Existing && x.CommandKind != 0).ToList())
                    Refresh(game, c, side);
                foreach (var kv in game.Views.Where(e => e.Key.Side == side && e.Value.Parent == container && !IsLive(e.Key.Object, side)).OrderBy(e => e.Key.Object.Key).ToList())
                    if (kv.Key.Object is Character ch && ch.CommandKind != 0 && ch.Container != container)
                    {
                        Drop(game, ch, side, kv.Value);
                        Pass(game, ch, side);
                    }
            }
        Func<GameObject, bool> r = mode switch { 3 => o => In(o, 16, 32) || In(o, 34, 40), 4 => o => In(o, 160, 176) || In(o, 40, 48), 5 or 6 or 7 => o => o is Fleet, 8 => o => In(o, 32, 48) || In(o, 16, 32) || In(o, 160, 176) || o is Fleet, 9 => o => In(o, 48, 64), 10 => _ => true, 11 => o => In(o, 16, 64) || In(o, 160, 176), 12 => o => In(o, 32, 48), _ => _ => false };
        // Fleets and their contents are refreshed only for modes 5 to 8 and 10, despite the name.
        var planets = mode is >= 5 and <= 8 or 10;
        Func<GameObject, bool> items = mode switch { 7 or 10 => _ => true, 8 => o => In(o, 16, 32), _ => null };
        Refresh2(s, r);
        if (mode is 4 or 8 or 10 or 11)
        {
            foreach (var m in s.Managers.OfType<ManufacturingManager>())
                Refresh(game, m, side);
        }
        if (!planets) return;
        foreach (var f in s.Contents.OfType<Fleet>().ToList())
        {
            Refresh2(f, _ => true);
            if (items != null)
                foreach (var x in f.Contents.Where(x => Family.IsCapitalShip(x.Type)).ToList())
                    Refresh2(x, items);
        }
    }

    private static void CopyTargetKey(ManufacturingManager m, Owner side)
    {
        if (!IsLive(m, side)) m.ViewTargetKey[(int)side] = m.TargetKey;
    }

    // A manager's target as the side knows it: the live target while
    // presenting it live, else the remembered copy.
    public static GameObject TargetKey(ManufacturingManager m, Owner side) =>
        IsLive(m, side) ? m.TargetKey : m.ViewTargetKey[(int)side];

    public static bool Reserved(ManufacturingManager m, Owner side) => IsLive(m, side) && m.Reserved;

    // The queue length is live while presenting the manager, else the
    // remembered count.
    public static int QueueCount(GameState game, ManufacturingManager m, Owner side) =>
        IsLive(m, side) ? m.Orders.Count : game.Views.TryGetValue((m, side), out var v) ? v.QueueCount : 0;

    internal static void ManagerOwnerChanged(GameState game, ManufacturingManager m, Owner old)
    {
        if (!game.Ready) return;
        // The previous owner is told of the owner change and keeps a copy before the new owner's
        // view is refreshed.
        if (old is Owner.Alliance or Owner.Empire) { Changed(game, old, 256, m, true); Snapshot(game, m, old, true); }
        if (m.Owner is Owner.Alliance or Owner.Empire) game.ViewRefreshed(m, m.Owner);
    }

    // The side's knowledge of a system's control: live while presenting it,
    // else the held copy.
    public static SystemControl Control(GameState game, StarSystem s, Owner side) =>
        IsLive(s, side) ? s.Control : game.Views.TryGetValue((s, side), out var v) ? v.Control : default;

    internal static void UpdateAt(GameState game, GameObject o, int mode, params Owner[] sides)
    {
        if (o.System is not StarSystem s) return;
        foreach (var side in sides) Update(game, s, mode, side);
    }

    // A look by one side at an object: when it sits inside something other
    // than its system, the side's view of that system's fleets is refreshed
    // first, then the object itself.
    internal static void Reveal(GameState game, GameObject o, Owner side)
    {
        if (o.Container is not GameObject container) return;
        if (Missions.Location(o) is not GameObject location) return;
        if (location is StarSystem s && container is not StarSystem) Update(game, s, 5, side);
        Refresh(game, o, side);
    }

    internal static void CoreOwnerFollowUp(GameState game, StarSystem s)
    {
        foreach (var side in Sides) { Update(game, s, 12, side); Update(game, s, 4, side); }
    }

    /// <summary>The refresh after a live ownership flip: the previous owner
    /// keeps a copy of what it last knew.</summary>
    internal static void OwnerFollowUp(GameState game, GameObject o, Owner old)
    {
        if (old is Owner.Alliance or Owner.Empire) Refresh(game, o, old);
    }

    /// <summary>
    /// A finished mission refreshes its owner's view of the target system and
    /// of the objective, when the owner knows the objective to be at the
    /// target location.
    /// </summary>
    internal static void Finalize(GameState game, Mission m)
    {
        // Only mission kinds from 81 up to but not including 116, apart from 88, refresh
        // knowledge.
        if (m.Kind is < 81 or >= 116 or 88) return;
        // A mission that ended before phase 5 refreshes only when its target is its origin.
        if (m.LastPhase < 5 && m.TargetLocation != m.Origin) return;
        if (m.TargetLocation is StarSystem sys) Update(game, sys, 6, m.Owner);
        // The objective is refreshed only if the owner already places it at the mission's target,
        // so a moved objective is not revealed.
        if (m.Objective is { } held && held is not StarSystem && !IsAbode(held) && m.TargetLocation is { } dest && See(game, held, m.Owner).Location == dest)
            Refresh(game, held, m.Owner);
    }

    internal static void Setup(GameState game)
    {
        foreach (var o in game.Systems.Concat(game.Created).Concat(game.Characters))
            o.LiveSides = SideSet.Only(o.Owner);
        // The mission manager is observed and live to both sides.
        game.MissionManager.Observed = SideSet.Both;
        game.MissionManager.LiveSides = SideSet.Both;
        foreach (var s in game.Systems.Concat<GameObject>(game.Abodes.Values))
            foreach (var side in Sides.Where(side => !IsLive(s, side)))
            {
                if (!game.Views.TryGetValue((s, side), out var v)) game.Views[(s, side)] = v = new View { Owner = Owner.Neutral };
                // Non-owners start with neutral system and abode copies that still carry completion,
                // creation and usability.
                v.Completed = s.Completed; v.Created = s.Created; v.Usable = s.Usable;
            }
        foreach (var m in game.Systems.SelectMany(s => s.Managers).OfType<ManufacturingManager>())
            foreach (var side in Sides) CopyTargetKey(m, side);
        foreach (var s in game.Systems.Where(s => Family.Of(s.Type) is >= 144 and < 146))
            foreach (var side in Sides)
            {
                Refresh(game, s, side);
                foreach (var m in s.Contents.Where(x => In(x, 32, 48)).ToList()) Refresh(game, m, side);
            }
        Update(game, game.System(Refs.Yavin), 10, Owner.Empire);
    }
}
