/*
 * Keeps a star system's support, control, garrison requirement, uprising state and resources
 * consistent through chains of setters that store a value only when it differs and then recompute
 * whatever depends on it. A support change goes from SetSupport to OnSupportChanged, which
 * recomputes control (calling ChangeOwner when the owner moves and queuing a sector-wide support
 * wave), then the requirement, surplus, uprising and suppression, and sends timer updates to
 * TimerCatalogue. While game.Ready is false, most setters only store their value and skip the
 * follow-up work. Incident, resource and disaster events first read state and roll tables, then
 * apply changes through the same setters, optionally logging them to trace lists.
 */
namespace OpenSWR.Sim;

/// <summary>System behaviour.</summary>
public static class Systems
{
    /// <summary>
    /// Used as the Objects.Notify priority for queued wave support changes, and as the view message
    /// code sent on an owner change.
    /// </summary>
    private const int WavePriority = 256;

    /// <summary>
    /// Swaps Alliance and Empire; any other owner, Neutral included, maps to Neutral.
    /// </summary>
    internal static Owner Opp(Owner s) => s switch { Owner.Alliance => Owner.Empire, Owner.Empire => Owner.Alliance, _ => Owner.Neutral };

    /// <summary>
    /// True only for the two playing sides, so Neutral and any other value are excluded from
    /// support, requirement and uprising logic.
    /// </summary>
    private static bool Sided(Owner o) => o is Owner.Alliance or Owner.Empire;

    /// <summary>
    /// Adds d% (negatives too) to that side's population support; for the Empire the value is kept
    /// 100 − Alliance support. For populated sites only. A Death Star nearby divides a change in the
    /// Alliance's favour by the general.
    /// </summary>
    public static void ChangeSupport(GameState game, StarSystem s, Owner side, int d)
    {
        // Neutral sides and unpopulated systems keep their support unchanged.
        if (!Sided(side) || !s.Populated) return;
        // Both cases move support toward the Alliance: an Alliance gain or an Empire loss. Integer
        // division truncates, so a general of 2 would turn d = 7 into 3.
        if (s.DeathStarNearby && (side == Owner.Alliance ? d > 0 : d < 0))
            d /= game.Params.General(7681);
        // a is the side's own share after the change, clamped to 0–100.
        var a = GameMath.Clamp(s.SupportFor(side) + d, 0, 100);
        // The stored Support is the Alliance share, so an Empire share of 80 is stored as 20.
        SetSupport(game, s, side == Owner.Alliance ? a : 100 - a);
    }

    public static void SetSupport(GameState game, StarSystem s, int value)
    {
        // Out-of-range, unpopulated or unchanged values are ignored, so a no-op never starts the
        // recompute cascade.
        if (!s.Populated || value < 0 || value > 100 || value == s.Support) return;
        s.Support = value;
        // Before the game is Ready, the value is stored without side effects.
        if (!game.Ready) return;
        OnSupportChanged(game, s);
        var f = Family.Of(s.Type);
        // Only systems whose family is 144 or 145 copy their support through Knowledge.
        if (f is >= 144 and < 146) Knowledge.CopySupport(game, s);
    }

    /// <summary>Recomputed on the change only.</summary>
    private static void OnSupportChanged(GameState game, StarSystem s)
    {
        // Control is recomputed first because it can change s.Owner, and the requirement,
        // smuggling and production modifier below all read the owner.
        StoreControl(game, s, Control(game, s));
        SetRequirement(game, s, Requirement(game, s));
        Economy.UpdateSmuggling(game, s);
        UpdateProductionModifier(game, s);
        // The blockade timer period is a general chosen by whether the blockading side is the popular one.
        if (s.Blockade)
            TimerCatalogue.Slot(game, 902, s.Ref, s).SetBase(
                game, game.Params.General(Combat.BlockadingSide(s) == Combat.PopularSide(s) ? 7694u : 7696u));
    }

    /// <summary>Troops decide the military control; without them the support at the threshold decides.</summary>
    public static SystemControl Control(GameState game, StarSystem s)
    {
        // With a threshold of 60 and Support 55, neither 55 nor 45 reaches it, so popular becomes
        // 3; unpopulated systems are always 3.
        var threshold = game.Params.General(7760);
        var popular = (Owner)(!s.Populated ? 3 : s.Support >= threshold ? 1 : 100 - s.Support >= threshold ? 2 : 3);
        static bool Has(Owner side, StarSystem sys)
            => sys.Contents.Any(o => Family.IsTroop(o.Type) && o.Usable && o.Owner == side);
        // 1 when only Alliance troops are present, 2 when only Empire troops are, 0 when there are
        // none; with both present, the stored military value is kept, so a contested system keeps
        // its previous holder.
        var military = (Owner)(Has(Owner.Alliance, s) && Has(Owner.Empire, s) ? (int)s.Control.Military
            : Has(Owner.Alliance, s) ? 1 : Has(Owner.Empire, s) ? 2 : 0);
        // A nonzero military holder overrides the popular side as owner.
        return new SystemControl(military != 0 ? military : popular, popular, military);
    }

    /// <summary>Stores the control; a new owner is applied and the change is notified.</summary>
    internal static void StoreControl(GameState game, StarSystem s, SystemControl control)
    {
        var old = s.Control;
        // Unchanged control exits with no owner change and no notification.
        if (old == control) return;
        s.Control = control;
        if (!game.Ready) return;
        // The owner change is applied at once, while the control-change wave is queued at priority
        // 16 with both old and new control.
        if (old.Owner != control.Owner) ChangeOwner(game, s, control.Owner);
        Objects.Notify(game, g => OnControlChanged(g, s, old, control), 16);
    }

    internal static int BaseRequirement(GameState game, int share)
    {
        var p = game.Params;
        // Zero once the share reaches general 7761; below that, the shortfall is passed to
        // GameMath.CeilDiv with the negated general 7762 as divisor.
        return share < p.General(7761)
            ? GameMath.CeilDiv(p.General(7761) - share, -p.General(7762))
            : 0;
    }

    private static int Requirement(GameState game, StarSystem s, bool doubled)
    {
        // A Death Star near an Empire-owned system divides the requirement by general 7680.
        var divisor = s.DeathStarNearby && s.Owner == Owner.Empire ? game.Params.General(7680) : 1;
        var value = BaseRequirement(game, s.SupportFor(s.Owner)) / divisor;
        // During an uprising the requirement is multiplied by general 7682.
        return doubled ? value * game.Params.General(7682) : value;
    }

    /// <summary>
    /// Neutral-owned or unpopulated systems need no garrison.
    /// </summary>
    internal static int Requirement(GameState game, StarSystem s) => Sided(s.Owner) && s.Populated ? Requirement(game, s, s.Uprising) : 0;

    /// <summary>
    /// With no side given, usable troops of every owner are counted.
    /// </summary>
    private static int Troops(StarSystem s, Owner? side = null)
        => s.Contents.Count(o => Family.IsTroop(o.Type) && o.Usable && (side is null || o.Owner == side));

    /// <summary>
    /// Counts troops of all owners against the requirement; a negative result is a shortfall.
    /// </summary>
    internal static int Surplus(StarSystem s) => Sided(s.Owner) ? Troops(s) - s.GarrisonRequirement : 0;

    /// <summary>A change runs only when the value really changed.</summary>
    private static void SetRequirement(GameState game, StarSystem s, int value)
    {
        if (value == s.GarrisonRequirement) return;
        s.GarrisonRequirement = value;
        // Surplus depends on the requirement, so a new requirement is followed by a surplus
        // recompute.
        if (game.Ready) UpdateSurplus(game, s);
    }

    internal static void UpdateSurplus(GameState game, StarSystem s)
    {
        var value = Surplus(s);
        if (value == s.GarrisonSurplus) return;
        s.GarrisonSurplus = value;
        if (!game.Ready) return;
        RecomputeUprising(game, s);      // a new uprising can start on this
        // Suppression also depends on the surplus sign, so it is rechecked after any uprising
        // change.
        RecomputeSuppressing(game, s);
    }

    /// <summary>
    /// This can start an uprising but never ends one while the owner is a side and the system is
    /// populated; that ending comes from SuppressTimer, SubdueEnd or ChangeOwner.
    /// </summary>
    internal static void RecomputeUprising(GameState game, StarSystem s)
        => SetUprising(game, s, Sided(s.Owner) && s.Populated && (s.Uprising || s.GarrisonSurplus < 0));

    /// <summary>Suppression runs while an uprising stands and the garrison covers the requirement.</summary>
    internal static void RecomputeSuppressing(GameState game, StarSystem s)
    {
        // Suppression needs an uprising and a surplus of zero or more, e.g. 5 troops against a
        // requirement of 5.
        var value = Sided(s.Owner) && s.Populated && s.Uprising && s.GarrisonSurplus >= 0;
        if (value == s.Suppressing) return;
        s.Suppressing = value;
        if (game.Ready)
        {
            // Timer 899 is keyed by the system's Ref; suppression starts it with two generals and
            // clearing suppression deactivates it.
            var slot = TimerCatalogue.Slot(game, 899, s.Ref, s);
            if (value) slot.Start(game, game.Params.General(7699), game.Params.General(7700));
            else slot.SetActive(game, false);
        }
    }

    private static void SetUprising(GameState game, StarSystem s, bool value)
    {
        if (value == s.Uprising) return;
        s.Uprising = value;
        // The view message is sent even before the game is Ready.
        game.ViewMessage(331, s);
        if (!game.Ready) return;
        // Facility suspension reads s.Uprising, so it runs right after the flag changes.
        Suspend(game, s);
        // The requirement depends on s.Uprising through its doubling, so it is recomputed here.
        SetRequirement(game, s, Requirement(game, s));
        Economy.UpdateGarrison(game, s);
        RecomputeSuppressing(game, s);
        Objects.Notify(game, g => OnUprisingChanged(g, s), 16);
        var p = game.Params;
        // Timer 900 starts with one general and 0, and timer 909 with two generals; ending the
        // uprising deactivates both.
        var main = TimerCatalogue.Slot(game, 900, s.Ref, s);
        if (s.Uprising)
        {
            main.Start(game, p.General(7698), 0);
            TimerCatalogue.Slot(game, 909, s.Ref, s)
                .Start(game, p.General(7701), p.General(7702));
        }
        else
        {
            main.SetActive(game, false);
            TimerCatalogue.Slot(game, 909, s.Ref, s).SetActive(game, false);
        }
        var f = Family.Of(s.Type);
        // As with support, only families 144 and 145 copy the uprising flag through Knowledge.
        if (f is >= 144 and < 146) Knowledge.CopyUprising(game, s);
    }

    /// <summary>Missions react to the uprising change, then the side totals are recomputed.</summary>
    private static void OnUprisingChanged(GameState game, StarSystem s)
    {
        Missions.UprisingChanged(game, s);
        // Side totals are recomputed after the missions have reacted.
        Economy.RecomputeSideTotals(game);
    }

    /// <summary>Updates every facility's suspension and rebalances all three managers.</summary>
    internal static void Suspend(GameState game, StarSystem s)
    {
        SuspendFacilities(game, s);
        // The Managers array is indexed by the ManufacturingKind value cast to int.
        foreach (var kind in new[] { ManufacturingKind.Ship, ManufacturingKind.Training, ManufacturingKind.Construction })
            Economy.Balance(game, s.Managers[(int)kind]);
    }

    internal static void SuspendFacilities(GameState game, StarSystem s)
    {
        // Works over a list taken before any change; a facility is suspended while either an
        // uprising or a blockade stands.
        foreach (var f in s.Contents.OfType<Facility>().Where(f => f.Existing).ToList())
            Economy.SetSuspended(game, f, s.Uprising || s.Blockade);
    }

    internal static void UprisingSupport(GameState game, StarSystem s)
    {
        // While an uprising stands, the owner's support changes by general 7697.
        if (s.Uprising) ChangeSupport(game, s, s.Owner, game.Params.General(7697));
    }

    /// <summary>The suppression timer ends the uprising.</summary>
    internal static void SuppressTimer(GameState game, StarSystem s)
    {
        if (s.Uprising) SetUprising(game, s, false);
    }

    /// <summary>The informant check (INFORMTB) updates the other side's knowledge; the views are logged.</summary>
    internal static void Informant(GameState game, StarSystem s)
    {
        // A neutral system rolls nothing, but its trace entry is still written below.
        if (s.Owner != Owner.Neutral)
        {
            var p = game.Params;
            // The roll plus general 7709 indexes INFORMTB; a missing entry gives level 0, which
            // updates the opposing side's knowledge.
            var level = Missions.Table(game, "INFORMTB",
                game.Random.Roll(p.General(7710), "0x559db0") + p.General(7709)).GetValueOrDefault();
            Knowledge.Update(game, s, level, Opp(s.Owner));
        }
        // Logged only when an informant trace list exists.
        game.InformantTrace?.Add(new InformantReport(game.Day, s,
            ViewOwner(game, s, Owner.Alliance), ViewOwner(game, s, Owner.Empire)));
    }

    /// <summary>The view's owner, only when the system is seen or remembered; null when neither.</summary>
    private static Owner? ViewOwner(GameState game, StarSystem s, Owner side)
        => Knowledge.IsLive(s, side) || game.Views.ContainsKey((s, side)) ? Knowledge.See(game, s, side).Owner : null;

    /// <summary>Runs a resource change, logging the resources before and after and the objects it destroyed.</summary>
    private static void RecordResources(GameState game, StarSystem s, bool disaster, System.Action run)
    {
        // Without a resource trace, the change runs without any bookkeeping.
        if (game.ResourceTrace is null) { run(); return; }
        var was = (s.Energy, s.RawMaterials);
        // A fresh destroy list replaces the outer one so that only this run's destructions are
        // captured; finally restores the outer list even when run throws.
        var outer = game.StrikeDestroys;
        var destroyed = game.StrikeDestroys = [];
        try { run(); }
        finally { game.StrikeDestroys = outer; }
        // Of the destroyed objects, only those in families 32–47 are reported.
        game.ResourceTrace.Add(new ResourceReport(game.Day, s, disaster, s.Owner, Combat.LiveSides(s),
            was.Energy, s.Energy, was.RawMaterials, s.RawMaterials,
            destroyed.Where(d => Family.Of(d.Item1.Type) is >= 32 and < 48)
                .Select(d => (d.Item1, d.Item2)).ToList()));
    }

    /// <summary>The incident: two table effects from the adversity total, then the support change.</summary>
    public static void Incident(GameState game, StarSystem s)
    {
        var side = s.Owner;
        // Only systems owned by a playing side have incidents.
        if (!Sided(side)) return;
        Informant(game, s);
        var p = game.Params;
        // Two independent rolls with the same parameters are summed into the adversity total.
        var first = game.Random.Roll(p.General(7708), "0x559ce0") + p.General(7707);
        var second = game.Random.Roll(p.General(7708), "0x559ce0") + p.General(7707);
        // A Death Star nearby multiplies the Empire's troops.
        var doubled = s.DeathStarNearby && side == Owner.Empire ? p.General(7680) : 1;
        // Lower support, fewer of the owner's troops, more subdue or incite, and fewer
        // stormtroopers raise the total. For example, rolls 3 and 4, a base requirement of 2, 3
        // troops, no Death Star and subdue plus incite of 1 give 3 + 4 + 2 − 3 + 1 = 7.
        var total = first + second
            + BaseRequirement(game, s.SupportFor(side)) - doubled * Troops(s, side)
            + (s.SubdueTotal + s.InciteTotal)
            - Missions.Stormtroopers(s);
        // Both tables are read with the same total before either effect is applied.
        var effect1 = Missions.Table(game, "UPRIS1TB", total).Value;
        var effect2 = Missions.Table(game, "UPRIS2TB", total).Value;
        IncidentEffect(game, s, effect1, side);
        IncidentEffect(game, s, effect2, side);
        // The support change comes after both effects.
        ChangeSupport(game, s, side, s.IncidentSupportDelta);
    }

    /// <summary>One of the two incident tables.</summary>
    private static void IncidentEffect(GameState game, StarSystem s, int value, Owner o)
    {
        // Held selects usable objects of the incident's side within a family range; characters are
        // families 48–59.
        bool Held(GameObject x, uint lo, uint hi) => x.Usable && x.Owner == o && Family.Of(x.Type) >= lo && Family.Of(x.Type) < hi;
        var characters = s.Contents.OfType<Character>().Where(c => Held(c, 48, 60)).ToList();
        switch (value)
        {
            case 1:
            case 2:
                // Value 1 targets families 32–47 and value 2 targets families 16–19; one random
                // target is destroyed, and nothing happens when none exist.
                var targets = s.Contents.Where(x => value == 1 ? Held(x, 32, 48) : Held(x, 16, 20)).ToList();
                if (targets.Count > 0) Objects.Destroy(game, targets[game.Random.Roll(targets.Count - 1, "0x559b80")], 8);
                break;
            case 3:
            case 4:
                // Value 3 runs an injury check on a free character and value 4 frees a captured
                // one; if no character matches, the effect is skipped.
                var candidates = characters.Where(c => c.Captured == (value == 4)).ToList();
                if (candidates.Count == 0) return;
                var picked = candidates[game.Random.Roll(candidates.Count - 1, "0x50d150")];
                if (value == 3) Missions.InjuryCheck(game, picked, false);
                else Prisoners.Escape(game, picked);
                break;
            case 5:
                // Value 5 frees every captured character; any other value has no effect.
                foreach (var captive in characters.Where(c => c.Captured)) Prisoners.Escape(game, captive);
                break;
        }
    }

    /// <summary>At the subduing timer's finish the uprising ends when the troops cover the plain requirement.</summary>
    internal static void SubdueEnd(GameState game, StarSystem s)
    {
        // Counts troops of all owners against the undoubled requirement, so the uprising can end
        // even though the stored requirement is doubled.
        if (Sided(s.Owner) && Troops(s) - Requirement(game, s, false) >= 0)
            SetUprising(game, s, false);
    }

    /// <summary>Production is proportional: the smaller the support, the bigger the modifier.</summary>
    public static void UpdateProductionModifier(GameState game, StarSystem s)
    {
        var support = s.SupportFor(s.Owner);
        // Support 0 counts as 1. With a general of 50, support 25 gives a modifier of 200 and
        // support 100 gives 50; a non-sided owner gives 100.
        var modifier = Sided(s.Owner) ? 100 * game.Params.General(7763) / (support == 0 ? 1 : support) : 100;
        if (modifier == s.ProductionModifier) return;
        s.ProductionModifier = modifier;
        // Only usable facilities in families 44–47 whose modifier differs are updated, each
        // followed by a cycle recompute.
        foreach (var f in s.Contents.OfType<Facility>().Where(f => f.Usable && Family.Of(f.Type) is >= 44 and < 48 && f.Modifier != modifier).ToList())
        {
            f.Modifier = modifier;
            Economy.RecomputeCycle(game, f);
        }
    }

    /// <summary>The new owner propagates to every object and each manager.</summary>
    private static void ChangeOwner(GameState game, StarSystem s, Owner owner)
    {
        var old = s.Owner;
        // Returning early on an unchanged owner keeps the propagation below from running twice.
        if (old == owner) return;
        s.Owner = owner;
        // An unpopulated system gets full support for its new side: 100 for the Alliance or 0
        // (Empire share 100) for the Empire.
        if (!s.Populated && Sided(owner)) s.Support = owner == Owner.Alliance ? 100 : 0;
        game.ViewMessage(WavePriority, s);
        Knowledge.RecomputeLive(game, s);
        Knowledge.RecomputeSystem(game, s);
        if (game.Ready) Repair.RefreshSystem(game, s);

        // Each existing content object is captured from a list taken beforehand, since Capture may
        // destroy or move objects.
        foreach (var o in s.Contents.Where(o => o.Existing).ToList())
            Capture(game, o, owner);

        // Managers are handled in Ref order; their pending orders are destroyed and their
        // reservation is cleared.
        foreach (var m in s.Managers.Where(m => m is { Existing: true }).OrderBy(m => m.Ref).ToList())
        {
            Knowledge.ManagerOwnerChanged(game, m, old);
            Objects.NotifyOwner(game, m, old);
            Objects.Notify(game, g => Knowledge.OwnerFollowUp(g, m, old), 2048);
            foreach (var order in m.Orders.ToList()) Objects.Destroy(game, order, 22);
            m.Reserved = false;
        }
        Objects.NotifyOwner(game, s, old);
        if (Family.Of(s.Type) is >= 144 and < 146)
            Objects.Notify(game, g => Knowledge.CoreOwnerFollowUp(g, s), 2048);

        // Only a populated system gaining a non-neutral owner clears its never-controlled flag.
        if (s.NeverBeenControlled && owner != Owner.Neutral && s.Populated)
        {
            s.NeverBeenControlled = false;
            Knowledge.NeverControlledChanged(game, s);
        }

        // A new owner ends any uprising and resets smuggling; the requirement is then recomputed
        // for the new owner's share.
        SetUprising(game, s, false);
        s.SmugglingPercent = 0;
        Economy.UpdateSmuggling(game, s);
        SetRequirement(game, s, Requirement(game, s));

        var slot = TimerCatalogue.Slot(game, 910, s.Ref, s);
        // Timer 910 runs under a playing owner and is deactivated under any other owner.
        if (Sided(owner)) slot.Start(game, game.Params.General(7703), game.Params.General(7704));
        else slot.SetActive(game, false);

        Fleets.PulseBattle(game, s);
    }

    /// <summary>An object of the system follows its new owner, or is sent away or destroyed.</summary>
    internal static void Capture(GameState game, GameObject o, Owner owner)
    {
        // Fleets are left untouched on a system capture.
        if (o is Fleet) return;
        if (Family.Of(o.Type) is >= 28 and < 32)
        {
            // Families 28–31 are sent away unless already destroyed.
            if (!o.Destroyed) Objects.SetAutorouting(game, o);
        }
        else if (o is Agent a1)
        {
            if (a1 is Character c) Prisoners.OwnerCheck(game, c);
            else
            {
                // Non-character agents follow their container's owner, but not while on a mission,
                // destroyed, or without an owned container.
                if (a1.OnMission || a1.Destroyed || !(a1.Container?.Owner is { } now)) return;
                // Objects a side may not use are destroyed with reason 3 instead of changing
                // hands.
                if (Allowed(game, a1, now)) Objects.SetOwner(game, a1, now);
                else Objects.Destroy(game, a1, 3);
            }
        }
        else if (o.Completed && !o.EnrouteActive)
        {
            // Completed objects not en route follow the system's new owner; anything else is sent
            // away.
            if (Allowed(game, o, owner)) Objects.SetOwner(game, o, owner);
            else Objects.Destroy(game, o, 3);
        }
        else if (!o.Destroyed) Objects.SetAutorouting(game, o);
    }

    /// <summary>Each side's availability bit in the object definition.</summary>
    internal static bool Allowed(GameState game, GameObject o, Owner owner)
    {
        var d = game.Definitions.Resolve(o.Type);
        // A type without a definition is never allowed; any owner other than the two sides needs
        // both availability flags.
        return d is not null && owner switch
        {
            Owner.Alliance => OpenSWR.Data.Dat.SdFields.Get(d, OpenSWR.Data.Dat.SdField.AvailableForSideA) != 0,
            Owner.Empire => OpenSWR.Data.Dat.SdFields.Get(d, OpenSWR.Data.Dat.SdField.AvailableForSideE) != 0,
            _ => OpenSWR.Data.Dat.SdFields.Get(d, OpenSWR.Data.Dat.SdField.AvailableForSideA) != 0
                 && OpenSWR.Data.Dat.SdFields.Get(d, OpenSWR.Data.Dat.SdField.AvailableForSideE) != 0,
        };
    }

    /// <summary>What no longer fits is destroyed or sent away; characters stay.</summary>
    internal static void Overflow(GameState game, GameObject o)
    {
        // Characters never overflow.
        if (o is Character) return;
        if (Family.IsSpecialForce(o.Type))
        {
            // Special forces are sent away only when idle, present and not completed.
            if (o is Agent a && !a.OnMission && !o.Destroyed && !a.Completed) Objects.SetAutorouting(game, a);
        }
        else if (Family.Of(o.Type) is >= 34 and <= 37 or >= 40 and <= 42 or 44 or 45) Objects.Destroy(game, o, 4);
        else if (o.Completed && !o.EnrouteActive) Objects.Destroy(game, o, 4);
        else Objects.SetAutorouting(game, o);
    }

    private static void OnControlChanged(GameState game, StarSystem s, SystemControl old, SystemControl now)
    {
        var o = old.Owner;
        var n = now.Owner;
        if (o == n) return;
        // A neutral side counts as the opposite of the other one.
        var was = o == Owner.Neutral ? Opp(n) : o;
        var became = n == Owner.Neutral ? Opp(o) : n;
        var p = game.Params;
        var side = became == Owner.Alliance ? Owner.Alliance : Owner.Empire;
        var wasHeld = old.Military != 0;
        var isHeld = now.Military != 0;
        // Whether troops held the system before and after picks the pair of side parameters used
        // for the refusal limit and the support shift.
        var (refuse, adapt) = (wasHeld, isHeld) switch
        {
            (false, false) => (p.Side(5153, side), SidesInvolved(p, 5152, o, n)),
            (false, true) => (p.Side(5185, side), p.Side(5184, side)),
            (true, false) => (p.Side(5187, side), p.Side(5186, side)),
            (true, true) => (p.Side(5189, side), p.Side(5188, side)),
        };
        // For popular-only changes, only the first change per tick from a given old owner keeps
        // its shift; later ones in the same tick are zeroed.
        if (adapt != 0 && !(wasHeld || isHeld) && Gated(game, o)) adapt = 0;
        Wave(game, s, was, became, refuse, adapt);
        // Coruscant also recomputes victory and sends a second wave with its own parameters.
        if (s.Type == Refs.Coruscant)
        {
            Victory.Recompute(game);
            Wave(game, s, was, became, p.Side(5155, side), SidesInvolved(p, 5154, o, n));
        }
    }

    /// <summary>
    /// Sums the parameter of each playing side involved: Alliance to Neutral uses the Alliance's
    /// value only, while Alliance to Empire adds both sides' values.
    /// </summary>
    private static int SidesInvolved(Params p, uint id, Owner o, Owner n)
        => (o == Owner.Alliance || n == Owner.Alliance ? p.Side(id, Owner.Alliance) : 0)
           + (o == Owner.Empire || n == Owner.Empire ? p.Side(id, Owner.Empire) : 0);

    private static bool Gated(GameState game, Owner old)
    {
        if (!Sided(old)) return false;
        // Counts reset whenever the clock tick moves on, so gating lasts one tick.
        if (game.WaveTick != game.Clock.Tick) { game.WaveTick = game.Clock.Tick; game.WaveCounts.Clear(); }
        // A repeat within the tick is gated; the first call records the owner and passes.
        if (game.WaveCounts.GetValueOrDefault(old) != 0) return true;
        game.WaveCounts[old] = 1;
        return false;
    }

    /// <summary>Changes the support of every matching system in the system's sector, at the wave priority.</summary>
    internal static void Wave(GameState game, StarSystem s, Owner from, Owner to, int limit, int delta, uint lo = 144, uint hi = 152)
        => Wave(game, s.Sector, from, to, limit, delta, lo, hi);

    internal static void Wave(GameState game, Sector sector, Owner from, Owner to, int limit, int delta, uint lo = 144, uint hi = 152)
    {
        // A zero shift sends no wave.
        if (delta == 0) return;
        // Shifts are expressed in Alliance terms, so a wave toward the Empire is negated.
        var d = to == Owner.Alliance ? delta : -delta;
        // Systems are visited in Key order, so the queued changes are always made in the same
        // order.
        foreach (var x in game.Systems.Where(x => ReferenceEquals(x.Sector, sector) && x.Usable && Family.Of(x.Type) >= lo && Family.Of(x.Type) < hi).OrderBy(x => x.Key).ToList())
            if (x.Populated && !x.NeverBeenControlled && x.SupportFor(from) < limit)
                Objects.Notify(game, g => { if (!x.Destroyed) ChangeSupport(g, x, Owner.Alliance, d); }, WavePriority);   // from the Alliance's view
    }

    private static StarSystem? Pick(GameState game, string site)
    {
        var all = game.Systems.Where(x => x.Existing).ToList();
        // Returns null when no system exists; otherwise the roll picks an index into the list.
        return all.Count == 0 ? null : all[game.Random.Roll(all.Count - 1, site)];
    }

    /// <summary>One system, one table roll, one increase or one decrease; everything read before it.</summary>
    internal static void ResourceEvent(GameState game)
    {
        if (Pick(game, "0x556be0") is not { } s) return;
        var p = game.Params;
        // Counts only usable objects of the system's owner in a family range.
        bool current(uint lo, uint hi) => s.Contents.Any(x => Family.Of(x.Type) >= lo && Family.Of(x.Type) < hi && x.Owner == s.Owner && x.Usable);
        var prospectors = current(44, 45);
        var refineries = current(32, 48);
        var r = s.RawMaterials;
        var e = s.Energy;
        // The table kind picks at most one change: 1 lowers raw materials, 2 lowers energy, 3
        // raises raw materials (only while below energy) and 4 raises energy, each within a
        // general bound.
        var kind = Missions.Table(game, "RESRCTB", game.Random.Percent("0x559ee0"));
        if (kind == 1 && prospectors && r > p.General(7711)) r--;
        else if (kind == 2 && refineries && e > p.General(7713)) e--;
        else if (kind == 3 && r < p.General(7712) && r < e) r++;
        else if (kind == 4 && e < p.General(7714)) e++;
        // An event that changes nothing is neither applied nor logged.
        if (r == s.RawMaterials && e == s.Energy) return;
        // Raw materials are set before energy.
        RecordResources(game, s, false, () => { SetRawMaterials(game, s, r); SetEnergy(game, s, e); });
    }

    /// <summary>Rolls removing raw materials and energy, then a chance to destroy each facility.</summary>
    internal static void DisasterEvent(GameState game)
    {
        if (Pick(game, "0x556b50") is not { } s) return;
        var r = s.RawMaterials;
        var e = s.Energy;
        // A system with no resources has no disaster.
        if (r == 0 && e == 0) return;
        var p = game.Params;
        int lr = 0, be = 0;
        for (var i = 0; i < Math.Max(r, e); i++)
        {
            // Each unit's removal chance is the remaining total times general 7715; with r = 2 and
            // e = 3, the first roll uses 5 × general.
            if (i < r && game.Random.Chance((e - lr - be + r) * p.General(7715), "0x559e10")) lr++;
            if (i < e && game.Random.Chance((r - lr - be + e) * p.General(7715), "0x559e10")) be++;
        }
        // When no roll removed anything, one resource is removed anyway.
        if (lr == 0 && be == 0) { if (r != 0) lr = 1; else be = 1; }
        e -= be;
        RecordResources(game, s, true, () =>
        {
            SetEnergy(game, s, e);
            // Raw materials are capped by the reduced energy so they never exceed it.
            SetRawMaterials(game, s, Math.Min(r - lr, e));
            // Families 40–47 are rolled before 34–39, and each existing facility not en route is
            // destroyed on its own chance.
            foreach (var (lo, hi) in new (uint, uint)[] { (40, 48), (34, 40) })
                foreach (var o in s.Contents.Where(f => Family.Of(f.Type) >= lo && Family.Of(f.Type) < hi
                    && f.Existing && !f.Enroute).ToList())
                    if (game.Random.Chance(p.General(7716), "0x511930")) Objects.Destroy(game, o, 11);
        });
    }

    /// <summary>Stores the raw materials, never above the energy, then checks the mines.</summary>
    internal static void SetRawMaterials(GameState game, StarSystem s, int value)
    {
        if (value == s.RawMaterials) return;
        s.RawMaterials = value;
        // The cap recurses once at most, since the second call sets raw materials equal to energy.
        if (s.Energy < s.RawMaterials) SetRawMaterials(game, s, s.Energy);
        MinesCheck(game, s);
    }

    internal static void MinesCheck(GameState game, StarSystem s)
    {
        var mines = s.Contents.Where(x => Family.Of(x.Type) == 44 && x.Existing).ToList();
        UpdateUsedRaw(s);
        // Overflow starts only when owned mines outnumber raw materials, then takes the first
        // (count − raw) mines of any owner; 3 mines and 1 raw material overflow 2.
        if (s.RawMaterials < mines.Count(x => x.Owner == s.Owner))
        {
            foreach (var m in mines.Take(Math.Max(0, mines.Count - s.RawMaterials))) Overflow(game, m);
        }
    }

    /// <summary>The system's current mining consumption — never above the site's raw materials.</summary>
    internal static void UpdateUsedRaw(StarSystem s)
        => s.UsedRaw = Math.Min(s.Contents.Count(x => Family.Of(x.Type) == 44 && x.Existing && x.Owner == s.Owner), s.RawMaterials);

    internal static void SetEnergy(GameState game, StarSystem s, int value)
    {
        if (value == s.Energy) return;
        s.Energy = value;
        // Raw materials are capped before the facility check, so the mines are checked first.
        if (s.Energy < s.RawMaterials) SetRawMaterials(game, s, s.Energy);
        FacilitiesCheck(game, s);
    }

    internal static void FacilitiesCheck(GameState game, StarSystem s)
    {
        var facilities = s.Contents.Where(x => Family.IsFacility(x.Type) && x.Existing).ToList();
        UpdateUsedEnergy(s);
        // Energy covering the owned facilities needs no action.
        if (s.Energy >= facilities.Count(x => x.Owner == s.Owner)) return;
        // The excess counts facilities of every owner; 4 facilities with energy 2 give 2 to
        // remove.
        var excess = Math.Max(0, facilities.Count - s.Energy);
        var spaceport = facilities.Any(x => Family.Of(x.Type) == 32);
        // When a family-32 facility exists and not every facility must go, the object with this
        // Ref is excluded from the candidates.
        if (spaceport && excess < facilities.Count)
        {
            facilities.RemoveAll(x => x.Ref == 536870917u);
        }
        while (excess > 0 && facilities.Count > 0)
        {
            // Each sacrifice is picked at random from the remaining candidates.
            var i = game.Random.Roll(facilities.Count - 1, "0x50ad80");
            var sacrifice = facilities[i];
            facilities.RemoveAt(i);                   // a sacrificed facility is never a candidate again
            Overflow(game, sacrifice);
            excess--;
        }
    }

    /// <summary>The energy in use: owned facilities, never above the site's energy.</summary>
    internal static void UpdateUsedEnergy(StarSystem s)
        => s.UsedEnergy = Math.Min(s.Contents.Count(x => Family.IsFacility(x.Type) && x.Existing && x.Owner == s.Owner), s.Energy);
}
