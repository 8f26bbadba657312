using OpenSWR.Data;

namespace OpenSWR.Sim.Ai;

public sealed partial class OpenSWRController : Controller
{
	public StarSystem? Target => _groups.FirstOrDefault()?.Target;
	public IEnumerable<StarSystem> StagingSystems => _groups.Select(g => g.Staging).OfType<StarSystem>();
	public IEnumerable<StarSystem> DefendedSystems => Need.Defend.Keys;
	public int? HeldSince => _groups.FirstOrDefault()?.HeldSince;
	public IEnumerable<StarSystem> AttackTargets => _groups.Select(g => g.Target);
	private IEnumerable<StarSystem?> Targets() => _groups.Select(g => g.Target).Distinct();

	/// <summary>
	/// The value falls back to this pass's value, then the previous pass's, then the dictionary
	/// default of 0.
	/// </summary>
	internal void MarkLost(StarSystem s, int day, int? value = null) => _lost[s.Ref] =
		(day, value ?? (_values.TryGetValue(s.Ref, out var v) ? v : _previousValues.GetValueOrDefault(s.Ref)));

	internal void Attack(GameState game, Known k, HashSet<GameObject> used,
		List<StarSystem> threatened, SectorMap map)
	{
		var bases = Own(game).Where(s => SameSector(map, s, StagingSystems.Append(Staging)))
			.ToList();
		ResolveLandings(game);
		// Targets given up on come back once their month is over.
		foreach (var g in _passed.Where(e => e.Value <= game.Day).Select(e => e.Key).ToList()) _passed.Remove(g);
		// A lost attack keeps its target off the list for 30 days.
		foreach (var g in _lost.Where(e => game.Day - e.Value.Item1 >= 30).Select(e => e.Key).ToList()) _lost.Remove(g);
		var enemies = game.Systems.Where(s => KnownEnemyAt(k, s))
			.OrderBy(s => s.Key).ToList();
		// Groups with a Fleet belong to swarm mode. Outside it they are dropped so the normal path
		// never runs them.
		if (!Swarming) _groups.RemoveAll(g => g.Fleet is not null);
		// Only the Empire ranks by production: the highest production sorts first because of the
		// negation. Every other side ranks all systems as 0, so ties fall to the later keys.
		Func<StarSystem, int> rank = s => Side == Owner.Empire ? -k.Production(s, Side) : 0;
		Func<StarSystem, int> reach = s => Closest(StagingSystems, s);
		var candidates = enemies.Where(s => AttackStrength(k, s) >= AttackForceMin
				&& (Unscouted(game, s) || Fresh(game, s))
				&& !_lost.ContainsKey(s.Ref)
				&& !(k.Support(s) is int h && h < 20) && !Forsaken(s))
			.OrderBy(rank)
			.ThenByDescending(s => Value(game, s, map.Home))
			.ThenBy(reach)
			.ThenBy(s => MapDistance(map, s, Staging))
			.ThenBy(s => -AttackStrength(k, s))
			.ThenBy(s => s.Key)
			.ToList();
		// The base a group stages at: the nearest safe one to its target.
		StarSystem? swarm(StarSystem? t) => bases.Where(b => !threatened.Contains(b))
			.OrderBy(b => t is null ? 0 : MapDistance(map, b, t)).ThenBy(b => b.Key).FirstOrDefault();
		// The best candidate no other group has taken.
		StarSystem? next(AttackGroup? g) => candidates.FirstOrDefault(c => !_groups.Any(o => o != g && o.Target == c));
		// A group with any own fleet already in its target system is committed. It never switches
		// target below.
		bool committed(AttackGroup g) => Fleets(game).Any(f => f.Container == g.Target);
		if (Swarming) { SwarmAttack(game, k, used, enemies, candidates, swarm); return; }

		// A group switches target only to a clearly better candidate: ranked
		// higher, nearer, or held by under three quarters of the known strength.
		foreach (var g in _groups)
			if (!committed(g) && next(g) is { } n && n != g.Target
				&& (rank(n) < rank(g.Target) || rank(n) == rank(g.Target)
					&& (reach(n) < reach(g.Target) || reach(n) == reach(g.Target)
						&& 4 * k.Strength(n, Enemy) < 3 * k.Strength(g.Target, Enemy))))
				g.Target = n;
		// A first group forms on the best free candidate.
		if (_groups.Count == 0 && next(null) is { } s0) _groups.Add(new AttackGroup(s0));
		// A group whose staging system is lost, threatened or too far from its
		// target stages again nearer to it.
		foreach (var g in _groups)
			if (g.Staging is null || g.Staging.Owner != Side || g.Staging.Destroyed || threatened.Contains(g.Staging)
				|| Orders.TravelDays(game, g.Staging, g.Target, CascadeDays) > 60 && swarm(g.Target) != g.Staging)
				g.Staging = swarm(g.Target);
		// Idle fleets at a group's staging system join it; new groups form while
		// the idle force is half again the target's known strength, at most three;
		// what is left joins the first group.
		var idle = Fleets(game).Where(f => Idle(game, f, used)).OrderBy(f => f.Key).ToList();
		var share = new Dictionary<AttackGroup, List<Fleet>>();
		void Split(AttackGroup g)
		{
			share[g] = idle.Where(f => f.Container == g.Staging).ToList();
			idle.RemoveAll(share[g].Contains);
		}
		// Split runs once for every group before any new ones form, so share has a list for each
		// group. The AddRange on the first group relies on this.
		foreach (var g in _groups.ToList()) Split(g);
		while (_groups.Count < 3 && idle.Count > 0
			&& next(null) is { } s
			&& idle.Sum(f => k.Strength(f, Side)) >= 1.5 * k.Strength(s, Enemy))
		{
			var g = new AttackGroup(s) { Staging = swarm(s) };
			_groups.Add(g);
			Split(g);
		}
		if (_groups.Count > 0) share[_groups[0]].AddRange(idle);
		else if (NoLaunchLog is not null)
			foreach (var f in idle)
				NoLaunchWhy(game, false, candidates.Count == 0 ? "no target in reach"
					: next(null) is null ? "target taken by another group"
					: "target known strength above own");
		// Once Room is gone, later groups get no orders this pass.
		foreach (var g in _groups.ToList()) { if (!Room) return; Run(game, k, used, g, share[g]); }
	}

	private void Run(GameState game, Known k, HashSet<GameObject> used, AttackGroup g, List<Fleet> fleets)
	{
		// A group with no staging system, because no safe base was found, does nothing this pass.
		var target = g.Target; var staging = g.Staging;
		if (staging is null) return;
		// Any fleet at the target counts, even a used or empty one. This is the check that blocks
		// giving up below.
		var arrived = Fleets(game).Any(f => f.Container == target);
		var there = Fleets(game).Where(f => f.Container == target && f.Usable && !f.Enroute
			&& !used.Contains(f) && Carrying(f)).OrderBy(f => f.Key).ToList();
		// Troops aboard at the target before any landing, for the troop-room log.
		var loaded = TroopRoomLog is null ? 0 : TroopsAboard(there);
		// Landing needs a carrier there and no known enemy fleet at the target.
		var clear = there.Count > 0 && k.Fleets(target, Enemy).Count == 0;
		var siege = g.Fleet is not null && _siege == target;

		if (siege && SiegeBombard(game, k, target, used))
		{
			// The siege bombardment takes this group's turn.
		}
		else if (clear && !LandAllowed(k, there, target)) HoldLanding(game, target, staging, there, used);
		else if (clear && Issue(game, new Command(564, Side) // assault_planet
			{ Targets = there.Select(f => ((GameObject)f, 0)).ToList(), ArgRef = target }, used))
		{
			RecordAge(game, "assault", target);
			RecordOwnLanding(game, target, loaded, AttackTroopsFor(k, target));
			_orbitWait.Remove(target.Ref);
		}

		// If a move fails and Room is gone, the whole group stops. A failure while Room remains
		// just moves on to the next fleet.
		foreach (var f in fleets.OrderBy(f => f.Key).Where(f => f.Container != staging && !there.Contains(f) && Idle(game, f, used)))
			if (!Issue(game, Move(Side, f, staging), used) && !Room) return;

		// Loading: spare troops at the staging system board its capital ships,
		// then spares elsewhere are called in to fill the room left.
		var ready = fleets.OrderBy(f => f.Key).Where(f => f.Container == staging && Idle(game, f, used)).ToList();
		var capitals = ready
			.SelectMany(f => f.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Usable).OrderBy(x => x.Key))
			.ToList();
		var room = capitals.ToDictionary(x => x, x => TroopRoom(game, x));
		if (g.Fleet is not null) _step = "swarm re-embark";
		// The swarm's own spares are everything in the idle set at the staging
		// system (empty capitals included).
		foreach (var u in g.Fleet is null ? Spare(staging, used) : SwarmSpare(game, staging, used))
		{
			// Troops fill capitals in key order, each until its room reaches 0. With no capital
			// room left, the rest stay put.
			var to = capitals.FirstOrDefault(x => room[x] > 0);
			if (to is not null && Issue(game, Move(Side, u, to.Container), used)) room[to]--;
		}
		_step = "attack loading";
		// Troops already en route into staging use up room. For example, 6 room with 2 en route
		// leaves 4 to call in.
		var left = room.Values.Sum() - staging.Contents.Count(x => OwnTroop(x, Side) && x.Enroute);
		// Spares are called in from the nearest safe own systems first, with ties broken by key.
		foreach (var s2 in Own(game).Where(x => x != staging && !AtRisk(x)).OrderBy(x => Orders.Distance(x, staging)).ThenBy(x => x.Key))
			foreach (var u in Spare(s2, used)) if (left > 0 && Issue(game, Move(Side, u, staging), used)) left--;

		// A swarm group sizes its troops from its first fleet. Other groups use the target's
		// attack troop count.
		var stock = g.Fleet is not null && fleets.Count > 0 ? SwarmTroopsFor(game, k, fleets[0], target) : AttackTroopsFor(k, target);
		Func<List<Fleet>, bool>? accept = g.Fleet is not null && !Fresh(game, target)
			? group => SwarmStaleAccept(group.Sum(f => k.Strength(f, Side))) && (MedianEnemyFleet > 0 || !Unscouted(game, target))
			: null;
		// A siege replaces any stale-target rule. It launches only at 1.5 times the target's known
		// strength.
		if (siege) accept = group => group.Sum(f => k.Strength(f, Side)) >= 1.5 * k.Strength(target, Enemy);
		// Under siege the Empire brings at least the siege troop count.
		if (siege && Side == Owner.Empire)
			stock = Math.Max(stock, SiegeTroopsFor(game, k, target));
		if ((!On(Feature.Intel) || Fresh(game, target)) && Launch(game, ready, target, k.Strength(target, Enemy), f => k.Strength(f, Side), used, stock, k, accept))
		{
			RecordAge(game, "attack", target);
			if (siege) SiegeLaunches.Add((game.Day, ready.Sum(f => k.Strength(f, Side)), k.Strength(target, Enemy)));
			g.HeldSince = null; _launchedAt = target.Ref; AttackLaunches++;
			if (g.Fleet is not null && fleets.Count > 0)
				RecordSwarmTroops(game, g, fleets[0], staging, stock, false, used);
		}
		else
		{
			// The reason is worked out only when a log will use it.
			var why = NoLaunchLog is null && TroopRoomLog is null ? ""
				: On(Feature.Intel) && !Fresh(game, target) ? "other" : LaunchReason(k, ready, target, stock);
			if (NoLaunchLog is not null) NoLaunchWhy(game, true, why);
			if (g.Fleet is not null && fleets.Count > 0)
				RecordSwarmTroops(game, g, fleets[0], staging, stock,
					why == "not enough troops loaded", used);
			// A group with nothing ready at staging neither starts nor advances its hold clock.
			if (ready.Count == 0) return;
			// A group that has held ten days without any fleet at its target
			// gives the target up for a month.
			g.HeldSince ??= game.Day;
			// Before the clock starts, waited is null, and null >= 10 is false.
			var waited = g.HeldSince is { } since0 ? game.Day - since0 : (int?)null;
			if (waited >= 10 && !arrived)
			{
				// The target is skipped until 30 days from now. The group is removed, and its slot
				// can form again next pass.
				_passed[target.Ref] = game.Day + 30;
				_groups.Remove(g);
			}
		}
	}

	private void SaveAttack(System.Text.Json.Nodes.JsonObject j)
	{
		// Each group is saved as [target, staging or 0, heldSince or -1], followed by the fleet
		// for swarm groups. LoadAttack reads -1 back as null.
		if (_groups.Count > 0) j["groups"] = new System.Text.Json.Nodes.JsonArray(_groups.Select(g => (System.Text.Json.Nodes.JsonNode)(g.Fleet is { } gf
			? new System.Text.Json.Nodes.JsonArray(g.Target.Ref, g.Staging?.Ref ?? 0u, g.HeldSince ?? -1, gf)
			: new System.Text.Json.Nodes.JsonArray(g.Target.Ref, g.Staging?.Ref ?? 0u, g.HeldSince ?? -1))).ToArray());
		if (_lost.Count > 0) j["lost"] = new System.Text.Json.Nodes.JsonArray(_lost.Select(e => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonArray(e.Key, e.Value.Item1, e.Value.Item2)).ToArray());
	}

	private void LoadAttack(GameState game, System.Text.Json.Nodes.JsonObject j)
	{
		StarSystem? S(uint r) => game.Systems.FirstOrDefault(s => s.Ref == r);
		// This reads the layout SaveAttack writes. A four-element entry marks a swarm group. The
		// single "target" form is read as one group.
		if (j["groups"] is System.Text.Json.Nodes.JsonArray gs) foreach (var e in gs)
			_groups.Add(new AttackGroup(S((uint)e![0]!)!) { Staging = S((uint)e[1]!), HeldSince = (int)e[2]! < 0 ? null : (int)e[2]!, Fleet = e.AsArray().Count > 3 ? (uint)e[3]! : null });
		else if (j["target"] is { } t)
			_groups.Add(new AttackGroup(S((uint)t)!) { Staging = j["staging"] is { } st ? S((uint)st) : null, HeldSince = (int?)j["heldSince"] });
		// A lost entry without a value gets 0.
		if (j["lost"] is System.Text.Json.Nodes.JsonArray ls) foreach (var e in ls) _lost[(uint)e![0]!] = ((int)e[1]!, e.AsArray().Count > 2 ? (int)e[2]! : 0);
	}

	// Bombardments issued against enemy systems whose seen garrison is weaker
	// than our idle fleets there.
	public int Bombards { get; private set; }

	internal void Bombard(GameState game, Known k, HashSet<GameObject> used)
	{
		// An entry stores the day it was issued, so it is cleared by any pass on or after that
		// day.
		foreach (var s in _bombarded.Where(e => e.Value <= game.Day).Select(e => e.Key).ToList()) _bombarded.Remove(s);
		foreach (var s in game.Systems.Where(s => KnownEnemyAt(k, s)).OrderBy(s => s.Key))
		{
			var fleets = Fleets(game).Where(f => f.Container == s && Idle(game, f, used)).OrderBy(f => f.Key).ToList();
			// force > garrison, both estimated; an unscouted buildup is never one.
			if (fleets.Count == 0 || !EnemyGarrisonSeen(k, s)
				|| k.Fleets(s, Enemy).Sum(f => k.Strength(f, Enemy)) > fleets.Sum(f => k.Strength(f, Side))) continue;
			// A failed order skips the system. Without Room, bombarding stops.
			if (!IssueBombard(game, s, fleets, used, 544 /*bombard_planet*/)) { if (!Room) return; continue; }
			_bombarded[s.Ref] = game.Day;
			Bombards++;
			// Carriers with enough troops aboard stay free for a landing the
			// same day.
			var carriers = fleets.Where(Carrying).ToList();
			if (carriers.Count > 0 && TroopsAboard(carriers) >= AttackTroopsFor(k, s))
				used.ExceptWith(carriers);
		}
	}

	/// <summary>Whether <paramref name="s"/> shares a sector with one of the places; a missing place stands for the home sector</summary>
	private static bool SameSector(SectorMap map, StarSystem s, IEnumerable<StarSystem?> places) =>
		places.Any(p => (p?.Sector ?? map.Home) == s.Sector);

	/// <summary>The distance from the nearest of the places to <paramref name="s"/>, 0 with none</summary>
	private static int Closest(IEnumerable<StarSystem> places, StarSystem s) =>
		places.Select(p => Orders.Distance(p, s)).DefaultIfEmpty(0).Min();

	/// <summary>The distance between two systems; with no second system, the sectors from home</summary>
	private static int MapDistance(SectorMap map, StarSystem a, StarSystem? b) =>
		b is null ? SectorDistance(map.Home, a.Sector) : Orders.Distance(a, b);

	/// <summary>A system seen standing and held by the enemy</summary>
	private bool KnownEnemyAt(Known k, StarSystem s) => k.See(s) is { Destroyed: false } v && v.Owner == Enemy;

	/// <summary>The least own strength in reach a target needs</summary>
	public const int AttackForceMin = 1;

	/// <summary>The own fleet strength within <see cref="ReachDays"/> of <paramref name="s"/></summary>
	private int AttackStrength(Known k, StarSystem s) =>
		Fleets(k.Game).Where(f => f.System is { } at && Orders.TravelDays(k.Game, at, s, 100) <= ReachDays).Sum(f => k.Strength(f, Side));

	/// <summary>A target given up on for the month</summary>
	private bool Forsaken(StarSystem s) => _passed.ContainsKey(s.Ref);

	/// <summary>Settle the own landings still open once the day of the assault is past: won when the target is now ours</summary>
	private void ResolveLandings(GameState game)
	{
		foreach (var l in OwnLandings.Where(l => l.Won is null && l.Day < game.Day))
			l.Won = FindSystem(game, l.Target)?.Owner == Side;
	}

	// A bombardment needs an enemy garrison actually seen at the system.
	private bool EnemyGarrisonSeen(Known k, StarSystem s) =>
		k.Contents(s).Any(v => v.Owner == Enemy && (v.In(16u, 20u) || v.In(34u, 40u)));

	private bool IssueBombard(GameState game, StarSystem s, List<Fleet> fleets, HashSet<GameObject> used, int type) =>
		Issue(game, new Command(type, Side)
			{ Targets = fleets.Select(f => ((GameObject)f, 0)).ToList(), ArgRef = s }, used);

	// Saved and loaded with the engine.
	private void SaveBombard(System.Text.Json.Nodes.JsonObject j)
	{
		if (_bombarded.Count > 0) j["bombarded"] = new System.Text.Json.Nodes.JsonArray(_bombarded
			.Select(e => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonArray(e.Key, e.Value)).ToArray());
	}

	private void LoadBombard(System.Text.Json.Nodes.JsonObject j)
	{
		if (j["bombarded"] is System.Text.Json.Nodes.JsonArray bs)
			foreach (var e in bs) _bombarded[(uint)e![0]!] = (int)e![1]!;
	}
}
