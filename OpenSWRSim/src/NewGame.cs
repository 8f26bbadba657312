/*
 * Builds a fresh game from the settings and definition data. The steps run in a fixed order:
 * timers, sectors, system control, system stats, facilities, starting units, characters, economy
 * and knowledge. All share one GameState, and its seeded generator and id counter advance in that
 * same order. Moving a step, or adding or dropping a draw or an id, changes every later roll and
 * id. Create is the entry point; every other method is a stage it calls, or a helper those stages
 * share for creating objects, applying seed tables and placing characters.
 */
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>
/// New-game setup, from the unique-object timers through to the knowledge
/// setup.
///
/// Everything is built in allocation order and every random draw goes through
/// the one seeded generator in that order, so the fresh game is a pure
/// function of the settings and the definition data.
/// </summary>
public static class NewGame
{
    /// <summary>
    /// Reference constants looked up again and again during setup: Coruscant and Yavin are handled
    /// apart from the other systems, and MineType is the one type counted and created as a mine or
    /// refinery.
    /// </summary>
    private const uint CoruscantRef = Refs.Coruscant;
    private const uint YavinRef = Refs.Yavin;
    private const uint MineType = Refs.Mine;

    /// <param name="trace">
    /// When not <see langword="null"/>, every die roll the setup makes is
    /// appended to it in order: the site, the PRNG value it returned and the
    /// clock step. Two games are the same game exactly when the traces are the
    /// same sequence.
    /// </param>
    /// <param name="timers">
    /// When not <see langword="null"/>, every timer the setup starts is
    /// recorded in it.
    /// </param>
    public static GameState Create(GameSettings settings, GameDefinitions definitions,
        List<(string Site, int PrngValue, int ClockStep)>? trace = null,
        List<TimerRecord>? timers = null)
    {
        // Only sizes 1 to 3 are accepted, because BudgetedUnits and Characters build parameter ids
        // as a base plus GalaxySize - 1, and CreateSectors compares sector sizes against it.
        if (settings.GalaxySize is < 1 or > 3)
            throw new ArgumentOutOfRangeException(nameof(settings), "Galaxy size must be 1–3.");

        // The trace lists are attached before the first stage runs, so they catch every roll and
        // every timer from the first one.
        var game = new GameState(settings, definitions) { Random = { Trace = trace } };
        game.Clock.TimerTrace = timers;
        UniqueObjectTimers(game);
        CreateSectors(game);
        // AllocateControl only decides which system records go to which side; InitSystems then
        // makes the systems from those lists and draws their stats.
        var lists = AllocateControl(game);
        InitSystems(game, lists);
        // Facilities are rolled system by system in the final family-then-index order of
        // game.Systems, not in creation order.
        foreach (StarSystem s in game.Systems) RandomFacilities(game, s);
        FixedFacilities(game);
        // Placed and RecomputeSideTotals run once after facilities and again after starting units.
        // This way the units, and the budgets BudgetedUnits reads, see totals that include
        // everything made before them.
        Placed(game);
        Economy.RecomputeSideTotals(game);
        StartingUnits(game);
        Placed(game);
        Economy.RecomputeSideTotals(game);
        // Characters come after the second total, so RandomLocation can find the fleets
        // StartingUnits made.
        Characters(game);
        RegisterFacilities(game);
        ProductionModifiers(game);
        // The abodes are placed as the systems are, so that the sides see them as locations.
        foreach (var r in definitions.SdFiles.Where(f => f.Name == "ABODESD").SelectMany(f => f.Records)) game.Abode(r.Common.Ref).SetSetupFlags();
        Knowledge.Setup(game);
        Controllers(game);
        // Ready is set only after every stage has run; if any stage throws, no finished game is
        // returned.
        game.Ready = true;
        return game;
    }

    /// <summary>
    /// Marks what setup has made so far as placed in the world rather than built in it: the
    /// systems, their managers and every object not yet created.
    /// </summary>
    private static void Placed(GameState game)
    {
        // Managers may be null, so each one is checked; the other systems are marked whatever
        // their state.
        foreach (StarSystem s in game.Systems) { s.SetSetupFlags(); foreach (var m in s.Managers) m?.SetSetupFlags(); }
        // Only objects whose Created flag is still false are marked, so an object marked in the
        // first pass is not marked again in the second.
        foreach (GameObject o in game.Created.Where(o => !o.Created)) o.SetSetupFlags();
    }

    /// <summary>
    /// The player's side gets a human controller and the other side the chosen computer opponent.
    /// </summary>
    public static void Controllers(GameState game)
    {
        // Opp gives the side facing the player; the player's side always gets a human controller
        // and the other one a computer controller, whichever side the player picked.
        Owner player = game.Settings.PlayerSide, computer = Systems.Opp(player);
        game.Controllers[player] = new Ai.HumanController(player);
        // Setting the dictionary by key replaces any controller that was there already, so calling
        // this again swaps both controllers.
        game.Controllers[computer] = game.Settings.Opponent == ComputerOpponent.OpenSWR
            ? new Ai.OpenSWRController(computer) : new Ai.ComputerController(computer);
    }

    /// <summary>
    /// The unique-object timer chains, in allocation order:
    /// <list type="bullet">
    /// <item><description>the slot-914 and the slot-915 timers (general 6146/6147
    ///   and 6148/6149). The bounty-hunter gate opens after them.</description></item>
    /// <item><description>the slot-911 and the slot-912 timers (general 7717/7718
    ///   and 7719/7720).</description></item>
    /// <item><description>the slot-897 delivery timers, one per side
    ///   (general 7169/7170).</description></item>
    /// </list>
    /// </summary>
    private static void UniqueObjectTimers(GameState game)
    {
        // Timers are started in a fixed order, because each Start takes the next timer slot;
        // reordering these calls changes which timer gets which slot.
        Params p = game.Params;
        TimerCatalogue.Start(game, 914, 0xF8000006u, null,
            p.General(6146), p.General(6147));
        TimerCatalogue.Start(game, 915, 0xF8000006u, null,
            p.General(6148), p.General(6149));
        // The flag is set between the two pairs of timers, so it is already on when the next
        // timers start.
        game.StoryFlags.BountyHuntersActive = true;
        TimerCatalogue.Start(game, 911, 0xF9000007u, null,
            p.General(7717), p.General(7718));
        TimerCatalogue.Start(game, 912, 0xF9000007u, null,
            p.General(7719), p.General(7720));
        // Alliance first, then Empire, each timer bound to its own side's state object.
        foreach (SideState side in new[] { game.Sides[Owner.Alliance], game.Sides[Owner.Empire] })
            TimerCatalogue.Start(game, 897, side.Ref, side,
                p.General(7169), p.General(7170));
    }

    // ── 0x515ecc — CreateSectors ───────────────────────
    private static void CreateSectors(GameState game)
    {
        // Sectors are added in definition index order, and only those whose size is at most the
        // setting. A size-3 galaxy therefore holds the sectors of sizes 1, 2 and 3, and a size-1
        // galaxy only those of size 1.
        foreach (SectorRecord record in game.Definitions.Sectors.OrderBy(s => s.Common.Index))
            if (record.GalaxySize <= game.Settings.GalaxySize)
                game.Sectors.Add(new Sector(record));
    }

    /// <summary>
    /// Splits the core systems of the sectors in play among five control groups by random draws,
    /// and picks one rim system as the Alliance headquarters. The groups are loyal Alliance,
    /// disloyal Alliance, loyal Empire, disloyal Empire and neutral.
    /// </summary>
    private static Lists AllocateControl(GameState game)
    {
        // Systems whose sector was not created in CreateSectors find no entry here and are left
        // out of both lists.
        var sectors = game.Sectors.ToDictionary(s => s.Definition.Common.Index);
        var core = new List<SystemRecord>();
        var rim = new List<SystemRecord>();
        foreach (SystemRecord record in game.Definitions.Systems.OrderBy(s => s.Common.Index))
            if (sectors.TryGetValue(record.SectorIndex, out Sector? sector))
                (sector.IsCore ? core : rim).Add(record);

        Params p = game.Params;
        int cc = core.Count, tc = rim.Count;
        // Every side's cost scale is the number of systems in play, counted before Coruscant,
        // Yavin and the HQ are removed from the lists; with no systems it is left alone.
        if (cc + tc > 0)
            foreach (SideState s in game.Sides.Values) s.CostScale = cc + tc;

        // Each group size is a percentage of the core count, taken from that side's parameter; nm
        // takes whatever the four side groups leave. For example, if cc is 20 and Pct gives 4, 2,
        // 5 and 1, then nm is 8.
        int al = GameMath.Pct(cc, p.Side(7680, Owner.Alliance));
        int all = GameMath.Pct(cc, p.Side(7681, Owner.Alliance));
        int em = GameMath.Pct(cc, p.Side(7680, Owner.Empire));
        int emm = GameMath.Pct(cc, p.Side(7681, Owner.Empire));
        int nm = cc - al - all - em - emm;

        // Coruscant and Yavin are taken out of the draw pools because InitSystems places them by
        // hand, for the Empire and the Alliance.
        core.RemoveAll(s => s.Common.Ref == CoruscantRef);
        rim.RemoveAll(s => s.Common.Ref == YavinRef);

        // The draw is over tc - 2 because Yavin has already been removed, so rim holds tc - 1
        // records; assuming Roll(n) returns 0..n inclusive, every remaining rim record can be
        // picked. The HQ is drawn before any core record so the draw order stays fixed.
        SystemRecord hq = rim[game.Random.Roll(tc - 2, "0x519d00")];
        rim.Remove(hq);

        // The loyal Empire group is one short because Coruscant, taken out of core above, is
        // placed later as loyal Empire. The five counts therefore add up to cc - 1, the number of
        // records left in core.
        var buckets = new[]
        {
            (Core: new List<SystemRecord>(), Count: al),
            (Core: new List<SystemRecord>(), Count: all),
            (Core: new List<SystemRecord>(), Count: em - 1),
            (Core: new List<SystemRecord>(), Count: emm),
            (Core: new List<SystemRecord>(), Count: nm),
        };
        // Core holds cc - 1 records, and each pass draws over the i + 1 that remain, so the loop
        // empties core exactly. Each record goes to the first group not yet full, which fills the
        // groups in order: first loyal Alliance, then disloyal Alliance, and so on.
        for (int i = cc - 2; i >= 0; i--)
        {
            SystemRecord pick = core[game.Random.Roll(i, "0x519d00")];
            core.Remove(pick);
            buckets.First(b => b.Core.Count < b.Count).Core.Add(pick);
        }

        // Each group is sorted back into index order, so the order in which InitSystems places
        // systems within a group does not depend on draw order.
        var fill = buckets.Select(b => b.Core.OrderBy(s => s.Common.Index).ToList()).ToArray();
        return new Lists(fill[0], fill[1], fill[2], fill[3], fill[4], rim, hq);
    }

    /// <summary>
    /// Creates a StarSystem for every system record and rolls its stats. Every system takes the
    /// next serial, and every system owned by a side also starts a control timer.
    /// </summary>
    private static void InitSystems(GameState game, Lists lists)
    {
        // Every system record in the lists has a sector here, because AllocateControl only kept
        // records whose sector exists.
        var sectors = game.Sectors.ToDictionary(s => s.Definition.Common.Index);
        var created = new List<StarSystem>();
        // The binary serialises all 126 system objects.
        game.SkipIds(126);

        // Sets up one system: its three manufacturing managers, each taking its own id from
        // NextId, the next serial, a control timer if a side owns it, and its stats from InitCore
        // or InitRim. The order of these steps sets the order of ids and random draws.
        void Place(SystemRecord record, Owner owner, bool disloyal)
        {
            var system = new StarSystem(record, sectors[record.SectorIndex])
            {
                Owner = owner,
                Disloyal = disloyal,
                InitIndex = created.Count,
                NeverBeenControlled = true,
                Explored = true,
            };
            foreach (ManufacturingKind kind in new[]
                     { ManufacturingKind.Ship, ManufacturingKind.Training, ManufacturingKind.Construction })
                system.Managers[(int)kind] = new ManufacturingManager(system, kind, game.NextId());
            // The next unique serial, taken once per system.
            game.Clock.NextSerial();
            // A control timer for every system a side holds.
            if (owner is Owner.Alliance or Owner.Empire)
                TimerCatalogue.Start(game, 910, record.Common.Ref, system,
                    game.Params.General(7703), game.Params.General(7704));
            // InitCore clears NeverBeenControlled; rim systems keep it set.
            if (system.IsCore) InitCore(game, system);
            else InitRim(game, system, record == lists.Hq);
            if (record == lists.Hq) game.HeadquartersSystem = system;
            created.Add(system);
        }

        // The placing order fixes the order of draws and ids: the five core groups, then the rest
        // of the rim, then Coruscant, Yavin and the HQ last.
        foreach (SystemRecord r in lists.A) Place(r, Owner.Alliance, false);
        foreach (SystemRecord r in lists.B) Place(r, Owner.Alliance, true);
        foreach (SystemRecord r in lists.C) Place(r, Owner.Empire, false);
        foreach (SystemRecord r in lists.D) Place(r, Owner.Empire, true);
        foreach (SystemRecord r in lists.E) Place(r, Owner.Neutral, false);
        foreach (SystemRecord r in lists.Rim) Place(r, Owner.Neutral, false);
        var records = game.Definitions.Systems.ToDictionary(s => s.Common.Ref);
        Place(records[CoruscantRef], Owner.Empire, false);
        Place(records[YavinRef], Owner.Alliance, false);
        Place(lists.Hq, Owner.Alliance, false);

        // game.Systems is sorted by family and then index, so later stages walk the systems in
        // definition order rather than creation order.
        game.Systems.AddRange(created.OrderBy(s => s.Definition.Common.Family)
                                      .ThenBy(s => s.Definition.Common.Index));
    }

    /// <summary>
    /// 0x563cd7 — core-system support, energy and raw materials.
    /// </summary>
    private static void InitCore(GameState game, StarSystem system)
    {
        // Rolls whether a core system is populated and, if so, its support. It also rolls the
        // energy within the general limits and the raw materials, which are capped at the energy.
        Params p = game.Params;
        GameRandom r = game.Random;
        // The populated roll is taken for every core system, Coruscant included, so the draw count
        // does not depend on the system.
        bool populated = r.Chance(p.General(7730), "0x5596f0");
        int support = 0;
        if (populated && system.Type != CoruscantRef)
        {
            // The Empire value is 100 minus its side's roll. Neutral support is centred on 50:
            // with a parameter of 20 it is Roll(20) + 50 - 10, which is 40 to 60 if Roll is
            // inclusive.
            support = system.Owner switch
            {
                Owner.Alliance => system.Disloyal
                    ? p.Side(7684, Owner.Alliance) + r.Roll(p.Side(7685, Owner.Alliance), "0x559700")
                    : p.Side(7682, Owner.Alliance) + r.Roll(p.Side(7683, Owner.Alliance), "0x559700"),
                Owner.Empire => 100 - (system.Disloyal
                    ? p.Side(7684, Owner.Empire) + r.Roll(p.Side(7685, Owner.Empire), "0x559700")
                    : p.Side(7682, Owner.Empire) + r.Roll(p.Side(7683, Owner.Empire), "0x559700")),
                _ => r.Roll(p.General(7764), "0x559700") + 50 - p.General(7764) / 2,
            };
        }
        system.Populated = populated;
        // Coruscant, if populated, gets support 0, since its switch is skipped.
        if (populated) system.Support = support;
        system.Energy = GameMath.Clamp(
            p.General(7721) + r.Roll(p.General(7722), "0x559670"), p.General(7713), p.General(7714));
        // Raw materials are clamped to their own parameter limits and then capped at the energy,
        // so a system never has more raw materials than energy.
        system.RawMaterials = Math.Min(system.Energy, GameMath.Clamp(
            p.General(7723) + r.Roll(p.General(7724), "0x5596a0"), p.General(7711), p.General(7712)));
        system.NeverBeenControlled = false;
    }

    /// <summary>
    /// 0x5644b5 — <c>Populated</c>/<c>Support</c>, energy and raw materials
    /// for rim systems (headquarters and Yavin are always populated and loyal).
    /// </summary>
    private static void InitRim(GameState game, StarSystem system, bool isHq)
    {
        Params p = game.Params;
        GameRandom r = game.Random;
        // The HQ and Yavin skip the populated and support rolls, so they use up fewer draws than
        // other rim systems.
        if (isHq || system.Type == YavinRef)
        {
            system.Populated = true;
            system.Support = 100;
        }
        else
        {
            system.Populated = r.Chance(p.General(7731), "0x559a10");
            if (system.Populated)
                system.Support = r.Roll(p.General(7765), "0x559a20") + 50 - p.General(7765) / 2;
        }
        // Energy is the base plus two separate rolls, which bunches values toward the middle, and
        // the result is clamped to 0..15.
        int energy = p.General(7725) + r.Roll(p.General(7726), "0x559970")
                   + r.Roll(p.General(7727), "0x559970");
        system.Energy = GameMath.Clamp(energy, 0, 15);
        system.RawMaterials = Math.Min(system.Energy, GameMath.Clamp(
            p.General(7728) + r.Roll(p.General(7729), "0x5599c0"), 0, 15));
    }

    /// <summary>
    /// 0x515bf1 — random facilities and raw-material deposits for core systems
    /// (and populated rim systems), one chance per unit of energy.
    /// </summary>
    private static void RandomFacilities(GameState game, StarSystem system)
    {
        // Unpopulated rim systems get nothing and use up no draws.
        if (!system.IsCore && !system.Populated) return;
        var table = game.Definitions.Tables[system.IsCore ? "SYFCCRTB" : "SYFCRMTB"];
        int multiplier = game.Params.General((uint)(system.IsCore ? 7766 : 7767));
        string site = system.IsCore ? "0x559850" : "0x559a60";
        // Each unit of energy gives one try. For example, an energy of 4 means four tries, each
        // either a mine or a table lookup.
        for (int i = 0; i < system.Energy; i++)
        {
            // Mines are recounted on each pass, so the mine chance falls as mines are added: raw 3
            // with one mine gives (3 - 1) × multiplier.
            int minesAndRefineries = system.Contents.Count(
                o => o.Type == MineType && o.Owner == system.Owner);
            if (game.Random.Chance((system.RawMaterials - minesAndRefineries) * multiplier, site))
            {
                system.Add(Create(game, MineType, system.Owner));
            }
            else
            {
                // A threshold roll over the system's table; an entry of 0, or no entry, adds
                // nothing, but the roll has still been used.
                TableEntry? entry = TableLookup.Threshold(table, game.Random.Roll(100, site));
                if (entry is { Value: not 0 }) system.Add(Create(game, (uint)entry.Value.Value, system.Owner));
            }
        }
    }

    /// <summary>0x5179fd / 0x5184f3 — the HQ and Coruscant fixed seeds.</summary>
    private static void FixedFacilities(GameState game)
    {
        // Seeds the HQ and Coruscant from their fixed tables, then raises energy and raw materials
        // when needed so they are at least as large as the facilities and mines the seeds placed.
        Params p = game.Params;
        StarSystem hq = game.HeadquartersSystem;
        StarSystem cor = game.System(CoruscantRef);
        ApplySeedRange(game, "FACLHQTB", p.General(5140), p.General(5141), hq);
        ApplySeedRange(game, "FACLCRTB", p.General(5142), p.General(5143), cor);
        foreach (StarSystem system in new[] { hq, cor })
        {
            // Only facilities owned by the system's owner count toward energy, while every mine
            // counts toward raw materials, whatever its owner.
            int facilities = system.Contents.Count(o => Family.IsFacility(o.Type) && o.Owner == system.Owner);
            if (system.Energy < facilities) system.Energy = facilities;
            int minesAndRefineries = system.Contents.Count(o => o.Type == MineType);
            if (system.RawMaterials < minesAndRefineries) system.RawMaterials = minesAndRefineries;
        }
    }

    /// <summary>
    /// Applies every seed entry whose key falls in lo..hi. The threshold lookup can return a lower
    /// entry, so the key check makes sure each entry is applied once, at its own key. If lo &gt;
    /// hi, nothing is applied.
    /// </summary>
    private static void ApplySeedRange(GameState game, string table, int lo, int hi, GameObject target)
    {
        List<SeedFamilyTableEntry> entries = game.Definitions.SeedFamilies[table];
        for (int key = lo; key <= hi; key++)
        {
            SeedFamilyTableEntry? entry = TableLookup.Threshold(entries, e => e.Key, key);
            if (entry is not null && entry.Key == key) ApplySeed(game, entry, target);
        }
    }

    /// <summary>
    /// For each copy, a non-zero first item becomes a new host inside the target, and the other
    /// items go inside that host. A zero first item puts them straight into the target. With 2
    /// copies, for example, you get two separate hosts, each with its own items.
    /// </summary>
    private static void ApplySeed(GameState game, SeedFamilyTableEntry entry, GameObject target)
    {
        for (int copy = 0; copy < entry.Copies; copy++)
        {
            GameObject host = entry.Items[0].Ref is { Value: not 0u } first
                ? target.Add(Create(game, first.Value, target.Owner))
                : target;
            foreach (SeedItem item in entry.Items.Skip(1))
                host.Add(Create(game, item.Ref.Value, target.Owner));
        }
    }

    // ── 0x56feba — CreateObject(type, owner) ───────────
    private static GameObject Create(GameState game, uint type, Owner owner)
    {
        // Builds the object, then gives it an owner and registers it; Instantiate leaves these
        // undone so callers can do them themselves.
        GameObject created = Instantiate(game, type);
        created.Owner = owner;
        game.Register(created);
        // Mines and refineries start with capacity 50; those owned by a side also go into the
        // Waiting state, while neutral ones stay as created.
        if (created is Facility f && f.IsMineOrRefinery)
        {
            f.Capacity = 50;
            if (owner is Owner.Alliance or Owner.Empire) Economy.SetState(game, f, FacilityState.Waiting);
        }
        return created;
    }

    /// <summary>Object construction, without ownership or registration.</summary>
    internal static GameObject Instantiate(GameState game, uint type)
    {
        // This single type gets the fixed id 5 and does not take an id from NextId.
        if (type == 0x20000001u) return new GameObject(type, Owner.Neutral, 5u);
        // Types are chosen by family range: 8..15 are fleets, 40..47 are facilities with a
        // processing rate, special forces are agents with rolled skills, and anything else is a
        // plain object.
        if (Family.Of(type) is >= 8 and < 16) return new Fleet(type, Owner.Neutral, game.NextId());
        if (Family.Of(type) is >= 40 and < 48)
        {
            // A facility type without a definition makes First throw, and one with no rate throws
            // the error below.
            uint rate = game.Definitions.Facilities.First(f => f.Common.Ref == type).ProcessingRate
                ?? throw new InvalidDataException($"Facility {type:X8} has no ProcessingRate.");
            var facility = new Facility(type, Owner.Neutral, game.NextId(), (int)rate);
            // The rate is for the creation of units; mines and refineries
            // produce continuously and keep the base observable's cycle.
            if (!facility.IsMineOrRefinery) facility.CycleLength = facility.ProcessingRate;
            return facility;
        }
        // Every branch except the first takes exactly one id from NextId.
        if (!Family.IsSpecialForce(type)) return new GameObject(type, Owner.Neutral, game.NextId());

        var force = new Agent(type, Owner.Neutral, game.NextId());
        // Skill rolls happen when the object is built, so every special-force creation uses up
        // eight draws.
        RollSkills(game, force, game.Definitions.SpecialForces.First(s => s.Common.Ref == type).Skills);
        return force;
    }

    // ── 0x55d659 — starting units ──────────────────────
    private static void StartingUnits(GameState game)
    {
        // Gives disloyal systems owned by a side garrison armies based on their support shortfall.
        // It then applies the fixed seed tables for Yavin, the HQ, Coruscant and the two starting
        // fleets, and finally the budget-driven units for each side.
        Params p = game.Params;
        int threshold = p.General(7761), step = -p.General(7762);
        foreach (StarSystem system in game.Systems.Where(s => s.Disloyal && s.Owner is Owner.Alliance or Owner.Empire))
        {
            int support = system.SupportFor(system.Owner);
            // Systems whose support is already at or above the threshold get no armies.
            if (support >= threshold) continue;
            uint type = system.Owner == Owner.Alliance ? Refs.AllianceArmy : Refs.EmpireArmy;
            // The army count is the support shortfall divided by step, rounded up by CeilDiv; step
            // is the negated general parameter.
            for (int n = GameMath.CeilDiv(threshold - support, step); n > 0; n--)
                system.Add(game.Register(new GameObject(type, system.Owner, game.NextId())));
        }

        StarSystem all = game.System(YavinRef), hq = game.HeadquartersSystem,
                   cor = game.System(CoruscantRef);
        ApplySeedRange(game, "CMUNYVTB", p.General(5130), p.General(5131), all);
        ApplySeedRange(game, "CMUNHQTB", p.General(5132), p.General(5133), hq);
        ApplySeedRange(game, "CMUNCRTB", p.General(5134), p.General(5135), cor);
        // The Alliance fleet starts at Yavin or at the HQ, decided by one chance roll; the Empire
        // fleet always starts at Coruscant.
        StarSystem fleetSystem = game.Random.Chance(p.General(5129), "0x55d500") ? all : hq;
        ApplySeedRange(game, "CMUNAFTB", p.General(5136), p.General(5137),
            NewFleet(game, fleetSystem, Owner.Alliance));
        ApplySeedRange(game, "CMUNEFTB", p.General(5138), p.General(5139),
            NewFleet(game, cor, Owner.Empire));
        BudgetedUnits(game, Owner.Alliance, "CMUNALTB", "0x55d730");
        BudgetedUnits(game, Owner.Empire, "CMUNEMTB", "0x55d780");
    }

    /// <summary>
    /// Creates a registered, real fleet for the owner inside the system and returns it, so seed
    /// items can be put inside it.
    /// </summary>
    private static GameObject NewFleet(GameState game, StarSystem system, Owner owner) =>
        system.Add(game.Register(new Fleet(Refs.Fleet, owner, game.NextId()) { Real = true }));

    /// <summary>
    /// Keeps drawing seed entries for a side and placing them until their maintenance goes past the
    /// side's budget, a percentage of its spare maintenance chosen by galaxy size.
    /// </summary>
    private static void BudgetedUnits(GameState game, Owner side, string table, string site)
    {
        List<SeedFamilyTableEntry> entries = game.Definitions.SeedFamilies[table];
        SideState sideState = game.Sides[side];
        int maintenanceTarget = GameMath.Pct(
            sideState.MaintenanceCapacity - sideState.MaintenanceAllocated,
            game.Params.Side((uint)(5168 + game.Settings.GalaxySize - 1), side));
        while (true)
        {
            SeedFamilyTableEntry entry = TableLookup.Threshold(entries, e => e.Key,
                                                                game.Random.Between(1, 100, site))!;
            // The cost of an entry is its copies times the sum of its items' maintenance: for
            // example, 2 copies of items costing 3 and 4 cost 14.
            int maintenance = (int)entry.Copies * entry.Items.Sum(i => game.MaintenanceCost(i.Ref.Value));
            maintenanceTarget -= maintenance;
            // The entry that goes past the budget is not created; the loop stops before placing
            // it.
            if (maintenanceTarget < 0) return;
            if (maintenance <= 0) throw new InvalidDataException($"{table} entry {entry.Id} costs nothing; the budget loop would not end.");

            List<StarSystem> playable = game.SystemsOf(side).ToList();
            // Each entry goes to a random system of that side; the system list is built again
            // every pass.
            StarSystem system = playable[game.Random.Roll(playable.Count - 1, "0x51b1f0")];
            GameObject host = system;
            // An entry led by a capital ship joins a fleet of that side in the system that already
            // holds one; if there is none, a new fleet is made.
            if (entry.Items[0].Ref is { Value: not 0u } leader && Family.IsCapitalShip(leader.Value))
                host = system.Contents.FirstOrDefault(
                           o => Family.Of(o.Type) == 8 && o.Owner == side
                             && o.Contents.Any(c => Family.IsCapitalShip(c.Type)))
                    ?? NewFleet(game, system, side);
            ApplySeed(game, entry, host);
        }
    }

    // ── 0x56329b / 0x5635a5 — CreateCharacters + PerformInitialCharacterActions ──
    private static Character Unplaced(Character c)
    {
        // Clears a new character's flags, so it counts as unplaced until Place sets its setup
        // flags.
        c.ClearFlags();
        return c;
    }

    /// <summary>
    /// Creates characters for major and then minor records, skipping any tied to both sides or
    /// neither. It then places the fixed Empire characters and Empire minors first, and the
    /// Alliance ones after, which fixes the order of draws.
    /// </summary>
    private static void Characters(GameState game)
    {
        foreach (CharacterRecord record in game.Definitions.MajorCharacters
                 .OrderBy(c => c.Common.Index).Concat(
                     game.Definitions.MinorCharacters.OrderBy(c => c.Common.Index)))
        {
            Owner side = (record.Alliance != 0, record.Empire != 0) switch
            {
                (true, false) => Owner.Alliance,
                (false, true) => Owner.Empire,
                _ => Owner.None,
            };
            if (side != Owner.None) game.Characters.Add(Unplaced(new Character(record, side)));
        }

        Params p = game.Params;
        // The minor-character count parameter depends on galaxy size: size 1 uses 5120 and size 3
        // uses 5122.
        uint hook = (uint)(5120 + game.Settings.GalaxySize - 1);
        StarSystem cor = game.System(CoruscantRef), all = game.System(YavinRef);
        Place(game, Find(game, Refs.Palpatine), cor);
        Place(game, Find(game, Refs.Vader), RandomLocation(game, Owner.Empire));
        foreach (uint id in new uint[] { 896, 897, 898, 899, 908 })
            Place(game, Find(game, SdRef.Make(56u, id)), RandomLocation(game, Owner.Empire));
        for (int n = p.Side(hook, Owner.Empire); n > 0; n--) PlaceRandomMinor(game, Owner.Empire);

        // The Alliance's fixed characters go to the HQ and Yavin without any location roll.
        Place(game, Find(game, 0x30000240u), game.HeadquartersSystem);
        foreach (uint id in new uint[] { 0x32000242u, 0x31000241u, 0x33000243u,
                                          0x38000343u, 0x38000344u, 0x38000341u })
            Place(game, Find(game, id), all);
        for (int n = p.Side(hook, Owner.Alliance); n > 0; n--) PlaceRandomMinor(game, Owner.Alliance);
    }

    /// <summary>
    /// First throws if the character was not created, for example when its record gave it no single
    /// side.
    /// </summary>
    private static Character Find(GameState game, uint sdRef) =>
        game.Characters.First(c => c.Type == sdRef);

    /// <summary>
    /// Draws one index over the side's systems followed by its usable fleets; an index landing on a
    /// fleet then picks one of that fleet's capital ships as the location.
    /// </summary>
    private static GameObject RandomLocation(GameState game, Owner side)
    {
        List<StarSystem> systems = game.SystemsOf(side).ToList();
        List<Fleet> fleets = game.FleetsOf(side).Where(f => f.Usable).ToList();
        // With 5 systems and 2 fleets, for example, the roll covers 0..6; 5 and 6 pick a fleet.
        int index = game.Random.Roll(systems.Count + fleets.Count - 1, "0x562710");
        if (index < systems.Count) return systems[index];
        List<GameObject> capitals = fleets[index - systems.Count].Contents
                                          .Where(o => Family.IsCapitalShip(o.Type)).ToList();
        return capitals[game.Random.Roll(capitals.Count - 1, "0x562710")];
    }

    private static void PlaceRandomMinor(GameState game, Owner side)
    {
        // The location is drawn before the pool is checked, so the draw is used up even when no
        // minor is left to place.
        GameObject location = RandomLocation(game, side);
        // Unplaced characters of that side whose family is 56..59 make up the pool.
        List<Character> pool = game.Characters.Where(c => c.Owner == side && !c.Placed
                                                       && Family.Of(c.Type) is >= 56 and < 60).ToList();
        if (pool.Count == 0) return;
        Place(game, pool[game.Random.Roll(pool.Count - 1, "0x55fc80")], location);
        // A pool of one is empty after this placement, so the side is marked as done recruiting.
        if (pool.Count == 1) game.Sides[side].RecruitmentDone = true;
    }

    /// <summary>
    /// Puts a character at a location, marks it placed, rolls its stats and then updates its Force
    /// and healing state. Those updates come after the stat roll so they use the rolled values.
    /// </summary>
    private static void Place(GameState game, Character character, GameObject location)
    {
        location.Add(character);
        character.SetSetupFlags();
        StatRoll(game, character);
        TimerCatalogue.RecomputeForceActive(game, character);
        Prisoners.RecomputeCanHeal(game, character);
    }

    internal static void StatRoll(GameState game, Character character)
    {
        CharacterRecord record = character.Definition;
        RollSkills(game, character, record.Skills);
        character.KnownJedi = record.IsKnownJedi != 0;
        // The roll is taken for every character.
        character.JediPotential = game.Random.Chance((int)record.JediProbability, "0x4f11f0");
        // A Force rank is only rolled when the character has none yet, is a known Jedi and passed
        // the potential roll.
        if (character.ForceRank == 0 && character.KnownJedi && character.JediPotential)
        {
            character.ForceRank = (int)record.JediLevel.Base
                                + game.Random.Roll((int)record.JediLevel.Variance, "0x4eee60");
            Prisoners.ForceChanged(game, character);
        }
    }

    private static void RollSkills(GameState game, Agent agent, Skills skills)
    {
        // Skills are rolled in this fixed order into Skills[0..7], so the index of each skill in
        // the agent's array and the order of draws both follow this list.
        var order = new[] { skills.Diplomacy, skills.Espionage, skills.ShipDesign, skills.TroopTraining,
                            skills.FacilityDesign, skills.Combat, skills.Leadership, skills.Loyalty };
        for (int i = 0; i < order.Length; i++)
            agent.Skills[i] = (int)order[i].Base + game.Random.Roll((int)order[i].Variance, "0x535e40");
    }

    private static void RegisterFacilities(GameState game)
    {
        // Facilities are reported in key order so that state-change handling, and whatever it sets
        // off, runs in a fixed order.
        foreach (Facility f in game.Facilities.OrderBy(f => f.Key))
            Economy.OnStateChanged(game, f, f.State);
    }

    // ── 0x55c835 — Systems_Prepare for every system ────
    private static void ProductionModifiers(GameState game)
    {
        // Works out each system's derived values one system at a time. Each system's steps all
        // finish before the next system starts, so any step that looks at other systems sees the
        // ones before it already updated.
        foreach (StarSystem system in game.Systems)
        {
            Systems.UpdateUsedEnergy(system);
            Systems.UpdateUsedRaw(system);
            Economy.UpdateSmuggling(game, system);
            Systems.UpdateProductionModifier(game, system);
            Combat.UpdateWithdrawPercent(game, system);
            Systems.StoreControl(game, system, Systems.Control(game, system));
            system.GarrisonRequirement = Systems.Requirement(game, system);
            system.GarrisonSurplus = Systems.Surplus(system);
            Systems.RecomputeUprising(game, system);
            Economy.UpdateGarrison(game, system);
            Systems.RecomputeSuppressing(game, system);
            Fleets.Upkeep(game, system);
            Repair.SetCombatUnitFastRepair(game, system, Repair.ShipyardActive(system));
            Repair.RefreshSystem(game, system);
        }
    }

    /// <summary>
    /// The five core groups in the order they are filled (loyal Alliance, disloyal Alliance, loyal
    /// Empire, disloyal Empire, neutral), the rest of the rim, and the chosen headquarters.
    /// </summary>
    private sealed record Lists(List<SystemRecord> A, List<SystemRecord> B, List<SystemRecord> C,
                                List<SystemRecord> D, List<SystemRecord> E, List<SystemRecord> Rim,
                                SystemRecord Hq);
}
