using System.Collections.Generic;
using System.Linq;

namespace OpenSWR.Sim;

/// <summary>
/// Death Stars.
///
/// A system's parking spots hold at most one Death Star; a fleet that would overfill them
/// does not fit.
///
/// Game knowledge (reproducing): 0x1571a0 (Death-Star-Nearby recompute over usable Death
/// Stars that sit in a system), 0x5506b0 (the watcher), and 0x557360 (the parking-spot
/// check). The watcher here fires on Parent and Usable.
/// </summary>
public static class DeathStar
{
    public static bool IsDeathStar(uint type) => Family.Of(type) is >= 24 and < 28;

    /// <summary>
    /// The Death-Star-Nearby flag of every usable system, from scratch.
    ///
    /// 0x1571a0. The watchers below keep the flags current between runs.
    /// </summary>
    internal static void RecomputeNearby(GameState game)
    {
        var nearby = game.Created
            .Where(o => IsDeathStar(o.Type) && o.Usable && o.System is not null)
            .Select(o => o.System!.Sector)
            .ToHashSet();

        foreach (var s in game.Systems.Where(s => s.Usable))
        {
            s.DeathStarNearby = nearby.Contains(s.Sector);
        }
    }

    /// <summary>0x5506b0, for the Usable channel.</summary>
    internal static void UsableChanged(GameState game, GameObject o)
    {
        if (IsDeathStar(o.Type)) RecomputeNearby(game);
    }

    /// <summary>0x5506b0, for the Parent channel: the recompute is skipped only when both sectors are known and the same.</summary>
    internal static void ParentChanged(GameState game, GameObject o, GameObject? old, GameObject now)
    {
        // A null old parent or a parent outside a system leaves a sector unknown, which forces the
        // recompute.
        if (IsDeathStar(o.Type) && (old?.System?.Sector is not { } before || now.System?.Sector is not { } after || before != after)) RecomputeNearby(game);
    }

    /// <summary>0x557360. Whether moving a fleet of the given type and size into the system fits the parking spots.</summary>
    internal static bool Room(StarSystem s, Fleets.Sandbox sandbox, GameObject unit, uint type)
    {
        int add = IsDeathStar(type) ? 1 : 0;
        int held = unit is Fleet self ? self.Contents.Count(x => IsDeathStar(x.Type) && x.Existing) : 0;

        // A fleet with no Death Star, arriving or carried, never takes a spot, so it always fits.
        if (add == 0 && held == 0) return true;

        // Starts from the single spot a system holds and subtracts the Death Stars already parked
        // by every other fleet, so the moving fleet is never counted against itself; used can go
        // negative when others overfill.
        int used = 1 - s.Contents.OfType<Fleet>().Where(x => x != unit).Sum(x => sandbox.Count(x, 24, 28));

        // Both the incoming type and the Death Stars the fleet already carries must fit; with one
        // already parked elsewhere, used is 0 and any Death Star is refused.
        return used >= add && used >= held;
    }

    /// <summary>
    /// 0x5583b0. When no attacking ship is a Death Star, does nothing and reports failure.
    /// Otherwise the planet is destroyed, and each character of families 56 to 59 still there
    /// and not en route makes a roll: when it succeeds the character is wounded, and if it still
    /// exists afterwards it is destroyed.
    /// </summary>
    internal static bool DestroyPlanet(GameState game, StarSystem s, Owner attacker, IEnumerable<GameObject> ships)
    {
        if (!ships.Any(x => IsDeathStar(x.Type))) return false;

        // The code passed depends on whether the attacker already owns the system.
        Objects.Destroy(game, s, s.Owner == attacker ? 16 : 15);

        // The snapshot lets Destroy and ApplyWound change the system's contents without breaking
        // the loop.
        foreach (var c in s.Contents.OfType<Character>().Where(c => Family.Of(c.Type) is >= 56 and < 60).ToList())
        {
            // The planet's destruction may already have removed or moved a character, so each one
            // is checked again before its roll.
            if (!c.Existing || c.EnrouteActive || c.Container != s) continue;
            if (!game.Random.Chance(game.Params.General(1542), "0x55e9e0")) continue;

            Missions.ApplyWound(game, c, 1);
            if (c.Existing) Objects.Destroy(game, c, 10);
        }

        return true;
    }

    /// <summary>
    /// Runs both wave types over every sector; the attacker owns both the force and the target.
    /// </summary>
    internal static void Waves(GameState game, Owner a)
    {
        var p = game.Params;
        (uint w1, uint w2, uint c1, uint c2)[] waves =
        {
            (144, 146, 5124, 5123),
            (146, 148, 5122, 5121),
        };

        foreach (var (wave, confirm, threshold, mult) in waves)
        {
            // Each wave type covers every sector before the next type starts.
            foreach (var t in game.Sectors)
                Systems.Wave(game, t, a, a, p.General(threshold), p.General(mult), wave, confirm);
        }
    }
}
