using OpenSWR.Data.Dat;
using OpenSWR.Data;
using OpenSWR.Sim;

namespace OpenSWR.Sim.Ai;

/// <summary>
/// OpenSWR strategic controller.
/// </summary>
public sealed partial class OpenSWRController : Controller
{
    /// <summary>Predicted space battle at <paramref name="s"/>: the share of runs won and the worth each side
    /// loses on average.  Cached per system, day and the forces involved.</summary>
    internal SpacePrediction PredictSpace(GameState game, Known k, StarSystem s, IEnumerable<Fleet> own, IEnumerable<GameObject> enemy)
    {
        ClearCaches(game.Day);
        var ownFleets = own.Distinct().OrderBy(f => f.Key).ToList();
        var enemies = enemy.Distinct().OrderBy(f => f.Key).ToList();
        // Both lists are sorted by key and deduplicated first, so the same forces give the same
        // hash whatever order or repeats the caller passes. The int arithmetic may wrap silently,
        // and colliding force sets would share a cache entry.
        int hash = ownFleets.Aggregate(17, (h, f) => h * 31 + (int)f.Ref) * 1000003
                   + enemies.Aggregate(19, (h, f) => h * 31 + (int)f.Ref);
        // The key combines system, day and force hash. ClearCaches runs first so that earlier
        // days' entries are dropped before the lookup.
        if (_spaceCache.TryGetValue((s.Ref, game.Day, hash), out var cached)) return cached;

        Predictions++;
        // The battle runs on a fresh copy of the system, so simulating it never touches the live
        // game objects.
        var board = new StarSystem(s.Definition, s.Sector);
        // Staged copies take ids counting up from this base through the ref parameter in Stage.
        uint id = 0x7F0000;
        var values = new Dictionary<GameObject, (bool Own, int Worth, int Hull)>();
        GameObject Place(GameObject o, Owner owner, GameObject parent, bool exact) =>
            Stage(game, k, o, owner, parent, exact, ref id, values);

        foreach (var fleet in ownFleets)
        {
            var fleetCopy = Place(fleet, Side, board, false);
            // Only usable capital ships below family 24 join from own fleets. Fighters are taken
            // only from families 28 to 31 carried by those ships.
            foreach (var ship in fleet.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Usable && Family.Of(x.Type) < 24u))
            {
                var shipCopy = Place(ship, Side, fleetCopy, true);
                foreach (var fighter in ship.Contents.Where(y =>
                         {
                             uint family = Family.Of(y.Type);
                             return family >= 28u && family < 32u && y.Usable;
                         }))
                    Place(fighter, Side, shipCopy, true);
            }
        }
        foreach (var o in s.Contents.Where(o => OwnSpaceDefence(o)))
            Place(o, Side, board, true);
        foreach (var group in enemies)
        {
            var groupCopy = Place(group, Enemy, board, false);
            // Enemy forces come from what is known of them, not from their real contents. They are
            // placed with exact set to false, unlike own ships and fighters.
            foreach (var ship in k.Contents(group).Where(v => Family.IsCapitalShip(v.Object.Type) && Family.Of(v.Object.Type) < 24u))
            {
                var shipCopy = Place(ship.Object, Enemy, groupCopy, false);
                foreach (var fighter in k.Contents(ship.Object).Where(v => v.In(28u, 32u)))
                    Place(fighter.Object, Enemy, shipCopy, false);
            }
        }
        foreach (var v in k.Contents(s).Where(v => EnemySpaceDefence(v)))
            Place(v.Object, Enemy, board, false);

        double wins = 0d, ownLoss = 0d, enemyLoss = 0d;
        bool anyOwn = values.Values.Any(v => v.Own);
        bool anyEnemy = values.Values.Any(v => !v.Own);
        // With no enemy present, wins is set to 5, so dividing by the run count gives a win share
        // of 1 and no losses.
        if (!anyEnemy)
        {
            wins = 5d;
        }
        else if (anyOwn)
        {
            // When only enemies are present, nothing is simulated and the win share stays 0.
            // Otherwise there are five seeded runs; the seed depends on the run index, so each run
            // differs but repeats on the same day.
            for (int run = 0; run < 5; run++)
            {
                var result = BattleEngine.Predict(game, board, RunSeed(game, game.Day, s.Ref, hash, run));
                // Which result slot counts as a win depends on the side this controller plays.
                if (Side == Owner.Alliance ? result.S[1] != 0 : result.S[3] != 0) wins++;
                foreach (var (o, (isOwn, worth, hull)) in values)
                {
                    // A ship's loss is the fraction of staged hull gone. For example, 300 left of
                    // 1200 gives a loss of 0.75. If the staged hull is 0, the loss is
                    // all-or-nothing on whether any hull remains. A fighter group counts as fully
                    // lost only when none are left, and an object missing from both result sets
                    // counts as 0.
                    double lost = result.Ships.TryGetValue(o, out var ship)
                        ? hull > 0 ? Math.Clamp(1d - (double)ship.Hull / hull, 0d, 1d) : ship.Hull > 0 ? 0 : 1
                        : result.Fighters.TryGetValue(o, out var fighter) && fighter.Left <= 0 ? 1 : 0;
                    if (isOwn) ownLoss += lost * worth; else enemyLoss += lost * worth;
                }
            }
        }

        // Win share and losses are averaged over the five runs. For example, 3 wins give 0.6.
        var prediction = new SpacePrediction(wins / 5d, ownLoss / 5d, enemyLoss / 5d);
        _spaceCache[(s.Ref, game.Day, hash)] = prediction;
        return prediction;
    }

    /// <summary>Share of simulated ground assaults at <paramref name="s"/> that leave attackers and no defenders.
    /// Cached per system, day and the unit types involved.</summary>
    internal double PredictGround(GameState game, StarSystem s, IReadOnlyList<uint> attackers, IReadOnlyList<uint> defenders, IReadOnlyList<uint> facilities)
    {
        ClearCaches(game.Day);
        // With no attackers the assault cannot win. With no defenders and no facilities it always
        // succeeds, and neither case is simulated or cached.
        if (attackers.Count == 0) return 0d;
        if (defenders.Count == 0 && facilities.Count == 0) return 1d;
        // The order of unit types matters here, because these lists are hashed as given and not
        // sorted.
        int hash = (attackers.Aggregate(23, (h, t) => h * 31 + (int)t) * 1000003
                    + defenders.Aggregate(29, (h, t) => h * 31 + (int)t)) * 1000003
                   + facilities.Aggregate(37, (h, t) => h * 31 + (int)t);
        if (_groundCache.TryGetValue((s.Ref, game.Day, hash), out var cached)) return cached;

        Predictions++;
        var parameters = game.Params;
        int wins = 0;
        for (int run = 0; run < 5; run++)
        {
            // Adding CascadeDays to the run index keeps these seeds apart from the space-battle
            // run seeds, as long as CascadeDays is at least 5.
            var random = new GameRandom(RunSeed(game, game.Day, s.Ref, hash, CascadeDays + run));
            var troops = attackers.ToList();
            var guards = defenders.ToList();
            int troopCount = troops.Count;
            int guardCount = guards.Count;
            foreach (uint facility in facilities)
            {
                if (troops.Count == 0) break;
                // Each facility fires once with a chance of its defence stat divided by general
                // parameter 512. Math.Max guards against dividing by zero.
                if (!random.Chance(Field(game, facility, SdField.DefenseAttackStrength) / Math.Max(1, parameters.General(512u)), "")) continue;
                // The roll spans the starting troop count, not the current one, so as troops fall
                // a shot can land past the end and be wasted.
                int hit = random.Roll(troopCount - 1, "");
                if (hit >= 0 && hit < troops.Count) troops.RemoveAt(hit);
            }
            if (troops.Count > 0 && guards.Count > 0)
            {
                foreach (uint troop in troops.ToList())
                {
                    // Picks likewise range over the starting guard count, so a pick past the
                    // survivors is skipped.
                    int pick = random.Roll(guardCount - 1, "");
                    if (pick >= guards.Count) continue;
                    int duel = Combat.Duel(game, random.Roll(parameters.General(514u), ""),
                        Field(game, troop, SdField.TroopAttackStrength), 0,
                        Field(game, guards[pick], SdField.TroopDefenseStrength), 0);
                    // A positive duel removes the guard, a negative one removes the troop, and
                    // zero leaves both standing.
                    if (duel > 0) guards.RemoveAt(pick);
                    else if (duel < 0) troops.Remove(troop);
                    if (troops.Count == 0 || guards.Count == 0) break;
                }
            }
            // A run counts as won only if some troops survive and every guard is gone. A stalemate
            // counts as a loss.
            if (troops.Count > 0 && guards.Count == 0) wins++;
        }

        double chance = wins / 5d;
        _groundCache[(s.Ref, game.Day, hash)] = chance;
        return chance;
    }

    /// <summary>The enemy battle-group army type.</summary>
    private uint EnemyArmy => Enemy == Owner.Alliance ? Refs.AllianceArmy : Refs.EmpireArmy;

    /// <summary>Idle diagnostics for the current decision; cleared once <see cref="ClassifyIdle"/> has run.</summary>
    public IdleProbe? Probe { get; set; }

    /// <summary>Trainings ordered while more than half of the characters sat idle.</summary>
    public int TrainedWhileIdle { get; private set; }

    private void NoteTrained(GameState game)
    {
        // A training is counted here only when more than half of the characters are idle.
        if (IdleShare(game) > 0.5) TrainedWhileIdle++;
    }

    /// <summary>Records, after each decision, one reason per free character: the step that owns it, or the
    /// specific gate that turned it away.</summary>
    private void ClassifyIdle(GameState game, HashSet<GameObject> used)
    {
        // Probe must be set before this runs. It is set to null at the end, so each probe covers
        // one decision only.
        var p = Probe!;
        p.Day = game.Day;
        // Today's pool target and maintenance cost — the dump probe's trigger, but being below target
        // is an agent shortfall, not the dump waiting: the target is paid only once the agents exist.
        int cap = game.Sides[Side].MaintenanceCapacity;
        p.PoolMaintenance = SpecialForces(game).Sum(a => game.MaintenanceCost(a.Type));
        p.PoolTarget = AgentPool * cap;
        // Only completed characters that are off mission and unused this decision are classified.
        foreach (var a in SpecialForces(game).Where(a => a.Completed && !a.OnMission && !used.Contains(a)))
        {
            var (why, detail) = Why(game, a);
            p.Idle.Add((a.Type, ((Missions.Location(a) as StarSystem)?.Ref ?? 0u), why, detail));
        }
        Probe = null;
    }

    private (string Why, string Detail) Why(GameState game, Agent a)
    {
        var p = Probe!;
        // The first matching reason wins, so the order of these checks sets which single reason is
        // recorded.
        if (a.Enroute || Missions.Location(a) is not StarSystem) return ("i", "travelling or not at a system");
        if (_reserved.ContainsKey(a)) return ("h", "reserved for a pivot");

        var def = game.Definitions.SpecialForces.FirstOrDefault(d => d.Common.Ref == a.Type);
        var kinds = def == null ? new List<uint>() : KindsFor(game, Side, def);
        if (kinds.Count == 0) return ("a", "type serves no mission kind");

        // Espionage and recon go to the pre-mask steps; a character passed over there passes here.
        foreach (var (kind, targets) in new (uint Kind, List<(StarSystem, string)> Targets)[]
                 { (82u, p.Espionage), (84u, p.Recon) })
        {
            if (!kinds.Contains(kind) || targets.Count == 0) continue;
            // The mask rejecting every target is reported before coverage is checked, because no
            // cover state matters if the character can never go.
            if (!targets.Any(t => Mask(game, kind, [a], t.Item1))) return ("b", $"{Name(kind)}: mask rejected at every target");
            var free = targets.Where(x => x.Item2 is not ("sent" or "running")).ToList();
            // When every target is covered, a case with decoys on and at most 25 % idle is
            // reported separately from plain coverage.
            if (free.Count == 0)
                return kind == 82 && IdleShare(game) <= 0.25 && On(Feature.Decoys)
                    ? ("g", "espionage: every target covered; decoy gate (idle <= 25 %)")
                    : ("e", $"{Name(kind)}: every target covered; decoy target met");
            // The first free target's status names the gate that held the character back.
            return free[0].Item2 switch
            {
                "budget" => ("d", "espionage budget (step 7 rule 6)"),
                "coverdays" => ("d", "CoverDays repeat"),
                "maxscouts" => ("i", "scouting loop gate: MaxScouts (2) new or running scouts per decision"),
                "no free character" => ("i", "scouting loop gate: stops when no character is free"),
                "room" => ("i", "command budget (10 per decision)"),
                "retry waits" => ("i", "retry waits for decoys (step 7 rule 4)"),
                _ => ("i", $"{Name(kind)}: {free[0].Item2}"),
            };
        }

        var covertKinds = kinds.Where(k => k is not (82u or 84u)).ToList();
        var consider = p.Considered.Where(c => c.Item1 == a.Type).ToList();
        if (consider.Count == 0)
        {
            // An empty Considered with CovertSkipped set means the covert step stopped early.
            // Skips starting with MaxCovert map to "d".
            var skip = p.CovertSkipped; // this character's mask rejected every covert kind (the step fills Considered first)
            return skip != null
                ? (skip.StartsWith("MaxCovert") ? "d" : "i", "covert step not run: " + skip)
                : ("a", "no candidate for any kind its mask allows");
        }
        var team = p.Final.Where(f => f.Team.Contains(a)).ToList();
        var took = p.Dropped.Where(d => d.Key.Item1 == a.Type).ToList();
        if (team.Count == 0 && took.Count == 0)
        {
            // Considered is known to be non-empty here, so First cannot throw.
            var mostly = consider.GroupBy(c => c.Item3).OrderByDescending(g => g.Count()).First().Key;
            return ("i", "covert: targets considered, none a candidate (mostly: " + mostly + ")");
        }
        var affecting = team.Select(f => (f.Kind, f.Target, f.Team, f.Decoys ?? [])).ToList();
        var ok = affecting.Where(t => Mask(game, t.Item1, t.Item3.Concat(t.Item4), t.Item2)).ToList();
        if (ok.Count == 0 && took.Count == 0) return ("b", "covert: mask rejected as agent and decoy on every candidate");
        // Cap drops are blamed only when every team that passes the mask already has decoys.
        if (took.Count > 0 && ok.All(t => t.Item4.Count > 0))
            return ("d", "covert cap: " + took.GroupBy(e => e.Value).OrderByDescending(g => g.Count()).First().Key);
        if (p.SuccessSkipped.Contains(a)) return ("f", "decoy would lower estimated success");
        foreach (var t in ok.Where(t => covertKinds.Contains(t.Item1)))
        {
            // Room is what remains of the team cap after members and decoys.
            int room = TeamCap(t.Item1, t.Item2) - t.Item3.Count - t.Item4.Count;
            int wanted = t.Item3.Any(m => m is Character) && On(Feature.Decoys) ? CharacterTarget(t.Item1, t.Item2) : 0;
            if (room > 0 && t.Item4.Count < wanted)
                return ("i", "decoy target not met though free (not chosen: lower-worth order or mask)");
            if (room > 0 && wanted == 0)
                return ("f", "not added: MinJoinGain (worth gain below 1 % of the value)");
        }
        return ("e", "team cap or decoy target met on every candidate");
    }

    /// <summary>Whether a mission of <paramref name="kind"/> takes these agents against <paramref name="target"/></summary>
    private bool Mask(GameState game, uint kind, IEnumerable<Agent> agents, GameObject target) =>
        TypeOf(game, kind) is { } type && MissionEligibility.Validate(game, CommandType.MissionCreate, Side, type.Common.Ref, [.. agents], [], target) is null;

    /// <summary>
    /// The troops a fleet can land, as known: the troop capacity of its capital ships, plus one for each troop carried
    /// aboard them. Ships missing from the definitions add 0.
    /// </summary>
    private static int TroopLift(GameState game, Known k, GameObject f) =>
        k.Contents(f).Where(v => Family.IsCapitalShip(v.Object.Type)).Sum(v => (int)(game.Definitions.CapitalShips.FirstOrDefault(r => r.Common.Ref == v.Object.Type)?.TroopCapacity ?? 0u))
        + k.Contents(f).SelectMany(v => k.Contents(v.Object)).Count(v => v.In(16u, 20u));

    /// <summary>Only an enemy fleet that can carry troops threatens an assault.</summary>
    private static bool Intercepts(Known k, GameObject f) => TroopLift(k.Game, k, f) > 0;

    /// <summary>
    /// A copy of <paramref name="real"/> put into <paramref name="into"/> for a predicted battle, under the next id.
    /// Families 8 to 15 are built as fleets so they can hold other objects. Damage is copied only for an
    /// <paramref name="exact"/> copy, so a copy of what is only known stands in undamaged. Fighters and capital ships
    /// get a value entry: whose they are, their known value, and the hull (0 for fighters and for ships missing from
    /// the definitions).
    /// </summary>
    private GameObject Stage(GameState game, Known k, GameObject real, Owner owner, GameObject into, bool exact, ref uint id,
        Dictionary<GameObject, (bool Own, int Worth, int Hull)> values)
    {
        GameObject copy = Family.Of(real.Type) is >= 8u and < 16u ? new Fleet(real.Type, owner, ++id) : new GameObject(real.Type, owner, ++id);
        copy.SetSetupFlags();
        if (exact)
        {
            copy.HullDamage = real.HullDamage;
            copy.SquadSizeDamage = real.SquadSizeDamage;
            copy.CriticalHits = real.CriticalHits;
        }
        into.Add(copy);
        var fighter = Family.Of(real.Type) is >= 28u and < 32u;
        if (fighter || Family.IsCapitalShip(real.Type))
            values[copy] = (owner == Side, k.Value(real.Type),
                fighter ? 0 : (int)(game.Definitions.CapitalShips.FirstOrDefault(r => r.Common.Ref == real.Type)?.Hull ?? 0u));
        return copy;
    }

    /// <summary>Own defences that fight in space: usable defence facilities of families 34 to 39</summary>
    private bool OwnSpaceDefence(GameObject o) => o.Owner == Side && o.Usable && Family.Of(o.Type) is >= 34u and < 40u;

    /// <summary>Known enemy defences that fight in space</summary>
    private bool EnemySpaceDefence(ViewObject v) => v.Owner == Enemy && v.Usable && v.In(34u, 40u);

    private static string Name(uint kind) => kind switch { 82 => "espionage", 84 => "reconnaissance", _ => $"kind {kind:X2}" };

    public List<AssaultSeen>? AssaultLossesSeen { get; set; }

    internal List<AssaultThreat> Threats(GameState game, Known k)
    {
        var found = new List<AssaultThreat>();
        // The enemy's homes are the systems seen standing and held by him.
        var homes = game.Systems.Where(s => KnownEnemyAt(k, s)).ToList();
        foreach (var s in Own(game))
        {
            var contacts = k.Contents(s).Where(v => v.Object is Fleet && v.Owner == Enemy && Intercepts(k, v.Object)).ToList();
            if (contacts.Count == 0) continue;
            // A squadron already in the system is a threat now (lead 1); one still en route needs at
            // least the travel days from the nearest enemy home.
            int lead = contacts.Any(v => !v.Enroute)
                ? 1
                : Math.Max(1, homes.Select(h => Orders.TravelDays(game, h, s, CascadeDays)).DefaultIfEmpty(1).Min());
            var ships = contacts.Select(v => v.Object).ToList();
            found.Add(new AssaultThreat(s, ships, ships.Sum(o => k.Strength(o, Enemy)), ships.Sum(o => TroopLift(game, k, o)), lead));
        }
        return found;
    }
}
