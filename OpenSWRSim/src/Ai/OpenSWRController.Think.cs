/*
 * Runs one computer-controlled side's daily turn. Think first drops expired memory, then builds a
 * Known view of the game and runs garrison, defence, production, optional bombard and rim-drop
 * steps, attack, carriers, hunting and assignment in sequence. All these steps share one used set,
 * so an object ordered by an earlier step is passed over by later ones. Orders go through Issue,
 * which allows ten per day, consults a guard and a five-day cache of rejected commands, and logs
 * troop moves under the current step label. Afterwards OwnerChanges compares owned systems with
 * the previous call to record losses, landings and support gains, and to send taunts to a human
 * opponent.
 */
using System.Collections.Immutable;
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim.Ai;


public sealed partial class OpenSWRController : Controller
{
    private readonly SortedSet<uint> _foiledTargets = new();
    private readonly SortedSet<uint> _plannedAt = new();
    private readonly List<Pivot> _pivots = new();
    private readonly List<AttackGroup> _groups = new();
    private readonly SortedDictionary<uint, (int, int)> _lost = new();
    private readonly SortedDictionary<uint, int> _bombarded = new();
    private readonly SortedDictionary<uint, int> _supportGains = new();
    /// <summary>
    /// Keyed by a pair of refs; the value is the day stored, and Think drops an entry once it is 30
    /// days old.
    /// </summary>
    private readonly SortedDictionary<(uint, uint), int> _foiled = new();
    private readonly SortedDictionary<uint, (int, int)> _experience = new();
    private readonly SortedSet<uint> _succeeding = new();
    private readonly SortedSet<uint> _counted = new();
    private readonly SortedDictionary<uint, List<int>> _kindFoils = new();
    private readonly SortedDictionary<uint, int> _paused = new();
    /// <summary>
    /// Item1 is a day; Think drops the mark 60 days after it.
    /// </summary>
    private readonly SortedDictionary<uint, (int, int)> _foilMarks = new();
    private readonly SortedDictionary<uint, int> _passed = new();
    /// <summary>
    /// Keyed by KeyOf; the value is the day the refusal expires, not the day it was made.
    /// </summary>
    private readonly SortedDictionary<(int, uint, uint, uint), int> _refused = new();

    public ImmutableHashSet<Feature> Features { get; set; } = DefaultFeatures;

    /// <summary>
    /// One use counter per taunt occasion, so repeated taunts for the same occasion move through
    /// its lines.
    /// </summary>
    private readonly int[] _taunts = new int[OpenSWRTaunts.Keys.Length];
    private SortedSet<uint> _enemyHeld = new();
    /// <summary>
    /// Label written into TroopMoveLog, so a logged troop move shows which phase of Think ordered
    /// it.
    /// </summary>
    private string _step = "other";

    internal TroopNeeds Need { get; private set; } = TroopNeeds.None;

    public double YardRatio { get; set; } = 0.75;

    internal ProductionPlan CurrentPlan { get; private set; }
        = new ProductionPlan("expansion", 0, 0, 0, 0, 0);

    private string _buildFail = "";
    private readonly Dictionary<Agent, uint> _reserved = new();
    private readonly Dictionary<uint, int> _values = new();
    private readonly HashSet<uint> _high = new();
    private readonly Dictionary<uint, int> _previousValues = new();
    private readonly List<int> _landings = new();
    private string _rolesKey = "";
    private readonly SortedDictionary<uint, int> _lastTrial = new();
    private readonly SortedDictionary<uint, int> _passDay = new();
    private readonly List<StarSystem> _lookFirst = new();
    private readonly SortedDictionary<uint, int> _seen = new();
    private readonly SortedDictionary<uint, int> _lowSince = new();
    private readonly SortedDictionary<uint, int> _hqCandidates = new();

    public List<(uint, int)> TrackGaps { get; } = new();

    private readonly SortedDictionary<uint, int> _lostSince = new();
    private readonly SortedDictionary<uint, int> _huntSpies = new();

    public double HuntGate { get; set; } = 0.25;

    private readonly SortedDictionary<uint, uint> _huntWait = new();

    public List<(int Day, uint System, double Estimate, int Target, bool Failed)> HuntEstimates { get; } = new();

    private readonly HashSet<(uint, uint)> _siegeJoined = new();

    public List<(int Day, int Target, int Bombard)> SiegeLaunches { get; } = new();

    private readonly Dictionary<(uint Target, int Side, int Bombard), SpacePrediction> _spaceCache = new();

    private readonly Dictionary<(uint Target, int Side, int Bombard), double> _groundCache = new();

    private int _cacheDay = -1;

    private readonly Dictionary<uint, (int Since, int Strength, int Troops, List<(int Day, int Size)> Fleets)> _threatSeen = new();

    public List<uint> RimDropped { get; } = new();

    private readonly SortedDictionary<uint, int> _idleSince = new();
    private readonly SortedDictionary<int, List<int>> _enemyStrengths = new();
    private readonly SortedDictionary<uint, int> _orbitWait = new();

    public List<AssaultLanding> OwnLandings { get; } = new();

    private readonly SortedDictionary<uint, int> _watched = new();

    internal Dictionary<StarSystem, Incoming> Incomings { get; private set; } = new();

    public OpenSWRController(Owner side) : base(side)
    {
    }

    public override int Kind => 4;

    public System.Func<OpenSWR.Data.Dat.SdCommon, string> Names { get; set; }

    public OpenSWRTaunts Taunts { get; set; }

    /// <summary>
    /// Orders issued today; DayDue resets it to zero, and Room caps it at ten.
    /// </summary>
    public int Issued { get; private set; }

    public int Decided { get; private set; }

    public int Refusals => _refused.Count;

    public List<(Command, OrderResult)> IssueTrace { get; set; }

    private Owner Enemy => Side == Owner.Alliance ? Owner.Empire : Owner.Alliance;

    protected override void Start(GameState game)
    {
    }

    internal override void DayDue() => Issued = 0;

    /// <summary>
    /// Takes a comma-separated, case-insensitive list. "all" and "doctrine" add whole groups, and
    /// any other token must name a defined Feature. A single unknown token makes the whole result
    /// null rather than being skipped. An empty string, or one holding only commas, gives the empty
    /// set. For example, "all, Watch" gives AllFeatures plus Watch.
    /// </summary>
    public static ImmutableHashSet<Feature> ParseFeatures(string list)
    {
        if (list.Equals("none", StringComparison.OrdinalIgnoreCase))
            return ImmutableHashSet.Create<Feature>();
        var set = ImmutableHashSet<Feature>.Empty;
        foreach (var token in list.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0))
        {
            if (token.Equals("all", StringComparison.OrdinalIgnoreCase))
                set = set.Union(AllFeatures);
            else if (token.Equals("doctrine", StringComparison.OrdinalIgnoreCase))
                set = set.Union(Doctrine);
            else if (Enum.TryParse<Feature>(token, true, out var v) && Enum.IsDefined(v)
                     && !int.TryParse(token, out _))
                set = set.Add(v);
            else
                return null;
        }
        return set;
    }

    private bool On(Feature f) => Features.Contains(f);

    internal override void Think(GameState game)
    {
        // Decided is stamped before any work, so a second call on the same day returns at once.
        if (game.Day == Decided || game.GameOver) return;
        Decided = game.Day;
        // A refusal stored on day 12 expires on day 17 and is removed from that day onward.
        foreach (var c in _refused.Where(e => e.Value <= game.Day).Select(e => e.Key).ToList())
            _refused.Remove(c);
        foreach (var t in _foiled.Where(e => game.Day - e.Value >= 30).Select(e => e.Key).ToList()) _foiled.Remove(t);
        foreach (var s in _foilMarks.Where(e => game.Day - e.Value.Item1 >= 60).Select(e => e.Key).ToList())
            _foilMarks.Remove(s);
        PruneGate(game.Day);
        // Every step below reads this single snapshot of what this side can see.
        var k = new Known(game, Side);
        var used = new HashSet<GameObject>();

        RefreshValues(game);
        foreach (var t in _watched.Where(e => game.Day - e.Value >= 15).Select(e => e.Key).ToList())
            _watched.Remove(t);
        if (On(Feature.Watch)) RefreshIncoming(game, k);
        // Need must be computed before Garrisons and Defence, because Keep reads Need.Defend.
        Need = TroopNeed(game, k);
        _step = "garrison";
        var defenseNeeds = Garrisons(game, k, used);
        _step = "defence";
        if (On(Feature.Watch)) HoldOrEvacuate(game, k, used);
        var threats = Defence(game, k, used);
        WatchThreats(game, k);
        _step = "other";
        var sectors = Sectors(game);
        Production(game, k, used, defenseNeeds, sectors);
        if (On(Feature.Bombard)) Bombard(game, k, used);
        if (RimFirsting) RimDrops(game, k, used);
        _step = "attack loading";
        Attack(game, k, used, threats, sectors);
        _step = "other";
        if (On(Feature.Fighters)) Carriers(game, used, threats);
        if (Hunting)
        {
            UpdateHqSearch(game, k);
            TrackHunt(game, k);
        }
        Assign(game, k, sectors, used);
        if (Probe != null) ClassifyIdle(game, used);
        OwnerChanges(game, k);
        Arrivals(game);
    }

    /// <summary>
    /// Returns only 0 or 10000. The battle is remembered for BattleDone when this side has strength
    /// there or owns the system. Without a predict feature, raw strength decides and a tie gives 0.
    /// With one, 0 needs a win chance of at least one half, or predicted enemy losses at least 1.5
    /// times our own: for example, 6 enemy losses against 4 of our own gives 0.
    /// </summary>
    internal override double BattleFloat(GameState game, StarSystem s)
    {
        var k = new Known(game, Side);
        var us = k.Strength(s, Side);
        if (us > 0 || s.Owner == Side) _battle = (game, s);
        if (!On(Feature.Predict) && !On(Feature.PredictBattle)) return us >= k.Strength(s, Enemy) ? 0 : 10000;
        var p = PredictSpace(game, k, s, s.Contents.OfType<Fleet>().Where(f => f.Owner == Side && f.Usable), k.Fleets(s, Enemy));
        return p.Win >= .5 || p.EnemyLost >= 1.5 * p.OwnLost ? 0 : 10000;
    }

    internal override void BattleDone()
    {
        // Clears _battle, so each remembered battle produces at most one taunt.
        if (_battle is not (var game, var s)) return;
        _battle = null;
        if (s.BattleWon == Side) Taunt(game, OpenSWRTaunts.Occasion.BattleWon, s);
        else if (s.BattleWon == Enemy) Taunt(game, OpenSWRTaunts.Occasion.BattleLost, s);
    }

    /// <summary>
    /// On the first call _owned is null, so nothing is reported and only the baseline is stored.
    /// Losses count only when this side's knowledge shows the system not destroyed and held by the
    /// enemy. Gains count only for systems the enemy held at the previous call.
    /// </summary>
    internal void OwnerChanges(GameState game, Known k = null)
    {
        var owned = new SortedSet<uint>(Own(game).Select(s => s.Ref));
        if (_owned is not null)
        {
            foreach (var r in _owned.Except(owned))
            {
                var s = game.Systems.First(s => s.Ref == r);
                var seen = Knowledge.See(game, s, Side);
                if (!seen.Destroyed && seen.Owner == Enemy)
                {
                    MarkLost(s, game.Day);
                    RecordAssaultSeen(game, k, s);
                    int troops;
                    // A landing is recorded only when Known was passed in and enemy troops are
                    // seen there.
                    if (On(Feature.Experience) && k is not null
                        && (troops = EnemyTroops(k, s)) > 0)
                        RecordLanding(troops);
                    Taunt(game, OpenSWRTaunts.Occasion.SystemLost, s);
                }
            }
            if (On(Feature.Cascade))
                RecordSupportGains(game, owned.Except(_owned).Where(_enemyHeld.Contains));
            foreach (var s in owned.Except(_owned).Where(_enemyHeld.Contains))
                Taunt(game, OpenSWRTaunts.Occasion.SystemTaken, game.Systems.First(s2 => s2.Ref == s));
        }
        _owned = owned;
        var held = new SortedSet<uint>();
        // Read from true ownership, not from this side's knowledge, for use at the next call's
        // gain check.
        foreach (var s in game.Systems.Where(s => s.Owner == Enemy && !s.Destroyed)) held.Add(s.Ref);
        _enemyHeld = held;
    }

    /// <summary>
    /// Systems taken from the enemy, by the day taken; a gain older than <see cref="CascadeDays"/> is let go.
    /// </summary>
    private void RecordSupportGains(GameState game, IEnumerable<uint> taken)
    {
        // Old gains are pruned only when this runs, that is, when the Cascade feature is on.
        foreach (var r in _supportGains.Where(e => game.Day - e.Value >= CascadeDays).Select(e => e.Key).ToList()) _supportGains.Remove(r);
        foreach (var r in taken) _supportGains[r] = game.Day;
    }

    private void Arrivals(GameState game)
    {
        // Clears the pending launch and taunts once an own fleet is sitting at the launch system
        // rather than moving.
        if (_launchedAt is not { } r) return;
        var at = game.Systems.First(s => s.Ref == r);
        if (at == null) return;
        if (!Fleets(game).Any(f => f.Container == at && !f.Enroute)) return;
        _launchedAt = null;
        Taunt(game, OpenSWRTaunts.Occasion.AttackLaunched, at);
    }

    private void Taunt(GameState game, OpenSWRTaunts.Occasion occasion, StarSystem s)
    {
        var lines = Taunts?.Lines(occasion);
        if (lines is not { Count: > 0 }) return;
        // Taunts are sent only to a human opponent, at most once per 10 days across all occasions.
        if (!game.Controllers.TryGetValue(Enemy, out var them) || them is not HumanController) return;
        if (_lastTaunt is { } last && game.Day - last < 10) return;
        var line = lines[(int)((uint)(game.Settings.Seed + _taunts[(int)occasion]++) % (uint)lines.Count)];
        _lastTaunt = game.Day;
        // The system's name and Subject are shown only if the enemy can see the system; otherwise
        // the text reads "that system" and Subject is 0.
        var visible = ScreenViews.Sees(s, Enemy);
        var message = new GameMessage { Day = game.Day, Category = 32, Kind = 3 };
        message.Text = line.Replace("{system}",
            visible ? Names?.Invoke(s.Definition.Common) ?? "that system" : "that system");
        message.Subject = visible ? s.Ref : 0u;
        message.New = true;
        Messages.Post(game, message);
    }

    /// <summary>
    /// Commands with equal keys share one refusal. A command with several targets is keyed by its
    /// target count, offset from int.MinValue so it stays apart from field values. MissionCreate is
    /// keyed by its third field, and other commands by their first field, or 0.
    /// </summary>
    private static (int, uint, uint, uint) KeyOf(Command c) =>
        (c.Type,
         c.Targets.Count > 0 ? c.Targets[0].Item1.Ref : 0u,
         c.ArgRef?.Ref ?? 0u,
         c.Targets.Count > 1 ? (uint)(int.MinValue + c.Targets.Count)
             : c.Type == CommandType.MissionCreate ? c.Fields[2] : c.Fields.FirstOrDefault());

    internal bool Refused(Command c) => _refused.ContainsKey(KeyOf(c));

    private bool Valid(GameState game, Command c)
    {
        var key = KeyOf(c);
        if (_refused.ContainsKey(key)) return false;
        var result = Orders.Validate(game, c);
        if (result.Success) return true;
        IssueTrace?.Add((c, result));
        // Validity is not rechecked for five days; an identical command inside that window fails
        // straight from the cache.
        _refused[key] = game.Day + 5;
        return false;
    }

    private bool Room => Issued < 10;

    internal bool Issue(GameState game, Command c, HashSet<GameObject> used)
    {
        // The daily cap is checked first, then the guard, then validation; a failure at any point
        // leaves used and Issued unchanged.
        if (!Room || GuardRefuses(game, c) || !Valid(game, c)) return false;
        IssueTrace?.Add((c, OrderResult.Ok));
        if (TroopMoveLog != null && c.Type == CommandType.Move)
        {
            foreach (var (o, _) in c.Targets)
                if (Family.IsTroop(o.Type) && Missions.Location(o) is StarSystem at)
                    TroopMoveLog.Add(new TroopMove(game.Day, o.Ref, at.Ref, _step));
        }
        Append(c);
        Issued++;
        // Targets and decoys are both marked used, so no later step in Think reorders them.
        foreach (var (o, _) in c.Targets) used.Add(o);
        foreach (var o in c.Decoys) used.Add(o);
        return true;
    }

    private static Command Move(Owner side, GameObject o, GameObject to) =>
        new Command(CommandType.Move, side) { Targets = [(o, 0)], ArgRef = to };

    public List<TroopMove> TroopMoveLog { get; set; }

    private List<StarSystem> Own(GameState game) =>
        game.Systems.Where(s => s.Owner == Side && !s.Destroyed).OrderBy(s => s.Key).ToList();

    private IEnumerable<Fleet> Fleets(GameState game) =>
        game.Systems.SelectMany(s => s.Contents.OfType<Fleet>()).Where(f => f.Owner == Side && f.Existing);

    /// <summary>
    /// A fleet counts as idle only if it is unused, usable, stopped in a system, holds an existing
    /// capital ship and can move.
    /// </summary>
    private bool Idle(GameState game, Fleet f, HashSet<GameObject> used) =>
        !used.Contains(f) && f.Usable && !f.Enroute && f.Container is StarSystem
        && f.Contents.Any(x => Family.IsCapitalShip(x.Type) && x.Existing)
        && Orders.Speed(game, f) > 0;

    private static bool OwnTroop(GameObject x, Owner side) =>
        Family.IsTroop(x.Type) && x.Owner == side && x.Existing;

    /// <summary>
    /// Keeps the larger of the base garrison and any defence need. For example, a garrison of 1
    /// with a defend need of 3 keeps 3.
    /// </summary>
    private int Keep(StarSystem s) => Math.Max(Garrison(s), Need.Defend.GetValueOrDefault(s));

    /// <summary>
    /// A populated system needs 1 troop, or at least its requirement when at risk. An unpopulated
    /// system needs 1 only under rim-first and outside a core sector.
    /// </summary>
    private int Garrison(StarSystem s) =>
        s.Populated ? (AtRisk(s) ? Math.Max(1, s.GarrisonRequirement) : 1)
        : !RimFirsting || s.Sector.IsCore ? 0 : 1;

    private int EnemyTroops(Known k, StarSystem s) =>
        k.Contents(s).Count(v => v.Owner == Enemy && v.In(16u, 20u));

    /// <summary>
    /// With 0 enemy troops the result is 2; with 3, it is ceil(4.5) + 1 = 6.
    /// </summary>
    internal int AttackTroopsFor(Known k, StarSystem target) =>
        Math.Max(2, (int)Math.Ceiling(1.5 * EnemyTroops(k, target)) + 1);

    /// <summary>
    /// Total equals the garrisons of populated owned systems, plus any guard amount above a
    /// system's garrison, plus the troops for every attack target. For example, two safe populated
    /// systems (2), a guard of 4 over a garrison of 1 (3) and one target needing 6 give 11.
    /// </summary>
    internal TroopNeeds TroopNeed(GameState game, Known k)
    {
        var populated = Own(game).Where(s => s.Populated).ToList();
        var (guard, defend) = Defence(game, k);
        var attack = Targets().ToDictionary(t => t, t => AttackTroopsFor(k, t));
        return new TroopNeeds(
            populated.Sum(s => Garrison(s))
            + guard.Sum(e => Math.Max(0, e.Value - Garrison(e.Key)))
            + attack.Values.Sum(),
            defend, attack);
    }

    internal int OwnTroops(GameState game) => game.Created.Count(o => OwnTroop(o, Side));

    /// <summary>
    /// At risk means populated with support below 60, or in uprising.
    /// </summary>
    private bool AtRisk(StarSystem s) =>
        s.Populated && (s.SupportFor(Side) < 60 || s.Uprising);
}
