/*
 * Runs each mission from creation to removal as a numbered phase machine. Create registers the
 * mission, sets its objective and phase 1, then joins the agents. SetPhase applies the immediate
 * effects through Enter and passes OnPhase to Objects.Notify; OnPhase runs encounters and clean-up
 * and, outside phases 4 and 8, calls SetReady, whose callback calls Advance to reach the next
 * phase. ArrivalCheck ends phase 4 and PhaseTimer ends phase 8. PhaseCheck and ClassCheck derive a
 * completion code, and SetCompletion stores it and sends the mission to phase 11. Phase 10 runs
 * Execute, where members roll on kind-specific tables and the results are posted to systems, sides
 * and characters.
 */
using OpenSWR.Data;
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

// Missions: creation, assignment, lifecycle, completion, movement, encounters, outcomes.
public static class Missions
{
	// Creation (EMMISSIO.CPP).
	public static Mission Create(GameState game, uint type, Owner side, GameObject target,
		IReadOnlyList<Agent> team, IReadOnlyList<Agent> decoys, uint userId, bool mandatory,
		GameObject? origin = null, EncounterCodes? encounters = null, bool impliedTeam = false,
		GameObject? targetKey = null)
	{
		// Serial first: a failed precondition still burns the serial, as the original did.
		game.Clock.NextSerial();
		// First throws when no definition has this Ref, so an unknown type fails here, after the
		// serial has been consumed.
		MissionRecord def = game.Definitions.Missions.First(r => r.Common.Ref == type);
		var m = new Mission(def, game.NextId())
		{
			FactSink = game, UserId = userId, Mandatory = mandatory, ImpliedTeam = impliedTeam,
		};
		// The mission is added to game.Missions before Objects.Create and the phase setup run, so
		// anything those calls trigger can already find it there.
		game.Missions.Add(m);
		Objects.Create(game, m, side, game.MissionManager, true, true);
		// Caller-given codes win; otherwise kind 68 gets the Adrift set and every other kind gets
		// Standard.
		m.Encounters = encounters ?? (m.Kind == 68u ? EncounterCodes.Adrift : EncounterCodes.Standard);
		// With no origin given this reads team[0], so such a call needs a non-empty team; Location
		// can still come back null.
		m.Origin = origin ?? Location(team[0]);
		// The objective is set before TargetKey, so when no key is passed the key is the same
		// object that was just locked.
		SetObjective(game, m, target);
		m.TargetKey = targetKey ?? target;
		// The target's location as the mission's side knows it; when that side has no knowledge,
		// it falls back to the key's real location.
		m.TargetLocation = Knowledge.Location(game, target, side) ?? Location(m.TargetKey);
		// Moving from the initial phase to 1 runs Enter and schedules OnPhase, so the leader and
		// members below are added after that has been set in motion.
		SetPhase(game, m, 1);

		// Only kinds 65..68 pick a leader here; in the loop below every other team member then
		// joins as a decoy. With three agents and leader B, A and C go to Decoys and B to Team.
		Agent? leader = (m.Kind is >= 65u and <= 68u) ? BestLeader(game, team) : null; // InitLeader
		// Agents join in ascending Ref order, so list inserts and lock notifications happen in a
		// fixed order whatever order the caller used.
		foreach (Agent a in team.OrderBy(x => x.Ref)) Join(game, m, a, leader is not null && a != leader);
		foreach (Agent d in decoys.OrderBy(x => x.Ref)) Join(game, m, d, decoy: true);
		return m;
	}

	// Movement request: OnAcqMove (EMMISSIO.CPP).
	internal static void CreateMove(GameState game, Agent unit, ManufacturingManager manager)
	{
		// A unit that is not in a system gets no mission.
		StarSystem? from = unit.System;
		if (from is null) return;
		// The unit's own system is the target and the manager's system is the origin, so a unit
		// already at that manager has no distance to cover.
		Create(game, 1090519041u, unit.Owner, from, new[] { unit }, Array.Empty<Agent>(), 0, true,
			origin: manager.System);
	}

	// A group of one side's units, all starting from the same system, sent to a destination.
	internal static void CreateAutorouting(GameState game, bool adrift, Owner owner, GameObject d,
		IReadOnlyList<Agent> group, bool impliedTeam)
	{
		// Every unit in the group is compared with the first unit's location.
		GameObject? origin = Location(group[0]);
		// A group spread across several places (systems or abodes) gets no mission at all, because
		// one mission has only one origin.
		if (origin is null || group.Any(a => Location(a) != origin)) return;
		// Adrift groups get the other mission type and never keep the implied-team flag.
		Create(game, adrift ? 1140850692u : 1124073475u, owner, d, group, Array.Empty<Agent>(), 0, true,
			origin: origin, impliedTeam: impliedTeam && !adrift);
	}

	// Object::GetLocation: the agent's system, else walked up to the enclosing system.
	internal static GameObject Location(GameObject o)
	{
		// A set System wins; otherwise the object and then each container upward are tested for
		// family 152.
		if (o.System is { } s) return s;
		for (GameObject? c = o; c is not null; c = c.Container)
			if (Family.Of(c.Type) == 152u) return c;
		// When no family-152 container exists this returns null despite the declared type, so
		// callers compare against null.
		return null!;
	}

	// EMMISSIO.CPP SetObjective: lock the new target before unlocking the old.
	internal static void SetObjective(GameState game, Mission m, GameObject target)
	{
		// Setting the current objective again would shift the lock counts, so it returns first.
		if (m.Objective == target) return;
		// Lock gets the old objective even when none was set yet; the -1 and +1 pair moves one
		// lock from the old object to the new one.
		Objects.Lock(game, m.Objective, -1);
		m.Objective = target;
		Objects.Lock(game, target, 1);
	}
	// EMMISSIO.CPP SetMission.
	private static void SetMission(GameState game, Agent a, Mission? m)
	{
		// Each change of an agent's mission goes through here, so every change is recorded and the
		// locks on both missions stay balanced.
		Mission? old = a.Mission;
		if (old == m) return;
		a.Mission = m;
		PostRole(game, a, old, m);
	}

	/// <summary>
	/// Records event 801 with the agent and the old and new mission Refs, using 2 where a side is
	/// null, then locks the new mission and unlocks the old one.
	/// </summary>
	internal static void PostRole(GameState game, Agent a, Mission? old, Mission? m)
		=> Objects.Notify(game, g =>
		{
			g.Record(801, a.Ref, old?.Ref ?? 2u, m?.Ref ?? 2u);
			Objects.Lock(g, m, 1);
			Objects.Lock(g, old, -1);
		}, 16);

	/// <summary>
	/// Keeps the list sorted by Ref: [3,7,9] with 8 gives FindLastIndex 1, so 8 goes to index 2; an
	/// empty list gives -1 + 1 = 0, and an equal Ref goes before the existing one.
	/// </summary>
	private static void Insert(List<Agent> list, Agent a)
		=> list.Insert(list.FindLastIndex(x => x.Ref < a.Ref) + 1, a);

	// EMMISSIO.CPP OnAcqAgent.
	internal static void Join(GameState game, Mission m, Agent a, bool decoy)
	{
		// The mission is set before the lists change, so PostRole sees the agent already moved.
		SetMission(game, a, m);
		a.ResignOnInjury = m.Record.ResignOnInjury;
		// The start container and system are captured only on the first join; an agent handed
		// straight to a return mission keeps its first start point.
		if (!a.OnMission)
		{
			a.OnMission = true;
			a.ParentAtMission = a.Container;
			a.LocationAtMission = a.System;
			Objects.Notify(game, g => Story.OnMissionChanged(g, a), 16);
		}
		// A captured character goes to Captured even when it joined as a decoy.
		Insert(a is Character { Captured: true } ? m.Captured : decoy ? m.Decoys : m.Team, a);
		if (a is Character ch) TimerCatalogue.RecomputeForceActive(game, ch);
	}

	// EMMISSIO.CPP OnRelAgent: released, withdrawn, or the mission ended.
	internal static void Leave(GameState game, Mission m, Agent a, bool moving = false)
	{
		// An agent still under its own hyperdrive keeps its en-route state; only the others are
		// stopped.
		if (!a.HyperdriveActive) Objects.SetEnrouteActive(game, a, false);
		// The agent is removed from all three lists, since its list is not tracked anywhere else.
		m.Team.Remove(a);
		m.Decoys.Remove(a);
		m.Captured.Remove(a);
		SetMission(game, a, null);
		a.ResignOnInjury = a.IsDecoying = false;
		if (a is Character c) c.MissionHyperdriveModifier = null;
		// When moving is true (CleanUp handing the agent to a return mission), OnMission and the
		// start point stay so the next mission's Join keeps them.
		if (!moving && a.OnMission)
		{
			a.OnMission = false;
			a.ParentAtMission = null;
			a.LocationAtMission = null;
			Objects.Notify(game, g => Story.OnMissionChanged(g, a), 16);
		}
		// Removal and resignation requests are cleared so CleanUp's Done test sees a fresh agent
		// on any later mission.
		a.RemoveRequest = a.ResignRequest = false;
		if (a is Character ch)
		{
			TimerCatalogue.RecomputeForceActive(game, ch);
			Prisoners.EscapeGate(game, ch);
		}
		// Rechecked after the removal: a mission whose team has no unremoved agent left completes
		// with code 5.
		PhaseCheck(game, m);
		// Only losing the leader triggers a new pick, and SelectLeader considers Team only.
		if (m.Leader == a) SelectLeader(game, m);
		// Once a completed mission has no members left, timer 908 is started for it.
		if (!m.Members.Any() && m.CompletionStatus != 0)
			TimerCatalogue.Start(game, 908, m.Ref, m, 1, 0);
		Jedi.Left(game, m, a);
	}

	private static void SetPhase(GameState game, Mission m, int phase)
	{
		// LastPhase is left alone when entering 11, so it keeps the last working phase;
		// ClassCheck, Encounters and ReturnEncounters read it.
		int old = m.Phase;
		if (old == phase) return;
		m.Phase = phase;
		if (phase != 11) m.LastPhase = phase;
		// Leaving phase 8 reruns the checks and turns off the 907 slot that Enter started for the
		// task period.
		if (old == 8)
		{
			PhaseCheck(game, m);
			TimerCatalogue.Slot(game, 907, m.Ref, m).SetActive(game, false);
		}
		// Enter runs synchronously, before OnPhase is handed to Objects.Notify with 342.
		Enter(game, m, phase);
		Objects.Notify(game, g =>
		{
			g.Record(781, m.Ref, old, phase);
			OnPhase(g, m, old, phase);
		}, 342);
	}

	private static void SetReady(GameState game, Mission m, bool value)
	{
		// Only a real change records event 780 and, when the new value is true, advances the
		// mission.
		if (m.Ready == value) return;
		m.Ready = value;
		Objects.Notify(game, g =>
		{
			g.Record(780, m.Ref, value ? 0 : 1, value ? 1 : 0);
			if (value && !m.Destroyed) Advance(g, m);
		}, 780);
	}

	// OnPhaseDone: completed mid-mission means straight to the end.
	private static void Advance(GameState game, Mission m)
	{
		// A completed mission goes to 11 from any phase; SetPhase ignores the call when it is
		// already there.
		if (m.CompletionStatus != 0) { SetPhase(game, m, 11); return; }
		// Ready is cleared first so that the next phase's SetReady(true) is a change and fires
		// again.
		SetReady(game, m, false);
		// Phase 10 with Repeats loops back to 8 for another task period; otherwise the phase rises
		// by one, e.g. 7 to 8.
		SetPhase(game, m,
			m.Phase == 10 && m.Record.Repeats ? 8 :
			m.Phase == 11 ? 11 : m.Phase + 1);
	}

	// OnPhase: encounters, clean-up and the follow-on checks; a destroyed mission is skipped.
	private static void OnPhase(GameState game, Mission m, int old, int now)
	{
		// The Destroyed flag is read when OnPhase finally runs, so a mission destroyed after
		// scheduling is skipped.
		if (m.Destroyed) return;
		Encounters(game, m);
		CleanUp(game, m);
		// The speed is set at phase 2, before phase 4 sends members travelling.
		if (m.Phase == 2) SpeedRule(game, m);
		if (m.Kind is 86u or 87u)
		{
			// Totals are recomputed only when the mission crosses the 8..10 boundary, e.g. 7 to 8
			// or 10 to 11, and not on 8 to 9.
			bool was = old is >= 8 and <= 10, is_ = now is >= 8 and <= 10;
			if (was != is_ && m.TargetLocation is StarSystem s) UprisingTotals(game, s);
		}
		Story.DagobahPhaseChanged(game, m, now);
		// Phase 4 waits for ArrivalCheck and phase 8 for PhaseTimer; every other phase readies at
		// once and so passes straight on.
		if (m.Phase is not (4 or 8)) SetReady(game, m, true);
	}

	// MissionInciteTotalChanged / SubdueTotalChanged: the system's support totals, which the
	// Task-phase checks read.
	internal static void UprisingTotals(GameState game, StarSystem s)
	{
		// Rebuilds the system's totals from every usable incite or subdue mission on it that is in
		// phase 8.
		Params par = game.Params;
		int incite = 0, subdue = 0;
		bool electronic = false;
		foreach (Mission m in game.Missions.Where(m => m.Usable && m.Kind is 86u or 87u
			&& m.TargetLocation == s && m.Phase == 8))
		{
			// Only members of families 48..63 count toward the average.
			List<Agent> agents = m.Members.Where(
				a => Family.Of(a.Type) is >= 48u and < 64u).ToList();
			// Average of enhanced skill 6, then integer-divided by parameter 6144: skills 60 and
			// 40 average 50, and with a parameter of 10 that adds 5.
			int enhanced = agents.Count == 0 ? 0 :
				agents.Sum(a => Enhanced(game, a, 6)) / agents.Count;
			// Subdue results are summed as negatives, so SubdueTotal is zero or below.
			if (m.Kind == 86u) { incite += enhanced / par.General(6144u); electronic = true; }
			else subdue += -(enhanced / par.General(6144u));
		}
		(s.InciteTotal, s.SubdueTotal, s.IncidentSupportDelta) =
			(incite, subdue, electronic ? par.General(6145u) : 0);
	}

	/// <summary>
	/// Kinds 80..95 aimed at the system are rechecked in Key order; the list is copied first
	/// because PhaseCheck can change missions.
	/// </summary>
	internal static void UprisingChanged(GameState game, StarSystem s)
	{
		// OnUpdateCalm / OnUpdateUprising recheck every propaganda mission on the system.
		foreach (Mission m in game.Missions.Where(m => m.Usable && m.Kind is >= 80u and < 96u
			&& m.TargetLocation == s).OrderBy(m => m.Key).ToList())
			PhaseCheck(game, m);
	}

	// SpeedRule: Luke in the party without special forces sets the walk speed.
	private static void SpeedRule(GameState game, Mission m)
	{
		// Parameter 3083 is used only when the character with Refs.Han is on this mission and free
		// and no member is a special force; otherwise parameter 1.
		bool walk = game.Characters.Any(c => c.Ref == Refs.Han && c.Mission == m && !c.Captured)
			&& !m.Members.Any(a => Family.IsSpecialForce(a.Type));
		int value = game.Params.General(walk ? 3083u : 1u);
		// Each character member is given the value, and Leave clears it again.
		foreach (Character c in m.Members.OfType<Character>()) c.MissionHyperdriveModifier = value;
	}

	// EMMISSIO.CPP CleanUp: members done with the mission leave in place or head home in groups.
	private static void CleanUp(GameState game, Mission m)
	{
		// Rule 2 sends every finished member back; rule 1 only those standing in a system owned by
		// another side; any other rule keeps all but those in hyperspace in place.
		int rule = m.Record.CleanUpRule;
		// An agent already flagged by RemoveRequest is left for that request and not cleaned up
		// here.
		bool Done(Agent a) => (m.CompletionStatus != 0 || a.Removed) && !a.RemoveRequest;
		bool Returns(Agent a) => a.HyperdriveActive || rule == 2
			|| (rule == 1 && a.System?.Owner != a.Owner);
		// Members that stay where they are leave first, one by one.
		foreach (Agent a in m.Members.ToList())
			if (a.Mission == m && Done(a) && !Returns(a)) Leave(game, m, a);
		// One destination per group, asked every pass.
		while (true)
		{
			// Pending destinations are recomputed on every pass because each Leave changes the
			// members and what containers can take.
			List<(Agent a, GameObject? d)> pending = m.Members
				.Where(a => Done(a) && Returns(a))
				.Select(a => (a, Destination(game, m, a, rule != 2)))
				.ToList();
			if (pending.Count == 0) break;
			(Agent a, GameObject? d) first = pending[0];
			// The group is every pending agent sharing the first agent's destination, ordered by
			// Ref for the new mission.
			List<Agent> group = pending.Where(p => p.d == first.d).Select(p => p.a)
				.OrderBy(a => a.Ref).ToList();
			// A group made only of captured members leaves for good; one with team or decoy
			// members is kept in transit for the return mission.
			bool y = group.Any(a => m.Team.Contains(a) || m.Decoys.Contains(a));
			// When the group stands in different places (systems or abodes), no return mission is
			// made, so the agents leave while keeping OnMission and their start point.
			GameObject? from = group.All(a => Location(a) == Location(group[0])) ? Location(group[0]) : null;
			// Leave runs for the whole group before any return mission is made, so they can join
			// it cleanly.
			foreach (Agent a in group)
				Leave(game, m, a, moving: y);
			// Captives without a travelling team or decoy are released unless destroyed.
			if (!y)
			{
				foreach (Agent a in group)
					if (a is Character ch && ch.Captured && !a.Destroyed) Prisoners.Release(game, ch);
			}
			else if (first.d is null)
				foreach (Agent a in group) Prisoners.NoDestination(game, a);
			else if (from is not null) Create(game, 1107296258u, m.Owner, first.d, group,
				Array.Empty<Agent>(), 0, m.Mandatory, origin: from,
				encounters: ReturnEncounters(m));
		}
	}

	// EMMISSIO.CPP CleanUpDestination: the container or the parent at mission start when it can
	// take the agent, else the fallback.
	private static GameObject? Destination(GameState game, Mission m, Agent a, bool y)
	{
		// Only mission families 80..127 try the agent's current container or starting parent;
		// other families go straight to the fallback.
		if (Family.Of(m.Type) is >= 80u and < 128u)
		{
			// The current container is tried only when y is set, i.e. when the clean-up rule is
			// not 2.
			if (y && a.Container is { } c && Fleets.CanPlace(game, c, a.Type, a.Owner, 577, null, null))
				return c;
			if (a.ParentAtMission is { Existing: true } p
				&& Fleets.CanPlace(game, p, a.Type, a.Owner, 577, null, null))
				return p;
		}
		return Fallback(game, a, y);
	}

	// ReturnDestination's fallback.
	internal static GameObject? Fallback(GameState game, Agent a, bool flag)
	{
		// Returns no destination before the game is ready.
		if (!game.Ready) return null;
		// Kind 101 sends everyone to one fixed abode.
		if (a.Mission?.Kind == 101u) return game.Abode(2550137985u);
		// The agent's system is tried first, then its system at mission start, then the side's
		// home: Yavin for Alliance and Coruscant for any other owner.
		StarSystem sys = a.System ?? a.LocationAtMission
			?? game.System(a.Owner == Owner.Alliance ? Refs.Yavin : Refs.Coruscant);
		// The starting parent is passed only when a starting system is known.
		return Fleets.Search(game, a, sys, a.LocationAtMission is not null ? a.ParentAtMission : null,
			flag, true);
	}

	private static EncounterCodes ReturnEncounters(Mission m)
	{
		// Missions with no encounters give their return trips none either.
		if (!m.Record.HasEncounters) return EncounterCodes.None;
		var codes = new EncounterCodes(0, 1, 1, 4);
		// A mission that got past phase 6 keeps the default codes unless it completed with 7; one
		// that stopped at phase 5 or 6 has both phases cleared; earlier ones keep the defaults.
		if (m.LastPhase > 6)
		{
			if (m.CompletionStatus == 7) codes = codes with { Phase2 = 3, Phase3 = 0 };
		}
		else if (m.LastPhase > 4) codes = codes with { Phase2 = 0, Phase3 = 0 };
		return codes;
	}

	// EMMISSIO.CPP SetPhase's switch over the new phase.
	private static void Enter(GameState game, Mission m, int phase)
	{
		// When origin and target coincide, phases 5 and 6 skip their checks.
		bool emerged = m.Origin != m.TargetLocation; // travelled at all
		switch (phase)
		{
			case 2:
				SelectLeader(game, m);
				break;
			// Phase 4 starts the journey and checks arrival at once, so a party with nothing in
			// hyperspace can be ready immediately.
			case 4:
				TravelPhase(game, m);
				break;
			case 5 when emerged:
				PhaseCheck(game, m);
				break;
			case 6 when emerged:
				foreach (Agent a in m.Members.ToList()) Objects.SetEnrouteActive(game, a, false);
				PhaseCheck(game, m);
				break;
			// The task status is reset and the task-period timer started from the definition's
			// base and variance.
			case 8:
				m.TaskStatus = 0;
				TimerCatalogue.Start(game, 907, m.Ref, m,
					m.Record.DurationBase, m.Record.DurationVariance);
				break;
			// Kinds 65..68 do not run the task roll at phase 10.
			case 10 when m.Kind is not (>= 65u and <= 68u):
				Execute(game, m);
				break;
			// Final check before Finalize, so a mission reaching 11 without a failure code ends
			// with code 1.
			case 11:
				PhaseCheck(game, m);
				Knowledge.Finalize(game, m);
				break;
		}
		// These kind hooks run on entry to every phase, after the switch.
		if (m.Kind == 88u)
			Jedi.TrainingPhase(game, m, phase);
		else if (m.Kind == 113u) Story.DagobahPhase(game, m, phase);
	}

	// EMMISSIO.CPP UpdateLeader.
	private static void SelectLeader(GameState game, Mission m)
		=> m.Leader = BestLeader(game, m.Team);

	// UpdateLeader's rule: the highest tier, then the highest skill, among agents still free and present.
	private static Agent? BestLeader(GameState game, IEnumerable<Agent> agents)
	{
		// Tier 0 is the floor, so an agent whose family is outside 48..63 is never chosen; with
		// nobody eligible the result is null.
		Agent? best = null; int tier = 0, bestSkill = 0;
		foreach (Agent a in agents.OrderBy(x => x.Ref))
		{
			// Destroyed, removed or captured agents cannot lead.
			if (a.Destroyed || a.Removed || a is Character { Captured: true }) continue;
			int t = Family.Of(a.Type) switch
			{
				>= 48u and < 56u => 3,
				>= 56u and < 60u => 2,
				>= 60u and < 64u => 1,
				_ => 0,
			};
			if (t == 0) continue;
			int skill = Enhanced(game, a, 6);
			// A candidate replaces the best only with a higher tier, or the same tier and strictly
			// higher skill; ties keep the lower Ref. Tier 2 skill 40, then tier 3 skill 10, then
			// tier 3 skill 10 picks the second agent.
			if (best is not null && t <= tier && !(t == tier && skill > bestSkill)) continue;
			(best, tier, bestSkill) = (a, t, skill);
		}
		return best;
	}

	// EMMISSIO.CPP CheckPhase: the completion code, if any, from the mission's conditions.
	internal static void PhaseCheck(GameState game, Mission m)
	{
		// A non-zero completion code is never recomputed here.
		if (m.CompletionStatus != 0) return;
		// Code 5 means no unremoved team member is left, unless the team is implied.
		int code = m.ImpliedTeam || m.Team.Any(a => !a.Removed) ? ClassCheck(game, m) : 5;
		// Reaching phase 11 with nothing wrong turns the empty code into 1.
		if (code == 0 && m.Phase == 11) code = 1;
		if (code != 0) SetCompletion(game, m, code);
	}

	private static int ClassCheck(GameState game, Mission m)
	{
		GameObject? obj = m.Objective;
		// With no objective yet, nothing can fail.
		if (obj is null) return 0; // not yet determinable
		GameObject? key = m.TargetKey;
		MissionRecord def = m.Record;
		// Seen through the owner's eyes only while still on the way to another system.
		Owner viewer = m.LastPhase < 5 && m.TargetLocation != m.Origin ? m.Owner : default;
		Seen t = Knowledge.See(game, obj, viewer);
		Seen k = key is null ? default : Knowledge.See(game, key, viewer);
		// Code 7 is a destroyed key the definition refuses; code 8 is an objective whose owner
		// (own, enemy or neutral) the definition does not allow.
		int code = def.RefusesDestroyedTarget && k.Destroyed ? 7
			: (t.Owner == m.Owner ? def.AllowsOwnObjective
				: t.Owner == Systems.Opp(m.Owner) ? def.AllowsEnemyObjective
				: def.AllowsNeutralObjective) ? 0 : 8;
		// Kinds 65..68 stop at the ownership test.
		if (m.Kind is >= 65u and <= 68u) return code;
		// The objective must be whole when required, not en route, and at the key's location;
		// otherwise 6. A target that needs population but has an unpopulated or non-system key
		// gives 13.
		if (code == 0)
			code = !(def.RefusesDestroyedObjective && t.Destroyed)
				&& !t.Enroute && t.Location is not null && t.Location == k.Location
				? !def.NeedsPopulatedTarget || (key is StarSystem && k.Populated) ? 0 : 13
				: 6;
		// Kinds 81..88 aimed at a system also need the system's calm or uprising state to be
		// allowed.
		if (m.Kind is >= 81u and <= 88u && code == 0 && obj is StarSystem)
			if (!(t.Uprising ? def.AllowsUprisingSystem : def.AllowsCalmSystem))
				code = 6; // OnUpdateCalm / OnUpdateUprising
		// Kinds 97..101 aimed at a character need its captured or free state to be allowed.
		if (m.Kind is >= 97u and <= 101u && obj is Character
			&& !(t.Captured ? def.AllowsCapturedCharacter : def.AllowsFreeCharacter))
			code = 6;
		// A system already wholly on the owner's side.
		if (m.Kind == 81u && code == 0 && obj is StarSystem
			&& (m.Owner == Owner.Alliance ? t.Support : 100 - t.Support) == 100)
			code = 15;
		if (code == 0) code = ResearchRecruitCheck(game, m);
		return code;
	}
	// EMMISSIO.CPP CheckResearchRecruit: failures for the two posting order types.
	internal static int ResearchRecruitCheck(GameState game, Mission m)
		=> ResearchRecruitCheck(game, m.Type, m.Owner, m.Objective);
	/// <summary>
	/// Owners other than Alliance and Empire skip the side tests, so recruiting never gives them 16
	/// and research never gives them 14.
	/// </summary>
	internal static int ResearchRecruitCheck(GameState game, uint type, Owner owner, GameObject? objective)
	{
		bool sided = owner is Owner.Alliance or Owner.Empire;
		if (Family.Of(type) == 85u)
			return sided && game.Sides[owner].RecruitmentDone ? 16 : 0;
		if (Family.Of(type) != 83u) return 0;
		int line = ResearchLine(type);
		// The manager is the system's one whose research line matches the order's line.
		ManufacturingManager? mgr = objective is StarSystem sys
			? sys.Managers.FirstOrDefault(x => x is not null && Research.Line(x.Kind) == line)
			: null;
		// Code 12 when no such manager exists or every one of its members is suspended.
		if (mgr is null || !Economy.Members(mgr).Any(f => !f.Suspended))
			return 12;
		return sided && game.Sides[owner].ResearchExhausted[line] ? 14 : 0;
	}
	private static int ResearchLine(uint type) => type switch
	{
		1392508960u => 0,
		1392508961u => 1,
		_ => 2,
	};

	// EMMISSIO.CPP SetCompletion.
	internal static void SetCompletion(GameState game, Mission m, int code)
	{
		// The serial is consumed even when the code is unchanged.
		game.Clock.NextSerial();
		if (m.CompletionStatus == code) return;
		game.Record(100, m.Ref, m.CompletionStatus, code);
		m.CompletionStatus = code;
		// A non-zero code advances, and Advance sends a completed mission to 11; setting 0 only
		// records.
		if (code != 0) Advance(game, m);
	}

	internal static void OwnerChanged(GameState game, GameObject o)
	{
		// The matching missions are copied first because PhaseCheck can complete and change them.
		foreach (Mission m in game.Missions.Where(m => !m.Destroyed
			&& (m.Objective == o || m.TargetKey == o)).ToList()) PhaseCheck(game, m);
	}

	// EMMISSIO.CPP TravelPhase: send the party's agents toward the target key, then check arrival.
	private static void TravelPhase(GameState game, Mission m)
	{
		// A mission completed before travel sends nobody.
		if (m.CompletionStatus != 0) return;
		if (m.TargetKey is { } key)
		{
			foreach (Agent a in m.Members.Where(
				a => Family.Of(a.Type) is >= 48u and < 64u).ToList())
			{
				// Only families 48..63 travel; this expects TargetLocation to be set whenever
				// TargetKey is.
				Fleets.Travel(game, a, m.Origin, m.TargetLocation!);
				Fleets.Move(game, a, key);
			}
		}
		ArrivalCheck(game, m);
	}

	// EMMISSIO.CPP CheckArrivalAtPhaseStart: the party has emerged once nothing travels under its
	// own power any more.
	internal static void ArrivalCheck(GameState game, Mission m)
	{
		// The mission waits in phase 4 while any member's hyperdrive is active.
		if (m.Phase != 4 || m.Members.Any(a => a.HyperdriveActive)) return;
		// The location is refreshed from the key, since the key can have moved during the journey.
		m.TargetLocation = m.TargetKey is null ? null : Location(m.TargetKey);
		bool ok = true;
		// The non-short-circuit &= makes every en-route member try a new leg, and one failure
		// keeps the mission waiting.
		foreach (Agent a in m.Members.Where(a => a.EnrouteActive).ToList())
			ok &= Fleets.NewLeg(game, a);
		if (ok) SetReady(game, m, true);
	}

	// EMMISSIO.CPP PhaseTimer: the task period has run out.
	internal static void PhaseTimer(GameState game, Mission m)
	{
		// The timer only ends the task period; at any other phase it does nothing.
		if (m.Phase == 8) SetReady(game, m, true);
	}

	internal static void CompletionTimer(GameState game, Mission m)
	{
		// The mission is destroyed only once it has reached phase 11.
		if (m.Phase == 11) Objects.Destroy(game, m, 20);
	}

	// ---- Encounters ------------------------------------------------------------------

	// EMMISSIO.CPP Encounters: both passes at the system the mission stands at.
	private static void Encounters(GameState game, Mission m)
	{
		// No encounters after completion; up to phase 4 they happen at the origin, after it at the
		// target, and only when that place is a star system.
		StarSystem? location = m.CompletionStatus == 0
			? (m.LastPhase > 4 ? m.TargetLocation : m.Origin) as StarSystem : null;
		// Only Alliance and Empire missions meet encounters.
		if (location is null || m.Owner is not (Owner.Alliance or Owner.Empire)) return;
		// One Resolver serves both passes, so flags, counts and Foiled set in the first pass stay
		// for the second.
		var r = new Resolver(location);
		foreach (bool first in new[] { true, false })
		{
			if (!CaseTable(game, m, r, first))
				Stages(game, m, r);
		}
		// On completion the opposing side's knowledge of the mission is refreshed.
		if (m.CompletionStatus != 0) Knowledge.Refresh(game, m, Combat.Opp(m.Owner));
	}

	// The current phase's encounter code; none while anyone is still in hyperspace.
	private static int EncounterCode(Mission m)
	{
		// Members still in hyperspace suppress any encounter, whatever the phase.
		if (m.Members.Any(a => a.HyperdriveActive)) return 0;
		EncounterCodes c = m.Encounters;
		return m.Phase switch
		{
			2 => c.Phase2, 3 => c.Phase3,
			7 => c.Phase7, 9 => c.Phase9, _ => 0
		};
	}

	/// <summary>
	/// Removed agents and ones no longer held by a container are skipped; skip also drops agents
	/// currently acting as decoys.
	/// </summary>
	private static bool Valid(Agent a, bool skip) => !a.Removed && a.Container is not null
		&& (!skip || !a.IsDecoying);

	private static IEnumerable<Agent> Of(IEnumerable<Agent> list, uint lo, uint hi, bool skip)
		=> list.Where(a => Family.Of(a.Type) >= lo && Family.Of(a.Type) < hi && Valid(a, skip));
	private static List<Agent> AgentWalk(Mission m) => Of(m.Team, 48u, 64u, true).ToList();
	private static List<Agent> DecoyList(Mission m) => Of(m.Decoys, 48u, 64u, false).ToList();
	// SearchCharacters' walk: the 48..55 families first, then 56..59.
	private static List<Agent> FoiledWalk(Mission m)
	{
		var l = new List<Agent>();
		l.AddRange(Of(m.Team, 48u, 56u, true));
		l.AddRange(Of(m.Team, 56u, 60u, true));
		return l;
	}
	private static List<Agent> ForcesWalk(Mission m) => Of(m.Team, 60u, 64u, true).ToList();

	// HandleCase0..3 for one pass; true when there is no encounter. PhaseCheck first: a completion
	// produced there can disable the mission.
	private static bool CaseTable(GameState game, Mission m, Resolver r, bool first)
	{
		// The check runs first so a mission completed by it makes none true below.
		PhaseCheck(game, m);
		int code = EncounterCode(m);
		// Only an uncompleted mission whose definition has encounters and whose phase has a
		// non-zero code can meet one.
		bool none = !(m.CompletionStatus == 0 && m.Record.HasEncounters) || code == 0;
		if (!none)
		{
			Owner opp = Systems.Opp(m.Owner);
			// An enemy fleet is looked for, and a family-34 object of the mission's own side
			// blocks the fleet walk in cases 1 and 3.
			bool fleet = r.X.Contents.Any(o => o is Fleet && o.Owner == opp && o.Usable);
			bool cannon = r.X.Contents.Any(o => Family.Of(o.Type) == 34u && o.Owner == m.Owner && o.Usable);
			bool hostile = r.X.Owner == opp;
			bool toSystem = m.Objective is StarSystem || m.Objective?.Container is StarSystem;
			// First pass: codes 1 and 3 check agents and fleets, code 2 travel and system forces,
			// code 4 agents plus either system forces or fleets. Second pass: only code 3 does
			// anything.
			switch ((code, first))
			{
				case (1, true):
				case (3, true):
					r.AgentPass = true;
					if (m.TargetLocation != m.Origin) r.TravelPass = true;
					if (fleet && !cannon) r.WalkShips = r.WalkFighters = r.FleetUnits = true;
					break;
				case (3, false):
				case (2, true):
					r.TravelPass = true;
					if (hostile) r.SystemUnits = r.WalkTroops = true;
					break;
				case (4, true):
					r.TravelPass = r.AgentPass = true;
					if (toSystem)
					{
						if (hostile) r.SystemUnits = r.WalkTroops = true;
					}
					else if (fleet)
						r.WalkShips = r.WalkFighters = r.FleetUnits = true;
					break;
				default:
					none = true; // no encounter to make
					break;
			}
		}
		// Clear the decoy marks, then count what the walks can reach.
		foreach ((GameObject u, Fleet? _) in Walk(r, true, true, true, skip: false).ToList())
			u.DetectorIsDecoyed = false;
		r.Units = Walk(r, true, true, true, skip: true).Count();
		(r.Agents, r.Decoys) = (AgentWalk(m).Count, DecoyList(m).Count);
		// Decoys are released before the stages, so each pass recounts them from scratch.
		foreach (Agent d in DecoyList(m)) d.IsDecoying = false;
		return none;
	}

	/// <summary>
	/// Working state for one Encounters call: the system, which unit groups are walked, whether the
	/// party was foiled, and the agent, decoy and unit counts.
	/// </summary>
	private sealed class Resolver
	{
		public Resolver(StarSystem location) => X = location;
		public StarSystem X { get; }
		/// <summary>
		/// The walk flags are only ever set to true, so a group enabled in the first pass is still
		/// walked in the second.
		/// </summary>
		public bool TravelPass, AgentPass, SystemUnits, FleetUnits, WalkShips, WalkFighters,
			WalkTroops, Foiled;
		public int Agents, Decoys, Units;
	}

	// SearchStarSystem0..2 / SearchStarSystemUnits / SearchFleetUnits.
	private static IEnumerable<(GameObject unit, Fleet? fleet)> Walk(
		Resolver r, bool ships, bool fighters, bool troops, bool skip)
	{
		// Families 28..31 count as fighters and IsTroop objects as troops; both must be usable.
		static bool Fighter(GameObject o) => Family.Of(o.Type) is >= 28u and < 32u && o.Usable;
		static bool Troop(GameObject o) => Family.IsTroop(o.Type) && o.Usable;
		// With skip set, units already fooled by a decoy are left out.
		bool Valid(GameObject u) => !skip || !u.DetectorIsDecoyed;
		// System-level fighters and troops are walked only when SystemUnits is set, and then only
		// for the kinds the flags allow.
		if (r.SystemUnits)
		{
			if (r.WalkFighters && fighters)
				foreach (GameObject u in r.X.Contents.Where(Fighter).ToList())
					if (Valid(u)) yield return (u, null);
			if (r.WalkTroops && troops)
				foreach (GameObject u in r.X.Contents.Where(Troop).ToList())
					if (Valid(u)) yield return (u, null);
		}
		// Fleet units come from usable capital ships in usable fleets, including the fighters and
		// troops they carry.
		if (!r.FleetUnits) yield break;
		foreach (Fleet f in r.X.Contents.OfType<Fleet>().Where(f => f.Usable).ToList())
		{
			foreach (GameObject ship in f.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Usable).ToList())
			{
				if (r.WalkShips && ships && Valid(ship)) yield return (ship, f);
				if (r.WalkFighters && fighters)
					foreach (GameObject u in ship.Contents.Where(Fighter).ToList())
						if (Valid(u)) yield return (u, f);
				if (r.WalkTroops && troops)
					foreach (GameObject u in ship.Contents.Where(Troop).ToList())
						if (Valid(u)) yield return (u, f);
			}
		}
	}

	// The unit's detector rating.
	private static int Detection(GameState game, GameObject unit)
		=> SdFields.Get(game.Definitions.Resolve(unit.Type), SdField.Detector);
	/// <summary>
	/// The fleet's commander for capital ships (slot 2), troops (slot 3) or anything else (slot 1);
	/// system units pass a null fleet.
	/// </summary>
	private static Character? Defender(Resolver r, GameObject unit, Fleet? fleet)
		=> Combat.Commander(fleet, r.X, Family.IsCapitalShip(unit.Type) ? 2
			: Family.IsTroop(unit.Type) ? 3 : 1);
	// EMMISSIO.CPP DefenderSkill: the given skill of the unit's commander.
	private static int DefenderSkill(GameState game, Resolver r, GameObject unit, Fleet? fleet,
		int skill)
	{
		// A unit without a commander defends with skill 0.
		Character? d = Defender(r, unit, fleet);
		return d is null ? 0 : Enhanced(game, d, skill);
	}
	// The encounter stages: force detection, betrayal, duels, decoys, then the foil roll.
	private static void Stages(GameState game, Mission m, Resolver r)
	{
		// Force detection runs first and can set Foiled before anything else.
		ForceDetection(game, m, r);

		// FindExternalTraitors: before the foil check.
		if (m.Kind is not (>= 65u and <= 68u)
			&& m.Phase == 9 && !r.Foiled && Betrayal(game, m) is not null)
			r.Foiled = true;
		// A character with an encounter key duels it first.
		foreach (Character foiled in FoiledWalk(m).OfType<Character>().ToList())
		{
			// A character with a living encounter key duels it; the counts drop only if the duel
			// removes the character.
			Character? key = foiled.EncounterKey;
			if (key is null || key.Container is null) continue;
			Jedi.Duel(game, foiled, key);
			if (!foiled.Removed) continue;
			if (m.Decoys.Contains(foiled)) r.Decoys--; else r.Agents--;
		}

		// Decoys act only on an unfoiled party: system units of every kind, then fleet ships, then
		// fleet fighters.
		if (!r.Foiled)
		{
			if (r.SystemUnits)
				DecoyWalk(game, m, r, Walk(r, true, true, true, true));
			if (r.FleetUnits)
			{
				DecoyWalk(game, m, r, Walk(r, true, false, false, true));
				DecoyWalk(game, m, r, Walk(r, false, true, false, true));
			}
		}

		// SearchStarSystemAgents / SearchFleetAgents.
		if (!r.Foiled && r.Agents > 0)
		{
			// Skill and force count are computed once, at the first unit reached, and reused for
			// every later unit.
			int? skill = null; int forces = 0;
			foreach ((GameObject u, Fleet? f) in Walk(r, true, true, true, true).ToList())
			{
				if (skill is null)
				{
					var part = AgentWalk(m);
					skill = part.Count == 0 ? 0 : part.Sum(a => Enhanced(game, a, 1)) / part.Count;
					forces = ForcesWalk(m).Count;
				}
				int def = DefenderSkill(game, r, u, f, 1);
				// Each unit gets one roll; the first success foils the party and stops the search.
				if (!game.Random.Chance(FoilChance(game, skill.Value, def,
						Detection(game, u), forces), "0x53e340")) continue;
				r.Foiled = true;
				break;
			}
		}

		if (!r.Foiled) return;

		// HandleCase0..2: the foil codes.
		if (m.Record.ResignOnInjury)
			SetCompletion(game, m, m.Phase > 4 ? 4 : 3);
		// Every team agent in the walk and then every special force meets a unit in turn.
		foreach (Agent a in FoiledWalk(m))
			FoiledMember(game, m, r, a);
		foreach (Agent a in ForcesWalk(m))
			FoiledMember(game, m, r, a);
	}

	// SearchStarSystemDecoys / FleetDecoys: each detected unit may blow one decoy.
	private static void DecoyWalk(GameState game, Mission m, Resolver r,
		IEnumerable<(GameObject unit, Fleet? fleet)> walk)
	{
		foreach ((GameObject u, Fleet? f) in walk)
		{
			// Each detected unit may test one decoy; when none remain, the walk stops.
			if (r.Decoys == 0) return;
			int pick = game.Random.Roll(r.Decoys - 1, "0x5885f0");
			// An index past the end of the current decoy list ends the walk.
			Agent? d = DecoyList(m).ElementAtOrDefault(pick);
			if (d is null) return;
			int def = DefenderSkill(game, r, u, f, 1);
			// A decoy that fools the unit marks both and lowers Units; one that fails faces that
			// same unit in FoiledMember.
			if (game.Random.Chance(DecoyChance(game, Enhanced(game, d, 1), def,
					Detection(game, u), f is not null), "0x53e340"))
			{
				d.IsDecoying = u.DetectorIsDecoyed = true;
				r.Units--;
			}
			else FoiledMember(game, m, r, d, (u, f));
		}
	}

	// SearchStarSystemFoiledAgents0..2 / CheckEvadeSituation: evade roll, then captured.
	private static void FoiledMember(GameState game, Mission m, Resolver r, Agent a,
		(GameObject unit, Fleet? fleet)? visiting = null)
	{
		bool decoy = m.Decoys.Contains(a);
		// Without a given unit and with no units counted, the agent meets nobody and nothing
		// happens.
		if (visiting is null && r.Units == 0) return;
		(GameObject? unit, Fleet? fleet) = visiting
			?? Walk(r, true, true, true, true).ElementAtOrDefault(game.Random.Roll(r.Units - 1, "0x5885f0"));
		// The escape compares the agent's enhanced skill 5 with the defender's skill 5.
		int def = unit is null ? 0 : DefenderSkill(game, r, unit, fleet, 5);
		// A missing evasion table gives chance 0, so the agent is captured.
		if (game.Random.Chance(Table(game, "RLEVADTB", Enhanced(game, a, 5) - def) ?? 0, "0x53e340"))
			Evaded(game, a);
		else
			Prisoners.Capture(game, a, (unit is null ? null : Defender(r, unit, fleet)) ?? unit!);
		if (!a.RemoveRequest && a.ResignOnInjury && a.Mission is not null)
			a.ResignRequest = true;
		// Only a removed agent lowers the counts, so the agent walk stops when Agents reaches 0.
		if (a.Removed) { if (decoy) r.Decoys--; else r.Agents--; }
	}

	// ResignerEvaded (EMCHAR.CPP): the escort got the character away, so it reports in.
	internal static void Evaded(GameState game, Agent a)
	{
		// Resigning agents report in even after escaping, and characters then roll for injury.
		if (a.ResignOnInjury && a.Mission is not null) a.ResignRequest = true;
		if (a is Character ch) InjuryCheck(game, ch, shipLoss: false);
		Jedi.EvasionGain(game, a);
	}

	// Force users on the enemy side may sense the party's own force users.
	private static void ForceDetection(GameState game, Mission m, Resolver r)
	{
		// The party's force users come from team and decoys, leaving out those currently decoying.
		List<Agent> Own(uint lo, uint hi) => Of(m.Team, lo, hi, true).Concat(Of(m.Decoys, lo, hi, true)).ToList();
		List<Agent> own1 = Own(48u, 56u), own2 = Own(56u, 60u);
		List<Agent> o1 = new(), o2 = new();
		// Enemy characters count only above force parameter 3586, free and not of the mission's
		// side; families below 56 go first.
		void Visit(GameObject at)
		{
			foreach (Character c in at.Contents.OfType<Character>()
				.Where(x => x.Usable && x.Force >= game.Params.General(3586u)
					&& !x.Captured && x.Owner != m.Owner))
				(Family.Of(c.Type) < 56u ? o1 : o2).Add(c);
		}
		// The system is searched only for system units, and capital ships only when fleets are
		// walked.
		if (r.SystemUnits) Visit(r.X);
		if (r.FleetUnits)
			foreach (Fleet f in r.X.Contents.OfType<Fleet>().Where(f => f.Usable).ToList())
				foreach (GameObject s in f.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Usable).ToList()) Visit(s);
		var marked = new HashSet<Agent>();
		// Named picks prefer the Luke and then the Vader Ref; otherwise a random unmarked entry.
		// Each pick is marked so it is not picked twice.
		Agent? Pick(List<Agent> list, bool named)
		{
			List<Agent> unmarked = list.Where(a => !marked.Contains(a)).ToList();
			Agent? pick = named
				? unmarked.FirstOrDefault(a => a.Ref == Refs.Luke)
					?? unmarked.FirstOrDefault(a => a.Ref == Refs.Vader)
				: null;
			pick ??= unmarked.Count == 0 ? null : unmarked[game.Random.Roll(unmarked.Count - 1, "0x53e290")];
			if (pick is not null) marked.Add(pick);
			return pick;
		}
		// Each enemy force user is picked once, first from the first group and then from the
		// second.
		while ((Pick(o1, true) ?? Pick(o2, false)) is Character x)
		{
			// The party's members are unmarked for each enemy, so each enemy can test all of them
			// again.
			marked.ExceptWith(own1.Concat(own2));
			while (true)
			{
				Agent? o = Pick(own1, true) ?? Pick(own2, false);
				if (o is null) break;
				int fee = o is Character oc ? oc.Force : 0;
				// The chance is the two force ratings plus parameter 3587, and zero when either
				// force is zero. Forces 30 and 20 with a parameter of -10 give 40.
				int chance = x.Force != 0 && fee != 0 ? x.Force + fee + game.Params.General(3587u) : 0;
				// A failed or impossible roll moves on to the next party member.
				if (chance <= 0 || !game.Random.Chance(chance, "0x53e2f0")) continue;
				// A decoy is merely detected; a real agent foils the mission.
				if (!m.Decoys.Contains(o)) r.Foiled = true;
				if (o is Character ch) Jedi.Pair(game, ch, x);
				// One detection ends this enemy's search; the remaining enemies still get theirs.
				break;
			}
		}
	}

	// FindExternalTraitors: the last member whose loyalty roll fails turns traitor.
	internal static Agent? Betrayal(GameState game, Mission m)
	{
		Agent? traitor = null;
		// Every member rolls, and the last one whose roll succeeds is the traitor.
		foreach (Agent a in m.Members.ToList()) if (Loyalty(game, a)) traitor = a;
		if (traitor is null) return null;
		// Other team characters in the walk may notice, each with their force as the chance, and
		// post story event 865.
		foreach (Character c in FoiledWalk(m).OfType<Character>().Where(x => x != traitor).ToList())
			if (game.Random.Chance(c.Force, "0x55e550"))
				game.StoryPost(865, c, 0, 1, traitor, null);
		return traitor;
	}

	// AgentTraitorProbability / IsPlayerDefect.
	public static bool Loyalty(GameState game, Agent a)
		=> game.Random.Chance(100 - Enhanced(game, a, 7), "0x55e4d0");

	// CheckPossibleEncounter/CheckFoilProbabilities: "FOILTB".
	public static int FoilChance(GameState game, int skill, int defence, int detection, int forces) => Table(game,
		"FOILTB", skill - detection - forces - GameMath.Pct(defence, game.Params.General(3589u))
		- game.Params.General(3584u)) ?? 100;
	/// <summary>
	/// Fleet units use one table and system units the other; a missing table or key gives 0.
	/// </summary>
	public static int DecoyChance(GameState game, int skill, int defence, int detection, bool fleet) => Table(
		game, fleet ? "FDECOYTB" : "TDECOYTB",
		skill - detection - GameMath.Pct(defence, game.Params.General(3588u))) ?? 0;

	// DoInjuryCheck (EMCHAR.CPP): character injury, with the ship-loss parameters.
	public static void InjuryCheck(GameState game, Character c, bool shipLoss = false)
	{
		Params p = game.Params;
		// The ship-loss variant uses parameters 2568..2570 and its own stream; the plain check
		// uses 2565..2567.
		uint baseParam = shipLoss ? 2568u : 2565u;
		string stream = shipLoss ? "0x53ea00" : "0x53e990";
		// The threshold is at least the parameter and rises as enhanced skill 5 falls: skill 70
		// and a parameter of 20 give 30.
		int th = Math.Max(p.General(baseParam), 100 - Enhanced(game, c, 5));
		if (!game.Random.Chance(th, stream)) return;
		// The wound is two rolls plus a fixed part, and is applied only when the first chance
		// succeeds.
		ApplyWound(game, c, game.Random.Roll(th, stream)
			+ game.Random.Roll(p.General(baseParam + 2), stream) + p.General(baseParam + 1));
	}
	// DoInjuryCheck's second half: apply the wound, then the fatality roll for the 56..59 families.
	internal static void ApplyWound(GameState game, Character c, int w)
	{
		// A wound of zero or less changes nothing.
		if (w <= 0) return;
		Prisoners.SetInjury(game, c, c.Injury + w);
		uint f = Family.Of(c.Type);
		// Only families 56..59 can die of a wound, with parameter 2577 as the chance.
		if (f is >= 56u and < 60u
			&& game.Random.Chance(game.Params.General(2577u), "0x53eb30"))
			Objects.Destroy(game, c, 10);
	}

	// ---- Execution -------------------------------------------------------------------

	// EMMISSIO.CPP DoTask: the characters are tried in order of ascending probability.
	internal static void Execute(GameState game, Mission m)
	{
		// Results from any earlier run are cleared first, so a repeated task starts afresh.
		m.Recruited = null; m.Accumulator = 0; m.LevelsGained = 0;
		bool succeeded = false;
		var best = new List<(Agent a, int p)>();
		// Only characters that get a chance are queued.
		foreach (Character a in m.Team.OfType<Character>().ToList())
			if (Probability(game, m, a) is { } chance) best.Add((a, chance));
		while (!succeeded && best.Count > 0) // lowest probability acts first
		{
			int pick = 0;
			// The strict comparison keeps the earliest entry on ties: [40,20,20] runs index 1,
			// then the other 20, then 40.
			for (int k = 1; k < best.Count; k++) if (best[k].p < best[pick].p) pick = k;
			(Agent a, int p) = best[pick]; best.RemoveAt(pick);
			// A true result stops the loop; research and Jedi attempts return false, so every
			// character gets a try.
			succeeded = Attempt(game, m, a, p);
		}
		// The special forces follow the characters.
		foreach (Agent a in m.Team.Where(a => Family.IsSpecialForce(a.Type)).ToList())
		{
			if (succeeded) break;
			if (Probability(game, m, a) is { } chance) succeeded = Attempt(game, m, a, chance);
		}
		// Research posts its points; a kind-84 success only updates knowledge; kind 101 posts
		// nothing here; other failures become status 2 and other successes go to Succeeded.
		if (m.Kind == 83u) ResearchPost(game, m);
		else if (m.Kind == 84u && m.TaskStatus == 3
			&& m.TargetLocation is StarSystem locAb) Knowledge.Update(game, locAb, 8, m.Owner);
		else if (m.Kind == 101u) { }
		else if (m.Kind == 100u && m.TaskStatus == 0) Story.PalaceFailed(game, m);
		else if (m.TaskStatus == 0) m.TaskStatus = 2;
		else if (m.TaskStatus == 3) Succeeded(game, m);
		// Finalize runs on every outcome.
		Knowledge.Finalize(game, m);
	}

	// EMMISSIO.CPP HandleResearchMission.
	private static void ResearchPost(GameState game, Mission m)
	{
		// Points are posted only for Alliance and Empire; LevelsGained is the rise in the line's
		// research order.
		if (m.Owner is Owner.Alliance or Owner.Empire)
		{
			SideState side = game.Sides[m.Owner];
			int line = ResearchLine(m.Type), before = side.ResearchOrder[line];
			Research.SetPoints(game, side, line, side.ResearchPoints[line] + m.Accumulator);
			m.LevelsGained = side.ResearchOrder[line] - before;
		}
		// The task counts as done when any points were gathered, even for a neutral owner.
		m.TaskStatus = m.Accumulator != 0 ? 3 : 2;
	}

	/// <summary>
	/// Support counts for the Alliance; the other side gets 100 minus it. Support 30 gives 30 and
	/// 70.
	/// </summary>
	private static int Share(StarSystem s, Owner side)
		=> side == Owner.Alliance ? s.Support : 100 - s.Support;
	// The Imperial stormtroopers usable on the system.
	internal static int Stormtroopers(StarSystem s) => s.Contents.Count(x
		=> x.Type == 268435462u && x.Owner == Owner.Empire && x.Usable);
	// Table lookup by key, null when the table or the key is missing.
	internal static int? Table(GameState game, string name, int key)
		=> game.Definitions.Tables.TryGetValue(name, out var t)
			&& TableLookup.Threshold(t, key) is { } v ? v.Value : null;

	// EnhanceSkill (PARAMS.CPP): the character's base skill with the bonus applied.
	public static int Enhanced(GameState game, Agent a, int skill)
	{
		// Non-characters use the base skill unchanged.
		int v = a.Skills[skill];
		if (a is not Character c) return v;
		// Skills 0 and 1 gain a force share; skill 5 gains it too but loses the injury, floored at
		// 0; skill 6 gains parameter 3076 for the Empire while the emperor is at Coruscant.
		return skill switch
		{
			0 or 1 => v + GameMath.Pct(v, c.Force),
			5 => Math.Max(0, v + GameMath.Pct(v, c.Force) - c.Injury),
			6 => v + GameMath.Pct(v,
				c.Owner == Owner.Empire && game.EmperorAtCoruscant
					? game.Params.General(3076u) : 0),
			_ => v,
		};
	}

	// CharacterMission{Diplomatic,Espionage,Recruit,Incite,Subdue,Rescue,Abduct,Kill,...}Probability.
	public static int? Probability(GameState game, Mission m, Agent a)
	{
		int Skill(int skill) => Enhanced(game, a, skill);
		// A missing table or key gives 0, so the table cases are never null; null can only come
		// from the Jedi or story branches.
		int? Look(string table, int key) => Table(game, table, key) ?? 0;
		Owner opp = Systems.Opp(m.Owner);
		// A guarded case whose objective is the wrong type falls to Story.Probability. For kind 81
		// with skill 80, an opponent share of 70 and 2 troopers, the key is 12.
		return m.Kind switch
		{
			81u when m.Objective is StarSystem s => Look("DIPLMSTB",
				Skill(0) - Share(s, opp) + Stormtroopers(s)),
			82u => Look("ESPIMSTB", Skill(1)),
			83u => 0,
			84u => 100,
			85u when m.Objective is StarSystem s => Look("RCRTMSTB",
				Skill(6) - Share(s, opp)),
			86u when m.Objective is StarSystem s => Look("INCTMSTB",
				Skill(6) - Share(s, opp) - Stormtroopers(s)),
			87u when m.Objective is StarSystem s => Look("SUBDMSTB",
				Skill(6) - Share(s, opp) + Stormtroopers(s)),
			97u => Look("RESCMSTB", Skill(5)),
			98u when m.Objective is Character t => Look("ABDCMSTB",
				Skill(5) - Enhanced(game, t, 5)),
			99u when m.Objective is Character t => Look("ASSNMSTB",
				Skill(5) - Enhanced(game, t, 5)),
			105u => Look("SBTGMSTB", (Skill(1) + Skill(5)) / 2),
			106u => Look("DSSBMSTB", (Skill(1) + Skill(5)) / 2),
			88u => Jedi.Probability(m, a),
			_ => Story.Probability(game, m, a),
		};
	}

	// HandleStandardMission for the single-roll tasks; returns true when the roll succeeded.
	private static bool Attempt(GameState game, Mission m, Agent a, int p)
	{
		Params g = game.Params;
		// Only characters improve their skills.
		void Gain(int skill, uint param) { if (a is Character) a.Skills[skill] += g.General(param); }

		switch (m.Kind)
		{
			// Jedi training attempts return false, so the next character still acts.
			case 88u: Jedi.Attempt(game, m, a, p); return false;
			case 100u or 101u or 113u or 114u or 115u: return Story.Attempt(game, m, a, p);
			case 84u:
				m.TaskStatus = 3;
				return true;
			case 83u:
			{
				// Research needs a system objective; the skill follows the line: 2, 4, then 3.
				if (m.Objective is not StarSystem) return false;
				int skill = ResearchLine(m.Type) switch
				{
					0 => 2,
					1 => 4,
					_ => 3,
				};
				if (game.Random.Chance(Enhanced(game, a, skill), "0x56cdb0"))
				{
					// Each success adds parameter 6171 plus a roll on 6172 to the accumulator that
					// ResearchPost later posts.
					m.Accumulator += g.General(6171u) + game.Random.Roll(g.General(6172u), "0x55c9f0");
					Gain(skill, 6158u);
				}
				return false; // the points are posted after the walk
			}
		}

		string stream = m.Kind switch
		{
			81u => "0x5740a0", 82u => "0x573540", 85u => "0x56b9a0",
			86u => "0x571a60", 87u => "0x569c20", 97u => "0x56ae50",
			98u => "0x576eb0", 99u => "0x576620", 105u => "0x56a300",
			106u => "0x574630", _ => "",
		};
		// A calm system makes a subdue attempt fail before any roll.
		if (m.Kind == 87u && m.Objective is StarSystem calm && !calm.Uprising) return false;
		if (!game.Random.Chance(p, stream)) return false;
		switch (m.Kind)
		{
			// The objective is cast to a system here, so the guard in Probability must have passed
			// for the probability to come from the table.
			case 85u: // RecruitTask
				m.Recruited = RecruitPick(game, (StarSystem)m.Objective!, m.Owner);
				m.TaskStatus = 3;
				Gain(6, 6159u);
				break;
			case 81u: // DiplomaticTask
				m.TaskStatus = 3;
				Gain(0, 6156u);
				break;
			case 82u: // EspionageTask
				m.TaskStatus = 3;
				if (m.TargetLocation?.Owner != m.Owner) Gain(1, 6157u);
				break;
			case 105u: // SabotageTask
				m.TaskStatus = 3;
				Gain(1, 6165u);
				Gain(5, 6166u);
				break;
			case 106u: // DestroyShipTask
				m.TaskStatus = 3;
				Gain(1, 6167u);
				Gain(5, 6168u);
				break;
			case 98u:
				m.TaskStatus = 3;
				Gain(5, 6163u);
				if (m.Objective is Character victim) Prisoners.Capture(game, victim, a);
				break;
			case 97u: // RescueTask
				m.TaskStatus = 3;
				Gain(5, 6162u);
				if (m.Objective is Character captive) Prisoners.Rescue(game, captive);
				break;
			case 99u: // KillTask: injures the target, may kill them
				// A passed roll that does not kill still returns true and ends the walk, with
				// status left unchanged.
				if (m.Objective is not Character c) break;
				Wound(game, c);
				if (c.Destroyed) { m.TaskStatus = 3; Gain(5, 6164u); }
				break;
			case 86u: // IncitePopulationTask
				if (m.Objective is not StarSystem locP) break;
				Systems.Incident(game, locP);
				// The incitement counts only when control support is not with the opponent and no
				// usable troops of the system's owner are present.
				bool open = locP.Control.Support != Systems.Opp(m.Owner)
					&& !locP.Contents.Any(t => Family.IsTroop(t.Type) && t.Usable && t.Owner == locP.Owner);
				m.TaskStatus = open ? 3 : 2;
				if (m.TaskStatus == 3)
					Gain(6, 6160u);
				break;
			case 87u: // SubdueMissionTask
				if (m.Objective is not StarSystem locS) break;
				// Support rises by one parameter pair on an own system, another on a neutral one,
				// and by 0 on an enemy one.
				int gain = locS.Owner == m.Owner ? g.General(6187u) + game.Random.Roll(g.General(6188u), "0x55cb10")
					: locS.Owner == Owner.Neutral ? g.General(6189u) + game.Random.Roll(g.General(6190u), "0x55cb10") : 0;
				Systems.ChangeSupport(game, locS, m.Owner, gain);
				// An uprising on the system is ended, and the task counts only if none remains.
				if (locS.Uprising) Systems.SubdueEnd(game, locS);
				m.TaskStatus = locS.Uprising ? 2 : 3;
				if (m.TaskStatus == 3)
					Gain(6, 6161u);
				break;
		}
		// Every passed roll reports success to Execute, whatever the kind's result.
		return true;
	}

	// KillTask.
	private static void Wound(GameState game, Character target)
	{
		Params g = game.Params;
		// Both the chance and the first roll use parameter 2574; a failed chance means no wound.
		int wound = game.Random.Chance(g.General(2574u), "0x53eae0")
			? game.Random.Roll(g.General(2574u), "0x53eae0") + game.Random.Roll(g.General(2576u), "0x53eae0") + g.General(2575u) : 0;
		if (wound <= 0) return;
		Prisoners.SetInjury(game, target, target.Injury + wound);
		// A wounded target may die with parameter 2577 as the chance.
		if (game.Random.Chance(g.General(2577u), "0x53eb30"))
			Objects.Destroy(game, target, 7);
	}

	// ShowDefectTask / ShowDetectTask and the sabotage results.
	private static void Succeeded(GameState game, Mission m)
	{
		Params g = game.Params;
		if (m.Kind == 81u && m.Objective is StarSystem s)
		{
			// Diplomatic support rises on own or neutral systems and by 0 on enemy ones.
			int gain = s.Owner == m.Owner ? g.General(6183u) + game.Random.Roll(g.General(6184u), "0x55cac0")
				: s.Owner == Owner.Neutral ? g.General(6185u) + game.Random.Roll(g.General(6186u), "0x55cac0") : 0;
			Systems.ChangeSupport(game, s, m.Owner, gain);
		}
		else if (m.Kind == 82u && m.TargetLocation is StarSystem t)
		{
			// Espionage reveals the target, and for enemy systems also some of its peers.
			Knowledge.Update(game, t, 10, m.Owner);
			Reveal(game, m, t);
		}
		else if (m.Kind is 105u or 106u && m.Objective is { } wreck)
			Objects.Destroy(game, wreck, 6);
	}

	// ChangeCloakStatus over the target's peers, up to a rolled count.
	private static void Reveal(GameState game, Mission m, StarSystem target)
	{
		// Only opponent-owned targets of families 144..145 reveal peers.
		if (target.Owner != Systems.Opp(m.Owner)
			|| Family.Of(target.Type) is not (>= 144u and < 146u)) return;
		Params g = game.Params;
		// Stations (families 32..33) widen the peer range to families 144..151; so does the
		// Empire's own Coruscant, with its own parameters; other targets reach only 144..145.
		bool stations = target.Contents.Any(x
			=> Family.Of(x.Type) is >= 32u and < 34u && x.Usable);
		(uint count, uint variance, uint hi) = stations
			? (6180u, 6181u, 152u)
			: target.Type != Refs.Coruscant || target.Owner != Owner.Empire
			? (6176u, 6177u, 146u)
			: (6178u, 6179u, 152u);
		int n = g.General(count) + game.Random.Roll(g.General(variance), "0x55c940");
		// Peers of the target's owner.
		var peers = game.Systems.Where(x => Family.Of(x.Type) >= 144u && Family.Of(x.Type) < hi
			&& x.Usable && x.Owner == target.Owner && x != target).ToList();
		// Peers are drawn without replacement, at most as many as exist: n 5 with 3 peers reveals
		// 3.
		for (int i = Math.Min(n, peers.Count); i > 0; i--)
		{
			int pick = game.Random.Roll(peers.Count - 1, "0x573170");
			game.ViewMessage(880, m, peers[pick], null);
			Knowledge.Update(game, peers[pick], 10, m.Owner);
			peers.RemoveAt(pick);
		}
	}

	// EMMISSIO.CPP RecruitCharacter: a random unplaced character of the mission's side.
	private static Character? RecruitPick(GameState game, StarSystem location, Owner side)
	{
		// Candidates are the side's unplaced characters of families 56..59.
		List<Character> pool = game.Characters.Where(c => c.Owner == side && !c.Placed
			&& Family.Of(c.Type) is >= 56u and < 60u).ToList();
		if (pool.Count == 0) return null;
		Character pick = pool[game.Random.Roll(pool.Count - 1, "0x55fc80")];
		// The pick is placed, marked created, given its stats and marked completed, in that order.
		Objects.SetParent(game, pick, location);
		Objects.SetCreated(game, pick);
		NewGame.StatRoll(game, pick);
		Objects.SetCompleted(game, pick);
		// Taking the last candidate marks recruitment done for the side.
		if (pool.Count == 1) game.Sides[side].RecruitmentDone = true;
		return pick;
	}
}
