using OpenSWR.Data.Dat;

namespace OpenSWR.Sim.Ai;

/// <summary>
/// Scores unit types along the role dimensions of their kind and picks for each
/// the role it fills best against the other types of its kind. A type is marked
/// replaceable where another of its kind, no dearer, matches or beats it on every
/// compared role.
/// </summary>
public static class Roles
{
    public const double CapacityRoleBelow = 0.5;

    /// <summary>The roles a type of a kind may be chosen for.</summary>
    public static IReadOnlyList<UnitRole> MainRoles(UnitKind kind) => kind switch
    {
        UnitKind.CapitalShip => [UnitRole.Line, UnitRole.Screen, UnitRole.Carrier, UnitRole.Transport],
        UnitKind.Defence     => [UnitRole.Gun, UnitRole.Shield],
        _                    => Of(kind),
    };

    /// <summary>The role dimensions each kind is scored along.</summary>
    private static readonly UnitRole[] ShipRoles =
    [UnitRole.Line, UnitRole.Screen, UnitRole.Durability, UnitRole.Carrier, UnitRole.Transport,
     UnitRole.Bombard, UnitRole.Speed];
    private static readonly UnitRole[] FighterRoles =
        [UnitRole.Interceptor, UnitRole.Bomber, UnitRole.Superiority];
    private static readonly UnitRole[] TroopRoles = [UnitRole.Garrison, UnitRole.Assault];
    private static readonly UnitRole[] DefenceRoles =
        [UnitRole.Gun, UnitRole.Shield, UnitRole.BombardDefence];

    /// <summary>The roles two capital ships are compared on when one may replace the other.</summary>
    private static readonly UnitRole[] ShipDominance =
    [UnitRole.Line, UnitRole.Screen, UnitRole.Durability, UnitRole.Speed, UnitRole.Carrier,
     UnitRole.Transport];

    /// <summary>The role dimensions of a kind.</summary>
    public static IReadOnlyList<UnitRole> Of(UnitKind kind) => kind switch
    {
        UnitKind.CapitalShip => ShipRoles,
        UnitKind.Fighter     => FighterRoles,
        UnitKind.Troop       => TroopRoles,
        _                    => DefenceRoles,
    };

    /// <summary>The kind a unit type fights as, or null for a type without roles.</summary>
    public static UnitKind? KindOf(uint type) => Family.Of(type) switch
    {
        >= 20 and < 24                       => UnitKind.CapitalShip,
        >= 16 and < 20                       => UnitKind.Troop,
        >= 28 and < 32                       => UnitKind.Fighter,
        >= 38 and < 40 or >= 34 and < 37     => UnitKind.Defence,
        _                                    => null,
    };

    /// <summary>The attack arcs a record holds, each as its turbo, ion and laser fields.</summary>
    private static readonly (SdField Turbo, SdField Ion, SdField Laser)[] Arcs =
    [
        (SdField.WeaponTurboLaserAttackModifierEnergy,
         SdField.WeaponIonCannonAttackModifierEnergy,
         SdField.WeaponAssaultGunAttackModifierEnergy),
        (SdField.DefensiveTurboLaserAttackModifierEnergy,
         SdField.DefensiveIonCannonAttackModifierEnergy,
         SdField.DefensiveAssaultGunAttackModifierEnergy),
        (SdField.WeaponTurboLaserAttackModifierAtmosphere,
         SdField.WeaponIonCannonAttackModifierAtmosphere,
         SdField.WeaponAssaultGunAttackModifierAtmosphere),
        (SdField.DefensiveTurboLaserAttackModifierAtmosphere,
         SdField.DefensiveIonCannonAttackModifierAtmosphere,
         SdField.DefensiveAssaultGunAttackModifierAtmosphere),
    ];

    /// <summary>
    /// The weighted share of one arc: its laser, ion and turbo points, each at
    /// <paramref name="laser"/>, <paramref name="ion"/> and <paramref name="turbo"/>,
    /// over the arc's total; 0 for an empty arc.
    /// </summary>
    private static double Share(SdRecord r, (SdField Turbo, SdField Ion, SdField Laser) arc,
        double laser, double ion, double turbo)
    {
        double la = (uint)SdFields.Get(r, arc.Laser);
        double lo = (uint)SdFields.Get(r, arc.Ion);
        double tu = (uint)SdFields.Get(r, arc.Turbo);
        double total = tu + lo + la;
        // An arc with no points yields 0 rather than dividing by zero. Example: laser 10, ion 0,
        // turbo 30 at weights 1, 0, 0.5 gives (10 + 15) / 40 = 0.625.
        return total <= 0 ? 0 : (laser * la + ion * lo + turbo * tu) / total;
    }

    /// <summary>
    /// The share of the arc with the highest weighted strength, or 0 when no arc
    /// holds any.
    /// </summary>
    private static double BestShare(SdRecord r, double laser, double ion, double turbo)
    {
        (SdField Turbo, SdField Ion, SdField Laser)? best = null;
        // Starting at 0 means an arc must have positive weighted strength to be chosen; when every
        // arc is empty or weighs to 0, best stays null and the share is 0.
        var bestLift = 0.0;
        foreach (var a in Arcs)
        {
            double lift = laser * (uint)SdFields.Get(r, a.Laser)
                        + ion * (uint)SdFields.Get(r, a.Ion)
                        + turbo * (uint)SdFields.Get(r, a.Turbo);
            // Strictly greater keeps the earliest arc on a tie, so the order of Arcs decides ties.
            if (lift > bestLift) { best = a; bestLift = lift; }
        }
        return best is { } b ? Share(r, b, laser, ion, turbo) : 0;
    }

    /// <summary>
    /// The unadjusted role scores of one type straight off its record, before
    /// they are divided by its cost. Null for a kind without roles or a type
    /// with no record.
    /// </summary>
    public static Dictionary<UnitRole, double>? RawScores(GameState game, uint type)
    {
        // Both a kind and a record are required; Compute relies on this to skip types without
        // roles.
        if (KindOf(type) is not { } kind || game.Definitions.Resolve(type) is not { } r) return null;
        int F(SdField field) => SdFields.GetOrZero(r, field);
        var raw = new Dictionary<UnitRole, double>();
        switch (kind)
        {
            case UnitKind.CapitalShip:
            {
                // Line and Screen read the attack strength through the best arc,
                // weighted toward ion and turbo for the line and toward laser
                // for the screen.
                int apex = F(SdField.AttackStrength);
                raw[UnitRole.Line]   = apex * BestShare(r, 0.167, 1, 1);
                raw[UnitRole.Screen] = apex * BestShare(r, 1, 0, 0.5);
                raw[UnitRole.Durability] = F(SdField.StructurePoints)
                                         + F(SdField.ShieldPoints)
                                         + 20 * F(SdField.HullBonus);
                raw[UnitRole.Carrier]   = F(SdField.FighterCapacity);
                raw[UnitRole.Transport] = F(SdField.GroundForceCapacity);
                raw[UnitRole.Bombard]   = F(SdField.GroundAttackStrength);
                // A type with no movement points falls back to its hyperspace points.
                raw[UnitRole.Speed]     = F(SdField.MovementPoints) != 0
                    ? F(SdField.MovementPoints) : F(SdField.HyperspacePoints);
                break;
            }
            case UnitKind.Fighter:
            {
                int number = F(SdField.MinimumGroupSize);
                // A group size below 1 counts as 1, so the per-group factors never zero out or
                // turn negative.
                if (number < 1) number = 1;
                double per = 3.751 * number;
                raw[UnitRole.Interceptor] = per
                    * BestShare(r, 1, 0, 0.5) * Math.Max(1, F(SdField.Defence));
                raw[UnitRole.Bomber] = per * BestShare(r, 0.167, 1, 1)
                    + F(SdField.StructurePoints) * (double)number * 0.5333
                    + F(SdField.BombardmentStrength);
                var record = game.Definitions.Fighters
                    .FirstOrDefault(f => f.Common.Ref == type);
                // A fighter missing from the fighter catalogue scores 0 for superiority; the
                // shield factor is at least 1, so zero shields do not erase the attack strength.
                raw[UnitRole.Superiority] = (int)(record?.TotalAttackStrength ?? 0)
                    * Math.Max(1, (double)F(SdField.ShieldPoints) * number);
                break;
            }
            case UnitKind.Troop:
                raw[UnitRole.Garrison] = F(SdField.Defence) + F(SdField.ShieldPoints);
                raw[UnitRole.Assault]  = F(SdField.Attack);
                break;
            default:
                raw[UnitRole.Gun]           = F(SdField.AttackStrengthSpace);
                raw[UnitRole.Shield]        = F(SdField.ShieldPoints);
                raw[UnitRole.BombardDefence] = F(SdField.AttackStrengthGround);
                break;
        }
        return raw;
    }

    /// <summary>
    /// The roles of a set of types. Every score but Speed and Assault is divided
    /// by the type's maintenance cost. Each type takes the main role in which it
    /// leads the other types of its kind by the widest ratio.
    /// </summary>
    public static Dictionary<uint, UnitRoles> Compute(GameState game, IEnumerable<uint> types)
    {
        var raw = new Dictionary<uint, (UnitKind Kind, int Cost, Dictionary<UnitRole, double> Scores, bool Bomber, bool Momentum)>();
        // Distinct drops repeated types and Order fixes the iteration order, so the results do not
        // depend on the order the caller passes.
        foreach (var t in types.Distinct().Order())
        {
            // Types without roles or a record are left out of the result entirely.
            if (RawScores(game, t) is not { } scores || game.Definitions.Resolve(t) is not { } r) continue;
            var kind = KindOf(t)!.Value;
            int cost = game.MaintenanceCost(t);
            foreach (var k in scores.Keys.ToList())
                if (k is not (UnitRole.Speed or UnitRole.Assault)) scores[k] /= Math.Max(1, cost);
            var bomber = kind == UnitKind.CapitalShip
                         && SdFields.Get(r, SdField.BombardmentRating) > 0;
            var momentum = kind == UnitKind.Fighter
                           && SdFields.Get(r, SdField.MovementPoints) == 0;
            raw[t] = (kind, cost, scores, bomber, momentum);
        }

        var roles = new Dictionary<uint, UnitRoles>();
        foreach (var (t, e) in raw)
        {
            // The mates include the type itself; later steps exclude it by key where it must not
            // compare against itself.
            var mates = raw.Where(m => m.Value.Kind == e.Kind).ToList();

            var roleChoice = MainRoles(e.Kind);
            if (e.Kind == UnitKind.CapitalShip)
            {
                // A ship far below the median line and screen of ships of similar
                // cost that carries fighters or troops is a carrier or transport;
                // any other ship is a line or screen ship.
                double median(UnitRole role)
                {
                    // Similar cost means within a factor of two either way. Example: for cost 10,
                    // mates costing 5 to 20 count.
                    var near = mates.Where(m => m.Value.Cost * 2 >= e.Cost && m.Value.Cost <= 2 * e.Cost)
                        .Select(m => m.Value.Scores[role]).Order().ToList();
                    // With an even count the median averages the two middle scores. Example: 2, 4,
                    // 6, 8 gives 5.
                    return near.Count == 0 ? 0
                        : near.Count % 2 == 1 ? near[near.Count / 2]
                        : (near[near.Count / 2 - 1] + near[near.Count / 2]) / 2;
                }
                // Both line and screen must fall below half their medians. A type alone in its
                // band is its own median and never counts as a pocket unless its scores are
                // negative.
                var pocket = e.Scores[UnitRole.Line] < 0.5 * median(UnitRole.Line)
                             && e.Scores[UnitRole.Screen] < 0.5 * median(UnitRole.Screen);
                roleChoice = pocket && (e.Scores[UnitRole.Carrier] > 0 || e.Scores[UnitRole.Transport] > 0)
                    ? [UnitRole.Carrier, UnitRole.Transport] : [UnitRole.Line, UnitRole.Screen];
            }
            // OrderBy is stable, so on equal ratios the first role in roleChoice wins.
            var role = roleChoice.OrderByDescending(role =>
            {
                var b = e.Scores[role];
                var a = mates.Where(m => m.Key != t).Select(m => m.Value.Scores[role]).DefaultIfEmpty(0).Max();
                // A non-positive score ranks 0, and a lead over mates that all score 0 ranks
                // highest. Example: own 6 against a best rival of 3 gives 2.
                return b <= 0 ? 0 : a <= 0 ? double.MaxValue : b / a;
            }).First();
            var compared = e.Kind != UnitKind.CapitalShip
                ? Of(e.Kind)
                : ShipDominance;
            // A replacement must cost no more, match every compared role and beat at least one. It
            // also may not drop a bombardment rating or capital-ship bombard ability this type
            // has. Equal types never replace each other.
            var replaceable = mates.Any(m => m.Key != t && m.Value.Cost <= e.Cost
                && compared.All(role => m.Value.Scores[role] >= e.Scores[role])
                && compared.Any(role => m.Value.Scores[role] > e.Scores[role])
                && (!e.Bomber || m.Value.Bomber)
                && (e.Kind != UnitKind.CapitalShip || e.Scores[UnitRole.Bombard] <= 0
                    || m.Value.Scores[UnitRole.Bombard] > 0));
            roles[t] = new UnitRoles(t, e.Kind, e.Cost, e.Scores, role, e.Bomber, e.Momentum, replaceable);
        }
        return roles;
    }

    /// <summary>The unit types a side fields, in their catalogue order.</summary>
    public static IEnumerable<uint> SideTypes(GameState game, Owner side)
    {
        // A type belongs to a side when that side's flag on its record is non-zero, so one type
        // can belong to both sides.
        bool owned(uint alliance, uint empire) => side == Owner.Alliance ? alliance != 0 : empire != 0;
        var d = game.Definitions;
        return d.CapitalShips.Where(r => owned(r.Alliance, r.Empire)).Select(r => r.Common.Ref)
            .Concat(d.Fighters.Where(r => owned(r.Alliance, r.Empire)).Select(r => r.Common.Ref))
            .Concat(d.Troops.Where(r => owned(r.Alliance, r.Empire)).Select(r => r.Common.Ref))
            .Concat(d.DefenseFacilities.Where(r => owned(r.Alliance, r.Empire)).Select(r => r.Common.Ref));
    }
}
