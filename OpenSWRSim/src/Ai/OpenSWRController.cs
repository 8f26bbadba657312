using System.Collections.Immutable;
using System.Text.Json.Nodes;
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim.Ai;

/// <summary>
/// The Rebel worthy-adversary controller: attacks a declared target system, using agents to spy, sabotage,
/// incite, poison and swing BH teams, and bombarding when agents can't cover.
/// </summary>
public sealed partial class OpenSWRController : Controller
{
  /// <summary>Share of the maintenance capacity the standing agent pool is sized at</summary>
  public const double AgentPool = 0.03;
  /// <summary>Most of the maintenance capacity agents may take up</summary>
  public const double AgentShare = 0.05;
  /// <summary>A pivot this old is let go</summary>
  public const int PivotDays = 60;

  /// <summary>The mission kinds agents are trained for</summary>
  static readonly uint[] AgentKinds = [.. new[] { 82u, 84u, 86u, 87u, 90u, 93u, 104u, 105u, 106u }];

  int _decoyShort;

  internal int DecoyShort { get => _decoyShort; set => _decoyShort = value; }

  /// <summary>Most sabotage missions against a target</summary>
  public const int MaxSabotage = 2;

  /// <summary>Most inciting missions against a target</summary>
  public const int MaxIncite = 1;

  /// <summary>Most attack groups at once</summary>
  public const int MaxGroups = 3;

  public const int CounterDays = 60;

  public const int BombardDays = 5;

  public const int CascadeIncite = 3;
  public const int CascadeDays = 100;

  /// <summary>Most covert operations running at any one time</summary>
  public const int MaxCovert = 3;

  /// <summary>The covert mission kinds</summary>
  static readonly uint[] CovertKinds = [.. new[] { 85u, 83u, 110u, 104u }];

  public const int CovertRetryDays = 30;
  public const double SpecialForceValueFactor = 1.0;
  public const double MinJoinGain = 0.01;

  /// <summary>The doctrine features: how it builds, gathers, trains and defends</summary>
  public static readonly ImmutableHashSet<Feature> Doctrine =
    Enum.GetValues<Feature>().Where(x => x.ToString().StartsWith("Doctrine", StringComparison.Ordinal)).ToImmutableHashSet();

  /// <summary>Every feature there is, for a replay and the comparison of two plays</summary>
  public static readonly ImmutableHashSet<Feature> AllFeatures = Enum.GetValues<Feature>().ToImmutableHashSet();

  /// <summary>What the launcher's opponent plays with: every feature</summary>
  public static readonly ImmutableHashSet<Feature> DefaultFeatures = AllFeatures;

  /// <summary>The agent kinds whose missions are tracked by experience</summary>
  static readonly uint[] ExperienceKinds = [82u, 83u, 84u, 85u, 86u, 87u, 90u, 93u, 104u, 105u, 106u, 110u];

  /// <summary>Until this many missions of a kind have been seen, the verdict on it is the prior</summary>
  public const int ExperienceSeen = 5;

  /// <summary>The rate the first <see cref="ExperienceSeen"/> missions run at</summary>
  public const double ExperiencePrior = 0.10;
  public const int MaxTeamSmall = 3;

  static readonly uint[] TeamKinds = [.. new[] { 42u, 44u, 47u, 50u, 90u, 93u, 94u, 95u, 96u, 97u, 98u, 99u, 100u, 101u, 102u, 103u, 104u, 105u, 106u, 107u, 108u, 109u, 111u, 112u }];

  static readonly uint[] GatedKinds = [.. new[] { 82u, 83u, 84u, 85u, 87u }];

  double _bombardGap;

  /// <summary>Smallest estimated chance for a covert operation to be worth sending</summary>
  public const double MinCovertSuccess = 0.50;
  /// <summary>Smallest estimated chance for a rescue of a major character</summary>
  public const double MinMajorRescueSuccess = 0.30;

  public const int PauseFoils = 3;
  public const int PauseDays = 90;
  public const int FoilMarkDays = 60;
  public const int Budget = 10;
  public const int RefusalDays = 5;
  public const int ReachDays = 60;
  public const int SafeShare = 60;
  public const int TauntCooldownDays = 10;
  public const int TargetPatienceDays = 10;
  public const int PassDays = 30;

  (GameState, StarSystem)? _battle;
  int? _lastTaunt;
  SortedSet<uint> _owned;
  uint? _launchedAt;

  public const double DefaultYardRatio = 0.75;
  public const int MinConstructionYards = 2;

  /// <summary>Enemy agents it assumes stand guard when it knows of none in the sector</summary>
  public const int AssumedDetectors = 1;

  /// <summary>Agents one attempt sends against a reckoned enemy detector or garrison</summary>
  public const int DecoysCharacter = 2, DecoysMajor = 3;

  public const double IdleReserve = 0.25;
  public const int LandingsKept = 10;

  /// <summary>Troops for one first landing at a fresh system</summary>
  public const int FirstLanding = 4;

  public const int SquadronsPerScreen = 5;

  Dictionary<uint, UnitRoles> _roles;

  public const double MaxScreenShare = 0.25;

  public const int HoldShare = 30;
  public const int PacifyMax = 4;
  public const int TrialDays = 90;
  public const int UsefulDays = 90;
  public const int FreshDays = 30;
  public const int CoverDays = 60;
  public const int ScoutAgainDays = 60;
  public const int MaxScouts = 2;
  public const int RecruitBelow = 4;
  public const int ScoutUnitsWanted = 2;
  public const int MinChance = 25;
  public const int RecallChance = 15;
  public const int RecallDays = 10;
  public const int HuntAgeDays = 30;
  public const int MaxHuntSpies = 3;
  public const int MaxHunts = 2;
  public const int MaxHqSearch = 3;
  const int HuntSpyDays = 60;
  const uint MonMothma = 805306944u;

  bool _hqInit;
  StarSystem? _mothmaAt;
  int _hintDay;
  uint? _hqKnownAt;

  public const double MinHuntSuccess = 0.25;
  public const int MaxHuntDays = 20;

  StarSystem? _siege;
  uint? _lastSiege;

  public const int PredictRuns = 5;
  public const int RimDropMax = 1;

  public const int IdleDays = 10;

  public const int SwarmTroops = 4, SwarmGarrison = 2, SwarmMemoryDays = 60;

  public const int OrbitWaitDays = 10, WatchDays = 15, WatchTop = 5, MaxWatches = 2;

  public const double HoldFactor = 1.2;
  public const int WingsMin = 2;
  public const int WingsMax = 8;

  bool TeamsOn => On(Feature.Teams) || On(Feature.Agents);

  /// <summary>The agent mission kinds a special force can be sent on for <paramref name="side"/></summary>
  internal static List<uint> KindsFor(GameState game, Owner side, SpecialForceRecord f) =>
    (side == Owner.Alliance ? f.Alliance : f.Empire) == 0u || f.MissionMask == 0u
      ? new List<uint>()
      : AgentKinds.Where(kind => TypeOf(game, kind) is { } type && type.AllowsSpecialForce(f.MissionMask)).ToList();

  static int SkillFor(SpecialForceRecord f, uint kind) => kind switch
  {
    82u or 84u => (int)f.Skills.Espionage.Base,
    86u => (int)f.Skills.Leadership.Base,
    105u => (int)(f.Skills.Espionage.Base + f.Skills.Combat.Base) / 2,
    _ => (int)f.Skills.Combat.Base,
  };

  /// <summary>The special forces it can build, each with the agent kinds it can go on</summary>
  internal List<AgentType> AgentTypes(GameState game)
  {
    var buildable = Research.Buildable(game, Side, 41u).Where(r => Family.IsSpecialForce(r.Common.Ref)).Select(r => r.Common.Ref).ToHashSet();
    return game.Definitions.SpecialForces
      .Where(f => buildable.Contains(f.Common.Ref))
      .OrderBy(f => f.Common.Ref)
      .Select(f => new AgentType(f, KindsFor(game, Side, f)))
      .Where(t => t.Kinds.Count > 0)
      .ToList();
  }

  /// <summary>How many of each agent type the pool is short, within what the maintenance share still allows - spies first</summary>
  internal List<(AgentType Type, int Count)> PoolShortfall(GameState game)
  {
    var types = AgentTypes(game);
    if (types.Count == 0) return [];
    var capacity = game.Sides[Side].MaintenanceCapacity;
    var agents = SpecialForces(game);
    var spent = agents.Sum(a => game.MaintenanceCost(a.Type));
    // The room is the agent share of capacity less what standing agents already cost; the pool
    // size is the smaller share, so the gap between the two is headroom for decoys and pivots.
    // Example: capacity 200 gives room 10 less upkeep spent, and a pool of 6.
    var room = (int)(AgentShare * capacity) - spent;
    if (room <= 0) return [];
    var pool = AgentPool * capacity;
    // The weights are summed before the usefulness filter, so dropping types shrinks what the rest
    // are sized at rather than handing them the dropped share.
    var weights = types.Sum(t => t.Weight);
    if (On(Feature.PoolUseful))
    {
      var unexplored = UnexploredInReach(game, Sectors(game));
      types = types.Where(t => Useful(t, game.Day, unexplored)).ToList();
    }
    var wanted = new List<(AgentType Type, int Count)>();
    foreach (var t in types)
    {
      // Upkeep is held to at least 1 so a free type neither divides by zero nor fills without
      // bound.
      var cost = Math.Max(1, (int)t.Record.MaintenanceCost);
      // Each type gets a share of the pool in proportion to its weight, divided by its upkeep.
      // Example: pool 30, weight 1 of 3, cost 2 gives ceil(30 / 3 / 2) = 5 agents.
      var count = (int)Math.Ceiling(pool * t.Weight / weights / cost);
      // The decoys short on earlier attempts are spread over the types by the same weights and
      // rounded up, so every type with weight adds at least one while any are short.
      count += (int)Math.Ceiling((double)_decoyShort * t.Weight / weights);
      // Each pivot of a kind this type can go on reserves its whole team on top of the standing
      // pool.
      foreach (var p in _pivots.Where(p => t.Kinds.Contains(p.Kind))) count += p.Team;
      var have = agents.Count(a => a.Type == t.Record.Common.Ref);
      if (count > have) wanted.Add((t, count - have));
    }
    // Spies are filled first, then the largest gaps, with the record ref as a steady tie-break so
    // the same state always orders the same way.
    var ordered = wanted.OrderBy(x => x.Type.Espionage ? 0 : 1).ThenByDescending(x => x.Count).ThenBy(x => x.Type.Record.Common.Ref).ToList();
    var result = new List<(AgentType Type, int Count)>();
    foreach (var (type, count) in ordered)
    {
      var cost = Math.Max(1, (int)type.Record.MaintenanceCost);
      var take = Math.Min(count, room / cost);
      // The loop stops at the first type the remaining room cannot pay for even once, so a cheaper
      // type after it gets nothing this turn.
      if (take <= 0) break;
      result.Add((type, take));
      room -= take * cost;
    }
    return result;
  }

  bool TrainAgents(GameState game, ManufacturingManager m, ref int free, HashSet<GameObject> used, HashSet<uint> ordered)
  {
    var shortfall = PoolShortfall(game);
    if (shortfall.Count == 0) return false;
    // A type already ordered this turn is passed over for the next one short; when every type has
    // been ordered, the first in line is ordered again.
    var next = shortfall.FirstOrDefault(x => !ordered.Contains(x.Type.Record.Common.Ref));
    var (type, count) = next.Type is null ? shortfall[0] : next;
    var record = game.Definitions.Resolve(type.Record.Common.Ref);
    if (record is null) return false;
    // Nothing is marked ordered when the build places no units, so a later call may try the same
    // type again.
    if (Build(game, 530, m, record, count, ref free, used) <= 0) return false;
    ordered.Add(type.Record.Common.Ref);
    NoteTrained(game);
    Why(m, "ordered");
    return true;
  }

  /// <summary>How many espionage missions may run at once: one per sector in reach, twice that when idle, plus one per group and planned target</summary>
  internal int SpyBudget(GameState game, SectorMap map) =>
    IntelReach(game, map).Select(s => s.Sector).Distinct().Count() * (EspionageIdleOn(game) ? 2 : 1) + _groups.Count + _plannedAt.Count;

  /// <summary>Why no spy goes to <paramref name="target"/> now, or null when one may</summary>
  string? EspionageBlock(GameState game, StarSystem target, List<Mission> running, int sent, int budget)
  {
    // Only espionage missions at systems it does not see as its own count against the budget,
    // along with the ones sent this turn.
    var spying = running.Count(m => m.Kind == 82u && (m.TargetLocation ?? m.Objective) is StarSystem s && Knowledge.See(game, s, Side).Owner != Side) + sent;
    if (spying >= budget) return "budget";
    var days = EspionageIdleOn(game) ? 30 : 60;
    // A target seen recently enough is skipped unless it is planned or a current target, and the
    // window halves while espionage idles.
    return ViewAge(game, target) <= days && !_plannedAt.Contains(target.Ref) && !Targets().Contains(target) ? "coverdays" : null;
  }

  /// <summary>
  /// Sets characters and special forces to work, in order: stale pivots are let go and the standing ones reserve
  /// their agents, objective characters go home, hopeless missions are recalled, the hunt runs, scouts go to the
  /// nearest unexplored systems, spies to the intel targets, and then the covert operations, best first, up to
  /// <see cref="MaxCovert"/> a day.
  /// </summary>
  void Assign(GameState game, Known k, SectorMap map, HashSet<GameObject> used)
  {
    var running = game.Missions.Where(m => m.Owner == Side && m.CompletionStatus == 0 && !m.Destroyed).ToList();
    var free = game.Characters.Where(c => Free(c, used)).OrderBy(c => c.Key).ToList();
    var targeted = new HashSet<GameObject>(running.Select(m => m.Objective).OfType<GameObject>());
    var sentKinds = new List<uint>();
    var covert = 0;
    var training = false;
    EndPivots(game);
    // Each pivot holds back free special forces, up to its team, for its own target.
    _reserved.Clear();
    foreach (var p in _pivots)
      foreach (var a in FreeSpecialForces(game, used).Where(a => !_reserved.ContainsKey(a)).Take(p.Team))
        _reserved[a] = p.Target;
    if (Guarding) GuardIdle(game, free, used);
    Recall(game, k, running, used);
    var scouts = ScoutUnits(game).Where(a => FreeUnit(a, used)).ToList();
    if (Hunting) Hunt(game, k, map, free, scouts, running, targeted, used, Send);

    // Scouts: the unexplored systems nearest home first, at most MaxScouts new or running.
    var recon = TypeOf(game, 84u);
    var origin = map.Home is { } h ? Own(game).Where(x => x.Sector == h).OrderBy(x => x.Key).FirstOrDefault() : null;
    var scouting = running.Count(m => m.Kind == 84u);
    foreach (var s in game.Systems.Where(x => !Knowledge.See(game, x, Side).Explored && !targeted.Contains(x))
      .OrderBy(map.RingOf).ThenBy(x => origin is null ? 0 : Orders.Distance(origin, x)).ThenBy(x => x.Key).ToList())
    {
      string status;
      if (recon is null) status = "no recon type";
      else if (!Room) status = "room";
      else if (scouting >= MaxScouts) status = "maxscouts";
      else if (scouts.Where(a => !used.Contains(a)).Concat(free.OrderByDescending(c => Missions.Enhanced(game, c, 1)).ThenBy(c => c.Key))
        .FirstOrDefault(a => MissionEligibility.Validate(game, CommandType.MissionCreate, Side, recon.Common.Ref, [a], [], s) is null) is not { } scout)
        status = free.Count == 0 ? "no free character" : "no scout fits";
      else if (!Issue(game, new Command(CommandType.MissionCreate, Side) { Targets = [(scout, 0)], ArgRef = s, Fields = [0, 0, recon.Common.Ref] }, used)) status = "refused";
      else
      {
        status = "sent";
        scouting++;
        targeted.Add(s);
        scouts.Remove(scout);
        if (scout is Character c) free.Remove(c);
      }
      Probe?.Recon.Add((s, status));
      if (status is "room" or "maxscouts" or "no recon type") break;
    }

    // Spies: the intel targets in order, within the espionage budget.
    var budget = SpyBudget(game, map);
    var sent = 0;
    foreach (var s in IntelTargets(game, map))
    {
      var block = targeted.Contains(s) ? "running" : !Room ? "room" : EspionageBlock(game, s, running, sent, budget);
      if (block is null && !SpyAt(game, k, s, free, used)) block = "no free character";
      Probe?.Espionage.Add((s, block ?? "sent"));
      if (block is not null) continue;
      targeted.Add(s);
      RecordAge(game, "espionage", s);
      sent++;
    }
    IntelDemand = Math.Max(0, IntelTargets(game, map).Count(s => !targeted.Contains(s)) - FreeSpecialForces(game, used).Count);

    // Covert operations, ranked best first; the top ones start pivots.
    var candidates = CovertCandidates(game, k, map, free, used, targeted);
    if (JediTraining(game, free) is { } jedi) candidates.Add(jedi);
    var ranked = Rank(candidates);
    if (Hunting) ranked = HuntFirst(ranked);
    if (On(Feature.Agents)) StartPivots(game, ranked);
    Probe?.Final.AddRange(ranked);
    Send(ranked);

    void Send(IEnumerable<Covert> list)
    {
      var all = list.ToList();
      foreach (var x in all)
      {
        // Once three covert missions are sent or the side has no room left, the pass stops and
        // the rest are logged as dropped; TryAdd keeps the first reason logged for a pair.
        if (covert >= MaxCovert || !Room)
        {
          if (Probe is { } probe)
            foreach (var y in all.SkipWhile(y => !y.Equals(x))) probe.Dropped.TryAdd((y.Kind, y.Target.Ref), Room ? "MaxCovert" : "command budget");
          return;
        }
        // With the agents feature on, sabotage is capped per day counting running missions and
        // those sent this pass, and incitement by the cap for its target.
        if (On(Feature.Agents) && (x.Kind == 105u && running.Count(m => m.Kind == 105u) + sentKinds.Count(y => y == 105u) >= MaxSabotage
            || x.Kind == 86u && running.Count(m => m.Kind == 86u && m.Objective == x.Target) + sentKinds.Count(y => y == 86u) >= InciteCap(game, x.Target)))
        {
          Probe?.Dropped.TryAdd((x.Kind, x.Target.Ref), x.Kind == 105u ? "MaxSabotage" : "MaxIncite");
          continue;
        }
        if (x.Trial && !TrialOpen(x.Kind, game.Day)) continue;
        // Deferred when a training is already sent this pass, the target is already aimed at, a
        // team member is busy or a decoy already used.
        if (x.Kind == 88u && training || targeted.Contains(x.Target)
          || x.Team.Any(a => a is Character c ? !free.Contains(c) : used.Contains(a))
          || (x.Decoys ?? []).Any(used.Contains)) continue;
        var c = new Command(CommandType.MissionCreate, Side)
        {
          Targets = x.Team.Select(a => ((GameObject)a, 0)).ToList(),
          ArgRef = x.Target,
          Fields = [0u, 0u, TypeOf(game, x.Kind)!.Common.Ref],
          Decoys = (x.Decoys ?? []).Cast<GameObject>().ToList(),
        };
        if (!Issue(game, c, used)) continue;
        // Success is recorded in percent; a negative success marks no estimate.
        RecordEstimate(game, k, x.Kind, x.Target, x.Team, x.Success < 0 ? -1 : 100 * x.Success, x.Worth);
        if (x.Kind != 88u) RecordAge(game, "covert", x.Target as StarSystem ?? Knowledge.Location(game, x.Target, Side) as StarSystem);
        if (On(Feature.Agents) && _foiledTargets.Contains(x.Target.Ref)) RetryRecords?.Add(new RetryRecord(game.Day, x.Kind, x.Target.Ref, x.Decoys?.Count ?? 0));
        CountFewer(x.Kind, x.Target, x.Team, x.Decoys?.Count ?? 0);
        if (x.Trial) TrialSent(x.Kind, game.Day);
        if (Probe is { } p) p.Sent[x.Kind] = p.Sent.GetValueOrDefault(x.Kind) + 1;
        Passed(x.Kind, game.Day);
        sentKinds.Add(x.Kind);
        foreach (var y in x.Team.OfType<Character>()) free.Remove(y);
        foreach (var y in (x.Decoys ?? []).Concat(x.Team)) used.Add(y);
        targeted.Add(x.Target);
        covert++;
        if (x.Kind == 88u) training = true;
      }
    }
  }

  /// <summary>How many incitements may run against a target: more while the cascade follows up a system lately
  /// taken in its sector</summary>
  int InciteCap(GameState game, GameObject target) =>
    On(Feature.Cascade) && (target as StarSystem ?? target.System) is { } s
      && _supportGains.Keys.Any(r => FindSystem(game, r) is { } g && g.Sector == s.Sector) ? CascadeIncite : MaxIncite;

  /// <summary>
  /// The covert operations worth sending today. For each kind and each target it may go against, the free agent
  /// with the best chance leads; with teams on, more join while each adds at least <see cref="MinJoinGain"/> of the
  /// value; with agents on, decoys are added. A candidate is kept at <see cref="MinCovertSuccess"/> or better, or as a
  /// trial of a kind still short of experience.
  /// </summary>
  List<Covert> CovertCandidates(GameState game, Known k, SectorMap map, List<Character> free, HashSet<GameObject> used, ISet<GameObject> targeted)
  {
    var result = new List<Covert>();
    var median = MedianSystem(game, k);
    var reach = IntelReach(game, map);
    var enemyAt = reach.Where(s => KnownEnemyAt(k, s)).ToList();
    var own = Own(game);
    var rim = EnemyPlaces(game, k);
    // Diplomacy goes to own systems short of support, and to neutral populated ones in a power base or frontier
    // sector or rim-safe.
    IEnumerable<GameObject> TargetsOf(uint kind) => kind switch
    {
      81u => own.Where(s => s.Populated && s.SupportFor(Side) < 60).Concat(game.Systems.Where(s => k.See(s) is { Owner: Owner.Neutral, Populated: true, Destroyed: false }
        && (map.PowerBase.Contains(s.Sector) || map.Frontier.Contains(s.Sector) || RimSafe(game, s, rim)))),
      85u => On(Feature.Recruit) && RecruitLeft(game) > 0 ? own.Where(s => s.Populated) : [],
      87u => own.Where(s => s.Uprising),
      97u => game.Characters.Where(c => c.Owner == Side && c.Captured),
      98u or 99u => game.Characters.Where(c => c.Owner == Enemy && !EnemyObjective(c) && Knowledge.Location(game, c, Side) is StarSystem),
      82u or 84u or 88u => [],
      _ => enemyAt,
    };
    var pool = FreeSpecialForces(game, used).Concat(free).ToList();
    var kinds = pool.SelectMany(a => a is Character ? AgentKinds.Append(81u).Append(97u).Append(98u).Append(99u)
      : game.Definitions.SpecialForces.FirstOrDefault(f => f.Common.Ref == a.Type) is { } f ? KindsFor(game, Side, f) : []).Distinct().Order().ToList();
    var shortBy = 0;
    foreach (var kind in kinds)
    {
      if (TypeOf(game, kind) is not { } type) continue;
      foreach (var target in TargetsOf(kind).Where(t => !targeted.Contains(t)).OrderBy(t => t.Key))
      {
        if (_foiled.ContainsKey((kind, target.Ref))) { Probe?.Dropped.TryAdd((kind, target.Ref), "foiled lately"); continue; }
        var at = target as StarSystem ?? Knowledge.Location(game, target, Side) as StarSystem;
        if (at is null) continue;
        bool valid(List<Agent> team, List<Agent> decoys) => MissionEligibility.Validate(game, CommandType.MissionCreate, Side, type.Common.Ref, team, [.. decoys], target) is null;
        var agents = pool.Where(a => (!_reserved.TryGetValue(a, out var kept) || kept == target.Ref) && valid([a], []))
          .OrderByDescending(a => Attempt(game, k, kind, a, target)).ThenBy(a => a.Key).ToList();
        if (Probe is { } probe) foreach (var a in pool.Except(agents)) probe.Considered.Add((a.Type, target, "mask"));
        if (agents.Count == 0) continue;
        var known = Assume(game, k, at, KnownAt(game, k, at, target is not StarSystem, median), median);
        var value = target is StarSystem s ? Value(game, s, map.Home) : Major(target) ? 100 : 40;
        double? cap = On(Feature.CovertExperience) && ExperienceKinds.Contains(kind) && Experience(kind).Item2 >= ExperienceSeen
          ? PriorCap(kind, ExperiencePrior) : null;
        var team = new List<Agent> { agents[0] };
        List<Agent> decoys = [];
        if (TeamsOn)
          foreach (var a in agents.Skip(1))
          {
            if (team.Count >= MaxTeamSmall) break;
            List<Agent> more = [.. team, a];
            if (valid(more, []) && (TeamSuccess(game, k, kind, target, more, [], known, cap) - TeamSuccess(game, k, kind, target, team, [], known, cap)) * value >= MinJoinGain * value)
              team = more;
          }
        if (On(Feature.Agents))
        {
          if (AgentDecoys(game, kind, target, known, team, [], pool.Where(a => !team.Contains(a)), valid, out var missing, k, value, cap) is not { } party)
          {
            shortBy += missing;
            Probe?.Dropped.TryAdd((kind, target.Ref), "retry waits");
            continue;
          }
          decoys = party.Decoys;
        }
        var success = TeamSuccess(game, k, kind, target, team, decoys, known, cap);
        var worth = Worth(game, kind, team, (int)(100 * success), value, CovertKnown.None, decoys, cap);
        var trial = success < MinCovertSuccess && TrialOpen(kind, game.Day);
        if (Probe is { } pr) foreach (var a in team) pr.Considered.Add((a.Type, target, success >= MinCovertSuccess || trial ? "candidate" : "success"));
        if (worth <= 0 || success < MinCovertSuccess && !trial) continue;
        result.Add(new Covert(kind, target, team, worth, success, decoys, trial));
      }
    }
    _decoyShort = shortBy;
    SpecialForceDemand = shortBy + _pivots.Sum(p => p.Team) - _reserved.Count;
    return result;
  }

  internal void MarkFoiledTarget(GameObject target) => _foiledTargets.Add(target.Ref);

  internal IReadOnlyCollection<uint> PlannedAt => _plannedAt;

  internal IReadOnlyList<Pivot> Pivots => _pivots;

  /// <summary>
  /// Pivots started and let go, for the trace
  /// </summary>
  public System.Collections.Generic.List<PivotEvent> PivotEvents { get; set; }

  /// <summary>
  /// A graded issue and what it came to, for the trace. Null outside the record run
  /// </summary>
  public System.Collections.Generic.List<RetryRecord> RetryRecords { get; set; }

  internal IReadOnlyList<AttackGroup> Groups => _groups;

  /// <summary>A major character: family 48 to 55</summary>
  static bool Major(GameObject o) => o is Character && Family.Of(o.Type) is >= 48u and < 56u;

  /// <summary>
  /// The band of a success chance: 0 at 60% or better, 1 at 40% or better, 2 below
  /// </summary>
  internal static int Band(double success) => success >= 0.6 ? 0 : success >= 0.4 ? 1 : 2;

  /// <summary>Best first - the bands are the thresholds, worth orders within one</summary>
  internal static List<Covert> Rank(IEnumerable<Covert> candidates) =>
    candidates.OrderBy(x => Band(x.Success)).ThenByDescending(x => x.Worth).ThenBy(x => x.Kind).ThenBy(x => x.Target.Key).ToList();

  /// <summary>The worth at the top quarter of the candidates</summary>
  static double TopWorth(IReadOnlyList<Covert> candidates)
  {
    var values = candidates.Select(x => x.Worth).Order().ToList();
    // With no candidates the top worth is the largest double, so nothing qualifies. Example: 8
    // worths pick index 6, the value at the top quarter.
    return values.Count == 0 ? double.MaxValue : values[System.Math.Min(values.Count - 1, 3 * values.Count / 4)];
  }

  /// <summary>Record a pivot for each top issue whose target is not already pivoted on</summary>
  internal void StartPivots(GameState game, IReadOnlyList<Covert> candidates)
  {
    var top = TopWorth(candidates);
    // Only candidates in the best band at or above the top-quarter worth start pivots, and a
    // target gets at most one pivot at a time.
    foreach (var x in candidates.Where(x => x.Band == 0 && x.Worth >= top))
    {
      if (_pivots.Any(p => p.Target == x.Target.Ref) || Knowledge.Location(game, x.Target, Side) is not StarSystem system) continue;
      // The pivot reserves the team plus its decoys, which the pool shortfall then adds to the
      // wanted count.
      _pivots.Add(new(x.Kind, x.Target.Ref, system.Ref, game.Day, x.Team.Count + (x.Decoys?.Count ?? 0)));
      PivotEvents?.Add(new(game.Day, x.Kind, x.Target.Ref, true, "started"));
    }
  }

  /// <summary>Let go of pivots gone stale: too old, the target gone from the system, or its mission ended</summary>
  internal void EndPivots(GameState game)
  {
    foreach (var p in _pivots.ToList())
    {
      var target = game.Characters.FirstOrDefault(c => c.Ref == p.Target);
      var d = target is not null ? Knowledge.See(game, target, Side) : default;
      // The age check comes first, so an old pivot is let go as "days" even if its target also
      // left.
      var reason = game.Day - p.Start >= PivotDays ? "days"
        : target is null || d.Destroyed || d.Captured || Knowledge.Location(game, target, Side) is not StarSystem s || s.Ref != p.System ? "target left"
        : game.Missions.Any(m => m.Owner == Side && m.Kind == p.Kind && m.Objective == target && m.CompletionStatus != 0) ? "mission ended" : null;
      if (reason is null) continue;
      _pivots.Remove(p);
      PivotEvents?.Add(new(game.Day, p.Kind, p.Target, false, reason));
    }
  }

  /// <summary>
  /// The team and decoys it will send: the decoys a known watcher or an earlier foil at the target calls for, up to the team cap.
  /// Null, with how many it is short, when the pool cannot fill them
  /// </summary>
  internal (List<Agent> Team, List<Agent> Decoys)? AgentDecoys(GameState game, uint kind, GameObject target, CovertKnown known, List<Agent> team, List<Agent> decoys,
    IEnumerable<Agent> pool, Func<List<Agent>, List<Agent>, bool> valid, out int shortBy, Known? k = null, int value = 0, double? successCap = null)
  {
    if (On(Feature.Decoys)) return StepDecoys(game, kind, target, known, team, decoys, pool, valid, out shortBy, k, value, successCap);
    shortBy = 0;
    var cap = TeamCap(kind, target);
    // One decoy is wanted only when a character is on the team and watchers are known; an earlier
    // foil at the target raises it to at least one, or one per known watcher.
    var wanted = team.Any(a => a is Character) && known.Count > 0 ? 1 : 0;
    if (_foiledTargets.Contains(target.Ref)) wanted = Math.Max(wanted, Math.Max(1, known.Count));
    // Decoys never push the party past the team cap, so a full team takes none and may go
    // negative, which returns at once.
    wanted = Math.Min(wanted, cap - team.Count);
    if (decoys.Count >= wanted) return (team, decoys);
    var picked = new List<Agent>(decoys);
    var candidates = pool
      .Where(a => Family.IsSpecialForce(a.Type) && !team.Contains(a) && !picked.Contains(a))
      .OrderByDescending(a => Missions.Enhanced(game, a, 1))
      .ThenBy(a => a.Key);
    foreach (var a in candidates)
    {
      if (picked.Count >= wanted) break;
      // A decoy is kept only if the caller's check accepts the team with it added; a rejected
      // agent does not stop later ones being tried.
      if (valid(team, [.. picked, a])) picked.Add(a);
    }
    if (picked.Count >= wanted) return (team, picked);
    // The shortfall is reported so the pool can be grown to cover it.
    shortBy = wanted - picked.Count;
    return null;
  }

  /// <summary>Success of a team against <paramref name="target"/>: every member's attempt combined, less the chance of being
  /// foiled, and no more than <paramref name="cap"/></summary>
  internal double TeamSuccess(GameState game, Known k, uint kind, GameObject target, IReadOnlyList<Agent> team, IReadOnlyList<Agent> decoys, CovertKnown known, double? cap)
  {
    // This is the chance every member fails, each attempt clamped to 0-100 percent. Example: two
    // attempts of 50% give 0.25, so a team success of 0.75 before foiling.
    var success = team.Aggregate(1.0, (x, a) => x * (1 - System.Math.Clamp(Attempt(game, k, kind, a, target), 0, 100) / 100.0));
    // The foil chance and the cap both cut the combined chance; with no cap it stays at most 1.
    return System.Math.Min((1 - FoilChance(game, team, known, decoys)) * (1 - success), cap ?? 1.0);
  }

  /// <summary>Most agents, team and decoys together, a mission of <paramref name="kind"/> takes: a small team, with room for
  /// the decoys a character on a team mission calls for</summary>
  internal int TeamCap(uint kind, GameObject target) =>
    TeamKinds.Contains(kind) ? MaxTeamSmall + (Major(target) ? DecoysMajor : DecoysCharacter) : MaxTeamSmall;

  /// <summary>An agent's chance in percent on a mission of <paramref name="kind"/> against <paramref name="target"/>, by the
  /// mission tables, as far as this side knows the target</summary>
  internal int Attempt(GameState game, Known k, uint kind, Agent a, GameObject target)
  {
    int Look(string table, int key) => Missions.Table(game, table, key) ?? 0;
    int Skill(int skill) => Missions.Enhanced(game, a, skill);
    // The enemy's share of the support, as last seen.
    int Share(StarSystem s) => Side == Owner.Alliance ? 100 - k.See(s).Support : k.See(s).Support;
    return kind switch
    {
      81u or 87u when target is StarSystem s => Chance(game, k, kind, a, s),
      82u => Look("ESPIMSTB", Skill(1)),
      84u => 100,
      85u when target is StarSystem s => Look("RCRTMSTB", Skill(6) - Share(s)),
      86u when target is StarSystem s => Look("INCTMSTB", Skill(6) - Share(s)),
      97u => Look("RESCMSTB", Skill(5)),
      98u when target is Character t => Look("ABDCMSTB", Skill(5) - TargetCombat(game, t)),
      99u when target is Character t => Look("ASSNMSTB", Skill(5) - TargetCombat(game, t)),
      105u => Look("SBTGMSTB", (Skill(1) + Skill(5)) / 2),
      106u => Look("DSSBMSTB", (Skill(1) + Skill(5)) / 2),
      _ => 0,
    };
  }

  /// <summary>The chance a party is foiled by the detectors it expects: each detector, unless a decoy draws it, searches
  /// the party once, and no less than the foil mark at the place</summary>
  internal double FoilChance(GameState game, IReadOnlyList<Agent> team, CovertKnown known, IReadOnlyList<Agent> decoys)
  {
    var skill = team.Count == 0 ? 0 : team.Sum(a => Missions.Enhanced(game, a, 1)) / team.Count;
    var forces = team.Count(a => Family.IsSpecialForce(a.Type));
    var decoy = decoys.Count == 0 ? 0 : decoys.Max(d => Missions.Enhanced(game, d, 1));
    var missed = 1.0;
    foreach (var d in known.Phase7.Concat(known.Phase9).Where(d => d.Value > 0))
    {
      var drawn = decoys.Count == 0 ? 0 : Missions.DecoyChance(game, decoy, d.DefenderEspionage, d.Value, d.Fleet) / 100.0;
      missed *= 1 - (1 - drawn) * System.Math.Clamp(Missions.FoilChance(game, skill, d.DefenderEspionage, d.Value, forces), 0, 100) / 100.0;
    }
    return System.Math.Max(known.MinFoil, 1 - missed);
  }

  /// <summary>What sending a team is worth: the value at stake times its chance, less the chance of being foiled, and
  /// no more than <paramref name="cap"/>; nothing while the kind is paused</summary>
  internal double Worth(GameState game, uint kind, List<Agent> team, int chance, int value, CovertKnown known, List<Agent>? decoys, double? cap) =>
    Paused(kind) ? 0 : value * System.Math.Min(cap ?? 1.0, (1 - FoilChance(game, team, known, decoys ?? [])) * System.Math.Clamp(chance, 0, 100) / 100.0);

  /// <summary>Stamp a record's outcome off the mission that answered it: succeeded once its task is done, and when the mission
  /// ends, success, foiled or failed</summary>
  private void ObserveRetry(Mission m)
  {
    if (RetryRecords is null || m.Objective is not { } o) return;
    var record = RetryRecords.FirstOrDefault(x => x.Outcome is null && x.Kind == m.Kind && x.Target == o.Ref);
    if (record is null) return;
    // Task status 3 marks the record succeeded before the mission ends, so a later end still reads
    // as success.
    if (m.TaskStatus == 3) record.Succeeded = true;
    // The record is only closed when the mission ends; a completion status of 3 or 4 without
    // success counts as foiled, any other as failed.
    if (m.CompletionStatus != 0) record.Outcome = record.Succeeded ? "success" : m.CompletionStatus is 3 or 4 ? "foiled" : "failed";
  }

  // state
  void SaveAgents(JsonObject j)
  {
    // Empty or zero state is left out of the save, and loading reads a missing field as zero or
    // empty.
    if (_decoyShort > 0) j["decoyShort"] = _decoyShort;
    if (_foiledTargets.Count > 0) j["foiledTargets"] = new JsonArray(_foiledTargets.Select(r => (JsonNode)r).ToArray());
    if (_plannedAt.Count > 0) j["plannedAt"] = new JsonArray(_plannedAt.Select(r => (JsonNode)r).ToArray());
    // A pivot is saved as a bare array in the order kind, target, system, start, team, which
    // loading reads back by position.
    if (_pivots.Count > 0) j["pivots"] = new JsonArray(_pivots.Select(p => (JsonNode)new JsonArray(p.Kind, p.Target, p.System, p.Start, p.Team)).ToArray());
  }

  void LoadAgents(JsonObject j)
  {
    _decoyShort = (int?)j["decoyShort"] ?? 0;
    // Loading adds to the existing sets and list without clearing them first.
    if (j["foiledTargets"] is JsonArray f) foreach (var r in f) _foiledTargets.Add((uint)r!);
    if (j["plannedAt"] is JsonArray t) foreach (var r in t) _plannedAt.Add((uint)r!);
    if (j["pivots"] is JsonArray pv) foreach (var r in pv) _pivots.Add(new((uint)r![0]!, (uint)r[1]!, (uint)r[2]!, (int)r[3]!, (int)r[4]!));
  }
  /// <summary>
  /// The staging point is that of the first group, or null when there are none.
  /// </summary>
  public StarSystem Staging => _groups.FirstOrDefault()?.Staging;

  /// <summary>
  /// Record a new attack group: target plus where it stages.
  /// </summary>
  internal void AddGroup(StarSystem target, StarSystem staging) => _groups.Add(new(target) { Staging = staging });
}
