namespace OpenSWR.Sim.Ai;

/// <summary>
/// Plans capital-ship production at a yard with work: for fleet operations short of what only more
/// ships supply, else one armed ship for the yard's own system; scraps a free fleet's weakest ship
/// when ships are over budget.
/// </summary>
public sealed class CapitalShipPlanner : ProductionPlanner
{
	private const int Unit = 1012;

	private ManufacturingManager? _manager;
	private StarSystem? _destination;
	private ProductFilter _filter;
	private Criterion _criterion;
	private int _yards;
	private int _want;
	private int _nextOp;
	private int _count;
	private uint _product;

	// The maintenance share left to capital ships by the other unit planners (22, 17, 9, 8 and 4).
	protected override Clone K { get; } = new(
		SystemRole.Shipyard, ManufacturingKind.Ship, ShipyardsOf,
		ProductFilter.Shipyard, 6,
		x => x.ShipyardSlot, x => x.Shipyards,
		r => r.ShipyardRole || r.Unrest, ShipyardsOf, FreeSlotsOf,
		40, 20,
		r => r.ShipyardMaintenance, true, false);

	public CapitalShipPlanner() : base(11) { }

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
		Phase = FacilityPhase;
		State = FN;
		Done = true;
	}

	// All of the share: the fleet a side starts with takes most of it, so at the 80% the unit planners
	// beside it keep to, this one scrapped that fleet down and never had a ship's upkeep left.
	private int Budget(WorldModel m) => m.UnitBudget(40, 100, m.ShipMaintenance);

	/// <summary>
	/// The first short counter of an operation as the ships that cover it, the criterion they are
	/// ranked by and the amount missing; null when no ship would help.
	/// </summary>
	private static (ProductFilter, Criterion, int)? Need(FleetOp op) =>
		op.Firepower < 0 ? (ProductFilter.ArmedShip, Criterion.Firepower, -op.Firepower)
		: op.AntiFighterFirepower < 0 ? (ProductFilter.AntiFighterShip, Criterion.AntiFighterFirepower, -op.AntiFighterFirepower)
		: op.AntiFighters < 0 ? (ProductFilter.AntiFighterShip, Criterion.StrengthPerMaintenance, -op.AntiFighters)
		: op.FighterCapacity < 0 ? (ProductFilter.FighterCarrierShip, Criterion.FighterCapacity, -op.FighterCapacity)
		: op.TroopCapacity < 0 ? (ProductFilter.TroopCarrierShip, Criterion.TroopCapacity, -op.TroopCapacity)
		: op.Bombardment < 0 ? (ProductFilter.BombarderShip, Criterion.Bombardment, -op.Bombardment)
		: op.Interdictors < 0 ? (ProductFilter.InterdictorShip, Criterion.Firepower, -op.Interdictors)
		: null;

	public override Command? Step(GameState game, ComputerController controller)
	{
		if (Status != 1) { Done = true; return null; }
		var m = controller.Model;
		var side = controller.Side;
		if (Phase == 0) { Phase = Unit; State = 3; }
		if (Phase == FacilityPhase) return Facility(m, side);
		switch (State)
		{
			case 3:
			{
				if (Recheck(m) is { } y)
				{
					_manager = ManagerOf(y.System, ManufacturingKind.Ship);
					_yards = y.Shipyards;
					State = 2;
				}
				else State = 8;
				return null;
			}
			case 2:
			{
				// Operations in turn, resuming after the last one served; the ships go to the
				// operation's gather point, else its base. With none short, one armed ship goes to
				// the yard's own system.
				_destination = null;
				FleetOp? found = null;
				foreach (var o in m.FleetOps.Values.Where(o => _nextOp == 0 || o.Key >= _nextOp))
					if ((o.ForceShort || o.ShortInterdictors) && (o.Gather ?? o.Base) is { } to && Need(o) is var (filter, criterion, want))
					{
						found = o; _destination = to; (_filter, _criterion, _want) = (filter, criterion, want);
						break;
					}
				_nextOp = found is null ? 0 : m.FleetOps.Keys.FirstOrDefault(k => k > found.Key);
				if (found is null) (_destination, _filter, _criterion, _want) = (_manager?.System, ProductFilter.ArmedShip, Criterion.Firepower, 1);
				State = 4;
				return null;
			}
			case 4:
			{
				var b = Budget(m);
				if (b < 0) { State = 5; return null; }
				if (b == 0) { EndUnit(); return null; }
				var (product, cost) = m.PickProduct(40, _filter, _criterion, 1);
				if (product is null) { EndUnit(); return null; }
				// Enough ships to cover the shortfall, as far as the budget and the shipyards go;
				// e.g. 500 firepower short with 200 per ship wants 3.
				var each = product.Value(_criterion);
				var want = each > 0 ? (_want + each - 1) / each : 1;
				_count = Math.Min(cost > 0 ? Math.Min(want, b / cost) : want, _yards);
				if (_count <= 0) { EndUnit(); return null; }
				_product = product.Type;
				State = 9;
				return null;
			}
			case 8:
				if (Budget(m) < 0) State = 5;
				else EnterFacility();
				return null;
			case 5:
			{
				EndUnit();
				// Over budget: scrap the weakest ship of the free fleet costing most.
				var donor = PickOne(m.FleetList(f => OwnFree(f) && !f.Enroute, f => f.Maintenance, 1)) as AiFleet;
				return donor is not null
					&& PickOne(m.ShipList(donor, s => OwnFreeShip(s) && !s.Enroute && !s.DeathStar, s => s.Firepower, 2)) is AiShip ship
					? Scrap(side, [ship.Ship])
					: null;
			}
			case 9:
				if (_manager is null) { EndUnit(); return null; }
				State = 10;
				return Urgent(new(CommandType.Retarget, side) { Targets = [((GameObject)_manager, 0)], ArgRef = _destination });
			default:
				EndUnit();
				return new(CommandType.BuildShip, side) { Targets = [((GameObject)_manager!, 0)], Fields = [_product, (uint)_count] };
		}
	}
}
