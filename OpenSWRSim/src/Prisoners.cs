/*
 * Tracks each character's prisoner state and the flags that depend on it. SetState is the entry
 * point. It derives the captured flag, which swaps the owner away from or back to the natural side
 * and starts or stops the escape timer, and it recomputes healing. OnStateChanged is queued to run
 * afterwards. Injury and healing use timer slot 0x388 and escape uses slot 0x38a. Agents that are
 * autorouting or adrift are pulled into their location and batched by Group into autorouting
 * missions. Agents with no fallback destination go to their side's jail abode through
 * NoDestination.
 */
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;

namespace OpenSWR.Sim;

/// <summary>§2.11 — prisoners, injury, health, escape.</summary>
public static class Prisoners
{
    /// <summary>
    /// Only Captured sets the captured flag in SetState; the other four values all clear it.
    /// </summary>
    public const int Captured = 0, Escaped = 1, Released = 2, Rescued = 3, Free = 4;
    /// <summary>
    /// Abode keys NoDestination picks by the agent's current owner when Missions.Fallback finds
    /// nothing.
    /// </summary>
    public const uint AllianceJail = 0x98000440, EmpireJail = 0x98000480;

    /// <summary>§2.11.6: the side the system rule allows on its own; Neutral otherwise.</summary>
    public static Owner NaturalSide(GameState game, Character c)
    {
        // Neutral results when both sides or neither side are allowed, so an ambiguous character has
        // no natural side.
        var credited = Systems.Allowed(game, c, Owner.Alliance);
        var other    = Systems.Allowed(game, c, Owner.Empire);
        return credited && !other ? Owner.Alliance
             : other && !credited ? Owner.Empire : Owner.Neutral;
    }

    /// <summary>§2.11.5. Captor is not cleared if the state is unchanged.</summary>
    public static void SetState(GameState game, Character c, int state)
    {
        // Re-entering the same state queues no notification and leaves autorouting untouched.
        if (c.State == state)
            return;
        c.State = state;
        SetCaptured(game, c, state == Captured);
        // Captor is cleared after SetCaptured, so Capture has to set it again once SetState
        // returns.
        c.Captor = null;
        Objects.SetAutorouting(game, c);
        // The mission is not left here; the deferred check in SetRemoveRequest only leaves if the
        // character is destroyed by then.
        if (c.Mission != null)
            SetRemoveRequest(game, c);
        // The queued handler gets the state as it was set, so OnStateChanged can see that a later
        // change has superseded this one.
        Objects.Notify(game, g => OnStateChanged(g, c, state), 16);
    }

    private static void SetCaptured(GameState game, Character c, bool captured)
    {
        if (c.Captured == captured)
            return;
        c.Captured = captured;
        SetCanEscape(game, c, captured);
        c.EscapeRequest = false;
        var natural = NaturalSide(game, c);
        // Capturing gives the side opposite Alliance: natural Alliance becomes Empire, and natural
        // Empire or Neutral becomes Alliance; freeing restores the natural side, which may be
        // Neutral.
        Objects.SetOwner(game, c, captured
            ? (natural == Owner.Alliance ? Owner.Empire : Owner.Alliance) : natural);
        // Runs after the owner change because CanHeal compares the container's owner with the new
        // owner.
        RecomputeCanHeal(game, c);
        TimerCatalogue.RecomputeForceActive(game, c);
        CommandKindCheck(c);
    }

    // Command is dropped when injured, captured or gone, or when on a 0x50..0x7f mission.
    private static void CommandKindCheck(Character c)
    {
        if (c.CommandKind == 0) return;
        // Example: mission kind 0x60 drops the command, kind 0x80 keeps it.
        if (c.Injury != 0 || c.Captured || !c.Existing || c.Mission?.Kind is >= 0x50 and < 0x80)
            c.CommandKind = 0;
    }

    internal static void SetCanEscape(GameState game, Character c, bool value)
    {
        if (c.CanEscape == value) return;
        c.CanEscape = value;
        // Slot 0x38a is keyed by the character's Ref; enabling restarts it with two general
        // parameters, disabling only deactivates it.
        var t = TimerCatalogue.Slot(game, 0x38a, c.Ref, c);
        if (value) t.Start(game, game.Params.General(2584), game.Params.General(2585));
        else t.SetActive(game, false);
    }

    internal static void RecomputeCanHeal(GameState game, Character c)
    {
        var container = c.Container;
        if (container == null) return;
        // With no container the flag is left as it was; otherwise healing needs a same-owner
        // container and a character that is neither captured nor destroyed.
        var set = container.Owner == c.Owner && !c.Captured && !c.Destroyed;
        if (set == c.CanHeal) return;
        c.CanHeal = set;
        RecomputeHealing(game, c);
    }

    internal static void RecomputeHealing(GameState game, Character c)
    {
        var set = c.CanHeal && !c.Enroute && c.Injury != 0;
        if (set == c.Healing) return;
        c.Healing = set;
        var t = TimerCatalogue.Slot(game, 0x388, c.Ref, c);
        // The period follows FastHeal; ForceChanged rebases this same slot when FastHeal flips
        // later.
        if (set) t.Start(game, game.Params.General(c.FastHeal ? 2561u : 2562u), 0);   // Start(period,0)
        else t.SetActive(game, false);
    }

    internal static void Heal(GameState game, Character c)
    {
        // Example: injury 10 with a heal amount of 4 gives 6; an amount of 12 clamps to 0, and
        // SetInjury then stops Healing.
        if (c.Injury != 0)
            SetInjury(game, c, Math.Max(0, c.Injury - game.Params.General(c.FastHeal ? 2563u : 2564u)));
    }

    // clamp [0,32767], store, toggle Healing, resign-on-injury
    public static void SetInjury(GameState game, Character c, int value)
    {
        // Clamping before the comparison means 40000 is stored as 32767, and a repeat of 40000 is
        // then a no-op.
        value = Math.Clamp(value, 0, 0x7fff);
        if (value == c.Injury) return;
        c.Injury = value;
        RecomputeHealing(game, c);
        CommandKindCheck(c);
        // Injury only asks to resign; returning to zero injury never withdraws a request set
        // earlier.
        if (value != 0 && c.ResignOnInjury && c.Mission != null)
            c.ResignRequest = true;
    }

    internal static void ForceChanged(GameState game, Character c)
    {
        // Zero force leaves FastHeal unchanged rather than clearing it.
        if (c.Force == 0) return;
        var set = c.Force >= game.Params.General(2560u);
        if (set == c.FastHeal) return;
        c.FastHeal = set;
        // TryGetValue avoids creating a timer slot; only an existing healing timer is rebased.
        if (game.Timers.TryGetValue((0x388, c.Ref), out var t))
            t.SetBase(game, game.Params.General(set ? 2561u : 2562u));
    }

    internal static void Destroyed(GameState game, Character c)
    {
        CommandKindCheck(c);
        // Destroyed is already set, so this clears CanHeal and through it stops the healing timer.
        RecomputeCanHeal(game, c);
        SetCanEscape(game, c, false);
        c.Captor = null;
    }

    // ---------------------------------------------------------------- mission removal + autorouting

    // set flag, withdraw resign, Notify(removeCharMission)
    internal static void SetRemoveRequest(GameState game, Agent a)
    {
        if (a.RemoveRequest) return;
        a.RemoveRequest = true;
        // A removal request replaces any pending resignation.
        a.ResignRequest = false;
        Objects.Notify(game, g =>
        {
            // bail unless still on a mission, still destroyed, still flagged, then Leave + re-check
            var m = a.Mission;
            // If the agent is not destroyed when this runs, nothing happens but RemoveRequest
            // stays set, so later calls return early.
            if (m is null || !a.Destroyed || !a.RemoveRequest) return;
            Missions.Leave(g, m, a, false);
            Missions.PhaseCheck(g, m);
        }, 336);
    }

    internal static void SetAdrift(GameState game, Agent a, bool value)
    {
        if (a.Adrift == value) return;
        a.Adrift = value;
        // The deferred action autoroutes only when going adrift; Story is notified either way
        // unless the agent is destroyed.
        Objects.Notify(game, g => { if (!a.Destroyed) { if (value) Autoroute(g, a); Story.Notified(g, a); } }, 512);
        // A captured character that goes adrift is released at once, not in the deferred step.
        if (value && a is Character c && c.Captured) Release(game, c);
    }

    /// <summary>§2.11.1. A non-character is destroyed instead (reason 9).</summary>
    public static void Capture(GameState game, Agent a, GameObject? captor)
    {
        if (a is not Character c)
        {
            Objects.Destroy(game, a, 9);
            return;
        }
        if (!c.Destroyed)
            Missions.InjuryCheck(game, c, false);
        if (c.Destroyed) return;
        SetState(game, c, Captured);
        c.Captor = captor;
    }

    public static void Escape(GameState game, Character c) => SetState(game, c, Escaped);
    public static void Release(GameState game, Character c) => SetState(game, c, Released);
    public static void Rescue(GameState game, Character c) => SetState(game, c, Rescued);

    /// <summary>§2.11.11.</summary>
    internal static void OwnerCheck(GameState game, Character c)
    {
        var container = (c.OnMission || c.Destroyed) ? null : c.Container;
        if (container is null || container.Owner == c.Owner) return;
        // Release can change the owner to the natural side, so the owner comparison is made again
        // before autorouting.
        if (c.Captured) Release(game, c);
        if (container.Owner != c.Owner) Objects.SetAutorouting(game, c);
    }

    internal static void ParentDestroyed(GameState game, Character c)
    {
        if (c.OnMission || c.Destroyed) return;
        var container = c.Container;
        // Reason 20 leads to autorouting; any other reason, or no container, sets the character
        // adrift.
        if (container?.DestroyedReason == 20) Objects.SetAutorouting(game, c);
        else SetAdrift(game, c, true);
    }

    internal static GameObject NoDestination(GameState game, Agent a)
    {
        if (!a.Destroyed)
        {
            // Capture status is toggled first: captives are released, while free characters are
            // captured and non-characters destroyed.
            if (a is Character c && c.Captured) Release(game, c);
            else Capture(game, a, null);
        }
        var dest = Missions.Fallback(game, a, false);
        if (dest is null)
        {
            // With no fallback the agent is captured again if it is not already captive, and the
            // jail follows its current owner.
            if (a is not Character c2 || !c2.Captured) Capture(game, a, null);
            dest = game.Abode(a.Owner == Owner.Alliance ? AllianceJail : EmpireJail);
        }
        Objects.ClearAutorouting(game, a);
        if (!a.Destroyed)
            Missions.CreateAutorouting(game, adrift: false, a.Owner, dest, new[] { a },
                                       impliedTeam: a is Character c2 && c2.Captured);
        return dest;
    }

    internal static void Autoroute(GameState game, Agent a)
    {
        // Only agents that are autorouting or adrift and have a known location trigger a regroup.
        if ((a.Autorouting || a.Adrift) && Missions.Location(a) is { } s) Regroup(game, s);
    }

    internal static void Regroup(GameState game, GameObject x)
    {
        // The location (a system or an abode) and every capital ship in its fleets are the
        // containers searched.
        List<GameObject> listener = [x];
        foreach (var f in x.Contents.OfType<Fleet>())
            listener.AddRange(f.Contents.Where(s => Family.IsCapitalShip(s.Type)));

        // Ordering by Ref makes the reparenting order deterministic.
        var movers = listener.SelectMany(c => c.Contents.OfType<Agent>())
            .Where(a => Family.Of(a.Type) is >= 48 and < 64 && a.Existing && a.Adrift)
            .OrderBy(a => a.Ref).ToList();
        foreach (var a in movers) Objects.SetParent(game, a, x);

        // Run to fixpoint unless a battle is pending.
        if (x is not StarSystem { BattlePending: true })
            while (Group(game, x)) { }
    }

    // returns true iff a pass grouped something
    private static bool Group(GameState game, GameObject x)
    {
        List<Agent> grouped = new();
        var r = default((Owner Owner, bool Adrift, GameObject? Destination));
        List<GameObject> listener = [x];
        foreach (var f in x.Contents.OfType<Fleet>())
            listener.AddRange(f.Contents.Where(s => Family.IsCapitalShip(s.Type)));

        foreach (var container in listener)
            foreach (var a in container.Contents.OfType<Agent>().Where(a => a.Existing && (a.Autorouting || a.Adrift)).ToList())
            {
                // Characters with a captor and family below 60 are skipped and keep their flags.
                if (a is Character c && c.Captor != null && Family.Of(a.Type) < 60) continue;
                if (a.Container is { } y && !a.Destroyed && (y.Destroyed || y.Owner != a.Owner))
                {
                    var candidate = (a.Owner, a.Adrift, Destination: Missions.Fallback(game, a, false));
                    // The first candidate fixes the owner, adrift and destination key; a candidate
                    // with a different key is skipped without clearing, so a later pass groups it.
                    if (grouped.Count == 0) r = candidate;
                    else if (candidate != r) continue;
                    grouped.Add(a);
                }
                // Every other visited agent has its flags cleared, including agents that were not
                // candidates because their container is intact and same-owned.
                Objects.ClearAutorouting(game, a);
                SetAdrift(game, a, false);
            }

        if (grouped.Count == 0) return false;
        if (r.Destination is not { } dest)
        {
            // With no destination, each grouped agent is handled one by one through NoDestination.
            foreach (var a in grouped) NoDestination(game, a);
            return true;
        }
        // A group made up only of captives is released instead of routed.
        if (grouped.All(a => a is Character c && c.Captured))
        {
            foreach (var a in grouped)
                if (a is Character c && c.Captured && !a.Destroyed) Release(game, c);
            return true;
        }
        Missions.CreateAutorouting(game, r.Adrift, r.Owner, dest, grouped, false);
        return true;
    }

    // ---------------------------------------------------------------- state-change handler

    private static void OnStateChanged(GameState game, Character c, int state)
    {
        Story.Notified(game, c);
        // Hold runs only if no later state change has replaced the one this notification was
        // queued for.
        if (!c.Destroyed && c.State == state && c.Autorouting) Hold(game, c);
        OwnerCheck(game, c);
        // Missions of kinds 96 to 103 that target this character are rechecked in Key order.
        foreach (var m in game.Missions.Where(m => m.Usable && m.Kind is >= 96 and < 104 && m.Objective == c).OrderBy(m => m.Key).ToList())
            Missions.PhaseCheck(game, m);
        if (Family.Of(c.Type) is >= 48 and < 56) Victory.Recompute(game);
    }

    private static void Hold(GameState game, Character c)
    {
        var captor = c.Captor;
        Objects.ClearAutorouting(game, c);
        c.Captor = null;
        var m = c.Mission;
        // A character still listed on its mission, in Captured when captive or in Team or Decoys
        // otherwise, stays where it is.
        if (m != null && (c.Captured ? m.Captured.Contains(c) : m.Team.Contains(c) || m.Decoys.Contains(c))) return;

        var destination = captor is { Destroyed: false, System: { } } ? captor : null;
        // The character joins the captor's mission only if the captor is an agent of family 48 to
        // 63 that is not itself captive.
        var captorMission = destination is Agent { Mission: { } mm } && Family.Of(destination.Type) is >= 48 and < 64 && destination is not Character { Captured: true } ? mm : null;
        var targetMove = (destination is null) ? null :
            Family.Of(destination.Type) switch { >= 28 and < 32 or >= 48 and < 64 => destination.Container, >= 16 and < 20 => destination.Container, >= 20 and < 28 => destination, _ => null };
        var destParent = (destination as Agent)?.ParentAtMission;

        var move = targetMove is not null && !ReferenceEquals(targetMove, c.Container);
        // When joining, the order is leave, join, then move, so the move happens as a mission
        // member.
        if (move && captorMission is null) Fleets.Move(game, c, targetMove);
        if (m != null) Missions.Leave(game, m, c, captorMission != null);
        if (captorMission is not null)
        {
            Missions.Join(game, captorMission, c, false);
            (c.ParentAtMission, c.LocationAtMission) = (destParent, destParent?.System);
            if (move) Fleets.Move(game, c, targetMove);
            // A captive that ends up in a same-owner container leaves again, unless it is the
            // objective of a kind 98 mission.
            if (captor is not null && c.Captured && c.Container?.Owner == c.Owner && (captorMission.Kind != 98 || captorMission.Objective != c))
                Missions.Leave(game, captorMission, c, false);
        }
    }

    internal static void EscapeTimer(GameState game, Character c)
    {
        if (c.CanEscape) Objects.Notify(game, g => EscapeCheck(g, c), 16);
    }

    public static int EscapeKey(GameState game, Character c)
    {
        int guards = 0, troops = 0;
        // Without CanEscape or a system, guards and troops stay 0 and the key is just the skill
        // sum.
        if (c.CanEscape && c.System is { } s)
        {
            var guardList = s.Contents.OfType<Character>().Where(g => g.Usable && g.Owner == c.Owner && Family.Of(g.Type) < 60 && !g.Captured).ToList();
            // Guard strength is the mean combat score of usable, free, same-owner characters
            // with family below 60; zero with no guards.
            guards = guardList.Count == 0 ? 0 : guardList.Sum(g => Missions.Enhanced(game, g, SkillIndex.Combat)) / guardList.Count;
            troops = s.Contents.Count(x => Family.IsTroop(x.Type) && x.Usable && x.Owner == c.Owner);
        }
        // Example: combat 5 plus espionage 3, guard mean 4, 2 troops gives key 2.
        return Missions.Enhanced(game, c, SkillIndex.Combat)
             + Missions.Enhanced(game, c, SkillIndex.Espionage) - guards - troops;
    }

    /// <summary>
    /// A key missing from ESCAPETB gives a chance of 0.
    /// </summary>
    public static int EscapeChance(GameState game, int key) => Missions.Table(game, "ESCAPETB", key).GetValueOrDefault();

    internal static void EscapeCheck(GameState game, Character c)
    {
        if (!game.Random.Chance(EscapeChance(game, EscapeKey(game, c)), "0x53e340")) return;
        // The request stays set until SetCaptured clears it, so a later EscapeGate call can still
        // act on it.
        c.EscapeRequest = true;
        EscapeGate(game, c);
    }

    /// <summary>§2.11.12.</summary>
    internal static void EscapeGate(GameState game, Character c)
    {
        // An escape is blocked while the captive is on a mission or unusable; the request is kept
        // rather than dropped.
        if (c.EscapeRequest && c.Captured && c.Usable && !c.OnMission)
            Escape(game, c);
    }
}
