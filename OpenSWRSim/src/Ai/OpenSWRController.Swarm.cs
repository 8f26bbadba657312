using OpenSWR.Data.Dat;

namespace OpenSWR.Sim.Ai;

public sealed partial class OpenSWRController : Controller
{
    private void WatchThreats(GameState game, Known k)
    {
        if (AssaultLossesSeen == null) return;
        var threats = Threats(game, k);
        // Threats gone while the system is still ours: forget the entry, no row.
        foreach (var gone in _threatSeen.Keys.Where(r =>
            threats.All(t => t.System.Ref != r) &&
            game.Systems.First(s => s.Ref == r).Owner == Side).ToList())
        {
            _threatSeen.Remove(gone);
        }
        foreach (var t in threats)
        {
            // Our fleets that could answer it: travel days there and strength.
            var fleets = Fleets(game)
                .Where(f => f.Container is StarSystem s && s != t.System && f.Usable)
                .Select(f => (Orders.TravelDays(
                        game, (StarSystem)f.Container, t.System, Math.Max(1, Orders.Speed(game, f))),
                    k.Strength(f, Side)))
                .ToList();
            // A repeat sighting keeps the first day and the first fleet snapshot, and raises
            // strength and troops to the highest seen. The warning time therefore runs from the
            // first sighting.
            if (_threatSeen.TryGetValue(t.System.Ref, out var e))
                _threatSeen[t.System.Ref] = (e.Since, Math.Max(e.Strength, t.Strength),
                    Math.Max(e.Troops, t.Troops), e.Fleets);
            else
                _threatSeen[t.System.Ref] = (game.Day, t.Strength, t.Troops, fleets);
        }
    }

    /// <summary>Report row for a system lost to an assault: how long the threat
    /// was known and the first fleet that could have answered in time.</summary>
    private void RecordAssaultSeen(GameState game, Known k, StarSystem lost)
    {
        if (AssaultLossesSeen == null || k == null || EnemyTroops(k, lost) == 0) return;
        // A loss with no tracked threat is logged as unseen with zero warning and no answer.
        // Removing the entry here keeps a later threat at the same system from inheriting the old
        // start day.
        if (!_threatSeen.Remove(lost.Ref, out var seen))
        {
            AssaultLossesSeen.Add(new AssaultSeen(game.Day, lost.Ref, false, 0,
                k.Strength(lost, Enemy), EnemyTroops(k, lost), 0, 0));
            return;
        }
        int warning = game.Day - seen.Since;
        // A fleet counts as an answer only if its travel days at first sighting were within the
        // warning time. Fleets are snapshotted when the threat first appears and are never
        // refreshed.
        var answers = seen.Fleets.Where(f => f.Day <= warning).OrderBy(f => f.Day).ToList();
        AssaultLossesSeen.Add(new AssaultSeen(game.Day, lost.Ref, true, warning,
            seen.Strength, seen.Troops,
            answers.Count > 0 ? answers[0].Size : -1,
            answers.Count > 0 ? answers[0].Day : -1));
    }

    private bool RimFirsting => On(Feature.RimFirst);

    /// <summary>
    /// Is a conquest here survivable?  Not in a core sector, and no enemy
    /// place within 60 days of it.
    /// </summary>
    internal bool RimSafe(GameState game, StarSystem s, List<StarSystem> places) =>
        !s.Sector.IsCore && places.All(e => Orders.TravelDays(game, e, s, CascadeDays) > 60);

    /// <summary>Neutral, explored, unpopulated systems with energy where a drop
    /// is safe (see <see cref="RimSafe"/>).</summary>
    internal List<StarSystem> RimDropTargets(GameState game, Known k)
    {
        var places = EnemyPlaces(game, k);
        return game.Systems
            .Where(s => { var o = Knowledge.See(game, s, Side);
                          return o.Owner == Owner.Neutral && !o.Destroyed && o.Explored &&
                                 !o.Populated && s.Energy > 0 && RimSafe(game, s, places); })
            .OrderBy(s => s.Key).ToList();
    }

    internal void RimDrops(GameState game, Known k, HashSet<GameObject> used)
    {
        var targets = RimDropTargets(game, k);
        if (targets.Count == 0) return;
        var fleets = Fleets(game).OrderBy(f => f.Key).ToList();
        // A fleet already on a target lands its first free troop there. The fleet is marked used
        // only when the move is issued.
        foreach (var f in fleets.Where(f => !f.Enroute && f.Usable && !used.Contains(f) &&
                                            f.Container is StarSystem s && targets.Contains(s)))
        {
            var s = (StarSystem)f.Container;
            var t = FleetTroops(f, used).FirstOrDefault();
            if (t != null && Issue(game, Move(Side, t, s), used))
            {
                RimDropped.Add(s.Ref);
                used.Add(f);
            }
        }
        // With no fleet on a target yet, send the weakest idle carrier to the
        // nearest one, or else load spare troops onto an idle capital ship
        // that has room.
        if (fleets.Count(f => f.Container is StarSystem s && targets.Contains(s)) >= 1) return;
        var spares = fleets.Where(f => Idle(game, f, used) && f.Container is StarSystem sh &&
                sh.Owner == Side && _groups.All(g => g.Fleet != f.Ref))
            .OrderBy(f => k.Strength(f, Side)).ThenBy(f => f.Key).ToList();
        // The weakest idle carrier goes to the nearest target, with ties broken by key. The turn
        // then ends without also loading troops.
        var carrier = spares.FirstOrDefault(Carrying);
        if (carrier != null)
        {
            var from = (StarSystem)carrier.Container;
            Issue(game, Move(Side, carrier,
                targets.OrderBy(t => Orders.Distance(from, t)).ThenBy(t => t.Key).First()), used);
            return;
        }
        foreach (var f in spares)
        {
            var ship = f.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Usable)
                .OrderBy(x => x.Key).FirstOrDefault(x => TroopRoom(game, x) > 0);
            if (ship == null) continue;
            var t = Spare((StarSystem)f.Container, used).FirstOrDefault();
            if (t == null) continue;
            // Only the first spare with a capital ship that has room and a spare troop is tried.
            // The method returns whether or not Issue succeeds.
            if (Issue(game, Move(Side, t, f), used)) used.Add(f);
            return;
        }
    }

    /// <summary>
    /// Own unpopulated systems outside the core and the builds each still
    /// lacks, one per free unit of power.
    /// </summary>
    internal List<(StarSystem System, SdRecord Build)> RimDefenceSites(GameState game)
    {
        var mobile = Research.Buildable(game, Side, 42);
        var put = new List<(StarSystem, SdRecord)>();
        foreach (var s in Own(game).Where(s => !s.Populated && !s.Sector.IsCore))
        {
            // One build per free unit of power, in family order.
            var capacity = s.Energy - s.UsedEnergy;
            foreach (var family in new uint[] { 36, 35 })           // solar, mining
            {
                if (capacity <= 0) break;
                // A family already present here is skipped and does not use up power.
                if (s.Contents.Any(x => x.Owner == Side && x.Existing && Family.Of(x.Type) == family))
                    continue;
                var pick = mobile.FirstOrDefault(r => Family.Of(r.Common.Ref) == family);
                if (pick == null) continue;
                put.Add((s, pick));
                capacity--;
            }
        }
        return put;
    }

    private bool Swarming => On(Feature.Swarm);

    /// <summary>Why we did not launch (v1.0.20 diagnostics).</summary>
    public List<NoLaunch> NoLaunchLog { get; set; }

    /// <summary>Total INVADE launches (v1.0.25 diagnostics).</summary>
    public int AttackLaunches { get; private set; }

    private void NoLaunchWhy(GameState game, bool group, string reason)
    {
        NoLaunchLog?.Add(new NoLaunch(game.Day, group, reason));
    }

    private string LaunchReason(Known k, List<Fleet> gathered,
        StarSystem target, int troops)
    {
        if (gathered.Count == 0) return "waiting to gather";
        var own = gathered.Sum(f => k.Strength(f, Side));
        var defence = k.Strength(target, Enemy);
        if (own < defence) return "target known strength above own";
        if (!gathered.Any(Carrying) || TroopsAboard(gathered) < troops) return "not enough troops loaded";
        // Strength is at least the defence but below 1.5 times it; the escort margin is reported.
        if (own < 1.5 * defence) return "escort check";
        return "other";
    }

    /// <summary>
    /// Median of the enemy strengths seen over the kept days.
    /// </summary>
    internal int MedianEnemyFleet
    {
        get
        {
            var all = _enemyStrengths.Values
                .SelectMany(x => x).Order().ToList();
            // The upper middle of a sorted list: with 4 strengths [1,2,5,9] the median is 5; with
            // none it is 0, so any strength passes the stale bar.
            return all.Count == 0 ? 0 : all[all.Count / 2];
        }
    }

    /// <summary>Test/ops hook: plant an accepted group without the turn routine.</summary>
    internal void AddSwarmGroup(StarSystem target, StarSystem staging, Fleet fleet) =>
        _groups.Add(new AttackGroup(target) { Staging = staging, Fleet = fleet.Ref });

    internal List<GameObject> SwarmSpareForTest(GameState game, StarSystem s) =>
        SwarmSpare(game, s, new HashSet<GameObject>());

    internal void SawEnemyFleets(int day, params int[] strengths) =>
        _enemyStrengths[day] = strengths.ToList();

    /// <summary>Stale intel is accepted when the strength is at least the
    /// median enemy fleet.</summary>
    internal bool SwarmStaleAccept(int strength) => strength >= MedianEnemyFleet;

    /// <summary>Enemy strengths are sampled for the median over twice this many days</summary>
    public const int StaleDays = SwarmMemoryDays / 2;

    /// <summary>
    /// The target a swarm fleet takes from <paramref name="from"/>, while fewer than <see cref="MaxGroups"/> groups stand:
    /// another candidate in reach that no other group holds and the fleet outguns as far as is known, with room for the
    /// troops when they must fit; the home sector first, then the nearest.
    /// </summary>
    private StarSystem? SwarmTarget(GameState game, Known k, List<StarSystem> candidates, Sector? home, StarSystem from, Fleet f) =>
        _groups.Count >= MaxGroups ? null : candidates.Where(t => t != from && !_groups.Any(g => g.Target == t) && k.Strength(t, Enemy) <= k.Strength(f, Side)
                && (!FittingTroops || FitsRoom(game, k, f, t)) && Orders.TravelDays(game, from, t, CascadeDays) <= ReachDays)
            .OrderBy(t => t.Sector == home ? 0 : 1).ThenBy(t => Orders.Distance(from, t)).ThenBy(t => t.Key).FirstOrDefault();

    private int SwarmTroopsFor(GameState game, Known k, Fleet f, StarSystem target)
    {
        int hold = f.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Existing).Sum(x =>
            (int)(game.Definitions.CapitalShips.FirstOrDefault(r => r.Common.Ref == x.Type)?
                .TroopCapacity ?? 0));
        // The largest of the assault need and the hold capacity, with hold capped at 4. Example:
        // need 2 and hold 6 gives 4.
        return Math.Max(AttackTroopsFor(k, target), Math.Min(4, hold));
    }

    /// <summary>
    /// One swarm turn: record enemy strengths and idle fleets, retarget and
    /// form groups, move staging areas, then run each group.
    /// </summary>
    private void SwarmAttack(GameState game, Known k, HashSet<GameObject> used,
        List<StarSystem> enemies, List<StarSystem> candidates, Func<StarSystem, StarSystem> stage)
    {
        // Today's enemy strengths feed the median bar; old days drop out.
        _enemyStrengths[game.Day] = game.Systems.SelectMany(s => s.Contents).Distinct()
            .Select(x => k.Strength(x, Enemy)).Where(x => x > 0).ToList();
        // Only days within twice StaleDays stay in the median sample. Example: on day 100 with
        // StaleDays 10, days before 80 drop out.
        foreach (var d in _enemyStrengths.Keys.Where(d => d < game.Day - 2 * StaleDays).ToList())
            _enemyStrengths.Remove(d);
        var fleets = Fleets(game).Where(f => f.Contents.Any(x => Family.IsCapitalShip(x.Type) && x.Existing))
            .ToList();
        // Idle bookkeeping: gone fleets clear, fleets at rest get stamped.
        foreach (var gone in _idleSince.Keys.Where(r => fleets.All(f => f.Ref != r)).ToList())
            _idleSince.Remove(gone);
        // TryAdd stamps a fleet only once, so the stamp holds the day it first came to rest.
        foreach (var f in fleets.Where(f => !f.Enroute))
            _idleSince.TryAdd(f.Ref, game.Day);
        // Drop groups whose fleet is gone.
        _groups.RemoveAll(g => g.Fleet is uint id && fleets.All(f => f.Ref != id));
        // Retarget: a target we now hold becomes the group's staging area.
        foreach (var group in _groups.Where(g => g.Target?.Owner == Side).ToList())
        {
            // The outer filter already requires the target to be ours, so every group here becomes
            // a staging move with its target cleared.
            if (group.Target.Owner == Side)
            {
                group.Staging = group.Target; group.HeldSince = null;
            }
            group.Target = null;
        }
        var home = HomeSector(game, Side);
        _siege = Sieging ? SiegeTarget(game) : null;
        if (_siege != null) SiegeDays++;
        if (Sieging) FollowSiege(_groups);
        var siege = _siege;
        if (siege != null)
            foreach (var g in _groups.Where(g => g.Fleet is uint id &&
                fleets.First(f => f.Ref == id) is { Enroute: false } f &&
                f.Container is StarSystem at && at != g.Target && SiegeReach(game, at)))
                g.Target = siege;
        // A group without a target keeps its fleet only if a new target is found from where the
        // fleet is, or from staging if it is en route. Otherwise the group is dropped.
        foreach (var g in _groups.Where(g => g.Target == null).ToList())
        {
            // First is safe here because groups whose fleet vanished were removed above.
            var f = fleets.First(x => x.Ref == g.Fleet);
            var from = f.Container as StarSystem ?? g.Staging;
            if (from != null && SwarmTarget(game, k, candidates, home, from, f) is { } rescue)
                g.Target = rescue;
            else _groups.Remove(g);
        }
        // Every fleet at rest and not yet in a group, in key order, is offered a new group. The
        // first fleets get first pick of targets.
        foreach (var f in fleets.Where(f => !f.Enroute && _groups.All(g => g.Fleet != f.Ref)).OrderBy(f => f.Key))
        {
            var target = SwarmTarget(game, k, candidates, home, (StarSystem)f.Container, f);
            if (target == null)
            {
                NoLaunchWhy(game, false, candidates.Count == 0 ? "no target in reach"
                    : !FittingTroops || !candidates.Any(t => k.Strength(t, Enemy) <= k.Strength(f, Side))
                        ? "target taken by another group" : "no target fits room");
                continue;
            }
            _groups.Add(new AttackGroup(target)
            { Staging = (StarSystem)f.Container, Fleet = f.Ref });
        }
        HoldUprisings(game, fleets, used);
        // A group waiting at its staging area moves it: to a reload base when
        // troops fit, or, unloaded with nothing to spare there, to a hold or
        // the target's staging area.
        foreach (var g in _groups.ToList())
        {
            var f = fleets.First(x => x.Ref == g.Fleet);
            // A reload base takes priority. Otherwise an unloaded fleet with no spare troops at
            // staging moves to a hold, or else to the target's staging point, and only if that
            // point differs from the current one.
            if (FittingTroops && f.Container == g.Staging &&
                ReloadBase(game, k, g, f, used) is { } base5)
                g.Staging = base5;
            else if (f.Container == g.Staging && !Carrying(f) && g.Staging != null &&
                     SwarmSpare(game, g.Staging, used).Count == 0 &&
                     (HoldReload(game, g.Staging, used) ??
                      stage(g.Target!)) is { } base6 && base6 != g.Staging)
                g.Staging = base6;
        }
        // Groups on the siege all stage at the siege's staging area.
        var sieged = _siege;
        // When the siege has no staging point, siege groups keep their own staging and are not
        // recorded as joined.
        if (sieged != null && stage(sieged) is { } reserve)
        {
            foreach (var g in _groups.Where(g => g.Target == sieged))
            {
                g.Staging = reserve;
                if (g.Fleet is uint id) _siegeJoined.Add((id, sieged.Ref));
            }
        }
        foreach (var g in _groups.ToList())
        {
            // Siege groups move together; every other group runs its own fleet.
            if (!Room) break;
            var at = _siege;
            // Each siege group runs with every siege fleet, so the siege fleets act together. Run
            // is called once per siege group.
            var due = at != null && g.Target == at
                ? _groups.Where(x => x.Target == at)
                    .Select(x => fleets.First(f => f.Ref == x.Fleet)).Distinct().ToList()
                : new List<Fleet> { fleets.First(x => x.Ref == g.Fleet) };
            Run(game, k, used, g, due);
        }
    }

    /// <summary>
    /// Troops at a system that a swarm may take: usable, at rest and unused,
    /// beyond what the system has to keep.
    /// </summary>
    private List<GameObject> SwarmSpare(GameState game, StarSystem s,
        HashSet<GameObject> used)
    {
        var tax = s.Contents.Where(x => OwnTroop(x, Side) && x.Usable && !x.Enroute &&
            !used.Contains(x)).OrderBy(x => x.Key).ToList();
        // Example: 5 own unused troops with Keep 2 and SwarmFloor 3 leave 5 - 3 = 2 spare.
        int spare = tax.Count -
                    Math.Max(Keep(s), SwarmFloor(game, s));
        // Take at most the surplus, clamped to what is usable here: a negative surplus gives none,
        // and one above the usable count gives them all. The surplus counts only the usable,
        // at-rest unused troops, so it never exceeds the usable list.
        return tax.Take(Math.Clamp(spare, 0, tax.Count)).ToList();
    }
}
