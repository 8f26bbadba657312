using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim.Ai;

namespace OpenSWR.Sim;

/// <summary>Combat: blockades, withdrawal, planetary assaults and bombardments, and the hosting,
/// applying and ending of battles.</summary>
public static class Combat
{
    internal static SideSet LiveSides(GameObject o) =>
        new(Knowledge.IsLive(o, Owner.Alliance), Knowledge.IsLive(o, Owner.Empire));

    /// <summary>Opens the report of a strike when strikes are traced: the system's live sides at
    /// the moment of the call and a fresh list that collects the strike's deaths. The returned
    /// function closes the report with the live sides afterwards, the fleets that struck and what
    /// they carried. Null when no trace is kept.</summary>
    private static Func<StrikeReport>? StrikeStart(GameState game, StarSystem s,
        bool assault, Owner attacker, List<Fleet> fleets)
    {
        if (game.StrikeTrace is null)
            return null;
        var defender = s.Owner;
        var start = LiveSides(s);
        // The same list is published on the game so that deaths during the strike are collected
        // into it, and the closing function unhooks it before building the report.
        var destroyed = game.StrikeDestroys = [];
        return () =>
        {
            game.StrikeDestroys = null;
            return new StrikeReport(game.Day, s, assault, attacker, defender, start,
                LiveSides(s),
                [.. fleets.Select(f =>
                {
                    var ships = f.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Usable).ToList();
                    return new StrikeFleet(f, LiveSides(f), ships,
                        [.. ships.SelectMany(x => x.Contents.Where(y => y.Usable))]);
                })],
                [.. s.Contents.Where(x => x.Usable)],
                destroyed);
        };
    }

    /// <summary>Adds the death of <paramref name="x"/> on behalf of <paramref name="side"/> to the
    /// day's latest strike report that already lists it, unless that side is already on record
    /// for it.</summary>
    internal static void StrikeStaged(GameState game, GameObject x, Owner side, bool completed)
    {
        if (side is not (Owner.Alliance or Owner.Empire))
            return;
        // Only the latest report of the current day that already lists the object is extended. A
        // death not yet listed anywhere is not added here.
        var staged = game.StrikeTrace?.LastOrDefault(r => r.Day == game.Day
            && r.Destroyed.Any(d => ReferenceEquals(d.Item1, x)));
        // One entry per side per object keeps a repeated call from recording the same death twice.
        if (staged is null || staged.Destroyed.Any(d => ReferenceEquals(d.Item1, x) && d.Item2[side]))
            return;
        staged.Destroyed.Add((x, SideSet.Only(side), completed));
    }

    private static bool In(GameObject o, uint lo, uint hi) => Family.Of(o.Type) >= lo && Family.Of(o.Type) < hi;
    private static bool Fighter(GameObject o) => In(o, 28, 32);

    private static int Sd(GameState game, GameObject o, SdField field) =>
        SdFields.Get(game.Definitions.Resolve(o.Type), field);

    internal static Owner Opp(Owner x) => x switch
    {
        Owner.Neutral => Owner.Neutral,
        Owner.Alliance => Owner.Empire,
        _ => Owner.Alliance,
    };

    /// <summary>The first existing character of command kind <paramref name="kind"/> aboard the
    /// fleet's capital ships, or in the system when there is no fleet, belonging to the fleet's or
    /// the system's owner. Null when there is none.</summary>
    internal static Character? Commander(Fleet? fleet, StarSystem x, int kind) =>
        (fleet is null
            ? x.Contents.OfType<Character>().Where(c => c.Owner == x.Owner)
            : fleet.Contents.Where(s => Family.IsCapitalShip(s.Type))
                .SelectMany(s => s.Contents.OfType<Character>()).Where(c => c.Owner == fleet.Owner))
        .FirstOrDefault(c => c.Existing && c.CommandKind == kind);

    private static int Lead(GameState game, Character? c) =>
        c is null ? 0 : Missions.Enhanced(game, c, 6);

    /// <summary>Passes the system's blockade flag on to every existing fleet in it; only usable
    /// fleets take it on.</summary>
    internal static void SetFleetBlockade(StarSystem s, bool value)
    {
        foreach (var f in s.Contents.OfType<Fleet>().Where(f => f.Existing))
            f.Blockade = value && f.Usable;
    }

    internal static void SetFleetBattle(StarSystem s, bool value)
    {
        foreach (var f in s.Contents.OfType<Fleet>().Where(f => f.Existing))
            f.Battle = value && f.Usable;
    }

    /// <summary>An assault needs a fleet whose capital ships pass <see cref="ShipCheck"/> and which
    /// is blockading.</summary>
    internal static OrderResult AssaultFleetCheck(GameObject? t) =>
        t is not Fleet f ? new OrderResult(1, 1)
        : ShipCheck(f) is { Success: false } r ? r
        : f.Blockade ? OrderResult.Ok
        : new(8, 7);

    /// <summary>At least one existing capital ship must be completed and not enroute; otherwise
    /// the last ship inspected decides the error.</summary>
    internal static OrderResult ShipCheck(GameObject f)
    {
        var result = new OrderResult(8, 1);
        foreach (var s in f.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Existing))
        {
            if (s.Completed && !s.Enroute)
                return OrderResult.Ok;
            result = s.Completed ? new(1, 17)
                : new(1, 16);
        }
        return result;
    }

    /// <summary>An assault needs at least one usable blockading fleet, and a usable capital ship in
    /// those fleets carrying a usable troop.</summary>
    internal static OrderResult AssaultPreCheck(IEnumerable<GameObject> targets)
    {
        var fleets = targets.OfType<Fleet>().Where(f => !f.Destroyed && f.Usable && f.Blockade).ToList();
        if (fleets.Count == 0)
            return new(8, 7);
        return fleets.SelectMany(f => f.Contents).Where(x => Family.IsCapitalShip(x.Type) && x.Usable)
            .Any(ship => ship.Contents.Any(x => Family.IsTroop(x.Type) && x.Usable))
            ? OrderResult.Ok
            : new(8, 5);
    }

    /// <summary>A bombardment needs a usable fleet with bombardment strength; order 547 further
    /// needs a usable family 24-27 ship in that fleet.</summary>
    internal static OrderResult BombardCheck(GameState game, Command c, IEnumerable<GameObject> targets)
    {
        var result = new OrderResult(8, 6);
        foreach (var f in targets.OfType<Fleet>())
        {
            var bombard = FleetBombard(game, f);
            if (f.Usable && bombard > 0 && (c.Type != 547
                || f.Contents.Any(x => In(x, 24, 28) && x.Usable)))
                return OrderResult.Ok;
            result = bombard != 0 && c.Type == 547
                ? new(8, 8)
                : new(8, 6);
        }
        return result;
    }

    /// <summary>An order aimed at a system needs a standing one; order 564 further needs the system
    /// blockaded and holding fewer usable family 36 objects than the allowed number.</summary>
    internal static OrderResult SystemCheck(GameState game, Command c)
    {
        if (c.ArgRef is not StarSystem s)
            return new(1, 18);
        if (s.Destroyed)
            return new(1, 34);
        if (c.Type != 564)
            return OrderResult.Ok;
        return !s.Blockade ? new(144, 6)
            : s.Contents.Count(x => Family.Of(x.Type) == 36 && x.Usable) >= game.Params.General(7683)
                ? new(144, 5)
                : OrderResult.Ok;
    }

    /// <summary>Resolves a planetary assault: the defending facilities fire on the landing troops,
    /// the surviving troops duel the defenders, the duels may cause collateral damage, and a
    /// winning attacker lands troops on the planet.</summary>
    public static void Assault(GameState game, StarSystem s)
    {
        var fleet = s.Contents.OfType<Fleet>().FirstOrDefault(f => f.Usable && f.Assault);
        if (fleet is null)
            return;
        Objects.Notify(game, g => Jedi.Abort(g, s, 10));
        var attacker = fleet.Owner;
        foreach (var human in game.Controllers.Values.OfType<HumanController>()
            .Where(c => c.Side == attacker || c.Side == s.Owner))
            human.AssaultAlarms++;
        var report = StrikeStart(game, s, true, attacker,
            s.Contents.OfType<Fleet>().Where(f => f.Owner == attacker && f.Assault).ToList());
        var p = game.Params;
        var attackerCount = Attackers().Count;
        var defenderCount = Defenders().Count;
        var attackersLeft = attackerCount;
        var defendersLeft = defenderCount;
        var duels = 0;
        foreach (var facility in s.Contents.Where(x => In(x, 34, 40) && x.Usable).ToList())
        {
            if (!game.Random.Chance(Sd(game, facility, SdField.Firepower) / p.General(512), "0x53e2f0"))
                continue;
            // The roll spans the starting troop count while the list shrinks with each loss, so a
            // roll past the current list is a miss rather than a retry.
            var roll = game.Random.Roll(attackerCount - 1, "0x58c3c0");
            var troops = Attackers();
            if (roll < 0 || roll >= troops.Count)
                continue;
            Objects.Destroy(game, troops[roll].Troop, 14);
            if (--attackersLeft == 0)
                break;
        }
        if (attackersLeft > 0 && defendersLeft > 0)
        {
            foreach (var (troop, troopFleet) in Attackers())
            {
                // The roll spans the starting defender count but only rolls below the remaining
                // count find a target, so duels grow rarer as defenders fall.
                var roll = game.Random.Roll(defenderCount - 1, "0x58c500");
                if (roll >= defendersLeft)
                    continue;
                var defender = Defenders()[roll];
                duels++;
                var outcome = Duel(game, game.Random.Roll(p.General(514), "0x55eb00"),
                    Sd(game, troop, SdField.TroopAttack), Lead(game, Commander(troopFleet, s, 3)),
                    Sd(game, defender, SdField.TroopDefense), Lead(game, Commander(null, s, 3)));
                if (outcome > 0)
                {
                    Objects.Destroy(game, defender, 14);
                    defendersLeft--;
                }
                else if (outcome < 0)
                {
                    Objects.Destroy(game, troop, 14);
                    attackersLeft--;
                }
                if (attackersLeft == 0 || defendersLeft == 0)
                    break;
            }
        }
        var collateral = 0;
        for (var i = 0; i < duels; i++)
            if (game.Random.Chance(p.General(517), "0x55eb80"))
                collateral++;
        for (; collateral > 0; collateral--)
            if (!Collateral(game, s))
                break;
        if (attackersLeft > 0 && defendersLeft == 0)
            foreach (var (troop, _) in Attackers().Take(GameMath.CeilDiv(p.General(7761), -p.General(7762))))
                Objects.SetParent(game, troop, s);
        foreach (var f in s.Contents.OfType<Fleet>().Where(f => f.Owner == attacker))
            f.Assault = false;
        if (report is not null)
            game.StrikeTrace!.Add(report());

        List<(GameObject Troop, Fleet Fleet)> Attackers() =>
            (from f in s.Contents.OfType<Fleet>()
             where f.Usable && f.Owner == attacker && f.Assault
             from ship in f.Contents
             where Family.IsCapitalShip(ship.Type) && ship.Usable && ship.Owner == attacker
             from t in ship.Contents
             where Family.IsTroop(t.Type) && t.Usable && t.Owner == attacker
             select (Troop: t, Fleet: f)).ToList();

        List<GameObject> Defenders() =>
            s.Contents.Where(t => Family.IsTroop(t.Type) && t.Usable && t.Owner == s.Owner).ToList();
    }

    /// <summary>One duel between troops: 1 when the attacker wins, -1 when the defender does,
    /// 0 when neither.</summary>
    public static int Duel(GameState game, int r, int attack, int leadAttacker, int defense, int leadDefender)
    {
        var p = game.Params;
        // Leadership enters divided by parameter 513, so small bonuses can vanish. For example, r
        // 3, attack 5, attacker lead 10 with a divisor of 5, and defense 4 with no lead give a
        // margin of 3 + 7 - 4 = 6.
        var margin = r + (attack + leadAttacker / p.General(513)) - (defense + leadDefender / p.General(513));
        // The win threshold is tested first, so a margin meeting both thresholds counts as an
        // attacker win.
        return margin >= p.General(516) ? 1 : margin <= p.General(515) ? -1 : 0;
    }

    /// <summary>Collateral damage on a planet: a usable facility, an energy unit or a raw material
    /// unit is lost. False when there is nothing left to lose.</summary>
    public static bool Collateral(GameState game, StarSystem s)
    {
        var facilities = s.Contents.Where(x => Family.IsFacility(x.Type) && x.Usable).ToList();
        // Facilities of families 32-33 are not counted as targets, so the roll ranges over the
        // other facilities and then energy and raw materials.
        var targets = facilities.Count - facilities.Count(x => In(x, 32, 34));
        var count = targets + (s.Energy == 0 ? 0 : 1) + (s.RawMaterials == 0 ? 0 : 1);
        if (count == 0)
            return false;
        var roll = game.Random.Roll(count - 1, "0x55ebc0");
        if (roll < targets)
        {
            // The first family 32-33 facility is taken out of the list so that a roll below the
            // target count indexes the remaining facilities.
            var excluded = facilities.FirstOrDefault(x => In(x, 32, 34));
            if (excluded is not null)
                facilities.Remove(excluded);
            Objects.Destroy(game, facilities[roll], 14);
        }
        else if (roll == targets && s.Energy != 0)
            Systems.SetEnergy(game, s, s.Energy - 1);
        else
            Systems.SetRawMaterials(game, s, s.RawMaterials - 1);
        return true;
    }

    private static int Hull(GameState game, GameObject ship) => Sd(game, ship, SdField.Hull);

    private static int SquadSize(GameState game, GameObject fighter) => Sd(game, fighter, SdField.SquadSize);

    internal static void DamageHull(GameState game, GameObject ship, int x, int reason)
    {
        var hull = Hull(game, ship);
        var before = ship.HullDamage;
        // Damage is clamped to the hull rating. The ship is destroyed only when this call is the
        // one that brings it to full damage, so a ship already at full damage is not destroyed
        // twice.
        Repair.SetHullDamage(game, ship, Math.Min(hull, before + x));
        if (ship.HullDamage != before && ship.HullDamage == hull)
            Objects.Destroy(game, ship, reason);
    }

    private static void DamageSquadron(GameState game, GameObject fighter, int x, int reason)
    {
        var size = SquadSize(game, fighter);
        var before = fighter.SquadSizeDamage;
        Repair.SetSquadSizeDamage(game, fighter, Math.Min(size, before + x));
        if (fighter.SquadSizeDamage != before && fighter.SquadSizeDamage == size)
            Objects.Destroy(game, fighter, reason);
    }

    internal static int HyperdriveMax(GameState game, GameObject ship, int k) =>
        Sd(game, ship, k == 4 ? SdField.Hyperdrive : SdField.BackupHyperdrive) == 0 ? 0 : 1;

    /// <summary>Rolls a critical hit after <paramref name="x"/> points of hull damage: a damaged
    /// system, a lost hyperdrive or the ship's destruction.</summary>
    internal static void CriticalHit(GameState game, GameObject ship, int x)
    {
        var p = game.Params;
        var left = Hull(game, ship) - ship.HullDamage;
        // No hull left means destruction (7), and zero damage means no critical (1). Otherwise the
        // damage share is added to the roll. For example, 20 damage with 80 hull left adds 100 *
        // 20 / 100 = 20 before the roll is compared with parameter 2050.
        int? hit = left <= 0 ? 7
            : x == 0 ? 1
            : game.Random.Roll(p.General(2049), "0x53e1b0") + 100 * x / (left + x) >= p.General(2050)
                ? Missions.Table(game, "CSCRHTTB", game.Random.Roll(p.General(2051), "0x5585e0"))
                : 1;
        switch (hit)
        {
            case >= 2 and <= 5:
                // Results 2-5 map to critical slots 0-3, and each slot is capped at parameter
                // 2048.
                if (ship.Critical(hit.Value - 2) < p.General(2048))
                    Repair.SetCritical(game, ship, hit.Value - 2, ship.Critical(hit.Value - 2) + 1);
                break;
            case 6:
                // The main hyperdrive (slot 4) is lost first, then the backup (slot 5). Each can
                // take at most one hit, and none when the ship lacks that drive.
                if (ship.Critical(4) < HyperdriveMax(game, ship, 4))
                    Repair.SetCritical(game, ship, 4, ship.Critical(4) + 1);
                else if (ship.Critical(5) < HyperdriveMax(game, ship, 5))
                    Repair.SetCritical(game, ship, 5, ship.Critical(5) + 1);
                break;
            case 7:
                if (!ship.Destroyed)
                    Objects.Destroy(game, ship, 15);
                break;
        }
    }

    internal static int ShipBombard(GameState game, GameObject ship)
    {
        var bombard = Sd(game, ship, SdField.Bombardment);
        // Any ion charge on the ship silences its bombardment. Otherwise strength falls with hull
        // damage. For example, strength 10 with 30 damage on a hull of 100 gives 10 - 3 = 7.
        return ship.IonAccumulator != 0 ? 0 : bombard - bombard * ship.HullDamage / Hull(game, ship);
    }

    internal static int FighterBombard(GameState game, GameObject fighter)
    {
        var bombard = Sd(game, fighter, SdField.FighterBombardment);
        // Strength falls in proportion to lost squadron size. For example, strength 8 with 2 of 4
        // lost gives 4.
        return bombard - bombard * fighter.SquadSizeDamage / SquadSize(game, fighter);
    }

    internal static int FleetBombard(GameState game, Fleet f) =>
        f.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Usable)
            .Sum(x => ShipBombard(game, x) + x.Contents.Where(y => Fighter(y) && y.Usable)
                .Sum(y => FighterBombard(game, y)));

    public static int Shots(int bombard, int shields) => Math.Max(0, bombard - shields);

    public static bool Hits(GameState game, int defense) =>
        defense < game.Random.Between(game.Params.General(1538), game.Params.General(1539), "0x55e970");

    /// <summary>
    /// Returns what is left of the fire and of the absorber. For example, 7 fire against 5 shields
    /// gives (2, 0), and 3 fire against 5 gives (0, 2).
    /// </summary>
    private static (int, int) Absorb(int a, int b) => a > b ? (a - b, 0) : (0, b - a);

    /// <summary>Lets the ship's shields and then its hull take the ion and laser fire accumulated
    /// during a bombardment, then rolls for a critical hit.</summary>
    internal static void ApplyAccumulators(GameState game, GameObject ship)
    {
        var hull = Hull(game, ship);
        var left = hull - ship.HullDamage;
        var rating = Sd(game, ship, SdField.Shield);
        var levels = game.Params.General(2048);
        // Shields shrink with shield criticals and with hull damage. For example, rating 40, 4
        // levels, 1 critical and 50 of 100 hull left give 40 * 3 / 4 * 50 / 100 = 15.
        var shields = levels == 0 || hull == 0 ? rating
            : rating * (levels - ship.Critical(0)) / levels * left / hull;
        var ion = ship.IonAccumulator;
        var laser = ship.LaserAccumulator;
        var fullShields = shields;
        var fullHull = left;
        (ion, shields) = Absorb(ion, shields);
        (laser, shields) = Absorb(laser, shields);
        (laser, left) = Absorb(laser, left);
        ship.IonAccumulator = ion;
        ship.LaserAccumulator = laser;
        // The amount of shield used up is kept on the ship until the bombardment resets it.
        ship.ShieldsAbsorbed = fullShields - shields;
        DamageHull(game, ship, fullHull - left, 15);
        CriticalHit(game, ship, fullHull - left);
    }

    /// <summary>Resolves a bombardment of <paramref name="type"/>: the planet's defences fire on
    /// the bombarding ships, then the fleets' shots past the planetary shields strike the
    /// defender's units, civilians and resources. Hitting civilians costs the attacker support.</summary>
    public static void Bombard(GameState game, StarSystem s, int type)
    {
        var fleets = s.Contents.OfType<Fleet>().Where(f => f.Usable && f.Bombard).ToList();
        if (fleets.Count == 0)
            return;
        var attacker = fleets[0].Owner;
        if (fleets.Any(f => f.Owner != attacker))
            return;
        Objects.Notify(game, g => Jedi.Abort(g, s, 9));
        var report = StrikeStart(game, s, false, attacker,
            s.Contents.OfType<Fleet>().Where(f => f.Owner == attacker && f.Bombard).ToList());
        var p = game.Params;
        var hitsMilitary = type != 545;
        var hitsCivilian = type != 544;
        var hitsResources = type is 546 or 547;
        var defender = s.Owner;
        // The planet's destruction is settled before the defences fire. A destroyed planet stops
        // all shots and leads to the planet-destruction support change instead of the civilian
        // one.
        var planetDestroyed = type == 547 && DeathStar.DestroyPlanet(game, s, attacker, Ships());
        var shipCount = Ships().Count;
        var targetCount = Targets().Count;
        // Leadership adds whole multiples on top of a base of 1, so facility fire is never scaled
        // to zero by a missing commander.
        var defenseLead = Lead(game, Commander(null, s, 3)) / p.General(1536) + 1;
        foreach (var family in new uint[] { 34, 35 })
        {
            foreach (var facility in s.Contents.Where(x => Family.Of(x.Type) == family && x.Usable).ToList())
            {
                // As in assaults, the roll spans the starting ship count and a roll past the
                // current list is a miss.
                var roll = game.Random.Roll(shipCount - 1, "0x58dc10");
                var ships = Ships();
                if (roll < 0 || roll >= ships.Count)
                    continue;
                if (family == 34)
                    ships[roll].IonAccumulator += Sd(game, facility, SdField.Firepower) * defenseLead;
                else
                    ships[roll].LaserAccumulator += Sd(game, facility, SdField.Firepower) * defenseLead;
            }
        }
        foreach (var ship in Ships())
            ApplyAccumulators(game, ship);
        // Bombardment is skipped when no ship survived the defences or the planet is gone.
        var stop = Ships().Count == 0 | planetDestroyed;
        var civilianHit = false;
        if (!stop)
        {
            var bombard = Attackers().Sum(f =>
                FleetBombard(game, f) * (Lead(game, Commander(f, s, 2)) / p.General(1537) + 1));
            var shields = s.Contents.Where(x => Family.Of(x.Type) == 36 && x.Usable && x.Owner == defender)
                .Sum(x => Sd(game, x, SdField.Shield));
            var shots = Shots(bombard, shields);
            // Order 544 hits only civilians, and it gets one extra try at a civilian unit, with
            // odds of one in targetCount + 1.
            if (type == 544 && shots > 0 && game.Random.Roll(targetCount, "0x58df60") < 1)
            {
                var civilians = DefenderUnits(40, 48);
                var roll = game.Random.Roll(civilians.Count - 1, "0x58d080");
                if (roll >= 0 && roll < civilians.Count)
                    Strike(civilians[roll], false);
            }
            while (shots > 0 && !stop)
            {
                var roll = game.Random.Roll(targetCount - 1, "0x58df60");
                var targets = Targets();
                if (roll >= 0 && roll < targets.Count)
                    Strike(targets[roll], targets[roll] is null && roll == targets.IndexOf(null) && s.Energy != 0);
                shots--;
            }
        }
        foreach (var ship in Ships())
        {
            // The accumulators and absorbed shields are only kept during a bombardment and are
            // always cleared afterwards.
            ship.IonAccumulator = 0;
            ship.LaserAccumulator = 0;
            ship.ShieldsAbsorbed = 0;
        }
        if (planetDestroyed)
        {
            Systems.ChangeSupport(game, s, attacker, p.General(7705));
            DeathStar.Waves(game, attacker);
        }
        else if (civilianHit)
        {
            Systems.ChangeSupport(game, s, attacker, p.General(7706));
            Systems.Wave(game, s, attacker, attacker, p.Side(5131, attacker), p.Side(5130, attacker), 144, 146);
            Systems.Wave(game, s, attacker, attacker, p.Side(5129, attacker), p.Side(5128, attacker), 146, 148);
        }
        foreach (var f in s.Contents.OfType<Fleet>().Where(f => f.Owner == attacker))
            f.Bombard = false;
        if (report is not null)
            game.StrikeTrace!.Add(report());

        IEnumerable<Fleet> Attackers() =>
            s.Contents.OfType<Fleet>().Where(f => f.Usable && f.Owner == attacker && f.Bombard);

        List<GameObject> Ships() =>
            Attackers().SelectMany(f => f.Contents.Where(x =>
                Family.IsCapitalShip(x.Type) && x.Usable && x.Owner == attacker)).ToList();

        List<GameObject> DefenderUnits(uint lo, uint hi) =>
            s.Contents.Where(x => In(x, lo, hi) && x.Usable && x.Owner == defender).ToList();

        // A null target stands for an energy or a raw material unit.
        List<GameObject?> Targets()
        {
            var list = new List<GameObject?>();
            if (hitsMilitary)
                list.AddRange(DefenderUnits(16, 20).Concat(DefenderUnits(34, 40)).Concat(DefenderUnits(32, 34)));
            if (hitsCivilian)
                list.AddRange(DefenderUnits(40, 48));
            if (hitsResources)
            {
                if (s.Energy != 0)
                    list.Add(null);
                if (s.RawMaterials != 0)
                    list.Add(null);
            }
            return list;
        }

        void Strike(GameObject? target, bool energySlot)
        {
            // A resource unit's defence comes from a parameter. Troops defend with their shield
            // value, and other units with their battle value.
            var defense = target is null ? p.General(energySlot ? 1540u : 1541u)
                : Sd(game, target, Family.IsTroop(target.Type) ? SdField.Shield : SdField.BattleValue);
            if (!Hits(game, defense))
                return;
            if (target is null)
            {
                if (energySlot)
                    Systems.SetEnergy(game, s, s.Energy - 1);
                else
                    Systems.SetRawMaterials(game, s, s.RawMaterials - 1);
                civilianHit = true;
            }
            else
            {
                if (In(target, 40, 48))
                    civilianHit = true;
                // The attacker's own units lost in the strike are recorded under reason 16 rather
                // than 15, so RecordLoss does not count them as bombardment losses.
                Objects.Destroy(game, target, target.Owner == attacker ? 16 : 15);
            }
            // Striking stops as soon as nothing is left to hit, even when shots remain.
            if (Targets().Count == 0)
                stop = true;
        }
    }

    /// <summary>Raises or lifts a blockade: the fleets take the flag, the withdrawal chance is
    /// refigured, a new blockade clears the strike losses and records the blockading side, and the
    /// blockade's timer is started or stopped.</summary>
    internal static void SetBlockade(GameState game, StarSystem s, bool value)
    {
        // An unchanged flag does nothing. Before the game is ready, only the flag and the view
        // message are set.
        if (s.Blockade == value) return;
        s.Blockade = value;
        game.ViewMessage(334, s, null, null);
        if (!game.Ready) return;
        SetFleetBlockade(s, value);
        Systems.Suspend(game, s);
        UpdateWithdrawPercent(game, s);
        if (value)
        {
            // A new blockade starts its assault and bombardment losses from zero, since those feed
            // the support wave when it ends.
            Array.Clear(s.AssaultLoss);
            Array.Clear(s.BombardLoss);
            // This is read after the flag is set, because BlockadingSide returns neutral for a
            // system that is not blockaded. A neutral blockader keeps the side stored before.
            if (BlockadingSide(s) is Owner.Alliance or Owner.Empire) s.Blockader = BlockadingSide(s);
        }
        Objects.Notify(game, g => OnBlockadeChanged(g, s, value));
        var slot = TimerCatalogue.Slot(game, 902, s.Ref, s);
        if (value) slot.Start(game, game.Params.General(7694), 0);
        else slot.SetActive(game, false);
    }

    /// <summary>Rechecks the missions of kind 83 aimed at the system, on a new blockade resets the
    /// economy's targets and rechecks the deployment of unfinished or enroute objects, recomputes
    /// the side totals, and on a lifted blockade runs its closing wave.</summary>
    private static void OnBlockadeChanged(GameState game, StarSystem s, bool value)
    {
        foreach (var m in game.Missions.Where(m => !m.Destroyed && m.Kind == 83
                && ReferenceEquals(m.TargetLocation, s)).OrderBy(m => m.Key).ToList())
            Missions.PhaseCheck(game, m);
        if (value)
        {
            Economy.ResetTargets(game, s);
            foreach (var o in s.Contents.Where(o => o.Existing && (!o.Completed || o.Enroute)).ToList())
                Fleets.DeploymentCheck(game, o);
        }
        Economy.RecomputeSideTotals(game);
        if (!value)
            BlockadeEndWave(game, s);
    }

    /// <summary>The support wave at the end of a blockade, fed by the assault and bombardment
    /// losses recorded during it. The side that did not blockade is favoured, unless the system
    /// is destroyed or belongs to the blockader.</summary>
    private static void BlockadeEndWave(GameState game, StarSystem s)
    {
        var stored = s.Blockader;
        var winner = stored;
        if (winner != Owner.Neutral && !s.Destroyed && winner != s.Owner)
            winner = winner == Owner.Alliance ? Owner.Empire : Owner.Alliance;
        if (winner is Owner.Alliance or Owner.Empire)
            PostBattleWave(game, s, winner, Stake(Owner.Alliance), Stake(Owner.Empire));

        // Each side's stake is its own assault and bombardment losses, and the side that did not
        // blockade also takes the losses recorded in slot 2. With no stored blockader, both stakes
        // are zero.
        int Stake(Owner side) => stored is not (Owner.Alliance or Owner.Empire) ? 0
            : s.AssaultLoss[(int)side - 1] + s.BombardLoss[(int)side - 1]
              + (side != stored ? s.AssaultLoss[2] + s.BombardLoss[2] : 0);
    }

    /// <summary>The side whose usable fleet comes first in a blockaded system; neutral
    /// otherwise.</summary>
    internal static Owner BlockadingSide(StarSystem s)
    {
        if (s.Blockade)
        {
            // Only the first usable fleet is checked, so a system holding both sides' fleets
            // reports whichever comes first.
            var f = s.Contents.OfType<Fleet>().FirstOrDefault(f => f.Usable);
            if (f is not null) return f.Owner;
        }
        return Owner.Neutral;
    }

    /// <summary>The side with the greater support in the system, neutral when it is split
    /// evenly.</summary>
    internal static Owner PopularSide(StarSystem s) => s.Support > 100 - s.Support ? Owner.Alliance
        : s.Support < 100 - s.Support ? Owner.Empire
        : Owner.Neutral;

    /// <summary>Changes the blockading side's support by one amount when the system already
    /// favours it and by another when it does not.</summary>
    internal static void BlockadeSupport(GameState game, StarSystem s)
    {
        var side = BlockadingSide(s);
        if (!s.Blockade || side is not (Owner.Alliance or Owner.Empire)) return;
        Systems.ChangeSupport(game, s, side,
            game.Params.General(PopularSide(s) == side ? 7693u : 7695u));
    }

    /// <summary>Refigures the chance of leaving the system and passes a changed value on to its
    /// usable troops.</summary>
    internal static void UpdateWithdrawPercent(GameState game, StarSystem s)
    {
        // An unblockaded system, or one with a usable family 34 facility, keeps a full 100%
        // chance.
        var percent = !s.Blockade || s.Contents.Any(x =>
                Family.Of(x.Type) == 34 && x.Usable) ? 100
            : Withdraw(game, s);
        // Troops are updated only when the system's value changes.
        if (percent == s.WithdrawPercent) return;
        s.WithdrawPercent = percent;
        foreach (var t in s.Contents.Where(x => Family.IsTroop(x.Type) && x.Usable))
            t.WithdrawPercent = percent;
    }

    /// <summary>The chance [%] of leaving a blockaded system: a malus per capital ship of the usable
    /// fleets and one per fighter aboard them or in the system, never below zero.</summary>
    internal static int Withdraw(GameState game, StarSystem s)
    {
        var ships = s.Contents.OfType<Fleet>().Where(f => f.Usable)
            .SelectMany(f => f.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Usable)).ToList();
        var fighters = ships.Sum(x => x.Contents.Count(y => Fighter(y) && y.Usable))
            + s.Contents.Count(y => Fighter(y) && y.Usable);
        // For example, a malus of 10 per ship and 2 per fighter with 5 ships and 20 fighters gives
        // 100 - 50 - 40 = 10. The result is floored at 0.
        return Math.Max(0, 100 - game.Params.General(7684) * ships.Count
            - game.Params.General(7685) * fighters);
    }

    /// <summary>Marks a battle as pending in the system. A new one is queued for hosting with its
    /// outcomes reset; a cleared one regroups the prisoners.</summary>
    internal static void SetBattlePending(GameState game, StarSystem s, bool value)
    {
        if (s.BattlePending == value) return;
        s.BattlePending = value;
        if (!value)
        {
            Objects.Notify(game, g => Prisoners.Regroup(g, s));
            return;
        }
        s.BattleToHost = true;
        s.BattleWon = Owner.None;
        s.ControlBattleWon = Owner.None;
        s.BattleWithdrew = Owner.None;
        if (!game.Ready) return;
        Objects.Notify(game, g => g.BattleRequired = true);
    }

    /// <summary>The system is joined to or left by a battle; a new one clears its losses.</summary>
    internal static void SetBattle(GameState game, StarSystem s, bool value)
    {
        if (s.Battle == value) return;
        s.Battle = value;
        game.ViewMessage(333, s, null, null);
        if (!game.Ready) return;
        if (value) Array.Clear(s.BattleLoss);
        SetFleetBattle(s, value);
    }

    /// <summary>Adds the value of a destroyed unit to the system's battle, assault or bombardment
    /// losses, by the reason of its destruction.</summary>
    internal static void RecordLoss(GameState game, StarSystem s, GameObject o)
    {
        if (!o.Destroyed || !In(o, 16, 32) || o.Owner is not
            (Owner.Alliance or Owner.Empire or Owner.Neutral)) return;
        int[]? tank = o.DestroyedReason switch
        {
            12 => s.BattleLoss,
            14 => s.AssaultLoss,
            15 => s.BombardLoss,
            _ => null,
        };
        if (tank is not null) tank[(int)o.Owner - 1] += Sd(game, o, SdField.BattleValue);
    }

    /// <summary>Hosts every pending battle in turn. A battle waits until every controller has
    /// answered; a tactical battle is played out first and resumed here once it is done.</summary>
    internal static void HostBattles(GameState game)
    {
        for (;;)
        {
            // A battle already being hosted is resumed before any new one is picked.
            var s = game.HostedBattle ?? game.Systems.FirstOrDefault(x => x.BattleToHost);
            if (s is null) break;
            if (game.Tactical is { } tactical)
            {
                // An unfinished tactical battle ends hosting for now, and a later call picks it up
                // again through HostedBattle.
                if (!tactical.Done)
                    return;
                game.Tactical = null;
                game.HostedBattle = null;
                // An undecided tactical result is settled by an automatic run on top of it.
                var partaking = ApplyBattle(game, s, tactical.Result());
                game.Clock.Flush(game);
                if (partaking)
                    ApplyBattle(game, s, BattleEngine.Run(game, s));
                Finish(game, s, game.TacticalUnits ?? []);
                game.TacticalUnits = null;
                continue;
            }
            s.BattleToHost = false;
            // A battle that is no longer pending is dropped without being fought.
            if (!s.BattlePending) { game.HostedBattle = null; continue; }
            game.HostedBattle = s;
            // Hosting pauses until every controller has answered. HostedBattle is kept so the same
            // battle is taken up again on the next call.
            if (!game.Controllers.Values.All(c => c.BattleAnswered(game, s)))
                return;
            var results = game.BattleResults?.Invoke(s);
            var units = game.BattleTrace is null ? [] : Units(s);
            // A tactical battle is played only when no injected result exists and some controller
            // asks for one.
            if (results is null && game.Controllers.Values.FirstOrDefault(c => c.BattleTactical) is { } side)
            {
                game.Clock.NextSerial();
                SetBattle(game, s, true);
                game.Tactical = new(game, s, side.Side);
                game.TacticalUnits = units;
                return;
            }
            game.HostedBattle = null;
            var r = results ?? BattleEngine.Run(game, s);
            game.Clock.NextSerial();
            SetBattle(game, s, true);
            ApplyBattle(game, s, r);
            Finish(game, s, units);
        }
        // This is reached only when no battle is left to host. The early returns leave the flag
        // raised.
        game.BattleRequired = false;
    }

    private static void Finish(GameState game, StarSystem s, List<GameObject> units)
    {
        game.Clock.Flush(game);
        EndBattle(game, s);
        Controller.Deliver(game);
        foreach (var c in game.Controllers.Values) c.BattleDone();
        game.BattleTrace?.Add(new(game.Day, s, s.BattleWon,
            [.. units.Select(u => u.Owner).Distinct()],
            units.Count(u => u.Destroyed && u.Owner == Owner.Alliance),
            units.Count(u => u.Destroyed && u.Owner == Owner.Empire), units));
    }

    /// <summary>The usable units of families 16-31 of either side in a system, found in the system
    /// itself, its existing fleets and its usable capital ships.</summary>
    public static List<GameObject> Units(StarSystem s)
    {
        var list = new List<GameObject>();
        void Collect(GameObject o)
        {
            foreach (var c in o.Contents)
            {
                if (In(c, 16, 32) && c.Usable
                    && c.Owner is Owner.Alliance or Owner.Empire)
                    list.Add(c);
                // The search descends into existing fleets and usable capital ships only, so units
                // carried by anything else are not collected.
                if (c is Fleet fl && fl.Existing || Family.IsCapitalShip(c.Type) && c.Usable)
                    Collect(c);
            }
        }
        Collect(s);
        return list;
    }

    /// <summary>Applies a battle result: the winner unless the battle is undecided, the
    /// squadrons' strength and carriers, the capital ships' and death stars' damage, and the
    /// fighters a carrier can no longer hold. Returns whether the battle is undecided.</summary>
    public static bool ApplyBattle(GameState game, StarSystem s, BattleResult r)
    {
        var w = Winner(r.S[1], r.S[3]);
        // Only a manual result with both first counts even and a nonzero S[6] stays undecided. It
        // then leaves BattleWon untouched.
        var undecided = w == Owner.None && !r.Auto && r.S[6] != 0;
        if (!undecided)
        {
            if (w == Owner.None) w = Winner(r.S[0], r.S[2]);
            s.BattleWon = w;
        }
        foreach (var x in Squadrons())
        {
            // Positive means the squadron regained strength and negative means it lost some. For
            // example, 8 left of size 12 with 2 damage gives 8 - 10 = -2, so 2 more damage.
            var remaining = Lookup(r.Fighters, x).Left - (SquadSize(game, x) - x.SquadSizeDamage);
            if (remaining > 0) Repair.SetSquadSizeDamage(game, x, Math.Max(0, x.SquadSizeDamage - remaining));
            else if (remaining < 0) DamageSquadron(game, x, -remaining, 12);
        }
        foreach (var x in Squadrons())
        {
            var carrier = Lookup(r.Fighters, x).Carrier;
            // A squadron whose recorded carrier belongs to another side, or that has no carrier,
            // is placed in the system.
            var parent = carrier is { Owner: var side } && side == x.Owner ? carrier : s;
            if (!ReferenceEquals(parent, x.Container)) Objects.SetParent(game, x, parent);
        }
        foreach (var f in s.Contents.OfType<Fleet>().Where(f => f.Existing).ToList())
        {
            foreach (var ship in f.Contents.Where(x => In(x, 20, 24) && x.Usable).ToList())
                ApplyShip(game, ship, Lookup(r.Ships, ship));
            foreach (var d in f.Contents.Where(x => In(x, 24, 28) && x.Usable).ToList())
            {
                var r2 = Lookup(r.DeathStars, d);
                SetHull(game, d, r2.Hull);
                if (!r2.Alive && d.Existing) Objects.Destroy(game, d, 12);
            }
            foreach (var ship in f.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Usable).ToList())
            {
                // Fighters above the ship's squadron capacity are moved out into the system.
                // Existing ones count towards capacity, but only usable ones are moved.
                var fighters = ship.Contents.Count(x => Fighter(x) && x.Existing) - Sd(game, ship, SdField.Squadrons);
                if (fighters <= 0) continue;
                foreach (var x in ship.Contents.Where(x => Fighter(x) && x.Usable).Take(fighters).ToList())
                    Objects.SetParent(game, x, s);
            }
        }
        return undecided;

        // When both counts are nonzero, the side opposite the battle-ready side wins.
        Owner Winner(int one, int two) => one != 0 && two == 0 ? Owner.Alliance
            : two != 0 && one == 0 ? Owner.Empire
            : one != 0 && two != 0 ? Opp(s.BattleReady)
            : Owner.None;

        List<GameObject> Squadrons()
        {
            var list = new List<GameObject>();
            list.AddRange(s.Contents.OfType<Fleet>().Where(f => f.Existing)
                .SelectMany(f => f.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Usable))
                .SelectMany(x => x.Contents.Where(y => Fighter(y) && y.Usable)));
            list.AddRange(s.Contents.Where(y => Fighter(y) && y.Usable));
            return list;
        }

        // Every unit affected must appear in the result, or the battle record is treated as
        // invalid.
        static T Lookup<T>(IReadOnlyDictionary<GameObject, T> map, GameObject unit) =>
            map.TryGetValue(unit, out var value)
                ? value
                : throw new InvalidDataException($"battle record lacks {unit}");
    }

    private static void SetHull(GameState game, GameObject ship, int remaining)
    {
        // The remaining hull is turned into a change in damage. Repairs are floored at zero
        // damage, and damage goes through DamageHull so it can destroy the ship.
        var requested = remaining - (Hull(game, ship) - ship.HullDamage);
        if (requested > 0) Repair.SetHullDamage(game, ship, Math.Max(0, ship.HullDamage - requested));
        else if (requested < 0) DamageHull(game, ship, -requested, 12);
    }

    /// <summary>Applies a capital ship's battle result: nothing when its hyperdrive count exceeds
    /// what the ship has; otherwise the hull, then the critical levels in order, stopping at the
    /// first one out of range.</summary>
    private static void ApplyShip(GameState game, GameObject ship, ShipResult c)
    {
        var hyperdrives = c.Hyperdrive;
        var drive = Math.Min(hyperdrives, HyperdriveMax(game, ship, 4));
        hyperdrives -= drive;
        var jump = Math.Min(hyperdrives, HyperdriveMax(game, ship, 5));
        // A result claiming more hyperdrive hits than the ship's two drives can take is ignored as
        // a whole.
        if (hyperdrives - jump != 0) return;
        SetHull(game, ship, c.Hull);
        var levels = game.Params.General(2048);
        foreach (var (i, left, max) in new[]
        {
            (0, c.Shield, levels), (1, c.Weapon, levels),
            (2, c.Tractor, levels), (3, c.Speed, levels),
            (4, drive, 1), (5, jump, 1),
        })
        {
            // Levels are written in order, so values set before the first out-of-range one are
            // kept.
            if (left < 0 || left > max) return;
            Repair.SetCritical(game, ship, i, left);
        }
    }

    /// <summary>Ends a battle: the winner's fighters are rechecked for deployment, the loser's
    /// fleets and fighters are routed away, and when only one side remains in the system it wins
    /// control and the post-battle support wave follows.</summary>
    internal static void EndBattle(GameState game, StarSystem s)
    {
        SetBattle(game, s, false);
        var w = s.BattleWon;
        // With no recorded winner and both sides still present, the side opposite the battle-ready
        // side wins.
        if (w == Owner.None && Partakes(Owner.Alliance) && Partakes(Owner.Empire))
            w = Opp(s.BattleReady);
        var l = w == Owner.None ? Owner.None : Opp(w);
        if (w != Owner.None && game.Ready)
            foreach (var f in s.Contents.Where(x => Fighter(x) && x.Usable && x.Owner == w).ToList())
                Fleets.DeploymentCheck(game, f);
        if (l != Owner.None)
            foreach (var f in s.Contents.Where(x => (x is Fleet || Fighter(x)) && x.Usable && x.Owner == l).ToList())
                Objects.SetAutorouting(game, f);
        game.Clock.Flush(game);
        bool aw = Partakes(Owner.Alliance), ew = Partakes(Owner.Empire);
        // Control and the wave go to a side only when it alone is left. When neither side is left,
        // control is cleared, and when both remain it is kept unchanged.
        if (aw != ew)
        {
            s.ControlBattleWon = aw ? Owner.Alliance : Owner.Empire;
            PostBattleWave(game, s, s.ControlBattleWon, s.BattleLoss[0], s.BattleLoss[1]);
        }
        else if (!aw) s.ControlBattleWon = Owner.None;
        game.Clock.Flush(game);

        bool Partakes(Owner side) =>
            s.Contents.Any(x => (x is Fleet || Fighter(x)) && x.Usable && x.Owner == side);
    }

    /// <summary>The support wave after a battle, weighed by both sides' overall strength and by
    /// their losses <paramref name="l1"/> (Alliance) and <paramref name="l2"/> (Empire). A
    /// negative result turns the wave in favour of the other side.</summary>
    private static void PostBattleWave(GameState game, StarSystem s, Owner w, int l1, int l2)
    {
        int Strength(Owner side) => game.Created.Where(o => In(o, 16, 32)
            && o.Existing && o.Completed && o.Owner == side).Sum(o => Sd(game, o, SdField.BattleValue));
        int Loss(Owner side) => side == Owner.Alliance ? l1 : l2;
        var params_ = game.Params;
        var a = Strength(Owner.Alliance);
        var e = Strength(Owner.Empire);
        var fav = a > e ? Owner.Alliance : Owner.Empire;
        var oth = Opp(fav);
        var max = Math.Max(a, e);
        var diff = max - Math.Min(a, e);
        // The favoured (stronger) side's share grows with the strength gap. For example, strengths
        // 300 and 100 give a gap of 200 over a maximum of 300, so two thirds of parameter 5139.
        var onFav = max == 0 ? 0 : params_.Side(5138, fav)
            + params_.Side(5139, fav) * diff / max;
        var onOth = max == 0 ? 0 : params_.Side(5141, oth)
            + params_.Side(5140, oth) - params_.Side(5141, oth) * diff / max;
        // Shares are percentages of each side's losses.
        onFav = Loss(fav) * onFav / 100;
        onOth = Loss(oth) * onOth / 100;
        // The winner's wave grows with the other side's losses counted twice, less its own. The
        // result is divided by parameter 5152.
        var v = (fav == w ? 2 * onOth - onFav : 2 * onFav - onOth) / params_.General(5152);
        // A negative value turns the wave around, sending its absolute size to the other side.
        if (v < 0) { v = -v; w = Opp(w); }
        var from = Opp(w);
        // The wave's size is capped by the winner's parameter 5137.
        Systems.Wave(game, s, from, w, params_.Side(5136, from),
            GameMath.Clamp(v, 0, params_.Side(5137, w)), 144, 152);
    }
}
