using OpenSWR.Data.Dat;

namespace OpenSWR.Sim.Ai;

public sealed partial class OpenSWRController : Controller
{
    // Owned systems under threat where a defence of one family is missing, by threat-weighted value, the first three.
    // One site per system, for the first family it lacks.
    internal List<(StarSystem, SdRecord)> DefenceSites(GameState game, Known k)
    {
        var places = EnemyPlaces(game, k);
        var defences = Research.Buildable(game, Side, 42u);
        var result = new List<(StarSystem, SdRecord)>();
        // Weighting by 1 + threat keeps systems with no stored value at zero while ordering valued
        // ones by threat; ties fall back to the system key so the order is stable.
        foreach (var (s, threat) in Own(game).Select(s => (s, Threat(game, k, s, places)))
            .Where(x => x.Item2 > 0).OrderByDescending(x => _values.GetValueOrDefault(x.s.Ref) * (1 + x.Item2)).ThenBy(x => x.s.Key).Take(3))
        {
            foreach (var family in new uint[] { 36, 35 })
            {
                if (s.Contents.Any(x => x.Owner == Side && x.Existing && Family.Of(x.Type) == family))
                    continue;
                var record = defences.FirstOrDefault(r => Family.Of(r.Common.Ref) == family);
                if (record != null && s.Energy > s.UsedEnergy)
                    result.Add((s, record));
                // Only the first family lacking a defence is considered, whether or not a record
                // or spare energy was found for it.
                break;
            }
        }
        return result;
    }

    // What each buildable ship could do. Held until the buildable ship types change.
    internal IReadOnlyDictionary<uint, UnitRoles> BuildableRoles(GameState game)
    {
        var types = new uint[] { 40, 41, 42 }
            .SelectMany(f => Research.Buildable(game, Side, f))
            .Select(r => r.Common.Ref).Where(Family.IsCapitalShip).Distinct().Order().ToList();
        string key = string.Join(",", types);
        // The cache key is the sorted, de-duplicated type list, so the same set in any order
        // reuses the cached roles.
        if (_roles == null || key != _rolesKey)
            (_roles, _rolesKey) = (Roles.Compute(game, types), key);
        return _roles;
    }

    internal SdRecord BestFor(GameState game, UnitKind kind, UnitRole role, int free, Func<UnitRoles, bool> filter = null)
    {
        // Ties go to the lower maintenance, then the lower type number, so the choice is stable
        // between calls.
        var r = BuildableRoles(game).Values.Where(r => r.Kind == kind && !r.Dominated && r[role] > 0 && r.Maintenance <= free && (filter is null || filter(r)))
            .OrderByDescending(r => r[role]).ThenBy(r => r.Maintenance).ThenBy(r => r.Type).FirstOrDefault();
        return r == null ? null : game.Definitions.Resolve(r.Type);
    }

    UnitRoles RolesOf(GameState game, uint type)
        => BuildableRoles(game).TryGetValue(type, out var r) ? r : Roles.Compute(game, Roles.SideTypes(game, Side).Append(type)).GetValueOrDefault(type);

    // Open need per role, as the share each falls short for every attack group: strength against the enemy there, screens
    // against its ships, troops for the takeover, an interdictor where one can be built, and bombardment against its defences.
    internal Dictionary<UnitRole, double> RoleShortfall(GameState game, Known k)
    {
        var result = new Dictionary<UnitRole, double>();
        // Reset so a stale gap from an earlier call does not carry into DoctrineShip.
        _bombardGap = 0;
        bool interdictable = BuildableRoles(game).Values.Any(r => r.Interdictor && !r.Dominated);
        var flagships = Fleets(game).SelectMany(f => f.Contents).Where(x => Family.IsCapitalShip(x.Type) && x.Existing).ToList();
        int fleetUnits = flagships.Count;
        int armed = flagships.Count(x => RolesOf(game, x.Type) is not { Interdictor: true });
        // A screen shortfall is only recorded when fewer than a quarter of the fleet units are
        // non-interdictor capital ships, or none are.
        bool defenderShip = armed > 0 && armed >= 0.25 * fleetUnits;

        foreach (var g in _groups)
        {
            var at = Fleets(game).Where(f => f.Container == g.Staging || f.Container == g.Target).ToList();
            var ships = at.SelectMany(f => f.Contents).Where(x => Family.IsCapitalShip(x.Type) && x.Existing).ToList();
            var roles = ships.Select(x => RolesOf(game, x.Type)).OfType<UnitRoles>().ToList();
            double need = 1.5 * k.Strength(g.Target, Enemy);
            double have = at.Sum(f => k.Strength(f, Side));
            // A target with no known enemy strength records no line need instead of dividing by
            // zero; the need is 1.5 times the enemy strength.
            Record(UnitRole.Line, need <= 0 ? 0 : (need - have) / need);

            var local = k.Contents(g.Target).Where(v => v.Owner == Enemy).SelectMany(v => k.Contents(v.Object)).ToList();
            int enemyShips = local.Count(v => v.In(28u, 32u));
            // At least one screen is always wanted, even with no enemy ships, so the division
            // below never is by zero. Example: HoldFactor 1 and 7 enemy ships gives ceil(1.4) = 2.
            int hold = Math.Max(1, (int)Math.Ceiling(HoldFactor * enemyShips / 5.0));
            if (!defenderShip)
                Record(UnitRole.Screen, (hold - roles.Count(r => r.Main == UnitRole.Screen)) / (double)hold);
            int want = AttackTroopsFor(k, g.Target);
            // This divides by want, so AttackTroopsFor must not return zero here.
            Record(UnitRole.Transport, (want - ships.Count) / (double)want);
            if (interdictable && !roles.Any(r => r.Interdictor))
                Record(UnitRole.Durability, 1);

            if (k.Contents(g.Target).Any(v => v.In(Family.Gun, Family.Shield)) || EnemyTroops(k, g.Target) > 4)
            {
                double shield = BombardNeed(game, k, g.Target);
                double have2 = ships.Sum(x => Bombardment(game, x.Type));
                // BombardNeed is at least 1, so this division is never by zero.
                Record(UnitRole.Bombard, (shield - have2) / shield);
                // The largest bombardment gap over all groups; DoctrineShip uses it to pick one
                // ship that closes it alone.
                _bombardGap = Math.Max(_bombardGap, shield - have2);
            }
        }
        return result;

        // Each role keeps the worst gap across groups; gaps can be negative when a group has more
        // than it needs, and those are filtered later.
        void Record(UnitRole role, double gap) => result[role] = Math.Max(result.GetValueOrDefault(role), gap);
    }

    // The largest shortfall first, interdiction ahead of the others at equal need, and line ships last.
    internal SdRecord DoctrineShip(GameState game, Known k, int free)
    {
        var order = RoleShortfall(game, k).Where(e => e.Value > 0).OrderByDescending(e => e.Value)
            .ThenBy(e => e.Key == UnitRole.Durability ? -1 : (int)e.Key).Select(e => e.Key).ToList();
        // Line is tried again last, so a line ship is offered even with no shortfall.
        foreach (var role in order.Append(UnitRole.Line))
        {
            var r = role switch
            {
                UnitRole.Durability => BestFor(game, UnitKind.CapitalShip, UnitRole.Durability, free, r => r.Interdictor),
                // Enough that none is left; failing that, the one doing it.
                UnitRole.Bombard => BestFor(game, UnitKind.CapitalShip, UnitRole.Line, free, r => Bombardment(game, r.Type) >= _bombardGap)
                                  ?? BestFor(game, UnitKind.CapitalShip, UnitRole.Bombard, free),
                _ => BestFor(game, UnitKind.CapitalShip, role, free, r => r.Main == role) ?? BestFor(game, UnitKind.CapitalShip, role, free),
            };
            if (r != null)
                return r;
        }
        return null;
    }

    // By the enemy fleets' make-up: mostly capital ships asks for one role, mostly small craft for another, a mix for hunters.
    // On a jump nothing that needs a carrier is taken.
    internal SdRecord DoctrineFighter(GameState game, Known k, int free, bool jumping = false)
    {
        var local = game.Systems.SelectMany(s => k.Fleets(s, Enemy)).SelectMany(f => k.Contents(f)).ToList();
        int mine = local.Count(v => Family.IsCapitalShip(v.Object.Type));
        int theirs = local.Count(v => v.In(28u, 32u)) +
            local.Sum(v => k.Contents(v.Object).Count(c => c.In(28u, 32u)));
        // Example: 7 capital ships against 3 small craft asks for interceptors, since 7 exceeds 6.
        var role = mine > 2 * theirs ? UnitRole.Interceptor : theirs > 2 * mine ? UnitRole.Superiority : UnitRole.Bomber;
        // The second call drops the main-role filter so any fighter with some of the role is
        // accepted.
        return BestFor(game, UnitKind.Fighter, role, free, r => r.Main == role && (!jumping || !r.NeedsCarrier))
            ?? BestFor(game, UnitKind.Fighter, role, free, r => !jumping || !r.NeedsCarrier);
    }

    // Assault troops while nothing else is short and the attacks want more than have been made; garrison troops otherwise.
    internal SdRecord DoctrineTroop(GameState game, int deficit, int free)
    {
        var roles = BuildableRoles(game);
        int carried = game.Created.Count(x => LinkedTo(x));
        // Assault troops are only chosen when no deficit is open and troops already made and
        // linked fall short of the sum of attack needs.
        return deficit == 0 && Need.Attack.Values.Sum() > carried
            ? BestFor(game, UnitKind.Troop, UnitRole.Assault, free)
            : BestFor(game, UnitKind.Troop, UnitRole.Garrison, free);
    }

    // Owned systems in reach of enemy fleets, with energy to spare: a gun where none stands, else a shield where enemy
    // bombarders can reach.
    internal List<(StarSystem, SdRecord)> DoctrineDefenceSites(GameState game, Known k)
    {
        var places = EnemyPlaces(game, k);
        var enemies = game.Systems.Where(s => k.Fleets(s, Enemy).Count > 0).ToList();
        // Defences are picked ignoring maintenance, hence int.MaxValue for free.
        var gun = BestFor(game, UnitKind.Defence, UnitRole.Gun, int.MaxValue, r => r.Main == UnitRole.Gun);
        var shield = BestFor(game, UnitKind.Defence, UnitRole.Shield, int.MaxValue, r => r.Main == UnitRole.Shield);
        var result = new List<(StarSystem, SdRecord)>();
        foreach (var (s, loss) in Own(game).Where(s => LocalReach(game, s, enemies))
            .Select(s => (s, AreaLoss(game, k, s)))
            .Where(x => x.Item2 > 0)
            .OrderByDescending(x => _values.GetValueOrDefault(x.s.Ref) * (1 + x.Item2)).ThenBy(x => x.s.Key))
        {
            // Systems with no energy to spare are skipped before any defence is chosen.
            if (s.Energy <= s.UsedEnergy)
                continue;
            if (gun != null && !s.Contents.Any(v => v.Owner == Side && v.Existing && Family.Of(v.Type) == Family.Gun))
                result.Add((s, gun));
            else if (shield != null && !s.Contents.Any(v => v.Owner == Side && v.Existing && Family.Of(v.Type) == Family.Shield)
                && EnemyBombardInReach(game, k, s, places))
                result.Add((s, shield));
        }
        return result;
    }

    static int Bombardment(GameState game, uint type)
        => (int)(game.Definitions.CapitalShips.FirstOrDefault(r => r.Common.Ref == type)?.Bombardment ?? 0);

    // One more than the shield strength of the enemy's defences at the target.
    int BombardNeed(GameState game, Known k, StarSystem target)
        => 1 + k.Contents(target).Where(v => v.Owner == Enemy && v.In(36u, 37u))
            .Sum(v => (int)(game.Definitions.DefenseFacilities.FirstOrDefault(r => r.Common.Ref == v.Object.Type)?.ShieldStrength ?? 0));

    // A fleet with room for the yard's output: the one the yard targets, else the nearest completed fleet at another system.
    Fleet RemoteCarrier(GameState game, ManufacturingManager m, StarSystem s, Func<Fleet, int> room)
    {
        // The yard's own target is kept only if it is ours, not moving and has room.
        if (m.TargetKey is Fleet f && !f.Enroute && f.Owner == Side && room(f) > 0)
            return f;
        return Fleets(game).Where(f => f.Container is StarSystem x && x != s && f.Completed && !f.Enroute && room(f) > 0)
            .OrderBy(f => Orders.Distance((StarSystem)f.Container, s)).ThenBy(f => f.Key).FirstOrDefault();
    }

    // The fleet each fighter yard supplies: for every system holding owned fleets, a yard not yet given one, the yard at
    // that system first, and that system's first fleet.
    internal Dictionary<ManufacturingManager, Fleet> FighterYards(GameState game)
    {
        var yards = new Dictionary<ManufacturingManager, Fleet>();
        // Shipyard managers with a running yard, while the side can build fighters at all.
        if (!Research.Buildable(game, Side, 40u).Any(r => Family.Of(r.Common.Ref) is >= 28 and < 32)) return yards;
        var producers = Own(game).SelectMany(s => ScreenViews.Managers(s, Side)
            .Where(m => m.Kind == ManufacturingKind.Ship && Economy.Members(m).Any(v => v.Completed))
            .Select(m => (s, m))).ToList();
        foreach (var local in Fleets(game).Where(f => f.Owner == Side && f.Completed && f.Container is StarSystem
            && f.Contents.Any(v => Family.IsCapitalShip(v.Type) && v.Existing)).GroupBy(f => (StarSystem)f.Container).OrderBy(g => g.Key.Key))
        {
            // Yards already given a fleet are skipped, so each yard supplies at most one fleet; a
            // yard at the fleets' own system wins, then the lowest system key.
            var (s, m) = producers.Where(x => !yards.ContainsKey(x.m)).OrderBy(x => x.s == local.Key ? 0 : 1).ThenBy(x => x.s.Key).FirstOrDefault();
            // A default tuple leaves m null when every yard is taken, and later systems then get
            // none.
            if (m != null)
                yards[m] = local.OrderBy(f => f.Key).First();
        }
        return yards;
    }

    // Whether an enemy fleet with a ship able to bombard can reach the system in time.
    bool EnemyBombardInReach(GameState game, Known k, StarSystem s, List<StarSystem> places)
        => places.Where(p => Orders.TravelDays(game, p, s, CascadeDays) <= ReachDays)
            .SelectMany(p => k.Fleets(p, Enemy)).SelectMany(f => k.Contents(f)).Any(
            v => Family.IsCapitalShip(v.Object.Type) && Bombardment(game, v.Object.Type) > 0);

    /// <summary>An own troop carried aboard a capital ship</summary>
    bool LinkedTo(GameObject x) => OwnTroop(x, Side) && x.Container is { } c && Family.IsCapitalShip(c.Type);

    /// <summary>Whether an enemy fleet could reach <paramref name="s"/> within <see cref="ReachDays"/></summary>
    bool LocalReach(GameState game, StarSystem s, List<StarSystem> enemies)
        => enemies.Any(e => Orders.TravelDays(game, e, s, CascadeDays) <= ReachDays);

    /// <summary>The share by which the enemy fleet strength in reach of <paramref name="s"/> outweighs what defends it</summary>
    double AreaLoss(GameState game, Known k, StarSystem s)
        => Pressure(game.Systems.Where(e => Orders.TravelDays(game, e, s, CascadeDays) <= ReachDays)
            .Sum(e => k.Fleets(e, Enemy).Sum(f => k.Strength(f, Enemy))), k.Strength(s, Side));
}
