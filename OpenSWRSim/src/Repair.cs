/*
 * Tracks damage on ships and fighters (families 20 to 31, fighters 28 to 31) and drives repair
 * timer slot 0x380. Every damage setter recomputes Damaged, and Damaged together with Usable
 * starts or stops the timer. FastRepair depends on the system flag and matching owner, and it
 * chooses the timer period. Step performs one repair tick: fighters regain one squad point, while
 * other units lose hull damage and may lose one critical chosen at random by weight.
 */
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;

namespace OpenSWR.Sim;

/// <summary>§2.19.2 — ship and fighter repair.</summary>
public static class Repair
{
    private static bool Repairable(GameObject o) { var f = Family.Of(o.Type); return f is >= 20 and < 32; }
    private static bool IsFighter(GameObject o) => Family.Of(o.Type) is >= 28 and < 32;

    private static int Sd(GameState game, GameObject o, SdField field) => SdFields.Get(game.Definitions.Resolve(o.Type), field);

    internal static void SetHullDamage(GameState game, GameObject ship, int value)
    { ship.HullDamage = value; UpdateDamaged(game, ship); }

    internal static void SetSquadSizeDamage(GameState game, GameObject fighter, int value)
    { fighter.SquadSizeDamage = value; UpdateDamaged(game, fighter); }

    internal static void SetCritical(GameState game, GameObject ship, int k, int value)
    { ship.SetCritical(k, value); UpdateDamaged(game, ship); }

    private static int CriticalSum(GameObject ship) => Enumerable.Range(0, 6).Sum(ship.Critical);

    private static void UpdateDamaged(GameState game, GameObject unit)
    {
        if (!Repairable(unit)) return;
        var fighter = IsFighter(unit);
        // Fighters count only squad-size damage; other units count hull damage or any of the six
        // criticals.
        var set = fighter ? unit.SquadSizeDamage != 0 : unit.HullDamage != 0 || CriticalSum(unit) != 0;
        if (unit.Damaged == set) return;
        unit.Damaged = set;
        UpdateRepairActive(game, unit);
    }

    private static int Period(GameState game, GameObject unit)
    {
        var fighter = IsFighter(unit);
        // Four general parameters, chosen by fighter or not and by FastRepair.
        return game.Params.General(fighter ? (unit.FastRepair ? 0x1200u : 0x1201u) : (unit.FastRepair ? 0x804u : 0x805u));
    }

    // Start(period, 0) when damaged and usable, stop otherwise.
    internal static void UpdateRepairActive(GameState game, GameObject unit)
    {
        if (!Repairable(unit)) return;
        var set = unit.Damaged && unit.Usable;
        if (set == unit.RepairActive) return;
        unit.RepairActive = set;
        var slot = TimerCatalogue.Slot(game, 0x380, unit.Ref, unit);
        if (set) slot.Start(game, Period(game, unit), 0);
        else slot.SetActive(game, false);
    }

    private static void SetFastRepair(GameState game, GameObject unit, bool value)
    {
        if (unit.FastRepair == value) return;
        unit.FastRepair = value;
        // Only an existing repair timer is rebased; none is created.
        if (game.Timers.TryGetValue((0x380, unit.Ref), out var t)) t.SetBase(game, Period(game, unit));
    }

    private static void UpdateFastRepair(GameState game, StarSystem s, GameObject unit)
    {
        // Units outside this system are ignored; fast repair needs the system flag and an owner
        // matching the system's.
        if (ReferenceEquals(unit.System, s))
            SetFastRepair(game, unit, s.CombatUnitFastRepair && unit.Owner == s.Owner);
    }

    internal static void RefreshSystem(GameState game, StarSystem s)
    {
        // Covers capital ships in existing fleets, the fighters they carry, and fighters lying
        // directly in the system.
        foreach (var f in s.Contents.OfType<Fleet>().Where(f => f.Existing).ToList())
            foreach (var ship in f.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Existing).ToList())
            { UpdateFastRepair(game, s, ship); foreach (var fig in ship.Contents.Where(x => IsFighter(x) && x.Existing).ToList()) UpdateFastRepair(game, s, fig); }
        foreach (var fig in s.Contents.Where(x => IsFighter(x) && x.Existing).ToList()) UpdateFastRepair(game, s, fig);
    }

    internal static void ContentUsable(GameState game, StarSystem s, GameObject o)
    {
        if (Repairable(o)) UpdateFastRepair(game, s, o);
        else if (o is Fleet) RefreshSystem(game, s);
    }

    internal static void SetCombatUnitFastRepair(GameState game, StarSystem s, bool value)
    {
        if (s.CombatUnitFastRepair == value) return;
        s.CombatUnitFastRepair = value;
        // Before the game is ready, only the flag is stored.
        if (game.Ready) RefreshSystem(game, s);
    }

    // True when the system has a ship manager with at least one facility that is not suspended.
    internal static bool ShipyardActive(StarSystem s)
    {
        var m = s.Managers.FirstOrDefault(x => x?.Kind == ManufacturingKind.Ship);
        return m != null && Economy.Members(m).Any(f => !f.Suspended);
    }

    internal static void Step(GameState game, GameObject unit)
    {
        if (IsFighter(unit))
        {
            if (unit.SquadSizeDamage > 0) SetSquadSizeDamage(game, unit, unit.SquadSizeDamage - 1);
            return;
        }
        if (unit.HullDamage > 0)
            SetHullDamage(game, unit, Math.Max(0, unit.HullDamage - Sd(game, unit, SdField.RepairHullRate) / 10));
        var sum = CriticalSum(unit);
        if (sum == 0 || !game.Random.Chance(Sd(game, unit, SdField.RepairCritChance), "0x558680")) return;
        // Weighted pick: with criticals [0,2,1], r=2 passes k=1 (r becomes 0) and decrements k=2.
        var r = game.Random.Roll(sum - 1, "0x501c50");
        for (int k = 0; k < 6; k++) { int c = unit.Critical(k); if (c != 0 && r < c) { SetCritical(game, unit, k, c - 1); return; } r -= c; }
    }
}
