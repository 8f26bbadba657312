/*
 * Drives fighter production for one side as a step machine: each Step advances State one stage and
 * returns null or a single command. It first finds the ship manufacturing manager of a rechecked
 * system. It then serves open fleet operations in rotation, or else one complete, free fleet with
 * room. The build is sized against the unit budget and the manager's active facilities, and an
 * urgent retarget of the manager is sent before the build order. A negative budget scraps one
 * usable fighter instead, and EndUnit then hands control to the facility phase.
 */
using OpenSWR.Data;

namespace OpenSWR.Sim.Ai;

/// <summary>
/// Plans fighter production for fleets and open operations, and scraps a
/// fleet's fighters when over budget.
/// </summary>
public sealed class FleetFighterPlanner : ProductionPlanner
{
	private const int Unit = 1011;

	private ManufacturingManager? _manager;
	private AiFleet? _fleet;
	private StarSystem? _system;
	private int _want;
	private int _op;
	private int _nextOp;
	private int _count;
	private uint _product;

	protected override Clone K { get; } = new(
		SystemRole.Shipyard, ManufacturingKind.Ship, ShipyardsOf,
		ProductFilter.Shipyard, 3,
		x => x.ShipyardSlot, x => x.Shipyards,
		r => r.ShipyardRole || r.Unrest, ShipyardsOf, r => r.Energy,
		8, 20,
		r => r.ShipyardMaintenance, true, false);

	public FleetFighterPlanner() : base(10) { }

	internal override void AfterLoad()
	{
		_product = 0;
		_fProduct = 0;
	}

	protected override void Exit()
	{
		Phase = Unit;
		State = 3;
		Done = true;
	}

	private void EndUnit()
	{
		// Switching to FacilityPhase sends the next Step straight to Facility, skipping the unit
		// switch.
		Phase = FacilityPhase;
		State = 100;
		Done = true;
	}

	private int Budget(WorldModel m) => m.UnitBudget(8, 80, m.FleetFighterMaintenance);

	public override Command? Step(GameState game, ComputerController controller)
	{
		if (Status != 1) { Done = true; return null; }
		var m = controller.Model;
		var side = controller.Side;
		// Phase 0 marks a fresh planner, which starts the unit pass at state 3.
		if (Phase == 0) { Phase = Unit; State = 3; }
		if (Phase == FacilityPhase) return Facility(m, side);
		switch (State)
		{
			case 3:
			{
				// Without a rechecked system, _manager keeps its previous value and state 8 goes
				// straight to the budget check.
				if (Recheck(m) is { } y)
				{
					var manager = ManagerOf(y.System, ManufacturingKind.Ship);
					_manager = manager; State = 2;
				}
				else State = 8;
				return null;
			}
			case 2:
			{
				_fleet = null;
				_system = null;
				// _want stays 1 unless an operation is found, so a fleet gets at most one fighter
				// per pass.
				_want = 1;
				// Operations in turn, resuming after the last one served.
				FleetOp? found = null;
				foreach (var o in m.FleetOps.Values.Where(o => _nextOp == 0 || o.Key >= _nextOp))
					if (FleetOps.FighterNeed(m, o) is { } x)
					{
						found = o; _system = x; _want = o.FighterNeed; break;
					}
				if (found is not null)
				{
					_op = found.Key;
					// Example: with keys 3, 5 and 9 in that order, serving 5 sets _nextOp to 9;
					// serving 9 finds no greater key, so the 0 default restarts the next scan at
					// the first operation.
					_nextOp = m.FleetOps.Keys.FirstOrDefault(k => k > found.Key); // 0 when none are left
				}
				else { _op = 0; _nextOp = 0; }
				// Otherwise a complete, free fleet with room.
				if (found is null)
					_fleet = PickOne(
						m.FleetList(
							f => FreeWithRoom(f) && !f.NotCompletedShip
								&& !f.EnrouteShip && !f.Enroute,
							f => f.FighterRoom, 2))
						as AiFleet;
				State = _fleet is null && _system is null ? 8 : 4; return null;
			}
			case 4:
			{
				var b = Budget(m);
				// A negative budget goes to the scrap stage, and a zero budget ends the pass with
				// nothing built.
				if (b < 0) { State = 5; return null; }
				if (b == 0) { EndUnit(); return null; }
				// Firepower or torpedoes, at random.
				var (product, cost) = m.PickProduct(40, ProductFilter.Fighter,
					m.Rand(10) > 5 ? Criterion.Firepower : Criterion.Torpedoes,
					1);
				if (product is null) { EndUnit(); return null; }
				var requirement = _want;
				// Example: cost 30, want 4, budget 100: 120 exceeds 100, so 100 / 30 gives 3. If
				// the budget covers all 4, or the cost is 0, the full want is kept.
				_count = cost * requirement > b && cost > 0 ? b / cost : requirement;
				// No more than the manager's active facilities.
				if (_manager is not null) _count = Math.Min(_count, Economy.Members(_manager).Count(f => !f.Suspended));
				// A budget below one unit's cost, or no active facility, gives a count of 0 and
				// ends the pass.
				if (_count <= 0) { EndUnit(); return null; }
				var prod = product.Type;
				_product = prod;
				State = 9; return null;
			}
			case 8:
				if (Budget(m) < 0) State = 5;
				else EnterFacility();
				return null;
			case 5:
				// EndUnit runs first, so the next Step goes to the facility phase whether or not a
				// scrap command is returned.
				EndUnit();
				// Over budget: scrap one usable fighter from a free fleet.
				var donor = PickOne(m.FleetList(f => OwnFree(f) && !f.Enroute, f => f.UsableFighters, 1)) as AiFleet;
				if (donor is null || PickOne(m.ShipList(donor, s => OwnFreeShip(s) && !s.Enroute, s => s.UsableFighters, 1)) is not AiShip ship)
					return null;
				// Of the donor ship's usable units of those four types, the one with the lowest
				// FighterKey is scrapped.
				return Usable(m, ship.Ship, new uint[] { 28, 29, 30, 31 }).MinBy(m.FighterKey) is { } unit
					? Scrap(side, [unit])
					: null;
			case 9:
			{
				if (_manager is null) { EndUnit(); return null; }
				// The retarget is returned now, and the following Step issues the build order.
				State = 10;
				return Urgent(new(CommandType.Retarget, side)
				{
					Targets = [((GameObject)_manager, 0)],
					ArgRef = _fleet?.Fleet ?? (GameObject?)_system,
				});
			}
			default:
				// Reached from state 10; state 9 has already checked _manager for null, and state
				// 4 has set _product and _count.
				EndUnit();
				return new(CommandType.BuildShip, side)
				{
					Targets = [((GameObject)_manager!, 0)],
					Fields = [_product, (uint)_count],
				};
		}
	}
}
