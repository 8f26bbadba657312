/*
 * Runs one side's fighter upkeep in phases, with each Step doing one stage and returning null or
 * one command. Phase 1009 moves surplus fighters from a source system to a fleet with room, a
 * short system or an open operation, or scraps the surplus; it then hands over to phase 1010.
 * Phase 1010 finds the ship manufacturing manager and picks a short system by tier. It sizes a
 * build against the unit budget and the yard count, then sends an urgent retarget followed by the
 * build order. When over budget it stages or scraps one spare fighter, and the production paths
 * finish in FacilityPhase.
 */
using OpenSWR.Data;

namespace OpenSWR.Sim.Ai;

/// <summary>
/// Plans fighter production for systems that are short of fighters, and
/// moves or scraps surplus fighters.
/// </summary>
public sealed class SystemFighterPlanner : ProductionPlanner
{
	private ManufacturingManager? _manager;
	private AiSystem? _source;
	private GameObject? _destination;
	private AiFleet? _fleet;
	private int _yards;
	private int _count;
	private uint _product;

	protected override Clone K { get; } = new(
		SystemRole.Shipyard, ManufacturingKind.Ship, ShipyardsOf,
		ProductFilter.Shipyard, 4,
		x => x.ShipyardSlot, x => x.Shipyards,
		r => r.ShipyardRole || r.Unrest, ShipyardsOf, FreeSlotsOf,
		17, 20,
		r => r.ShipyardMaintenance, true, false);

	public SystemFighterPlanner() : base(7) { }

	internal override void AfterLoad()
	{
		_product = 0;
		_fProduct = 0;
	}

	protected override void Exit()
	{
		Phase = 1009;
		State = 0;
		Done = true;
	}

	private void EndMoves()
	{
		Phase = 1010;
		State = 0;
		Done = true;
	}

	private void EndProduction()
	{
		Phase = FacilityPhase;
		State = 0;
		Done = true;
	}

	private int Budget(WorldModel m, int f = 80) => m.UnitBudget(17, f, m.FighterMaintenance);

	public override Command? Step(GameState game, ComputerController controller)
	{
		// Clearing Phase means the next active Step restarts at the moves phase.
		if (Status != 1) { Phase = 0; State = 0; Done = true; return null; }
		var m = controller.Model;
		var side = controller.Side;
		// Any phase outside these three, including 0 after a reset, restarts the moves phase at
		// state 0.
		if (Phase != FacilityPhase
			&& Phase != 1009
			&& Phase != 1010)
		{ Phase = 1009; State = 0; return null; }
		if (Phase == FacilityPhase) return Facility(m, side);
		if (Phase == 1009) return Moves(m, side);
		switch (State)
		{
			case 0: State = 5; return null;
			case 5:
			{
				var y = Recheck(m);
				if (y != null)
				{
					var manager = ManagerOf(y.System, ManufacturingKind.Ship);
					var yards = y.Shipyards;
					// _yards, the rechecked system's shipyard count, later caps the build size.
					_manager = manager; _yards = yards; State = 2;
				}
				else State = 10;
				return null;
			}
			case 2:
			{
				// Only while short.
				var found = Destination(m);
				if (found is { FighterBalance: < 0 } d)
				{
					var x = d.System;
					_destination = x; State = 6; return null;
				}
				// The margins are raised only when no destination was found and the budget is
				// positive; a found system with a balance of zero or more changes nothing.
				if (found is null && Budget(m) > 0)
					foreach (var c in new[]
						{
							ModelConstant.FighterMargin,
							ModelConstant.RoleFighterMargin,
							ModelConstant.KeyFighterMargin
						})
						m.RaiseConstant(c);
				State = 10; return null;
			}
			case 6:
			{
				var b = Budget(m);
				if (b < 0) { State = 7; return null; }
				var sys = m.Systems[(StarSystem)_destination!];
				// Role and key systems get the product picked for anti-fighter firepower, and
				// other systems the one picked for maintenance cost. A zero budget picks nothing
				// and ends production.
				var (budgetProduct, budgetCount) = b > 0
					? (sys.HasRole || sys.KeySystem
						? m.PickProduct(40, ProductFilter.Fighter, Criterion.AntiFighterFirepower, 1)
						: m.PickProduct(40, ProductFilter.Fighter, Criterion.MaintenanceCost, 2))
					: (null, 0);
				if (budgetProduct is null) { EndProduction(); return null; }
				var requirement = -sys.FighterBalance;
				// Example: balance -5, cost 20, budget 60: 100 exceeds 60, so 60 / 20 gives 3, and
				// a yard count of 2 lowers that to 2.
				_count = Math.Min(budgetCount * requirement > b && budgetCount > 0 ? b / budgetCount : requirement, _yards);
				if (_count <= 0) { EndProduction(); return null; }
				var prod = budgetProduct.Type;
				_product = prod; State = 11; return null;
			}
			case 11:
				if (_manager is null) { EndProduction(); return null; }
				State = 12;
				return Urgent(new(CommandType.Retarget, side)
				{
					Targets = [((GameObject)_manager, 0)],
					ArgRef = _destination,
				});
			case 12:
				EndProduction();
				return new(CommandType.BuildShip, side)
				{
					Targets = [((GameObject)_manager!, 0)],
					Fields = [_product, (uint)_count],
				};
			case 10:
				// This check passes 90 instead of the default 80; a negative result leads to the
				// over-budget stage in the default case.
				if (Budget(m, 90) < 0) State = 7;
				else { Phase = FacilityPhase; State = 0; }
				return null;
			default:
				EndProduction();
				// Stage a spare fighter elsewhere; else scrap it.
				return OverBudget(m, side);
		}
	}

	/// <summary>
	/// Moves surplus fighters from the best source system to a fleet with
	/// room, a short system or an open operation, or scraps the surplus.
	/// </summary>
	private Command? Moves(WorldModel m, Owner side)
	{
		switch (State)
		{
			case 0: State = 1; return null;
			case 1:
				// The source needs a positive usable balance. Otherwise the moves phase ends
				// without setting Done, so production starts on the next Step.
				if ((_source = SectorThenSystem(
					() => [m.SectorList(x => x.HasUsableFighterSurplus, x => x.UsableFighterSurplus, 1)],
					x => [m.SystemList(
						x, r => r.Own && !r.Blockade && !r.Base,
						r => r.UsableFighterBalance, 1)])) is { UsableFighterBalance: > 0 })
					State = 2;
				else { Phase = 1010; State = 0; }
				return null;
			case 2:
				// A fleet with room first, held before free; else the nearest
				// short system; else an operation's.
				_fleet = FleetDestination(m, _source!.System, HeldWithRoom)
					?? FleetDestination(m, _source!.System, FreeWithRoom);
				var shortSystem = _fleet is not null ? null : SectorThenSystem(
					() => [m.SectorDistanceList(_source!.System, x => x.UsableFighterShort, 2)],
					x => [m.SystemList(
						x, r => r.FighterShort && r.UsableFighterShort
							&& r.Own && !r.Blockade,
						r => r.FighterBalance, 2)]);
				// OperationFallback is only called when neither a fleet nor a short system was
				// found.
				_destination = (GameObject?)_fleet?.Fleet
					?? shortSystem?.System
					?? OperationFallback(m, _source!.System);
				State = _destination is null ? 4 : 3; return null;
			case 3:
			{
				// A system target, including one returned by OperationFallback, takes its negated
				// FighterBalance as room, because _fleet is null.
				var room = _fleet is { } fl ? fl.FighterRoom
					: -m.Systems[(StarSystem)_destination!].FighterBalance;
				// Example: room 4 and a usable surplus of 6 move 4. A target with a balance of 0
				// or more gives 0 and falls through to scrapping.
				var count = Math.Min(room, _source!.UsableFighterBalance);
				var unit = Fighter(m, _source!.System);
				if (count <= 0 || unit is null) { State = 4; return null; }
				EndMoves();
				return new(CommandType.Move, side)
				{
					Targets = Enumerable.Repeat<(GameObject, int)>((unit, 0), count).ToList(),
					ArgRef = _destination,
				};
			}
			default:
				// The scrap count uses FighterBalance, not the usable balance that chose the
				// source, and repeats one unit that many times.
				var surplus = _source!.FighterBalance;
				var scrap = Fighter(m, _source!.System);
				EndMoves();
				return surplus > 0 && scrap is not null
					? Scrap(side, Enumerable.Repeat<GameObject>(scrap, surplus))
					: null;
		}
	}

	/// <summary>
	/// Sectors from both lists are drawn with Pick until one whose FleetOpKey names an operation
	/// with a fighter need yields that need's system; other sectors are skipped.
	/// </summary>
	private static StarSystem? OperationFallback(WorldModel m, StarSystem source)
	{
		// The first operation with a fighter requirement still open.
		ListStack operations = new();
		operations.Push(m.SectorDefaultList(x => x.TheaterMark, 2));
		operations.Push(m.SectorDistanceList(source, x => x.TheaterMark, 2));
		while (operations.Pick() is AiSector x)
			if (m.FleetOps.GetValueOrDefault(x.FleetOpKey) is { } f
				&& FleetOps.FighterNeed(m, f) is { } n) return n;
		return null;
	}

	/// <summary>
	/// Candidates are fleets that pass the filter and are not en route, listed both by distance
	/// from source and by fighter room. PickOne chooses between them, and the cast gives null for a
	/// non-fleet.
	/// </summary>
	private static AiFleet? FleetDestination(
		WorldModel m,
		StarSystem source,
		Func<AiFleet, bool> pass) => PickOne(
			m.FleetDistanceList(source, f => pass(f) && !f.Enroute, 2),
			m.FleetList(f => pass(f) && !f.Enroute, f => f.FighterRoom, 1))
		as AiFleet;

	/// <summary>
	/// Picks the usable unit of those four types with the smallest FighterKey; the move paths and
	/// the scrap paths both use it.
	/// </summary>
	private static GameObject? Fighter(WorldModel m, StarSystem s)
		=> Usable(m, s, new uint[] { 28, 29, 30, 31 }).MinBy(m.FighterKey);

	// Roles first, then key systems, then anywhere short.
	private AiSystem? Destination(WorldModel m)
	{
		// With no manager there is no origin for the distance search, so nothing is chosen.
		if (_manager is null) return null;
		AiSystem? knowledge = null;
		(Func<AiSector, bool> Include, Func<AiSystem, bool> Exclude)[] Candidates =
		[
			(x => x.RoleFighterShort,
				r => r.CalmWithoutRole || r.Unrest),
			(x => x.KeySystem, r => r.Unrest),
			(x => x.FighterShort, r => r.Unrest),
		];
		foreach (var m2 in Candidates)
		{
			(Func<AiSector, bool> bit, Func<AiSystem, bool> excl) = m2;
			// Because of ??=, a later tier runs only when all earlier tiers found nothing. Each
			// tier ranks sectors near the manager by its include test, then owned short systems
			// its exclude test lets through, by FighterBalance.
			knowledge ??= SectorThenSystem(
					() => [m.SectorDistanceList(_manager, bit, 2)],
					x => [m.SystemList(
						x,
						r => r.FighterShort && r.Own && !excl(r),
						r => r.FighterBalance, 2)]);
		}
		return knowledge;
	}

	// A spare fighter from a surplus system, else from a non-key system,
	// else from anywhere, goes to a fleet with room or an open operation;
	// failing both it is scrapped.
	private static Command? OverBudget(WorldModel m, Owner side)
	{
		// The first tier that yields a system wins: usable surplus, then fighters outside key
		// systems, then fighters anywhere. Every tier excludes bases.
		var to = SectorThenSystem(
				() => [m.SectorList(x => x.HasUsableFighterSurplus, x => x.UsableFighterSurplus, 1)],
				x => [m.SystemList(
					x, r => r.Own && !r.Base,
					r => r.UsableFighterBalance, 1)])
			?? SectorThenSystem(
				() => [m.SectorList(x => x.OwnFighters && !x.KeySystem, x => x.Fighters, 2)],
				x => [m.SystemList(
					x, r => r.OwnFighters && !r.KeySystem && !r.Base,
					r => r.Fighters, 2)])
			?? SectorThenSystem(
				() => [m.SectorList(x => x.OwnFighters, x => x.Fighters, 2)],
				x => [m.SystemList(
					x, r => r.OwnFighters && !r.Base, r => r.Fighters, 2)]);
		GameObject? unit;
		// With no source system, or no usable fighter there, no command is returned.
		if (to is null || (unit = Fighter(m, to.System)) is null) return null;
		var to2 = (GameObject?)(FleetDestination(m, to.System, HeldWithRoom)
				?? FleetDestination(m, to.System, FreeWithRoom))?.Fleet
			?? OperationFallback(m, to.System);
		// One unit per call goes to a held fleet with room, then a free one, then an operation's
		// system; failing all three, it is scrapped.
		return to2 is null ? Scrap(side, [unit]) : new(CommandType.Move, side)
		{
			Targets = [(unit, 0)],
			ArgRef = to2,
		};
	}
}
