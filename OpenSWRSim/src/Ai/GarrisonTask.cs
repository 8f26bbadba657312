/*
 * Keeps a fleet and ships stationed at an own, unblockaded key system, advancing one state per
 * call and returning at most one command. Produce wraps Step: it revalidates membership whenever
 * the previous step emitted a command, and rewinds State to 0 once a step reports done. A cycle
 * finds a target, repairs damaged ships, weighs firepower, sheds surplus or gathers
 * reinforcements, lands troops and agents, then moves the fleet to the target. A failed target
 * search releases everything, and Take and Drop keep Ships and Balance in step.
 */
using OpenSWR.Data;

namespace OpenSWR.Sim.Ai;

public sealed class GarrisonTask
{
	public int Key { get; }

	public int State { get; set; }

	public AiFleet? Fleet { get; set; }

	public StarSystem? Target { get; set; }

	/// <summary>
	/// Firepower above (positive) or below (negative) the wanted strength; state 3 recomputes it
	/// and Take and Drop shift it per ship.
	/// </summary>
	public int Balance { get; set; }

	public bool Refresh { get; set; }

	public List<AiShip> Ships { get; }

	public GarrisonTask(int key)
	{
		Key = key;
		Ships = new List<AiShip>();
	}

	private void Adopt(AiFleet f)
	{
		Fleet = f;
		f.Free = false;
		f.Garrison = true;
		f.OpKey = 0;
		f.OpEntry = 0;
	}

	private void ReleaseFleet()
	{
		if (Fleet != null)
		{
			Fleet.Garrison = false;
			Fleet.Free = true;
			Fleet.OpKey = 0;
			Fleet.OpEntry = 0;
			Fleet = null;
		}
	}

	private void Take(AiShip s)
	{
		s.Free = false;
		s.Garrison = true;
		s.OpKey = 0;
		s.OpEntry = 0;
		Balance += s.Firepower;
		Ships.Add(s);
	}

	/// <summary>
	/// Only a ship with no op key goes back to the free pool; every dropped ship loses its op
	/// links, its firepower leaves Balance and it leaves Ships.
	/// </summary>
	private void Drop(AiShip s)
	{
		if (s.OpKey == 0)
		{
			s.Garrison = false;
			s.FlagshipMark = false;
			s.FlagshipWanted = false;
			s.Free = true;
		}
		s.OpKey = 0;
		s.OpEntry = 0;
		Balance -= s.Firepower;
		Ships.Remove(s);
	}

	private AiFleet? FleetOf(WorldModel m, AiShip s)
	{
		Fleet? fleet = m.ViewParent(s.Ship) as Fleet;
		return fleet == null ? null : m.FleetsById.GetValueOrDefault(fleet.Ref);
	}

	private void RefreshMembers(WorldModel m)
	{
		// A fleet no longer owned, no longer marked garrison, or left without ships is let go
		// before the members are checked.
		if (Fleet != null && (!Fleet.Own || !Fleet.Garrison || !m.ShipsOf(Fleet).Any()))
		{
			ReleaseFleet();
		}
		foreach (AiShip item in Ships.ToList())
		{
			AiFleet aiFleet = FleetOf(m, item);
			if (item.Own && Fleet != null && aiFleet == Fleet)
			{
				continue;
			}
			// With no fleet held, the first own ship in a free fleet brings that fleet in; later
			// ships of the same fleet then pass the check above, and ships elsewhere are dropped.
			if (item.Own && Fleet == null && aiFleet != null && aiFleet.Free)
			{
				Adopt(aiFleet);
				continue;
			}
			Drop(item);
		}
	}

	public void Release(WorldModel m)
	{
		foreach (AiShip item in Ships.ToList())
		{
			Drop(item);
		}
		ReleaseFleet();
		AiSystem aiSystem = m.Record(Target);
		if (aiSystem != null)
		{
			aiSystem.GarrisonTaskTarget = false;
		}
	}

	public (Command? Command, bool Done) Produce(WorldModel m, Owner side)
	{
		if (Refresh)
		{
			RefreshMembers(m);
			Refresh = false;
		}
		(Command, bool) result = Step(m, side);
		var (command, _) = result;
		// A command marks membership stale, so the next call rechecks fleets and ships first.
		if (command != null)
		{
			Refresh = true;
		}
		if (result.Item2)
		{
			State = 0;
		}
		return result;
	}

	private (Command? Command, bool Done) Step(WorldModel m, Owner side)
	{
		switch (State)
		{
			case 0:
				Refresh = true;
				State = 1;
				return (Command: null, Done: false);
			case 1:
				// No usable target leads to the default case, which releases the fleet, the ships
				// and the target flag.
				State = (FindTarget(m) ? 2 : 8);
				return (Command: null, Done: false);
			case 2:
			{
				State = 3;
				AiFleet fleet = Fleet;
				if (fleet == null || (!fleet.DamagedMoving && !fleet.DamagedStopped) || (fleet.Claimed || fleet.EnrouteShip) || fleet.Enroute)
				{
					return (Command: null, Done: false);
				}
				List<GameObject> list = m.ShipsOf(fleet).Where((AiShip s) => (s.DamagedStopped || s.DamagedMoving) && !s.Enroute).Select((AiShip s) => s.Ship)
					.ToList();
				if (list.Count != 0 && fleet.Location != null)
				{
					return (Command: new Command(624, side)
					{
						Targets = list.Select((GameObject s) => (Object: s, MoveMode: 0)).ToList(),
						ArgRef = fleet.Location
					}, Done: false);
				}
				return (Command: null, Done: false);
			}
			case 3:
				// Wanted strength doubles in headquarters mode; e.g. fighters firepower 30 against
				// best armed 20 gives 30 minus 40, Balance -10, and state 4 reinforces.
				Balance = (Fleet?.FirepowerAllFighters ?? 0) - m.BestArmedFirepower * (m.HeadquartersMode ? 2 : 1);
				State = 4;
				return (Command: null, Done: false);
			case 4:
			{
				AiFleet fleet = Fleet;
				if ((fleet != null && fleet.Enroute) || Balance == 0)
				{
					State = 5;
					return (Command: null, Done: false);
				}
				if (Balance > 0)
				{
					State = 5;
					return (Command: Surplus(m, side), Done: false);
				}
				List<AiShip> reinforcements = Reinforce(m);
				if (reinforcements.Count == 0)
				{
					State = 5;
					return (Command: null, Done: false);
				}
				// State stays 4 after a reinforcement command, so the next call re-checks Balance,
				// which Take has already raised.
				List<(GameObject, int)> targets = reinforcements.Select((AiShip s) => (s.Ship, 0)).ToList();
				if (fleet == null)
				{
					return (Command: new Command(624, side)
					{
						Targets = targets,
						ArgRef = Target
					}, Done: false);
				}
				return (Command: new Command(CommandType.Move, side)
				{
					Targets = targets,
					ArgRef = fleet.Fleet
				}, Done: false);
			}
			case 5:
			{
				State = 6;
				AiFleet fleet = Fleet;
				// Troops are landed only when the fleet carries usable troops and sits at an own
				// system.
				AiSystem aiSystem = ((fleet == null || fleet.UsableTroops <= 0) ? null : m.Record(fleet.Location));
				if (aiSystem == null || !aiSystem.Own)
				{
					return (Command: null, Done: false);
				}
				List<GameObject> troops = m.TroopsAboard(fleet, (AiShip s) => s.Own && !s.Free && !s.Enroute);
				if (troops.Count != 0)
				{
					return (Command: new Command(CommandType.Move, side)
					{
						Targets = troops.Select((GameObject t) => (t, 0)).ToList(),
						ArgRef = fleet.Location
					}, Done: false);
				}
				return (Command: null, Done: false);
			}
			case 6:
			{
				State = 7;
				AiFleet fleet = Fleet;
				AiSystem aiSystem = ((fleet == null || !fleet.OwnCharacter || fleet.Enroute) ? null : m.Record(fleet.Location));
				if (aiSystem == null || !aiSystem.Own)
				{
					return (Command: null, Done: false);
				}
				List<GameObject> agents = new List<GameObject>();
				bool anyOwn = false;
				// Gathers contents of ships with an own character or captured enemy whose family
				// is 48 to 63 and that have an agent record; all move, but only if one is own.
				foreach (AiShip ship in Ships.Where((AiShip s) => !s.Enroute && (s.OwnCharacter || s.EnemyCaptured)))
				{
					foreach (GameObject agent in m.Contents(ship.Ship).Where(delegate(GameObject x)
					{
						uint family = Family.Of(x.Type);
						return family >= 48 && family < 64 && m.Agents.ContainsKey(x.Ref);
					}))
					{
						agents.Add(agent);
						if (m.Agents[agent.Ref].Own)
						{
							anyOwn = true;
						}
					}
				}
				if (!anyOwn)
				{
					return (Command: null, Done: false);
				}
				return (Command: new Command(CommandType.Move, side)
				{
					Targets = agents.Select((GameObject x) => (x, 0)).ToList(),
					ArgRef = fleet.Location
				}, Done: false);
			}
			case 7:
			{
				AiSystem aiSystem = m.Record(Target);
				AiFleet fleet = Fleet;
				// The last step moves the fleet to the target unless the target is blockaded or
				// the fleet is en route or already there; the cycle ends either way.
				if (aiSystem != null && !aiSystem.Blockade && fleet != null && !fleet.Enroute && fleet.Location != Target)
				{
					Command command = new Command(CommandType.Move, side)
					{
						Targets = new List<(GameObject, int)> { (fleet.Fleet, 0) },
						ArgRef = Target
					};
					return (Command: command, Done: true);
				}
				return (Command: null, Done: true);
			}
			default:
				Release(m);
				return (Command: null, Done: true);
		}
	}

	private bool FindTarget(WorldModel m)
	{
		// A current target that is still an own, unblockaded key system is kept; otherwise its
		// flag is cleared and random sectors are tried until one has a free candidate system.
		AiSystem aiSystem = m.Record(Target);
		if (aiSystem != null)
		{
			if (aiSystem.Own && aiSystem.KeySystem && !aiSystem.Blockade)
			{
				aiSystem.GarrisonTaskTarget = true;
				return true;
			}
			aiSystem.GarrisonTaskTarget = false;
			Target = null;
		}
		ListStack listStack = new ListStack();
		listStack.Push(m.SectorRandomList((AiSector x) => x.KeySystem, 1));
		AiSector aiSector;
		while ((aiSector = listStack.Pick() as AiSector) != null)
		{
			ListStack systems = new ListStack();
			systems.Push(m.SystemRandomList(aiSector, (AiSystem r) => r.KeySystem && r.Own && !r.Blockade && !r.GarrisonTaskTarget, 1));
			if (!(systems.Pick() is AiSystem candidate))
			{
				continue;
			}
			Target = candidate.System;
			candidate.GarrisonTaskTarget = true;
			return true;
		}
		return false;
	}

	private Command? Surplus(WorldModel m, Owner side)
	{
		// At most one ship, in ascending ref order, is dropped per call; with Balance 15 and ships
		// of 10 and 20 firepower, the 20 is skipped and the 10 dropped, leaving 5.
		foreach (AiShip s in Ships.ToList().OrderBy((AiShip s) => s.Ship.Ref))
		{
			AiFleet aiFleet = FleetOf(m, s);
			bool inEnemySystem = aiFleet != null && (m.Record(aiFleet.Location)?.Enemy ?? false);
			if (!s.NotCompleted && !s.Enroute && !inEnemySystem && !(aiFleet?.Claimed ?? false) && !(s.Firepower > Balance))
			{
				Drop(s);
				return (Target != null) ? new Command(624, side)
				{
					Targets = new List<(GameObject, int)> { (s.Ship, 0) },
					ArgRef = Target
				} : null;
			}
		}
		return null;
	}

	private List<AiShip> Reinforce(WorldModel m)
	{
		List<AiShip> result = new List<AiShip>();
		// Nearby free fleets ranked by distance to the target come first, busy unclaimed ones
		// second; the first fleet that yields any ship ends the search.
		RankedList?[] lists = new RankedList[2]
		{
			(Target != null) ? m.FleetDistanceList(Target, (AiFleet f) => f.Own && f.UndamagedShip && f.Free && !f.Garrison && !f.Enroute, 2) : null,
			m.FleetMinList(0, (AiFleet f) => f.Own && f.UndamagedShip && !f.Claimed && !f.Garrison && !f.Free && !f.Enroute, 1)
		};
		foreach (RankedList rankedList in lists)
		{
			if (rankedList != null)
			{
				ListStack listStack = new ListStack();
				listStack.Push(rankedList);
				while (result.Count == 0 && listStack.Pick() is AiFleet fleet)
				{
					// Where is evaluated lazily while Take raises Balance, so taking stops once
					// Balance reaches 0; from -15, ships of 10, 10 and 10 firepower take two.
					foreach (AiShip s in m.ShipsOf(fleet).ToList().Where((AiShip j) => Balance < 0 && j.Free && j.Armed && !j.DamagedStopped && !j.NotCompleted && !j.DamagedMoving && !j.Enroute))
					{
						Take(s);
						result.Add(s);
					}
				}
				if (result.Count > 0)
				{
					break;
				}
			}
		}
		return result;
	}
}
